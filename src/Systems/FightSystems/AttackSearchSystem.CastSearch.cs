/*
 * Chooses targets for units' cast skills inside the parallel attack-search job, and turns a chosen
 * target into either a cast or a movement request. Each per-skill search scans a spatial map
 * (friendly units, corpses or enemy corpses) or calls the shared building and unit searches. It
 * reports a target entity, a position and a squared distance through out parameters, and returns a
 * bool for success. TargetInvalid re-checks a target the unit already holds and resets the unit's
 * targets when that target no longer qualifies. SetCastTarget records the target and then calls
 * SetCast when the target is in range, or RequestPath when it is not; the Calculate methods supply
 * range and path flags for a held cast or attack target. Structural changes go through the
 * parallel command buffer keyed by the batch index and take effect at playback, while fight-state
 * flags are edited on the CurrentInfo passed by ref, so the rest of the job sees them at once.
 */
#region

using Components;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;
using CocoonSkillData = Components.Skills.CocoonSkillData;
using Dead = Components.RawComponents.Dead;
using Random = Unity.Mathematics.Random;
using EnumsStorage = Utility.EnumsStorage;

#endregion

namespace Systems.FightSystems
{
    public partial class AttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct AttackSearchJob : IJobEntityBatch
        {
            /// <summary>
            /// Picks the wounded ally with the lowest current-to-max health ratio in the heal cast
            /// ring, falls back to the caster itself, and returns true when either gives a target.
            /// A candidate replaces the current pick only if its ratio is not higher and its
            /// squared distance is not larger. For example, with A at 50% and distSq 9 already
            /// picked, B at 40% and distSq 16 passes the ratio test but is skipped at the distance
            /// test.
            /// </summary>
            private bool SearchClosestUnitForHeal(
                ref CurrentInfo state,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                // Outputs start at Null, zero and MaxValue so that the first in-range candidate
                // beats the initial distance; closestPercent also starts above any real ratio.
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;
                float closestPercent = float.MaxValue;

                var castRangeMin = state.CastRangeMin(EnumsStorage.UnitSkillType.Heal);
                var castRangeMax = state.CastRangeMax(EnumsStorage.UnitSkillType.Heal);

                // Iteration state is kept per native thread index, so each worker thread walks the
                // friendly map on its own; BeginIterateParallel must run before the
                // IterateParallel calls on the same thread index. The min and max cast ranges
                // bound the walk.
                state.MapFriendly.BeginIterateParallel(state.Position.xz, castRangeMax, castRangeMin, _nativeThreadIndex);
                // The loop ends when the iterator runs out or, once a target has been found, as
                // soon as the iterator reports a change of detail index, so later detail steps are
                // not examined after a hit.
                while (state.MapFriendly.IterateParallel(out var isCell, out var detailIndexWasChanged, _nativeThreadIndex) &&
                       !(detailIndexWasChanged && foundTarget != default))
                {
                    var targetEntity = state.MapFriendly.GetCurrentEntityParallel(_nativeThreadIndex);

                    // Skips cell entries, empty slots, the caster itself, units on towers, and
                    // entities without unit size or health data; the size and health lookups
                    // further down depend on these HasComponent checks.
                    if (isCell ||
                        targetEntity == default ||
                        state.Entity == targetEntity ||
                        !_unitSizeBaseDataRO.HasComponent(targetEntity) ||
                        _unitOnTowerDataRO.HasComponent(targetEntity) ||
                        !_healthDataRO.HasComponent(targetEntity))
                        continue;

                    var targetPosition = _translationDataRO[targetEntity].Value.xz;
                    var regionId = _globalMap.GetRegionIdByPosition(targetPosition);

                    //ignore if targetEntity is not in area 
                    if (
                    !state.IsOnTower)
                    {
                        // A negative region id means the position lies in no region. For a caster
                        // not on a tower, such targets are dropped, and a melee caster also needs
                        // the target in its own area. A caster on a tower skips both checks.
                        if (regionId < 0)
                            continue;
                        if (state.IsMelee)
                        {
                            if (_globalMap.GetAreaIdByRegion(regionId) != state.AreaId)
                                continue;
                        }
                    }

                    var currentHealth = _healthDataRO[targetEntity].currentHealth;

                    // For enemy casters the target's max health is scaled by its multiplier, so
                    // both the full-health test and the ratio use the scaled value. TargetInvalid
                    // applies the same scaling, so a unit chosen here is not rejected there for
                    // this reason.
                    var maxHealth = _healthAffectUtility.GetData(targetEntity).maxHealth;
                    if (state.IsEnemy)
                        maxHealth *= _healthAffectUtility.GetDataHolder(targetEntity).GetMaxHealthMultiplier();

                    //ignore if targetEntity is max health
                    if (currentHealth >= maxHealth)
                        continue;

                    //ignore if targetEntity is dead
                    if (currentHealth <= 0f)
                        continue;

                    // The two checks above leave currentHealth strictly between zero and
                    // maxHealth, so the ratio lies strictly between 0 and 1.
                    var targetPercent = currentHealth / maxHealth;

                    // An equal ratio passes, and the distance check below then breaks the tie.
                    if (targetPercent > closestPercent)
                        continue;

                    //if closestTargetPercent is better, then update closestTargetEntity (1/MaxPercent)
                    var distanceToTargetSquared = math.distancesq(state.Position.xz, targetPosition);

                    //if target is unit, then use unit size radius
                    var targetSizeRadius = _unitSizeBaseDataRO[targetEntity].value.Value.radius + 0.2f;
                    // The target radius is the unit radius plus a 0.2 margin; an active cocoon
                    // replaces it with the cocoon radius plus the same margin. SetCastTarget and
                    // CalculateChecksWithCastTarget repeat this rule, so the search and the later
                    // range checks agree.
                    if (_skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Cocoon) &&
                        _cocoonSkillDataDataRO.HasComponent(targetEntity))
                    {
                        if (_cocoonSkillDataDataRO[targetEntity].IsInActiveState())
                        {
                            _skillsUtility.GetSkillData(
                                targetEntity,
                                out CocoonSkill targetTargetCocoonSkillData);
                            targetSizeRadius = targetTargetCocoonSkillData.cocoonRadius + 0.2f;
                        }
                    }

                    // Example: castRangeMax 5 and radius 0.5 give a margin of 0.7 and a limit of
                    // 5.7² = 32.49; distSq 30 passes and distSq 33 is skipped.
                    if (distanceToTargetSquared > math.pow(castRangeMax + targetSizeRadius, 2f))
                        continue;

                    // A candidate farther than the current pick is skipped even when its ratio is
                    // better.
                    if (distanceToTargetSquared > foundTargetDistanceSq)
                        continue;

                    // Targets inside the min ring plus margin are too close. With castRangeMin 1
                    // and margin 0.7, any distSq below 2.89 is rejected.
                    if (distanceToTargetSquared < math.pow(castRangeMin + targetSizeRadius, 2f))
                        continue;

                    // The best ratio is recorded only for an ally in cast range, so an ally out of
                    // range does not raise the bar for later candidates.
                    closestPercent = targetPercent;
                    foundTarget = targetEntity;
                    foundTargetPosition = targetPosition;
                    foundTargetDistanceSq = distanceToTargetSquared;
                }
                //if there is no other unit for heal
                //then check for self heal
                if (foundTarget == Entity.Null)
                {
                    // Self heal runs only when no ally qualified. It reads the caster's health
                    // without a HasComponent check, so the caster must carry health data.
                    var currentHealth = _healthDataRO[state.Entity].currentHealth;
                    var maxHealth = _healthAffectUtility.GetData(state.Entity).maxHealth;
                    if (state.IsEnemy)
                        maxHealth *= _healthAffectUtility.GetDataHolder(state.Entity).GetMaxHealthMultiplier();

                    // Uses the same bounds and the same enemy multiplier as for allies, but with
                    // no range or area test; the distance is zero because the target is the
                    // caster.
                    if (currentHealth < maxHealth && currentHealth > 0) //search self; simple check; need for Indonara
                    {
                        foundTarget = state.Entity;
                        foundTargetPosition = state.Position.xz;
                        foundTargetDistanceSq = 0;
                    }
                }

                return foundTarget != Entity.Null;
            }

            /// <summary>
            /// Runs the building search and the unit search for the summon skill, always calling
            /// both. A building result wins over a unit result. On success the reported entity
            /// becomes the caster itself, while the position and squared distance stay those of the
            /// found building or unit.
            /// </summary>
            private bool SearchStateForSummon(
                ref CurrentInfo state,
                ref Random random,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                var buildingResult = SearchClosestBuildingTarget(
                    ref state,
                    out var closestBuildingEntity,
                    out var closestBuildingPosition,
                    out var closestBuildingDistanceSq,
                    true,
                    EnumsStorage.UnitSkillType.Summon);

                var unitResult = SearchClosestUnitTarget(
                    ref state,
                    ref random,
                    false,
                    out var closestUnitEntity,
                    out var closestUnitPosition,
                    out var closestUnitDistanceSq,
                    true,
                    EnumsStorage.UnitSkillType.Summon,
                    false);

                // A found building is preferred even when the unit result is closer.
                if (buildingResult)
                {
                    foundTarget = closestBuildingEntity;
                    foundTargetPosition = closestBuildingPosition;
                    foundTargetDistanceSq = closestBuildingDistanceSq;
                }
                else if (unitResult)
                {
                    foundTarget = closestUnitEntity;
                    foundTargetPosition = closestUnitPosition;
                    foundTargetDistanceSq = closestUnitDistanceSq;
                }

                //If target found, then attack self (without performing any action)
                if (foundTarget != Entity.Null)
                    foundTarget = state.Entity;

                return foundTarget != Entity.Null;
            }

            /// <summary>
            /// Same two searches and the same building-first choice as for summon, but the found
            /// building or unit itself is reported as the target.
            /// </summary>
            private bool SearchStateForMeteorCast(
                ref CurrentInfo state,
                ref Random random,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                foundTarget = Entity.Null;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                var buildingResult = SearchClosestBuildingTarget(
                    ref state,
                    out var closestBuildingEntity,
                    out var closestBuildingPosition,
                    out var closestBuildingDistanceSq,
                    true,
                    EnumsStorage.UnitSkillType.MeteorCast);

                var unitResult = SearchClosestUnitTarget(
                    ref state,
                    ref random,
                    false,
                    out var closestUnitEntity,
                    out var closestUnitPosition,
                    out var closestUnitDistanceSq,
                    true,
                    EnumsStorage.UnitSkillType.MeteorCast,
                    false);

                if (buildingResult)
                {
                    foundTarget = closestBuildingEntity;
                    foundTargetPosition = closestBuildingPosition;
                    foundTargetDistanceSq = closestBuildingDistanceSq;
                }
                else if (unitResult)
                {
                    foundTarget = closestUnitEntity;
                    foundTargetPosition = closestUnitPosition;
                    foundTargetDistanceSq = closestUnitDistanceSq;
                }

                return foundTarget != Entity.Null;
            }

            /// <summary>
            /// Reports only whether a cocoon cast has any reason to fire. foundTarget is always the
            /// caster, the position zero and the distance MaxValue. Because of the short-circuit
            /// ||, the unit search runs only when the building search fails, and both searches'
            /// outputs are discarded.
            /// </summary>
            private bool SearchForCocoonCast(
                ref CurrentInfo state,
                ref Random random,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                return (SearchClosestBuildingTarget(
                            ref state,
                            out _,
                            out _,
                            out _,
                            true,
                            EnumsStorage.UnitSkillType.Cocoon) ||
                        SearchClosestUnitTarget(
                            ref state,
                            ref random,
                            false,
                            out _,
                            out _,
                            out _,
                            true,
                            EnumsStorage.UnitSkillType.Cocoon,
                            false));
            }

            /// <summary>
            /// Looks in the corpses map for the first corpse the iteration yields within max cast
            /// range, and reports its position and squared distance. foundTarget stays the caster.
            /// </summary>
            private bool SearchCorpseForEnemyResurrect(
                ref CurrentInfo state,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // An empty corpse map returns false before any iteration starts.
                if (_corpsesMap.CurrentDetailCount == 0)
                    return false;

                var castRangeMin = state.CastRangeMin(EnumsStorage.UnitSkillType.EnemyResurrection);
                var castRangeMax = state.CastRangeMax(EnumsStorage.UnitSkillType.EnemyResurrection);
                var castRangeMaxSq = math.pow(castRangeMax, 2f);

                _corpsesMap.BeginIterateParallel(state.Position.xz, castRangeMax, castRangeMin, _nativeThreadIndex);

                Entity foundClosestCorpse = default;
                // Unlike the heal loop, this loop breaks at the first accepted corpse, so the
                // result is the first in iteration order and not necessarily the nearest.
                while (_corpsesMap.IterateParallel(out var isCell, out var detailIndexWasChanged, _nativeThreadIndex))
                {
                    var corpseEntity = _corpsesMap.GetCurrentEntityParallel(_nativeThreadIndex);

                    if (isCell || corpseEntity == default || !_translationDataRO.HasComponent(corpseEntity)) continue;

                    var corpsePosition = _translationDataRO[corpseEntity].Value.xz;
                    // Only the max range is checked again here, against the corpse's own position
                    // and without a radius margin.
                    if (math.distancesq(corpsePosition, state.Position.xz) > castRangeMaxSq) continue;

                    foundClosestCorpse = corpseEntity;
                    break;
                }

                // A default entity means no corpse was accepted; the outputs keep zero and
                // MaxValue.
                if (foundClosestCorpse.Equals(default(Entity))) return false;

                foundTargetPosition = _translationDataRO[foundClosestCorpse].Value.xz;
                foundTargetDistanceSq = math.distancesq(foundTargetPosition, state.Position.xz);
                return true;
            }

            /// <summary>
            /// Works like the enemy-resurrection search but over the enemy corpses map. It also
            /// needs free population room and skips corpses that lie on water.
            /// </summary>
            private bool SearchCorpseForPlayerResurrect(
                ref CurrentInfo state,
                out Entity foundTarget,
                out float2 foundTargetPosition,
                out float foundTargetDistanceSq)
            {
                foundTarget = state.Entity;
                foundTargetPosition = float2.zero;
                foundTargetDistanceSq = float.MaxValue;

                // Example: with max population 20 and current 20 the difference is 0, so the
                // method returns false without iterating; at 19 it goes on.
                if (_enemyCorpsesMap.CurrentDetailCount == 0 || _populationMaxValue - _populationValue <= 0)
                    return false;

                var castRangeMin = state.CastRangeMin(EnumsStorage.UnitSkillType.PlayerResurrection);
                var castRangeMax = state.CastRangeMax(EnumsStorage.UnitSkillType.PlayerResurrection);
                var castRangeMaxSq = math.pow(castRangeMax, 2f);

                _enemyCorpsesMap.BeginIterateParallel(state.Position.xz, castRangeMax, castRangeMin, _nativeThreadIndex);

                Entity foundClosestCorpse = default;
                while (_enemyCorpsesMap.IterateParallel(out var isCell, out var detailIndexWasChanged, _nativeThreadIndex))
                {
                    var corpseEntity = _enemyCorpsesMap.GetCurrentEntityParallel(_nativeThreadIndex);

                    if (isCell ||
                        corpseEntity == default ||
                        !_translationDataRO.HasComponent(corpseEntity)) continue;
                    var corpsePosition = _translationDataRO[corpseEntity].Value.xz;

                    // A corpse is skipped when its full map cell value has every bit of the Water
                    // flag set.
                    if (UtilityMethods.IsAllBitSet(
                        _globalMap.GetFullMapCellValueByPos(corpsePosition),
                        EnumsStorage.GlobalMapCellFlags.Water)) continue;

                    if (math.distancesq(corpsePosition, state.Position.xz) > castRangeMaxSq) continue;

                    foundClosestCorpse = corpseEntity;
                    break;
                }

                if (foundClosestCorpse.Equals(default(Entity))) return false;

                foundTargetPosition = _translationDataRO[foundClosestCorpse].Value.xz;
                foundTargetDistanceSq = math.distancesq(foundTargetPosition, state.Position.xz);

                return true;
            }

            /// <summary>
            /// Returns false while the held target is still usable, otherwise true. When the target
            /// is invalid for any reason other than exploding in flight, it also resets the unit's
            /// targets inside a fight-state switch, so callers must drop the old target after a
            /// true result. withForceCastReset is passed on to ResetUnitTargets.
            /// </summary>
            private bool TargetInvalid(Entity targetEntity, ref CurrentInfo state, ref Random random,
                bool withForceCastReset, EnumsStorage.UnitSkillType skillType, bool withEmptyGateCheck = false)
            {
                {
                    // A target without a translation counts as invalid, and the skill and state
                    // checks below are skipped; this also guards the health reads in the Heal
                    // case.
                    var entityLess = !_translationDataRO.HasComponent(targetEntity);
                    bool withResurrections = false;

                    // A skillType of None skips the per-skill checks entirely.
                    if (!entityLess && skillType != EnumsStorage.UnitSkillType.None)
                    {
                        // Every skill type that reaches this switch needs a case, because any
                        // other type throws. A new cast skill needs an entry here and in SetCast.
                        switch (skillType)
                        {
                            case EnumsStorage.UnitSkillType.Summon:
                            case EnumsStorage.UnitSkillType.MeteorCast:
                            case EnumsStorage.UnitSkillType.Cocoon:
                                break;
                            case EnumsStorage.UnitSkillType.Heal:
                                {
                                    var maxHealth = _healthAffectUtility.GetData(targetEntity).maxHealth;
                                    if (state.IsEnemy)
                                        maxHealth *= _healthAffectUtility.GetDataHolder(targetEntity).GetMaxHealthMultiplier();

                                    // A heal target is invalid once it is full, scaled for enemy
                                    // casters as in the search, or at zero health. Example: max
                                    // 100 with multiplier 1.5 gives 150, so current 120 is still
                                    // valid.
                                    entityLess = _healthDataRO[targetEntity].currentHealth >= maxHealth ||
                                                 _healthDataRO[targetEntity].currentHealth <= 0f;
                                }
                                break;
                            case EnumsStorage.UnitSkillType.EnemyResurrection:
                            case EnumsStorage.UnitSkillType.PlayerResurrection:
                                // Resurrection targets are corpses. This flag exempts them from
                                // the dead check and from needing building or unit-size data.
                                withResurrections = true;
                                break;
                            default:
                                throw new System.NotImplementedException(
                                    $"'{skillType}' type not implement target invalid logic!");
                        }
                    }

                    var explodedInFly = _explodedInFlyDataRO.HasComponent(targetEntity);
                    // A SearchFiler of zero or a pending NeedTargetUpdate invalidates any target.
                    // Tower, delayed-destroy, exploded-in-flight and inside markers also
                    // invalidate it, and non-resurrection targets must be alive and be a building
                    // or a sized unit.
                    if (!entityLess)
                        entityLess = state.SearchFiler == 0 ||
                                     state.NeedTargetUpdate ||
                                     _unitOnTowerDataRO.HasComponent(targetEntity) ||
                                     _delayedDestroyDataRO.HasComponent(targetEntity) ||
                                     explodedInFly ||
                                     _isInsideDataRO.HasComponent(targetEntity) ||
                                     !withResurrections && (
                                         _deadDataRO.HasComponent(targetEntity) ||
                                         (!_buildingBaseDataRO.HasComponent(targetEntity) &&
                                          !_unitSizeBaseDataRO.HasComponent(targetEntity)));

                    if (!entityLess)
                    {
                        //Building edge case
                        if (!state.IsEnemy && state.IsMelee &&
                            _buildingBaseDataRO.HasComponent(targetEntity) &&
                            state.AreaId > 0)
                        {
                            // For a player melee caster with a positive area id and a building
                            // target, the target is dropped when the edge points returned for the
                            // caster's area have no nonzero component.
                            var building = _buildingBaseDataRO[targetEntity];
                            entityLess = !math.any(_globalMap.GetBuildingEdgePoints(
                                building.currentMapWorldBounds, out _, out _, out _, state.AreaId));
                        }
                    }

                    //Enemy edge case
                    if (withEmptyGateCheck && state.HasEnemyUnitMetadata)
                    {
                        // This applies only when the caller asks for it and the caster has enemy
                        // metadata. While openedGateCollisionStartTime is still zero, a target
                        // whose gate state is opened becomes invalid; the |= can only turn a
                        // target invalid, never valid.
                        bool gateBlocked = _gateStateDataRO.HasComponent(targetEntity) && _gateStateDataRO[targetEntity].opened;
                        if (state.EnemyUnitMetadata.openedGateCollisionStartTime == 0f)
                        {
                            entityLess |= gateBlocked;
                        }
                    }

                    if (!entityLess)
                        return false;

                    // A target that exploded in flight is reported invalid, but the unit's targets
                    // are not reset.
                    if (explodedInFly)
                        return true;

                    // ResetUnitTargets works on the fight state fetched by BeginStateSwitch, and
                    // EndStateSwitch stores that state back for the caster, so these three calls
                    // keep this order.
                    state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                    ResetUnitTargets(ref state, ref random, withForceCastReset);
                    _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState, false);
                }

                return true;
            }

            /// <summary>
            /// Does nothing for a Null target. Otherwise it queues a CastTarget component, switches
            /// the flags from fighting to casting, and then casts when the target is within range
            /// or requests a path to it when it is not.
            /// </summary>
            private void SetCastTarget(
                Entity closestTargetEntity,
                float distanceToTargetSquared,
                float2 targetPosition,
                ref CurrentInfo state,
                EnumsStorage.UnitSkillType skillType)
            {
                if (closestTargetEntity == Entity.Null)
                    return;

                _bufferParallel.AddComponent(
                    state.BatchIndex,
                    state.Entity,
                    new CastTarget(closestTargetEntity, skillType));
                // The flags change on state right away, while the CastTarget component appears
                // only when the command buffer plays back.
                state.FightState.AddState(EnumsStorage.UnitFightStates.WithCastTarget);
                state.FightState.RemoveState(
                    EnumsStorage.UnitFightStates.InFight | 
                    EnumsStorage.UnitFightStates.InForceAttack |
                    EnumsStorage.UnitFightStates.WithFightTarget);

                // The base limit is the max cast range squared with no margin, and it applies to
                // targets without unit-size data.
                var maxCastRange = math.pow(state.CastRangeMax(skillType), 2f);
                if (_unitSizeBaseDataRO.HasComponent(closestTargetEntity))
                {
                    // Sized units get the same margin and cocoon rule as in the heal search.
                    // Example: range 4 and radius 0.3 give a margin of 0.5 and a limit of 20.25;
                    // distSq 16 casts and distSq 25 requests a path.
                    var targetSizeRadius = _unitSizeBaseDataRO[closestTargetEntity].value.Value.radius + 0.2f;
                    if (_skillsUtility.HasEnabledSkill(closestTargetEntity, EnumsStorage.UnitSkillType.Cocoon) &&
                        _cocoonSkillDataDataRO.HasComponent(closestTargetEntity))
                    {
                        if (_cocoonSkillDataDataRO[closestTargetEntity].IsInActiveState())
                        {
                            _skillsUtility.GetSkillData(
                                closestTargetEntity,
                                out CocoonSkill targetTargetCocoonSkillData);
                            targetSizeRadius = targetTargetCocoonSkillData.cocoonRadius + 0.2f;
                        }
                    }

                    maxCastRange = math.pow(state.CastRangeMax(skillType) + targetSizeRadius, 2f);
                }

                // Only the max range decides here; the min range is not checked.
                if (distanceToTargetSquared <= maxCastRange)
                    SetCast(ref state, targetPosition, skillType);
                else
                    RequestPath(ref state, targetPosition);
            }

            /// <summary>
            /// Computes the position, squared distance, range flags and path state for a held cast
            /// target. It reads the translation and unit size without HasComponent checks, so the
            /// target must have both.
            /// </summary>
            private void CalculateChecksWithCastTarget(
                ref CurrentInfo state,
                Entity targetEntity,
                EnumsStorage.UnitSkillType skillType,
                out float2 targetPosition,
                out float distanceToTargetSq,
                out bool targetToClose,
                out bool collidesMaxCastRange,
                out bool collidesMaxCastSearchRange,
                out bool pathToTargetRequested)
            {
                targetPosition = _translationDataRO[targetEntity].Value.xz;
                distanceToTargetSq = math.distancesq(state.Position.xz, targetPosition);

                //if target is unit, then use unit size radius
                var targetSizeRadius = _unitSizeBaseDataRO[targetEntity].value.Value.radius + 0.2f;
                if (_skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Cocoon) &&
                    _cocoonSkillDataDataRO.HasComponent(targetEntity))
                {
                    if (_cocoonSkillDataDataRO[targetEntity].IsInActiveState())
                    {
                        _skillsUtility.GetSkillData(
                            targetEntity,
                            out CocoonSkill targetTargetCocoonSkillData);
                        targetSizeRadius = targetTargetCocoonSkillData.cocoonRadius + 0.2f;
                    }
                }

                // The target is in cast range when the squared distance is within the max cast
                // range plus the margin, squared.
                collidesMaxCastRange = distanceToTargetSq <= math.pow(state.CastRangeMax(skillType) + targetSizeRadius, 2f);
                collidesMaxCastSearchRange = distanceToTargetSq <= math.pow(state.CastRangeMax(skillType) + targetSizeRadius, 2f);
                // The caster as its own target is never too close, so a self heal at distance zero
                // is not rejected by the min range.
                targetToClose = targetEntity != state.Entity && distanceToTargetSq <
                    math.pow(state.CastRangeMin(skillType) + targetSizeRadius, 2f);

                // A unit in hold that is not attacking in move, force-casting this skill,
                // patrolling or force-attacking gets true, meaning no path is needed. Otherwise
                // the result is true only when a pending request or a ready path ends within 1
                // unit of the target (squared distance 1 or less).
                pathToTargetRequested =
                    !state.InHold ||
                    state.InAttackInMove ||
                    state.InForceCast(skillType) ||
                    state.InPatrol ||
                    state.InForceAttack
                        ? state.NavigationAgentStatus.RequestInProgress &&
                          math.distancesq(state.NavigationAgentTarget.RequestPosition, targetPosition) <= 1f ||
                          state.NavigationAgentStatus.CurrentStatus == EnumsStorage.PathRequestStatus.PathReady &&
                          math.distancesq(state.NavigationAgentTarget.TargetPosition, targetPosition) <= 1f
                        : true;
            }

            /// <summary>
            /// Attack counterpart of the cast checks. It yields a move position used for pathing
            /// and a raw position used for range, plus range, closeness and path flags.
            /// </summary>
            private void CalculateChecksWithTarget(
                ref CurrentInfo state,
                Entity targetEntity,
                out float2 targetMovePosition,
                out float2 targetRawPosition,
                out float distanceToTargetSq,
                out bool targetToClose,
                out bool targetIsBuilding,
                out bool collidesMaxAttackRange,
                out bool collidesMaxSearchRange,
                out bool pathToTargetRequested)
            {
                targetRawPosition = _translationDataRO[targetEntity].Value.xz;
                targetMovePosition = targetRawPosition;
                targetIsBuilding = _buildingBaseDataRO.HasComponent(targetEntity);

                if (targetIsBuilding)
                {
                    // For a building, the raw position is the point on its bounds, grown by
                    // BOUNDS_OFFSET, that lies nearest the caster, so distance is measured to the
                    // building's edge.
                    var boundsWithOffset = (float4)_buildingBaseDataRO[targetEntity].currentMapWorldBounds + BOUNDS_OFFSET;
                    targetRawPosition = UtilityMethods.ClosestPointOnRect(boundsWithOffset, state.Position.xz);

                    var areaIdByPosition = _globalMap.GetAreaIdByPosition(targetRawPosition);
                    // If that edge point lies in no area (-1) or in a different area, the move
                    // position becomes the first free position, in the caster's area, from the
                    // building's translation; otherwise the unit moves to the edge point.
                    if (areaIdByPosition == -1 || areaIdByPosition != state.AreaId)
                        _globalMap.GetFirstFreePosition(targetMovePosition, out targetMovePosition, state.AreaId);
                    else
                        targetMovePosition = targetRawPosition;

                    //If ranged and in force attack, then find closest point on targets perimeter
                    if (!state.IsMelee && !state.IsEnemy && state.InForceAttack)
                    {
                        // For a ranged player unit in force attack, when any edge point is free in
                        // the caster's area, the raw position is taken again as the bounds point
                        // nearest the move position, so range is measured from where the unit
                        // heads.
                        var building = _buildingBaseDataRO[targetEntity];
                        var buildingEdgeIsFree =
                            math.any(
                                _globalMap
                                    .GetBuildingEdgePoints(
                                        building.currentMapWorldBounds,
                                        out _,
                                        out _,
                                        out _, state.AreaId));

                        if (buildingEdgeIsFree)
                            targetRawPosition = UtilityMethods.ClosestPointOnRect(boundsWithOffset, targetMovePosition);
                    }
                }

                distanceToTargetSq = math.distancesq(state.Position.xz, targetRawPosition);

                // Buildings get a zero margin because the distance already ends at their edge;
                // units use the same margin and cocoon rule as casts.
                var targetSizeRadius = !targetIsBuilding ? _unitSizeBaseDataRO[targetEntity].value.Value.radius + 0.2f : 0;
                if (!targetIsBuilding && _skillsUtility.HasEnabledSkill(targetEntity, EnumsStorage.UnitSkillType.Cocoon) &&
                    _cocoonSkillDataDataRO.HasComponent(targetEntity))
                {
                    if (_cocoonSkillDataDataRO[targetEntity].IsInActiveState())
                    {
                        _skillsUtility.GetSkillData(
                            targetEntity,
                            out CocoonSkill targetTargetCocoonSkillData);
                        targetSizeRadius = targetTargetCocoonSkillData.cocoonRadius + 0.2f;
                    }
                }

                // Max attack range, search range and min attack range all add the same margin.
                // Example: AttackRangeMax 2 with margin 0.7 gives a limit of 2.7² = 7.29.
                collidesMaxAttackRange = distanceToTargetSq <= math.pow(state.AttackRangeMax + targetSizeRadius, 2f);
                collidesMaxSearchRange = distanceToTargetSq <= math.pow(state.AttackSearchRangeMax + targetSizeRadius, 2f);
                targetToClose = distanceToTargetSq < math.pow(state.AttackRangeMin + targetSizeRadius, 2f);

                // Same hold rule as for casts, except that any force cast counts through
                // HasInForceCast, and paths are compared with the move position rather than the
                // raw one.
                pathToTargetRequested =
                    !state.InHold ||
                    state.InAttackInMove ||
                    state.HasInForceCast ||
                    state.InPatrol ||
                    state.InForceAttack
                        ? state.NavigationAgentStatus.RequestInProgress &&
                              math.distancesq(state.NavigationAgentTarget.RequestPosition, targetMovePosition) <= 1f ||
                          state.NavigationAgentStatus.CurrentStatus == EnumsStorage.PathRequestStatus.PathReady &&
                              math.distancesq(state.NavigationAgentTarget.TargetPosition, targetMovePosition) <= 1f
                        : true;
            }

            /// <summary>
            /// Starts a cast. It queues a game-state update first, then the skill data built from
            /// the caster's cooldown for that skill, then the InCast component and flag, and
            /// finally stops the unit. Only summon and meteor data keep targetPosition.
            /// </summary>
            private void SetCast(ref CurrentInfo state, float2 targetPosition, EnumsStorage.UnitSkillType skillType)
            {
                // Queues the Units game-state update task through the same buffer and batch index
                // as the skill components.
                _gameStateArchetypesStorage.UpdateGameState(
                    state.BatchIndex,
                    _bufferParallel,
                    GameStateUpdateTaskType.Units);
                switch (skillType)
                {
                    case EnumsStorage.UnitSkillType.Heal:
                        _bufferParallel.AddComponent(
                            state.BatchIndex,
                            state.Entity,
                            new HealSkillData(state.HealSKill.cooldown));
                        break;
                    case EnumsStorage.UnitSkillType.Summon:
                        _bufferParallel.AddComponent(
                            state.BatchIndex,
                            state.Entity,
                            new SummonSkillData(state.SummonSkill.cooldown, targetPosition));
                        break;
                    case EnumsStorage.UnitSkillType.EnemyResurrection:
                        _bufferParallel.AddComponent(
                            state.BatchIndex,
                            state.Entity,
                            new EnemyResurrectionSkillData(state.EnemyResurrectionSkill.cooldown));
                        break;
                    case EnumsStorage.UnitSkillType.PlayerResurrection:
                        _bufferParallel.AddComponent(
                            state.BatchIndex,
                            state.Entity,
                            new PlayerResurrectionSkillData(state.PlayerResurrectionSkill.cooldown));
                        break;
                    case EnumsStorage.UnitSkillType.MeteorCast:
                        _bufferParallel.AddComponent(
                            state.BatchIndex,
                            state.Entity,
                            new MeteorCastSkillData(state.MeteorCastSkill.cooldown, targetPosition));
                        break;
                    case EnumsStorage.UnitSkillType.Cocoon:
                        _bufferParallel.AddComponent(
                            state.BatchIndex,
                            state.Entity,
                            new CocoonSkillData(state.CocoonSkill.cooldown, CocoonState.None));
                        break;
                    // None and any type without a case throw here; the cases should stay in step
                    // with the switch in TargetInvalid.
                    default:
                        throw new System.NotImplementedException($"'{skillType}' type not implement set cast logic!");
                }

                // The InCast component is deferred to playback, while the InCast flag is set on
                // state at once.
                _bufferParallel.AddComponent<InCast>(state.BatchIndex, state.Entity);
                state.FightState.AddState(EnumsStorage.UnitFightStates.InCast);

                // StopUnit runs last, after the cast state has been set.
                StopUnit(ref state, true);
            }

        }
    }
}
