/*
 * Checks whether units sitting in tower places can reach the ray target, for each tower entity in
 * the query. Each batch reads RayState, tests every occupied place with UnitAttackUtility using
 * the tower's place metadata and research range modifier, and writes RayState back. Since the job
 * runs synchronously, a later batch sees flags and affect radius from earlier ones. In
 * attack-point mode only siege units count, and their projectile affect radius raises the stored
 * attack-point radius.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using Systems.InputSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using static Unity.Mathematics.math;

namespace Systems.GameStateSystems {
    [BurstCompile]
    public struct UpdateSelectedTowerRayStateJob : IJobEntityBatch {
        /// <summary>
        /// True selects attack-point mode: only siege units are tested and affect radii are
        /// gathered; false is move mode, which only sets the move flag.
        /// </summary>
        [ReadOnly] private bool _isAttackPoint;
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<TowerPlace> _towerPlaceTypeHandler;

        [ReadOnly] private ComponentDataFromEntity<SiegeUnit> _siegeUnit;
        [ReadOnly] private ComponentDataFromEntity<Translation> _translation;
        [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;

        [ReadOnly] private PlayerInputState _playerInputState;
        [ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitResearchUtility;
        [ReadOnly] private ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify> _towerResearchUtility;
        [ReadOnly] private ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData> _projectileUtility;
        /// <summary>
        /// Gives read access to each tower's places buffer and metadata; towers without places or
        /// with all places empty are skipped.
        /// </summary>
        [ReadOnly] private TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;

        private NativeReference<RayState> _rayState;

        public static void Run(SystemBase system, bool isAttackPoint, EntityQuery query) {
            var job = new UpdateSelectedTowerRayStateJob {
                _isAttackPoint = isAttackPoint,

                _entityTypeHandle = system.GetEntityTypeHandle(),
                _towerPlaceTypeHandler = system.GetComponentTypeHandle<TowerPlace>(true),

                _siegeUnit = system.GetComponentDataFromEntity<SiegeUnit>(true),
                _translation = system.GetComponentDataFromEntity<Translation>(true),
                _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                _buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),

                _playerInputState = PlayerInputSystem.PlayerInputState,
                _rayState = GameState.RayState,
                _unitResearchUtility = ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
                _towerResearchUtility = ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify>.Get(system),
                _projectileUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>.Get(system),
                _towerPlacesUtility = TowerPlacesUtility.PlacesROMetadataRO.Initialize(system)
            };
            
            job.Run(query);
        }

        /// <summary>
        /// Runs once per batch of tower entities; ray state flows from one batch to the next
        /// through _rayState.
        /// </summary>
        public void Execute(ArchetypeChunk batchInChunk, int batchIndex) {
            var rayState = _rayState.Value;
            // In move mode nothing is done when an attack target is already available.
            if (!_isAttackPoint && rayState.state.Has(RayGameState.AvailableAttackTarget)) {
                return;
            }
            
            var entities = batchInChunk.GetNativeArray(_entityTypeHandle);
            var towerPlaces = batchInChunk.GetNativeArray(_towerPlaceTypeHandler);
            // Starts from the flag already set, so a false result here never clears a true one
            // from an earlier job or batch.
            bool targetAvailable = rayState.state.Has(_isAttackPoint
                ? RayGameState.AvailableAttackPosition
                : RayGameState.AvailableMovePosition);

            // Always false in attack-point mode, so the ground cursor position is then the target.
            bool isRayEnemy = !_isAttackPoint && rayState.state.Has(RayGameState.IsRayEnemy);
            float2 targetPosition = isRayEnemy
                ? _translation[rayState.rayObject].Value.xz
                : _playerInputState.groundPosition;

            for (int i = 0; i < towerPlaces.Length; i++) {
                var towerPlace = towerPlaces[i];
                if (!_towerPlacesUtility.HasPlaces(entities[i]) || _towerPlacesUtility.IsEmpty(entities[i])) {
                    continue;
                }

                var towerModifiers = _towerResearchUtility.GetData(entities[i]);
                var placesBuffer = _towerPlacesUtility.GetReadablePlacesBuffer(entities[i]);
                var placesMetadata = _towerPlacesUtility.GetPlacesMetadata(entities[i]);
                
                for (int j = 0; j < placesBuffer.Length; j++) {
                    var unit = placesBuffer[j].Unit;
                    // Empty places are skipped, and in attack-point mode so are units without a
                    // SiegeUnit component.
                    if (unit == Entity.Null || (_isAttackPoint && !_siegeUnit.HasComponent(unit))) {
                        continue;
                    }

                    float2 unitPosition = placesBuffer[j].Place.xz;
                    var unitBase = _unitResearchUtility.GetData(unit);

                    // For an enemy building the target becomes the point on its bounds nearest to
                    // this unit's place, and it is recomputed per unit.
                    if (isRayEnemy && _buildingBase.HasComponent(rayState.rayObject)) {
                        targetPosition = UtilityMethods.ClosestPointOnRect(
                            _buildingBase[rayState.rayObject].currentMapWorldBounds, unitPosition);
                    }
                    
                    // Enemy units add their radius plus 0.2 to the reach; buildings add nothing
                    // because their edge point is used instead.
                    float rayRadius = isRayEnemy && !rayState.state.Has(RayGameState.IsRayBuilding)
                        ? _unitSizeBase[rayState.rayObject].value.Value.radius + 0.2f
                        : 0;
                    float unitRadius = _unitSizeBase[unit].value.Value.radius;
                    
                    var attackUtility = new UnitAttackUtility(unitRadius, rayRadius, unitPosition, unitBase, false);
                    // Range check uses the place, the tower's places metadata and the tower's
                    // research range modifier.
                    if (!attackUtility.IsInAttackRange(targetPosition, towerPlace, placesMetadata, towerModifiers.range)) {
                        continue;
                    }

                    targetAvailable = true;

                    // Ballista single direction attack beam, so why we count afRadius.
                    if (!_isAttackPoint || unitBase.type == UnitType.Ballista) {
                        break;
                    }
                        
                    var projData = _projectileUtility.GetData(unit);
                    // Keeps the largest affect radius among all siege units in range.
                    rayState.attackPointAffectRadius = max(rayState.attackPointAffectRadius, projData.affectRadius);
                }
            }

            // Only ever adds the flag; it is never removed here.
            if (targetAvailable) {
                rayState.state.Add(_isAttackPoint
                    ? RayGameState.AvailableAttackPosition
                    : RayGameState.AvailableMovePosition);
            }

            _rayState.Value = rayState;
        }
    }
}
