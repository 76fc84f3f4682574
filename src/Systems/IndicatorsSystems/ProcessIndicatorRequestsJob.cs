/*
 * Turns the indicator show and hide requests gathered for each target entity into command-buffer
 * edits that create, rebuild or remove that target's world indicator. ScheduleParallel resolves
 * the two prefabs from the prefab map singleton and schedules one Execute per key of a deferred
 * list, so the key count is read only when the job runs. Execute rebuilds a per-type counter from
 * the indicator the target already has, applies the target's requests to it, and then takes one of
 * two shapes. Building targets get a parent indicator with one positioned child view per active
 * type, and other targets get a single view entity with a pool of types. All writes go through
 * parallel command buffers, with destruction kept on a separate buffer, and a building whose
 * indicator is shown or removed also queues a game-state update.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.IndicatorsSystems
{
    /// <summary>
    /// Each index handles one target and changes the world only through the command buffers, using
    /// its own index as the sort key.
    /// </summary>
    [BurstCompile]
    public struct ProcessIndicatorRequestsJob : IJobParallelForDefer
    {
        /// <summary>
        /// Horizontal spacing between neighbouring child views on a building indicator; it also
        /// sets the centred starting offset.
        /// </summary>
        [ReadOnly] private float _indicatorInRowSize;
        /// <summary>
        /// Copied into IndicatorRotator.Cooldown only when a non-building indicator is first
        /// created.
        /// </summary>
        [ReadOnly] private float _indicatorsRotatorCooldown;
        [ReadOnly] private Entity _indicatorPrefab;
        [ReadOnly] private Entity _indicatorViewPrefab;
        /// <summary>
        /// Deferred view of the key list; its length is known only once the job that fills the list
        /// has run.
        /// </summary>
        [ReadOnly] private NativeArray<Entity> _targetsDeferred;
        /// <summary>
        /// A target can hold many requests here; they are read one by one, and each only adjusts
        /// the counter.
        /// </summary>
        [ReadOnly] private NativeParallelMultiHashMap<Entity, IndicatorRequest> _processedRequests;

        [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
        [ReadOnly] private ComponentDataFromEntity<IndicatorReference> _indicatorReferenceDataRO;
        [ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
        [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;
        /// <summary>
        /// Type list kept on a non-building indicator, read to rebuild the counter before new
        /// requests are applied.
        /// </summary>
        [ReadOnly] private BufferFromEntity<IndicatorPool> _indicatorPoolDataRO;
        /// <summary>
        /// On a building indicator, element 0 is the indicator itself and later elements are its
        /// child views, matching the order the creation path adds them.
        /// </summary>
        [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupDataRO;

        [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;

        [WriteOnly] private EntityCommandBuffer.ParallelWriter _changeBuffer;
        /// <summary>
        /// Receives only entity destructions, kept apart from the edits queued in _changeBuffer.
        /// </summary>
        [WriteOnly] private EntityCommandBuffer.ParallelWriter _destroyBuffer;

        public static JobHandle ScheduleParallel(SystemBase system,
            NativeList<Entity> processedSetDeferredKeys,
            NativeParallelMultiHashMap<Entity, IndicatorRequest> processedSet,
            GameWorldSettings settings,
            EntityCommandBuffer.ParallelWriter parallelChangeBuffer,
            BufferFromEntity<LinkedEntityGroup> linkedEntityGroupBuffer,
            BufferFromEntity<IndicatorPool> indicatorPoolBuffer,
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter parallelDestroyBuffer,
            JobHandle dependency)
        {
            // The settings hold keys into the prefab map, not entities, so both prefabs are
            // resolved here before the job is built.
            var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            Entity indicatorPrefab = prefabsMap[settings.indicatorPrefab];
            Entity indicatorViewPrefab = prefabsMap[settings.indicatorViewPrefab];

            var job = new ProcessIndicatorRequestsJob
            {
                _changeBuffer = parallelChangeBuffer,
                _destroyBuffer = parallelDestroyBuffer,
                _targetsDeferred = processedSetDeferredKeys.AsDeferredJobArray(),
                _processedRequests = processedSet,
                _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                _indicatorPoolDataRO = indicatorPoolBuffer,
                _indicatorReferenceDataRO = system.GetComponentDataFromEntity<IndicatorReference>(true),
                _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true),
                _delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                _linkedEntityGroupDataRO = linkedEntityGroupBuffer,
                _indicatorPrefab = indicatorPrefab,
                _indicatorViewPrefab = indicatorViewPrefab,
                _gameStateArchetypesStorage = gameStateArchetypesStorage,
                _indicatorsRotatorCooldown = settings.indicatorSwitchCooldown,
                _indicatorInRowSize = settings.indicatorInRowSize,
            };

            // Batch size 16: workers take up to 16 targets at a time, and the count comes from the
            // list once dependency has completed.
            return job.Schedule(processedSetDeferredKeys, 16, dependency);
        }

        public void Execute(int index)
        {
            Entity target = _targetsDeferred[index];
            var isBuildingTarget = _buildingBaseDataRO.HasComponent(target);
            // Starts with no types counted, so a target without an indicator is counted from its
            // requests alone.
            IndicatorsRequestsCounter counter = default;

            // Targets without a Translation or already marked for delayed destroy are skipped
            // entirely, so their requests are dropped and any existing indicator stays as it was.
            if (!_translationDataRO.HasComponent(target) || _delayedDestroyDataRO.HasComponent(target))
                return;

            bool hasIndicatorReference = _indicatorReferenceDataRO.HasComponent(target);
            Entity indicator = Entity.Null;

            if (hasIndicatorReference)
            {
                // Counts start from what the existing indicator already shows, so requests act as
                // changes to that state rather than a full description of it.
                indicator = _indicatorReferenceDataRO[target].IndicatorEntity;

                // Initialize previous counter state
                if (isBuildingTarget)
                {
                    var linkedEntityGroup = _linkedEntityGroupDataRO[indicator];

                    if (linkedEntityGroup.Length > 1)
                    {
                        // Starts at 1 to skip element 0, the indicator entity itself; each child
                        // view adds its type once.
                        for (int i = 1; i < linkedEntityGroup.Length; i++)
                        {
                            EnumsStorage.IndicatorType indicatorType = _indicatorViewTypeDataRO[linkedEntityGroup[i].Value].Value;
                            counter.Increment(indicatorType);
                        }
                    }
                }
                else
                {
                    // Non-building indicators record their types in the pool buffer rather than in
                    // child entities.
                    var indicatorPool = _indicatorPoolDataRO[indicator];

                    if (indicatorPool.Length > 0)
                    {
                        for (int i = 0; i < indicatorPool.Length; i++)
                        {
                            EnumsStorage.IndicatorType indicatorType = indicatorPool[i].Type;
                            counter.Increment(indicatorType);
                        }
                    }
                }
            }


            // Process incoming requests
            bool hasRequests = _processedRequests.TryGetFirstValue(target, out IndicatorRequest request, out var iterator);
            // Each show calls Increment and each hide calls Decrement on the counter that already
            // holds the existing types.
            while (hasRequests)
            {
                if (request.Show)
                    counter.Increment(request.Type);
                else
                    counter.Decrement(request.Type);

                hasRequests = _processedRequests.TryGetNextValue(out request, ref iterator);
            }

            Utility.EnumsStorage.IndicatorType indicatorType0;

            // HasAny chooses between keeping or building an indicator and tearing down the
            // existing one in the else branch.
            if (counter.HasAny(out indicatorType0))
            {
                if (_buildingBaseDataRO.HasComponent(target))
                {
                    //Has any item to show
                    int count = counter.TotalCount();
                    // Centres the row on the indicator: with a TotalCount of 3 and a row size of 1
                    // the first view sits at -(1)*(3-1)/2 = -1, and each placed view adds the row
                    // size, giving -1, 0 and 1.
                    float offset = -(_indicatorInRowSize) * (count - 1) / 2f;

                    if (!hasIndicatorReference)
                    {
                        // The new indicator and its children are deferred command-buffer entities;
                        // references to them set below, including in the linked group, are
                        // resolved when the buffer plays back.
                        indicator = _changeBuffer.Instantiate(index, _indicatorPrefab);

                        // Link entities
                        _changeBuffer.AddComponent(index, target, new IndicatorReference { IndicatorEntity = indicator });
                        _changeBuffer.SetComponent(index, indicator, new Indicator { TrackableReference = target });
                        _changeBuffer.SetComponent(index, indicator, new Translation { Value = new float3(0f, 99999f, 0f) });

                        // The indicator goes first in its own linked group, which is why the
                        // counting loops start at index 1.
                        var groupBuffer = _changeBuffer.AddBuffer<LinkedEntityGroup>(index, indicator);
                        groupBuffer.Add(indicator);

                        // Walks the 21 single-bit type values from 1<<0 to 1<<20 in ascending
                        // order, so child views are laid out left to right by bit position.
                        for (int flag = 0; flag <= 20; flag++)
                        {
                            var targetIndicatorType = (Utility.EnumsStorage.IndicatorType)(1 << flag);

                            if (!counter.HasIndicator(targetIndicatorType))
                                continue;

                            // Each active type gets one child view, parented to the indicator,
                            // with its type stored so the next pass can rebuild the counter from
                            // it.
                            Entity child = _changeBuffer.Instantiate(index, _indicatorViewPrefab);
                            groupBuffer.Add(child);

                            // Link view entity with indicator
                            _changeBuffer.AddComponent<LocalToParent>(index, child);
                            _changeBuffer.AddComponent(index, child, new Parent { Value = indicator });
                            _changeBuffer.AddComponent(index, child, new IndicatorViewType { Value = targetIndicatorType });
                            // GetIndicator builds the component for this type, and the offset is
                            // written into it before it is set on the child.
                            var indicatorComponent = UtilityMethods.GetIndicator(targetIndicatorType);
                            indicatorComponent.SetHorizontalOffset(offset);
                            _changeBuffer.SetComponent(index, child, indicatorComponent);

                            offset += _indicatorInRowSize;
                        }
                    }
                    else
                    {
                        // SetBuffer replaces the linked group with an empty buffer at playback, so
                        // the group is rebuilt here: indicator first, then kept children, then new
                        // ones.
                        var groupBuffer = _changeBuffer.SetBuffer<LinkedEntityGroup>(index, indicator);
                        groupBuffer.Add(indicator);

                        // Records which types already have a child, so the creation loop below
                        // adds only the missing ones.
                        IndicatorsRequestsCounter instances = default;
                        var linkedEntityGroup = _linkedEntityGroupDataRO[indicator];

                        // Exclude types which already exists on indicator
                        for (int i = 1; i < linkedEntityGroup.Length; i++)
                        {
                            EnumsStorage.IndicatorType indicatorType = _indicatorViewTypeDataRO[linkedEntityGroup[i].Value].Value;

                            // A child whose type is still active is kept and moved to the next
                            // offset; any other child is destroyed and left out of the new group.
                            if (counter.HasIndicator(indicatorType))
                            {
                                instances.Increment(indicatorType);
                                groupBuffer.Add(linkedEntityGroup[i].Value);
                                var indicatorComponent = UtilityMethods.GetIndicator(indicatorType);
                                indicatorComponent.SetHorizontalOffset(offset);
                                _changeBuffer.SetComponent(index, linkedEntityGroup[i].Value, indicatorComponent);
                                offset += _indicatorInRowSize;
                            }
                            else
                            {
                                _destroyBuffer.DestroyEntity(index, linkedEntityGroup[i].Value);
                            }
                        }

                        // Same ascending bit walk as the creation path, skipping inactive types
                        // and types kept above; new views take offsets after the kept ones, so
                        // kept views stay to the left of new ones whatever their bits.
                        for (int flag = 0; flag <= 20; flag++)
                        {
                            var targetIndicatorType = (Utility.EnumsStorage.IndicatorType)(1 << flag);

                            if (!counter.HasIndicator(targetIndicatorType) || instances.HasIndicator(targetIndicatorType))
                                continue;

                            Entity child = _changeBuffer.Instantiate(index, _indicatorViewPrefab);
                            groupBuffer.Add(child);

                            // Link view entity with indicator
                            _changeBuffer.AddComponent<LocalToParent>(index, child);
                            _changeBuffer.AddComponent(index, child, new Parent { Value = indicator });
                            _changeBuffer.AddComponent(index, child, new IndicatorViewType { Value = targetIndicatorType });
                            var indicatorComponent = UtilityMethods.GetIndicator(targetIndicatorType);
                            indicatorComponent.SetHorizontalOffset(offset);
                            _changeBuffer.SetComponent(index, child, indicatorComponent);

                            offset += _indicatorInRowSize;
                        }
                    }

                    // Queued whether the building indicator was just created or rebuilt, with the
                    // job index as sort key.
                    _gameStateArchetypesStorage.UpdateGameState(index, _changeBuffer, GameStateUpdateTaskType.Buildings);
                }
                else
                {
                    if (!hasIndicatorReference)
                    {
                        // A non-building target's indicator is a single view entity rather than a
                        // parent with children.
                        indicator = _changeBuffer.Instantiate(index, _indicatorViewPrefab);

                        // Link entities
                        _changeBuffer.AddComponent(index, target, new IndicatorReference { IndicatorEntity = indicator });
                        _changeBuffer.AddComponent(index, indicator, new Indicator { TrackableReference = target });
                        _changeBuffer.SetComponent(index, indicator, new Translation { Value = new float3(0f, 99999f, 0f) });
                    }

                    // An existing indicator's pool is replaced and refilled; a new indicator gets
                    // a fresh buffer.
                    var indicatorPool = hasIndicatorReference ? _changeBuffer.SetBuffer<IndicatorPool>(index, indicator) : _changeBuffer.AddBuffer<IndicatorPool>(index, indicator);
                    // Ends up holding the lowest active bit, which becomes the type shown first.
                    EnumsStorage.IndicatorType defaultIndicator = 0;

                    for (int flag = 0; flag <= 20; flag++)
                    {
                        var targetIndicatorType = (Utility.EnumsStorage.IndicatorType)(1 << flag);

                        if (!counter.HasIndicator(targetIndicatorType))
                            continue;

                        if (defaultIndicator == 0)
                            defaultIndicator = targetIndicatorType;

                        indicatorPool.Add(new IndicatorPool { Type = targetIndicatorType });
                    }

                    if (!hasIndicatorReference)
                    {
                        // The rotator is added only on creation, starting at 0 with the configured
                        // cooldown; an existing indicator's rotator is not touched.
                        _changeBuffer.AddComponent(index, indicator, new IndicatorRotator { Cooldown = _indicatorsRotatorCooldown, Indicator = 0 });
                    }

                    // ActiveIndicator is set on every pass to the lowest active type, even when
                    // the indicator already existed.
                    _changeBuffer.SetComponent<ActiveIndicator>(index, indicator, UtilityMethods.GetIndicator(defaultIndicator));
                }
            }
            else
            {
                if (hasIndicatorReference)
                {
                    // Nothing is left to show, so the indicator is destroyed and the target loses
                    // its reference; a later show request then creates a fresh indicator.
                    _destroyBuffer.DestroyEntity(index, indicator);
                    _changeBuffer.RemoveComponent<IndicatorReference>(index, target);

                    // Only buildings queue a game-state update here, matching the show path.
                    if (_buildingBaseDataRO.HasComponent(target))
                    {
                        _gameStateArchetypesStorage.UpdateGameState(index, _changeBuffer, GameStateUpdateTaskType.Buildings);
                    }
                }
            }
        }
    }
}
