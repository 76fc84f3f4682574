/*
 * Component marking a homeless entity, with the float time left in that state.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct Homeless : IComponentData
    {
        public float timeLeft;
    }
}
