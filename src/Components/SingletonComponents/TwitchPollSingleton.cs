/*
 * Unmanaged singleton for a two-option poll, holding its state, both option types, their vote
 * counts, the time left, and chance and timing values for the next poll.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Entities;

namespace Components.SingletonComponents
{
    [Serializable]
    public struct TwitchPollSingleton : IComponentData
    {
        public TwitchPollState state;

        public ScriptableObjectDefinitions.TwitchPollType typeOne;
        public ScriptableObjectDefinitions.TwitchPollType typeTwo;
        
        public int votesOne;
        public int votesTwo;

        public float timeLeft;

        public float nextPoolSpawnChance;
        public float nextPoolTimeCheck;

        /// <summary>
        /// Throws for any state other than Finished; once Finished it returns typeOne.
        /// </summary>
        public ScriptableObjectDefinitions.TwitchPollType Winner
        {
            get
            {
                if (state != TwitchPollState.Finished)
                {
                    throw new Exception("You can read winner only when poll state is Finished!");
                }

                return typeOne;
            }
        }
    }
}
