/*
 * Works out, from aggregated selection and game counters, which player actions the interface may
 * offer this update and why each one is blocked. Four private methods cover different parts of the
 * selection: selected buildings, units and towers, obelisk spells, and the open construction shop
 * category. Each method writes into GameState.PlayerActionState. AddAvailable registers an action,
 * optionally keyed by an integer parameter, and AddRestriction attaches a reason to the same
 * type-and-parameter key. Most conditions compare a per-category counter with the selection total,
 * so that an action appears only when every selected object qualifies. Besides these
 * registrations, the unit and building methods also clear flags, reset UI action types and the
 * tower index in GameState.
 */
using Components.Structs;
using System.Linq;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using ScriptableObjectDefinitions;
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    public partial class GameStateUpdateHandler : SystemBaseSimulation
    {
        /// <summary>
        /// Registers building commands only when the whole selection is buildings and then tests
        /// each command group separately. Later groups can read what earlier ones registered, as
        /// the cancel-upgrade check does.
        /// </summary>
        private void UpdateBuildingActionState()
        {
            var buildingsCount = GameState.SelectionCommonState.SelectionCount;

            // Exits for an empty selection or a mixed one. For example, 3 buildings plus 1 unit
            // gives SelectionCount 4 against buildingsSelectedCount 3, so nothing here is
            // registered.
            if (!GameState.SelectionCommonState.HasSelection || GameState.SelectionCommonState.buildingsSelectedCount != buildingsCount)
            {
                return;
            }

            var selectedBuilding = GameState.SelectedBuildingsState;
            var playerActionState = GameState.PlayerActionState;

            // Priority can be raised only when the build, repair and upgrade counts together cover
            // the whole selection, and never in undead mode. For example, 2 in build plus 1 in
            // repair with 3 selected qualifies.
            if (!GameState.IsUndead && selectedBuilding.inBuildCount + selectedBuilding.inRepairCount + selectedBuilding.inUpgradeCount == buildingsCount)
            {
                playerActionState.AddAvailable(PlayerActionType.UpBuildPriority);
            }

            // Requires every selected building to count as a tower and at least one to be a gate.
            // For example, 2 gates and 1 other tower give towersCount 3 equal to 3 selected, so
            // the toggle is offered unless something is still under construction.
            if (!selectedBuilding.HasInBuild && GameState.SelectedBuildingsState.gatesCount > 0 && GameState.SelectedBuildingsState.towersCount == buildingsCount)
            {
                playerActionState.AddAvailable(PlayerActionType.GateToggleBuilding);
            }

            // Worker controls need every selected building to employ workers, with none flagged as
            // not working.
            if (!selectedBuilding.HasNotWorking && selectedBuilding.workerEmploymentCount == buildingsCount)
            {
                // Skips only the case of exactly one building that is a unit trainer. Two
                // trainers, or any selection with no trainer, still get the worker controls.
                if (buildingsCount > 1 || selectedBuilding.unitTrainersCount == 0)
                {
                    // Add and remove are kept as callbacks so the restrictions below attach to
                    // exactly the same action and parameter keys that were registered.
                    var add = new PlayerActionCallback(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.AddWorkers.AsInt());
                    var remove = new PlayerActionCallback(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.RemoveWorkers.AsInt());

                    playerActionState.AddAvailable(add);
                    playerActionState.AddAvailable(remove);

                    if (selectedBuilding.MaxWorkersLimitReached)
                    {
                        playerActionState.AddRestriction(add, ActionRestrictionType.CountRestricted);
                    }

                    // A zero total limit blocks removal and offers Fill. Any other value offers
                    // Clean instead, so only one of Fill and Clean is registered.
                    if (selectedBuilding.totalWorkersCountLimit == 0)
                    {
                        playerActionState.AddRestriction(remove, ActionRestrictionType.CountRestricted);
                        playerActionState.AddAvailable(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.FillWorkers.AsInt());
                    }
                    else
                    {
                        playerActionState.AddAvailable(PlayerActionType.WorkerDistributionLimit, BuildingWorkerActionType.CleanWorkers.AsInt());
                    }
                }
            }

            // Wood, iron and stone restriction toggles need every selected building to be a
            // storage and none to be a market. The lone-trainer exclusion used for worker controls
            // applies here too.
            if (selectedBuilding.wsiStoragesCount == buildingsCount && selectedBuilding.marketCount == 0)
            {
                if (buildingsCount > 1 || selectedBuilding.unitTrainersCount == 0)
                {
                    var wood = new PlayerActionCallback(PlayerActionType.SetResourceRestriction, (ResourceType.Wood).AsInt());
                    var iron = new PlayerActionCallback(PlayerActionType.SetResourceRestriction, (ResourceType.Iron).AsInt());
                    var stone = new PlayerActionCallback(PlayerActionType.SetResourceRestriction, (ResourceType.Stone).AsInt());

                    playerActionState.AddAvailable(wood);
                    playerActionState.AddAvailable(iron);
                    playerActionState.AddAvailable(stone);
                }
            }

            if (selectedBuilding.workRadiusCount == buildingsCount)
            {
                if (buildingsCount > 1 || selectedBuilding.unitTrainersCount == 0)
                {
                    // A missing HasNotMinWorkRadius flag restricts Decrease as being at the
                    // minimum radius. A missing HasNotMaxWorkRadius flag restricts Increase as
                    // being at the maximum. Both directions are still registered below.
                    if(!selectedBuilding.state.Has(SelectedBuildingGameState.HasNotMinWorkRadius))
                        playerActionState.AddRestriction(PlayerActionType.WorkersRadiusChange, (BuildingWorkerRadiusActionType.Decrease).AsInt(), ActionRestrictionType.MinRadiusRestricted);

                    if(!selectedBuilding.state.Has(SelectedBuildingGameState.HasNotMaxWorkRadius))
                        playerActionState.AddRestriction(PlayerActionType.WorkersRadiusChange, (BuildingWorkerRadiusActionType.Increase).AsInt(), ActionRestrictionType.MaxRadiusRestricted);

                    playerActionState.AddAvailable(PlayerActionType.WorkersRadiusChange, BuildingWorkerRadiusActionType.Increase.AsInt());
                    playerActionState.AddAvailable(PlayerActionType.WorkersRadiusChange, BuildingWorkerRadiusActionType.Decrease.AsInt());
                }
            }

            // Research opens only when every selected building produces research and none is being
            // built or upgraded.
            if (selectedBuilding.researchProducersCount == buildingsCount && !selectedBuilding.HasInUpgrade && !selectedBuilding.HasInBuild)
            {
                playerActionState.AddAvailable(PlayerActionType.OpenResearchBuilding);
            }

            // Upgrade is offered while some building can reach a next level and not all of those
            // are already upgrading. For example, with nextLevelCount 2: inUpgradeCount 0 or 1
            // offers it, and 2 skips it.
            if (selectedBuilding.nextLevelCount > 0)
            {
                if (selectedBuilding.inUpgradeCount != selectedBuilding.nextLevelCount || selectedBuilding.inUpgradeCount == 0)
                {
                    if (!selectedBuilding.HasInBuild && !GameState.CurrentBuildingsShop.DisableUpgrades)
                    {
                        playerActionState.AddAvailable(PlayerActionType.UpgradeBuilding);

                        // A required town hall level of zero or below means no level requirement
                        // is checked.
                        var requiredTHLevel = GameState.SelectedBuildingsState.townhallLevelForUpgrade;

                        // During the Saranga rituals disaster, upgrade stays visible but
                        // restricted.
                        if (GameState.CommonState.currentDisaster == DisasterType.SarangaRituals)
                        {
                            playerActionState.AddRestriction(PlayerActionType.UpgradeBuilding, ActionRestrictionType.SarangaRitualRestricted);
                        }

                        if (requiredTHLevel > 0)
                        {
                            if (requiredTHLevel > GameState.CommonState.townHallLevel)
                            {
                                playerActionState.AddRestriction(PlayerActionType.UpgradeBuilding, ActionRestrictionType.TownHallLevelRestricted);
                            }
                        }

                        // Resources are checked against totalUpgradePrice only while
                        // currentUpgradePrice equals the default value. Otherwise no resource
                        // restriction is attached.
                        if (selectedBuilding.currentUpgradePrice.Equals(default(PriceBaseData)))
                        {
                            if (!GameState.ResourceState.AsResourcesContainer.Enough(selectedBuilding.totalUpgradePrice))
                            {
                                playerActionState.AddRestriction(PlayerActionType.UpgradeBuilding, ActionRestrictionType.ResourceRestricted);
                            }
                        }
                    }
                }
            }

            // Destroy is withheld when every selected building has destroy disabled, or when the
            // current shop disables destroys.
            if (!GameState.SelectionCommonState.allBuildingsWithDisabledDestroy && !GameState.CurrentBuildingsShop.DisableDestroys)
            {
                playerActionState.AddAvailable(PlayerActionType.DestroyBuilding);
            }

            // Repair and auto-repair exclude selections with construction, upgrades or regular
            // traps. At full health, only plain repair is restricted and auto-repair stays open.
            if (!selectedBuilding.HasInUpgrade && !selectedBuilding.HasInBuild && !selectedBuilding.HasRegularTrap && !GameState.SelectionCommonState.allBuildingsWithDisabledRepair)
            {
                playerActionState.AddAvailable(PlayerActionType.RepairBuilding);
                playerActionState.AddAvailable(PlayerActionType.AutoRepairBuilding);

                if (GameState.SelectionCommonState.allFullHP)
                {
                    playerActionState.AddRestriction(PlayerActionType.RepairBuilding, ActionRestrictionType.FullHPRestricted);
                }
            }

            // Depends on the upgrade block above having run. For example, if both upgradable
            // buildings are already upgrading, UpgradeBuilding was skipped and cancel is offered.
            // With only 1 of 2 upgrading, upgrade is offered and cancel is not.
            if (selectedBuilding.HasInUpgrade && !playerActionState.IsAvailable(PlayerActionType.UpgradeBuilding))
            {
                playerActionState.AddAvailable(PlayerActionType.CancelUpgradeBuilding);
            }

            // The parameter carries the toggle direction. It is 0 when at least one building under
            // construction is paused and 1 when none is.
            if (!GameState.IsUndead && selectedBuilding.inUpgradeCount + selectedBuilding.inBuildCount == buildingsCount)
            {
                playerActionState.AddAvailable(PlayerActionType.TogglePauseBuild, selectedBuilding.inBuildPauseCount != 0 ? 0 : 1);
            }

            if (selectedBuilding.selectedSelfProducersWithPauseCount == buildingsCount)
            {
                // Same direction encoding for self-producers: 0 when any selected producer is
                // paused, 1 otherwise.
                playerActionState.AddAvailable(PlayerActionType.TogglePauseSelfProducer, selectedBuilding.selectedPausedSelfProducersCount != 0 ? 0 : 1);
            }

            if (selectedBuilding.selectedBurialGroundsCount == buildingsCount)
            {
                // The parameter is 0 only when every selected burial ground already auto-converts.
                // For example, 3 grounds with 2 auto-converting gives 1.
                playerActionState.AddAvailable(PlayerActionType.ToggleBurialAutoConvert, selectedBuilding.selectedBurialWithAutoConvert == selectedBuilding.selectedBurialGroundsCount ? 0 : 1);
            }

            if (selectedBuilding.unitTrainersCount == buildingsCount)
            {
                playerActionState.AddAvailable(PlayerActionType.UnitTrainerFlag);
                playerActionState.AddAvailable(PlayerActionType.ApplyUnitTrainerFlagRight);

                // Registers one cancel entry per queued training process, using the process index
                // as the parameter.
                for (int i = 0; i < GameState.SelectedTrainerProcesses.Length; i++)
                {
                    playerActionState.AddAvailable(PlayerActionType.CancelTrainUnit, i);
                }
            }
            else
            {
                // Leaving trainer-only selections clears the trainer flag. The LinkFlag update bit
                // is raised only if the flag was set, so the change is signalled once.
                if (GameState.CommonState.hasUnitTrainerFlag)
                {
                    GameState.UpdateFlag |= GameStateUpdateFlag.LinkFlag;
                }

                GameState.CommonState.hasUnitTrainerFlag = false;
            }

            if (selectedBuilding.workTargetLinkEnabledCount == buildingsCount)
            {
                playerActionState.AddAvailable(PlayerActionType.WorkTargetLinkFlag);
                playerActionState.AddAvailable(PlayerActionType.ApplyWorkTargetLinkFlagRight);
            }
            else
            {
                // Unlike the trainer flag above, the link flag is cleared without raising an
                // update bit.
                GameState.CommonState.hasLinkFlag = false;

            }

            if (selectedBuilding.workTargetLinkCount == buildingsCount)
            {
                playerActionState.AddAvailable(PlayerActionType.ResetLinkFlag);
            }

            // The market screen is offered only for a single selected building that is a market.
            if (GameState.SelectionCommonState.SingleSelection && selectedBuilding.marketCount > 0)
            {
                playerActionState.AddAvailable(PlayerActionType.OpenMarketBuilding);
            }


            // Lists every unit the current trainer type can produce, unless some selected building
            // is not working. Restrictions stack per unit id.
            if (selectedBuilding.currentTrainerType != UnitTrainerType.None && !selectedBuilding.HasNotWorking)
            {
                foreach (var trainPair in GameState.GetShopStatesByType(selectedBuilding.currentTrainerType))
                {
                    var state = trainPair.Value;

                    playerActionState.AddAvailable(PlayerActionType.StartTrainUnit, trainPair.Key);

                    // Compares the player's resources with the unit's buy price. Too few resources
                    // restricts the entry but keeps it listed.
                    if (!GameState.ResourceState.AsResourcesContainer.Enough(trainPair.Value.buyPrice))
                    {
                        playerActionState.AddRestriction(PlayerActionType.StartTrainUnit, trainPair.Key, ActionRestrictionType.ResourceRestricted);
                    }

                    // A missing trainer and an overloaded trainer are exclusive reasons. Overload
                    // is checked only when a trainer exists. The research lock can be added on top
                    // of either.
                    if (!state.hasTrainer)
                    {
                        playerActionState.AddRestriction(PlayerActionType.StartTrainUnit, trainPair.Key, ActionRestrictionType.NoTrainerRestricted);
                    }
                    else if (!state.hasNotOverloadedTrainer)
                    {
                        playerActionState.AddRestriction(PlayerActionType.StartTrainUnit, trainPair.Key, ActionRestrictionType.TrainerOverloadRestricted);
                    }

                    if (state.researchLocked)
                    {
                        playerActionState.AddRestriction(PlayerActionType.StartTrainUnit, trainPair.Key, ActionRestrictionType.ResearchRestricted);
                    }
                }
            }

            if(selectedBuilding.towersCount > 0 && GameState.SelectionCommonState.unitsSelectedCount == 0)
            {
                playerActionState.AddAvailable(PlayerActionType.TowerOutSwitchState, 50);
            }
    }

        /// <summary>
        /// Handles units and towers together, because a selection made only of towers also reaches
        /// the attack and ability logic here.
        /// </summary>
        private void UpdateUnitActionState()
        {
            var playerActionState = GameState.PlayerActionState;

            var totalCount = GameState.SelectionCommonState.SelectionCount;

            int uCount = GameState.SelectionCommonState.unitsSelectedCount;
            int attackUCount = GameState.SelectionCommonState.attackUnitsSelectedCount;


            // Dismiss requires the selection to be entirely units and the merged unit state to
            // carry AvailableDismiss.
            if (uCount == totalCount && GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.AvailableDismiss))
            {
                playerActionState.AddAvailable(PlayerActionType.DismissUnit);
            }

            // With no towers and no units, clears the UI unit action and cast modes and sets
            // towerOutIndex to -1, then stops. Dismiss above is evaluated before this exit.
            if (GameState.SelectedBuildingsState.towersCount <= 0 && uCount <= 0)
            {
                GameState.UIState.unitActionType = UnitActionType.Non;
                GameState.UIState.unitCastActionType = UnitCastActionType.Non;

                // reset towers support
                GameState.CommonState.towerOutIndex = -1;

                return;
            }

            // Undead routing commands need zombies in the selection and no buildings selected.
            if (GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasZombies) && GameState.SelectionCommonState.buildingsSelectedCount == 0)
            {
                playerActionState.AddAvailable(PlayerActionType.SelectedUndeadToBase);
                playerActionState.AddAvailable(PlayerActionType.SelectedUndeadToConvert);
            }

            // onlyTowers is true when every selected tower is a custom tower and no units are
            // selected, or when the single selection contains a town hall. For example, 2 custom
            // towers and 0 units give true, which suppresses attack, defend and stop below.
            bool onlyTowers = (GameState.SelectedBuildingsState.customTowerCount == GameState.SelectedBuildingsState.towersCount && uCount <= 0) ||
                              (GameState.SelectionCommonState.SingleSelection && GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasTownHall));

            if (IsAttackPointAvailable())
            {
                playerActionState.AddAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.AttackPoint.AsInt());
            }

            // Attack and defend come from attack units or towers, but not with a ship or
            // onlyTowers. Hold additionally needs at least one attack unit.
            if (attackUCount > 0 || GameState.SelectedBuildingsState.towersCount > 0)
            {
                if (!GameState.SelectedBuildingsState.hasShip && !onlyTowers)
                {
                    playerActionState.AddAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Attack.AsInt());
                    playerActionState.AddAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.Defend.AsInt());
                    playerActionState.AddAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.DefendPriority.AsInt());

                    if (attackUCount > 0)
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.Hold.AsInt());
                    }
                }
            }

            // Move and patrol need at least one unit and no caravan in the selection.
            if (!GameState.SelectionCommonState.hasCaravan && GameState.SelectionCommonState.unitsSelectedCount > 0)
            {
                playerActionState.AddAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Move.AsInt());
                playerActionState.AddAvailable(PlayerActionType.UnitSwitchAction, UnitActionType.Patrol.AsInt());
            }

            if (!GameState.SelectedBuildingsState.hasShip && !GameState.SelectionCommonState.hasCaravan && !onlyTowers)
            {
                playerActionState.AddAvailable(PlayerActionType.UnitStateAction, UnitStateCommandType.Stop.AsInt());

                // Cursing the ground is limited to one object or several of the same kind.
                if (GameState.SelectedUnitsState.hasCursedGroundSpreader)
                {
                    if (GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection)
                    {
                        playerActionState.AddAvailable(PlayerActionType.CurseGround);
                    }
                }
            }


            // Holds whenever every selected building is a tower, including when no buildings are
            // selected. For example, a units-only selection gives 0 == 0 and passes. Abilities are
            // read from the merged skill mask of the selection.
            if (GameState.SelectedBuildingsState.towersCount == GameState.SelectionCommonState.buildingsSelectedCount)
            {
                if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.Heal))
                {
                    playerActionState.AddAvailable(PlayerActionType.UnitCastSwitchAction, UnitCastActionType.Heal.AsInt());
                    playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.TowerHeal);
                }
                if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.Rage))
                {
                    playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.TowerRage);
                }

                // Combined with the outer check, zero towers means zero buildings, so these
                // abilities apply to unit-only selections.
                if (GameState.SelectedBuildingsState.towersCount == 0)
                {
                    // Summon also needs no enemies in the selection and allSummonRandomInCircle
                    // set.
                    if (GameState.SelectionCommonState.enemiesSelectedCount == 0 && UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.Summon) && GameState.SelectedSkillStateMerged.allSummonRandomInCircle)
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.Summon);
                    }

                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.PlayerResurrection))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.LichZombieConvert);
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.LichSkeletonResurrection);

                        // The parameter is 0 when selectedPlayerLichAutoConvert is already on and
                        // 1 when it is off. The toggle is offered only for one object or several
                        // of the same kind.
                        if(GameState.SelectionCommonState.SingleSelection || GameState.SelectionCommonState.MultipleSame)
                            playerActionState.AddAvailable(PlayerActionType.TogglePlayerResurrectAutoConvert, GameState.SelectedUnitsState.selectedPlayerLichAutoConvert ? 0 : 1);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.Berserk))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.GhoulsBerserkify);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.BranderExplosion))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.BranderExplosion);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.LastStand))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.SoulsLastStand);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.Speeds))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.HorsemanLightSpeed);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.HorseDose))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.EnemyHorsemaHorsesDose);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.MassHeal))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.LichHeal);
                    }
                    if (UtilityMethods.IsAllBitSet(GameState.SelectedSkillStateMerged.skillsMask, UnitSkillType.ExplosiveArrows))
                    {
                        playerActionState.AddAvailable(PlayerActionType.UnitAbility, (int)UnitAbilityType.HorsemanFireArrows);
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match decides. A single town hall or any ship
        /// gives false, siege units give true, and otherwise the tower counts decide.
        /// </summary>
        private bool IsAttackPointAvailable()
        {
            if (GameState.SelectionCommonState.SingleSelection && GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasTownHall))
            {
                return false;
            }

            if (GameState.SelectedBuildingsState.hasShip)
            {
                return false;
            }

            if( GameState.SelectionCommonState.HasSiegeUnits)
            {
                return true;
            }

            // A single ordinary tower qualifies: exactly one tower, and it is not a single tower,
            // a gate or a custom tower.
            if (GameState.SelectedBuildingsState.towersCount == 1
                && GameState.SelectionCommonState.SingleSelection
                && GameState.SelectedBuildingsState.singleTowersCount == 0
                && GameState.SelectedBuildingsState.gatesCount == 0
                && GameState.SelectedBuildingsState.customTowerCount == 0)
            {
                return true;
            }

            // Multiple selections qualify when at least one tower is none of the three special
            // kinds. For example, 3 towers with 1 single and 1 gate give 3 > 2, which is true. Two
            // gates give 2 > 2, which is false.
            if (GameState.SelectionCommonState.MultipleSelection
                && GameState.SelectedBuildingsState.towersCount > GameState.SelectedBuildingsState.singleTowersCount + GameState.SelectedBuildingsState.gatesCount + GameState.SelectedBuildingsState.customTowerCount
                && GameState.SelectedBuildingsState.singleTowersCount != GameState.SelectedBuildingsState.towersCount
                && GameState.SelectedBuildingsState.customTowerCount != GameState.SelectedBuildingsState.towersCount)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registers spell choices. Nothing is offered while the death ray is being cast, because
        /// every branch checks deathRayInCast.
        /// </summary>
        private void UpdateSpellActionState()
        {
            var playerActionState = GameState.PlayerActionState;

            if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
            {
                var sandboxOverride = GameState.Settings.sandboxOverride;

                // The sandbox free-spells cheat offers all five spells with no level or soul
                // checks and returns, so the normal rules below are skipped.
                if (sandboxOverride != null && sandboxOverride.Value.cheats.freeSpells && !GameState.CommonState.deathRayInCast)
                {
                    playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.Summon);
                    playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.Heal);
                    playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.DeathRay);
                    playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.Meteorite);
                    playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.UndeadResurrection);
                    return;
                }
            }

            // Each spell unlocks once obeliskLevel reaches its configured level, and is restricted
            // while souls are below its cost. For example, 40 souls against a cost of 50 leaves it
            // visible but restricted, while exactly 50 is not restricted.
            if (GameState.CommonState.obeliskLevel >= GameState.CurrentSummonSpellData.summonObeliskLevel && !GameState.CommonState.deathRayInCast)
            {
                playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.Summon);

                if (GameState.ResourceState.soulsValue < GameState.CurrentSummonSpellData.summonCost)
                {
                    playerActionState.AddRestriction(PlayerActionType.ChangeSpellType, (int)SpellType.Summon, ActionRestrictionType.ResourceRestricted);
                }
            }

            // Heal reads its unlock level and cost from global settings, whereas Summon above
            // reads them from CurrentSummonSpellData.
            if (GameState.CommonState.obeliskLevel >= GameState.Settings.globalSettings.data.healSpellData.healObeliskLevel && !GameState.CommonState.deathRayInCast)
            {
                playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.Heal);

                if (GameState.ResourceState.soulsValue < GameState.Settings.globalSettings.data.healSpellData.healCost)
                {
                    playerActionState.AddRestriction(PlayerActionType.ChangeSpellType, (int)SpellType.Heal, ActionRestrictionType.ResourceRestricted);
                }
            }

            // Undead resurrection uses the same level-then-cost pattern with its own settings
            // entry.
            if (GameState.CommonState.obeliskLevel >= GameState.Settings.globalSettings.data.undeadResurrectionSpellData.obeliskLevel  && !GameState.CommonState.deathRayInCast)
            {
                playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.UndeadResurrection);

                if (GameState.ResourceState.soulsValue < GameState.Settings.globalSettings.data.undeadResurrectionSpellData.cost)
                {
                    playerActionState.AddRestriction(PlayerActionType.ChangeSpellType, (int)SpellType.UndeadResurrection, ActionRestrictionType.ResourceRestricted);
                }
            }

            // The death ray follows the same pattern. Once cast, deathRayInCast hides every spell,
            // including this one.
            if (GameState.CommonState.obeliskLevel >= GameState.Settings.globalSettings.data.deathRaySpellData.deathRayObeliskLevel && !GameState.CommonState.deathRayInCast)
            {
                playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.DeathRay);

                if (GameState.ResourceState.soulsValue < GameState.Settings.globalSettings.data.deathRaySpellData.deathRayCost)
                {
                    playerActionState.AddRestriction(PlayerActionType.ChangeSpellType, (int)SpellType.DeathRay, ActionRestrictionType.ResourceRestricted);
                }
            }

            // The meteorite follows the same pattern, with its level and cost taken from global
            // settings.
            if (GameState.CommonState.obeliskLevel >= GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteObeliskLevel && !GameState.CommonState.deathRayInCast)
            {
                playerActionState.AddAvailable(PlayerActionType.ChangeSpellType, (int)SpellType.Meteorite);

                if (GameState.ResourceState.soulsValue < GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteCost)
                {
                    playerActionState.AddRestriction(PlayerActionType.ChangeSpellType, (int)SpellType.Meteorite, ActionRestrictionType.ResourceRestricted);
                }
            }
        }

        /// <summary>
        /// Registers a selection entry for every building id in the open shop category. A negative
        /// category index means no category is open.
        /// </summary>
        private void UpdateShopActionState()
        {
            if (GameState.UIState.currentBuildingCategoryIndex < 0)
            {
                return;
            }

            // First throws InvalidOperationException if no category carries the current index, so
            // the UI index must match one of the shop's categories.
            var category = GameState.CurrentBuildingsShop.Categories.First((c) => (c.index == GameState.UIState.currentBuildingCategoryIndex));
            var playerActionState = GameState.PlayerActionState;

            for (int i = 0; i < category.types.Count; i++)
            {
                var type = category.types[i];
                for (int j = 0; j < type.buildingUniqueIds.Count; j++)
                {
                    int uid = type.buildingUniqueIds[j];

                    // Every id is registered before any checks, so buildings stay listed even when
                    // blocked. Several restrictions can accumulate on one id.
                    playerActionState.AddAvailable(PlayerActionType.ConstructionSelectBuilding, uid);

                    // Compares current resources with the building's price looked up by its unique
                    // id.
                    if (!GameState.ResourceState.AsResourcesContainer.Enough(GameState.ObjectsDataState.PricesById[uid]))
                    {
                        playerActionState.AddRestriction(PlayerActionType.ConstructionSelectBuilding, uid, ActionRestrictionType.ResourceRestricted);
                    }

                    // Saranga rituals block every building in the category, matching the upgrade
                    // rule above.
                    if (GameState.CommonState.currentDisaster == DisasterType.SarangaRituals)
                    {
                        playerActionState.AddRestriction(PlayerActionType.ConstructionSelectBuilding, uid, ActionRestrictionType.SarangaRitualRestricted);
                    }

                    // Restricts ids whose required town hall level is above the current level.
                    if (GameState.ObjectsDataState.GetTownHallLevelRestriction(uid) > GameState.CommonState.townHallLevel)
                    {
                        playerActionState.AddRestriction(PlayerActionType.ConstructionSelectBuilding, uid, ActionRestrictionType.TownHallLevelRestricted);
                    }

                    // Ids whose building limit is already reached get a count restriction.
                    if (GameState.ObjectsDataState.BuildingLimitReached(uid))
                    {
                        playerActionState.AddRestriction(PlayerActionType.ConstructionSelectBuilding, uid, ActionRestrictionType.CountRestricted);
                    }

                    // Ids listed in ResearchLocksByObjectID are restricted until the lock is
                    // removed.
                    if (GameState.ObjectsDataState.ResearchLocksByObjectID.Contains(uid))
                    {
                        playerActionState.AddRestriction(PlayerActionType.ConstructionSelectBuilding, uid, ActionRestrictionType.ResearchRestricted);
                    }
                }
            }
        }
    }
}
