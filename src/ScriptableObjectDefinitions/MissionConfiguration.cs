/*
 * Serializable description of one mission: id, type, faction, texts, end screen type and its
 * difficulty assets. Clone makes a copy whose difficulty assets are fresh instances, so changes
 * made to them leave the source assets untouched. SetMissionType lets code change the type, which
 * the inspector shows as read-only.
 */
using System;
using Attributes;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [Serializable]
    public class MissionConfiguration : ICloneable
    {
        /// <summary>
        /// Unity serializes this enum as its integer value, so reordering the members changes what
        /// saved assets mean.
        /// </summary>
        public enum MissionType
        {
            None,
            Campaign,
            Endless,
            Tutorial,
            Block,
            Sandbox
        }
        
        public enum MissionEndScreenType
        {
	        KilledEnemies,
	        CollectedPopulation
        }

        public enum GameFaction
        {
            Default,
            Undead
        }

        public string name;
		
        [InspectorReadOnly]
        public int missionId;
        [InspectorReadOnly]
        public MissionType type;
        
        public GameFaction faction;
        public string missionTitle;
        
        public string missionDescription;

        public DifficultyConfiguration[] difficulties;

        public int[] orderOfDifficulties;

        public bool onlyCutscene;
        
        public MissionEndScreenType endScreenType;
        
        /// <summary>
        /// True only for Campaign, Endless and Block missions.
        /// </summary>
        public bool AchievementsAllowed => type != MissionType.None && type != MissionType.Sandbox && type != MissionType.Tutorial;
        
        
        /// <summary>
        /// Value fields are copied, but orderOfDifficulties refers to the same array as the source.
        /// Each difficulty is duplicated with Object.Instantiate, and the copy's references to
        /// other assets, such as buildingsShopConfig, still point at the shared assets. Throws when
        /// difficulties is null.
        /// </summary>
        public object Clone()
        {
            var config = new MissionConfiguration()
            {
                name = this.name,
                missionId = missionId,
                missionTitle = missionTitle,
                missionDescription = missionDescription,
                onlyCutscene = onlyCutscene,

                type = type,
                orderOfDifficulties = orderOfDifficulties,

                faction = faction,
                endScreenType = endScreenType
            };

            if (difficulties == null)
                throw new NullReferenceException("Difficulties array is empty!");

            config.difficulties = new DifficultyConfiguration[difficulties.Length];
            for (int i = 0; i < difficulties.Length; i++)
            {
                config.difficulties[i] = UnityEngine.Object.Instantiate(difficulties[i]);
            }

            return config;
        }
        
        public void SetMissionType(MissionType newType)
        {
            this.type = newType;
        }
    }
}
