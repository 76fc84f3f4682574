/*
 * Records which modifier keys, Shift, Alt and Ctrl, come with a command, one bool each.
 */
using System;
using Unity.Entities;

namespace Components.Commands
{
    [Serializable]
    public struct CommandModifyData : IComponentData
    {
        public bool HasShift;
        public bool HasAlt;
        public bool HasCtrl;
    }
}
