/*
 * Serializable gate data with one value, the open and close time.
 */
using System;

namespace Components.Structs
{
    [Serializable]
    public struct GateBaseData
    {
        public float openCloseTime;
    }
}
