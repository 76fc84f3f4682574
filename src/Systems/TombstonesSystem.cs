/*
 * Spawns one tombstone model on a cemetery building for each stored corpse that does not yet have
 * one. Only chunks whose CorpseStorage changed since the system last ran are processed. A parallel
 * job compares each building's TombstoneTracker count with its stored corpse count. It then queues
 * instantiation, parenting, placement and linking commands into the change command buffer, raising
 * the tracker count as it goes. The pool of tombstone prefabs is resolved once from the current
 * settings and the prefab map, and random choices come from the shared per-thread generator
 * singleton. When a building fills to capacity it is also tagged full and given a cemetery-full UI
 * indicator.
 */
using System.Linq;
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.EntityCommands;

namespace Systems
{
    public class TombstonesSystem : SystemBaseSimulation
    {
        private EntityQuery _corpsStorageQuery;
        private NativeArray<Entity> _tombstones;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _corpsStorageQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<CorpseStorage>(),
                    ComponentType.ReadOnly<StorageBase>(),
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadWrite<TombstoneTracker>()
                }
            });
            // With this filter the query yields only chunks where CorpseStorage was written since
            // the last update, so buildings whose corpse count is untouched are never visited.
            _corpsStorageQuery.SetChangedVersionFilter(typeof(CorpseStorage));
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            // The system does not run unless at least one building has all four components.
            RequireForUpdate(_corpsStorageQuery);
        }
        
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // OnStartRunning can fire again after the system stops and restarts; this guard keeps
            // the prefab array from being rebuilt while the old one is still allocated.
            if (_tombstones.IsCreated)
                return;
            
            var currentSettings = this.GetSingleton<CurrentSettingsSingleton>();
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            // Each configured tombstone id is looked up in the prefab map; the persistent array
            // lives until OnDestroy disposes it.
            _tombstones = new NativeArray<Entity>(currentSettings.globalSettings.data.tombstoneOne.Select(a=> prefabsMap[a]).ToArray(), Allocator.Persistent);
        }
        
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if(_tombstones.IsCreated)
                _tombstones.Dispose();
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The base class registers the returned Dependency with the change buffer system once
            // this method returns.
            Dependency = TomStonesJob.ScheduleParallel(this, _corpsStorageQuery, Dependency, _tombstones, ChangeCommandBuffer.AsParallelWriter()); 
        }

        [BurstCompile]
        internal struct TomStonesJob : IJobEntityBatch
        {
            private ComponentTypeHandle<TombstoneTracker> _tombstoneTrackerHandleRW;
            [ReadOnly] private ComponentTypeHandle<CorpseStorage> _corpseStorageHandleRO;
            [ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private NativeArray<Entity> _tombstones;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;

            /// <summary>
            /// Captured from the system so that Execute can repeat the change check on each chunk.
            /// </summary>
            private uint _lastSystemVersion;
            private int _cellSize;
            /// <summary>
            /// This is a copy of the singleton's generator; the job system sets its thread index,
            /// so each worker draws from its own state.
            /// </summary>
            private ThreadRandom _random;

            public static JobHandle ScheduleParallel(SystemBaseSimulation system, EntityQuery query, JobHandle dependency, 
                NativeArray<Entity> tombstones, EntityCommandBuffer.ParallelWriter changeBuffer)
            {
                var currentSettingsSingleton = system.GetSingleton<CurrentSettingsSingleton>();
                
                return new TomStonesJob
                {
                    _tombstoneTrackerHandleRW = system.GetComponentTypeHandle<TombstoneTracker>(),
                    _corpseStorageHandleRO = system.GetComponentTypeHandle<CorpseStorage>(true),
                    _storageBaseHandleRO = system.GetComponentTypeHandle<StorageBase>(true),
                    _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _tombstones = tombstones,
                    _changeBuffer = changeBuffer,
                    _lastSystemVersion = system.LastSystemVersion,
                    _cellSize = currentSettingsSingleton.missionDifficultyConfiguration.mapGenerator.data.common.cellSize,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // Chunks whose CorpseStorage has not changed since this system's last run are
                // skipped.
                if (!batchInChunk.DidChange(_corpseStorageHandleRO, _lastSystemVersion))
                    return;
                
                // Taken by reference so that every draw in this batch advances the stored
                // per-thread state instead of a local copy.
                ref var random = ref _random.GetRandomRef();
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var storages = batchInChunk.GetNativeArray(_corpseStorageHandleRO);
                var baseStorage = batchInChunk.GetNativeArray(_storageBaseHandleRO);
                var buildingBase = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                var tombstonesAll = batchInChunk.GetNativeArray(_tombstoneTrackerHandleRW);

                var changeBufferParallelCommands = new CommandBufferParallelCommands(_changeBuffer, batchIndex);
                for (var i = 0; i < entities.Length; i++)
                {
                    // TombstoneTracker is a struct, so it is copied out here, updated by
                    // ProcessCemetery, and then written back into the chunk array.
                    var tombstones = tombstonesAll[i];
                    ProcessCemetery(entities[i], storages[i], baseStorage[i], buildingBase[i], changeBufferParallelCommands,
                        ref tombstones, ref random);
                    
                    tombstonesAll[i] = tombstones;
                }
            }

            private void ProcessCemetery(Entity e, CorpseStorage storage, StorageBase baseStorage, BuildingBase buildingBase,
                CommandBufferParallelCommands changeBufferParallelCommands, ref TombstoneTracker tombstones, ref Random random)
            {
                // The loop only ever adds tombstones, so if stored drops below the tracker count
                // nothing is removed. For example, stored 5 with count 3 spawns two tombstones,
                // placed at counts 3 and 4.
                while (tombstones.tombstonesCount < storage.stored)
                {
                    // Picks a prefab uniformly from the pool; NextInt excludes the upper bound, so
                    // every index stays in range.
                    var prefab = changeBufferParallelCommands.Instantiate(_tombstones[random.NextInt(0,_tombstones.Length)]);
                    changeBufferParallelCommands.AddComponent(prefab, new Parent {Value = e});
                    changeBufferParallelCommands.AddComponent<LocalToParent>(prefab);
                    // Tombstones fill rows of 16, starting from the centre of the building's first
                    // cell and spaced one unit apart. For example, cellSize 2, width 3, length 4
                    // and count 17 give x = -3 + 1 + 1 = -1 and z = -4 + 1 + 1 = -2.
                    changeBufferParallelCommands.SetComponent(prefab, new Translation
                    {
                        Value = new float3(
                            -buildingBase.value.Value.width * _cellSize / 2f + .5f * _cellSize + tombstones.tombstonesCount % 16,
                            0f,
                            -buildingBase.value.Value.length * _cellSize / 2f + .5f * _cellSize + math.floor(tombstones.tombstonesCount / 16f))
                    });

                    // Appending the tombstone to the building's LinkedEntityGroup puts it in the
                    // building's group, so destroying the building destroys the tombstone with it.
                    changeBufferParallelCommands.AppendToBuffer(e, new LinkedEntityGroup {Value = prefab});
                    tombstones.tombstonesCount++;

                    // This runs inside the loop but only after the last tombstone of the pass, so a
                    // full storage adds IsFullStorage and the indicator once.
                    if (tombstones.tombstonesCount == storage.stored && storage.stored == baseStorage.value.Value.corpseCapacity)
                    {
                        changeBufferParallelCommands.AddComponent(e,new IsFullStorage());
                        Systems.IndicatorsSystems.IndicatorsUtility.AddUiIndicator(changeBufferParallelCommands, UI.HelpersStorage.UIIndicatorType.CemeteryFull, e);
                    }
                }
            }
        }
    }
}
