/*
 * Handles construction-mode player commands: moving, rotating and confirming a preview building
 * entity, plus entering and leaving build mode. InitializeConstruction chooses a mode from the
 * prefab's components, spawns the preview and checks whether resources cover its price. Each
 * Process*Command method reads its singleton command entity and returns true only when it changed
 * the preview or finished a build. The methods share _modeType, _constructionEntity,
 * _currentLocalPosition, _currentLocalBound and _sectionBuildData. Section buildings take several
 * clicks: the first fixes a start, later clicks fix segment ends, and a click without moving
 * commits everything through BuildSectionJob.
 */
using System;
using Audio;
using Components;
using Components.Commands;
using Components.Commands.ConstructionCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using UI;
using UI.New;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Turns the ground point under the cursor into a clamped local cell and moves the preview
        /// there. Returns false when there is no command, the point is outside the space, or the
        /// clamped cell equals the current one.
        /// </summary>
        private bool ProcessMoveCommand()
        {
            if (!HasSingleton<ConstructionMoveCommand>()) return false;

            var commandEntity = __query_6.GetSingletonEntity();
            var position = EntityManager.GetComponentData<CommandGroundPositionData>(commandEntity).value;
            if (!_space.IsInSpace(position))
                return false;
            var newLocalPosition = _space.WorldToLocal(position);
            var map = this.GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.mapGenerator.data.common;
            var nonBuildBufferCellsSize = (float2) map.nonBuildBufferCellsSize;
            var playableMapSize = (float2) map.playableMapSize;
            // Margins as (low x, low y, high x, high y). Section mode keeps this one-cell
            // footprint: no low margin and one cell of high margin.
            var constructionBound = new float4(0, 0, 1, 1);

            if (_modeType != ConstructionModeType.Section)
            {
                var building = EntityManager.GetComponentData<BuildingBase>(_constructionEntity).value.Value;
                var halfSize = new float2(building.length, building.width) * 0.5f;
                // Example: length 3, width 2 gives halfSize (1.5, 1) and bound (1, 1, 2, 1). With
                // a buffer of 2 and a playable size of 100, x is clamped to 3..96 and y to 3..97.
                constructionBound = new float4(math.floor(halfSize), math.ceil(halfSize));
                
                var orientationType = EntityManager.GetComponentData<Orientation>(_constructionEntity).value;
                // The yxwz swizzle swaps the x and y parts of both margins, so a rotated footprint
                // is clamped on the correct axes.
                if (orientationType == OrientationType.Left || orientationType == OrientationType.Bottom)
                    constructionBound = constructionBound.yxwz;
            }

            newLocalPosition = (int2) math.clamp((float2) newLocalPosition, nonBuildBufferCellsSize + constructionBound.xy,
                playableMapSize - nonBuildBufferCellsSize - constructionBound.zw);
            if (math.all(newLocalPosition == _currentLocalPosition))
                return false;

            // A draw command received in Traps mode starts a drag. The drawer is reset at the
            // previous cell centre and then moved to the new cell, so the drag begins where the
            // preview was.
            if (_modeType == ConstructionModeType.Traps && HasSingleton<ConstructionDrawCommand>())
            {
                _modeType = ConstructionModeType.TrapsDraw;
                _drawTrapsMode.Reset(_space.LocalToWorldCenter(_currentLocalPosition));
                MoveTrapsBuilding(_space.LocalToWorldCenter(newLocalPosition));
            }

            // The mode-specific moves below read _currentLocalPosition, so it must be updated
            // first.
            _currentLocalPosition = newLocalPosition;

            if (_modeType == ConstructionModeType.PlacementCells)
            {
                // A successful snap to a placement cell ends the move. If no placement is found,
                // the preview falls through to plain grid snapping in the default branch.
                if (SnapBuildingToClosestPlacement())
                    return true;
            }

            switch (_modeType)
            {
                case ConstructionModeType.Section:
                    MoveSectionBuilding(_space.LocalToWorldCenter(_currentLocalPosition));
                    break;
                case ConstructionModeType.TrapsDraw:
                    MoveTrapsBuilding(_space.LocalToWorldCenter(newLocalPosition));
                    break;
                default:
                    StickToCellGrid(_constructionEntity, _space.LocalToWorldCenter(_currentLocalPosition).ToF3());
                    break;
            }

            return true;
        }

        /// <summary>
        /// Rotates the preview one step. Section mode ignores rotation. In PlacementCells mode a
        /// successful snap returns before any rotation is applied.
        /// </summary>
        private bool ProcessRotateCommand()
        {
            if (_modeType == ConstructionModeType.Section || !HasSingleton<ConstructionRotateCommand>())
                return false;

            if (_modeType == ConstructionModeType.PlacementCells)
            {
                if (SnapBuildingToClosestPlacement())
                    return true;
            }

            var commandEntity = __query_7.GetSingletonEntity();
            // A parameter of 0 means rotate left. Any other value rotates right.
            var isRotateLeft = EntityManager.GetComponentData<CommandParameterData>(commandEntity).parameter == 0;
            var orientationType = EntityManager.GetComponentData<Orientation>(_constructionEntity).value;
            orientationType.Rotate(isRotateLeft);
            EntityManager.SetComponentData(_constructionEntity, new Orientation {value = orientationType});
            EntityManager.SetComponentData(_constructionEntity, new Rotation {Value = Constants.Rotations[(byte)orientationType]});
            // The preview is re-snapped after rotating because the footprint and
            // _currentLocalBound depend on orientation.
            StickToCellGrid(_constructionEntity, _space.LocalToWorldCenter(_currentLocalPosition).ToF3());
            return true;
        }

        /// <summary>
        /// Confirms placement. Returns true only when a normal build goes through; warnings and
        /// intermediate clicks (farm fields, section points) return false. TrapsDraw mode never
        /// builds here.
        /// </summary>
        private bool ProcessBuildCommand(bool freeConstructionAndTrain)
        {
            if (_modeType == ConstructionModeType.TrapsDraw) return false;
            if (!HasSingleton<ConstructionBuildCommand>()) return false;

            if (_modeType == ConstructionModeType.Section)
                return BuildSectionBuilding();

            if (!_constructionIsAllowed.Value)
            {
                UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("message_build_not_allowed"));
                return false;
            }

            if (!_resourceEnough.Value)
            {
                // In Farm mode the price shown comes from the farm entity, not from the current
                // field preview.
                var targetEntity = _modeType == ConstructionModeType.Farm ? _constructionFarmEntity : _constructionEntity;
                var price = GetComponent<PriceBase>(targetEntity).Value(freeConstructionAndTrain);
                UIViewManager.ShowPriceWarnings(price);
                return false;
            }

            // The first click places the farm itself; InitializeConstruction made
            // _constructionFarmEntity equal _constructionEntity, so nothing is linked. Later
            // clicks attach the current field preview to the farm. The buffer is fetched again
            // because AddComponentData is a structural change that invalidates the earlier
            // DynamicBuffer handle.
            if (_modeType == ConstructionModeType.Farm)
            {
                EntityManager.AddComponentData(EntityManager.CreateEntity(),
                    new PlayActionAudioTask {audioActionAudioType = ActionAudioEventType.SmallBuild});
                var farmFieldsBuffer = EntityManager.GetBuffer<FarmFieldElement>(_constructionFarmEntity);
                if (_constructionFarmEntity != _constructionEntity)
                {
                    farmFieldsBuffer.Add(new FarmFieldElement {farmField = _constructionEntity});
                    EntityManager.AddComponentData(_constructionEntity, new FarmField {farm = _constructionFarmEntity});
                    farmFieldsBuffer = EntityManager.GetBuffer<FarmFieldElement>(_constructionFarmEntity);
                }

                // Below five fields, a new field preview is spawned and the click returns false so
                // placement continues. Example: after the farm the buffer holds 0 and a field
                // spawns; once the fifth field is added the length is 5 and the method returns
                // true.
                if (farmFieldsBuffer.Length < 5)
                {
                    var farm = EntityManager.GetComponentData<Farm>(_constructionFarmEntity);
                    var prefabEntity = this.GetSingleton<PrefabsMapSingleton>().prefabsMap[farm.farmFieldObjectIdValue.Value];
                    InstantiateConstruction(prefabEntity, EntityManager.GetComponentData<Orientation>(_constructionEntity).value);
                    EntityManager.AddComponent<CurrentFarmFieldForConstruction>(_constructionEntity);
                    return false;
                }
            }
            else if (_modeType == ConstructionModeType.Tower)
            {
                // Tower placement queues removal of wall sections under the tower's current bound.
                // The queue is applied at once and its buffer disposed.
                var buildCommandBuffer = new EntityCommandBuffer(Allocator.TempJob);
                if (_modeType == ConstructionModeType.Tower) SetWallsToRemove(_currentLocalBound, buildCommandBuffer);
                buildCommandBuffer.Playback(EntityManager);
                buildCommandBuffer.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Picks the construction mode from the prefab's components, spawns the preview and
        /// evaluates its price. The checks run in order, so a prefab matching several tags takes
        /// the first mode that matches. Free construction applies only in a Sandbox mission whose
        /// override enables that cheat.
        /// </summary>
        private void InitializeConstruction(OrientationType orientationType = OrientationType.Bottom)
        {
            // Jobs writing the global map must finish before its container is read on the main
            // thread.
            this.CompleteDependencies<GlobalMapFriendlySingleton>();
            var mapContainer = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
            var map = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var prefab = map[_buildingObjectId];

            var building = GetComponent<BuildingBase>(prefab);
            var buildingData = building.value.Value;
            var settings = this.GetSingleton<CurrentSettingsSingleton>();
            var isSandbox = settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox;
            var freeConstructionAndTrain = isSandbox &&
                                           settings.sandboxOverride.HasValue &&
                                           settings.sandboxOverride.Value.cheats.freeConstructionAndTrain;
            if (mapContainer.HasPlacementForObjectId(_buildingObjectId) || HasComponent<SoulMine>(prefab))
                _modeType = ConstructionModeType.PlacementCells;
            else if (HasComponent<Farm>(prefab))
                _modeType = ConstructionModeType.Farm;
            else if (HasComponent<TrapTag>(prefab))
                _modeType = ConstructionModeType.Traps;
            else if (HasComponent<SectionBuilding>(prefab))
                _modeType = ConstructionModeType.Section;
            else if (HasComponent<WallMerge>(prefab))
                _modeType = ConstructionModeType.Tower;
            else if (buildingData.HasPlacementRestriction) _modeType = ConstructionModeType.RestrictedPlacement;
            else _modeType = ConstructionModeType.Single;

            InstantiateConstruction(prefab, orientationType);
            // A fresh resource tracker is built with the current unemployed citizen count, then
            // compared with the preview's price.
            _currentResources =
                new ResourcesChangeTracker(this, _unemployedCitizensQuery.CalculateEntityCount());

            var price = EntityManager.GetComponentData<PriceBase>(_constructionEntity).Value(freeConstructionAndTrain);
            _resourceEnough.Value = _currentResources.Enough(price);

            switch (_modeType)
            {
                case ConstructionModeType.Farm:
                    // In Farm mode the first preview is the farm itself and gets the buffer that
                    // later collects its fields.
                    EntityManager.AddBuffer<FarmFieldElement>(_constructionEntity);
                    _constructionFarmEntity = _constructionEntity;
                    break;
                case ConstructionModeType.Section:
                {
                    // UpgradePrice is this price minus the price of the prefab whose next level is
                    // this building. OverridePrice is this price minus the price of the level
                    // before that one. Example: levels A→B→C priced 10, 25 and 45, building C:
                    // UpgradePrice 20, OverridePrice 35.
                    _sectionBuildData.SectionIndex = 0;
                    _sectionBuildData.Price = EntityManager.GetComponentData<PriceBase>(_constructionEntity)
                        .Value(freeConstructionAndTrain);
                    _sectionBuildData.SectionItemsObjectIds = EntityManager.GetComponentData<SectionBuilding>(_constructionEntity).Blob.Value;
                    var allPrefabs = this.GetSingleton<PrefabsMapSingleton>().prefabsMap.GetValueArray(Allocator.Temp);

                    // The first prefab that matches wins. If none matches, prevObjectId stays -1,
                    // the second search is skipped and both derived prices keep their earlier
                    // values.
                    var prevObjectId = -1;
                    for (var i = 0; i < allPrefabs.Length; i++)
                    {
                        var e = allPrefabs[i];
                        if (!EntityManager.HasComponent<NextLevelBase>(e)) continue;

                        var nextLevelData = EntityManager.GetComponentData<NextLevelBase>(e);
                        var nextObjectId = nextLevelData.value.Value.objectId;
                        if (_buildingObjectId != nextObjectId) continue;

                        _sectionBuildData.UpgradePrice = _sectionBuildData.Price -
                                                         EntityManager.GetComponentData<PriceBase>(e)
                                                             .Value(freeConstructionAndTrain);
                        prevObjectId = EntityManager.GetComponentData<ObjectId>(e).value;
                        break;
                    }

                    if (prevObjectId >= 0)
                    {
                        for (var i = 0; i < allPrefabs.Length; i++)
                        {
                            var e = allPrefabs[i];
                            if (!EntityManager.HasComponent<NextLevelBase>(e)) continue;

                            var nextLevelData = EntityManager.GetComponentData<NextLevelBase>(e);
                            var nextObjectId = nextLevelData.value.Value.objectId;
                            if (prevObjectId != nextObjectId) continue;

                            _sectionBuildData.OverridePrice = _sectionBuildData.Price -
                                                              EntityManager.GetComponentData<PriceBase>(e)
                                                                  .Value(freeConstructionAndTrain);
                            break;
                        }
                    }

                    allPrefabs.Dispose();

                    // Seeds the section data with one item at the current cell: position slot 0, a
                    // cache entry, a single-cell bound whose min and max are both the cell, and a
                    // count of one at that cell's index.
                    var translation = EntityManager.GetComponentData<Translation>(_constructionEntity);
                    _sectionBuildData.SectionItems.Add(new SectionItem {uniformPosition = _currentLocalPosition});
                    _sectionBuildData.SectionPositionMap[0] = translation.Value;
                    var cacheIndex = _sectionBuildData.SectionUniformCache.Add(_constructionEntity);
                    var boundIndex = _space.LocalToIndex(_currentLocalPosition);
                    _sectionBuildData.SectionUniformBoundLayout.Add(cacheIndex, new int4(_currentLocalPosition, _currentLocalPosition));
                    _sectionBuildData.SectionItemCounter.Increment(boundIndex);
                    break;
                }
            }

            // Colors the preview for the current allowed state, then publishes the cell overlay
            // flags and the allowed flag to GameState.
            SetBuildingColorJob.Run(this);
            GameState.ConstructionOverlayCellType = _cellFlags;
            GameState.ShowNotAllowed = true;
            GameState.ConstructionAllowed = _constructionIsAllowed.Value;
        }
        
        /// <summary>
        /// Resets build-mode state. ObjectId -1 in the singleton and -1 in both shader offsets mark
        /// that no construction is active. An overlay refresh is then requested.
        /// </summary>
        private void CancelBuildMode()
        {
            _hasDelayDiscardBuild = false;
            _buildingObjectId = -1;
            _constructionEntity = Entity.Null;
            _constructionFarmEntity = Entity.Null;
            _currentLocalPosition = _space.WorldToLocal(0);
            __query_3.SetSingleton(new CurrentConstructionSingleton {ObjectId = -1});
            Shader.SetGlobalFloat(BuildOffsetW, -1);
            Shader.SetGlobalFloat(BuildOffsetL, -1);
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Overlay);
        }

        /// <summary>
        /// Snaps an entity to the cell grid for its size and orientation, writes the snapped
        /// Translation, and recomputes _currentLocalBound from a TRS matrix with unit scale.
        /// Callers depend on that bound, for example the tower wall removal.
        /// </summary>
        private void StickToCellGrid(Entity e, float3 position)
        {
            var building = EntityManager.GetComponentData<BuildingBase>(e);
            var buildingData = building.value.Value;
            var orientationType = EntityManager.GetComponentData<Orientation>(e).value;
            this.CompleteDependencies<GlobalMapFriendlySingleton>();
            var mapContainer = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
            mapContainer.StickToCellGrid(ref position, buildingData.width, buildingData.length, orientationType);
            EntityManager.SetComponentData(e, new Translation {Value = position});
            var translation = EntityManager.GetComponentData<Translation>(e);
            var rotation = EntityManager.GetComponentData<Rotation>(e);
            var m1 = float4x4.TRS(translation.Value, rotation.Value, 1);
            _currentLocalBound = _space.WorldToLocalBound(m1, buildingData);
        }

        /// <summary>
        /// Replaces _constructionEntity with a new instance of the prefab, tags it as the
        /// construction preview, sets its orientation and rotation, runs the creation step at once
        /// and snaps it to the grid.
        /// </summary>
        private void InstantiateConstruction(Entity prefab, OrientationType orientationType)
        {
            _constructionEntity = EntityManager.Instantiate(prefab);
            EntityManager.AddComponentData(_constructionEntity,
                new CurrentBuildingForConstruction {orderIndex = 0});
            EntityManager.AddComponent<ApplyCreateConstruction>(_constructionEntity);
            EntityManager.SetComponentData(_constructionEntity, new Orientation {value = orientationType});
            EntityManager.SetComponentData(_constructionEntity, new Rotation {Value = _rotationMap[(byte)orientationType]});
            ApplyCreateConstruction();
            StickToCellGrid(_constructionEntity, _space.LocalToWorldCenter(_currentLocalPosition).ToF3());
        }

        /// <summary>
        /// Queues a destroy request for every wall section building inside the given local bound.
        /// </summary>
        private void SetWallsToRemove(int4 localBound, EntityCommandBuffer commandBuffer)
        {
            var cache = this.GetSingleton<BuildingCacheSingleton>().Container.Cache;
            var boundLayout = this.GetSingleton<BuildingCacheSingleton>().Container.BoundLayout;

            // Runs the lambda body directly on the calling thread. It only queues into
            // commandBuffer, so the caller must play back the buffer.
            ConstructionSystem_LambdaJob_3_Execute(ref localBound, ref commandBuffer, ref cache, ref boundLayout);
        }

        /// <summary>
        /// Records the current segment's end point and clears the cells marked by the previous
        /// preview. It then rebuilds the section items, either as one item for the first point or
        /// from the offset between this end and the previous one.
        /// </summary>
        private void MoveSectionBuilding(float2 position)
        {
            var sectionIndex = _sectionBuildData.SectionIndex;
            _sectionBuildData.SectionPositionMap[sectionIndex] = new float3(position.x, 0, position.y);

            ClearSection();

            if (sectionIndex == 0)
            {
                _sectionBuildData.SectionItems.Add(new SectionItem {uniformPosition = _currentLocalPosition});
                var boundIndex = _space.LocalToIndex(_currentLocalPosition);
                // For the first point the counter is reset to a single item at the cursor. That
                // cell and its four neighbours are queued for update so their links are
                // recomputed.
                _sectionBuildData.SectionItemCounter.Clear();
                _sectionBuildData.SectionItemCounter.Set(boundIndex, 1);

                var updateIndexes = _sectionBuildData.UpdateIndexes;
                AddToUpdate(updateIndexes, _space, _currentLocalPosition);
                AddToUpdate(updateIndexes, _space, UtilityMethods.Left(_currentLocalPosition));
                AddToUpdate(updateIndexes, _space, UtilityMethods.Right(_currentLocalPosition));
                AddToUpdate(updateIndexes, _space, UtilityMethods.Top(_currentLocalPosition));
                AddToUpdate(updateIndexes, _space, UtilityMethods.Bottom(_currentLocalPosition));
            }
            else
            {
                // For later segments the job works from the xz offset between the previous and
                // current end points. It is completed at once because UpdateSectionItems reads its
                // results.
                new UpdateSectionsItemsIndexesJob
                {
                    space = _space,
                    positionChange = _sectionBuildData.SectionPositionMap[sectionIndex].xz -
                                     _sectionBuildData.SectionPositionMap[sectionIndex - 1].xz,
                    lastSectionIndex = _sectionBuildData.SectionIndex,
                    sectionItems = _sectionBuildData.SectionItems,
                    sectionItemCounter = _sectionBuildData.SectionItemCounter,
                    updateIndexes = _sectionBuildData.UpdateIndexes
                }.Schedule().Complete();
            }

            UpdateSectionItems();
        }

        /// <summary>
        /// Moves the trap drag to a new ground point. The cell flags are rebuilt from scratch:
        /// pending writes to the building cache are completed, the fog job runs over every cell in
        /// batches of 64, and the allowed cells are filled before the move is applied.
        /// </summary>
        private void MoveTrapsBuilding(float2 groundPosition)
        {
            _drawTrapsMode.UpdateMove(groundPosition);
            _cellFlags.Clear();
            this.CompleteWriteDependencies<BuildingCacheSingleton>();
            FillFogCellJob.GetJob(this).ScheduleParallel(_space.Length, 64, default).Complete();
            _drawTrapsMode.FillAllowedCell();
            _drawTrapsMode.ApplyMove();
            ApplyCreateConstruction();
            StickToCellGrid(_constructionEntity, _space.LocalToWorldCenter(_currentLocalPosition).ToF3());
        }

        /// <summary>
        /// Clears the construction cells from the current section preview. It is completed
        /// synchronously so callers can rebuild at once.
        /// </summary>
        private void ClearSection()
        {
            new ClearSectionConstructionCellsJob
            {
                space = _space,
                lastSectionIndex = _sectionBuildData.SectionIndex,
                sectionItems = _sectionBuildData.SectionItems,
                sectionItemCounter = _sectionBuildData.SectionItemCounter,
                updateIndexes = _sectionBuildData.UpdateIndexes
            }.Schedule().Complete();
        }

        /// <summary>
        /// Each click advances a section build. The first click checks the start cell and fixes it.
        /// A click away from the previous point fixes a segment end and starts a new segment there.
        /// A click on the same point commits. Example: click at A (index 1, slot 1 = A), move to B,
        /// click (B ≠ A, index 2), click again without moving (slot 2 == slot 1) to commit.
        /// </summary>
        private bool BuildSectionBuilding()
        {
            var sectionIndex = _sectionBuildData.SectionIndex;
            var sectionPosition = _sectionBuildData.SectionPositionMap[sectionIndex];

            if (sectionIndex == 0)
            {
                var position = _space.WorldToLocal(sectionPosition.xz);
                var index = _space.LocalToIndex(position);
                // The start cell must carry the CanPlaceReserved flag, or a warning is shown.
                if (!_cellFlags.HasFlag(index, ConstructionCellType.CanPlaceReserved))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("message_build_not_allowed"));
                    return false;
                }

                _sectionBuildData.SectionPositionMap[_sectionBuildData.SectionIndex] = sectionPosition;
                _sectionBuildData.SectionIndex = _sectionBuildData.SectionIndex + 1;
                // The new segment starts at the fixed point, so until the cursor moves its end
                // equals its start.
                _sectionBuildData.SectionPositionMap[_sectionBuildData.SectionIndex] = sectionPosition;
                return false;
            }

            if (math.any(sectionPosition != _sectionBuildData.SectionPositionMap[sectionIndex - 1]))
            {
                _sectionBuildData.SectionIndex = _sectionBuildData.SectionIndex + 1;
                _sectionBuildData.SectionPositionMap[_sectionBuildData.SectionIndex] = sectionPosition;
                return false;
            }

            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Buildings);
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Overlay);

            //update section items cells
            UpdateSectionItemsCells();

            // The tracker is wrapped in a NativeReference so BuildSectionJob can spend from it.
            // The updated value is copied back after Complete.
            var currentResourcesRef = new NativeReference<ResourcesChangeTracker>(Allocator.TempJob)
                {Value = _currentResources};
            var container = this.GetSingleton<BuildingCacheSingleton>().Container;
            var space = _space;
            var cellFlags = _cellFlags;
            var price = _sectionBuildData.Price;
            var upgradePrice = _sectionBuildData.UpgradePrice;
            var priceOverride = _sectionBuildData.OverridePrice;
            var sectionItemsObjectIds = _sectionBuildData.SectionItemsObjectIds;
            var cache = container.Cache;
            var boundLayout = container.BoundLayout;
            var sectionItems = _sectionBuildData.SectionItems;
            var updateIndexes = _sectionBuildData.UpdateIndexes;
            var job = new BuildSectionJob
            {
                currentResources = currentResourcesRef,
                space = space,
                cellFlags = cellFlags,
                price = price,
                upgradePrice = upgradePrice,
                priceOverride = priceOverride,
                sectionItemsObjectIds = sectionItemsObjectIds,
                cache = cache,
                boundLayout = boundLayout,
                nextLevelBaseData = GetComponentDataFromEntity<NextLevelBase>(true),
                sectionItems = sectionItems,
                updateIndexes = updateIndexes
            };
            job.Schedule().Complete();
            _currentResources = currentResourcesRef.Value;
            UpdateSectionItems();
            var cb = new EntityCommandBuffer(Allocator.TempJob);
            // The resource changes are turned into entity commands and played back right away.
            ResourceUtility.RunUpdateResource(this, currentResourcesRef, cb);
            cb.Playback(EntityManager);
            cb.Dispose();
            currentResourcesRef.Dispose();

            // Section state is reset so the next placement starts again at index 0 with no items.
            _sectionBuildData.SectionIndex = 0;
            _sectionBuildData.SectionItemCounter.Clear();
            _sectionBuildData.SectionUniformCache.Clear();
            _sectionBuildData.SectionUniformCache.Clear();
            _sectionBuildData.SectionUniformBoundLayout.Clear();
            _sectionBuildData.SectionItems.Clear();

            return true;
        }
    }
}
