/*
 * Rebuilds farm fields and units from loaded save data as ECS entities, wiring each one to
 * buildings and other entities through the shared `mapping` from saved reference ids to live
 * entities. LoadFarmFields creates each field from `_prefabsMap`, places it, and cross-links it
 * with the farm building already present in `mapping`. LoadUnits runs in two passes. The first
 * pass instantiates the kept units and registers them in `mapping`. The second pass restores
 * components, so a reference from one unit to another resolves no matter where either sits in the
 * saved list. `loadedSaveVersion` decides which saved fields are read at all, and
 * `saveVersionDiff` drives health patching. Buildings and other referenced entities must be in
 * `mapping` before these methods run.
 */
using System;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Components.Skills;
using Components.SystemStateComponents;
using Door407.Integrations.Runtime;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using UI.HelpersStorage;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Random = UnityEngine.Random;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Fields are only attached to existing entities: the parent farm must already be in
        /// `mapping` under `parentReferenceId`, and the fields themselves are never added to
        /// `mapping`.
        /// </summary>
        private void LoadFarmFields(NativeParallelHashMap<int, Entity> mapping)
        {
            for (var i = 0; i < _loadData.LoadedData.farms.Length; i++)
            {
                var farmFieldData = _loadData.LoadedData.farms[i];
                // `objectId` selects which entity in `_prefabsMap` is instantiated, so every saved
                // id must have an entry there.
                var farmField = EntityManager.Instantiate(_prefabsMap[farmFieldData.objectId]);
                var parentBuilding = mapping[farmFieldData.parentReferenceId];

                EntityManager.SetComponentData(farmField, new Translation() { Value = farmFieldData.position.ToF3() });
                // The saved rotation goes straight into the quaternion constructor, with no
                // Euler-angle conversion.
                EntityManager.SetComponentData(farmField, new Rotation() { Value = new quaternion(farmFieldData.rotation) });
                // The field points at its farm here, and the farm points back at its fields
                // through the buffer filled below, so the link runs both ways.
                EntityManager.SetComponentData(farmField, new FarmField() { farm = parentBuilding });

                // The buffer is created when a building receives its first field and appended to
                // afterwards, so a building with no saved fields never gets one.
                if (EntityManager.HasComponent<FarmFieldElement>(parentBuilding))
                {
                    var farmBuffer = EntityManager.GetBuffer<FarmFieldElement>(parentBuilding);
                    farmBuffer.Add(new FarmFieldElement() { farmField = farmField });
                }
                else
                {
                    var farmBuffer = EntityManager.AddBuffer<FarmFieldElement>(parentBuilding);
                    farmBuffer.Add(new FarmFieldElement() { farmField = farmField });
                }
            }
        }

        /// <summary>
        /// `mapping` receives every created unit and is read for all cross-references.
        /// `saveVersionDiff` feeds health patching and the research trigger, and
        /// `loadedSaveVersion` gates which saved fields are trusted. `alwaysEnableDamagedBars` is
        /// only passed on to ProcessHealthWithPatch.
        /// </summary>
        private void LoadUnits(NativeParallelHashMap<int, Entity> mapping, int saveVersionDiff, int loadedSaveVersion, int currentSaveVersion, bool alwaysEnableDamagedBars)
        {
            // The two lists are filled in step, so `loadedUnitsData[i]` always describes
            // `createdUnits[i]` in the second pass; both use Temp allocation for this call only.
            NativeList<UnitSaveData> loadedUnitsData = new NativeList<UnitSaveData>(Allocator.Temp);
            NativeList<Entity> createdUnits = new NativeList<Entity>(Allocator.Temp);

            // A single command wrapper is shared by every UI indicator added in this method:
            // hungry, cold and undead spreader.
            EntityManagerCommands addUiIndicator = new EntityManagerCommands(EntityManager);

            for (int i = 0; i < _loadData.LoadedData.units.Length; i++)
            {
                var unitData = _loadData.LoadedData.units[i];
                // Saves older than version 4 do not restore the wave-disabled state, so for them
                // any unit whose `waveUnitDisabled.direction` has a nonzero component is dropped
                // entirely; from version 4 every unit is kept. For example, in a version 3 save a
                // direction of (0,0,1) is skipped and (0,0,0) is loaded.
                if (loadedSaveVersion >= 4 || !math.any(unitData.waveUnitDisabled.direction != 0))
                {
                    var loadedUnit = EntityManager.Instantiate(_prefabsMap[unitData.objectId]);
                    // Registering every unit before any component is restored is what lets the
                    // later target, pinata, loitering and conversion references find units that
                    // appear later in the saved list.
                    mapping.Add(unitData.referenceId, loadedUnit);
                    loadedUnitsData.Add(unitData);
                    createdUnits.Add(loadedUnit);
                }
            }

            // Layer constants are built once and reused for every unit that sits on a ship place.
            var layersConstantsData = LayersConstantsUtility.Init();

            for (int i = 0; i < loadedUnitsData.Length; i++)
            {
                var unitData = loadedUnitsData[i];
                var unit = createdUnits[i];
                // A unit becomes a Citizen only when it is not an enemy and its `summoned` value
                // is exactly -999, the same value that is passed to Summoned.SummonWithTimer
                // below.
                if (!unitData.isEnemy && unitData.summoned == -999f)
                {
                    EntityManager.AddComponent<Citizen>(unit);
                }

                // A positive `parentReferenceId` links the unit to its home building twice:
                // ParentBuildingState on the unit and a Housemate entry on the building. Units
                // without a home still get ParentBuildingState set to Entity.Null, so every loaded
                // unit carries the component.
                if (unitData.parentReferenceId > 0)
                {
                    var parentBuilding = mapping[unitData.parentReferenceId];
                    EntityManager.AddComponentData(unit, new ParentBuildingState() { value = mapping[unitData.parentReferenceId] });

                    DynamicBuffer<Housemate> houseBuffer;
                    // As with farm fields, the Housemate buffer is created for a building's first
                    // resident and appended to for the following ones.
                    if (!EntityManager.HasComponent<Housemate>(parentBuilding))
                    {
                        houseBuffer = EntityManager.AddBuffer<Housemate>(parentBuilding);
                    }
                    else
                    {
                        houseBuffer = EntityManager.GetBuffer<Housemate>(parentBuilding);
                    }

                    houseBuffer.Add(new Housemate() { citizen = unit });
                }
                else
                {
                    EntityManager.AddComponentData(unit, new ParentBuildingState() { value = Entity.Null });
                }

                // A negative `animationState` means no animation was saved, and the instantiated
                // values are left as they are.
                if (unitData.animationState > -1)
                {
                    EntityManager.SetComponentData(unit, new MmAnimationPropertyType { Value = unitData.animationState });
                    EntityManager.SetComponentData(unit, new MmAnimationPropertyTime { Value = unitData.animationTime });
                    // The saved bool is stored in the animation property as the integer 1 or 0.
                    EntityManager.SetComponentData(unit, new MmAnimationPropertyLoop { Value = unitData.animationLoop ? 1 : 0 });
                }

                // The saved exploded component is added whole; a Delay of -999 marks it as absent.
                if (unitData.explodedData.Delay != -999f)
                {
                    EntityManager.AddComponentData(unit, unitData.explodedData);
                }

                if (unitData.explodedInFly)
                {
                    EntityManager.AddComponent<ExplodedInFly>(unit);
                }

                // SummonWithTimer turns the single saved float into a Summoned component, and
                // IsNull marks a unit that was not summoned.
                var summoned = Summoned.SummonWithTimer(unitData.summoned);
                if (!summoned.IsNull)
                {
                    EntityManager.AddComponentData(unit, summoned);
                    // A timed summon also gets Progress, which is the saved value divided by the
                    // summon time of the current summon spell, clamped to [0,1]. For example, 3
                    // with a summon time of 10 gives 0.3, and 12 gives 1.
                    if (!summoned.IsPersistent)
                    {
                        EntityManager.AddComponentData(unit, new Progress
                        {
                            Value = math.clamp(unitData.summoned / GameState.CurrentSummonSpellData.summonTime, 0f, 1f)
                        });
                    }
                }

                // The component may already exist on the instantiated entity, so the saved value
                // either overwrites it or is added; -999 means nothing was saved.
                if (unitData.innerMissionEventObjectValue != -999f)
                {
                    if (EntityManager.HasComponent<InnerMissionEventObject>(unit))
                    {
                        EntityManager.SetComponentData(unit, new InnerMissionEventObject() { value = unitData.innerMissionEventObjectValue });
                    }
                    else
                    {
                        EntityManager.AddComponentData(unit, new InnerMissionEventObject() { value = unitData.innerMissionEventObjectValue });
                    }
                }

                // Same overwrite-or-add rule as the component above, with -999 again meaning
                // nothing was saved.
                if (unitData.innerMissionEventObjectAdditionalValue != -999f)
                {
                    if (EntityManager.HasComponent<InnerMissionEventObjectAdditional>(unit))
                    {
                        EntityManager.SetComponentData(unit, new InnerMissionEventObjectAdditional() { value = unitData.innerMissionEventObjectAdditionalValue });
                    }
                    else
                    {
                        EntityManager.AddComponentData(unit, new InnerMissionEventObjectAdditional() { value = unitData.innerMissionEventObjectAdditionalValue });
                    }
                }

                // A unit on a place gets UnitOnTower, which points at the entity referenced by the
                // place's TowerPlaceReference together with the saved place index; the tower
                // entity is used only for its components.
                if (unitData.placeReferenceId > 0)
                {
                    var tower = mapping[unitData.placeReferenceId];
                    var towerEntity = EntityManager.GetComponentData<TowerPlaceReference>(tower).Value;
                    EntityManager.AddComponentData(unit, UnitOnTower.Create(towerEntity, unitData.placeIndex));
                    var towerData = EntityManager.GetComponentData<TowerPlace>(tower);
                    // On ship places the friendly layer is switched with `false` and IsInside is
                    // added.
                    if(towerData.Blob.Value.towerType == PlacesPatternType.Ship)
                    {
                        LayerSwitchRequest.SwitchFriendlyLayer(EntityManager, unit, false, layersConstantsData);
                        EntityManager.AddComponentData(unit, new IsInside());
                    }

                    // Buffer elements are value copies, so the slot is read, changed and written
                    // back into index `placeIndex`; without the write-back the place would not
                    // record its unit.
                    var places = TowerPlacesUtility.GetWritablePlacesBuffer(EntityManager, tower, this);

                    var placeComponent = places[unitData.placeIndex];
                    placeComponent.Place = unitData.position;
                    placeComponent.Unit = unit;
                    places[unitData.placeIndex] = placeComponent;

                    var unitBase = EntityManager.GetComponentData<UnitBase>(unit);
                    var towerViewId = unitBase.value.Value.towerViewObjectId;

                    // A positive `towerViewObjectId` in the unit's blob replaces its RenderMesh
                    // with the mesh of that `_prefabsMap` entry while it is on the place.
                    if (towerViewId > 0)
                    {
                        EntityManager.SetSharedComponentData(unit, EntityManager.GetSharedComponentData<RenderMesh>(_prefabsMap[towerViewId]));
                    }
                }

                // Loitering data is restored from the save only for version 8 and later. Older
                // saves re-anchor the enemy at its saved XZ position and draw a new cooldown from
                // the enemy's delay range.
                if (unitData.isEnemy)
                {
                    if (EntityManager.HasComponent<EnemyLoiteringData>(unit))
                    {
                        if (loadedSaveVersion >= 8)
                        {
                            EntityManager.SetComponentData(unit, new EnemyLoiteringData(unitData.enemyLoiteringData.xy, unitData.enemyLoiteringData.z));
                        }
                        else
                        {
                            // The Enemy component read here already exists on the instantiated
                            // unit; its blob supplies the delay range, and Random.Range with
                            // floats may return either end, so a range of (2,5) gives a value from
                            // 2 to 5.
                            var enemyBase = EntityManager.GetComponentData<Enemy>(unit).value.Value;
                            EntityManager.SetComponentData(unit, new EnemyLoiteringData
                            {
                                loiteringAnchor = unitData.position.xz,
                                loiteringCooldown = Random.Range(enemyBase.loiteringDelayTimeRange.x, enemyBase.loiteringDelayTimeRange.y),
                            });
                        }
                    }

                    EntityManager.AddComponent<Enemy>(unit);


                    if (unitData.hasEnemyPatrol)
                    {
                        // The patrol is rebuilt from waypoint id, current index, cooldown and
                        // whether the patrol loops.
                        var enemyPatrolData = new EnemyPatrolData(unitData.enemyPatrolWaypointId, unitData.enemyPatrolCurrentIndex, unitData.enemyPatrolCooldown, unitData.isCircleEnemyPatrol);
                        EntityManager.AddComponentData(unit, enemyPatrolData);
                    }
                }


                // A negative value means the unit is not hidden in fog; the same value is copied
                // onto any Twitch highlight created at the end.
                if (unitData.hideInFodData >= 0)
                {
                    EntityManager.AddComponentData(unit, new HideUnitInFog { Value = unitData.hideInFodData });
                }

                // A negative `hungryTime` means not hungry; otherwise a Hungry indicator is queued
                // and the saved end time restored.
                if (unitData.hungryTime >= 0)
                {
                    IndicatorsUtility.AddUiIndicator(addUiIndicator, UIIndicatorType.Hungry, unit);
                    EntityManager.AddComponentData(unit, new Hungry()
                    {
                        hungryEndTime = unitData.hungryTime
                    });
                }

                // Cold is read only from version 7. `x` holds the tick, truncated to int, `y` the
                // start time and `z` the death time, and a negative `x` means not cold; for
                // example, x = 2.7 restores tick 2.
                if (loadedSaveVersion >= 7 && unitData.cold.x >= 0)
                {
                    IndicatorsUtility.AddUiIndicator(addUiIndicator, UIIndicatorType.Cold, unit);
                    EntityManager.AddComponentData(unit, new Cold()
                    {
                        tick = (int)unitData.cold.x,
                        startTime = unitData.cold.y,
                        deathTime = unitData.cold.z
                    });
                }

                // A negative `homelessTime` means the unit has a home.
                if(unitData.homelessTime >= 0)
                {
                    EntityManager.AddComponentData(unit, new Homeless()
                    {
                        timeLeft = unitData.homelessTime
                    });
                }

                // The multiplier is applied and written back before ProcessHealthWithPatch runs,
                // so the health patch sees the adjusted maximum; a multiplier of 0 or less keeps
                // the instantiated health.
                if (EntityManager.HasComponent<HealthBase>(unit))
                {
                    var healthData = EntityManager.GetComponentData<HealthBase>(unit);

                    if (unitData.maxHealthMultiplier > 0)
                    {
                        healthData.SetMaxHealthMultiplier(this, unitData.maxHealthMultiplier);
                        EntityManager.SetComponentData(unit, healthData);
                    }

                    // A new command wrapper is created for each unit with health, and saved health
                    // is passed by ref into the patch step.
                    EntityManagerCommands entityManagerCommands = new EntityManagerCommands(EntityManager);
                    ProcessHealthWithPatch(entityManagerCommands, unit, unitData.objectId, saveVersionDiff, ref unitData.health, alwaysEnableDamagedBars);
                    // Any positive version difference, meaning the save is older than the current
                    // format, marks the unit with the research trigger.
                    if(saveVersionDiff >= 1)
                    {
                        EntityManager.AddComponent<HealthResearchOnLoadTrigger>(unit);
                    }
                }

                if(EntityManager.HasComponent<PinataComponent>(unit))
                {
                    // Pinata progress is taken from the save only from version 7 and only with a
                    // positive spawn source, which must resolve through `mapping`; otherwise the
                    // instantiated pinata values stay.
                    if(loadedSaveVersion >= 7 && unitData.pinataSpawnSource > 0)
                    {
                        EntityManager.SetComponentData(unit, new PinataComponent()
                        {
                            gatheredDamageAmount = unitData.gatheredDamageAmount,
                            increaseValues = unitData.pinataIncreaseValues,
                            spawnSource = mapping[unitData.pinataSpawnSource]
                        });
                    }
                }

                // The saved position is applied here regardless of place handling above, where the
                // same position was also stored in the tower slot.
                EntityManager.SetComponentData(unit, new Translation() { Value = unitData.position });
                EntityManager.SetComponentData(unit, new Rotation() { Value = new quaternion(unitData.rotation) });

                // Wave state is read only from version 4, matching the filter in the first pass:
                // wave-disabled units get their saved component and DisableRendering.
                if (loadedSaveVersion >= 4)
                {
                    if (math.any(unitData.waveUnitDisabled.direction != 0))
                    {
                        EntityManager.AddComponentData(unit, unitData.waveUnitDisabled);
                        EntityManager.AddComponentData(unit, new DisableRendering());
                    }

                    // A wave reference is kept only when the wave entity is in `mapping`;
                    // otherwise the unit silently loses its wave link.
                    if (unitData.waveReferenceId != -1 && mapping.ContainsKey(unitData.waveReferenceId))
                    {
                        EntityManager.AddComponentData(unit, new WaveHolderReference()
                        {
                            value = mapping[unitData.waveReferenceId],
                            waveComponentId = unitData.waveComponentId
                        });
                    }
                }

                if (unitData.withFinalWave)
                {
                    EntityManager.AddComponent<WithFinalWave>(unit);
                }

                if (unitData.squadIndexesMask > 0)
                {
                    // The saved mask is cast straight to SquadMarkerType, so each bit keeps its
                    // meaning; 0 or less adds no marker.
                    EntityManager.AddComponentData(unit, new SquadMarker { markerType = (SquadMarkerType)unitData.squadIndexesMask });
                }
                
                if (unitData.unitSearchFilterState != -1)
                {
                    // -1 keeps the instantiated filter; other values are narrowed to byte before
                    // the cast, so only the low 8 bits survive.
                    EntityManager.SetComponentData(unit, new UnitSearchFilterState{ currentFilter = (UnitSearchFilter)(byte)unitData.unitSearchFilterState });
                }

                if(loadedSaveVersion >= 6)
                {
                    // Auto-cast state, per-unit blocked skills and the cooldown between casts
                    // exist only in version 6 and later saves and only overwrite an existing
                    // SkillsData.
                    if (EntityManager.HasComponent<SkillsData>(unit))
                    {
                        var data = EntityManager.GetComponentData<SkillsData>(unit);
                        data.autoCastSkillsState = unitData.autoCastSkillType;
                        data.blockedPerUnitSkills = unitData.blockedPerUnitSkills;
                        data.castBetweenSkillsCooldown = unitData.castBetweenSkillsCooldown;
                        EntityManager.SetComponentData(unit, data);
                    }
                }

                // Each restored order sets a flag here and, in most cases, a matching tag or data
                // component; the combined flags are stored once in UnitFightState after all
                // blocks.
                UnitFightStates unitStates = UnitFightStates.None;

                // `unitStateTags` bits: 1 force move, 2 fight, 4 cast (version 6 and later only),
                // 8 hold. For example, tags = 10 (8|2) restores InFight and InHold.
                if ((unitData.unitStateTags & 1) != 0)
                {
                    unitStates |= UnitFightStates.InForceMove;
                    EntityManager.AddComponent<InForceMove>(unit);
                }

                if ((unitData.unitStateTags & 2) != 0)
                {
                    unitStates |= UnitFightStates.InFight;
                    EntityManager.AddComponent<InFight>(unit);
                }

                if (loadedSaveVersion >= 6 && (unitData.unitStateTags & 4) != 0)
                {
                    unitStates |= UnitFightStates.InCast;
                    EntityManager.AddComponent<InCast>(unit);
                }

                if ((unitData.unitStateTags & 8) != 0)
                {
                    unitStates |= UnitFightStates.InHold;
                    EntityManager.AddComponent<InHold>(unit);
                }

                // -1 means not patrolling, and 1 passes `true` to InPatrol. Version 1 saves take
                // the track index from the way-track record whose referenceId matches the unit,
                // later versions use `inPatrolIndex`, and version 0 restores no patrol.
                if (unitData.inPatrol != -1)
                {
                    var trackIndex = unitData.inPatrolIndex;
                    if (loadedSaveVersion == 1)
                    {
                        var wayTrackData = _loadData.LoadedData.wayTrackSaveData.FirstOrDefault(w => w.referenceId == unitData.referenceId);
                        if (!wayTrackData.Equals(null))
                        {
                            trackIndex = wayTrackData.currentIndex;
                            unitStates |= UnitFightStates.InPatrol;
                            EntityManager.AddComponentData(unit, new InPatrol(unitData.inPatrol == 1, trackIndex));
                        }
                    }
                    else if (loadedSaveVersion > 1)
                    {
                        unitStates |= UnitFightStates.InPatrol;
                        EntityManager.AddComponentData(unit, new InPatrol(unitData.inPatrol == 1, trackIndex));
                    }
                }

                // `targets` packs four reference ids: x force cast, y cast target (both version 6
                // and later), z force attack, w fight target, with -1 meaning none. An id missing
                // from `mapping` still adds the component, with Entity.Null as target.
                if(loadedSaveVersion >= 6 && unitData.targets.x != -1)
                {
                    unitStates |= UnitFightStates.InForceCast;
                    EntityManager.AddComponentData(unit, new InForceCast(mapping.ContainsKey(unitData.targets.x) ? mapping[unitData.targets.x] : Entity.Null, unitData.forceCastSkillType));
                }
                if (loadedSaveVersion >= 6 && unitData.targets.y != -1)
                {
                    unitStates |= UnitFightStates.WithCastTarget;
                    EntityManager.AddComponentData(unit, new CastTarget(mapping.ContainsKey(unitData.targets.y) ? mapping[unitData.targets.y] : Entity.Null, unitData.castTargetSkillType));
                }

                if (unitData.targets.z != -1)
                {
                    unitStates |= UnitFightStates.InForceAttack;
                    EntityManager.AddComponentData(unit, new InForceAttack(mapping.ContainsKey(unitData.targets.z) ? mapping[unitData.targets.z] : Entity.Null));
                }
                if (unitData.targets.w != -1)
                {
                    unitStates |= UnitFightStates.WithFightTarget;
                    EntityManager.AddComponentData(unit, new FightTarget(mapping.ContainsKey(unitData.targets.w) ? mapping[unitData.targets.w] : Entity.Null));
                }

                // The three matrix columns hold the attack-in-move, attack-point and defend
                // positions; an `x` above -999 marks a saved command.
                if (unitData.pointCommands.c0.x > -999f)
                {
                    unitStates |= UnitFightStates.InAttackInMove;
                    EntityManager.AddComponentData(unit, new InAttackInMove(unitData.pointCommands.c0));
                }
                if (unitData.pointCommands.c1.x > -999f)
                {
                    unitStates |= UnitFightStates.InAttackPoint;
                    EntityManager.AddComponentData(unit, new InAttackPoint(unitData.pointCommands.c1));
                }
                // Every unit ends up with InDefend and the InDefend flag: either the saved point
                // and direction or InDefend.Null.
                if (unitData.pointCommands.c2.x > -999f)
                {
                    unitStates |= UnitFightStates.InDefend;
                    EntityManager.AddComponentData(unit, new InDefend(unitData.pointCommands.c2, unitData.inDefendDirection));
                }
                else
                {
                    unitStates |= UnitFightStates.InDefend;
                    EntityManager.AddComponentData(unit, InDefend.Null);
                }

                // A cooldown value of -1 means no attack cooldown was running.
                if (unitData.attackCooldown.value != -1)
                {
                    EntityManager.AddComponentData(unit, unitData.attackCooldown);
                }

                // `castSkillData` restores only the heal skill cooldown, with -1 meaning none.
                if (unitData.castSkillData != -1)
                {
                    EntityManager.AddComponentData(unit, new HealSkillData { cooldownTimeLeft = unitData.castSkillData });
                }

                if (unitData.isZombie)
                {
                    EntityManager.AddComponent<Zombie>(unit);
                }

                if (unitData.detected)
                {
                    EntityManager.AddComponent<Detected>(unit);
                }

                if (unitData.hasUndeadLoitering)
                {
                    // UndeadLoitering is copied from the `_prefabsMap` entry, not the unit, so
                    // data missing on that entity skips the restore. A positive reference id
                    // resolves through `mapping`, otherwise it becomes Entity.Null.
                    if (HasComponent<UndeadLoitering>(_prefabsMap[unitData.objectId]))
                    {
                        var undLoitering = GetComponent<UndeadLoitering>(_prefabsMap[unitData.objectId]);

                        undLoitering.loiteringReference = unitData.undeadLoiteringReferences > 0 ? mapping[unitData.undeadLoiteringReferences] : Entity.Null;
                        undLoitering.loiteringCooldown = unitData.undeadLoiteringCooldown;
                        undLoitering.loiteringRelativeAnchor = unitData.undeadLoiteringRelativeAnchor;
                        EntityManager.SetComponentData(unit, undLoitering);
                    }
                }

                    // The skills container is fetched once per unit and used for the initial skill
                    // data that attack-speed modifiers need.
                    var container = this.GetContainer<SkillsContainer, SkillsContainerSingleton>();


                // Timed skills are saved as x = active time left, y = cooldown left, and a
                // positive cooldown restores the skill. While berserk is active, emission is
                // re-enabled and attack speed is scaled by the reciprocal of its multiplier, so a
                // multiplier of 2 gives 0.5.
                if (unitData.berserkSkillData.y > 0)
                {
                    EntityManager.AddComponentData(unit, new BerserkSkillData
                    {
                        activeTimeLeft = unitData.berserkSkillData.x,
                        cooldownTimeLeft = unitData.berserkSkillData.y,
                    });

                    if (unitData.berserkSkillData.x > 0)
                    {
                        container.GetSkillInitialData(unitData.objectId, out BerserkSkill skillData);

                        EntityManager.AddComponentData(unit, MmAnimationPropertyEmission.Enable());
                        EntityManager.AddComponentData(unit, new MmAnimationPropertyAttackSpeedModifier(1 / skillData.attackSpeedMultiplier));
                    }
                }

                // Same active/cooldown layout as berserk, restored without animation changes.
                if (unitData.horseDoseSkillData.y > 0)
                {
                    EntityManager.AddComponentData(unit, new HorseDoseSkillData
                    {
                        activeTimeLeft = unitData.horseDoseSkillData.x,
                        cooldownTimeLeft = unitData.horseDoseSkillData.y,
                    });
                }

                // Same active/cooldown layout, restored without animation changes.
                if (unitData.speedsSkillData.y > 0)
                {
                    EntityManager.AddComponentData(unit, new SpeedsSkillData
                    {
                        activeTimeLeft = unitData.speedsSkillData.x,
                        cooldownTimeLeft = unitData.speedsSkillData.y,
                    });
                }

                if (unitData.branderExplodeSkillData > 0)
                {
                    EntityManager.AddComponentData(unit, new BranderExplodeSkillData()
                    {
                        cooldownTimeLeft = unitData.branderExplodeSkillData
                    });
                }

                // A positive Last Stand cooldown restores the skill with Progress at 1 and always
                // applies the reciprocal attack-speed modifier, whatever time is left.
                if (unitData.lastStandSkillData > 0)
                {
                    EntityManager.AddComponentData(unit, new LastStandSkillData()
                    {
                        cooldownTimeLeft = unitData.lastStandSkillData
                    });

                    EntityManager.AddComponentData(unit, new Progress() { Value = 1 });

                    container.GetSkillInitialData(unitData.objectId, out LastStandSkill skillData);
                    EntityManager.AddComponentData(unit, new MmAnimationPropertyAttackSpeedModifier(1 / skillData.attackSpeedMultiplier));
                }
                
                // The Rage modifier is the reciprocal multiplier while `x` is positive, otherwise
                // 1; a multiplier of 4 gives 0.25 while active.
                if (unitData.rageSkillData.y > 0)
                {
                    EntityManager.AddComponentData(unit, new RageSkillData
                    {
                        activeTimeLeft = unitData.rageSkillData.x,
                        cooldownTimeLeft = unitData.rageSkillData.y,
                    });

                    container.GetSkillInitialData(unitData.objectId, out RageSkill skillData);
                    EntityManager.AddComponentData(unit, new MmAnimationPropertyAttackSpeedModifier(unitData.rageSkillData.x > 0 ? 1 / skillData.attackSpeedMultiplier : 1f));
                }

                if (unitData.explosiveArrowsSkillData.y > 0)
                {
                    EntityManager.AddComponentData(unit, new ExplosiveArrowsSkillData
                    {
                        activeTimeLeft = unitData.explosiveArrowsSkillData.x,
                        cooldownTimeLeft = unitData.explosiveArrowsSkillData.y,
                    });
                }

                // Resurrection skills store a single value, and only positive values are restored.
                if(unitData.enemyResurrectionSkillData > 0)
                {
                    EntityManager.AddComponentData(unit, new EnemyResurrectionSkillData(unitData.enemyResurrectionSkillData));
                }

                if (unitData.playerResurrectionSkillData > 0)
                {
                    EntityManager.AddComponentData(unit, new PlayerResurrectionSkillData(unitData.playerResurrectionSkillData));
                }

                // Only units that already have PlayerResurrector get the saved `sendToConvert`
                // value.
                if (EntityManager.HasComponent<PlayerResurrector>(unit))
                {
                    EntityManager.SetComponentData(unit, new PlayerResurrector() { sendToConvert = unitData.playerResurrectorSendToConvert});
                }

                // `z` gates the restore and is passed first, with `xy` second; the meteor cast
                // below uses the same layout.
                if(unitData.summonSkillData.z > 0f)
                {
                    EntityManager.AddComponentData(unit, new SummonSkillData(unitData.summonSkillData.z, unitData.summonSkillData.xy));
                }

                if (unitData.meteorCastSkillData.z > 0f)
                {
                    EntityManager.AddComponentData(unit, new MeteorCastSkillData(unitData.meteorCastSkillData.z, unitData.meteorCastSkillData.xy));
                }

                // `x` gates the restore, and `y` is narrowed to byte before it becomes a
                // CocoonState.
                if(unitData.cocoonSkillData.x > 0f)
                {
                    EntityManager.AddComponentData(unit, new CocoonSkillData(unitData.cocoonSkillData.x, (CocoonState)(byte)unitData.cocoonSkillData.y));
                }

                if(unitData.massHealSkillData > 0f)
                {
                    EntityManager.AddComponentData(unit, new MassHealSkillData() { cooldownTimeLeft = unitData.massHealSkillData });
                }

                // A positive converter id means mid-conversion: the converter is resolved through
                // `mapping`, and ToInside is added.
                if(unitData.undeadCitizenConversionReferenceId > 0)
                {
                    EntityManager.SetComponentData(unit, new UndeadCitizen() { converterReference = mapping[unitData.undeadCitizenConversionReferenceId] });
                    EntityManager.AddComponent<ToInside>(unit);
                }

                // `x` is the regeneration end time and `y` the amount; an `x` of 0 or less means
                // none.
                if(unitData.magicRegeneration.x > 0)
                {
                    EntityManager.AddComponentData(unit, new MagicRegeneration() { magicRegenerationEndTime = unitData.magicRegeneration.x, regenerationValue = unitData.magicRegeneration.y });
                }

                // Added after every order above, so the flags match the components restored for
                // this unit.
                EntityManager.AddComponentData(unit, new UnitFightState(unitStates));

                if (HasComponent<CursedGroundSpreader>(unit))
                {
                    IndicatorsUtility.AddUiIndicator(addUiIndicator, UIIndicatorType.UndeadSpreader, unit);
                }

                // Twitch names, highlights and crab tags are restored only while the integration
                // is ready; otherwise the saved values are ignored.
                if (TwitchAPI.IntegrationReady)
                {
                    if (!unitData.twitchUserName.IsEmpty)
                    {
                        EntityManager.AddComponentData(unit, new TwitchUserNameComponent { value = unitData.twitchUserName });
                        int twitchTagId = -1;
                        if (unitData.twitchStreamer)
                        {
                            // The minimap indicator index is the hash code of the configured
                            // indicator value.
                            int indicatorId = _currentSettings.globalSettings.data.globalTwitchSettings.raidMinimapIndicator.GetHashCode();
                            EntityManager.AddComponentData(unit, new MapIndicatorReference() { mapIndicatorIndex = indicatorId });

                            twitchTagId = _currentSettings.globalSettings.data.globalTwitchSettings.raidHighlightPrefab;
                        }
                        else
                        {
                            twitchTagId = _currentSettings.globalSettings.data.globalTwitchSettings.subscriberHighlightPrefab;
                        }

                        // A positive prefab id spawns a highlight parented to the unit through
                        // Parent and LocalToParent, so it follows the unit and shares its fog
                        // hiding.
                        if (twitchTagId > 0)
                        {
                            Entity twitchHighlightPrefab = _prefabsMap[twitchTagId];
                            Entity instance = EntityManager.Instantiate(twitchHighlightPrefab);
                            EntityManager.AddComponent<LocalToParent>(instance);
                            EntityManager.AddComponentData(instance, new Parent() { Value = unit });

                            if(unitData.hideInFodData >= 0)
                            {
                                EntityManager.AddComponentData(instance, new HideUnitInFog { Value = unitData.hideInFodData });
                            }
                        }
                    }

                    // A crab gets its own minimap indicator and a tag, whether or not it has a
                    // user name.
                    if (unitData.twitchCrab)
                    {
                        EntityManager.AddComponentData(unit, new MapIndicatorReference() { mapIndicatorIndex = _currentSettings.globalSettings.data.globalTwitchSettings.crabMinimapIndicator.GetHashCode() });
                        EntityManager.AddComponent<TwitchMainCrabTag>(unit);
                        
                    }
                }
            }
        }
    }
}
