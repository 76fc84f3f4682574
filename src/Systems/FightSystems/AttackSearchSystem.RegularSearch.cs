/*
 * Decides what a unit attacks or casts on in the search job: keeping, switching or dropping an
 * existing fight target, picking a first target from nearby buildings and units, and picking
 * targets for skill casts. The search methods walk spatial maps in a ring between a minimum and
 * maximum radius around the unit. They filter candidates by components, region or area
 * reachability, power priority and line of sight, and report the best entity, its position and its
 * squared distance. Callers write the chosen result through SetFightTarget, SetCastTarget,
 * ResetUnitTargets or RequestPath, between a BeginStateSwitch and an EndStateSwitch on
 * _unitFightStateAccessor that stores the state in state.FightState. All methods share the
 * per-unit CurrentInfo and the job's Random by ref, and use _nativeThreadIndex for the parallel
 * map iterators.
 */
using System;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.Skills;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;

namespace Systems.FightSystems
{
    public partial class AttackSearchSystem : SystemBaseSimulation
    {
        internal partial struct AttackSearchJob : IJobEntityBatch
        {
            /// <summary>
            /// Runs for a unit that already has a fight target. It keeps, replaces or drops that
            /// target, or paths toward it. There are two branch sets: one for a unit already in
            /// fight, where only a close free unit can pull it away, and one for a unit not yet
            /// fighting, which also weighs buildings against units and the current target.
            /// </summary>
            private void ProcessRegularFightTarget(ref Random random, ref CurrentInfo state)
            {
                var currentTargetEntity = state.FightTarget.Target;

                // An invalid target returns before BeginStateSwitch is opened, so no
                // EndStateSwitch is needed on this path.
                if (TargetInvalid(currentTargetEntity, ref state, ref random, false, UnitSkillType.None, true))
                    return;

                // currentTargetDistanceSq from this call is the yardstick that later building and
                // unit candidates must beat before a switch happens.
                CalculateChecksWithTarget(ref state, currentTargetEntity, out var targetPosition, out var projectionTargetPosition,
                    out var currentTargetDistanceSq, out var targetInDistanceToCast, out var currentTargetFree,
                    out var needAttackCurrentTarget, out var currentTargetHasPath, out var currentTargetIsDynamic);

                // Every path after this line must reach EndStateSwitch: the two early returns
                // below close the switch themselves, and all other paths fall through to the final
                // call.
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

                if (state.InFight)
                {
                    // With no path to the current target, it is dropped whatever else holds.
                    if (!currentTargetHasPath)
                    {
                        ResetUnitTargets(ref state, ref random);
                    }
                    else if (!currentTargetIsDynamic && !needAttackCurrentTarget)
                    {
                        // A static target that is not yet within attack reach must be walked to. A
                        // unit on a tower cannot do that, so it drops the target instead.
                        if (state.IsOnTower)
                        {
                            ResetUnitTargets(ref state, ref random);
                        }
                        else
                        {
                            RequestPath(ref state, targetPosition);
                        }
                    }
                    else if (targetInDistanceToCast)
                    {
                        // In the fighting branch, a target flagged as within cast distance is
                        // dropped.
                        ResetUnitTargets(ref state, ref random);
                    }
                    else if (!LineOfSightToTargetClear(ref state, currentTargetEntity, projectionTargetPosition.ToF3()))
                    {
                        // Line of sight is checked against the projected target position, not
                        // against targetPosition.
                        ResetUnitTargets(ref state, ref random);
                    }
                    else if (currentTargetFree)
                    {
                        // A unit that is neither an enemy nor melee. The low-priority building
                        // test below reads _buildingBaseDataRO for the current target only for
                        // such units, because of the short-circuit.
                        var isRegularWarrior = !state.IsEnemy && !state.IsMelee;
                        var isLowPriorityEnemyBuilding = isRegularWarrior &&
                            _buildingBaseDataRO[currentTargetEntity].value.Value.type ==
                            BuildingType.EnemyLowPriority;
                        // A unit hitting a low-priority enemy building searches with the full
                        // range. Any other unit passes isSwitchFromTarget, which narrows the unit
                        // search to the switch radius.
                        var isSwitchFromTarget = !isLowPriorityEnemyBuilding;

                        // The last argument is ignoreTickCheck = true, so this search is not gated
                        // by state.SearchTick and can run on every call.
                        if (SearchClosestUnitTarget(ref state, ref random,
                                isSwitchFromTarget, out var newTarget,
                                out var newTargetPosition, out var newSqDist, false, UnitSkillType.None, true))
                        {
                            var isValidNewTarget = newTarget != currentTargetEntity;

                            if (isValidNewTarget)
                            {
                                // The switch radius is the sum of both radii plus 5, squared.
                                // Example: new target radius 1 and own radius 0.5 give 6.5² =
                                // 42.25, so a candidate at squared distance 40 is taken and one at
                                // 50 is not.
                                var needAttackNewTarget = newSqDist <= Mathf.Pow(_unitSizeBaseDataRO[newTarget].value.Value.radius +
                                                                                 5f + state.UnitSizeData.radius, 2f);

                                if (needAttackNewTarget)
                                {
                                    SetFightTarget(newTarget, newSqDist, newTargetPosition, ref state, ref random);
                                }
                            }
                        }
                    }
                }
                else if (!currentTargetHasPath)
                {
                    // Outside fight, a target without a path is dropped the same way.
                    ResetUnitTargets(ref state, ref random);
                }
                else if (!currentTargetIsDynamic && !needAttackCurrentTarget)
                {
                    // A static target out of attack reach is dropped when the unit is on a tower,
                    // has no valid area (AreaId < 0), or the target lies in another area of
                    // _globalMap, since walking there is not possible. Otherwise a path is
                    // requested.
                    if (state.IsOnTower || state.AreaId < 0 ||
                        _globalMap.GetAreaIdByPosition(targetPosition) != state.AreaId)
                    {
                        ResetUnitTargets(ref state, ref random);
                    }
                    else
                    {
                        RequestPath(ref state, targetPosition);
                    }
                }
                else if (targetInDistanceToCast)
                {
                    // Outside fight, a target flagged as within cast distance is also dropped.
                    ResetUnitTargets(ref state, ref random);
                }
                else if (!LineOfSightToTargetClear(ref state, currentTargetEntity, projectionTargetPosition.ToF3()))
                {
                    ResetUnitTargets(ref state, ref random);
                }
                else
                {
                    // This is the same low-priority test as in the fight branch, but it also
                    // requires currentTargetFree before reading the building data.
                    var isRegularWarrior = !state.IsEnemy && !state.IsMelee;
                    var isLowPriorityEnemyBuilding = isRegularWarrior && currentTargetFree &&
                        _buildingBaseDataRO[currentTargetEntity].value.Value.type ==
                        BuildingType.EnemyLowPriority;

                    // Both searches below run every time in this branch, so a building, a unit and
                    // the current target can be compared against each other.
                    bool foundBuilding = SearchClosestBuildingTarget(ref state, out var newTargetToBuilding,
                        out var positionToBuilding, out var sqDistToBuilding,
                        returnFirstAvailable: false, skillType: UnitSkillType.None);
                    // Melee units always search with the narrow switch radius. Ranged units do so
                    // unless they are on a low-priority building. While on such a building,
                    // ignoreTickCheck lets the unit search ignore SearchTick.
                    bool foundUnit = SearchClosestUnitTarget(ref state, ref random,
                        state.IsMelee || !isLowPriorityEnemyBuilding,
                        out var newTargetToUnit,
                        out var positionToUnit,
                        out var sqDistToUnit,
                        returnFirstAvailable: false, 
                        ignoreTickCheck: isLowPriorityEnemyBuilding,
                        skillType: default);

                    // For a non-enemy ranged unit that found both kinds, a low-priority building
                    // may never win the switch below.
                    bool foundLowPriorityBuildingForWarrior =
                        isRegularWarrior
                        && foundUnit
                        && foundBuilding
                        && _buildingBaseDataRO[newTargetToBuilding].value.Value.type ==
                        BuildingType.EnemyLowPriority;

                    // A building wins only when the filter is Defend or no unit was found, it
                    // differs from the current target, and it is strictly closer than both the
                    // unit candidate and the current target. With no unit found, sqDistToUnit
                    // stays float.MaxValue, so that comparison passes.
                    if (!foundLowPriorityBuildingForWarrior && (state.SearchFiler == UnitSearchFilter.Defend || !foundUnit) &&
                        foundBuilding && newTargetToBuilding != currentTargetEntity && 
                        sqDistToBuilding < sqDistToUnit && sqDistToBuilding < currentTargetDistanceSq)
                    {
                        // This is the squared range a found unit must exceed for the building
                        // still to win. Melee uses the contact radius (both radii plus 5). Ranged
                        // uses the smaller of SWITCH_MAX_DISTANCE_RANGE_SQ and the max search
                        // range.
                        var effectiveSearchRangeDistance = state.AttackSearchRangeMaxSq;
                        if (foundUnit)
                        {
                            effectiveSearchRangeDistance = state.IsMelee
                                ? Mathf.Pow(_unitSizeBaseDataRO[newTargetToUnit].value.Value.radius +
                                            5f + state.UnitSizeData.radius, 2f)
                                : Mathf.Min(SWITCH_MAX_DISTANCE_RANGE_SQ,
                                    state.AttackSearchRangeMaxSq);
                        }

                        // определяем условия для переключения на здание
                        var needSwitchToBuilding = !foundUnit ||
                                                   sqDistToUnit > effectiveSearchRangeDistance;

                        // Switching to the building closes the state switch here and returns, so
                        // the unit checks below are skipped.
                        if (needSwitchToBuilding)
                        {
                            SetFightTarget(newTargetToBuilding, sqDistToBuilding, positionToBuilding, ref state,
                                ref random);
                            _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                            return;
                        }
                    }

                    // Editor debug only: a yellow line to the enemy's unit candidate, shown for
                    // one second.
                    if (state.IsEnemy && foundUnit)
                    {
                        Debug.DrawLine(state.Position, positionToUnit.ToF3(), Color.yellow, 1f);
                    }

                    // The empty branch keeps the current target. A ranged candidate is rejected
                    // when it is not strictly closer than the current target, and a melee
                    // candidate is rejected when it is outside the contact radius. Example:
                    // ranged, current at 25 and candidate at 30 means no switch. A unit on a
                    // low-priority building always switches to a found unit.
                    if (foundUnit && newTargetToUnit != currentTargetEntity)
                    {
                        if (!isLowPriorityEnemyBuilding &&
                            ((!state.IsMelee && sqDistToUnit >= currentTargetDistanceSq) ||
                             (state.IsMelee && sqDistToUnit > Mathf.Pow(
                                 _unitSizeBaseDataRO[newTargetToUnit].value.Value.radius + 5f +
                                 state.UnitSizeData.radius,
                                 2f))))
                        {
                        }
                        else
                        {
                            SetFightTarget(newTargetToUnit, sqDistToUnit, positionToUnit, ref state, ref random);
                            _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                            
                            return;
                        }
                    }

                    // With no switch made, a current target already within attack reach starts the
                    // attack.
                    if (needAttackCurrentTarget)
                    {
                        SetFight(ref state, ref random);
                    }
                }

                // This closes the state switch opened above for every path that did not return
                // early.
                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
            }

            /// <summary>
            /// Picks a target for the given skill by dispatching to that skill's search. It returns
            /// false without touching fight state when nothing is found. On success it sets the
            /// cast target inside its own state switch. Any skill type not listed, including
            /// UnitSkillType.None, throws.
            /// </summary>
            private bool ProcessRegularCastSearch(ref Random random, ref CurrentInfo state, UnitSkillType skillType)
            {
                bool foundTarget;
                Entity foundEntity;
                float2 foundPosition;
                float foundSqDistance;

                // Every case assigns all four locals through its out parameters, and the default
                // throws, so they are definitely assigned after the switch.
                switch (skillType)
                {
                    case UnitSkillType.Heal:
                        foundTarget = SearchClosestUnitForHeal(ref state, out foundEntity,
                            out foundPosition, out foundSqDistance);
                        break;
                    case UnitSkillType.Summon:
                        foundTarget = SearchStateForSummon(ref state, ref random, out foundEntity,
                            out foundPosition, out foundSqDistance);
                        break;
                    case UnitSkillType.EnemyResurrection:
                        foundTarget = SearchCorpseForEnemyResurrect(ref state, out foundEntity,
                            out foundPosition, out foundSqDistance);
                        break;
                    case UnitSkillType.PlayerResurrection:
                        foundTarget = SearchCorpseForPlayerResurrect(ref state, out foundEntity,
                            out foundPosition, out foundSqDistance);
                        break;
                    case UnitSkillType.MeteorCast:
                        foundTarget = SearchStateForMeteorCast(ref state, ref random, out foundEntity,
                            out foundPosition, out foundSqDistance);
                        break;
                    case UnitSkillType.Cocoon:
                        foundTarget = SearchForCocoonCast(ref state, ref random, out foundEntity,
                            out foundPosition, out foundSqDistance);
                        break;
                    default:
                        throw new NotImplementedException($"'{skillType}' type not implement search logic!");
                }

                if (!foundTarget)
                {
                    return false;
                }

                // The switch is opened only after a successful search, so a failed search leaves
                // state.FightState as it was.
                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                SetCastTarget(foundEntity, foundSqDistance, foundPosition, ref state, skillType);
                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                return true;
            }

            /// <summary>
            /// Runs for a unit without a fight target. It looks for both a building and a unit,
            /// assigns one of them, and falls back to wave-point or defend-point movement when
            /// neither is found.
            /// </summary>
            private void ProcessRegularSearch(ref Random random, ref CurrentInfo state)
            {
                bool foundBuilding = SearchClosestBuildingTarget(ref state, out var foundBuildingEntity,
                    out var foundBuildingPosition, out var foundBuildingSqDistance, false, UnitSkillType.None);

                // isSwitchFromTarget is false, so the full search range is used and the search
                // only runs on a SearchTick, like the building search above.
                bool foundUnit = SearchClosestUnitTarget(ref state, ref random, false,
                    out var foundUnitEntity, out var foundUnitPosition, out var foundUnitSqDistance, false,
                    UnitSkillType.None);

                if (!foundUnit && !foundBuilding)
                {
                    // When nothing is found while an attack is still in progress, the unit is left
                    // alone this call.
                    if (state.AttackInProgress)
                    {
                        return;
                    }
                    
                    // For a wave enemy whose wave target point changed, the new InAttackInMove is
                    // written through the parallel command buffer. That write lands later, so
                    // RequestPath is given newTargetPoint directly rather than reading the
                    // component.
                    if (state.IsWaveEnemy && _wavesTargetUtility.TargetPointChanged(
                            state.InAttackInMoveData.targetPoint, _translationDataRO, out var newTargetPoint))
                    {
                        state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

                        _bufferParallel.SetComponent(state.BatchIndex, state.Entity, 
                            new InAttackInMove(newTargetPoint));
                        RequestPath(ref state, newTargetPoint);

                        _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                        return;
                    }

                    // math.any is true when any component of the navigation target differs from
                    // the stored wave point. The path is then requested again to the stored point.
                    if (state.IsWaveEnemy
                        && math.any(state.NavigationAgentTarget.TargetPosition != state.InAttackInMoveData.targetPoint))
                    {
                        state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                        RequestPath(ref state, state.InAttackInMoveData.targetPoint);
                        _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                        return;
                    }
                    
                    // Passes true because no state switch is open at this point. The return value
                    // and the out flag are not used here.
                    ReturnToDefendPoint(ref state, true, out var _);
                    return;
                }

                state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);

                var isRegularWarrior = !state.IsEnemy && !state.IsMelee;
                // The same rule as in ProcessRegularFightTarget: a non-enemy ranged unit facing a
                // low-priority building alongside a found unit takes the unit.
                var isLowPriorityBuildingForWarrior = isRegularWarrior && foundUnit && foundBuilding &&
                    _buildingBaseDataRO[foundBuildingEntity].value.Value.type ==
                    BuildingType.EnemyLowPriority;

                if (isLowPriorityBuildingForWarrior)
                {
                    SetFightTarget(foundUnitEntity, foundUnitSqDistance, foundUnitPosition, ref state, ref random);
                }
                else
                {
                    // Under the Defend filter, or with no unit found, the strictly closer
                    // candidate wins, and a tie goes to the unit. With no unit found its distance
                    // is float.MaxValue, so the building wins. With any other filter and a found
                    // unit, the unit is taken regardless of distance.
                    if (state.SearchFiler == UnitSearchFilter.Defend || !foundUnit)
                    {
                        if (foundBuildingSqDistance < foundUnitSqDistance)
                        {
                            SetFightTarget(foundBuildingEntity, foundBuildingSqDistance, foundBuildingPosition, ref state,
                                ref random);
                        }
                        else
                        {
                            SetFightTarget(foundUnitEntity, foundUnitSqDistance, foundUnitPosition, ref state, ref random);
                        }
                    }
                    else
                    {
                        SetFightTarget(foundUnitEntity, foundUnitSqDistance, foundUnitPosition, ref state, ref random);
                    }
                }

                _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
            }
            
            /// <summary>
            /// Sends a defending unit back to its anchor. It returns true when the unit is moving
            /// there or has just been sent, and false when defending does not apply or the unit is
            /// already there. Enemies check the anchor's region against _globalMapEnemy, all others
            /// against _globalMap. An anchor outside any region (-1) disables the return.
            /// </summary>
            private bool ReturnToDefendPoint(ref CurrentInfo state, bool withInnerFightStateUpdate, out bool alreadyOnDefendPoint)
            {
                var globalMap = state.IsEnemy ? _globalMapEnemy : _globalMap;
                alreadyOnDefendPoint = false;
                if (!state.InDefend || state.DefendIgnore || globalMap.GetRegionIdByPosition(state.DefendAnchor) == -1)
                {
                    return false;
                }
            
                // Arrival means a squared xz distance of at most 2, which is within about 1.41
                // units of the anchor.
                alreadyOnDefendPoint = math.distancesq(state.DefendAnchor, state.Position.xz) <= 2;
                if (alreadyOnDefendPoint)
                {
                    return false;
                }
            
                // Any navigation status other than Stand counts as already under way, so no new
                // path is requested while the unit moves.
                if (state.NavigationAgentStatus.CurrentStatus != Utility.EnumsStorage.PathRequestStatus.Stand)
                {
                    return true;
                }
                
                // With false, the caller must have its own BeginStateSwitch and EndStateSwitch
                // around this call.
                if (withInnerFightStateUpdate)
                {
                    state.FightState = _unitFightStateAccessor.BeginStateSwitch(state.Entity);
                }
                
                RequestPath(ref state, state.DefendAnchor);
                
                if (withInnerFightStateUpdate)
                {
                    _unitFightStateAccessor.EndStateSwitch(state.Entity, ref state.FightState);
                }
                
                return true;
            }

            /// <summary>
            /// Finds the building to attack and tracks two candidates. The high-priority one is an
            /// empty tower that an enemy may take. The normal one is the closest building within
            /// range and line of sight. A high-priority tower wins over a closer normal building.
            /// With returnFirstAvailable, the first acceptable building ends the scan and
            /// line-of-sight checks are skipped.
            /// </summary>
            private bool SearchClosestBuildingTarget(ref CurrentInfo state, out Entity foundBuilding,
                out float2 foundPosition, out float foundDistanceSq, bool returnFirstAvailable, UnitSkillType skillType)
            {
                foundBuilding = Entity.Null;
                foundPosition = float2.zero;
                foundDistanceSq = float.MaxValue;

                var normalTarget = Entity.Null;
                var normalTargetPos = float2.zero;
                var normalTargetSqDist = float.MaxValue;
                
                var highPriorityTarget = Entity.Null;
                var highPriorityTargetPos = float2.zero;
                var highPriorityTargetSqDist = float.MaxValue;

                // Without returnFirstAvailable the search only runs on a SearchTick. It never runs
                // when there are no enemies or no buildings in the map.
                if ((!returnFirstAvailable && !state.SearchTick) || state.NoEnemies || state.MapBuildings.CurrentDetailCount == 0)
                { 
                    return false;
                }

                var attackSearchRangeMax = state.AttackSearchRangeMax;
                var attackSearchRangeMaxSq = state.AttackSearchRangeMaxSq;
                var attackRangeMin = state.AttackRangeMin;
                var attackRangeMinSq = state.AttackRangeMinSq;
                
                // A skill replaces both ranges with its cast ranges, and the squared values are
                // recomputed from them.
                if (skillType != UnitSkillType.None)
                {
                    attackSearchRangeMax = state.CastRangeMax(skillType);
                    attackSearchRangeMaxSq = Mathf.Pow(attackSearchRangeMax, 2);
                    attackRangeMin = state.CastRangeMin(skillType);
                    attackRangeMinSq = Mathf.Pow(attackRangeMin, 2);
                }

                // The iterator visits map entries in the ring between attackRangeMin and
                // attackSearchRangeMax around the unit's xz position. Its state is kept per thread
                // index.
                state.MapBuildings.BeginIterateParallel(state.Position.xz, attackSearchRangeMax, attackRangeMin,
                    _nativeThreadIndex);

                while (state.MapBuildings.IterateParallel(out var enumeratorOverflow, out var currentCircleOwerflow,
                           _nativeThreadIndex))
                {
                    // Once any candidate exists and the iterator reports currentCircleOwerflow,
                    // the scan stops and later entries are not visited.
                    if ((highPriorityTarget != Entity.Null || normalTarget != Entity.Null) && currentCircleOwerflow)
                    {
                        break;
                    }
                    
                    var current = state.MapBuildings.GetCurrentEntityParallel(_nativeThreadIndex);
                
                    if (enumeratorOverflow || current == Entity.Null)
                    {
                        continue;
                    }

                    // Only entities with both building and health data are considered.
                    if (!_buildingBaseDataRO.HasComponent(current) || !_healthDataRO.HasComponent(current))
                        continue;

                    var hasEmptyTowerPlacesAndIsTower = _towerPlacesUtility.HasPlaces(current) &&
                                                        _towerPlacesUtility.IsEmpty(current);
                    var hasOpenedGate = _gateStateDataRO.HasComponent(current) && _gateStateDataRO[current].opened;

                    // For an enemy with metadata, an opened gate is skipped while
                    // openedGateCollisionStartTime is still 0.
                    if (state.HasEnemyUnitMetadata && hasOpenedGate)
                    {
                        if (state.EnemyUnitMetadata.openedGateCollisionStartTime == 0)
                        {
                            continue;
                        }
                    }

                    // Distance is measured to the closest point of the building's bounds rectangle
                    // widened by BOUNDS_OFFSET, not to its center. A unit touching the edge
                    // therefore has distance near 0.
                    var targetBounds = (float4) _buildingBaseDataRO[current].currentMapWorldBounds + BOUNDS_OFFSET;
                    var closestPoint = UtilityMethods.ClosestPointOnRect(targetBounds, state.Position.xz);
                    var targetPosition = closestPoint;
                    var sqDistance = math.distancesq(state.Position.xz, targetPosition);

                    // A unit on a tower measures distance to the building's translation instead.
                    // The stored position further down is still closestPoint.
                    if (state.IsOnTower)
                    {
                        var translation = _translationDataRO[current];
                        targetPosition = translation.Value.xz;
                        sqDistance = math.distancesq(state.Position.xz, targetPosition);
                    }
                    else if (state.IsEnemy || state.IsMelee)
                    {
                        // Enemies and melee units skip buildings whose closest point lies outside
                        // any region or in a different area from their own.
                        var closestRegion = _globalMap.GetRegionIdByPosition(targetPosition);
                        if (closestRegion < 0 || _globalMap.GetAreaIdByRegion(closestRegion) != state.AreaId)
                            continue;
                    }

                    // dotValue is the cosine of the angle between the unit's forward and the
                    // direction to the target. normalizesafe returns a zero vector for a zero
                    // offset, which gives a dot of 0.
                    var dotValue = math.dot(state.Forward, math.normalizesafe(targetPosition - state.Position.xz, 0));

                    var isTargetInDefenderArea = false;
                    // Only a ranged enemy near an empty tower tests whether the tower lies in its
                    // detection cone. Other units leave isTargetInDefenderArea false.
                    if (state.IsEnemy && !state.IsMelee && hasEmptyTowerPlacesAndIsTower &&
                        sqDistance <= attackSearchRangeMaxSq)
                    {
                        var bounds = targetBounds;

                        // These are the four corners of the bounds rectangle, built from the xy,
                        // zw, xw and zy pairs.
                        var p1 = bounds.xy.ToF3();
                        var p2 = bounds.zw.ToF3();
                        var p3 = bounds.xw.ToF3();
                        var p4 = bounds.zy.ToF3();

                        var localSpaceCheckPoint1 = math.mul(state.WorldToLocal, new float4(p1, 1)).xz;
                        var localSpaceCheckPoint2 = math.mul(state.WorldToLocal, new float4(p2, 1)).xz;
                        var localSpaceCheckPoint3 = math.mul(state.WorldToLocal, new float4(p3, 1)).xz;
                        var localSpaceCheckPoint4 = math.mul(state.WorldToLocal, new float4(p4, 1)).xz;

                        // The tower counts as in the area when some corner has local x ≤ 0 and
                        // some corner has local x ≥ 0, that is, when the rectangle spans the local
                        // x = 0 line.
                        isTargetInDefenderArea =
                            (localSpaceCheckPoint1.x <= 0 || localSpaceCheckPoint2.x <= 0 ||
                             localSpaceCheckPoint3.x <= 0 || localSpaceCheckPoint4.x <= 0) &&
                            (localSpaceCheckPoint1.x >= 0 || localSpaceCheckPoint2.x >= 0 ||
                             localSpaceCheckPoint3.x >= 0 || localSpaceCheckPoint4.x >= 0);

                        if (!isTargetInDefenderArea)
                        {
                            // Otherwise the best cosine among the four corners and the closest
                            // point is taken, and its angle is compared with the half angle.
                            // Example: a dot of 0.866 gives 30°, which passes when
                            // rangeUnitDefendDetectionAngleHalf is 30 or more.
                            var dotValueCheckPoint1 = math.dot(state.Forward,
                                math.normalizesafe(bounds.xy - state.Position.xz, 0));
                            var dotValueCheckPoint2 = math.dot(state.Forward,
                                math.normalizesafe(bounds.zw - state.Position.xz, 0));
                            var dotValueCheckPoint3 = math.dot(state.Forward,
                                math.normalizesafe(bounds.xw - state.Position.xz, 0));
                            var dotValueCheckPoint4 = math.dot(state.Forward,
                                math.normalizesafe(bounds.zy - state.Position.xz, 0));

                            dotValue = math.max(dotValueCheckPoint1,
                                math.max(dotValueCheckPoint2,
                                    math.max(dotValueCheckPoint3, math.max(dotValueCheckPoint4, dotValue))));
                            
                            isTargetInDefenderArea =
                                math.degrees(math.acos(dotValue)) <=
                                state.UnitData.rangeUnitDefendDetectionAngleHalf;
                        }
                    }

                    // High-priority candidates are empty towers for enemies only. They must be no
                    // farther than the current high-priority candidate and not inside the minimum
                    // range.
                    if (state.IsEnemy && hasEmptyTowerPlacesAndIsTower &&
                        sqDistance <= highPriorityTargetSqDist && sqDistance >= attackRangeMinSq)
                    {
                        // Melee enemies take a tower within EmptySiegeSearchRadiusSq. Ranged
                        // enemies need it within max range and inside the detection area computed
                        // above.
                        if ((state.IsMelee && sqDistance <= state.EmptySiegeSearchRadiusSq) ||
                            (!state.IsMelee && sqDistance <= attackSearchRangeMaxSq && isTargetInDefenderArea))
                        {
                            if (returnFirstAvailable || LineOfSightToTargetClear(ref state, current,
                                    closestPoint.ToF3()))
                            {
                                highPriorityTarget = current;
                                highPriorityTargetPos = closestPoint;
                                highPriorityTargetSqDist = sqDistance;

                                // In a normal scan, continue stops an accepted tower from also
                                // being weighed as a normal target. In a first-available scan it
                                // ends the loop.
                                if (!returnFirstAvailable)
                                {
                                    continue;
                                }

                                break;
                            }
                        }
                    }

                    // Enemies never take an empty tower as a normal target, even when it failed
                    // the high-priority checks.
                    if (state.IsEnemy)
                    {
                        if (hasEmptyTowerPlacesAndIsTower)
                        {
                            continue;
                        }
                    }
                    
                    // The comparison uses <=, so among equally distant buildings the one visited
                    // later replaces the earlier one.
                    if (sqDistance <= normalTargetSqDist && sqDistance >= attackRangeMinSq &&
                        sqDistance <= attackSearchRangeMaxSq)
                    {
                        // A melee unit that is not a wave enemy also needs free grid traversal to
                        // the building's closest point.
                        if (state.IsMelee && !state.IsWaveEnemy)
                        {
                            if(!_globalMap.GridTraversalFree(state.Position.xz, closestPoint, true))
                            {
                                continue;
                            }
                        }
                        
                        
                        if (!returnFirstAvailable && !LineOfSightToTargetClear(ref state, current, closestPoint.ToF3()))
                        {
                            continue;
                        }

                        normalTarget = current;
                        normalTargetPos = closestPoint;
                        normalTargetSqDist = sqDistance;

                        if (returnFirstAvailable)
                        {
                            break;
                        }
                    }
                }

                // The high-priority tower is reported even when a normal building was closer.
                if (highPriorityTarget != Entity.Null)
                {
                    foundBuilding = highPriorityTarget;
                    foundPosition = highPriorityTargetPos;
                    foundDistanceSq = highPriorityTargetSqDist;
                }
                else if (normalTarget != Entity.Null)
                {
                    foundBuilding = normalTarget;
                    foundPosition = normalTargetPos;
                    foundDistanceSq = normalTargetSqDist;
                }

                return foundBuilding != Entity.Null;
            }

            /// <summary>
            /// Sets the search ranges and picks which unit maps to scan, then delegates to
            /// ProcessClosestUnitSearchTarget. A non-enemy unit with the DefendPriority filter
            /// scans the high, medium and low priority maps in turn. All other cases scan state.Map
            /// once.
            /// </summary>
            private bool SearchClosestUnitTarget(ref CurrentInfo state, ref Random random, bool isSwitchFromTarget,
                out Entity foundUnit, out float2 foundUnitPosition, out float foundUnitDistanceSq,
                bool returnFirstAvailable, UnitSkillType skillType, bool ignoreTickCheck = false)
            {
                foundUnit = Entity.Null;
                foundUnitPosition = float2.zero;
                foundUnitDistanceSq = float.MaxValue;

                // The SearchTick gate is bypassed by returnFirstAvailable, isSwitchFromTarget or
                // ignoreTickCheck. NoEnemies always stops the search.
                if ((!returnFirstAvailable && !isSwitchFromTarget && !ignoreTickCheck && !state.SearchTick) ||
                    state.NoEnemies)
                    return false;

                var attackSearchRangeMax = state.AttackSearchRangeMax;
                var attackRangeMin = state.AttackRangeMin;
                
                if (skillType != UnitSkillType.None)
                {
                    attackSearchRangeMax = state.CastRangeMax(skillType);
                    attackRangeMin = state.CastRangeMin(skillType);
                }

                if (isSwitchFromTarget)
                {
                    // The switch radius replaces any cast range. Melee uses its own radius plus 5,
                    // and ranged uses the smaller of SWITCH_MAX_DISTANCE_RANGE and
                    // state.AttackSearchRangeMax. The minimum range is not changed.
                    attackSearchRangeMax =  state.IsMelee
                        ? state.UnitSizeData.radius + 5f
                        : Mathf.Min(SWITCH_MAX_DISTANCE_RANGE, state.AttackSearchRangeMax);
                }
                
                // The power level is passed by ref through every priority pass. A target accepted
                // in one pass raises the bar for the next.
                int currentSearchPowerLevel = 0;
                if (state.SearchFiler != UnitSearchFilter.DefendPriority || state.IsEnemy || returnFirstAvailable) 
                {
                    return ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, false,
                        attackSearchRangeMax, attackRangeMin, ref currentSearchPowerLevel,
                        out foundUnit, out foundUnitPosition, out foundUnitDistanceSq, state.Map, returnFirstAvailable);
                }

                // || short-circuits, so the first map that yields a unit ends the search. Each
                // call reassigns the out parameters, so the result comes from the last call made.
                return ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, true,
                           attackSearchRangeMax, attackRangeMin, ref currentSearchPowerLevel,
                           out foundUnit, out foundUnitPosition, out foundUnitDistanceSq, state.MapEnemyHighPriority,
                           false)
                       || ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, true,
                           attackSearchRangeMax, attackRangeMin, ref currentSearchPowerLevel,
                           out foundUnit, out foundUnitPosition, out foundUnitDistanceSq,
                           state.MapEnemyMediumPriority, false)
                       || ProcessClosestUnitSearchTarget(ref state, ref random, isSwitchFromTarget, true,
                           attackSearchRangeMax, attackRangeMin, ref currentSearchPowerLevel,
                           out foundUnit, out foundUnitPosition, out foundUnitDistanceSq, state.MapEnemyLowPriority,
                           false);
            }

            /// <summary>
            /// Scans one spatial map for the best unit in the ring. Candidates are accepted when
            /// they are in range, pass reachability and line of sight, and are either closer than
            /// the best so far or of higher power in a priority search. For melee wave enemies the
            /// final pick must also pass a forward-rectangle or attack-distance test.
            /// </summary>
            private bool ProcessClosestUnitSearchTarget(ref CurrentInfo state, ref Random random,
                bool isSwitchFromTarget, bool isPrioritySearch, float searchRangeMax,
                float searchRangeMin, ref int currentPowerForSearch, out Entity foundUnit, out float2 foundUnitPosition,
                out float foundUnitDistanceSq, SpatialSearchMap map, bool returnFirstAvailable)
            {
                foundUnit = Entity.Null;
                foundUnitPosition = float2.zero;
                foundUnitDistanceSq = float.MaxValue;

                if (map.CurrentDetailCount == 0)
                {
                    return false;
                }

                // closestUnitDistance holds the plain distance of the best candidate so far, not
                // its square.
                var closestUnitDistance = float.MaxValue;
                var foundUnitRadius = float.MaxValue;

                var waveState = state.IsWaveEnemy;
                var findForMeleeInWave = waveState && state.IsMelee && !returnFirstAvailable;
                
                map.BeginIterateParallel(state.Position.xz, searchRangeMax, searchRangeMin,
                    _nativeThreadIndex);
                
                while (map.IterateParallel(out var enumeratorOverflow, out var currentCircleOwerflow,
                           _nativeThreadIndex))
                {
                    // Only a non-priority search stops early at currentCircleOwerflow once a unit
                    // is found. A priority search scans the whole ring so that higher-power units
                    // further out are still compared.
                    if (!isPrioritySearch && currentCircleOwerflow && foundUnit != Entity.Null)
                    {
                        break;
                    }

                    Entity current = map.GetCurrentEntityParallel(_nativeThreadIndex);

                    if (enumeratorOverflow || current == Entity.Null)
                        continue;

                    // Units without size data, and units standing on a tower, are never
                    // candidates.
                    if (!_unitSizeBaseDataRO.HasComponent(current) || _unitOnTowerDataRO.HasComponent(current))
                        continue;

                    var currentTranslation = _translationDataRO[current].Value;

                    var currentRegion = _globalMap.GetRegionIdByPosition(currentTranslation.xz);

                    // A unit on a tower ignores regions entirely. Others need the target inside a
                    // region, and melee units also need it in their own area.
                    if (!state.IsOnTower)
                    {
                        if (currentRegion < 0)
                            continue;

                        if (state.IsMelee)
                        {
                            if (_globalMap.GetAreaIdByRegion(currentRegion) != state.AreaId)
                            {
                                continue;
                            }
                        }
                    }

                    // A working copy is used so the power level is only committed at the point
                    // where a candidate is actually accepted.
                    var lastTargetPower = currentPowerForSearch;

                    var skip = false;
                    // With returnFirstAvailable the power filters are skipped entirely, skip stays
                    // false, and candidates are judged on distance alone.
                    var powerFilterResult = !returnFirstAvailable &&
                                            CheckUnitPriorityFilters(isPrioritySearch, current, ref lastTargetPower, out skip);

                    if (skip)
                    {
                        continue;
                    }

                    // A ranged unit with a positive rangeUnitSearchRangeDelta widens the
                    // closer-than test by that delta on a random coin flip. Example: best at 10
                    // with delta 2 lets a candidate up to 12 replace it on that draw.
                    var hasRandomRangeDelta = !state.IsMelee && state.UnitData.rangeUnitSearchRangeDelta > 0 &&
                                              random.NextBool();

                    var targetDistance = math.distance(state.Position.xz, currentTranslation.xz);
                    var targetMapDist = Mathf.Pow(targetDistance, 2);

                    // The target's own radius plus 0.2 extends both ring limits. An active cocoon
                    // replaces it with the cocoon radius plus 0.2.
                    var radiusForTarget = _unitSizeBaseDataRO[current].value.Value.radius + 0.2f;
                    
                    if (_skillsUtility.HasEnabledSkill(current, UnitSkillType.Cocoon) &&
                        _cocoonSkillDataDataRO.HasComponent(current))
                    {
                        var cocoonData = _cocoonSkillDataDataRO[current];

                        if (cocoonData.IsInActiveState())
                        {
                            _skillsUtility.GetSkillData(current, out CocoonSkill cocoonSkill);
                            radiusForTarget = cocoonSkill.cocoonRadius + 0.2f;
                        }
                    }
                    
                    // Example: searchRangeMax 10 and target radius 1 give (11.2)² = 125.44, so a
                    // unit centered at distance 11 still counts as in range.
                    var totalRadiusTarget =  math.pow(searchRangeMax + radiusForTarget, 2);

                    var inMaxRange = targetMapDist <= totalRadiusTarget;
                    var inMinRange = targetMapDist >= Mathf.Pow(searchRangeMin + radiusForTarget, 2);
                    var closerThanFound =
                        targetMapDist <= Mathf.Pow(closestUnitDistance + (hasRandomRangeDelta
                            ? state.UnitData.rangeUnitSearchRangeDelta
                            : 0), 2);
                    
                    // The grid check applies only to melee units that are switching and are not
                    // wave enemies. All others pass.
                    var safeState = !isSwitchFromTarget || !state.IsMelee || state.IsWaveEnemy ||
                                    _globalMap.GridTraversalFree(state.Position.xz, currentTranslation.xz, true);

                    // A priority search accepts a higher-power unit even if it is farther away.
                    // Otherwise the candidate must be closer than the best so far.
                    if (inMaxRange && inMinRange && (powerFilterResult || closerThanFound) && safeState)
                    {
                        if (!returnFirstAvailable && !LineOfSightToTargetClear(ref state, current, currentTranslation))
                        {
                            continue;
                        }

                        foundUnit = current;
                        foundUnitPosition = currentTranslation.xz;
                        foundUnitDistanceSq = targetMapDist;
                        closestUnitDistance = targetDistance;

                        currentPowerForSearch = lastTargetPower;

                        if (findForMeleeInWave)
                        {
                            foundUnitRadius = radiusForTarget;
                        }

                        if (returnFirstAvailable)
                        {
                            break;
                        }
                    }
                }
                
                // For melee wave enemies, the chosen unit (if it has melee data) is dropped unless
                // it touches a rectangle ahead of the attacker in local space or lies within
                // attack range plus its radius plus _waveMeleeEnemySearchRadiusOverride.
                if (foundUnit != Entity.Null  && findForMeleeInWave && _meleeUnitDataRO.HasComponent(foundUnit))
                {
                    var foundUnitPositionInLocalSpace = math.mul(state.WorldToLocal,
                        new float4(foundUnitPosition.ToF3(), 1)).xz;

                    // Example: _waveMeleeEnemySearchRect (4, 20) with searchRangeMax 10 gives a
                    // rectangle spanning local x from -2 to 2 and from 0 to 10 along the other
                    // local axis.
                    float2 rect = new float2(_waveMeleeEnemySearchRect.x * 0.5f, math.min(searchRangeMax, _waveMeleeEnemySearchRect.y));

                    var radius = foundUnitRadius;

                    var inRectRange = UtilityMethods.CircleIntersectRect(new float4(-rect.x, 0, rect.x, rect.y),
                        foundUnitPositionInLocalSpace, radius);
                    
                    var allowSearchOnLargeDistance = foundUnitDistanceSq <= math.pow((state.AttackRangeMax + radius + _waveMeleeEnemySearchRadiusOverride), 2);

                    if (!inRectRange && !allowSearchOnLargeDistance)
                    {
                        foundUnit = Entity.Null;
                    }
                }

                if (foundUnit != Entity.Null)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Returns false when the target is blocked. For ranged attacks on non-buildings, cliff
            /// cells near the target block it. When state.IgnoreTargetsBehindObstacles is set,
            /// enabled projectile obstacles crossing the shot line also block it.
            /// </summary>
            private bool LineOfSightToTargetClear(ref CurrentInfo state, Entity targetEntity, float3 targetPosition)
            {
                if (!state.IsMelee && !_buildingBaseDataRO.HasComponent(targetEntity))
                {
                    var castOffset = targetPosition.xz - state.Position.xz;

                    // The cliff check runs only when the target is more than one grid cell away.
                    if (math.lengthsq(castOffset) > _globalMap.CellSize * _globalMap.CellSize)
                    {
                        // The segment checked runs from the target back toward the attacker by two
                        // cell sizes. Example: cell size 2 and an offset of (10, 0) give a segment
                        // from the target to the target minus (4, 0). A false result from
                        // GridTraversalCellFlag blocks the target.
                        var safeOffset = math.normalizesafe(castOffset) * _globalMap.CellSize;
                        if (!_globalMap.GridTraversalCellFlag(targetPosition.xz,
                                targetPosition.xz - safeOffset * 2,
                                GlobalMapCellFlags.SmallCliff | GlobalMapCellFlags.BigCliff))
                        {
                            return false;
                        }
                    }
                }

                // Without IgnoreTargetsBehindObstacles, projectile obstacles are not checked at
                // all.
                if (!state.IgnoreTargetsBehindObstacles)
                {
                    return true;
                }

                // The shot starts at the unit's position raised by the x component of its shoot
                // point offset, and aims 3 units above the target.
                var attackerShootPointOffset = _projectileAffectUtility.GetData(state.Entity).shootPointOffset;

                var attackerPosition = state.Position;
                attackerPosition.y += attackerShootPointOffset.x;

                var attackTargetPosition = targetPosition + new float3(0, 3, 0);

                _projectileObstaclesMap.BeginTraversLineParallel(attackerPosition.xz,
                    attackTargetPosition.xz, _nativeThreadIndex);

                while (_projectileObstaclesMap.TraversLineParallel(out var enumeratorOverflow, _nativeThreadIndex))
                {
                    var current = _projectileObstaclesMap.GetCurrentEntityTraversParallel(_nativeThreadIndex);

                    if (enumeratorOverflow || current == default)
                    {
                        continue;
                    }

                    // An obstacle needs obstacle, parent and LocalToWorld data to be tested.
                    // Entries missing any of them are ignored.
                    if (!_projectileObstacleBaseDataRO.HasComponent(current) ||
                        !_parentDataRO.HasComponent(current) || !_localToWorldDataRO.HasComponent(current))
                        continue;

                    var obstacle = _projectileObstacleBaseDataRO[current];
                    var localToWorldData = _localToWorldDataRO[current];
                    var parent = _parentDataRO[current].Value;

                    if (!obstacle.enabled)
                        continue;
                    
                    // Obstacles belonging to the tower the unit stands on, or to the target
                    // itself, never block.
                    if(state.IsOnTower && parent == state.TowerEntity)
                        continue;

                    if (parent == targetEntity)
                        continue;

                    // Any single intersection with the line from shoot point to aim point blocks
                    // line of sight.
                    bool isIntersect = UtilityMethods.IntersectFrustum(obstacle, localToWorldData,
                        attackerPosition, attackTargetPosition,
                        out var boxIntersectPoint, out var _, false);
                    
                    if (isIntersect)
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Power filter for priority searches. A candidate with higher power than
            /// currentTargetPower returns true and raises the ref value. One with equal or lower
            /// power is marked skip, but only once a positive power is recorded. Example: current 3
            /// and candidate 3 means skip. Candidate 5 returns true and sets 5. With current 0, any
            /// candidate is accepted.
            /// </summary>
            private bool CheckUnitPriorityFilters(bool isPrioritySearch,
                Entity possibleNewTargetEntity,
                ref int currentTargetPower,
                out bool skip)
            {
                skip = false;

                // A non-priority search, or a candidate without unit base data, returns false with
                // skip false, so the candidate is judged on distance only.
                if (!isPrioritySearch || !_unitBaseDataRO.HasComponent(possibleNewTargetEntity))
                {
                    return false;
                }

                var possibleNewTargetPower = _unitBaseDataRO[possibleNewTargetEntity].value.Value.powerLevel;

                if (possibleNewTargetPower <= currentTargetPower && currentTargetPower > 0)
                {
                    skip = true;
                    return false;
                }

                currentTargetPower = possibleNewTargetPower;
                return true;
            }
        }
    }
}
