/*
 * Gathers summary data about the current selection on the main thread and writes it into GameState
 * lists and a shared SelectionCommonState. Run builds the job from component handles and GameState
 * containers, then runs it synchronously over the query, chunk by chunk. Each chunk copies the
 * state out of the NativeReference, updates it for every entity, and writes it back at the end, so
 * flags and values carry over from chunk to chunk. The lists and the id-count map only grow here,
 * so any clearing between selections must happen before Run.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct UpdateCommonSelectionJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<Health> _healthTypeHandler;
        [ReadOnly] private ComponentTypeHandle<HealthBase> _healthBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataTypeHandler;
        [ReadOnly] private ComponentTypeHandle<FarmField> _farmFieldTypeHandler;
        [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;

        [ReadOnly] private ComponentTypeHandle<ResourceSourceBase> _resourceSourceBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<ResourceSource> _resourceSourceTypeHandler;
        [ReadOnly] private ComponentTypeHandle<IsEmptySource> _isEmptySourceHandler;

        [ReadOnly] private ComponentTypeHandle<TwitchUserNameComponent> _twitchUserNameHandle;

        [ReadOnly] private ComponentDataFromEntity<ObjectId> _objectIdComponentData;
        [ReadOnly] private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectComponentData;
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;

        /// <summary>
        /// Receives every processed entity in the order the chunks are visited, and its length also
        /// drives the sameId check.
        /// </summary>
        private NativeList<Entity> _selectedEntities;
        /// <summary>
        /// Maps each display id to the number of selected entities that have it.
        /// </summary>
        private NativeParallelHashMap<int, int> _selectedObjectIds;

        private NativeList<float> _selectedEntitiesHealthValues;
        private NativeList<float> _selectedEntitiesHealthMaxValues;
        
        private NativeReference<SelectionCommonState> _stateReference;

        private ObjectsDataState _objectsDataState;
        
        private float _elapsedTime;


        /// <summary>
        /// The job is run with .Run, so it executes immediately on the calling thread and the
        /// containers can be read right after it returns.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectionCommonState> commonSelectedStateReference)
        {
            new UpdateCommonSelectionJob
            {
                _healthTypeHandler = system.GetComponentTypeHandle<Health>(true),
                _healthBaseTypeHandler = system.GetComponentTypeHandle<HealthBase>(true),
                _researchAffectedDataTypeHandler = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                _farmFieldTypeHandler = system.GetComponentTypeHandle<FarmField>(true),

                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),

                _resourceSourceBaseTypeHandler = system.GetComponentTypeHandle<ResourceSourceBase>(true),
                _resourceSourceTypeHandler = system.GetComponentTypeHandle<ResourceSource>(true),
                _isEmptySourceHandler = system.GetComponentTypeHandle<IsEmptySource>(true),

                _twitchUserNameHandle = system.GetComponentTypeHandle<TwitchUserNameComponent>(true),

                _objectIdComponentData = system.GetComponentDataFromEntity<ObjectId>(true),
                _researchHealthAffectComponentData = system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                _entityTypeHandle = system.GetEntityTypeHandle(),

                _selectedEntities = GameState.SelectedEntities,
                _selectedObjectIds = GameState.SelectedEntitiesObjectIdsCounts,

                _selectedEntitiesHealthValues = GameState.SelectedEntitiesHealthValues,
                _selectedEntitiesHealthMaxValues = GameState.SelectedEntitiesHealthMaxValues,

                _stateReference = commonSelectedStateReference,

                _objectsDataState = GameState.ObjectsDataState,
                _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime

            }.Run(query);
        }

        /// <summary>
        /// Chunks that have a FarmField are skipped entirely. Their entities add nothing to the
        /// lists, the id counts or the flags.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            //Just for the crops, nothing else
            if (chunk.Has(_farmFieldTypeHandler))
            {
                return;
            }

            var entityNativeArray = chunk.GetNativeArray(_entityTypeHandle);
            // A local copy of the state is updated and written back once at the end of the chunk.
            var state = _stateReference.Value;

            var healthNativeArray = chunk.GetNativeArray(_healthTypeHandler);
            var healthBaseNativeArray = chunk.GetNativeArray(_healthBaseTypeHandler);
            var researchAffectDataNativeArray = chunk.GetNativeArray(_researchAffectedDataTypeHandler);
            var sourcesNativeArray = chunk.GetNativeArray(_resourceSourceTypeHandler);
            var sourcesBaseNativeArray = chunk.GetNativeArray(_resourceSourceBaseTypeHandler);
            var buildingBaseNativeArray = chunk.GetNativeArray(_buildingBaseTypeHandler);

            var twitchUserNameNativeArray = chunk.GetNativeArray(_twitchUserNameHandle);
            
            for (int i = 0; i < entityNativeArray.Length; i++)
            {
                // For ordinary entities, the display id is the object id filtered through
                // ObjectsDataState.
                var rawId = _objectsDataState.GetIdSameTypeFiltered(_objectIdComponentData[entityNativeArray[i]].value);

                // The all-disabled flags start as they were set by the caller and only ever turn
                // false. A single building without the restriction clears its flag for the whole
                // selection.
                if (state.allBuildingsWithDisabledDestroy && chunk.Has(_buildingBaseTypeHandler))
                {
                    var building = buildingBaseNativeArray[i];

                    if (!building.value.Value.disableDestroy)
                    {
                        state.allBuildingsWithDisabledDestroy = false;
                    }
                }

                if (state.allBuildingsWithDisabledRepair && chunk.Has(_buildingBaseTypeHandler))
                {
                    var building = buildingBaseNativeArray[i];

                    if (!building.value.Value.disableRepair)
                    {
                        state.allBuildingsWithDisabledRepair = false;
                    }
                }

                // A chunk without HealthBase clears allWithHealth, even if other chunks have
                // health.
                if (state.allWithHealth && !chunk.Has(_healthBaseTypeHandler))
                {
                    state.allWithHealth = false;
                }

                // Resource sources replace the filtered id. An empty source uses its base
                // emptyView, and any other source uses its raw object id.
                if (sourcesNativeArray.Length > 0)
                {
                    if (chunk.Has(_isEmptySourceHandler))
                    {
                        var sourceBase = sourcesBaseNativeArray[i];
                        rawId = sourceBase.value.Value.emptyView;
                    }
                    else
                    {
                        rawId = _objectIdComponentData[entityNativeArray[i]].value;
                    }
                }

                // state.id ends as the id of the last entity processed, and customName likewise
                // ends as the last name seen.
                state.id = rawId;
                _selectedEntities.Add(entityNativeArray[i]);

                if (twitchUserNameNativeArray.Length > 0)
                {
                    state.customName = twitchUserNameNativeArray[i].value;
                }

                // The entity is added to the list before this check, so a length above 1 means an
                // earlier entity exists. An id that has not been seen before then breaks sameId,
                // while the first entity never does.
                if (_selectedEntities.Length > 1 && !_selectedObjectIds.ContainsKey(rawId))
                {
                    state.sameId = false;
                }

                // TryAdd stores 1 for a new id and returns false for a repeat, so repeats
                // increment the existing count. Three selected entities that share one id leave a
                // count of 3.
                if (!_selectedObjectIds.TryAdd(rawId, 1))
                {
                    _selectedObjectIds[rawId]++;
                }

                var isAffect = researchAffectDataNativeArray.Length > 0;
                var affect = isAffect ? researchAffectDataNativeArray[i].affect : Entity.Null;

                if (healthNativeArray.Length > 0)
                {
                    var health = healthNativeArray[i];

                    // Both the health and HealthBase arrays are indexed here, so chunks with
                    // Health must also carry HealthBase.
                    var healthBaseData = healthBaseNativeArray[i].value.Value;
                    var maxHealth = healthBaseData.maxHealth;

                    if (isAffect)
                    {
                        if (_researchHealthAffectComponentData.HasComponent(affect))
                        {
                            // When the research affect entity carries health data, that data
                            // replaces the base values for the max-health figures below.
                            healthBaseData = _researchHealthAffectComponentData[affect].value;
                        }
                    }

                    _selectedEntitiesHealthValues.Add(health.currentHealth);
                    // The recorded maximum is the research-adjusted max health times the entity's
                    // multiplier, paired by index with the current health value.
                    _selectedEntitiesHealthMaxValues.Add(healthBaseData.maxHealth * healthBaseNativeArray[i].GetMaxHealthMultiplier());

                    if (state.allFullHP && health.currentHealth < healthBaseData.maxHealth * healthBaseNativeArray[i].GetMaxHealthMultiplier())
                    {
                        state.allFullHP = false;
                    }

                    // This is the base max divided by the adjusted max. For example, base 100,
                    // research 150 and multiplier 1 give about 0.667. The last entity with health
                    // sets the value.
                    state.maxHealthMultiplier = maxHealth / (healthBaseData.maxHealth * healthBaseNativeArray[i].GetMaxHealthMultiplier());

                    // An entity counts as under attack while its timer end lies after the
                    // session's elapsed time, and once any entity sets the flag, it stays set.
                    if (!state.hasUnderAttack && health.underAttackTimerEnd > _elapsedTime)
                    {
                        state.hasUnderAttack = true;
                    }
                }
            }
            _stateReference.Value = state;
        }
    }
}
