/*
 * Holds research progress and the state of each research and each owner object, seeded from a
 * research settings definition. The constructor marks every listed research and every distinct
 * owner Undefended and leaves the owner name map empty.
 */
using System;
using System.Collections.Generic;
using ScriptableObjectDefinitions;
using UI.Research;
using Unity.Collections;
using Unity.Entities;

namespace Systems.GameStateSystems
{
    [Serializable]
    public struct ResearchesState : IDisposable
    {
        public int currentResearchId;
        public float researchProgress;
        public float researchSpeed;
        public NativeParallelHashMap<int, ResearchState> ResearchStateMap;
        public NativeParallelHashMap<int, ResearchOwnerStateType> OwnerStateMap;
        /// <summary>
        /// A managed dictionary, so Dispose leaves it to the garbage collector and frees only the
        /// two native maps.
        /// </summary>
        public Dictionary<int, string> OwnerNameMap;

        public ResearchesState(ResearchSettingsDefinition settings, Allocator allocator)
        {
            currentResearchId = -1;
            researchProgress = 0;
            researchSpeed = 0;
            var count = settings.researches.Length;
            ResearchStateMap = new NativeParallelHashMap<int, ResearchState>(count, allocator);
            OwnerStateMap = new NativeParallelHashMap<int, ResearchOwnerStateType>(20, allocator);
            OwnerNameMap = new Dictionary<int, string>(10);
            foreach (var researches in settings.researches)
            {
                // Researches that share an id land on the same key, and each one writes
                // Undefended.
                ResearchStateMap[researches.researchSetting.id] = ResearchState.Undefended;
                // Several researches can share one owner, so the check writes each owner only
                // once.
                if (!OwnerStateMap.ContainsKey(researches.researchSetting.ownerObjectId))
                {
                    OwnerStateMap[researches.researchSetting.ownerObjectId] = ResearchOwnerStateType.Undefended;
                }
            }
        }

        public void Dispose()
        {
            if (ResearchStateMap.IsCreated) ResearchStateMap.Dispose();
            if (OwnerStateMap.IsCreated) OwnerStateMap.Dispose();
        }
    }
}
