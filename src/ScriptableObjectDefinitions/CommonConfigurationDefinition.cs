/*
 * Central configuration asset holding the global and main settings, the input settings, the enemy
 * power config and the mission sources: campaign tree, endless missions, special blocks, sandbox
 * presets and the tutorial. GetMissionById searches these sources in a fixed order and returns the
 * first match. If the same id appears in two sources, the earlier source wins.
 */
using System.Collections.Generic;
using System.Linq;
using ScriptableObjectDefinitions.ConfigOverrides;
using ScriptableObjectDefinitions.Input;
using UnityEngine;
using Utility;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "commonConfiguration", menuName = "DNO/Settings/Common Configuration", order = 0)]
    public class CommonConfigurationDefinition : ScriptableObject
    {
        public GameSettingsDefinition globalSettings;
        public MainSettingsDefinition mainSettings;
        [HideInInspector]
        public MainSettingsDefinition currentMainSettings;

        public MissionTree campaignMissionsTree;
        public int currentSavesVersion = 1; // version that saves will be generated with
        public int minimumCompatibleSaveVersion = 4; // last compatible saves version
        public SandboxGlobalConfig globalSandboxConfig;
        public MissionConfiguration[] endlessMissions;

        public SpecialMissionBlockConfiguration[] specialMissionBlocks;

        public MissionConfiguration tutorialMission;

        public PlayerInputSettings playerInputSettings;
        public PlayerInputSettings playerAlternativeInputSettings;

        public UnitPowerConfig enemyPowerConfig;
        
        /// <summary>
        /// Lookup order: id -1 returns tutorialMission directly. Otherwise the search goes through
        /// the campaign tree, then endlessMissions, then the missions of all special blocks, then
        /// the sandbox presets. If nothing matches, the id is logged and null is returned, so
        /// callers must handle null.
        /// </summary>
        public MissionConfiguration GetMissionById(int missionId)
        {
            if (missionId == -1)
            {
                return tutorialMission;
            }

            var mission = campaignMissionsTree.GetConfigById(missionId);

            if (mission == null)
            {
                mission = endlessMissions.FirstOrDefault(m => m.missionId == missionId);
            }

            if (mission == null)
            {
                // The special block missions are flattened into a new list on each call that
                // reaches this step. They are searched in block order.
                List<MissionConfiguration> cashedSpecialMissions = new List<MissionConfiguration>();
                foreach (var specialMissionBlockConfiguration in specialMissionBlocks)
                {
                    cashedSpecialMissions.AddRange(specialMissionBlockConfiguration.missions);
                }

                mission = cashedSpecialMissions.FirstOrDefault(m => m.missionId == missionId);
            }
            
            if (mission == null)
            {
                mission = globalSandboxConfig.presets.FirstOrDefault(m => m.missionId == missionId);
            }

            if (mission == null)
            {
                DNOLogger.Log($"Cant find mission with id:{missionId}");
            }
            
            return mission;
        }
    }
}
