/*
 * An asset selecting which Twitch-driven events a mission uses, with an editor check on poll
 * types.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [Serializable]
    [CreateAssetMenu(fileName = "twitchMissionConfiguration", menuName = "DNO/Settings/Mission Twitch Configuration",
        order = 1)]
    public class TwitchMissionConfiguration : ScriptableObject
    {
        public TwitchEventSpawnType raids;
        public TwitchEventSpawnType subscribers;
        public TwitchPollType polls;
        /// <summary>
        /// True when any of the three selections is non-zero.
        /// </summary>
        public bool Valid => raids != 0 || subscribers != 0 || polls != 0;
        private void OnValidate()
        {
            //Validation stuff
            short[] types=(short[])Enum.GetValues(typeof(TwitchPollType));
            int count=0;
            // The cast needs a short-backed enum. The loop skips the first value and counts the
            // others that have a bit set in polls.
            for (int i = 1; i < types.Length; i++)
            {
                var val = (TwitchPollType)types[i];
                if (((short) polls & (short) val) > 0)
                {
                    count++;
                }
            }

            // Only a count of exactly one logs an error.
            if (count != 0 && count < 2)
            {
                Debug.LogError("Mission "+name+" has invalid Twitch configuration! 0 or at least 2 poll types required to be enabled for mission!");
            }
        }
    }
}
