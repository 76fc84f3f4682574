// Test support: the plainest mission configurations the menu screens list and start (a mission with its
// difficulties, each with a map size, the player's info and an empty set of waves and events).
using System.Collections.Generic;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using UnityEngine;

namespace Tests
{
    public static class MenuMissions
    {
        public static MissionConfiguration Mission(int id, MissionConfiguration.MissionType type, string title, int mapSize = 64,
            int difficulties = 1)
        {
            var levels = new DifficultyConfiguration[difficulties];
            for (int i = 0; i < difficulties; i++)
            {
                var level = ScriptableObject.CreateInstance<DifficultyConfiguration>();
                level.difficultyName = title + " level " + i;
                level.enabled = true;
                level.mapGenerator = ScriptableObject.CreateInstance<MapGeneratorDefinition>();
                level.mapGenerator.data.common = ScriptableObject.CreateInstance<MapGeneratorCommon>();
                level.mapGenerator.data.common.playableMapSize = mapSize;
                level.mapGenerator.data.initialMapObjects = new List<MapObjectSpawn>();
                level.infoForPlayerConfig = ScriptableObject.CreateInstance<InfoForPlayerDefinition>();
                level.infoForPlayerConfig.enemyIcons = new Sprite[0];
                level.wavesSettings = ScriptableObject.CreateInstance<WavesConfig>();
                level.wavesSettings.waves = new Wave[0];
                level.missionEvents = ScriptableObject.CreateInstance<MissionEventsDefinition>();
                level.missionEvents.targets = new List<MissionTargetEventData>();
                levels[i] = level;
            }
            var order = new int[difficulties];
            for (int i = 0; i < difficulties; i++)
                order[i] = i;
            return new MissionConfiguration
            {
                name = title, missionId = id, type = type, missionTitle = title, missionDescription = title + " description",
                difficulties = levels, orderOfDifficulties = order
            };
        }
    }
}
