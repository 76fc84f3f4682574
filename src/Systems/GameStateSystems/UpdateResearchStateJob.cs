/*
 * Recomputes the ResearchState for each research id already keyed in the research state map. Run
 * completes writes to the research container singleton and gathers current resources, the current
 * research id and progress, the shared sets and the settings, then runs the job immediately on the
 * main thread. GetState applies its checks in a fixed order, so the first one that matches decides
 * the state. The order is: no setting, completed, owner building not built, parent missing or
 * unfinished, in progress, and then whether the research can be afforded.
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
	public struct UpdateResearchStateJob: IJob
	{
        [ReadOnly] private ResourcesContainer _resourcesContainer;
        [ReadOnly] private NativeReference<int> _currentResearchId;
        [ReadOnly] private NativeParallelHashSet<int> _completeBuildings;
        [ReadOnly] private NativeParallelHashSet<int> _completeResearches;
        [ReadOnly] private NativeReference<float> _researchProgress;
        [ReadOnly] private NativeParallelHashMap<int, ResearchSetting> _researchSettingMap;
        private NativeParallelHashMap<int, ResearchState> _researchStateMap;

        public static void Run(SystemBase system)
        {
            SharedNativeContainersUtility.CompleteWriteDependencies<SharedContainerSingletons.ResearchContainerSingleton>(system);
            var researchesState = GameState.ResearchesState;
            var researchContainer = system.GetSingleton<SharedContainerSingletons.ResearchContainerSingleton>().Container;
            
            new UpdateResearchStateJob
            {
                _resourcesContainer = GameState.ResourceState.AsResourcesContainer,
                _currentResearchId = researchContainer.CurrentResearchId,
                _completeBuildings = researchContainer.CompleteBuildings,
                _completeResearches = researchContainer.CompleteResearches,
                _researchProgress = researchContainer.ResearchProgress,
                _researchSettingMap = researchContainer.ResearchSettingMap,
                //result data
                _researchStateMap = researchesState.ResearchStateMap,
            }.Run();
        }
        
        public void Execute()
        {
            var keys = _researchStateMap.GetKeyArray(Allocator.Temp);
            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys[i];
                _researchStateMap[key] = GetState(key);
            }
        }

        private ResearchState GetState(int researchId)
        {
            // Ids without a setting are NotImplemented; this check also guards the settings lookup
            // just below.
            if (!IsImplemented(researchId))
                return ResearchState.NotImplemented;
            
            var setting = _researchSettingMap[researchId];
            
            if (_completeResearches.Contains(researchId))
                return ResearchState.Completed;
            
            if (!_completeBuildings.Contains(setting.ownerObjectId))
                return ResearchState.MissingOwner;
			
            // A negative parentId means the research has no parent.
            if (setting.parentId >= 0)
            {
                if (!IsImplemented(setting.parentId))
	                return ResearchState.NotImplemented;
				
                if (!_completeResearches.Contains(setting.parentId))
                    return ResearchState.ParentNotResearched;
            }

            // The current research is reported InProcess before resources are considered.
            if (_currentResearchId.Value == researchId)
                return ResearchState.InProcess;

            var resourcesContainer = _resourcesContainer;
            
            // When a research is selected (id >= 0) but its progress is not above zero, its price
            // is passed to Increment before Enough is checked. The result goes only into the local
            // variable, so the job's resources field keeps its value. The current id is expected
            // to have a setting.
            if (_currentResearchId.Value >= 0 && _researchProgress.Value <= 0)
                resourcesContainer = resourcesContainer.Increment(_researchSettingMap[_currentResearchId.Value].price);

            return !resourcesContainer.Enough(setting.price) 
                ? ResearchState.NoEnoughResources 
                : ResearchState.Active;
        }

        /// <summary>
        /// A research counts as implemented only if its id has an entry in the settings map.
        /// </summary>
        private bool IsImplemented(int researchId)
        {
	        return _researchSettingMap.ContainsKey(researchId);
        }
	}
}
