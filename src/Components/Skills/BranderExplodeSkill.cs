/*
 * Brander explosion settings: time to explode, damage, radius, an attenuation coefficient and an
 * effect id.
 */
using System;
using Attributes;
using UnityEngine;

namespace Components.Skills
{
    [Serializable]
    public struct BranderExplodeSkill
    {
        public float timeToExplode;
        public float damage;
        public float radius;
        /// <summary>
        /// Range only limits inspector input to 0.01 to 1; values set from code are not clamped.
        /// </summary>
        [Range(0.01f, 1.0f)] public float attenuationCoefficient;
        
        [UniqueIdentifierReference] public int effect;
    }
}
