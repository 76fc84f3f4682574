/*
 * Saves one animation by reference id: its AnimationType state, playback time and whether it
 * loops.
 */
using System;
using Utility.EnumsStorage;

namespace Utility
{
    [Serializable]
    public struct AnimationSaveData
    {
        public int referenceId;
        public AnimationType state;
        public float animationTime;
        public bool loop;
    }
}
