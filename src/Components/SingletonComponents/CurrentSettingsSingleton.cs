/*
 * Managed singleton holding the active game settings, mission configuration and chosen difficulty,
 * plus optional sandbox and endless overrides that are null when unset.
 */
using System;
using ScriptableObjectDefinitions;
using Unity.Entities;
using ConfigOverrides = ScriptableObjectDefinitions.ConfigOverrides;

namespace Components.SingletonComponents
{
    [Serializable]
    public class CurrentSettingsSingleton : IComponentData
    {
        public GameSettingsDefinition globalSettings;
        public MissionConfiguration missionConfiguration;
        
        /// <summary>
        /// Indexes the mission's difficulties by difficultyIndex, so that index must be in range
        /// whenever this is read.
        /// </summary>
        public DifficultyConfiguration missionDifficultyConfiguration =>
            missionConfiguration.difficulties[difficultyIndex];

        public bool isNewGame;
        public int difficultyIndex;
        public ConfigOverrides.SandboxOverride? sandboxOverride;
        public ConfigOverrides.EndlessOverride? endlessOverride;
    }
}
