/*
 * Integer reserve behind IResourceReserve; Increase and Decrease add or subtract with no bounds,
 * and because this is a struct, edits made to a copy must be written back to the entity.
 */
using Utility.InterfacesStorage;
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct CorpseReserve : IComponentData, IResourceReserve
    {
        public int reserved;
        public int CurrentReserve()
        {
            return reserved;
        }

        public void IncreaseReserve(int value)
        {
            reserved += value;
        }

        public void DecreaseReserve(int value)
        {
            reserved -= value;
        }
    }
}
