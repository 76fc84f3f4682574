/*
 * Oil trap state: the time its cooldown ends and a blob reference to immutable base data.
 */
using System;
using Components.Structs;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct OilTrapBase : IComponentData
    {
        public float cooldownEndTime;
        public BlobAssetReference<OilTrapBaseData> value;
    }
}
