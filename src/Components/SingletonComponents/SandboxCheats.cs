/*
 * Holds twelve independent flags; HasAnyCheat ORs them all, and SetStateAll writes one value to
 * each. As a struct it is copied by value, so calling SetStateAll on a copy leaves the original
 * untouched.
 */
using System;

namespace Components.SingletonComponents
{
    /// <summary>
    /// Sandbox cheat switches chosen in the sandbox menu.
    /// </summary>
    [Serializable]
    public struct SandboxCheats
    {
        public bool removeFogOfWar;
        public bool immediateConstruction;
        public bool immediateTrain;
        public bool freeConstructionAndTrain;
        public bool disableConstructionRequirements;
        public bool freeSpells;
        public bool addResourcesPanel;
        public bool removeHunger;
        public bool removeDisease;
        /// <summary>
        /// The three tier flags are independent; setting tier3 alone does not set tier1 or tier2.
        /// </summary>
        public bool tier1ResearchesFinished;
        public bool tier2ResearchesFinished;
        public bool tier3ResearchesFinished;

        /// <summary>
        /// A new flag must be added both here and in SetStateAll. Otherwise SetStateAll(false)
        /// leaves the new flag as it was, and HasAnyCheat can stay true.
        /// </summary>
        public bool HasAnyCheat => removeFogOfWar || immediateConstruction || immediateTrain ||
                                   freeConstructionAndTrain || disableConstructionRequirements || freeSpells ||
                                   addResourcesPanel || removeHunger || removeDisease || tier1ResearchesFinished ||
                                   tier2ResearchesFinished || tier3ResearchesFinished;

        public void SetStateAll(bool state)
        {
            removeFogOfWar = state;
            immediateConstruction = state;
            immediateTrain = state;
            freeConstructionAndTrain = state;
            disableConstructionRequirements = state;
            freeSpells = state;
            addResourcesPanel = state;
            removeHunger = state;
            removeDisease = state;
            tier1ResearchesFinished = state;
            tier2ResearchesFinished = state;
            tier3ResearchesFinished = state;
        }
    }
}
