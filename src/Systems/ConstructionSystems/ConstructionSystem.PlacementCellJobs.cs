/*
 * Builds per-cell construction flags around farms and map placements, and holds jobs that clean up
 * section buildings. FillFarmAllowedCellJob marks walkable cells in a ring around a farm and its
 * fields as Allow, then removes Allow from their own footprints. FillPlacementsCellJob walks the
 * map placements found for the chosen building object id and marks Allow, CanBeInstantiate and
 * Placement cells. Both jobs write into the system's shared _cellFlags through the same _space,
 * and each GetJob completes jobs touching GlobalMapFriendlySingleton before copying the map. The
 * batch jobs queue skinning removal, tagging and destruction on an EntityCommandBuffer, while
 * SectionBuildData owns the native containers for one section.
 */
using System;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using static ScriptableObjectDefinitions.MissionConfiguration;
using ScriptableObjectDefinitions.Structs;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using EntityQuery = Unity.Entities.EntityQuery;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Utility.NativeContainers;
using Debug = UnityEngine.Debug;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        private partial struct FillFarmAllowedCellJob : IJob
        {
            /// <summary>
            /// Completes outstanding work on GlobalMapFriendlySingleton before its Container is
            /// copied, so the job never reads the map while a scheduled writer is still running.
            /// All component lookups are taken read-only, and the faction comes from the current
            /// mission settings.
            /// </summary>
            public static FillFarmAllowedCellJob GetJob(ConstructionSystem system)
            {
                system.CompleteDependencies<GlobalMapFriendlySingleton>();

                var prefabMapSingleton = system.GetSingleton<PrefabsMapSingleton>();

                var globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container;

                return new FillFarmAllowedCellJob
                {
                    _space = system._space,
                    _farmConstructionEntity = system._constructionFarmEntity,
                    _prefabMap = prefabMapSingleton.prefabsMap,
                    _globalMap = globalMap,

                    _farm = system.GetComponentDataFromEntity<Farm>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _rotation = system.GetComponentDataFromEntity<Rotation>(true),
                    _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _farmFieldElement = system.GetBufferFromEntity<FarmFieldElement>(true),

                    _cellFlags = system._cellFlags,


                    _faction = system.GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction,
                };
            }

            /// <summary>
            /// The ring width is the width of the farm-field prefab, looked up by its object id in
            /// the prefab map. Every fill pass runs before any clear pass. As a result, a ring cell
            /// of one field that falls inside the farm or another field ends up without Allow. If
            /// the two loops were interleaved, a later fill could add that cell back.
            /// </summary>
            public void Execute()
            {
                var farm = _farm[_farmConstructionEntity];
                var farmFieldPrefab = _prefabMap[farm.farmFieldObjectIdValue.Value];
                int farmCellSize;

                var buildingBase = _buildingBase[farmFieldPrefab];
                farmCellSize = buildingBase.value.Value.width;

                FillAllowedCell(_farmConstructionEntity, farmCellSize);
                // A farm with no FarmFieldElement buffer gets its own ring and nothing more.
                if (_farmFieldElement.HasComponent(_farmConstructionEntity))
                {
                    var farmFieldElements = _farmFieldElement[_farmConstructionEntity];
                    for (int i = 0; i < farmFieldElements.Length; i++)
                    {
                        FillAllowedCell(farmFieldElements[i].farmField, farmCellSize);
                    }
                }

                ClearAllowedCell(_farmConstructionEntity);
                if (_farmFieldElement.HasComponent(_farmConstructionEntity))
                {
                    var farmFieldElements = _farmFieldElement[_farmConstructionEntity];
                    for (int i = 0; i < farmFieldElements.Length; i++)
                    {
                        ClearAllowedCell(farmFieldElements[i].farmField);
                    }
                }
            }

            /// <summary>
            /// Expands the entity's local bound by farmCellSize on every side and marks each
            /// in-space cell that passes HasGlobalFlag as Allow. Cells are only ever added here;
            /// removal is left to ClearAllowedCell.
            /// </summary>
            private void FillAllowedCell(Entity e, int farmCellSize)
            {
                var position = _translation[e].Value;
                var rotation = _rotation[e].Value;
                // Scale is fixed at one, so only position and rotation shape the world-to-local
                // bound.
                var transform = float4x4.TRS(position, rotation, new float3(1f));

                var building = _buildingBase[e];
                var bound = _space.WorldToLocalBound(transform, building.value.Value);

                // xy holds the minimum corner and zw the maximum. For example, bound (10,10,13,13)
                // with farmCellSize 2 gives an outer bound of (8,8,15,15).
                var outerBound = new int4(bound.xy - farmCellSize, bound.zw + farmCellSize);

                UniformSpaceIterator outerIterator = new UniformSpaceIterator(outerBound);
                while (outerIterator.Next(out int2 local))
                {
                    // A cell is skipped as a corner when its x lies on either x edge and its y
                    // lies on either y edge. With outer bound (8,8,15,15), cell (8,8) is skipped
                    // but (8,9) is tested, which rounds off the ring's corners.
                    if (_space.IsInSpace(local) == false || math.any(local.x == outerBound.xz) && math.any(local.y == outerBound.yw))
                    {
                        continue;
                    }

                    int uniformIndex = _space.LocalToIndex(local);
                    if (HasGlobalFlag(uniformIndex, GlobalMapCellFlags.Walkable))
                        _cellFlags.Add(uniformIndex, ConstructionCellType.Allow);
                }
            }

            /// <summary>
            /// Removes Allow from every in-space cell of the entity's unexpanded footprint. This
            /// undoes what the fill passes marked underneath the farm and its fields.
            /// </summary>
            private void ClearAllowedCell(Entity e)
            {
                var position = _translation[e].Value;
                var rotation = _rotation[e].Value;
                var transform = float4x4.TRS(position, rotation, new float3(1f));

                var building = _buildingBase[e];
                var bound = _space.WorldToLocalBound(transform, building.value.Value);

                UniformSpaceIterator outerIterator = new UniformSpaceIterator(bound);
                while (outerIterator.Next(out var local))
                {
                    if (_space.IsInSpace(local))
                    {
                        int uniformIndex = _space.LocalToIndex(local);
                        _cellFlags.Remove(uniformIndex, ConstructionCellType.Allow);
                    }
                }
            }

            /// <summary>
            /// Returns false at once for a cell already flagged Disallow. Otherwise the cell
            /// qualifies only if its global flags contain every bit of resourceCellFlag and the
            /// faction may use it.
            /// </summary>
            private bool HasGlobalFlag(int uniformIndex, GlobalMapCellFlags resourceCellFlag)
            {
                if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Disallow))
                    return false;

                // Uniform indices are local to _space. PlayableCellsIndexes translates them into
                // indices for FullCellMap and the cursed lookup.
                var globalIndex = _globalMap.PlayableCellsIndexes[uniformIndex];

                GlobalMapCellFlags cellFlags = _globalMap.FullCellMap[globalIndex];

                // Any faction other than Undead may use every cell. Undead may use only cursed
                // cells.
                var canIUseThisCell = _faction != GameFaction.Undead || _globalMap.Cursed(globalIndex);

                return cellFlags.IsAllBitSet(resourceCellFlag) && canIUseThisCell;
            }
        }

        [BurstCompile]
        private struct FillPlacementsCellJob : IJob
        {
            /// <summary>
            /// Read-only inputs copied in GetJob; _rotationMap is indexed by a placement's
            /// orientation value.
            /// </summary>
            [ReadOnly] private int _buildingObjectId;
            [ReadOnly] private float2 _buildingWorldHalfSize;
            [ReadOnly] private GlobalMap _globalMap;
            [ReadOnly] private UniformSpace _space;
            [ReadOnly] private NativeArray<quaternion> _rotationMap;
            [ReadOnly] private GameFaction _faction;

            [NativeDisableParallelForRestriction]
            private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;

            /// <summary>
            /// The half size is width and length multiplied by the map's CellSizeHalf. For example,
            /// width 3, length 2 and CellSizeHalf 0.5 give (1.5, 1.0).
            /// </summary>
            public static FillPlacementsCellJob GetJob(ConstructionSystem system)
            {
                system.CompleteDependencies<GlobalMapFriendlySingleton>();

                var entityManager = system.EntityManager;
                var buildingBase = entityManager.GetComponentData<BuildingBase>(system._constructionEntity);
                var buildingData = buildingBase.value.Value;

                var globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
                float cellSize = globalMap.CellSizeHalf;

                return new FillPlacementsCellJob
                {
                    _space = system._space,
                    _cellFlags = system._cellFlags,
                    _rotationMap = system._rotationMap,
                    _globalMap = globalMap,
                    _buildingWorldHalfSize = new float2(buildingData.width, buildingData.length) * cellSize,
                    _buildingObjectId = system._buildingObjectId,
                    _faction = system.GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction,
                };
            }

            /// <summary>
            /// Walks the map's placements for _buildingObjectId one at a time, advancing the
            /// iterator returned by the first lookup. If no placement exists, nothing is written.
            /// </summary>
            public void Execute()
            {
                var hasPlacement = _globalMap.TryGetPlacementByObjectId(_buildingObjectId, out MapObjectPlacement placement, out var iterator);

                while (hasPlacement)
                {
                    // The placement orientation is cast to int and used as an index into
                    // _rotationMap.
                    var transform = float4x4.TRS(placement.position.ToF3(), _rotationMap[(int)placement.orientation], new float3(1f));
                    var localPlacementBound = _space.WorldToLocalBound(transform, _buildingWorldHalfSize);

                    UniformSpaceIterator outerIterator = new UniformSpaceIterator(localPlacementBound);
                    // Becomes true as soon as any in-space cell of this placement fails either the
                    // walkability test or the faction test.
                    bool hasPlaceableCells = false;
                    while (outerIterator.Next(out int2 local))
                    {
                        if (_space.IsInSpace(local))
                        {
                            int uniformIndex = _space.LocalToIndex(local);
                            // Passing cells get Allow. Failing cells, including those already
                            // marked Disallow, only set the flag.
                            if (HasGlobalFlag(uniformIndex, GlobalMapCellFlags.Walkable))
                                _cellFlags.Add(uniformIndex, ConstructionCellType.Allow);
                            else
                                hasPlaceableCells = true;

                            // This test checks the faction and curse alone, with no regard to
                            // Disallow or walkability. A cell can therefore get CanBeInstantiate
                            // even when it did not get Allow.
                            if (_faction != GameFaction.Undead || _globalMap.Cursed(_globalMap.PlayableCellsIndexes[uniformIndex]))
                                _cellFlags.Add(uniformIndex, ConstructionCellType.CanBeInstantiate);
                            else
                                hasPlaceableCells = true;
                        }
                    }

                    // Marks the whole in-space footprint as Placement, not just the failing cells.
                    // A second pass is needed because the decision is known only after every cell
                    // has been checked.
                    if (hasPlaceableCells)
                    {
                        outerIterator = new UniformSpaceIterator(localPlacementBound);
                        while (outerIterator.Next(out int2 local))
                        {
                            if (_space.IsInSpace(local))
                                _cellFlags.Add(_space.LocalToIndex(local), ConstructionCellType.Placement);
                        }
                    }

                    hasPlacement = _globalMap.TryGetNextPlacement(out placement, ref iterator);
                }
            }

            /// <summary>
            /// Same rule as FillFarmAllowedCellJob.HasGlobalFlag: Disallow wins, then all bits of
            /// the requested flag are required, and Undead needs a cursed cell.
            /// </summary>
            private bool HasGlobalFlag(int uniformIndex, GlobalMapCellFlags resourceCellFlag)
            {
                if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Disallow))
                    return false;

                var globalIndex = _globalMap.PlayableCellsIndexes[uniformIndex];

                GlobalMapCellFlags cellFlags = _globalMap.FullCellMap[globalIndex];

                var canIUseThisCell = _faction != GameFaction.Undead || _globalMap.Cursed(globalIndex);

                return cellFlags.IsAllBitSet(resourceCellFlag) && canIUseThisCell;
            }
        }

        /// <summary>
        /// Owns the per-section native containers together with the section's id data and prices.
        /// The owner must call Dispose once the data is no longer needed.
        /// </summary>
        private struct SectionBuildData : IDisposable
        {
            public int SectionIndex;
            public SectionBuildingData SectionItemsObjectIds;
            public PriceBaseData Price;
            public PriceBaseData UpgradePrice;
            public PriceBaseData OverridePrice;
            public NativeArray<float3> SectionPositionMap;
            public NativeList<SectionItem> SectionItems;
            public NativeIndexedList<Entity> SectionUniformCache;
            public NativeUniformBoundLayout SectionUniformBoundLayout;
            public NativeUniformCounter SectionItemCounter;

            public NativeUniqIndexStack UpdateIndexes;

            /// <summary>
            /// Each container is disposed only if IsCreated reports it allocated. This lets a
            /// struct with containers that were never created still be disposed.
            /// SectionItemsObjectIds and the price fields are left untouched here.
            /// </summary>
            public void Dispose()
            {
                if (SectionPositionMap.IsCreated)
                    SectionPositionMap.Dispose();
                if (SectionUniformCache.IsCreated)
                    SectionUniformCache.Dispose();
                if (SectionUniformBoundLayout.IsCreated)
                    SectionUniformBoundLayout.Dispose();
                if (SectionItemCounter.IsCreated)
                    SectionItemCounter.Dispose();
                if (SectionItems.IsCreated)
                    SectionItems.Dispose();
                if (UpdateIndexes.IsCreated)
                    UpdateIndexes.Dispose();
            }
        }

        /// <summary>
        /// For each entity with SectionBuilding and SectionSkinning, queues destruction of its
        /// skinning entity and re-enabling of its view entity. Nothing changes until the command
        /// buffer is played back.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct ConstructionSystem_LambdaJob_0_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            public EntityCommandBuffer ecb;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<SectionBuilding> __sectionBuildingTypeHandle;
            [ReadOnly] public ComponentTypeHandle<SectionSkinning> __skinningTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Disabled> __Unity_Entities_Disabled_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in SectionBuilding sectionBuilding,
                [NoAlias] in SectionSkinning skinning)
            {
                // Entity.Null means there is no skinning entity to destroy.
                if (skinning.entity != Entity.Null)
                    ecb.DestroyEntity(skinning.entity);

                // The Disabled check reads the world as it was before playback. A Disabled
                // component that is only queued on the buffer is not seen here.
                if (__Unity_Entities_Disabled_FromEntity.HasComponent(sectionBuilding.viewEntity))
                    ecb.RemoveComponent<Disabled>(sectionBuilding.viewEntity);
            }

            /// <summary>
            /// Reads the entity, SectionBuilding and SectionSkinning arrays of the chunk in
            /// parallel, so index i in each refers to the same entity.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var sectionBuildings = chunk.GetNativeArray(__sectionBuildingTypeHandle);
                var skinnings = chunk.GetNativeArray(__skinningTypeHandle);

                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    var sectionBuilding = sectionBuildings[i];
                    var skinning = skinnings[i];
                    OriginalLambdaBody(entities[i], in sectionBuilding, in skinning);
                }
            }
        }

        [NoAlias]
        [BurstCompile]
        internal struct ConstructionSystem_LambdaJob_1_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            public EntityCommandBuffer ecb;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e)
            {
                // Every entity in the matching chunks receives SectionSkinningTask through the
                // command buffer, with no condition.
                ecb.AddComponent<SectionSkinningTask>(e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);

                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    OriginalLambdaBody(entities[i]);
                }
            }
        }

        [BurstCompile]
        [NoAlias]
        internal struct ConstructionSystem_LambdaJob_2_Job : IJobEntityBatch
        {
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static InternalCompilerInterface.JobEntityBatchRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            public EntityCommandBuffer ecb;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e)
            {
                // Queues destruction of every entity in each chunk this job receives. Which
                // entities those are depends on the query it runs over.
                ecb.DestroyEntity(e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);

                for (int i = 0, chunkEntityCount = chunk.Count; i != chunkEntityCount; i++)
                {
                    OriginalLambdaBody(entities[i]);
                }
            }
        }

        [NoAlias]
        [BurstCompile]
        private partial struct ConstructionSystem_LambdaJob_3_Job : IJob
        {
            internal static InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;

            /// <summary>
            /// localBound is the area to scan, in local coordinates. The layout maps each local
            /// cell to an index in buildingCache.
            /// </summary>
            public int4 localBound;
            public EntityCommandBuffer commandBuffer;
            public NativeIndexedList<Entity> buildingCache;
            public NativeUniformBoundLayout buildingUniformLayout;
            [ReadOnly] public ComponentDataFromEntity<DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<SectionBuilding> __Components_SectionBuilding_FromEntity;

            /// <summary>
            /// Requests destruction of the section buildings found under localBound, with
            /// KeepBlockCells set. A building that covers several scanned cells gets one command
            /// per cell. This happens because the DelayedDestroy check sees only the world before
            /// playback, not the requests already queued.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                UniformSpaceIterator bIterator = new UniformSpaceIterator(localBound);
                while (bIterator.Next(out int2 currentLocalPosition))
                {
                    // Cells with no building in the layout are skipped.
                    if (!buildingUniformLayout.Has(currentLocalPosition)) continue;

                    var buildingIndex = buildingUniformLayout[currentLocalPosition];
                    var buildingEntity = buildingCache[buildingIndex];

                    // Buildings already marked DelayedDestroy are left alone.
                    if (!__Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(buildingEntity))
                    {
                        if (__Components_SectionBuilding_FromEntity.HasComponent(buildingEntity))
                        {
                            // KeepBlockCells is set to true on every request made here.
                            commandBuffer.AddComponent<BuildingDestroyRequest>(buildingEntity, new BuildingDestroyRequest() { KeepBlockCells = true });
                        }
                        else
                        {
                            // A building without SectionBuilding is only logged as an error and is
                            // not destroyed.
                            Debug.LogError($"Try destroy wall '{buildingEntity}' on local position '{currentLocalPosition}' without wall data.");
                        }
                    }
                }
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }
    }
}
