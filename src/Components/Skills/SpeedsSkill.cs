/*
 * Serializable timed skill raising dodge chance and movement speed, with duration and cooldown.
 */
using System;
using UnityEngine;

namespace Components.Skills
{
	[Serializable]
	public struct SpeedsSkill
	{
        /// <summary>
        /// Range restricts the inspector value to 0–100.
        /// </summary>
        [Range(0, 100)] public float dodgeChance;
		public float movementSpeedMultiplier;
		public float duration;
		public float cooldown;
    }
}
