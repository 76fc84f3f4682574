/*
 * Unblocks per-unit skills once a unit's health falls to a configured fraction of its maximum. On
 * each fight update, first in FightGroup, a parallel batch job visits living entities that still
 * carry a SkillHealthUnblockConditionBuffer. For each entry whose threshold is met, it clears that
 * skill's blocked bits and drops the entry. When an entity's buffer is empty, removal of the
 * buffer component is queued on the system's change command buffer, so the entity leaves the query
 * once that buffer is played back.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Skills;
using JetBrains.Annotations;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    [UpdateInGroup(typeof(FightGroup), OrderFirst = true)]
    public class UnblockSkillsPerUnit : SystemBaseSimulation
    {
        private EntityQuery _healthBasedUnblock;

        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();

            // Dead entities and entities awaiting delayed destruction are left out, so their
            // skills keep their current blocked state.
            var healthBasedUnlockDescription = new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadWrite<SkillHealthUnblockConditionBuffer>(),
                    ComponentType.ReadWrite<SkillsData>(),
                    ComponentType.ReadOnly<HealthBase>(),
                    ComponentType.ReadOnly<Health>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            };

            _healthBasedUnblock = GetEntityQuery(healthBasedUnlockDescription);
            RequireForUpdate(GetEntityQuery(healthBasedUnlockDescription));
        }

        protected override void OnUpdateSimulation()
        {
            // A parallel writer lets batches queue component removals concurrently, and the
            // returned handle becomes the system's Dependency.
            var sikillsCbufferParallel = ChangeCommandBuffer.AsParallelWriter();
            Dependency = UnblockSkillWithHealthJob
                .ScheduleParallel(this, _healthBasedUnblock, Dependency, sikillsCbufferParallel);
        }

        [BurstCompile]
        internal struct UnblockSkillWithHealthJob : IJobEntityBatch
        {
            /// <summary>
            /// Buffers are reached through a per-entity lookup, which the safety system would
            /// otherwise refuse to write from parallel batches. Each entity belongs to one chunk,
            /// so each buffer is touched by only one batch.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private BufferFromEntity<SkillHealthUnblockConditionBuffer> _skillHealthUnblockConditionBufferRW;

            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;

            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;

            [ReadOnly]
            private ComponentTypeHandle<HealthBase> _healthBaseHandleRO;

            [ReadOnly]
            private ComponentTypeHandle<Health> _healthHandleRO;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            public static JobHandle ScheduleParallel(SystemBase system,
                                                     EntityQuery query,
                                                     JobHandle dependency,
                                                     EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                // Handles are taken at scheduling time: the buffer lookup and SkillsData are
                // requested writable, both health components read-only.
                var job = new UnblockSkillWithHealthJob()
                {
                    _skillHealthUnblockConditionBufferRW = system.GetBufferFromEntity<SkillHealthUnblockConditionBuffer>(false),
                    _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(false),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _healthBaseHandleRO = system.GetComponentTypeHandle<HealthBase>(true),
                    _healthHandleRO = system.GetComponentTypeHandle<Health>(true),
                    _changeBufferParallel = changeBufferParallel
                };

                return job.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(_entityHandleRO);
                var skillsDatas = chunk.GetNativeArray(_skillsDataHandleRW);
                var healthBases = chunk.GetNativeArray(_healthBaseHandleRO);
                var healthes = chunk.GetNativeArray(_healthHandleRO);

                for (int i = 0; i < entities.Length; i++)
                {
                    // SkillsData is copied out as a struct, so it is changed through ref and then
                    // written back into the chunk array.
                    var sd = skillsDatas[i];
                    Unblock(entities[i], healthes[i], healthBases[i], batchIndex, ref sd);
                    skillsDatas[i] = sd;
                }
            }

            private void Unblock(Entity e,
                                 Health health,
                                 HealthBase healthBase,
                                 int batchIndex,
                                 ref SkillsData skillsData)
            {
                // Health as a fraction of maximum, clamped to 0..1; for example 30 of 100 gives
                // 0.3, and health above maximum gives 1.
                var result = math.clamp(health.currentHealth / healthBase.value.Value.maxHealth, 0f, 1f);

                var unlockBufferRO = _skillHealthUnblockConditionBufferRW[e];

                // Iterates backwards because RemoveAtSwapBack moves the last entry into slot i,
                // and that entry has already been checked.
                for (int i = unlockBufferRO.Length - 1; i >= 0; i--)
                {
                    var buffer = unlockBufferRO[i];
                    // An entry fires when the fraction is at or below its threshold and its skill
                    // is still blocked. At 0.3, an entry with threshold 0.5 clears its skill bits
                    // and is removed, while an entry with threshold 0.25 stays. An entry whose
                    // skill bits are already clear is also kept.
                    if (result <= buffer.value && (skillsData.blockedPerUnitSkills & buffer.skill) != 0)
                    {
                        skillsData.blockedPerUnitSkills &= ~buffer.skill;
                        unlockBufferRO.RemoveAtSwapBack(i);
                    }
                }

                // The removal is deferred through the command buffer and keyed by batchIndex.
                // Until it plays back, the empty buffer stays on the entity and the loop above
                // simply does nothing for it.
                if (unlockBufferRO.Length == 0)
                    _changeBufferParallel.RemoveComponent<SkillHealthUnblockConditionBuffer>(batchIndex, e);
            }
        }
    }
}
