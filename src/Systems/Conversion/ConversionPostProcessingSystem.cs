/*
 * Finishes converted entities after GameObject conversion. If the default settings singleton
 * exists, it first sets each camera's antialiasing from it. It then fixes building rotation and
 * highlight marker render bounds. Next it collects every converted object whose primary entity has
 * an ObjectId, maps those ids to entities in a persistent singleton, and uses that map to link
 * prefabs to each other and to queue a scene load. Last, it gathers skill configs from prefabs
 * that have an ObjectId, registers their skills under the unit id, adds components for
 * default-enabled skills and stores the filled container as a shared singleton.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using static Utility.SkillsUtility;

namespace Systems.Conversion
{
    /// <summary>
    /// WARNING: Order is IMPORTANT 
    /// </summary>
    [UpdateInGroup(typeof(GameObjectAfterConversionGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.Editor | WorldSystemFilterFlags.HybridGameObjectConversion)]
    public class ConversionPostProcessingSystem : GameObjectConversionSystem
    {
        [Attributes.ExcludeFromDocs]
        protected override void OnUpdate()
        {
            // Cameras are only changed when the settings singleton exists; otherwise each camera
            // keeps the antialiasing already set on its URP camera data.
            if (HasSingleton<Components.SingletonComponents.DefaultSettingsSingleton>())
            {
                // The mode is read once, before the loop, so every camera gets the same value.
                var antialiasingMode = this.GetSingleton<Components.SingletonComponents.DefaultSettingsSingleton>().сommonConfiguration.mainSettings.data.videoSettings.qualityData.antialiasingMode;
                Entities.ForEach((Camera camera, UniversalAdditionalCameraData additionalData) =>
                {
                    // Only the FXAA option maps to URP's fast approximate mode; every other option
                    // value turns antialiasing off.
                    additionalData.antialiasing = antialiasingMode == Options.Options.AntialiasingMode.FXAA ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None;
                });
            }

            Entities.ForEach((Components.BuildingProxy data) =>
            {
                // Every building prefab's primary entity gets the third entry of the shared
                // rotation table, replacing the rotation produced by conversion.
                DstEntityManager.SetComponentData(GetPrimaryEntity(data.gameObject), new Rotation() { Value = Utility.Constants.Rotations[2] });
            });

            Entities.ForEach((Components.HighlightMarkerProxy data) =>
            {
                // Extents are half-sizes, so the marker's bounds become a box 2 wide, 100 tall and
                // 2 deep, centred on the entity origin, whatever its mesh bounds were.
                DstEntityManager.SetComponentData(GetPrimaryEntity(data.gameObject),
                    new RenderBounds() { Value = new Unity.Mathematics.AABB() { Extents = new Unity.Mathematics.float3(1.0f, 50.0f, 1.0f), Center = Unity.Mathematics.float3.zero } });
            });

            // Any converted Transform whose primary entity already carries an ObjectId counts as a
            // prefab for the id map; objects without one are ignored.
            List<Entity> entities = new List<Entity>();
            // Prefabs
            Entities.ForEach((Transform obj) =>
            {
                if (DstEntityManager.HasComponent<Components.RawComponents.ObjectId>(GetPrimaryEntity(obj.gameObject)))
                {
                    entities.Add(GetPrimaryEntity(obj.gameObject));
                }
            });
            // Prefabs are processed before skills. If no ObjectId entity was found,
            // ProcessAllEntities returns before creating the map singleton or the scene load
            // request.
            ProcessAllEntities(entities);

            List<Components.Skills.SkillsProxy> skills = new List<Components.Skills.SkillsProxy>();
            // All skills for units
            Entities.ForEach((Components.Skills.SkillsProxy skillsData) =>
            {
                var go = skillsData.gameObject;
                // ProcessAllSkills reads the ObjectId to key each unit's skills, so a config on a
                // GameObject without one is logged and left out.
                if (!DstEntityManager.HasComponent<Components.RawComponents.ObjectId>(GetPrimaryEntity(go)))
                {
                    Debug.LogError($"Skills config on wrong prefab {skillsData.gameObject.name}! No object ID found!", go);
                    return;
                }
                skills.Add(skillsData);
            });
            ProcessAllSkills(skills);
        }

        /// <summary>
        /// Walks every UnitSkillType value for each config. Skills whose bits are set in
        /// allSkillsForUnit are registered with their config data under the unit's ObjectId.
        /// Runtime components are added for skills set in enabledByDefault.
        /// </summary>
        void ProcessAllSkills(List<Components.Skills.SkillsProxy> skills)
        {
            // An empty list returns before a container is initialized, so no
            // SkillsContainerSingleton is created in that case.
            if (skills.Count <= Utility.Constants.DecimalZero)
            {
                return;
            }
            Utility.SkillsContainer skillsContainer = Utility.SkillsContainer.Initialize(this);
            // GetValues yields every declared member, including None, so the switch below must
            // have a case for each one or it throws.
            var values = (Utility.EnumsStorage.UnitSkillType[])Enum.GetValues(typeof(Utility.EnumsStorage.UnitSkillType));

            ConversionPostProcessingSystem system = this;
            foreach (var skillData in skills)
            {
                Entity skillEntity = GetPrimaryEntity(skillData.gameObject);
                // The unit id comes from the same primary entity as skillEntity; the collection
                // step in OnUpdate only keeps configs whose entity has an ObjectId.
                int unitObjectId = DstEntityManager.GetComponentData<Components.RawComponents.ObjectId>(GetPrimaryEntity(skillData.gameObject)).value;
                for (int i = Utility.Constants.DecimalZero; i < values.Length; i++)
                {
                    // None is excluded explicitly so it never counts as enabled. This flag is not
                    // checked against allSkillsForUnit, so the component step at the end of the
                    // loop follows enabledByDefault alone.
                    bool skillIsEnabledByDefault = values[i] != Utility.EnumsStorage.UnitSkillType.None && Utility.UtilityMethods.IsAllBitSet(skillData.enabledByDefault, values[i]);
                    // Each case registers its skill only when all of its bits are set in the
                    // unit's allSkillsForUnit, and passes the matching data block from the config.
                    switch (values[i])
                    {
                        case Utility.EnumsStorage.UnitSkillType.Splash:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.splash, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Critical:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.criticalHit, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Dodge:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.dodge, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.ArrowsProtection:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.arrowProtection, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.MagicalShell:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.magicalShell, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.KnockdownImmunity:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                // KnockdownImmunity has no data block, so it is registered by its
                                // type alone.
                                skillsContainer.AddSkillInitialWithoutData(system, unitObjectId, Utility.EnumsStorage.UnitSkillType.KnockdownImmunity, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Berserk:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                Components.Skills.BerserkSkill berserkSkill = skillData.berserk;
                                // The multiplier is registered as its reciprocal, so a configured
                                // 2 is stored as 0.5 and 0.8 as 1.25.
                                berserkSkill.attackSpeedMultiplier = 1 / berserkSkill.attackSpeedMultiplier;
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, berserkSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Heal:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.healer, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.MassHeal:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.massHeal, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.CavalryAttack:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.cavalry, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.BranderExplosion:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.branderExplode, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Rage:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                Components.Skills.RageSkill rageSkill = skillData.rage;
                                // As with Berserk, the attack speed multiplier is registered as
                                // its reciprocal.
                                rageSkill.attackSpeedMultiplier = 1 / rageSkill.attackSpeedMultiplier;
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, rageSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.LastStand:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                Components.Skills.LastStandSkill lastStand = skillData.lastStand;
                                // The same reciprocal conversion applies to the last stand
                                // multiplier.
                                lastStand.attackSpeedMultiplier = 1 / lastStand.attackSpeedMultiplier;
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, lastStand, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.SpearmanBonus:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.spearman, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Speeds:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.speeds, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.HorseDose:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.horseDoseSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.HealthRegen:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.healthRegenSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.ExplosiveArrows:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.explosiveArrowsSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Summon:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.summonSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.EnemyResurrection:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.enemyResurrectionSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.PlayerResurrection:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.playerResurrectionSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Kamikaze:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.kamikazeSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.MeteorCast:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.meteorCastSkill, skillIsEnabledByDefault);
                            }
                            break;
                        case Utility.EnumsStorage.UnitSkillType.Cocoon:
                            if (Utility.UtilityMethods.IsAllBitSet(skillData.allSkillsForUnit, values[i]))
                            {
                                skillsContainer.AddSkillInitialWithData(system, unitObjectId, skillData.cocoonSkill, skillIsEnabledByDefault);
                            }
                            break;
                        // A member with no case here throws and stops conversion of all remaining
                        // skills; None, listed after default, is the only member skipped without
                        // registering anything.
                        default:
                            throw new NotImplementedException($"Skill type {values[i]} not implemented!");
                        case Utility.EnumsStorage.UnitSkillType.None:
                            break;
                    }
                    if (skillIsEnabledByDefault)
                    {
                        // The components come from AddComponentsForSkill, imported statically from
                        // SkillsUtility, and are added to the prefab's primary entity, not to the
                        // container.
                        AddComponentsForSkill(values[i], skillEntity, DstEntityManager);
                    }
                }
            }
            // The container is stored only after every config is processed, as a
            // SkillsContainerSingleton in the destination world.
            Utility.SharedNativeContainersUtility.CreateSharedContainer<Utility.SkillsContainer, Components.SingletonComponents.SkillsContainerSingleton>(DstEntityManager, skillsContainer);
        }

        /// <summary>
        /// Builds the ObjectId-to-prefab map and applies the links between prefabs that depend on
        /// it. Every id looked up in the map below must belong to a collected prefab. The map is
        /// stored on its singleton entity only at the end.
        /// </summary>
        void ProcessAllEntities(List<Entity> entities)
        {
            if (entities.Count <= Utility.Constants.DecimalZero)
            {
                return;
            }
            // Prefabs cache
            var prefabsSingletonEntity = DstEntityManager.CreateEntity(typeof(Components.SingletonComponents.PrefabsMapSingleton));
            // The map is sized to the prefab count and uses the Persistent allocator, so it
            // outlives this conversion pass and is not disposed here.
            Components.SingletonComponents.PrefabsMapSingleton prefabsSingleton = new Components.SingletonComponents.PrefabsMapSingleton() { prefabsMap = new Unity.Collections.NativeParallelHashMap<int, Entity>(entities.Count, Unity.Collections.Allocator.Persistent) };

            foreach (var entity in entities)
            {
                // When ObjectIds repeat, the first entity in collection order keeps the id and
                // later ones are left out of the map.
                if(!prefabsSingleton.prefabsMap.ContainsKey(DstEntityManager.GetComponentData<Components.RawComponents.ObjectId>(entity).value))
                    prefabsSingleton.prefabsMap.Add(DstEntityManager.GetComponentData<Components.RawComponents.ObjectId>(entity).value, entity);
            }

            // Process overrides
            var commonConfig = Utility.ManualQueryCache.GetOrCacheQuery(DstEntityManager, new ComponentType[] { typeof(Components.SingletonComponents.DefaultSettingsSingleton) }).GetSingleton<Components.SingletonComponents.DefaultSettingsSingleton>();
            // Special units come from the sandbox part of the common configuration read through
            // the cached query.
            ScriptableObjectDefinitions.ConfigOverrides.SandboxGlobalConfig globalConfig = commonConfig.сommonConfiguration.globalSandboxConfig;
            for (int i = 0; i < globalConfig.specialUnitsList.Length; i++)
            {
                int unitObjectId = globalConfig.specialUnitsList[i];
                // Zero or negative entries are skipped; each positive id tags its prefab with
                // SpecialUnitTag.
                if (unitObjectId > 0)
                {
                    DstEntityManager.AddComponent<Components.SpecialUnitTag>(prefabsSingleton.prefabsMap[unitObjectId]);
                }
            }

            foreach (var entity in entities)
            {
                if (DstEntityManager.HasComponent<Components.NextLevelBase>(entity))
                {
                    // The next-level prefab gets a PreviousLevel that points back to this prefab's
                    // id; if several prefabs lead to the same target, only the first one processed
                    // is recorded.
                    Entity nextLevelPrefab = prefabsSingleton.prefabsMap[DstEntityManager.GetComponentData<Components.NextLevelBase>(entity).value.Value.objectId];
                    if (!DstEntityManager.HasComponent<Components.RawComponents.PreviousLevel>(nextLevelPrefab))
                    {
                        DstEntityManager.AddComponentData(nextLevelPrefab, new Components.RawComponents.PreviousLevel() { objectId = DstEntityManager.GetComponentData<Components.RawComponents.ObjectId>(entity).value });
                    }
                }
                if (DstEntityManager.HasComponent<Components.UnitBase>(entity))
                {
                    var unitBase = DstEntityManager.GetComponentData<Components.UnitBase>(entity);
                    // Power levels above 37 only log an error; conversion continues with the value
                    // unchanged.
                    if (unitBase.value.Value.powerLevel > 37)
                    {
                        Debug.LogError("New Power Level higher than 37 introduced! Double check ranges for Attack Search priority maps!");
                    }
                }
                if (DstEntityManager.HasComponent<Components.CursedGroundSpreader>(entity))
                {
                    // Only spreaders that are not buildings are copied, and only when
                    // spreadBuilding is positive; the building prefab with that id then receives
                    // the same spreader data.
                    if (!DstEntityManager.HasComponent<Components.BuildingBase>(entity))
                    {
                        var spreader = DstEntityManager.GetComponentData<Components.CursedGroundSpreader>(entity);
                        if (spreader.Value.Value.spreadBuilding > 0)
                        {
                            Entity building = prefabsSingleton.prefabsMap[spreader.Value.Value.spreadBuilding];
                            DstEntityManager.AddComponentData(building, spreader);
                        }
                    }
                }
            }
            // Until this call the singleton entity holds default data; the map filled above is
            // stored into it here.
            DstEntityManager.SetComponentData(prefabsSingletonEntity, prefabsSingleton);

            // Created only when prefabs exist, this entity requests scene index 1 in Single mode,
            // which replaces the scenes already loaded.
            var initialEntity = DstEntityManager.CreateEntity(typeof(Components.RawComponents.LoadSceneData));
            DstEntityManager.SetComponentData(initialEntity, new Components.RawComponents.LoadSceneData()
            {
                sceneIndex = 1,
                sceneLoadMode = UnityEngine.SceneManagement.LoadSceneMode.Single
            });
        }
    }
}
