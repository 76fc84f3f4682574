/*
 * Drives mine traps. A mine arms when an enemy stands in its own map cell, and once its explosion
 * delay has passed it damages every unit found in the 3x3 block of cells around it. It throws
 * units without knockdown immunity upward, requests its own destruction and spawns an explosion
 * effect. The static scheduler gathers type handles, the enemy and friendly cell maps built
 * earlier in the frame, singleton timings and a random source into one job. Execute walks each
 * chunk, calls ProcessMine per mine, writes the changed MineTrapBase back and queues every world
 * change on the shared parallel command buffer, keyed by batch index.
 */
using Audio;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using UnitSkillType = Utility.EnumsStorage.UnitSkillType;

namespace Systems.FightSystems
{
    public partial class TrapsSystem
    {
        
        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        internal partial struct MineTrapProcessJob : IJobEntityBatch
        {
            /// <summary>
            /// Opened writable because activationTime is stored back into the chunk after each
            /// mine; zero there means the mine is not yet armed.
            /// </summary>
            private ComponentTypeHandle<MineTrapBase> _mineTrapBaseHandleRW;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
                
            /// <summary>
            /// Used so a unit that already carries Exploded is not given another; such a unit still
            /// takes damage.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<Exploded> _explodedDataRO;
            
            /// <summary>
            /// Cell index to units maps rebuilt this frame; a key can hold several entities.
            /// Friendly entries are searched only when a mine goes off and never arm it.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _friendlyMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _enemiesMap;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            
            /// <summary>
            /// Used once per batch to request a Buildings game-state update when a mine in that
            /// batch exploded.
            /// </summary>
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            
            [ReadOnly] private GlobalMap _globalMap;
            
            /// <summary>
            /// Session time is sampled on the main thread at scheduling, so every mine in the frame
            /// compares against the same value.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            /// <summary>
            /// Base airborne delay for thrown units, spread by a random offset in [-2, 2); e.g. a
            /// setting of 3 gives delays from 1 up to 5.
            /// </summary>
            [ReadOnly] private float _afterExplosionDelay;

            [ReadOnly] private SkillsUtility _skillsUtility;
            
            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            
            /// <summary>
            /// Execute borrows a reference from this for all random draws in a batch.
            /// </summary>
            private ThreadRandom _random;
            
            /// <summary>
            /// Reads the prefab map, session time, settings and random singletons at scheduling
            /// time, so they must exist. The caller stores the returned handle as its Dependency so
            /// later jobs and command playback wait for it.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel, GlobalMap globalMap, NativeParallelMultiHashMap<int, Entity> enemiesMap, NativeParallelMultiHashMap<int, Entity> friendlyMap, SkillsUtility skillsUtility)
            {
                var job = new MineTrapProcessJob
                {
                    _mineTrapBaseHandleRW = system.GetComponentTypeHandle<MineTrapBase>(),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    
                    _explodedDataRO = system.GetComponentDataFromEntity<Exploded>(true),
                    
                    _friendlyMap = friendlyMap,
                    _enemiesMap = enemiesMap,
                    _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    
                    _globalMap = globalMap,
                    
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _afterExplosionDelay = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.afterExplosionDelay,

                    _skillsUtility = skillsUtility,
                    
                    _changeBufferParallel = changeBufferParallel,
                    
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                };

                var jobHandle = job.ScheduleParallel(query,
                    dependency);
                return jobHandle;
            }

            

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // One reference is shared by every mine in the batch, so each draw advances the
                // same generator state.
                ref var random = ref _random.GetRandomRef();
                
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);
                var mineTrapBases = batchInChunk.GetNativeArray(_mineTrapBaseHandleRW);

                var anyMineExploded = false;

                for (var i = 0; i < batchInChunk.Count; i++)
                {
                    // MineTrapBase is a struct: it is copied, changed through ref and stored back
                    // after the call, otherwise a new arming time would be lost.
                    var mineTrapBase = mineTrapBases[i];
                    if (ProcessMine(ref random, ref mineTrapBase, batchIndex, entities[i], translations[i]))
                    {
                        anyMineExploded = true;
                    }

                    mineTrapBases[i] = mineTrapBase;
                }

                // Batches in which no mine went off skip the game-state request, so the update is
                // requested at most once per batch.
                if (!anyMineExploded)
                {
                    return;
                }
                
                _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBufferParallel, GameStateUpdateTaskType.Buildings);
            }
            
            /// <summary>
            /// Returns true when the mine exploded this frame. Arming is checked before the delay
            /// test, so a mine with an explosionDelay of zero arms and explodes in the same frame.
            /// </summary>
            private bool ProcessMine(ref Random random, ref MineTrapBase mineTrapBase, int batchIndex, Entity mineEntity, Translation translation)
            {
                var cellIndex = _globalMap.GetFullMapCellIndexByPos(translation.Value.xz);

                // Only the mine's own cell can arm it; the neighbouring cells matter only once it
                // explodes.
                ProcessNotTriggered(ref mineTrapBase, cellIndex);

                var anyTriggered = false;

                // Offsets -1..1 on both axes, scaled by the cell size, give nine sample points:
                // the mine's own cell and its eight neighbours. E.g. with a cell size of 2 and a
                // mine at (10, 10), the points run from (8, 8) to (12, 12).
                for (var y = -1; y <= 1; y++)
                {
                    for (var x = -1; x <= 1; x++)
                    {
                        cellIndex = _globalMap.GetFullMapCellIndexByPos(translation.Value.xz + new float2(x, y) * _globalMap.CellSize);
                        
                        // The |= keeps the loop going, so all nine cells are handled even after
                        // one call has returned true.
                        anyTriggered |= ProcessTriggered(ref random, mineTrapBase, batchIndex, mineEntity, cellIndex, translation.Value.xz);
                    }
                }

                if (anyTriggered)
                {
                    // One effect per exploding mine, spawned after all cells have been hit.
                    ProcessExplosionEffect(ref random, mineTrapBase, batchIndex, translation.Value.xz);
                }

                return anyTriggered;
            }

            /// <summary>
            /// Records the current time as the arming time, only when the mine is not armed yet and
            /// at least one enemy is in its cell. If the elapsed time is exactly 0, the stored
            /// value stays 0 and the mine still reads as unarmed.
            /// </summary>
            private void ProcessNotTriggered(ref MineTrapBase mineTrapBase, int cellIndex)
            {
                if (mineTrapBase.activationTime != 0f)
                {
                    return;
                }
                
                if (!_enemiesMap.ContainsKey(cellIndex))
                {
                    return;
                }

                mineTrapBase.activationTime = _elapsedTime;
            }
            
            private bool ProcessTriggered(ref Random random,  MineTrapBase mineTrapBase, int batchIndex, Entity mineEntity, int cellIndex, float2 position)
            {
                if (mineTrapBase.activationTime == 0f)
                {
                    return false;
                }

                // Example: armed at 12.0 with a delay of 1.5, the mine stays quiet at 13.2 and
                // explodes from 13.5 on.
                if (_elapsedTime - mineTrapBase.activationTime < mineTrapBase.value.Value.explosionDelay)
                {
                    return false;
                }

                // Friendly and enemy units in the cell get the same damage and knockback.
                ProcessExploded(ref random, mineTrapBase, batchIndex, cellIndex, _friendlyMap);
                ProcessExploded(ref random, mineTrapBase, batchIndex, cellIndex, _enemiesMap);
                
                // Destruction of the mine is only requested, marked as caused by damage and
                // without dust, and happens when the command buffer plays back.
                _changeBufferParallel.AddComponent(batchIndex, mineEntity, new BuildingDestroyRequest { FromDamage = true, WithoutDust = true});
                
                return true;
            }

            private void ProcessExploded(ref Random random, MineTrapBase mineTrapBase, int batchIndex, int cellIndex, NativeParallelMultiHashMap<int, Entity> map)
            {
                // An empty cell needs nothing; otherwise the do-while visits every entity stored
                // under this key.
                if (!map.TryGetFirstValue(cellIndex, out var enemyEntity, out var hashMapIterator))
                {
                    return;
                }

                do
                {
                    // Units already exploding, or with the KnockdownImmunity skill enabled, are
                    // not thrown but still get the damage request below.
                    if (!_explodedDataRO.HasComponent(enemyEntity) && !_skillsUtility.HasEnabledSkill(enemyEntity, UnitSkillType.KnockdownImmunity))
                    {
                        // Straight upward velocity scaled by explosionPower. Delay is the setting
                        // plus a random offset, and Rotation draws each axis between 0 and 360.
                        var velocity = math.up() * mineTrapBase.value.Value.explosionPower;
                        _changeBufferParallel.AddComponent(batchIndex, enemyEntity,
                            new Exploded
                            {
                                Velocity = velocity,
                                Delay = _afterExplosionDelay + random.NextFloat(-2, 2f),
                                Rotation = random.NextFloat3(float3.zero, new float3(360f))
                            });
                        
                        // ExplodedInFly is excluded by both cell queries, so the unit drops out of
                        // the maps at the next rebuild.
                        _changeBufferParallel.AddComponent(batchIndex, enemyEntity, new ExplodedInFly());
                    }
                    
                    // Damage is sent as its own request entity carrying a negative health change
                    // with no source, one per unit per hit.
                    var damageRequestEntity = _changeBufferParallel.CreateEntity(batchIndex);
                    _changeBufferParallel.AddComponent(batchIndex, damageRequestEntity, HealthChangeRequest.ApplyWithoutSource(-mineTrapBase.value.Value.damage, enemyEntity));

                } while (map.TryGetNextValue(out enemyEntity, ref hashMapIterator));
            }
            
            private void ProcessExplosionEffect(ref Random random, MineTrapBase mineTrapBase, int batchIndex, float2 position)
            {
                // An effect id of zero or below means this mine has no explosion visual.
                if (mineTrapBase.value.Value.explosionEffect <= 0)
                {
                    return;
                }

                // The id must be a key in the prefab map, because the indexer is used without a
                // presence check.
                var visualEntity = _prefabsMap[mineTrapBase.value.Value.explosionEffect];
                var entity = _changeBufferParallel.Instantiate(batchIndex, visualEntity);
                _changeBufferParallel.SetComponent(batchIndex, entity, new Translation 
                {
                    Value = position.ToF3()
                });

                // Random yaw: only the y angle is set, between 0 and 360 degrees, converted to
                // radians.
                _changeBufferParallel.SetComponent(batchIndex, entity, new Rotation
                {
                    Value = quaternion.EulerZXY(0, math.radians(random.NextFloat(0f, 360f)), 0)
                });
                
                // Tags the effect as a mine-trap one-shot event and records the start time its
                // shader reads.
                _changeBufferParallel.AddComponent(batchIndex, entity, new OneShotEventTask{type = MapOneShotEventType.MineTrap});
                _changeBufferParallel.AddComponent(batchIndex, entity, new ShaderStartTime(_elapsedTime));
            }
        }
        
    }
}
