/*
 * Marks an entity as a possible audio source with an integer priority.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct PotentialAudioSource : IComponentData
    {
        public int priority;
    }
}
