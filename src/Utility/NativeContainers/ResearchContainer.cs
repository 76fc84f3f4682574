/*
 * Groups shared research state. It holds the current research id, speed and progress as single
 * native values, sets of completed building and research ids, and maps from ids to settings,
 * training time changes and pickable spawn data. The struct has no constructor, so other code
 * creates each field before use. Dispose calls Dispose on all eight fields in turn.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;

namespace Utility.NativeContainers
{
    [Serializable, StructLayout(LayoutKind.Sequential)]
    public struct ResearchContainer : IDisposable
    {
        public NativeReference<int> CurrentResearchId;
        public NativeReference<float> ResearchSpeed;
        public NativeReference<float> ResearchProgress;
        public NativeParallelHashSet<int> CompleteBuildings;
        public NativeParallelHashSet<int> CompleteResearches;
        public NativeParallelHashMap<int, ResearchSetting> ResearchSettingMap;
        public NativeParallelHashMap<int, float> TrainingTimeModify;
        public NativeParallelMultiHashMap<int, PickableSpawnData> PickableSpawnDataMap;

        public void Dispose()
        {
            CurrentResearchId.Dispose();
            ResearchSpeed.Dispose();
            ResearchProgress.Dispose();
            CompleteBuildings.Dispose();
            CompleteResearches.Dispose();
            ResearchSettingMap.Dispose();
            TrainingTimeModify.Dispose();
            PickableSpawnDataMap.Dispose();
        }
    }
}
