/*
 * Defines the shared game-state data types. These are flag enums for radius highlights and for
 * categories of game-state updates, an index enum for update tasks, and value structs for ray,
 * sandbox cheat, selected skill, UI and spawner state. An interface for update consumers is also
 * here. GameStateUpdateFlag values can be OR-ed into one long mask of changed categories, while
 * GameStateUpdateTaskType numbers similar categories as plain indices. SandboxCheatState is the
 * only struct here that carries native container handles.
 */
using Components.Skills;
using Unity.Collections;
using Components.Structs;
using Unity.Entities;
using Utility;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    /// <summary>
    /// Bit flags stored in a byte, using bits 0 to 5, so values combine; for example WorkRadius |
    /// Heal = 1 | 16 = 17.
    /// </summary>
    [System.Flags]
    public enum RadiusHighlightFlag : byte
    {
        None = 0,
        
        WorkRadius = 1 << 0,
        MaxHousemates = 1 << 1,
        ProduceSpeed = 1 << 2,
        FoodConsume = 1 << 3,
        Heal = 1 << 4,
        RestrictionCivil = 1 << 5,
    }

    
    [System.Serializable]
    public struct RayState
    {
        public FlagWrapper<RayGameState, RayGameStateConverter> state;
        public Unity.Entities.Entity rayObject;
        public float attackPointAffectRadius;
    }
    
    /// <summary>
    /// Copying this struct copies the native container handles, so every copy shares the same spawn
    /// radius and map memory, and that memory must be disposed only once.
    /// </summary>
    [System.Serializable]
    public struct SandboxCheatState
    {
        public int shiftModifier;
        public bool isSpawnEnable;
        public bool toTownhall;
        public NativeReference<float> spawnRadius;
        public NativeParallelHashMap<int, int> spawnMap;
    }
    
    /// <summary>
    /// Holds one field per skill type, so a value for each skill is kept at the same time.
    /// </summary>
    [System.Serializable]
    public struct SelectedSkillDataContainer
    {
        public RageSkill rageSkill;
        public HealerSkill healerSkill;
        public BerserkSkill berserkSkill;
        public PlayerResurrectionSkill playerResurrectionSkill;
        public MassHealSkill massHealSkill;
        public SummonSkill summonSkill;
        public BranderExplodeSkill branderExplodeSkill;
    }

    public enum SelectionType
    {
        None = 0,
        Single = 1,
        MultipleSame = 2,
        MultipleDifferent = 3
    }

    /// <summary>
    /// Backed by a byte, so the enum can hold at most 256 distinct values.
    /// </summary>
    public enum PredefinedMessagesCharacter : byte
    {
        Default = 0,
        Shanhar = 1,
        RebelSnut = 2,
        SarangaSnut = 3
    }
    
    /// <summary>
    /// Needs the long base type because members reach bit 35, beyond the 32 bits of an int. Members
    /// start at bit 1, and None is 0.
    /// </summary>
    [System.Flags]
    public enum GameStateUpdateFlag : long
    {
        None = 0,
        
        Units = 1L << 1,
        Buildings = 1L << 2,
        Selection = 1L << 3,
        Resources = 1L << 4,
        GlobalRepair = 1L << 5,
        SearchFilter = 1L << 6,
        TimeScale = 1L << 7,
        Spells = 1L << 8,
        Workers = 1L << 9,
        Population = 1L << 10,
        Localization = 1L << 11,
        Squads = 1L << 12,
        Researches = 1L << 13,
        SelectedData = 1L << 14,
        TownhallLevel = 1L << 15,
        ObeliskLevel = 1L << 16,
        DayState = 1L << 17,
        Overlay = 1L << 18,
        Health = 1L << 19,
        Progress = 1L << 20,
        Other = 1L << 21,
        Camera = 1L << 22,
        Minimap = 1L << 23,
        UI = 1L << 24,
        LinkFlag = 1L << 25,
        Ray = 1L << 26,
        Grass = 1L << 27,
        Indicators = 1L << 28,
        ResearchesProgress = 1L << 29,
        HotkeySettings = 1L << 30,
        PlayerInputState = 1L << 31,
        DailyStatisticUpdate = 1L << 32,
        TowerPlacement = 1L << 33,
        FormationOrder = 1L << 34,
        ArmyLimiterUpdate = 1L << 35,

        /// <summary>
        /// Composite mask of bits 1, 2, 24 and 26. A value with only Buildings set still overlaps
        /// it.
        /// </summary>
        AnyRayStateUpdate = Ray | UI | Units | Buildings,
    }

    /// <summary>
    /// Sequential indices that don't follow the GameStateUpdateFlag bit positions (Other is 2 here
    /// but bit 21 there), so converting between the two needs an explicit mapping rather than a
    /// shift.
    /// </summary>
    public enum GameStateUpdateTaskType
    {
        Units = 0,
        Buildings = 1,
        Other = 2,
        Selection = 3,
        Resources = 4,
        GlobalRepair = 5,
        SearchFilter = 6,
        TimeScale = 7,
        Spells = 8,
        Workers = 9,
        Population = 10,
        Localization = 11,
        Squads = 12,
        Researches = 13,
        Health = 14,
        Progress = 15,
        Camera = 16,
        Minimap = 17,
        UI = 18,
        Overlay = 19,
        LinkFlag = 20,
        Ray = 21,
        Grass = 22,
        Indicators = 23,
        ResearchesProgress = 24,
        HotkeySettings = 25,
        PlayerInputState = 26,
        DailyStatisticUpdate = 27,
        ArmyLimiterUpdate = 28,
        TowerPlacementUpdate = 29,
        FormationOrder = 30,
    }
    
    /// <summary>
    /// Implementers expose two entry points, StartInit and GameStateUpdateConsume; the interface
    /// itself sets no order for calling them.
    /// </summary>
    public interface IGameStateUpdateConsumer
    {
        public void StartInit();
        public void GameStateUpdateConsume();
    }
    
    /// <summary>
    /// A flat set of UI state: open and hover flags, the current building category and grid button
    /// indices, a market deal, a dismiss hold start time and the selected unit action types.
    /// </summary>
    [System.Serializable]
    public struct UIState
    {
        public bool winLosePanelOpened;
        public bool mainMenuOpened;
        public bool researchWindowOpened;
        public bool marketWindowOpened;
        public bool missionPanelOpened;
        public bool statisticPanelOpened;
        public bool sandboxWavePanelOpened;
        public bool cutsceneIsPlaying;
        public bool photoModActive;
        public bool formationOrderPanelOpened;
        
        public int currentBuildingCategoryIndex;
        public int currentPressedGridButtonIndex;
        
        public MarketDeal marketPanelDeal;
        public float dismissButtonHoldStartTime;

        public bool sandboxSideHovered;
        public bool sandboxSideEditing;
        
        public bool formationPanelHovered;
        public bool sandboxSubPanelOpened;

        public UnitActionType unitActionType;
        public UnitCastActionType unitCastActionType;
    }


    /// <summary>
    /// Spawner mode flags, a trigger type, and a next spawn time with its interval.
    /// </summary>
    [System.Serializable]
    public struct SpawnerState
    {
        public bool isTriggerSpawn;
        public bool isMoveSpawn;
        public bool isMultipleSpawn;
        
        public Components.EnemyTriggerSpawnerType triggerType;
        public float nextSpawnTime;
        public float spawnInterval;
    }

}
