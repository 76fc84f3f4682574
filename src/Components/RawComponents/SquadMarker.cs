/*
 * Component tagging an entity with a SquadMarkerType, which is set through the single constructor.
 */
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct SquadMarker : IComponentData
    {
        public SquadMarkerType markerType;

        public SquadMarker(SquadMarkerType markerType)
        {
            this.markerType = markerType;
        }
    }
}
