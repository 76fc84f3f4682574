/*
 * Runs the ritual-circle disaster. While it is the current disaster, employed workers are made
 * unemployed every frame, worker places swap between two pause indicators, and at one configured
 * moment a pinata enemy spawns on each ritual circle. When the disaster starts, each circle gets
 * spawn effects, a birth sound event, a camera focus command and a time-speed command. When it
 * ends, each live pinata is killed and drops pickable prefabs chosen by how much damage it
 * gathered. The system only gathers entities and schedules two Burst jobs, chained through
 * Dependency and writing all changes through ChangeCommandBuffer; both jobs share the ritual
 * circle array, which is disposed after them.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Audio;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using UI;
using UI.HelpersStorage;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using static Systems.IndicatorsSystems.IndicatorsUtility;
using static Utility.UtilityMethods;

namespace Systems
{
    [UpdateAfter(typeof(DisastersSystem))]
    public class SarangaRitualsSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Ritual circles: their positions are spawn points for pinatas and camera focus targets.
        /// The query is converted to an array once per update and shared by both jobs.
        /// </summary>
        private EntityQuery _ritualCircles;
        /// <summary>
        /// Live pinatas only. Dead and DelayedDestroy are excluded, so a pinata that ProcessEnd
        /// already killed is not matched again.
        /// </summary>
        private EntityQuery _pinataMonsters;
        /// <summary>
        /// Employed, living workers. Every match gets Unemployed during the ritual, and because
        /// Unemployed is excluded here, a worker that already has the tag is not matched again.
        /// </summary>
        private EntityQuery _workersQuery;
        /// <summary>
        /// Finished worker buildings that carry an indicator reference, excluding ones under
        /// construction or queued for destruction; their pause indicators are toggled during the
        /// ritual.
        /// </summary>
        private EntityQuery _workerPlacesQuery;
        /// <summary>
        /// Camera settings built once in OnStartRunning; ProcessStart fills in the target position
        /// for each circle.
        /// </summary>
        private CameraFocusCommandData _cameraCommand;

        protected override void OnCreateSimulation()
        {
            // Update runs only while the running-game, current-settings and custom-resource
            // singletons all exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CustomResourceSingleton>();

            _ritualCircles = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<RitualCircleTag>()
                }
            });

            _pinataMonsters = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<PinataComponent>(),
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Enemy>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });

            _workersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Citizen>(),
                    ComponentType.ReadOnly<Worker>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DeadInProgress>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Unemployed>(),
                    ComponentType.ReadOnly<Dead>(),
                }
            });

            _workerPlacesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<WorkerPlace>(),
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<WorkersEmployment>(),
                    ComponentType.ReadOnly<IndicatorReference>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Disposes only if created, so the config is not disposed twice when it was never
            // loaded or was already released.
            if (GameState.DisastersConfig.IsCreated)
            {
                GameState.DisastersConfig.Dispose();
            }
            Enabled = true;
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // With no loaded disasters config there is nothing to run, so the system disables
            // itself and does not build the camera command.
            if (!GameState.DisastersConfig.IsCreated)
            {
                Enabled = false;
                return;
            }
            // Linear scan for any configured disaster of the ritual type; the first match is
            // enough.
            var found = false;
            for (var i = 0; i < GameState.DisastersConfig.disasters.Length; i++)
            {
                if (GameState.DisastersConfig.disasters[i].type == DisasterType.SarangaRituals)
                {
                    found = true;
                    break;
                }
            }

            // No ritual disaster is configured, so the system is disabled. The camera command
            // below is still built in this case.
            if (found == false)
            {
                Enabled = false;
            }

            // Focus timing, rotation, zoom and slope come from the inner mission event settings,
            // while the move curve comes from the global win/lose settings.
            var settings = GameState.DefaultSettings.сommonConfiguration.globalSettings.data.innerMissionEventsSettings;
            _cameraCommand =  new CameraFocusCommandData
            {
                toStartPositionTime = settings.ritualToStartPositionTime,
                rotatingSpeed = settings.ritualRotatingSpeed,
                zoom = settings.ritualZoom,
                slope = settings.ritualSlope,
                moveCurveBlittable=GameState.Settings.globalSettings.data.winLoseMoveCurveBlittable, endTime =  settings.ritualEndTime
            };
        }

        protected override void OnUpdateSimulation()
        {
            // Skips all work when OnStartRunning found no config or no ritual disaster.
            if (!Enabled)
            {
                return;
            }

            // Async query conversion. Its handle is folded into Dependency, so both jobs wait for
            // the array to be filled.
            var ritualCirclesArray = _ritualCircles.ToEntityArrayAsync(Allocator.TempJob, out var ritualCirclesDependency);
            Dependency = JobHandle.CombineDependencies(Dependency, ritualCirclesDependency);

            // The check job is scheduled whenever any disaster is current; its Execute returns
            // early when that disaster is of another type.
            if (HasSingleton<CurrentDisasterSingleton>())
            {
                Dependency = SarangaRitualsCheckJob.Schedule(this, _workersQuery, _workerPlacesQuery,
                    ritualCirclesArray,
                    ChangeCommandBuffer, Dependency);
            }

            // Start and end singletons can belong to any disaster type. Music changes only for
            // this type, but the start/end job is scheduled for any type and filters by type
            // inside Execute.
            if (HasSingleton<StartDisasterSingleton>() || HasSingleton<EndDisasterSingleton>())
            {
                // Start is checked first. If start and end singletons of this type exist in the
                // same frame, music switches to Battle and the Idle branch is skipped.
                if (HasSingleton<StartDisasterSingleton>() &&
                    GetSingleton<StartDisasterSingleton>().type == DisasterType.SarangaRituals)
                {
                    AudioManager.SetMusicStateStatic(MusicState.Battle);
                }
                else if (HasSingleton<EndDisasterSingleton>() &&
                         GetSingleton<EndDisasterSingleton>().type == DisasterType.SarangaRituals)
                {
                    AudioManager.SetMusicStateStatic(MusicState.Idle);
                }

                Dependency = SarangaRitualsStartEndJob.Schedule(this, ritualCirclesArray, _pinataMonsters,
                    ChangeCommandBuffer, Dependency, _cameraCommand);
            }

            // Disposal is scheduled after both jobs, since both of them read the array.
            Dependency = ritualCirclesArray.Dispose(Dependency);
        }

        /// <summary>
        /// Per-frame work during an active ritual: it strips employment from workers, swaps pause
        /// indicators on worker places and spawns the pinata wave at its moment.
        /// </summary>
        [BurstCompile]
        private struct SarangaRitualsCheckJob : IJob
        {
            [ReadOnly]
            private NativeArray<Entity> _workerPlacesArrayRO;

            [ReadOnly]
            private NativeArray<Entity> _workersArrayRO;

            [ReadOnly]
            private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferRO;

            [ReadOnly]
            private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<IndicatorReference> _indicatorReferenceDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<WorkersEmployment> _workersEmploymentDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;

            [ReadOnly]
            private CurrentDisasterChecksUtility _checkUtility;

            /// <summary>
            /// Entity holding CurrentDisasterSingleton, read through
            /// _currentDisasterSingletonDataRO in Execute.
            /// </summary>
            private Entity _currentDisasterSingletonEntity;

            private EntityCommandBuffer _changeBuffer;

            /// <summary>
            /// Maps prefab ids from settings to prefab entities.
            /// </summary>
            [ReadOnly]
            private NativeParallelHashMap<int, Entity> _prefabsMapRO;

            [ReadOnly]
            private NativeArray<Entity> _ritualCirclesRO;

            /// <summary>
            /// Pinata prefab ids ordered by spawn count. Index 0 is the prefab for the first spawn,
            /// and counts past the end reuse the last prefab with stat increases.
            /// </summary>
            [ReadOnly]
            private NativeArray<int> _pinataPrefabsRO;

            [ReadOnly]
            private DisastersConfigNative _disastersConfigRO;

            private Utility.UnitSpawnUtility.JobThread _unitSpawnUtility;

            private ThreadRandom _threadRandom;

            /// <summary>
            /// Current and previous frame session times; together they detect the single frame that
            /// crosses the spawn moment.
            /// </summary>
            private float _elapsedTime;
            private float _prevElapsedTime;
            /// <summary>
            /// Delay after the disaster start at which pinatas spawn.
            /// </summary>
            private float _spawnPinataOffset;

            /// <summary>
            /// Stat boosts per extra spawn beyond the prefab list, each with its cap; see
            /// ProcessCurrent.
            /// </summary>
            private float _damageIncreaseAbsoluteAmount;
            private float _damageIncreaseAbsoluteAmountLimit;
            private float _speedIncreaseAbsoluteAmount;
            private float _speedIncreaseAbsoluteAmountLimit;
            private float _rangeAttackResistancePercentAmount;
            private float _rangeAttackResistancePercentAmountLimit;

            public static JobHandle Schedule(SystemBase system, EntityQuery workersQuery, EntityQuery workerPlacesQuery,
                NativeArray<Entity> ritualCircles, EntityCommandBuffer changeBuffer,
                JobHandle dependency)
            {
                // The worker and worker-place arrays belong to this job. They are filled
                // asynchronously and disposed after it completes.
                var workersArray = workersQuery.ToEntityArrayAsync(Allocator.TempJob, out var workerDependency);
                var workerPlacesArray = workerPlacesQuery.ToEntityArrayAsync(Allocator.TempJob, out var workerPlaceDependency);

                var settings = system.GetSingleton<CurrentSettingsSingleton>();
                var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                dependency = new SarangaRitualsCheckJob
                {
                    _workerPlacesArrayRO = workerPlacesArray,
                    _workersArrayRO = workersArray,
                    _linkedEntityGroupBufferRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true),
                    _indicatorReferenceDataRO = system.GetComponentDataFromEntity<IndicatorReference>(true),
                    _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                    _workersEmploymentDataRO = system.GetComponentDataFromEntity<WorkersEmployment>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _checkUtility = CurrentDisasterChecksUtility.Init(system),
                    _currentDisasterSingletonEntity = system.GetSingletonEntity<CurrentDisasterSingleton>(),
                    _ritualCirclesRO = ritualCircles,
                    _damageIncreaseAbsoluteAmount = settings.globalSettings.data.damageIncreaseAbsoluteAmount,
                    _damageIncreaseAbsoluteAmountLimit = settings.globalSettings.data.damageIncreaseAbsoluteAmountLimit,
                    _speedIncreaseAbsoluteAmount = settings.globalSettings.data.speedIncreaseAbsoluteAmount,
                    _speedIncreaseAbsoluteAmountLimit = settings.globalSettings.data.speedIncreaseAbsoluteAmountLimit,
                    _pinataPrefabsRO = settings.globalSettings.data.pinataPrefabsNative,
                    _rangeAttackResistancePercentAmount = settings.globalSettings.data.rangeAttackResistancePercentAmount,
                    _rangeAttackResistancePercentAmountLimit = settings.globalSettings.data.rangeAttackResistancePercentAmountLimit,
                    _unitSpawnUtility = Utility.UnitSpawnUtility.JobThread.Init(system, prefabsMap, settings),
                    _threadRandom = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _prevElapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().previousFrameElapsedTime,
                    _spawnPinataOffset = settings.globalSettings.data.pinataSpawnTimeOffset,
                    _prefabsMapRO = prefabsMap,
                    _disastersConfigRO = GameState.DisastersConfig,
                    _changeBuffer = changeBuffer
                }.Schedule(JobHandle.CombineDependencies(dependency, workerDependency, workerPlaceDependency));
                // Disposal is chained to the job handle, so the arrays live exactly as long as the
                // job.
                workersArray.Dispose(dependency);
                workerPlacesArray.Dispose(dependency);
                return dependency;
            }

            [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
            public void Execute()
            {
                // Schedule is only called when this singleton exists, so the lookup has an entity
                // to read.
                var currentDisasterSingleton = _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity];

                // A disaster of another type, or a frame where the check utility reports that the
                // disaster should end, skips all work, including indicators and spawning.
                if (currentDisasterSingleton.type != DisasterType.SarangaRituals || _checkUtility.ShouldEndThisFrame())
                {
                    return;
                }

                var commandBufferCommands = new CommandBufferCommands(_changeBuffer, Entity.Null);

                // The worker query excludes Unemployed, so each frame only workers still employed
                // get the tag. An empty array is skipped.
                if (_workersArrayRO.Length > 0)
                {
                    _changeBuffer.AddComponent<Unemployed>(_workersArrayRO);
                }

                for (var i = 0; i < _workerPlacesArrayRO.Length; i++)
                {
                    var workerPlace = _workerPlacesArrayRO[i];
                    var reference = _indicatorReferenceDataRO[workerPlace];

                    // Whether the Paused indicator is already shown, found through the indicator
                    // entity's linked entity group.
                    var indicatorPresent = HasIndicatorBuilding(IndicatorType.Paused, reference,
                        _linkedEntityGroupBufferRO, _indicatorViewTypeDataRO);

                    // A worker place whose current worker limit is zero or below counts as fully
                    // paused.
                    var accessibleWorkersCountIsZero = _workersEmploymentDataRO[workerPlace].currentLimit <= 0;

                    // With the limit at or below 0 and no Paused indicator, Paused replaces the
                    // ritual pause. With the limit above 0 and Paused present, the ritual pause
                    // replaces Paused. The other two combinations change nothing, so each swap is
                    // issued once per change of state.
                    if (accessibleWorkersCountIsZero)
                    {
                        if (!indicatorPresent)
                        {
                            AddIndicator(commandBufferCommands, IndicatorType.Paused, workerPlace);
                            AddUiIndicator(commandBufferCommands, UIIndicatorType.Paused, workerPlace);

                            RemoveIndicator(commandBufferCommands, IndicatorType.SarangaRitualPause, workerPlace);
                            RemoveUiIndicator(commandBufferCommands, UIIndicatorType.SarangaRitualPause, workerPlace);
                        }
                    }
                    else
                    {
                        if (indicatorPresent)
                        {
                            RemoveIndicator(commandBufferCommands, IndicatorType.Paused, workerPlace);
                            RemoveUiIndicator(commandBufferCommands, UIIndicatorType.Paused, workerPlace);

                            AddIndicator(commandBufferCommands, IndicatorType.SarangaRitualPause, workerPlace);
                            AddUiIndicator(commandBufferCommands, UIIndicatorType.SarangaRitualPause, workerPlace);
                        }
                    }
                }

                // Indicator work runs on every active frame; pinata spawning is then gated by
                // time.
                ProcessCurrent(currentDisasterSingleton);
            }

            private void ProcessCurrent(CurrentDisasterSingleton currentDisasterSingleton)
            {
                // There is a single spawn moment: disaster start plus offset. Example: start 100
                // and offset 5 give 105. A frame with previous time 104.98 and current time 105.01
                // spawns. A frame ending exactly at 105.0 does not, but the next one does, because
                // its previous time then equals 105.
                var nextSpawnTime = _spawnPinataOffset + currentDisasterSingleton.disasterStartTime;

                if (!(_elapsedTime > nextSpawnTime && nextSpawnTime >= _prevElapsedTime))
                {
                    return;
                }

                ref var random = ref _threadRandom.GetRandomRef();
                // Spawn count for this disaster at the current time, made zero-based so it can
                // index the prefab list.
                var spawnsCount = _disastersConfigRO.disasters[currentDisasterSingleton.disasterIndex].GetSpawnsCount(_elapsedTime) - 1;
                var possibleSpawnsCount = _pinataPrefabsRO.Length - 1;
                // Clamped so that counts past the list reuse the last prefab. Example: three
                // prefabs and a spawn count of 5 give spawnsCount 4, possibleSpawnsCount 2 and
                // index 2.
                var index = (int)math.min(spawnsCount, possibleSpawnsCount);
                var spawnPinataPrefab = _prefabsMapRO[_pinataPrefabsRO[index]];

                var pinataIncreaseValues = new float3(0);

                // Only counts beyond the prefab list add stats. In the example above
                // additionalSpawns is 2, so x gets min(2 times the damage step, the damage cap); y
                // (speed) and z (ranged resistance percent) follow the same rule.
                if (spawnsCount > possibleSpawnsCount)
                {
                    var additionalSpawns = spawnsCount - possibleSpawnsCount;
                    pinataIncreaseValues.x = math.min(additionalSpawns * _damageIncreaseAbsoluteAmount,
                        _damageIncreaseAbsoluteAmountLimit);
                    pinataIncreaseValues.y = math.min(additionalSpawns * _speedIncreaseAbsoluteAmount, _speedIncreaseAbsoluteAmountLimit);
                    pinataIncreaseValues.z = math.min(additionalSpawns * _rangeAttackResistancePercentAmount,
                        _rangeAttackResistancePercentAmountLimit);
                }


                // One pinata per ritual circle, placed at the circle's position with identity
                // rotation; all pinatas in a wave share the same prefab and boosts.
                for (var j = 0; j < _ritualCirclesRO.Length; j++)
                {
                    var position = _translationDataRO[_ritualCirclesRO[j]].Value;
                    var unit = _unitSpawnUtility.Spawn(Entity.Null, spawnPinataPrefab, position, quaternion.identity, true, true, false, _changeBuffer, ref random);
                    // spawnSource links the pinata back to its circle, which ProcessEnd uses as
                    // the centre for loot. Gathered damage starts at zero.
                    _changeBuffer.SetComponent(unit, new PinataComponent
                    {
                        spawnSource = _ritualCirclesRO[j],
                        gatheredDamageAmount = 0f,
                        increaseValues = pinataIncreaseValues
                    });
                }
            }
        }

        /// <summary>
        /// Runs on frames with a start or end disaster singleton. Both branches can run in one
        /// frame if both singletons name this disaster type.
        /// </summary>
        [BurstCompile]
        private struct SarangaRitualsStartEndJob : IJob
        {
            /// <summary>
            /// Damage ranges mapped to one or more pickable prefab ids: x is the lower bound, y the
            /// upper bound, and a y of 0 or below means no upper bound.
            /// </summary>
            [ReadOnly]
            private NativeParallelMultiHashMap<int2, int> _pickableSpawnsPerDamageRangeNativeRO;

            [ReadOnly]
            private NativeParallelHashMap<int, Entity> _prefabsMapRO;

            [ReadOnly]
            private NativeArray<Entity> _ritualCirclesRO;

            /// <summary>
            /// Built from the same query as _pinatasRO, so index i in both arrays refers to the
            /// same pinata.
            /// </summary>
            [ReadOnly]
            private NativeArray<PinataComponent> _pinataComponentsRO;

            [ReadOnly]
            private NativeArray<Entity> _pinatasRO;

            [ReadOnly]
            private ComponentDataFromEntity<StartDisasterSingleton> _startDisasterSingletonDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<EndDisasterSingleton> _endDisasterSingletonDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;

            /// <summary>
            /// Effect prefab ids. A value of zero or below disables that effect in SpawnEffect.
            /// </summary>
            [ReadOnly]
            private int _pinataResourcesSpawnEffect;

            [ReadOnly]
            private int _pinataPrefabSpawnEffect;

            [ReadOnly]
            private int _pinataPrefabSpawnAdditionalEffect;

            [ReadOnly]
            private int _pinataPrefabDestroyEffect;

            private GameStateArchetypesStorage _gameStateArchetypesStorage;

            private Entity _startDisasterSingletonEntity;

            private Entity _endDisasterSingletonEntity;

            private float _elapsedTime;

            private EntityCommandBuffer _changeBuffer;

            /// <summary>
            /// The job's own copy of the system's camera command. ProcessStart overwrites its
            /// target for each circle before copying it into a command entity.
            /// </summary>
            private CameraFocusCommandData _cameraFocusData;

            private ThreadRandom _threadRandom;

            public static JobHandle Schedule(SystemBase system, NativeArray<Entity> ritualCircles, EntityQuery pinataMonstersQuery,
                EntityCommandBuffer changeBuffer, JobHandle dependency, CameraFocusCommandData cameraCommand)
            {
                // Entities and their PinataComponent values come from one query, which keeps the
                // two arrays index-aligned.
                var pinatas = pinataMonstersQuery.ToEntityArrayAsync(Allocator.TempJob,
                    out var pinatasDependency);

                var pinatasComponents = pinataMonstersQuery.ToComponentDataArrayAsync<PinataComponent>(
                    Allocator.TempJob,
                    out var pinatasComponentsDependency);
                var settings = system.GetSingleton<CurrentSettingsSingleton>();
                var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                // Start and end singleton entities fall back to Entity.Null when absent, and
                // Execute checks for that before any lookup.
                dependency = new SarangaRitualsStartEndJob
                {
                    _pickableSpawnsPerDamageRangeNativeRO = settings.globalSettings.data.pickableSpawnsPerDamageRangeNative,
                    _prefabsMapRO = prefabsMap,
                    _ritualCirclesRO = ritualCircles,
                    _pinataComponentsRO = pinatasComponents,
                    _pinatasRO = pinatas,
                    _startDisasterSingletonDataRO = system.GetComponentDataFromEntity<StartDisasterSingleton>(true),
                    _endDisasterSingletonDataRO = system.GetComponentDataFromEntity<EndDisasterSingleton>(true),
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _pinataResourcesSpawnEffect = settings.globalSettings.data.pinataResourcesSpawnEffect,
                    _pinataPrefabSpawnEffect = settings.globalSettings.data.pinataPrefabSpawnEffect,
                    _pinataPrefabSpawnAdditionalEffect = settings.globalSettings.data.pinataPrefabSpawnAdditionalEffect,
                    _pinataPrefabDestroyEffect = settings.globalSettings.data.pinataPrefabDestroyEffect,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _startDisasterSingletonEntity = system.HasSingleton<StartDisasterSingleton>()
                        ? system.GetSingletonEntity<StartDisasterSingleton>()
                        : Entity.Null,
                    _endDisasterSingletonEntity = system.HasSingleton<EndDisasterSingleton>()
                        ? system.GetSingletonEntity<EndDisasterSingleton>()
                        : Entity.Null,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _threadRandom = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _changeBuffer = changeBuffer,
                    _cameraFocusData = cameraCommand
                }.Schedule(JobHandle.CombineDependencies(dependency, pinatasComponentsDependency, pinatasDependency));
                // Both pinata arrays are disposed once the job finishes.
                pinatas.Dispose(dependency); 
                pinatasComponents.Dispose(dependency);
                return dependency;
            }

            public void Execute()
            {
                if (_startDisasterSingletonEntity != Entity.Null &&
                    _startDisasterSingletonDataRO[_startDisasterSingletonEntity].type == DisasterType.SarangaRituals)
                {
                    ProcessStart(_startDisasterSingletonDataRO[_startDisasterSingletonEntity]);
                }

                if (_endDisasterSingletonEntity != Entity.Null &&
                    _endDisasterSingletonDataRO[_endDisasterSingletonEntity].type == DisasterType.SarangaRituals)
                {
                    ProcessEnd(_endDisasterSingletonDataRO[_endDisasterSingletonEntity]);
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
            private void ProcessStart(StartDisasterSingleton data)
            {
                // Requests a UI game-state update through the change buffer before the per-circle
                // work.
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.UI);

                for (var j = 0; j < _ritualCirclesRO.Length; j++)
                {
                    var position = _translationDataRO[_ritualCirclesRO[j]].Value;
                    // Effects use only the circle's horizontal coordinates.
                    SpawnEffect(_pinataPrefabSpawnEffect, position.xz);
                    SpawnEffect(_pinataPrefabSpawnAdditionalEffect, position.xz);

                    // A separate entity for each circle carries the pinata-born one-shot event at
                    // the full 3D position.
                    var voiceAudioEntity = _changeBuffer.CreateEntity();
                    _changeBuffer.AddComponent(voiceAudioEntity, new OneShotEventTask
                    {
                        type = MapOneShotEventType.PinataBorn,
                        translation = position
                    });

                    // One focus command per circle; with several circles, several commands are
                    // queued in circle order.
                    var commandEntity = _changeBuffer.CreateEntity();
                    _cameraFocusData.targetPosition = position.xz;
                    _changeBuffer.AddComponent(commandEntity, _cameraFocusData);

                    // A time control command carrying the first speed as its parameter, also
                    // queued once per circle.
                    commandEntity = _changeBuffer.CreateEntity();
                    _changeBuffer.AddComponent(commandEntity, new TimeControlCommand());
                    _changeBuffer.AddComponent(commandEntity, new CommandParameterData {parameter = (int) TimeScaleTaskType.FirstSpeed});
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveOptimization | MethodImplOptions.AggressiveInlining)]
            private void ProcessEnd(EndDisasterSingleton data)
            {
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.UI);

                // Takes a ref to the shared random, so the NextFloat calls below advance its
                // state.
                ref var random = ref _threadRandom.GetRandomRef();

                // For each live pinata: a destroy effect, loot by gathered damage, then death and
                // delayed removal.
                for (var i = 0; i < _pinatasRO.Length; i++)
                {
                    var pinataEntity = _pinatasRO[i];

                    var pinataComponent = _pinataComponentsRO[i];
                    var position = _translationDataRO[pinataEntity].Value.xz;
                    SpawnEffect(_pinataPrefabDestroyEffect, position);

                    // Keys are copied into a Temp array for each pinata.
                    var keys = _pickableSpawnsPerDamageRangeNativeRO.GetKeyArray(Allocator.Temp);
                    var gatheredDamageAmount = pinataComponent.gatheredDamageAmount;
                    // Picks the first key in array order whose range holds the damage. The lower
                    // bound is exclusive, the upper bound is inclusive, and an upper bound of 0 or
                    // below means no limit. Example: damage 250 fits (100, 500), damage 100 does
                    // not fit (100, 500), and damage 900 fits (500, 0).
                    for (var j = 0; j < keys.Length; j++)
                    {
                        if (gatheredDamageAmount <= keys[j].x)
                        {
                            continue;
                        }

                        if (gatheredDamageAmount > keys[j].y && keys[j].y > 0)
                        {
                            continue;
                        }

                        // Every prefab id stored under the matched key is spawned; ids of 0 or
                        // below are skipped.
                        if (_pickableSpawnsPerDamageRangeNativeRO.TryGetFirstValue(keys[j], out var value, out var iterator))
                        {
                            do
                            {
                                if (value > 0)
                                {
                                    var spawnPrefab = _prefabsMapRO[value];
                                    var entity = _changeBuffer.Instantiate(spawnPrefab);
                                    // Loot lands within a radius of 12.5 around the circle that
                                    // spawned the pinata, not around the pinata itself, so that
                                    // circle must still have a Translation.
                                    var spawnPosition = _translationDataRO[pinataComponent.spawnSource].Value +
                                                        GetRandomInCircle(random, 12.5f).ToF3();
                                    _changeBuffer.SetComponent(entity, new Translation
                                    {
                                        Value = spawnPosition
                                    });
                                    // Random yaw in degrees, converted to radians.
                                    _changeBuffer.SetComponent(entity, new Rotation
                                    {
                                        Value = quaternion.Euler(0, math.radians(random.NextFloat(0, 360)), 0)
                                    });

                                    SpawnEffect(_pinataResourcesSpawnEffect, spawnPosition.xz);
                                }
                            } while (_pickableSpawnsPerDamageRangeNativeRO.TryGetNextValue(out value, ref iterator));
                        }

                        // Stops after the first matching range, even when its values spawned
                        // nothing.
                        break;
                    }
                    // Plays the death voice and marks the pinata Dead at the current time. Because
                    // the pinata query excludes Dead and DelayedDestroy, a later end frame does
                    // not process it again.
                    _changeBuffer.AddComponent(pinataEntity, new Unit3dVoiceAudioTask
                    {
                        type = Unit3dVoiceEventType.Die
                    });
                    _changeBuffer.AddComponent(pinataEntity, new Dead(_elapsedTime, false));
                    _changeBuffer.AddComponent(pinataEntity, new DelayedDestroy
                    {
                        timeLeft = 1,
                        undergroundMoveVelocity = 55,
                        timeDelayBeforeMove = 0,
                    });
                }
            }

            /// <summary>
            /// Instantiates an effect prefab at a horizontal position and stamps its shader start
            /// time with the current session time.
            /// </summary>
            private void SpawnEffect(int effectPrefabId, float2 position)
            {
                // An id of zero or below means no effect is configured.
                if (effectPrefabId <= 0)
                {
                    return;
                }

                var effectPrefab = _prefabsMapRO[effectPrefabId];
                var entity = _changeBuffer.Instantiate(effectPrefab);
                _changeBuffer.SetComponent(entity, new Translation
                {
                    Value = position.ToF3()
                });
                _changeBuffer.AddComponent(entity, new ShaderStartTime(_elapsedTime));
            }
        }
    }
}
