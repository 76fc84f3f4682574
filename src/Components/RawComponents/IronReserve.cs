/*
 * Same integer reserve as CorpseReserve: the methods add or subtract without bounds, and a struct
 * copy must be written back for its changes to stay.
 */
using Utility.InterfacesStorage;
using Unity.Entities;

namespace Components.RawComponents
{
    [System.Serializable]
    public struct IronReserve : IComponentData, IResourceReserve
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
