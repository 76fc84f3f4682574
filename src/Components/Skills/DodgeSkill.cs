/*
 * Dodge skill with a chance limited to 0 to 100 in the inspector.
 */
using System;
using UnityEngine;

namespace Components.Skills
{
    [Serializable]
    public struct DodgeSkill
    {
        [Range(0, 100)] public float dodgeChance;
    }
}
