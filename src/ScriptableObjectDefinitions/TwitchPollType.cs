/*
 * Flags enum of poll options stored in a short. Each member is one bit, as the trailing values
 * show, so options combine with OR. For example, AddFood | AddGold gives 3, and None (0) means no
 * option is selected.
 */
using System;

namespace ScriptableObjectDefinitions {
    [Flags]
    public enum TwitchPollType : short {
        None = 0,
        AddFood = 0x001,                      //1
        AddGold = 0x002,                      //2
        AddCrystals = 0x004,                  //4
        StoleFood = 0x008,                    //8
        ThrowMeteorite = 0x010,               //16
        MassDisband = 0x020,                  //32
        ChickensInvasion = 0x040,             //64
        CrabsAttack = 0x080,                  //128
    }
}
