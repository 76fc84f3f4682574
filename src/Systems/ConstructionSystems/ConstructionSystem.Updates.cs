/*
 * Keeps the construction preview in step with the global cell map: it checks and turns buildings
 * that must border cells with a given flag, snaps buildings onto predefined placements, rebuilds
 * the per-cell flag map, and drives the section-item and view jobs. Most methods first complete
 * the jobs that write the global map or building cache singleton, then read those containers on
 * the main thread and run their jobs synchronously with Run. State is shared through system fields
 * such as _constructionEntity, _space, _cellFlags, _currentLocalPosition, _currentLocalBound and
 * _constructionIsAllowed, which one method writes and later ones read. Entity changes are recorded
 * into EntityCommandBuffers, either temporary ones played back and disposed in the same method or
 * buffers the caller plays back.
 */
using Systems.GameStateSystems;
using Utility;
using Utility.EnumsStorage;
using Utility.Jobs;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using Components;
using Components.Commands.ConstructionCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using DG.Tweening;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Systems.ComponentSystemGroups;
using Unity.Burst.CompilerServices;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Checks whether the building under construction borders a strip of cells carrying its
        /// restrictedFlag, on any of its four sides, first in its current pose and then turned 90
        /// degrees. The first valid side picks the new orientation. The entity's Orientation and
        /// Rotation are rewritten, it may be snapped to the grid, the cell map is refreshed, and
        /// for resource flags a ResourceSourceReference is added. If no side of either pose passes,
        /// construction is marked not allowed and nothing else changes.
        /// </summary>
        private void UpdateRestrictedConstruction()
        {
            // The global map container is read on the main thread below, so jobs still writing it
            // must finish first.
            SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(this);

            var globalMap = GetSingleton<GlobalMapFriendlySingleton>().Container;
            var building = EntityManager.GetComponentData<BuildingBase>(_constructionEntity);

            var translation = EntityManager.GetComponentData<Translation>(_constructionEntity);
            var rotation = EntityManager.GetComponentData<Rotation>(_constructionEntity);
            // Two transforms are built with unit scale: the current one, and the same one turned
            // 90 degrees about Y. Each is converted to grid bounds so both poses can be tested in
            // one pass.
            var matrix = float4x4.TRS(translation.Value, rotation.Value, new float3(1));
            var turnedMatrix = float4x4.TRS(translation.Value, math.mul(rotation.Value, quaternion.RotateY(math.radians(90))), new float3(1));

            var localBound = _space.WorldToLocalBound(matrix, building.value.Value);
            var turnedLocalBound = _space.WorldToLocalBound(turnedMatrix, building.value.Value);

            var globalCellFlags = building.value.Value.restrictedFlag;
            // Only iron, stone and fish flags need a resource source. For those, HasRequiredCell
            // also rejects cells marked EmptySource, and a source entity is looked up at the end.
            var requiredResourceSource = globalCellFlags is GlobalMapCellFlags.IronResource or GlobalMapCellFlags.StoneResource or GlobalMapCellFlags.FishResource;

            var length = 0;
            var turnPoints = 0;
            // length is the number of cells checked along each side: length for Left and Right,
            // width for Top and Bottom. turnPoints (Left 3, Top 2, Right 1, Bottom 0) is passed to
            // Rotate. When restrictedSide matches none of the single sides, length stays 0, the
            // loop does not run, every side counts as valid, and the Left branch is taken.
            switch (building.value.Value.restrictedSide)
            {
                case LookOrientation.Left: length = building.value.Value.length; turnPoints = 3; break;
                case LookOrientation.Top: length = building.value.Value.width; turnPoints = 2; break;
                case LookOrientation.Right: length = building.value.Value.length; turnPoints = 1; break;
                case LookOrientation.Bottom: length = building.value.Value.width; break;
                case LookOrientation.Left | LookOrientation.Top: break;
            }
            var sourceEntity = Entity.Null;

            var currentOrientation = EntityManager.GetComponentData<Orientation>(_constructionEntity).value;

            var leftCondition = new bool4(true);
            var turnedCondition = new bool4(true);
            // Each bool4 tracks one side: x left, y top, z right, w bottom. A side stays true only
            // while every cell tested along it has the flag. Once cleared, it is never set back
            // in the loop.
            for (var i = 0; i < length; i++)
            {
                //is current orientation closest orientation
                if (leftCondition.x && !HasRequiredCell(UtilityMethods.Left(localBound.xy + new int2(0, i)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    leftCondition.x = false;

                // On step i, each side tests the i-th cell just outside that edge of the
                // footprint. A side that already failed is skipped, so each cell is looked up at
                // most once per side.
                if (leftCondition.y && !HasRequiredCell(UtilityMethods.Top(localBound.xw + new int2(i, 0)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    leftCondition.y = false;

                if (leftCondition.z && !HasRequiredCell(UtilityMethods.Right(localBound.zy + new int2(0, i)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    leftCondition.z = false;

                if (leftCondition.w && !HasRequiredCell(UtilityMethods.Bottom(localBound.xy + new int2(i, 0)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    leftCondition.w = false;

                // The turned footprint is tested on every cell as well. If any current side is still
                // valid after the loop, turnedCondition is set back to all true.

                //can turn right
                if (turnedCondition.x && !HasRequiredCell(UtilityMethods.Left(turnedLocalBound.xy + new int2(0, i)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    turnedCondition.x = false;

                if (turnedCondition.y && !HasRequiredCell(UtilityMethods.Top(turnedLocalBound.xw + new int2(i, 0)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    turnedCondition.y = false;

                if (turnedCondition.z && !HasRequiredCell(UtilityMethods.Right(turnedLocalBound.zy + new int2(0, i)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    turnedCondition.z = false;

                if (turnedCondition.w && !HasRequiredCell(UtilityMethods.Bottom(turnedLocalBound.xy + new int2(i, 0)), _space, globalCellFlags, requiredResourceSource, ref globalMap))
                    turnedCondition.w = false;

                // The loop exits early once every side of both poses has failed. This leaves the
                // entity's transform untouched and skips the cell map refresh.
                if (math.any(leftCondition) || math.any(turnedCondition)) continue;

                _constructionIsAllowed.Value = false;
                return;
            }

            // Resetting turnedCondition means grid snapping runs whenever any current side passed.
            // A pose reached only through the turned footprint is snapped only when all four of
            // its sides passed.
            if (math.any(leftCondition)) turnedCondition = new bool4(true);

            // The priority is left, top, right, bottom of the current pose, then the same order
            // for the turned pose. The first true flag picks the OrientationType handed to Rotate
            // with turnPoints.
            if (leftCondition.x)
                currentOrientation.Rotate(OrientationType.Left, turnPoints);
            else if (leftCondition.y)
                currentOrientation.Rotate(OrientationType.Top, turnPoints);
            else if (leftCondition.z)
                currentOrientation.Rotate(OrientationType.Right, turnPoints);
            else if (leftCondition.w)
                currentOrientation.Rotate(OrientationType.Bottom, turnPoints);
            else if (turnedCondition.x)
                currentOrientation.Rotate(OrientationType.Left, turnPoints);
            else if (turnedCondition.y)
                currentOrientation.Rotate(OrientationType.Top, turnPoints);
            else if (turnedCondition.z)
                currentOrientation.Rotate(OrientationType.Right, turnPoints);
            else if (turnedCondition.w)
                currentOrientation.Rotate(OrientationType.Bottom, turnPoints);

            EntityManager.SetComponentData(_constructionEntity, new Orientation { value = currentOrientation });
            // The rotation comes from _rotationMap, indexed by the orientation's byte value, so
            // Orientation and Rotation always match.
            EntityManager.SetComponentData(_constructionEntity, new Rotation { Value = _rotationMap[(byte)currentOrientation] });

            //adjust to grid
            if (math.all(turnedCondition))
            {
                // Snapping uses the translation read at the start of the method, not a value
                // changed by the rotation step.
                StickToCellGrid(_constructionEntity, translation.Value);
            }

            // Cell flags are rebuilt for the new pose before the allowed flag is read just below.
            UpdateCellMap();

            if (!_constructionIsAllowed.Value || !requiredResourceSource) return;

            // The source is looked up from a corner cell next to the chosen side, using the same
            // priority order as the orientation choice. The bounds were computed before the
            // rotation above was applied.
            if (leftCondition.x)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Left(localBound.xy)));
            else if (leftCondition.y)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Top(localBound.zw)));
            else if (leftCondition.z)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Right(localBound.zw)));
            else if (leftCondition.w)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Bottom(localBound.xy)));
            else if (turnedCondition.x)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Left(turnedLocalBound.xy)));
            else if (turnedCondition.y)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Top(turnedLocalBound.zw)));
            else if (turnedCondition.z)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Right(turnedLocalBound.zw)));
            else if (turnedCondition.w)
                sourceEntity = globalMap.GetResourceSourceByPlayableIndex(_space.LocalToIndex(UtilityMethods.Bottom(turnedLocalBound.xy)));

            // A missing source is only logged. The ResourceSourceReference is still added below,
            // holding Entity.Null.
            if (sourceEntity == Entity.Null)
                Debug.LogError($"[DNO Logs] {globalCellFlags} source does not exist on construction!");

            EntityManager.AddComponentData(_constructionEntity, new ResourceSourceReference { sourceReference = sourceEntity });
        }
        /// <summary>
        /// Walks every placement registered for _buildingObjectId and computes the grid footprint
        /// the building would have there. The first placement, in the map's enumeration order,
        /// whose footprint contains _currentLocalPosition wins. The entity then takes that
        /// placement's translation, orientation and rotation, and the cached local position and
        /// bound move to it. Returns false and changes nothing if no footprint contains the cell.
        /// </summary>
        private bool SnapBuildingToClosestPlacement()
        {
            SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(this);

            var globalMap = GetSingleton<GlobalMapFriendlySingleton>().Container;
            var found = globalMap.TryGetPlacementByObjectId(_buildingObjectId, out var placement, out var enumerator);

            var building = EntityManager.GetComponentData<BuildingBase>(_constructionEntity).value.Value;

            while (found)
            {
                var matrix = float4x4.TRS(placement.position.ToF3(), _rotationMap[(byte)placement.orientation], new float3(1));
                var localBound = _space.WorldToLocalBound(matrix, building);

                // Visits every grid cell inside the candidate footprint, comparing each with the
                // cursor cell.
                var iterator = new UniformSpaceIterator(localBound);

                while (iterator.Next(out var localPosition))
                {
                    //not match local position
                    if (math.any(_currentLocalPosition != localPosition))
                        continue;

                    //set new placement
                    EntityManager.SetComponentData(_constructionEntity, new Translation { Value = placement.position.ToF3() });
                    // Orientation and Rotation are written together from the same placement so
                    // they cannot disagree.
                    EntityManager.SetComponentData(_constructionEntity, new Orientation { value = placement.orientation });
                    EntityManager.SetComponentData(_constructionEntity, new Rotation { Value = _rotationMap[(byte)placement.orientation] });

                    // The cached position becomes the placement's own cell, not the cell the
                    // cursor was on, so later checks use the snapped pose.
                    _currentLocalPosition = _space.WorldToLocal(placement.position);
                    _currentLocalBound = localBound;
                    return true;
                }

                // The enumerator continues the search among placements with the same object id.
                found = globalMap.TryGetNextPlacement(out placement, ref enumerator);
            }

            return false;
        }
        /// <summary>
        /// Narrows _constructionIsAllowed to whether a registered placement sits at the centre of
        /// the current footprint. When one is found, its orientation and rotation are copied onto
        /// the construction entity. The &amp;= means this can only clear the flag, never set it.
        /// </summary>
        private void UpdatePlacementCellsConstruction()
        {
            SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(this);
            var globalMap = GetSingleton<GlobalMapFriendlySingleton>().Container;

            //check placement cell for building
            var worldBound = _space.LocalToWorldBound(_currentLocalBound);
            // Centre of the world bound, treated as min xy and max zw. For example, a bound of
            // (0,0,4,2) gives (2,1). A placement counts as a match when it is within 0.01 world
            // units of this point.
            var boundCenter = worldBound.xy + ((worldBound.zw - worldBound.xy) / 2f);
            var found = globalMap.TryGetPlacementByObjectId(_buildingObjectId, out var placement, out var placementIterator);
            var placementIsCovered = false;
            while (found)
            {
                if (math.distance(boundCenter, placement.position) <= 0.01f)
                {
                    EntityManager.SetComponentData(_constructionEntity, new Orientation { value = placement.orientation });
                    EntityManager.SetComponentData(_constructionEntity, new Rotation { Value = _rotationMap[(byte)placement.orientation] });
                    placementIsCovered = true;
                    break;
                }

                found = globalMap.TryGetNextPlacement(out placement, ref placementIterator);
            }
            _constructionIsAllowed.Value &= placementIsCovered;
        }
        /// <summary>
        /// Inclusive containment test for bounds laid out as (minX, minY, maxX, maxY). A point
        /// exactly on an edge, such as (4,1) against (0,0,4,2), counts as inside.
        /// </summary>
        private bool InsideBounds(float2 worldPosition, float4 worldBounds)
            => worldPosition.x >= worldBounds.x && worldPosition.y >= worldBounds.y && worldPosition.x <= worldBounds.z && worldPosition.y <= worldBounds.w;
        /// <summary>
        /// True when the grid cell exists and has every bit of cellFlag set. The local position
        /// maps to a playable index, then through PlayableCellsIndexes into FullCellMap. When
        /// withResourceSourceAssign is set, the cell must also not carry the EmptySource bits.
        /// Cells outside the space return false, so a side touching the map edge fails.
        /// </summary>
        private static bool HasRequiredCell(int2 uniformPosition, UniformSpace space, GlobalMapCellFlags cellFlag, bool withResourceSourceAssign, ref GlobalMap globalMap)
        {
            if (!space.IsInSpace(uniformPosition))
                return false;
            var index = space.LocalToIndex(uniformPosition);
            var cellIndex = globalMap.PlayableCellsIndexes[index];
            var cell = globalMap.FullCellMap[cellIndex];
            if (UtilityMethods.IsAllBitSet(cell, cellFlag))
            {
                if (withResourceSourceAssign)
                    return !UtilityMethods.IsAllBitSet(cell, GlobalMapCellFlags.EmptySource);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Refreshes the cell map, then runs a job over the section items synchronously with the
        /// current space and cell flags.
        /// </summary>
        private void UpdateSectionItemsCells()
        {
            UpdateCellMap();
            
            var space = _space;
            var cellFlags = _cellFlags;
            var sectionItems = _sectionBuildData.SectionItems;
            new ConstructionSystem_LambdaJob_7_Job { space = space, cellFlags = cellFlags, sectionItems = sectionItems }.Run();
        }
        /// <summary>
        /// Records the view update into a temporary buffer and plays it back at once. It then
        /// publishes the cell flags to GameState for the overlay and sets both the not-allowed
        /// display and the allowed flag to true.
        /// </summary>
        private void UpdateSectionBuildingView()
        {
            var cmd = new EntityCommandBuffer(Allocator.TempJob);
            UpdateConstructionView(cmd);
            cmd.Playback(EntityManager); cmd.Dispose();

            GameState.ConstructionOverlayCellType = _cellFlags;
            GameState.ShowNotAllowed = true;
            GameState.ConstructionAllowed = true;
        }
        /// <summary>
        /// Refreshes cells, then rebuilds the view only for the indexes queued in UpdateIndexes.
        /// The buffer is played back before ApplyCreateConstruction, so the recorded changes are in
        /// place before _applyConstructionQuery is read. The queue is cleared last, so the next
        /// call handles only newly queued indexes.
        /// </summary>
        private void UpdateSectionItems()
        {
            UpdateSectionItemsCells();

            var cmd = new EntityCommandBuffer(Allocator.TempJob);
            {
                var updateIndexesParallelReader = _sectionBuildData.UpdateIndexes.AsParallelReader();
                UpdateSectionViewJob.GetJob(this, cmd).Run(updateIndexesParallelReader);
            }
            cmd.Playback(EntityManager); cmd.Dispose();
            ApplyCreateConstruction();

            _sectionBuildData.UpdateIndexes.Clear();
        }
        /// <summary>
        /// Gathers the section build data, the building cache, settings colours and read-only
        /// component lookups. It runs the view job synchronously, recording into the caller's
        /// buffer, which the caller must play back.
        /// </summary>
        private void UpdateConstructionView(EntityCommandBuffer ecb)
        {
            var buildingCacheContainer = GetSingleton<BuildingCacheSingleton>().Container;
            var space = _space;
            var price = _sectionBuildData.Price;
            var upgradePrice = _sectionBuildData.UpgradePrice;
            var overridePrice = _sectionBuildData.OverridePrice;
            var sectionItemsObjectIds = _sectionBuildData.SectionItemsObjectIds;
            var blockedColor = _globalSettings.data.blockedBuildingFillColor.ToFloat4();
            var cellFlags = _cellFlags;
            var currentResources = _currentResources;
            var sectionUniformCache = _sectionBuildData.SectionUniformCache;
            var sectionUniformBoundLayout = _sectionBuildData.SectionUniformBoundLayout;
            var sectionItems = _sectionBuildData.SectionItems;
            var buildingUniformCache = buildingCacheContainer.Cache;
            var buildingUniformBoundLayout = buildingCacheContainer.BoundLayout;
            var wallMergeGroupData = GetBufferFromEntity<WallMergeGroup>(true);
            var linkedEntityGroupData = GetBufferFromEntity<LinkedEntityGroup>(true);
            var inConstructionData = GetComponentDataFromEntity<InConstruction>(true);
            var fillableData = GetComponentDataFromEntity<Fillable>(true);
            var inUpgradeData = GetComponentDataFromEntity<InUpgrade>(true);

            new ConstructionSystem_LambdaJob_8_Job
            {
                ecb = ecb, space = space, price = price, upgradePrice = upgradePrice, overridePrice = overridePrice,
                sectionItemsObjectIds = sectionItemsObjectIds, blockedColor = blockedColor, cellFlags = cellFlags,
                resources = currentResources, constructionCache = sectionUniformCache, constructionBoundLayout = sectionUniformBoundLayout,
                sectionItems = sectionItems, cache = buildingUniformCache, boundLayout = buildingUniformBoundLayout,
                wallMergeGroup = wallMergeGroupData, linkedEntityGroup = linkedEntityGroupData, inConstructionData = inConstructionData,
                fillableData = fillableData, inUpgradeData = inUpgradeData,
                __Components_NextLevelBase_FromEntity = GetComponentDataFromEntity<NextLevelBase>(true),
                __Components_SectionBuilding_FromEntity = GetComponentDataFromEntity<SectionBuilding>(true)
            }.Run();
        }
        /// <summary>
        /// Copies a fill level from target onto every Fillable entity linked to merge. Both
        /// entities need a LinkedEntityGroup buffer, or nothing happens. The level defaults to 1.
        /// It only comes from the target when the target is in construction and not in upgrade, and
        /// then it is the value of the first linked entity with Fillable. For example, a target
        /// under construction at fill 0.4 sets all merge fillables to 0.4; a target in upgrade sets
        /// them to 1.
        /// </summary>
        private static void UpdateMergeFill(Entity merge, Entity target, BufferFromEntity<LinkedEntityGroup> linkedEntityGroup, ComponentDataFromEntity<InConstruction> inConstructionData, ComponentDataFromEntity<Fillable> fillableData, ComponentDataFromEntity<InUpgrade> inUpgradeData, EntityCommandBuffer buffer)
        {
            if (!linkedEntityGroup.HasComponent(merge) || !linkedEntityGroup.HasComponent(target))
                return;

            var fillableValue = 1f;

            if (inConstructionData.HasComponent(target) && !inUpgradeData.HasComponent(target))
            {
                var entityGroupTarget = linkedEntityGroup[target];
                for (var i = 0; i < entityGroupTarget.Length; i++)
                {
                    var entity = entityGroupTarget[i].Value;
                    if (!fillableData.HasComponent(entity)) continue;

                    fillableValue = fillableData[entity].Value;
                    break;
                }
            }

            var entityGroup = linkedEntityGroup[merge];
            for (var j = 0; j < entityGroup.Length; j++)
            {
                var entityGroupEntity = entityGroup[j].Value;
                if (!fillableData.HasComponent(entityGroupEntity)) continue;

                buffer.SetComponent(entityGroupEntity, new Fillable { Value = fillableValue });
            }
        }
        /// <summary>
        /// Rebuilds _cellFlags from scratch. Clearing first makes sure no flags from a previous
        /// pose or mode remain. The fog pass runs first over every cell in parallel batches of 64
        /// and is completed before the mode-specific pass. The construction cell pass always runs
        /// last.
        /// </summary>
        private void UpdateCellMap()
        {
            _cellFlags.Clear();
            // Jobs still writing the building cache singleton are completed before the cell jobs
            // read it.
            SharedNativeContainersUtility.CompleteWriteDependencies<BuildingCacheSingleton>(this);
            var job1 = FillFogCellJob.GetJob(this);
            var job1Handle = job1.ScheduleParallel(_space.Length, 64, new JobHandle());
            job1Handle.Complete();

            // Farm mode uses the farm-specific pass only while the construction entity is not the
            // farm construction entity. Otherwise it falls through to the general allowed-cell
            // pass.
            if (_modeType == ConstructionModeType.Farm && _constructionEntity != _constructionFarmEntity)
                FillFarmAllowedCellJob.GetJob(this).Run();
            else if (_modeType == ConstructionModeType.PlacementCells)
                FillPlacementsCellJob.GetJob(this).Run();
            else
            {
                var building = new BuildingBaseData();
                // Section mode has no single building to read, so the allowed-cell job gets
                // default building data instead of the entity's BuildingBase.
                if (_modeType != ConstructionModeType.Section)
                {
                    var buildingComponentData = EntityManager.GetComponentData<BuildingBase>(_constructionEntity);
                    building = buildingComponentData.value.Value;
                }
                FillAllowedCellJob.GetJob(this, building).Run(_space.Length);
            }

            FillConstructionCellJob.GetJob(this).Run();
        }
        /// <summary>
        /// Runs the apply job once per entity matched by _applyConstructionQuery. Changes are
        /// recorded into a temporary buffer and played back before the entity array and buffer are
        /// disposed. An empty query returns before anything is allocated.
        /// </summary>
        private void ApplyCreateConstruction()
        {
            if (_applyConstructionQuery.IsEmpty)
                return;

            var cmd = new EntityCommandBuffer(Allocator.TempJob);
            var entities = _applyConstructionQuery.ToEntityArray(Allocator.TempJob);
            
            ApplyCreateConstructionJob.GetJob(this, entities, cmd).Run(entities.Length);

            cmd.Playback(EntityManager); cmd.Dispose();
            entities.Dispose();
        }
        /// <summary>
        /// Sorts the construction entities with ConstructionComparer and builds them in that order,
        /// recording into ecb. It then adds the farm work link when one is set, runs the
        /// section-skinning job and reports progress. The caller owns ecb, so every command
        /// recorded here is still pending when the game state update runs.
        /// </summary>
        private void BuildConstructions(EntityCommandBuffer ecb)
        {
            var maxResult = _wallMergeQuery.CalculateEntityCount();
            // The set shares one capacity with the wall merge query's entity count and is passed
            // to the build job alongside the sorted entities.
            var processedWalls = new NativeParallelHashSet<Entity>(maxResult, Allocator.TempJob);
            var entities = _buildConstructionQuery.ToEntityArray(Allocator.TempJob);

            //sort by data rule
            var handle = entities.SortJob(new ConstructionComparer(this)).Schedule(new JobHandle());
            // The sort is scheduled as a job and must complete before the build job reads the
            // array.
            handle.Complete();

            BuildConstructionJob.GetJob(this, entities, processedWalls, ecb).Run(entities.Length);

            if ((int)_modeType == (byte)ConstructionModeType.Farm && _workLinkEntity != Entity.Null)
            {
                // A NaN point is passed with the work link target.
                ecb.AddComponent(_constructionEntity, new WorkTargetLink { Value = _workLinkEntity, Point = new float2(float.NaN) });
            }

            ConstructionSystem_LambdaJob_1_Execute(ref ecb);

            processedWalls.Dispose();
            entities.Dispose();

            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Progress);
        }
        /// <summary>
        /// Resets _workLinkEntity to Entity.Null, so BuildConstructions adds no WorkTargetLink
        /// until a new entity is set.
        /// </summary>
        private void UpdateWorkLinks(Entity e)
        {
            _workLinkEntity = Entity.Null;
        }
        /// <summary>
        /// Feeds tree-fading shaders the building's half-size in world units plus a margin, and its
        /// centre. Width and length swap for Left and Right orientations. For example, width 3,
        /// length 5, cellSize 2, margin 0.5, facing Left: extent (5,3), offsets 5.5 and 3.5.
        /// </summary>
        private void HideTrees(Entity e)
        {
            var building = EntityManager.GetComponentData<BuildingBase>(e).value.Value;
            var orientation = EntityManager.GetComponentData<Orientation>(e).value;
            var center = EntityManager.GetComponentData<Translation>(e).Value;
            var extent = new float2(building.width, building.length);

            if (orientation is OrientationType.Right or OrientationType.Left)
                extent = extent.yx;

            var globalSettings = GetSingleton<CurrentSettingsSingleton>().globalSettings;
            var missionDifficultyConfiguration = GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration;

            var offset = (extent / 2f) * missionDifficultyConfiguration.mapGenerator.data.common.cellSize + globalSettings.data.additionalTreesFadingOffset;
            Shader.SetGlobalFloat(BuildOffsetW, offset.x);
            Shader.SetGlobalFloat(BuildOffsetL, offset.y);

            Shader.SetGlobalVector(CursorWorldPosition, (Vector3)center);
        }
        /// <summary>
        /// Records commands for every entity carrying either CurrentBuildingForConstruction or
        /// CurrentFarmFieldForConstruction.
        /// </summary>
        private void DestroyConstructions(EntityCommandBuffer ecb)
        {
            ConstructionSystem_LambdaJob_2_Execute(ref ecb);
        }

        /// <summary>
        /// The first two queries share one filter, entities with both SectionBuilding and
        /// SectionSkinning. The third matches entities with either current-construction component.
        /// </summary>
        private EntityQuery ConstructionSystem_LambdaJob_0_Query;
        private EntityQuery ConstructionSystem_LambdaJob_1_Query;
        private EntityQuery ConstructionSystem_LambdaJob_2_Query;
        private EntityQuery __query_3;
        private EntityQuery __query_6;
        private EntityQuery __query_7;
        /// <summary>
        /// Read-only type handles that must be refreshed with Update before each job run.
        /// </summary>
        private ComponentTypeHandle<SectionBuilding> __Components_SectionBuilding_RO_ComponentTypeHandle;
        private ComponentTypeHandle<SectionSkinning> __Components_RawComponents_SectionSkinning_RO_ComponentTypeHandle;

        /// <summary>
        /// Builds the entity queries and read-only type handles once, when the system is created,
        /// so the Execute helpers below can reuse them.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            ConstructionSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<SectionBuilding>(), ComponentType.ReadOnly<SectionSkinning>() }
            });
            ConstructionSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<SectionBuilding>(), ComponentType.ReadOnly<SectionSkinning>() }
            });
            ConstructionSystem_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[] { ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<CurrentFarmFieldForConstruction>() }
            });
            __query_3 = GetEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadWrite<CurrentConstructionSingleton>() } });
            __query_6 = GetEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<ConstructionMoveCommand>() } });
            __query_7 = GetEntityQuery(new EntityQueryDesc { All = new[] { ComponentType.ReadOnly<ConstructionRotateCommand>() } });
            __Components_SectionBuilding_RO_ComponentTypeHandle = GetComponentTypeHandle<SectionBuilding>(true);
            __Components_RawComponents_SectionSkinning_RO_ComponentTypeHandle = GetComponentTypeHandle<SectionSkinning>(true);
        }

        /// <summary>
        /// Runs the SectionBuilding and SectionSkinning batch job on the main thread. It refreshes
        /// the type handles, completes pending dependencies, and picks the Burst function pointer
        /// when the job compiler is enabled, otherwise the managed one. The job holds a copy of
        /// ecb, so that copy is written back through the ref parameter.
        /// </summary>
        private void ConstructionSystem_LambdaJob_0_Execute(ref EntityCommandBuffer ecb)
        {
            __Components_SectionBuilding_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_SectionSkinning_RO_ComponentTypeHandle.Update(this);
            var ConstructionSystem_LambdaJob_0_Job = new ConstructionSystem_LambdaJob_0_Job {
                ecb = ecb,
                __eTypeHandle = GetEntityTypeHandle(), 
                __sectionBuildingTypeHandle = __Components_SectionBuilding_RO_ComponentTypeHandle, 
                __skinningTypeHandle = __Components_RawComponents_SectionSkinning_RO_ComponentTypeHandle, 
                __Unity_Entities_Disabled_FromEntity = GetComponentDataFromEntity<Disabled>(true), 
            }; 
            CompleteDependency();
            var ptr = JobsUtility.JobCompilerEnabled
                        ? ConstructionSystem_LambdaJob_0_Job.FunctionPtrFieldBurst
                        : ConstructionSystem_LambdaJob_0_Job.FunctionPtrFieldNoBurst;
            InternalCompilerInterface.UnsafeRunJobEntityBatch(ref ConstructionSystem_LambdaJob_0_Job, ConstructionSystem_LambdaJob_0_Query, ptr); 
            ecb = ConstructionSystem_LambdaJob_0_Job.ecb;
        }
        /// <summary>
        /// Same pattern as above for the section-skinning query, with only the entity handle and
        /// the buffer passed in, and the buffer copied back afterwards.
        /// </summary>
        private void ConstructionSystem_LambdaJob_1_Execute(ref EntityCommandBuffer ecb)
        {
            var ConstructionSystem_LambdaJob_1_Job = new ConstructionSystem_LambdaJob_1_Job {
                ecb = ecb,
                __eTypeHandle = GetEntityTypeHandle(), 
            }; 
            CompleteDependency();
            var ptr = JobsUtility.JobCompilerEnabled
                        ? ConstructionSystem_LambdaJob_1_Job.FunctionPtrFieldBurst
                        : ConstructionSystem_LambdaJob_1_Job.FunctionPtrFieldNoBurst;
            InternalCompilerInterface.UnsafeRunJobEntityBatch(ref ConstructionSystem_LambdaJob_1_Job, ConstructionSystem_LambdaJob_1_Query, ptr); 
            ecb = ConstructionSystem_LambdaJob_1_Job.ecb;
        }
        /// <summary>
        /// Same pattern for the query matching either current-construction component, used by
        /// DestroyConstructions.
        /// </summary>
        private void ConstructionSystem_LambdaJob_2_Execute(ref EntityCommandBuffer ecb)
        {
            var ConstructionSystem_LambdaJob_2_Job = new ConstructionSystem_LambdaJob_2_Job {
                ecb = ecb,
                __eTypeHandle = GetEntityTypeHandle(), 
            }; 
            CompleteDependency();
            var ptr = JobsUtility.JobCompilerEnabled
                        ? ConstructionSystem_LambdaJob_2_Job.FunctionPtrFieldBurst
                        : ConstructionSystem_LambdaJob_2_Job.FunctionPtrFieldNoBurst;
            InternalCompilerInterface.UnsafeRunJobEntityBatch(ref ConstructionSystem_LambdaJob_2_Job, ConstructionSystem_LambdaJob_2_Query, ptr); 
            ecb = ConstructionSystem_LambdaJob_2_Job.ecb;
        }
        /// <summary>
        /// Runs a single job once on the main thread after completing dependencies, with lookups
        /// for DelayedDestroy and SectionBuilding. All four ref arguments are copied into the job
        /// and then copied back, so any change the job made to them reaches the caller.
        /// </summary>
        private void ConstructionSystem_LambdaJob_3_Execute(ref int4 localBound, ref EntityCommandBuffer commandBuffer, ref NativeIndexedList<Entity> buildingCache, ref NativeUniformBoundLayout buildingUniformLayout)
        {
            var ConstructionSystem_LambdaJob_3_Job = new ConstructionSystem_LambdaJob_3_Job {
                localBound = localBound, 
                commandBuffer = commandBuffer, 
                buildingCache = buildingCache, 
                buildingUniformLayout = buildingUniformLayout, 
                __Components_RawComponents_DelayedDestroy_FromEntity = GetComponentDataFromEntity<DelayedDestroy>(true), 
                __Components_SectionBuilding_FromEntity = GetComponentDataFromEntity<SectionBuilding>(true), 
            }; 
            CompleteDependency();
            var ptr = JobsUtility.JobCompilerEnabled
                        ? ConstructionSystem_LambdaJob_3_Job.FunctionPtrFieldBurst
                        : ConstructionSystem_LambdaJob_3_Job.FunctionPtrFieldNoBurst;
            InternalCompilerInterface.UnsafeRunIJob(ref ConstructionSystem_LambdaJob_3_Job, ptr); 
            localBound = ConstructionSystem_LambdaJob_3_Job.localBound;
            commandBuffer = ConstructionSystem_LambdaJob_3_Job.commandBuffer;
            buildingCache = ConstructionSystem_LambdaJob_3_Job.buildingCache;
            buildingUniformLayout = ConstructionSystem_LambdaJob_3_Job.buildingUniformLayout;
        }
    }
}
