/*
 * Works out how a placed building joins neighbouring walls and section buildings, then applies the
 * results to entities in the construction system. UpdateBuildingMergeJob reads the building's
 * footprint on the grid and asks the wall merge utility for merge contexts. Through a command
 * buffer it records one WallMergeGroup entry per context on the building and re-skins adjacent
 * section buildings from a four-neighbour bitmask. ApplyBuildingMergeJob reads the building's
 * WallMergeGroup buffer, disables navigation obstacles on the merge entities and copies fill from
 * targets to additional merge entities. ApplyCreateConstructionJob consumes the
 * ApplyCreateConstruction component that CreateConstruction adds, registering section buildings in
 * the section cache and hiding obstacles and pre-build visuals. BuildConstructionJob.GetJob
 * completes pending work on the building cache and global map containers before gathering the
 * lookups, settings and containers the job reads.
 */
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Create wall merge entities and instantiate additional merge entities
        /// Update building section skinning by the surrounding cells
        /// </summary>
        private partial struct UpdateBuildingMergeJob : IJob
        {
            /// <summary>
            /// Builds the building's local-to-world matrix and turns its footprint into a grid
            /// bound. It collects the merge contexts for that bound and records one WallMergeGroup
            /// per context on the building. All structural changes go through the command buffer,
            /// so nothing created here exists until playback.
            /// </summary>
            public void Execute()
            {
                // Wraps the same _ecb that the private helpers write to, so the merge utility's
                // commands and this job's commands play back in recording order.
                var cmd = new CommandBufferCommands(_ecb);
                
                var buildingBase = _buildingBase[_buildingEntity];
                var translation = _translation[_buildingEntity].Value;
                var rotation = _rotation[_buildingEntity].Value;
                // Scale is fixed at one, so the bound conversion below only accounts for position
                // and rotation.
                var localToWorld = float4x4.TRS(translation, rotation, new float3(1f));

                // Maps the building's base bound into the layout's grid space, giving the cell
                // range that the merge search works on.
                var uniformBound = _boundLayout.Space.WorldToLocalBound(localToWorld, buildingBase.value.Value);
                var isGateBase = _gateBase.HasComponent(_buildingEntity);

                // Temp allocation lives only for this job's run and is filled in place by
                // GetMergeContext.
                var mergeContext = new NativeList<WallMergeUtility.MergeContext>(Allocator.Temp);
                _wallMergeUtility.GetMergeContext(uniformBound, isGateBase, mergeContext);

                // The buffer is added only when at least one context exists, so a building with no
                // merges gets no WallMergeGroup buffer. ApplyBuildingMergeJob returns early in
                // that case. The AddBuffer command is recorded before the first append, so the
                // buffer exists when the appends play back.
                var wallMergeGroupAdded = false;
                for (var i = 0; i < mergeContext.Length; i++)
                {
                    if (!wallMergeGroupAdded)
                        cmd.AddBuffer<WallMergeGroup>(_buildingEntity);
                    wallMergeGroupAdded = true;

                    var context = mergeContext[i];
                    var wallMergeGroup = _wallMergeUtility.CreateMerge(_buildingEntity, context, cmd);
                    // Checked before the entry is appended, because only targets that carry a
                    // WallMerge get an additional merge entity.
                    var isWallMergeCreated = _wallMerge.HasComponent(wallMergeGroup.TargetEntity);

                    // Section buildings that already have a SectionSkinningTask are left alone.
                    // Every other section-building target is re-skinned at the context's grid
                    // position.
                    if (_sectionBuilding.HasComponent(wallMergeGroup.TargetEntity) &&
                        !_sectionSkinningTask.HasComponent(wallMergeGroup.TargetEntity))
                        SectionSkinning(wallMergeGroup.TargetEntity, context.TargetPosition);

                    // The additional entity is instantiated from the prefab mapped to the target's
                    // WallMerge blob value and stored on the group before the append below, so the
                    // buffer entry carries it.
                    if (isWallMergeCreated)
                    {
                        var wallMerge = _wallMerge[wallMergeGroup.TargetEntity];
                        var entity = _prefabMap[wallMerge.Blob.Value];
                        var additionalEntity = _wallMergeUtility.InstantiateMergeEntity(entity, context, cmd, true);
                        wallMergeGroup.AdditionalMergeEntity = additionalEntity;
                    }

                    cmd.AppendToBuffer(_buildingEntity, wallMergeGroup);
                }
            }

            /// <summary>
            /// Chooses the skin for section building e from the occupancy of its four neighbours.
            /// If the base prefab's object id and orientation already match that choice, any skin
            /// overlay is dropped. Otherwise a skin entity with the chosen object id and
            /// orientation replaces the visible view.
            /// </summary>
            private void SectionSkinning(Entity e, int2 uniformPosition)
            {
                // The prefab is looked up by e's own object id, so the shape-to-object table
                // always comes from e's prefab, not from any earlier skin.
                var prefabObjectId = _objectId[e].value;
                var viewData = GetViewData(uniformPosition);
                var prefab = _prefabMap[prefabObjectId];
                var sectionBuildingPrefab = _sectionBuilding[prefab];
                var viewDataObjectId = sectionBuildingPrefab.Blob.Value.GetObjectId(viewData.shape);

                // Both the object id and the orientation must match; a matching shape with a
                // different orientation still gets a skin.
                if (_objectId[e].value == viewDataObjectId && _orientation[e].value == viewData.orientation)
                {
                    RemoveSectionSkinning(e);
                    return;
                }

                AddSectionSkinning(e, viewDataObjectId, viewData.orientation);
            }

            /// <summary>
            /// Does nothing when no skin is present. Otherwise it destroys the skin entity, removes
            /// the SectionSkinning record and re-enables the section's view entity that
            /// AddSectionSkinning disabled.
            /// </summary>
            private void RemoveSectionSkinning(Entity e)
            {
                if (!_sectionSkinning.HasComponent(e))
                    return;

                var sectionSkinning = _sectionSkinning[e];
                // A SectionSkinning whose entity is Entity.Null only has its component removed.
                if (sectionSkinning.entity != Entity.Null)
                    _ecb.DestroyEntity(sectionSkinning.entity);

                _ecb.RemoveComponent<SectionSkinning>(e);

                var sectionBuilding = _sectionBuilding[e];
                // Disabled is removed only when present, so a view that was never hidden is left
                // as is.
                if (_disabled.HasComponent(sectionBuilding.viewEntity))
                    _ecb.RemoveComponent<Disabled>(sectionBuilding.viewEntity);
            }

            /// <summary>
            /// Replaces any existing skin: the old skin entity is destroyed first, so at most one
            /// skin entity per section is created by this path.
            /// </summary>
            private void AddSectionSkinning(Entity e, int prefabObjectId, OrientationType orientationType)
            {
                if (_sectionSkinning.HasComponent(e))
                    _ecb.DestroyEntity(_sectionSkinning[e].entity);

                // useCache is false, so ApplyCreateConstructionJob removes the marker from the
                // skin without adding it to the section cache. The skin uses e's current position.
                var entity = CreateConstruction(prefabObjectId, _translation[e].Value, orientationType, false);

                // The entity here is the deferred handle returned by the command buffer's
                // Instantiate, which playback resolves to the real entity.
                _ecb.AddComponent(e, new SectionSkinning {entity = entity});

                var sectionBuilding = _sectionBuilding[e];
                // The original view is hidden while the skin is shown. The check avoids recording
                // an add for a view that is already disabled.
                if (!_disabled.HasComponent(sectionBuilding.viewEntity))
                    _ecb.AddComponent<Disabled>(sectionBuilding.viewEntity);
            }

            /// <summary>
            /// Records the instantiation of the prefab for prefabObjectId at the given position and
            /// orientation. It adds ApplyCreateConstruction, so ApplyCreateConstructionJob
            /// processes the new entity later, and useCache decides whether that job puts it in the
            /// section cache.
            /// </summary>
            private Entity CreateConstruction(int prefabObjectId, float3 translation,
                OrientationType orientationType, bool useCache = true)
            {
                var prefabEntity = _prefabMap[prefabObjectId];
                var entity = _ecb.Instantiate(prefabEntity);

                _ecb.SetComponent(entity, new Translation {Value = translation});
                // _rotationMap is indexed by the enum's integer value, so it must have an entry
                // for every OrientationType used.
                _ecb.SetComponent(entity, new Rotation {Value = _rotationMap[(int) orientationType]});
                _ecb.SetComponent(entity, new Orientation {value = orientationType});
                _ecb.AddComponent(entity, new ApplyCreateConstruction {useSectionCache = useCache});
                _ecb.AddComponent(entity, new CurrentBuildingForConstruction());

                return entity;
            }

            /// <summary>
            /// Encodes which of the four neighbours count as occupied into a 4-bit index from 0 to
            /// 15 and looks up the shape and orientation for it.
            /// </summary>
            private SectionViewData GetViewData(int2 localPosition)
            {
                var left = UtilityMethods.Left(localPosition);
                var top = UtilityMethods.Top(localPosition);
                var right = UtilityMethods.Right(localPosition);
                var bottom = UtilityMethods.Bottom(localPosition);

                // Bit weights are left 1, top 2, right 4 and bottom 8. For example, occupied left
                // and right cells with empty top and bottom give 1 + 0 + 4 + 0 = 5, and all four
                // occupied give 15.
                var index = GetSectionSign(left)
                            + 2 * GetSectionSign(top)
                            + 4 * GetSectionSign(right)
                            + 8 * GetSectionSign(bottom);

                return _signTypeMap[index];
            }

            /// <summary>
            /// Returns 1 when the cell counts as a solid neighbour and 0 otherwise. Cells outside
            /// the layout space always count as 0.
            /// </summary>
            private int GetSectionSign(int2 uniformPosition)
            {
                if (!_boundLayout.Space.IsInSpace(uniformPosition))
                    return 0;

                var index = _boundLayout.Space.LocalToIndex(uniformPosition);

                // Any building flag makes the cell a neighbour, and so does a path flag below it.
                if (_cellType.HasAnyFlag(index, ConstructionCellType.Building))
                    return 1;

                if (_cellType.HasFlag(index, ConstructionCellType.Path))
                    return 1;

                // Otherwise the cell counts as a neighbour only when it carries a
                // NonConstructibleArea flag; ordinary free cells give 0.
                if (!_cellType.HasAnyFlag(index, ConstructionCellType.NonConstructibleArea))
                    return 0;

                return 1;
            }
        }

        /// <summary>
        /// Disable section obstacles
        /// </summary>
        [BurstCompile]
        private struct ApplyBuildingMergeJob : IJob
        {
            /// <summary>
            /// The building whose WallMergeGroup buffer is processed; Run takes it from the
            /// system's _constructionEntity.
            /// </summary>
            [ReadOnly] private Entity _buildingEntity;
            /// <summary>
            /// Not read-only, because SetFill writes Fillable values through this lookup right away
            /// instead of through the command buffer.
            /// </summary>
            private ComponentDataFromEntity<Fillable> _fillable;
            [ReadOnly] private ComponentDataFromEntity<NavigationObstacleBase> _navigationObstacleBase;
            [ReadOnly] private ComponentDataFromEntity<InternalDisable> _internalDisable;
            [ReadOnly] private BufferFromEntity<WallMergeGroup> _wallMergeGroup;
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroup;
            /// <summary>
            /// Only obstacle disabling goes through this buffer; Run plays it back as soon as the
            /// job finishes.
            /// </summary>
            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Runs the job synchronously on the calling thread, then plays back and disposes its
            /// private command buffer. The added InternalDisable components therefore exist when
            /// Run returns.
            /// </summary>
            public static void Run(ConstructionSystem system)
            {
                var ecb = new EntityCommandBuffer(Allocator.TempJob);
                new ApplyBuildingMergeJob
                {
                    _buildingEntity = system._constructionEntity,
                    _fillable = system.GetComponentDataFromEntity<Fillable>(),
                    _navigationObstacleBase = system.GetComponentDataFromEntity<NavigationObstacleBase>(true),
                    _internalDisable = system.GetComponentDataFromEntity<InternalDisable>(true),
                    _wallMergeGroup = system.GetBufferFromEntity<WallMergeGroup>(true),
                    _linkedEntityGroup = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _ecb = ecb
                }.Run();
                ecb.Playback(system.EntityManager);
                ecb.Dispose();
            }

            /// <summary>
            /// For each merge group, disables navigation obstacles on the merge entity. When there
            /// is an additional merge entity, it also disables that entity's obstacles and gives it
            /// the target's current fill.
            /// </summary>
            public void Execute()
            {
                if (!_wallMergeGroup.HasComponent(_buildingEntity)) return;

                var wallMerge = _wallMergeGroup[_buildingEntity];
                for (var i = 0; i < wallMerge.Length; i++)
                {
                    var refMergeEntity = wallMerge[i];

                    DisableObstacles(refMergeEntity.MergeEntity);
                    // Groups without an additional entity stop after the merge entity, so SetFill
                    // is only used for additional entities.
                    if (refMergeEntity.AdditionalMergeEntity == Entity.Null) continue;
                    DisableObstacles(refMergeEntity.AdditionalMergeEntity);
                    
                    SetFill(refMergeEntity.AdditionalMergeEntity,
                        GetFill(refMergeEntity.TargetEntity));
                }
            }

            /// <summary>
            /// Returns the value of the first Fillable found in e's linked group. It returns 1 when
            /// e has no linked group and 0 when the group has no Fillable entity.
            /// </summary>
            private float GetFill(Entity e)
            {
                if (!_linkedEntityGroup.HasComponent(e))
                    return 1f;

                var linkedEntityGroup = _linkedEntityGroup[e];
                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var entity = linkedEntityGroup[i].Value;

                    if (_fillable.HasComponent(entity))
                        return _fillable[entity].Value;
                }

                return 0f;
            }

            /// <summary>
            /// Writes fill into every Fillable entity of e's linked group, not only the first one;
            /// entities without a linked group are skipped.
            /// </summary>
            private void SetFill(Entity e, float fill)
            {
                if (!_linkedEntityGroup.HasComponent(e))
                    return;

                var linkedEntityGroup = _linkedEntityGroup[e];
                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var entity = linkedEntityGroup[i].Value;

                    if (_fillable.HasComponent(entity))
                    {
                        var fillableComponent = _fillable[entity];
                        fillableComponent.Value = fill;
                        _fillable[entity] = fillableComponent;
                    }
                }
            }

            /// <summary>
            /// Marks every navigation-obstacle entity in e's linked group with InternalDisable. The
            /// check skips entities that already have it, so no duplicate add is recorded.
            /// </summary>
            private void DisableObstacles(Entity e)
            {
                if (!_linkedEntityGroup.HasComponent(e))
                    return;

                var linkedEntityGroup = _linkedEntityGroup[e];
                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var entity = linkedEntityGroup[i].Value;
                    if (_navigationObstacleBase.HasComponent(entity)
                        && !_internalDisable.HasComponent(entity))
                        _ecb.AddComponent<InternalDisable>(entity);
                }
            }
        }

        /// <summary>
        /// Disable construction render effects and colliders
        /// </summary>
        [BurstCompile]
        private struct ApplyCreateConstructionJob : IJobFor
        {
            /// <summary>
            /// Entities to process, one per Execute index.
            /// </summary>
            [ReadOnly] private NativeArray<Entity> _entities;
            [ReadOnly] private ComponentDataFromEntity<Fillable> _fillable;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
            [ReadOnly] private ComponentDataFromEntity<HideBeforeBuild> _hideBeforeBuild;
            [ReadOnly] private ComponentDataFromEntity<ApplyCreateConstruction> _applyCreateConstruction;
            [ReadOnly] private ComponentDataFromEntity<NavigationObstacleBase> _navigationObstacleBase;
            [ReadOnly] private ComponentDataFromEntity<CollisionObstacleBase> _collisionObstacleBase;
            [ReadOnly] private BufferFromEntity<WallMergeGroup> _wallMergeGroup;
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroup;
            /// <summary>
            /// Only ApplyConstruction writes the cache and layout, adding one entry per cached
            /// section building.
            /// </summary>
            [WriteOnly] private NativeIndexedList<Entity> _sectionCache;
            [WriteOnly] private NativeUniformBoundLayout _sectionBoundLayout;
            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Only builds the job; the caller supplies the entities and the command buffer and is
            /// responsible for scheduling and playback.
            /// </summary>
            public static ApplyCreateConstructionJob GetJob(ConstructionSystem system,
                NativeArray<Entity> entities, EntityCommandBuffer ecb)
            {
                return new ApplyCreateConstructionJob
                {
                    _entities = entities,
                    _fillable = system.GetComponentDataFromEntity<Fillable>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
                    _hideBeforeBuild = system.GetComponentDataFromEntity<HideBeforeBuild>(true),
                    _applyCreateConstruction = system.GetComponentDataFromEntity<ApplyCreateConstruction>(true),
                    _navigationObstacleBase = system.GetComponentDataFromEntity<NavigationObstacleBase>(true),
                    _collisionObstacleBase = system.GetComponentDataFromEntity<CollisionObstacleBase>(true),
                    _wallMergeGroup = system.GetBufferFromEntity<WallMergeGroup>(true),
                    _linkedEntityGroup = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _sectionCache = system._sectionBuildData.SectionUniformCache,
                    _sectionBoundLayout = system._sectionBuildData.SectionUniformBoundLayout,
                    _ecb = ecb
                };
            }

            /// <summary>
            /// Handles the creation marker on the entity and hides its pre-build visuals and
            /// obstacles with fill 1. It then does the same for each of its merge entities, using
            /// the fill rules below.
            /// </summary>
            public void Execute(int index)
            {
                var entity = _entities[index];

                ApplyConstruction(entity);
                UpdateLinkedEntityGroup(entity, 1f);

                if (!_wallMergeGroup.HasComponent(entity)) return;

                var wallMerge = _wallMergeGroup[entity];
                for (var i = 0; i < wallMerge.Length; i++)
                {
                    var refMergeEntity = wallMerge[i];
                    // A section building's merge entities take the target's fill, while other
                    // buildings' merge entities are set to 1. For example, a target whose first
                    // Fillable holds 0.4 gives 0.4 for a section building and 1 otherwise.
                    var fill = _sectionBuilding.HasComponent(entity)
                        ? GetFill(refMergeEntity.TargetEntity)
                        : 1f;

                    UpdateLinkedEntityGroup(refMergeEntity.MergeEntity, fill);
                    // Additional merge entities always take the target's fill, whatever kind the
                    // building is.
                    if (refMergeEntity.AdditionalMergeEntity != Entity.Null)
                        UpdateLinkedEntityGroup(refMergeEntity.AdditionalMergeEntity,
                            GetFill(refMergeEntity.TargetEntity));
                }
            }

            /// <summary>
            /// Only entities still carrying ApplyCreateConstruction are handled, and the marker is
            /// always removed. Only section buildings created with useSectionCache true are then
            /// added to the section cache and its layout.
            /// </summary>
            private void ApplyConstruction(Entity e)
            {
                if (!_applyCreateConstruction.HasComponent(e))
                    return;

                _ecb.RemoveComponent<ApplyCreateConstruction>(e);

                if (!_sectionBuilding.HasComponent(e))
                    return;

                // The value is still readable after the removal was recorded, because command
                // buffer changes only apply at playback.
                var applyCreateConstruction = _applyCreateConstruction[e];
                if (!applyCreateConstruction.useSectionCache)
                    return;

                var worldPosition = _translation[e].Value;
                // Uses the x and z world coordinates, so the cache cell ignores height.
                var uniformPosition = _sectionBoundLayout.Space.WorldToLocal(worldPosition.xz);
                var processIndex = _sectionCache.Add(e);

                // The bound is a single cell: minimum and maximum are both uniformPosition, so the
                // entry covers only the section's own grid cell.
                _sectionBoundLayout.Add(processIndex,
                    new int4(uniformPosition, uniformPosition));
            }

            /// <summary>
            /// For every entity in e's linked group, disables HideBeforeBuild entities, marks
            /// navigation and collision obstacles with InternalDisable and sets Fillable to fill.
            /// </summary>
            private void UpdateLinkedEntityGroup(Entity e, float fill)
            {
                if (!_linkedEntityGroup.HasComponent(e))
                    return;

                var linkedEntityGroup = _linkedEntityGroup[e];
                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var entity = linkedEntityGroup[i].Value;

                    if (_hideBeforeBuild.HasComponent(entity))
                        _ecb.AddComponent<Disabled>(entity);

                    if (_navigationObstacleBase.HasComponent(entity))
                        _ecb.AddComponent<InternalDisable>(entity);

                    if (_collisionObstacleBase.HasComponent(entity))
                        _ecb.AddComponent<InternalDisable>(entity);

                    // float.MinValue means no fill was found, and with that value existing
                    // Fillable values are left unchanged.
                    if (fill > float.MinValue && _fillable.HasComponent(entity))
                        _ecb.SetComponent(entity, new Fillable {Value = fill});
                }
            }

            /// <summary>
            /// Returns the first Fillable value in e's linked group, or float.MinValue when there
            /// is none. Unlike ApplyBuildingMergeJob.GetFill there is no HasComponent guard, so e
            /// must have a LinkedEntityGroup buffer.
            /// </summary>
            private float GetFill(Entity e)
            {
                var linkedEntityGroup = _linkedEntityGroup[e];
                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var entity = linkedEntityGroup[i].Value;

                    if (_fillable.HasComponent(entity))
                        return _fillable[entity].Value;
                }

                return float.MinValue;
            }
        }

        /// <summary>
        /// Add construction time and animation effects
        /// Add construction work collector
        /// Add resources for work
        /// Add farm feels for construction
        /// </summary>
        [BurstCompile]
        private partial struct BuildConstructionJob : IJobFor
        {
            /// <summary>
            /// Session elapsed time, read from CurrentSessionTimeSingleton when the job is built.
            /// </summary>
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
            [ReadOnly] private Entity _constructionQueueEntity;

            [ReadOnly] private ConstructionModeType _modeType;
            [ReadOnly] private EntityArchetype _pillarArchetype;
            [ReadOnly] private EntityArchetype _scaffoldArchetype;
            /// <summary>
            /// Object ids of section items, taken from the system's section build data.
            /// </summary>
            [ReadOnly] private SectionBuildingData _sectionBuildingData;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
            [ReadOnly] private NativeArray<Entity> _entities;
            [ReadOnly] private NativeArray<int> _playableCellsIndexes;
            /// <summary>
            /// Building cache and its bound layout come from BuildingCacheSingleton, whose
            /// dependencies GetJob completes before reading.
            /// </summary>
            [ReadOnly] private NativeIndexedList<Entity> _cache;
            [ReadOnly] private NativeUniformBoundLayout _boundLayout;
            [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly] private ComponentDataFromEntity<Rotation> _rotation;
            [ReadOnly] private ComponentDataFromEntity<Orientation> _orientation;
            [ReadOnly] private ComponentDataFromEntity<WallMerge> _wallMerge;
            [ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
            [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;
            [ReadOnly] private ComponentDataFromEntity<Fillable> _fillable;
            [ReadOnly] private ComponentDataFromEntity<NextLevelBase> _nextLevelBase;
            [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBase;
            [ReadOnly] private ComponentDataFromEntity<InConstruction> _inConstruction;
            [ReadOnly] private ComponentDataFromEntity<InUpgrade> _inUpgrade;
            [ReadOnly] private ComponentDataFromEntity<InternalDisable> _internalDisable;
            [ReadOnly] private ComponentDataFromEntity<HideWhileBuild> _hideWhileBuild;
            [ReadOnly] private ComponentDataFromEntity<HideBeforeBuild> _hideBeforeBuild;
            [ReadOnly] private ComponentDataFromEntity<CollisionObstacleBase> _collisionObstacleBase;
            [ReadOnly] private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBase;
            [ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorld;
            [ReadOnly] private ComponentDataFromEntity<ConstructionTime> _constructionTime;
            [ReadOnly] private ComponentDataFromEntity<NavigationObstacleBase> _navigationObstacleBase;
            [ReadOnly] private ComponentDataFromEntity<ConstructionWorkCollector> _constructionWorkCollector;
            [ReadOnly] private ComponentDataFromEntity<CurrentFarmFieldForConstruction> _currentFarmFieldConstruction;
            [ReadOnly] private BufferFromEntity<WallMergeGroup> _wallMergeGroup;
            [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroup;
            [ReadOnly] private BuildResourcesCoefficients _buildResourcesCoefficients;
            /// <summary>
            /// The parallel-for restriction is lifted for these two containers, so any Execute
            /// index can touch any element, not just its own.
            /// </summary>
            [NativeDisableParallelForRestriction] private NativeParallelHashSet<Entity> _wallMergeHashSet;
            [NativeDisableParallelForRestriction] private NativeArray<GlobalMapCellFlags> _cellsMap;
            /// <summary>
            /// The only buffer lookup requested as writable; it targets the ConstructionQueueBuffer
            /// on _constructionQueueEntity.
            /// </summary>
            [WriteOnly] private BufferFromEntity<ConstructionQueueBuffer> _constructionQueueBufferDataRW;
            [WriteOnly] private EntityCommandBuffer _ecb;

            /// <summary>
            /// Both flags can only be true in Sandbox missions whose sandbox override enables the
            /// matching cheat.
            /// </summary>
            [ReadOnly] private bool _immediateConstruction;
            [ReadOnly] private bool _freeConstructionAndTrain;

            /// <summary>
            /// Completes outstanding jobs that use the building cache and global map shared
            /// containers, then reads singletons and settings into a new job. The caller schedules
            /// it and owns the entities array, hash set and command buffer.
            /// </summary>
            public static BuildConstructionJob GetJob(ConstructionSystem system,
                NativeArray<Entity> entities, NativeParallelHashSet<Entity> wallMergeHashSet,
                EntityCommandBuffer ecb)
            {
                // Without these completions, jobs still writing the shared containers could run
                // while this job reads them.
                SharedNativeContainersUtility.CompleteDependencies<BuildingCacheSingleton>(system);
                SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(system);

                var timeSingleton = system.GetSingleton<CurrentSessionTimeSingleton>();
                var buildingCacheSingleton = system.GetSingleton<BuildingCacheSingleton>().Container;
                var globalMapSingleton = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
                var settingsSingleton = system.GetSingleton<CurrentSettingsSingleton>();
                // The property patterns fail when sandboxOverride is null, so a missing override
                // gives false instead of an exception.
                return new BuildConstructionJob
                {
                    _elapsedTime = timeSingleton.elapsedTime,
                    _modeType = system._modeType,
                    _pillarArchetype = system._pillarArchetype,
                    _scaffoldArchetype = system._scaffoldArchetype,
                    _sectionBuildingData = system._sectionBuildData.SectionItemsObjectIds,
                    _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _entities = entities,
                    _playableCellsIndexes = globalMapSingleton.PlayableCellsIndexes,
                    _cache = buildingCacheSingleton.Cache,
                    _boundLayout = buildingCacheSingleton.BoundLayout,
                    _cellFlags = system._cellFlags,
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _rotation = system.GetComponentDataFromEntity<Rotation>(true),
                    _orientation = system.GetComponentDataFromEntity<Orientation>(true),
                    _wallMerge = system.GetComponentDataFromEntity<WallMerge>(true),
                    _sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
                    _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _fillable = system.GetComponentDataFromEntity<Fillable>(true),
                    _nextLevelBase = system.GetComponentDataFromEntity<NextLevelBase>(true),
                    _priceBase = system.GetComponentDataFromEntity<PriceBase>(true),
                    _inConstruction = system.GetComponentDataFromEntity<InConstruction>(true),
                    _inUpgrade = system.GetComponentDataFromEntity<InUpgrade>(true),
                    _internalDisable = system.GetComponentDataFromEntity<InternalDisable>(true),
                    _hideWhileBuild = system.GetComponentDataFromEntity<HideWhileBuild>(true),
                    _hideBeforeBuild = system.GetComponentDataFromEntity<HideBeforeBuild>(true),
                    _projectileObstacleBase = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                    _localToWorld = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _constructionTime = system.GetComponentDataFromEntity<ConstructionTime>(true),
                    _collisionObstacleBase = system.GetComponentDataFromEntity<CollisionObstacleBase>(true),
                    _navigationObstacleBase = system.GetComponentDataFromEntity<NavigationObstacleBase>(true),
                    _constructionWorkCollector = system.GetComponentDataFromEntity<ConstructionWorkCollector>(true),
                    _currentFarmFieldConstruction = system.GetComponentDataFromEntity<CurrentFarmFieldForConstruction>(true),
                    _wallMergeGroup = system.GetBufferFromEntity<WallMergeGroup>(true),
                    _linkedEntityGroup = system.GetBufferFromEntity<LinkedEntityGroup>(true),
                    _buildResourcesCoefficients = settingsSingleton.globalSettings.data.buildResourcesCoefficients,
                    _wallMergeHashSet = wallMergeHashSet,
                    _cellsMap = globalMapSingleton.FullCellMap,
                    _constructionQueueBufferDataRW = system.GetBufferFromEntity<ConstructionQueueBuffer>(),
                    _constructionQueueEntity = system.GetSingletonEntity<ConstructionQueueBuffer>(),
                    _ecb = ecb,
                    _immediateConstruction = settingsSingleton.missionConfiguration.type ==
                                             MissionConfiguration.MissionType.Sandbox &&
                                             (settingsSingleton.sandboxOverride is {cheats: {immediateConstruction: true}}),
                    _freeConstructionAndTrain = settingsSingleton.missionConfiguration.type ==
                                                MissionConfiguration.MissionType.Sandbox &&
                                                (settingsSingleton.sandboxOverride is {cheats: {freeConstructionAndTrain: true}})
                };
            }
        }
    }
}
