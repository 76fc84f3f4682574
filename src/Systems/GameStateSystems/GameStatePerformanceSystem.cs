/*
 * Recomputes the undead totals: spreader totals, army allowance totals and the bones-per-zombie
 * rate. Each job's static Run resets the GameState accumulators it writes to. It then runs the job
 * synchronously over the given query and copies the final sums into GameState.CommonState. The
 * spreader and allowance jobs also fill maps keyed by ObjectId, where each entry holds how many
 * entities of that id had a nonzero price and the sum of their prices.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.UIComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility.EntityCommands;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSpreaderDataJob : IJobEntityBatch
    {
        [ReadOnly]
        private ComponentTypeHandle<UndeadDisabled> _undeadDisabledTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<PriceBase> _priceBaseTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<ObjectId> _objectIdTypeHandler;

        private NativeParallelHashMap<int, Utility.UndeadValueData> _spreaderMap;
        private NativeReference<int> _undeadSpreader;
        private NativeReference<int> _undeadSpreaderEnabled;

        /// <summary>
        /// This also zeroes the allowance accumulator and clears the allowance map, although this
        /// job never refills them. The allowance figures stay empty until
        /// UpdateAllowanceDataJob.Run runs again.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query)
        {
            GameState.UndeadAllowanceCalculation.Value = 0;
            GameState.UndeadSpreaderCalculation.Value = 0;
            GameState.UndeadSpreaderEnabledCalculation.Value = 0;

            GameState.AllowanceDataByIdMap.Clear();
            GameState.SpreaderDataByIdMap.Clear();

            new UpdateSpreaderDataJob
            {
                _undeadDisabledTypeHandler = system.GetComponentTypeHandle<UndeadDisabled>(true),
                _priceBaseTypeHandler = system.GetComponentTypeHandle<PriceBase>(true),
                _objectIdTypeHandler = system.GetComponentTypeHandle<ObjectId>(true),

                _spreaderMap = GameState.SpreaderDataByIdMap,
                _undeadSpreader = GameState.UndeadSpreaderCalculation,
                _undeadSpreaderEnabled = GameState.UndeadSpreaderEnabledCalculation
            }.Run(query);

            // The accumulators are read only after Run returns, because Run completes the job on
            // the calling thread before it returns.
            GameState.CommonState.undeadSpreader = GameState.UndeadSpreaderCalculation.Value;
            GameState.CommonState.curseActiveSpreaderCount = GameState.UndeadSpreaderEnabledCalculation.Value;
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            NativeArray<PriceBase> priceBases = chunk.GetNativeArray(_priceBaseTypeHandler);
            NativeArray<ObjectId> objectIds = chunk.GetNativeArray(_objectIdTypeHandler);
            // This is checked once per chunk: UndeadDisabled belongs to the archetype, so every
            // entity in the chunk gives the same answer.
            bool hasComponent = chunk.Has(_undeadDisabledTypeHandler);

            for (int j = 0; j < priceBases.Length; j++)
            {
                int objectId = objectIds[j].value;
                var priceBaseData = priceBases[j].Value();

                // Any nonzero price counts, negative prices included. A zero-price entity adds
                // nothing to the count and creates no map entry.
                if (priceBaseData.spreaderPrice != 0)
                {
                    // Example: two entities with ObjectId 5 and spreaderPrice 3, one of them in a
                    // chunk with UndeadDisabled. map[5] ends as count 2 and value 6, the spreader
                    // total gains 6, and the enabled total gains only 3.
                    var dataByIdUpdated = _spreaderMap.ContainsKey(objectId) ? _spreaderMap[objectId] : new Utility.UndeadValueData();

                    dataByIdUpdated.count += 1;
                    dataByIdUpdated.value += priceBaseData.spreaderPrice;
                    _undeadSpreader.Value += priceBaseData.spreaderPrice;

                    if (!hasComponent)
                        _undeadSpreaderEnabled.Value += priceBaseData.spreaderPrice;

                    // The entry is a struct value read out of the map, so it must be written back
                    // for the increments to persist.
                    _spreaderMap[objectId] = dataByIdUpdated;
                }
            }
        }
    }

    [BurstCompile]
    public struct UpdateAllowanceDataJob : IJobEntityBatch
    {
        [ReadOnly]
        private ComponentTypeHandle<PriceBase> _priceBaseTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<ObjectId> _objectIdTypeHandler;

        private NativeParallelHashMap<int, Utility.UndeadValueData> _allowanceMap;
        private NativeReference<int> _undeadArmyAllowance;

        /// <summary>
        /// Resets only the allowance state, so this can run without the spreader job.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query)
        {
            GameState.UndeadAllowanceCalculation.Value = 0;
            GameState.AllowanceDataByIdMap.Clear();

            new UpdateAllowanceDataJob
            {
                _priceBaseTypeHandler = system.GetComponentTypeHandle<PriceBase>(true),
                _objectIdTypeHandler = system.GetComponentTypeHandle<ObjectId>(true),

                _allowanceMap = GameState.AllowanceDataByIdMap,
                _undeadArmyAllowance = GameState.UndeadAllowanceCalculation
            }.Run(query);

            GameState.CommonState.undeadArmyAllowance = GameState.UndeadAllowanceCalculation.Value;
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            NativeArray<PriceBase> priceBases = chunk.GetNativeArray(_priceBaseTypeHandler);
            NativeArray<ObjectId> objectIds = chunk.GetNativeArray(_objectIdTypeHandler);

            for (int j = 0; j < priceBases.Length; j++)
            {
                int objectId = objectIds[j].value;
                var priceBaseData = priceBases[j].Value();

                // As with spreaders, a zero allowancePrice is skipped entirely, while a negative
                // one is counted and summed.
                if (priceBaseData.allowancePrice != 0)
                {
                    var dataByIdUpdated = _allowanceMap.ContainsKey(objectId) ? _allowanceMap[objectId] : new Utility.UndeadValueData();

                    dataByIdUpdated.count += 1;
                    dataByIdUpdated.value += priceBaseData.allowancePrice;
                    _undeadArmyAllowance.Value += priceBaseData.allowancePrice;

                    _allowanceMap[objectId] = dataByIdUpdated;
                }
            }
        }
    }

    [BurstCompile]
    public struct UpdateZombieToBonesConvertRate : IJobEntityBatch
    {
        [ReadOnly]
        private ComponentTypeHandle<UndeadConverterBase> _zombieConverterBaseDataRO;

        private NativeReference<int> _rateRef;

        public static void Run(SystemBase system, EntityQuery query)
        {
            // NativeReference clears its memory by default, so the rate stays 0 when the query
            // matches no entities.
            NativeReference<int> rate = new NativeReference<int>(Allocator.TempJob);

            new UpdateZombieToBonesConvertRate
            {
                _zombieConverterBaseDataRO = system.GetComponentTypeHandle<UndeadConverterBase>(true),

                _rateRef = rate
            }.Run(query);

            GameState.CommonState.bonesPerZombieRate = rate.Value;
            // The TempJob allocation is released right after its value is copied out.
            rate.Dispose();
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            NativeArray<UndeadConverterBase> zombieConverterBases = chunk.GetNativeArray(_zombieConverterBaseDataRO);

            // Each non-empty chunk overwrites the value. With several converter entities, the
            // result comes from the first entity of the last chunk processed.
            if (zombieConverterBases.Length > 0)
                _rateRef.Value = zombieConverterBases[0].value.Value.count;
        }
    }
}
