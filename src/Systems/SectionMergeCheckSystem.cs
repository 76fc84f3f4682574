/*
 * Consumes request entities and rebuilds the wall merge groups of every non-enemy wall that has a
 * building cache state. When any request exists, the update destroys all requests and clears and
 * sizes a persistent multi hash map. It then schedules two chained parallel jobs over the same
 * walls. The first job turns each wall's merge contexts into WallMergeGroup values keyed by that
 * wall, passing the merge utility a command writer. The second job gives each keyed wall a
 * WallMergeGroup buffer, appends its groups and links each group to the matching group recorded by
 * its target.
 */
namespace Systems {

using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Utility;
using Utility.EntityCommands;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateAfter(typeof(SpaceCacheSystem))]
public class SectionMergeCheckSystem : SystemBaseSimulation {
    // State
    private EntityQuery _requestQuery;
    private EntityQuery _processQuery;

    // Constants
    private NativeArray<quaternion> _rotationMap;
    /// <summary>
    /// Keyed by source wall, with one value per merge context, so a key may hold several groups. It
    /// is cleared at the start of each processing update.
    /// </summary>
    private NativeParallelMultiHashMap<Entity, WallMergeGroup> _mergeMap;

    // GC optimization
    internal class JobContext {
        public SectionMergeCheckSystem System;
        /// <summary>
        /// Both jobs write through this one parallel writer, so their commands land in the same
        /// change buffer, keyed by batch index.
        /// </summary>
        public EntityCommandBuffer.ParallelWriter ChangeEcb;
    }

    protected override void OnCreateSimulation() {
        _requestQuery = GetEntityQuery(
            typeof(SectionMergeCheckRequest)
        );
        _processQuery = GetEntityQuery(new EntityQueryDesc[] {
            new EntityQueryDesc {
                All = new ComponentType[] {
                    ComponentType.ReadOnly<WallMerge>(),
                    ComponentType.ReadOnly<BuildingCacheState>()
                },
                None = new ComponentType[] {
                    ComponentType.ReadOnly<Enemy>()
                }
            }
        });

        // The system runs only while a merge check request exists and both singletons are present.
        RequireForUpdate(_requestQuery);
        RequireSingletonForUpdate<GameRunningSingleton>();
        RequireSingletonForUpdate<BuildingCacheSingleton>();
    }

    protected override void OnDestroy() {
        // OnStartRunning may never have run before destruction, so each container is disposed only
        // if it was created.
        if (_rotationMap.IsCreated) {
            _rotationMap.Dispose();
        }
        if (_mergeMap.IsCreated) {
            _mergeMap.Dispose();
        }
    }

    protected override void OnStartRunning() {
        // The containers are allocated on the first start and reused on later starts.
        if (!_rotationMap.IsCreated) {
            _rotationMap = new NativeArray<quaternion>(Constants.Rotations, Allocator.Persistent);
        }
        if (!_mergeMap.IsCreated) {
            // The initial capacity of 1 is grown in the update to fit the wall count.
            _mergeMap = new NativeParallelMultiHashMap<Entity, WallMergeGroup>(1, Allocator.Persistent);
        }
    }

    protected override void OnUpdateSimulation() {
        // Query Check
        var ecb = ChangeCommandBuffer;

        // Requests are destroyed before the empty check, so they are consumed even when there are
        // no walls to process.
        ecb.DestroyEntitiesForEntityQuery(_requestQuery);
        if(_processQuery.IsEmptyIgnoreFilter){
            return;
        }

        // Merge Creation
        _mergeMap.Clear();

        // Sized for up to 18 groups per wall. For example, 10 walls need 180 slots, which ceilpow2
        // rounds to 256. The capacity only grows and is never reduced.
        int count = _processQuery.CalculateEntityCount() * 18; // Worst-case merge-inverse quantification
        if(_mergeMap.Capacity < count){
            _mergeMap.Capacity = math.ceilpow2(count);
        }

        // One context serves both jobs. Resolution is chained after the build because it reads the
        // finished map.
        var context = new JobContext {
            System = this,
            ChangeEcb = ChangeCommandBuffer.AsParallelWriter()
        };

        // Merge Creation
        Dependency = BuildMergeMapJob.ScheduleParallel(context, Dependency);

        // Merge Resolution
        Dependency = ResolveMergeMapJob.ScheduleParallel(context, Dependency);
    }

    // Job
    [BurstCompile]
    internal struct BuildMergeMapJob : IJobEntityBatch {
        // Const
        [ReadOnly] private WallMergeUtility _wallMergeUtility;

        // Temp
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<BuildingCacheState> _buildingCacheStateHandle;

        // Result
        [WriteOnly] private NativeParallelMultiHashMap<Entity, WallMergeGroup>.ParallelWriter _mergeMap;
        [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

        public static JobHandle ScheduleParallel(JobContext context, JobHandle jobHandle) {
            var system = context.System;

            var job = new BuildMergeMapJob {
                _wallMergeUtility = WallMergeUtility.Create(system, system._rotationMap),
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _buildingCacheStateHandle = system.GetComponentTypeHandle<BuildingCacheState>(isReadOnly: true),

                _mergeMap = system._mergeMap.AsParallelWriter(),
                _ecb = context.ChangeEcb
            };

            // Waits for earlier jobs registered on the building cache containers, then registers
            // this job as a reader so that later writers wait for it.
            jobHandle = SharedNativeContainersUtility.GetReadDependency<BuildingCacheSingleton>(system, jobHandle);
            jobHandle = job.ScheduleParallel(system._processQuery, jobHandle);
            SharedNativeContainersUtility.AddReadDependency<BuildingCacheSingleton>(system, jobHandle);

            return jobHandle;
        }

        public void Execute(ArchetypeChunk batchInChunk, int batchIndex) {
            var commands = new CommandBufferParallelCommands(_ecb, batchIndex, Entity.Null);

            // A temp list reused for every wall in the batch and filled by GetMergeContext.
            var context = new NativeList<WallMergeUtility.MergeContext>(Allocator.Temp);

            var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
            var buildingCacheStates = batchInChunk.GetNativeArray(_buildingCacheStateHandle);

            for(int i=0; i<entities.Length; i++) {
                var sourceEntity = entities[i];
                var cacheState = buildingCacheStates[i];

                // The wall's cache index selects which cached building data the merge contexts
                // come from.
                _wallMergeUtility.GetMergeContext(cacheState.CacheIndex, context);

                for(int ri=0; ri<context.Length; ri++) {
                    // Each context adds one group under the same source key.
                    _mergeMap.Add(sourceEntity, _wallMergeUtility.CreateMerge(sourceEntity, context[ri], commands));
                }
            }
        }
    }

    [BurstCompile]
    internal struct ResolveMergeMapJob : IJobEntityBatch {
        // Const
        [ReadOnly] private NativeParallelMultiHashMap<Entity, WallMergeGroup> _mergeMap;

        // Temp
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        /// <summary>
        /// Random-access lookup, because targets can be any entity and not just walls in the
        /// current batch.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<WallMerge> _wallMerge;

        // Result
        [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

        public static JobHandle ScheduleParallel(JobContext context, JobHandle jobHandle) {
            var system = context.System;

            var job = new ResolveMergeMapJob {
                _mergeMap = system._mergeMap,
                _entityTypeHandle = system.GetEntityTypeHandle(),

                _wallMerge = system.GetComponentDataFromEntity<WallMerge>(isReadOnly: true),

                _ecb = context.ChangeEcb
            };

            // Unlike the build job, this job registers no building cache dependency, because it
            // reads only the map.
            return job.ScheduleParallel(system._processQuery, jobHandle);
        }

        public void Execute(ArchetypeChunk batchInChunk, int batchIndex) {
            var commands = new CommandBufferParallelCommands(_ecb, batchIndex, Entity.Null);
            var entities = batchInChunk.GetNativeArray(_entityTypeHandle);

            foreach(var entity in entities) {
                // Walls with no groups in the map get no buffer at all.
                if(_mergeMap.TryGetFirstValue(entity, out var wallMergeGroup, out var iterator)) {
                    commands.AddBuffer<WallMergeGroup>(entity);

                    do {
                        // Targets without WallMerge or absent from the map (for example enemy
                        // walls) keep their group as created, with no cross link.
                        if(_wallMerge.HasComponent(wallMergeGroup.TargetEntity) && _mergeMap.ContainsKey(wallMergeGroup.TargetEntity)) {
                            // The cross link stores the target's own merge entity for this pair.
                            wallMergeGroup.AdditionalMergeEntity = GetCrossMerge(entity, wallMergeGroup.TargetEntity);
                        }

                        commands.AppendToBuffer(entity, wallMergeGroup);
                    } while(_mergeMap.TryGetNextValue(out wallMergeGroup, ref iterator));
                }
            }
        }
        
        // Utility
        private Entity GetCrossMerge(Entity e, Entity target) {
            // Scans the target's groups for the one pointing back at e. For example, if wall A
            // targets B through merge M1 and B targets A through M2, then A's group receives M2.
            if(_mergeMap.TryGetFirstValue(target, out var wallMergeGroup, out var iterator)) {
                do {
                    if(wallMergeGroup.TargetEntity == e) {
                        return wallMergeGroup.MergeEntity;
                    }
                } while(_mergeMap.TryGetNextValue(out wallMergeGroup, ref iterator));
            }

            // Reached when the target has groups but none of them points back at e.
            throw new System.InvalidOperationException($"Missing cross merge for '{e.Index}:{e.Version}'.");
        }
    }
}
}
