/*
 * Save request with a name in a fixed 128-byte string and an autosave flag.
 */
using System;
using Unity.Collections;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct SaveRequest : IComponentData
    {
        public FixedString128Bytes SaveName;
        public bool IsAutoSave;
    }
}
