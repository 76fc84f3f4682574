/*
 * Adds up price figures for the selected entities matched by a query into a shared
 * SelectedBuildingsState: total price, upgrade cost, costs tied to unfinished work, repair cost
 * and destroy refund. Run fills the job from system type handles and GameState settings and runs
 * it on the main thread, one Execute call per chunk. Each call copies the state out of the
 * NativeReference, adds the chunk's amounts and writes it back, so totals pile up across chunks
 * and nothing here resets them. Upgradable entities that are neither being built nor upgraded are
 * also appended to a list with their upgrade priority, which UpdateUpgradeBuildingJob later sorts
 * and checks against current resources.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using static ScriptableObjectDefinitions.MissionConfiguration;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Utility;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSelectedBuildingPriceJob : IJobEntityBatch
    {
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<Health> _healthTypeHandler;
        [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<InUpgrade> _upgradeTypeHandler;
        [ReadOnly] private ComponentTypeHandle<HealthBase> _healthBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<NextLevelBase> _nextLevelBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<InConstruction> _inBuildTypeHandler;
        [ReadOnly] private ComponentTypeHandle<OverrideNextLevel> _overrideNextLevelTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ConstructionWorkCollector> _constructionWorkCollectorTypeHandler;
        [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceTypeHandler;
        
        [ReadOnly] private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectComponentData;
        [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseComponentData;
        /// <summary>
        /// Maps a next-level object id to its prefab entity, whose PriceBase gives the price after
        /// upgrading.
        /// </summary>
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
        [ReadOnly] private BuildResourcesCoefficients _buildResourcesCoefficients;
        [ReadOnly] private bool _freeConstructionAndTrain;
        /// <summary>
        /// Shared with UpdateSelectedWithIndicatorsJob and UpdateUpgradeBuildingJob, which read and
        /// write other fields of the same state.
        /// </summary>
        private NativeReference<SelectedBuildingsState> _buildingStateReference;
        private GameFaction _faction;

        /// <summary>
        /// Upgrade candidates for UpdateUpgradeBuildingJob; entries are only added here, never
        /// removed.
        /// </summary>
        [WriteOnly] private NativeList<IntEntityCompareItem> _upgradeBuildings;

        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeList<IntEntityCompareItem> upgradeBuildings,
            NativeReference<SelectedBuildingsState> stateReference)
        {
            // Fills every handle as read-only and runs the job at once on the main thread over the
            // query. Free construction is on only for a Sandbox mission whose sandboxOverride
            // exists and has the cheat set; a null override makes the ?. comparison false.
            new UpdateSelectedBuildingPriceJob()
            {
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _healthTypeHandler = system.GetComponentTypeHandle<Health>(isReadOnly: true),
                _priceBaseTypeHandler = system.GetComponentTypeHandle<PriceBase>(isReadOnly: true),
                _upgradeTypeHandler = system.GetComponentTypeHandle<InUpgrade>(isReadOnly: true),
                _healthBaseTypeHandler = system.GetComponentTypeHandle<HealthBase>(isReadOnly: true),
                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(isReadOnly: true),
                _nextLevelBaseTypeHandler = system.GetComponentTypeHandle<NextLevelBase>(isReadOnly: true),
                _inBuildTypeHandler = system.GetComponentTypeHandle<InConstruction>(isReadOnly: true),
                _overrideNextLevelTypeHandler = system.GetComponentTypeHandle<OverrideNextLevel>(isReadOnly: true),
                _researchAffectedDataTypeHandler = system.GetComponentTypeHandle<ResearchAffectedData>(isReadOnly: true),
                _constructionWorkCollectorTypeHandler = system.GetComponentTypeHandle<ConstructionWorkCollector>(isReadOnly: true),
                _workerPlaceTypeHandler = system.GetBufferTypeHandle<WorkerPlace>(isReadOnly: true),
                
                _researchHealthAffectComponentData = system.GetComponentDataFromEntity<ResearchHealthAffectData>(isReadOnly: true),
                _priceBaseComponentData = system.GetComponentDataFromEntity<PriceBase>(isReadOnly: true),
                _prefabsMap = GameState.PrefabsMap,
                _buildResourcesCoefficients = GameState.Settings.globalSettings.data.buildResourcesCoefficients,
                _buildingStateReference = stateReference,
                _upgradeBuildings = upgradeBuildings,
                _faction = GameState.Settings.missionConfiguration.faction,
                _freeConstructionAndTrain = GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox
                    ? GameState.Settings.sandboxOverride?.cheats.freeConstructionAndTrain == true
                    : false,
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // State is a struct copy; changes reach other jobs only through the write-back at the
            // end of Execute.
            var state = _buildingStateReference.Value;
            
            var entities = chunk.GetNativeArray(_entityTypeHandle);
            // For a component the chunk lacks, GetNativeArray returns an empty array, so Length >
            // 0 is used below as the presence test for optional components.
            var priceBases = chunk.GetNativeArray(_priceBaseTypeHandler);
            var nextLevelBases = chunk.GetNativeArray(_nextLevelBaseTypeHandler);
            var buildingBases = chunk.GetNativeArray(_buildingBaseTypeHandler);
            var overrideNextLevels = chunk.GetNativeArray(_overrideNextLevelTypeHandler);
            var constructionCollectors = chunk.GetNativeArray(_constructionWorkCollectorTypeHandler);
            
            var healths = chunk.GetNativeArray(_healthTypeHandler);
            var healthBases = chunk.GetNativeArray(_healthBaseTypeHandler);
            var researchAffectedData = chunk.GetNativeArray(_researchAffectedDataTypeHandler);

            // These four totals are kept in locals and stored back after the loop, while
            // totalPrice and canBeRepairedCount are changed on the state copy directly.
            var totalDestroyPrice = state.totalDestroyPrice;
            var totalRepairPrice = state.totalRepairPrice;
            var totalSpentPrice = state.totalSpentPrice;
            var totalUpgradePrice = state.totalUpgradePrice;
            
            // Chunk-level checks: every entity in a chunk shares one archetype, so either all of
            // them are in construction or upgrade, or none is.
            var hasInUpgrade = chunk.Has(_upgradeTypeHandler);
            var hasInConstruction = chunk.Has(_inBuildTypeHandler);
            
            // Length is zero when the chunk has no WorkerPlace buffer, which gives a builder count
            // of 0.
            var workerPlaceAccessor = chunk.GetBufferAccessor(_workerPlaceTypeHandler);
            // The loop is bounded by PriceBase, so a chunk without that component adds nothing.
            for (int i = 0; i < priceBases.Length; i++)
            {
                // Priced with the free-construction flag from Run; this value feeds totalPrice,
                // the upgrade difference and the destroy refund.
                var currentPrice = priceBases[i].Value(_freeConstructionAndTrain);
                var upgradePrice = new PriceBaseData();

                // Update total price
                state.totalPrice += currentPrice;

                if (_faction is GameFaction.Undead)
                {
                    // Read without the free flag and overwritten for each entity, so the last
                    // entity processed across all chunks decides the value.
                    state.sameSelectionSpreaderPrice = priceBases[i].Value(free: false).spreaderPrice;
                }

                // Get upgrade prices
                if (nextLevelBases.Length > 0)
                {
                    // An OverrideNextLevel object id takes precedence over the one in
                    // NextLevelBase.
                    int objectId = overrideNextLevels.Length > 0
                        ? overrideNextLevels[i].objectId
                        : nextLevelBases[i].value.Value.objectId;
                    Entity targetPrefab = _prefabsMap[objectId];
                    // Upgrade cost is the difference between the next-level prefab's price and
                    // this entity's own price.
                    upgradePrice = _priceBaseComponentData[targetPrefab].Value(_freeConstructionAndTrain) - currentPrice;
                    
                    // Update total upgrade price
                    if (!hasInUpgrade && !hasInConstruction)
                    {
                        totalUpgradePrice += upgradePrice;
                    }

                    var entity = entities[i];
                    var buildingBase = buildingBases[i];

                    // Update upgrade buildings
                    if (!hasInUpgrade && !hasInConstruction)
                    {
                        // upgradePriority becomes the sort key that UpdateUpgradeBuildingJob uses
                        // to order candidates.
                        _upgradeBuildings.Add(new IntEntityCompareItem
                        {
                            Entity = entity,
                            value = buildingBase.value.Value.upgradePriority,
                        });
                    }
                }

                // Get number of workers
                var builderCount = workerPlaceAccessor.Length > 0
                    ? workerPlaceAccessor[i].Length
                    : 0;

                // Calculate destroy price
                if (hasInConstruction || hasInUpgrade)
                {
                    // During an upgrade the unfinished work belongs to the upgrade cost; during
                    // construction it belongs to the full price.
                    var priceAffected = hasInUpgrade ? upgradePrice : currentPrice;
                    
                    // Total work this price stands for, without repair; workDone divided by it
                    // gives the finished fraction.
                    float priceAmount = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(priceAffected, withRepairPrice: false);
                    
                    float workDone = constructionCollectors[i].WorkAmountDone;
                    PriceBaseData resultPriceForDone = priceAffected.Multiply(workDone / priceAmount);
                    PriceBaseData resultPriceForDoneRounded = resultPriceForDone.MultiplyWithFloorRounding(0.5f);
                    PriceBaseData resultPriceForAllWork = priceAffected - resultPriceForDone;

                    // Refund is half the share already worked, floored, plus the whole unworked
                    // share. Example: a cost of 100 and a finished fraction of 0.4 give 40 done,
                    // 20 after halving and 60 undone, so 80 in total.
                    PriceBaseData priceDelta = resultPriceForDoneRounded + resultPriceForAllWork;
                    // People price is the number of workers on site while building and zero while
                    // upgrading.
                    priceDelta.peoplePrice = hasInConstruction
                        ? builderCount
                        : 0;

                    // Update total spent price
                    if (!state.HasInUpgrade || !hasInConstruction)
                    {
                        // In upgrade mode total price = construction cost, so we don't need to add destroy price
                        totalSpentPrice += priceDelta;
                    }
                    
                    // Buildings whose BuildingBase sets disableDestroy add no refund, and a chunk
                    // without BuildingBase adds none either.
                    if (buildingBases.Length > 0 && !buildingBases[i].value.Value.disableDestroy)
                    {
                        totalDestroyPrice += priceDelta;
                    }
                }

                if (priceBases.Length > 0 && healths.Length > 0)
                {
                    var health = healths[i];
                    HealthBaseData healthBase;
                    
                    var healthBaseData = healthBases[i];
                    healthBase = healthBaseData.value.Value;
                    
                    bool hasResearchAffectedData = researchAffectedData.Length > 0;
                    // The research override below applies only when the referenced entity carries
                    // ResearchHealthAffectData, and then it replaces the max health taken from
                    // HealthBase.
                    Entity researchAffected = hasResearchAffectedData ? researchAffectedData[i].affect : Entity.Null;

                    // Replace health base with research health affect if any
                    if (hasResearchAffectedData && _researchHealthAffectComponentData.HasComponent(researchAffected))
                    {
                        healthBase = _researchHealthAffectComponentData[researchAffected].value;
                    }

                    // Update total Repair Price
                    if (buildingBases.Length > 0 && !buildingBases[i].value.Value.disableRepair)
                    {
                        // Missing health fraction, clamped to 0..1. Example: 30 of 120 health
                        // gives a ratio of 0.25 and 0.75 missing, so repair costs 75% of the
                        // price, rounded up.
                        var healthTaken = 1f - (math.clamp(health.currentHealth / healthBase.maxHealth, 0f, 1f));
                        var repairPrice = priceBases[i].Value(_freeConstructionAndTrain).MultiplyWithCeilRounding(healthTaken);
                        totalRepairPrice += repairPrice;
                    }

                    // Update can be repaired count
                    if (health.currentHealth < healthBase.maxHealth &&
                        buildingBases.Length > 0 && !buildingBases[i].value.Value.disableRepair)
                    {
                        // The repair price adds zero at full health, but this count grows only for
                        // damaged buildings.
                        state.canBeRepairedCount++;
                    }

                    // Update total destroy price
                    if (buildingBases.Length > 0 && !hasInConstruction && !buildingBases[i].value.Value.disableDestroy)
                    {
                        // Destroy refund for a standing building: half the price, floored, then
                        // scaled by the health fraction and floored again. Example: a price of 100
                        // at half health gives 50, then 25; the people price is set to the builder
                        // count.
                        var destroyPrice = currentPrice
                            .DivideWithFloorRounding(2)
                            .MultiplyWithFloorRounding(math.clamp(health.currentHealth / healthBase.maxHealth, 0f, 1f));
                        
                        destroyPrice.peoplePrice = builderCount;
                        
                        totalDestroyPrice += destroyPrice;
                    }
                }
            }
            
            // We don't repair other units with population
            totalRepairPrice.peoplePrice = 0;
            
            state.totalRepairPrice = totalRepairPrice;
            state.totalDestroyPrice = totalDestroyPrice;
            state.totalSpentPrice = totalSpentPrice;
            state.totalUpgradePrice = totalUpgradePrice;

            // This write-back is what makes the chunk's totals visible to the next chunk and to
            // later readers of the reference.
            _buildingStateReference.Value = state;
        }
    }
}
