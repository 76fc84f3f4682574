/*
 * Jobs that build and apply the research-effect data of the research system. One job copies each
 * prefab's research ids into a persistent multimap, with duplicates removed per key. Another
 * creates one "affect" entity per qualifying prefab, records it in affectMap by object id and
 * fills it with copies of the prefab's base stats. A chunk job then tags entities with
 * ResearchAffectedData pointing at an affect entity, so it reads affectMap and needs the entries
 * that job writes. A small job asks for a buildings game-state update when research is progressing
 * and the research producer is selected.
 */
#region

using System;
using AOT;
using Components;
using Components.RawComponents.ResearchComponents;
using DefaultNamespace;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using System.Linq;
using System.Runtime.CompilerServices;
using Components.RawComponents;
using Systems.GameStateSystems;
using EnumsStorage = Utility.EnumsStorage;

#endregion

namespace Systems
{
    public partial class ResearchSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Copies research ids into persistentMap for every prefab key that has any, adding each
        /// distinct id once per key and in the order the source iterator yields them.
        /// </summary>
        [BurstCompile]
        private struct research_update_object_research_map_Job : IJob
        {
            /// <summary>
            /// Only the keys are used here: they decide which object ids are looked up in
            /// objectResearchMap.
            /// </summary>
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabMap;
            /// <summary>
            /// May hold the same research id more than once under a key; the loop below drops the
            /// repeats.
            /// </summary>
            [ReadOnly]public NativeParallelMultiHashMap<int, int> objectResearchMap;
            /// <summary>
            /// Only added to, never cleared by this job, so pairs already in it stay and new pairs
            /// are appended after them.
            /// </summary>
            public NativeParallelMultiHashMap<int, int> persistentMap;
            
            public void Execute()
            {
                var keyArray = prefabMap.GetKeyArray(Allocator.Temp);
                // Sized from the source map's capacity, which is at least the number of values any
                // one key can hold, so the set doesn't need to grow while one key is being walked.
                var objectVisitedSet = new NativeParallelHashSet<int>(objectResearchMap.Capacity, Allocator.Temp);
                for (var i = 0; i < keyArray.Length; i++)
                {
                    var key = keyArray[i];
                    // Skipping keys with no research entries also keeps TryGetFirstValue below
                    // from being called on a missing key, whose out values would not be usable.
                    if (!objectResearchMap.ContainsKey(key))
                        continue;
                    
                    // Cleared per key, so duplicates are removed only within one key. For example,
                    // values 5, 7, 5 under key 3 give (3,5) and (3,7), and an id 5 under key 4 is
                    // still written for key 4.
                    objectVisitedSet.Clear();
                    objectResearchMap.TryGetFirstValue(key, out var villageResearchId, out var mmHashMapIterator);
                    do
                    {
                        if (!objectVisitedSet.Contains(villageResearchId))
                        {
                            persistentMap.Add(key, villageResearchId);
                            objectVisitedSet.Add(villageResearchId);
                        }
                    } while (objectResearchMap.TryGetNextValue(out villageResearchId, ref mmHashMapIterator));
                }
            }
        }

        private struct EffectMapSizes
        {
            public int UnlockCount;
            public int HealthCount;
            public int UnitCount;
            public int ProducerCount;
            public int ResourceSourceCount;
            public int FogCount;
            public int ExchangeCount;
            public int AirshipTimeCount;
            public int OilTrapsCount;
            public int CitizenLifecycleCount;
            public int DiseaseCount;
            public int DiseaseSpeedCount;
            public int MoveSpeedCount;
            public int TowerUnitCount;
            public int TrainingCount;
            public int SpellCount;
            public int FoodConsumingCount;
            public int ManaEffectCount;
            public int UnitSkillCount;
            public int HealSkillCount;
            public int ProjectileRadiusCount;
        }
        
        internal partial struct ResearchSystem_LambdaJob_1_Job : IJobEntityBatch
        {
            /// <summary>
            /// Keyed by the view reference id that citizensViewUtility returns, and by object id
            /// when the affect map is built.
            /// </summary>
            [ReadOnly]public NativeParallelHashMap<int, Entity> prefabMap;
            [ReadOnly]public WorkersDistribution.CitizensViewUtility citizensViewUtility;
            /// <summary>
            /// A plain command buffer rather than its ParallelWriter, so the safety checks don't
            /// allow this chunk job to be scheduled over batches in parallel.
            /// </summary>
            public EntityCommandBuffer ecb;
            /// <summary>
            /// Object id to affect entity. The chunk job only reads it, so it must already hold the
            /// entries written by the job that builds the affect entities.
            /// </summary>
            [ReadOnly]public NativeParallelHashMap<int, Entity> affectMap;
            [ReadOnly]public EntityTypeHandle __eTypeHandle;
            [ReadOnly]public ComponentTypeHandle<Components.RawComponents.ObjectId> __objectIdTypeHandle;
            [ReadOnly]public ComponentDataFromEntity<Worker> __Components_Worker_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<BerryPicker> __Components_BerryPicker_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Gravedigger> __Components_Gravedigger_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Woodcutter> __Components_Woodcutter_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Farmer> __Components_Farmer_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Builder> __Components_Builder_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Doctor> __Components_Doctor_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Fisher> __Components_Fisher_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Forester> __Components_Forester_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Researcher> __Components_Researcher_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Steelmaker> __Components_Steelmaker_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<SoulBlacksmith> __Components_SoulBlacksmith_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<StoneCutter> __Components_StoneCutter_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<InnKeeper> __Components_InnKeeper_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<WorkShopWorker> __Components_WorkShopWorker_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Components.RawComponents.ObjectId> __Components_RawComponents_ObjectId_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, [NoAlias] in Components.RawComponents.ObjectId objectId)
            {
                // Only entities with a Worker component take this branch; everything else is
                // looked up by its own ObjectId below.
                if (__Components_Worker_FromEntity.HasComponent(e))
                {
                    // A worker with none of the profession components below keeps Unemployed.
                    // Checks stop at the first match, so a worker carrying two profession
                    // components gets the one tested earlier, such as Farmer before Builder.
                    var citizenType = EnumsStorage.CitizenType.Unemployed;
                    if (__Components_BerryPicker_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.BerryPicker;
                    else if (__Components_Gravedigger_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Gravedigger;
                    else if (__Components_Woodcutter_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Woodcutter;
                    else if (__Components_Farmer_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Farmer;
                    else if (__Components_Builder_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Builder;
                    else if (__Components_Doctor_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Doctor;
                    else if (__Components_Fisher_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Fisher;
                    else if (__Components_Forester_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Forester;
                    else if (__Components_Researcher_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Researcher;
                    else if (__Components_Steelmaker_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.Steelmaker;
                    else if (__Components_SoulBlacksmith_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.SoulBlacksmith;
                    else if (__Components_StoneCutter_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.StoneCutter;
                    else if (__Components_InnKeeper_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.InnKeeper;
                    else if (__Components_WorkShopWorker_FromEntity.HasComponent(e))
                        citizenType = EnumsStorage.CitizenType.WorkShopWorker;

                    // A Fisher worker, for example, resolves to the Fisher view key. That key
                    // gives the prefab, the prefab's ObjectId value becomes the key into
                    // affectMap, and the affect entity found there is attached to the worker.
                    var prefab = prefabMap[citizensViewUtility.GetViewReference(citizenType, true)];
                    var prefabObjectId = __Components_RawComponents_ObjectId_FromEntity[prefab];
                    ecb.AddComponent(e, new ResearchAffectedData() { affect = affectMap[prefabObjectId.value] });
                }
                else
                {
                    // Non-workers are tagged only when their object id has an affect entity.
                    // Entities without one are left unchanged.
                    if (affectMap.ContainsKey(objectId.value))
                    {
                        ecb.AddComponent(e, new ResearchAffectedData() { affect = affectMap[objectId.value] });
                    }
                }
            }

            /// <summary>
            /// Walks every entity of the chunk with its ObjectId, so only entities that have
            /// ObjectId reach the body above.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var __entityArray = chunk.GetNativeArray(__eTypeHandle);
                var __objectIdArray = chunk.GetNativeArray(this.__objectIdTypeHandle);
                var count = chunk.Count;
                for (var i = 0; i != count; i++)
                {
                    var __generatedSrcEntity = __entityArray[i];
                    var __generatedSrcObjectId = __objectIdArray[i];
                    OriginalLambdaBody(__generatedSrcEntity, __generatedSrcObjectId);
                }
            }
        }
        
        /// <summary>
        /// Requests a buildings game-state update through the command buffer while research is
        /// progressing and the research producer is selected.
        /// </summary>
        [BurstCompile]
        private struct ResearchSystem_LambdaJob_2_Job : IJob
        {
            public EntityCommandBuffer ecb;
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            /// <summary>
            /// Only read here, through Value.
            /// </summary>
            public NativeReference<float> progress;
            public bool hasResearchProducer;
            public Entity researchProducerSingleton;

            [ReadOnly]public ComponentDataFromEntity<Components.RawComponents.Selected> __Components_RawComponents_Selected_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                // All three conditions are needed, for example a progress of 0.3 with a selected
                // producer. Because && short-circuits, the singleton's Selected component is
                // looked up only when a producer exists. A progress of exactly 0 never triggers
                // the update.
                if(progress.Value > 0 
                   && hasResearchProducer 
                   && __Components_RawComponents_Selected_FromEntity.HasComponent(researchProducerSingleton))
                    gameStateArchetypesStorage.UpdateGameState(ecb, GameStateUpdateTaskType.Buildings);
            }

            public void Execute() {OriginalLambdaBody();}
        }
        
        /// <summary>
        /// Builds one affect entity per qualifying prefab and fills affectMap, which the chunk job
        /// reads afterwards.
        /// </summary>
        [BurstCompile]
        private struct ResearchSystem_LambdaJob_3_Job : IJob
        {
            [ReadOnly]public NativeParallelHashMap<int, Entity> prefabMap;
            public EntityCommandBuffer ecb;
            /// <summary>
            /// Written by key, so an existing entry for a prefab id is replaced rather than
            /// duplicated.
            /// </summary>
            public NativeParallelHashMap<int, Entity> affectMap;
            [ReadOnly]public ComponentDataFromEntity<Enemy> __Components_Enemy_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<EnemyCitizen> __Components_EnemyCitizen_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Caravan> __Components_Caravan_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<HealthBase> __Components_HealthBase_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<ProducerBase> __Components_ProducerBase_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<ResourceSourceBase> __Components_ResourceSourceBase_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<AffectFogBase> __Components_AffectFogBase_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<Components.Navigation.AgentBase> __Components_Navigation_AgentBase_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<ResearchTowerData> __Components_RawComponents_ResearchComponents_ResearchTowerData_FromEntity;
            [ReadOnly]public ComponentDataFromEntity<FoodConsumingAffector> __Components_FoodConsumingAffector_FromEntity;

            [ReadOnly]public ComponentDataFromEntity<TowerPlace> __Components_TowerPlace_FromEntity;

            [ReadOnly]public ComponentDataFromEntity<ProjectileDataBase> __Components_ProjectileDataBase_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                // Temp allocation that lasts only for this job run. Each key is both the affectMap
                // key and the key used to fetch the prefab.
                var prefabKeys = prefabMap.GetKeyArray(Allocator.Temp);
                for (int i = 0; i < prefabKeys.Length; i++)
                {
                    int key = prefabKeys[i];
                    Entity prefab = prefabMap[key];
                    // Enemy, enemy-citizen and caravan prefabs never get an affect entity, even
                    // when they carry the base components below.
                    if(__Components_Enemy_FromEntity.HasComponent(prefab) 
                       || __Components_EnemyCitizen_FromEntity.HasComponent(prefab) 
                       || __Components_Caravan_FromEntity.HasComponent(prefab))
                        continue;
                    
                    // A prefab qualifies only through these seven components.
                    // FoodConsumingAffector, TowerPlace and ProjectileDataBase alone don't qualify
                    // it, but they are copied below once a prefab qualifies.
                    var isProcessed = __Components_HealthBase_FromEntity.HasComponent(prefab) 
                        || __Components_UnitBase_FromEntity.HasComponent(prefab) 
                        || __Components_ProducerBase_FromEntity.HasComponent(prefab)
                        || __Components_ResourceSourceBase_FromEntity.HasComponent(prefab)
                        || __Components_AffectFogBase_FromEntity.HasComponent(prefab)
                        || __Components_Navigation_AgentBase_FromEntity.HasComponent(prefab)
                        || __Components_RawComponents_ResearchComponents_ResearchTowerData_FromEntity.HasComponent(prefab);
                    if (!isProcessed) 
                        continue;
                    
                    // Created through the command buffer, so this entity and every component added
                    // to it below exist only after the buffer plays back.
                    Entity affect = ecb.CreateEntity();
                    affectMap[key] = affect;
                    // The prefab itself is tagged with its affect entity, in the same way the
                    // chunk job tags live entities.
                    ecb.AddComponent(prefab, new ResearchAffectedData() { affect = affect });

                    // Each affect component starts as a copy of the prefab's base value, read
                    // through its blob reference when the job runs. Later changes to the base blob
                    // are not reflected in it.
                    if (__Components_HealthBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchHealthAffectData(){value = __Components_HealthBase_FromEntity[prefab].value.Value});
                    if (__Components_UnitBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchUnitAffectData(){value = __Components_UnitBase_FromEntity[prefab].value.Value});
                    if (__Components_ProducerBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchProducerAffectData(){value = __Components_ProducerBase_FromEntity[prefab].value.Value});
                    if (__Components_ResourceSourceBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchResourceAffectData(){value = __Components_ResourceSourceBase_FromEntity[prefab].value.Value});
                    if (__Components_AffectFogBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchFogAffectData(){value = __Components_AffectFogBase_FromEntity[prefab].value.Value});
                    // Built from GetData of the prefab's component rather than from a blob value
                    // field like the others.
                    if (__Components_FoodConsumingAffector_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchFoodConsumingAffectData(__Components_FoodConsumingAffector_FromEntity[prefab].GetData()));
                    if (__Components_Navigation_AgentBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchNavigationAgentAffectData(){value = __Components_Navigation_AgentBase_FromEntity[prefab].value.Value});
                    // Copies the modifications from the TowerPlace blob, which is not one of the
                    // qualifying components tested above.
                    if (__Components_TowerPlace_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchTowerData(){value = __Components_TowerPlace_FromEntity[prefab].Blob.Value.modifications});
                    if (__Components_ProjectileDataBase_FromEntity.HasComponent(prefab))
                        ecb.AddComponent(affect, new ResearchProjectileAffectData(__Components_ProjectileDataBase_FromEntity[prefab].GetData()));
                }
            }

            /// <summary>
            /// Runs the whole build in one pass on a single thread, as a plain IJob.
            /// </summary>
            public void Execute() { OriginalLambdaBody(); }
        }
    }
}
