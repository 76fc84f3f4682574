/*
 * Serializable data holding one integer radius within which fog is affected.
 */
using System;

namespace Components.Structs
{
    [Serializable]
    public struct AffectFogBaseData
    {
        public int affectRadius;
    }
}
