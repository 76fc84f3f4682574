/*
 * Checks whether the selected units in the query can reach the ray target and records the result
 * in the shared RayState. Melee chunks count only when a unit shares a map area with the target
 * (or a valid building edge for an enemy building). Ranged chunks use UnitAttackUtility; when its
 * check fails with a timeout and the unit is in another area, an (area id, object id) pair is
 * added to the request set in the form UpdateAttackRayStateJob reads. In attack-point mode only
 * chunks with both siege and range components count, and their projectile affect radius raises the
 * stored radius.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems.InputSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using static Unity.Mathematics.math;

namespace Systems.GameStateSystems {
    [BurstCompile]
    public struct UpdateSelectedUnitRayStateJob : IJobEntityBatch {
        /// <summary>
        /// True selects attack-point mode, which ignores the enemy ray target and gathers affect
        /// radii; false is move mode.
        /// </summary>
        [ReadOnly] private bool _isAttackPoint;
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<ObjectId> _objectIdHandle;
        [ReadOnly] private ComponentTypeHandle<RangeUnit> _rangeUnitTypeHandle;
        [ReadOnly] private ComponentTypeHandle<SiegeUnit> _siegeTypeHandle;
        [ReadOnly] private ComponentTypeHandle<Translation> _translationTypeHandle;
        [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseTypeHandle;
        [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
        [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;
        [ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitResearchUtility;
        [ReadOnly] private ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData> _projectileUtility;
        private NativeReference<RayState> _rayState;
        private PlayerInputState _playerInputState;
        private GlobalMap _globalMap;
        /// <summary>
        /// Receives x = unit's area id, y = its ObjectId value, for units whose range check timed
        /// out outside the target's area.
        /// </summary>
        [WriteOnly] private NativeParallelHashSet<int2> _attackRangeRequests;
        
        public static void Run(SystemBase system, bool isAttackPoint, NativeParallelHashSet<int2> attackRangeRequests, EntityQuery query) {
            // Nothing is scheduled when the query matches no chunks at all, filters aside.
            if (query.IsEmptyIgnoreFilter) {
                return;
            }
            
            var job = new UpdateSelectedUnitRayStateJob {
                _isAttackPoint = isAttackPoint,
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _objectIdHandle = system.GetComponentTypeHandle<ObjectId>(true),
                _rangeUnitTypeHandle = system.GetComponentTypeHandle<RangeUnit>(true),
                _siegeTypeHandle = system.GetComponentTypeHandle<SiegeUnit>(true),
                _translationTypeHandle = system.GetComponentTypeHandle<Translation>(true),
                _unitSizeBaseTypeHandle = system.GetComponentTypeHandle<UnitSizeBase>(true),
                _translation = system.GetComponentDataFromEntity<Translation>(true),
                _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
                _unitResearchUtility = ResearchAffectUtility<ResearchUnitAffectData, UnitBase,
                    UnitBaseData>.Get(system),
                _projectileUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase,
                    ProjectileData>.Get(system),
                _playerInputState = PlayerInputSystem.PlayerInputState,
                _globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container,
                _rayState = GameState.RayState,
                _attackRangeRequests = attackRangeRequests
            };

            job.Run(query);
        }
        
        /// <summary>
        /// Runs once per batch; RayState is read at the start and written at the end, so flags
        /// accumulate across batches.
        /// </summary>
        public void Execute(ArchetypeChunk batchInChunk, int batchIndex) {
            var rayState = _rayState.Value;
            // In move mode nothing is done when an attack target is already available.
            if (!_isAttackPoint && rayState.state.Has(RayGameState.AvailableAttackTarget)) {
                return;
            }
            
            bool hasSiege = batchInChunk.Has(_siegeTypeHandle);
            bool hasRange = batchInChunk.Has(_rangeUnitTypeHandle);
            // Attack points can only be served by units that are both siege and ranged.
            if (_isAttackPoint && (!hasSiege || !hasRange)) {
                return;
            }
            
            bool targetAvailable = rayState.state.Has(_isAttackPoint
                ? RayGameState.AvailableAttackPosition
                : RayGameState.AvailableMovePosition);
            // A melee chunk can only set a flag that is already set, so it is skipped.
            if (!hasRange && targetAvailable) {
                return;
            }

            bool isRayEnemy = !_isAttackPoint && rayState.state.Has(RayGameState.IsRayEnemy);
            float2 targetPosition = isRayEnemy
                ? _translation[rayState.rayObject].Value.xz
                : _playerInputState.groundPosition;
            // Area of the target, compared with each unit's area to decide whether a timed-out
            // unit is queued as a request.
            int targetId = _globalMap.GetAreaIdByPosition(targetPosition);

            var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
            var objectIdArr = batchInChunk.GetNativeArray(_objectIdHandle);
            var unitSizeArr = batchInChunk.GetNativeArray(_unitSizeBaseTypeHandle);
            var translationArr = batchInChunk.GetNativeArray(_translationTypeHandle);

            for (int i = 0; i < entities.Length; i++) {
                var entity = entities[i];
                var translation = translationArr[i];
                float2 position = translation.Value.xz;
                int areaId = _globalMap.GetAreaIdByPosition(position); 
                
                // For an enemy building, ranged or siege units aim at the nearest point of its
                // bounds to them, and the target area is recomputed from that point.
                if (isRayEnemy && (hasRange || hasSiege) && _buildingBase.HasComponent(rayState.rayObject)) {
                    targetPosition = UtilityMethods.ClosestPointOnRect(
                        _buildingBase[rayState.rayObject].currentMapWorldBounds, position);
                    targetId = _globalMap.GetAreaIdByPosition(targetPosition);
                }
                
                // melee unit cannot send attack data between maps
                if (!hasRange) {
                    // First melee unit that qualifies sets the flag and ends the batch loop.
                    if (ProcessMeleeUnit(areaId, rayState)) {
                        targetAvailable = true;
                        break;
                    }
                    continue;
                }
                
                var unitBase = _unitResearchUtility.GetData(entity);

                float rayRadius = isRayEnemy && !rayState.state.Has(RayGameState.IsRayBuilding)
                    ? _unitSizeBase[rayState.rayObject].value.Value.radius + 0.2f
                    : 0;
                float unitRadius = unitSizeArr[i].value.Value.radius;
                var attackUtility = new UnitAttackUtility(unitRadius, rayRadius, position, unitBase, false);
                // Range check that can also report a timeout; a failure without timeout rejects
                // the unit.
                if (!attackUtility.IsInAttackRange(targetPosition, out bool timeout)) {
                    if (!timeout) {
                        continue;
                    }
                    
                    // Timed-out units in another area are handed on as requests; a timed-out unit
                    // in the target's own area falls through and counts as able to reach.
                    if (areaId != targetId) {
                        _attackRangeRequests.Add(new int2 {
                            x = areaId,
                            y = objectIdArr[i].value
                        });
                        continue;
                    }
                }

                // Set for units in range and for timed-out units in the target's area.
                targetAvailable = true;

                // Ballista single direction attack beam, so why we count afRadius.
                if (_isAttackPoint && unitBase.type != UnitType.Ballista) {
                    var projData = _projectileUtility.GetData(entity);
                    rayState.attackPointAffectRadius = max(rayState.attackPointAffectRadius, projData.affectRadius);
                }
            }
            
            if (targetAvailable) {
                rayState.state.Add(_isAttackPoint
                    ? RayGameState.AvailableAttackPosition
                    : RayGameState.AvailableMovePosition);
            }

            _rayState.Value = rayState;
        }

        /// <summary>
        /// Decides melee reach only by matching map areas: the ground cursor area, the enemy unit's
        /// area, or any valid edge area of an enemy building.
        /// </summary>
        private bool ProcessMeleeUnit(int areaId, RayState rayState) {
            // Reached only in move mode, since attack-point mode drops chunks without RangeUnit,
            // so this flag test matches isRayEnemy.
            if (!rayState.state.Has(RayGameState.IsRayEnemy)) {
                return areaId == _globalMap.GetAreaIdByPosition(_playerInputState.groundPosition);
            }

            if (!rayState.state.Has(RayGameState.IsRayBuilding)) {
                return areaId == _globalMap.GetAreaIdByPosition(_translation[rayState.rayObject].Value.xz);
            }
            
            var buildingBounds = _buildingBase[rayState.rayObject].currentMapWorldBounds;
            // Returns which of the four building edges are valid and their area ids; a melee unit
            // qualifies if any valid edge lies in its area.
            var edgeValid = _globalMap.GetBuildingEdgePoints(buildingBounds, out _, out _, out var edgeAreaIds, areaId);
            
            if (edgeValid.x && edgeAreaIds.x == areaId) {
                return true;
            }
            if (edgeValid.y && edgeAreaIds.y == areaId) {
                return true;
            }
            if (edgeValid.z && edgeAreaIds.z == areaId) {
                return true;
            }
            if (edgeValid.w && edgeAreaIds.w == areaId) {
                return true;
            }

            return false;
        }
    }
}
