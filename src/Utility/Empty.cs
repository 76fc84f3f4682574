/*
 * Empty component with one shared default instance; its fill-percent setter ignores its input.
 */
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Utility
{
    [System.Serializable]
    public struct Empty : IComponentData, IFillable
    {
        public static readonly Empty Null = new Empty();
        public void SetFillPercent(float fillPercent) {}
    }
}
