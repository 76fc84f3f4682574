/*
 * Editor asset describing a scenario: difficulty and resource ratings on 1..6 sliders, map size,
 * enemy icons, names and descriptions, the main and additional factions, and the enemy density.
 */
using Attributes;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "InfoForPlayerDefinition", menuName = "DNO/Settings/InfoForPlayerDefinition", order = 0)]
    public class InfoForPlayerDefinition : ScriptableObject
    {
        [Range(1,6)] public int difficulty;
        public int mapSize;
        [Range(1,6)] public int resources;
        /// <summary>
        /// The three enemy arrays are separate fields, and nothing here keeps their lengths
        /// matched.
        /// </summary>
        public Sprite[] enemyIcons;
        public string[] enemyNames;
        public string[] enemyDescriptions; 
        [BetterEnum(typeof(EnumsStorage.UnitFaction))] public EnumsStorage.UnitFaction faction;
        [BetterEnum(typeof(EnumsStorage.UnitFaction))] public EnumsStorage.UnitFaction[] additionalFactions;
        [BetterEnum(typeof(EnumsStorage.EnemyDensity))] public EnumsStorage.EnemyDensity enemyDensity;
    }
}
