/*
 * Adds up the storage limits for wood/stone/iron, food, spirit and bones into the shared
 * ResourceState. Chunks without a Market add the capacities from their StorageBase data, while
 * Market chunks add the amounts stored in their resource components instead. A second pass adds
 * spirit and bones capacities for chunks that hold either of those storage components. Run
 * executes the job synchronously over the query, and each chunk reads the state, adds to it and
 * writes it back, so the totals build on what the reference held before.
 */
using Components;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Systems.GameStateSystems {
    
    [BurstCompile]
    public struct UpdateStoragesJob : IJobEntityBatch {
        [ReadOnly]
        private ComponentTypeHandle<StorageBase> _storageBaseTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<Market> _marketTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<WoodStorage> _woodStorageTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<StoneStorage> _stoneStorageTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<IronStorage> _ironStorageTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<FoodStorage> _foodStorageTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<BonesStorage> _bonesStorageTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<SpiritStorage> _spiritStorageTypeHandler;
        private NativeReference<ResourceState> _resourceStateReference;

        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeReference<ResourceState> stateReference) {
            new UpdateStoragesJob() {
                _storageBaseTypeHandler = system.GetComponentTypeHandle<StorageBase>(true),
                _marketTypeHandler = system.GetComponentTypeHandle<Market>(true),
                _woodStorageTypeHandler = system.GetComponentTypeHandle<WoodStorage>(true),
                _stoneStorageTypeHandler = system.GetComponentTypeHandle<StoneStorage>(true),
                _ironStorageTypeHandler = system.GetComponentTypeHandle<IronStorage>(true),
                _foodStorageTypeHandler = system.GetComponentTypeHandle<FoodStorage>(true),
                _bonesStorageTypeHandler = system.GetComponentTypeHandle<BonesStorage>(true),
                _spiritStorageTypeHandler = system.GetComponentTypeHandle<SpiritStorage>(true),
                _resourceStateReference = stateReference
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex) {
            // Working copy of the shared state, written back once the whole chunk is processed.
            var currentState = _resourceStateReference.Value;
            var storageBases = chunk.GetNativeArray(_storageBaseTypeHandler);
            var woodStorages = chunk.GetNativeArray(_woodStorageTypeHandler);
            var stoneStorages = chunk.GetNativeArray(_stoneStorageTypeHandler);
            var ironStorages = chunk.GetNativeArray(_ironStorageTypeHandler);
            var foodStorages = chunk.GetNativeArray(_foodStorageTypeHandler);
            var bonesStorages = chunk.GetNativeArray(_bonesStorageTypeHandler);

            // Arrays for components the chunk lacks are empty, so these flags guard every index
            // into them below.
            var hasWoodStorages = chunk.Has(_woodStorageTypeHandler);
            var hasStoneStorages = chunk.Has(_stoneStorageTypeHandler);
            var hasIronStorages = chunk.Has(_ironStorageTypeHandler);
            var hasFoodStorages = chunk.Has(_foodStorageTypeHandler);
            var hasBonesStorages = chunk.Has(_bonesStorageTypeHandler);
            var hasSpiritStorages = chunk.Has(_spiritStorageTypeHandler);
            var hasMarket = chunk.Has(_marketTypeHandler);
            
            // A Market chunk with none of the wood, stone, iron or food components has nothing to
            // add here, so it skips this loop.
            if (!hasMarket || hasWoodStorages || hasStoneStorages || hasIronStorages || hasFoodStorages) {
                for (int i = 0; i < storageBases.Length; i++) {
                    // A non-Market chunk enters this loop even when it holds only spirit or bones
                    // storage, so its wood/stone/iron and food capacities are added too.
                    if (!hasMarket) {
                        var storageBase = storageBases[i];
                        StorageBaseData storageBaseData = storageBase.value.Value;
                        currentState.wsiMaxValue += storageBaseData.woodStoneIronCapacity;
                        currentState.foodMaxValue += storageBaseData.foodCapacity;
                    }
                    else {
                        // For a Market, stored amounts count toward the maximum: wood stored 40
                        // and iron stored 10 raise wsiMaxValue by 50.
                        currentState.wsiMaxValue += hasWoodStorages ? woodStorages[i].stored : 0; 
                        currentState.wsiMaxValue += hasStoneStorages ? stoneStorages[i].stored : 0; 
                        currentState.wsiMaxValue += hasIronStorages ? ironStorages[i].stored : 0;
                        currentState.foodMaxValue += hasFoodStorages ? foodStorages[i].stored : 0;
                    }
                }
            }

            // Spirit and bones capacities come from StorageBase for every entity in the chunk,
            // whether or not it is a Market. SpiritStorage is only checked for presence.
            if (hasSpiritStorages || hasBonesStorages) {
                for (int i = 0; i < storageBases.Length; i++) {
                    var storageBase = storageBases[i];
                    var storageBaseData = storageBase.value.Value;
                    currentState.spiritMaxValue += storageBaseData.spiritCapacity;
                    currentState.bonesMaxValue += storageBaseData.bonesCapacity;
                }
            }

            _resourceStateReference.Value = currentState;
        }
    }
}
