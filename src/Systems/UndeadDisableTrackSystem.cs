/*
 * Keeps the number of active cursed-ground spreader buildings in line with a limit held in the
 * common game state, and handles trigger entities that ask for a building's disabled state to be
 * checked. Each update first compares the active spreader count with the maximum. It then
 * schedules a batch job that either adds UndeadDisabled to spreaders and breaks their curse, or
 * removes the tag and curses their cells again. Next, if any trigger entities exist, a second job
 * moves a target's stored bones into or out of the current bones total, depending on whether the
 * target carries UndeadDisabled, and queues game state updates. The triggers are then destroyed
 * through the destroy command buffer. The two persistent native references created in
 * OnCreateSimulation carry per-run state into the jobs and are disposed in OnDestroy.
 */
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using Utility.Uniform;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    [Attributes.FactionSystem(GameFaction.Undead)]
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class UndeadDisableTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches spreaders that are currently disabled and still usable: not dead, not being
        /// destroyed, not under construction and not a town hall.
        /// </summary>
        private EntityQuery _enableSpreaderQuery;
        /// <summary>
        /// Matches spreaders that are currently active, with the same exclusions, so the two
        /// queries never match the same entity.
        /// </summary>
        private EntityQuery _disableSpreaderQuery;
        private EntityQuery _disableTriggerQuery;
        /// <summary>
        /// Number of spreaders handled so far in the current ProcessCurseSpreaderState run. It is
        /// reset to 0 before each schedule and carried from batch to batch so the job stops at its
        /// requested count.
        /// </summary>
        private NativeReference<int> _processCounter;
        /// <summary>
        /// Bones added or spent during one ProcessUndeadDisableJob run. It is cleared before each
        /// run and passed to the begin and end resource update jobs around it.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesChange;
        
        /// <summary>
        /// Bundles the system with its change and destroy command buffers so that each static
        /// Schedule method gets everything it needs from one argument.
        /// </summary>
        internal class JobContext : SystemJobContext<UndeadDisableTrackSystem>
        {
            public JobContext(UndeadDisableTrackSystem system) : base(system, system.ChangeCommandBuffer, system.DestroyCommandBuffer)
            {
            }
        }

        protected override void OnCreateSimulation()
        {
            var builder = new QueryBuilder();
            
            var enableSpreaderDesc = builder
                .All<CursedGroundSpreader, UndeadDisabled>(true)
                .None<Dead, DelayedDestroy, BuildingDestroyRequest>(true)
                .None<CurrentBuildingForConstruction, InConstruction, TownHall>(true)
                .GetDesc();

            var disableSpreaderDesc = builder
                .All<CursedGroundSpreader>(true)
                .None<UndeadDisabled, TownHall>(true)
                .None<CurrentBuildingForConstruction, InConstruction>(true)
                .None<Dead, DelayedDestroy, BuildingDestroyRequest>(true)
                .GetDesc();
            
            _enableSpreaderQuery = GetEntityQuery(enableSpreaderDesc);
            _disableSpreaderQuery = GetEntityQuery(disableSpreaderDesc);
            _disableTriggerQuery = GetEntityQuery(typeof(CheckBuildingUndeadDisabledStateTrigger));

            _processCounter = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _resourcesChange = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        protected override void OnDestroy()
        {
            if (_processCounter.IsCreated)
            {
                _processCounter.Dispose();
            }
            if (_resourcesChange.IsCreated)
            {
                _resourcesChange.Dispose();
            }
        }

        protected override void OnUpdateSimulation()
        {
            var context = new JobContext(this);
            
            // Spreader limits run before the triggers, so any UndeadDisabled changes queued here
            // are not yet visible to the trigger job in the same update; they reach the change
            // command buffer only.
            ProcessCurseSpreaderLimits(context);
            ProcessDisableTriggers(context);
        }

        private void ProcessCurseSpreaderLimits(JobContext context)
        {
            if (GameState.CommonState.curseActiveSpreaderCount > GameState.CommonState.undeadMaxSpreader)
            {
                // If the active count is above the maximum but is 0 or 1, nothing is disabled. For
                // example, one active spreader with a maximum of 0 stays active.
                if (GameState.CommonState.curseActiveSpreaderCount <= 1)
                {
                    return;
                }
                
                // Example: 5 active with a maximum of 3 gives 2, so the job disables two active
                // spreaders.
                var count = GameState.CommonState.curseActiveSpreaderCount - GameState.CommonState.undeadMaxSpreader;
                Dependency = ProcessCurseSpreaderState.Schedule(context,count, false, Dependency);
            }
            else if(GameState.CommonState.undeadMaxSpreader > GameState.CommonState.curseActiveSpreaderCount && GameState.CommonState.curseActiveSpreaderCount < GameState.CommonState.undeadSpreader)
            {
                // Example: maximum 6, active 2, total spreaders 3 gives 4 free slots but only 1
                // inactive spreader. The min on the next lines therefore enables just 1.
                var additionalSpreadersCount = GameState.CommonState.undeadMaxSpreader - GameState.CommonState.curseActiveSpreaderCount;
                var notActiveCurseSpreadersCount = GameState.CommonState.undeadSpreader - GameState.CommonState.curseActiveSpreaderCount;

                notActiveCurseSpreadersCount = math.min(notActiveCurseSpreadersCount, additionalSpreadersCount);

                Dependency = ProcessCurseSpreaderState.Schedule(context, notActiveCurseSpreadersCount, true, Dependency);
            }
        }

        private void ProcessDisableTriggers(JobContext context)
        {
            // The job is chained onto Dependency, so it runs after the spreader job scheduled just
            // above, if there was one.
            Dependency = ProcessUndeadDisableJob.Schedule(context, Dependency);
            // The destruction is recorded into the command buffer rather than done at once, so the
            // triggers still exist for the job scheduled above. They are recorded for destruction
            // even when that job returned early.
            DestroyCommandBuffer.DestroyEntitiesForEntityQuery(_disableTriggerQuery);
        }

        #region Jobs

        /// <summary>
        /// For each trigger's target, queues an army limiter game state update and, for bone
        /// storages, applies the stored bones to the current bones total.
        /// </summary>
        [BurstCompile]
        internal struct ProcessUndeadDisableJob : IJobEntityBatch
        {
            [ReadOnly] private Entity _currentBonesEntity;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private ComponentTypeHandle<CheckBuildingUndeadDisabledStateTrigger> _stateTriggerHandle;
            [ReadOnly] private ComponentDataFromEntity<UndeadArmyLimiter> _armyLimiter;
            [ReadOnly] private ComponentDataFromEntity<StorageBase> _storageBase;
            [ReadOnly] private ComponentDataFromEntity<BonesStorage> _bonesStorage;
            [ReadOnly] private ComponentDataFromEntity<UndeadDisabled> _undeadDisabled;
            /// <summary>
            /// Parallel restriction is lifted because every batch writes to the single CurrentBones
            /// entity rather than to its own chunk entities.
            /// </summary>
            [NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentBones> _currentBones;
            [WriteOnly] private EntityCommandBuffer _changeEcb;
            private NativeReference<ResourcesChangeTracker> _resourcesChange;

            public static JobHandle Schedule(JobContext context, JobHandle jobHandle)
            {
                // With no triggers there is nothing to do, and the resource tracker is left
                // untouched.
                if (context.System._disableTriggerQuery.IsEmptyIgnoreFilter)
                {
                    return jobHandle;
                }

                // Clears totals from the previous run, so the end resource update sees only this
                // run's changes.
                context.System._resourcesChange.Value = default;
                
                var job = new ProcessUndeadDisableJob
                {
                    _currentBonesEntity = context.System.GetSingletonEntity<CurrentBones>(),
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _stateTriggerHandle = context.System.GetComponentTypeHandle<CheckBuildingUndeadDisabledStateTrigger>(true),
                    _armyLimiter = context.System.GetComponentDataFromEntity<UndeadArmyLimiter>(true),
                    _storageBase = context.System.GetComponentDataFromEntity<StorageBase>(true),
                    _bonesStorage = context.System.GetComponentDataFromEntity<BonesStorage>(true),
                    _undeadDisabled = context.System.GetComponentDataFromEntity<UndeadDisabled>(true),
                    _resourcesChange = context.System._resourcesChange,
                    _currentBones = context.System.GetComponentDataFromEntity<CurrentBones>(),
                    _changeEcb = context.ChangeEcb
                };
                
                // The begin and end resource jobs wrap the batch job, so the tracker is read only
                // after every batch has written to it.
                jobHandle = ResourceUtility.ScheduleBeginUpdateResource(context.System, context.System._resourcesChange, jobHandle);
                jobHandle = job.Schedule(context.System._disableTriggerQuery, jobHandle);
                jobHandle = ResourceUtility.ScheduleEndUpdateResource(context.System, context.System._resourcesChange, context.ChangeEcb, jobHandle);
                
                return jobHandle;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // The tracker is copied into a local, accumulated across the batch's triggers,
                // then written back once at the end of Execute.
                var resourcesChange = _resourcesChange.Value;
                var triggers = batchInChunk.GetNativeArray(_stateTriggerHandle);

                for (var i = 0; i < triggers.Length; i++)
                {
                    // Each trigger only names the building to check. Both handlers below look at
                    // that target, and neither modifies the trigger itself.
                    var target = triggers[i].Target;
                    
                    ProcessArmyLimiter(target);
                    ProcessBoneStorage(target, ref resourcesChange);
                }
                
                _resourcesChange.Value = resourcesChange;
            }

            private void ProcessBoneStorage(Entity target, ref ResourcesChangeTracker resourcesChange)
            {
                // Only targets that have both a bones storage and a storage base take part; any
                // other target is ignored here.
                if (!_bonesStorage.HasComponent(target) || !_storageBase.HasComponent(target))
                {
                    return;
                }

                var active = !_undeadDisabled.HasComponent(target);
                var count = _bonesStorage[target].stored;

                // An empty storage changes nothing, so no resource update is queued for it.
                if (count == 0)
                {
                    return;
                }

                // A target without UndeadDisabled counts its stored bones as available again. A
                // disabled one has them removed. Example: 40 stored on a disabled storage records
                // 40 spent and lowers CurrentBones by 40.
                if (active)
                {
                    resourcesChange.AddCurrentByType(EnumsStorage.ResourceType.Bones, count);
                }
                else
                {
                    resourcesChange.SpentCurrentByType(EnumsStorage.ResourceType.Bones, count);
                }
                
                ResourceUtility.ChangeCurrentResourceValue(_currentBones, _currentBonesEntity, active ? count : -count);
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Resources);
            }

            private void ProcessArmyLimiter(Entity target)
            {
                // Targets without an army limiter need no army limiter update, so nothing is
                // queued for them.
                if (!_armyLimiter.HasComponent(target))
                {
                    return;
                }
                
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.ArmyLimiterUpdate);
            }
        }

        /// <summary>
        /// Flips UndeadDisabled on up to a requested number of spreaders from one of the two
        /// queries and updates the cursed cells around each processed spreader.
        /// </summary>
        [BurstCompile]
        internal struct ProcessCurseSpreaderState : IJobEntityBatch
        {
            [ReadOnly] private ComponentTypeHandle<CursedGroundSpreader> _cursedGroundSpreaderHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            /// <summary>
            /// True when enabling spreaders (removing UndeadDisabled and cursing cells), false when
            /// disabling them and breaking the curse.
            /// </summary>
            [ReadOnly] private bool _isEnable;
            [ReadOnly] private int _processCount;
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private BuildingCacheContainer _cacheContainer;
            [NativeDisableParallelForRestriction] private NativeReference<int> _processCounter;
            [WriteOnly] private EntityCommandBuffer _changeEcb;
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private GlobalMap _globalMap;
            private float _elapsedTime;
            
            public static JobHandle Schedule(JobContext context, int count, bool isEnable, JobHandle jobHandle)
            {
                // The flag picks which query the job walks: disabled spreaders when enabling,
                // active ones when disabling.
                var query = isEnable
                    ? context.System._enableSpreaderQuery
                    : context.System._disableSpreaderQuery;

                if (query.IsEmptyIgnoreFilter)
                {
                    return jobHandle;
                }

                // Starts the shared counter at 0 so the limit counts only this run.
                context.System._processCounter.Value = 0;

                // Waits for earlier writers of the building cache and readers or writers of the
                // global map, because the job reads one and curses cells in the other.
                jobHandle = context.System.GetReadDependency<BuildingCacheSingleton>(jobHandle);
                jobHandle = context.System.GetWriteDependency<GlobalMapFriendlySingleton>(jobHandle);
                var job = new ProcessCurseSpreaderState
                {
                    _cursedGroundSpreaderHandleRO = context.System.GetComponentTypeHandle<CursedGroundSpreader>(true),
                    _buildingBaseHandleRO = context.System.GetComponentTypeHandle<BuildingBase>(true),
                    _localToWorldHandleRO = context.System.GetComponentTypeHandle<LocalToWorld>(true),
                    _translationHandleRO = context.System.GetComponentTypeHandle<Translation>(true),
                    _isEnable = isEnable,
                    _processCount = count,
                    _entityTypeHandle = context.System.GetEntityTypeHandle(),
                    _cacheContainer = context.System.GetSingleton<BuildingCacheSingleton>().Container,
                    _processCounter = context.System._processCounter,
                    _changeEcb = context.ChangeEcb,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _globalMap = context.System.GetSingleton<GlobalMapFriendlySingleton>().Container,
                    _elapsedTime = context.System.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime
                };
                
                // Scheduled with Schedule rather than ScheduleParallel, so batches run one after
                // another and each one sees the counter left by the previous batch.
                jobHandle = job.Schedule(query, jobHandle);
                // Registers this job with both singletons, so later users of the cache or global
                // map wait for it to finish.
                context.System.AddReadDependency<BuildingCacheSingleton>(jobHandle);
                context.System.AddWriteDependency<GlobalMapFriendlySingleton>(jobHandle);
                return jobHandle;
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var count = _processCounter.Value;
                // Once an earlier batch has reached the requested count, later batches do nothing.
                if (_processCount <= count)
                {
                    return;
                }
                
                var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);
                var localToWorlds = batchInChunk.GetNativeArray(_localToWorldHandleRO);
                var buildingBases = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                var graveyards = batchInChunk.GetNativeArray(_cursedGroundSpreaderHandleRO);
                
                for (var i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    // The count is checked per entity, so a batch can stop partway through.
                    // Example: with a count of 2 and 1 already processed, only the first entity in
                    // this chunk is changed.
                    if (_processCount <= count)
                    {
                        break;
                    }

                    if (_isEnable)
                    {
                        _changeEcb.RemoveComponent<UndeadDisabled>(entity);
                    }
                    else
                    {
                        _changeEcb.AddComponent<UndeadDisabled>(entity);
                    }

                    count++;

                    // The tag is flipped for every processed entity, but cells are updated only
                    // for chunks whose entities have BuildingBase.
                    if (batchInChunk.Has(_buildingBaseHandleRO))
                    {
                        ProcessCursedGround(translations[i], buildingBases[i], localToWorlds[i], graveyards[i]);
                    }
                }
                
                _processCounter.Value = count;
            }

            private void ProcessCursedGround(Translation translation, BuildingBase buildingBase, LocalToWorld localToWorld, CursedGroundSpreader curseGroundSpreader)
            {
                // The building footprint size decides whether the building is odd-sized. For odd
                // buildings the helper may also adjust the radius, which it receives by ref.
                var size = new int2(buildingBase.value.Value.width, buildingBase.value.Value.length);
                var radius = curseGroundSpreader.Value.Value.spreadRadius;
                var isOddBuilding = UtilityMethods.GetIsOddBuildingAndModifyRadius(size.x, size.y, ref radius);
                // The radius is in cells, so multiplying by the cell size gives world units for
                // the bound lookup.
                var realSpreadRadius = radius * _globalMap.CellSize;
                // Converts a square of that half-size around the building into a bound in the
                // building cache's local coordinates, which the loop below visits cell by cell.
                var localBound = _cacheContainer.Space.WorldToLocalBound(localToWorld.Value, realSpreadRadius, realSpreadRadius);

                var spaceIterator = new UniformSpaceIterator(localBound);
                while (spaceIterator.Next(out var coordinate))
                {
                    var worldCoordinate = (int2)_cacheContainer.Space.LocalToWorld(coordinate);
                    // The square bound includes corner cells outside the circle; only cells whose
                    // rectangle intersects the spread circle around the building's XZ position are
                    // changed.
                    if (!UtilityMethods.CircleIntersectRect(new int4(worldCoordinate, worldCoordinate + _globalMap.CellSize), translation.Value.xz, radius, _globalMap.CellSize, isOddBuilding))
                    {
                        continue;
                    }

                    var cacheIndex = _cacheContainer.Space.LocalToIndex(coordinate);
                    // The cache index is mapped to the global map's cell index through the
                    // playable cells table before the curse state is changed.
                    var mapIndex = _globalMap.PlayableCellsIndexes[cacheIndex];

                    if (_isEnable)
                    {
                        // The elapsed session time is passed along with every curse and
                        // break-curse call, once per cell that passed the circle check.
                        _globalMap.CurseCell(mapIndex, _elapsedTime);
                    }
                    else
                    {
                        _globalMap.BreakCurseCell(mapIndex, _elapsedTime);
                    }
                }

                // A new CursedGroundTrigger entity is created for every processed building, along
                // with the overlay, building and grass game state updates queued below.
                _changeEcb.AddComponent<CursedGroundTrigger>(_changeEcb.CreateEntity());
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Overlay);
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_changeEcb, GameStateUpdateTaskType.Grass);
            }
        }

        #endregion
    }
}
