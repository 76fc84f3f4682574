/*
 * Component holding a float time for zombie resurrection.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct ZombieTimer : IComponentData
    {
        public float resurrectionTime;
    }
}
