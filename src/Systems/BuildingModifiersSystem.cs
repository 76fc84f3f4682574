/*
 * Keeps buildings' aura modifiers in step with the affector buildings that cast them, and is
 * driven by task tags that other code puts on affectors and buildings. Each update with work first
 * takes modifiers off: an affector being recalculated or destroyed strips its own entries from the
 * buildings in its AffectedBuildings list, and buildings with a clear task lose whole modifier
 * buffers. Working affectors then write fresh entries onto the buildings in range and record each
 * affector and building pair in a shared multi-hash map. A follow-up job turns the distinct
 * affectors of that map into additions to their AffectedBuildings lists. All jobs chain through
 * Dependency in that order, after which the task tags are removed and Buildings and Population
 * game-state updates are queued.
 */
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Transforms;
using Utility;

namespace Systems
{
    /// <summary>
    /// Buildings' auras. An affector (FoodConsumingAffector, MaxHousematesAffector,
    /// ProduceSpeedAffector) puts a modifier, tagged with itself, on every building of the kind it
    /// affects whose footprint its radius reaches: food consuming on houses, max housemates on
    /// houses and burial grounds, produce speed on producers. It keeps the buildings it affected in
    /// its AffectedBuildings list, so that a recalculation or its destruction takes its modifiers
    /// off them again. A food or produce speed aura is as strong as the affector is staffed
    /// (workers over peoplePrice, as the selected affector's aura value reads it).
    /// </summary>
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    [UpdateBefore(typeof(WorkersDeliverySystems.WorkersDeliverySystem))]
    public class BuildingModifiersSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches any entity carrying at least one task tag; only whether it is empty is read, to
        /// decide whether this update has work.
        /// </summary>
        private EntityQuery _tasksQuery;
        /// <summary>
        /// One query per entry of Tasks, in the same order, so that each tag is removed from
        /// exactly the entities holding it.
        /// </summary>
        private EntityQuery[] _taskQueries;
        /// <summary>
        /// The working affectors that the calculate job iterates; when this query is empty, all
        /// calculation is skipped.
        /// </summary>
        private EntityQuery _affectorsQuery;
        private EntityQuery _affectorsToClearQuery;
        private EntityQuery _targetsQuery;
        private EntityQuery _foodConsumingModifiersClearQuery;
        private EntityQuery _maxHousematesModifiersClearQuery;
        private EntityQuery _produceSpeedModifiersClearQuery;
        private EntityQuery _affectorsWithoutBufferQuery;
        private EntityQuery _housesWithoutFoodModifiersQuery;
        private EntityQuery _housesWithoutMaxHousematesModifiersQuery;
        private EntityQuery _producersWithoutModifiersQuery;

        /// <summary>
        /// Affector to affected-building pairs written by the calculate job in the current update;
        /// a key appears once per pair, so it can repeat.
        /// </summary>
        private NativeParallelMultiHashMap<Entity, Entity> _affected;
        /// <summary>
        /// The distinct affectors of _affected, whose length sets how many indices the deferred
        /// list-update job runs.
        /// </summary>
        private NativeList<Entity> _calculatedAffectors;

        /// <summary>
        /// An entity carrying any one of these counts as an affector; the calculate job checks each
        /// kind on its own, so one building may cast several auras.
        /// </summary>
        private static readonly ComponentType[] Affectors =
        {
            ComponentType.ReadOnly<FoodConsumingAffector>(),
            ComponentType.ReadOnly<MaxHousematesAffector>(),
            ComponentType.ReadOnly<ProduceSpeedAffector>()
        };

        /// <summary>
        /// Every tag this system consumes; the index of each entry pairs it with _taskQueries.
        /// </summary>
        private static readonly ComponentType[] Tasks =
        {
            ComponentType.ReadOnly<BuildingAffectorCalculateTask>(),
            ComponentType.ReadOnly<BuildingFoodConsumingModifiersClearTask>(),
            ComponentType.ReadOnly<BuildingFoodConsumingModifiersCalculateTask>(),
            ComponentType.ReadOnly<BuildingMaxHousematesModifiersClearTask>(),
            ComponentType.ReadOnly<BuildingMaxHousematesModifiersCalculateTask>(),
            ComponentType.ReadOnly<BuildingProduceSpeedModifiersClearTask>(),
            ComponentType.ReadOnly<BuildingProduceSpeedModifiersCalculateTask>()
        };

        /// <summary>
        /// Buildings in any of these states are never targets.
        /// </summary>
        private static readonly ComponentType[] Destroying =
        {
            ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
            ComponentType.ReadOnly<BuildingDestroyRequest>(),
            ComponentType.ReadOnly<DelayedDestroy>()
        };

        protected override void OnCreateSimulation()
        {
            // The system does not update at all while no GameRunningSingleton exists.
            RequireSingletonForUpdate<GameRunningSingleton>();

            _tasksQuery = GetEntityQuery(new EntityQueryDesc { Any = Tasks });
            _taskQueries = new EntityQuery[Tasks.Length];
            for (int i = 0; i < Tasks.Length; i++)
                _taskQueries[i] = GetEntityQuery(Tasks[i]);
            // Working affectors: built, not being destroyed and not the one taken up for placing.
            _affectorsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Translation>() },
                Any = Affectors,
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });
            // An affector to be recalculated, or one that is being destroyed, first takes its
            // modifiers off the buildings it affected.
            _affectorsToClearQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadWrite<AffectedBuildings>() },
                Any = new[]
                {
                    ComponentType.ReadOnly<BuildingAffectorCalculateTask>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });
            // Candidate buildings for modifiers; unlike the affector query, buildings still
            // InConstruction are included, and only the three Destroying states are left out.
            _targetsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<BuildingBase>() },
                Any = new[]
                {
                    ComponentType.ReadOnly<House>(),
                    ComponentType.ReadOnly<BurialGroundBase>(),
                    ComponentType.ReadOnly<ProducerBase>(),
                    ComponentType.ReadOnly<ResourceGatheringTime>()
                },
                None = Destroying
            });
            // Both the clear tag and the buffer are required, so a building that never got a
            // buffer is skipped here and only loses its tag.
            _foodConsumingModifiersClearQuery = GetEntityQuery(
                ComponentType.ReadOnly<BuildingFoodConsumingModifiersClearTask>(),
                ComponentType.ReadWrite<FoodConsumingModifier>());
            _maxHousematesModifiersClearQuery = GetEntityQuery(
                ComponentType.ReadOnly<BuildingMaxHousematesModifiersClearTask>(),
                ComponentType.ReadWrite<MaxHousematesModifier>());
            _produceSpeedModifiersClearQuery = GetEntityQuery(
                ComponentType.ReadOnly<BuildingProduceSpeedModifiersClearTask>(),
                ComponentType.ReadWrite<ProduceSpeedModifier>());

            // Affectors still lacking their list, buildings in construction included, so that a
            // list exists before the affector is first calculated or cleared.
            _affectorsWithoutBufferQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = Affectors,
                None = new[] { ComponentType.ReadOnly<AffectedBuildings>(), ComponentType.ReadOnly<CurrentBuildingForConstruction>() }
            });
            // The calculate job indexes target buffers directly, so every house that can be a
            // target must have this buffer before that job runs.
            _housesWithoutFoodModifiersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<House>() },
                None = new[] { ComponentType.ReadOnly<FoodConsumingModifier>(), ComponentType.ReadOnly<CurrentBuildingForConstruction>() }
            });
            // Houses and burial grounds are the two target kinds of max housemates modifiers.
            _housesWithoutMaxHousematesModifiersQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[] { ComponentType.ReadOnly<House>(), ComponentType.ReadOnly<BurialGroundBase>() },
                None = new[] { ComponentType.ReadOnly<MaxHousematesModifier>(), ComponentType.ReadOnly<CurrentBuildingForConstruction>() }
            });
            // Producers and resource gatherers are the targets of produce speed modifiers.
            _producersWithoutModifiersQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[] { ComponentType.ReadOnly<ProducerBase>(), ComponentType.ReadOnly<ResourceGatheringTime>() },
                None = new[] { ComponentType.ReadOnly<ProduceSpeedModifier>(), ComponentType.ReadOnly<CurrentBuildingForConstruction>() }
            });

            // Allocated once and reused on every update; the numbers are only starting capacities.
            _affected = new NativeParallelMultiHashMap<Entity, Entity>(64, Allocator.Persistent);
            _calculatedAffectors = new NativeList<Entity>(16, Allocator.Persistent);
        }

        protected override void OnDestroy()
        {
            // Each container is disposed only when IsCreated is true, so one that was never
            // allocated is skipped.
            if (_affected.IsCreated)
                _affected.Dispose();
            if (_calculatedAffectors.IsCreated)
                _calculatedAffectors.Dispose();
            base.OnDestroy();
        }

        protected override void OnUpdateSimulation()
        {
            // hasTasks counts clear tasks too, so an update with only clear tasks still schedules
            // the clear jobs.
            bool hasTasks = !_tasksQuery.IsEmpty;
            // A destroyed affector clears once; its list is empty from then on.
            bool clearAffectors = HasAffectorsToClear();
            // With no tags and no nonempty list to clear, no job is scheduled and no game state is
            // touched.
            if (!hasTasks && !clearAffectors)
                return;

            // Without a working affector there is nothing to put on the buildings.
            bool calculate = hasTasks && !_affectorsQuery.IsEmpty;
            if (calculate)
            {
                // The lists and modifier buffers are filled in place, so the buildings get them
                // first.
                EntityManager.AddComponent<AffectedBuildings>(_affectorsWithoutBufferQuery);
                EntityManager.AddComponent<FoodConsumingModifier>(_housesWithoutFoodModifiersQuery);
                EntityManager.AddComponent<MaxHousematesModifier>(_housesWithoutMaxHousematesModifiersQuery);
                EntityManager.AddComponent<ProduceSpeedModifier>(_producersWithoutModifiersQuery);
            }

            // One set of lookups serves both the clear job and the calculate job; both write the
            // same buffers, and chaining through Dependency keeps them from running at the same
            // time.
            var foodConsumingModifiers = GetBufferFromEntity<FoodConsumingModifier>();
            var maxHousematesModifiers = GetBufferFromEntity<MaxHousematesModifier>();
            var produceSpeedModifiers = GetBufferFromEntity<ProduceSpeedModifier>();
            var entityTypeHandle = GetEntityTypeHandle();

            // Scheduled on one thread because affectors that share a building would otherwise
            // write its modifier buffer at once. It runs before calculation, so a recalculated
            // affector starts from an empty list and has no stale entries of its own left on
            // buildings; it also runs alone when only destroying affectors need clearing.
            Dependency = new Building_Affectors_Clear_Job_Job
            {
                __eTypeHandle = entityTypeHandle,
                __affectedBuildingsTypeHandle = GetBufferTypeHandle<AffectedBuildings>(),
                foodConsumingModifiers = foodConsumingModifiers,
                maxHousematesModifiers = maxHousematesModifiers,
                produceSpeedModifiers = produceSpeedModifiers
            }.Schedule(_affectorsToClearQuery, Dependency);

            // The whole-buffer clears run in parallel, since each touches only the buffers of its
            // own chunk. They run before calculation so that entries written below are not wiped
            // in the same update.
            Dependency = new Building_Modifiers_Houses_Clear_Job_Job
            {
                __foodConsumingModifierTypeHandle = GetBufferTypeHandle<FoodConsumingModifier>()
            }.ScheduleParallel(_foodConsumingModifiersClearQuery, Dependency);

            Dependency = new Building_MaxHousematesModifiers_Houses_Clear_Job_Job
            {
                __maxHousematesModifierTypeHandle = GetBufferTypeHandle<MaxHousematesModifier>()
            }.ScheduleParallel(_maxHousematesModifiersClearQuery, Dependency);

            Dependency = new Building_Modifiers_Clear_Job_Job
            {
                __produceSpeedModifierTypeHandle = GetBufferTypeHandle<ProduceSpeedModifier>()
            }.ScheduleParallel(_produceSpeedModifiersClearQuery, Dependency);

            // Calculation needs working affectors; without them the update only clears.
            if (calculate)
            {
                // A snapshot of all candidate targets taken on the main thread, freed once the
                // calculate job is done.
                var targets = _targetsQuery.ToEntityArray(Allocator.TempJob);
                var affected = _affected;
                var calculatedAffectors = _calculatedAffectors;
                // Only this update's pairs are wanted. Every update that calculates also has tasks
                // and so completes Dependency before returning, which means no job from an earlier
                // update still reads the map.
                affected.Clear();

                // The map's CellSize is handed to every CircleIntersectRect test the job makes.
                Dependency = new Calculate_modifiers_job_Job
                {
                    targets = targets,
                    cellSize = GetSingleton<GlobalMapFriendlySingleton>().Container.CellSize,
                    affectedParallel = affected.AsParallelWriter(),
                    foodConsumingModifiers = foodConsumingModifiers,
                    maxHousematesModifiers = maxHousematesModifiers,
                    produceSpeedModifiers = produceSpeedModifiers,
                    foodConsumingResearchUtility = ResearchAffectUtility<ResearchFoodConsumingAffectData,
                        FoodConsumingAffector, AffectorParametersFloat>.Get(this),
                    maxHousematesAffectorData = GetComponentDataFromEntity<MaxHousematesAffector>(true),
                    produceSpeedAffectorData = GetComponentDataFromEntity<ProduceSpeedAffector>(true),
                    houseData = GetComponentDataFromEntity<House>(true),
                    burialGroundData = GetComponentDataFromEntity<BurialGroundBase>(true),
                    producerData = GetComponentDataFromEntity<ProducerBase>(true),
                    resourceGatheringData = GetComponentDataFromEntity<ResourceGatheringTime>(true),
                    buildingBaseData = GetComponentDataFromEntity<BuildingBase>(true),
                    affectorTaskData = GetComponentDataFromEntity<BuildingAffectorCalculateTask>(true),
                    foodConsumingTaskData = GetComponentDataFromEntity<BuildingFoodConsumingModifiersCalculateTask>(true),
                    maxHousematesTaskData = GetComponentDataFromEntity<BuildingMaxHousematesModifiersCalculateTask>(true),
                    produceSpeedTaskData = GetComponentDataFromEntity<BuildingProduceSpeedModifiersCalculateTask>(true),
                    __eTypeHandle = entityTypeHandle,
                    __translationTypeHandle = GetComponentTypeHandle<Translation>(true),
                    __buildingBaseTypeHandle = GetComponentTypeHandle<BuildingBase>(true),
                    __priceBaseTypeHandle = GetComponentTypeHandle<PriceBase>(true),
                    __workerPlaceTypeHandle = GetBufferTypeHandle<WorkerPlace>(true)
                }.Schedule(_affectorsQuery, Dependency);
                // Disposal is chained after the job, so the array lives exactly as long as it is
                // read.
                Dependency = targets.Dispose(Dependency);

                // One job index per affector: the key array repeats a key once per building.
                Job
                    .WithCode(() =>
                    {
                        // The list is refilled from nothing; entries left from an earlier update
                        // would give a job index to an affector that has no pair now.
                        calculatedAffectors.Clear();
                        var keys = affected.GetKeyArray(Allocator.Temp);
                        // Sorting groups equal keys, and Unique compacts them to the front and
                        // returns their count. Keys B, A, B, A, A sort to A, A, A, B, B; Unique
                        // leaves A, B in front and returns 2, so two affectors are added.
                        keys.Sort();
                        calculatedAffectors.AddRange(keys.GetSubArray(0, keys.Unique()));
                    })
                    .Schedule();

                // The deferred array takes its length when the job starts, after the list above
                // has been filled. Each index handles one distinct affector and writes only that
                // affector's list, with one index per batch.
                Dependency = new AddAffectedBufferJob
                {
                    calculatedAffectors = calculatedAffectors.AsDeferredJobArray(),
                    affected = affected,
                    affectedBuildings = GetBufferFromEntity<AffectedBuildings>()
                }.Schedule(calculatedAffectors, 1, Dependency);
            }

            if (hasTasks)
            {
                // The tasks are taken off now, so that one set again later in this frame stays
                // for the next update.
                Dependency.Complete();
                // Tasks[i] is removed only from the entities of _taskQueries[i], and both are
                // built from the same array.
                for (int i = 0; i < Tasks.Length; i++)
                    EntityManager.RemoveComponent(_taskQueries[i], Tasks[i]);
            }

            // Game-state updates are queued only when modifiers were calculated or an affector
            // list was cleared.
            if (!calculate && !clearAffectors)
                return;

            // Both updates are queued through ChangeCommandBuffer rather than applied here.
            var gameStateStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            gameStateStorage.UpdateGameState(ChangeCommandBuffer, GameStateUpdateTaskType.Buildings);
            gameStateStorage.UpdateGameState(ChangeCommandBuffer, GameStateUpdateTaskType.Population);
        }

        /// <summary>
        /// Checks on the main thread whether some affector matched by the clear query still has a
        /// nonempty list. A destroying affector with three listed buildings gives true in its first
        /// update, and the clear job then empties its list. In later updates its list is empty, so
        /// if there are no tasks the update returns early while the affector waits to be destroyed.
        /// </summary>
        private bool HasAffectorsToClear()
        {
            if (_affectorsToClearQuery.IsEmpty)
                return false;
            var lists = _affectorsToClearQuery.ToEntityArray(Allocator.Temp);
            var affectedBuildings = GetBufferFromEntity<AffectedBuildings>(true);
            // Stops at the first nonempty list, since one is enough to schedule the clear job for
            // all of them.
            for (int i = 0; i < lists.Length; i++)
                if (affectedBuildings[lists[i]].Length > 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Takes the modifiers an affector put on the buildings of its list off them and empties
        /// the list.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Building_Affectors_Clear_Job_Job : IJobEntityBatchWithIndex
        {
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            public BufferTypeHandle<AffectedBuildings> __affectedBuildingsTypeHandle;
            /// <summary>
            /// These write to buffers of entities other than the one being iterated, which the
            /// parallel-for check would otherwise forbid; the job itself is scheduled on one
            /// thread.
            /// </summary>
            [NativeDisableParallelForRestriction] public BufferFromEntity<FoodConsumingModifier> foodConsumingModifiers;
            [NativeDisableParallelForRestriction] public BufferFromEntity<MaxHousematesModifier> maxHousematesModifiers;
            [NativeDisableParallelForRestriction] public BufferFromEntity<ProduceSpeedModifier> produceSpeedModifiers;

            /// <summary>
            /// The list does not record which modifier kind was added, so each building is checked
            /// for all three buffers. A building lacking a buffer, or no longer existing, fails
            /// HasComponent and is skipped.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, DynamicBuffer<AffectedBuildings> affectedBuildings)
            {
                for (int i = 0; i < affectedBuildings.Length; i++)
                {
                    var building = affectedBuildings[i].referenceToBuilding;
                    if (foodConsumingModifiers.HasComponent(building))
                        RemoveFoodConsumingModifier(foodConsumingModifiers[building], e);
                    if (maxHousematesModifiers.HasComponent(building))
                        RemoveMaxHousematesModifier(maxHousematesModifiers[building], e);
                    if (produceSpeedModifiers.HasComponent(building))
                        RemoveProduceSpeedModifier(produceSpeedModifiers[building], e);
                }

                // Emptied only after every listed building has been handled, so a recalculation
                // rebuilds the list from this update's pairs alone.
                affectedBuildings.Clear();
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var affectedBuildingsAccessor = chunk.GetBufferAccessor(__affectedBuildingsTypeHandle);
                for (int i = 0, count = chunk.Count; i != count; i++)
                    OriginalLambdaBody(entities[i], affectedBuildingsAccessor[i]);
            }
        }

        /// <summary>
        /// Houses with a food consuming clear task lose all their food consuming modifiers.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Building_Modifiers_Houses_Clear_Job_Job : IJobEntityBatchWithIndex
        {
            public BufferTypeHandle<FoodConsumingModifier> __foodConsumingModifierTypeHandle;

            /// <summary>
            /// Clears every entry, whichever affector added it. An affector that still lists the
            /// building later finds no match when it removes its entry, and leaves the buffer
            /// unchanged.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var modifiers = chunk.GetBufferAccessor(__foodConsumingModifierTypeHandle);
                for (int i = 0, count = chunk.Count; i != count; i++)
                    modifiers[i].Clear();
            }
        }

        /// <summary>
        /// Houses and burial grounds with a max housemates clear task lose all their max
        /// housemates modifiers.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Building_MaxHousematesModifiers_Houses_Clear_Job_Job : IJobEntityBatchWithIndex
        {
            public BufferTypeHandle<MaxHousematesModifier> __maxHousematesModifierTypeHandle;

            /// <summary>
            /// The same whole-buffer clear as for food modifiers, applied to the max housemates
            /// buffers.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var modifiers = chunk.GetBufferAccessor(__maxHousematesModifierTypeHandle);
                for (int i = 0, count = chunk.Count; i != count; i++)
                    modifiers[i].Clear();
            }
        }

        /// <summary>
        /// Producers with a produce speed clear task lose all their produce speed modifiers.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Building_Modifiers_Clear_Job_Job : IJobEntityBatchWithIndex
        {
            public BufferTypeHandle<ProduceSpeedModifier> __produceSpeedModifierTypeHandle;

            /// <summary>
            /// The same whole-buffer clear, applied to the produce speed buffers of producers and
            /// resource gatherers.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var modifiers = chunk.GetBufferAccessor(__produceSpeedModifierTypeHandle);
                for (int i = 0, count = chunk.Count; i != count; i++)
                    modifiers[i].Clear();
            }
        }

        /// <summary>
        /// Each working affector puts its modifier on the buildings in its radius: all of them
        /// when the affector itself is recalculated, else those that ask for their modifiers to
        /// be calculated. Run on one thread, as affectors share the buildings they write to.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Calculate_modifiers_job_Job : IJobEntityBatchWithIndex
        {
            /// <summary>
            /// The same targets array serves all three aura kinds; each loop tests the kind of
            /// every target.
            /// </summary>
            [ReadOnly] public NativeArray<Entity> targets;
            public int cellSize;
            /// <summary>
            /// Every written modifier adds one pair, so an affector that reaches a house with two
            /// aura kinds adds the same pair twice.
            /// </summary>
            public NativeParallelMultiHashMap<Entity, Entity>.ParallelWriter affectedParallel;
            /// <summary>
            /// Indexed directly only for targets of the matching kind, which the component-adding
            /// step has already given a buffer.
            /// </summary>
            public BufferFromEntity<FoodConsumingModifier> foodConsumingModifiers;
            public BufferFromEntity<MaxHousematesModifier> maxHousematesModifiers;
            public BufferFromEntity<ProduceSpeedModifier> produceSpeedModifiers;
            /// <summary>
            /// Food consuming parameters are read through this utility, while the other two kinds
            /// read their components directly.
            /// </summary>
            [ReadOnly] public ResearchAffectUtility<ResearchFoodConsumingAffectData, FoodConsumingAffector, AffectorParametersFloat> foodConsumingResearchUtility;
            [ReadOnly] public ComponentDataFromEntity<MaxHousematesAffector> maxHousematesAffectorData;
            [ReadOnly] public ComponentDataFromEntity<ProduceSpeedAffector> produceSpeedAffectorData;
            [ReadOnly] public ComponentDataFromEntity<House> houseData;
            [ReadOnly] public ComponentDataFromEntity<BurialGroundBase> burialGroundData;
            [ReadOnly] public ComponentDataFromEntity<ProducerBase> producerData;
            [ReadOnly] public ComponentDataFromEntity<ResourceGatheringTime> resourceGatheringData;
            [ReadOnly] public ComponentDataFromEntity<BuildingBase> buildingBaseData;
            /// <summary>
            /// Present on an affector that is being recalculated.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<BuildingAffectorCalculateTask> affectorTaskData;
            [ReadOnly] public ComponentDataFromEntity<BuildingFoodConsumingModifiersCalculateTask> foodConsumingTaskData;
            [ReadOnly] public ComponentDataFromEntity<BuildingMaxHousematesModifiersCalculateTask> maxHousematesTaskData;
            [ReadOnly] public ComponentDataFromEntity<BuildingProduceSpeedModifiersCalculateTask> produceSpeedTaskData;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<BuildingBase> __buildingBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<PriceBase> __priceBaseTypeHandle;
            [ReadOnly] public BufferTypeHandle<WorkerPlace> __workerPlaceTypeHandle;

            /// <summary>
            /// intensity scales only the food and produce speed values; the max housemates value is
            /// written as given.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, in Translation translation, in BuildingBase buildingBase,
                float intensity)
            {
                bool all = affectorTaskData.HasComponent(e);
                // The affector's footprint size is read from its BuildingBase blob and passed with
                // the radius to GetIsOddBuildingAndModifyRadius.
                var width = buildingBase.value.Value.width;
                var length = buildingBase.value.Value.length;
                // Positions are compared on the ground plane, using x and z.
                var position = translation.Value.xz;

                if (foodConsumingResearchUtility.HasBaseComponent(e))
                {
                    var parameters = foodConsumingResearchUtility.GetData(e);
                    var value = parameters.value * intensity;
                    var radius = parameters.radius;
                    // radius is a local copy, so the adjustment leaves the stored parameters as
                    // they are. The adjusted radius and the returned flag go to every range test
                    // of this kind.
                    var isOdd = UtilityMethods.GetIsOddBuildingAndModifyRadius(width, length, ref radius);
                    // A zero value skips the whole loop. An affector that has worker places but no
                    // workers gets intensity 0, writes no modifier and adds no pair, so it gets no
                    // list entries in this update.
                    for (int i = 0; value != 0f && i < targets.Length; i++)
                    {
                        var target = targets[i];
                        // A target must be a house, must be eligible either through all or through
                        // its own calculate tag, and must have world bounds that the circle
                        // reaches.
                        if (!houseData.HasComponent(target) || !(all || foodConsumingTaskData.HasComponent(target)) ||
                            !UtilityMethods.CircleIntersectRect(buildingBaseData[target].currentMapWorldBounds, position, radius, cellSize, isOdd))
                            continue;
                        var modifiers = foodConsumingModifiers[target];
                        // Any entry of this affector is dropped before the new one is added, so a
                        // building holds at most one food modifier per affector. After the clear
                        // job has run, this removal finds nothing.
                        RemoveFoodConsumingModifier(modifiers, e);
                        modifiers.Add(new FoodConsumingModifier { Value = value, affectorEntity = e });
                        affectedParallel.Add(e, target);
                    }
                }

                if (maxHousematesAffectorData.HasComponent(e))
                {
                    // The value is tested against 0 and written without intensity.
                    var parameters = maxHousematesAffectorData[e].AffectorParameters.Value;
                    var radius = parameters.radius;
                    var isOdd = UtilityMethods.GetIsOddBuildingAndModifyRadius(width, length, ref radius);
                    for (int i = 0; parameters.value != 0 && i < targets.Length; i++)
                    {
                        var target = targets[i];
                        // Either a house or a burial ground qualifies as a target.
                        if (!(houseData.HasComponent(target) || burialGroundData.HasComponent(target)) ||
                            !(all || maxHousematesTaskData.HasComponent(target)) ||
                            !UtilityMethods.CircleIntersectRect(buildingBaseData[target].currentMapWorldBounds, position, radius, cellSize, isOdd))
                            continue;
                        var modifiers = maxHousematesModifiers[target];
                        RemoveMaxHousematesModifier(modifiers, e);
                        modifiers.Add(new MaxHousematesModifier { Value = parameters.value, affectorEntity = e });
                        affectedParallel.Add(e, target);
                    }
                }

                if (produceSpeedAffectorData.HasComponent(e))
                {
                    var parameters = produceSpeedAffectorData[e].AffectorParameters.Value;
                    var value = parameters.value * intensity;
                    var radius = parameters.radius;
                    var isOdd = UtilityMethods.GetIsOddBuildingAndModifyRadius(width, length, ref radius);
                    for (int i = 0; value != 0f && i < targets.Length; i++)
                    {
                        var target = targets[i];
                        // Either a producer or a resource gatherer qualifies as a target.
                        if (!(producerData.HasComponent(target) || resourceGatheringData.HasComponent(target)) ||
                            !(all || produceSpeedTaskData.HasComponent(target)) ||
                            !UtilityMethods.CircleIntersectRect(buildingBaseData[target].currentMapWorldBounds, position, radius, cellSize, isOdd))
                            continue;
                        var modifiers = produceSpeedModifiers[target];
                        RemoveProduceSpeedModifier(modifiers, e);
                        modifiers.Add(new ProduceSpeedModifier { Value = value, affectorEntity = e });
                        affectedParallel.Add(e, target);
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entities = chunk.GetNativeArray(__eTypeHandle);
                var translations = chunk.GetNativeArray(__translationTypeHandle);
                var buildingBases = chunk.GetNativeArray(__buildingBaseTypeHandle);
                // For a chunk without PriceBase or WorkerPlace, the array or accessor is empty.
                // The length check below therefore decides, chunk by chunk, whether staffing
                // applies.
                var priceBases = chunk.GetNativeArray(__priceBaseTypeHandle);
                var workerPlaces = chunk.GetBufferAccessor(__workerPlaceTypeHandle);
                for (int i = 0, count = chunk.Count; i != count; i++)
                {
                    // An affector with workers is as strong as it is staffed: 1 of 2 workers
                    // gives half its value, none gives nothing. One without workers is at full
                    // strength.
                    float intensity = 1f;
                    if (workerPlaces.Length > 0 && priceBases.Length > 0)
                        intensity = (float)workerPlaces[i].Length / priceBases[i].Value().peoplePrice;
                    OriginalLambdaBody(entities[i], translations[i], buildingBases[i], intensity);
                }
            }
        }

        /// <summary>
        /// Adds the buildings an affector now affects to its list, once each.
        /// </summary>
        [BurstCompile]
        internal struct AddAffectedBufferJob : IJobParallelForDefer
        {
            [ReadOnly] public NativeArray<Entity> calculatedAffectors;
            [ReadOnly] public NativeParallelMultiHashMap<Entity, Entity> affected;
            /// <summary>
            /// Each index writes only its own affector's list, so writes from parallel indices
            /// never meet.
            /// </summary>
            [NativeDisableParallelForRestriction] public BufferFromEntity<AffectedBuildings> affectedBuildings;

            public void Execute(int index)
            {
                var affector = calculatedAffectors[index];
                // Every affector reached here was matched by the buffer-adding query, so its list
                // exists.
                var list = affectedBuildings[affector];
                // The keys came from this same map, so a first value is found; the check also
                // keeps the do-while from running on an empty key.
                if (!affected.TryGetFirstValue(affector, out var building, out var iterator))
                    return;
                do
                {
                    bool listed = false;
                    // The list is scanned linearly because pairs can repeat and an affector that
                    // was not recalculated keeps its earlier entries. With list H1 and pairs H1,
                    // H1, H2, only H2 is appended.
                    for (int i = 0; i < list.Length && !listed; i++)
                        listed = list[i].referenceToBuilding == building;
                    if (!listed)
                        list.Add(new AffectedBuildings { referenceToBuilding = building });
                } while (affected.TryGetNextValue(out building, ref iterator));
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt shifts only entries already visited, and removes every
        /// entry of the affector. With A, B, A and affector A, index 2 goes, B stays and index 0
        /// goes, leaving B.
        /// </summary>
        private static void RemoveFoodConsumingModifier(DynamicBuffer<FoodConsumingModifier> modifiers, Entity affector)
        {
            for (int i = modifiers.Length - 1; i >= 0; i--)
                if (modifiers[i].affectorEntity == affector)
                    modifiers.RemoveAt(i);
        }

        /// <summary>
        /// The same backward removal as for food modifiers.
        /// </summary>
        private static void RemoveMaxHousematesModifier(DynamicBuffer<MaxHousematesModifier> modifiers, Entity affector)
        {
            for (int i = modifiers.Length - 1; i >= 0; i--)
                if (modifiers[i].affectorEntity == affector)
                    modifiers.RemoveAt(i);
        }

        /// <summary>
        /// The same backward removal, applied to produce speed modifiers.
        /// </summary>
        private static void RemoveProduceSpeedModifier(DynamicBuffer<ProduceSpeedModifier> modifiers, Entity affector)
        {
            for (int i = modifiers.Length - 1; i >= 0; i--)
                if (modifiers[i].affectorEntity == affector)
                    modifiers.RemoveAt(i);
        }
    }
}
