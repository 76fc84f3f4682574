/*
 * Applies queued spell effects (meteorite, heal and death ray) to whatever lies inside each
 * effect's radius, and then destroys the effect entity. Each update refreshes a spatial map of
 * environment entities and schedules a small job that resets the per-update caches. It then runs a
 * single-threaded ForEach over SpellEffect entities, which hits parented ray obstacles for
 * meteorites, environment entities for meteorites and death rays, and units from the shared unit
 * grid for every spell. CastSpellEffect turns each hit into command-buffer work: health change
 * requests, Exploded launches sized by GetExplosionVector, brander triggers and game state
 * updates. Read and write dependencies on the shared containers are taken before the job and
 * registered after it.
 */
using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Attributes;
using Components;
using Components.RawComponents;
using Components.Skills;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.Uniform;

namespace Systems
{
    public partial class SpellEffectSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Looked up in OnStartRunning; its CacheDependency must finish before the spell job reads
        /// the unit and obstacle caches.
        /// </summary>
        private SpaceCacheSystem _spaceCacheSystem;
        /// <summary>
        /// Copied once in OnStartRunning, so settings changes reach this system only when it starts
        /// running again.
        /// </summary>
        private CurrentSettingsSingleton _settings;

        /// <summary>
        /// Gates updates on entities with either SpellEffect or LightningTarget, while the ForEach
        /// itself only visits SpellEffect entities.
        /// </summary>
        private EntityQuery _spellEffectsQuery;
        /// <summary>
        /// Environment candidates are positioned trees, boids, caravans or enemy citizens that are
        /// not already exploded, stored, queued for destruction or attached to a parent.
        /// </summary>
        private EntityQuery _environmentsQuery;

        /// <summary>
        /// Rebuilt from the environments query every update and searched by ground position and
        /// radius inside the spell job.
        /// </summary>
        private SpatialSearchMap _environmentsSpatialMap;

        /// <summary>
        /// Environments hit during an update. A non-empty set at the start of the next update
        /// queues one minimap update task before the set is cleared. Within an update it keeps a
        /// second spell effect from hitting the same environment again.
        /// </summary>
        private NativeParallelHashSet<Entity> _processedEnvironmentsCache;
        /// <summary>
        /// Entities given Exploded during the current update; CastSpellEffect uses it to stop a
        /// brander trigger on something already launched. It is cleared at the start of every
        /// update.
        /// </summary>
        private NativeParallelHashSet<Entity> _processedDestroyCache;
        /// <summary>
        /// Targets already hit by the spell effect being processed. It is cleared per effect so
        /// that the obstacle, environment and unit passes cannot hit one entity twice for the same
        /// spell.
        /// </summary>
        private NativeParallelHashSet<Entity> _processedForThisSpellTargets;

        /// <summary>
        /// Archetype holding only HealthChangeRequest; each damage or heal creates one entity of it
        /// through the command buffer.
        /// </summary>
        private EntityArchetype _changeRequestArchetype;

        private int _lastEnvironmentsCount;

        /// <summary>
        /// Derived from the environments query and handed to the spatial map populate call each
        /// update.
        /// </summary>
        private SpatialMapUtilityData _spatialMapUtilityData;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Any-match: an entity needs only one of the listed components to count.
            _spellEffectsQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[]
                {
                    ComponentType.ReadOnly<Components.RawComponents.SpellEffect>(),
                    ComponentType.ReadOnly<LightningTarget>()
                },
            });

            _environmentsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Translation>() },
                Any = new[]
                {
                    ComponentType.ReadOnly<Tree>(),
                    ComponentType.ReadOnly<Boid>(),
                    ComponentType.ReadOnly<Caravan>(),
                    ComponentType.ReadOnly<EnemyCitizen>(),
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<OnStorage>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Parent>(),
                }
            });

            // Updates run only while the game is running, the spell, unit cache and ray obstacle
            // singletons exist, and at least one spell effect entity exists.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<SpellsSettingSingleton>();
            RequireSingletonForUpdate<Components.SharedContainerSingletons.UnitCacheSingleton>();
            RequireSingletonForUpdate<Components.SharedContainerSingletons.RayObstacleCacheSingleton>();
            RequireForUpdate(_spellEffectsQuery);

            // The capacities are starting sizes; Add on a NativeParallelHashSet grows it when it
            // fills.
            _processedEnvironmentsCache = new NativeParallelHashSet<Entity>(15, Allocator.Persistent);
            _processedDestroyCache = new NativeParallelHashSet<Entity>(15, Allocator.Persistent);
            _processedForThisSpellTargets = new NativeParallelHashSet<Entity>(1, Allocator.Persistent);
            _changeRequestArchetype = EntityManager.CreateArchetype(typeof(HealthChangeRequest));
            
            // Built before the first update, because OnUpdateSimulation passes it to every
            // populate call.
            _spatialMapUtilityData = SpatialMapUtilityData.Initialize(_environmentsQuery);
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            base.OnStartRunning();
            // The settings are read here rather than in OnCreateSimulation, because the singleton
            // must exist once the system runs.
            _settings = this.GetSingleton<CurrentSettingsSingleton>();
            _spaceCacheSystem = World.GetExistingSystem<SpaceCacheSystem>();
            // Prepares the environment map before the first populate in OnUpdateSimulation.
            _environmentsSpatialMap.LazyInitialize(this, 10, false, false);
        }

        /// <summary>
        /// Maps a world XZ position to a flat cell index of the global map, which is centred on the
        /// origin. For example, with cellSize 4, fullMapCellSize 100 and pos (10, y, -6):
        /// floor(2.5)=2 and floor(-1.5)=-2, plus the half size 50, gives (52, 48); the index is
        /// 48*100+52 = 4852. The method returns -1 when the flat index falls outside 0 to size²-1.
        /// </summary>
        private static int GetIndex(int cellSize, int fullMapCellSize, int fullMapCellSizeHalf,
            int fullMapCellSizeSquared, float3 treePos)
        {
            var newIndex =
                new int2((int)math.floor(treePos.x / cellSize), (int)math.floor(treePos.z / cellSize)) +
                fullMapCellSizeHalf;
            // math.mad gives y * fullMapCellSize + x, which is the row-major index.
            var index = math.mad(newIndex.y, fullMapCellSize, newIndex.x);
            if (index < 0 || index >= fullMapCellSizeSquared)
            {
                return -1;
            }

            return index;
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // One random generator is shared by all spell effects this update; the job takes a ref
            // to it so launch delays and rotations differ per hit.
            var random = GetSingleton<ThreadRandomSingleton>().Random;

            var processedHealth = GetComponentDataFromEntity<Health>();
            var buffer = ChangeCommandBuffer;
            var destroyBuffer = DestroyCommandBuffer;
            var Translations = GetComponentDataFromEntity<Translation>();
            var CollisionObstacle = GetComponentDataFromEntity<CollisionObstacleBase>(true);
            var Parent = GetComponentDataFromEntity<Parent>(true);
            var LocalToWorld = GetComponentDataFromEntity<LocalToWorld>(true);
            var UnitSizes = GetComponentDataFromEntity<UnitSizeBase>(true);
            var berserkSkillData = GetComponentDataFromEntity<BerserkSkillData>(true);

            var unitCacheSingleton =
                this.GetSingleton<Components.SharedContainerSingletons.UnitCacheSingleton>();
            var unitCacheCapacity = unitCacheSingleton.capacity;
            var unitSpace = unitCacheSingleton.Container.UnitSpace;
            var unitCache = unitCacheSingleton.Container.Cache;
            var unitUniformLayout = unitCacheSingleton.Container.UniformLayout;

            var rayObstacleContainerSingleton =
                this.GetSingleton<Components.SharedContainerSingletons.RayObstacleCacheSingleton>().Container;
            var ObstacleSpace = rayObstacleContainerSingleton.RayObstacleSpace;
            var ObstacleCache = rayObstacleContainerSingleton.Cache;
            var ObstacleUniformBoundCache = rayObstacleContainerSingleton.MultiBoundLayout;

            var currentSessionTime = GetSingleton<CurrentSessionTimeSingleton>();

            var gravity = _settings.globalSettings.data.gravity;
            var anglesRange = _settings.globalSettings.data.explosionAnglesRange;
            var afterExplosionDelay = _settings.globalSettings.data.afterExplosionDelay;

            var globalSettingsData = _settings.globalSettings.data;
            var meteoriteRadius = globalSettingsData.meteoriteSpellData.meteoriteRadius;
            var healRadius = globalSettingsData.healSpellData.healRadius;
            var meteoriteDamage = globalSettingsData.meteoriteSpellData.meteoriteDamage;
            var meteoriteAttenuationCoefficient = globalSettingsData.meteoriteSpellData.meteoriteAttenuationCoefficient;
            var regenerationValue = globalSettingsData.healSpellData.regenerationValue;
            var explosionForceAccelerator = globalSettingsData.explosionForceAccelerator;
            var verticalObjectOffsetForExplosion = globalSettingsData.verticalObjectOffsetForExplosion;

            var spellSettings = GetSingleton<SpellsSettingSingleton>();
            // Death ray damage per tick is the per-second rate times the tick delay; for example,
            // 20 per second with a 0.25 s delay gives 5 per hit.
            var deathRayDamage = spellSettings.deathRayDamagePerSecond * globalSettingsData.deathRaySpellData.deathRayDamageDelay;
            // Computed once per update, so every heal cast in this update ends its regeneration at
            // the same session time.
            var regenerationEndTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime + spellSettings.regenerationTime;
            var deathRayExplosionDamage = spellSettings.deathRayExplosionDamage;
            var deathRayExplosionDamageAttenuationCoefficient = globalSettingsData.deathRaySpellData.deathRayExplosionDamageAttenuationCoefficient;
            var deathRayRadius = globalSettingsData.deathRaySpellData.deathRayRadius;
            var deathRayExplosionFactor = globalSettingsData.deathRaySpellData.deathRayExplosionFactor;

            var globalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(this);

            var fullCellMap = globalMap.FullCellMap;
            var cellSize = globalMap.CellSize;
            var fullMapCellSize = globalMap.MapFullCellSize;
            // Half the map width in cells, used by GetIndex to shift negative world cells into the
            // non-negative index range.
            var fullMapCellSizeHalf = globalMap.MapFullCellSize / 2;
            var fullMapCellSizeSquared =
                globalMap.MapFullCellSize * globalMap.MapFullCellSize;

            var changeRequestArchetype = _changeRequestArchetype;

            var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, 
                Components.SingletonComponents.SkillsContainerSingleton>(this);
            // The skills container must be readable before SkillsUtility is built from it and used
            // inside the job.
            Dependency = SharedNativeContainersUtility.GetReadDependency<Components.SingletonComponents.SkillsContainerSingleton>(this, Dependency);
            var skillsUtility =
                SkillsUtility.InitializeRead(this, skillsContainer);

            var processedEnvironmentsCache = _processedEnvironmentsCache;
            var processedDestroyCache = _processedDestroyCache;
            var processedForThisSpellTargets = _processedForThisSpellTargets;

            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            var map = _environmentsSpatialMap;
            // The environment map populate is chained into Dependency, so the spell job below
            // searches an up-to-date map.
            Dependency = map.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _spatialMapUtilityData);
            // Runs before the spell job in the dependency chain, so both caches start each update
            // empty. A minimap update is requested only when the previous update actually hit
            // environments.
            Job.WithCode(() =>
            {
                processedDestroyCache.Clear();
                if (!processedEnvironmentsCache.IsEmpty)
                {
                    buffer.AddComponent<Components.RawComponents.MinimapUpdateTask>(buffer.CreateEntity());
                }
                processedEnvironmentsCache.Clear();
            }).Schedule();
            // Waits for the space cache system's jobs so that the unit and obstacle caches are
            // complete.
            Dependency = JobHandle.CombineDependencies(Dependency, _spaceCacheSystem.CacheDependency);
            
            Dependency = SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.UnitCacheSingleton>(this, Dependency);
            // Write access to the global map is needed because tree hits clear forest flags in its
            // cells.
            Dependency = SharedNativeContainersUtility.GetWriteDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(this, Dependency);

            // Scheduled with Schedule rather than ScheduleParallel, so effects run one after
            // another on a single thread. That is what lets them share the hash sets and the
            // random reference.
            Dependency = Entities.WithAll<Components.RawComponents.SpellEffect>()
                .WithReadOnly(CollisionObstacle)
                .WithReadOnly(Parent)
                .WithReadOnly(LocalToWorld)
                .WithReadOnly(UnitSizes)
                .WithReadOnly(berserkSkillData)
                .WithReadOnly(unitCache)
                .WithReadOnly(unitUniformLayout)
                .WithReadOnly(skillsUtility)
                .WithReadOnly(gameStateArchetypesStorage)
                .WithReadOnly(map)
                .WithNativeDisableParallelForRestriction(processedHealth)
                .WithNativeDisableParallelForRestriction(Translations)
                .WithNativeDisableParallelForRestriction(fullCellMap)
                .ForEach(
                    (Entity e, int entityInQueryIndex, in Components.RawComponents.SpellEffect spellEffect) =>
                    {
                        // Every spell type sets these below; zero stays only for a type the switch
                        // does not list.
                        var healRadiusLocal = 0f;
                        var spellValue = 0f;
                        var damageAttenuation = 0f;
                        
                        var targetPos = spellEffect.targetPosition;
                        var groundPos = targetPos.xz;

                        ref var rng = ref random.GetRandomRef();

                        processedForThisSpellTargets.Clear();
                        // Heal and death ray keep attenuation 1, and only meteorite uses its
                        // configured coefficient, unless an override replaces it.
                        damageAttenuation = 1;

                        switch (spellEffect.SpellType)
                        {
                            case SpellType.Meteorite:
                                healRadiusLocal = meteoriteRadius;
                                spellValue = meteoriteDamage;
                                damageAttenuation = meteoriteAttenuationCoefficient;
                                break;
                            case SpellType.Heal:
                                healRadiusLocal = healRadius;
                                spellValue = spellSettings.healValue;
                                break;
                            case SpellType.DeathRay:
                                spellValue = deathRayDamage;
                                healRadiusLocal = deathRayRadius;
                                break;
                        }

                        // Each override component replaces a setting only when positive: x the
                        // radius, y the value and z the attenuation. Zero or negative keeps the
                        // configured value.
                        if (spellEffect.overrideValues.x > 0)
                            healRadiusLocal = spellEffect.overrideValues.x;
                        if (spellEffect.overrideValues.y > 0)
                            spellValue = spellEffect.overrideValues.y;
                        if (spellEffect.overrideValues.z > 0)
                            damageAttenuation = spellEffect.overrideValues.z;

                        // A square bound around the ground point with the spell radius is reused
                        // for both the obstacle grid and the unit grid.
                        var bound = UtilityMethods.WorldToWorldBound(groundPos, healRadiusLocal);

                        var lowerBoundRet = ObstacleSpace.WorldToLocalBound(bound);
                        var uniformBoundRet = new UniformBound(lowerBoundRet);
                        // Only death ray launches are scaled by the explosion factor; other spells
                        // keep the computed launch vector.
                        var modifier = spellEffect.SpellType == SpellType.DeathRay ? deathRayExplosionFactor : 1f;

                        // In special cases some trees are raycast obstacles, so calculate raytraced orders here
                        var rayProcessedMarksArray = new NativeIndexedMarker(ObstacleCache.Capacity, Allocator.Temp);
                        // Heal skips the obstacle and environment passes and only affects units
                        // below.
                        if (spellEffect.SpellType == SpellType.Meteorite || spellEffect.SpellType == SpellType.DeathRay)
                        {
                            if (spellEffect.SpellType == SpellType.Meteorite)
                            {
                                // Visits every obstacle grid cell covered by the bound; cells
                                // outside the obstacle space are ignored.
                                for (var j = 0; j < uniformBoundRet.Length; j++)
                                {
                                    var calcPos = uniformBoundRet.Get(j);
                                    var inSpace = ObstacleSpace.IsInSpace(calcPos);

                                    if (inSpace)
                                    {
                                        var index = ObstacleSpace.LocalToIndex(calcPos);
                                        var Obstaclelist = ObstacleUniformBoundCache.AsNativeArray(index);
                                        for (var i = 0; i < Obstaclelist.Length; i++)
                                        {
                                            var obstacleIndex = Obstaclelist[i];

                                            // CompareExchangeMark returns the old mark, so 0 means
                                            // this obstacle is seen for the first time. An
                                            // obstacle listed in several cells is handled once per
                                            // effect.
                                            if (rayProcessedMarksArray.CompareExchangeMark(obstacleIndex, 1, 0) == 0)
                                            {
                                                var obstacle = ObstacleCache[obstacleIndex];
                                                // Only parented obstacles are handled here, and the
                                                // hit goes to the parent entity.
                                                if (Parent.HasComponent(obstacle))
                                                {
                                                    //Only way to distinguish main raycast order, since structure can't be raycast obstacle and this instance already handled
                                                    if (spellEffect.sourceReference != Entity.Null &&
                                                        spellEffect.sourceReference == obstacle) continue;
                                                    
                                                    //Damage part
                                                    var collisionObstacle = CollisionObstacle[obstacle];
                                                    // The closest point of the obstacle's footprint to
                                                    // the ground point is found by moving into obstacle
                                                    // space, clamping to ±size and moving back. For
                                                    // example, with size (2, 3), a local point (5, -1)
                                                    // clamps to (2, -1). This lets a large structure be
                                                    // hit when any part of it lies inside the radius.
                                                    var obstacleData = collisionObstacle.value.Value;
                                                    var size = new float2(obstacleData.width, obstacleData.length);
                                                    var obTr = LocalToWorld[obstacle].Value;
                                                    var inv = math.inverse(obTr);
                                                    var localCenterPoint = math.clamp(inv.FastMulXZ(groundPos), -size, size);
                                                    var worldCenterPoint = obTr.FastMulXZ(localCenterPoint);

                                                    var rayParent = Parent[obstacle].Value;
                                                    if (UtilityMethods.IsInCircle(worldCenterPoint,
                                                        groundPos, healRadiusLocal))
                                                    {
                                                        // A structure still in construction is affected only
                                                        // once some work has been done on it; a finished
                                                        // structure is always eligible.
                                                        if (!HasComponent<Components.RawComponents.InConstruction>(rayParent) ||
                                                            GetComponent<Components.RawComponents.ConstructionWorkCollector>(
                                                                rayParent).WorkAmountDone > 0)
                                                        {
                                                            // isUnitOrTree is false and the vector is zero, so
                                                            // the parent can take damage but is never launched.
                                                            CastSpellEffect(rayParent, false, false,
                                                                spellEffect.SpellType, groundPos, damageAttenuation,
                                                                healRadiusLocal,
                                                                worldCenterPoint, float3.zero, ref rng,
                                                                spellValue,
                                                                gameStateArchetypesStorage, false,
                                                                afterExplosionDelay, changeRequestArchetype,
                                                                ref processedDestroyCache, ref buffer,
                                                                ref processedHealth, ref berserkSkillData,
                                                                ref skillsUtility,
                                                                processedForThisSpellTargets,
                                                                spellEffect.chainExplode);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Searches with a margin of 2 beyond the radius, and then filters with
                            // an exact circle test on each entity's position.
                            map.BeginIterate(groundPos, healRadiusLocal + 2);
                            while (map.Iterate(out var failed, out var empty))
                            {
                                // Skips failed slots and environments already hit by an earlier
                                // effect this update.
                                if (failed || processedEnvironmentsCache.Contains(map.GetCurrentEntitySingle()))
                                {
                                    continue;
                                }

                                // A default entity marks an empty slot in the map.
                                if (!(map.GetCurrentEntitySingle() == default))
                                {
                                    var environmentEntity = map.GetCurrentEntitySingle();
                                    var pos = Translations[environmentEntity].Value;
                                    if (UtilityMethods.IsInCircle(pos.xz, groundPos, healRadiusLocal))
                                    {
                                        // Environments pass isUnitOrTree true, so they can be
                                        // launched along the explosion vector scaled by the death
                                        // ray factor.
                                        CastSpellEffect(environmentEntity, true, false, spellEffect.SpellType,
                                            groundPos, damageAttenuation, healRadiusLocal, pos.xz,
                                            GetExplosionVector(environmentEntity, healRadiusLocal + 2, groundPos,
                                                verticalObjectOffsetForExplosion, explosionForceAccelerator, gravity,
                                                anglesRange, ref Translations) * modifier, ref rng,
                                            spellValue,
                                            gameStateArchetypesStorage, false, afterExplosionDelay,
                                            changeRequestArchetype,
                                            ref processedDestroyCache, ref buffer, ref processedHealth,
                                            ref berserkSkillData, ref skillsUtility,
                                            processedForThisSpellTargets, spellEffect.chainExplode);

                                        // A hit tree clears all three forest flags from its global
                                        // map cell, so the whole cell stops counting as forest,
                                        // even if other trees stand in it.
                                        if (HasComponent<Components.Tree>(environmentEntity))
                                        {
                                            var forestPos = Translations[environmentEntity].Value;
                                            var index = GetIndex(cellSize, fullMapCellSize,
                                                fullMapCellSizeHalf,
                                                fullMapCellSizeSquared, forestPos);
                                            // GetIndex returns -1 for positions off the map, and
                                            // those trees leave the map untouched.
                                            if (index >= 0 &&
                                                (UtilityMethods.IsAllBitSet(fullCellMap[index],
                                                    GlobalMapCellFlags.SingleTree) ||
                                                UtilityMethods.IsAllBitSet(fullCellMap[index],
                                                    GlobalMapCellFlags.HardForest) ||
                                                UtilityMethods.IsAllBitSet(fullCellMap[index],
                                                    GlobalMapCellFlags.LightForest)))
                                            {
                                                var list = fullCellMap[index];
                                                UtilityMethods.UnsetBit(ref list, GlobalMapCellFlags.SingleTree);
                                                UtilityMethods.UnsetBit(ref list, GlobalMapCellFlags.HardForest);
                                                UtilityMethods.UnsetBit(ref list, GlobalMapCellFlags.LightForest);
                                                fullCellMap[index] = list;
                                            }
                                        }

                                        // Recording the hit stops later effects this update from
                                        // repeating it, and it queues a minimap update next
                                        // update.
                                        processedEnvironmentsCache.Add(environmentEntity);
                                    }
                                }
                            }
                        }

                        // Every spell type, Heal included, reaches this unit pass over the unit
                        // grid cells covered by the same bound.
                        var lowerBoundRet2 = unitSpace.WorldToLocalBound(bound);
                        var uniformBoundRet2 = new UniformBound(lowerBoundRet2);
                    
                        // A fresh marker per effect makes a unit that is listed in several cells
                        // count once.
                        var unitProcessedMarksArray = new NativeIndexedMarker(unitCacheCapacity, Allocator.Temp);


                        for (var j = 0; j < uniformBoundRet2.Length; j++)
                        {
                            var calcPos = uniformBoundRet2.Get(j);
                            var inSpace = unitSpace.IsInSpace(calcPos);

                            if (inSpace)
                            {
                                var index = unitSpace.LocalToIndex(calcPos);
                                var list = unitUniformLayout.AsNativeArray(index);
                                for (var i = 0; i < list.Length; i++)
                                {
                                    var unitIndex = list[i];

                                    if (unitProcessedMarksArray.CompareExchangeMark(unitIndex, 1, 0) == 0)
                                    {
                                        var unit = unitCache[unitIndex];
                                    
                                        // The effect's source entity, when set, is never hit by
                                        // its own spell.
                                        if (spellEffect.sourceReference != Entity.Null &&
                                            spellEffect.sourceReference == unit) continue;
                                        
                                        var unitPos = Translations[unit].Value;
                                        var unitSize = UnitSizes[unit];
                                        var unitRadius = unitSize.value.Value.radius;

                                        // The radius grows by the unit's diameter so a unit whose
                                        // body overlaps the area counts; for example, radius 5 and
                                        // unit radius 0.5 test against 6. The same enlarged radius
                                        // is passed on for attenuation and the launch vector.
                                        if (UtilityMethods.IsInCircle(unitPos.xz, groundPos,
                                            healRadiusLocal + 2 * unitRadius))
                                        {
                                            // Heal never casts on enemies; damaging spells affect
                                            // every unit in range.
                                            if (spellEffect.SpellType != SpellType.Heal ||
                                                !HasComponent<Components.Enemy>(unit))
                                            {
                                                // A DeathRay-eligible unit takes the explosion
                                                // values. Other units of this spell keep the
                                                // spell's own values.
                                                var unitSpellValue = spellValue;
                                                var unitDamageAttenuation = damageAttenuation;
                                                if (spellEffect.SpellType == SpellType.DeathRay && 
                                                    !HasComponent<Exploded>(unit) &&
                                                    !skillsUtility.HasEnabledSkill(unit, UnitSkillType.KnockdownImmunity))
                                                {
                                                    unitSpellValue = deathRayExplosionDamage;
                                                    unitDamageAttenuation = deathRayExplosionDamageAttenuationCoefficient;
                                                }
                                                
                                                // isInFly comes from ExplodedInFly, so a unit
                                                // already in the air is not launched again. The
                                                // Unemployed flag makes the cast request a
                                                // population game state update.
                                                CastSpellEffect(unit, true, 
                                                    HasComponent<ExplodedInFly>(unit), spellEffect.SpellType,
                                                    groundPos, unitDamageAttenuation,
                                                    healRadiusLocal + 2 * unitRadius, unitPos.xz,
                                                    GetExplosionVector(unit, healRadiusLocal + 2 * unitRadius,
                                                        groundPos,
                                                        verticalObjectOffsetForExplosion, explosionForceAccelerator,
                                                        gravity, anglesRange, ref Translations) * modifier,
                                                    ref rng, unitSpellValue,
                                                    gameStateArchetypesStorage,
                                                    HasComponent<Unemployed>(unit),
                                                    afterExplosionDelay, changeRequestArchetype,
                                                    ref processedDestroyCache, ref buffer,
                                                    ref processedHealth, ref berserkSkillData, ref skillsUtility,
                                                    processedForThisSpellTargets,
                                                    spellEffect.chainExplode);
                                            }
                                        
                                            // Friendly units hit by Heal also receive a
                                            // MagicRegeneration with the configured value and the
                                            // shared end time.
                                            if (spellEffect.SpellType == SpellType.Heal &&
                                                !HasComponent<Components.Enemy>(unit))
                                            {
                                                buffer.AddComponent(unit, new MagicRegeneration()
                                                {
                                                    regenerationValue = regenerationValue,
                                                    magicRegenerationEndTime = regenerationEndTime
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The destroy buffer removes the effect after this single pass, so each
                        // spell effect applies exactly once.
                        destroyBuffer.DestroyEntity(e);
                    }
                ).Schedule(Dependency);
            
            // Registering these lets other systems using the global map, skills container or unit
            // cache wait for this job.
            SharedNativeContainersUtility.AddWriteDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(this, Dependency);
            SharedNativeContainersUtility.AddReadDependency<Components.SingletonComponents.SkillsContainerSingleton>(this, Dependency);
            SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.UnitCacheSingleton>(this, Dependency);
        }

        /// <summary>
        /// Builds the launch velocity for an exploded entity. The direction points from the ground
        /// point to the entity, with y replaced by the configured vertical offset, and is scaled by
        /// the accelerator. The launch angle is interpolated between anglesRange.y and
        /// anglesRange.x percent of PI as distance/radius goes from 0 to 1. For example, with (20,
        /// 40) and a ratio of 0.5, lerp(0.4, 0.2, 0.5) gives 0.3π.
        /// </summary>
        private static float3 GetExplosionVector(Entity e, float radius, float2 groundPos,
            float verticalObjectOffsetForExplosion, float explosionForceAccelerator, float gravity,
            float2 anglesRange, ref ComponentDataFromEntity<Translation> translations)
        {
            var ePos = translations[e].Value;
            // Fixing y to the offset gives objects lying on the ground an upward component in the
            // direction.
            ePos.y = verticalObjectOffsetForExplosion;
            var velocity = ePos - new float3(groundPos.x, 0, groundPos.y);

            var acceleratedVelocity = velocity * explosionForceAccelerator;

            var distance = math.length(acceleratedVelocity);

            var normalizedVelocity = math.normalizesafe(acceleratedVelocity);
            // A point one unit along the launch direction, whose height difference from the entity
            // feeds the speed formula below.
            var initialUnitPos = translations[e].Value + normalizedVelocity;

            var anglePhi = math.PI *
                           math.lerp(anglesRange.y * 0.01f, anglesRange.x * 0.01f, math.saturate(distance / radius));

            // The initial speed comes from projectile range under gravity at the chosen angle,
            // using the accelerated distance as the range.
            var aDelimExpression = distance * -gravity;
            var cDominantExpression = 2 * aDelimExpression * math.tan(anglePhi) +
                                      2 * -gravity * (translations[e].Value.y - initialUnitPos.y);

            var v0Expression = aDelimExpression / (math.cos(anglePhi) * math.sqrt(cDominantExpression));

            // A negative value under the square root has no real speed, so the speed falls back to
            // 1.
            if (cDominantExpression < 0)
            {
                v0Expression = 1f;
            }

            var direction = math.normalizesafe(normalizedVelocity);
            // Tilts the horizontal direction upward by the launch angle around the axis
            // perpendicular to it and world up, then scales it by the speed.
            var returnVct = math.mul(quaternion.AxisAngle(math.cross(direction, math.up()), anglePhi), direction) *
                            v0Expression;

            return returnVct;
        }

        /// <summary>
        /// Applies one hit to one entity through the command buffer. Meteorite and death ray either
        /// trigger a brander explosion or deal attenuated damage and possibly launch the target;
        /// heal adds health. Each entity is handled at most once per spell effect.
        /// </summary>
        private static void CastSpellEffect(Entity entity, bool isUnitOrTree, bool isInFly, SpellType spellType,
            float2 groundPos,
            float damageAttenuation, float spellRadius, float2 targetPosition, float3 shootingVector,
            ref Unity.Mathematics.Random random, float spellValue,
            GameStateArchetypesStorage gameStateArchetypesStorage, bool isUnemployed, float afterExplosionDelay,
            EntityArchetype changeRequestArchetype, ref NativeParallelHashSet<Entity> processedDestroyCache,
            ref EntityCommandBuffer buffer,
            ref ComponentDataFromEntity<Health> health, ref ComponentDataFromEntity<BerserkSkillData> berserkSkillData, 
            ref SkillsUtility skillsUtility,
            NativeParallelHashSet<Entity> processedForThisSpellTargets, bool chainExplode)
        {
            // The first pass that reaches an entity wins; later passes for the same effect return
            // here.
            if (processedForThisSpellTargets.Contains(entity)) return;
            processedForThisSpellTargets.Add(entity);
            
            if (spellType is SpellType.Meteorite or SpellType.DeathRay)
            {
                // A chain-exploding spell turns a brander that has not been launched this update
                // into a delayed brander explosion. The method then returns, so that entity takes
                // no damage or launch from this spell.
                if (!processedDestroyCache.Contains(entity) & chainExplode && 
                    skillsUtility.HasEnabledSkill(entity, UnitSkillType.BranderExplosion))
                {
                    var branderExplodeSkillData = new BranderExplodeSkillData()
                    {
                        cooldownTimeLeft = 0.2f,
                    };
                    buffer.AddComponent<BranderExplodeSkillData>(entity, branderExplodeSkillData);
                    return;
                }
                
                if (health.HasComponent(entity))
                {
                    var newEntity1 = buffer.CreateEntity(changeRequestArchetype);

                    // An active berserk multiplies incoming damage before attenuation is applied.
                    if (berserkSkillData.HasComponent(entity))
                    {
                        var berserkSkill = berserkSkillData[entity];
                        if (berserkSkill.IsInActiveState())
                        {
                            skillsUtility.GetSkillData(entity, out BerserkSkill data);
                            spellValue *= data.takenDamageMultiplier;
                        }
                    }

                    // Units with MagicalShell take no damage from meteorite or death ray, but can
                    // still be launched below.
                    if (!skillsUtility.HasEnabledSkill(entity, UnitSkillType.MagicalShell))
                    {
                        // Damage is attenuated by squared distance against the squared radius,
                        // using the chosen attenuation coefficient.
                        spellValue = UtilityMethods.GetDamageWithAttenuation(math.distancesq(groundPos, targetPosition),
                            spellValue, spellRadius * spellRadius, damageAttenuation);
                        
                        // Damage is sent as a negative health change; a zero result sets no
                        // request value.
                        if (spellValue != 0)
                        {
                            buffer.SetComponent(newEntity1,
                                HealthChangeRequest.ApplyWithoutSource(-spellValue, entity,
                                    HealthRequestFlags.None));
                        }
                    }
                }

                // Launching needs a unit or tree that is not already in flight and has no
                // knockdown immunity. The delay varies by ±2 around the configured value and the
                // rotation is random from 0 to 360 on each axis.
                if (!isInFly && isUnitOrTree &&
                    !skillsUtility.HasEnabledSkill(entity, UnitSkillType.KnockdownImmunity))
                {
                    buffer.AddComponent(entity, new Exploded()
                    {
                        Velocity = shootingVector,
                        Delay = afterExplosionDelay + random.NextFloat(-2, 2),
                        Rotation = random.NextFloat3(float3.zero, new float3(360f)),
                    });
                    buffer.AddComponent<ExplodedInFly>(entity);
                    // Marking the launch here stops a brander trigger on this entity later in the
                    // same update.
                    processedDestroyCache.Add(entity);
                }

                // Hitting an unemployed unit requests a population game state update.
                if (isUnemployed)
                {
                    gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.Population);
                }
            }
            else if (spellType is SpellType.Heal)
            {
                // Heal adds the flat positive value without attenuation, and only for units or
                // trees that have health.
                if (isUnitOrTree && health.HasComponent(entity))
                {
                    var newEntity1 = buffer.CreateEntity(changeRequestArchetype);

                    buffer.SetComponent(newEntity1,
                        HealthChangeRequest.ApplyWithoutSource(spellValue, entity, HealthRequestFlags.None));
                }
            }
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Releases the persistent containers created in OnCreateSimulation and OnStartRunning;
            // the IsCreated checks guard against disposing a set that was never allocated.
            _environmentsSpatialMap.SafeDispose();

            _spatialMapUtilityData.SafeDispose();

            if (_processedEnvironmentsCache.IsCreated)
            {
                _processedEnvironmentsCache.Dispose();
            }

            if (_processedDestroyCache.IsCreated)
            {
                _processedDestroyCache.Dispose();
            }
            
            if (_processedForThisSpellTargets.IsCreated)
            {
                _processedForThisSpellTargets.Dispose();
            }
        }
    }
}
