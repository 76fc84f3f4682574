/*
 * Reacts to drought-and-pestilence Start and End trigger entities emitted by DisastersSystem. On
 * start it requests a population game-state update. On end it also destroys a share of the living
 * animals and boids. OnStartRunning disables the system unless the shared disaster config contains
 * a drought entry. The work runs in a Burst job that receives the animal entity array, gathered
 * asynchronously, together with the trigger entities found at scheduling time.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Systems
{
    /// <summary>
    ///     System, that is responsible for handling 'Drought and Pestilence' Session Event.
    /// </summary>
    [UpdateAfter(typeof(DisastersSystem))] //be correctly synced with DisasterSystem
    public class DroughtAndPestilenceSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Animals or boids that are not already marked Exploded.
        /// </summary>
        private EntityQuery _animalsQuery;

        #region SystemBase

        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            // Needed because Schedule reads the kill percent from CurrentSettingsSingleton.
            RequireSingletonForUpdate<CustomResourceSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            _animalsQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[]
                {
                    ComponentType.ReadOnly<Components.AnimalBase>(),
                    ComponentType.ReadOnly<BoidBase>()
                }, None = new[] {ComponentType.ReadOnly<Exploded>()}
            });
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Checks IsCreated before disposing the shared config, which DisastersSystem also
            // disposes.
            if (GameStateSystems.GameState.DisastersConfig.IsCreated)
            {
                GameStateSystems.GameState.DisastersConfig.Dispose();
            }
            
            Enabled = true; //just reset
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // No config means no disasters were set up for this mission, so there is nothing to
            // react to.
            if (!GameStateSystems.GameState.DisastersConfig.IsCreated)
            {
                Enabled = false;
                return;
            }

            bool foundDrought = false;
            // Linear scan. A single drought entry anywhere in the list keeps the system enabled.
            for (int i = 0; i < GameStateSystems.GameState.DisastersConfig.disasters.Length; i++)
            {
                if (GameStateSystems.GameState.DisastersConfig.disasters[i].type == DisasterType.DroughtAndPestilence)
                {
                    foundDrought = true;
                    break;
                }
            }

            if (!foundDrought)
            {
                Enabled = false;
            }
        }

        protected override void OnUpdateSimulation()
        {
            // Stops further work this frame if the system has been disabled.
            if (!Enabled)
            {
                return;
            }
            
            // Scheduling is skipped on frames without any trigger, which avoids building the
            // animal array.
            if (!(HasSingleton<StartDisasterSingleton>() || HasSingleton<EndDisasterSingleton>()))
            {
                return;
            }
            
            Dependency = DroughtAndPestilenceCheckJob.Schedule(this, _animalsQuery, DestroyCommandBuffer,ChangeCommandBuffer, Dependency);
        }

        #endregion

        /// <summary>
        ///     Burst compiled job used to schedule start / end of drought & pestilence
        /// </summary>
        [BurstCompile]
        private struct DroughtAndPestilenceCheckJob : IJob
        {
            [ReadOnly]
            private NativeArray<Entity> _animalsEntities;
            [ReadOnly]
            private ComponentDataFromEntity<StartDisasterSingleton> _startDisasterSingletonDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<EndDisasterSingleton> _endDisasterSingletonDataRO;

            /// <summary>
            /// Used to queue population game-state updates through _changeBuffer.
            /// </summary>
            private            GameStateArchetypesStorage _gameStateArchetypesStorage;
            
            /// <summary>
            /// Entity.Null when no trigger of that kind existed at scheduling time, so Execute can
            /// tell which event happened.
            /// </summary>
            private Entity                             _startDisasterSingletonEntity;
            private Entity                             _endDisasterSingletonEntity;
            
            /// <summary>
            /// Treated as a fraction of the animal count, from the global settings.
            /// </summary>
            private float                              _animalsKillPercent;
            private EntityCommandBuffer                _changeBuffer;
            private EntityCommandBuffer                _destroyBuffer;

            public static JobHandle Schedule(SystemBase system, EntityQuery animalsQuery, EntityCommandBuffer destroyBuffer, EntityCommandBuffer changeBuffer,
                                             JobHandle dependency) {
                CurrentSettingsSingleton currentSettings = system.GetSingleton<CurrentSettingsSingleton>();

                // The array is filled asynchronously, so the job waits on both the system
                // dependency and this fill handle.
                NativeArray<Entity> animalsEntities = animalsQuery.ToEntityArrayAsync(Allocator.TempJob, out JobHandle animalsHandle);
                dependency = new DroughtAndPestilenceCheckJob
                    {
                        _animalsEntities = animalsEntities,
                        _startDisasterSingletonDataRO = system.GetComponentDataFromEntity<StartDisasterSingleton>(true),
                        _endDisasterSingletonDataRO   = system.GetComponentDataFromEntity<EndDisasterSingleton>(true),
                        _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                        _startDisasterSingletonEntity = system.HasSingleton<StartDisasterSingleton>() ? system.GetSingletonEntity<StartDisasterSingleton>() : Entity.Null,
                        _endDisasterSingletonEntity = system.HasSingleton<EndDisasterSingleton>() ? system.GetSingletonEntity<EndDisasterSingleton>() : Entity.Null,
                        _animalsKillPercent = currentSettings.globalSettings.data.animalsKillPercent,
                        _changeBuffer                 = changeBuffer,
                        _destroyBuffer = destroyBuffer
                    }
                    .Schedule(JobHandle.CombineDependencies(dependency, animalsHandle));
                // Disposal is scheduled after the job, so the array stays alive while it runs.
                animalsEntities.Dispose(dependency);
                return dependency;
            }

            public void Execute()
            {
                // Start only refreshes population state. Nothing is destroyed.
                if (_startDisasterSingletonEntity != Entity.Null &&
                    _startDisasterSingletonDataRO[_startDisasterSingletonEntity].type == DisasterType.DroughtAndPestilence)
                {
                    _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
                }

                if (_endDisasterSingletonEntity != Entity.Null &&                                                                           _endDisasterSingletonDataRO[
                    _endDisasterSingletonEntity].type      == DisasterType.DroughtAndPestilence)
                {
                    // The count is floored. For example, 57 animals at 0.3 gives floor(17.1) = 17,
                    // and the first 17 entities in query order are queued for destruction.
                    int toDestroy = (int)math.floor(_animalsEntities.Length * _animalsKillPercent);

                    for (int i = 0; i < toDestroy; i++)
                    {
                        _destroyBuffer.DestroyEntity(_animalsEntities[i]);
                    }
                    // Population is refreshed after the destructions are queued.
                    _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
                }
            }
        }
    }
}
