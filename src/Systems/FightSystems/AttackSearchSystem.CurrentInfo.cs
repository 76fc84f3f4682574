/*
 * Fills the spatial search maps that the attack search queries, and gathers each searching unit's
 * state into one snapshot struct. Unit positions go into an all-enemies or all-friends map
 * depending on the Enemy component, and enemies with a unit base are also split into high, medium
 * or low maps by power level. Buildings go into per-side building maps, which a separate job
 * clears. Another job removes the InFight state from each entity it visits. CurrentInfo is built
 * once per chunk from the components the chunk has, then InitPerEntityData fills each entity's
 * data, and its helpers answer range and skill-mask questions by skill type.
 */
using System;
using Systems.ComponentSystemGroups;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Components;
using Components.Skills;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.Structs;
using static Components.Navigation;
using Utility;
using Utility.EnumsStorage;

namespace Systems.FightSystems
{
    public partial class AttackSearchSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Sorts each entity with a Translation into the unit maps by its ground-plane (xz)
        /// position. Every enemy goes into the all-enemies map. Enemies with a unit base also go
        /// into exactly one priority map. Any entity without Enemy counts as friendly.
        /// </summary>
        [BurstCompile]
        internal struct AttackSearch_PopulateUnitsMap_Job : IJobEntityBatch
        {
            /// <summary>
            /// Written through AddParallel from several batches at once, like the other four unit
            /// maps below.
            /// </summary>
            public SpatialSearchMap enemiesSpatialMapHighPriority;
            public SpatialSearchMap enemiesSpatialMapMediumPriority;
            public SpatialSearchMap enemiesSpatialMapLowPriority;
            public SpatialSearchMap friendsSpatialMapAll;
            public SpatialSearchMap enemiesSpatialMapAll;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;

            [ReadOnly] public ComponentDataFromEntity<Enemy> __Components_Enemy_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;

            /// <summary>
            /// The high threshold is checked first, so a power level that meets both thresholds
            /// lands only in the high map. An enemy without UnitBase returns after the all-enemies
            /// insert and appears in no priority map.
            /// </summary>
            private void OriginalLambdaBody(Entity e, in Translation translation)
            {
                if (__Components_Enemy_FromEntity.HasComponent(e))
                {
                    enemiesSpatialMapAll.AddParallel(translation.Value.xz, e);

                    // The indexer below needs UnitBase to be present, so this check must come
                    // before it.
                    if (!__Components_UnitBase_FromEntity.HasComponent(e))
                        return;

                    var unitBase = __Components_UnitBase_FromEntity[e];
                    var powerLevel = unitBase.value.Value.powerLevel;

                    if (powerLevel >= HIGH_POWER_LEVEL_START)
                    {
                        enemiesSpatialMapHighPriority.AddParallel(translation.Value.xz, e);
                        return;
                    }

                    if (powerLevel >= MEDIUM_POWER_LEVEL_START)
                    {
                        enemiesSpatialMapMediumPriority.AddParallel(translation.Value.xz, e);
                        return;
                    }

                    enemiesSpatialMapLowPriority.AddParallel(translation.Value.xz, e);
                    return;
                }

                // Reached only for entities without Enemy. These never reach the priority maps,
                // which hold enemies only.
                friendsSpatialMapAll.AddParallel(translation.Value.xz, e);
            }

            /// <summary>
            /// The entity and Translation arrays are parallel, so index i names the same entity in
            /// both.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntities = chunk.GetNativeArray(__eTypeHandle);
                var chunkTranslations = chunk.GetNativeArray(__translationTypeHandle);
                var chunkCount = chunk.Count;

                for (var i = 0; i < chunkCount; i++)
                    OriginalLambdaBody(chunkEntities[i], chunkTranslations[i]);
            }
        }

        /// <summary>
        /// Removes the InFight state from every entity in each chunk it is given.
        /// </summary>
        [BurstCompile]
        internal struct Attack_Search_InconsistentStateCleanup_Job : IJobEntityBatch
        {
            /// <summary>
            /// NativeDisableParallelForRestriction lifts the job-safety check that would otherwise
            /// stop batches running in parallel from writing through this accessor.
            /// </summary>
            [NativeDisableParallelForRestriction] public UnitFightState.Accessor unitFightStateAccessor;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            /// <summary>
            /// BeginStateSwitch, RemoveState and EndStateSwitch are called in that order, and the
            /// edited state machine is passed back by ref so the change is applied.
            /// </summary>
            private void OriginalLambdaBody(Entity e)
            {
                var stateMachine = unitFightStateAccessor.BeginStateSwitch(e);
                stateMachine.RemoveState(UnitFightStates.InFight);
                unitFightStateAccessor.EndStateSwitch(e, ref stateMachine, false);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntities = chunk.GetNativeArray(__eTypeHandle);
                var chunkCount = chunk.Count;

                for (var i = 0; i < chunkCount; i++)
                    OriginalLambdaBody(chunkEntities[i]);
            }
        }

        /// <summary>
        /// Adds buildings to the friendly or enemy building map using their current world bounds
        /// instead of a single point.
        /// </summary>
        [BurstCompile]
        internal struct AttackSearch_PopulateBuildingsMap_Job : IJobEntityBatch
        {
            public SpatialSearchMap friendsBuildingSpatialMap;
            public SpatialSearchMap enemiesBuildingSpatialMap;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<BuildingBase> __buildingBaseDataTypeHandle;

            [ReadOnly] public ComponentDataFromEntity<Enemy> __Components_Enemy_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InConstruction> __Components_RawComponents_InConstruction_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<ConstructionWorkCollector> __Components_RawComponents_ConstructionWorkCollector_FromEntity;

            private void OriginalLambdaBody(Entity e, in BuildingBase buildingBaseData)
            {
                // A building whose bounds are zero in every component is left out of both maps.
                if (math.all(buildingBaseData.currentMapWorldBounds == 0))
                    return;

                if (__Components_Enemy_FromEntity.HasComponent(e))
                {
                    enemiesBuildingSpatialMap.Add(e, buildingBaseData.currentMapWorldBounds);
                    return;
                }

                // A friendly building is added when it is not under construction, or when it is
                // under construction and some work has been done. Because || short-circuits,
                // ConstructionWorkCollector is read only for entities that have InConstruction, so
                // those entities need that component too. Enemy buildings are added with no
                // construction check at all.
                if (!__Components_RawComponents_InConstruction_FromEntity.HasComponent(e) ||
                    __Components_RawComponents_ConstructionWorkCollector_FromEntity[e].WorkAmountDone > 0)
                    friendsBuildingSpatialMap.Add(e, buildingBaseData.currentMapWorldBounds);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var chunkEntities = chunk.GetNativeArray(__eTypeHandle);
                var chunkBuildingBaseData = chunk.GetNativeArray(__buildingBaseDataTypeHandle);
                var chunkCount = chunk.Count;

                for (int i = 0; i < chunkCount; i++)
                    OriginalLambdaBody(chunkEntities[i], chunkBuildingBaseData[i]);
            }
        }

        /// <summary>
        /// Empties both building maps. The building-populate job only adds entries, so without this
        /// clear the entries from earlier runs would stay in the maps.
        /// </summary>
        [BurstCompile]
        private struct AttackSearchSystem_LambdaJob_3_Job : IJob
        {
            public SpatialSearchMap friendsBuildingSpatialMap;
            public SpatialSearchMap enemiesBuildingSpatialMap;

            void OriginalLambdaBody()
            {
                friendsBuildingSpatialMap.Clear();
                enemiesBuildingSpatialMap.Clear();
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        // Can't be readonly due to collection fields modification
        internal partial struct AttackSearchJob : IJobEntityBatch
        {
            private partial struct CurrentInfo
            {
                /// <summary>
                /// Sets every flag that depends only on the archetype. All entities in a chunk
                /// share an archetype, so one chunk.Has per component serves the whole chunk. Flags
                /// such as _isMelee, _inHold or _hasFightTarget therefore hold for every entity
                /// this instance is later used with.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref AttackSearchJob jobData)
                {
                    _needTargetUpdate = chunk.Has(jobData._updateUnitTargetTaskHandleRO);

                    _isEnemyResurrector = chunk.Has(jobData._enemyResurrectorHandleRO);
                    _isPlayerResurrector = chunk.Has(jobData._playerResurrectorHandleRO);
                    _isMeteorCaster = chunk.Has(jobData._meteorCasterHandleRO);
                    _isCocoonCaster = chunk.Has(jobData._cocoonCasterHandleRO);
                    _isSummoner = chunk.Has(jobData._summonerHandleRO);
                    _isHealer = chunk.Has(jobData._healerHandleRO);
                    _isCavalry = chunk.Has(jobData._cavalrySkillDataHandleRO);
                    _isRange = chunk.Has(jobData._rangeUnitHandleRO);
                    _isMelee = chunk.Has(jobData._meleeUnitHandleRO);
                    _isOnTower = chunk.Has(jobData._unitOnTowerHandleRO);
                    _isEnemy = chunk.Has(jobData._enemyHandleRO);
                    _hasEnemyUnitMetadata = chunk.Has(jobData._enemyUnitMetadataHandleRO);
                    // Either wave component is enough to mark the chunk as wave enemies.
                    _isWaveEnemy = chunk.Has(jobData._waveHolderReferenceHandleRO) || chunk.Has(jobData._withFinalWaveHandleRO);

                    _inAttackInMove = chunk.Has(jobData._inAttackInMoveHandleRO);
                    _inFight = chunk.Has(jobData._inFightHandleRO);
                    _inCast = chunk.Has(jobData._inCastHandleRO);
                    _inDefend = chunk.Has(jobData._inDefendHandleRO);
                    _inForceAttack = chunk.Has(jobData._inForceAttackHandleRO);
                    _inForceCast = chunk.Has(jobData._inForceCastHandleRO);
                    _inHold = chunk.Has(jobData._inHoldHandleRO);
                    _inPatrol = chunk.Has(jobData._inPatrolHandleRO);

                    _hasCastTarget = chunk.Has(jobData._castTargetHandleRO);
                    _hasFightTarget = chunk.Has(jobData._fightTargetHandleRO);

                    // Each skill-data component in the chunk adds its skill's bit. For example, a
                    // chunk with heal and summon skill data gets Heal | Summon.
                    // CastInCooldown(Heal) is then true and CastInCooldown(MeteorCast) is false.
                    _castInCooldown = UnitSkillType.None;
                    if (chunk.Has(jobData._healSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Heal;
                    if (chunk.Has(jobData._summonSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Summon;
                    if (chunk.Has(jobData._meteorCastSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.MeteorCast;
                    if (chunk.Has(jobData._enemyResurrectionSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.EnemyResurrection;
                    if (chunk.Has(jobData._playerResurrectionSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.PlayerResurrection;
                    if (chunk.Has(jobData._cocoonSkillDataHandleRO))
                        _castInCooldown |= UnitSkillType.Cocoon;

                    _hasWayTrackData = chunk.Has(jobData._wayTrackDataHandleRO);

                    // True if any of the six caster kinds is present. It gates the copy of
                    // SkillsData and the enabled-skills lookup in InitPerEntityData.
                    _isCaster = _isSummoner || _isEnemyResurrector || _isPlayerResurrector || _isMeteorCaster ||
                                _isHealer || _isCocoonCaster;

                    _hasRageSkillData = chunk.Has(jobData._rageSkillDataHandleRO);
                    _hasBerserkSkillData = chunk.Has(jobData._berserkSkillDataHandleRO);
                    _hasLastStandSkillData = chunk.Has(jobData._lastStandSkillDataHandleRO);

                    _hasPickableSpawnerOnDestroy = chunk.Has(jobData._pickableSpawnerOnDestroyHandleRO);

                    // Every remaining field gets a default so the struct is fully assigned. Fields
                    // guarded by a chunk flag that is false keep these defaults for every entity
                    // in the chunk. For example, _enabledSkillsMask stays None for non-casters.
                    FightState = default;
                    _batchIndex = default;
                    _e = default;
                    _objectId = default;
                    _unitData = default;
                    _unitSizeData = default;
                    _searchTick = default;
                    _noEnemies = default;
                    _hasLoiteringData = default;
                    _ignoreTargetsBehindObstacles = default;
                    _defendIgnore = default;
                    _currentTargetPower = default;
                    _hasAttackCooldown = default;
                    _attackInProgress = default;
                    _navigationAgentTarget = default;
                    _navigationAgentStatus = default;
                    _position = default;
                    _rotation = default;
                    _defendAnchor = default;
                    _forward = default;
                    _worldToLocal = default;
                    _towerEntity = Entity.Null;
                    _regionId = default;
                    _areaId = default;
                    _searchFiler = default;
                    _attackRangeMin = default;
                    _attackRangeMax = default;
                    _attackSearchRangeMax = default;
                    _attackRangeMinSq = default;
                    _attackRangeMaxSq = default;
                    _attackSearchRangeMaxSq = default;
                    _emptySiegeSearchRadiusSq = default;
                    _enemyResurrectionSkill = default;
                    _playerResurrectionSkill = default;
                    _meteorCastSkill = default;
                    _cocoonSkill = default;
                    _summonSkill = default;
                    _healSKill = default;
                    _cavalrySkill = default;
                    _map = default;
                    _mapEnemyHighPriority = default;
                    _mapEnemyMediumPriority = default;
                    _mapEnemyLowPriority = default;
                    _mapFriendly = default;
                    _mapBuildings = default;
                    _inForceAttackData = default;
                    _inAttackInMoveData = default;
                    _inForceCastData = default;
                    _castTargetData = default;
                    _fightTargetData = default;
                    _inPatrolData = default;
                    _enemyData = default;
                    _enemyUnitMetadata = default;
                    _skillsData = default;
                    _enabledSkillsMask = UnitSkillType.None;
                    _pickableSpawnerOnDestroy = default;
                }

                /// <summary>
                /// Fills the per-entity fields on top of the chunk flags set by the constructor.
                /// The component arguments are copied only when the matching chunk flag is set, so
                /// for a chunk lacking a component the argument's value is ignored. Several other
                /// values are read straight from the job's lookups by entity, and those lookups
                /// must contain e.
                /// </summary>
                public void InitPerEntityData(Entity e, int batchIndex, ref AttackSearchJob jobData, InDefend inDefend,
                    LocalToWorld localToWorld, InForceAttack inForceAttack, InForceCast inForceCast, InPatrol inPatrolData,
                    InAttackInMove inAttackInMoveData, Enemy enemyData, RageSkillData rageSkillData, BerserkSkillData berserkSkillData,
                    EnemyUnitMetadata enemyUnitMetadata, UnitSizeBase unitSizeBase, CastTarget castTargetData, FightTarget fightTargetData,
                    SkillsData skillsData, ObjectId objectId, PickableSpawnerOnDestroy pickableSpawnerOnDestroy)
                {
                    _batchIndex = batchIndex;
                    _e = e;
                    _unitData = jobData._unitAffectUtility.GetData(e);
                    _unitSizeData = unitSizeBase.value.Value;
                    _objectId = objectId.value;

                    // Without a fight target the current target power stays 0. With one, it is set
                    // from the target's powerLevel; a target without a unit base (a building) keeps 0.
                    _currentTargetPower = 0;
                    if (_hasFightTarget && jobData._unitBaseDataRO.HasComponent(fightTargetData.Target))
                        _currentTargetPower = jobData._unitBaseDataRO[fightTargetData.Target].value.Value.powerLevel;

                    // Rage and berserk scale the attack rate only while active, but last stand
                    // scales it whenever its data is present. The factors multiply together. For
                    // example, a rate of 1 with rage 1.5 and berserk 2 becomes 3.
                    if (_hasRageSkillData && rageSkillData.IsInActiveState())
                    {
                        jobData._skillsUtility.GetSkillData(e, out RageSkill rageSkill);
                        _unitData.attackRate *= rageSkill.attackSpeedMultiplier;
                    }

                    if (_hasBerserkSkillData && berserkSkillData.IsInActiveState())
                    {
                        jobData._skillsUtility.GetSkillData(e, out BerserkSkill berserkSkill);
                        _unitData.attackRate *= berserkSkill.attackSpeedMultiplier;
                    }

                    if (_hasLastStandSkillData)
                    {
                        jobData._skillsUtility.GetSkillData(e, out LastStandSkill lastStandSkill);
                        _unitData.attackRate *= lastStandSkill.attackSpeedMultiplier;
                    }

                    if (_hasCastTarget)
                        _castTargetData = castTargetData;

                    if (_hasFightTarget)
                        _fightTargetData = fightTargetData;

                    if (_hasPickableSpawnerOnDestroy)
                        _pickableSpawnerOnDestroy = pickableSpawnerOnDestroy;

                    // The cooldown is read from the lookup by entity rather than chunk-wide, so
                    // _hasAttackCooldown can differ between entities in one chunk.
                    _hasAttackCooldown = jobData._attackCooldownDataRW.HasComponent(e);
                    //Attack was interrupted
                    if (_hasAttackCooldown)
                    {
                        // When a melee attack had started but InFight is false, the cooldown is
                        // set to the already-scaled attack rate. With that value,
                        // _attackInProgress below comes out false for this entity, because the
                        // value is no longer less than the rate.
                        if (jobData._attackCooldownDataRW[e].IsMeleeAttackStarted && !InFight)
                        {
                            AttackCooldown attackCooldown = jobData._attackCooldownDataRW[e];
                            attackCooldown.value = _unitData.attackRate;
                            jobData._attackCooldownDataRW[e] = attackCooldown;
                        }
                    }

                    // Only entities that have a cooldown can be in progress. The check is a
                    // cooldown value below the current, skill-scaled attack rate. For example, a
                    // value of 0.4 against a rate of 1 means an attack is in progress.
                    _attackInProgress = _hasAttackCooldown && jobData._attackCooldownDataRW[e].value < _unitData.attackRate;

                    // These indexers need the entity to have navigation agent target and status
                    // components.
                    _navigationAgentTarget = jobData._agentTargetDataRW[e];
                    _navigationAgentStatus = jobData._agentStatusDataRW[e];

                    _position = jobData._translationDataRO[e].Value;
                    _rotation = jobData._rotationDataRO[e].Value;
                    // normalizesafe returns a zero vector instead of NaN when the forward
                    // direction has no horizontal part.
                    _forward = math.normalizesafe(localToWorld.Forward.xz);
                    // The inverse of LocalToWorld maps world points into this unit's local space.
                    _worldToLocal = math.inverse(localToWorld.Value);

                    // The area is derived from the region, so the region lookup must come first.
                    _regionId = jobData._globalMap.GetRegionIdByPosition(_position.xz);
                    _areaId = jobData._globalMap.GetAreaIdByRegion(_regionId);

                    _searchFiler = jobData._unitSearchFilterStateDataRW[e].currentFilter;
                    // The search timer has expired once it is at or below the job's elapsed time.
                    // For example, a timer of 12 at elapsed time 12.5 gives true.
                    _searchTick = jobData._unitSearchFilterStateDataRW[e].searchTimer <= jobData._elapsedTime;

                    // These are base values. The hold or tower branch below may change them, and
                    // unit radius is then added to both maxima.
                    _attackRangeMin = _unitData.minAttackRange;
                    _attackRangeMax = _unitData.maxAttackRange;
                    _attackSearchRangeMax = _unitData.maxTargetSearchRange;

                    _hasLoiteringData = jobData._enemyLoiteringDataRW.HasComponent(e);

                    if (_isEnemy)
                        _enemyData = enemyData;

                    if (_hasEnemyUnitMetadata)
                        _enemyUnitMetadata = enemyUnitMetadata;

                    if (_inAttackInMove)
                        _inAttackInMoveData = inAttackInMoveData;

                    if (_inPatrol)
                        _inPatrolData = inPatrolData;

                    if (_inForceAttack)
                        _inForceAttackData = inForceAttack;

                    if (_inForceCast)
                        _inForceCastData = inForceCast;

                    if (_inDefend)
                    {
                        _defendAnchor = inDefend.defendAnchor;
                        // _defendIgnore takes the IsNull value of the InDefend data.
                        _defendIgnore = inDefend.IsNull;
                    }

                    // Applies only to a melee unit that is holding and has none of the four listed
                    // movement or force states. Its search range becomes attack range plus 3,
                    // which replaces maxTargetSearchRange. Because of the else, a melee unit in
                    // that state on a tower skips the tower adjustments.
                    if (_inHold && _isMelee && !_inAttackInMove && !_inForceCast && !_inPatrol && !_inForceAttack)
                        _attackSearchRangeMax = _unitData.maxAttackRange + 3f; //ADD 3M TO THE SEARCH RANGE
                    else if (_isOnTower)
                    {
                        var placesHolder = jobData._unitOnTowerDataRO[e].PlacesHolder;

                        // The tower is resolved from the unit's places holder, and the tower's own
                        // place data and affect data are then read by that entity.
                        _towerEntity = jobData._towerPlacesUtility.GetTowerReference(placesHolder).Value;

                        var towerPlaceData = jobData._towerPlaceDataRO[_towerEntity];
                        var towerData = jobData._towerAffectUtility.GetData(_towerEntity);

                        var minTowerAttackRange = 0f;
                        // The tower place blob gives a separate minimum range for each unit tower
                        // size. A size that matches no case leaves the tower minimum at 0, so the
                        // unit's own minimum is kept.
                        switch (jobData._unitSizeBaseDataRO[e].value.Value.UnitTowerSize)
                        {
                            case UnitTowerSize.Small:
                                minTowerAttackRange = towerPlaceData.Blob.Value.smallUnitMinRange;
                                break;
                            case UnitTowerSize.Middle:
                                minTowerAttackRange = towerPlaceData.Blob.Value.middleUnitMinRange;
                                break;
                            case UnitTowerSize.Big:
                                minTowerAttackRange = towerPlaceData.Blob.Value.bigUnitMinRange;
                                break;
                        }

                        // The larger of the two minimums wins. The maximum grows by the tower's
                        // range factor: 10 with a factor of 0.2 becomes 12. The search range is
                        // raised to at least that new maximum.
                        _attackRangeMin = math.max(_attackRangeMin, minTowerAttackRange);
                        _attackRangeMax += _attackRangeMax * towerData.range;
                        _attackSearchRangeMax = math.max(_attackSearchRangeMax, _attackRangeMax);
                    }

                    // The unit's radius extends both maxima after any hold or tower change, but
                    // not the minimum. For example, holding melee with max 2 and radius 0.5 gives
                    // attack max 2.5 and search max 5.5. The squares are then 6.25 and 30.25.
                    _attackRangeMax += jobData._unitSizeBaseDataRO[e].value.Value.radius;
                    _attackSearchRangeMax += jobData._unitSizeBaseDataRO[e].value.Value.radius;
                    _attackRangeMinSq = math.pow(_attackRangeMin, 2f);
                    _attackRangeMaxSq = math.pow(_attackRangeMax, 2f);
                    _attackSearchRangeMaxSq = math.pow(_attackSearchRangeMax, 2f);
                    // Uses the attack maximum that already includes the radius, widened by
                    // SEARCH_SIEGE_RADIUS, then squared.
                    _emptySiegeSearchRadiusSq = math.pow(_attackRangeMax + SEARCH_SIEGE_RADIUS, 2f);

                    if (_isCaster)
                        _skillsData = skillsData;

                    // Each skill struct is filled only for units of that kind. For all other units
                    // it keeps the default set in the constructor, which CastRangeMax would then
                    // read.
                    if (_isHealer)
                        jobData._skillsUtility.GetSkillData(e, out _healSKill);

                    if (_isSummoner)
                        jobData._skillsUtility.GetSkillData(e, out _summonSkill);

                    if (_isEnemyResurrector)
                        jobData._skillsUtility.GetSkillData(e, out _enemyResurrectionSkill);

                    if (_isPlayerResurrector)
                        jobData._skillsUtility.GetSkillData(e, out _playerResurrectionSkill);

                    if (_isMeteorCaster)
                        jobData._skillsUtility.GetSkillData(e, out _meteorCastSkill);

                    if (_isCocoonCaster)
                        jobData._skillsUtility.GetSkillData(e, out _cocoonSkill);

                    if (_isCavalry)
                        jobData._skillsUtility.GetSkillData(e, out _cavalrySkill);

                    // Only casters get an enabled-skills mask. For everyone else it stays None, so
                    // SkillEnabled returns false.
                    if (_isCaster)
                        jobData._skillsUtility.GetEnabledSkillsMask(e, out _enabledSkillsMask);

                    // Needs both the ranged flag and a projectile base component on this entity.
                    // Otherwise _ignoreTargetsBehindObstacles is not written here.
                    if (_isRange && jobData._projectileAffectUtility.HasBaseComponent(e))
                    {
                        var projectileData = jobData._projectileAffectUtility.GetData(e);
                        _ignoreTargetsBehindObstacles = projectileData.ignoreTargetsBehindObstacles;
                    }

                    // Enemy units search the friendly units map, and all other units search the
                    // all-enemies map.
                    _map = _isEnemy ? jobData._friendsSpatialMapAll : jobData._enemiesSpatialMapAll;

                    // Only non-enemy units get the enemy priority maps. For enemy units these stay
                    // default, since friendly units are never split by power.
                    if (!_isEnemy)
                    {
                        _mapEnemyHighPriority = jobData._enemiesSpatialMapHighPriority;
                        _mapEnemyMediumPriority = jobData._enemiesSpatialMapMediumPriority;
                        _mapEnemyLowPriority = jobData._enemiesSpatialMapLowPriority;
                    }

                    // The unit's own side, which is the opposite of _map.
                    _mapFriendly = !_isEnemy ? jobData._friendsSpatialMapAll : jobData._enemiesSpatialMapAll;
                    _mapBuildings = _isEnemy ? jobData._friendsBuildingSpatialMap : jobData._enemiesBuildingSpatialMap;
                    // True when neither the opposing unit map nor the opposing building map
                    // reports any detail count.
                    _noEnemies = _map.CurrentDetailCount == 0 && _mapBuildings.CurrentDetailCount == 0;
                }

                /// <summary>
                /// Matches exact enum values, so a combined value such as Heal | Summon hits the
                /// default case and throws, as does None. Of the known skills, only meteor cast has
                /// a minimum; the other five return 0.
                /// </summary>
                public float CastRangeMin(UnitSkillType skillType)
                {
                    switch (skillType)
                    {
                        case UnitSkillType.Heal:
                        case UnitSkillType.Summon:
                        case UnitSkillType.EnemyResurrection:
                        case UnitSkillType.Cocoon:
                        case UnitSkillType.PlayerResurrection:
                            return 0;
                        case UnitSkillType.MeteorCast:
                            return _meteorCastSkill.castRangeMin;
                        default:
                            throw new NotImplementedException(
                                $"'{skillType}' type not implement cast range min!");
                    }
                }

                /// <summary>
                /// Reads the maximum cast range from the skill struct filled in InitPerEntityData.
                /// Like CastRangeMin, a combined or unknown value throws.
                /// </summary>
                public float CastRangeMax(UnitSkillType skillType)
                {
                    switch (skillType)
                    {
                        case UnitSkillType.EnemyResurrection:
                            return _enemyResurrectionSkill.castRangeMax;
                        case UnitSkillType.PlayerResurrection:
                            return _playerResurrectionSkill.castRangeMax;
                        case UnitSkillType.Heal:
                            return _healSKill.castRangeMax;
                        case UnitSkillType.Summon:
                            return _summonSkill.castRangeMax;
                        case UnitSkillType.Cocoon:
                            return _cocoonSkill.castRangeMax;
                        case UnitSkillType.MeteorCast:
                            return _meteorCastSkill.castRangeMax;
                        default:
                            throw new NotImplementedException(
                                $"'{skillType}' type not implement cast range max!");
                    }
                }

                /// <summary>
                /// Tests for any shared bit, so passing several skills returns true if any one of
                /// them had its skill-data component in the chunk.
                /// </summary>
                public bool CastInCooldown(UnitSkillType skillType)
                {
                    return (_castInCooldown & skillType) != 0;
                }

                /// <summary>
                /// _inForceCastData is copied only for chunks with InForceCast. Elsewhere it is
                /// default and this only returns true if that default skillType shares a bit with
                /// the argument.
                /// </summary>
                public bool InForceCast(UnitSkillType skillType)
                {
                    return (_inForceCastData.skillType & skillType) != 0;
                }

                /// <summary>
                /// Same any-bit test against the skill type stored in the copied CastTarget data.
                /// </summary>
                public bool HasCastTarget(UnitSkillType skillType)
                {
                    return (_castTargetData.skillType & skillType) != 0;
                }

                /// <summary>
                /// For non-caster chunks _skillsData is never copied, so this asks the default
                /// SkillsData.
                /// </summary>
                public bool AutoCastEnabled(UnitSkillType skillType)
                {
                    return _skillsData.AutoCastEnabled(skillType);
                }

                public bool SkillEnabled(UnitSkillType skillType)
                {
                    // A skill must be in the enabled mask and not in the per-unit blocked mask.
                    // For example, enabled Heal | Summon with Summon blocked gives true for Heal
                    // and false for Summon.
                    return (_enabledSkillsMask & skillType) != 0 && (_skillsData.blockedPerUnitSkills & skillType) == 0;
                }
            }
        }
    }
}
