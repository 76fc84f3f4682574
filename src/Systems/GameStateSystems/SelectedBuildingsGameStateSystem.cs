/*
 * Burst-compiled entity-batch jobs that each walk the chunks of an entity query and add building
 * data into a shared NativeReference: storage totals, burial and house birth figures, housemate
 * and stall capacity, gate timers and worker counts go into SelectedBuildingsState, while stall
 * capacity also goes into CommonState's population maximum. Each job has a static Run that builds
 * it from a SystemBase's read-only type handles and calls job.Run, so its chunks are handled one
 * after another on the calling thread. Every Execute copies the referenced struct, adds this
 * chunk's values and writes it back, so totals build up across chunks and across jobs that share
 * one reference. Nothing here resets the state, so all sums start from whatever values the caller
 * left in the reference.
 */
using System;
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents;
using Components.Structs;
using DefaultNamespace;
using JetBrains.Annotations;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Random = Unity.Mathematics.Random;

namespace Systems.GameStateSystems
{

    /// <summary>
    /// Sums stored amounts and capacities of the queried storage buildings into the
    /// selected-buildings state, testing per chunk which storage components are present.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedStoragesJob : IJobEntityBatch
    {
        /// <summary>
        /// Every storage entity is read through this handle: its blob supplies the capacities that
        /// decide which resource totals a building adds to.
        /// </summary>
        [ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<Market> _marketTypeHandler;
        [ReadOnly] private ComponentTypeHandle<FoodStorage> _foodStorageTypeHandler;
        [ReadOnly] private ComponentTypeHandle<WoodStorage> _woodStorageTypeHandler;
        [ReadOnly] private ComponentTypeHandle<StoneStorage> _stoneStorageTypeHandler;
        [ReadOnly] private ComponentTypeHandle<IronStorage> _ironStorageTypeHandler;
        [ReadOnly] private ComponentTypeHandle<BonesStorage> _bonesStorageTypeHandler;
        [ReadOnly] private ComponentTypeHandle<CorpseStorage> _corpseStorageTypeHandler;
        [ReadOnly] private ComponentTypeHandle<SpiritStorage> _spiritStorageTypeHandler;

        /// <summary>
        /// Shared result read and written back once per chunk; because Run handles chunks one at a
        /// time, the read-modify-write in Execute never overlaps.
        /// </summary>
        private NativeReference<SelectedBuildingsState> _buildingStateReference;
        /// <summary>
        /// Takes every handle with read-only access, then runs the job at once on the calling
        /// thread over the given query.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedStoragesJob
            {
                _storageBaseTypeHandler = system.GetComponentTypeHandle<StorageBase>(true),
                _marketTypeHandler = system.GetComponentTypeHandle<Market>(true),
                _foodStorageTypeHandler = system.GetComponentTypeHandle<FoodStorage>(true),
                _woodStorageTypeHandler = system.GetComponentTypeHandle<WoodStorage>(true),
                _stoneStorageTypeHandler = system.GetComponentTypeHandle<StoneStorage>(true),
                _ironStorageTypeHandler = system.GetComponentTypeHandle<IronStorage>(true),
                _bonesStorageTypeHandler = system.GetComponentTypeHandle<BonesStorage>(true),
                _corpseStorageTypeHandler = system.GetComponentTypeHandle<CorpseStorage>(true),
                _spiritStorageTypeHandler = system.GetComponentTypeHandle<SpiritStorage>(true),
                _buildingStateReference = stateReference
            };
            job.Run(query);
        }

        /// <summary>
        /// Adds each entity's stored amounts and capacities into a local copy of the state, then
        /// stores the copy back at the end of the chunk.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // The state is a struct, so this is a copy; changes only count once it is assigned
            // back at the end of the chunk.
            var buildingState = _buildingStateReference.Value;

            // For a component the chunk lacks, GetNativeArray returns an empty array, so each
            // Length > 0 test below asks whether the chunk has that storage type; entries share
            // the chunk's entity order, so index i is the same building in every array.
            var storageBases = chunk.GetNativeArray(_storageBaseTypeHandler);
            var foodStorages = chunk.GetNativeArray(_foodStorageTypeHandler);
            var woodStorages = chunk.GetNativeArray(_woodStorageTypeHandler);
            var stoneStorages = chunk.GetNativeArray(_stoneStorageTypeHandler);
            var ironStorages = chunk.GetNativeArray(_ironStorageTypeHandler);
            var bonesStorages = chunk.GetNativeArray(_bonesStorageTypeHandler);
            var corpseStorages = chunk.GetNativeArray(_corpseStorageTypeHandler);

            // Spirit storage only needs to be present, because its capacity comes from the base
            // data and no per-entity value is read.
            var hasSpiritStorage = chunk.Has(_spiritStorageTypeHandler);
            var hasMarket = chunk.Has(_marketTypeHandler);

            for (int i = 0; i < storageBases.Length; i++)
            {
                var storageBase = storageBases[i];
                var baseData = storageBase.value.Value;

                // Food counts only if the building has food capacity and the chunk has
                // FoodStorage; for example capacity 50 with 20 stored adds 20 to the total and 50
                // to the maximum.
                if (baseData.foodCapacity > 0 && foodStorages.Length > 0)
                {
                    var foodStorage = foodStorages[i];
                    buildingState.totalFoodStorage += foodStorage.stored;
                    buildingState.totalFoodStorageMax += baseData.foodCapacity;
                }

                // Bones follow the same rule as food: both a positive capacity and the component
                // are needed.
                if (baseData.bonesCapacity > 0 && bonesStorages.Length > 0)
                {
                    var bonesStorage = bonesStorages[i];
                    buildingState.totalBonesStorage += bonesStorage.stored;
                    buildingState.totalBonesStorageMax += baseData.bonesCapacity;
                }

                // Spirit adds only to an extra limit, not to a stored total, and only for chunks
                // that also have SpiritStorage.
                if (baseData.spiritCapacity > 0 && hasSpiritStorage)
                {
                    buildingState.spiritAdditionalLimit += baseData.spiritCapacity;
                }

                // Wood, stone and iron add their stored amounts whenever the component is present,
                // with no capacity test; their capacity is one shared value handled below.
                if (woodStorages.Length > 0)
                {
                    var woodStorage = woodStorages[i];
                    buildingState.totalWoodStorage += woodStorage.stored;
                }

                if (stoneStorages.Length > 0)
                {
                    var stoneStorage = stoneStorages[i];
                    buildingState.totalStoneStorage += stoneStorage.stored;
                }

                if (ironStorages.Length > 0)
                {
                    var ironStorage = ironStorages[i];
                    buildingState.totalIronStorage += ironStorage.stored;
                }

                // The wood, stone and iron capacity is counted once per building, with a count of
                // such buildings; two buildings of capacity 100 give a maximum of 200 and a count
                // of 2.
                if (baseData.woodStoneIronCapacity > 0)
                {
                    buildingState.totalWSIStoragesMax += baseData.woodStoneIronCapacity;
                    buildingState.wsiStoragesCount++;
                }

                // Corpses add both stored amount and capacity whenever the component is present,
                // even when the capacity is zero.
                if (corpseStorages.Length > 0)
                {
                    var corpseStorage = corpseStorages[i];
                    buildingState.totalCorpseStorage += corpseStorage.stored;
                    buildingState.totalCorpseStorageMax += baseData.corpseCapacity;
                }
            }

            // Writing back is what makes this chunk's sums reach the next chunk and the caller.
            _buildingStateReference.Value = buildingState;
        }
    }

    
    /// <summary>
    /// Raises the common state's maximum population by the capacity of every queried undead stall.
    /// </summary>
    [BurstCompile]
    public struct UpdateUndeadMaxPopulationJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<UndeadStall> _stallTypeHandler;

        private NativeReference<CommonState> _commonStateReference;
        
        /// <summary>
        /// Unlike the other jobs here, this one writes into CommonState, not into the
        /// selected-buildings state.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<CommonState> stateReference)
        {
            var job = new UpdateUndeadMaxPopulationJob
            {
                _stallTypeHandler = system.GetComponentTypeHandle<UndeadStall>(true),
                _commonStateReference = stateReference
            };
            job.Run(query);
        }
        
        /// <summary>
        /// Copies the common state, adds each stall's capacity and writes it back once per chunk.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var commonState = _commonStateReference.Value;
            var stalls = chunk.GetNativeArray(_stallTypeHandler);
            for (int i = 0; i < stalls.Length; i++)
            {
                var stall = stalls[i];
                int capacity = stall.capacity;

                // A chunk with stalls of capacity 4 and 6 raises the maximum by 10 on top of what
                // earlier chunks or callers added.
                commonState.populationMaxValue += capacity;
            }

            _commonStateReference.Value = commonState;
        }
    }

    /// <summary>
    /// Adds the birth figures and counts of the queried burial grounds into the selected-buildings
    /// state.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedBurialJob : IJobEntityBatch
    {
        /// <summary>
        /// Handle for BurialGroundBase, whose blob gives each burial ground's base born count.
        /// </summary>
        [ReadOnly] private ComponentTypeHandle<BurialGroundBase> _stallTypeHandler;
        [ReadOnly] private BufferTypeHandle<MaxHousematesModifier> _maxHousematesTypeHandler;

        private NativeReference<SelectedBuildingsState> _stateReference;

        /// <summary>
        /// Takes the burial and housemate-modifier handles read-only and runs the job at once on
        /// the calling thread.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedBurialJob
            {
                _stallTypeHandler = system.GetComponentTypeHandle<BurialGroundBase>(true),
                _maxHousematesTypeHandler = system.GetBufferTypeHandle<MaxHousematesModifier>(true),
                _stateReference = stateReference
            };
            job.Run(query);
        }
        
        /// <summary>
        /// Works out a housemate bonus per burial ground, adds it to the birth coefficient and
        /// counts burial grounds and those sent to convert.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // Declared outside the loop and reset for each burial ground, so each one adds only
            // its own largest housemate modifier.
            int additionalHousemates = 0;

            var state = _stateReference.Value;
            var burials = chunk.GetNativeArray(_stallTypeHandler);
            // An accessor with Length 0 means this chunk has no MaxHousematesModifier buffer,
            // which the test inside the loop checks before indexing.
            var maxHousematesBufferAccessor = chunk.GetBufferAccessor(_maxHousematesTypeHandler);
            int convertingBurialCount = 0;
        
            for (int i = 0; i < burials.Length; i++)
            {
                additionalHousemates = 0;
                // storing additional housemates value
                if (maxHousematesBufferAccessor.Length > 0)
                {
                    // Keeps the largest modifier value; values of zero or below never replace the
                    // starting zero.
                    for (int j = 0; j < maxHousematesBufferAccessor[i].Length; j++)
                    {
                        if (additionalHousemates < maxHousematesBufferAccessor[i][j].Value)
                            additionalHousemates = maxHousematesBufferAccessor[i][j].Value;
                    }
                }

                var burial = burials[i];
                // Each burial ground adds its base born count plus its own housemate bonus to
                // the shared birth coefficient.
                int bornTotal = burial.value.Value.bornCount + additionalHousemates;
            
                // Example: born count 3 with modifiers 1 and 4 adds 3 + 4 = 7.
                state.totalBornCoef += bornTotal;
                
                // Set once any burial ground in any chunk has a positive bonus; nothing here
                // clears it back to false.
                if (additionalHousemates > 0)
                    state.hasBurialImproverModifier = true;

                // Counted per entity, then added in one step after the loop.
                if (burials[i].sentToConvert)
                    convertingBurialCount++;
            }

            // The whole chunk length is added, so every queried burial ground counts, converting
            // or not.
            state.selectedBurialGroundsCount += burials.Length;
            state.selectedBurialWithAutoConvert += convertingBurialCount;
            
            _stateReference.Value = state;
        }
    }

    /// <summary>
    /// Adds each queried stall's capacity to the selected-buildings housemate maximum, the same sum
    /// the population job puts into CommonState.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedStallJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<UndeadStall> _stallTypeHandler;

        private NativeReference<SelectedBuildingsState> _stateReference;

        /// <summary>
        /// Runs at once on the calling thread over the given query with a read-only stall handle.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedStallJob
            {
                _stallTypeHandler = system.GetComponentTypeHandle<UndeadStall>(true),
                _stateReference = stateReference
            };
            job.Run(query);
        }
        
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _stateReference.Value;
            var stalls = chunk.GetNativeArray(_stallTypeHandler);
            for (int i = 0; i < stalls.Length; i++)
            {
                var stall = stalls[i];
                int capacity = stall.capacity;

                // Stall capacity goes straight into the housemate maximum with no modifiers
                // applied.
                state.totalHousematesMax += capacity;
            }

            _stateReference.Value = state;
        }
    }

    /// <summary>
    /// Adds housemate counts, housemate limits and birth coefficients of the queried houses, and
    /// records modifier levels and food-consuming modifiers into the selected-buildings state.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedHousesJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<HouseBase> _housesTypeHandler;
        [ReadOnly] private BufferTypeHandle<MaxHousematesModifier> _maxHousematesTypeHandler;
        [ReadOnly] private BufferTypeHandle<FoodConsumingModifier> _foodConsumingModifierTypeHandler;
        [ReadOnly] private BufferTypeHandle<Housemate> _housemateTypeHandler;
        /// <summary>
        /// Random-access lookup of BuildingBase on any entity, used to read the level of the
        /// building behind each housemate modifier.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseComponentData;

        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedHousesJob
            {
                _housesTypeHandler = system.GetComponentTypeHandle<HouseBase>(true),
                _maxHousematesTypeHandler = system.GetBufferTypeHandle<MaxHousematesModifier>(true),
                _foodConsumingModifierTypeHandler = system.GetBufferTypeHandle<FoodConsumingModifier>(true),
                _housemateTypeHandler = system.GetBufferTypeHandle<Housemate>(true),
                _buildingBaseComponentData = system.GetComponentDataFromEntity<BuildingBase>(false),
                _buildingStateReference = stateReference,
            };
            job.Run(query);
        }
        
        /// <summary>
        /// For each house in the chunk: finds its largest housemate modifier, adds current and
        /// maximum housemates and its birth coefficient, then reads the affector levels and food
        /// modifiers.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            var houses = chunk.GetNativeArray(_housesTypeHandler);
            var maxHousematesBufferAccessor = chunk.GetBufferAccessor(_maxHousematesTypeHandler);
            var foodConsumingModifierBufferAccessor = chunk.GetBufferAccessor(_foodConsumingModifierTypeHandler);
            var housemateBufferAccessor = chunk.GetBufferAccessor(_housemateTypeHandler);
            
            int additionalHousemates = 0;

            // additionalHousemates is declared outside the loop and reset for each house, so each
            // house uses only its own largest modifier. Example: modifiers 2 on the first house
            // and none on the second give +2 to the first house only.
            for (int i = 0; i < houses.Length; i++)
            {
                additionalHousemates = 0;
                // storing additional housemates value
                if (maxHousematesBufferAccessor.Length > 0)
                {
                    // As in burial grounds, the maximum modifier is used, not a sum. An empty
                    // buffer leaves the value at zero.
                    for (int j = 0; j < maxHousematesBufferAccessor[i].Length; j++)
                    {
                        if (additionalHousemates < maxHousematesBufferAccessor[i][j].Value)
                            additionalHousemates = maxHousematesBufferAccessor[i][j].Value;
                    }
                }
                
                var house = houses[i];
                // Read without a Length check, so every queried chunk is expected to have the
                // Housemate buffer.
                var housemateBuffer = housemateBufferAccessor[i];

                // The current housemate count is the number of entries in the house's Housemate
                // buffer.
                state.totalHousemates += housemateBuffer.Length;
                // Example: capacity 5 with a largest modifier of 2 raises the maximum by 7.
                state.totalHousematesMax += house.value.Value.peopleCapacity + additionalHousemates;
                // Houses add their base-data birth coefficient, while burial grounds add a born
                // count plus their bonus, both into the same total.
                state.totalBornCoef += house.value.Value.bornCoefficient;
                if (additionalHousemates > 0)
                    state.hasAdditionalHousmates = true;

                if (maxHousematesBufferAccessor.Length > 0)
                {
                    if (maxHousematesBufferAccessor[i].Length > 0)
                    {
                        var maxHousematesModifiersBuffer = maxHousematesBufferAccessor[i];
                        // Starts at 1, so affector levels of 1 or less, or affectors no longer
                        // holding BuildingBase, leave the level at 1.
                        int levelSum = 1;
                        for (int l = 0; l < maxHousematesModifiersBuffer.Length; l++)
                        {
                            // The affector entity may lack BuildingBase, so it is checked before
                            // the lookup, which would otherwise fail.
                            if (_buildingBaseComponentData.HasComponent(maxHousematesModifiersBuffer[l].affectorEntity))
                            {
                                var level = _buildingBaseComponentData[maxHousematesModifiersBuffer[l].affectorEntity].value.Value
                                    .level;
                                if (level > levelSum)
                                    levelSum = level;
                            }
                        }

                        state.maxHousematesModifiersLevel = levelSum;
                    }
                }

                // Adds up every food-consuming modifier of this house; a chunk without the buffer,
                // or an empty buffer, leaves the sum at 0.
                float foodModifierValue = 0;
                if (foodConsumingModifierBufferAccessor.Length > 0)
                {
                    if (foodConsumingModifierBufferAccessor[i].Length > 0)
                    {
                        var foodConsumingModifiersBuffer = foodConsumingModifierBufferAccessor[i];
                        for (int k = 0; k < foodConsumingModifiersBuffer.Length; k++)
                        {
                            var foodModifier = foodConsumingModifiersBuffer[k];
                            foodModifierValue += foodModifier.Value;
                        }
                    }
                }

                state.foodConsumingModifierValue = foodModifierValue;
            }

            _buildingStateReference.Value = state;
        }
    }

    /// <summary>
    /// Records whether any queried gate is open and the longest open or close timer progress into
    /// the selected-buildings state.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedGatesJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<GateState> _gateStateTypeHandler;
        [ReadOnly] private ComponentTypeHandle<OpenCloseGateProcess> _openCloseGateProcessTypeHandler;
        [ReadOnly] private ComponentTypeHandle<GateBase> _gateBaseTypeHandler;

        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedGatesJob
            {
                _gateStateTypeHandler = system.GetComponentTypeHandle<GateState>(true),
                _openCloseGateProcessTypeHandler = system.GetComponentTypeHandle<OpenCloseGateProcess>(true),
                _gateBaseTypeHandler = system.GetComponentTypeHandle<GateBase>(true),
                _buildingStateReference = stateReference,
            };
            job.Run(query);
        }
        
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // Gate base data is only read for chunks that also have an open/close process, since
            // it is indexed inside that test.
            var state = _buildingStateReference.Value;
            var gateStates = chunk.GetNativeArray(_gateStateTypeHandler);
            var openCloseGateProcesses = chunk.GetNativeArray(_openCloseGateProcessTypeHandler);
            var gateBases = chunk.GetNativeArray(_gateBaseTypeHandler);
            
            for (int i = 0; i < gateStates.Length; i++)
            {
                // Each opened gate adds the AnyGatesOpened flag to the state's collection.
                bool isOpened = gateStates[i].opened;
                if (isOpened)
                {
                    state.state.Add(Utility.EnumsStorage.SelectedBuildingGameState.AnyGatesOpened);
                }
                
                // An empty process array means this chunk's gates are not opening or closing, so
                // no timer is touched.
                if (openCloseGateProcesses.Length > 0)
                {
                    var gateBase = gateBases[i];
                    // Current progress is the total time minus the process time; with a total of
                    // 10 and a process time of 4 the stored pair is (6, 10).
                    float openCloseTimeTotal = gateBase.baseData.Value.openCloseTime;
                    float openCloseTimeCurrent =
                        openCloseTimeTotal - openCloseGateProcesses[i].time;

                    if (isOpened)
                    {
                        // A y of 0 marks the close timer as not yet set; otherwise it is replaced
                        // only by a gate with more progress, so the largest progress among open
                        // gates is kept.
                        if (state.closeGateCooldown.y == 0 || state.closeGateCooldown.x < openCloseTimeCurrent)
                            state.closeGateCooldown = new float2(openCloseTimeCurrent, openCloseTimeTotal);
                    }
                    else
                    {
                        // Closed gates feed the open timer with the same rule, keeping the largest
                        // progress.
                        if (state.openGateCooldown.y == 0 || state.openGateCooldown.x < openCloseTimeCurrent)
                            state.openGateCooldown = new float2(openCloseTimeCurrent, openCloseTimeTotal);
                    }
                }
            }
            
            _buildingStateReference.Value = state;
        }
    }

    /// <summary>
    /// Adds the number of filled worker places and the current worker limit of each queried
    /// building into the selected-buildings state.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedWorkerBuildingsJob : IJobEntityBatch
    {
        [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceTypeHandler;
        [ReadOnly] private ComponentTypeHandle<WorkersEmployment> _workerEmploymentTypeHandler;

        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedWorkerBuildingsJob
            {
                _workerEmploymentTypeHandler = system.GetComponentTypeHandle<WorkersEmployment>(true),
                _workerPlaceTypeHandler = system.GetBufferTypeHandle<WorkerPlace>(true),
                _buildingStateReference = stateReference,
            };
            job.Run(query);
        }
        
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // WorkersEmployment drives the loop, so only its entities count, and each adds its
            // currentLimit.
            var workersEmploymentArray = chunk.GetNativeArray(_workerEmploymentTypeHandler);
            var buildingState = _buildingStateReference.Value;
            var workerPlaceBufferAccessor = chunk.GetBufferAccessor(_workerPlaceTypeHandler);

            for (int i = 0; i < workersEmploymentArray.Length; i++)
            {
                // Workers are counted as entries in the WorkerPlace buffer; a chunk without that
                // buffer counts 0 workers per building.
                int workersCount = workerPlaceBufferAccessor.Length > 0
                    ? workerPlaceBufferAccessor[i].Length
                    : 0;

                buildingState.totalWorkersCount += workersCount;
                buildingState.totalWorkersCountLimit += workersEmploymentArray[i].currentLimit;
            }

            // Storing the copy back makes this chunk's sums visible to later chunks and to the
            // caller.
            _buildingStateReference.Value = buildingState;
        }
    }
}
