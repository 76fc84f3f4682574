/*
 * Builds the data for the command grid's buttons: icon, slot index, enabled state, hint text and
 * the PlayerActionCallback each button raises on left or right click. The class is static; Init
 * caches the UI and research settings once, and every Get method then reads the current GameState
 * selection, restriction and UI fields and returns a new GridButtonData. No method here performs
 * an action; a click only carries a PlayerActionCallback with an action type and an integer
 * argument. Hint strings come from LocalizationStrings and are wrapped in rich-text color and
 * sprite tags, with colors taken from the cached UI settings.
 */
using System.Linq;
using System.Text;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.InputSystems.PlayerActionGroups;
using UI;
using UI.HelpersStorage;
using UnityEngine;
using Unity.Collections;
using Utility;
using Utility.EnumsStorage;
using static UI.HelpersStorage.HintData;
using Components;

namespace Systems.GameStateSystems
{
    /// <summary>
    /// Every builder reads _uiSettings or _researchSettings, so Init must run before any Get
    /// method. Until then those fields hold their default values.
    /// </summary>
    public static class GridButtonCreator
    {
        /// <summary>
        /// No method in this class assigns this field, so it keeps its default. It is passed
        /// wherever a button or skill should have no working click, for example the passive skill
        /// slots and the attack buttons when no units are selected.
        /// </summary>
        private static PlayerActionCallback? _emptyClick;
        /// <summary>
        /// Cached from the global settings in Init. Icons, slot indexes, text colors and skill
        /// definitions are all read from here.
        /// </summary>
        private static UISettings _uiSettings;
        /// <summary>
        /// Cached from the mission difficulty configuration in Init. It is searched by research id
        /// when a shop or train button must name the research that locks it.
        /// </summary>
        private static ResearchSettingsDefinition _researchSettings;

        /// <summary>
        /// Reads both settings objects from GameState.Settings, so GameState.Settings must already
        /// be loaded when this is called. Calling it again re-reads the current values, for example
        /// after the mission configuration changes.
        /// </summary>
        public static void Init()
        {
            _uiSettings = GameState.Settings.globalSettings.data.uiSettings;
            _researchSettings = GameState.Settings.missionDifficultyConfiguration.researchConfig;
        }

        /// <summary>
        /// Builds a construction-shop button for one building id. The id is used both to look up
        /// its UI data and price and as the argument of the ConstructionSelectBuilding callback.
        /// indexInPanel is passed through unchanged as the grid slot.
        /// </summary>
        public static GridButtonData GetBuildingShopButtonData(int uniqueId, int indexInPanel)
        {
            // The TryGetValue result is not checked. If the id is missing, objectUiData keeps its
            // default and the Name, Description and Icon reads below depend on that default.
            GameState.ObjectsUIDataMap.TryGetValue(uniqueId, out var objectUiData);

            var playerActionCallback = new PlayerActionCallback(PlayerActionType.ConstructionSelectBuilding, uniqueId);
            // The restriction flags come from the same callback the button will raise, so the
            // greyed-out state matches what PlayerActionState would refuse on click.
            var restrictionType = GameState.PlayerActionState.GetRestriction(playerActionCallback);

            // PricesById is indexed directly rather than through TryGetValue, so every id shown in
            // the shop must have a price entry.
            var price = GameState.ObjectsDataState.PricesById[uniqueId];

            // This is the town hall level the building needs, independent of whether the player
            // currently meets it. It decides below whether a requirement line is written at all,
            // while the TownHallLevelRestricted flag only picks the sprite for that line.
            var restrictedTownHallLevel = GameState.ObjectsDataState.GetTownHallLevelRestriction(uniqueId);
            var townHallLevelRestricted = restrictionType.HasFlag(ActionRestrictionType.TownHallLevelRestricted);
            var researchRestricted = restrictionType.HasFlag(ActionRestrictionType.ResearchRestricted);
            var countRestricted = restrictionType.HasFlag(ActionRestrictionType.CountRestricted);
            var sarangaRitualRestricted = restrictionType.HasFlag(ActionRestrictionType.SarangaRitualRestricted);

            // The checks run in a fixed order. Any of the four hard flags (count, town hall,
            // research, ritual) gives AbsoluteInactive; only if none is set does
            // ResourceRestricted give Inactive; otherwise the button is Active. For example, flags
            // ResourceRestricted|CountRestricted give AbsoluteInactive, while ResourceRestricted
            // alone gives Inactive.
            var gridButtonState = (countRestricted || townHallLevelRestricted || researchRestricted || sarangaRitualRestricted)
                ? GridButtonState.AbsoluteInactive : restrictionType.HasFlag(ActionRestrictionType.ResourceRestricted)
                ? GridButtonState.Inactive : GridButtonState.Active;

            string restrictionText = "";
            // The builder collects up to three requirement lines: town hall, research and count
            // limit, in that order. Each is appended with AppendLine, so the final text ends with
            // a line break whenever any line was added.
            var restrictionTextBuilder = new StringBuilder();

            // A requirement of level 1 or lower writes no line. Level 3, for example, writes a
            // line ending in the Roman numeral from GetRomeNumber. Sprite 1 marks the requirement
            // as not met and sprite 0 as met, the same convention used in the upgrade and unit
            // shop hints.
            if (restrictedTownHallLevel > 1)
            {
                restrictionTextBuilder.AppendLine(
                    $"{(townHallLevelRestricted ? "<sprite=1>" : "<sprite=0>")} {LocalizationStrings.GetHintsString("restriction_build")} <color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}>{LocalizationStrings.GetHintsString("hint_townhall")} {UtilityMethods.GetRomeNumber(restrictedTownHallLevel)}</color>");
            }

            // Only buildings that have an entry in ResearchLockIdsByObjectID get a research line.
            // The line is written whether or not the research is already done; the
            // researchRestricted flag only switches its sprite between met and unmet.
            if (GameState.ObjectsDataState.ResearchLockIdsByObjectID.ContainsKey(uniqueId))
            {
                var researchId = GameState.ObjectsDataState.ResearchLockIdsByObjectID[uniqueId];
                // FirstOrDefault does a linear search over all configured researches. If no
                // research with that id exists, it returns null and the research line is skipped
                // instead of failing.
                var researches = _researchSettings.researches.FirstOrDefault(item => item.researchSetting.id == researchId);
                if (researches != null)
                {
                    restrictionTextBuilder.AppendLine(
                        $"<sprite={(researchRestricted ? 1 : 0)}> {LocalizationStrings.GetHintsString("restriction_research")} <color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}>{LocalizationStrings.GetResearchesString(researches.researchName)}</color>");
                }
            }

            // The count-limit warning carries no sprite. It appears only while the limit flag is
            // set and uses the first highlight color.
            if (countRestricted)
            {
                restrictionTextBuilder.AppendLine($"<color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}>{LocalizationStrings.GetUIString("warning_limits")}</color>");
            }

            // The text is empty when none of the three conditions above applied, for example for a
            // level-1 building with no research lock that is under its count limit.
            restrictionText = restrictionTextBuilder.ToString();

            // The hint is of the Full type, so it carries the price and the restriction lines. The
            // same callback that was used to query restrictions is stored as the click action.
            return new GridButtonData
            {
                HintData = new HintData()
                {
                    Tittle = LocalizationStrings.GetObjectString(objectUiData.Name),
                    Description = LocalizationStrings.GetObjectString(objectUiData.Description),
                    type = HintType.Full,
                    price = price,
                    Restrictions = restrictionText
                },

                Icon = objectUiData.Icon,
                Index = indexInPanel,
                OnClickAction = playerActionCallback,
                State = gridButtonState
            };
        }

        /// <summary>
        /// Builds a button that opens one building category. The category's own index becomes the
        /// SelectConstructionCategory argument, while indexInPanel only places the button in the
        /// grid.
        /// </summary>
        public static GridButtonData GetBuildingCategoryButtonData(BuildingsCategory category, int indexInPanel)
        {
            // The three text fields of the category hint are treated as localization keys and
            // resolved through the hints table. Fields that are null or empty keep their raw
            // value, so no lookup is attempted with an empty key.
            var hintData = category.hintData;
            // The emptiness test and the key both read category.hintData rather than the local
            // hintData. Each field is therefore resolved from the category's stored value, not
            // from a value changed on an earlier line.
            hintData.Tittle = string.IsNullOrEmpty(category.hintData.Tittle) ? category.hintData.Tittle : LocalizationStrings.GetHintsString(category.hintData.Tittle);
            hintData.Description = string.IsNullOrEmpty(category.hintData.Description) ? category.hintData.Description : LocalizationStrings.GetHintsString(category.hintData.Description);
            hintData.Restrictions = string.IsNullOrEmpty(category.hintData.Restrictions) ? category.hintData.Restrictions : LocalizationStrings.GetHintsString(category.hintData.Restrictions);

            // No State is set, so the button takes whatever default GridButtonData gives its State
            // field.
            return new GridButtonData
            {
                HintData = hintData,
                Icon = category.Icon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.SelectConstructionCategory, category.index),
                Index = indexInPanel
            };
        }

        /// <summary>
        /// The back button from a category to the category list always goes to slot 14. Unlike most
        /// buttons here, it does not read its slot from the UI settings. Its OpenBuildingShop
        /// callback carries -1.
        /// </summary>
        public static GridButtonData GetBackToBuildingShopCategoriesButtonData()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_back"),
                },
                Icon = _uiSettings.backButtonSprite,
                OnClickAction = new PlayerActionCallback(PlayerActionType.OpenBuildingShop, -1),
                Index = 14
            };
        }

        /// <summary>
        /// Builds the demolish button for the current building selection. The hint type, hold
        /// behaviour and cooldown all change when more than one building is selected.
        /// </summary>
        public static GridButtonData GetBuildingDestroyButton()
        {
            var hint = LocalizationStrings.GetHintsString("hint_functions_destroy");
            // With more than one building selected, the button needs to be held. This adds the
            // colored hold hint to the title, sets HoldTime to 0 and fills a hold-progress
            // cooldown. A single selection gets a null HoldTime and a zero cooldown.
            var isMultipleSelection = GameState.SelectionCommonState.buildingsSelectedCount > 1;
            // When the total destroy price has no resources, the hint drops the
            // resources-on-ground comment and uses the Mouse type instead of Full.
            var nonePriceOnGround = GameState.SelectedBuildingsState.totalDestroyPrice.IsEmptyResources();

            // In a sandbox mission with the free construction and train cheat on, only the people
            // part of the destroy price is kept and every other resource is zero. The pattern
            // match also requires sandboxOverride and its cheats to be non-null, so a missing
            // override falls through to the full total price.
            var price = GameState.Settings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox
                        && GameState.Settings.sandboxOverride is { cheats: { freeConstructionAndTrain: true } }
                        ? new PriceBaseData { peoplePrice = GameState.SelectedBuildingsState.totalDestroyPrice.peoplePrice }
                        : GameState.SelectedBuildingsState.totalDestroyPrice;

            // The price is negated with ceiling rounding before it is shown, so the hint receives
            // negative amounts. The cancel-upgrade and dismiss-units hints are built the same way.
            price = price.MultiplyWithCeilRounding(-1.0f);
            // The CooldownValue for a multiple selection is (holdTime minus seconds since the hold
            // began, holdTime, 1). With a disbandHoldTime of 2 and a hold that started 0.5 s ago,
            // that gives (1.5, 2, 1). It reads the same dismissButtonHoldStartTime as the unit
            // dismiss button.
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = hint + "<color=#BE756C>"
                             + (isMultipleSelection
                                 ? " " + LocalizationStrings.GetHintsString("hint_hold")
                                 : "") + "</color>",
                    Comment = nonePriceOnGround ? null :
                        LocalizationStrings.GetHintsString(
                            "hint_functions_resources_on_ground",
                            ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1),
                            ColorUtility.ToHtmlStringRGB(_uiSettings.textColor2)),
                    price = price,
                    type = nonePriceOnGround ? HintType.Mouse : HintType.Full
                },

                Icon = _uiSettings.destroyIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.DestroyBuilding, -1),
                Index = _uiSettings.destroyBuildingIndex,
                HoldTime = isMultipleSelection ? 0f : null,
                CooldownValue = isMultipleSelection
                    ? new Unity.Mathematics.float3(GameState.Settings.globalSettings.data.disbandHoldTime - (Time.realtimeSinceStartup - GameState.UIState.dismissButtonHoldStartTime),
                        GameState.Settings.globalSettings.data.disbandHoldTime, 1.0f)
                    : Unity.Mathematics.float3.zero
            };
        }

        /// <summary>
        /// Builds the upgrade button for the selected buildings. It chooses between the current and
        /// total upgrade price, adds a town hall requirement line, and greys out when the upgrade
        /// action is restricted.
        /// </summary>
        public static GridButtonData GetUpgradeButton()
        {
            var restrictions = new StringBuilder();
            // A townhallLevelForUpgrade of 0 or less writes no requirement line. Otherwise sprite
            // 1 is used when that level is above the player's current town hall level, and sprite
            // 0 when it is met. In this line the Roman numeral is placed after the closing color
            // tag.
            if (GameState.SelectedBuildingsState.townhallLevelForUpgrade > 0)
            {
                restrictions.AppendLine(
                    $"{(GameState.SelectedBuildingsState.townhallLevelForUpgrade > GameState.CommonState.townHallLevel ? "<sprite=1>" : "<sprite=0>")} {LocalizationStrings.GetHintsString("restriction_build")} <color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}>{LocalizationStrings.GetHintsString("hint_townhall")}</color> {UtilityMethods.GetRomeNumber(GameState.SelectedBuildingsState.townhallLevelForUpgrade)}");
            }

            // A currentUpgradePrice equal to its default value means there is no current partial
            // price. In that case the total upgrade price is shown and the plain title is used.
            var useTotalPrice = GameState.SelectedBuildingsState.currentUpgradePrice.Equals(default);
            var price = useTotalPrice
                ? GameState.SelectedBuildingsState.totalUpgradePrice
                : GameState.SelectedBuildingsState.currentUpgradePrice;
            // Buildings already being upgraded are subtracted from the count that can reach the
            // next level. For example, nextLevelCount 5 with inUpgradeCount 2 gives 3.
            var realNextLevelCount =
                GameState.SelectedBuildingsState.nextLevelCount - GameState.SelectedBuildingsState.inUpgradeCount;

            
            var playerActionCallback =new PlayerActionCallback(PlayerActionType.UpgradeBuilding, - 1);
            // Only a yes-or-no restriction is queried here, so any restriction makes the button
            // Inactive. The construction shop, by contrast, separates AbsoluteInactive from
            // Inactive by flag.
            var isRestricted = GameState.PlayerActionState.IsRestricted(playerActionCallback);
            
            // The counted title is used only when a current price exists and currentUpgradeCount
            // differs from realNextLevelCount. For example, 2 of 3 passes both counts to the
            // format string, while 3 of 3 falls back to the plain upgrade title.
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = (!useTotalPrice && GameState.SelectedBuildingsState.currentUpgradeCount != realNextLevelCount)
                        ? LocalizationStrings.GetHintsString("hint_functions_upgrade_building_count",
                            GameState.SelectedBuildingsState.currentUpgradeCount, realNextLevelCount)
                        : LocalizationStrings.GetHintsString("hint_functions_upgrade_building"),
                    price = price,
                    type = HintType.Full,
                    Restrictions = restrictions.ToString()
                },

                Icon = _uiSettings.upgradeIcon,
                OnClickAction = playerActionCallback,
                Index = _uiSettings.upgradeIndex,
                State = isRestricted ? GridButtonState.Inactive : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the button that raises the selected building's place in the build queue. The
        /// title and description switch to group texts when MultipleSelection is true.
        /// </summary>
        public static GridButtonData GetBuildQueueUpButton()
        {
            // The queue position is drawn on the button only for a single selection, a position
            // above 0, and when GameState.IsUndead is false; in every other case Text is empty.
            // The single-building description receives the same index as its format argument.
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = GameState.SelectionCommonState.MultipleSelection
                        ? LocalizationStrings.GetHintsString("hint_functions_building_queue_up_group")
                        : LocalizationStrings.GetHintsString("hint_functions_building_queue_up"),
                    type = HintType.Mouse,
                    Description = GameState.SelectionCommonState.MultipleSelection
                        ? LocalizationStrings.GetHintsString("hint_functions_building_queue_up_group_description")
                        : LocalizationStrings.GetHintsString("hint_functions_building_queue_up_description",
                            GameState.SelectedBuildingsState.currentBuildingQueueIndex)
                },

                Icon = _uiSettings.buildingQueueUp,
                OnClickAction = new PlayerActionCallback(PlayerActionType.UpBuildPriority, -1),
                Index = _uiSettings.buildingQueueUpIndex,
                Text = GameState.SelectionCommonState.SingleSelection
                       && GameState.SelectedBuildingsState.currentBuildingQueueIndex > 0 && !GameState.IsUndead
                    ? GameState.SelectedBuildingsState.currentBuildingQueueIndex.ToString()
                    : ""
            };
        }

        /// <summary>
        /// Builds the repair button. A left click repairs and a right click toggles auto-repair.
        /// The comment, hint type and frames depend on whether the whole selection is at full
        /// health.
        /// </summary>
        public static GridButtonData GetBuildingRepairButton()
        {
            var price = GameState.SelectedBuildingsState.totalRepairPrice;
            // spreaderPrice is set to 0 on the price that is passed to the hint, so that resource
            // never appears in the repair cost.
            price.spreaderPrice = 0;

            // When allFullHP is true, the repair counter comment is empty and the hint falls back
            // to the Mouse type. Otherwise it shows canBeRepairedCount in the first color after a
            // label in the second color.
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_repair"),
                    TitleAdditional = LocalizationStrings.GetHintsString("hint_autorepair_on"),
                    Comment = GameState.SelectionCommonState.allFullHP
                        ? ""
                        : $"<color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor2)}>{LocalizationStrings.GetHintsString("hint_functions_repair_counter")}</color>:<b><color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}> {GameState.SelectedBuildingsState.canBeRepairedCount.ToString()}</color>",
                    price = price,
                    type = GameState.SelectionCommonState.allFullHP ? HintType.Mouse : HintType.Full
                },

                Icon = _uiSettings.repairIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.RepairBuilding, -1),
                OnRightClickAction = new PlayerActionCallback(PlayerActionType.AutoRepairBuilding, -1),
                State = GameState.SelectionCommonState.hasUnderAttack
                    ? GridButtonState.Inactive
                    : GridButtonState.Active,
                Index = _uiSettings.repairBuildingIndex,
                ShowAnimatedFrame = GameState.SelectedBuildingsState.AllAutoRepair,
                ShowSkillFrame = !GameState.SelectionCommonState.allFullHP && GameState.SelectedBuildingsState.AllInRepair
            };
        }
        
        /// <summary>
        /// Builds the curse-ground button for selected units. When the spreader is inactive, the
        /// click action is null and the state is Inactive, so the button neither acts nor looks
        /// available.
        /// </summary>
        public static GridButtonData GetCurseGroundButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_curse_ground_title"),
                    Description = LocalizationStrings.GetHintsString("hint_functions_curse_ground_description"),
                    type = HintType.Mouse
                },

                Icon = _uiSettings.curseGroundIcon,
                OnClickAction = GameState.SelectedUnitsState.cursedGroundSpreaderInactive ? null : new PlayerActionCallback(PlayerActionType.CurseGround, - 1),
                State = GameState.SelectedUnitsState.cursedGroundSpreaderInactive ? GridButtonState.Inactive : GridButtonState.Active,
                Index = _uiSettings.curseGroundIndex
            };
        }

        /// <summary>
        /// Builds the add-worker button. The same WorkerDistributionLimit callback is used to test
        /// the restriction and as the click, so a restricted action switches the title to the
        /// full-of-workers text and the state to Inactive together.
        /// </summary>
        public static GridButtonData GetBuildingAddWorkerButton()
        {
            var action = new PlayerActionCallback(PlayerActionType.WorkerDistributionLimit, (int)BuildingWorkerActionType.AddWorker);

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = GameState.PlayerActionState.IsRestricted(action)
                        ? LocalizationStrings.GetHintsString("hint_full_of_workers")
                        : LocalizationStrings.GetHintsString("hint_functions_add_worker")
                },

                Icon = _uiSettings.workersPlusIcon,
                OnClickAction = action,
                Index = _uiSettings.workerPlusIndex,
                State = GameState.PlayerActionState.IsRestricted(action)
                    ? GridButtonState.Inactive
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the remove-worker button, mirroring the add-worker button with the RemoveWorker
        /// argument. A restricted action switches the title to the no-workers text and greys the
        /// button out.
        /// </summary>
        public static GridButtonData GetBuildingRemoveWorkerButton()
        {
            var action = new PlayerActionCallback(PlayerActionType.WorkerDistributionLimit, (int)BuildingWorkerActionType.RemoveWorker);

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = GameState.PlayerActionState.IsRestricted(action)
                        ? LocalizationStrings.GetHintsString("hint_no_workers")
                        : LocalizationStrings.GetHintsString("hint_functions_remove_worker")
                },

                Icon = _uiSettings.workersMinusIcon,
                OnClickAction = action,
                Index = _uiSettings.workerMinusIndex,
                State = GameState.PlayerActionState.IsRestricted(action)
                    ? GridButtonState.Inactive
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the pause-work button, which sends CleanWorkers. It shares pauseWorkIndex with
        /// the fill-workers button below, so callers are expected to place only one of the two at a
        /// time.
        /// </summary>
        public static GridButtonData GetBuildingRemoveAllWorkersButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_pause_work")
                },

                Icon = _uiSettings.pauseWork,
                OnClickAction = new PlayerActionCallback(PlayerActionType.WorkerDistributionLimit,
                    (int)BuildingWorkerActionType.CleanWorkers),
                Index = _uiSettings.pauseWorkIndex
            };
        }

        /// <summary>
        /// Builds the return-to-work button, which sends FillWorkers. It uses the same slot as the
        /// pause-work button and has no State of its own.
        /// </summary>
        public static GridButtonData GetBuildingSetFullOfWorkersButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_to_work_building")
                },

                Icon = _uiSettings.returnToWork,
                OnClickAction = new PlayerActionCallback(PlayerActionType.WorkerDistributionLimit,
                    (int)BuildingWorkerActionType.FillWorkers),
                Index = _uiSettings.pauseWorkIndex
            };
        }

        /// <summary>
        /// Builds the button that enlarges the work radius. It is Active only while the selection
        /// state has HasNotMaxWorkRadius. A HoldTime of 0 is set, the same as the decrease button.
        /// </summary>
        public static GridButtonData GetBuildingIncreaseRangeButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_radius_inc"),
                },

                Icon = _uiSettings.rangePlusIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.WorkersRadiusChange,
                    (int)BuildingWorkerRadiusActionType.Increase),
                Index = _uiSettings.rangePlusIndex,
                State = GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNotMaxWorkRadius)
                    ? GridButtonState.Active
                    : GridButtonState.Inactive,
                HoldTime = 0f
            };
        }

        /// <summary>
        /// Builds the button that shrinks the work radius. It mirrors the increase button: it is
        /// Active only while HasNotMinWorkRadius is set and carries a HoldTime of 0.
        /// </summary>
        public static GridButtonData GetBuildingDecreaseRangeButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_radius_dec"),
                },

                Icon = _uiSettings.rangeMinusIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.WorkersRadiusChange,
                    (int)BuildingWorkerRadiusActionType.Decrease),
                Index = _uiSettings.rangeMinusIndex,
                State = GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasNotMinWorkRadius)
                    ? GridButtonState.Active
                    : GridButtonState.Inactive,
                HoldTime = 0f,
            };
        }

        /// <summary>
        /// Builds the button that opens the research panel. It goes Inactive while
        /// researchWindowOpened is true.
        /// </summary>
        public static GridButtonData GetResearchButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_research")
                },

                Icon = _uiSettings.researchButtonIcon,
                Index = _uiSettings.researchButtonIndex,
                OnClickAction = new PlayerActionCallback(PlayerActionType.ResearchPanel, - 1),
                State = GameState.UIState.researchWindowOpened ? GridButtonState.Inactive : GridButtonState.Active,
            };
        }

        /// <summary>
        /// Builds the toggle that restricts wood in the selected storages. It shows Pressed, with
        /// the PressedIcon, only when every selected object is wood-restricted. For example, 3
        /// selected and 3 restricted gives Pressed, while 3 selected and 2 restricted gives Active.
        /// </summary>
        public static GridButtonData GetWoodRestrictionButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_wood_restriction"),
                },

                Icon = _uiSettings.woodStorage,
                PressedIcon = _uiSettings.noneWoodStorage,
                OnClickAction = new PlayerActionCallback(PlayerActionType.SetResourceRestriction,
                    (int)ResourceType.Wood),
                Index = _uiSettings.onlyWoodIndex,
                State = GameState.SelectionCommonState.SelectionCount ==
                        GameState.SelectedBuildingsState.woodStorageRestrictedCount
                    ? GridButtonState.Pressed
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the stone-storage toggle, using the same rule as the wood toggle. It is Pressed
        /// only when stoneStorageRestrictedCount equals SelectionCount.
        /// </summary>
        public static GridButtonData GetStoneStorageRestrictionButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_stone_restriction"),
                },

                Icon = _uiSettings.stoneStorage,
                PressedIcon = _uiSettings.noneStoneStorage,
                OnClickAction = new PlayerActionCallback(PlayerActionType.SetResourceRestriction,
                    (int)ResourceType.Stone),
                Index = _uiSettings.onlyStoneIndex,
                State = GameState.SelectionCommonState.SelectionCount ==
                        GameState.SelectedBuildingsState.stoneStorageRestrictedCount
                    ? GridButtonState.Pressed
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the iron-storage toggle, using the same rule as the wood toggle. It is Pressed
        /// only when ironStorageRestrictedCount equals SelectionCount.
        /// </summary>
        public static GridButtonData GetIronStorageRestrictionButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_iron_restriction"),
                },

                Icon = _uiSettings.ironStorage,
                PressedIcon = _uiSettings.noneIronStorage,
                OnClickAction = new PlayerActionCallback(PlayerActionType.SetResourceRestriction,
                    (int)ResourceType.Iron),
                Index = _uiSettings.onlyIronIndex,
                State = GameState.SelectionCommonState.SelectionCount ==
                        GameState.SelectedBuildingsState.ironStorageRestrictedCount
                    ? GridButtonState.Pressed
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds a passive aura indicator for one building aura type. The button has no click
        /// action and always uses the Aura state and the shared buildingAuraIndex slot.
        /// </summary>
        public static GridButtonData GetAuraButton(BuildingAuraType auraType)
        {
            // These starting values stay in place for any aura type the switch does not list: the
            // workers-plus icon and empty texts.
            var icon = _uiSettings.workersPlusIcon;
            var tittle = "";
            var description = "";

            switch (auraType)
            {
                case BuildingAuraType.Tavern:
                    icon = _uiSettings.auraTavernButton;
                    // A foodConsumingAffectValue of 0 selects the text without a number. Otherwise
                    // the value is negated, scaled to percent and truncated toward zero. For
                    // example, -0.15 gives 15, and -0.157 also gives 15.
                    description = GameState.SelectedBuildingsState.foodConsumingAffectValue != 0f
                        ? LocalizationStrings.GetHintsString("hint_functions_aura_tavern_description",
                            (int)-(GameState.SelectedBuildingsState.foodConsumingAffectValue * 100f))
                        : LocalizationStrings.GetHintsString("hint_functions_aura_tavern_description_2");
                    break;
                case BuildingAuraType.Fountain:
                    icon = _uiSettings.auraFountainButton;
                    description = LocalizationStrings.GetHintsString("hint_functions_aura_fountain_description");
                    break;
                case BuildingAuraType.Fountain2:
                    icon = _uiSettings.auraFountainButton;
                    description = LocalizationStrings.GetHintsString("hint_functions_aura_fountain2_description");
                    break;
                case BuildingAuraType.Workshop:
                    icon = _uiSettings.auraWorkshopButton;
                    // Only a positive produceSpeedAffectValue is shown as a percent, truncated
                    // toward zero. For example, 0.2 gives 20. Zero or a negative value uses the
                    // text without a number.
                    description = GameState.SelectedBuildingsState.produceSpeedAffectValue > 0f
                        ? LocalizationStrings.GetHintsString("hint_functions_aura_workshop_description",
                            (int)(GameState.SelectedBuildingsState.produceSpeedAffectValue * 100f))
                        : LocalizationStrings.GetHintsString("hint_functions_aura_workshop_description_2");
                    break;
                case BuildingAuraType.BurialImprover:
                    icon = _uiSettings.auraBurialImproverButton;
                    description = LocalizationStrings.GetHintsString("hint_functions_aura_burial_improver_description");
                    break;
            }

            // The aura text built in the switch is placed in Tittle. The Description field
            // receives the local tittle, which no case changes from the empty string.
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = description,
                    Description = tittle
                },

                Icon = icon,
                Index = _uiSettings.buildingAuraIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds a passive indicator for one trap type. The icon, slot index, name and description
        /// all come from that trap's entry in the UI settings, and names are resolved from the
        /// table that entry names.
        /// </summary>
        public static GridButtonData GetTrapButton(TrapType auraType)
        {
            // An unlisted trap type keeps these values: a null icon, slot -1 and empty texts. The
            // switch has no default case that throws.
            Sprite icon = null;
            var iconIndex = -1;
            var description = "";
            var name = "";

            switch (auraType)
            {
                case TrapType.Oil:
                    icon = _uiSettings.oilTrap.icon;
                    iconIndex = _uiSettings.oilTrap.index;
                    name = LocalizationStrings.GetStringAtTable(_uiSettings.oilTrap.table,
                        _uiSettings.oilTrap.name);
                    description = LocalizationStrings.GetStringAtTable(_uiSettings.oilTrap.table,
                        _uiSettings.oilTrap.description);
                    break;
                case TrapType.Mine:
                    icon = _uiSettings.mineTrap.icon;
                    iconIndex = _uiSettings.mineTrap.index;
                    name = LocalizationStrings.GetStringAtTable(_uiSettings.mineTrap.table,
                        _uiSettings.mineTrap.name);
                    description = LocalizationStrings.GetStringAtTable(_uiSettings.mineTrap.table,
                        _uiSettings.mineTrap.description);
                    break;
                case TrapType.Spike:
                    icon = _uiSettings.spikeTrap.icon;
                    iconIndex = _uiSettings.spikeTrap.index;
                    name = LocalizationStrings.GetStringAtTable(_uiSettings.spikeTrap.table,
                        _uiSettings.spikeTrap.name);
                    description = LocalizationStrings.GetStringAtTable(_uiSettings.spikeTrap.table,
                        _uiSettings.spikeTrap.description);
                    break;
            }

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = name,
                    Description = description
                },

                Icon = icon,
                Index = iconIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds a passive indicator for a building that consumes a resource. requiredAmount is
        /// passed to the localized text as its format argument. Only Wood, Iron and Spirit are
        /// handled.
        /// </summary>
        public static GridButtonData GetConsumingProducerButton(ResourceType resourceType, int requiredAmount)
        {
            Sprite icon = null;
            var indedx = 0;
            // Despite its name, key holds the already localized and formatted text, and that text
            // becomes the hint title.
            string key = null;

            switch (resourceType)
            {
                case ResourceType.Wood:
                    icon = _uiSettings.woodConsumingIcon;
                    indedx = _uiSettings.woodConsumingIndex;
                    key = LocalizationStrings.GetHintsString("hint_functions_wood_consuming_producer_description",
                        requiredAmount);
                    break;
                case ResourceType.Iron:
                    icon = _uiSettings.ironConsumingIcon;
                    indedx = _uiSettings.ironConsumingIndex;
                    key = LocalizationStrings.GetHintsString("hint_functions_iron_consuming_producer_description",
                        requiredAmount);
                    break;
                case ResourceType.Spirit:
                    icon = _uiSettings.spiritConsumingIcon;
                    indedx = _uiSettings.spiritConsumingIndex;
                    key = LocalizationStrings.GetHintsString("hint_functions_spirit_consuming_producer_description",
                        requiredAmount);
                    break;
                // Any other resource type throws ArgumentOutOfRangeException, so callers must only
                // pass the three handled types.
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(resourceType), resourceType, null);
            }

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = key,
                    Description = ""
                },
                Icon = icon,
                Index = indedx,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds the gate toggle. It chooses between close and open wording and icon, and carries
        /// whichever gate cooldown is running. Both cooldowns are read as float2-like pairs where a
        /// y above 0 means active.
        /// </summary>
        public static GridButtonData GetOpenCloseGateButton()
        {
            var hasCloseCooldown = GameState.SelectedBuildingsState.closeGateCooldown.y > 0f;
            var hasOpenCooldown = GameState.SelectedBuildingsState.openGateCooldown.y > 0f;
            var gateOpened = GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.AnyGatesOpened);
            // && binds tighter than ||, so this reads: close cooldown running, or (no open
            // cooldown and some gate open). For example, gates open with an open cooldown still
            // running gives false, so the open-side wording and cooldown are used.
            var useCloseAction = hasCloseCooldown || !hasOpenCooldown && gateOpened;
            // The close action uses openGateIcon and the close title, while its description key is
            // the open description. The open case uses the reverse pairing.
            var icon = useCloseAction ? _uiSettings.openGateIcon : _uiSettings.closeGateIcon;

            var tooltipName = useCloseAction ? "hint_function_gate_close" : "hint_function_gate_open";
            var tooltipDescription = useCloseAction
                ? "hint_function_gate_open_description"
                : "hint_function_gate_close_description";

            // The close cooldown wins when both are running. Otherwise the open cooldown is
            // copied, even when it is inactive. In both cases z is 0, unlike the hold cooldowns,
            // which use 1.
            var cooldown = hasCloseCooldown
                ? new Unity.Mathematics.float3(GameState.SelectedBuildingsState.closeGateCooldown.x,
                    GameState.SelectedBuildingsState.closeGateCooldown.y, 0f)
                : new Unity.Mathematics.float3(GameState.SelectedBuildingsState.openGateCooldown.x,
                    GameState.SelectedBuildingsState.openGateCooldown.y, 0f);

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString(tooltipName),
                    Description = LocalizationStrings.GetHintsString(tooltipDescription)
                },
                Icon = icon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.GateToggleBuilding,
                    -1),
                Index = _uiSettings.gateIndex,
                CooldownValue = cooldown,
            };
        }

        /// <summary>
        /// Builds the button that opens the market panel. It uses fixed slot 0 and goes Inactive
        /// while marketWindowOpened is true.
        /// </summary>
        public static GridButtonData GetMarketButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_open_market"),
                },

                Icon = _uiSettings.market,
                OnClickAction = new PlayerActionCallback(PlayerActionType.MarketPanel, - 1),
                Index = 0,
                State = GameState.UIState.marketWindowOpened ? GridButtonState.Inactive : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the cancel-upgrade button. Its hint always includes the resources-on-ground
        /// comment, and it shows the spent price negated with ceiling rounding.
        /// </summary>
        public static GridButtonData GetCancelUpgradeButton()
        {
            var hint = LocalizationStrings.GetHintsString("hint_functions_cancel");
            var attentionPriceInfo = LocalizationStrings.GetHintsString("hint_functions_resources_on_ground",
                ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1),
                ColorUtility.ToHtmlStringRGB(_uiSettings.textColor2));
            
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = hint,
                    Comment = attentionPriceInfo,
                    price = GameState.SelectedBuildingsState.totalSpentPrice.MultiplyWithCeilRounding(-1.0f),
                    type = HintType.Full
                },

                Icon = _uiSettings.upgradeCancelIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.CancelUpgradeBuilding, - 1),
                Index = _uiSettings.upgradeCancelIndex,
            };
        }

        /// <summary>
        /// Builds the construction pause toggle. It offers Pause when no selected building is
        /// paused, and Resume as soon as at least one is. For example, 4 selected with 1 paused
        /// shows the resume icon and sends Resume.
        /// </summary>
        public static GridButtonData GetPauseBuildButton()
        {
            var pause = GameState.SelectedBuildingsState.inBuildPauseCount == 0;
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = pause
                        ? LocalizationStrings.GetHintsString("hint_functions_pause_construction")
                        : LocalizationStrings.GetHintsString("hint_functions_resume_construction")
                },

                Icon = pause ? _uiSettings.pauseWork : _uiSettings.returnToWork,
                OnClickAction = new PlayerActionCallback(PlayerActionType.TogglePauseBuild,
                    pause ? (int)TogglePauseBuildType.Pause : (int)TogglePauseBuildType.Resume),
                Index = _uiSettings.pauseResumeConstructionButtonIndex
            };
        }

        /// <summary>
        /// Builds the self-producer pause toggle with the same rule as construction. It offers
        /// Pause only when selectedPausedSelfProducersCount is 0, and otherwise offers Resume with
        /// the return-to-work icon.
        /// </summary>
        public static GridButtonData GetPauseSelfProducerButton()
        {
            var pause = GameState.SelectedBuildingsState.selectedPausedSelfProducersCount == 0;

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = pause
                        ? LocalizationStrings.GetHintsString("hint_functions_pause_work")
                        : LocalizationStrings.GetHintsString("hint_functions_to_work_building")
                },

                Icon = pause ? _uiSettings.pauseWork : _uiSettings.returnToWork,
                OnClickAction = new PlayerActionCallback(PlayerActionType.TogglePauseSelfProducer,
                    pause ? (int)TogglePauseSelfProducerType.Pause : (int)TogglePauseSelfProducerType.Resume),
                Index = _uiSettings.pauseResumeSelfProducerButtonIndex
            };
        }

        /// <summary>
        /// Builds the lich auto-convert toggle. Left and right click send the same callback, asking
        /// for the opposite of the current setting. The animated frame is shown while auto-convert
        /// is on.
        /// </summary>
        public static GridButtonData GetPlayerResurrectAutoConvertButton()
        {
            var turnOn = !GameState.SelectedUnitsState.selectedPlayerLichAutoConvert;
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_toggle_zombie_auto_convert_for_lich")
                },

                Icon = _uiSettings.toggleLichAutoConvertIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.TogglePlayerResurrectAutoConvert,
                    turnOn ? (int)TogglePlayerResurrectAutoConvert.TurnOn : (int)TogglePlayerResurrectAutoConvert.TurnOff),
                OnRightClickAction = new PlayerActionCallback(PlayerActionType.TogglePlayerResurrectAutoConvert,
                    turnOn ? (int)TogglePlayerResurrectAutoConvert.TurnOn : (int)TogglePlayerResurrectAutoConvert.TurnOff),
                ShowAnimatedFrame = !turnOn,
                Index = _uiSettings.toggleLichAutoConvertIndex
            };
        }

        /// <summary>
        /// turnOn is true unless every selected burial ground already auto-converts. For example, 3
        /// grounds with 2 converting gives TurnOn and no frame; 3 with 3 gives TurnOff and shows
        /// the frame. Two equal counts of 0 also give TurnOff.
        /// </summary>
        public static GridButtonData GetBurialGroundAutoConvertButton()
        {
            var turnOn = !(GameState.SelectedBuildingsState.selectedBurialWithAutoConvert == GameState.SelectedBuildingsState.selectedBurialGroundsCount);

            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_toggle_zombie_auto_convert")
                },

                Icon = _uiSettings.toggleBurialAutoConvertIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.ToggleBurialAutoConvert,
                    turnOn ? (int)ToggleBurialAutoConvert.TurnOn : (int)ToggleBurialAutoConvert.TurnOff),
                OnRightClickAction = new PlayerActionCallback(PlayerActionType.ToggleBurialAutoConvert,
                    turnOn ? (int)ToggleBurialAutoConvert.TurnOn : (int)ToggleBurialAutoConvert.TurnOff),
                ShowAnimatedFrame = !turnOn,
                Index = _uiSettings.toggleBurialAutoConvertIndex
            };
        }

        /// <summary>
        /// Builds a unit training button for one unit id. It combines the UI data, the shop state
        /// of the current trainer type and the train item state into a hint with trainer and
        /// research requirements.
        /// </summary>
        public static GridButtonData GetUnitShopButton(int id, TrainItemState trainItemState)
        {
            var hasObjectUiData = GameState.ObjectsUIDataMap.TryGetValue(id, out var objectUiData);
            var shopStates = GameState.GetShopStatesByType(GameState.SelectedBuildingsState.currentTrainerType);
            // The shop state is indexed before the UI-data check, so the id must exist in the
            // current trainer's shop states even when it has no UI data.
            var indexInPanel = shopStates[id].panelIndex;
            
            // With no UI data, only the slot index is filled and every other field keeps its
            // default. The button still occupies its slot.
            if (!hasObjectUiData)
            {
                return new GridButtonData
                {
                    Index = indexInPanel
                };
            }

            var restrictions = "";
            var researchName = "";
            var restrictionsBuilder = new StringBuilder();
            
            // The trainer building's UI data is looked up without checking the result. The trainer
            // requirement line is always written, with sprite 0 when hasTrainer is true and sprite
            // 1 when it is not.
            GameState.ObjectsUIDataMap.TryGetValue(trainItemState.buildingIdForTrain, out var trainerObjectUiData);
            restrictionsBuilder.AppendLine(
                $"{(trainItemState.hasTrainer ? "<sprite=0>" : "<sprite=1>")} {LocalizationStrings.GetHintsString("restriction_build")} <color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}>{LocalizationStrings.GetObjectString(trainerObjectUiData.Name)}</color>");

            // The research line is added only when the item has a research lock and that research
            // id exists in the settings. Its sprite follows researchLocked in the same met or
            // unmet way as the trainer line.
            if (trainItemState.HasResearchLockId)
            {
                var researches = _researchSettings.researches.FirstOrDefault(item => item.researchSetting.id == trainItemState.researchLockId);
                
                if (researches != null)
                {
                    researchName = researches.researchName;
                    restrictionsBuilder.AppendLine(
                        $"<sprite={(trainItemState.researchLocked ? 1 : 0)}> {LocalizationStrings.GetHintsString("restriction_research")} <color=#{ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1)}>"+ LocalizationStrings.GetResearchesString(researchName) +"</color>");
                }
            }

            restrictions = restrictionsBuilder.ToString();

            // Missing trainer or locked research gives AbsoluteInactive. Otherwise a buyCount
            // above 0 gives Active and 0 gives Inactive. For example, hasTrainer true, unlocked
            // and buyCount 0 gives Inactive.
            var buttonState = !trainItemState.hasTrainer || trainItemState.researchLocked ? GridButtonState.AbsoluteInactive : trainItemState.buyCount > 0 ? GridButtonState.Active : GridButtonState.Inactive;
            
            // The count on the button face appears only for a multiple selection with buyCount
            // above 1. The title appends " x" and the count whenever buyCount is above 1, even for
            // a single selection. HoldTime 0.08 lets the button be held.
            return new GridButtonData
            {
                Text = GameState.SelectionCommonState.SingleSelection || trainItemState.buyCount <= 1 ? "" : trainItemState.buyCount.ToString(),
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetObjectString(objectUiData.Name) + (trainItemState.buyCount > 1 ? " x" + trainItemState.buyCount.ToString() : ""),
                    Description = LocalizationStrings.GetObjectString(objectUiData.Description),
                    price = trainItemState.buyPrice,
                    type = HintType.Full,
                    Restrictions = restrictions
                },
                Icon = objectUiData.Icon,
                Index = indexInPanel,
                OnClickAction = new PlayerActionCallback(PlayerActionType.StartTrainUnit,
                    id),
                State = buttonState,
                HoldTime = 0.08f
            };
        }

        /// <summary>
        /// Builds the tower exit button. It picks the ship icon when hasShip is true and a separate
        /// slot for custom towers.
        /// </summary>
        public static GridButtonData GetTowerOutputButton()
        {
            // State is checked in order: a towerOutIndex of 0 or more gives Pressed; otherwise a
            // unit on the tower gives Active; otherwise the button is Inactive.
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_tower_out"),
                },

                Icon = !GameState.SelectedBuildingsState.hasShip
                    ? _uiSettings.towerOutputIcon
                    : _uiSettings.towerShipOutputIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.TowerOutSwitchState,
                    (int)FirstCustomAction.TOWER_OUT),
                Index = GameState.SelectedBuildingsState.IsCustomTower
                    ? _uiSettings.towerCustomOutputIndex
                    : _uiSettings.towerOutputIndex,
                State = GameState.CommonState.towerOutIndex >= 0
                    ? GridButtonState.Pressed
                    : GameState.SelectedBuildingsState.state.Has(
                        SelectedBuildingGameState.HasUnitOnTower)
                        ? GridButtonState.Active
                        : GridButtonState.Inactive
            };
        }

        /// <summary>
        /// Builds a passive tower overview indicator. The caller's args are forwarded as the format
        /// arguments of the localized title.
        /// </summary>
        public static GridButtonData GetTowerOverviewButton(params object[] args)
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_overview", args),
                },

                Icon = _uiSettings.towerOverviewIcon,
                Index = _uiSettings.towerOverviewIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds a passive extra-range indicator. As with the overview, the args fill the format
        /// slots of the title.
        /// </summary>
        public static GridButtonData GetTowerAdditionRangeButton(params object[] args)
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_additional_range", args),
                },

                Icon = _uiSettings.towerAdditionRangeIcon,
                Index = _uiSettings.towerAdditionRangeIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds the trainer assembly-flag button. It shows Pressed while hasUnitTrainerFlag is
        /// set.
        /// </summary>
        public static GridButtonData GetUnitTrainerFlagButtonData()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_move_flag"),
                },

                Icon = _uiSettings.flagSet,
                OnClickAction = new PlayerActionCallback(PlayerActionType.UnitTrainerFlag, -1),
                Index = _uiSettings.assemblyFlagIndex,
                State = GameState.CommonState.hasUnitTrainerFlag
                    ? GridButtonState.Pressed
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the work-link button. It shows Pressed while hasLinkFlag is set in the common
        /// state.
        /// </summary>
        public static GridButtonData GetWorkTargetLinkButtonData()
        {
            var callback = new PlayerActionCallback(PlayerActionType.WorkTargetLinkFlag, -1);
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_work_line"),
                },

                Icon = _uiSettings.workLinkIcon,
                OnClickAction = callback,
                Index = _uiSettings.workLinkIconIndex,
                State = GameState.CommonState.hasLinkFlag
                    ? GridButtonState.Pressed
                    : GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the button that removes the work link. It is always Active and sends
        /// ResetLinkFlag with -1.
        /// </summary>
        public static GridButtonData GetWorkTargetLinkResetButtonData()
        {
            var callback = new PlayerActionCallback(PlayerActionType.ResetLinkFlag, -1);
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_remove_work_line"),
                },

                Icon = _uiSettings.workLinkResetIcon,
                OnClickAction = callback,
                Index = _uiSettings.workLinkResetIconIndex,
                State = GridButtonState.Active
            };
        }

        /// <summary>
        /// Maps a unit skill type to the matching skill definition in the UI settings and asks it
        /// for its button, passing a state, a left and a right callback, the cooldown, the frame
        /// flag and any extra format values. Passive skills get the Aura state and _emptyClick.
        /// Active skills get ActivatedAura while Activated() is true, and Active otherwise.
        /// </summary>
        public static GridButtonData GetSkillButton(UnitSkillType skillType, Unity.Mathematics.float3 cooldown = default,
            bool showFrame = false, float skillValue = 0f)
        {
            switch (skillType)
            {
                case UnitSkillType.Splash:
                    return _uiSettings.skillSplash.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame);

                case UnitSkillType.Critical:
                    return _uiSettings.criticalHit.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame, GameState.SelectedUnitsState.sameSelectionCriticalValue);

                case UnitSkillType.Dodge:
                    return _uiSettings.dodge.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame, GameState.SelectedUnitsState.sameSelectionDodgeValue);

                // A skillValue of 0 or less uses the general arrow protection entry. A positive
                // value uses the single-unit entry and passes that value as its format argument.
                case UnitSkillType.ArrowsProtection:
                    return skillValue <= 0
                        ? _uiSettings.arrowProtection.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                            cooldown, showFrame)
                        : _uiSettings.singleArrowProtection.GetSkillButton(GridButtonState.Aura, _emptyClick,
                            _emptyClick, cooldown, showFrame, skillValue);

                case UnitSkillType.KnockdownImmunity:
                    return _uiSettings.knockdownImmunity.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame);

                // Cavalry attack is shown in the Pressed state without a working click. Its
                // multiplier is scaled to percent and formatted with "#.#". For example, 0.25
                // gives "25".
                case UnitSkillType.CavalryAttack:
                    return _uiSettings.cavalryAttack.GetSkillButton(GridButtonState.Pressed, _emptyClick, _emptyClick,
                        cooldown, showFrame, (GameState.SelectedUnitsState.sameSelectionCavalryMultiplierValue * 100f)
                        .ToString("#.#"));

                case UnitSkillType.SpearmanBonus:
                    return _uiSettings.spearmanBonus.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame);

                case UnitSkillType.HealthRegen:
                    return _uiSettings.healthRegen.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame);

                // The player summon button applies only when no enemies are in the selection and
                // every selected summoner uses the random-in-circle summon. Its number is the
                // summon cooldown truncated to an int.
                case UnitSkillType.Summon:
                    if (GameState.SelectionCommonState.enemiesSelectedCount == 0 &&
                        GameState.SelectedSkillStateMerged.allSummonRandomInCircle)
                    {
                        var summonSkill = GameState.SelectedSkillDataContainer.Value.summonSkill;

                        return _uiSettings.playerSummon.GetSkillButton(
                            GameState.SelectedSkillStateMerged.playerSummon.Activated()
                                ? GridButtonState.ActivatedAura
                                : GridButtonState.Active,
                            new PlayerActionCallback(PlayerActionType.UnitAbility, 11), _emptyClick,
                            cooldown, showFrame, (int)summonSkill.cooldown);
                    }

                    // When all selected summoners summon around their target, that passive entry
                    // is shown. This check runs only if the player summon branch above did not
                    // return.
                    if (GameState.SelectedSkillStateMerged.allSummonAroundTarget)
                    {
                        return _uiSettings.summonAroundTarget.GetSkillButton(GridButtonState.Aura, _emptyClick,
                            _emptyClick, cooldown, showFrame);
                    }

                    // Otherwise the unique or the generic random-in-circle entry is chosen by
                    // whether the selection id is listed in uniqueSummonSkillUnitsIds. That list
                    // is read from GameState settings, the same object Init cached into
                    // _uiSettings.
                    return GameState.Settings.globalSettings.data.uiSettings.uniqueSummonSkillUnitsIds.Contains(
                        GameState.SelectionCommonState.id)
                        ? _uiSettings.summonRandomInCircleUnique.GetSkillButton(GridButtonState.Aura, _emptyClick,
                            _emptyClick, cooldown, showFrame)
                        : _uiSettings.summonRandomInCircle.GetSkillButton(GridButtonState.Aura, _emptyClick,
                            _emptyClick, cooldown, showFrame);

                case UnitSkillType.EnemyResurrection:
                    return _uiSettings.enemyResurrection.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame);


                // Player resurrection has both a left and a right ability callback. Its number is
                // the skill cooldown truncated to an int.
                case UnitSkillType.PlayerResurrection:
                    var playerResurrectionSkill = GameState.SelectedSkillDataContainer.Value.playerResurrectionSkill;
                    return _uiSettings.playerResurrection.GetSkillButton(
                        GameState.SelectedSkillStateMerged.playerResurrection.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active,
                        new PlayerActionCallback(PlayerActionType.UnitAbility, 8),
                        new PlayerActionCallback(PlayerActionType.UnitAbility, 9), cooldown, showFrame,
                        (int)playerResurrectionSkill.cooldown);

                // The inner if has no braces and is the sole body of the faction check. The undead
                // player variant is returned only for an Undead mission with no enemies selected;
                // every other case falls through to the generic kamikaze entry.
                case UnitSkillType.Kamikaze:
                    if (GameState.Settings.missionConfiguration.faction ==
                        ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead)
                        if (GameState.SelectionCommonState.enemiesSelectedCount == 0)
                        {
                            // The explosion radius is divided by cellSize, so the hint counts
                            // cells. For example, radius 6 with cellSize 2 gives 3.
                            return _uiSettings.kamikazePlayerUndead.GetSkillButton(GridButtonState.Aura, _emptyClick,
                                _emptyClick, cooldown, showFrame,
                                GameState.SelectedUnitsState.sameSelectionKamikazeExplosionDamage,
                                GameState.SelectedUnitsState.sameSelectionKamikazeExplosionRadius /
                                GameState.CommonState.cellSize);
                        }

                    return _uiSettings.kamikaze.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame,
                        GameState.SelectedUnitsState.sameSelectionKamikazeExplosionDamage,
                        GameState.SelectedUnitsState.sameSelectionKamikazeExplosionRadius /
                        GameState.CommonState.cellSize);

                case UnitSkillType.MeteorCast:
                    return _uiSettings.meteorCast.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                        cooldown, showFrame);

                case UnitSkillType.Cocoon:
                    return _uiSettings.cocoon.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick, cooldown,
                        showFrame);

                // Berserk's numbers are derived from its multipliers. A damageMultiplier of 1.5
                // gives (1.5 - 1) * 100 = 50. An attackSpeedMultiplier of 0.8 gives (1 - 0.8) *
                // 100 = 20, after int truncation. Duration and cooldown are also truncated to
                // ints.
                case UnitSkillType.Berserk:
                    var berserkSkill = GameState.SelectedSkillDataContainer.Value.berserkSkill;
                    return _uiSettings.berserk.GetSkillButton(
                        GameState.SelectedSkillStateMerged.berserk.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 1),
                        _emptyClick, cooldown, showFrame,
                        berserkSkill.movementSpeedMultiplier.CutFloatToString(2), (int)((berserkSkill.damageMultiplier - 1f)*100f),
                        (int)((1f - berserkSkill.attackSpeedMultiplier)*100f), (int)berserkSkill.duration, (int)berserkSkill.cooldown);

                case UnitSkillType.Speeds:
                    return _uiSettings.speeds.GetSkillButton(
                        GameState.SelectedSkillStateMerged.speeds.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 5),
                        _emptyClick, cooldown, showFrame);

                case UnitSkillType.HorseDose:
                    return _uiSettings.horseDose.GetSkillButton(
                        GameState.SelectedSkillStateMerged.horseDose.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 6),
                        _emptyClick, cooldown, showFrame);

                // Mass heal formats its heal value, regeneration value and regeneration duration
                // with "#.#", so each is shown with at most one decimal.
                case UnitSkillType.MassHeal:
                    var massHealSkill = GameState.SelectedSkillDataContainer.Value.massHealSkill;
                    return _uiSettings.massHeal.GetSkillButton(
                        GameState.SelectedSkillStateMerged.massHeal.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 10),
                        _emptyClick, cooldown, showFrame, massHealSkill.healValue.ToString("#.#"),
                        massHealSkill.regenerationValue.ToString("#.#"), massHealSkill.regenerationDuration.ToString("#.#"));

                case UnitSkillType.ExplosiveArrows:
                    return _uiSettings.explosiveArrows.GetSkillButton(
                        GameState.SelectedSkillStateMerged.explosiveArrows.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 7),
                        _emptyClick, cooldown, showFrame);

                // When the selection contains enemies, the enemy heal entry is shown with the
                // frame forced off. For the player, the state is Pressed while the heal cast mode
                // is active, then ActivatedAura, then Active. A left click switches the cast
                // action and a right click triggers the ability.
                case UnitSkillType.Heal:
                    return GameState.SelectionCommonState.enemiesSelectedCount > 0
                        ? _uiSettings.healEnemy.GetSkillButton(GridButtonState.Aura, _emptyClick, _emptyClick,
                            cooldown, false, GameState.SelectedSkillDataContainer.Value.healerSkill.healValue)
                        : _uiSettings.heal.GetSkillButton(
                            GameState.UIState.unitCastActionType == UnitCastActionType.Heal
                                ? GridButtonState.Pressed
                                : GameState.SelectedSkillStateMerged.heal.Activated()
                                    ? GridButtonState.ActivatedAura
                                    : GridButtonState.Active,
                            new PlayerActionCallback(PlayerActionType.UnitCastSwitchAction, 1),
                            new PlayerActionCallback(PlayerActionType.UnitAbility, 0), cooldown,
                            showFrame,
                            GameState.SelectedSkillDataContainer.Value.healerSkill.healValue);

                case UnitSkillType.BranderExplosion:
                    return _uiSettings.branderExplode.GetSkillButton(
                        GameState.SelectedSkillStateMerged.branderExplode.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 2),
                        _emptyClick, cooldown, showFrame,
                        GameState.SelectedSkillDataContainer.Value.branderExplodeSkill.damage);

                // Rage shows the reciprocal of its attack speed multiplier, trimmed by
                // CutFloatToString(2). For example, 0.5 gives 2. Duration and cooldown are
                // truncated to ints.
                case UnitSkillType.Rage:
                    var rageSkill = GameState.SelectedSkillDataContainer.Value.rageSkill;
                    return _uiSettings.rage.GetSkillButton(
                        GameState.SelectedSkillStateMerged.rage.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 3),
                        _emptyClick, cooldown, showFrame, (1f / rageSkill.attackSpeedMultiplier).CutFloatToString(2),
                        (int)rageSkill.duration, (int)(rageSkill.cooldown));

                case UnitSkillType.LastStand:
                    return _uiSettings.lastStand.GetSkillButton(
                        GameState.SelectedSkillStateMerged.lastStand.Activated()
                            ? GridButtonState.ActivatedAura
                            : GridButtonState.Active, new PlayerActionCallback(PlayerActionType.UnitAbility, 4),
                        _emptyClick, cooldown, showFrame);

                // Magical shell, like cavalry attack, is Pressed with no working click. It shows
                // its value as a "#.#" percent.
                case UnitSkillType.MagicalShell:
                    return _uiSettings.magicalShell.GetSkillButton(GridButtonState.Pressed, _emptyClick, _emptyClick,
                        cooldown, showFrame,
                        (GameState.SelectedUnitsState.sameSelectionMagicShallValue * 100f).ToString("#.#"));

                // Any skill type not listed throws ArgumentOutOfRangeException, so every new
                // UnitSkillType needs a case here before it can be shown.
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(skillType), skillType, null);
            }
        }

        /// <summary>
        /// Builds the force-move button. It is Pressed while the current unit action is Move, and
        /// shows the skill frame unless the selection state has HasNoInForceMove.
        /// </summary>
        public static GridButtonData GetForceMoveButton()
        {
            return new GridButtonData
            {
                HintData = new HintData()
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_move"),
                },

                Icon = _uiSettings.moveToPositionIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.UnitSwitchAction,(int)UnitActionType.Move),
                Index = _uiSettings.moveToPositionIndex,
                State = GameState.UIState.unitActionType == UnitActionType.Move
                    ? GridButtonState.Pressed
                    : GridButtonState.Active,
                ShowSkillFrame = !GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoInForceMove)
            };
        }

        /// <summary>
        /// Builds the unit dismiss button. The undead and non-undead versions differ in title,
        /// return comment, icon and slot. Both versions always require holding, unlike building
        /// demolition.
        /// </summary>
        public static GridButtonData GetDismissUnitsButton()
        {
            string hint;
            string attentionPriceInfo;
            if (GameState.IsUndead)
            {
                hint = LocalizationStrings.GetHintsString("hint_functions_undead_unit_disband") + " <color=#BE756C>" +
                       LocalizationStrings.GetHintsString("hint_hold") + "</color>";
                attentionPriceInfo =
                    LocalizationStrings.GetHintsString("hint_functions_undead_unit_disband_people_return",
                        ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1));
            }
            else
            {
                hint = LocalizationStrings.GetHintsString("hint_functions_unit_disband") + " <color=#BE756C>" +
                       LocalizationStrings.GetHintsString("hint_hold") + "</color>";
                attentionPriceInfo = LocalizationStrings.GetHintsString("hint_functions_unit_disband_people_return",
                    ColorUtility.ToHtmlStringRGB(_uiSettings.textColor1));
            }


            // The cooldown uses the same hold formula as building demolition: (holdTime minus
            // elapsed hold time, holdTime, 1). The disband price is negated with ceiling rounding
            // before display.
            return new GridButtonData()
            {
                HintData = new HintData
                {
                    Tittle = hint,
                    Comment = attentionPriceInfo,
                    price = GameState.SelectedUnitsState.disbandPrice.MultiplyWithCeilRounding(-1.0f),
                    type = HintType.Full,
                },

                Icon = GameState.IsUndead ? _uiSettings.undeadDisbandIcon : _uiSettings.destroyIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.DismissUnit, -1),
                Index = GameState.IsUndead ? _uiSettings.undeadDisbandIndex : _uiSettings.destroyBuildingIndex,
                HoldTime = 0f,
                CooldownValue = new Unity.Mathematics.float3(GameState.Settings.globalSettings.data.disbandHoldTime - (Time.realtimeSinceStartup - GameState.UIState.dismissButtonHoldStartTime),
                    GameState.Settings.globalSettings.data.disbandHoldTime, 1.0f)
            };
        }

        /// <summary>
        /// Builds the hold-position button. It is always Active, with the frame shown unless
        /// HasNoInHold is set in the selected unit state.
        /// </summary>
        public static GridButtonData GetHoldPositionButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_hold"),
                },

                Icon = _uiSettings.holdPositionIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.UnitStateAction,
                    (int)UnitStateCommandType.Hold),
                Index = _uiSettings.holdPositionIndex,
                State = GridButtonState.Active,
                ShowSkillFrame = !GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoInHold)
            };
        }

        /// <summary>
        /// Builds the mass-convert button for selected undead citizens. It is always Active and
        /// sends SelectedUndeadToConvert with -1.
        /// </summary>
        public static GridButtonData GetUndeadMassConvertButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_undead_citizen_mass_convert"),
                },

                Icon = _uiSettings.selectedUndeadToConvertIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.SelectedUndeadToConvert, -1),
                Index = _uiSettings.selectedUndeadToConvertIndex,
                State = GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the send-to-base button for selected undead citizens. It is always Active and
        /// sends SelectedUndeadToBase with -1.
        /// </summary>
        public static GridButtonData GetUndeadMassToBaseButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_undead_citizen_mass_to_base"),
                },

                Icon = _uiSettings.selectedUndeadToBaseIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.SelectedUndeadToBase, -1),
                Index = _uiSettings.selectedUndeadToBaseIndex,
                State = GridButtonState.Active
            };
        }

        /// <summary>
        /// Builds the patrol button. It is Pressed while the unit action is Patrol, and shows the
        /// frame unless HasNoInPatrol is set.
        /// </summary>
        public static GridButtonData GetPatrolButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_patrol"),
                },

                Icon = _uiSettings.patrolIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.UnitSwitchAction,(int)UnitActionType.Patrol),
                Index = _uiSettings.patrolIndex,
                State = GameState.UIState.unitActionType == UnitActionType.Patrol
                    ? GridButtonState.Pressed
                    : GridButtonState.Active,
                ShowSkillFrame = !GameState.SelectedUnitsState.state.Has(SelectedUnitGameState.HasNoInPatrol)
            };
        }

        /// <summary>
        /// Builds a passive basalt keeper indicator with a fixed hint, icon and slot.
        /// </summary>
        public static GridButtonData GetBasaltKeeperButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("unit_skill_basalt_bearer_name"),
                    Description = LocalizationStrings.GetHintsString("unit_skill_basalt_bearer_description")
                },

                Icon = _uiSettings.basaltKeeperIcon,
                Index = _uiSettings.basaltAuraIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds a passive ritual-circle indicator with a fixed title, description, icon and slot.
        /// </summary>
        public static GridButtonData GetSarangaRitualCircleButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_saranga_ritual_circle"),
                    Description = LocalizationStrings.GetHintsString("hint_functions_saranga_ritual_circle_description")
                },

                Icon = _uiSettings.sarangaRitualCircleIcon,
                Index = _uiSettings.sarangaRitualCircleIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Returns the same hint keys, icon and slot as GetBasaltKeeperButton.
        /// </summary>
        public static GridButtonData GetSkinKeeperButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("unit_skill_basalt_bearer_name"),
                    Description = LocalizationStrings.GetHintsString("unit_skill_basalt_bearer_description")
                },

                Icon = _uiSettings.basaltKeeperIcon,
                Index = _uiSettings.basaltAuraIndex,
                State = GridButtonState.Aura
            };
        }

        /// <summary>
        /// Builds the attack button. Without units, the click is _emptyClick and the state is
        /// Inactive unless Attack is already the current action, which still shows Pressed.
        /// </summary>
        public static GridButtonData GetAttackButton(bool hasUnits)
        {
            // The plain attack title is used when no attack units are selected but a unit is on a
            // selected tower. Every other case uses the attack-in-move title.
            var notMoving = GameState.SelectionCommonState.attackUnitsSelectedCount == 0 && GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower);
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = notMoving ? LocalizationStrings.GetHintsString("hint_functions_unit_attack") : LocalizationStrings.GetHintsString("hint_functions_unit_attack_in_move"),
                },

                Icon = _uiSettings.attackIcon,
                OnClickAction = hasUnits ? new PlayerActionCallback(PlayerActionType.UnitSwitchAction,(int)UnitActionType.Attack) : _emptyClick,
                Index = _uiSettings.attackIndex,
                State = GameState.UIState.unitActionType == UnitActionType.Attack
                    ? GridButtonState.Pressed
                    : hasUnits
                        ? GridButtonState.Active
                        : GridButtonState.Inactive,
                ShowSkillFrame = GameState.SelectionCommonState.AllInAttack
            };
        }

        /// <summary>
        /// Builds the point-attack button with the same state order as attack: Pressed for the
        /// current AttackPoint action, then Active or Inactive by hasUnits. The frame follows
        /// AllInPointAttack.
        /// </summary>
        public static GridButtonData GetPointAttackButton(bool hasUnits)
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_attack_point"),
                },

                Icon = _uiSettings.attackPointIcon,
                OnClickAction = hasUnits ? new PlayerActionCallback(PlayerActionType.UnitSwitchAction,(int)UnitActionType.AttackPoint) : _emptyClick,
                Index = _uiSettings.attackPointIndex,
                State = GameState.UIState.unitActionType == UnitActionType.AttackPoint
                    ? GridButtonState.Pressed
                    : hasUnits
                        ? GridButtonState.Active
                        : GridButtonState.Inactive,
                ShowSkillFrame = GameState.SelectionCommonState.AllInPointAttack
            };
        }

        /// <summary>
        /// Builds the target-priority toggle. Title and icon have three outcomes: all nearest, all
        /// strongest, or mixed.
        /// </summary>
        public static GridButtonData GetSwitchDefendPriorityButton(bool hasUnits)
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = GameState.SelectionCommonState.AllNearestFilter ? LocalizationStrings.GetHintsString("hint_functions_unit_attack_nearest")
                        : GameState.SelectionCommonState.AllStrongestFilter ? LocalizationStrings.GetHintsString("hint_functions_unit_attack_strongest") : LocalizationStrings.GetHintsString("hint_functions_unit_mixed priority"),
                    Description = LocalizationStrings.GetHintsString("hint_functions_unit_attack_priority_descriprion")
                },

                Icon = GameState.SelectionCommonState.AllNearestFilter ? _uiSettings.attackNearestIcon :
                       GameState.SelectionCommonState.AllStrongestFilter ? _uiSettings.attackStrongestIcon : _uiSettings.undefinedAttackPriorityIcon,
                OnClickAction = hasUnits ? GameState.SelectionCommonState.AllNearestFilter ? new PlayerActionCallback(PlayerActionType.UnitStateAction, 1) : new PlayerActionCallback(PlayerActionType.UnitStateAction,(int)UnitStateCommandType.Defend) : _emptyClick,
                Index = _uiSettings.defendStateIndex,
                State = hasUnits ? GridButtonState.Active : GridButtonState.Inactive
            };
        }

        /// <summary>
        /// Builds the stop button. It goes Inactive only when no units are selected and no selected
        /// building has a unit on its tower.
        /// </summary>
        public static GridButtonData GetStopButton()
        {
            return new GridButtonData
            {
                HintData = new HintData
                {
                    Tittle = LocalizationStrings.GetHintsString("hint_functions_unit_stop"),
                },

                Icon = _uiSettings.stopIcon,
                OnClickAction = new PlayerActionCallback(PlayerActionType.UnitStateAction,
                    (int)UnitStateCommandType.Stop),
                Index = _uiSettings.stopIndex,
                State = GameState.SelectionCommonState.unitsSelectedCount == 0 &&
                        !GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower)
                    ? GridButtonState.Inactive
                    : GridButtonState.Active
            };
        }
    }
}
