/*
 * Adds up, in a SelectedOtherState held by a NativeReference, totals that describe the entities
 * the query matches. These include remaining food, stone and iron in resource sources, the type of
 * an infinite source, berry bush food and emptying time, and the value of pickable resources. Run
 * builds read-only handles and lookups and runs the job immediately over the query, using the
 * caller's reference. Execute loads the state once per chunk, adds each entity's share and writes
 * the state back at the end, so totals from successive chunks accumulate. The job never clears the
 * state, so whatever the reference already holds becomes the starting totals.
 */
using Components;
using Components.RawComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSelectedOtherJob: IJobEntityBatch
    {
        
        [ReadOnly]private ComponentTypeHandle<SourceResourceEmpty> _sourceResourceEmptyTypeHandler;
        [ReadOnly]private ComponentTypeHandle<PickableResource> _pickableResourceTypeHandler;
        [ReadOnly] private ComponentTypeHandle<PickableResourceCustomValue> _pickableResourceCustomValueHandler;
        [ReadOnly] private ComponentTypeHandle<InnerMissionEventObject> _innerEventObjectTypeHandler;
        [ReadOnly] private ComponentTypeHandle<BerryBush> _berryBushTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ResourceSource> _resourceSourceTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ResourceSourceBase> _resourceSourceBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<EmptyingTime> _emptyingTimeTypeHandler;
        [ReadOnly] private ComponentDataFromEntity<FoodSource> _foodSourceComponentData;
        [ReadOnly] private ComponentDataFromEntity<StoneSource> _stoneSourceComponentData;
        [ReadOnly] private ComponentDataFromEntity<IronSource> _ironSourceComponentData;
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        private NativeReference<SelectedOtherState> _otherStateReference;
        
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedOtherState> stateReference)
        {
            new UpdateSelectedOtherJob
            {
                _sourceResourceEmptyTypeHandler = system.GetComponentTypeHandle<SourceResourceEmpty>(true),
                _pickableResourceTypeHandler = system.GetComponentTypeHandle<PickableResource>(true),
                _pickableResourceCustomValueHandler = system.GetComponentTypeHandle<PickableResourceCustomValue>(true),
                _innerEventObjectTypeHandler = system.GetComponentTypeHandle<InnerMissionEventObject>(true),
                _berryBushTypeHandler = system.GetComponentTypeHandle<BerryBush>(true),
                _resourceSourceTypeHandler = system.GetComponentTypeHandle<ResourceSource>(true),
                _resourceSourceBaseTypeHandler = system.GetComponentTypeHandle<ResourceSourceBase>(true),
                _priceBaseTypeHandler = system.GetComponentTypeHandle<PriceBase>(true),
                _emptyingTimeTypeHandler = system.GetComponentTypeHandle<EmptyingTime>(true),
                _foodSourceComponentData = system.GetComponentDataFromEntity<FoodSource>(true),
                _stoneSourceComponentData = system.GetComponentDataFromEntity<StoneSource>(true),
                _ironSourceComponentData = system.GetComponentDataFromEntity<IronSource>(true),
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _otherStateReference = stateReference,
            }.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // For a component type the chunk lacks, GetNativeArray returns an array of length
            // zero. That is why resourceSources.Length and emptyingTimes.Length serve below as
            // tests for whether the component is present.
            var state = _otherStateReference.Value;
            var entities = chunk.GetNativeArray(_entityTypeHandle);
            var pickableResourceCustomValues = chunk.GetNativeArray(_pickableResourceCustomValueHandler);
            var priceBases = chunk.GetNativeArray(_priceBaseTypeHandler);
            var berryBushes = chunk.GetNativeArray(_berryBushTypeHandler);
            var resourceSources = chunk.GetNativeArray(_resourceSourceTypeHandler);
            var resourceSourceBases = chunk.GetNativeArray(_resourceSourceBaseTypeHandler);
            var emptyingTimes = chunk.GetNativeArray(_emptyingTimeTypeHandler);
            
            // Chunks marked SourceResourceEmpty are skipped unless they also carry EmptyingTime,
            // so their entities add nothing and the reference is not written.
            if (chunk.Has(_sourceResourceEmptyTypeHandler) && !chunk.Has(_emptyingTimeTypeHandler))
                return;
                
            var hasCustomValue = chunk.Has(_pickableResourceCustomValueHandler);
            var hasPriceBase = chunk.Has(_priceBaseTypeHandler);
            var hasBerryBush = chunk.Has(_berryBushTypeHandler);
            var hasPickable = chunk.Has(_pickableResourceTypeHandler);
            // Inner mission event objects count only when the chunk is also pickable.
            var hasInnerEvent = hasPickable && chunk.Has(_innerEventObjectTypeHandler);

            for (var i = 0; i < entities.Length; i++)
            {
                // ResourceSource and ResourceSourceBase are read at the same index, so a chunk
                // with ResourceSource is expected to carry ResourceSourceBase too.
                if (resourceSources.Length > 0)
                {
                    var resourceSource = resourceSources[i];
                    var resourceSourceBase = resourceSourceBases[i];
                
                    // An infinite source sets the flag and the type, and its amount is added to no
                    // total; a later infinite entity overwrites the type. Food, stone and iron are
                    // tested in that order, so an entity carrying several of those markers counts
                    // only toward the first.
                    if (resourceSourceBase.value.Value.infinite)
                    {
                        state.infiniteResourceType = resourceSourceBase.value.Value.resourceType;
                        state.infinite = true;
                    }
                    else if (_foodSourceComponentData.HasComponent(entities[i]))
                    {
                        state.totalFoodLeft += resourceSource.currentAmount;
                    }
                    else if (_stoneSourceComponentData.HasComponent(entities[i]))
                    {
                        state.totalStoneLeft += resourceSource.currentAmount;

                        // The increased flags are only ever set to true, so one increased stone
                        // source keeps the flag on for the rest of the run.
                        if (resourceSourceBase.increased)
                            state.totalStoneIncreased = true;
                    }
                    else if (_ironSourceComponentData.HasComponent(entities[i]))
                    {
                        state.totalIronLeft += resourceSource.currentAmount;

                        if (resourceSourceBase.increased)
                            state.totalIronIncreased = true;
                    }
                }
                
                // Berry bush food goes into the same food total as food sources. Emptying time is
                // overwritten for each entity, so the last berry bush with EmptyingTime in
                // iteration order decides its value.
                if (hasBerryBush)
                {
                    state.totalFoodLeft += berryBushes[i].currentFoodAmount;

                    if (emptyingTimes.Length > 0)
                        state.emptyingTime = emptyingTimes[i].time;
                }
                
                // Pickable value is chosen by priority: a custom value first, then PriceBase, then
                // a count of one for each inner-event object that has neither.
                if (hasPickable)
                {
                    if (hasInnerEvent)
                        state.isCustomPickable = true;
                        
                    if (hasCustomValue)
                    {
                        // A custom value marked as non-resource adds its count to the custom
                        // total. Any other custom value is converted to PriceBaseData and added to
                        // the resource total.
                        if (pickableResourceCustomValues[i].isNonResourcePickable)
                        {
                            state.totalCustomPickableResource += pickableResourceCustomValues[i].count;
                        }
                        else
                        {
                            state.totalPickableResource += (PriceBaseData)pickableResourceCustomValues[i];
                        }
                    }
                    else if (hasPriceBase)
                    {
                        state.totalPickableResource += priceBases[i].Value();
                    }
                    else if (hasInnerEvent)
                    {
                        state.totalCustomPickableResource++;
                    }
                }
            }

            // The state is written back once per chunk; the early return above leaves the
            // reference unchanged for skipped chunks.
            _otherStateReference.Value = state;
        }
    }
}
