/*
 * Implements the drag-to-place trap mode of the construction system. As the pointer moves, the
 * grid segment between the previous and current positions is walked, and a trap prefab instance is
 * queued on each eligible cell until resources run short. FillTrapsDrawAllowedCellJob marks the
 * cells a trap may use, RasterTrapMoveJob consumes those flags, and BuildDrawTrapJob later turns
 * the queued instances into construction sites through ConstructionBuildUtility.
 * ConstructionDrawTrapsMode owns the state these jobs share: the used-cell hash set and the build
 * flag. Reset clears that state. FillFogCellJob supplies the InFog flags that the other jobs skip.
 */
using System;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.IndicatorsSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using System.Collections.Generic;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using ScriptableObjectDefinitions.Structs;
using RawComponents = Components.RawComponents;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        public partial struct ConstructionBuildUtility
        {
            /// <summary>
            /// Clears the Walkable bit on every global map cell under a building footprint. The
            /// transform and half size become a bound in _space, and each cell in that bound is
            /// mapped through _playableCellsIndexes to its cell map slot. The flags are read,
            /// changed and stored back. The map is written directly rather than through the command
            /// buffer, so the change is visible at once.
            /// </summary>
            public void SetGlobalFlags(float4x4 ltw, float2 halfSize)
            {
                var bounds = _space.WorldToLocalBound(ltw, halfSize.x, halfSize.y);
                var iteratorSmall = new UniformSpaceIterator(bounds);

                while (iteratorSmall.Next(out var tempIndex))
                {
                    var uniformIndex = _space.LocalToIndex(tempIndex);
                    var cellMapIndex = _playableCellsIndexes[uniformIndex];
                    var flags = _cellsMap[cellMapIndex];
                    flags.UnsetBit(GlobalMapCellFlags.Walkable);
                    _cellsMap[cellMapIndex] = flags;
                }
            }
            
            /// <summary>
            /// Forwards to ConstructionUtility with the shared command buffer, so the helper only
            /// appears when that buffer is played back.
            /// </summary>
            public void AddConstructionHelper(Entity e, EntityArchetype archetype)
            {
                ConstructionUtility.AddConstructionHelper(e, archetype, _changeBuffer);
            }

            /// <summary>
            /// For every linked child that carries a projectile obstacle, disables it and
            /// recomputes its ground AABB from the child's current LocalToWorld. The updated
            /// component goes through the command buffer, so readers see the old value until
            /// playback.
            /// </summary>
            public void SetProjectileBounds(DynamicBuffer<LinkedEntityGroup> linkedEntityGroup)
            {
                if (linkedEntityGroup.Length <= 0)
                {
                    return;
                }
                
                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var currentEntity = linkedEntityGroup[i].Value;
                    if (_projectileObstacleBase.HasComponent(currentEntity))
                    {
                        var projectileObstacleBase = _projectileObstacleBase[currentEntity];
                        projectileObstacleBase.enabled = false;
                        projectileObstacleBase.CalculateWorldSpaceGroundAABB(_localToWorld[currentEntity].Value);
                        _changeBuffer.SetComponent(currentEntity, projectileObstacleBase);
                    }
                }
            }
       
            /// <summary>
            /// Turns a placed entity into a construction site. Unless the construction is
            /// immediate, it is appended directly to the queue buffer on _constructionQueueEntity.
            /// Each call also creates one new entity tagged TriggerRadiusIndicatorBuilders.
            /// </summary>
            public void ApplyBuild(Entity e, PriceBaseData priceBaseData, bool immediateConstruction)
            {
                if (!immediateConstruction)
                {
                    var queueBuffer = _constructionQueueBufferDataRW[_constructionQueueEntity];
                    queueBuffer.Add(e);
                }
                
                _changeBuffer.AddComponent<TriggerRadiusIndicatorBuilders>(_changeBuffer.CreateEntity());

                // Example: if the price yields 40 work, an immediate build starts at 40 of 40 done
                // and 900000 health, while a normal build starts at 0 of 40 and 1 health. The
                // state is NotStarted in both cases.
                var workAmount = _buildResourcesCoefficients.GetTotalWorkAmountForPrice(priceBaseData, false);

                _changeBuffer.AddComponent(e, new RawComponents.ConstructionWorkCollector
                {
                    WorkAmountRequired = workAmount,
                    ConstructionState = ConstructionState.NotStarted,
                    WorkAmountDone = immediateConstruction ? workAmount : 0f
                });
                _changeBuffer.AddComponent<RawComponents.InConstruction>(e);
                _changeBuffer.AddComponent<TriggerBarRefresh>(e);
                _changeBuffer.AddComponent<RawComponents.Progress>(e);
                _changeBuffer.SetComponent(e, new Health { currentHealth = immediateConstruction ? 900000 : 1 });
                // Removes the tag that RasterTrapMoveJob adds and ConstructionComparer orders by,
                // so the entity drops out of that ordering once it is built.
                _changeBuffer.RemoveComponent<RawComponents.CurrentBuildingForConstruction>(e);
            }

            /// <summary>
            /// Switches each linked child into its under-construction look. Fillables reset to 0,
            /// HideBeforeBuild children are shown, HideWhileBuild children are hidden, navigation
            /// obstacles get InternalDisable, and collision obstacles lose it.
            /// </summary>
            public void UpdateLinkedEntities(DynamicBuffer<LinkedEntityGroup> linkedEntityGroup)
            {
                if (linkedEntityGroup.Length <= 0)
                {
                    return;
                }

                for (var i = 0; i < linkedEntityGroup.Length; i++)
                {
                    var currentEntity = linkedEntityGroup[i].Value;
                    if (_fillable.HasComponent(currentEntity))
                    {
                        _changeBuffer.SetComponent(currentEntity, new Fillable
                        {
                            Value = 0f
                        });
                    }
                    if (_hideBeforeBuild.HasComponent(currentEntity))
                    {
                        _changeBuffer.RemoveComponent<Disabled>(currentEntity);
                    }
                    if (_hideWhileBuild.HasComponent(currentEntity))
                    {
                        _changeBuffer.AddComponent<Disabled>(currentEntity);
                    }
                    // The HasComponent checks read the current state, not pending commands. A
                    // child that has both obstacle types and no InternalDisable therefore gets the
                    // add and skips the remove. If it already has InternalDisable, the add is
                    // skipped and the remove is queued.
                    if (_navigationObstacleBase.HasComponent(currentEntity) && !_internalDisable.HasComponent(currentEntity))
                    {
                        _changeBuffer.AddComponent<RawComponents.InternalDisable>(currentEntity);
                    }
                    if (_collisionObstacleBase.HasComponent(currentEntity) && _internalDisable.HasComponent(currentEntity))
                    {
                        _changeBuffer.RemoveComponent<RawComponents.InternalDisable>(currentEntity);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the state of one trap-drawing drag. Its jobs all run synchronously on the main
        /// thread, so the native containers are safe to read again right after each call.
        /// </summary>
        public class ConstructionDrawTrapsMode : IDisposable
        {
            public bool HasBuild => _hasBuild.Value;

            /// <summary>
            /// Latch that lets the resource-shortage message fire only once per shortage.
            /// </summary>
            private bool _resourceMessageTrigger;

            /// <summary>
            /// The two endpoints of the segment that ApplyMove rasterizes.
            /// </summary>
            private float2 _currentPosition;
            private float2 _previousPosition;

            /// <summary>
            /// A NativeReference so the job can write the flag and the caller can read it after Run
            /// returns.
            /// </summary>
            private NativeReference<bool> _hasBuild;

            /// <summary>
            /// Uniform indexes that already received a trap during this drag. It is sized to
            /// _space.Length so every cell fits.
            /// </summary>
            private NativeParallelHashSet<int> _buildingHashSet;

            private readonly ConstructionSystem _system;

            public ConstructionDrawTrapsMode(ConstructionSystem system)
            {
                _currentPosition = float2.zero;
                _previousPosition = float2.zero;
                // Both containers use persistent allocation and live until Dispose.
                _hasBuild = new NativeReference<bool>(Allocator.Persistent);
                _buildingHashSet = new NativeParallelHashSet<int>(system._space.Length, Allocator.Persistent);
                _system = system;
            }
            /// <summary>
            /// Each container is disposed only if it is currently allocated.
            /// </summary>
            public void Dispose()
            {
                if (_hasBuild.IsCreated)
                {
                    _hasBuild.Dispose();
                }
                if (_buildingHashSet.IsCreated)
                {
                    _buildingHashSet.Dispose();
                }
            }

            /// <summary>
            /// Starts a drag with both endpoints at the origin, so nothing is drawn until
            /// UpdateMove supplies a different point. Clearing the set lets cells hold traps again.
            /// </summary>
            public void Reset(float2 previousPosition)
            {
                _currentPosition = previousPosition;
                _previousPosition = previousPosition;
                _hasBuild.Value = false;
                _buildingHashSet.Clear();
                _resourceMessageTrigger = false;
            }

            /// <summary>
            /// Shifts the window forward. Consecutive segments share an endpoint, and the hash set
            /// stops that shared cell from being built twice.
            /// </summary>
            public void UpdateMove(float2 currentPosition)
            {
                _previousPosition = _currentPosition;
                _currentPosition = currentPosition;
            }

            /// <summary>
            /// Clears only the build flag. The set of used cells is kept for the rest of the drag.
            /// </summary>
            public void UpdateBuildState()
            {
                _hasBuild.Value = false;
            }

            public void FillAllowedCell()
            {
                FillTrapsDrawAllowedCellJob.Run(this);
            }

            public void ApplyMove()
            {
                RasterTrapMoveJob.Run(this);
            }

            public void BuildDrawTraps()
            {
                BuildDrawTrapJob.Run(this);
            }

            /// <summary>
            /// Returns true only on the first call after resources become insufficient. Example:
            /// while resources are short the calls return true, false, false; once resources are
            /// enough again the latch resets, so the next shortage returns true again. Outside
            /// TrapsDraw it returns false and leaves the latch unchanged.
            /// </summary>
            public bool ShowResourceMessage()
            {
                if (_system._modeType != ConstructionModeType.TrapsDraw)
                {
                    return false;
                }

                var enough = _system._resourceEnough.Value;
                if (enough)
                {
                    if (_resourceMessageTrigger)
                    {
                        _resourceMessageTrigger = false;
                    }

                    return false;
                }

                if (_resourceMessageTrigger)
                {
                    return false;
                }

                _resourceMessageTrigger = true;
                return true;
            }
            
            /// <summary>
            /// Runs once per cell of _space and adds Construction or ConstructionAvailable to cells
            /// that may take a trap. Each Execute touches only its own index, which is why the
            /// parallel-write restriction is lifted.
            /// </summary>
            [BurstCompile]
            private struct FillTrapsDrawAllowedCellJob : IJobFor
            {
                [ReadOnly]
                private GlobalMap _globalMap;
                [ReadOnly]
                private NativeParallelHashSet<int> _buildingHashSet;
                [ReadOnly]
                private MissionConfiguration.GameFaction _faction;

                [NativeDisableParallelForRestriction]
                private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;

                public static void Run(ConstructionDrawTrapsMode mode)
                {
                    var globalMap = mode._system.GetSingleton<GlobalMapFriendlySingleton>().Container;
                    var faction = mode._system.GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction;
            
                    var job = new FillTrapsDrawAllowedCellJob
                    {
                        _globalMap = globalMap,
                        _buildingHashSet = mode._buildingHashSet,
                        _cellFlags = mode._system._cellFlags,
                        _faction = faction
                    };
                    // Finishes pending jobs that use the friendly global map before this job reads
                    // it.
                    mode._system.CompleteDependencies<GlobalMapFriendlySingleton>();
                    job.Run(mode._system._space.Length);
                }

                /// <summary>
                /// Fog cells are left without construction flags, so RasterTrapMoveJob never builds
                /// on them.
                /// </summary>
                public void Execute(int uniformIndex)
                {
                    if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.InFog))
                    {
                        return;
                    }
                    
                    var cellMapIndex = _globalMap.PlayableCellsIndexes[uniformIndex];
                    var isWalkable = _globalMap.FullCellMap[cellMapIndex].IsAllBitSet(GlobalMapCellFlags.Walkable);
                    // Factions other than Undead pass on any walkable cell, while Undead pass only
                    // on cells the global map reports as cursed.
                    var isFactionAllowed = _faction != MissionConfiguration.GameFaction.Undead || _globalMap.Cursed(cellMapIndex);
                    if (!isWalkable || !isFactionAllowed)
                    {
                        return;
                    }
            
                    // Cells already used in this drag are marked Construction rather than
                    // available, so a redraw keeps showing the traps placed so far.
                    var resultType = _buildingHashSet.Contains(uniformIndex) 
                        ? ConstructionCellType.Construction 
                        : ConstructionCellType.ConstructionAvailable;
                    _cellFlags.Add(uniformIndex, resultType);
                }
            }
            
            /// <summary>
            /// Walks the grid cells along the latest pointer segment and queues a trap instance on
            /// each acceptable cell it can afford. It also updates the shared resource, permission
            /// and build flags.
            /// </summary>
            [BurstCompile]
            private struct RasterTrapMoveJob : IJob
            {
                [ReadOnly] 
                private int _objectId;

                [ReadOnly]
                private float2 _currentPosition;
                [ReadOnly]
                private float2 _previousPosition;

                [ReadOnly] 
                private Entity _constructionEntity;
                [ReadOnly]
                private UniformSpace _space;

                [ReadOnly]
                private NativeArray<quaternion> _rotationMap;
                
                [ReadOnly]
                private NativeUniformBoundLayout _buildingLayout;
                [ReadOnly] 
                private NativeParallelHashMap<int, Entity> _prefabMap;

                [ReadOnly]
                private ComponentDataFromEntity<PriceBase> _priceBase;
                [ReadOnly]
                private ComponentDataFromEntity<RawComponents.Orientation> _orientation;

                [ReadOnly]
                private bool _freeConstructionAndTrain;

                private NativeParallelHashSet<int> _buildingHashSet;
                
                /// <summary>
                /// Working copy of the player's resources. Spending is tracked here and only
                /// committed back to the system in Run.
                /// </summary>
                private NativeReference<ResourcesChangeTracker> _resourceChangeTracker;
                private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
                
                [WriteOnly]
                private NativeReference<bool> _hasBuild;
                [WriteOnly]
                private NativeReference<bool> _resourceEnough;
                [WriteOnly]
                private NativeReference<bool> _constructionIsAllowed;
                [WriteOnly]
                private EntityCommandBuffer _ecb;

                /// <summary>
                /// Order matters here. The job fills the command buffer and tracker first, then the
                /// resource update is queued into the same buffer, then playback creates the traps.
                /// Finally the remaining resources become the system's _currentResources, so the
                /// next segment spends from what is left.
                /// </summary>
                public static void Run(ConstructionDrawTrapsMode mode)
                {
                    var prefabMap = mode._system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                    var buildingCacheContainer = mode._system.GetSingleton<BuildingCacheSingleton>().Container;
                    var currentSettings = mode._system.GetSingleton<CurrentSettingsSingleton>();
                    var ecb = new EntityCommandBuffer(Allocator.TempJob);

                    var resourcesChangeTracker = new NativeReference<ResourcesChangeTracker>(Allocator.TempJob)
                    {
                        Value = mode._system._currentResources
                    };
                    var job = new RasterTrapMoveJob
                    {
                        _objectId = mode._system._buildingObjectId,
                        _currentPosition = mode._currentPosition,
                        _previousPosition = mode._previousPosition,
                        _constructionEntity = mode._system._constructionEntity,
                        _space = mode._system._space,
                        _rotationMap = mode._system._rotationMap,
                        _buildingLayout = buildingCacheContainer.BoundLayout,
                        _prefabMap = prefabMap,
                        _priceBase = mode._system.GetComponentDataFromEntity<PriceBase>(true),
                        _orientation = mode._system.GetComponentDataFromEntity<RawComponents.Orientation>(true),
                        _buildingHashSet = mode._buildingHashSet,
                        _resourceChangeTracker = resourcesChangeTracker,
                        _cellFlags = mode._system._cellFlags,
                        _hasBuild = mode._hasBuild,
                        _resourceEnough = mode._system._resourceEnough,
                        _constructionIsAllowed = mode._system._constructionIsAllowed,
                        _ecb = ecb,
                        _freeConstructionAndTrain = currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && currentSettings.sandboxOverride is {cheats: {freeConstructionAndTrain: true}},
                    };
                    // Finishes pending jobs on the building cache before the job reads its bound
                    // layout.
                    mode._system.CompleteDependencies<BuildingCacheSingleton>();
                    job.Run();

                    ResourceUtility.RunUpdateResource(mode._system, resourcesChangeTracker, ecb);
                    
                    ecb.Playback(mode._system.EntityManager);
                    ecb.Dispose();
                    mode._system._currentResources = resourcesChangeTracker.Value;
                    resourcesChangeTracker.Dispose();
                }
                /// <summary>
                /// The prefab and price are looked up once, since every cell gets the same trap.
                /// The orientation comes from the construction preview entity, so all traps share
                /// its facing.
                /// </summary>
                public void Execute()
                {
                    var entityPrefab = _prefabMap[_objectId];
                    var priceBase = _priceBase[entityPrefab].Value(_freeConstructionAndTrain);
                    var orientation = _orientation[_constructionEntity];
                    var resourceChangeTracker = _resourceChangeTracker.Value;
                
                    var iterator = UniformLineRasterIterator.Create(_space, _previousPosition, _currentPosition);
            
                    while (iterator.Next(out var nextPos))
                    {
                        // Reset on every cell, so after the loop it describes only the last cell
                        // visited. If that cell was skipped, it ends false.
                        _constructionIsAllowed.Value = false;
                        var uniformIndex = _space.LocalToIndex(nextPos);
                
                        // Cells are skipped if they were already used this drag, are occupied by a
                        // building layout, are fogged, or were not marked available by
                        // FillTrapsDrawAllowedCellJob.
                        if (_buildingHashSet.Contains(uniformIndex))
                        {
                            continue;
                        }
                        
                        if (_buildingLayout.Has(uniformIndex))
                        {
                            continue;
                        }
                        
                        if (_cellFlags.HasAnyFlag(uniformIndex, ConstructionCellType.InFog))
                        {
                            continue;
                        }
                
                        if (!_cellFlags.HasAnyFlag(uniformIndex, ConstructionCellType.ConstructionAvailable))
                        {
                            continue;
                        }

                        // The cell is flagged and allowed before the affordability check. If the
                        // check fails, it keeps the Construction flag but is not added to the hash
                        // set.
                        _cellFlags.Add(uniformIndex, ConstructionCellType.Construction);
                        _constructionIsAllowed.Value = true;
                        
                        // The loop breaks instead of continuing because every cell costs the same.
                        // Example: with money for 3 traps and 5 available cells on the segment, 3
                        // traps are queued and the loop stops at the 4th.
                        if (!resourceChangeTracker.Enough(priceBase))
                        {
                            break;
                        }
                        
                        resourceChangeTracker.SpentCurrent(priceBase);
                        _hasBuild.Value = true;
                        _buildingHashSet.Add(uniformIndex);
                        var newEntity = _ecb.Instantiate(entityPrefab);
                            
                        // Places the trap at the world-space centre of the cell.
                        _ecb.SetComponent(newEntity, _space.LocalToWorldCenter(nextPos).ToTranslation());
                        // The orientation's enum value indexes _rotationMap, so that map needs an
                        // entry for each orientation value.
                        _ecb.SetComponent(newEntity, _rotationMap[(int) orientation.value].ToRotation());
                        _ecb.SetComponent(newEntity, orientation);
                        // CurrentBuildingForConstruction is what ConstructionComparer sorts by.
                        // ApplyBuild removes it again when the trap is committed.
                        _ecb.AddComponent<RawComponents.ApplyCreateConstruction>(newEntity);
                        _ecb.AddComponent<RawComponents.CurrentBuildingForConstruction>(newEntity);
                    }

                    _resourceChangeTracker.Value = resourceChangeTracker;
                    // Reports whether one more trap would still be affordable after this segment's
                    // spending. ShowResourceMessage reads this value.
                    _resourceEnough.Value = resourceChangeTracker.Enough(priceBase);
                }
            }

            /// <summary>
            /// Commits every entity matched by _buildConstructionQuery as a construction site.
            /// Structural changes are recorded into one command buffer and played back after the
            /// job.
            /// </summary>
            [BurstCompile]
            internal struct BuildDrawTrapJob : IJobEntityBatch
            {
                [ReadOnly]
                private Entity _constructionEntity;
                [ReadOnly]
                private EntityArchetype _pillarArchetype;
                [ReadOnly]
                private EntityTypeHandle _entityTypeHandle;

                [ReadOnly]
                private ComponentTypeHandle<Rotation> _rotationHandle;
                [ReadOnly]
                private ComponentTypeHandle<PriceBase> _priceBaseHandle;
                [ReadOnly]
                private ComponentTypeHandle<Translation> _translationHandle;
                [ReadOnly]
                private ComponentTypeHandle<BuildingBase> _buildingBaseHandle;
                [ReadOnly]
                private ComponentTypeHandle<RawComponents.ConstructionTime> _constructionTimeHandle;
                [ReadOnly]
                private BufferTypeHandle<LinkedEntityGroup> _linkedEntityGroupHandle;

                private ConstructionBuildUtility _buildUtility;
            
                [ReadOnly]
                private bool _freeConstructionAndTrain;
                [ReadOnly] 
                private bool _immediateConstruction;
                
                public static void Run(ConstructionDrawTrapsMode mode)
                {
                    // Returns early so no command buffer or handles are created when nothing is
                    // waiting to be built.
                    if (mode._system._buildConstructionQuery.IsEmptyIgnoreFilter)
                    {
                        return;
                    }
                    
                    var ecb = new EntityCommandBuffer(Allocator.TempJob);
                    var currentSettings = mode._system.GetSingleton<CurrentSettingsSingleton>();
            
                    var job = new BuildDrawTrapJob
                    {
                        _constructionEntity = mode._system._constructionEntity,
                        _pillarArchetype = mode._system._pillarArchetype,
                        _entityTypeHandle = mode._system.GetEntityTypeHandle(),
                        _rotationHandle = mode._system.GetComponentTypeHandle<Rotation>(true),
                        _priceBaseHandle = mode._system.GetComponentTypeHandle<PriceBase>(true),
                        _translationHandle = mode._system.GetComponentTypeHandle<Translation>(true),
                        _buildingBaseHandle = mode._system.GetComponentTypeHandle<BuildingBase>(true),
                        _constructionTimeHandle = mode._system.GetComponentTypeHandle<RawComponents.ConstructionTime>(true),
                        _linkedEntityGroupHandle = mode._system.GetBufferTypeHandle<LinkedEntityGroup>(true),
                        _buildUtility = new ConstructionBuildUtility(mode._system, ecb),
                        _immediateConstruction = currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && currentSettings.sandboxOverride is { cheats: { immediateConstruction: true } },
                        _freeConstructionAndTrain = currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox && currentSettings.sandboxOverride is { cheats: { freeConstructionAndTrain: true } },
                    };
                    // Runs synchronously on the main thread over the query. This matters because
                    // SetGlobalFlags and ApplyBuild write the map and the queue buffer directly.
                    job.Run(mode._system._buildConstructionQuery);
                    
                    ecb.Playback(mode._system.EntityManager);
                    ecb.Dispose();
                }
                public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
                {
                    var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                    var rotations = batchInChunk.GetNativeArray(_rotationHandle);
                    var priceArray = batchInChunk.GetNativeArray(_priceBaseHandle);
                    var translations = batchInChunk.GetNativeArray(_translationHandle);
                    var buildingBases = batchInChunk.GetNativeArray(_buildingBaseHandle);
                    var linkedEntityGroups = batchInChunk.GetBufferAccessor(_linkedEntityGroupHandle);
                    // Checked once per chunk because every entity in a chunk shares one archetype.
                    var hasConstructionTime = batchInChunk.Has(_constructionTimeHandle);

                    for (var i = 0; i < entities.Length; i++)
                    {
                        var e = entities[i];
                        // The construction preview entity can match the query but must stay a
                        // preview, so it is skipped.
                        if (e == _constructionEntity)
                        {
                            continue;
                        }

                        var rotation = rotations[i];
                        var priceBase = priceArray[i];
                        var translation = translations[i];
                        var buildingBase = buildingBases[i];
                        var linkedEntityGroup = linkedEntityGroups[i];

                        _buildUtility.PlaySound(buildingBase, true);
                        _buildUtility.SetConstructionTime(e, hasConstructionTime);

                        var halfSize = _buildUtility.GetHalfSize(buildingBase);
                        // Unit scale is used, so the footprint size comes only from halfSize.
                        var ltw = float4x4.TRS(translation.Value, rotation.Value, new float3(1));
                        _buildUtility.SetGlobalFlags(ltw, halfSize);
                        _buildUtility.SetMapBounds(e, buildingBase, ltw, halfSize);
                        _buildUtility.SetProjectileBounds(linkedEntityGroup);

                        // The price goes through the same free-construction flag used while
                        // drawing, so the work amount matches what was charged.
                        _buildUtility.ApplyBuild(e, priceBase.Value(_freeConstructionAndTrain), _immediateConstruction);
                        
                        // The pillar helper is added only to builds that go through the
                        // construction queue.
                        if (!_immediateConstruction)
                        {
                            _buildUtility.AddConstructionHelper(e, _pillarArchetype);
                        }

                        _buildUtility.UpdateLinkedEntities(linkedEntityGroup);
                    }
                }
            }
        }
        
        /// <summary>
        /// Orders entities by orderIndex of CurrentBuildingForConstruction. Example: order 2
        /// against order 5 gives a negative result, so the first entity sorts first. If either
        /// entity lacks the component the result is 0, so mixed sets have no strict order.
        /// </summary>
        private struct ConstructionComparer : IComparer<Entity>
        {
            [ReadOnly]
            private ComponentDataFromEntity<RawComponents.CurrentBuildingForConstruction> _currentBuildingForConstructionData;
            
            public ConstructionComparer(SystemBase system)
            {
                _currentBuildingForConstructionData = system.GetComponentDataFromEntity<RawComponents.CurrentBuildingForConstruction>(true);
            }

            public int Compare(Entity x, Entity y)
            {
                if (_currentBuildingForConstructionData.HasComponent(x) && _currentBuildingForConstructionData.HasComponent(y))
                {
                    var leftCurrentBuildingForConstruction = _currentBuildingForConstructionData[x];
                    return leftCurrentBuildingForConstruction.orderIndex.CompareTo(_currentBuildingForConstructionData[y].orderIndex);
                }
                
                return 0;
            }
        }

        /// <summary>
        /// Adds InFog to each construction cell that has no visible global fog cell in its area.
        /// Construction and global spaces may have different grids, so each cell is converted
        /// through world space.
        /// </summary>
        [BurstCompile]
        private struct FillFogCellJob : IJobFor
        {
            [ReadOnly]
            private UniformSpace _space;
            [ReadOnly]
            private UniformSpace _globalSpace;
            [ReadOnly]
            private NativeArray<int> _fogMap;
            [ReadOnly]
            private ConstructionModeType _modeType;
            [NativeDisableParallelForRestriction]
            private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
            
            public static FillFogCellJob GetJob(ConstructionSystem system)
            {
                return new FillFogCellJob
                {
                    _space = system._space,
                    _globalSpace = system._globalSpace,
                    _fogMap = FogOfWarCalculationSystem.FogMapStatic,
                    _cellFlags = system._cellFlags,
                    _modeType = system._modeType
                };
            }
            
            public void Execute(int uniformIndex)
            {
                if (IsInFog(uniformIndex))
                {
                    _cellFlags.Add(uniformIndex, ConstructionCellType.InFog);
                }
            }

            /// <summary>
            /// The parameter is a copy, so reusing uniformIndex below does not change the index
            /// Execute flags. Any overlapping in-space global cell with a non-zero fog value makes
            /// the cell visible. If none qualifies, including when every overlapping cell is out of
            /// space, the cell counts as fogged.
            /// </summary>
            private bool IsInFog(int uniformIndex)
            {
                var localPos = _space.IndexToLocal(uniformIndex);
                var worldPos = _space.LocalToWorldBoundSafe(localPos);
                var bounds = _globalSpace.WorldToLocalBound(worldPos);

                if (_modeType == ConstructionModeType.RestrictedPlacement)
                {
                    // In RestrictedPlacement the search bound is widened by the offset
                    // (-2,-2,2,2), so visibility up to two cells away keeps the cell out of fog.
                    bounds += new int4(-2, -2, 2, 2);
                }

                var iterator = new UniformSpaceIterator(bounds);
                while (iterator.Next(out localPos))
                {
                    // Cells outside the global space are ignored rather than treated as fog, which
                    // avoids reading past the fog map.
                    if (!_globalSpace.IsInSpace(localPos))
                    {
                        continue;
                    }
                    
                    uniformIndex = _globalSpace.LocalToIndex(localPos);
                    if (_fogMap[uniformIndex] != 0)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
