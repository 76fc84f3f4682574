/*
 * Immutable record of one key's press time, release time and state type, fixed at construction.
 */
using System;

namespace Systems.InputSystems.Raw
{
    [Serializable]
    public readonly struct RawKeyState
    {
        public readonly double PressTime;
        public readonly double ReleaseTime;
        public readonly RawKeyStateType StateType;

        public RawKeyState(double press, double release, RawKeyStateType state)
        {
            PressTime = press;
            ReleaseTime = release;
            StateType = state;
        }
    }
}
