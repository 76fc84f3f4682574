/*
 * Chooses which upgrade candidates from UpdateSelectedBuildingPriceJob can be paid for. Execute
 * sorts the candidates with IntEntityComparer.Inverse on their priority value and walks them in
 * that order. For each one it computes the next-level price minus the current price, and it ends
 * at the first one that _currentResources.Spent rejects. Accepted entities go to
 * GameState.AllowedUpgradeBuildings, and their count and summed price are written into the shared
 * SelectedBuildingsState. Run fills the job from the system and GameState and runs it at once on
 * the main thread.
 */
using Components;
using Components.RawComponents;
using Components.Structs;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using ScriptableObjectDefinitions;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateUpgradeBuildingJob : IJob
    {
        [ReadOnly] private ResourcesContainer _currentResources;
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
        [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBase;
        [ReadOnly] private ComponentDataFromEntity<NextLevelBase> _nextLevelBase;
        [ReadOnly] private ComponentDataFromEntity<OverrideNextLevel> _overrideNextLevel;
        [ReadOnly] private bool _freeConstructionAndTrain;
        
        /// <summary>
        /// Execute sorts this list in place; it is the same list the price job filled.
        /// </summary>
        private NativeList<IntEntityCompareItem> _upgradeBuildings;
        private NativeReference<SelectedBuildingsState> _buildingStateReference;
        
        /// <summary>
        /// Accepted entities are only appended; nothing here clears this list.
        /// </summary>
        [WriteOnly] private NativeList<Entity> _allowedUpgradeBuildings;

        public static void Run(
            SystemBase system,
            NativeList<IntEntityCompareItem> upgradeBuildings,
            NativeReference<SelectedBuildingsState> stateReference)
        {
            new UpdateUpgradeBuildingJob()
            {
                _currentResources = GameState.ResourceState.AsResourcesContainer,
                _prefabsMap = GameState.PrefabsMap,
                _upgradeBuildings = upgradeBuildings,
                _priceBase = system.GetComponentDataFromEntity<PriceBase>(isReadOnly: true),
                _nextLevelBase = system.GetComponentDataFromEntity<NextLevelBase>(isReadOnly: true),
                _overrideNextLevel = system.GetComponentDataFromEntity<OverrideNextLevel>(isReadOnly: true),
                _buildingStateReference = stateReference,
                _allowedUpgradeBuildings = GameState.AllowedUpgradeBuildings,
                _freeConstructionAndTrain = GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox
                    ? GameState.Settings.sandboxOverride?.cheats.freeConstructionAndTrain == true
                    : false,
            }.Run();
        }
        
        public void Execute()
        {
            // With no candidates the loop is skipped, and the state receives a zero price and a
            // count of 0.
            if (_upgradeBuildings.Length > 0)
            {
                _upgradeBuildings.Sort(IntEntityComparer.Inverse);
            }

            var currentUpgradePrice = new PriceBaseData();
            
            int currentUpgradeCount = 0;

            // Process descending
            for (int i = 0; i < _upgradeBuildings.Length; i++)
            {
                var entity = _upgradeBuildings[i].Entity;
                // Entities that lack either component are skipped without stopping the loop.
                if (!_priceBase.HasComponent(entity) || !_nextLevelBase.HasComponent(entity))
                {
                    continue;
                }
                
                int objectId = _overrideNextLevel.HasComponent(entity)
                    ? _overrideNextLevel[entity].objectId
                    : _nextLevelBase[entity].value.Value.objectId;
                Entity targetPrefab = _prefabsMap[objectId];
                // The same price difference as in UpdateSelectedBuildingPriceJob: next-level
                // prefab price minus current price.
                var upgradePrice = _priceBase[targetPrefab].Value(_freeConstructionAndTrain) - _priceBase[entity].Value(_freeConstructionAndTrain);

                if (!_currentResources.Spent(upgradePrice))
                {
                    // Stops at the first rejected candidate, so later ones in the sorted order are
                    // not tried, even if they are cheaper.
                    break;
                }

                currentUpgradeCount++;
                currentUpgradePrice += upgradePrice;
                _allowedUpgradeBuildings.Add(entity);
            }
            
            var state = _buildingStateReference.Value;
            state.currentUpgradePrice = currentUpgradePrice;
            state.currentUpgradeCount = currentUpgradeCount;
            _buildingStateReference.Value = state;
        }
    }
}
