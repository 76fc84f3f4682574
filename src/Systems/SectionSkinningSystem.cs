/*
 * Keeps the look of section buildings in step with their neighbours on the building grid. The
 * first job consumes CheckSectionSkinningTask requests and flags each SectionBuilding that touches
 * the placed footprint's outer ring with a SectionSkinningTask. The second job turns each flagged
 * section's four neighbouring cells into a 4-bit mask and looks up the shape and orientation in
 * the sign-type table. When these differ from the current ones, it rebuilds the entity with a new
 * object id, a new view child, re-created obstacle children and a new LinkedEntityGroup. Both jobs
 * only read the shared building cache and write through command buffers, so their changes appear
 * when those buffers play back.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using Rotation = Unity.Transforms.Rotation;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// Runs after resource delivery. OnCreate limits updates to frames where a check or skinning
    /// task exists and the building cache singleton is present.
    /// </summary>
    [UpdateAfter(typeof(ResourceDeliveryGroup))]
    public class SectionSkinningSystem : SystemBaseSimulation
    {
        #region Fields
        /// <summary>
        /// GetSectionSign returns LeftSign as its value for a connected cell. GetSectionItemType
        /// multiplies the four results by 1, 2, 4 and 8, the values of LeftSign, TopSign, RightSign
        /// and BottomSign, so the mask's bit order is left, top, right, bottom.
        /// </summary>
        private const int LeftSign = 0b1;
        private const int TopSign = 0b10;
        private const int RightSign = 0b100;
        private const int BottomSign = 0b1000;
        /// <summary>
        /// Holds one rotation per orientation and is indexed by the orientation enum's integer
        /// value. It is filled from Constants.Rotations with persistent allocation in OnCreate,
        /// released in OnDestroy, and read by both jobs.
        /// </summary>
        private NativeArray<quaternion> _rotations;

        /// <summary>
        /// OnCreateForCompiler builds these queries and read-only handles. Each handle is refreshed
        /// with Update(this) right before its job is scheduled, because a handle taken earlier can
        /// be stale after structural changes.
        /// </summary>
        private EntityQuery SectionSkinningSystem_LambdaJob_0_Query;
        private EntityQuery SectionSkinningSystem_LambdaJob_1_Query;
        private ComponentTypeHandle<CheckSectionSkinningTask> __Components_RawComponents_CheckSectionSkinningTask_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Orientation> __Components_RawComponents_Orientation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<ObjectId> __Components_RawComponents_ObjectId_RO_ComponentTypeHandle;
        #endregion

        #region Methods
        #region NotBurstCompiled
        [ExcludeFromDocs]
        protected override void OnCreate()
        {
            base.OnCreate();
            _rotations = new NativeArray<quaternion>(Constants.Rotations, Allocator.Persistent);
            // With the Any filter, one kind of task is enough to let the system update. A pending
            // check with no skinning tasks still runs.
            RequireForUpdate(GetEntityQuery(new []{new EntityQueryDesc
            {
                Any = new ComponentType[]{
                    ComponentType.ReadOnly<Components.RawComponents.CheckSectionSkinningTask>(),
                    ComponentType.ReadOnly<Components.RawComponents.SectionSkinningTask>()
                }
            }}));
            // The building cache singleton supplies the grid space, the cell-to-bound layout and
            // the entity list that both jobs read, so no update runs without it.
            RequireSingletonForUpdate<BuildingCacheSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // The IsCreated check keeps Dispose from running on an array that was never allocated.
            if (_rotations.IsCreated)
            {
                _rotations.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Adds, sets and instantiations go to the change buffer, and every destruction goes to
            // the destroy buffer. The jobs never change entities directly.
            var ecb = ChangeCommandBuffer;
            var destroyBuffer = DestroyCommandBuffer;
            var buildingCacheContainer = this.GetSingleton<BuildingCacheSingleton>().Container;
            var buildingSpace = buildingCacheContainer.Space;
            var buildingCache = buildingCacheContainer.Cache;
            var buildingBoundLayout = buildingCacheContainer.BoundLayout;
            var rotations = _rotations;
            var prefabMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            // This table is indexed by the neighbour mask, so it must have an entry at every index
            // from 0 to 15.
            var signTypeMap = ConstructionSystems.ConstructionSystem.SignTypeMap;
            var sectionBuildingData = GetComponentDataFromEntity<SectionBuilding>(true);
            var wallMergeData = GetComponentDataFromEntity<WallMerge>(true);
            var gateBaseData = GetComponentDataFromEntity<GateBase>(true);

            // Dependency is combined with the building cache's read dependency before scheduling.
            // After both jobs it is handed back through AddReadDependency, which orders these
            // cache reads against other work on the singleton.
            Dependency = this.GetReadDependency<BuildingCacheSingleton>(Dependency);

            #region PlacementOrientation

            // Job 1 is chained after job 0 on Dependency. The SectionSkinningTask that job 0 adds
            // only exists once the change buffer plays back, so sections flagged here are
            // reskinned by a later run of job 1.
            SectionSkinningSystem_LambdaJob_0_Execute(ecb, destroyBuffer, buildingSpace, buildingCache, buildingBoundLayout, rotations);

            #endregion

            #region Prefab Reconstruct

            // This read-only lookup serves both the section's current children and the new
            // prefab's children in job 1.
            var children = GetBufferFromEntity<LinkedEntityGroup>(true);

            SectionSkinningSystem_LambdaJob_1_Execute(ecb, destroyBuffer, buildingSpace, buildingCache, buildingBoundLayout, rotations, prefabMap,
                signTypeMap, sectionBuildingData, wallMergeData, gateBaseData, children);

            #endregion

            this.AddReadDependency<BuildingCacheSingleton>(Dependency);
        }

        /// <summary>
        /// Instantiates the prefab through the change buffer and parents it to entity with
        /// LocalToParent, so its transform follows the section. It also appends the new entity to
        /// linkedEntities so the rebuilt LinkedEntityGroup includes it. The returned entity is a
        /// deferred command-buffer entity and is only usable in further commands on that same
        /// buffer.
        /// </summary>
        private static Entity InstantiateChild(Entity entity, Entity prefabEntity, EntityCommandBuffer changeBuffer, NativeList<LinkedEntityGroup> linkedEntities)
        {
            var newChild = changeBuffer.Instantiate(prefabEntity);
            changeBuffer.AddComponent(newChild, new Parent{Value = entity});
            changeBuffer.AddComponent<LocalToParent>(newChild);
            linkedEntities.Add(newChild);

            return newChild;
        }

        /// <summary>
        /// Builds the neighbour mask from the left, top, right and bottom cells and returns the
        /// matching table entry. Each sign is 0 or 1, so a section with neighbours only left and
        /// right gives 1 | 4 = 5, and one surrounded on all four sides gives 15.
        /// </summary>
        private static SectionViewData GetSectionItemType(int2 localPosition, NativeArray<SectionViewData> signTypeMap, ComponentDataFromEntity<SectionBuilding> sectionBuildingData, ComponentDataFromEntity<WallMerge> wallMergeData,
            ComponentDataFromEntity<GateBase> gateBaseData, UniformSpace buildingSpace, NativeUniformBoundLayout buildingBoundLayout, NativeIndexedList<Entity> buildingCache)
        {
            var sign = GetSectionSign(localPosition.Left(), sectionBuildingData, wallMergeData, gateBaseData, buildingSpace, buildingBoundLayout, buildingCache)
                       | 2 * GetSectionSign(localPosition.Top(), sectionBuildingData, wallMergeData, gateBaseData, buildingSpace, buildingBoundLayout, buildingCache)
                       | 4 * GetSectionSign(localPosition.Right(), sectionBuildingData, wallMergeData, gateBaseData, buildingSpace, buildingBoundLayout, buildingCache)
                       | 8 * GetSectionSign(localPosition.Bottom(), sectionBuildingData, wallMergeData, gateBaseData, buildingSpace, buildingBoundLayout, buildingCache);

            return signTypeMap[sign];
        }

        /// <summary>
        /// Returns 1 when the cell counts as a connection and 0 otherwise. Cells outside the space
        /// and empty cells give 0, and any SectionBuilding counts. Among other buildings only those
        /// with WallMerge count, and a WallMerge that also has GateBase counts only at a corner
        /// cell of its bound.
        /// </summary>
        private static int GetSectionSign(int2 localPosition, ComponentDataFromEntity<SectionBuilding> sectionBuildingData, ComponentDataFromEntity<WallMerge> wallMergeData,
            ComponentDataFromEntity<GateBase> gateBaseData, UniformSpace buildingSpace, NativeUniformBoundLayout buildingBoundLayout, NativeIndexedList<Entity> buildingCache)
        {
            if (!buildingSpace.IsInSpace(localPosition))
                return 0;

            var localIndex = buildingSpace.LocalToIndex(localPosition);
            if (!buildingBoundLayout.Has(localIndex))
                return 0;

            var boundIndex = buildingBoundLayout[localIndex];
            var entity = buildingCache[boundIndex];
            // A section counts wherever the probed cell lies inside that section's bound.
            if (sectionBuildingData.HasComponent(entity))
                return LeftSign;

            if (!wallMergeData.HasComponent(entity))
                return 0;

            if (!gateBaseData.HasComponent(entity))
                return LeftSign;

            // For a gate, x must equal boundary.x or boundary.z and y must equal boundary.y or
            // boundary.w, which places the cell at a corner of the bound. For a bound (3,5,6,5),
            // cell (3,5) returns 1 but (4,5) returns 0 because x matches neither edge.
            var boundary = buildingBoundLayout.GetBound(boundIndex);
            if (localPosition.x != boundary.x && localPosition.x != boundary.z)
                return 0;

            if (localPosition.y != boundary.y && localPosition.y != boundary.w)
                return 0;

            return LeftSign;
        }
        #endregion

        /// <summary>
        /// Schedule runs the job on a single thread, which fits the non-parallel command buffers it
        /// writes to.
        /// </summary>
        private void SectionSkinningSystem_LambdaJob_0_Execute(EntityCommandBuffer ecb, EntityCommandBuffer destroyBuffer, UniformSpace buildingSpace, NativeIndexedList<Entity> buildingCache, NativeUniformBoundLayout buildingBoundLayout, NativeArray<quaternion> rotations)
        {
            __Components_RawComponents_CheckSectionSkinningTask_RO_ComponentTypeHandle.Update(this);
            var job = new SectionSkinningSystem_LambdaJob_0_Job{
                ecb = ecb,
                destroyBuffer = destroyBuffer,
                buildingSpace = buildingSpace,
                buildingCache = buildingCache,
                buildingBoundLayout = buildingBoundLayout,
                rotations = rotations,
                __requestEntityTypeHandle = GetEntityTypeHandle(),
                __checkTaskTypeHandle = __Components_RawComponents_CheckSectionSkinningTask_RO_ComponentTypeHandle,
                __Components_SectionBuilding_FromEntity = GetComponentDataFromEntity<SectionBuilding>(true),
            };
            Dependency = job.Schedule(SectionSkinningSystem_LambdaJob_0_Query, Dependency);
        }
        #region LambdaJobs
        /// <summary>
        /// For each placement check request, this job destroys the request and flags each
        /// SectionBuilding occupying a cell just outside the placed footprint.
        /// </summary>
        [NoAlias, BurstCompile]
        internal struct SectionSkinningSystem_LambdaJob_0_Job : IJobEntityBatch
        {
            public EntityCommandBuffer ecb;
            public EntityCommandBuffer destroyBuffer;
            public UniformSpace buildingSpace;
            [ReadOnly]
            public NativeIndexedList<Entity> buildingCache;
            [ReadOnly]
            public NativeUniformBoundLayout buildingBoundLayout;
            public NativeArray<quaternion> rotations;
            [ReadOnly]
            public EntityTypeHandle __requestEntityTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<CheckSectionSkinningTask> __checkTaskTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<SectionBuilding> __Components_SectionBuilding_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity requestEntity, [NoAlias] in CheckSectionSkinningTask checkTask)
            {
                // The request is destroyed before any lookup, so each check runs once even if no
                // section is found around it.
                destroyBuffer.DestroyEntity(requestEntity);
                // Left and Right orientations swap the footprint's axes, so a building sized (3,2)
                // occupies (2,3) cells when turned.
                var size = checkTask.orientation == EnumsStorage.OrientationType.Right || checkTask.orientation == EnumsStorage.OrientationType.Left
                    ? checkTask.buildingSize.yx
                    : checkTask.buildingSize;
                // This is the half extent of the turned footprint, scaled by UnitPerUnit. For
                // example, size (3,2) gives (1.5,1) before scaling. WorldToLocalBound uses it with
                // the placement transform to get the covered cell rectangle.
                var unitOffset = (float2)size / 2;
                unitOffset *= buildingSpace.UnitPerUnit;

                var globalTrans = float4x4.TRS(checkTask.position.ToF3(), rotations[(int)checkTask.orientation], (float3)1);
                var boundary = buildingSpace.WorldToLocalBound(globalTrans, unitOffset);

                // These are inclusive cell counts per axis: a bound from x = 2 to x = 4 gives 3.
                // The capacity 2 * (outer.x + outer.y) equals the number of cells the two loops
                // below add.
                var outer = new int2(boundary.z - boundary.x, boundary.w - boundary.y) + 1;

                var localOuters = new NativeList<int2>(2 * (outer.x + outer.y), Allocator.Temp);
                // The first loop takes the rows just below y and just above w for every covered x.
                // The second takes the columns just left of x and right of z for every covered y.
                // Diagonal corner cells are left out, which matches the four-neighbour rule of
                // GetSectionSign.
                for (var x = boundary.x; x <= boundary.z; x++)
                {
                    localOuters.Add(new int2(x, boundary.y - 1));
                    localOuters.Add(new int2(x, boundary.w + 1));
                }

                for (var y = boundary.y; y <= boundary.w; y++)
                {
                    localOuters.Add(new int2(boundary.x - 1, y));
                    localOuters.Add(new int2(boundary.z + 1, y));
                }

                for (var i = 0; i < localOuters.Length; i++)
                {
                    var localPosition = localOuters[i];

                    // This uses the same cell lookup as GetSectionSign. Only SectionBuilding
                    // occupants are flagged; walls and gates are never given a skinning task here.
                    if (!buildingSpace.IsInSpace(localPosition))
                        continue;

                    var localIndex = buildingSpace.LocalToIndex(localPosition);
                    if (!buildingBoundLayout.Has(localIndex))
                        continue;

                    var boundIndex = buildingBoundLayout[localIndex];
                    var entity = buildingCache[boundIndex];
                    if (!__Components_SectionBuilding_FromEntity.HasComponent(entity))
                        continue;

                    ecb.AddComponent<SectionSkinningTask>(entity);
                }
            }
            /// <summary>
            /// Each component value is copied out of the chunk array, so the body cannot write
            /// chunk data directly.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {   
                var Length = chunk.Count;
                var requestEntityArray = chunk.GetNativeArray(__requestEntityTypeHandle);
                var checkTaskArray = chunk.GetNativeArray(__checkTaskTypeHandle);
                for (var i = 0; i < Length; i++)
                {
                    var requestEntity = requestEntityArray[i];
                    var checkTask = checkTaskArray[i];
                    OriginalLambdaBody(requestEntity, in checkTask);
                }
            }
        }
        #endregion

        private void SectionSkinningSystem_LambdaJob_1_Execute(EntityCommandBuffer ecb, EntityCommandBuffer destroyBuffer, UniformSpace buildingSpace, NativeIndexedList<Entity> buildingCache, NativeUniformBoundLayout buildingBoundLayout, NativeArray<quaternion> rotations, NativeParallelHashMap<int, Entity> prefabMap, NativeArray<SectionViewData> signTypeMap, ComponentDataFromEntity<SectionBuilding> sectionBuildingData, ComponentDataFromEntity<WallMerge> wallMergeData, ComponentDataFromEntity<GateBase> gateBaseData, BufferFromEntity<LinkedEntityGroup> children)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_Orientation_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle.Update(this);
            var job = new SectionSkinningSystem_LambdaJob_1_Job{
                ecb = ecb,
                destroyBuffer = destroyBuffer,
                buildingSpace = buildingSpace,
                buildingCache = buildingCache,
                buildingBoundLayout = buildingBoundLayout,
                rotations = rotations,
                prefabMap = prefabMap,
                signTypeMap = signTypeMap,
                sectionBuildingData = sectionBuildingData,
                wallMergeData = wallMergeData,
                gateBaseData = gateBaseData,
                children = children,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __orientationTypeHandle = __Components_RawComponents_Orientation_RO_ComponentTypeHandle,
                __objectIdTypeHandle = __Components_RawComponents_ObjectId_RO_ComponentTypeHandle,
                __Components_SectionBuilding_FromEntity = GetComponentDataFromEntity<SectionBuilding>(true),
                __Components_RawComponents_SectionSkinning_FromEntity = GetComponentDataFromEntity<SectionSkinning>(true),
                __Components_Fillable_FromEntity = GetComponentDataFromEntity<Fillable>(true),
                __Components_RawComponents_ColorFiller_FromEntity = GetComponentDataFromEntity<ColorFiller>(true),
                __Components_NextLevelBase_FromEntity = GetComponentDataFromEntity<NextLevelBase>(true),
                __Components_RawComponents_OverrideNextLevel_FromEntity = GetComponentDataFromEntity<OverrideNextLevel>(true),
                __Components_NavigationObstacleBase_FromEntity = GetComponentDataFromEntity<NavigationObstacleBase>(true),
                __Components_RawComponents_OilTrapVisual_FromEntity = GetComponentDataFromEntity<OilTrapVisual>(true),
                __Components_CollisionObstacleBase_FromEntity = GetComponentDataFromEntity<CollisionObstacleBase>(true),
                __ProjectileObstacleBase_FromEntity = GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                __Components_RawComponents_InConstruction_FromEntity = GetComponentDataFromEntity<InConstruction>(true),
                __Components_RawComponents_InUpgrade_FromEntity = GetComponentDataFromEntity<InUpgrade>(true),
                __Components_RawComponents_ConstructionWorkCollector_FromEntity = GetComponentDataFromEntity<ConstructionWorkCollector>(true),
                __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(true),
                __Unity_Transforms_Rotation_FromEntity = GetComponentDataFromEntity<Rotation>(true),
            };
            Dependency = job.Schedule(SectionSkinningSystem_LambdaJob_1_Query, Dependency);
        }

        /// <summary>
        /// Job 1's query excludes BuildingDestroyRequest and DelayedDestroy. A section that is
        /// being removed keeps its task but is never reskinned.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            SectionSkinningSystem_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{
                    ComponentType.ReadOnly<CheckSectionSkinningTask>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[0],
                Options = EntityQueryOptions.Default
            });
            SectionSkinningSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{
                    ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<Orientation>(),
                    ComponentType.ReadOnly<ObjectId>(),
                    ComponentType.ReadOnly<SectionBuilding>(),
                    ComponentType.ReadOnly<SectionSkinningTask>()
                },
                Any = new ComponentType[0],
                None = new ComponentType[]{
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                },
                Options = EntityQueryOptions.Default
            });
            __Components_RawComponents_CheckSectionSkinningTask_RO_ComponentTypeHandle = GetComponentTypeHandle<CheckSectionSkinningTask>(true);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
            __Components_RawComponents_Orientation_RO_ComponentTypeHandle = GetComponentTypeHandle<Orientation>(true);
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle = GetComponentTypeHandle<ObjectId>(true);
        }
        #region LambdaJobs
        /// <summary>
        /// For each section with a SectionSkinningTask, this job recomputes its shape from its
        /// neighbours. If the shape or orientation changed, or a SectionSkinning is present, it
        /// swaps the view and obstacle children for those of the matching prefab.
        /// </summary>
        [NoAlias, BurstCompile]
        internal struct SectionSkinningSystem_LambdaJob_1_Job : IJobEntityBatch
        {
            public EntityCommandBuffer ecb;
            public EntityCommandBuffer destroyBuffer;
            public UniformSpace buildingSpace;
            [ReadOnly]
            public NativeIndexedList<Entity> buildingCache;
            [ReadOnly]
            public NativeUniformBoundLayout buildingBoundLayout;
            public NativeArray<quaternion> rotations;
            [ReadOnly]
            public NativeParallelHashMap<int, Entity> prefabMap;
            public NativeArray<SectionViewData> signTypeMap;
            [ReadOnly]
            public ComponentDataFromEntity<SectionBuilding> sectionBuildingData;
            [ReadOnly]
            public ComponentDataFromEntity<WallMerge> wallMergeData;
            [ReadOnly]
            public ComponentDataFromEntity<GateBase> gateBaseData;
            [ReadOnly]
            public BufferFromEntity<LinkedEntityGroup> children;
            [ReadOnly]
            public EntityTypeHandle __eTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<Orientation> __orientationTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<ObjectId> __objectIdTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<SectionBuilding> __Components_SectionBuilding_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<SectionSkinning> __Components_RawComponents_SectionSkinning_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Fillable> __Components_Fillable_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ColorFiller> __Components_RawComponents_ColorFiller_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<NextLevelBase> __Components_NextLevelBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<OverrideNextLevel> __Components_RawComponents_OverrideNextLevel_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<NavigationObstacleBase> __Components_NavigationObstacleBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<OilTrapVisual> __Components_RawComponents_OilTrapVisual_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<CollisionObstacleBase> __Components_CollisionObstacleBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ProjectileObstacleBase> __ProjectileObstacleBase_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InConstruction> __Components_RawComponents_InConstruction_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<InUpgrade> __Components_RawComponents_InUpgrade_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<ConstructionWorkCollector> __Components_RawComponents_ConstructionWorkCollector_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Rotation> __Unity_Transforms_Rotation_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation, [NoAlias] in Orientation orientation, [NoAlias] in ObjectId objectId)
            {
                // The task is removed first, so the entity leaves the query even when the early
                // return below is taken.
                ecb.RemoveComponent<SectionSkinningTask>(e);

                var buildingSpace = this.buildingSpace;
                // The section's world xz position is converted to its grid cell, and the neighbour
                // mask is built around that cell.
                var sectionViewData = GetSectionItemType(buildingSpace.WorldToLocal(translation.Value.xz), signTypeMap, sectionBuildingData, wallMergeData, gateBaseData, buildingSpace, buildingBoundLayout, buildingCache);
                var sectionBuilding = __Components_SectionBuilding_FromEntity[e];
                // The section's blob maps the new shape to the object id of that shape's variant.
                var newObjectId = sectionBuilding.Blob.Value.GetObjectId(sectionViewData.shape);
                var hasSectionSkinning = __Components_RawComponents_SectionSkinning_FromEntity.HasComponent(e);
                // If the id and orientation already match and there is no SectionSkinning, the
                // existing view is kept as is.
                if (objectId.value == newObjectId && sectionViewData.orientation == orientation.value && !hasSectionSkinning) return;
                // When SectionSkinning is present, the entity it references is destroyed if set
                // and the component is removed. Reskinning then goes ahead even if the shape is
                // unchanged.
                if (hasSectionSkinning)
                {
                    var sectionSkinning = __Components_RawComponents_SectionSkinning_FromEntity[e];
                    if (sectionSkinning.entity != Entity.Null)
                    {
                        destroyBuffer.DestroyEntity(sectionSkinning.entity);
                    }
                    ecb.RemoveComponent<SectionSkinning>(e);
                }

                // newObjectId must be a key in prefabMap. The new prefab's SectionBuilding
                // supplies the view prefab to instantiate.
                var newPrefab = prefabMap[newObjectId];
                var newViewPrefab = __Components_SectionBuilding_FromEntity[newPrefab].viewEntity;
                var oldView = sectionBuilding.viewEntity;
                // The destroy is deferred, so oldView stays readable below. The Fillable and
                // ColorFiller copies depend on that.
                destroyBuffer.DestroyEntity(oldView);

                // The section itself goes first in the list, since the first entry of a
                // LinkedEntityGroup is its root.
                var linkedEntities = new NativeList<LinkedEntityGroup>(Allocator.Temp){e};
                
                var newVisualEntity = InstantiateChild(e, newViewPrefab, ecb, linkedEntities);

                // Fillable and ColorFiller values on the old view are carried over to the new
                // view.
                if (__Components_Fillable_FromEntity.HasComponent(sectionBuilding.viewEntity))
                {
                    ecb.AddComponent(newVisualEntity, __Components_Fillable_FromEntity[sectionBuilding.viewEntity]);
                }

                if (__Components_RawComponents_ColorFiller_FromEntity.HasComponent(sectionBuilding.viewEntity))
                {
                    ecb.AddComponent(newVisualEntity, __Components_RawComponents_ColorFiller_FromEntity[sectionBuilding.viewEntity]);
                }

                // The updated viewEntity, object id, orientation and rotation are written back
                // through the buffer. The rotation is read from the table at the new orientation's
                // index.
                sectionBuilding.viewEntity = newVisualEntity;
                ecb.SetComponent(e, sectionBuilding);
                ecb.SetComponent(e, new ObjectId{value = newObjectId});
                ecb.SetComponent(e, new Orientation{value = sectionViewData.orientation});
                ecb.SetComponent(e, new Rotation{Value = rotations[(int)sectionViewData.orientation]});
                // NextLevelBase is copied from the new prefab, so the next-level data follows the
                // chosen shape.
                if (__Components_NextLevelBase_FromEntity.HasComponent(newPrefab))
                    ecb.SetComponent(e, __Components_NextLevelBase_FromEntity[newPrefab]);

                // The override's stored objectId is looked up in prefabMap. That prefab's blob
                // then maps the new shape to a variant id, so the override stays in its own prefab
                // family but now points at the variant for this section's shape.
                if (__Components_RawComponents_OverrideNextLevel_FromEntity.HasComponent(e))
                {
                    var overridePrefabEntity = prefabMap[__Components_RawComponents_OverrideNextLevel_FromEntity[e].objectId];
                    ecb.SetComponent(e, new OverrideNextLevel{objectId = __Components_SectionBuilding_FromEntity[overridePrefabEntity].Blob.Value.GetObjectId(sectionViewData.shape)});
                }

                // Without a LinkedEntityGroup the method ends here. The new view is parented, but
                // no obstacles are re-created and no group is written.
                if (!children.HasComponent(e)) return;
                
                var currentChildren = children[e];
                // Existing children are kept except the root and the old view. Navigation,
                // oil-trap, collision and projectile obstacle children are destroyed because they
                // are re-created from the new prefab below.
                for (var i = 0; i < currentChildren.Length; i++)
                {
                    var child = currentChildren[i].Value;
                    if (child == e || child == oldView) continue;

                    if (__Components_NavigationObstacleBase_FromEntity.HasComponent(child)
                        || __Components_RawComponents_OilTrapVisual_FromEntity.HasComponent(child)
                        || __Components_CollisionObstacleBase_FromEntity.HasComponent(child)
                        || __ProjectileObstacleBase_FromEntity.HasComponent(child))
                    {
                        destroyBuffer.DestroyEntity(child);
                        continue;
                    }

                    linkedEntities.Add(child);
                }

                var isActive = true;//Should show projectile obstacle
                // isActive is false only for a new construction (InConstruction without InUpgrade)
                // that has a ConstructionWorkCollector with WorkAmountDone of 0 or less. A
                // just-placed section with 0 work gives false. Any positive work, an upgrade or a
                // missing collector gives true.
                if (__Components_RawComponents_InConstruction_FromEntity.HasComponent(e) 
                    && !__Components_RawComponents_InUpgrade_FromEntity.HasComponent(e))
                    isActive = !__Components_RawComponents_ConstructionWorkCollector_FromEntity.HasComponent(e)
                               || __Components_RawComponents_ConstructionWorkCollector_FromEntity[e].WorkAmountDone > 0;

                // The prefab's LinkedEntityGroup is read without a HasComponent check, so
                // newPrefab is expected to have one.
                var prefabChildren = children[newPrefab];
                // The section's world matrix uses the new orientation's rotation, not the entity's
                // Rotation. The new Rotation is only queued in the buffer and has not been applied
                // yet.
                var localToWorldMatrix = new LocalToWorld{Value = float4x4.TRS(translation.Value, rotations[(int)sectionViewData.orientation], (float3)1)};
                for (var i = 0; i < prefabChildren.Length; i++)
                {
                    var child = prefabChildren[i].Value;

                    // Collision and oil-trap children are instantiated unchanged. Projectile and
                    // navigation obstacles get extra setup.
                    if (__Components_CollisionObstacleBase_FromEntity.HasComponent(child))
                    {
                        InstantiateChild(e, child, ecb, linkedEntities);
                    }

                    if (__Components_RawComponents_OilTrapVisual_FromEntity.HasComponent(child))
                    {
                        InstantiateChild(e, child, ecb, linkedEntities);
                    }

                    if (__ProjectileObstacleBase_FromEntity.HasComponent(child))
                    {
                        var newObstacle = InstantiateChild(e, child, ecb, linkedEntities);

                        var projectileObstacle = __ProjectileObstacleBase_FromEntity[child];
                        projectileObstacle.enabled = isActive;
                        // The world matrix is the prefab child's local translation and rotation
                        // multiplied by the section's matrix. This lets the ground AABB and
                        // LocalToWorld be set from the first frame, before transform systems run.
                        // The continue skips the navigation check for projectile obstacles.
                        var subLocalToWorld = new LocalToWorld{Value = float4x4.TRS(__Unity_Transforms_Translation_FromEntity[child].Value, __Unity_Transforms_Rotation_FromEntity[child].Value, (float3)1)};
                        subLocalToWorld.Value = math.mul(localToWorldMatrix.Value, subLocalToWorld.Value);
                        projectileObstacle.CalculateWorldSpaceGroundAABB(subLocalToWorld.Value);
                        ecb.SetComponent(newObstacle, subLocalToWorld);
                        ecb.SetComponent(newObstacle, projectileObstacle);

                        continue;
                    }

                    if (__Components_NavigationObstacleBase_FromEntity.HasComponent(child))
                    {
                        var newNav = InstantiateChild(e, child, ecb, linkedEntities);
                        // Navigation obstacles of an inactive construction get InternalDisable.
                        if (!isActive)
                            ecb.AddComponent<InternalDisable>(newNav);

                        continue;
                    }
                }

                // The group is replaced as a whole. Removing it first and then adding a new buffer
                // leaves the root, the new view, the kept children and the new obstacles, in that
                // order. Command-buffer playback order guarantees the removal comes first.
                ecb.RemoveComponent<LinkedEntityGroup>(e);
                ecb.AddBuffer<LinkedEntityGroup>(e).AddRange(linkedEntities.AsArray());
    
            }
            /// <summary>
            /// Each component value is copied from the chunk arrays before the body is called, so
            /// every change the body makes goes through the command buffers.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {   
                var Length = chunk.Count;
                var eArray = chunk.GetNativeArray(__eTypeHandle);
                var translationArray = chunk.GetNativeArray(__translationTypeHandle);
                var orientationArray = chunk.GetNativeArray(__orientationTypeHandle);
                var objectIdArray = chunk.GetNativeArray(__objectIdTypeHandle);
                for (var i = 0; i < Length; i++)
                {
                    var e = eArray[i];
                    var translation = translationArray[i];
                    var orientation = orientationArray[i];
                    var objectId = objectIdArray[i];
                    OriginalLambdaBody(e, in translation, in orientation, in objectId);
                }
            }
        }
        #endregion

        #endregion
    }
}
