/*
 * Inspector asset with four tuning values, given in-code defaults, for enemy citizens: target
 * switch cooldown and fear cooldown, fear search radius and fear speed modifier.
 */
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "EnemyCitizensSimulationConfigDefinition",
        menuName = "DNO/Settings/Enemy Citizens Simulation Config", order = 0)]
    public class EnemyCitizensSimulationConfig : ScriptableObject
    {
        public float targetSwitchCooldown = 10f;
        public float fearCooldown = 20f;
        public float fearSearchRadius = 60f;
        public float fearSpeedModifier = 2f;
    }
}
