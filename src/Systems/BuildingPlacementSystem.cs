/*
 * Moves workers into their employer's building and places them on the building's worker points.
 * Each update first strips IsInside from unemployed citizens that carry no worker, unit or removal
 * tags. It then collects two kinds of worker into a shared map from building to worker: workers
 * already inside that are tagged for a reorder, and workers heading inside that have reached the
 * building's padded footprint. A single-threaded job turns the map's keys into a sorted list of
 * distinct buildings, a parallel job lays out each listed building's workers point by point, and a
 * final job empties the map. The jobs run in this order through the system's chained Dependency.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.WorkersDeliverySystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;

namespace Systems
{
    [UpdateInGroup(typeof(PathFindingGroup))]
    public class BuildingPlacementSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Have to store contained info between frames, because of
        /// pathfinding system lon jobplan
        /// </summary>
        private NativeParallelMultiHashMap<Entity, Entity> _newInside;
        
        /// <summary>
        /// To reorder standing places time by time
        /// </summary>
        private NativeList<Entity> _resortMapList;

        /// <summary>
        /// Matches citizens that are inside and unemployed but carry none of the worker, unit,
        /// dead, ghost, destroyed, exploded or tower tags.
        /// </summary>
        private EntityQuery _stuckInsideUnemployed;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Capacity 10 is only a starting size, since both containers grow on Add. Persistent
            // allocation lets them live across updates until OnDestroy disposes them.
            _newInside = new(10, Allocator.Persistent);
            _resortMapList = new(10, Allocator.Persistent);
            _stuckInsideUnemployed = GetEntityQuery(new EntityQueryDesc
            {
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<GhostCitizen>(),
                    ComponentType.ReadOnly<UnitOnTower>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Worker>(),
                    ComponentType.ReadOnly<Unit>(),
                    ComponentType.ReadOnly<Dead>()
                },
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<IsInside>(),
                    ComponentType.ReadOnly<Unemployed>()
                }
            });
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // IsCreated keeps a container that was never allocated, or was already disposed, from
            // being disposed again.
            if (_resortMapList.IsCreated)
                _resortMapList.Dispose();
            if (_newInside.IsCreated)
                _newInside.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Both names hold the same command buffer. The single-threaded jobs record into it
            // directly and the parallel reorder job records through its parallel writer.
            var buffer = ChangeCommandBuffer;
            var cBuffer = ChangeCommandBuffer;
            var parallelBuffer = cBuffer.AsParallelWriter();
            // Copied to locals so the job lambdas capture no system fields; the copies share the
            // same native storage.
            var newInside = _newInside;
            var resortList = _resortMapList;
            GameStateUpdateTasksUtility.GetArchetypeStorage();
            var layers = LayersConstantsUtility.Init();
            
            // The emptiness check skips recording a query-wide removal when nothing matches. The
            // removal itself only takes effect when the command buffer plays back.
            if (!_stuckInsideUnemployed.IsEmptyIgnoreFilter)
                buffer.RemoveComponentForEntityQuery<IsInside>(_stuckInsideUnemployed);
            #region workers
            // Workers already inside but tagged for a reorder go back into the map so their
            // building is laid out again. The tag removal is only recorded here, so the reorder
            // job still sees the tag and skips these workers in its first pass, and none of them
            // takes two points.
            Entities
               .WithName("HandleWorkersBuildingInitAddJob")
               .WithNone<Dead>()
               .WithNone<DelayedDestroy>()
               .WithNone<InTraining>()
               .WithNone<Exploded>()
               .WithNone<GhostCitizen>()
               .WithAll<Worker>()
               .WithAll<IsInside>()
               .WithAll<ForceWorkerPlaceReorder>()
               .ForEach((Entity e, in Worker workerData) =>
                {
                    // A worker whose employer entity has no BuildingBase is ignored and keeps its
                    // tag.
                    if (!HasComponent<BuildingBase>(workerData.workerBuilding)) return;
                    newInside.Add(workerData.workerBuilding, e);
                    buffer.RemoveComponent<ForceWorkerPlaceReorder>(e);
                }).Schedule(); 
                
            // A worker walking to its building becomes inside once its position falls within the
            // building bounds, padded by the worker's size.
            Entities
                .WithName("HandleWorkersToInsideActionTags")
                .WithNone<Dead>()
                .WithNone<DelayedDestroy>()
                .WithNone<InTraining>()
                .WithNone<Exploded>()
                .WithNone<GhostCitizen>()
                .WithAll<Worker>()
                .WithAll<ToInside>()
                .WithNone<IsInside>()
                .ForEach((Entity e,
                    in Worker workerData,
                    in UnitSizeBase sizeData,
                    in Translation translationData,
                    in Components.Navigation.AgentStatus agentStatus) =>
                    {
                        if (!HasComponent<BuildingBase>(workerData.workerBuilding)) return;

                        // With an invalid path status the inside request is dropped and the worker
                        // is left where it is.
                        if (agentStatus.CurrentStatus == PathRequestStatus.Invalid)
                        {
                            buffer.RemoveComponent<ToInside>(e);
                            return;
                        }

                        var b = GetComponent<BuildingBase>(workerData.workerBuilding);
                        var mapWorldBounds = (float2)b.currentMapWorldBounds.xy;
                        // xy acts as the lower corner and zw as the upper one, each widened by the
                        // larger of the radius and 1, plus 0.6. Example: xy (10,20), zw (14,24)
                        // and radius 0.5 accept x in [8.4,15.6) and z in [18.4,25.6). The bounds'
                        // second component is compared with world z.
                        var tm = mapWorldBounds - math.max(sizeData.value.Value.radius, 1) - 0.6f;
                        
                        var mapWorldBounds1 = (float2)b.currentMapWorldBounds.zw;
                        var tm1 = mapWorldBounds1 + math.max(sizeData.value.Value.radius, 1) + 0.6f;
                        
                        if (translationData.Value.x < tm.x ||
                            translationData.Value.z < tm.y ||
                            translationData.Value.x >= tm1.x ||
                            translationData.Value.z >= tm1.y) return;
                        
                        // IsInside is only recorded in the command buffer, so the reorder job
                        // finds this worker through the map, not through its IsInside check.
                        newInside.Add(workerData.workerBuilding, e);
                        
                        // Resets MoveHeading to its default value, only for workers that have one.
                        if (HasComponent<MoveHeading>(e))
                            buffer.SetComponent(e, new MoveHeading());
                        
                        LayerSwitchRequest.SwitchFriendlyLayer(buffer, e, false, layers);
                        buffer.AddComponent<IsInside>(e);
                        buffer.RemoveComponent<ToInside>(e);
                    }).Schedule();

            //-Each time we placed new worker we must reorder all and check if workers are not stuck under other workers-//
            Job
                .WithCode(() =>
                {
                    // resortList is cleared first so that buildings from the previous update are
                    // not laid out again. GetKeyArray yields one key per stored value, so a
                    // building with several new workers repeats. Sorting and then Unique keeps one
                    // of each: [B2,B1,B2] becomes [B1,B2,B2], Unique returns 2, and the sub-array
                    // is [B1,B2].
                    resortList.Clear();
                    var tempArray = newInside.GetKeyArray(Allocator.Temp);
                    tempArray.Sort();
                    var unique = tempArray.Unique();
                    var uniques = tempArray.GetSubArray(0, unique);
                    resortList.AddRange(uniques);
                })
                .Schedule();

            // The deferred array lets the job read resortList's length when it runs, after the key
            // job has filled it. Each building is one work item with batch size 1. Lookups created
            // with true are read-only.
            Dependency = new ReorderWorkersJob
            {
                ResortList = resortList.AsDeferredJobArray(),
                NewInside = newInside,
                WorkerPlaceData = GetBufferFromEntity<WorkerPlace>(true),
                ForceWorkerPlaceReorderData = GetComponentDataFromEntity<ForceWorkerPlaceReorder>(true),
                WorkersEmploymentData = GetComponentDataFromEntity<WorkersEmployment>(true),
                LocalToWorldData = GetComponentDataFromEntity<LocalToWorld>(true),
                RotationData = GetComponentDataFromEntity<Rotation>(true),
                IsInsideData = GetComponentDataFromEntity<IsInside>(true),
                InFearData = GetComponentDataFromEntity<InFear>(true),
                WorkerProcessData = GetComponentDataFromEntity<WorkerProcess>(true),
                WorkerCatchResourceData = GetComponentDataFromEntity<WorkerCatchResource>(true),
                SourceResourceEmptyData = GetComponentDataFromEntity<SourceResourceEmpty>(true),
                MmAnimationPropertyTypeData = GetComponentDataFromEntity<MmAnimationPropertyType>(),
                TranslationTypeData = GetComponentDataFromEntity<Translation>(),
                Buffer = parallelBuffer,
            }.Schedule(resortList, 1, Dependency);
            
            // Emptied only after the reorder job has read the map, so the next update starts with
            // no carried-over entries.
            Job.WithCode(() => { newInside.Clear(); }).Schedule();
            #endregion
        }

        /// <summary>
        /// For each index, lays out one building's workers from its first point onward. Inside
        /// workers from the building's WorkerPlace buffer come first, then the workers newly
        /// collected in the map.
        /// </summary>
        [BurstCompile]
        internal struct ReorderWorkersJob : IJobParallelForDefer
        {
            [ReadOnly] public NativeArray<Entity> ResortList;
            [ReadOnly] public NativeParallelMultiHashMap<Entity, Entity> NewInside;
            [ReadOnly] public ComponentDataFromEntity<WorkersEmployment> WorkersEmploymentData;
            [ReadOnly] public ComponentDataFromEntity<ForceWorkerPlaceReorder> ForceWorkerPlaceReorderData;
            [ReadOnly] public ComponentDataFromEntity<InFear> InFearData;
            [ReadOnly] public ComponentDataFromEntity<WorkerProcess> WorkerProcessData;
            [ReadOnly] public ComponentDataFromEntity<WorkerCatchResource> WorkerCatchResourceData;
            [ReadOnly] public ComponentDataFromEntity<SourceResourceEmpty> SourceResourceEmptyData;
            [ReadOnly] public ComponentDataFromEntity<LocalToWorld> LocalToWorldData;
            [ReadOnly] public ComponentDataFromEntity<Rotation> RotationData;
            [ReadOnly] public ComponentDataFromEntity<IsInside> IsInsideData;
            [ReadOnly] public BufferFromEntity<WorkerPlace> WorkerPlaceData;
            /// <summary>
            /// Written directly per worker from parallel items with the parallel-for restriction
            /// lifted. Correct results rest on each worker being handled by only one building per
            /// run.
            /// </summary>
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<MmAnimationPropertyType> MmAnimationPropertyTypeData;
            [NativeDisableParallelForRestriction] public ComponentDataFromEntity<Translation> TranslationTypeData;
            /// <summary>
            /// Rotation and animation changes are recorded here, sorted by the job index.
            /// </summary>
            [WriteOnly] public EntityCommandBuffer.ParallelWriter Buffer;

            public void Execute(int index)
            {
                // The building entity must have LocalToWorld, Rotation, WorkerPlace and
                // WorkersEmployment, because each is read by indexer.
                var buildingEntity = ResortList[index];
                var buildingLocalToWorld = LocalToWorldData[buildingEntity].Value;
                var buildingRotation = RotationData[buildingEntity].Value;
                var heeds = WorkerPlaceData[buildingEntity];
                var we = WorkersEmploymentData[buildingEntity];
                // counter is shared by both loops through Process, so points are handed out in
                // order. With two inside workers and one new one, the new worker gets point 2.
                var counter = 0;
                //Already placed
                for (var i = 0; i < heeds.Length; i++)
                {
                    var worker = heeds[i].Worker;
                    // Workers whose IsInside is still pending in the command buffer are skipped
                    // here; new arrivals are placed through NewInside instead.
                    if (!IsInsideData.HasComponent(worker)) continue;
                    // Tagged workers are also in NewInside and get their point in the second loop.
                    if (ForceWorkerPlaceReorderData.HasComponent(worker))
                        continue;
                    Process(index, worker, buildingRotation, buildingEntity, buildingLocalToWorld,
                        InFearData.HasComponent(worker), ref we, ref counter);
                }
                //Just placed
                var newIn = NewInside.TryGetFirstValue(buildingEntity, out var newInH, out var newInIt);
                // Visits every worker stored under this building, in whatever order the multimap
                // returns them.
                while (newIn)
                {
                    Process(index, newInH, buildingRotation, buildingEntity, buildingLocalToWorld,
                        InFearData.HasComponent(newInH), ref we, ref counter);
                    newIn = NewInside.TryGetNextValue(out newInH, ref newInIt);
                }

            }
            
            /// <summary>
            /// Puts one worker on point number counter of the building's worker points, chooses its
            /// animation, then advances counter. counter must stay below the number of points.
            /// </summary>
            private void Process(int index, Entity worker, quaternion buildingRotation,
                Entity buildingEntity, float4x4 buildingLocalToWorld,  bool forceIdle, ref WorkersEmployment workersEmployment, ref int counter)
            {
                ref var emp = ref workersEmployment.workerPoints.Value;
                // The point's local position is moved into world space by the building matrix. For
                // example, a point at (1,0,2) on an unrotated building at (10,0,20) lands at
                // (11,0,22).
                var position = math.mul(buildingLocalToWorld, new float4(emp[counter].position, 1f)).xyz;
                // rotationY is stored in degrees and combined with the building's rotation. A 90
                // point on a building turned 90 about Y ends up turned 180.
                var rotationY = quaternion.Euler(0, math.radians(emp[counter].rotationY), 0, math.RotationOrder.Default);
                var rotation = math.mul(buildingRotation, rotationY);
                // Translation changes at once through the lookup, while Rotation waits for command
                // buffer playback.
                TranslationTypeData[worker] = new Translation { Value = position };
                Buffer.SetComponent(index, worker, new Rotation { Value = rotation });
                // Animation is chosen in priority order. A carried resource comes first, then an
                // emptied resource source on the building, then an active work process. Otherwise
                // the point's own animation is used, or a value of 1 for a worker in fear.
                if (WorkerCatchResourceData.HasComponent(worker))
                {
                    // The wood flag is true only when the carried type is DirtyWood.
                    var wood = WorkerCatchResourceData[worker].type == ResourceType.DirtyWood;
                    WorkersUtility.SetWorkerIdleType(worker, (AnimationType)(int)MmAnimationPropertyTypeData[worker].Value, Buffer, index, true, wood);
                }
                else if (SourceResourceEmptyData.HasComponent(buildingEntity))
                {
                    WorkersUtility.SetWorkerIdleType(worker, (AnimationType)(int)MmAnimationPropertyTypeData[worker].Value, Buffer, index);
                }
                else if (WorkerProcessData.HasComponent(worker))
                {
                    WorkersUtility.SetWorkerActionType(worker, (AnimationType)(int)MmAnimationPropertyTypeData[worker].Value, Buffer, index);
                }
                else
                    MmAnimationPropertyTypeData[worker] = new MmAnimationPropertyType
                    {
                        Value = forceIdle ? 1f : (int)emp[counter].animation
                    };
                
                // Advanced for every worker, so each processed worker uses exactly one point.
                counter++;
            }
        }
        
    }
}
