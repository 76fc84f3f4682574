/*
 * Fog reveal component holding one float, revealEndTimeHalf.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct RevealInFogCollector : IComponentData
    {
        public float revealEndTimeHalf;
    }
}
