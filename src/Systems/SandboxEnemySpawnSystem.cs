/*
 * Spawns enemies in sandbox mode while a spawn command exists. Each update first handles brush
 * close and toggle commands. It then checks that spawning is enabled, the spawn radius is positive
 * and the cursor ground is walkable. If so, it schedules one job that spawns units around the
 * command's ground position, using per-object counts from the sandbox spawn map. While the command
 * persists, a new spawn only happens after the cursor moves a configured distance from the last
 * trigger point. Counts are clamped to separate limits for regular and special enemies, and the
 * special-enemy set is built lazily from config.
 */
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;

namespace Systems
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class SandboxEnemySpawnSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Null means the next valid command spawns without the distance check; it is reset
        /// whenever spawning is blocked.
        /// </summary>
        private float2? _lastTriggerPosition;
        private EntityArchetype _spawnBrushArchetype;
        private Navigation _navigationUtility;

        /// <summary>
        /// Filled once, on the first spawn, in CheckSpecialEnemiesMap; disposed in OnDestroy.
        /// </summary>
        private NativeParallelHashSet<int> _specialEnemiesHasSet;

        [BurstCompile]
        private struct SpawnBrushJob : IJob
        {
            // Блок неизменяемых переменных
            [ReadOnly] private ComponentDataFromEntity<EnemyLoiteringData> _loiteringData;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;

            /// <summary>
            /// Multiplies every spawn-map count, but only while shift is held.
            /// </summary>
            [ReadOnly] private int _spawnModifier;
            /// <summary>
            /// Counts are snapshotted at scheduling; the job increments local copies so limits hold
            /// across all object types in one run.
            /// </summary>
            [ReadOnly] private int _enemyCount;
            [ReadOnly] private int _specialEnemyCount;
            [ReadOnly] private int _enemyLimit;
            [ReadOnly] private int _specialEnemyLimit;
            [ReadOnly] private bool _toTownhall;

            [ReadOnly] private WavesTargetUtility _wavesTargetUtility;
            [ReadOnly] private float2 _spawnPosition;

            [ReadOnly] private PlayerInputState _playerInputState;
            /// <summary>
            /// A reference, so the radius is read when the job executes rather than when it is
            /// scheduled.
            /// </summary>
            [ReadOnly] private NativeReference<float> _spawnRadius;
            [ReadOnly] private NativeParallelHashSet<int> _specialEnemiesHasSet;
            [ReadOnly] private NativeParallelHashMap<int, int> _spawnMap;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;

            private Navigation _navigationUtility;
            private ThreadRandom _random;
            private UnitSpawnUtility.JobThread _spawnUtility;

            // Блок изменяемых переменных
            [WriteOnly] private EntityCommandBuffer _changeEcb;

            /// <summary>
            /// Gathers config, game state and input on the main thread so the Burst job touches
            /// only copied values and native containers.
            /// </summary>
            public static JobHandle Schedule(SandboxEnemySpawnSystem system, float2 groundPosition, JobHandle jobHandle)
            {
                var config = system.GetSingleton<DefaultSettingsSingleton>().сommonConfiguration
                    .globalSandboxConfig;
                var prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                var job = new SpawnBrushJob
                {
                    _loiteringData = system.GetComponentDataFromEntity<EnemyLoiteringData>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _spawnModifier = GameState.SandboxCheatState.shiftModifier,
                    _enemyCount = GameState.CommonState.enemyCount,
                    _specialEnemyCount = GameState.CommonState.specialEnemyCount,
                    _enemyLimit = config.maxEnemyUnits,
                    _specialEnemyLimit = config.maxEnemySpecialsUnits,
                    _toTownhall = GameState.SandboxCheatState.toTownhall,
                    _wavesTargetUtility = WavesTargetUtility.Initialize(system),
                    _spawnPosition = groundPosition,
                    _playerInputState = PlayerInputSystem.PlayerInputState,
                    _spawnRadius = GameState.SandboxCheatState.spawnRadius,
                    _specialEnemiesHasSet = system._specialEnemiesHasSet,
                    _spawnMap = GameState.SandboxCheatState.spawnMap,
                    _prefabMap = prefabMap,
                    _navigationUtility = system._navigationUtility,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _spawnUtility = UnitSpawnUtility.JobThread.Init(system, prefabMap, GameState.Settings),
                    _changeEcb = system.ChangeCommandBuffer
                };
                return job.Schedule(jobHandle);
            }

            public void Execute()
            {
                // Taken by ref so every draw here and inside Spawn advances one generator state
                // instead of a copy.
                ref var random = ref _random.GetRandomRef();
                var unitCount = _enemyCount;
                var specialUnitCount = _specialEnemyCount;
                // Example: a modifier of 5 and a map value of 3 request 15 units before limits.
                var spawnModifier = _playerInputState.isShiftPress ? _spawnModifier : 1;
                // Temp allocation lives only for this job execution.
                var spawnKeyValue = _spawnMap.GetKeyValueArrays(Allocator.Temp);
                var spawnRadius = _spawnRadius.Value;
                for (var i = 0; i < spawnKeyValue.Length; i++)
                {
                    var objectId = spawnKeyValue.Keys[i];
                    // Ids with no registered prefab are skipped.
                    if (!_prefabMap.ContainsKey(objectId))
                        continue;

                    var prefabEntity = _prefabMap[objectId];
                    var spawnCount = spawnModifier * spawnKeyValue.Values[i];
                    spawnCount = GetSpawnCount(objectId, spawnCount, ref unitCount, ref specialUnitCount);
                    for (var count = 0; count < spawnCount; ++count)
                    {
                        // Each unit gets its own random point inside a circle of spawnRadius
                        // around the cursor.
                        var helperPosition = _spawnPosition + random.GetRandomInCircle(spawnRadius);
                        var entity = _spawnUtility.Spawn(Entity.Null, prefabEntity, helperPosition.ToF3(), quaternion.identity,
                            !_toTownhall, false, false, _changeEcb, ref random);
                        if (_toTownhall)
                        {
                            // The target is picked per unit, so units of one burst may head to
                            // different points.
                            var target = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                            // Navigation and fight components go through the command buffer
                            // because the entity does not exist yet during the job.
                            _navigationUtility.ForceRequestDeferred(target, entity, _changeEcb);

                            _changeEcb.AddComponent(entity, new InAttackInMove(target));
                            _changeEcb.AddComponent(entity, new InDefend(target, float2.zero));
                            // Both state flags are combined to match the two components just
                            // added.
                            _changeEcb.AddComponent(entity, new UnitFightState(UnitFightStates.InDefend | UnitFightStates.InAttackInMove));
                        }
                        else if (_loiteringData.HasComponent(prefabEntity))
                        {
                            // Only prefabs that carry loitering data have it reset to Null.
                            _changeEcb.SetComponent(entity, EnemyLoiteringData.Null);
                        }
                    }
                }
            }

            /// <summary>
            /// Example: limit 100, current 95, requested 15 gives min(max(5, 0), 15) = 5 and raises
            /// the count to 100, so later types get 0. When the count is already above the limit,
            /// max clamps the result to 0 instead of a negative number.
            /// </summary>
            private int GetSpawnCount(int objectId, int spawnCount, ref int unitCount, ref int specialUnitCount)
            {
                if (_specialEnemiesHasSet.Contains(objectId))
                {
                    spawnCount = math.min(math.max(_specialEnemyLimit - specialUnitCount, 0), spawnCount);
                    specialUnitCount += spawnCount;
                }
                else
                {
                    spawnCount = math.min(math.max(_enemyLimit - unitCount, 0), spawnCount);
                    unitCount += spawnCount;
                }

                return spawnCount;
            }
        }

        protected override void OnCreateSimulation()
        {
            // Skips updates entirely unless a game is running with a session time.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            _lastTriggerPosition = null;
            // Archetype for the brush entity that the toggle command creates.
            _spawnBrushArchetype = EntityManager.CreateArchetype(typeof(SandboxSpawnBrushSingleton));
            _navigationUtility = Navigation.Initialize(this);
        }

        protected override void OnDestroy()
        {
            if (_specialEnemiesHasSet.IsCreated)
                _specialEnemiesHasSet.Dispose();
        }

        protected override void OnUpdateSimulation()
        {
            // Handled before the spawn checks so closing and toggling work even when spawning is
            // disabled.
            ProcessCloseCommand();
            ProcessSwitchStateCommand();

            if (!GameState.SandboxCheatState.isSpawnEnable ||
                GameState.SandboxCheatState.spawnRadius.Value <= 0 ||
                !HasSingleton<SandboxSpawnCommand>())
            {
                // Clearing the last position makes the next accepted command spawn immediately.
                _lastTriggerPosition = null;
                return;
            }

            var commandEntity = GetSingletonEntity<SandboxSpawnCommand>();
            var groundPosition = GetComponent<CommandGroundPositionData>(commandEntity).value;
            // When the cursor has not moved far enough, the last trigger position is kept
            // unchanged.
            if (!HasSpawn(groundPosition))
                return;

            // Must come before scheduling because the job reads the set.
            CheckSpecialEnemiesMap();
            _lastTriggerPosition = groundPosition;
            // Updated before the job copies the navigation utility.
            _navigationUtility.Update(this);
            Dependency = SpawnBrushJob.Schedule(this, groundPosition, Dependency);
        }

        private void ProcessCloseCommand()
        {
            if (!HasSingleton<CancelSandboxSpawnCommand>())
                return;

            // The UI update below is requested even when there is no brush to remove.
            if (HasSingleton<SandboxSpawnBrushSingleton>())
            {
                var commandEntity = GetSingletonEntity<SandboxSpawnBrushSingleton>();
                DestroyCommandBuffer.DestroyEntity(commandEntity);
            }

            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
        }

        private void ProcessSwitchStateCommand()
        {
            if (!HasSingleton<SandboxSpawnBrushSwitchStateCommand>())
                return;

            var setting = GetSingletonEntity<SandboxSpawnBrushSwitchStateCommand>();
            // Works as a toggle: an existing brush is removed; otherwise one is created only for a
            // non-negative parameter. A negative parameter with no brush returns early without a
            // UI update.
            if (HasSingleton<SandboxSpawnBrushSingleton>())
            {
                var commandEntity = GetSingletonEntity<SandboxSpawnBrushSingleton>();
                DestroyCommandBuffer.DestroyEntity(commandEntity);
            }
            else if (GetComponent<CommandParameterData>(setting).parameter >= 0)
            {
                ChangeCommandBuffer.CreateEntity(_spawnBrushArchetype);
            }
            else
                return;

            GameStateUpdateTasksUtility.UpdateGameState(ChangeCommandBuffer, GameStateUpdateTaskType.UI);
        }

        private bool HasSpawn(float2 groundPosition)
        {
            var rayState = GameState.RayState.Value;
            // Spawning on ground that is not walkable is rejected before any distance check.
            if (!rayState.state.Has(RayGameState.IsGroundWalkable))
                return false;

            if (!_lastTriggerPosition.HasValue)
                return true;

            var triggerOffset = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig
                .spawnRadiusTriggerOffset;
            // Shift widens the required move. Example: an offset of 2 with modifier 5 requires 10
            // units of distance.
            if (PlayerInputSystem.PlayerInputState.isShiftPress)
                triggerOffset *= GameState.SandboxCheatState.shiftModifier;

            return math.distance(_lastTriggerPosition.Value, groundPosition) >= triggerOffset;
        }

        private void CheckSpecialEnemiesMap()
        {
            // Built only once, so later changes to the config list are not picked up.
            if (_specialEnemiesHasSet.IsCreated)
                return;

            var config = GetSingleton<DefaultSettingsSingleton>().сommonConfiguration.globalSandboxConfig;
            // Capacity comes from the list length; duplicate ids are stored only once.
            _specialEnemiesHasSet = new NativeParallelHashSet<int>(config.specialUnitsList.Length, Allocator.Persistent);
            foreach (var specialId in config.specialUnitsList)
                _specialEnemiesHasSet.Add(specialId);
        }
    }
}
