/*
 * Handles oil traps in two jobs. ProcessOilTrapVisualJob re-enables disabled oil-trap visuals,
 * with their linked entity group, once the building they belong to is no longer being placed,
 * built or destroyed. OilTrapProcessJob runs for each trap carrying an OilTrapTrigger. It starts
 * the trap's cooldown and damages enemies in the ring of cells just outside the building's
 * footprint, with scaled damage on the four diagonal corner cells. It spawns oriented tube visuals
 * where enemies were hit and removes the trigger. Both jobs queue every change on the shared
 * parallel command buffer, keyed by batch index.
 */
using System;
using Audio;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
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
using Random = Unity.Mathematics.Random;
using OrientationType = Utility.EnumsStorage.OrientationType;
using GlobalMapCellFlags = Utility.EnumsStorage.GlobalMapCellFlags;

namespace Systems.FightSystems
{
    public partial class TrapsSystem
    {
        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        internal partial struct ProcessOilTrapVisualJob : IJobEntityBatch
        {
            /// <summary>
            /// Marker lookups on the owning building; a visual whose building has any of these four
            /// stays disabled.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<CurrentBuildingForConstruction> _currentBuildingForConstructionDataRO;
            [ReadOnly] private ComponentDataFromEntity<BuildingDestroyRequest> _buildingDestroyRequestDataRO;
            [ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
            [ReadOnly] private ComponentDataFromEntity<InConstruction> _inConstructionDataRO;
            
            /// <summary>
            /// Used to step from the visual's parent to that parent's own parent when there is one.
            /// </summary>
            [ReadOnly] private ComponentDataFromEntity<Parent> _parentDataRO;
            /// <summary>
            /// Read by indexer for each visual, so every entity in the query must carry a
            /// LinkedEntityGroup buffer.
            /// </summary>
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferDataRO;
            [ReadOnly] private ComponentTypeHandle<Parent> _parentHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            
            /// <summary>
            /// Captures only component lookups and the command buffer, so no singletons are read.
            /// The caller stores the returned handle as its Dependency.
            /// </summary>
            public static JobHandle ScheduleParallel(EntityQuery query, SystemBase system, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel)
            {
                var job = new ProcessOilTrapVisualJob
                {
                    _currentBuildingForConstructionDataRO = system.GetComponentDataFromEntity<CurrentBuildingForConstruction>(true),
                    _buildingDestroyRequestDataRO = system.GetComponentDataFromEntity<BuildingDestroyRequest>(true),
                    _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _inConstructionDataRO = system.GetComponentDataFromEntity<InConstruction>(true),
                    
                    _parentDataRO = system.GetComponentDataFromEntity<Parent>(true),
                    _linkedEntityGroupBufferDataRO = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _parentHandleRO = system.GetComponentTypeHandle<Parent>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    

                    _changeBufferParallel = changeBufferParallel,
                };

                var jobHandle = job.ScheduleParallel(query,
                    dependency);
                return jobHandle;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var parents = batchInChunk.GetNativeArray(_parentHandleRO);
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                for (var i = 0; i < batchInChunk.Count; i++)
                {
                    // Resolves the building: if the direct parent itself has a Parent, the
                    // grandparent is used, otherwise the direct parent. Deeper hierarchies are not
                    // climbed.
                    var entity = _parentDataRO.HasComponent(parents[i].Value) ? _parentDataRO[parents[i].Value].Value : parents[i].Value;
                    var e = entities[i];
                    // These four checks match the exclusions of the oil trap query, so a visual is
                    // shown only for a building the trap logic would also process.
                    if (_currentBuildingForConstructionDataRO.HasComponent(entity))
                    {
                        continue;
                    }

                    if (_buildingDestroyRequestDataRO.HasComponent(entity))
                    {
                        continue;
                    }

                    if (_delayedDestroyDataRO.HasComponent(entity))
                    {
                        continue;
                    }

                    if (_inConstructionDataRO.HasComponent(entity))
                    {
                        continue;
                    }
                    
                    // Removing Disabled from every entity in the group turns on the visual and its
                    // linked entities together; the change takes effect at command buffer
                    // playback.
                    var linkedEntityGroup = _linkedEntityGroupBufferDataRO[e];
                    for (var j = 0; j < linkedEntityGroup.Length; j++)
                    {
                        _changeBufferParallel.RemoveComponent<Disabled>(batchIndex, linkedEntityGroup[j].Value);
                    }
                }
            }
        }
        
        [BurstCompile(FloatPrecision.Standard, FloatMode.Default, CompileSynchronously = false)]
        internal partial struct OilTrapProcessJob : IJobEntityBatch
        {
            /// <summary>
            /// Opened writable because cooldownEndTime is stored back into the chunk after each
            /// trap.
            /// </summary>
            private ComponentTypeHandle<OilTrapBase> _oilTrapBaseHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;

            /// <summary>
            /// Enemy positions by cell, rebuilt earlier this frame; only enemies take oil damage.
            /// </summary>
            [ReadOnly] private NativeParallelMultiHashMap<int, Entity> _enemiesMap;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            /// <summary>
            /// One rotation per OrientationType, indexed by the enum's byte value.
            /// </summary>
            [ReadOnly] private NativeArray<quaternion> _rotations;
            
            [ReadOnly] private GlobalMap _globalMap;

            [ReadOnly] private float _elapsedTime;

            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            
            
            /// <summary>
            /// Reads the prefab map and session time singletons at scheduling time; the returned
            /// handle must become the caller's Dependency.
            /// </summary>
            public static JobHandle ScheduleParallel(EntityQuery query, SystemBase system, JobHandle dependency, EntityCommandBuffer.ParallelWriter changeBufferParallel, GlobalMap globalMap, NativeParallelMultiHashMap<int, Entity> enemiesMap, NativeArray<quaternion> rotations)
            {
                var job = new OilTrapProcessJob
                {
                    _oilTrapBaseHandleRO = system.GetComponentTypeHandle<OilTrapBase>(),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                    
                    _enemiesMap = enemiesMap,
                    _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _rotations = rotations,
                    
                    _globalMap = globalMap,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    
                    _changeBufferParallel = changeBufferParallel
                };
                
                var jobHandle = job.ScheduleParallel(query,
                    dependency);
                return jobHandle;
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var buildingBases = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                
                
                var oilTrapBases = batchInChunk.GetNativeArray(_oilTrapBaseHandleRO);
                for (var i = 0; i < batchInChunk.Count; i++)
                {
                    // Copy, update and store back, so the new cooldown end time reaches the chunk.
                    var oilTrapBase = oilTrapBases[i];
                    ProcessTrap(entities[i], batchIndex, buildingBases[i], ref oilTrapBase);
                    oilTrapBases[i] = oilTrapBase;
                }
            }

            /// <summary>
            /// Removing OilTrapTrigger takes the trap out of the query, so it fires once per
            /// trigger until the trigger is added again.
            /// </summary>
            private void ProcessTrap(Entity e, int batchIndex, BuildingBase buildingBase, ref OilTrapBase oilTrapBase)
            {
                StartCooldown(ref oilTrapBase);
                DoDamageAround(batchIndex, buildingBase, oilTrapBase);
                
                _changeBufferParallel.RemoveComponent<OilTrapTrigger>(batchIndex, e);
            }

            private void StartCooldown(ref OilTrapBase oilTrapBase)
            {
                // Example: at elapsed time 30 with a cooldown of 5, the trap's cooldown ends at
                // 35.
                oilTrapBase.cooldownEndTime = _elapsedTime + oilTrapBase.value.Value.cooldown;
            }
            
            private void DoDamageAround(int batchIndex, BuildingBase buildingBase, OilTrapBase oilTrapBase)
            {
                var cellSize = _globalMap.CellSize;
                var cellSizeHalf = _globalMap.CellSizeHalf;
                
                var onAttackDamage = oilTrapBase.value.Value.damage;
                var cornerDamageCoefficient = oilTrapBase.value.Value.cornerDamageCoefficient;
                // The visual prefab id must be in the prefab map; it is looked up even when no
                // enemy gets hit.
                var visualPrefab = _prefabsMap[oilTrapBase.value.Value.visualPrefab];
                
                // xy is used as the minimum corner and zw as the maximum, in world x/z units.
                var currentMapWorldBounds = buildingBase.currentMapWorldBounds;

                var boundsSize = currentMapWorldBounds.zw - currentMapWorldBounds.xy;
                // Footprint size in whole cells, rounded; e.g. bounds (0, 0) to (6, 4) with a cell
                // size of 2 give 3 by 2 cells.
                var sizeInCells = (int2)math.round((float2)(boundsSize / cellSize));

                var oilTubeHeight = oilTrapBase.value.Value.tubesHeight;
                
                // One bool2 per corner, all true before ProcessCorner overwrites them. For each
                // corner, x stands for the adjacent cell on the left or right edge and y for the
                // adjacent cell on the top or bottom edge; true means that edge cell may still
                // show a visual.
                var cornerVisualsState = new bool2x4(true);
                
                
                
                // Corners in order: top-left (c0), bottom-left (c1), top-right (c2), bottom-right
                // (c3). Each hits the diagonal cell outside the corner with damage times
                // cornerDamageCoefficient, e.g. 10 and 0.5 give 5. They must run before the edge
                // loops, which read the flags the corners clear.
                ProcessCorner(batchIndex, currentMapWorldBounds.xw, new int2(-1, 1), onAttackDamage * cornerDamageCoefficient, visualPrefab, oilTubeHeight, OrientationType.Left, new int2(-1, -1), OrientationType.Top, new int2(1, 1), ref cornerVisualsState.c0);
                ProcessCorner(batchIndex, currentMapWorldBounds.xy, new int2(-1, -1), onAttackDamage * cornerDamageCoefficient, visualPrefab, oilTubeHeight, OrientationType.Left, new int2(-1, 1), OrientationType.Bottom, new int2(1, -1), ref cornerVisualsState.c1);
                ProcessCorner(batchIndex, currentMapWorldBounds.zw, new int2(1, 1), onAttackDamage * cornerDamageCoefficient, visualPrefab, oilTubeHeight, OrientationType.Right, new int2(1, -1), OrientationType.Top, new int2(-1, 1), ref cornerVisualsState.c2);
                ProcessCorner(batchIndex, currentMapWorldBounds.zy, new int2(1, -1), onAttackDamage * cornerDamageCoefficient, visualPrefab, oilTubeHeight, OrientationType.Right, new int2(1, 1), OrientationType.Bottom, new int2(-1, -1), ref cornerVisualsState.c3);
                
                
                // Top and bottom rows just outside the footprint, one cell per column: column i is
                // centred at minX + half + i * cellSize, half a cell above the top edge or below
                // the bottom edge.
                for (var i = 0; i < sizeInCells.x; i++)
                {
                    var isFirstVal = i == 0;
                    var isLastVal = i == sizeInCells.x - 1;
                    // The first and last columns show a visual only if their corner left that edge
                    // cell free, while interior columns can always show one. With a width of 1 the
                    // single column is both first and last.
                    var withVisual = (isFirstVal && cornerVisualsState.c0.y) || (isLastVal && cornerVisualsState.c2.y) 
                                                                              || sizeInCells.x > 2 && !isFirstVal && !isLastVal;

                    var offset = new float2(cellSizeHalf + i * cellSize, cellSizeHalf);
                    ProcessCell(batchIndex, currentMapWorldBounds.xw, offset, onAttackDamage, visualPrefab, oilTubeHeight, OrientationType.Top, withVisual);
                    
                    withVisual = (isFirstVal && cornerVisualsState.c1.y) || (isLastVal && cornerVisualsState.c3.y) 
                                                                              || sizeInCells.x > 2 && !isFirstVal && !isLastVal;
                    
                    offset = new float2(cellSizeHalf + i * cellSize, -cellSizeHalf);
                    ProcessCell(batchIndex, currentMapWorldBounds.xy, offset, onAttackDamage, visualPrefab, oilTubeHeight, OrientationType.Bottom, withVisual);
                }
                
                // Left and right columns half a cell outside the side edges, one cell per row,
                // with row i centred at minY + half + i * cellSize.
                for (var i = 0; i < sizeInCells.y; i++)
                {
                    var isFirstVal = i == 0;
                    var isLastVal = i == sizeInCells.y - 1;
                    // Rows count upward from the bottom edge, so the last row pairs with the top
                    // corners (c0, c2) and the first with the bottom corners (c1, c3).
                    var withVisual = (isLastVal && cornerVisualsState.c0.x) || (isFirstVal && cornerVisualsState.c1.x) 
                                                                                || sizeInCells.x > 2 && !isFirstVal && !isLastVal;
                    
                    var offset = new float2(-cellSizeHalf, cellSizeHalf + i * cellSize);
                    ProcessCell(batchIndex, currentMapWorldBounds.xy, offset, onAttackDamage, visualPrefab, oilTubeHeight, OrientationType.Left, withVisual);
                    
                    withVisual = (isLastVal && cornerVisualsState.c2.x) || (isFirstVal && cornerVisualsState.c3.x) 
                                                                                || sizeInCells.x > 2 && !isFirstVal && !isLastVal;
                    
                    offset = new float2(cellSizeHalf, cellSizeHalf + i * cellSize);
                    ProcessCell(batchIndex, currentMapWorldBounds.zy, offset, onAttackDamage, visualPrefab, oilTubeHeight, OrientationType.Right, withVisual);
                }
                
                
                
            }

            /// <summary>
            /// When both adjacent edge cells are invalid, the corner is skipped with no damage.
            /// Otherwise every enemy in the diagonal cell is damaged. If at least one was hit, one
            /// visual goes to the side cell if it is valid, else to the top or bottom cell, and
            /// that cell's flag is cleared so the edge loop does not spawn a second visual there.
            /// </summary>
            private void ProcessCorner(int batchIndex, float2 bound, int2 offset, float damage, Entity visualPrefab, float oilTubeHeight, OrientationType firstOrientation, int2 firstOffset, OrientationType secondOrientation, int2 secondOffset, ref bool2 cornerVisualsState)
            {
                // Both points are centres of the edge cells next to the corner, one half cell away
                // on each axis.
                var firstPos = bound + firstOffset * _globalMap.CellSizeHalf;
                var secondPos = bound + secondOffset * _globalMap.CellSizeHalf;

                cornerVisualsState.x = !IsInvalidCell(firstPos);
                cornerVisualsState.y = !IsInvalidCell(secondPos);

                if (!cornerVisualsState.x && !cornerVisualsState.y)
                {
                    return;
                }
                
                // Example: a top-left corner at (0, 4) with a half cell of 1 gives a side cell at
                // (-1, 3), a top cell at (1, 5) and this diagonal cell at (-1, 5).
                var pos = bound + offset * _globalMap.CellSizeHalf;
                var cellIndex = _globalMap.GetFullMapCellIndexByPos(pos);

                var enemyIsFound = false;
                if (_enemiesMap.TryGetFirstValue(cellIndex, out var enemyEntity, out var hashMapIterator))
                {
                    do
                    {
                        enemyIsFound = true;

                        var healthChangeRequestEntity = _changeBufferParallel.CreateEntity(batchIndex);
                        _changeBufferParallel.AddComponent(batchIndex, healthChangeRequestEntity, HealthChangeRequest.ApplyWithoutSource(-damage, enemyEntity));
                    } while (_enemiesMap.TryGetNextValue(out enemyEntity, ref hashMapIterator));
                }

                if (!enemyIsFound)
                {
                    return;
                }
                
                
                // At most one visual per corner, even when both edge cells are valid.
                SpawnEffectVisual(batchIndex, visualPrefab, cornerVisualsState.x ? firstPos : secondPos, oilTubeHeight, cornerVisualsState.x ? firstOrientation : secondOrientation);
                
                if (cornerVisualsState.x)
                {
                    cornerVisualsState.x = false;
                }
                else
                {
                    cornerVisualsState.y = false;
                }
            }

            /// <summary>
            /// Invalid cells are skipped with no damage. Every enemy in a valid cell takes the full
            /// edge damage, and the visual appears only when the caller allows it and an enemy was
            /// hit.
            /// </summary>
            private void ProcessCell(int batchIndex, float2 startPosition, float2 offset, float damage, Entity visualPrefab, float oilTubeHeight, OrientationType orientation, bool withVisual)
            {
                var cellPos = startPosition + offset;
                if (IsInvalidCell(cellPos))
                {
                    return;
                }
                
                var cellIndex = _globalMap.GetFullMapCellIndexByPos(cellPos);

                var enemyIsFound = false;
                if (_enemiesMap.TryGetFirstValue(cellIndex, out var enemyEntity, out var hashMapIterator))
                {
                    do
                    {
                        enemyIsFound = true;

                        var healthChangeRequestEntity = _changeBufferParallel.CreateEntity(batchIndex);
                        _changeBufferParallel.AddComponent(batchIndex, healthChangeRequestEntity, HealthChangeRequest.ApplyWithoutSource(-damage, enemyEntity));

                    } while (_enemiesMap.TryGetNextValue(out enemyEntity, ref hashMapIterator));
                }

                if (withVisual & enemyIsFound)
                {
                    SpawnEffectVisual(batchIndex, visualPrefab, cellPos, oilTubeHeight, orientation);
                }
            }
            
            /// <summary>
            /// A cell counts as invalid only when it has no region (id below zero) and its cell
            /// value lacks the Walkable bits; any cell with a region is valid.
            /// </summary>
            private bool IsInvalidCell(float2 worldCellPosition)
            {
                return _globalMap.GetRegionIdByPosition(worldCellPosition) < 0
                       && !UtilityMethods.IsAllBitSet(_globalMap.GetFullMapCellValueByPos(worldCellPosition),
                           GlobalMapCellFlags.Walkable);
            }

            /// <summary>
            /// Instantiation and all component changes are queued commands. SetComponent needs the
            /// prefab to already have Translation and Rotation.
            /// </summary>
            private void SpawnEffectVisual(int batchIndex, Entity visualPrefab, float2 position, float oilTubeHeight, OrientationType orientation)
            {
                var visualEntity = _changeBufferParallel.Instantiate(batchIndex, visualPrefab);
                var visualPos = position.ToF3();
                
                _changeBufferParallel.SetComponent(batchIndex, visualEntity, new Translation { Value = visualPos });
                // Depends on the rotation array being ordered to match the OrientationType values.
                _changeBufferParallel.SetComponent(batchIndex, visualEntity, new Rotation { Value = _rotations[(byte)orientation] });
                _changeBufferParallel.AddComponent(batchIndex, visualEntity, new ShaderStartTime(_elapsedTime));
                _changeBufferParallel.AddComponent(batchIndex, visualEntity, new OneShotEventTask{type = MapOneShotEventType.OilTrap});
                // Y scale is tube height plus one; e.g. a tubesHeight of 2 gives a scale of (1, 3,
                // 1).
                _changeBufferParallel.AddComponent(batchIndex, visualEntity, new NonUniformScale
                    { Value = new float3(1f, oilTubeHeight + 1f, 1f) });
            }
        }
    }
}
