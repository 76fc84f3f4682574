/*
 * Works out which indicator types every selected entity shares and stores them as a bit mask in
 * SelectedBuildingsState.buildingIndicators. Run executes the job at once on the main thread over
 * a query. For each entity, Execute sets bits for the indicator kinds found under its
 * IndicatorReference and for a full corpse storage. It then ANDs the per-entity masks within the
 * chunk and ANDs that chunk mask into the state, so a bit survives only if every entity has it.
 */
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Utility;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateSelectedWithIndicatorsJob : IJobEntityBatch
    {
        [ReadOnly] private EntityTypeHandle _entityHandleRO;
        [ReadOnly] private ComponentTypeHandle<IndicatorReference> _indicatorReferenceHandleRO;
        [ReadOnly] private ComponentTypeHandle<CorpseStorage> _corpseStorageHandleRO;
        [ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseHandleRO;
        [ReadOnly] private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;
        [ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupDataRO;
        /// <summary>
        /// The same state object the price and upgrade jobs use; only buildingIndicators is changed
        /// here.
        /// </summary>
        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeReference<SelectedBuildingsState> buildingsStateReference)
        {
            new UpdateSelectedWithIndicatorsJob()
            {
                _entityHandleRO = system.GetEntityTypeHandle(),
                _indicatorReferenceHandleRO = system.GetComponentTypeHandle<IndicatorReference>(isReadOnly: true),
                _corpseStorageHandleRO = system.GetComponentTypeHandle<CorpseStorage>(isReadOnly: true),
                _storageBaseHandleRO = system.GetComponentTypeHandle<StorageBase>(isReadOnly: true),
                _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(isReadOnly: true),
                _linkedEntityGroupDataRO = system.GetBufferFromEntity<LinkedEntityGroup>(isReadOnly: true),
                _buildingStateReference = buildingsStateReference,
            }.Run(query);
        }
        
        /// <summary>
        /// The mask starts fresh in each chunk. The first chunk seeds buildingIndicators and later
        /// chunks intersect with it.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            
            var entities = chunk.GetNativeArray(_entityHandleRO);
            var indicatorReferences = chunk.GetNativeArray(_indicatorReferenceHandleRO);
            var corpseStorages = chunk.GetNativeArray(_corpseStorageHandleRO);
            var storageBases = chunk.GetNativeArray(_storageBaseHandleRO);

            IndicatorType chunkIndicatorMask = default;
            for (int i = 0; i < entities.Length; i++)
            {
                // An entity with neither an indicator reference nor corpse storage has an empty
                // mask, which clears every bit for its chunk.
                var indicatorMask = default(IndicatorType);
                if (chunk.Has(_indicatorReferenceHandleRO))
                {
                    ProcessWithIndicators(ref indicatorMask, i, indicatorReferences[i]);
                }

                if (chunk.Has(_corpseStorageHandleRO))
                {
                    ProcessCorpseStorage(ref indicatorMask, i, corpseStorages[i], storageBases[i]);
                }

                // Example: entity masks 0b110 and 0b011 leave 0b010 for the chunk.
                if (i == 0)
                {
                    chunkIndicatorMask = indicatorMask;
                }
                else
                {
                    chunkIndicatorMask &= indicatorMask;
                }
            }

            // If the query matches nothing, Execute never runs and buildingIndicators keeps its
            // old value; an empty chunk yields a zero mask and clears the state bits.
            if (chunkIndex == 0)
            {
                state.buildingIndicators = chunkIndicatorMask;
            }
            else
            {
                state.buildingIndicators &= chunkIndicatorMask;
            }
            _buildingStateReference.Value = state;
        }

        /// <summary>
        /// Bits come from the children in the indicator entity's LinkedEntityGroup, so the result
        /// depends on which view entities sit in that group.
        /// </summary>
        private void ProcessWithIndicators(ref IndicatorType indicatorsMask, int index, IndicatorReference indicatorReference)
        {
            var indicatorPrefabEntity = indicatorReference.IndicatorEntity;
            // An indicator entity without a LinkedEntityGroup contributes no bits.
            if (!_linkedEntityGroupDataRO.HasComponent(indicatorPrefabEntity))
            {
                return;
            }

            var childEntities = _linkedEntityGroupDataRO[indicatorPrefabEntity];
            // Only children carrying IndicatorViewType set a bit; other children are ignored.
            for (int i = 1; i < childEntities.Length; i++) // First is self
            {
                if (_indicatorViewTypeDataRO.HasComponent(childEntities[i].Value))
                {
                    var indicatorType = _indicatorViewTypeDataRO[childEntities[i].Value].Value;
                    UtilityMethods.SetBit(ref indicatorsMask, indicatorType);
                }
            }
        }

        private void ProcessCorpseStorage(ref IndicatorType indicatorsMask, int index, CorpseStorage corpseStorage,
            StorageBase storageBase)
        {
            // Exact equality: a storage with capacity 10 sets CemeteryFull at 10 stored, but not
            // at 9.
            if (corpseStorage.stored == storageBase.value.Value.corpseCapacity)
            {
                UtilityMethods.SetBit(ref indicatorsMask, IndicatorType.CemeteryFull);
            }
        }
    }
}
