/*
 * Pairs an Entity with an int value to compare or sort entities by that value.
 */
using Unity.Entities;

namespace Utility
{
    [System.Serializable]
    public struct IntEntityCompareItem
    {
        public Entity Entity;
        public int value;
    }

}
