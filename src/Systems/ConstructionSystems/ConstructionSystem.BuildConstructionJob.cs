/*
 * Three jobs nested in the construction system turn placement decisions into entity changes.
 * BuildConstructionJob visits each placed construction entity. It marks its footprint cells as not
 * walkable, computes its bounds, gives it work and health data, queues it, and links it to
 * neighbouring wall merges; when a section is placed onto an already selected section, it upgrades
 * that one instead. UpdateSectionViewJob visits grid cells popped from a stack and picks a section
 * shape from the flags of the four neighbours. From that shape it spawns, replaces or removes
 * preview constructions and skinning. Almost all entity changes go through an EntityCommandBuffer
 * and only take effect at playback, but the construction queue, the global cell map and the
 * preview cache are written directly.
 */
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Utility;
using Utility.EnumsStorage;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Audio;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.IndicatorsSystems;
using Utility.Jobs;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        private partial struct BuildConstructionJob : IJobFor
        {
            /// <summary>
            /// Reads the entity at `index` and works in a fixed order: sound, footprint flags, then
            /// the farm-field exit, then bounds, then the section-upgrade exit, then the normal
            /// construction path. Component lookups read the world as it was before this job, so
            /// commands queued earlier in the same run are not visible to later checks.
            /// </summary>
            public void Execute(int index)
            {
                Entity entity = _entities[index];

                float3 position = _translation[entity].Value;

                BuildingBase buildingBase = _buildingBase[entity];

                PlaySound(buildingBase);

                // Half extents in world units: the footprint in cells times UnitPerUnit, halved.
                // For example, width 3 with UnitPerUnit 2 gives halfWidth 3.
                float halfWidth = buildingBase.value.Value.width * _boundLayout.Space.UnitPerUnit / 2f;
                float halfLength = buildingBase.value.Value.length * _boundLayout.Space.UnitPerUnit / 2f;

                float2 halfSize = new float2(halfWidth, halfLength);

                quaternion rotation = _rotation[entity].Value;

                // Scale is 1 because the footprint size is carried separately in halfSize, so the
                // matrix only places and rotates the footprint.
                float4x4 ltwMatrix = float4x4.TRS(position, rotation, 1f);

                // SetComponent needs the component to exist when the buffer plays back, so the
                // construction start time is written only to entities that already carry
                // ConstructionTime.
                if (_constructionTime.HasComponent(entity))
                {
                    _ecb.SetComponent(entity, new ConstructionTime()
                    {
                        elapsed = _elapsedTime
                    });
                }

                // Runs before the farm-field exit, so farm fields also clear Walkable on the cells
                // they cover.
                SetGlobalFlags(ltwMatrix, halfSize);

                // Farm fields only refresh their linked entities and drop both placement markers.
                // They get no map bounds, work collector, queue entry or health change.
                if (_currentFarmFieldConstruction.HasComponent(entity))
                {
                    UpdateLinkedEntities(entity);

                    _ecb.RemoveComponent<CurrentFarmFieldForConstruction>(entity);
                    _ecb.RemoveComponent<CurrentBuildingForConstruction>(entity);
                    return;
                }

                // Map and projectile bounds are set for both the section path and the normal path
                // below.
                SetMapBounds(entity, buildingBase, ltwMatrix, halfSize);

                SetProjectileBounds(entity);

                // If a section building is placed outside section mode, Execute stops here and
                // adds no construction components to it.
                if (_sectionBuilding.HasComponent(entity))
                {
                    if (_modeType != ConstructionModeType.Section)
                        return;

                    var uniformSpace = _boundLayout.Space;
                    int uniformPosition = uniformSpace.WorldToIndex(position.xz);

                    // The cell under the building's centre must pass HasFlag for the combined
                    // Buildable and SectionMerge mask, or Execute stops without building.
                    if (!_cellFlags.HasFlag(uniformPosition,
                            ConstructionCellType.Buildable | ConstructionCellType.SectionMerge))
                        return;

                    // A Selected cell already holds a section building, found through the bound
                    // layout index into _cache. Placement then becomes an upgrade of that existing
                    // entity, and the new entity gets none of the components below.
                    if (_cellFlags.HasFlag(uniformPosition, ConstructionCellType.Selected))
                    {
                        var existing = _cache[_boundLayout[uniformPosition]];
                        var existingSectionNextLevelBase = _nextLevelBase[existing];
                        var objectId = existingSectionNextLevelBase.value.Value.objectId;

                        var existingBuildingEntity = _prefabMap[objectId];

                        // When the next level's object id has no section build data, the upgrade
                        // is pointed one step further, at the next level of that next-level
                        // prefab.
                        if (!_sectionBuildingData.Has(objectId))
                        {
                            _ecb.AddComponent(existing, new OverrideNextLevel()
                            {
                                objectId = _nextLevelBase[existingBuildingEntity].value.Value.objectId
                            });
                        }

                        var existingPrice = _priceBase[existing].Value(_freeConstructionAndTrain);
                        // Only the price difference between the next-level prefab and the current
                        // building becomes work. For example, 150 against 100 leaves 50 to
                        // convert.
                        var price = _priceBase[existingBuildingEntity].Value(_freeConstructionAndTrain) - existingPrice;
                        var additionalWorkAmount =
                            _buildResourcesCoefficients.GetTotalWorkAmountForPrice(price, false);

                        // With immediate construction, WorkAmountDone starts equal to
                        // WorkAmountRequired, so the upgrade begins already complete.
                        _ecb.AddComponent(existing, new ConstructionWorkCollector()
                        {
                            WorkAmountRequired = additionalWorkAmount,
                            WorkAmountDone = _immediateConstruction ? additionalWorkAmount : 0f,
                            ConstructionState = ConstructionState.NotStarted
                        });

                        // InUpgrade makes IsEnableObstacles report true for this building while it
                        // is being upgraded.
                        _ecb.AddComponent<InUpgrade>(existing);
                        _ecb.AddComponent<Progress>(existing);
                        // A new, otherwise empty entity carrying TriggerRadiusIndicatorBuilders
                        // acts as a one-off signal; one is created per upgrade or build.
                        _ecb.AddComponent<TriggerRadiusIndicatorBuilders>(_ecb.CreateEntity());

                        // The scaffold helper and the queue entry are only needed when builders
                        // must do the work.
                        if (!_immediateConstruction)
                        {
                            AddConstructionHelper(existing, _scaffoldArchetype);

                            // The queue buffer is written directly, not through the command
                            // buffer, so the entry exists as soon as this line runs.
                            var constructionQueue =
                                _constructionQueueBufferDataRW[_constructionQueueEntity];
                            constructionQueue.Add(existing);
                        }

                        return;
                    }
                }

                // Normal path for a fresh construction; immediate builds skip the queue entirely.
                if (!_immediateConstruction)
                {
                    var constructionQueue = _constructionQueueBufferDataRW[_constructionQueueEntity];
                    constructionQueue.Add(entity);
                }

                _ecb.AddComponent<TriggerRadiusIndicatorBuilders>(_ecb.CreateEntity());

                // Work for a new building comes from its full price, unlike the upgrade path,
                // which uses a difference.
                float workAmount = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(
                    _priceBase[entity].Value(_freeConstructionAndTrain),  false);

                _ecb.AddComponent(entity,
                    new ConstructionWorkCollector()
                    {
                        WorkAmountRequired = workAmount,
                        WorkAmountDone = _immediateConstruction ? workAmount : 0f,
                        ConstructionState = ConstructionState.NotStarted
                    });

                _ecb.AddComponent<InConstruction>(entity);
                _ecb.AddComponent<TriggerBarRefresh>(entity);
                _ecb.AddComponent<Progress>(entity);

                // Health starts at 1 for builds done by workers and at 900000 for immediate ones.
                _ecb.SetComponent(entity, new Health()
                {
                    currentHealth = _immediateConstruction ? 900000 : 1
                });

                // Removing the placement marker here ends the placement state for this entity. The
                // section-mode exit above returns before reaching it.
                _ecb.RemoveComponent<CurrentBuildingForConstruction>(entity);

                // Only entities with WallMerge queue a section re-skin check around their
                // position.
                UpdateSectionAround(entity, buildingBase, position);

                if (!_immediateConstruction)
                {
                    // New constructions get the pillar helper archetype, while upgrades use the
                    // scaffold archetype.
                    AddConstructionHelper(entity, _pillarArchetype);
                }

                // UpdateWallMerge runs before UpdateLinkedEntities; both queue commands on linked
                // and merge entities.
                UpdateWallMerge(entity);

                UpdateLinkedEntities(entity);
            }

            //------------------------------------------------------------------------
            //                          Sound
            //------------------------------------------------------------------------

            private void PlaySound(BuildingBase buildingBase)
            {
                var buildingSize = buildingBase.value.Value.size;

                // Any size outside the three listed values falls back to the small build sound.
                ActionAudioEventType audioType = buildingSize switch
                {
                    BuildingSize.Small => ActionAudioEventType.SmallBuild,
                    BuildingSize.Medium => ActionAudioEventType.MediumBuild,
                    BuildingSize.Large => ActionAudioEventType.BigBuild,
                    _ => ActionAudioEventType.SmallBuild
                };

                // The sound request is a new entity carrying PlayActionAudioTask, created once per
                // Execute call, including for farm fields.
                _ecb.AddComponent(_ecb.CreateEntity(), new PlayActionAudioTask()
                {
                    audioActionAudioType = audioType
                });
            }

            //------------------------------------------------------------------------
            //                          Settings
            //------------------------------------------------------------------------

            private void SetMapBounds(Entity e, BuildingBase buildingBase, float4x4 ltwMatrix, float2 halfSize)
            {
                // The offsets (-hx, -hz, hx, hz) are transformed by the matrix in XZ and reduced
                // to min and max. For example, with no rotation at (10, 4) and half size (3, 2), x
                // spans 7 to 13 and z spans 2 to 6.
                float4 minMax = UtilityMethods.MinMax(
                    UtilityMethods.FastMulXZ(ltwMatrix, new float4(-halfSize, halfSize)));

                // buildingBase is a local copy of the component, so the new bounds only reach the
                // entity through the SetComponent command below.
                buildingBase.currentMapWorldBounds = (int4) math.round(minMax);

                _ecb.SetComponent(e, buildingBase);
            }

            /// <summary>
            /// Turns off every linked projectile obstacle. Its ground box is recomputed from the
            /// LocalToWorld currently stored on the linked entity.
            /// </summary>
            private void SetProjectileBounds(Entity e)
            {
                if (!_linkedEntityGroup.HasComponent(e))
                    return;

                var linkedEntities = _linkedEntityGroup[e];

                for (int i = 0; i < linkedEntities.Length; i++)
                {
                    Entity linkedEntity = linkedEntities[i].Value;

                    if (!_projectileObstacleBase.HasComponent(linkedEntity))
                        continue;

                    var projectileObstacleBase = _projectileObstacleBase[linkedEntity];
                    projectileObstacleBase.enabled = false;
                    projectileObstacleBase.CalculateWorldSpaceGroundAABB(_localToWorld[linkedEntity].Value);

                    _ecb.SetComponent(linkedEntity, projectileObstacleBase);
                }
            }

            /// <summary>
            /// Walks every cell covered by the rotated footprint and clears Walkable in the global
            /// cell map. These writes go straight into _cellsMap, not through the command buffer.
            /// </summary>
            private void SetGlobalFlags(float4x4 ltw, float2 halfSize)
            {
                int4 localBounds = _boundLayout.Space.WorldToLocalBound(ltw, halfSize.x, halfSize.y);
                var iterator = new UniformSpaceIterator(localBounds);

                while (iterator.Next(out int2 localPosition))
                {
                    int uniformPosition = _boundLayout.Space.LocalToIndex(localPosition);
                    // The uniform cell index is mapped through _playableCellsIndexes before
                    // indexing _cellsMap, because the two use different indexing.
                    int playableIndex = _playableCellsIndexes[uniformPosition];
                    GlobalMapCellFlags flags = _cellsMap[playableIndex];

                    flags.UnsetBit(GlobalMapCellFlags.Walkable);

                    _cellsMap[playableIndex] = flags;
                }
            }

            private void AddConstructionHelper(Entity entity, EntityArchetype archetype)
            {
                ConstructionUtility.AddConstructionHelper(entity, archetype, _ecb);
            }

            /// <summary>
            /// Puts each linked entity into its under-construction state. Fill is reset to 0,
            /// HideBeforeBuild parts are shown, and HideWhileBuild parts are hidden. Navigation
            /// obstacles are turned off and collision obstacles back on through InternalDisable.
            /// </summary>
            private void UpdateLinkedEntities(Entity entity)
            {
                if (!_linkedEntityGroup.HasComponent(entity))
                    return;

                var linkedEntities = _linkedEntityGroup[entity];

                for (int i = 0; i < linkedEntities.Length; i++)
                {
                    Entity linkedEntity = linkedEntities[i].Value;

                    if (_fillable.HasComponent(linkedEntity))
                    {
                        _ecb.SetComponent(linkedEntity, new Fillable()
                        {
                            Value = 0f
                        });
                    }

                    if (_hideBeforeBuild.HasComponent(linkedEntity))
                    {
                        _ecb.RemoveComponent<Disabled>(linkedEntity);
                    }

                    if (_hideWhileBuild.HasComponent(linkedEntity))
                    {
                        _ecb.AddComponent<Disabled>(linkedEntity);
                    }

                    // Both InternalDisable checks read the state from before this job. An entity
                    // that is both a navigation and a collision obstacle with no InternalDisable
                    // therefore only gets the add, and one that already has it only gets the
                    // remove.
                    if (_navigationObstacleBase.HasComponent(linkedEntity) && !_internalDisable.HasComponent(linkedEntity))
                    {
                        _ecb.AddComponent<InternalDisable>(linkedEntity);
                    }

                    if (_collisionObstacleBase.HasComponent(linkedEntity) && _internalDisable.HasComponent(linkedEntity))
                    {
                        _ecb.RemoveComponent<InternalDisable>(linkedEntity);
                    }
                }
            }

            /// <summary>
            /// Sets the obstacles of a merge piece's linked entities on or off. When updateFill is
            /// true, their fill is also reset.
            /// </summary>
            private void UpdateMergeLinkedEntities(Entity entity, bool isEnableObstacles, bool updateFill = false)
            {
                if (!_linkedEntityGroup.HasComponent(entity))
                    return;

                var linkedEntities = _linkedEntityGroup[entity];

                for (int i = 0; i < linkedEntities.Length; i++)
                {
                    Entity linkedEntity = linkedEntities[i].Value;

                    // The fill reset comes before the navigation check, so it also applies to
                    // linked entities that are not navigation obstacles.
                    if (updateFill && _fillable.HasComponent(linkedEntity))
                    {
                        _ecb.SetComponent(linkedEntity, new Fillable()
                        {
                            Value = 0f
                        });
                    }

                    // Entities without NavigationObstacleBase are skipped entirely, even when they
                    // carry a projectile obstacle.
                    if (!_navigationObstacleBase.HasComponent(linkedEntity))
                        continue;

                    if (isEnableObstacles)
                    {
                        if (_internalDisable.HasComponent(linkedEntity))
                        {
                            _ecb.RemoveComponent<InternalDisable>(linkedEntity);
                        }
                    }
                    else
                    {
                        if (!_internalDisable.HasComponent(linkedEntity))
                        {
                            _ecb.AddComponent<InternalDisable>(linkedEntity);
                        }
                    }

                    if (_projectileObstacleBase.HasComponent(linkedEntity))
                    {
                        var projectileObstacleBase = _projectileObstacleBase[linkedEntity];
                        projectileObstacleBase.enabled = isEnableObstacles;

                        // The ground box is only recomputed when the obstacle is being enabled,
                        // since a disabled one is not used.
                        if (isEnableObstacles)
                        {
                            projectileObstacleBase.CalculateWorldSpaceGroundAABB(_localToWorld[linkedEntity].Value);
                        }

                        _ecb.SetComponent(linkedEntity, projectileObstacleBase);
                    }
                }
            }

            /// <summary>
            /// Each merge group on the new entity is mirrored onto its target, so both sides list
            /// the same merge piece.
            /// </summary>
            private void UpdateWallMerge(Entity entity)
            {
                if (!_wallMergeGroup.HasComponent(entity))
                    return;

                var mergeGroups = _wallMergeGroup[entity];

                for (int index = 0; index < mergeGroups.Length; index++)
                {
                    WallMergeGroup mergeGroup = mergeGroups[index];
                    Entity mergeTarget = mergeGroup.TargetEntity;

                    // _wallMergeHashSet stops a target that lacks the buffer from getting a second
                    // AddBuffer command when several groups point at it in the same run.
                    if (!_wallMergeGroup.HasComponent(mergeTarget) && !_wallMergeHashSet.Contains(mergeTarget))
                    {
                        _ecb.AddBuffer<WallMergeGroup>(mergeTarget);
                    }

                    _wallMergeHashSet.Add(mergeTarget);

                    // mergeGroup is a copy; pointing TargetEntity back at the new entity turns the
                    // appended record into the reverse link.
                    mergeGroup.TargetEntity = entity;

                    // For section buildings, the merge piece's obstacles follow the target's
                    // state. Otherwise the main merge piece has its obstacles turned off and its
                    // fill reset.
                    if (_sectionBuilding.HasComponent(entity))
                    {
                        UpdateMergeLinkedEntities(mergeGroup.MergeEntity, IsEnableObstacles(mergeTarget), false);
                    }
                    else
                    {
                        UpdateMergeLinkedEntities(mergeGroup.MergeEntity, false, true);

                        // The additional merge piece follows the target's state, and then the two
                        // pieces swap places in the record appended to the target.
                        if (mergeGroup.AdditionalMergeEntity != Entity.Null)
                        {
                            UpdateMergeLinkedEntities(mergeGroup.AdditionalMergeEntity,
                                IsEnableObstacles(mergeTarget), false);

                            (mergeGroup.MergeEntity, mergeGroup.AdditionalMergeEntity) =
                                (mergeGroup.AdditionalMergeEntity, mergeGroup.MergeEntity);
                        }
                    }

                    _ecb.AppendToBuffer(mergeTarget, mergeGroup);
                }
            }

            /// <summary>
            /// True when the entity is not under construction or is being upgraded. An entity under
            /// construction counts only once some work is done: WorkAmountDone 0 gives false, and
            /// 0.5 gives true.
            /// </summary>
            private bool IsEnableObstacles(Entity entity)
            {
                bool enable = !_inConstruction.HasComponent(entity) || _inUpgrade.HasComponent(entity);

                if (!enable && _constructionWorkCollector.HasComponent(entity))
                {
                    enable = _constructionWorkCollector[entity].WorkAmountDone > 0;
                }

                return enable;
            }

            //------------------------------------------------------------------------
            //                          Section
            //------------------------------------------------------------------------

            private void UpdateSectionAround(Entity entity, BuildingBase buildingBase, float3 translation)
            {
                // Only WallMerge buildings queue a task entity. It carries the centre in XZ, the
                // footprint in cells and the orientation, so sections around it can be re-skinned.
                if (!_wallMerge.HasComponent(entity))
                    return;

                var sectionSkinningTask = new CheckSectionSkinningTask()
                {
                    position = translation.xz,
                    buildingSize = new int2(buildingBase.value.Value.width,
                        buildingBase.value.Value.length),
                    orientation = _orientation[entity].value
                };

                _ecb.AddComponent(_ecb.CreateEntity(), sectionSkinningTask);
            }
        }
        
         /// <summary>
         /// Rebuilds the section view for one cell. It picks a shape from the four neighbours, then
         /// re-skins an existing building or replaces the preview construction on that cell.
         /// </summary>
         [BurstCompile]
        private struct UpdateSectionViewJob : IJobForStack<int>
        {
            [ReadOnly] private int _constructionObjectId;

            [ReadOnly] private NativeArray<SectionViewData> _signTypeMap;
            [ReadOnly] private NativeArray<quaternion> _rotationMap;
            /// <summary>
            /// _cache and _boundLayout map a uniform cell index to an existing building entity: the
            /// layout gives a position in the cache.
            /// </summary>
            [ReadOnly] private NativeIndexedList<Entity> _cache;
            [ReadOnly] private NativeUniformBoundLayout _boundLayout;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
            [ReadOnly] private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellType;

            [ReadOnly] private ComponentDataFromEntity<Disabled> _disabled;
            [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectId;
            [ReadOnly] private ComponentDataFromEntity<WallMerge> _wallMerge;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<SectionSkinning> _sectionSkinning;
            [ReadOnly] private ComponentDataFromEntity<Orientation> _orientation;
            [ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
            [ReadOnly] private BufferFromEntity<WallMergeGroup> _wallMergeGroup;

            /// <summary>
            /// _constructionCache and _constructionBoundLayout track preview constructions and are
            /// not read-only; DestroyConstruction removes entries from them directly.
            /// </summary>
            private NativeIndexedList<Entity> _constructionCache;
            private NativeUniformBoundLayout _constructionBoundLayout;
            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Must run on the main thread, because it reads singletons and component lookups from
            /// the system and ties them to the given command buffer.
            /// </summary>
            public static UpdateSectionViewJob GetJob(ConstructionSystem system, EntityCommandBuffer ecb)
            {
                var cache = system.GetSingleton<BuildingCacheSingleton>().Container;

                return new UpdateSectionViewJob()
                {
                    //SectionConfiguration
                    _constructionObjectId = system._buildingObjectId,
                    _signTypeMap = SignTypeMap,
                    _rotationMap = system._rotationMap,

                    //WorldLayout
                    _cache = cache.Cache,
                    _boundLayout = cache.BoundLayout,
                    _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _cellType = system._cellFlags,

                    _disabled = system.GetComponentDataFromEntity<Disabled>(true),
                    _objectId = system.GetComponentDataFromEntity<ObjectId>(true),
                    _wallMerge = system.GetComponentDataFromEntity<WallMerge>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _sectionSkinning = system.GetComponentDataFromEntity<SectionSkinning>(true),
                    _orientation = system.GetComponentDataFromEntity<Orientation>(true),
                    _sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
                    _wallMergeGroup = system.GetBufferFromEntity<WallMergeGroup>(true),
            
                    _constructionCache = system._sectionBuildData.SectionUniformCache,
                    _constructionBoundLayout = system._sectionBuildData.SectionUniformBoundLayout,
                    _ecb = ecb
                };
            }
            
            /// <summary>
            /// Cells that pass HasFlag for Buildable, SectionMerge and Selected together re-skin
            /// the existing building as the construction's object and drop any preview. Otherwise,
            /// Selected cells are re-skinned with their own object, Buildable cells get a fresh
            /// preview, and all other cells lose their preview.
            /// </summary>
            public void Execute(int uniformIndex, int orderIndex)
            {
                if (_cellType.HasFlag(uniformIndex,
                        ConstructionCellType.Buildable | ConstructionCellType.SectionMerge |
                        ConstructionCellType.Selected))
                {
                    // orderIndex is passed on plus one, and CreateConstruction stores it in
                    // CurrentBuildingForConstruction.
                    SectionSkinning(uniformIndex, _constructionObjectId, orderIndex + 1);

                    ClearConstruction(uniformIndex);
                }
                else
                {
                    if (_cellType.HasFlag(uniformIndex, ConstructionCellType.Selected))
                    {
                        SectionSkinning(uniformIndex, -1, orderIndex + 1);
                    }

                    if (_cellType.HasFlag(uniformIndex, ConstructionCellType.Buildable))
                    {
                        ConstructionSkinning(uniformIndex, orderIndex + 1);
                    }
                    else
                    {
                        ClearConstruction(uniformIndex);
                    }
                }
            }

            private void ClearConstruction(int uniformIndex)
            {
                if (!_constructionBoundLayout.Has(uniformIndex))
                    return;

                DestroyConstruction(uniformIndex);
            }

            private void SectionSkinning(int uniformIndex, int objectId, int orderIndex)
            {
                Entity existing = _cache[_boundLayout[uniformIndex]];

                // A negative objectId means the existing building keeps its own object id and only
                // its shape is re-evaluated.
                if (objectId < 0)
                {
                    objectId = _objectId[existing].value;
                }

                int2 localPosition = _boundLayout.Space.IndexToLocal(uniformIndex);

                // If neither the cell nor any of its four neighbours is Buildable, nothing changes
                // its shape, so any skinning is removed.
                if (!HasAnyConstructionAffect(localPosition))
                {
                    RemoveSectionSkinning(existing);
                }
                else
                {
                    SectionViewData viewData = GetViewData(localPosition);

                    Entity prefabEntity = _prefabMap[objectId];
                    SectionBuilding sectionBuilding = _sectionBuilding[prefabEntity];

                    int prefabSectionObjectId = sectionBuilding.Blob.Value.GetObjectId(viewData.shape);

                    // When the existing building already has the wanted shape object and
                    // orientation, a skinning copy would match it, so the copy is dropped instead.
                    if (_objectId[existing].value == prefabSectionObjectId &&
                        _orientation[existing].value == viewData.orientation)
                    {
                        RemoveSectionSkinning(existing);
                        return;
                    }

                    AddSectionSkinning(existing, prefabSectionObjectId, viewData.orientation, orderIndex);
                }
            }

            /// <summary>
            /// Places a preview of the construction object at the cell's world centre. Its shape
            /// comes from the neighbours, and it replaces any earlier preview on that cell.
            /// </summary>
            private void ConstructionSkinning(int uniformIndex, int orderIndex)
            {
                int2 localPosition = _boundLayout.Space.IndexToLocal(uniformIndex);
                float3 oldPosition = _boundLayout.Space.LocalToWorldCenter(localPosition).ToF3();

                SectionViewData viewData = GetViewData(localPosition);

                Entity prefabEntity = _prefabMap[_constructionObjectId];
                SectionBuilding sectionBuilding = _sectionBuilding[prefabEntity];

                int prefabSectionObjectId = sectionBuilding.Blob.Value.GetObjectId(viewData.shape);

                // The old preview is destroyed first. The new one is not added to
                // _constructionCache here; it is only marked with useSectionCache true through
                // ApplyCreateConstruction.
                if (_constructionBoundLayout.Has(uniformIndex))
                {
                    DestroyConstruction(uniformIndex);
                }

                Entity sectionViewEntity =
                    CreateConstruction(prefabSectionObjectId, oldPosition, viewData.orientation, orderIndex);

                // SectionMerge cells also get merge pieces toward neighbouring Disabled cells.
                if (_cellType.HasFlag(uniformIndex, ConstructionCellType.SectionMerge))
                {
                    AddSectionMerge(sectionViewEntity, localPosition);
                }
            }
            //------------------------------------------------------------------------
            //                          In Construction
            //------------------------------------------------------------------------

            private void RemoveSectionSkinning(Entity entity)
            {
                // Undoes AddSectionSkinning: it destroys the skinning copy, removes the component
                // and shows the building's own view entity again.
                if (!_sectionSkinning.HasComponent(entity))
                    return;

                SectionSkinning sectionSkinning = _sectionSkinning[entity];

                if (sectionSkinning.entity != Entity.Null)
                {
                    _ecb.DestroyEntity(sectionSkinning.entity);
                }

                _ecb.RemoveComponent<SectionSkinning>(entity);

                SectionBuilding sectionBuilding = _sectionBuilding[entity];

                if (_disabled.HasComponent(sectionBuilding.viewEntity))
                {
                    _ecb.RemoveComponent<Disabled>(sectionBuilding.viewEntity);
                }
            }

            /// <summary>
            /// Replaces any previous skinning copy with a new construction at the building's
            /// position. The copy is created with useCache false, and the building's own view
            /// entity is hidden behind it.
            /// </summary>
            private void AddSectionSkinning(Entity entity, int prefabObjectId, OrientationType orientationType,
                int orderIndex)
            {
                if (_sectionSkinning.HasComponent(entity))
                {
                    _ecb.DestroyEntity(_sectionSkinning[entity].entity);
                }

                _ecb.AddComponent(entity, new SectionSkinning()
                {
                    entity = CreateConstruction(prefabObjectId, _translation[entity].Value,
                        orientationType, orderIndex, false)
                });

                SectionBuilding sectionBuilding = _sectionBuilding[entity];

                if (!_disabled.HasComponent(sectionBuilding.viewEntity))
                {
                    _ecb.AddComponent<Disabled>(sectionBuilding.viewEntity);
                }
            }

            /// <summary>
            /// Returns a deferred entity from the command buffer, which is only valid in later
            /// commands on the same buffer. Rotation is looked up in _rotationMap by the
            /// orientation's byte value.
            /// </summary>
            private Entity CreateConstruction(int prefabObjectId, float3 translation, OrientationType orientationType, int orderIndex,
                bool useCache = true)
            {
                Entity prefabEntity = _prefabMap[prefabObjectId];

                Entity constructionEntity = _ecb.Instantiate(prefabEntity);

                _ecb.SetComponent(constructionEntity, new Translation()
                {
                    Value = translation
                });

                _ecb.SetComponent(constructionEntity, new Rotation()
                {
                    Value = _rotationMap[(byte)orientationType]
                });

                _ecb.SetComponent(constructionEntity, new Orientation()
                {
                    value = orientationType
                });

                _ecb.AddComponent(constructionEntity, new ApplyCreateConstruction()
                {
                    useSectionCache = useCache
                });

                _ecb.AddComponent(constructionEntity, new CurrentBuildingForConstruction()
                {
                    orderIndex = orderIndex
                });

                return constructionEntity;
            }

            /// <summary>
            /// Destroys the preview stored for the cell and removes its cache and layout entries
            /// straight away. It also destroys the merge pieces listed in the preview's
            /// WallMergeGroup buffer as stored in the world before this job.
            /// </summary>
            private void DestroyConstruction(int uniformIndex)
            {
                int index = _constructionBoundLayout[uniformIndex];

                Entity entity = _constructionCache[index];

                _ecb.DestroyEntity(entity);

                _constructionCache.Remove(index);
                _constructionBoundLayout.Remove(index);

                if (!_wallMergeGroup.HasComponent(entity))
                    return;

                var mergeBuffer = _wallMergeGroup[entity];

                for (int index1 = 0; index1 < mergeBuffer.Length; index1++)
                {
                    WallMergeGroup mergeGroup = mergeBuffer[index1];
                    _ecb.DestroyEntity(mergeGroup.MergeEntity);
                }
            }

            /// <summary>
            /// Checks the four neighbours. The temporary list's capacity of 4 covers every possible
            /// result, and a buffer is added only when at least one merge piece was made.
            /// </summary>
            private void AddSectionMerge(Entity sectionEntity, int2 uniformPosition)
            {
                NativeList<WallMergeGroup> mergeGroup = new NativeList<WallMergeGroup>(4, Allocator.Temp);

                TryAddSectionMerge(mergeGroup, uniformPosition, OrientationType.Left);
                TryAddSectionMerge(mergeGroup, uniformPosition, OrientationType.Right);
                TryAddSectionMerge(mergeGroup, uniformPosition, OrientationType.Top);
                TryAddSectionMerge(mergeGroup, uniformPosition, OrientationType.Bottom);

                if (mergeGroup.Length <= 0)
                    return;

                var buffer = _ecb.AddBuffer<WallMergeGroup>(sectionEntity);

                for (int index = 0; index < mergeGroup.Length; index++)
                {
                    buffer.Add(mergeGroup[index]);
                }
            }

            /// <summary>
            /// A merge piece is only made when the neighbour is inside the space and flagged
            /// Disabled. Its prefab id comes from the neighbour building's WallMerge blob, and it
            /// is placed at the neighbour cell's centre, turned toward that neighbour.
            /// </summary>
            private void TryAddSectionMerge(NativeList<WallMergeGroup> mergeGroup, int2 sectionUniformPosition,
                OrientationType orientationType)
            {
                int2 checkUniformPosition = sectionUniformPosition.MoveTo(orientationType);

                if (!_boundLayout.Space.IsInSpace(checkUniformPosition))
                    return;

                int index = _boundLayout.Space.LocalToIndex(checkUniformPosition);

                if (!_cellType.HasFlag(index, ConstructionCellType.Disabled))
                    return;

                var wallMergeGroup = new WallMergeGroup()
                {
                    TargetEntity = _cache[_boundLayout[index]]
                };

                var prefabMap = _prefabMap;
                var wallMerge = _wallMerge[wallMergeGroup.TargetEntity];

                var prefabEntity = prefabMap[wallMerge.Blob.Value];

                wallMergeGroup.MergeEntity = _ecb.Instantiate(prefabEntity);

                _ecb.AddComponent(wallMergeGroup.MergeEntity, new Orientation()
                {
                    value = orientationType
                });

                _ecb.SetComponent(wallMergeGroup.MergeEntity, new Rotation()
                {
                    Value = _rotationMap[(byte)orientationType]
                });

                var worldPoint = _boundLayout.Space.LocalToWorldCenter(checkUniformPosition);
                _ecb.SetComponent(wallMergeGroup.MergeEntity, new Translation()
                {
                    Value = worldPoint.ToF3()
                });

                mergeGroup.Add(wallMergeGroup);
            }

            //------------------------------------------------------------------------
            //                          Walls
            //------------------------------------------------------------------------

            private SectionViewData GetViewData(int2 localPosition)
            {
                int sign = GetSectionSign(localPosition.Left()) |
                           GetSectionSign(localPosition.Top()) << 1 |
                           GetSectionSign(localPosition.Right()) << 2 |
                           GetSectionSign(localPosition.Bottom()) << 3;

                return _signTypeMap[sign];
            }

            /// <summary>
            /// True if the cell or any of its four neighbours is Buildable; out-of-space positions
            /// count as false.
            /// </summary>
            private bool HasAnyConstructionAffect(int2 localPosition)
            {
                return HasConstructionAffect(localPosition)
                       || HasConstructionAffect(localPosition.Left())
                       || HasConstructionAffect(localPosition.Right())
                       || HasConstructionAffect(localPosition.Top())
                       || HasConstructionAffect(localPosition.Bottom());
            }

            private bool HasConstructionAffect(int2 uniformPosition)
            {
                if (!_boundLayout.Space.IsInSpace(uniformPosition))
                    return false;

                int uniformIndex = _boundLayout.Space.LocalToIndex(uniformPosition);

                return _cellType.HasFlag(uniformIndex, ConstructionCellType.Buildable);
            }

            /// <summary>
            /// A neighbour counts as 1 when it is Buildable, Selected or Disabled, and as 0 when it
            /// is outside the space or has none of these flags.
            /// </summary>
            private int GetSectionSign(int2 uniformPosition)
            {
                if (!_boundLayout.Space.IsInSpace(uniformPosition))
                    return 0;

                int uniformIndex = _boundLayout.Space.LocalToIndex(uniformPosition);

                if (_cellType.HasAnyFlag(uniformIndex, ConstructionCellType.Buildable | ConstructionCellType.Selected))
                    return 1;

                return _cellType.HasFlag(uniformIndex, ConstructionCellType.Disabled) ? 1 : 0;
            }

        }
        
                [BurstCompile]
        private partial struct FillFarmAllowedCellJob : IJob
        {
            //FarmData
            [ReadOnly] private UniformSpace _space;
            /// <summary>
            /// Entity of the farm construction being placed; the lookups and buffers below read its
            /// farm, transform, building base and field elements.
            /// </summary>
            [ReadOnly] private Entity _farmConstructionEntity;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;

            [ReadOnly] private ComponentDataFromEntity<Farm> _farm;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotation;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;
            [ReadOnly] private BufferFromEntity<FarmFieldElement> _farmFieldElement;

            [ReadOnly] private MissionConfiguration.GameFaction _faction;

            [ReadOnly] private GlobalMap _globalMap;

            /// <summary>
            /// _cellFlags is the only field not marked ReadOnly, so it is the state this job
            /// writes.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
        }
    }
}
