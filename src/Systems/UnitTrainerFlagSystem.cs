/*
 * Keeps each unit trainer's rally flag in step with selection and with the flag commands. Each
 * update it first hides the flags of trainers that are no longer selected. If a flag-set command
 * exists, it places the flags of the selected trainers at the first free map position found from
 * the commanded ground point, and stores that point as the trainer's FlagPoint. If the selection
 * changed, it shows the hidden flags of the selected trainers again at their stored point. All
 * changes go through one command buffer, recorded by jobs chained on Dependency, and the shared
 * global map is read under its registered read dependency.
 */
using Attributes;
using Audio;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Systems.DrawSystems;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using Parent = Unity.Transforms.Parent;

namespace Systems
{
    public class UnitTrainerFlagSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Used only to skip the flag action and cancel handling when no entity has a UnitTrainer.
        /// </summary>
        EntityQuery _trainersQuery;
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
           _trainersQuery = GetEntityQuery(new EntityQueryDesc
           {
               All = new[] {ComponentType.ReadOnly<UnitTrainer>() }
           });
           RequireSingletonForUpdate<GameRunningSingleton>();
           RequireSingletonForUpdate<CurrentSettingsSingleton>();
        }

        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            float elapsedTimeUnscaled = GetSingleton<CurrentSessionTimeSingleton>().elapsedTimeUnscaled;

            // Every job records into this one buffer, and each job is scheduled on the previous
            // Dependency, so their commands are recorded in the order the jobs appear here.
            var buffer = ChangeCommandBuffer;
            
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            Entities.WithNone<UnitTrainerFlagHidden>()
                .WithAll<Translation, UnitTrainerFlag, Parent>().ForEach((Entity e, in Translation translation, in
                    UnitTrainerFlag flag,
                    in Parent parent) =>
                {
                    // A selected parent keeps its flag as it is, so only flags of unselected
                    // trainers are hidden.
                    if (GetComponentDataFromEntity<Selected>(true).HasComponent(parent.Value))
                        return;
                    buffer.RemoveComponent<LinkLine>(e);
                    buffer.AddComponent<UnitTrainerFlagHidden>(e);
                    // Moves the flag 999 units down on y, out of view; SetFlag writes a fresh
                    // Translation when the flag is shown again.
                    buffer.SetComponent(e, new Translation {Value = (translation.Value + new float3(0, -999, 0))});
                    
                    gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.LinkFlag);
                }).Schedule();
            
            bool singletonSet = HasSingleton<UnitTrainerFlagSetCommand>();
            // The Selection bit in the update flags triggers showing the flags of the current
            // selection again.
            bool update = GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Selection);
            if (singletonSet || update)
            {
                var globalMap =
                    SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
                // Both map-reading jobs below are chained after the global map's current writers.
                Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
                if (singletonSet)
                {
                    // The target point comes from the CommandGroundPositionData on the command's
                    // singleton entity.
                    var pos = GetComponent<CommandGroundPositionData>(GetSingletonEntity<UnitTrainerFlagSetCommand>()).value;
                    Entities
                        .WithName("flag_to_point_job")
                        .WithAll<Rotation, Selected, LinkedEntityGroup, Translation>()
                        .ForEach((Entity e, int entityInQueryIndex, ref UnitTrainer trainer,
                            in Rotation rotation, in Selected selected, DynamicBuffer<LinkedEntityGroup> children,
                            in Translation translation) =>
                        {
                            globalMap.GetFirstFreePosition(pos, out float2 spawnPosition, areaId: -1);
                            
                            // Only the first child carrying UnitTrainerFlag is handled; the break
                            // ends the search there.
                            for (int i = 0; i < children.Length; i++)
                            {
                                var entity = children[i].Value;
                                if (GetComponentDataFromEntity<UnitTrainerFlag>(true).HasComponent(entity))
                                {
                                    var flagBuffer = GetBufferFromEntity<Child>(false)[entity];
                                    
                                    for (int j = 0; j < flagBuffer.Length; j++)
                                    {
                                        var flagMeshEntity = flagBuffer[j].Value;
                                        // Stamps each mesh under the flag with the current
                                        // unscaled time, the same stamp the selection job writes
                                        // when it shows a flag.
                                        buffer.SetComponent(flagMeshEntity, new MmAnimationPropertyTime()
                                            {Value = elapsedTimeUnscaled});
                                    }

                                    // A separate entity holding a PlayActionAudioTask requests the
                                    // SetFlag sound once per flag placed; the selection path below
                                    // plays no sound.
                                    var audioEntity = buffer.CreateEntity();
                                    buffer.AddComponent(audioEntity, new PlayActionAudioTask()
                                        {audioActionAudioType = ActionAudioEventType.SetFlag});

                                    SetFlag(entity, spawnPosition, rotation, translation, buffer);

                                    gameStateArchetypesStorage.UpdateGameState(buffer,
                                        GameStateUpdateTaskType.LinkFlag);
                                    break;
                                }
                            }

                            // The point is stored even when no flag child was found, so a later
                            // selection update can still show a flag there.
                            trainer.FlagPoint = spawnPosition;
                        }).WithReadOnly(globalMap).Schedule();
                }

                if (update)
                {
                    Entities
                        .WithAll<Selected, Rotation, LinkedEntityGroup, Translation, UnitTrainer>().WithNone<CurrentBuildingForConstruction>()
                        .ForEach((Entity e, ref UnitTrainer unitTrainer,in Selected selected, in Rotation rotation, DynamicBuffer<LinkedEntityGroup>
                            children, in Translation translation) =>
                        {
                            // A NaN in FlagPoint.x marks a trainer with no flag point: it skips
                            // the free-position check and, further down, shows no flag.
                            if (!float.IsNaN(unitTrainer.FlagPoint.x))
                            {
                                // is this flag point still free?
                                globalMap.GetFirstFreePosition(unitTrainer.FlagPoint, out float2 _p_);
                                
                                // no? set a new one
                                if (math.any(_p_ != unitTrainer.FlagPoint))
                                {
                                    // If the stored point is no longer free, the returned position
                                    // differs in at least one component and replaces it.
                                    unitTrainer.FlagPoint = _p_;
                                }
                            }
                            
                            for (int i = 0; i < children.Length; i++)
                            {
                                var entity = children[i].Value;
                                // Only a flag that is still hidden is shown again; a visible flag
                                // is left where it is.
                                if (GetComponentDataFromEntity<UnitTrainerFlag>(true).HasComponent(entity) &&
                                    GetComponentDataFromEntity<UnitTrainerFlagHidden>(true).HasComponent(entity))
                                {
                                    // With no flag point, the hidden flag stays hidden.
                                    if (float.IsNaN(unitTrainer.FlagPoint.x)) break;

                                    var flagBuffer = GetBufferFromEntity<Child>(false)[entity];
                                    for (int j = 0; j < flagBuffer.Length; j++)
                                    {
                                        var flagMeshEntity = flagBuffer[j].Value;
                                        buffer.SetComponent(flagMeshEntity, new MmAnimationPropertyTime()
                                            {Value = elapsedTimeUnscaled});
                                    }

                                    var pos = unitTrainer.FlagPoint;
                                    SetFlag(entity, pos, rotation, translation, buffer);
                                    gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.LinkFlag);

                                    break;
                                }
                            }
                        }).WithReadOnly(globalMap).Schedule();
                }
                
                // Registers these jobs as readers, so later writers of the global map wait for
                // them.
                SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
            }


            // With no trainers present, the action and cancel commands are ignored and
            // hasUnitTrainerFlag keeps its value.
            if(_trainersQuery.IsEmptyIgnoreFilter)
                return;
            
            bool cancel = HasSingleton<CancelFlagCommand>();

            // If both this command and a cancel command exist in the same update, the flag is set
            // true and then cleared below, and two LinkFlag updates are queued.
            if (HasSingleton<UnitTrainerFlagActionCommand>())
            {
                GameState.CommonState.hasUnitTrainerFlag = true;
                
                var archetypes = gameStateArchetypesStorage;
                Job.WithCode(() =>
                {
                    archetypes.UpdateGameState(buffer, GameStateUpdateTaskType.LinkFlag);
                }).Schedule();
            }
                
            if (cancel && GameState.CommonState.hasUnitTrainerFlag)
            {
                GameState.CommonState.hasUnitTrainerFlag = false;
                
                var archetypes = gameStateArchetypesStorage;
                Job.WithCode(() =>
                {
                    archetypes.UpdateGameState(buffer, GameStateUpdateTaskType.LinkFlag);
                }).Schedule();
            }
        }

        /// <summary>
        /// Places a flag child at a world ground point. It converts that point into the parent's
        /// local frame and writes the local and world transforms together, then links the flag to
        /// the parent with a line and clears its hidden tag.
        /// </summary>
        private static void SetFlag(Entity flagEntity, float2 globalPosition, Rotation parentRotation, Translation parentTranslation,
            EntityCommandBuffer buffer)
        {
            // Multiplying by identity leaves the inverse unchanged; giving the child the inverse
            // of the parent's rotation cancels it, so the flag keeps the world orientation.
            quaternion inverseRotation = math.mul(quaternion.identity, math.inverse(parentRotation.Value));
            // Subtracts the parent's translation from the target and rotates the result into the
            // parent's frame, keeping x and z. With an unrotated parent, this is just the xz of
            // the converted target minus the parent's translation.
            float2 quadPos =
                (math.mul(math.inverse(parentRotation.Value), globalPosition.ToF3() - parentTranslation.Value).xz);

            buffer.SetComponent(flagEntity, new Translation {Value = quadPos.ToF3()});
            
            buffer.SetComponent(flagEntity, new Rotation {Value = inverseRotation});
            

            // Writing LocalToParent and LocalToWorld directly keeps the matrices consistent with
            // the new position before the transform systems next rebuild them.
            buffer.SetComponent(flagEntity, new LocalToParent
            {
                Value = float4x4.TRS(quadPos.ToF3(), inverseRotation, 1)
            });

            buffer.SetComponent(flagEntity, new LocalToWorld
            {
                Value = float4x4.TRS(globalPosition.ToF3(), quaternion.identity, 1)
            });

            // The line runs from the trainer's ground position to the flag's world target; the
            // hide job removes it again.
            buffer.AddComponent(flagEntity, new LinkLine
            {
                From = parentTranslation.Value.xz, To = globalPosition
            });
            
            buffer.RemoveComponent<UnitTrainerFlagHidden>(flagEntity);
        }
    }
}
