/*
 * Schedules all trap logic each simulation frame. It first re-enables oil-trap visuals whose
 * buildings are ready. Then, if any oil, mine or spike traps exist, it rebuilds the per-cell unit
 * maps from the friendly global map and schedules the oil, mine and spike trap jobs one after
 * another on the system's Dependency chain. The cell maps and rotation table are persistent
 * containers owned by the system, created in OnCreateSimulation and disposed in OnDestroy. Read
 * dependencies on the shared global map and the skills container are taken before scheduling and
 * handed back afterwards, so their writers wait for these jobs.
 */
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Attributes;
using Audio;
using JetBrains.Annotations;
using Systems.FightSystems;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;

namespace Systems.FightSystems
{
    public partial class TrapsSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Each trap query excludes buildings that are being placed, under construction or marked
        /// for destruction.
        /// </summary>
        private EntityQuery _oilTrapsQuery;
        private EntityQuery _mineTrapsQuery;
        private EntityQuery _spikeTrapsQuery;
        /// <summary>
        /// Assigned in OnCreateForCompiler to the same queries the map-filling jobs use, so the
        /// counts match the entries written.
        /// </summary>
        private EntityQuery _enemiesQuery; 
        private EntityQuery _friendlyQuery;
        private EntityQuery _disabledOilTrapVisualsQuery;
        
        
        /// <summary>
        /// Cell index to units; persistent, reused every frame, and cleared and grown by the
        /// clean-and-resize jobs.
        /// </summary>
        private NativeParallelMultiHashMap<int, Entity> _enemiesMap;
        private NativeParallelMultiHashMap<int, Entity> _friendlyMap;
        private NativeArray<quaternion> _rotations;

        /// <summary>
        /// Spike traps run only once the session time passes this value; it starts at 0.
        /// </summary>
        private float _nextCheckTime;
        

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system skips its update until these singletons exist; the mine job reads the
            // settings and prefab singletons.
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<PrefabsMapSingleton>();

            var oilTrapsDesc = new EntityQueryDesc
            {
                All = new []{
                    ComponentType.ReadOnly<OilTrapTrigger>(),
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<OilTrapBase>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InConstruction>()
                }
            };
            
            // IncludeDisabled is needed because these visuals carry Disabled, which queries
            // otherwise skip.
            var disabledOilTrapVisualsDesc = new EntityQueryDesc
            {
                All = new []{
                    ComponentType.ReadOnly<Parent>(),
                    ComponentType.ReadOnly<Disabled>(),
                    ComponentType.ReadOnly<OilTrapVisual>()
                },
                Options = EntityQueryOptions.IncludeDisabled,
            };

            _oilTrapsQuery = GetEntityQuery(oilTrapsDesc);
            _disabledOilTrapVisualsQuery = GetEntityQuery(disabledOilTrapVisualsDesc);

            var mineTrapsDesc = new EntityQueryDesc()
            {
                All = new [] {
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<MineTrapBase>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InConstruction>()
                }
            };
            _mineTrapsQuery = GetEntityQuery(mineTrapsDesc);
            
            var spikeTrapsDesc = new EntityQueryDesc()
            {
                All = new [] {
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<SpikeTrapBase>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InConstruction>()
                }
            };
            _spikeTrapsQuery = GetEntityQuery(spikeTrapsDesc);
            
            // A query over the union of all four descriptions: the system updates when any of them
            // matches, and each branch below checks its own query again.
            var entityQuery = GetEntityQuery(oilTrapsDesc, disabledOilTrapVisualsDesc, mineTrapsDesc, spikeTrapsDesc);
            RequireForUpdate(entityQuery);

            // Capacity starts at 1; the clean-and-resize jobs grow each map to its entity count
            // before it is filled.
            _enemiesMap = new NativeParallelMultiHashMap<int, Entity>(1, Allocator.Persistent);
            _friendlyMap = new NativeParallelMultiHashMap<int, Entity>(1, Allocator.Persistent);

            // Copied from Constants.Rotations into native memory so Burst jobs can index it.
            _rotations = new NativeArray<quaternion>(Constants.Rotations, Allocator.Persistent);

            _nextCheckTime = 0f;
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // IsCreated guards against disposing containers that were never allocated.
            if (_enemiesMap.IsCreated)
            {
                _enemiesMap.Dispose();
            }
            
            if (_friendlyMap.IsCreated)
            {
                _friendlyMap.Dispose();
            }

            if (_rotations.IsCreated)
            {
                _rotations.Dispose();
            }
        }


        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var changeBuffer = ChangeCommandBuffer;
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            
            
            // Runs before the early return, so visuals are restored even when no trap needs
            // processing.
            ProcessOilTrapsVisuals(changeBuffer, changeBufferParallel);
            
            // Oil traps also need the OilTrapSingleton to be present.
            var hasOilTraps = HasSingleton<OilTrapSingleton>() && !_oilTrapsQuery.IsEmptyIgnoreFilter;
            var hasMineTraps = !_mineTrapsQuery.IsEmptyIgnoreFilter;
            var hasSpikeTraps = !_spikeTrapsQuery.IsEmptyIgnoreFilter;

            if (!hasOilTraps
                && !hasMineTraps
                && !hasSpikeTraps)
            {
                return;
            }

            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
            // Waits for jobs writing the global map before any trap job reads it.
            Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
            // Must come before the trap jobs, which read the maps through the same Dependency
            // chain.
            ProcessMapsRebuild(globalMap, hasMineTraps);

            if (hasOilTraps)
            {
                ProcessOilTraps(globalMap, changeBufferParallel);
            }

            if (hasMineTraps)
            {
                ProcessMineTraps(globalMap, changeBufferParallel);
            }
            
            if (hasSpikeTraps)
            {
                ProcessSpikeTraps(globalMap, changeBufferParallel);
            }
            
            // Hands the final handle back so later writers of the global map wait for every trap
            // job.
            SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
        }


        private void ProcessOilTrapsVisuals(EntityCommandBuffer changeBuffer, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            if (!HasSingleton<OilTrapSingleton>())
            {
                return;
            }
            
            if (_disabledOilTrapVisualsQuery.IsEmptyIgnoreFilter)
            {
                return;
            }
            
            Dependency = ProcessOilTrapVisualJob.ScheduleParallel(_disabledOilTrapVisualsQuery, this, Dependency, changeBufferParallel);
        }
        
        private void ProcessMapsRebuild(GlobalMap globalMap, bool hasMineTraps)
        {
            // The enemy map is always rebuilt because all three trap kinds are given it; only
            // mines are given the friendly map.
            RebuildEnemyMap(globalMap);

            if (!hasMineTraps)
            {
                return;
            }
            
            RebuildFriendlyMap(globalMap);
        }

        private void RebuildEnemyMap(GlobalMap globalMap)
        {
            // Counted on the main thread at scheduling with the same query the fill job runs over,
            // so the count covers every entry it will add.
            var enemiesCount = _enemiesQuery.CalculateEntityCountWithoutFiltering();
            var hashMap = _enemiesMap;
            var hashMapParallel = _enemiesMap.AsParallelWriter();

            // Clear and resize run as one job before the parallel fill, because the parallel
            // writer cannot grow the map.
            Traps_clean_and_resize_enemies_map_Execute(enemiesCount, hashMap);
            
            Traps_construct_enemies_map_Execute(globalMap, hashMapParallel);
        }

        private void RebuildFriendlyMap(GlobalMap globalMap)
        {
            var friendlyCount = _friendlyQuery.CalculateEntityCountWithoutFiltering();
            var hashMap = _friendlyMap;
            var hashMapParallel = _friendlyMap.AsParallelWriter();
            
            Traps_clean_and_resize_friendly_map_Execute(friendlyCount, hashMap);
            
            Traps_construct_friendly_map_Execute(globalMap, hashMapParallel);
        }

       


        private void ProcessOilTraps(GlobalMap globalMap, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            Dependency = OilTrapProcessJob.ScheduleParallel(_oilTrapsQuery, this, Dependency, changeBufferParallel, globalMap, _enemiesMap, _rotations);
        }
        
        private void ProcessMineTraps(GlobalMap globalMap, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            // The mine job reads skills through SkillsUtility, so writers of the skills container
            // must finish first; the read dependency is handed back once the job is scheduled.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            
            var skillContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
            var skillsUtility = SkillsUtility.InitializeRead(this, skillContainer);
            
            Dependency = MineTrapProcessJob.ScheduleParallel(this, _mineTrapsQuery, Dependency, changeBufferParallel, globalMap, _enemiesMap, _friendlyMap, skillsUtility);
            
            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
        }
        
        private void ProcessSpikeTraps(GlobalMap globalMap, EntityCommandBuffer.ParallelWriter changeBufferParallel)
        {
            var elapsedTime = __query_2.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            
            // Runs spike traps at most once per second; e.g. a run at 10.2 sets the next check to
            // 11.2, so frames up to 11.2 skip and one at 11.3 runs.
            if (_nextCheckTime >= elapsedTime)
            {
                return;
            }

            _nextCheckTime = elapsedTime + 1f;
            
            Dependency = SpikeTrapProcessJob.ScheduleParallel(this, _spikeTrapsQuery, Dependency, changeBufferParallel, globalMap, _enemiesMap);
        }
    }
}
