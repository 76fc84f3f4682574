using UnityEngine;

namespace Utility
{
    /// <summary>
    /// Render layer indices of animated units, their friendly/enemy silhouettes, indicators and
    /// bars, looked up by layer name once and passed into jobs by value.
    /// </summary>
    public struct LayersConstantsUtility
    {
        public uint DefaultAnimatedLayer;
        public uint FriendlySilhouetteLayer;
        public uint EnemySilhouetteLayer;
        public uint IndicatorsLayer;
        public uint BarsLayer;

        public static LayersConstantsUtility Init()
        {
            return new LayersConstantsUtility
            {
                DefaultAnimatedLayer = (uint)LayerMask.NameToLayer("DefaultAnimated"),
                FriendlySilhouetteLayer = (uint)LayerMask.NameToLayer("FriendlySilhouette"),
                EnemySilhouetteLayer = (uint)LayerMask.NameToLayer("EnemySilhouette"),
                IndicatorsLayer = (uint)LayerMask.NameToLayer("Indicators"),
                BarsLayer = (uint)LayerMask.NameToLayer("Bars"),
            };
        }
    }
}
