/*
 * Component holding a float orderIndex for a building chosen for construction.
 */
using Unity.Entities;

namespace Components.RawComponents
{

    [System.Serializable]
    public struct CurrentBuildingForConstruction : IComponentData
    {
        public float orderIndex;
    }
}
