/*
 * Drives the formation ground-view animation over a timed window. Each update, `_animationElapsed`
 * grows by the frame time. While it stays within `formationGroundViewTimer`, three curves are
 * sampled at the normalized time, and their results are queued onto entities tagged
 * `FormationViewAnimated`. When the window ends, or a move or move-attack command arrives while
 * the formation arrow exists, the timer resets and all formation views are queued back to rest
 * values. All writes go through the change command buffer, so they take effect at its playback,
 * not during this update.
 */
namespace Systems.FightSystems
{
    using Components;
    using Components.Commands.UnitCommands;
    using Components.SingletonComponents;
    using Systems.ComponentSystemGroups;
    using ScriptableObjectDefinitions;
    using Unity.Burst;
    using Unity.Burst.CompilerServices;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Mathematics;
    using Unity.Transforms;
    using Attributes;

    [UpdateInGroup(typeof(FightGroup))]
    [UpdateBefore(typeof(UnitCommandSystem))]
    public class FormationAnimationSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Seconds since the last reset. The stop path sets it back to zero, and the animation path
        /// divides it by `formationGroundViewTimer` to get the curve position.
        /// </summary>
        private float _animationElapsed;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var ecb = ChangeCommandBuffer;
            var destroyCommandBuffer = DestroyCommandBuffer;
            
            // An issued move or move-attack order ends the animation early and restarts the timer,
            // but only while the formation arrow singleton exists.
            if (HasSingleton<FormationArrowData>() && (HasSingleton<UnitMoveCommand>() || HasSingleton<UnitMoveAttackCommand>()))
            {
                _animationElapsed = 0.0f;
                StopFormationCursorAnimation(ecb);
                return;
            }
            
            var gameSettings = GetSingleton<CurrentSettingsSingleton>().globalSettings.data;
            var deltaTime = Time.DeltaTime;
            _animationElapsed += deltaTime;
            // The comparison is strictly greater, so on a frame where elapsed equals the timer,
            // the curves are still sampled at exactly 1.
            if (_animationElapsed > gameSettings.formationGroundViewTimer)
            {
                _animationElapsed = 0.0f;
                StopFormationCursorAnimation(ecb);
                return;
            }
            
            ProcessFormationCursorAnimation(gameSettings, ecb);
        }

        private void StopFormationCursorAnimation(EntityCommandBuffer ecb)
        {
            // Every entity with both draw and view parameters is reset, not only animated ones. y
            // and w return to 1, the alpha multiplier to 1, and view parameters and
            // `NonUniformScale` to their defaults, which gives a zero scale vector.
            Entities
                .WithName("FormationAnimationSystem_LambdaJob_0")
                .WithAll<FormationDrawParameters>()
                .WithAll<FormationViewParameters>()
                .ForEach(
                    (
                        Entity e, 
                        in FormationDrawParameters drawParameter
                    ) =>
                    {
                        var newValue = drawParameter.Value;
                        newValue.y = 1.0f;
                        newValue.w = 1.0f;
                        // `HasComponent` sees the current state while the removal is only queued.
                        // The check keeps a removal from being queued on an entity that lacks the
                        // tag. Once the tag is removed, the animation job no longer matches that
                        // entity.
                        if (HasComponent<FormationViewAnimated>(e))
                            ecb.RemoveComponent<FormationViewAnimated>(e);

                        ecb.SetComponent(e, new FormationDrawParameters()
                            {
                                Value = newValue
                            });
                        ecb.SetComponent(e, new FormationViewParameters());
                        ecb.SetComponent(e, new FormationViewAlphaMul()
                            {
                                Value = 1.0f
                            });
                        ecb.SetComponent(e, new NonUniformScale());
                    }
                )
                .Schedule();
            
            // On the timeout path the arrow singleton may be absent, in which case only the
            // formation views are reset.
            if (!HasSingleton<FormationArrowData>())
                return;
            var arrowEntity = GetSingletonEntity<FormationArrowData>();
            Job
                .WithName("FormationAnimationSystem_LambdaJob_2")
                .WithCode(
                    () =>
                    {
                        // Queues the arrow value to zero and removes `Disabled` if present, so the
                        // arrow is enabled again after playback.
                        ecb.SetComponent(arrowEntity, new FormationArrowData() {Value = 0.0f});
                        if (HasComponent<Disabled>(arrowEntity))
                            ecb.RemoveComponent<Disabled>(arrowEntity);
                    }
                )
                .Schedule();
        }

        private void ProcessFormationCursorAnimation(GameWorldSettings gameSettings, EntityCommandBuffer ecb)
        {
            // For example, with a timer of 2 and elapsed 0.5, elapsedVal is 0.25, and all three
            // curves are sampled there. On this path elapsed is above 0 and at most the timer, so
            // the sample lies in (0, 1].
            float elapsedVal = _animationElapsed / gameSettings.formationGroundViewTimer;
            float radiusScale = gameSettings.armyMoveSettings.radiusScale.Evaluate(elapsedVal);
            float thicknessScale = gameSettings.armyMoveSettings.thicknessScale.Evaluate(elapsedVal);
            float alphaMul = gameSettings.armyMoveSettings.alphaMul.Evaluate(elapsedVal);
            
            Entities
                .WithName("FormationAnimationSystem_LambdaJob_1")
                .WithAll<FormationDrawParameters>()
                .WithAll<FormationViewAnimated>()
                .ForEach(
                    (
                        Entity e, 
                        in FormationDrawParameters drawParameters
                    ) =>
                    {
                        // x and z are kept. y takes the radius scale and w the thickness scale,
                        // which are the same two fields the stop path resets to 1.
                        var newValue = drawParameters.Value;
                        newValue.y = radiusScale;
                        newValue.w = thicknessScale;
                        
                        ecb.SetComponent(e, new FormationDrawParameters()
                            {
                                Value = newValue
                            });
                        ecb.SetComponent(e, new FormationViewAlphaMul()
                            {
                                Value = alphaMul
                            });
                    }
                )
                .Schedule();
        }
    }
}
