/*
 * Serializable data holding one float amount of a resource.
 */
using System;

namespace Components.Structs
{
    [Serializable]
    public struct ResourceBaseData
    {
        public float resourceCount;
    }
}
