/*
 * An asset of sound tuning values: a camera ambient height limit, a crowd size threshold and two
 * search radii.
 */
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "SoundSettings", menuName = "DNO/Settings/Create SoundSettings data", order = 0)]
    public class SoundSettings : ScriptableObject
    {
        public float maxCameraAmbientHeight;
        public int crowdBigValue;
        public float soundSearchRadius;
        public float crowdSearchRadius;
    }
}
