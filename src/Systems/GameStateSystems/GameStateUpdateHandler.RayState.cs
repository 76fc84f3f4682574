/*
 * Derives per-frame state about what the player's cursor ray points at, for the game-state update
 * system. UpdateRayState builds a RayState flag set from player input, the global map cell under
 * the ground position and the components of the hit entity. It returns as soon as a check rules
 * out the remaining flags. UpdateRayTargetState reads the stored RayState, the selection state and
 * the UI action type. When an attack applies, it runs three jobs that share _attackRangeRequests
 * and GameState.UnitAreaMap. The other helpers reset squad entries to their default and copy
 * formation maps from a singleton into GameState.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Systems.GameStateSystems
{
    public partial class GameStateUpdateHandler : SystemBaseSimulation
    {
        private RayState UpdateRayState()
        {
            // The flag set starts empty, and each check below adds to rayState.state.
            var rayState = new RayState();

            var playerInputState = Systems.InputSystems.PlayerInputSystem.PlayerInputState;

            if (playerInputState.isOverGui)
                rayState.state.Add(RayGameState.IsOverGui);

            if (playerInputState.isOverMinimap)
                rayState.state.Add(RayGameState.IsOverMinimap);

            var globalMap = GetSingleton<GlobalMapFriendlySingleton>().Container;

            // A negative index means the ground position is outside the playable area, so no
            // walkability flag is added; the GUI and minimap flags still stand.
            var playableIndex = globalMap.GetPlayableMapCellIndex(playerInputState.groundPosition);
            if (playableIndex >= 0)
            {
                // The playable index is translated into an index of the full cell map before the
                // flags are read.
                var index = globalMap.PlayableCellsIndexes[playableIndex];
                var cellFlags = globalMap.FullCellMap[index];
                // Ground counts as walkable only when none of the water, cliff or single-stone
                // bits are set.
                if (!UtilityMethods.IsAnyBitSet(cellFlags,
                        GlobalMapCellFlags.Water | GlobalMapCellFlags.SmallCliff | GlobalMapCellFlags.BigCliff | GlobalMapCellFlags.SingleStone))
                    rayState.state.Add(RayGameState.IsGroundWalkable);
            }

            // Walkability is computed before this return, so it is reported even when no entity is
            // hit or the cursor is over the GUI.
            if (playerInputState.isOverGui || playerInputState.rayObject == Entity.Null)
                return rayState;

            if (!HasComponent<Translation>(playerInputState.rayObject))
                return rayState;

            // Entities that are dead, marked for delayed destroy or awaiting building destruction
            // get no HasRay flag, so they are treated like empty ground.
            if (HasComponent<DelayedDestroy>(playerInputState.rayObject)
                || HasComponent<Dead>(playerInputState.rayObject))
                return rayState;

            if (HasComponent<BuildingDestroyRequest>(playerInputState.rayObject))
                return rayState;

            var isRayEnemy = HasComponent<Enemy>(playerInputState.rayObject);

            rayState.rayObject = playerInputState.rayObject;
            rayState.state.Add(RayGameState.HasRay);

            // Only non-enemy units can be healed. Max health comes from research-adjusted
            // HealthBase data rather than from Health, so a unit at 80 of a research-raised max of
            // 120 is flagged.
            if (!isRayEnemy && HasComponent<UnitBase>(playerInputState.rayObject))
            {
                var data = ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(this);
                var baseData = data.GetData(playerInputState.rayObject);
                var rayHealth = GetComponent<Health>(playerInputState.rayObject);
                if (rayHealth.currentHealth < baseData.maxHealth)
                    rayState.state.Add(RayGameState.AvailableUnitHeal);
            }

            if (HasComponent<PickableResource>(playerInputState.rayObject))
                rayState.state.Add(RayGameState.IsRayPickable);
            
            if (isRayEnemy)
                rayState.state.Add(RayGameState.IsRayEnemy);
            // A non-building returns here with HasRay and any unit, pickable or enemy flags it
            // earned.
            if (!HasComponent<BuildingBase>(playerInputState.rayObject))
                return rayState;

            rayState.state.Add(RayGameState.IsRayBuilding);

            // A building still under construction keeps only IsRayBuilding and gets no converter
            // or tower flags.
            if (HasComponent<InConstruction>(playerInputState.rayObject))
                return rayState;

            if (HasComponent<UndeadConverterBase>(playerInputState.rayObject))
                rayState.state.Add(RayGameState.IsZombiesConverter);

            if (!HasComponent<TowerPlace>(playerInputState.rayObject))
                return rayState;


            var placeComponent = GetComponent<TowerPlace>(playerInputState.rayObject);
            rayState.state.Add(RayGameState.IsRayTower);

            // A ship tower is flagged IsShip only and gets no unit-size place flags.
            ref var blob = ref placeComponent.Blob.Value;
            if (blob.towerType == PlacesPatternType.Ship)
            {
                rayState.state.Add(RayGameState.IsShip);
                return rayState;
            }

            var isSectional = HasComponent<SectionBuilding>(playerInputState.rayObject);

            var metadata = TowerPlacesUtility.MetadataRO.Initialize(this);
            var placesMetadata = metadata.GetPlacesMetadata(playerInputState.rayObject);

            var util = new UnitTowerUtility();
            // With size Non, every size the blob offers places for is flagged. Otherwise only the
            // tower's current size is flagged, and only while places remain.
            switch (placesMetadata.UnitTowerSize)
            {
                case UnitTowerSize.Non:
                    if(blob.HasPlaces(UnitTowerSize.Small))
                        rayState.state.Add(RayGameState.IsRayTowerAvailableSmallUnit);
                    if(blob.HasPlaces(UnitTowerSize.Middle))
                        rayState.state.Add(RayGameState.IsRayTowerAvailableMiddleUnit);
                    if(blob.HasPlaces(UnitTowerSize.Big))
                        rayState.state.Add(RayGameState.IsRayTowerAvailableBigUnit);
                    break;
                case UnitTowerSize.Small:
                    if (util.HasPlaces(ref blob, placesMetadata))
                        rayState.state.Add(RayGameState.IsRayTowerAvailableSmallUnit);
                    else if (isSectional)
                    {
                        // For a full small tower in a sectional building, one merged place whose
                        // tower has places and is empty still allows a small unit. The loop stops
                        // at the first such place.
                        var towerReference = metadata.GetPlaceReference(rayState.rayObject);
                        if (HasComponent<PlaceMergeReference>(towerReference.Value))
                        {
                            var merge = GetComponent<PlaceMergeReference>(towerReference.Value);
                            var mergePlaces =
                                GetBuffer<MergePlaceReference>(merge.Value);
                            for (int i = 0; i < mergePlaces.Length; i++)
                            {
                                var place = mergePlaces[i];
                                var placeTower = metadata.GetTowerReference(place.Value);
                                if (metadata.HasPlaces(placeTower.Value) && metadata.IsEmpty(placeTower.Value))
                                {
                                    rayState.state.Add(RayGameState.IsRayTowerAvailableSmallUnit);
                                    break;
                                }
                            }

                        }
                    }

                    break;
                case UnitTowerSize.Middle:
                    if (util.HasPlaces(ref blob, placesMetadata))
                        rayState.state.Add(RayGameState.IsRayTowerAvailableMiddleUnit);
                    break;
                case UnitTowerSize.Big:
                    if (util.HasPlaces(ref blob, placesMetadata))
                        rayState.state.Add(RayGameState.IsRayTowerAvailableBigUnit);
                    break;
            }
            

            return rayState;
        }

        private void UpdateRayTargetState()
        {
            // No target state is built while a spell is active, or when the selection has neither
            // an army unit nor a unit on a tower.
            if(GameState.CommonState.HasActiveSpell)
                return;
            if(!GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasArmyUnit)
               && !GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower))
                return;

            bool isStaticAttack = false;
            // Non leads to an attack only when the ray is on an enemy. AttackPoint sets
            // isStaticAttack and falls into Attack. Move and Patrol produce nothing.
            switch (GameState.UIState.unitActionType)
            {
                case UnitActionType.Non:
                    var rayState = GameState.RayState.Value;
                    if(!rayState.state.Has(RayGameState.IsRayEnemy))
                        return;
                    goto case UnitActionType.Attack;
                case UnitActionType.AttackPoint:
                    isStaticAttack = true;
                    goto case UnitActionType.Attack;
                case UnitActionType.Move:
                case UnitActionType.Patrol:
                    return;
                case UnitActionType.Attack:
                    // Both containers are cleared first so that entries from the previous run do
                    // not mix with the new requests.
                    GameState.UnitAreaMap.Clear();
                    _attackRangeRequests.Clear();
                    var globalMap = GetSingleton<GlobalMapFriendlySingleton>().Container;
                    // Capacity only grows here, matching the number of map areas so the jobs can
                    // fill the map without resizing.
                    if(GameState.UnitAreaMap.Capacity < globalMap.Areas.Capacity)
                        GameState.UnitAreaMap.Capacity = globalMap.Areas.Capacity;
                    var unitCount = _selectedRayUnitQuery.CalculateEntityCountWithoutFiltering();
                    // Capacity is rounded up to a power of two, so 5 selected units give a
                    // capacity of 8. Raising capacity does not happen again until the selection
                    // outgrows it.
                    if(_attackRangeRequests.Capacity < unitCount)
                        _attackRangeRequests.Capacity = math.ceilpow2(unitCount);
                    // The unit job and the attack job receive the same request list, and the unit
                    // job runs first. The tower job in between does not take the list.
                    UpdateSelectedUnitRayStateJob.Run(this, isStaticAttack, _attackRangeRequests, _selectedRayUnitQuery);
                    UpdateSelectedTowerRayStateJob.Run(this, isStaticAttack, _selectedRayTowerQuery);
                    UpdateAttackRayStateJob.Run(this, isStaticAttack, _attackRangeRequests);
                    
                    break;
            }
            
        }

        private void CleanupSquadState()
        {
            var squadState = GameState.SquadState;
            for (int i = 0; i < squadState.Length; i++)
            {
                // Each entry is overwritten with the default; the container's length stays the
                // same.
                squadState[i] = SquadState.Default;
            }
        }

        private void InitializeFormationState()
        {
            var container = GetSingleton<FormationEnvironmentSingleton>().Container;
            // Both targets are cleared before copying so that entries missing from the container
            // do not persist, and so that Add does not meet keys left from an earlier call.
            GameState.FormationDefaultState.Clear();
            GameState.FormationAvailableState.Clear();
            
            foreach (var pair in container.DefaultUnitMap)
            {
                GameState.FormationDefaultState.Add(pair.Key, pair.Value);
            }
            foreach (var unitId in container.AvailableUnitMap)
            {
                GameState.FormationAvailableState.Add(unitId);
            }
        }
    }
}
