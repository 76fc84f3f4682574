/*
 * Component tracking elapsed construction time as a single float.
 */
using Unity.Entities;
using UnityEngine;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct ConstructionTime : IComponentData
    {
        public float elapsed;
    }
}
