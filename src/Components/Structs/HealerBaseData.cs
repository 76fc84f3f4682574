/*
 * Serializable healer data: an affect value and a delay for a forced heal to leave.
 */
using System;

namespace Components.Structs {
    [Serializable]
    public struct HealerBaseData {
        public float affectValue;
        public float forceHealLeaveDelay;
    }
}
