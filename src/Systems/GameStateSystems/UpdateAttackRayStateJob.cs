/*
 * Checks whether map areas named in a set of (area id, object id) requests can reach the ray
 * target, and in attack-point mode finds the largest projectile affect radius among units able to
 * hit the point. Execute first groups the requests into a DataStorage, computing each distinct
 * object's ranges once through GetUnitRangeData. It then asks GetAreaMaxAttackRange for each
 * area's widest ranges, searches the global map for a free position in that area near the target,
 * and compares its squared distance with the area's largest squared attack range. Results go into
 * the shared RayState, which is read at the start and written back once at the end; in
 * attack-point mode each reachable area is also added to the unit area map.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using Components.SingletonComponents;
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
    public struct UpdateAttackRayStateJob : IJob {
        /// <summary>
        /// True selects attack-point mode: the ray is then never treated as an enemy, affect radii
        /// are gathered and reachable areas are written to _unitAreaMap. False is move mode, which
        /// only sets the availability flag.
        /// </summary>
        [ReadOnly] private bool _isAttackPoint;
        [ReadOnly] private PlayerInputState _playerInputState;
        [ReadOnly] private GlobalMap _globalMap;
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
        /// <summary>
        /// Each entry holds the area id in x and the object id in y; the object id is the key into
        /// _prefabMap.
        /// </summary>
        [ReadOnly] private NativeParallelHashSet<int2> _attackRangeRequests;
        [ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitResearchUtility;
        [ReadOnly] private ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData> _projectileUtility;
        [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
        [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;

        /// <summary>
        /// Read once at the start of Execute and written back once at its end, so flags and radius
        /// set earlier by other jobs carry through.
        /// </summary>
        private NativeReference<RayState> _rayState;
        /// <summary>
        /// Filled only in attack-point mode, with one entry per area whose free position lies
        /// within attack range, holding that position and its squared distance.
        /// </summary>
        [WriteOnly] private NativeParallelHashMap<int, BetweenAreaRangeAttackData> _unitAreaMap;

        // Set higher values to add border along building bounds rectangle 
        private static readonly float4 BOUNDS_OFFSET = new float4(-0.1f, -0.1f, 0.1f, 0.1f);

        /// <summary>
        /// Per-object ranges: SearchRange (attack range plus unit radius) sizes the free-position
        /// search, and MaxAttackRangeSq adds the ray target's radius and is stored squared for
        /// comparison with distancesq.
        /// </summary>
        private struct UnitRangeData {
            public float AffectRadius;
            public float SearchRange;
            public float MaxAttackRangeSq;
        }

        // Storage optimized set values.
        private struct DataStorage {
            /// <summary>
            /// Largest AffectRadius across all requested objects, raised only in attack-point mode;
            /// the area loop uses it to skip scanning objects once the current radius already meets
            /// it.
            /// </summary>
            public float MaxAffectRadius;
            /// <summary>
            /// Distinct area ids; AreaObjectMap lists each area's object ids, and ObjectRangeMap
            /// holds ranges once per object id.
            /// </summary>
            public NativeParallelHashSet<int> AreaHasSet;
            public NativeParallelMultiHashMap<int, int> AreaObjectMap;
            public NativeParallelHashMap<int, UnitRangeData> ObjectRangeMap;

            /// <summary>
            /// All three containers use Temp allocation sized to the request set's capacity, so
            /// they cannot outgrow it when every request lands in a separate area or object.
            /// </summary>
            public DataStorage(int capacity) {
                MaxAffectRadius = 0;
                AreaHasSet = new NativeParallelHashSet<int>(capacity, Allocator.Temp);
                AreaObjectMap = new NativeParallelMultiHashMap<int, int>(capacity, Allocator.Temp);
                ObjectRangeMap = new NativeParallelHashMap<int, UnitRangeData>(capacity, Allocator.Temp);
            }

            /// <summary>
            /// Records the area and the pair, then reports whether the object's ranges are already
            /// known, so the caller computes them only the first time an object id appears, even
            /// when it shows up in several areas.
            /// </summary>
            public bool AddRequest(int2 request) {
                int areaId = request.x;
                int objectId = request.y;
                AreaHasSet.Add(areaId);
                AreaObjectMap.Add(areaId, objectId);
                return ObjectRangeMap.ContainsKey(objectId);
            }
        }

        /// <summary>
        /// Fills the job from singletons, PlayerInputSystem and GameState, then runs it
        /// synchronously on the calling thread.
        /// </summary>
        public static void Run(SystemBase system, bool isAttackPoint,
            NativeParallelHashSet<int2> attackRangeRequests) {
            new UpdateAttackRayStateJob {
                _isAttackPoint = isAttackPoint,
                _playerInputState = PlayerInputSystem.PlayerInputState,
                _globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container,
                _prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                _attackRangeRequests = attackRangeRequests,
                      
                _unitResearchUtility = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
                _projectileUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>.Get(system),
                _translation = system.GetComponentDataFromEntity<Translation>(true),
                _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
                _rayState = GameState.RayState,
                _unitAreaMap = GameState.UnitAreaMap
            }.Run();
        }
        
        public void Execute() {
            var rayState = _rayState.Value;
            // Always false in attack-point mode, so there the target is the ground position and no
            // ray radius or building bounds are used.
            bool isRayEnemy = !_isAttackPoint && rayState.state.Has(RayGameState.IsRayEnemy);
            var storage = new DataStorage(_attackRangeRequests.Capacity);
            var renderRequests = _attackRangeRequests.ToNativeArray(Allocator.Temp);
            
            for (int i = 0; i < renderRequests.Length; i++) {
                var request = renderRequests[i];
                
                // Check for previously used request to avoid cache-miss and repetitive calculations
                if (!storage.AddRequest(request)) {
                    // Reached only for the first occurrence of an object id; later requests for it
                    // reuse this entry.
                    storage.ObjectRangeMap[request.y] = GetUnitRangeData(request.y, isRayEnemy, ref storage.MaxAffectRadius);
                }
            }

            bool targetAvailable = false;
            // Starts from the stored radius and can only grow in the area loop.
            float attackPointAffectRadius = rayState.attackPointAffectRadius;
            float rayBuildingHalfDiagonal = 0;
            var targetPosition = GetTargetPosition(isRayEnemy);
            if (isRayEnemy && _buildingBase.HasComponent(rayState.rayObject)) {
                var bounds = _buildingBase[rayState.rayObject].currentMapWorldBounds;
                // Half the longer side of the building bounds, e.g. bounds (0, 0, 6, 2) give
                // max(6, 2) / 2 = 3; it widens the search so free positions around a large
                // building are still found from its centre.
                rayBuildingHalfDiagonal = max(bounds.z - bounds.x, bounds.w - bounds.y) / 2f;
            }
            
            var targetAreas = storage.AreaHasSet.ToNativeArray(Allocator.Temp);
            for (int i = 0; i < targetAreas.Length; i++) {
                int areaId = targetAreas[i];
                float2 areaAttackRange = GetAreaMaxAttackRange(areaId, ref storage);
                // An area whose widest search range is zero or negative cannot reach anything, so
                // no map search is made.
                if (areaAttackRange.x + float.Epsilon <= 0) {
                    continue;
                }

                // Search radius is the widest range plus half the building diagonal plus one,
                // rounded; e.g. 10.4 + 3 + 1 = 14.4 gives 14.
                if (!_globalMap.GetFirstFreePosition(targetPosition, out var freePosition, areaId,
                        (int)round(areaAttackRange.x + rayBuildingHalfDiagonal + 1))) {
                    continue;
                }

                if (isRayEnemy && _buildingBase.HasComponent(rayState.rayObject)) {
                    // For an enemy building the distance is measured from the free position to the
                    // nearest point of the bounds widened by BOUNDS_OFFSET, not to the building
                    // centre.
                    targetPosition = UtilityMethods.ClosestPointOnRect(
                        _buildingBase[rayState.rayObject].currentMapWorldBounds + BOUNDS_OFFSET, freePosition);
                }

                float distanceSq = distancesq(targetPosition, freePosition);
                // Compared with the area's largest squared range, so one long-range unit is enough
                // to mark the area as reachable.
                if (distanceSq > areaAttackRange.y) {
                    continue;
                }

                targetAvailable = true;

                // Move mode needs only the availability flag, so no area data or affect radius is
                // gathered.
                if (!_isAttackPoint) {
                    continue;
                }

                _unitAreaMap.Add(areaId,
                    new BetweenAreaRangeAttackData(freePosition, distanceSq));

                // Skips scanning the area's objects when the current radius already equals or
                // exceeds the largest one any object can give.
                if (attackPointAffectRadius + float.Epsilon > storage.MaxAffectRadius) {
                    continue;
                }
                
                if (!storage.AreaObjectMap.TryGetFirstValue(areaId, out int objectId, out var iterator)) {
                    continue;
                }
                
                do {
                    var range = storage.ObjectRangeMap[objectId];
                    // An object raises the radius only if it is larger than the current value and
                    // the free position is strictly inside that object's own squared attack range.
                    if (attackPointAffectRadius >= range.AffectRadius || distanceSq >= range.MaxAttackRangeSq) continue;
                    attackPointAffectRadius = range.AffectRadius;
                } while (storage.AreaObjectMap.TryGetNextValue(out objectId, ref iterator));
            }
            
            if (targetAvailable) {
                rayState.state.Add(_isAttackPoint
                    ? RayGameState.AvailableAttackPosition
                    : RayGameState.AvailableMovePosition);
            }

            // Takes the max with the stored value so this job never lowers a radius set earlier.
            rayState.attackPointAffectRadius = max(rayState.attackPointAffectRadius, attackPointAffectRadius);
            _rayState.Value = rayState;
        }

        /// <summary>
        /// Builds one object's ranges from its prefab entity with research modifiers applied;
        /// hasTarget is the caller's isRayEnemy.
        /// </summary>
        private UnitRangeData GetUnitRangeData(int objectId, bool hasTarget, ref float maxAffectRadius) {
            var rayState = _rayState.Value;
            var entity = _prefabMap[objectId];
            var unitBase = _unitResearchUtility.GetData(entity);

            // Ballista units contribute no affect radius, and move mode needs none.
            float affectRadius = _isAttackPoint && unitBase.type != UnitType.Ballista
                ? _projectileUtility.GetData(entity).affectRadius
                : 0;
            // For an enemy unit (not a building) the ray object's radius plus 0.2 extends the
            // reachable distance, since units hit its edge rather than its centre.
            float rayRadius = hasTarget && !rayState.state.Has(RayGameState.IsRayBuilding)
                ? _unitSizeBase[rayState.rayObject].value.Value.radius + 0.2f
                : 0;
            
            if (_isAttackPoint) {
                maxAffectRadius = max(maxAffectRadius, affectRadius);
            }

            float unitRadius = _unitSizeBase[entity].value.Value.radius;
            // Example: attack range 10, unit radius 0.5, ray radius 1.2 give SearchRange 10.5 and
            // MaxAttackRangeSq 11.7² = 136.89.
            return new UnitRangeData {
                AffectRadius = affectRadius,
                SearchRange = unitBase.maxAttackRange + unitRadius,
                MaxAttackRangeSq = pow(unitBase.maxAttackRange + unitRadius + rayRadius, 2)
            };
        }

        private float2 GetTargetPosition(bool hasTarget) {
            // Enemy ray targets use the ray object's ground-plane position; otherwise the player's
            // ground cursor position is used.
            return hasTarget ? _translation[_rayState.Value.rayObject].Value.xz : _playerInputState.groundPosition;
        }

        // X: maxAttackRad. Y: maxAttackRadSq
        private float2 GetAreaMaxAttackRange(int areaId, ref DataStorage dataStorage) {
            // Both maxima are taken independently, so x and y may come from different objects; an
            // area without objects returns zeros, which Execute skips.
            float maxAttackRad = 0;
            float maxAttackRadSq = 0;
            
            if (!dataStorage.AreaObjectMap.TryGetFirstValue(areaId, out int objectId, out var iterator)) {
                return new float2(maxAttackRad, maxAttackRadSq);
            }
            
            do {
                maxAttackRad = max(maxAttackRad, dataStorage.ObjectRangeMap[objectId].SearchRange);
                maxAttackRadSq = max(maxAttackRadSq, dataStorage.ObjectRangeMap[objectId].MaxAttackRangeSq);
            } while (dataStorage.AreaObjectMap.TryGetNextValue(out objectId, ref iterator));
            
            return new float2(maxAttackRad, maxAttackRadSq);
        }
    }
}
