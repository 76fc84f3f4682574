/*
 * Gate open or close process: an open flag, a time, an animation change flag and a
 * from-all-command flag.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct OpenCloseGateProcess : IComponentData
    {
        public bool toOpen;
        public float time;
        public bool needAnimationChange;
        public bool fromAllCommand;
    }
}
