/*
 * Schedules the research system's per-frame job chain and builds the lookups that research effects
 * use. OnUpdateSimulation links every job through Dependency in a fixed order: research speed,
 * affect cleanup, progress, research effects, object effects, unit skills, object affects, health
 * prefabs, then the research commands. The shared research and skills containers are reached only
 * between a Get…Dependency call and its matching Add…Dependency call, so other systems order their
 * jobs around these. InitializeAffects marks entities with ResearchEffectNonOptimal, and
 * UpdateObjectResearchMap copies object-to-research links into _objectResearchMap, keyed by prefab
 * entity index.
 */
#region

using System;
using System.Collections.Generic;
using Attributes;
using Components;
using Components.Enums;
using Components.MmAnimationProperties;
using Components.MmAnimationPropertyModifiers;
using Components.MmAttack;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.AnimationSystems;
using Systems.DOTSEvents;
using Systems.EffectsSystems.Interfaces;
using Systems.EffectsSystems.Utility;
using Systems.GameStateSystems;
using Systems.WorkersDistribution;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Utility;
using Utility.EnumsStorage;
using static Utility.GridUtility;
using Authoring.ClassComponents;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using ScriptableObjectDefinitions;
using Utility.InterfacesStorage;
using IAffectEffect = Systems.EffectsSystems.Interfaces.IAffectEffect;

#endregion

namespace Systems
{
    public partial class ResearchSystem : SystemBaseSimulation
    {
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var ecb = ChangeCommandBuffer;
            var ecbParallel = ecb.AsParallelWriter();

            var gameStateArchetype = GameStateUpdateTasksUtility.GetArchetypeStorage();

            // Research speed is recomputed only when producers change or are destroyed, or when
            // the game state flags a population change; otherwise the previous speed stands.
            if (!_changeResearchProducerQuery.IsEmpty | !_destroyResearchProducerQuery.IsEmpty |
                GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Population))
                Dependency = UpdateResearchSpeedJob.Schedule(this, Dependency, ecb, _producerPerformance);

            Dependency = CleanAffectsDataJob.GetJob(this, false).Schedule(this.Dependency);

            Dependency = UpdateResearchProgressJob.Schedule(this, ecb, Dependency);

            // The research container is held for writing from here until the AddWriteDependency
            // call below, so the effect and skill jobs in between finish before other users of it
            // run.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<ResearchContainerSingleton>(this, Dependency);

            Dependency = ProcessResearchEffectsJob.GetJob(this, prefabsMap, ecb).Schedule(Dependency);

            // Object effects read the skills container, so they wait for its earlier writers;
            // their handle is registered as a reader before the skills write that follows.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);

            // The parallel-for runs once per slot of prefabsMap's capacity, not once per stored
            // entry, in batches of 8.
            Dependency = ProcessObjectEffectsJob.GetJob(this, prefabsMap, ecbParallel)
                .Schedule(prefabsMap.Capacity, 8, Dependency);

            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);

            // Unit skills write the skills container, so they must come after the object-effects
            // read registered just above.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<SkillsContainerSingleton>(this, Dependency);

            Dependency = ApplyUnitSkillJob.Schedule(this, Dependency);

            SharedNativeContainersUtility.AddWriteDependency<SkillsContainerSingleton>(this, Dependency);

            SharedNativeContainersUtility.AddWriteDependency<ResearchContainerSingleton>(this, Dependency);

            Dependency = UpdateObjectAffectsJob.GetJob(this, ecbParallel, false)
                .ScheduleParallel(_updateObjectQuery, Dependency);

            Dependency = UpdateHealthPrefabJob.GetJob(this, ecb).Schedule(Dependency);

            // GetSingletonEntity is called only when the producer query is not empty, so
            // researchProducerSingleton stays Entity.Null when there is no producer.
            var researchProgressRef = GetSingleton<ResearchContainerSingleton>().Container.ResearchProgress;
            var hasResearchProducer = !_researchProducerQuery.IsEmpty;
            var researchProducerSingleton = Entity.Null;

            if (hasResearchProducer)
                researchProducerSingleton = _researchProducerQuery.GetSingletonEntity();

            Dependency = SharedNativeContainersUtility.GetReadDependency<ResearchContainerSingleton>(this, Dependency);

            Job.WithoutBurst()
                .WithCode(() =>
                {
                    // A ResearchCost game-state refresh is requested only while a research
                    // producer exists and is selected.
                    if (hasResearchProducer && HasComponent<Selected>(researchProducerSingleton))
                        gameStateArchetype.HandleGameStateUpdate(GameStateUpdateFlag.ResearchCost, ecb);
                }).Schedule();

            SharedNativeContainersUtility.AddReadDependency<ResearchContainerSingleton>(this, Dependency);

            // Commands run last in the chain, and only on frames when a command entity exists.
            if (!_commandQuery.IsEmpty)
                Dependency = ProcessResearchCommandJob.Schedule(this, ecb, Dependency);
        }

        private void InitializeAffects(NativeParallelHashMap<int, Entity> prefabMap,
            EntityCommandBuffer ecb)
        {
            // The jobs below are run on the main thread at once, so every pending job is completed
            // first.
            EntityManager.CompleteAllJobs();

            var affectMap = new NativeParallelHashMap<int, Entity>(
                prefabMap.Capacity, Allocator.TempJob);

            Job.WithCode(() =>
            {
                // Each prefab gets one key per category it matches: its object id plus that
                // category's ResearchUnitType offset. TryAdd refuses a key an earlier prefab
                // already took, and then the category is not counted for this prefab.
                foreach (var pair in prefabMap)
                {
                    var objectId = pair.Key;
                    var e = pair.Value;
                    var attackTypes = new FixedList64Bytes<AttackBaseTypes>();

                    // A prefab with health records two attack types: Enemy or Friendly, and Unit
                    // (it has AgentBase) or Building.
                    if (HasComponent<HealthBase>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Health, e))
                    {
                        if (HasComponent<Enemy>(e))
                            attackTypes.Add(AttackBaseTypes.Enemy);
                        else
                            attackTypes.Add(AttackBaseTypes.Friendly);

                        if (HasComponent<Components.Navigation.AgentBase>(e))
                            attackTypes.Add(AttackBaseTypes.Unit);
                        else
                            attackTypes.Add(AttackBaseTypes.Building);
                    }

                    if (HasComponent<Enemy>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Enemies, e))
                        attackTypes.Add(AttackBaseTypes.Enemy);

                    if (HasComponent<Caravan>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Caravan, e))
                        attackTypes.Add(AttackBaseTypes.Caravan);

                    if (HasComponent<EnemyCitizen>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.EnemyCitizen, e))
                        attackTypes.Add(AttackBaseTypes.Citizen);

                    if (HasComponent<UnitBase>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Unit, e))
                        attackTypes.Add(AttackBaseTypes.Unit);

                    if (HasComponent<ProducerBase>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Building, e))
                        attackTypes.Add(AttackBaseTypes.Building);

                    if (HasComponent<ResourceSourceBase>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Resource, e))
                        attackTypes.Add(AttackBaseTypes.Source);

                    if (HasComponent<AffectFogBase>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Fog, e))
                        attackTypes.Add(AttackBaseTypes.FogGenerator);

                    if (HasComponent<ResearchTowerData>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.ResearchTower, e))
                        attackTypes.Add(AttackBaseTypes.ResearchTower);

                    if (HasComponent<FoodConsumingAffector>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.FoodConsuming, e))
                        attackTypes.Add(AttackBaseTypes.FoodConsuming);

                    if (HasComponent<TowerPlace>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Tower, e))
                        attackTypes.Add(AttackBaseTypes.Tower);

                    if (HasComponent<ProjectileDataBase>(e) &&
                        affectMap.TryAdd(objectId + (int)ResearchUnitType.Projectile, e))
                        attackTypes.Add(AttackBaseTypes.Projectile);

                    // attackTypes is used only for this count. A prefab that matched no category,
                    // or whose every key was already taken, is marked ResearchEffectNonOptimal.
                    if (attackTypes.Length == 0)
                        ecb.AddComponent<ResearchEffectNonOptimal>(e);
                }
            }).Run();


            var citizensViewUtility = _citizensViewUtility;

            Entities.ForEach(
                    (Entity e, in ObjectId objectId) =>
                    {
                        // Only entities with at least one of these worker roles go on; any other
                        // entity with an ObjectId is left as it is.
                        if (!HasComponent<Worker>(e) && !HasComponent<BerryPicker>(e) &&
                            !HasComponent<Gravedigger>(e) && !HasComponent<Woodcutter>(e) &&
                            !HasComponent<Farmer>(e) && !HasComponent<Builder>(e) &&
                            !HasComponent<Doctor>(e) && !HasComponent<Fisher>(e) &&
                            !HasComponent<Forester>(e) && !HasComponent<Researcher>(e) &&
                            !HasComponent<Steelmaker>(e) && !HasComponent<SoulBlacksmith>(e) &&
                            !HasComponent<StoneCutter>(e) && !HasComponent<InnKeeper>(e) &&
                            !HasComponent<WorkShopWorker>(e))
                            return;

                        // Looks up the Villager-facet prefab id for this object, variant 0. A
                        // citizen whose villager prefab is in prefabMap is marked
                        // ResearchEffectNonOptimal.
                        var prNative = prefabMap.GetValueOrDefault(
                            citizensViewUtility.GetPrefabId(objectId.Value, Facet.Villager, 0),
                            Entity.Null);

                        if (prNative != Entity.Null)
                            ecb.AddComponent<ResearchEffectNonOptimal>(e);
                    }
                ).Run();

            // The view utility and the temporary affect map are released once both Run calls have
            // finished.
            citizensViewUtility.Dispose();
            affectMap.Dispose();
        }

        private void UpdateObjectResearchMap(NativeParallelHashMap<int, Entity> prefabMap,
            NativeParallelMultiHashMap<int, int> objectResearchMap)
        {
            var persistentMap = _objectResearchMap;

            Job.WithName("research_update_object_research_map").WithCode(() =>
            {
                #region Register effected entities all researches

                // objectResearchMap pairs an object id with a research value; the object id is
                // turned into its prefab's entity index. Ids with no prefab in prefabMap are
                // skipped, and a prefab can gather several research values because the target is a
                // multi hash map.
                foreach (var pair in objectResearchMap)
                {
                    if (!prefabMap.TryGetValue(pair.Key, out var prefab))
                        continue;

                    persistentMap.Add(prefab.Index, pair.Value);
                }

                #endregion
            }).Run();
        }
    }
}
