/*
 * Bit flags that modify a health request; values combine with bitwise OR and fit in one byte.
 */
using System;

namespace Components.RawComponents
{
    [Flags]
    public enum HealthRequestFlags : byte
    {
        None = 0,
        IsMeleeDamage = 0b10,
        IgnoreDamageEvents = 0b100,
        Alter = 0b1000,
        RsnNoWarning = 0b10000,
        Own = 0b100000
    }
}
