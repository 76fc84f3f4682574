/*
 * Builds and shows a command grid of fifteen buttons from the current game state. StartInit
 * creates the button instances once. GameStateUpdateConsume runs when one of its listed update
 * flags is set: it clears the previous button list and the grid action registrations, then fills
 * the list from one of three sources. These are the commands and skills for the current selection,
 * the buildings of the open shop category, or the list of shop categories. Each candidate passes
 * through PushButton, which registers its click, hold, right-click and press actions and its
 * hotkeys before queuing it. Show then initialises each queued slot and hides the rest, while Hide
 * blanks the whole grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI.HelpersStorage;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Components;

namespace UI.New
{
    /// <summary>
    /// Receives game-state update notifications through IGameStateUpdateConsumer. Owns both the
    /// button instances and the list of data that says what each slot shows on the next Show.
    /// </summary>
    public class ButtonsGrid : MonoBehaviour, IGameStateUpdateConsumer
    {
        /// <summary>
        /// Prefab that StartInit clones once for each slot.
        /// </summary>
        [SerializeField] private GridButton _gridButtonPrefab;
        /// <summary>
        /// Buttons queued for the next Show. PushButton fills it, each qualifying update empties it
        /// first, and Show reads it. An entry's Index picks the slot, so list order matters only
        /// when two entries share an index; then the later Init call in Show is the one left on
        /// screen.
        /// </summary>
        private List<GridButtonData> _currentButtonsData = new ();
        /// <summary>
        /// Slot instances in creation order, so list position equals grid index. Show reads it with
        /// the entries' Index values, which must stay below its count of 15.
        /// </summary>
        private List<GridButton> _buttons = new();
       /// <summary>
       /// Parent under which StartInit places the instantiated buttons.
       /// </summary>
       [SerializeField] public Transform _buttonsContainer;

        /// <summary>
        /// Initialises each queued slot from its data and hides every slot that nothing queued, so
        /// buttons from a previous grid disappear. An Index outside 0 to 14 throws from the list
        /// indexer. Example: with data for indices 0, 3 and 4, slots 1, 2 and 5 to 14 are hidden.
        /// </summary>
        public void Show()
        {
            // Records which slots were filled so the second loop can hide all the others in one
            // pass.
            var pushedIndexes = new HashSet<int>();
            
            foreach (var buttonData in _currentButtonsData)
            {
                var button = buttonData;
                // Init receives the data after PushButton has already set its State and hint
                // hotkeys.
                _buttons[button.Index].Init(button);
                pushedIndexes.Add(button.Index);

                // Only buttons that carry a left-click action get an entry in the shared map from
                // grid index to action.
                if (button.OnClickAction.HasValue)
                {
                    GameState.PlayerActionByButtonsGridIndex.TryAdd(button.Index, button.OnClickAction.Value);
                }
            }

            // Relies on StartInit having filled _buttons; before that the list is empty and this
            // loop does nothing.
            for (int i = 0; i < _buttons.Count; i++)
            {
                if (!pushedIndexes.Contains(i))
                {
                    _buttons[i].Hide();
                }
            }
        }
        
        /// <summary>
        /// Hides every slot and empties the shared map from index to action, so a blank grid keeps
        /// no index-to-action entries. Called from StartInit and whenever an update queues no
        /// buttons.
        /// </summary>
        public void Hide()
        {
            foreach (var gridButton in _buttons)
            {
                gridButton.Hide();
            }

            GameState.PlayerActionByButtonsGridIndex.Clear();
        }

        /// <summary>
        /// Must run before Show is reached, because Show indexes into _buttons directly. Each call
        /// appends another 15 instances to the list.
        /// </summary>
        public void StartInit()
        {
            // Fixed slot count; every Index given to PushButton has to fall within 0 to 14.
            for (int i = 0; i < 15; i++)
            {
                var gridButton = Instantiate(_gridButtonPrefab, _buttonsContainer);
                _buttons.Add(gridButton);
            }

            // Starts with a hidden grid and an empty action map.
            Hide();
        }

        /// <summary>
        /// Rebuilds the grid only when GameState.UpdateFlag shares at least one bit with the listed
        /// flags. For any other update, the current buttons and their registrations stay as they
        /// are.
        /// </summary>
        public void GameStateUpdateConsume()
        {
            if (GameStateUpdateTasksUtility.HasAnyFlags(
                    GameState.UpdateFlag,
                    GameStateUpdateFlag.Selection |
                    GameStateUpdateFlag.Resources |
                    GameStateUpdateFlag.GlobalRepair |
                    GameStateUpdateFlag.Population |
                    GameStateUpdateFlag.Researches |
                    GameStateUpdateFlag.SelectedData |
                    GameStateUpdateFlag.TownhallLevel |
                    GameStateUpdateFlag.ObeliskLevel|
                    GameStateUpdateFlag.UI|
                    GameStateUpdateFlag.LinkFlag|
                    GameStateUpdateFlag.PlayerInputState))
            {
                // Clears the button list and every action registered for the previous grid first,
                // so click, hold, right-click and press actions from earlier buttons do not carry
                // into the new set.
                _currentButtonsData.Clear();
                GameState.PlayerActionState.ClearGridActions();
                GameState.PlayerActionByButtonsGridIndex.Clear();
                // A change of selection closes any open shop category. A later state with nothing
                // selected then shows the category list instead of the last category.
                if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Selection))
                {
                    GameState.UIState.currentBuildingCategoryIndex = -1;
                }
                
                // Priority order: a selection beats an open category, which beats the category
                // list. Showing selection buttons also closes the category, even when this update
                // carried no Selection flag.
                if (GameState.SelectionCommonState.HasSelection)
                {
                    FillSelectedButtonSet();
                    GameState.UIState.currentBuildingCategoryIndex = -1;
              
                }
                else if (GameState.UIState.currentBuildingCategoryIndex >= 0)
                {
                    // Reached only while the category index is zero or more, which
                    // SelectBuildingsCategory needs for its lookup.
                    SelectBuildingsCategory();
                }
                else
                {
                    ShowBuildingsShop();
                }

                // With nothing queued, Hide blanks every slot. Otherwise Show fills the queued
                // slots and hides the rest.
                if (_currentButtonsData.Any())
                {
                    Show();
                }
                else
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Queues buttons for the current selection in a fixed order. Unit skills and
        /// mission-specific buttons come first. Building commands, training shops, building-only
        /// info buttons and unit commands follow, only for selections without enemies. Most
        /// commands depend on PlayerActionState.IsAvailable, often called with an extra argument.
        /// </summary>
        private void FillSelectedButtonSet()
        {
            // Makes the method start from an empty list even when called outside
            // GameStateUpdateConsume.
            _currentButtonsData.Clear();
            var selectedBuildingsState = GameState.SelectedBuildingsState;
            var playerActionState = GameState.PlayerActionState;
            // True when every selected building is a tower, which includes the case of no
            // buildings at all. A selection with any other building gets no skill buttons from
            // this block.
            if (GameState.SelectedBuildingsState.towersCount == GameState.SelectionCommonState.buildingsSelectedCount)
            {
                // Skill bit mask from the merged skill state. Each skill bit is tested separately,
                // so one button is queued for each skill present.
                var unitSkillType = GameState.SelectedSkillStateMerged.skillsMask;
                // With the check above, zero towers means zero buildings are selected, so these
                // skill buttons appear only for selections without buildings.
                if (GameState.SelectedBuildingsState.towersCount == 0)
                {
                    if (unitSkillType.IsAllBitSet(UnitSkillType.Splash))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Splash));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.Critical))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Critical));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.Dodge))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Dodge));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.ArrowsProtection))
                    {
                        // Passes the protection as a floored percentage, e.g. 0.257 becomes 25.
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.ArrowsProtection, default, false, math.floor(GameState.SelectedUnitsState.selectedSkillState.arrowProtectionValue * 100f)));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.KnockdownImmunity))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.KnockdownImmunity));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.CavalryAttack))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.CavalryAttack));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.SpearmanBonus))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.SpearmanBonus));
                    }

                    // Summon gets a button only when the merged state reports at least one of the
                    // two placement modes.
                    if (unitSkillType.IsAllBitSet(UnitSkillType.Summon) && (GameState.SelectedSkillStateMerged.allSummonAroundTarget || GameState.SelectedSkillStateMerged.allSummonRandomInCircle))
                    {
                        // The cooldown and active flag are passed only in random-in-circle mode
                        // with no enemies selected. Around-target mode, or any selected enemy,
                        // gets the plain variant.
                        if (GameState.SelectionCommonState.enemiesSelectedCount == 0 && GameState.SelectedSkillStateMerged.allSummonRandomInCircle)
                        {
                            PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Summon,
                                GameState.SelectedSkillStateMerged.playerSummon.minCooldown,
                                GameState.SelectedSkillStateMerged.playerSummon.isActive));
                        }
                        else
                        {
                            PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Summon));
                        }

                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.EnemyResurrection))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.EnemyResurrection));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.PlayerResurrection))
                    {
                        // Skills like this one pass the merged minimum cooldown and active flag
                        // together with the skill type.
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.PlayerResurrection,
                            GameState.SelectedSkillStateMerged.playerResurrection.minCooldown,
                            GameState.SelectedSkillStateMerged.playerResurrection.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.Kamikaze))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Kamikaze));

                        //Basaltholder
                        if (GameState.CommonState.hasMissionCustomPickable && GameState.CurrentPickableData.pickable.Any(p => p.objectId == GameState.SelectionCommonState.id))
                        {
                            PushButton(GridButtonCreator.GetBasaltKeeperButton());
                        }
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.MeteorCast))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.MeteorCast));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.Cocoon))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Cocoon));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.Berserk))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Berserk,
                            GameState.SelectedSkillStateMerged.berserk.minCooldown,
                            GameState.SelectedSkillStateMerged.berserk.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.BranderExplosion))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.BranderExplosion,
                            GameState.SelectedSkillStateMerged.branderExplode.minCooldown,
                            GameState.SelectedSkillStateMerged.branderExplode.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.LastStand))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.LastStand,
                            GameState.SelectedSkillStateMerged.lastStand.minCooldown,
                            GameState.SelectedSkillStateMerged.lastStand.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.Speeds))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Speeds,
                            GameState.SelectedSkillStateMerged.speeds.minCooldown,
                            GameState.SelectedSkillStateMerged.speeds.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.HorseDose))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.HorseDose,
                            GameState.SelectedSkillStateMerged.horseDose.minCooldown,
                            GameState.SelectedSkillStateMerged.horseDose.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.MassHeal))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.MassHeal,
                            GameState.SelectedSkillStateMerged.massHeal.minCooldown,
                            GameState.SelectedSkillStateMerged.massHeal.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.ExplosiveArrows))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.ExplosiveArrows,
                            GameState.SelectedSkillStateMerged.explosiveArrows.minCooldown,
                            GameState.SelectedSkillStateMerged.explosiveArrows.isActive));
                    }

                    if (unitSkillType.IsAllBitSet(UnitSkillType.MagicalShell))
                    {
                        PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.MagicalShell));
                    }
                }

                // Heal, Rage and HealthRegen sit outside the zero-tower check, so selections of
                // units alone and selections of towers alone both get them.
                if (unitSkillType.IsAllBitSet(UnitSkillType.Heal))
                {
                    PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Heal,
                        GameState.SelectedSkillStateMerged.heal.minCooldown,
                        GameState.SelectedSkillStateMerged.heal.isActive));
                }

                if (unitSkillType.IsAllBitSet(UnitSkillType.Rage))
                {
                    PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.Rage,
                        GameState.SelectedSkillStateMerged.rage.minCooldown,
                        GameState.SelectedSkillStateMerged.rage.isActive));
                }

                if (unitSkillType.IsAllBitSet(UnitSkillType.HealthRegen))
                {
                    PushButton(GridButtonCreator.GetSkillButton(UnitSkillType.HealthRegen));
                }
            }

            //basaltkeeper
            if (GameState.CommonState.hasMissionCustomPickable && (GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection) && GameState.SelectionCommonState.enemiesSelectedCount == GameState.SelectionCommonState.SelectionCount && GameState.CurrentPickableData.pickable.Any(p => p.objectId == GameState.SelectionCommonState.id))
            {
               
                // Reached for a single selection, or several of the same kind, that consists only
                // of enemies and whose id matches a mission pickable.
                PushButton(GridButtonCreator.GetBasaltKeeperButton());
            }

            //SarangaRitualCircle
            if (GameState.SelectionCommonState.hasRitualCircleSelected && (GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection))
            {
                // Offered for a single selection, or several of the same kind, that includes a
                // ritual circle.
                PushButton(GridButtonCreator.GetSarangaRitualCircleButton());
            }

            // Any selected enemy stops the method here. Every button below this point is a command
            // for the player's own buildings and units.
            if (GameState.SelectionCommonState.enemiesSelectedCount != 0)
            {
                return;
            }

            // From here on, each button appears only when PlayerActionState reports its action as
            // available.
            if (playerActionState.IsAvailable(PlayerActionType.UpBuildPriority))
            {
                PushButton(GridButtonCreator.GetBuildQueueUpButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.GateToggleBuilding))
            {
                PushButton(GridButtonCreator.GetOpenCloseGateButton());
            }

            // The worker limit action is checked once for each variant, so up to four separate
            // worker buttons can appear.
            if (playerActionState.IsAvailable(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.AddWorker))
            {
                PushButton(GridButtonCreator.GetBuildingAddWorkerButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.RemoveWorker))
            {
                PushButton(GridButtonCreator.GetBuildingRemoveWorkerButton());
            }
            
            if (playerActionState.IsAvailable(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.FillWorkers))
            {
                PushButton(GridButtonCreator.GetBuildingSetFullOfWorkersButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.CleanWorkers))
            {
                PushButton(GridButtonCreator.GetBuildingRemoveAllWorkersButton());
            }

            // The radius action is checked the same way, once for each direction.
            if (playerActionState.IsAvailable(PlayerActionType.WorkersRadiusChange, BuildingWorkerRadiusActionType.Increase))
            {
                PushButton(GridButtonCreator.GetBuildingIncreaseRangeButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.WorkersRadiusChange, BuildingWorkerRadiusActionType.Decrease))
            {
                PushButton(GridButtonCreator.GetBuildingDecreaseRangeButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.OpenMarketBuilding))
            {
                PushButton(GridButtonCreator.GetMarketButton());
            }
            // Resource restriction variants are checked with the ResourceType cast to int.
            if (playerActionState.IsAvailable(PlayerActionType.SetResourceRestriction, (int)ResourceType.Wood))
            {
                PushButton(GridButtonCreator.GetWoodRestrictionButton());
            }
            if (playerActionState.IsAvailable(PlayerActionType.SetResourceRestriction, (int)ResourceType.Stone))
            {
                PushButton(GridButtonCreator.GetStoneStorageRestrictionButton());
            }
            if (playerActionState.IsAvailable(PlayerActionType.SetResourceRestriction, (int)ResourceType.Iron))
            {
                PushButton(GridButtonCreator.GetIronStorageRestrictionButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.OpenResearchBuilding))
            {
                PushButton(GridButtonCreator.GetResearchButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.UpgradeBuilding))
            {
                PushButton(GridButtonCreator.GetUpgradeButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.CancelUpgradeBuilding))
            {
                PushButton(GridButtonCreator.GetCancelUpgradeButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.DestroyBuilding))
            {
                PushButton(GridButtonCreator.GetBuildingDestroyButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.RepairBuilding))
            {
                PushButton(GridButtonCreator.GetBuildingRepairButton());
            }

            // Passes 1 when no selected building is paused and 0 when at least one is. For
            // example, 3 selected with 1 paused checks variant 0.
            if (playerActionState.IsAvailable(PlayerActionType.TogglePauseBuild, selectedBuildingsState.inBuildPauseCount == 0 ? 1 : 0))
            {
                PushButton(GridButtonCreator.GetPauseBuildButton());
            }

            // Same rule for self-producers: 1 when none is paused, 0 otherwise.
            if (playerActionState.IsAvailable(PlayerActionType.TogglePauseSelfProducer, selectedBuildingsState.selectedPausedSelfProducersCount == 0 ? 1 : 0))
            {
                PushButton(GridButtonCreator.GetPauseSelfProducerButton());
            }

            // Passes 0 when every selected burial ground already has auto-convert and 1 otherwise.
            // For example, 2 of 3 gives 1, and 0 of 0 gives 0.
            if (playerActionState.IsAvailable(PlayerActionType.ToggleBurialAutoConvert, selectedBuildingsState.selectedBurialWithAutoConvert == selectedBuildingsState.selectedBurialGroundsCount ? 0 : 1))
            {
                PushButton(GridButtonCreator.GetBurialGroundAutoConvertButton());
            }

            // Limited to a single selection or several of the same kind. Passes 0 when the
            // selected lich auto-convert flag is set and 1 otherwise.
            if ((GameState.SelectionCommonState.MultipleSame||GameState.SelectionCommonState.SingleSelection)  && playerActionState.IsAvailable(PlayerActionType.TogglePlayerResurrectAutoConvert, GameState.SelectedUnitsState.selectedPlayerLichAutoConvert ? 0 : 1))
            {
                PushButton(GridButtonCreator.GetPlayerResurrectAutoConvertButton());
            }
                

            if (playerActionState.IsAvailable(PlayerActionType.TowerOutSwitchState, 50))
            {
                PushButton(GridButtonCreator.GetTowerOutputButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.UnitTrainerFlag))
            {
                PushButton(GridButtonCreator.GetUnitTrainerFlagButtonData());
            }

            if (playerActionState.IsAvailable(PlayerActionType.WorkTargetLinkFlag))
            {
                PushButton(GridButtonCreator.GetWorkTargetLinkButtonData());
            }
            if (playerActionState.IsAvailable(PlayerActionType.ResetLinkFlag))
            {
                PushButton(GridButtonCreator.GetWorkTargetLinkResetButtonData());
            }
            // Every shop state collection below follows the same pattern. Each key that
            // IsAvailable accepts for StartTrainUnit is passed with its value to
            // GetUnitShopButton.
            foreach (var unitShop in GameState.BarracksShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            foreach (var unitShop in GameState.SarangaBarracksShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            foreach (var unitShop in GameState.EngineerShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            
            foreach (var unitShop in GameState.StablesShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            
            foreach (var unitShop in GameState.PogostShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            
            foreach (var unitShop in GameState.GhostShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
         
            foreach (var unitShop in GameState.ZergShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            foreach (var unitShop in GameState.CadaverShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            
            foreach (var unitShop in GameState.EngeneerShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            foreach (var unitShop in GameState.LichShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            foreach (var unitShop in GameState.ExplodeShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
            foreach (var unitShop in GameState.EpicShopStates)
            {
                if (playerActionState.IsAvailable(PlayerActionType.StartTrainUnit, unitShop.Key))
                {
                    PushButton(GridButtonCreator.GetUnitShopButton(unitShop.Key, unitShop.Value));
                }
            }
         

            // Building-only block: runs when every selected object is a building.
            var selectionCount = GameState.SelectionCommonState.SelectionCount;
            if (GameState.SelectionCommonState.buildingsSelectedCount == selectionCount)
            {
                // Consumer and aura buttons need no building under construction and every selected
                // building to be of that kind.
                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.woodConsumersCount == selectionCount)
                {
                    if ((GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection))
                    {
                        // The consumer button is limited further to a single selection or several
                        // of the same kind.
                        PushButton(GridButtonCreator.GetConsumingProducerButton(ResourceType.Wood, selectedBuildingsState.woodConsumersAmount));
                    }
                }


                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.ironConsumersCount == selectionCount)
                {
                    if ((GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection))
                    {
                        PushButton(GridButtonCreator.GetConsumingProducerButton(ResourceType.Iron, selectedBuildingsState.ironConsumersAmount));
                    }
                }
                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.spiritConsumersCount == selectionCount)
                {
                    if ((GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection))
                    {
                        PushButton(GridButtonCreator.GetConsumingProducerButton(ResourceType.Spirit, selectedBuildingsState.spiritConsumersAmount));
                    }
                }
                if (!GameState.IsUndead && !selectedBuildingsState.HasInBuild && selectedBuildingsState.fountainsCount == selectionCount)
                {
                    if ((GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection))
                    {
                        // Level 1 fountains use the first aura type and any other level uses the
                        // second. Undead games get the burial aura below instead.
                        PushButton(GridButtonCreator.GetAuraButton(selectedBuildingsState.currentLevel == 1 ? BuildingAuraType.Fountain : BuildingAuraType.Fountain2));
                    }
                }
                if (GameState.IsUndead && !selectedBuildingsState.HasInBuild && selectedBuildingsState.fountainsCount == selectionCount)
                {
                    if ((GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection))
                    {
                        PushButton(GridButtonCreator.GetAuraButton(BuildingAuraType.BurialImprover));
                    }
                }

                // Workshop and tavern auras skip the single or same-kind requirement that the
                // consumer buttons have.
                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.workshopsCount == selectionCount)
                {
                    PushButton(GridButtonCreator.GetAuraButton(BuildingAuraType.Workshop));
                }

                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.tavernsCount == selectionCount)
                {
                    PushButton(GridButtonCreator.GetAuraButton(BuildingAuraType.Tavern));
                }

                // Compares towers with the whole selection count and leaves out ships and custom
                // towers. Both values are floored to hundredths, e.g. 1.25 becomes 125; the
                // overview value is passed as a string.
                if (selectedBuildingsState.towersCount == GameState.SelectionCommonState.SelectionCount && !selectedBuildingsState.hasShip && !selectedBuildingsState.IsCustomTower)
                {
                    PushButton(GridButtonCreator.GetTowerAdditionRangeButton((int)math.floor(selectedBuildingsState.towerRangeMax * 100f), ((int)math.floor(selectedBuildingsState.towerOverviewMax * 100f)).ToString()));
                }

                // Each trap button needs a selection made only of that trap type, with nothing
                // under construction.
                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.oilTrapsCount == selectionCount)
                {
                    PushButton(GridButtonCreator.GetTrapButton(TrapType.Oil));
                }

                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.mineTrapsCount == selectionCount)
                {
                    PushButton(GridButtonCreator.GetTrapButton(TrapType.Mine));
                }

                if (!selectedBuildingsState.HasInBuild && selectedBuildingsState.spikeTrapsCount == selectionCount)
                {
                    PushButton(GridButtonCreator.GetTrapButton(TrapType.Spike));
                }
            }

            // Units on a tower count as attack units for the attack and defend buttons below.
            var hasAttackUnits = GameState.SelectionCommonState.attackUnitsSelectedCount > 0 || GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower);
          
            if (playerActionState.IsAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.AttackPoint))
            {
                // The point attack button is told whether the selection has siege units.
                PushButton(GridButtonCreator.GetPointAttackButton(GameState.SelectionCommonState.HasSiegeUnits));
            }

            if (playerActionState.IsAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Attack))
            {
                PushButton(GridButtonCreator.GetAttackButton(hasAttackUnits));
            }

            // One button covers both defend variants and appears if either of them is available.
            if (playerActionState.IsAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.Defend) || playerActionState.IsAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.DefendPriority))
            {
                PushButton(GridButtonCreator.GetSwitchDefendPriorityButton(hasAttackUnits));
            }

            if (playerActionState.IsAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.Stop))
            {
                PushButton(GridButtonCreator.GetStopButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Move))
            {
                PushButton(GridButtonCreator.GetForceMoveButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Patrol))
            {
                PushButton(GridButtonCreator.GetPatrolButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.Hold))
            {
                PushButton(GridButtonCreator.GetHoldPositionButton());
            }

            // The last few buttons have no variant argument, so they appear whenever their action
            // type is available at all.
            if (playerActionState.IsAvailable(PlayerActionType.DismissUnit))
            {
                PushButton(GridButtonCreator.GetDismissUnitsButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.CurseGround))
            {
                PushButton(GridButtonCreator.GetCurseGroundButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.SelectedUndeadToBase))
            {
                PushButton(GridButtonCreator.GetUndeadMassToBaseButton());
            }

            if (playerActionState.IsAvailable(PlayerActionType.SelectedUndeadToConvert))
            {
                PushButton(GridButtonCreator.GetUndeadMassConvertButton());
            }
        }

        /// <summary>
        /// Queues one button for each category of the current buildings shop. Each button sits at
        /// the category's own index, not at its list position. With no categories nothing is queued
        /// and the grid is hidden.
        /// </summary>
        public void ShowBuildingsShop()
        {
            for (var i = 0; i < GameState.CurrentBuildingsShop.Categories.Count; i++)
            {
                var category = GameState.CurrentBuildingsShop.Categories[i];
                var gridButtonData = GridButtonCreator.GetBuildingCategoryButtonData(category, category.index);
                PushButton(gridButtonData);
            }
        }

        /// <summary>
        /// Queues the buildings of the open category. First throws if no category has
        /// currentBuildingCategoryIndex, so a non-negative index must always name an existing
        /// category.
        /// </summary>
        public void SelectBuildingsCategory()
        {
            var buildingsCategory = GameState.CurrentBuildingsShop.Categories.First(c=>c.index == GameState.UIState.currentBuildingCategoryIndex);
            for (int i = 0; i < buildingsCategory.types.Count; i++)
            {
                var buildingsTypes = buildingsCategory.types[i];
                for (int j = 0; j < buildingsTypes.buildingUniqueIds.Count; j++)
                {
                    // Each further unique id of a type moves the slot by 5. For example,
                    // firstLevelUIIndex 1 gives slots 1, 6 and 11 for three ids; a fourth id would
                    // give 16, beyond the 15 slots.
                    var gridButtonData = GridButtonCreator.GetBuildingShopButtonData(buildingsTypes.buildingUniqueIds[j],buildingsTypes.firstLevelUIIndex + (j*5));
                    PushButton(gridButtonData);
                }
                // Back button that returns to the category list, queued after each type's buttons.
                PushButton(GridButtonCreator.GetBackToBuildingShopCategoriesButtonData());
            }
        }

        /// <summary>
        /// Registers a button's actions and hotkeys in shared state and queues it for Show. All
        /// grid action registration in this class happens here.
        /// </summary>
        private void PushButton(GridButtonData buttonData)
        {
            // Marks the button pressed only when it is the slot last pressed and no tower-output,
            // trainer-flag or link-flag mode is active.
            if (GameState.UIState.currentPressedGridButtonIndex == buttonData.Index && GameState.CommonState.towerOutIndex < 0 && !GameState.CommonState.hasUnitTrainerFlag && !GameState.CommonState.hasLinkFlag)
            {
                // A pending Heal cast or a Move, Patrol, Attack or AttackPoint action also leaves
                // the button unpressed.
                if (GameState.UIState.unitCastActionType != UnitCastActionType.Heal)
                {
                    var unitActionType = GameState.UIState.unitActionType;
                    if (unitActionType != UnitActionType.Move && unitActionType != UnitActionType.Patrol && unitActionType != UnitActionType.Attack && unitActionType != UnitActionType.AttackPoint)
                    {
                        buttonData.State = GridButtonState.Pressed;
                    }
                }
            }
            
            if (buttonData.OnClickAction.HasValue)
            {
                // The click action is keyed by slot index. A hold action is added on top of it
                // only when HoldTime is set.
                GameState.PlayerActionState.AddGridAction(buttonData.Index, buttonData.OnClickAction.Value);
                if (buttonData.HoldTime.HasValue)
                {
                    GameState.PlayerActionState.AddHoldGridAction(buttonData.Index,buttonData.OnClickAction.Value,buttonData.HoldTime.Value);
                }
            }

            // Aura buttons get no hotkey text.
            if (buttonData.State != GridButtonState.Aura)
            {
                buttonData.HintData.hotKey = PlayerInputManager.Instance.GetGridHotkey(buttonData.Index);
            }

            if (buttonData.OnRightClickAction.HasValue)
            {
                // The right-click action and the alternative hotkey are both registered under the
                // same index.
                GameState.PlayerActionState.AddAlternativeGridAction(buttonData.Index, buttonData.OnRightClickAction.Value);
                buttonData.HintData.hotKeyAdditional =  PlayerInputManager.Instance.GetGridAlternativeHotkey(buttonData.Index);
            }

            if (buttonData.OnClickAction.HasValue || buttonData.OnRightClickAction.HasValue)
            {
                // Any button with a left or right action also gets a GridShowPress action that
                // carries its index.
                GameState.PlayerActionState.AddPressGridAction(buttonData.Index, new PlayerActionCallback(PlayerActionType.GridShowPress, buttonData.Index));
            }
            // Queued last, after State and HintData have been filled in.
            _currentButtonsData.Add(buttonData);
        }
    }
}
