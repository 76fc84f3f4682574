/*
 * Tracks enemy wave units and turns their state into wave indicator events and movement orders.
 * Each update, when a waves config exists, it first drops the dynamic wave target tag if its
 * entity is dead or about to be destroyed. Then, about every three seconds, it rebuilds a
 * persistent multi-hash map of unit positions keyed by wave and wave component, averages those
 * positions per major wave component, and checks every wave holder to emit Show, Hide or Update
 * indicator events and to mark waves that are finished. Every update it also walks units that
 * spawned outside the play map in until they enter it, then activates them and sends them at the
 * waves target. Finally it re-sends final-wave units that lost their attack order, and, when a
 * FinalWaveTrigger singleton exists, consumes it and sends every eligible enemy at the target. All
 * jobs are chained through Dependency, and the enemy global map's read dependency is taken at the
 * start of the update and handed back at the end.
 */
using System;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using UnitFightStates = Utility.EnumsStorage.UnitFightStates;
using SharedContainerSingletons = Components.SharedContainerSingletons;

namespace Systems
{
    public partial class WavesTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Key for one component of one wave. It is used both as the multi-hash map key that groups
        /// unit positions and as the element of the sorted, de-duplicated key list.
        /// </summary>
        internal struct WaveReference : IEquatable<WaveReference>, IComparable<WaveReference>
        {
            public int WaveId => _key.x;
            public int WaveComponentId => _key.y;
            public bool Major => _major;

            /// <summary>
            /// Packs the wave id in x and the component id in y, so equality and hashing reduce to
            /// a single int2 comparison.
            /// </summary>
            private int2 _key;
            private bool _major;

            public WaveReference(int waveId, int waveComponentId, bool major)
            {
                _key.x = waveId;
                _key.y = waveComponentId;
                _major = major;
            }

            /// <summary>
            /// Only the ids take part in equality and hashing; Major is carried along but ignored.
            /// A map lookup with either Major value therefore finds the same entries.
            /// </summary>
            public bool Equals(WaveReference other)
            {
                return _key.Equals(other._key);
            }

            public override int GetHashCode()
            {
                return _key.GetHashCode();
            }

            public static bool operator ==(WaveReference left, WaveReference right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(WaveReference left, WaveReference right)
            {
                return !left.Equals(right);
            }

            /// <summary>
            /// Orders by hash code rather than by the ids. Equal keys produce equal hashes and so
            /// compare as zero, which lets Sort followed by Unique in the key collection step place
            /// duplicates side by side.
            /// </summary>
            public int CompareTo(WaveReference other)
            {
                return _key.GetHashCode().CompareTo(other._key.GetHashCode());
            }
        }

        [BurstCompile]
        internal partial struct FinalWaveTriggerHandleJob : IJobEntityBatch
        {
            /// <summary>
            /// Per-entity fight state writes happen from parallel batches, so the parallel-for
            /// restriction is lifted. Each entity belongs to exactly one batch.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private UnitFightState.Accessor _unitFightStateAccessor;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private GlobalMap _globalMap;
            [ReadOnly]
            private WavesTargetUtility _wavesTargetUtility;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private Navigation _navigationUtility;

            /// <summary>
            /// Gathers lookups and handles from the system and schedules one parallel batch job
            /// over the given query. The same job serves both the trigger query and the retry
            /// query.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system,
                                                     EntityQuery query,
                                                     JobHandle dependency,
                                                     WavesTargetUtility wavesTargetUtility,
                                                     GlobalMap globalMap,
                                                     EntityCommandBuffer.ParallelWriter changeBufferParallel,
                                                     Navigation navigationUtility)
            {
                var job = new FinalWaveTriggerHandleJob
                {
                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system),
                    _translationDataRO      = system.GetComponentDataFromEntity<Translation>(true),
                    _entityHandleRO         = system.GetEntityTypeHandle(),
                    _globalMap              = globalMap,
                    _wavesTargetUtility     = wavesTargetUtility,
                    _changeBufferParallel   = changeBufferParallel,
                    _navigationUtility      = navigationUtility
                };

                return job.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntities = batchInChunk.GetNativeArray(_entityHandleRO);

                // The target point and its nearest free cell are resolved once per batch and
                // shared by every unit in it. Navigation goes to the free cell when one is found,
                // while the attack and defend orders keep the raw target point.
                var wavesTargetPosition = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                var targetPos           = wavesTargetPosition;
                if (_globalMap.GetFirstFreePosition(wavesTargetPosition, out var freePosition))
                    targetPos = freePosition;

                for (int i = 0; i < chunkEntities.Length; i++)
                    ProcessUnit(batchIndex, chunkEntities[i], targetPos, wavesTargetPosition);
            }

            private void ProcessUnit(int   batchIndex,
                                     Entity   e,
                                     float2   targetPos,
                                     float2   wavesTarget)
            {
                // Added before the state-switch check so that every processed unit leaves the
                // trigger query. A unit skipped below has WithFinalWave but no InAttackInMove, so
                // the retry query picks it up on a later update.
                _changeBufferParallel.AddComponent<WithFinalWave>(batchIndex, e);

                // A state switch already in progress for this entity is left untouched; nothing
                // else is ordered this time.
                if (_unitFightStateAccessor.StateSwitchInProgress(e))
                    return;

                // The attack-move and defend orders both point at the waves target. The defend
                // order's second argument is left at its default.
                _changeBufferParallel.AddComponent(batchIndex, e, new InAttackInMove(wavesTarget));
                _changeBufferParallel.AddComponent(batchIndex, e, new InDefend(wavesTarget, default));

                // The fight state flags must be edited between BeginStateSwitch and
                // EndStateSwitch. The new orders are added, and casting, fighting, patrolling,
                // forced actions, point attack and any held targets are cleared, so the unit
                // follows only the wave orders.
                var unitFightStateData = _unitFightStateAccessor.BeginStateSwitch(e);
                unitFightStateData.AddState(UnitFightStates.InDefend | UnitFightStates.InAttackInMove);
                unitFightStateData.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol
                                             | UnitFightStates.InForceCast | UnitFightStates.InForceAttack | UnitFightStates.InAttackPoint
                                             | UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget);
                _unitFightStateAccessor.EndStateSwitch(e, ref unitFightStateData);

                // The path request is forced toward the chosen free cell. The resulting target and
                // status components are written through the command buffer, so they apply only
                // when that buffer plays back.
                _navigationUtility.ForceRequest(targetPos, out var navigationTarget, out var navigationStatus);
                
                _changeBufferParallel.SetComponent(batchIndex, e, navigationTarget);
                _changeBufferParallel.SetComponent(batchIndex, e, navigationStatus);
            }
        }

        [BurstCompile]
        internal partial struct WaveUnitsOutsideMapHandleJob : IJobEntityBatch
        {
            /// <summary>
            /// These read-write chunk handles let outside-map units be moved and given an animation
            /// setup directly in the chunk, without going through a command buffer.
            /// </summary>
            private ComponentTypeHandle<MmAnimationPropertyType> _mmAnimationPropertyTypeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyTime> _mmAnimationPropertyTimeHandleRW;
            private ComponentTypeHandle<MmAnimationPropertyLoop> _mmAnimationPropertyLoopHandleRW;
            private ComponentTypeHandle<Translation>             _translationHandleRW;
            
            /// <summary>
            /// Translation is also written through _translationHandleRW in this same job. Without
            /// lifting the container safety check, this read-only lookup of the same type would be
            /// rejected as aliasing; it is used only to resolve the waves target point.
            /// </summary>
            [NativeDisableContainerSafetyRestriction]
            private ComponentDataFromEntity<Translation> _translationDataRO;

            /// <summary>
            /// Supplies the research-adjusted navigation base data per entity. Its speed drives how
            /// far an outside-map unit moves each frame.
            /// </summary>
            [ReadOnly] private ResearchAffectUtility<ResearchNavigationAgentAffectData, Navigation.AgentBase, NavigationAgentBaseData>
                                                   _navigationAffectUtilityRO;
            [ReadOnly] private ComponentTypeHandle<WaveUnitDisabled>     _waveUnitDisabledHandleRO;
            [ReadOnly] private EntityTypeHandle                          _entityHandleRO;
            [ReadOnly] private GlobalMap                                 _globalMap;
            [ReadOnly] private WavesTargetUtility _wavesTargetUtility;
            /// <summary>
            /// Session elapsed time, used to offset the animation start time for units that begin
            /// walking in.
            /// </summary>
            [ReadOnly] private float              _elapsedTime;
            [ReadOnly] private float              _deltaTime;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private Navigation                         _navigationUtility;
            /// <summary>
            /// Random source taken from the ThreadRandomSingleton, used only for the animation time
            /// offset.
            /// </summary>
            private ThreadRandom                       _random;

            public static JobHandle ScheduleParallel(SystemBase                 system,
                                                     EntityQuery                query,
                                                     JobHandle                  dependency,
                                                     GlobalMap                  globalMap,
                                                     WavesTargetUtility         wavesTargetUtility,
                                                     EntityCommandBuffer.ParallelWriter changeBufferParallel,
                                                     Navigation                 navigationUtility)
            {
                var job = new WaveUnitsOutsideMapHandleJob
                {
                    _mmAnimationPropertyTypeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyType>(),
                    _mmAnimationPropertyTimeHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyTime>(),
                    _mmAnimationPropertyLoopHandleRW = system.GetComponentTypeHandle<MmAnimationPropertyLoop>(),
                    _translationHandleRW = system.GetComponentTypeHandle<Translation>(),

                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _navigationAffectUtilityRO = ResearchAffectUtility<ResearchNavigationAgentAffectData, Navigation.AgentBase, NavigationAgentBaseData>.Get(system),
                    _waveUnitDisabledHandleRO  = system.GetComponentTypeHandle<WaveUnitDisabled>(true),
                    _entityHandleRO   = system.GetEntityTypeHandle(),
                    _globalMap        = globalMap,
                    _wavesTargetUtility = wavesTargetUtility,
                    _elapsedTime      = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _deltaTime        = system.Time.DeltaTime,
                    
                    _changeBufferParallel         = changeBufferParallel,
                    _navigationUtility            = navigationUtility,
                    _random                       = system.GetSingleton<ThreadRandomSingleton>().Random
                };

                return job.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Held by ref for the whole batch so that each draw advances the shared state
                // rather than a copy.
                ref var random = ref _random.GetRandomRef();
                
                var chunkEntities = batchInChunk.GetNativeArray(_entityHandleRO);
                var wavesUnitDisabledArray = batchInChunk.GetNativeArray(_waveUnitDisabledHandleRO);
                var translationArray = batchInChunk.GetNativeArray(_translationHandleRW);
                var mmAnimationPropertyTypeArray = batchInChunk.GetNativeArray(_mmAnimationPropertyTypeHandleRW);
                var mmAnimationPropertyTimeArray = batchInChunk.GetNativeArray(_mmAnimationPropertyTimeHandleRW);
                var mmAnimationPropertyLoopArray = batchInChunk.GetNativeArray(_mmAnimationPropertyLoopHandleRW);

                for (int i = 0; i < chunkEntities.Length; i++)
                {
                    // Component values are copied out, changed by ref in ProcessUnit, and then
                    // stored back, because NativeArray elements are values.
                    var translation = translationArray[i];
                    var mmAnimationPropertyType = mmAnimationPropertyTypeArray[i];
                    var mmAnimationPropertyTime = mmAnimationPropertyTimeArray[i];
                    var mmAnimationPropertyLoop = mmAnimationPropertyLoopArray[i];
                    ProcessUnit(batchIndex,
                                chunkEntities[i],
                                wavesUnitDisabledArray[i],
                                ref random,
                                ref translation,
                                ref mmAnimationPropertyType,
                                ref mmAnimationPropertyTime,
                                ref mmAnimationPropertyLoop);
                    // Without these write-backs the movement and animation changes made in
                    // ProcessUnit would be lost.
                    translationArray[i] = translation;
                    mmAnimationPropertyTypeArray[i] = mmAnimationPropertyType;
                    mmAnimationPropertyTimeArray[i] = mmAnimationPropertyTime;
                    mmAnimationPropertyLoopArray[i] = mmAnimationPropertyLoop;
                }
            }

            private void ProcessUnit(int      batchIndex,
                                     Entity   e,
                                     WaveUnitDisabled waveUnitDisabled,
                                     ref Unity.Mathematics.Random random,
                                     ref Translation translation,
                                     ref MmAnimationPropertyType mmAnimationPropertyType,
                                     ref MmAnimationPropertyTime mmAnimationPropertyTime,
                                     ref MmAnimationPropertyLoop mmAnimationPropertyLoop)
            {
                // Fetched before the branch but only needed on the outside path, where its speed
                // scales the step.
                var baseData = _navigationAffectUtilityRO.GetData(e);

                // Once the unit's XZ position lies inside the real play map it is activated: the
                // disabled and hidden markers are removed and it receives navigation and fight
                // orders. No further movement is applied this frame.
                if (_globalMap.InsidePlayMapReal(translation.Value.xz))
                {
                    _changeBufferParallel.RemoveComponent<WaveUnitDisabled>(batchIndex, e);
                    _changeBufferParallel.RemoveComponent<DisableRendering>(batchIndex, e);
                    // The target is resolved per unit here, unlike the final-wave job, because
                    // units enter the map one at a time across frames.
                    var wavesTargetPosition = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                    var targetPos           = wavesTargetPosition;
                    if (_globalMap.GetFirstFreePosition(wavesTargetPosition, out var freePosition))
                        targetPos = freePosition;

                    _navigationUtility.ForceRequest(targetPos, out var navigationTarget, out var navigationStatus);

                    _changeBufferParallel.SetComponent(batchIndex, e, navigationTarget);
                    _changeBufferParallel.SetComponent(batchIndex, e, navigationStatus);
                    // The fight state is added fresh with only the defend and attack-move flags,
                    // instead of being switched through the accessor as in the final-wave job.
                    _changeBufferParallel.AddComponent(batchIndex, e, new InAttackInMove(wavesTargetPosition));
                    _changeBufferParallel.AddComponent(batchIndex, e, new InDefend(wavesTargetPosition, default));
                    _changeBufferParallel.AddComponent(batchIndex, e, new UnitFightState(UnitFightStates.InDefend | UnitFightStates.InAttackInMove));
                    return;
                }
                
                // The stored direction is normalized safely, so a zero direction yields no
                // movement instead of NaN.
                var dir = math.normalizesafe((float2)waveUnitDisabled.direction);
                // The step is along the XZ plane only. For example, a direction of (3,4)
                // normalizes to (0.6,0.8); with a speed of 5 and a delta time of 0.02, the unit
                // moves by (0.06, 0, 0.08).
                translation.Value += new float3(dir.x, 0f,      dir.y) * _deltaTime * baseData.speed;
                
                // The animation setup runs only once, on the first frame the type is not yet 5.
                // Later frames keep the running animation untouched.
                if (mmAnimationPropertyType.Value == 5f) return;
                mmAnimationPropertyType.Value = 5f;
                // A random offset in [-5, 5) seconds gives units that start in the same frame
                // different animation times.
                mmAnimationPropertyTime.Value = _elapsedTime + random.NextFloat(-5.0f, 5.0f);
                mmAnimationPropertyLoop.Value = 1f;
            }
        }

        [BurstCompile]
        internal partial struct CalculateCentersOfMass : IJobParallelForDefer
        {
            /// <summary>
            /// Deferred view of the unique key list. Its length is read only when the job runs,
            /// after the key collection job has filled it.
            /// </summary>
            [ReadOnly]
            private NativeArray<WaveReference>                  _centersOfMassDeferred;
            [ReadOnly]
            private NativeParallelMultiHashMap<WaveReference, float2> _centersOfMassMap;
            private EntityCommandBuffer.ParallelWriter           _changeBufferParallel;
            
            public static JobHandle ScheduleParallel(SystemBase                system,
                                                     NativeList<WaveReference> centersOfMassDeferred,
                                                     NativeParallelMultiHashMap<WaveReference, float2> centersOfMassMap,
                                                     JobHandle                 dependency,
                                                     EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                var job = new CalculateCentersOfMass
                {
                    _centersOfMassDeferred = centersOfMassDeferred.AsDeferredJobArray(),
                    _centersOfMassMap      = centersOfMassMap,
                    _changeBufferParallel  = changeBufferParallel
                };

                // Scheduling against the list itself makes the work length equal the list length
                // at run time, one key per index.
                return job.Schedule(centersOfMassDeferred, 1, dependency);
            }

            public void Execute(int index)
            {
                var waveReference = _centersOfMassDeferred[index];
                // Only major wave components get a center-of-mass update event.
                if (!waveReference.Major) return;
                // Walks every position stored under this key and sums them. Each key in the list
                // came from the map, so at least one value is found and sum is never zero here.
                var result = _centersOfMassMap.TryGetFirstValue(waveReference, out var translation, out var iterator);

                var center = float2.zero;
                var sum    = 0;
                while (result)
                {
                    sum++;
                    center += translation;
                    result  = _centersOfMassMap.TryGetNextValue(out translation, ref iterator);
                }

                // Emits a new event entity carrying the average position, using the list index as
                // the command buffer sort key. For example, positions (0,0) and (2,4) give sum 2
                // and center (1,2).
                _changeBufferParallel.AddComponent(index, _changeBufferParallel.CreateEntity(index), new WaveIndicatorEvent
                {
                    WaveId           = waveReference.WaveId,
                    WaveComponentId  = waveReference.WaveComponentId,
                    WorldCenterOfMass = center / sum,
                    State = WaveIndicatorState.Update
                });
            }
        }

        [BurstCompile]
        internal partial struct ProcessWaveHolderStateJob : IJobEntityBatch
        {
            [ReadOnly]
            private WavesConfigNative _wavesConfigNativeRO;
            /// <summary>
            /// Read-only snapshot of the unit positions built earlier in the same tick. A key being
            /// present means that wave component still has at least one live enemy.
            /// </summary>
            [ReadOnly]
            private NativeParallelMultiHashMap<WaveReference, float2> _centersOfMassMapRO;
            private ComponentTypeHandle<WaveHolder> _waveHolderHandleRW;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            private float                              _elapsedTime;
            private int                                _cellSize;

            public static JobHandle ScheduleParallel(SystemBase                system,
                                                     EntityQuery               query,
                                                     JobHandle                 dependency,
                                                     EntityCommandBuffer.ParallelWriter changeBufferParallel,
                                                     int                        cellSize,
                                                     NativeParallelMultiHashMap<WaveReference, float2> centersOfMassMap,
                                                     WavesConfigNative wavesConfigNative)
            {
                var job = new ProcessWaveHolderStateJob
                {
                    _wavesConfigNativeRO      = wavesConfigNative,
                    _centersOfMassMapRO       = centersOfMassMap,
                    _waveHolderHandleRW       = system.GetComponentTypeHandle<WaveHolder>(),
                    _changeBufferParallel     = changeBufferParallel,
                    _elapsedTime              = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _cellSize                 = cellSize
                };

                return job.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var waveHolderArray = batchInChunk.GetNativeArray(_waveHolderHandleRW);
                for (int i = 0; i < waveHolderArray.Length; i++)
                {
                    // The holder is copied out, possibly marked destroyed by ProcessWaveHolder,
                    // and written back to the chunk.
                    var e = waveHolderArray[i];
                    ProcessWaveHolder(batchIndex, ref e);
                    waveHolderArray[i] = e;
                }
            }

            private void ProcessWaveHolder(int             batchIndex,
                                           ref WaveHolder waveHolder)
            {
                // A holder already marked destroyed is expected to have been removed elsewhere. It
                // is only logged and skipped here.
                if (waveHolder.waveDestroyed)
                {
                    Debug.LogError($"Wave holder ({waveHolder.waveId}) marked as destroyed and survived cleanup! That's not expected behaviour!");
                    return;
                }

                // Linear search of the config for this holder's wave id. Only the first match is
                // processed.
                for (int i = 0; i < _wavesConfigNativeRO.waves.Length; i++)
                {
                    var wave = _wavesConfigNativeRO.waves[i];
                    if (wave.waveId == waveHolder.waveId)
                    {
                        ProcessWave(batchIndex, wave, ref waveHolder, out var waveDestroyed);
                        // The holder is marked destroyed only when the wave has finished spawning
                        // and no component still has units in the map. Otherwise the search simply
                        // stops.
                        if (!waveHolder.fullySpawned || !waveDestroyed) break;
                        waveHolder.waveDestroyed = true;
                        return;
                    }
                }
            }

            private void ProcessWave(int               batchIndex,
                                     WaveNative        wave,
                                     ref WaveHolder    waveHolder,
                                     out bool          waveDestroyed)
            {
                // Starts as true and is cleared by any component that still has live units. A wave
                // with no components therefore counts as destroyed.
                waveDestroyed = true;
                var array = wave.waveComponents;
                for (int i = 0; i < array.Length; i++)
                {
                    var component = array[i];
                    // Components with live units are skipped here, because their indicator is
                    // refreshed by the center-of-mass Update events instead.
                    if (_centersOfMassMapRO.ContainsKey(new WaveReference(waveHolder.waveId, component.waveComponentId, waveHolder.major)))
                    {
                        waveDestroyed = false;
                        continue;
                    }
                    // Empty components of non-major waves produce no indicator events at all.
                    if (wave.waveType != WaveType.Major) continue;
                    
                    // While a major wave is still spawning, an empty component with sub-waves
                    // shows its indicator at the spawn center. This happens only if some
                    // sub-wave's next spawn time is not yet past; the first such sub-wave ends the
                    // search.
                    if (!waveHolder.fullySpawned && component.subWaves.IsCreated)
                    {
                        for (int j = 0; j < component.subWaves.Length; j++)
                        {
                            var subWave = component.subWaves[j];
                            // For example, with an elapsed time of 40 and a sub-wave next spawning
                            // at 45, a Show event is emitted. If every sub-wave time is below 40,
                            // nothing is emitted for this component.
                            if (subWave.GetNextSpawnTime() >= _elapsedTime)
                            {
                                WavesUtilityData.GetWaveComponentSpawnCenterPoint(ref component, out var center, _wavesConfigNativeRO, _cellSize);
                                
                                _changeBufferParallel.AddComponent(batchIndex, _changeBufferParallel.CreateEntity(batchIndex), new WaveIndicatorEvent
                                {
                                    WaveId = waveHolder.waveId,
                                    WaveComponentId = component.waveComponentId,
                                    State = WaveIndicatorState.Show,
                                    WorldCenterOfMass = center
                                });
                                break;
                            }
                        }
                    }
                    else
                    {
                        // An empty component of a fully spawned major wave, or of one without
                        // sub-waves, gets a Hide event.
                        _changeBufferParallel.AddComponent(batchIndex, _changeBufferParallel.CreateEntity(batchIndex), new WaveIndicatorEvent
                        {
                            WaveId = waveHolder.waveId,
                            WaveComponentId = component.waveComponentId,
                            State = WaveIndicatorState.Hide
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Assigned by WithStoreEntityQueryInField on the Entities.ForEach in
        /// ProcessWaveHoldersAndUnits, before the first update. It holds enemies with a wave holder
        /// reference and a translation that are not dead or delayed for destruction.
        /// </summary>
        private EntityQuery                  _waveUnitsQuery;
        private EntityQuery                  _waveHoldersQuery;
        private EntityQuery                  _waveUnitsOutsideMapQuery;
        private EntityQuery                  _allowedForFinalTriggerEnemiesQuery;
        private EntityQuery                  _invalidFinalWaveEnemiesQuery;
        private EntityQuery                  _deadWaveDynamicTargetQuery;
        /// <summary>
        /// Persistent across updates: one entry per live wave unit, holding that unit's XZ position
        /// under its wave reference. It is rebuilt from scratch on each indicator tick.
        /// </summary>
        private NativeParallelMultiHashMap<WaveReference, float2> _centersOfMassMap;
        /// <summary>
        /// Persistent list of the distinct keys in _centersOfMassMap, in hash order, that drives
        /// the deferred center-of-mass job.
        /// </summary>
        private NativeList<WaveReference>    _centersOfMassDeferred;
        /// <summary>
        /// Countdown in seconds until the next indicator rebuild. Starting at zero makes the first
        /// update rebuild immediately.
        /// </summary>
        private float                        _waveIndicatorsUpdateTick;
        private Navigation                   _navigationUtility;

        protected override void OnCreateSimulation()
        {
            // The system updates only while all four singletons exist, so later GetSingleton calls
            // for session time do not fail.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<SharedContainerSingletons.GlobalMapEnemySingleton>();

            // Every wave holder entity is visited by the state job.
            _waveHoldersQuery                   = GetEntityQuery(ComponentType.ReadWrite<WaveHolder>());
            _waveUnitsOutsideMapQuery           = GetEntityQuery(ComponentType.ReadWrite<MmAnimationPropertyType>(),
                                                                 ComponentType.ReadWrite<MmAnimationPropertyTime>(),
                                                                 ComponentType.ReadWrite<MmAnimationPropertyLoop>(),
                                                                 ComponentType.ReadWrite<Translation>(),
                                                                 ComponentType.ReadOnly<WaveUnitDisabled>(),
                                                                 ComponentType.ReadOnly<Navigation.AgentBase>());
            // Enemy units that have not yet received the final-wave orders and are active, alive
            // and not waiting for destruction.
            _allowedForFinalTriggerEnemiesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All  = new [] {  ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Unit>() },
                None = new [] { ComponentType.ReadOnly<WithFinalWave>(), ComponentType.ReadOnly<WaveUnitDisabled>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Dead>() }
            });
            // Alive enemies already marked for the final wave that no longer carry an attack-move
            // order. They are sent again by the same job.
            _invalidFinalWaveEnemiesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All  = new [] { ComponentType.ReadOnly<WithFinalWave>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Unit>() },
                None = new [] { ComponentType.ReadOnly<WaveUnitDisabled>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<InAttackInMove>(), ComponentType.ReadOnly<Dead>() }
            });
            // Matches the dynamic wave target only while it is dead or waiting for destruction,
            // which is when its tag is removed.
            _deadWaveDynamicTargetQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<WaveDynamicTargetTagSingleton>() },
                Any = new [] { ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Dead>() }
            });
            
            _waveIndicatorsUpdateTick = 0.0f;

            // Capacity starts at one; the map is grown inside the clear job to the current wave
            // unit count when needed.
            _centersOfMassMap      = new NativeParallelMultiHashMap<WaveReference, float2>(1, Allocator.Persistent);
            _centersOfMassDeferred = new NativeList<WaveReference>(1, Allocator.Persistent);

            _navigationUtility = Navigation.Initialize(this);
        }

        /// <summary>
        /// Releases the persistent containers allocated in OnCreateSimulation.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_centersOfMassMap.IsCreated) _centersOfMassMap.Dispose();
            if (_centersOfMassDeferred.IsCreated) _centersOfMassDeferred.Dispose();
        }

        protected override void OnUpdateSimulation()
        {
            var destroyCommandBuffer     = DestroyCommandBuffer;
            var changedCommandBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            // Scheduled jobs read the enemy global map, so they must wait on its registered
            // writers before they run.
            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, SharedContainerSingletons.GlobalMapEnemySingleton>(this);
            Dependency = SharedNativeContainersUtility.GetReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(this, Dependency);
            
            var wavesTargetUtility = WavesTargetUtility.Initialize(this);
            _navigationUtility.Update(this);

            // All wave holder and indicator work is skipped until a waves config exists.
            // Outside-map and final-wave handling still run every update.
            if (GameStateSystems.GameState.WavesConfig.IsCreated)
            {
                // The tag is removed from the singleton entity through the change buffer, so the
                // query keeps matching until that buffer plays back.
                if (!_deadWaveDynamicTargetQuery.IsEmptyIgnoreFilter)
                    ChangeCommandBuffer.RemoveComponent<WaveDynamicTargetTagSingleton>(GetSingletonEntity<WaveDynamicTargetTagSingleton>());
                ProcessWaveHoldersAndUnits(changedCommandBufferParallel, GameStateSystems.GameState.WavesConfig, globalMap);
            }

            // Runs after the holder jobs in the same dependency chain, so outside-map units are
            // handled on every update regardless of the indicator tick.
            ProcessWaveUnitsOutsideMap(globalMap, changedCommandBufferParallel, wavesTargetUtility);
            ProcessFinalWaveTrigger(globalMap, destroyCommandBuffer, changedCommandBufferParallel, wavesTargetUtility);
            
            // Registers this update's jobs as readers of the global map, so later writers wait for
            // them.
            SharedNativeContainersUtility.AddReadDependency<SharedContainerSingletons.GlobalMapEnemySingleton>(this, Dependency);
        }

        private void ProcessWaveHoldersAndUnits(EntityCommandBuffer.ParallelWriter changeBufferParallel,
                                                WavesConfigNative            wavesConfigNative,
                                                GlobalMap                    globalMap)
        {
            // Rebuild only when the countdown reaches zero or below, then reset it to three
            // seconds. For example, at 0.016 s per frame the rebuild runs about once every 188
            // frames.
            _waveIndicatorsUpdateTick -= Time.DeltaTime;
            if (_waveIndicatorsUpdateTick > 0.0f) return;
            
            _waveIndicatorsUpdateTick = 3;

            // Counted on the main thread without filters, to size the map and to decide whether
            // any position jobs are needed.
            var waveUnitsCount = _waveUnitsQuery.CalculateEntityCountWithoutFiltering();
            var centersOfMassMap = _centersOfMassMap;
            var centersOfMassMapParallel = _centersOfMassMap.AsParallelWriter();
            var centersOfMassDeferred = _centersOfMassDeferred;

            // Clearing runs as a job so that it waits for previous readers of the map and list
            // from the last tick.
            Job.WithCode(() =>
            {
                centersOfMassDeferred.Clear();
                centersOfMassMap.Clear();
                // The capacity only grows and is never shrunk, so parallel adds from all counted
                // units fit without resizing.
                if (centersOfMassMap.Capacity < waveUnitsCount)
                {
                    centersOfMassMap.Capacity        = waveUnitsCount;
                }
            }).Schedule();

            // With no wave units, the map stays empty after clearing, so the holder job sees every
            // component as having no units.
            if (waveUnitsCount != 0)
            {
                // Adds one position per live enemy under the key built from its holder's wave id,
                // the referenced component and the holder's major flag.
                Entities.WithAll<Enemy>()
                    .WithNone<DelayedDestroy, Dead>()
                    .WithStoreEntityQueryInField(ref _waveUnitsQuery)
                    .WithBurst()
                    .ForEach((Entity                 e,
                              int                    entityInQueryIndex,
                              in WaveHolderReference waveHolderReference,
                              in Translation         translation) =>
                    {
                        // The holder component is read from the referenced holder entity, not from
                        // the unit itself.
                        var waveHolder = GetComponentDataFromEntity<WaveHolder>(true)[waveHolderReference.value];
                        centersOfMassMapParallel.Add(new WaveReference(waveHolder.waveId, waveHolderReference.waveComponentId, waveHolder.major), translation.Value.xz);
                    }).ScheduleParallel();

                Job.WithCode(() =>
                {
                    // The key array holds one entry per value, so a component with ten units
                    // appears ten times. Sorting groups equal keys, and Unique returns how many
                    // distinct keys were moved to the front.
                    var keys = centersOfMassMap.GetKeyArray(Allocator.Temp);
                    keys.Sort();
                    var uniqueCount = keys.Unique();
                    centersOfMassDeferred.AddRange(keys.GetSubArray(0, uniqueCount));
                }).Schedule();

                // Scheduled after the key list is filled; its length is taken from the list at run
                // time.
                Dependency = CalculateCentersOfMass.ScheduleParallel(this, centersOfMassDeferred, centersOfMassMap, Dependency, changeBufferParallel);
            }

            // Runs on every indicator tick, even with no units, so empty components still produce
            // Show or Hide events and finished waves are marked.
            Dependency = ProcessWaveHolderStateJob.ScheduleParallel(this, _waveHoldersQuery, Dependency, changeBufferParallel, globalMap.CellSize, centersOfMassMap, wavesConfigNative);
        }
        
        private void ProcessWaveUnitsOutsideMap(GlobalMap globalMap, EntityCommandBuffer.ParallelWriter changeBufferParallel, WavesTargetUtility wavesTargetUtility)
        {
            // Moves or activates units that are still disabled outside the map; the job writes
            // translation directly and orders through the change buffer.
            Dependency = WaveUnitsOutsideMapHandleJob.ScheduleParallel(this, _waveUnitsOutsideMapQuery, Dependency, globalMap,
                                                                       wavesTargetUtility, changeBufferParallel, _navigationUtility);
        }
        
        private void ProcessFinalWaveTrigger(GlobalMap globalMap, EntityCommandBuffer destroyBuffer, EntityCommandBuffer.ParallelWriter changeBufferParallel, WavesTargetUtility wavesTargetUtility)
        {
            // Retry pass for units marked for the final wave that have lost their attack-move
            // order. It runs on every update, whether or not a trigger exists.
            if (!_invalidFinalWaveEnemiesQuery.IsEmptyIgnoreFilter)
            {
                Dependency = FinalWaveTriggerHandleJob.ScheduleParallel(this, _invalidFinalWaveEnemiesQuery, Dependency,
                                                                        wavesTargetUtility, globalMap,
                                                                        changeBufferParallel, _navigationUtility);
            }

            // A FinalWaveTrigger singleton is consumed once: its entity is destroyed through the
            // destroy buffer while the enemies are ordered in the same update.
            if (!HasSingleton<FinalWaveTrigger>()) return;
            var finalTriggerEntity = GetSingletonEntity<FinalWaveTrigger>();

            Job.WithName("final_wave_trigger_cleanup").WithCode(() =>
            {
                destroyBuffer.DestroyEntity(finalTriggerEntity);
            }).Schedule();
                
            // After this pass every processed unit has WithFinalWave and drops out of the allowed
            // query, so a later trigger affects only enemies that were not yet ordered.
            Dependency = FinalWaveTriggerHandleJob.ScheduleParallel(this, _allowedForFinalTriggerEnemiesQuery, Dependency,
                                                                    wavesTargetUtility, globalMap,
                                                                    changeBufferParallel, _navigationUtility);
        }
    }
}
