/*
 * A serializable wrapper around one flat float array named value.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct ArmorWeaponMatrix
    {
        public float[] value;
    }
}
