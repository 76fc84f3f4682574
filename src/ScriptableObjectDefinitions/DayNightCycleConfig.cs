/*
 * Plain tuning data for the day-night cycle: cycle length and offset, visual mode, light, shadow
 * and ambient settings, sun orbit angles, the state change time and a debug flag.
 */
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "dayNightCycleConfigDefinition", menuName = "DNO/Settings/Day Night Cycle Config", order = 0)]
    public class DayNightCycleConfig : ScriptableObject
    {
        public float dayCycleLength;
        public DayCycleVisualMode visualMode;

        [DayCycleControl]
        public float cycleLengthOffset;
        
        public float nightLightIntensity;
        public float dayLightIntensity;
        public float minShadowIntensity;
        public float maxShadowIntensity;

        public float dayNightStateChangeTime;

        public float sunOrbitAngle;
        /// <summary>
        /// The inspector keeps this angle at zero or above.
        /// </summary>
        [Min(0)]
        public float sunDayAngle;

        /// <summary>
        /// ColorUsage(true, true) lets these colors carry alpha and HDR intensity in the color
        /// picker.
        /// </summary>
        [ColorUsage(true, true)] public Color nightAmbientColor;
        [ColorUsage(true, true)] public Color dayAmbientColor;

        public float sunOrbitAngleOffset;

        public bool debugMode;
    }
}
