/*
 * Holds per-chunk entity jobs that InnerMissionEventSystem uses to inspect mission state. Each
 * job's Execute fetches the chunk's entity and component arrays once, walks every index, and hands
 * that entity's data to its OriginalLambdaBody. The bodies report results in two ways: through
 * fields on the job struct itself (flags, health numbers, a pickup count), and through the __this
 * reference to the owning system, which reaches _position, the UI message call, the trigger buffer
 * and the command buffers. Structural changes such as removing Detected or destroying pickup
 * entities go through ChangeCommandBuffer and DestroyCommandBuffer, so they take effect only when
 * those buffers play back, not during the loop. Result fields are overwritten per entity, so when
 * several entities match, the last one processed wins, except for flags and counts that only
 * accumulate.
 */
namespace Systems.MissionEventsSystems
{
    using Components;
    using Components.RawComponents;
    using ScriptableObjectDefinitions;
    using Components.RawComponents.FightComponents;
    using Unity.Jobs;
    using Unity.Entities;
    using Unity.Collections;
    using Utility;

    public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
        partial struct InnerMissionEventSystem_LambdaJob_25_Job : IJobEntityBatch
        {
            /// <summary>
            /// Reads the chunk's entity array and its read-only Translation array once, then passes
            /// the entity and Translation at each index i to OriginalLambdaBody. A chunk stores
            /// components in parallel arrays, so index i names the same entity in both.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var __entityTypeHandle = __eTypeHandle;
                var chunkEntityData =
                    InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandle);
                var __translationTypeHandle = this.__translationTypeHandle;
                var chunkComponentDataData =
                    InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(
                        chunk, __translationTypeHandle);
                var chunk_Count = chunk.Count;

                for (var i = 0; i != chunk_Count; i++)
                {
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(
                        chunkEntityData,
                        i);
                    // ref readonly avoids copying the Translation, and the in parameter keeps the
                    // body from changing the chunk's data.
                    ref readonly var translation =
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>
                            (chunkComponentDataData, i);
                    {
                        OriginalLambdaBody(e, in translation);
                    }
                }
            }
        }

        /// <summary>
        /// Shows a character message and calls TriggerToBuffer(2) for each building whose current
        /// map bounds the owning system reports as visible.
        /// </summary>
        internal struct InnerMissionEventSystem_LambdaJob_26_Job : IJobEntityBatch
        {
            /// <summary>
            /// Reference to the owning system; since the system is a class, calls and field writes
            /// through it act on the live system rather than a copy.
            /// </summary>
            public InnerMissionEventSystem __this;
            
            
            [ReadOnly] public ComponentTypeHandle<Components.BuildingBase> __buildingBaseTypeHandle;
            
            private void OriginalLambdaBody(in Components.BuildingBase buildingBase)
            {
                // Buildings outside the visible area are skipped, so nothing happens until at
                // least one building's bounds pass IsAreaVisible.
                if (!__this.IsAreaVisible(buildingBase.currentMapWorldBounds))
                    return;

                // Runs once per visible building, so with two visible buildings the message is
                // shown and TriggerToBuffer(2) is called twice in the same pass.
                UI.New.UIViewManager.ShowCharacterMessage(
                    __this.EventSettings.mission4aScottMessage
                );

                __this.TriggerToBuffer(2);
            }

            /// <summary>
            /// Uses the same per-chunk walk as the other jobs but reads only BuildingBase, with no
            /// entity array, because the body never uses the entity.
            /// </summary>
            public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
            {
                var __buildingBaseTypeHandle = this.__buildingBaseTypeHandle;
                var chunkComponentDataData =
                    InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.BuildingBase>(
                        chunk,
                        __buildingBaseTypeHandle);
                var chunk_Count = chunk.Count;

                for (var i = 0; i != chunk_Count; i++)
                {
                    ref readonly var buildingBase =
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.BuildingBase>
                            (chunkComponentDataData, i);
                    {
                        OriginalLambdaBody(in buildingBase);
                    }
                }
            }
        }

        /// <summary>
        /// Copies a matching entity's position onto the owning system and records in a job field
        /// that at least one such entity was processed.
        /// </summary>
        internal struct InnerMissionEventSystem_LambdaJob_27_Job : IJobEntityBatch
        {
            public InnerMissionEventSystem __this;
            /// <summary>
            /// Only ever set to true in this job, so it keeps its starting value only when the
            /// query yields no entity.
            /// </summary>
            public bool hasScott;
            
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

            private void OriginalLambdaBody(Entity e, in Unity.Transforms.Translation translation)
            {
                // Written per entity, so with several matches _position ends up holding the
                // Translation of the last one processed.
                __this._position = translation.Value;
                hasScott = true;
            }

            public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
            {
                var __entityTypeHandle = __eTypeHandle;
                var chunkEntityData =
                    InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandle);
                var __translationTypeHandle = this.__translationTypeHandle;
                var chunkComponentDataData =
                    InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(
                        chunk, __translationTypeHandle);
                var chunk_Count = chunk.Count;

                for (var i = 0; i != chunk_Count; i++)
                {
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(
                        chunkEntityData,
                        i);
                    ref readonly var translation =
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>
                            (chunkComponentDataData, i);
                    {
                        OriginalLambdaBody(e, in translation);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one unit's fight, health, fog and detection state into job fields and stores its
        /// position on the owning system.
        /// </summary>
        internal struct InnerMissionEventSystem_LambdaJob_28_Job : IJobEntityBatch
        {
            public InnerMissionEventSystem __this;
            /// <summary>
            /// Only ever set to true, never back to false, so it stays true if any processed entity
            /// has a cast or fight target.
            /// </summary>
            public bool hasAttackTarget;
            public bool bossDetected;
            public bool bossVisible;
            public bool dead;
            public int hp;
            public int maxHp;
            
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Components.Health> __healthTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Components.HealthBase> __healthBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Components.RawComponents.HideUnitInFog> __hideInFogTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.FightComponents.UnitFightState>
                __Components_RawComponents_FightComponents_UnitFightState_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Detected> __Components_RawComponents_Detected_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Components.RawComponents.Dead> __Components_RawComponents_Dead_FromEntity;
            
            private void OriginalLambdaBody(Entity e, in Unity.Transforms.Translation translation,
                in Components.Health health, in Components.HealthBase healthBase,
                in Components.RawComponents.HideUnitInFog hideInFog)
            {
                // UnitFightState is read through a by-entity lookup and checked for presence
                // first, so entities without it leave hasAttackTarget unchanged.
                if (__Components_RawComponents_FightComponents_UnitFightState_FromEntity.HasComponent(e))
                {
                    var fightState =
                        __Components_RawComponents_FightComponents_UnitFightState_FromEntity[e];

                    if (fightState.HasInCurrentState(Utility.EnumsStorage.UnitFightStates.WithCastTarget
                         | Utility.EnumsStorage.UnitFightStates.WithFightTarget
                     ))
                    {
                        hasAttackTarget = true;
                    }
                }

                // Casting the float maxHealth to int drops the fraction: 99.7 becomes 99.
                this.maxHp = (int)healthBase.value.Value.maxHealth;
                // Health is rounded up, then floored at zero. For example, 12.3 gives 13, 0.2
                // gives 1 so a sliver of health still shows, and -4.5 gives ceil -4 and then max
                // 0.
                var currentHp = (int)Unity.Mathematics.math.max(0.0f, Unity.Mathematics.math.ceil(health.currentHealth));
                // The clamp keeps hp within 0..maxHp: with maxHealth 100 and currentHealth 120.2,
                // ceil gives 121 and the clamp returns 100.
                this.hp = Unity.Mathematics.math.clamp(currentHp, 0, this.maxHp);
                // The unit counts as visible only when its HideUnitInFog value is zero or below;
                // any positive value means hidden.
                bossVisible = hideInFog.Value <= 0.0f;
                bossDetected =
                    __Components_RawComponents_Detected_FromEntity.HasComponent(e);
                // bossDetected and dead reflect only whether the tag components are present, read
                // through by-entity lookups.
                dead = __Components_RawComponents_Dead_FromEntity.HasComponent(e);

                if (bossDetected)
                {
                    // Detected is removed through the command buffer, so it stays on the entity
                    // until playback. After that, later runs report bossDetected false unless
                    // Detected is added again, so each detection is reported once.
                    __this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.Detected>(e);
                }

                // Overwritten per entity like hp and the flags, so when several units match, the
                // last processed unit's values remain.
                __this._position = translation.Value;
            }

            /// <summary>
            /// Fetches the entity array and four read-only component arrays once per chunk, then
            /// passes the entries at each index to the body. The by-entity lookups cover components
            /// that a queried entity may lack.
            /// </summary>
            public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
            {
                var __entityTypeHandle = __eTypeHandle;
                var chunkEntityData =
                    InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandle);
                var __translationTypeHandle = this.__translationTypeHandle;
                var chunkComponentDataData =
                    InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(
                        chunk, __translationTypeHandle);
                var __healthTypeHandle = this.__healthTypeHandle;
                var __healthBaseTypeHandle = this.__healthBaseTypeHandle;
                var __hideInFogTypeHandle = this.__hideInFogTypeHandle;
                var chunkComponentDataData1 =
                    InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.Health>(chunk,
                        __healthTypeHandle);
                var chunkComponentDataData2 =
                    InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.HealthBase>(chunk,
                        __healthBaseTypeHandle);
                var chunkComponentDataData3 =
                    InternalCompilerInterface
                        .UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.RawComponents.HideUnitInFog>
                        (chunk, __hideInFogTypeHandle);
                var chunk_Count = chunk.Count;

                for (var i = 0; i != chunk_Count; i++)
                {
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(
                        chunkEntityData, i);
                    ref readonly var translation =
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>
                            (chunkComponentDataData, i);
                    ref readonly var health =
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.Health>
                            (chunkComponentDataData1, i);
                    ref readonly var healthBase =
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.HealthBase>
                            (chunkComponentDataData2, i);
                    ref readonly var hideInFog =
                        ref InternalCompilerInterface
                            .UnsafeGetRefToNativeArrayPtrElement<Components.RawComponents.HideUnitInFog>
                            (chunkComponentDataData3, i);
                    {
                        OriginalLambdaBody(e, in translation, in health, in healthBase, in hideInFog);
                    }
                }
            }
        }

        /// <summary>
        /// Counts and consumes pickup events: each MissionPickableEvent entity adds to count and is
        /// queued for destruction.
        /// </summary>
        internal struct InnerMissionEventSystem_LambdaJob_29_Job : IJobEntityBatch
        {
            public InnerMissionEventSystem __this;
            /// <summary>
            /// Running total over every chunk this job instance processes; the job only ever adds
            /// to it.
            /// </summary>
            public int count;
            
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Components.RawComponents.MissionPickableEvent> __missionPickableTypeHandle;
            
            private void OriginalLambdaBody(Entity e, in Components.RawComponents.MissionPickableEvent missionPickable)
            {
                // A count of zero or below is treated as one pickup: count 3 adds 3, while 0 or -2
                // adds 1.
                count += missionPickable.count > 0 ? missionPickable.count : 1;
                // Destruction is queued on DestroyCommandBuffer, so the entity is still iterated
                // in this pass but is gone after playback, which keeps the event from being
                // counted again in a later run.
                __this.DestroyCommandBuffer.DestroyEntity(e);
            }

            /// <summary>
            /// Fetches the entity and MissionPickableEvent arrays once per chunk and indexes them
            /// together.
            /// </summary>
            public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
            {
                var __entityTypeHandle = __eTypeHandle;
                var chunkEntityData =
                    InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandle);
                var __missionPickableTypeHandle = this.__missionPickableTypeHandle;
                var chunkComponentDataData =
                    InternalCompilerInterface
                        .UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.RawComponents.MissionPickableEvent>(chunk,
                            __missionPickableTypeHandle);
                var chunk_Count = chunk.Count;

                for (var i = 0; i != chunk_Count; i++)
                {
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(
                        chunkEntityData, i);
                    ref readonly var missionPickable =
                        ref InternalCompilerInterface
                            .UnsafeGetRefToNativeArrayPtrElement<Components.RawComponents.MissionPickableEvent>
                            (chunkComponentDataData, i);
                    {
                        OriginalLambdaBody(e, in missionPickable);
                    }
                }
            }
        }
    }
}
