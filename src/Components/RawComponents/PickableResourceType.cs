/*
 * Byte-sized enum of pickable resource kinds with explicit values 0 to 5, so stored numbers stay
 * fixed if members are reordered.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;

namespace Components.RawComponents
{
    public enum PickableResourceType : byte
    {
        Food = 0,
        Wood = 1,
        Stone = 2,
        Iron = 3,
        Money = 4,
        SarangaPoints = 5,
    }
}
