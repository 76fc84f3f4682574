/*
 * Bundles the setting assets for one difficulty level, covering shops, citizens, weather, waves,
 * map generation, cut scenes and more. It also derives world sizes from the map generator's common
 * data. MissionConfiguration holds an array of these and instantiates a copy of each one when it
 * is cloned.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions
{
    [System.Serializable]
    [CreateAssetMenu(fileName = "missionConfiguration", menuName = "DNO/Settings/Mission Configuration", order = 0)]
    public class DifficultyConfiguration : ScriptableObject
    {
        public string difficultyName;
        public bool enabled;
        
        public BuildingsShopConfig buildingsShopConfig;
        public UnitsShopConfig unitsShopConfig;
        public CitizensLifecycleConfig citizensLifecycleConfig;
        public DayNightCycleConfig dayNightCycleConfig;
        public WeatherConfig weatherConfig;
        public DiseasesConfig diseasesConfig;
        public WavesConfig wavesSettings;
        public MapGeneratorDefinition mapGenerator;
        public PlayerInitialDataConfig playerInitialDataConfig;
        public MissionEventsDefinition missionEvents;
        public ResearchSettingsDefinition researchConfig;
        public InitialArmySettingsDefinition initialArmyConfig;
        public AnimalsConfiguration animalsConfig;
        public CutScenesDefinition cutScenesConfig;
        public InfoForPlayerDefinition infoForPlayerConfig;
        public ConfigOverrides.SandboxConfig optionalSandboxConfig;
        public PermanentModifiersConfig optionalPermanentModifiersConfig;
        public DisastersConfig optionalDisastersConfig;
        public EnemyCitizensSimulationConfig optionalEnemyCitizensSimulationConfig;
        public CitizensViewConfig optionalCitizensViewConfig;
        public UISpecialsConfig UISpecialsConfig;
        public MissionUnitConfiguration availableUnits;
        public TwitchMissionConfiguration optionalTwitchConfig;

        /// <summary>
        /// World size of the playable area, computed as playableMapSize cells times cellSize.
        /// Example: 64 cells of size 4 give 256, so GlobalFieldSizeHalf is 128 and
        /// GlobalFieldSizeSqr is 65536. The half uses integer division, so an odd size drops its
        /// remainder.
        /// </summary>
        public int GlobalFieldSize => mapGenerator.data.common.playableMapSize * mapGenerator.data.common.cellSize;

        public int GlobalFieldSizeHalf => GlobalFieldSize / 2;
        public int GlobalFieldSizeSqr => GlobalFieldSize * GlobalFieldSize ;
        /// <summary>
        /// Uses mapHeight instead of playableMapSize, so it covers the full generated map rather
        /// than only the playable part.
        /// </summary>
        public int FullGlobalFieldSize => mapGenerator.data.common.mapHeight * mapGenerator.data.common.cellSize;

        /// <summary>
        /// Returns false when no cut scene config is set, or when neither of its scenes has a valid
        /// reference.
        /// </summary>
        public bool HasCutScenes => cutScenesConfig != null && (cutScenesConfig.endScene.Exist || cutScenesConfig.startScene.Exist);
    }
}
