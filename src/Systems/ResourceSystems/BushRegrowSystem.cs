/*
 * Refills emptied berry bushes over time. The system matches bushes that carry both an emptying
 * timestamp and the empty marker. Each frame, unless a win/lose state exists, it schedules a
 * chunk-parallel Burst job that reads the regrow duration and the session clock from singletons.
 * The job works out how many whole berries should exist now, and records new BerryBush and
 * BushFillData values only when that number is above the current amount. When a bush reaches its
 * maximum, the job also fills its progress bar and removes the timestamp and the empty marker, so
 * the bush drops out of the query.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Systems.ResourceSystems
{
    [UpdateInGroup(typeof(ResourceProducingGroup))]
    public class BushRegrowSystem : SystemBaseSimulation
    {
        private EntityQuery _berryBushes;

        protected override void OnCreateSimulation()
        {
            // Only bushes that still carry SourceResourceEmpty and EmptyingTime are regrowing;
            // removing either one ends processing for that bush.
            _berryBushes = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<BerryBush>(),
                    ComponentType.ReadOnly<EmptyingTime>(),
                    ComponentType.ReadOnly<SourceResourceEmpty>()
                }
            });

            // With the singleton requirements below, the update is skipped when no bush is
            // regrowing or a needed singleton is absent, so the job's GetSingleton calls always
            // find their data.
            RequireForUpdate(_berryBushes);
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
        }

        protected override void OnUpdateSimulation()
        {
            if (HasSingleton<WinLoseSingleton>()) return; // Avoid spamming with world changes when destroying everything
            // Writes are deferred through the parallel command buffer, so component changes appear
            // only when that buffer plays back, not inside this frame's job.
            Dependency = BushRegrowJob.ScheduleParallel(this, _berryBushes, Dependency, ChangeCommandBuffer.AsParallelWriter());
        }
    }

    [BurstCompile]
    public struct BushRegrowJob : IJobEntityBatch
    {
        /// <summary>
        /// Every job input is read-only; all changes are recorded as commands keyed by batchIndex.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<ProgressBarReference> _progressBarReferenceDataRO;

        [ReadOnly] private ComponentTypeHandle<EmptyingTime> _emptyingTimeHandleRO;
        [ReadOnly] private ComponentTypeHandle<BerryBush> _berryBushHandleRO;
        [ReadOnly] private EntityTypeHandle _entityHandleRO;

        [ReadOnly] private float _bushRegrowTime;
        [ReadOnly] private float _elapsedTime;

        private EntityCommandBuffer.ParallelWriter _commandBufferParallel;

        public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter commandBufferParallel)
        {
            var job = new BushRegrowJob
            {
                _progressBarReferenceDataRO = system.GetComponentDataFromEntity<ProgressBarReference>(true),

                _emptyingTimeHandleRO = system.GetComponentTypeHandle<EmptyingTime>(true),
                _berryBushHandleRO = system.GetComponentTypeHandle<BerryBush>(true),
                _entityHandleRO = system.GetEntityTypeHandle(),

                _bushRegrowTime = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.bushRegrowTime,
                _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,

                _commandBufferParallel = commandBufferParallel
            };
            // Chunk granularity makes each batch a whole chunk, so batchIndex gives each chunk its
            // own sort key for the recorded commands; the default entity array adds no extra
            // entity filter.
            return job.ScheduleParallel(query, ScheduleGranularity.Chunk, default(NativeArray<Entity>), dependency);
        }

        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            var entities = batchInChunk.GetNativeArray(_entityHandleRO);
            var bushes = batchInChunk.GetNativeArray(_berryBushHandleRO);
            var emptyingTimes = batchInChunk.GetNativeArray(_emptyingTimeHandleRO);

            for (int i = 0; i < entities.Length; i++)
                ProcessBush(entities[i], bushes[i], emptyingTimes[i], batchIndex);
        }

        private void ProcessBush(Entity bushEntity, BerryBush bushData, EmptyingTime emptyingTime, int batchIndex)
        {
            // Example: with a regrow time of 60 and 30 seconds since emptying, this gives 0.5; the
            // clamp holds it at 1 once the full time has passed and at 0 if the clock is behind
            // the timestamp.
            var fillPercent = math.clamp((_elapsedTime - emptyingTime.time) / _bushRegrowTime, 0f, 1f);
            // With a maximum of 7 and a fill of 0.5, 3.5 floors to 3 berries; flooring means the
            // maximum is reached only at a fill of exactly 1.
            var newCount = (int)math.floor(bushData.maxFoodAmount * fillPercent);

            // Skips bushes whose whole-berry count would not grow, so frames that don't add a
            // berry record no commands.
            if (newCount <= bushData.currentFoodAmount) return;

            var isDone = newCount == bushData.maxFoodAmount;

            ApplyBushRegrow(bushEntity, fillPercent, newCount, bushData.maxFoodAmount, batchIndex, isDone);

            if (!isDone) return;

            FinalizeRegrow(bushEntity, batchIndex);
        }

        private void FinalizeRegrow(Entity bushEntity, int batchIndex)
        {
            // Bushes without a progress bar reference simply skip the bar update.
            if (_progressBarReferenceDataRO.HasComponent(bushEntity))
            {
                var barEntity = _progressBarReferenceDataRO[bushEntity].Bar;

                _commandBufferParallel.SetComponent(batchIndex, barEntity, new BarFillPercent
                {
                    Value = 1f
                });
            }

            // Removing these two components stops the query from matching the bush, which ends its
            // regrow cycle.
            _commandBufferParallel.RemoveComponent<SourceResourceEmpty>(batchIndex, bushEntity);
            _commandBufferParallel.RemoveComponent<EmptyingTime>(batchIndex, bushEntity);
        }

        private void ApplyBushRegrow(Entity bushEntity, float fillPercent, int newCount, int maxCount, int batchIndex, bool isDone)
        {
            var newBerryBush = new BerryBush
            {
                currentFoodAmount = newCount,
                maxFoodAmount = maxCount
            };

            var newFillData = new BushFillData
            {
                Value = new float4(fillPercent, 0f, 0f, isDone ? 0 : -1)
            };

            _commandBufferParallel.SetComponent(batchIndex, bushEntity, newFillData);
            _commandBufferParallel.SetComponent(batchIndex, bushEntity, newBerryBush);
        }
    }
}
