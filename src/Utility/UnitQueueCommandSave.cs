/*
 * Saves one unit's command queue: its reference id and its commands in array order.
 */
using System;
using Utility.EnumsStorage;

namespace Utility
{
    [Serializable]
    public struct UnitQueueCommandSave
    {
        public int referenceId;
        public UnitQueueCommandItem[] commands;
    }
}
