/*
 * Plain tuning values for the citizen lifecycle: a birth coefficient, tick intervals for
 * population and food, food consumed per tick, float2 values for hunger and homelessness, and
 * loitering speed and delay settings.
 */
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "citizensLifecycleConfigDefinition", menuName = "DNO/Settings/Citizens Lifecycle Config", order = 0)]
    public class CitizensLifecycleConfig : ScriptableObject
    {
        public float globalBornCoefficient;

        public float populationTick;
        public float foodConsumingTick;
        public float consumeFoodCountPerTick;
        public Unity.Mathematics.float2 hungryRange;
        public Unity.Mathematics.float2 homelessRange;
		
        public float loiteringSpeedModifier;
        public Unity.Mathematics.float2 loiteringDelayTimeRange;
    }
}
