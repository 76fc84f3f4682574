/*
 * Recomputes the ResearchOwnerStateType for every object id already keyed in the owner state map.
 * It works from the town hall level, the complete-buildings and complete-researches sets, and the
 * research settings. Run completes writes to the research container singleton first and then runs
 * the job immediately on the main thread. Execute overwrites each existing entry with GetState and
 * never adds or removes keys. GetState checks, in order, for a prefab with BuildingBase, then
 * whether the building is unlocked, then whether it is built, and then whether any research it
 * owns is still unfinished.
 */
using Components;
using ScriptableObjectDefinitions;
using UI.Research;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.NativeContainers;
using SharedContainerSingletons = Components.SharedContainerSingletons;

namespace Systems.GameStateSystems
{
	[BurstCompile]
	public struct UpdateResearchOwnerStateJob: IJob
	{
        [ReadOnly] private int _townHallLevel;
        [ReadOnly] private NativeParallelHashSet<int> _completeBuildings;
        [ReadOnly] private NativeParallelHashSet<int> _completeResearches;
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
        [ReadOnly] private NativeParallelHashMap<int, ResearchSetting> _researchSettingMap;
        [ReadOnly] private ComponentDataFromEntity<TownHall> _townHall; 
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;
        private NativeParallelHashMap<int, ResearchOwnerStateType> _ownerStateMap;

        public static void Run(SystemBase system)
        {
            SharedNativeContainersUtility.CompleteWriteDependencies<SharedContainerSingletons.ResearchContainerSingleton>(system);
            var researchesState = GameState.ResearchesState;
            var researchContainer = system.GetSingleton<SharedContainerSingletons.ResearchContainerSingleton>().Container;
            
            new UpdateResearchOwnerStateJob
            {
                _townHallLevel = GameState.CommonState.townHallLevel,
                _completeBuildings = researchContainer.CompleteBuildings,
                _completeResearches = researchContainer.CompleteResearches,
                _prefabMap = GameState.PrefabsMap,
                _researchSettingMap = researchContainer.ResearchSettingMap,
                _townHall = system.GetComponentDataFromEntity<TownHall>(true),
                _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
                //result data
                _ownerStateMap = researchesState.OwnerStateMap,
            }.Run();
        }
        
        public void Execute()
        {
            var settings = _researchSettingMap.GetValueArray(Allocator.Temp);
            // Taking a copied key array first lets the loop below overwrite map values while it
            // iterates.
            var keys = _ownerStateMap.GetKeyArray(Allocator.Temp);
            
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                _ownerStateMap[key] = GetState(key, settings);
            }
        }

        private ResearchOwnerStateType GetState(int objectId, NativeArray<ResearchSetting> settings)
        {
            // Ids without a prefab, and prefabs without BuildingBase, both map to Undefended.
            if (!_prefabMap.ContainsKey(objectId))
                return ResearchOwnerStateType.Undefended;
            
            var entity = _prefabMap[objectId];
            
            if (!_buildingBase.HasComponent(entity))
                return ResearchOwnerStateType.Undefended;

            var buildingBaseData = _buildingBase[entity].value.Value;
            
            // A town hall unlocks by its own level. With town hall level 2, a level-3 town hall
            // prefab gives 3 - 1 = 2 <= 2 and is unlocked, while a level-4 one is not. Any other
            // building unlocks when its restriction is at most the town hall level, or when it is
            // already built.
            var isUnlocked = _townHall.HasComponent(entity) 
                ? buildingBaseData.level - 1 <= _townHallLevel
                : buildingBaseData.townHallLevelRestriction <= _townHallLevel || _completeBuildings.Contains(objectId);

			if (!isUnlocked)
                return ResearchOwnerStateType.Default;
			
            // An unlocked building that is not yet built is Available.
            if (!_completeBuildings.Contains(objectId))
                return ResearchOwnerStateType.Available;
            
            // Linear scan over all settings. The first research owned by this building that is not
            // in the complete set makes the building Active. A built building with no unfinished
            // research, including one that owns no research at all, is Complete.
            for (var i = 0; i < settings.Length; i++)
            {
                var setting = settings[i];
                if (setting.ownerObjectId == objectId && !_completeResearches.Contains(setting.id))
                    return ResearchOwnerStateType.Active;
            }
            
            return ResearchOwnerStateType.Complete;
        }
	}
}
