/*
 * Serializable spawn rule that pairs a prefab set with a per-map count range and a circle range;
 * an explicit cast turns it into the UniqueObjects form.
 */
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [System.Serializable]
    public struct SoulStoneSourceSpawn
    {
        public SoulStoneSourcePrefabsSet visual;
        
        public int2 countOnMapRange;
        public float2 circleRange;

        /// <summary>
        /// Builds a UniqueObjects with the same circleRange and a one-element prefab array. visual
        /// must be assigned, because its prefab field is read.
        /// </summary>
        public static explicit operator Structs.UniqueObjects(SoulStoneSourceSpawn data)
        {
            return new ScriptableObjectDefinitions.Structs.UniqueObjects
            {
                circleRange = data.circleRange,
                prefabs = new ScriptableObjectDefinitions.Structs.UniquePrefabData[]
                {
                    new ScriptableObjectDefinitions.Structs.UniquePrefabData
                    {
                        countOnMapRange = data.countOnMapRange,
                        prefab = data.visual.prefab
                    }
                }
            };
        }
    }
}
