/*
 * Counts how many buildings can be repaired right now and sums the price to repair all of them,
 * storing both in the shared CommonState. Run reads the session's elapsed time from the
 * CurrentSessionTimeSingleton and a free-construction flag, then runs the job synchronously over
 * the query. Execute adds onto the values the NativeReference already holds and writes them back
 * at the end of each chunk; nothing here resets them first.
 */
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.GameStateSystems {
    
    [BurstCompile]
    public struct UpdateGlobalRepairStateJob : IJobEntityBatch { 
        [ReadOnly]
        private ComponentTypeHandle<Health> _healthTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<HealthBase> _healthBaseTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;
        [ReadOnly]
        private ComponentTypeHandle<PriceBase> _priceBaseTypeHandler;
        [ReadOnly]
        private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectComponentData;
        [ReadOnly]
        private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataTypeHandler;
        private NativeReference<CommonState> _commonStateReference;
        private float _elapsedTime;
        private bool _freeConstructionAndTrain;

        public static void Run(
            SystemBase system,
            EntityQuery query,
            NativeReference<CommonState> stateReference) {
            new UpdateGlobalRepairStateJob() {
                _healthTypeHandler = system.GetComponentTypeHandle<Health>(true),
                _healthBaseTypeHandler = system.GetComponentTypeHandle<HealthBase>(true),
                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),
                _priceBaseTypeHandler = system.GetComponentTypeHandle<PriceBase>(true),
                _researchAffectedDataTypeHandler = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                _researchHealthAffectComponentData = system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                _commonStateReference = stateReference,
                _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                _freeConstructionAndTrain = GameState.Settings.missionConfiguration.type ==
                            ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox
                    ? GameState.Settings.sandboxOverride?.cheats.freeConstructionAndTrain == true
                    : false
            }.Run(query);
        }


        public void Execute(ArchetypeChunk chunk, int chunkIndex) {
            var currentState = _commonStateReference.Value;
            var healths = chunk.GetNativeArray(_healthTypeHandler);
            var healthBases = chunk.GetNativeArray(_healthBaseTypeHandler);
            var buildingBases = chunk.GetNativeArray(_buildingBaseTypeHandler);
            var priceBases = chunk.GetNativeArray(_priceBaseTypeHandler);
            var researchAffectDatas = chunk.GetNativeArray(_researchAffectedDataTypeHandler);
            
            for (int i = 0; i < healths.Length; i++) {
                var health = healths[i];
                var healthBase = healthBases[i];
                HealthBaseData healthData = healthBase.value.Value;
                // A chunk may lack ResearchAffectedData. Its array is then empty, the research
                // lookup is skipped and the base health data is used.
                var hasResearchAffectComponent = researchAffectDatas.Length > 0;
                var researchHealthAffectEntity = hasResearchAffectComponent ? researchAffectDatas[i].affect : Entity.Null;
                // When the referenced research entity has ResearchHealthAffectData, that health
                // data replaces the blob data, so max health includes research.
                if (hasResearchAffectComponent &&
                    _researchHealthAffectComponentData.HasComponent(researchHealthAffectEntity)) {
                    healthData = _researchHealthAffectComponentData[researchHealthAffectEntity].value;
                }
                
                // An entity counts toward the repair totals only if it is damaged and its
                // under-attack timer ended at or before the current elapsed time.
                if (healthData.maxHealth > health.currentHealth && health.underAttackTimerEnd <= _elapsedTime) {
                    var buildingBase = buildingBases[i];
                    if (!buildingBase.value.Value.disableRepair) {
                        var priceComponent = priceBases[i].Value(_freeConstructionAndTrain);
                        // People cost is set to zero so the summed repair price never includes
                        // people.
                        priceComponent.peoplePrice = 0;
                        currentState.canBeRepairedGlobalCount++;
                        // percent is the share of health that is missing. The health ratio is
                        // clamped to 0..1, so a ratio of 0.25 gives 0.75, and the price is passed
                        // to MultiplyWithCeilRounding with that share before being added.
                        var percent = 1f - math.clamp(health.currentHealth / healthData.maxHealth, 0f, 1f);
                        currentState.globalRepairPrice += priceComponent.MultiplyWithCeilRounding(percent);
                    }
                }
            }
            
            _commonStateReference.Value = currentState;
        }
    }
}
