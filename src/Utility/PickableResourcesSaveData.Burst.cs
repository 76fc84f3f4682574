/*
 * Saves one pickable resource: prefab id, 2D translation, float4 rotation and an int3 override
 * value.
 */
using System;
using Unity.Mathematics;

namespace Utility
{
    /// <summary>
    /// Соответствует префабам в Utility.BakerManagers.FuncBakerManager.funcEntities
    /// </summary>
    [Serializable]
    public struct PickableResourcesSaveData
    {
        public int PrefabId;
        public float2 Translation;
        public float4 Rotation;
        public int3 CustomOverrideValue;
    }
}
