/*
 * Chooses the mouse cursor image from the shared game state and applies it through Unity's Cursor
 * API. GameStateUpdateConsume re-evaluates only on relevant update flags and asks GetCursorView
 * for the wanted type. It calls Cursor.SetCursor only when that type differs from the cached one.
 * GetCursorView tests its conditions in a fixed priority, so the first match wins. StartInit seeds
 * the cache with Default, so no cursor is applied until another type is first chosen.
 */
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.New
{
    public class GameCursorController : MonoBehaviour, IGameStateUpdateConsumer
    {
        /// <summary>
        /// Last cursor type chosen; each new pick is compared against it so SetCursor runs only on
        /// a change.
        /// </summary>
        private CursorViewType _cursorViewType;

        public void StartInit()
        {
            _cursorViewType = CursorViewType.Default;
        }

        public void GameStateUpdateConsume()
        {
            // Any one of these flags triggers a re-evaluation; an update carrying none of them
            // leaves the cursor as it is.
            if (!GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                    GameStateUpdateFlag.Buildings | GameStateUpdateFlag.Spells | GameStateUpdateFlag.UI |
                    GameStateUpdateFlag.LinkFlag | GameStateUpdateFlag.Ray))
            {
                return;
            }

            var cursorViewType = GetCursorView();

            if (_cursorViewType == cursorViewType)
            {
                return;
            }

            // The cache is updated before the switch, so a type with no case below is remembered
            // without changing the displayed cursor.
            _cursorViewType = cursorViewType;

            // Each cursor type has its own texture and hotspot pair in the global settings.
            var config = GameState.Settings.globalSettings.data;
            
            switch (_cursorViewType)
            {
                case CursorViewType.Default:
                    Cursor.SetCursor(config.defaultCursor, config.defaultCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.Target:
                    Cursor.SetCursor(config.targetCursor, config.targetCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.InputTower:
                    Cursor.SetCursor(config.inputTowerCursor, config.inputTowerCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.Load:
                    Cursor.SetCursor(config.loadCursor, config.loadCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.Interaction:
                    Cursor.SetCursor(config.interactionCursor, config.interactionCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.AttackTarget:
                    Cursor.SetCursor(config.attackTargetCursor, config.attackTargetCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.ForbidAttackTarget:
                    Cursor.SetCursor(config.forbidAttackTargetCursor, config.forbidAttackTargetCursorHotspot, CursorMode.Auto);
                    break;
                
                case CursorViewType.Draw:
                    Cursor.SetCursor(config.drawCursor, config.drawCursorHotspot, CursorMode.Auto);
                    break;
            }
        }

        /// <summary>
        /// Returns the first matching type in this order: open menu or panels, pointer over UI,
        /// construction or active spell, sandbox spawning, tower output, link or trainer flags,
        /// explicit unit actions, and then context hints for the current selection.
        /// </summary>
        private CursorViewType GetCursorView()
        {
            if (GameState.UIState.mainMenuOpened)
            {
                return CursorViewType.Default;
            }

            if (GameState.UIState.missionPanelOpened || GameState.UIState.researchWindowOpened)
            {
                return CursorViewType.Default;
            }

            var rayState = GameState.RayState.Value;
            
            // Being over the GUI forces Default except over the minimap, so commands issued on the
            // minimap still get context cursors.
            if (rayState.state.Has(RayGameState.IsOverGui) && !rayState.state.Has(RayGameState.IsOverMinimap))
            {
                return CursorViewType.Default;
            }

            if (GameState.CommonState.inConstruction || GameState.CommonState.HasActiveSpell)
            {
                return CursorViewType.Default;
            }

            if (GameState.SandboxCheatState.isSpawnEnable)
            {
                return CursorViewType.Draw;
            }
            
            // A non-negative towerOutIndex leads to tower-output cursors: hovering a tower that is
            // not also an enemy gives InputTower, and anything else gives Target.
            if (GameState.CommonState.towerOutIndex >= 0)
            {
                if (rayState.state.Has(RayGameState.IsRayTower) && !rayState.state.Has(RayGameState.IsRayEnemy))
                {
                    return CursorViewType.InputTower;
                }
                
                return CursorViewType.Target;
            }

            if (GameState.CommonState.hasLinkFlag || GameState.CommonState.hasUnitTrainerFlag)
            {
                return CursorViewType.Target;
            }
            
            // AttackPoint and Attack choose between AttackTarget and ForbidAttackTarget from the
            // ray availability flags; other action types fall through.
            switch (GameState.UIState.unitActionType)
            {
                case UnitActionType.AttackPoint:
                    return rayState.state.Has(RayGameState.AvailableAttackPoint) ? CursorViewType.AttackTarget : CursorViewType.ForbidAttackTarget;
                case UnitActionType.Attack:
                    return rayState.state.Has(RayGameState.AvailableAttackTarget) ? CursorViewType.AttackTarget : CursorViewType.ForbidAttackTarget;
            }

            if (GameState.UIState.unitCastActionType == UnitCastActionType.Heal)
            {
                return rayState.state.Has(RayGameState.AvailableUnitHeal) ? CursorViewType.AttackTarget : CursorViewType.ForbidAttackTarget;
            }

            // Any remaining action other than None, Move for example, shows Target.
            if (GameState.UIState.unitActionType != UnitActionType.None)
            {
                return CursorViewType.Target;
            }

            if (rayState.state.Has(RayGameState.IsZombiesConverter) &&
                GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasZombies))
            {
                return CursorViewType.Target;
            }

            // With no attack units selected and no unit on a selected tower, no command cursor
            // applies.
            if (GameState.SelectionCommonState.attackUnitsSelectedCount <= 0 && !GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower))
            {
                return CursorViewType.Default;
            }

            var actionState = GameState.PlayerActionState;

            var isMoveAvailable = actionState.IsAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Move);
            
            // Hovering an enemy while attack is available takes precedence over pickables and
            // towers.
            if (actionState.IsAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Attack) && rayState.state.Has(RayGameState.IsRayEnemy))
            {
                return rayState.state.Has(RayGameState.AvailableAttackTarget) ? CursorViewType.AttackTarget : CursorViewType.ForbidAttackTarget;
            }

            if (isMoveAvailable && rayState.state.Has(RayGameState.IsRayPickable))
            {
                return CursorViewType.Interaction;
            }
            
            // Only move targets remain below this point, so without move availability, or when the
            // ray is over an enemy, the cursor stays Default.
            if (!isMoveAvailable || rayState.state.Has(RayGameState.IsRayEnemy))
            {
                return CursorViewType.Default;
            }

            var selectionState = GameState.SelectedUnitsState;

            if (rayState.state.Has(RayGameState.IsShip) && selectionState.state.Has(SelectedUnitGameState.ShipAvailable))
            {
                return CursorViewType.InputTower;
            }

            // Entering a tower needs a selected unit size that the tower accepts. For example,
            // only small units selected over a tower that accepts just middle units gives Default.
            if (rayState.state.Has(RayGameState.IsRayTower))
            {
                if (selectionState.state.Has(SelectedUnitGameState.HasSmall) &&
                    rayState.state.Has(RayGameState.IsRayTowerAvailableSmallUnit))
                {
                    return CursorViewType.InputTower;
                }

                if (selectionState.state.Has(SelectedUnitGameState.HasMiddle) &&
                    rayState.state.Has(RayGameState.IsRayTowerAvailableMiddleUnit))
                {
                    return CursorViewType.InputTower;
                }

                if (selectionState.state.Has(SelectedUnitGameState.HasBig) &&
                    rayState.state.Has(RayGameState.IsRayTowerAvailableBigUnit))
                {
                    return CursorViewType.InputTower;
                }
            }

            return CursorViewType.Default;
        }
    }
}
