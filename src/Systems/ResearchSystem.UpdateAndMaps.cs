/*
 * Schedules the research pipeline for each simulation frame and builds the persistent, int-keyed
 * effect maps that the research jobs consult. OnUpdateSimulation chains every job through
 * Dependency, so each job waits for the one before it. Access to the shared
 * ResearchContainerSingleton and SkillsContainerSingleton is bracketed by Get and Add read or
 * write dependency pairs. InitializeMaps allocates the effect maps, and the Append helpers fill
 * them by research id while also recording an object-id-to-research-id index. InitializeAffects
 * runs two jobs synchronously on the main thread, passing results through a temporary affect map.
 */
#region

using System;
using System.Collections.Generic;
using Attributes;
using Components;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.WorkersDistribution;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.EnumsStorage;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using ScriptableObjectDefinitions;
using Utility.InterfacesStorage;

#endregion

namespace Systems
{
    public partial class ResearchSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Job order matters: research speed, cleanup, progress, research effects, object effects,
        /// skill application, object affects, health prefabs, the selection and game-state job, and
        /// finally commands. All single-threaded jobs share ecb, and both parallel jobs share
        /// ecbParallel.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The prefab map is used for lookups and also sets the iteration count of
            // ProcessObjectEffectsJob.
            var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var ecb = ChangeCommandBuffer;
            // The parallel writer is needed because ProcessObjectEffectsJob and
            // UpdateObjectAffectsJob write commands from several worker threads at once.
            var ecbParallel = ecb.AsParallelWriter();

            var gameStateArchetype = GameStateUpdateTasksUtility.GetArchetypeStorage();

            // The non-short-circuit | evaluates all three operands, but the result matches ||.
            // Speed is recomputed only when producers are changed or destroyed, or when the
            // population update flag is set. Otherwise the previous speed is kept.
            if (!_changeResearchProducerQuery.IsEmpty | !_destroyResearchProducerQuery.IsEmpty |
                GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Population))
                Dependency = UpdateResearchSpeedJob.Schedule(this, Dependency, ecb, _producerPerformance);

            // Runs before the progress and effect jobs, so cleared affect data is in place before
            // effects are written again.
            Dependency = CleanAffectsDataJob.GetJob(this, false).Schedule(this.Dependency);

            Dependency = UpdateResearchProgressJob.Schedule(this, ecb, Dependency);

            // This write claim on the research container covers every job up to ApplyUnitSkillJob.
            // It is released by the AddWriteDependency call after skills are applied, so no other
            // system touches the container in between.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<ResearchContainerSingleton>(this, Dependency);

            // Scheduled on a single thread, using the non-parallel ecb.
            Dependency = ProcessResearchEffectsJob.GetJob(this, prefabsMap, ecb).Schedule(Dependency);

            // ProcessObjectEffectsJob only reads the skills container, so a read dependency is
            // enough here.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);

            // The iteration count is the map's Capacity, not its element count, so indices cover
            // every slot. For example, a capacity of 1000 with a batch size of 8 gives 125
            // batches.
            Dependency = ProcessObjectEffectsJob.GetJob(this, prefabsMap, ecbParallel)
                .Schedule(prefabsMap.Capacity, 8, Dependency);

            // Registers the object-effects handle as a reader, so the write claim below waits for
            // it to finish.
            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);

            // ApplyUnitSkillJob writes skills, so it needs exclusive access after the readers have
            // finished.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<SkillsContainerSingleton>(this, Dependency);

            Dependency = ApplyUnitSkillJob.Schedule(this, Dependency);

            SharedNativeContainersUtility.AddWriteDependency<SkillsContainerSingleton>(this, Dependency);

            // Released only here, after skill application, because the research write claim has to
            // cover all the jobs scheduled since it was taken.
            SharedNativeContainersUtility.AddWriteDependency<ResearchContainerSingleton>(this, Dependency);

            // Runs in parallel over the entities matched by _updateObjectQuery, writing through
            // the parallel command buffer.
            Dependency = UpdateObjectAffectsJob.GetJob(this, ecbParallel, false)
                .ScheduleParallel(_updateObjectQuery, Dependency);

            Dependency = UpdateHealthPrefabJob.GetJob(this, ecb).Schedule(Dependency);

            // The progress container is fetched on the main thread. The read dependency taken
            // below makes the job wait for any writer before it reads progress.
            var researchProgressRef = GetSingleton<ResearchContainerSingleton>().Container.ResearchProgress;
            var hasResearchProducer = !_researchProducerQuery.IsEmpty;
            // Entity.Null stands for "no producer". The guard below keeps GetSingletonEntity from
            // being called on an empty query, where it would throw.
            var researchProducerSingleton = Entity.Null;

            if (hasResearchProducer)
                researchProducerSingleton = _researchProducerQuery.GetSingletonEntity();

            Dependency = SharedNativeContainersUtility.GetReadDependency<ResearchContainerSingleton>(this, Dependency);

            // Selected is passed read-only. The job also receives progress, the game-state
            // archetypes and the producer entity, along with a flag saying whether a producer
            // exists.
            Dependency = new ResearchSystem_LambdaJob_2_Job
            {
                ecb = ecb,
                gameStateArchetypesStorage = gameStateArchetype,
                progress = researchProgressRef,
                hasResearchProducer = hasResearchProducer,
                researchProducerSingleton = researchProducerSingleton,
                __Components_RawComponents_Selected_FromEntity = GetComponentDataFromEntity<Selected>(true)
            }.Schedule(Dependency);

            // Marks this job as a reader, so later writers of the research container wait for it.
            SharedNativeContainersUtility.AddReadDependency<ResearchContainerSingleton>(this, Dependency);

            // The command job is scheduled only when command entities exist, which saves an empty
            // job on most frames.
            if (!_commandQuery.IsEmpty)
                Dependency = ProcessResearchCommandJob.Schedule(this, ecb, Dependency);
        }

        /// <summary>
        /// Every map uses the Persistent allocator, so it lives across frames until it is disposed
        /// explicitly. Each capacity comes from the matching count in sizes. These are multi-hash
        /// maps, so one research id can hold several effects.
        /// </summary>
        private void InitializeMaps(EffectMapSizes sizes)
        {
            _unlockEffectMap =
                new NativeParallelMultiHashMap<int, UnlockObjectResearchEffect>(sizes.UnlockCount, Allocator.Persistent);
            _healthEffectMap =
                new NativeParallelMultiHashMap<int, HealthResearchEffect>(sizes.HealthCount, Allocator.Persistent);
            _unitEffectMap =
                new NativeParallelMultiHashMap<int, UnitResearchEffect>(sizes.UnitCount, Allocator.Persistent);
            _producerEffectMap =
                new NativeParallelMultiHashMap<int, ProducerResearchEffect>(
                    sizes.ProducerCount, Allocator.Persistent);
            _resourceSourceEffectMap =
                new NativeParallelMultiHashMap<int, ResourceSourceEffect>(sizes.ResourceSourceCount,
                    Allocator.Persistent);
            _affectFogEffectMap =
                new NativeParallelMultiHashMap<int, AffectFogEffect>(sizes.FogCount, Allocator.Persistent);
            _resourceExchangeEffectMap =
                new NativeParallelMultiHashMap<int, ResourceExchangeEffect>(
                    sizes.ExchangeCount, Allocator.Persistent);
            _airshipTimeEffectMap =
                new NativeParallelMultiHashMap<int, AirShipFlightTimeEffect>(
                    sizes.AirshipTimeCount, Allocator.Persistent);
            _oilTrapResearchMap =
                new NativeParallelMultiHashMap<int, OilTrapResearch>(sizes.OilTrapsCount, Allocator.Persistent);
            _citizensLifecycleEffectMap =
                new NativeParallelMultiHashMap<int, CitizensLifecycleEffect>(
                    sizes.CitizenLifecycleCount, Allocator.Persistent);
            _diseaseEffectMap =
                new NativeParallelMultiHashMap<int, DiseaseEffect>(sizes.DiseaseCount, Allocator.Persistent);
            _diseaseSpeedEffectMap =
                new NativeParallelMultiHashMap<int, DiseaseSpeedEffect>(
                    sizes.DiseaseSpeedCount, Allocator.Persistent);
            _spellEffectEffectMap =
                new NativeParallelMultiHashMap<int, ResearchSpellEffect>(sizes.SpellCount, Allocator.Persistent);
            _foodConsumingEffectMap =
                new NativeParallelMultiHashMap<int, BuildingAffectEffect>(
                    sizes.FoodConsumingCount, Allocator.Persistent);
            _moveSpeedEffectMap =
                new NativeParallelMultiHashMap<int, MoveSpeedEffect>(
                    sizes.MoveSpeedCount, Allocator.Persistent);
            _towerUnitEffectMap =
                new NativeParallelMultiHashMap<int, TowerUnitEffect>(
                    sizes.TowerUnitCount, Allocator.Persistent);
            _unitTrainingTimeEffectMap =
                new NativeParallelMultiHashMap<int, UnitTrainingTimeEffect>(
                    sizes.TrainingCount, Allocator.Persistent);
            _manaSpawnEffectMap =
                new NativeParallelMultiHashMap<int, ManaSpawnResearch>(
                    sizes.ManaEffectCount, Allocator.Persistent);
            _unitSkillResearchMap =
                new NativeParallelMultiHashMap<int, UnitSkillResearch>(sizes.UnitSkillCount, Allocator.Persistent);
            _healerSkillResearchMap =
                new NativeParallelMultiHashMap<int, HealSkillResearch>(sizes.HealSkillCount, Allocator.Persistent);
            _projectileRadiusResearchMap = new NativeParallelMultiHashMap<int, ProjectileRadiusResearch>(
                sizes.ProjectileRadiusCount, Allocator.Persistent);

            // Unlike the maps above, these two are single-value hash maps: one skill type or one
            // float per key. They reuse the unit-skill and heal-skill counts as their capacities.
            _unitSkillApply = new NativeParallelHashMap<int, UnitSkillType>(sizes.UnitSkillCount, Allocator.Persistent);
            _healerSkillApply = new NativeParallelHashMap<int, float>(sizes.HealSkillCount, Allocator.Persistent);
        }

        /// <summary>
        /// CompleteAllJobs comes first so that the synchronous Run calls below do not race
        /// scheduled jobs that use the same components. The prefab job must run before the entity
        /// job, because the second job reads the affect map the first one fills.
        /// </summary>
        private void InitializeAffects(NativeParallelHashMap<int, Entity> prefabMap,
            EntityCommandBuffer ecb)
        {
            EntityManager.CompleteAllJobs();

            // Object id to the prefab's affect entity; it is disposed at the end.
            var affectMap = new NativeParallelHashMap<int, Entity>(
                prefabMap.Capacity, Allocator.TempJob);

            // Run executes immediately on the main thread. By the time it returns, affectMap is
            // filled for the next job.
            new ResearchSystem_LambdaJob_3_Job
            {
                prefabMap = prefabMap,
                ecb = ecb,
                affectMap = affectMap,
                __Components_Enemy_FromEntity = GetComponentDataFromEntity<Enemy>(true),
                __Components_EnemyCitizen_FromEntity = GetComponentDataFromEntity<EnemyCitizen>(true),
                __Components_Caravan_FromEntity = GetComponentDataFromEntity<Caravan>(true),
                __Components_HealthBase_FromEntity = GetComponentDataFromEntity<HealthBase>(true),
                __Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
                __Components_ProducerBase_FromEntity = GetComponentDataFromEntity<ProducerBase>(true),
                __Components_ResourceSourceBase_FromEntity = GetComponentDataFromEntity<ResourceSourceBase>(true),
                __Components_AffectFogBase_FromEntity = GetComponentDataFromEntity<AffectFogBase>(true),
                __Components_Navigation_AgentBase_FromEntity = GetComponentDataFromEntity<Components.Navigation.AgentBase>(true),
                __Components_RawComponents_ResearchComponents_ResearchTowerData_FromEntity = GetComponentDataFromEntity<ResearchTowerData>(true),
                __Components_FoodConsumingAffector_FromEntity = GetComponentDataFromEntity<FoodConsumingAffector>(true),
                __Components_TowerPlace_FromEntity = GetComponentDataFromEntity<TowerPlace>(true),
                __Components_ProjectileDataBase_FromEntity = GetComponentDataFromEntity<ProjectileDataBase>(true)
            }.Run();

            var citizensViewUtility = _citizensViewUtility;

            // Runs over the entities matched by the query, reading each entity's ObjectId and its
            // profession components. Through ecb, it uses affectMap and citizensViewUtility.
            new ResearchSystem_LambdaJob_1_Job
            {
                prefabMap = prefabMap,
                citizensViewUtility = citizensViewUtility,
                ecb = ecb,
                affectMap = affectMap,
                __eTypeHandle = GetEntityTypeHandle(),
                __objectIdTypeHandle = GetComponentTypeHandle<ObjectId>(true),
                __Components_Worker_FromEntity = GetComponentDataFromEntity<Worker>(true),
                __Components_BerryPicker_FromEntity = GetComponentDataFromEntity<BerryPicker>(true),
                __Components_Gravedigger_FromEntity = GetComponentDataFromEntity<Gravedigger>(true),
                __Components_Woodcutter_FromEntity = GetComponentDataFromEntity<Woodcutter>(true),
                __Components_Farmer_FromEntity = GetComponentDataFromEntity<Farmer>(true),
                __Components_Builder_FromEntity = GetComponentDataFromEntity<Builder>(true),
                __Components_Doctor_FromEntity = GetComponentDataFromEntity<Doctor>(true),
                __Components_Fisher_FromEntity = GetComponentDataFromEntity<Fisher>(true),
                __Components_Forester_FromEntity = GetComponentDataFromEntity<Forester>(true),
                __Components_Researcher_FromEntity = GetComponentDataFromEntity<Researcher>(true),
                __Components_Steelmaker_FromEntity = GetComponentDataFromEntity<Steelmaker>(true),
                __Components_SoulBlacksmith_FromEntity = GetComponentDataFromEntity<SoulBlacksmith>(true),
                __Components_StoneCutter_FromEntity = GetComponentDataFromEntity<StoneCutter>(true),
                __Components_InnKeeper_FromEntity = GetComponentDataFromEntity<InnKeeper>(true),
                __Components_WorkShopWorker_FromEntity = GetComponentDataFromEntity<WorkShopWorker>(true),
                __Components_RawComponents_ObjectId_FromEntity = GetComponentDataFromEntity<ObjectId>(true)
            }.Run(ResearchSystem_LambdaJob_1_Query);

            // Both values are disposed only after the synchronous Run calls have returned, so no
            // job still holds them.
            citizensViewUtility.Dispose();
            affectMap.Dispose();
        }

        /// <summary>
        /// A null or empty array adds nothing. Each effect is stored under the same research id,
        /// and duplicates are kept. For example, research 7 with three effects gives three entries
        /// under key 7.
        /// </summary>
        private void AppendEffectMap<TEffect>(int researchId, TEffect[] effects, NativeParallelMultiHashMap<int,
            TEffect> effectMap)
            where TEffect : unmanaged
        {
            if (effects == null || effects.Length == 0) return;

            foreach (var effect in effects)
                effectMap.Add(researchId, effect);
        }

        /// <summary>
        /// Besides storing each effect under researchId, this fills a reverse index from the object
        /// id, taken from getObjectId, to the research id. For example, research 5 with two effects
        /// on object 12 adds two effects under 5 and adds 5 twice under 12.
        /// </summary>
        private void AppendObjectEffectMap<TEffect>(int researchId, TEffect[] effects, NativeParallelMultiHashMap<int,
                TEffect>
                effectMap, NativeParallelMultiHashMap<int, int> objectResearchMap, Func<TEffect, int> getObjectId)
            where TEffect : unmanaged
        {
            if (effects == null || effects.Length == 0) return;

            foreach (var effect in effects)
            {
                effectMap.Add(researchId, effect);
                objectResearchMap.Add(getObjectId(effect), researchId);
            }
        }

        /// <summary>
        /// Same as the delegate overload, but the object id comes from the research struct's own
        /// GetObjectId. TEffect only constrains which research types are accepted.
        /// </summary>
        private void AppendObjectEffectMap<TResearch, TEffect>(int researchId, TResearch[] researches,
            NativeParallelMultiHashMap<int,
                TResearch>
                effectMap, NativeParallelMultiHashMap<int, int> objectResearchMap)
            where TResearch : struct, IObjectResearch<TEffect> where TEffect : struct, IResearchEffect<TEffect>
        {
            if (researches == null || researches.Length == 0) return;

            foreach (var research in researches)
            {
                effectMap.Add(researchId, research);
                objectResearchMap.Add(research.GetObjectId(), researchId);
            }
        }

        /// <summary>
        /// Same pairing as the other object overloads, for research types that provide their object
        /// id through IObjectIdProvider.
        /// </summary>
        private void AppendObjectEffectMap<TResearch>(int researchId, TResearch[] researches,
            NativeParallelMultiHashMap<int,
                TResearch>
                effectMap, NativeParallelMultiHashMap<int, int> objectResearchMap)
            where TResearch : struct, IObjectIdProvider
        {
            if (researches == null || researches.Length == 0) return;

            foreach (var research in researches)
            {
                effectMap.Add(researchId, research);
                objectResearchMap.Add(research.GetObjectId(), researchId);
            }
        }

        /// <summary>
        /// The persistent field is copied into a local before the job is built. The job runs
        /// synchronously, so all three maps are back in the caller's hands when the method returns.
        /// </summary>
        private void UpdateObjectResearchMap(NativeParallelHashMap<int, Entity> prefabMap,
            NativeParallelMultiHashMap<int, int> objectResearchMap)
        {
            var persistentMap = _objectResearchMap;

            new research_update_object_research_map_Job
            {
                prefabMap = prefabMap,
                objectResearchMap = objectResearchMap,
                persistentMap = persistentMap
            }.Run();
        }
    }
}
