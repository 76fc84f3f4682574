using System;
using Unity.Collections;
using Unity.Entities;
using Utility;

namespace Components.SingletonComponents
{
    /// <summary>
    /// Native map from integer prefab keys to prefab entities.
    /// </summary>
    [Serializable]
    public class PrefabsMapSingleton : IComponentData // для хранения мапы префабов, где индекс дается из EnumIndexUtility (так как продюсисится энум в юнити)
    {
        public NativeParallelHashMap<int, Entity> prefabsMap;
    }
}
