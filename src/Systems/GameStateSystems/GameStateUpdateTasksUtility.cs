/*
 * Builds one EntityArchetype per GameStateUpdateTaskType, each pairing a task-specific component
 * with the shared GameStateUpdateTask component. It offers helpers that request an update by
 * creating one entity of the matching archetype, either immediately or through a command buffer or
 * IEntityCommands writer. The lookup lives in a persistent native hash map inside a struct, so
 * copies of the struct share one map. The static utility owns a single instance.
 * InitializeArchetypesStorage must run before any lookup, and DisposeArchetypesStorage releases
 * the map.
 */
using Components.RawComponents.UIComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Utility.EntityCommands;

namespace Systems.GameStateSystems
{
    /// <summary>
    /// Owns a native map that must be released with Dispose. Copies of this struct refer to the
    /// same map, so after one copy disposes it, no copy can use the lookup.
    /// </summary>
    public struct GameStateArchetypesStorage : System.IDisposable
    {
        /// <summary>
        /// ReadOnly lets jobs that carry this struct read the map without the safety system
        /// treating them as writers.
        /// </summary>
        [ReadOnly]
        private NativeParallelHashMap<int, EntityArchetype> _storageMap;

        public bool IsCreated => _storageMap.IsCreated;

        public GameStateArchetypesStorage(EntityManager entityManager)
        {
            // Persistent allocation keeps the map alive across frames until Dispose. The capacity
            // given here is only a starting size.
            _storageMap = new NativeParallelHashMap<int, EntityArchetype>(20, Allocator.Persistent);

            // Add rejects a key that is already present, so every task type must map to a distinct
            // integer. Every archetype includes GameStateUpdateTask, so a query on that component
            // matches every task entity whatever its type, while the second component tells the
            // types apart.
            _storageMap.Add((int)GameStateUpdateTaskType.Units, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateUnits>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Buildings, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateBuildings>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Selection, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateSelection>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Resources, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateResources>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.GlobalRepair, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateGlobalRepair>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.SearchFilter, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateSearchFilter>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.TimeScale, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateTimeScale>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Spells, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateSpells>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Workers, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateWorkers>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Population, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdatePopulation>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Localization, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateLocalization>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Squads, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateSquads>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Researches, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateResearches>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Progress, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateProgress>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Health, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateHealth>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Other, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateOther>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Camera, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateCamera>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Minimap, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateMinimap>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.UI, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateUI>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Overlay, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateOverlay>(), ComponentType.ReadWrite<GameStateUpdateTask>()));

            _storageMap.Add((int)GameStateUpdateTaskType.LinkFlag, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateUpdateLinkFlag>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Ray, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateRayUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Grass, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateGrassUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.Indicators, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateIndicatorsUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.ResearchesProgress, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateResearchProgressUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.HotkeySettings, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateHotkeySettingsUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.PlayerInputState, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStatePlayerInputStateUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.DailyStatisticUpdate, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateDailyStatisticUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.ArmyLimiterUpdate, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateArmyLimitUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.TowerPlacementUpdate, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateTowerPlacementUpdate>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
            _storageMap.Add((int)GameStateUpdateTaskType.FormationOrder, entityManager.CreateArchetype(ComponentType.ReadWrite<GameStateFormationOrder>(), ComponentType.ReadWrite<GameStateUpdateTask>()));
        }

        /// <summary>
        /// Generic over a struct writer so it is passed without boxing. Each call records exactly
        /// one entity creation in that writer.
        /// </summary>
        public void UpdateGameState<T>(T commandBuffer, GameStateUpdateTaskType taskType) where T : struct, IEntityCommands
        {
            commandBuffer.CreateEntity(GetArchetype(taskType));
        }

        /// <summary>
        /// The entity is created only when the buffer is played back, not during this call.
        /// </summary>
        public void UpdateGameState(EntityCommandBuffer ecb, GameStateUpdateTaskType taskType)
        {
            ecb.CreateEntity(GetArchetype(taskType));
        }

        /// <summary>
        /// entityInQueryIndex serves as the sort key. Commands from a parallel writer are played
        /// back ordered by it, which keeps the creation order the same across threads.
        /// </summary>
        public void UpdateGameState(int entityInQueryIndex, EntityCommandBuffer.ParallelWriter ecbParallel, GameStateUpdateTaskType taskType)
        {
            ecbParallel.CreateEntity(entityInQueryIndex, GetArchetype(taskType));
        }

        /// <summary>
        /// The indexer throws for a task type that the constructor never added, and it also fails
        /// if the map was never created or has been disposed.
        /// </summary>
        public EntityArchetype GetArchetype(GameStateUpdateTaskType taskType) => _storageMap[(int)taskType];
        /// <summary>
        /// The IsCreated guard makes a second call, or a call on a default-constructed struct, do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_storageMap.IsCreated)
                _storageMap.Dispose();
        }
    }

    public static class GameStateUpdateTasksUtility
    {
        /// <summary>
        /// The default value holds no map until InitializeArchetypesStorage runs, so lookups made
        /// before that fail.
        /// </summary>
        private static GameStateArchetypesStorage _archetypesStorage;

        public static void InitializeArchetypesStorage(EntityManager entityManager)
        {
            // Archetypes are created through the given EntityManager. This must happen before any
            // UpdateGameState call here or on a storage copy obtained from GetArchetypeStorage.
            _archetypesStorage = new GameStateArchetypesStorage(entityManager);
        }

        /// <summary>
        /// Returns a copy of the struct that shares the same native map, so it can be handed to
        /// jobs or command-buffer code.
        /// </summary>
        public static GameStateArchetypesStorage GetArchetypeStorage()
        {
            return _archetypesStorage;
        }

        public static void DisposeArchetypesStorage()
        {
            // Disposes the map through the static field itself, so a later call here does nothing.
            // Copies handed out earlier must not be used after this.
            _archetypesStorage.Dispose();
        }

        /// <summary>
        /// Burst cannot read this mutable static field, so these helpers are for non-Burst code.
        /// Burst paths use the struct's instance overloads instead. This one creates the entity at
        /// once, which is a structural change.
        /// </summary>
        [NotBurstCompatible]
        public static void UpdateGameState(EntityManager manager, GameStateUpdateTaskType taskType)
        {
            manager.CreateEntity(_archetypesStorage.GetArchetype(taskType));
        }

        /// <summary>
        /// Same lookup as above, but the entity is created only when the command buffer plays back.
        /// </summary>
        [NotBurstCompatible]
        public static void UpdateGameState(EntityCommandBuffer ecb, GameStateUpdateTaskType taskType)
        {
            ecb.CreateEntity(_archetypesStorage.GetArchetype(taskType));
        }

        /// <summary>
        /// Extension method that returns true when the two flag sets share at least one bit.
        /// Example: 0b0101 and 0b0100 give 0b0100, so the result is true; 0b0101 and 0b0010 give 0,
        /// so the result is false.
        /// </summary>
        public static bool HasAnyFlags(this GameStateUpdateFlag flags1, GameStateUpdateFlag flags2)
        {
            return (flags1 & flags2) > 0;
        }
    }
}
