/*
 * Builds the selection info panel from the shared GameState each time the game reports an update.
 * GameStateUpdateConsume checks the update flags and shows or hides the sub-panels: tower place
 * panels, the progress, countdown and training sliders, the buttons and the market panel. It then
 * calls UpdateHealthAndIcon and UpdateParametersAndStatuses. Those methods collect parameter,
 * status and alert entries into reused lists and copy them onto fixed pools of pre-placed UI
 * elements. StartInit must run before the first update, because it initializes the place panels
 * and records the progress slider size that later scaling multiplies. Buttons act by queuing
 * player actions in UIInputHandler.PlayerActionContainer rather than changing game state here.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.SingletonComponents;
using Components.Structs;
using DG.Tweening;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.Research;
using Utility;
using Utility.EnumsStorage;
using static Utility.UtilityMethods;
using TMPro;
using UI.New;

namespace UI.New
{
    
    public class InfoPanel : MonoBehaviour, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Canvas holding the name, icon, health and parameter area for a single selection or for
        /// several objects of the same type. It is enabled and disabled in the opposite way to
        /// _multipleDifferentCanvas.
        /// </summary>
        [SerializeField] private Canvas _commonCanvas = null!;
        [SerializeField] private Image _icon = null!;
        [SerializeField] private TMP_Text _counter = null!;
        [SerializeField] private ContentSizeFitter _counterBackground = null!;
        [SerializeField] private TMP_Text _name = null!;
        [SerializeField] private GameObject _healthWrapper = null!;
        [SerializeField] private Slider _healthSlider = null!;
        [SerializeField] private TMP_Text _healthText = null!;
        /// <summary>
        /// Fixed pool of parameter widgets. Entry i of _parameters goes to widget i. Parameters
        /// past the pool's count are not displayed, so the order in which they are added decides
        /// which ones survive.
        /// </summary>
        [SerializeField] private List<ObjectInfoParameter> _parameterElements = null!;
        /// <summary>
        /// Fixed pool of status widgets, filled by index from _statuses in the same way as the
        /// parameter pool.
        /// </summary>
        [SerializeField] private List<ObjectInfoStatus> _statusElements = null!;
        /// <summary>
        /// Pool of icon-and-count cells for a selection of several different object types. When
        /// there are more distinct object ids than cells, the lowest ids are dropped before
        /// filling.
        /// </summary>
        [SerializeField] private List<SelectedObjectElement> _selectedObjectsElements = new();

        [SerializeField] private ObjectAlertMessagePanel _alertMessagesPanel = null!;

        /// <summary>
        /// Canvas for a selection of different object types. It is shown in place of _commonCanvas,
        /// never together with it, by UpdateParametersAndStatuses.
        /// </summary>
        [SerializeField] private Canvas _multipleDifferentCanvas = null!;
        [SerializeField] private GridLayoutGroup _multipleDifferentGridLayout = null!;

        /// <summary>
        /// Shared by building progress. Its parent RectTransform width is scaled in
        /// GameStateUpdateConsume, relative to the size recorded in StartInit.
        /// </summary>
        [SerializeField] private Slider _progressSlider = null!;
        [SerializeField] private Slider _countDownSlider = null!;

        /// <summary>
        /// Fixed-pattern place panels. Each one is shown by UpdateTowerPlacement for its
        /// PlacesPatternType and hidden in GameStateUpdateConsume for every other type. Ship shares
        /// _bigTowerPlacePanel with BigTower.
        /// </summary>
        [SerializeField] private TowerPlacesPanel _gateTowerPlacePanel = null!;
        [SerializeField] private TowerPlacesPanel _bigGateTowerPlacePanel = null!;
        [SerializeField] private TowerPlacesPanel _towerPlacePanel = null!;
        [SerializeField] private TowerPlacesPanel _bigTowerPlacePanel = null!;
        /// <summary>
        /// Custom place panels, one per building kind and level 1 to 3. OnShowCustomPlacePanel
        /// picks which one is visible, and their visibility decides whether squadPanel is shown.
        /// </summary>
        [SerializeField] private TowerCustomPlacePanel towerPlaceBarrack1 = null!;
        [SerializeField] private TowerCustomPlacePanel towerPlaceBarrack2 = null!;
        [SerializeField] private TowerCustomPlacePanel towerPlaceBarrack3 = null!;
        [SerializeField] private TowerCustomPlacePanel towerPlaceTownHall1 = null!;
        [SerializeField] private TowerCustomPlacePanel towerPlaceTownHall2 = null!;
        [SerializeField] private TowerCustomPlacePanel towerPlaceTownHall3 = null!;
        [SerializeField] private TowerPlacesPanel _singleTowerPlacePanel = null!;

        [SerializeField] private Canvas _unitTrainingCanvas = null!;
        [SerializeField] private Transform _unitTrainingQueueTransform = null!;
        [SerializeField] private Slider _trainingSlider = null!;
        /// <summary>
        /// Grows on demand: UpdateSelectedBuildingInfo instantiates _unitTrainingItemPrefab when
        /// the queue is longer than the list, and hides surplus items instead of destroying them.
        /// </summary>
        [SerializeField] private List<UnitTrainingItem> _unitTrainingItems = new();

        [SerializeField] private MarketAirshipPanel _marketAirshipPanel = null!;
        [SerializeField] private ResearchInfoPanel _researchInfoPanel = null!;

        [SerializeField] private Button _infoButton = null!;
        [SerializeField] private Button customPlaceButton = null!;
        [SerializeField] private TMP_Text _infoText = null!;
        [SerializeField] private ContentSizeFitter _infoTextFitter = null!;
        [SerializeField] private Button _unselectOneButton = null!;
        [SerializeField] private Button _goToSelectedUnitButton = null!;
        [SerializeField] private UnitTrainingItem _unitTrainingItemPrefab = null!;
        [SerializeField] private Canvas squadPanel = null!;
        [SerializeField] private ProgressSliderAnimator trainerSliderAnimator = null!;

        /// <summary>
        /// Square grid cell sizes for the different-types grid, used for up to 12, up to 27 and up
        /// to 48 distinct object ids.
        /// </summary>
        [SerializeField] private float _multipleDifferent12GridCellSize;
        [SerializeField] private float _multipleDifferent27GridCellSize;
        [SerializeField] private float _multipleDifferent48GridCellSize;

        /// <summary>
        /// Name label widths. The short one applies when a single friendly tower outside
        /// construction is selected, so the label leaves room for the place panel; the full one
        /// applies otherwise.
        /// </summary>
        [SerializeField] public float _fullNameTextLength;
        [SerializeField] public float _shortNameTextLength;

        /// <summary>
        /// Applied to the progress slider's parent size while a fixed-pattern place panel is
        /// visible. For example, a default size of (200, 20) becomes (107.6, 20); the height is
        /// unchanged.
        /// </summary>
        private static readonly float2 ProgressSliderSizeMultiplier = new float2(0.538f, 1f);
        /// <summary>
        /// Recorded once in StartInit. Every later resize multiplies this stored value, not the
        /// current size, so repeated updates do not shrink the bar further.
        /// </summary>
        private float2 _progressSliderDefaultSize;

        /// <summary>
        /// Set by Hide and cleared whenever a selection exists. With an empty selection it stops
        /// Hide from running again on every update.
        /// </summary>
        private bool _hided;
        /// <summary>
        /// Mirrors the info text panel's active state after the last SwitchInfoText call.
        /// </summary>
        private bool _infoTextShowed;

        /// <summary>
        /// Working lists rebuilt by UpdateParametersAndStatuses. They are cleared only in its
        /// single or multiple-same branch, so the different-types branch shows whatever was left
        /// from the previous build.
        /// </summary>
        private readonly List<ObjectInfoUIParameterData> _parameters = new();
        private readonly List<ObjectInfoUIStatusData> _statuses = new();

        private readonly List<string> _alerts = new();

        /// <summary>
        /// Must be called before updates are consumed. It initializes every place panel, then hides
        /// the whole panel so it starts empty with _hided set.
        /// </summary>
        public void StartInit()
        {
            _gateTowerPlacePanel.Init();
            _bigGateTowerPlacePanel.Init();
            _towerPlacePanel.Init();
            _bigTowerPlacePanel.Init();
            _singleTowerPlacePanel.Init();
            towerPlaceBarrack1.Init();
            towerPlaceBarrack2.Init();
            towerPlaceBarrack3.Init();
            towerPlaceTownHall1.Init();
            towerPlaceTownHall2.Init();
            towerPlaceTownHall3.Init();
            customPlaceButton.gameObject.SetActive(false);
            Hide();
            // Read after Hide has run and before any scaling, so the stored value is the unscaled
            // layout size that later multipliers are based on.
            _progressSliderDefaultSize =
                (float2)_progressSlider.transform.parent!.GetComponent<RectTransform>().sizeDelta;
        }

        /// <summary>
        /// Runs on each game-state update. Cheap flag checks decide which parts are rebuilt: health
        /// and icon, parameters, and slider values are each refreshed only under their own flag
        /// sets.
        /// </summary>
        public void GameStateUpdateConsume()
        {
            // Updates carrying none of these flags, such as unrelated world changes, leave the
            // panel exactly as it was.
            if (!GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Selection | GameStateUpdateFlag.SelectedData |
                                                  GameStateUpdateFlag.Health | GameStateUpdateFlag.Progress |
                                                  GameStateUpdateFlag.UI))
                return;

            if (GameState.SelectionCommonState.HasSelection)
            {
                _hided = false;

                // Set before UpdateParametersAndStatuses runs, because that method reads
                // _unitTrainingCanvas.enabled to decide whether parameters and alerts are hidden.
                // Showing it needs a single selection, at least one trainer and a non-empty
                // process queue.
                _unitTrainingCanvas.enabled = GameState.SelectionCommonState.SingleSelection &&
                                              GameState.SelectedBuildingsState.unitTrainersCount > 0 &&
                                              GameState.SelectedTrainerProcesses.Length > 0;

                // A Progress flag alone does not rebuild the name, icon or health. The slider
                // values below are refreshed on Progress without this work.
                if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Selection |
                                                     GameStateUpdateFlag.SelectedData | GameStateUpdateFlag.Health |
                                                     GameStateUpdateFlag.UI))
                    UpdateHealthAndIcon();

                // Health-only and Progress-only updates skip the parameter rebuild, so the lists
                // keep their previous contents.
                if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Selection | GameStateUpdateFlag.SelectedData |
                                                     GameStateUpdateFlag.UI))
                    UpdateParametersAndStatuses();

                // A fixed place panel can appear only for a single, fully built friendly selection
                // that contains a tower. A multi-selection, any enemy in the selection, no towers,
                // or a building still in construction all suppress it.
                var hidePlacePanel = !GameState.SelectionCommonState.SingleSelection ||
                                     GameState.SelectedBuildingsState.towersCount == 0
                                     || GameState.SelectionCommonState.enemiesSelectedCount > 0 ||
                                     GameState.SelectedBuildingsState.HasInBuild;

                // Custom place panels are force-hidden and the squad panel is restored unless a
                // custom tower is selected under the conditions above. For a custom tower they
                // keep whatever OnShowCustomPlacePanel last set.
                if (hidePlacePanel || !GameState.SelectedBuildingsState.IsCustomTower)
                {
                    towerPlaceBarrack1.Hide();
                    towerPlaceBarrack2.Hide();
                    towerPlaceBarrack3.Hide();
                    towerPlaceTownHall1.Hide();
                    towerPlaceTownHall2.Hide();
                    towerPlaceTownHall3.Hide();
                    this.squadPanel.enabled = true;
                }

                // UpdateTowerPlacement, reached through UpdateParametersAndStatuses, already
                // showed the panel for the current type. These checks hide only the non-matching
                // panels, so the matching one stays up while the others close after a type change.
                if (hidePlacePanel || GameState.SelectedBuildingsState.towerType != PlacesPatternType.Gate)
                    _gateTowerPlacePanel.Hide();
                if (hidePlacePanel || GameState.SelectedBuildingsState.towerType != PlacesPatternType.BigGate)
                    _bigGateTowerPlacePanel.Hide();
                if (hidePlacePanel || GameState.SelectedBuildingsState.towerType != PlacesPatternType.Tower)
                    _towerPlacePanel.Hide();
                if (hidePlacePanel ||
                    GameState.SelectedBuildingsState.towerType != PlacesPatternType.BigTower &&
                    GameState.SelectedBuildingsState.towerType != PlacesPatternType.Ship)
                    _bigTowerPlacePanel.Hide();
                if (hidePlacePanel || GameState.SelectedBuildingsState.towerType != PlacesPatternType.SinglePlaceTower)
                    _singleTowerPlacePanel.Hide();
                // The custom place button is visible only when the fixed-panel conditions hold and
                // the tower is custom; any other selection hides it.
                customPlaceButton.gameObject.SetActive(!hidePlacePanel && GameState.SelectedBuildingsState.IsCustomTower);

                _progressSlider.gameObject.SetActive(GameState.SelectedBuildingsState.HasProgress);

                if (GameState.SelectedBuildingsState.HasProgress)
                {
                    _progressSlider.value = GameState.SelectionCommonState.progress;
                    // The bar is narrowed to the multiplier only while a fixed place panel takes
                    // space. With a custom tower or a hidden place panel it returns to the
                    // recorded default width.
                    _progressSlider.transform.parent.GetComponent<RectTransform>().sizeDelta =
                        (Vector2)(_progressSliderDefaultSize * (!hidePlacePanel && !GameState.SelectedBuildingsState.IsCustomTower
                            ? ProgressSliderSizeMultiplier
                            : new float2(1)));
                }

                // The countdown bar is for exactly one selected unit that reports progress. The
                // same shared progress value also feeds the building and training sliders.
                _countDownSlider.gameObject.SetActive(GameState.SelectionCommonState.SingleSelection &&
                                                      GameState.SelectionCommonState.unitsSelectedCount == 1 &&
                                                      GameState.SelectionCommonState.hasProgress);

                if (_countDownSlider.gameObject.activeSelf)
                    _countDownSlider.value = GameState.SelectionCommonState.progress;

                // The training slider reuses SelectionCommonState.progress as well; it is only
                // written while the trainer queue has entries.
                if (GameState.SelectedTrainerProcesses.Length > 0)
                    _trainingSlider.value = GameState.SelectionCommonState.progress;

                // The info button needs one object type, either a single selection or several of
                // the same type, because SwitchInfoText reads the description of
                // SelectionCommonState.id.
                _infoButton.gameObject.SetActive(GameState.SelectionCommonState.SingleSelection ||
                                                 GameState.SelectionCommonState.MultipleSame);

                // A new selection closes any open description. A different-types selection also
                // closes it, since there is no single id to describe. For a single or
                // multiple-same selection it otherwise stays open across data updates.
                if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Selection) ||
                    !GameState.SelectionCommonState.SingleSelection &&
                    GameState.SelectionCommonState.selectionType != SelectionType.MultipleSame)
                    _infoText.transform.parent.gameObject.SetActive(false);

                _unselectOneButton.gameObject.SetActive(GameState.SelectionCommonState.MultipleSame);
                if (_unselectOneButton.gameObject.activeSelf)
                {
                    // Listeners are removed before one is added so repeated updates do not stack
                    // handlers. The lambda reads SelectionCommonState.id when clicked, not when
                    // registered, so it sends the id current at click time.
                    _unselectOneButton.onClick.RemoveAllListeners();
                    _unselectOneButton.onClick.AddListener(() =>
                    {
                        UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(
                            PlayerActionType.DeselectOneWithId, GameState.SelectionCommonState.id));
                    });
                }

                // The market airship panel appears only when exactly one object is selected and it
                // counts as a market.
                if (GameState.SelectionCommonState.SingleSelection && GameState.SelectedBuildingsState.marketCount == 1)
                    _marketAirshipPanel.Show();
                else
                    _marketAirshipPanel.Disable();
            }
            else
            {
                // With an empty selection Hide runs once, guarded by _hided; later empty updates
                // only keep the custom place button hidden.
                if (!_hided)
                    Hide();
                customPlaceButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Queues CameraFollowUnit with argument 1. OnFollowUnitCallback sends the same action with
        /// argument 0. Both do nothing unless exactly one unit and no building is selected.
        /// </summary>
        public void OnFocusUnitCallback()
        {
            if (!IsSingleUnit()) return;
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraFollowUnit, 1);
        }

        public void OnFollowUnitCallback()
        {
            if (!IsSingleUnit()) return;
            UIInputHandler.PlayerActionContainer.Add(PlayerActionType.CameraFollowUnit, 0);
        }

        /// <summary>
        /// Rebuilds _parameters, _statuses and _alerts, then copies them onto the widget pools.
        /// Entries are added in a fixed order: building info, armor, unit stats, skills, prices,
        /// resources, spawner. Because the pools are fixed-size, entries added later are the first
        /// to be cut.
        /// </summary>
        private void UpdateParametersAndStatuses()
        {
            if (GameState.SelectionCommonState.SingleSelection || GameState.SelectionCommonState.MultipleSame)
            {
                _multipleDifferentCanvas.enabled = false;
                _commonCanvas.enabled = true;

                // All three lists are reused, so they are cleared before building info appends to
                // them.
                _parameters.Clear();
                _statuses.Clear();
                _alerts.Clear();

                // Building entries go in first, ahead of unit entries. UpdateSelectedBuildingInfo
                // also updates the training queue and tower placement as side effects.
                if (GameState.SelectionCommonState.buildingsSelectedCount > 0) UpdateSelectedBuildingInfo();

                // The armor status is skipped when traps are in the selection, and needs at least
                // one building or unit where every selected object has health.
                if (GameState.SelectionCommonState.trapsSelectedCount == 0 &&
                    (GameState.SelectionCommonState.buildingsSelectedCount > 0 ||
                     GameState.SelectionCommonState.unitsSelectedCount > 0))
                    if (GameState.SelectionCommonState.allWithHealth)
                    {
                        // Builds one percentage per WeaponType in enum declaration order, from the
                        // armor-weapon matrix entry for the shared armor type. For example, a
                        // matrix value of 0.75 gives 75.
                        var ar = GameState.SelectionCommonState.sameSelectionArmorType;
                        var armorWeaponMatrix = GameState.Settings.globalSettings.data.armorWeaponMatrixNative;
                        // Enum.GetValues returns the declared values; the cast and ToArray only
                        // produce a typed WeaponType array for indexing.
                        var dwt = ((WeaponType[])Enum.GetValues(typeof(WeaponType))).Cast<WeaponType>().ToArray();
                        var armorSpecty = new float[dwt.Length];
                        for (var index = 0; index < dwt.Length; index++)
                        {
                            armorSpecty[index] = armorWeaponMatrix[GetArmorWeaponMatrixIndex(ar, dwt[index])] * 100;
                        }
                        // The heavy armor icon is the fallback. Armor types not listed in the
                        // switch keep it.
                        var armorIcon = GameState.Settings.globalSettings.data.uiSettings.armorHeavy;
                        switch (ar)
                        {
                            case global::Utility.EnumsStorage.ArmorType.Fortress:
                                armorIcon = GameState.Settings.globalSettings.data.uiSettings.armorFortress;
                                break;
                            case global::Utility.EnumsStorage.ArmorType.CitizenBuilding:
                                armorIcon = GameState.Settings.globalSettings.data.uiSettings.armorCitizenBuilding;
                                break;
                            case global::Utility.EnumsStorage.ArmorType.NoArmor:
                                armorIcon = GameState.Settings.globalSettings.data.uiSettings.armorNoArmor;
                                break;
                            case global::Utility.EnumsStorage.ArmorType.HeavyArmor:
                                armorIcon = GameState.Settings.globalSettings.data.uiSettings.armorHeavy;
                                break;
                            case global::Utility.EnumsStorage.ArmorType.MachinesArmor:
                                armorIcon = GameState.Settings.globalSettings.data.uiSettings.armorMachines;
                                break;
                            default:
                                break;
                        }
                        // The hint formats the first three weapon percentages, so WeaponType must
                        // declare at least three values or the index into armorSpecty throws. The
                        // title combines two localized pieces: a prefix and the armor type name in
                        // lowercase.
                        _statuses.Add(new ObjectInfoUIStatusData()
                        {
                            hint = new HintData()
                            {
                                Tittle = LocalizationStrings.GetHintsString("hint_status_armor_type_is") + " " +
                                         LocalizationStrings.GetHintsString("armor_type_" +  GameState.SelectionCommonState.sameSelectionArmorType.ToString().ToLower()),
                                Description = LocalizationStrings.GetHintsString("hint_armor", armorSpecty[0], armorSpecty[1], armorSpecty[2])
                            },
                            icon = armorIcon,
                        });
                    }


                if (GameState.SelectionCommonState.unitsSelectedCount > 0)
                {
                    // The current and default base data are compared for each stat to pick Normal,
                    // Debuffed or Boosted, so a modifier shows as a colored state without any
                    // extra tracking.
                    var unitBaseData = GameState.SelectedUnitsState.sameSelectionBaseData;
                    var defaultUnitBaseData = GameState.SelectedUnitsState.sameSelectionDefaultBaseData;

                    if (unitBaseData.damage > 0)
                    {
                        Sprite icon = GameState.Settings.globalSettings.data.uiSettings.damageMelee;
                        switch (unitBaseData.weaponType)
                        {
                            case WeaponType.ColdWeapon:
                                // Cold weapons with a maximum attack range above 5 use the ranged
                                // icon, otherwise the melee icon. Weapon types without a case keep
                                // the melee icon set above.
                                icon = unitBaseData.maxAttackRange > 5 ? GameState.Settings.globalSettings.data.uiSettings.damageRange : GameState.Settings.globalSettings.data.uiSettings.damageMelee;
                                break;
                            case WeaponType.SiegeWeapon:
                                icon = GameState.Settings.globalSettings.data.uiSettings.damageSiege;
                                break;
                            case WeaponType.DarkWeapon:
                                icon = GameState.Settings.globalSettings.data.uiSettings.damageDark;
                                break;
                        }
                        // Damage below the default is Debuffed and above it is Boosted. For
                        // example, default 10 and current 12 gives Boosted.
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData()
                            {
                                Tittle = LocalizationStrings.GetHintsString("hint_parameter_damage_by") + " " + LocalizationStrings.GetHintsString("weapon_type_" + unitBaseData.weaponType.ToString().ToLower())
                            },
                            icon = icon,
                            text = unitBaseData.damage.ToString(),
                            type = defaultUnitBaseData.damage == unitBaseData.damage
                                ? InfoParameterType.Normal
                                : defaultUnitBaseData.damage > unitBaseData.damage
                                    ? InfoParameterType.Debuffed
                                    : InfoParameterType.Boosted
                        });
                    }

                    // Range and accuracy appear only for attack ranges above 5, the same threshold
                    // that picks the ranged icon. Values are shown in grid cells. For example, min
                    // 2, max 20 and cellSize 2 give "1-10", and min 0 gives just "10".
                    if (unitBaseData.maxAttackRange > 5)
                    {
                        var hasMin = unitBaseData.minAttackRange > 0;
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_attack_range") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.attackRange,
                            text = hasMin
                                ? (unitBaseData.minAttackRange / GameState.CommonState.cellSize).ToString() + "-" +
                                  (unitBaseData.maxAttackRange / GameState.CommonState.cellSize).ToString()
                                : (unitBaseData.maxAttackRange / GameState.CommonState.cellSize).ToString(),
                            type = defaultUnitBaseData.maxAttackRange == unitBaseData.maxAttackRange
                                ? InfoParameterType.Normal
                                : defaultUnitBaseData.maxAttackRange > unitBaseData.maxAttackRange
                                    ? InfoParameterType.Debuffed
                                    : InfoParameterType.Boosted
                        });

                        // A negative spread hides the accuracy entry. Otherwise spread up to 1
                        // gives "high", up to 4 gives "medium" and anything larger gives "low";
                        // for example 3 gives "medium". The same suffix selects both the hint key
                        // and the text key.
                        if (GameState.SelectedUnitsState.sameSelectionProjectileSpread >= 0f)
                        {
                            var spreadText = GameState.SelectedUnitsState.sameSelectionProjectileSpread <= 1f
                                ? "high"
                                : GameState.SelectedUnitsState.sameSelectionProjectileSpread <= 4f
                                    ? "medium"
                                    : "low";
                            _parameters.Add(new ObjectInfoUIParameterData()
                            {
                                hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_accuracy_"+spreadText) },
                                icon = GameState.Settings.globalSettings.data.uiSettings.accuracy,
                                text = LocalizationStrings.GetUIString("parameter_accuracy_" + spreadText)
                            });
                        }
                    }

                    // Shows 1/attackRate rounded to steps of 0.05. For example, rate 3 gives
                    // round(6.67)=7, times 0.05 = "0.35", and rate 0.5 gives "2". The comparison
                    // is reversed from the other stats: a rate value larger than the default
                    // counts as Debuffed.
                    if (unitBaseData.attackRate > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_attack_rate") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.attackRate,
                            text = (math.round(20 / unitBaseData.attackRate) * 0.05).ToString("0.##"),
                            type = defaultUnitBaseData.attackRate == unitBaseData.attackRate
                                ? InfoParameterType.Normal
                                : defaultUnitBaseData.attackRate < unitBaseData.attackRate
                                    ? InfoParameterType.Debuffed
                                    : InfoParameterType.Boosted
                        });

                    // Search range is shown in grid cells without rounding, and uses the same rule
                    // as damage: below the default is Debuffed.
                    if (unitBaseData.maxTargetSearchRange > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_search_range") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.maxTargetSearchRange,
                            text = (unitBaseData.maxTargetSearchRange / GameState.CommonState.cellSize).ToString(),
                            type = defaultUnitBaseData.maxTargetSearchRange == unitBaseData.maxTargetSearchRange
                                ? InfoParameterType.Normal
                                : defaultUnitBaseData.maxTargetSearchRange > unitBaseData.maxTargetSearchRange
                                    ? InfoParameterType.Debuffed
                                    : InfoParameterType.Boosted
                        });

                    // Skill statuses, the cold status and the allowance price are added only when
                    // no enemies are in the selection.
                    if (GameState.SelectionCommonState.enemiesSelectedCount == 0)
                    {
                        // Each skill flag comes from the merged skill state of the selection. The
                        // single or multiple-same test is repeated before each one, which keeps
                        // the six blocks independent of each other.
                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedSkillStateMerged.berserk.isActive)
                                _statuses.Add(new ObjectInfoUIStatusData()
                                {
                                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.Settings.globalSettings.data.uiSettings.berserk.Title) },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.berserk.StatusSprite
                                });

                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedSkillStateMerged.rage.isActive)
                                _statuses.Add(new ObjectInfoUIStatusData()
                                {
                                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.Settings.globalSettings.data.uiSettings.rage.Title) },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.rage.StatusSprite
                                });

                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedSkillStateMerged.lastStand.isActive)
                                _statuses.Add(new ObjectInfoUIStatusData()
                                {
                                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.Settings.globalSettings.data.uiSettings.lastStand.Title) },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.lastStand.StatusSprite
                                });

                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedSkillStateMerged.speeds.isActive)
                                _statuses.Add(new ObjectInfoUIStatusData()
                                {
                                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.Settings.globalSettings.data.uiSettings.speeds.Title) },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.speeds.StatusSprite
                                });

                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedSkillStateMerged.horseDose.isActive)
                                _statuses.Add(new ObjectInfoUIStatusData()
                                {
                                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.Settings.globalSettings.data.uiSettings.horseDose.Title) },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.horseDose.StatusSprite
                                });

                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedSkillStateMerged.explosiveArrows.isActive)
                                _statuses.Add(new ObjectInfoUIStatusData()
                                {
                                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.Settings.globalSettings.data.uiSettings.explosiveArrows.Title) },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.explosiveArrows.StatusSprite
                                });

                        // The cold status needs a selection made only of units with hasNoCold
                        // false. The same localized text becomes both the status description and
                        // an alert line.
                        if (GameState.SelectionCommonState.unitsSelectedCount ==
                            GameState.SelectionCommonState.SelectionCount && !GameState.SelectedUnitsState.hasNoCold)
                        {
                            _statuses.Add(new ObjectInfoUIStatusData()
                            {
                                hint = new HintData() { Description = LocalizationStrings.GetUIString("indicator_disaster_cold_description") },
                                icon = GameState.Settings.globalSettings.data.uiSettings.inCold
                            });
                            _alerts.Add(LocalizationStrings.GetUIString("indicator_disaster_cold_description"));
                        }

                        if (GameState.SelectionCommonState.SingleSelection ||
                            GameState.SelectionCommonState.MultipleSame)
                            if (GameState.SelectedUnitsState.sameSelectionAllowancePrice > 0)
                                _parameters.Add(new ObjectInfoUIParameterData()
                                {
                                    hint = new HintData() { Tittle = "hint_parameter_dark_energy" },
                                    icon = GameState.Settings.globalSettings.data.uiSettings.Allowance,
                                    text = GameState.SelectedUnitsState.sameSelectionAllowancePrice.ToString()
                                });
                    }

                    // Speed is converted to cells and rounded to one decimal; for example 5 with
                    // cellSize 2 gives "2.5". Below the default speed is Debuffed.
                    if (GameState.SelectedUnitsState.sameSelectionSpeed > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_speed") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.speed,
                            text = Math.Round(
                                    GameState.SelectedUnitsState.sameSelectionSpeed / GameState.CommonState.cellSize, 1)
                                .ToString(),
                            type = GameState.SelectedUnitsState.sameSelectionSpeed ==
                                   GameState.SelectedUnitsState.sameSelectionDefaultSpeed
                                ? InfoParameterType.Normal
                                : GameState.SelectedUnitsState.sameSelectionSpeed <
                                  GameState.SelectedUnitsState.sameSelectionDefaultSpeed
                                    ? InfoParameterType.Debuffed
                                    : InfoParameterType.Boosted
                        });
                }

                // Unit and building spreader prices are added into one figure, so a mix of both
                // types still shows a single entry.
                if (GameState.SelectionCommonState.SingleSelection || GameState.SelectionCommonState.MultipleSame)
                    if (GameState.SelectedUnitsState.sameSelectionSpreaderPrice > 0 ||
                        GameState.SelectedBuildingsState.sameSelectionSpreaderPrice > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = "hint_parameter_spreader_price" },
                            icon = GameState.Settings.globalSettings.data.uiSettings.Spreader,
                            text = (GameState.SelectedUnitsState.sameSelectionSpreaderPrice +
                                GameState.SelectedBuildingsState.sameSelectionSpreaderPrice).ToString()
                        });

                // Resource details appear only when every selected object is in the "other" group.
                if (GameState.SelectionCommonState.otherSelectedCount == GameState.SelectionCommonState.SelectionCount)
                {
                    // These checks run in sequence and each nonzero price overwrites the one
                    // before it, so a single entry is produced, with priority money < souls < food
                    // < wood < stone < iron. For example, food 30 and wood 10 shows wood 10.
                    if (!GameState.SelectedOtherState.totalPickableResource.IsEmpty())
                    {
                        var value = 0;
                        Sprite ico = null;
                        var hintAplhabet = "";
                        if (GameState.SelectedOtherState.totalPickableResource.moneyPrice > 0)
                        {
                            value = GameState.SelectedOtherState.totalPickableResource.moneyPrice;
                            ico = GameState.Settings.globalSettings.data.uiSettings.moneyStorage;
                            hintAplhabet = LocalizationStrings.GetHintsString("hint_parameter_money_left");
                        }
                        if (GameState.SelectedOtherState.totalPickableResource.soulsPrice > 0)
                        {
                            value = GameState.SelectedOtherState.totalPickableResource.soulsPrice;
                            ico = GameState.Settings.globalSettings.data.uiSettings.soulStorage;
                            hintAplhabet = LocalizationStrings.GetHintsString("hint_parameter_souls_left");
                        }
                        if (GameState.SelectedOtherState.totalPickableResource.foodPrice > 0)
                        {
                            value = GameState.SelectedOtherState.totalPickableResource.foodPrice;
                            ico = GameState.Settings.globalSettings.data.uiSettings.foodStorage;
                            hintAplhabet = LocalizationStrings.GetHintsString("hint_parameter_food_left");
                        }
                        if (GameState.SelectedOtherState.totalPickableResource.woodPrice > 0)
                        {
                            value = GameState.SelectedOtherState.totalPickableResource.woodPrice;
                            ico = GameState.Settings.globalSettings.data.uiSettings.woodStorage;
                            hintAplhabet = LocalizationStrings.GetHintsString("hint_parameter_wood_left");
                        }
                        if (GameState.SelectedOtherState.totalPickableResource.stonePrice > 0)
                        {
                            value = GameState.SelectedOtherState.totalPickableResource.stonePrice;
                            ico = GameState.Settings.globalSettings.data.uiSettings.stoneStorage;
                            hintAplhabet = LocalizationStrings.GetHintsString("hint_parameter_stone_left");
                        }
                        if (GameState.SelectedOtherState.totalPickableResource.ironPrice > 0)
                        {
                            value = GameState.SelectedOtherState.totalPickableResource.ironPrice;
                            ico = GameState.Settings.globalSettings.data.uiSettings.ironStorage;
                            hintAplhabet = LocalizationStrings.GetHintsString("hint_parameter_iron_left");
                        }
                        _parameters.Add(new ObjectInfoUIParameterData()
                        { 
                            hint = new HintData() { Tittle = hintAplhabet },
                            icon = ico, text = value.ToString()
                        });
                    }
                    // The hint key and icon for a custom pickable come from
                    // GameState.CurrentPickableData instead of uiSettings.
                    if (GameState.SelectedOtherState.isCustomPickable)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.CurrentPickableData.resourceLeftHint) },
                            icon = GameState.CurrentPickableData.resourceParameterIco,
                            text = GameState.SelectedOtherState.totalCustomPickableResource.ToString()
                        });
                    if (GameState.SelectedOtherState.totalFoodLeft > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_food_left") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.foodStorage,
                            text = GameState.SelectedOtherState.totalFoodLeft.ToString()
                        });
                    // Stone and iron deposits show Boosted when their totals were increased. Food
                    // has no such state.
                    if (GameState.SelectedOtherState.totalStoneLeft > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_stone_left") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.stoneStorage,
                            text = GameState.SelectedOtherState.totalStoneLeft.ToString(),
                            type = GameState.SelectedOtherState.totalStoneIncreased
                                ? InfoParameterType.Boosted
                                : InfoParameterType.Normal
                        });
                    if (GameState.SelectedOtherState.totalIronLeft > 0)
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_iron_left") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.ironStorage,
                            text = GameState.SelectedOtherState.totalIronLeft.ToString(),
                            type = GameState.SelectedOtherState.totalIronIncreased
                                ? InfoParameterType.Boosted
                                : InfoParameterType.Normal
                        });

                    // An infinite source shows "∞" with a stone or iron icon. Any other
                    // infiniteResourceType throws ArgumentOutOfRangeException.
                    if (GameState.SelectedOtherState.infinite)
                    {
                        var text = "";
                        Sprite icon = null!;
                        switch (GameState.SelectedOtherState.infiniteResourceType)
                        {
                            case ResourceSourceType.Stone:
                                text = LocalizationStrings.GetHintsString("hint_parameter_stone_left");
                                icon = GameState.Settings.globalSettings.data.uiSettings.stoneStorage;
                                break;
                            case ResourceSourceType.Iron:
                                text = LocalizationStrings.GetHintsString("hint_parameter_iron_left");
                                icon = GameState.Settings.globalSettings.data.uiSettings.ironStorage;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = text },
                            icon = icon,
                            text = "∞",
                            type = InfoParameterType.Normal
                        });
                    }

                    // Regrow time left is bushRegrowTime minus the time since the bush was
                    // emptied, never below 0. For example, setting 300, elapsed 1000 and emptying
                    // time 900 give 200 s, which is minutes 3 and seconds 20; hours are computed
                    // but not shown.
                    if (GameState.SelectionCommonState.SingleSelection &&
                        GameState.SelectedOtherState.emptyingTime > 0f)
                    {
                        var regrowTime = math.max(0f,
                            GameState.Settings.globalSettings.data.bushRegrowTime -
                            (GameState.CommonState.elapsedTime -
                             GameState.SelectedOtherState.emptyingTime)); // value in seconds
                        var hour = (int)math.floor(regrowTime / 3600f);
                        var minutes = (int)math.floor((regrowTime - hour * 3600) / 60f);
                        var seconds = (int)math.ceil(regrowTime - minutes * 60 - hour * 3600);
                        minutes = math.clamp(minutes, 0, 60);

                        _alerts.Add(LocalizationStrings.GetUIString("object_panel_alert_bush_regrow_timer", minutes,
                            seconds));
                        // The alert text is only rebuilt when this method runs again, so a delayed
                        // task sets GameState.UpdateFromUI. The delay is 1 divided by timeScale
                        // clamped to 1..4: 1 s at normal speed and below, 0.5 s at timeScale 2.
                        UIUpdater.CreateDelayedTask(() => GameState.UpdateFromUI = true,
                            1f / math.clamp(Time.timeScale, 1f, 4f));
                    }
                }

                // Spawner info is skipped for multiple-same selections. The day and night
                // thresholds come from the current difficulty's day-night cycle config.
                if (!GameState.SelectionCommonState.MultipleSame && GameState.SelectedSpawnerBatchValues.Length > 0)
                {
                    var cycledata = GameState.Settings.missionConfiguration
                        .difficulties[GameState.Settings.difficultyIndex].dayNightCycleConfig;
                    var spawnerState = GameState.SelectedBuildingsState.spawnerState;
                    // Trigger spawners describe their trigger. Timed spawners describe moving or
                    // staying and a countdown to the next spawn.
                    if (spawnerState.isTriggerSpawn)
                    {
                        var triggerText = string.Empty;
                        var triggerTextDescription = string.Empty;
                        var triggerIcon = (Sprite)null!;
                        // Each known trigger type maps to a title, description and icon. An
                        // unlisted trigger type throws.
                        switch (spawnerState.triggerType)
                        {
                            case EnemyTriggerSpawnerType.Damage:
                                triggerText = LocalizationStrings.GetHintsString("hint_parameter_spawner_damage_recieve");
                                triggerTextDescription = LocalizationStrings.GetHintsString("hint_parameter_spawner_damage_recieve_description");
                                triggerIcon = GameState.Settings.globalSettings.data.uiSettings.spawnerDamageTrigger;
                                break;
                            case EnemyTriggerSpawnerType.InRadius:
                                triggerText = LocalizationStrings.GetHintsString("hint_parameter_spawner_approach_radius");
                                triggerTextDescription = LocalizationStrings.GetHintsString("hint_parameter_spawner_approach_radius_description");
                                triggerIcon = GameState.Settings.globalSettings.data.uiSettings.spawnerTrigger;
                                break;
                            case EnemyTriggerSpawnerType.DeadlyColdDisasterEnd:
                                triggerText = LocalizationStrings.GetHintsString("hint_parameter_spawner_approach_disaster");
                                triggerTextDescription = LocalizationStrings.GetHintsString("hint_parameter_spawner_approach_disaster_description");
                                triggerIcon = GameState.Settings.globalSettings.data.uiSettings.spawnerDisasterTrigger;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData()
                            {
                                Tittle= triggerText,
                                Description = triggerTextDescription, 
                            },
                            icon = triggerIcon, text = string.Empty
                        });
                        // For a disaster-linked timer, the first DeadlyCold entry is used and the
                        // loop breaks after it. Nothing is added when the config is not created or
                        // holds no DeadlyCold entry.
                        if (GameState.DisastersConfig.IsCreated)
                            foreach (var disaster in GameState.DisastersConfig.disasters)
                                if (disaster.type == DisasterType.DeadlyCold)
                                {
                                    var nextSpawnTime = disaster.GetNextSpawnTime(GameState.CommonState.elapsedTime);
                                    var lastSpawnTime = disaster.GetLastSpawnTime(GameState.CommonState.elapsedTime);

                                    // usually arrow stands on disation execution because of that takes next spawn time, but if user update spawner after disaster execution it should be hided
                                    var durationTime = lastSpawnTime + disaster.duration > GameState.CommonState.elapsedTime ? lastSpawnTime + disaster.duration : nextSpawnTime + disaster.duration;
                                    // The day or night icon comes from the fraction of the cycle
                                    // at the target time. For example, cycle 600, offset 0.5 and
                                    // time 1500 give 2.5, fraction 0.5, not below 0.5, so night;
                                    // the day number is floor(2.5)+1 = 3.
                                    var durationIcon = math.frac(durationTime / cycledata.dayCycleLength) < cycledata.cycleLengthOffset
                                        ? GameState.Settings.globalSettings.data.uiSettings.spawnerDay
                                        : GameState.Settings.globalSettings.data.uiSettings.spawnerNight;

                                    _parameters.Add(new ObjectInfoUIParameterData()
                                    {
                                        hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_spawner_day") },
                                        icon = durationIcon,
                                        text = string.Format("{0}", (int)math.floor(durationTime / cycledata.dayCycleLength) + 1)
                                    });

                                    // Time left until the target. Both alert formats show minutes
                                    // and seconds, and the hour format is used only when at least
                                    // one full hour remains.
                                    var spawnTimerFloat = math.max(0f, durationTime - GameState.CommonState.elapsedTime); // value in seconds
                                    var hour = (int)math.floor(spawnTimerFloat / 3600f);
                                    var minutes = (int)math.floor((spawnTimerFloat - hour * 3600) / 60f);
                                    var seconds = (int)math.ceil(spawnTimerFloat - minutes * 60 - hour * 3600);
                                    minutes = math.clamp(minutes, 0, 60);

                                    _alerts.Add(hour <= 0
                                        ? LocalizationStrings.GetUIString("object_panel_alert_spawn_timer", minutes, seconds)
                                        : LocalizationStrings.GetUIString("object_panel_alert_spawn_timer_hour", hour, minutes, seconds));

                                    // The period is duration plus repeat interval. For example,
                                    // 3725 s gives hour 1, minutes 2, seconds
                                    // ceil(3725-120-3600)=5, formatted "1h 2m" and "5s" on a
                                    // second line.
                                    var timerSeconds = disaster.duration + disaster.repeatInterval;
                                    hour = (int)math.floor(timerSeconds / 3600f);
                                    minutes = (int)math.floor((timerSeconds - hour * 3600) / 60f);
                                    seconds = (int)math.ceil(timerSeconds - minutes * 60 - hour * 3600);
                                    var timer = (hour > 0)
                                        ? string.Format("{0}h {1}m\n{2}s", hour, minutes, seconds)
                                        : ((minutes > 0) ? string.Format("{0}m {1}s", minutes, seconds) : string.Format("{0}s", seconds));
                                    _parameters.Add(new ObjectInfoUIParameterData()
                                    {
                                        hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_spawner_period") },
                                        icon = GameState.Settings.globalSettings.data.uiSettings.spawnerPeriod,
                                        text = timer
                                    });

                                    // Same delayed UpdateFromUI request as the bush timer, so the
                                    // countdown is rebuilt again.
                                    UIUpdater.CreateDelayedTask(() => GameState.UpdateFromUI = true, 1f / math.clamp(Time.timeScale, 1f, 4f));
                                    break;
                                }// only one deadly cold exists
                    }
                    else
                    {
                        // Moving and staying spawners differ only in their hint texts and icon.
                        // The empty text shows the entry as an icon alone.
                        var nameText = string.Empty;
                        var moveText = string.Empty;
                        var moveIcon = (Sprite)null!;
                        if (spawnerState.isMoveSpawn)
                        {
                            nameText = LocalizationStrings.GetHintsString("hint_parameter_spawner_move");
                            moveText = LocalizationStrings.GetHintsString("hint_parameter_spawner_move_description");
                            moveIcon = GameState.Settings.globalSettings.data.uiSettings.spawnerMove;
                        }
                        else
                        {
                            nameText = LocalizationStrings.GetHintsString("hint_parameter_spawner_stay");
                            moveText = LocalizationStrings.GetHintsString("hint_parameter_spawner_stay_description");
                            moveIcon = GameState.Settings.globalSettings.data.uiSettings.spawnerStand;
                        }

                        _parameters.Add(new ObjectInfoUIParameterData() { hint = new HintData() { Tittle = nameText, Description = moveText }, icon = moveIcon, text = string.Empty });

                        // spawn info
                        var icon = math.frac(spawnerState.nextSpawnTime / cycledata.dayCycleLength) < cycledata.cycleLengthOffset
                            ? GameState.Settings.globalSettings.data.uiSettings.spawnerDay
                            : GameState.Settings.globalSettings.data.uiSettings.spawnerNight;
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_spawner_day") },
                            icon = icon,
                            text = string.Format("{0}", (int)math.floor(spawnerState.nextSpawnTime / cycledata.dayCycleLength) + 1)
                        });

                        // Countdown to nextSpawnTime, clamped at 0 once that time has passed, and
                        // formatted like the disaster timer.
                        var spawnTimerFloat = math.max(0f, spawnerState.nextSpawnTime - GameState.CommonState.elapsedTime); // value in seconds
                        var hour = (int)math.floor(spawnTimerFloat / 3600f);
                        var minutes = (int)math.floor((spawnTimerFloat - hour * 3600) / 60f);
                        var seconds = (int)math.ceil(spawnTimerFloat - minutes * 60 - hour * 3600);
                        minutes = math.clamp(minutes, 0, 60);

                        _alerts.Add(hour <= 0
                            ? LocalizationStrings.GetUIString("object_panel_alert_spawn_timer", minutes, seconds)
                            : LocalizationStrings.GetUIString("object_panel_alert_spawn_timer_hour", hour, minutes, seconds));
                    }

                    // Repeating spawners show their interval. For example, 90 s gives hour 0,
                    // minutes 1, seconds 30, shown as "1m 30s".
                    if (spawnerState.isMultipleSpawn && spawnerState.spawnInterval > 0f)
                    {
                        var hour = (int)math.floor(spawnerState.spawnInterval / 3600f);
                        var minutes = (int)math.floor((spawnerState.spawnInterval - hour * 3600) / 60f);
                        var seconds = (int)math.ceil(spawnerState.spawnInterval - minutes * 60 - hour * 3600);
                        var timer = (hour > 0
                            ? string.Format("{0}h {1}m\n{2}s", hour, minutes, seconds)
                            : ((minutes > 0) ? string.Format("{0}m {1}s", minutes, seconds) : string.Format("{0}s", seconds)));
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_spawner_period") },
                            icon = GameState.Settings.globalSettings.data.uiSettings.spawnerPeriod,
                            text = timer
                        });
                    }

                    // One entry per spawn batch, with the unit's icon, its localized name as the
                    // hint, and the batch count as text.
                    foreach (var spawnerBatch in GameState.SelectedSpawnerBatchValues)
                    {
                        var unitData = GameState.ObjectsUIDataMap[spawnerBatch.objectId];
                        _parameters.Add(new ObjectInfoUIParameterData()
                        {
                            hint = new HintData() { Tittle = LocalizationStrings.GetObjectString(unitData.Name) },
                            icon = unitData.Icon, text = string.Format("{0}", spawnerBatch.count)
                        });
                    }

                    // status
                    _statuses.Add(new ObjectInfoUIStatusData()
                    {
                        hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_status_spawner") },
                        icon = GameState.Settings.globalSettings.data.uiSettings.spawnerStatus
                    });
                }
            }
            else
            {
                // The different-types branch: the distinct object ids are copied from the native
                // map with a temporary allocation and sorted ascending, so the grid order does not
                // depend on map iteration order.
                var uniqueObjects = GameState.SelectedEntitiesObjectIdsCounts.GetKeyArray(Allocator.Temp).ToList();
                uniqueObjects.Sort((a, b) => a.CompareTo(b));

                // If there are more ids than cells, ids are removed from the front, the lowest
                // first. For example, 50 ids with 48 cells drops the two smallest.
                var index = 0;

                while (uniqueObjects.Count > _selectedObjectsElements.Count) uniqueObjects.RemoveAt(0);

                foreach (var uniqueObject in uniqueObjects)
                {
                    // Each cell gets the icon of its id, the number of selected entities with that
                    // id, and the id itself.
                    _selectedObjectsElements[index].Init(GameState.ObjectsUIDataMap[uniqueObject].Icon,
                        GameState.SelectedEntitiesObjectIdsCounts[uniqueObject], uniqueObject);
                    index++;
                }

                // Cells past the last used index are hidden so they do not show data from the
                // previous selection.
                for (var i = index; i < _selectedObjectsElements.Count; i++) _selectedObjectsElements[i].Hide();

                // Picks a cell size by how many distinct ids remain. A count above 48 matches no
                // branch and leaves the size at zero.
                var newGridCellSize = Vector2.zero;
                if (uniqueObjects.Count <= 12)
                    newGridCellSize = new Vector2(_multipleDifferent12GridCellSize, _multipleDifferent12GridCellSize);
                else if (uniqueObjects.Count <= 27)
                    newGridCellSize = new Vector2(_multipleDifferent27GridCellSize, _multipleDifferent27GridCellSize);
                else if (uniqueObjects.Count <= 48)
                    newGridCellSize = new Vector2(_multipleDifferent48GridCellSize, _multipleDifferent48GridCellSize);

                // The cell size is written only when it differs noticeably, so the grid is not
                // re-laid out on every update.
                if ((_multipleDifferentGridLayout.cellSize - newGridCellSize).sqrMagnitude > 0.1f)
                    _multipleDifferentGridLayout.cellSize = newGridCellSize;

                _multipleDifferentCanvas.enabled = true;
                _commonCanvas.enabled = false;
            }

            // While a progress bar or the training queue takes the area, parameters and alerts are
            // hidden; statuses still show.
            var showCommonElements = !GameState.SelectedBuildingsState.HasProgress &&
                                     !_unitTrainingCanvas.enabled;

            // Fills each widget from the matching list entry or hides it. Because of the fixed
            // pool, parameters beyond _parameterElements.Count are never displayed.
            for (var i = 0; i < _parameterElements.Count; i++)
                if (_parameters.Count > i & showCommonElements)
                    _parameterElements[i].Show(_parameters[i]);
                else
                    _parameterElements[i].Hide();

            for (var i = 0; i < _statusElements.Count; i++)
                if (_statuses.Count > i)
                    _statusElements[i].Show(_statuses[i]);
                else
                    _statusElements[i].Hide();

            // Alerts follow the same visibility rule as parameters and are cleared when the common
            // elements are hidden.
            if (!showCommonElements)
                _alertMessagesPanel.Clear();
            else
                _alertMessagesPanel.SetAlerts(_alerts);
        }

        /// <summary>
        /// Fills the name, icon, counter and health bar for one-type selections, and hides the
        /// common canvas for the different-types case.
        /// </summary>
        private void UpdateHealthAndIcon()
        {
            if (GameState.SelectionCommonState.SingleSelection || GameState.SelectionCommonState.MultipleSame)
            {
                _commonCanvas.enabled = true;
                // All name and icon data comes from SelectionCommonState.id, so a multiple-same
                // selection shows the shared type's data.
                var data = GameState.ObjectsUIDataMap[GameState.SelectionCommonState.id];
                _name.text = LocalizationStrings.GetObjectString(data.Name);
                // When TwitchAPI.IntegrationReady is set and a single object with a custom name is
                // selected, that name replaces the localized one.
                if (TwitchAPI.IntegrationReady && GameState.SelectionCommonState.SingleSelection &&
                    !GameState.SelectionCommonState.customName.IsEmpty)
                    _name.text = GameState.SelectionCommonState.customName.Value;

                // Only the width changes; the height is kept. The short width applies to a single
                // friendly tower outside construction, the same case in which a place panel can
                // appear.
                _name.rectTransform.sizeDelta = new Vector2(
                    !GameState.CommonState.inConstruction && GameState.SelectionCommonState.SingleSelection &&
                    GameState.SelectionCommonState.enemiesSelectedCount == 0 &&
                    GameState.SelectedBuildingsState.towersCount > 0 ? _shortNameTextLength : _fullNameTextLength,
                    _name.rectTransform.sizeDelta.y);

                _icon.sprite = data.Icon;
                // The counter shows the number of selected entities. Its background is shown only
                // when SelectionCount is above 1.
                _counter.text = GameState.SelectedEntities.Length.ToString();
                _counter.transform.parent.gameObject.SetActive(GameState.SelectionCommonState.SelectionCount > 1);

                // The counter background's horizontal layout and content rebuild run one frame
                // later, after the new counter text has been applied.
                UIUpdater.CreateDelayedTaskForFrames(() =>
                {
                    _counterBackground.SetLayoutHorizontal();
                    UI.HelpersStorage.ContentRebuilder.RebuildContent(_counterBackground.transform);
                }, 1);

                // Health is shown when no "other" objects are selected, no mine trap is selected,
                // and health data exists for at least one entity.
                if (GameState.SelectionCommonState.otherSelectedCount == 0
                    && !GameState.SelectedBuildingsState.HasMineTrap
                    && GameState.SelectedEntitiesHealthMaxValues.Length > 0)
                {
                    _healthWrapper.SetActive(true);
                    _healthText.text = "";

                    // Starts from a full bar. Only the single-selection branch changes it, so
                    // multiple-same selections show a full bar.
                    _healthSlider.value = _healthSlider.maxValue;
                    
                    // A rich-text color prefix is added when the max-health multiplier differs
                    // from 1 in either direction; at exactly 1 no tag is added.
                    var color = (GameState.SelectionCommonState.maxHealthMultiplier > 1f
                        ? "<color=#66cc33>"
                        : GameState.SelectionCommonState.maxHealthMultiplier < 1f
                            ? "<color=#66cc33>"
                            : "");

                    _healthText.text += color;

                    if (GameState.SelectionCommonState.SingleSelection)
                    {
                        // Both values are rounded up and current health is clamped into 0..max.
                        // For example, max 99.2 gives 100, current 100.4 gives 101 and is clamped
                        // to 100, and current -3 gives 0.
                        var maxHp = (int)math.ceil(GameState.SelectedEntitiesHealthMaxValues[0]);
                        var currHp = (int)math.max(0, math.ceil(GameState.SelectedEntitiesHealthValues[0]));
                        currHp = math.clamp(currHp, 0, maxHp);

                        _healthText.text += $"{color} {currHp} / {maxHp}\n";
                        _healthSlider.maxValue = maxHp;
                        _healthSlider.value = currHp;
                    }
                    else if (GameState.SelectionCommonState.MultipleSame)
                    {
                        // Multiple-same selections show "-/" and the first entity's max health as
                        // a raw, unrounded value.
                        _healthText.text += $"{color}-/{GameState.SelectedEntitiesHealthMaxValues[0]}";
                    }
                }
                else
                {
                    _healthWrapper.SetActive(false);
                }
            }
            else
            {
                _healthWrapper.SetActive(false);
                _commonCanvas.enabled = false;
            }
        }

        /// <summary>
        /// Appends building-related entries to the shared lists that UpdateParametersAndStatuses
        /// cleared. It also rebuilds the training queue and ends by updating tower placement and
        /// the custom place button.
        /// </summary>
        private void UpdateSelectedBuildingInfo()
        {
            // Each active indicator adds a status with its localized description and an optional
            // click action, and adds the same text as an alert line.
            void PushIndicator(IndicatorType type)
            {
                var textData = GameState.Settings.globalSettings.data.uiSettings.textConfig.GetObjectAlertDescription(type); 
                _statuses.Add(new ObjectInfoUIStatusData
                {
                    hint = new HintData() { Description = LocalizationStrings.GetStringAtTable(textData.table, textData.text)},
                    icon = GameState.Settings.globalSettings.data.uiSettings.GetIndicatorInfoPanelSpriteType(type),
                    clickAction = LeftClickOnUIInfoProperty(type)
                });

                _alerts.Add(LocalizationStrings.GetStringAtTable(textData.table, textData.text));
            }

            var data = GameState.SelectedBuildingsState;
            var generalData = GameState.Settings.globalSettings.data.uiSettings;

            // Markets show only current food; other storage buildings show current/max.
            if (data.totalFoodStorageMax > 0f)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_food_storage") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.foodStorage,
                    text = data.marketCount == 0
                        ? string.Format("{0}/{1}", data.totalFoodStorage, data.totalFoodStorageMax)
                        : string.Format("{0}", data.totalFoodStorage)
                });
            // The bones entry is not shown for markets and uses the icon, hint and text
            // constructor of ObjectInfoUIParameterData.
            if (data.totalBonesStorageMax > 0f && data.marketCount == 0)
            {
                var ico = generalData.Bones;
                var text = string.Format("{0}/{1}", data.totalBonesStorage, data.totalBonesStorageMax);
                var alp = LocalizationStrings.GetHintsString("hint_parameter_bones_storage");
                _parameters.Add(new ObjectInfoUIParameterData(ico, alp, text));
            }

            // Wood, stone and iron are shown separately in abbreviated form. Non-market buildings
            // also get a combined total against the shared maximum, for example wood+stone+iron
            // over WSI max.
            if (data.totalWSIStoragesMax > 0f)
            {
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_wood_storage") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.woodStorage,
                    text = UtilityMethods.GetAbbreviatedNumber(data.totalWoodStorage)
                });
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_stone_storage") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.stoneStorage,
                    text = UtilityMethods.GetAbbreviatedNumber(data.totalStoneStorage)
                });
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_iron_storage") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.ironStorage,
                    text = UtilityMethods.GetAbbreviatedNumber(data.totalIronStorage)
                });

                if (data.marketCount == 0)
                    _parameters.Add(new ObjectInfoUIParameterData()
                    {
                        hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_wsi_storage") },
                        icon = GameState.Settings.globalSettings.data.uiSettings.wsiStorage,
                        text = UtilityMethods.GetAbbreviatedNumber(data.totalWoodStorage + data.totalStoneStorage +
                                                    data.totalIronStorage) + "/" +
                               UtilityMethods.GetAbbreviatedNumber(data.totalWSIStoragesMax)
                    });
            }

            // Corpse storage is shown as plain current/max with no abbreviation.
            if (data.totalCorpseStorageMax > 0)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_corpse_storage") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.corpseStorage,
                    text = string.Format("{0}/{1}", data.totalCorpseStorage, data.totalCorpseStorageMax)
                });


            // The undead side shows only the added capacity as "+max". The other side shows
            // current/max housemates and is Boosted when extra housemates apply.
            if (data.totalHousematesMax > 0)
                if (GameState.IsUndead)
                    _parameters.Add(new ObjectInfoUIParameterData()
                    {
                        hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_zombie_storage") },
                        icon = GameState.Settings.globalSettings.data.uiSettings.zombieCapacity,
                        text = string.Format("+{0}", data.totalHousematesMax),
                        type = InfoParameterType.Normal
                    });
                else
                    _parameters.Add(new ObjectInfoUIParameterData()
                    {
                        hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_people_count") },
                        icon = GameState.Settings.globalSettings.data.uiSettings.peopleCapacity,
                        text = string.Format("{0}/{1}", data.totalHousemates, data.totalHousematesMax),
                        type = data.hasAdditionalHousmates ? InfoParameterType.Boosted : InfoParameterType.Normal
                    });

            // Birth or influx rate. On the undead side a burial improver modifier marks it Boosted
            // and also adds a matching status below.
            if (data.totalBornCoef > 0f)
            {
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString(GameState.IsUndead ? "hint_parameter_zombie_influx" : "hint_parameter_people_income") },
                    icon = GameState.IsUndead
                        ? GameState.Settings.globalSettings.data.uiSettings.zombieIncome
                        : GameState.Settings.globalSettings.data.uiSettings.peopleIncome,
                    text = string.Format("{0}", data.totalBornCoef),
                    type = GameState.IsUndead && data.hasBurialImproverModifier
                        ? InfoParameterType.Boosted
                        : InfoParameterType.Normal
                });
                if (GameState.IsUndead && data.hasBurialImproverModifier)
                    _statuses.Add(new ObjectInfoUIStatusData()
                    {
                        hint = new HintData()
                        {
                            Tittle = LocalizationStrings.GetHintsString("hint_status_burial_improver_affect_name"),
                            Description = LocalizationStrings.GetHintsString("hint_status_burial_improver_affect_description")
                        },
                        icon = GameState.Settings.globalSettings.data.uiSettings.auraBurialImprover
                    });
            }

            if (data.workerEmploymentCount > 0)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_workers_count") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.workersCapacity,
                    text = string.Format("{0}/{1}", data.totalWorkersCount, data.totalWorkersCountLimit)
                });

            // The workshop aura description is filled only when exactly one modifier applies, as a
            // whole percent; for example 0.15 gives 15. With several modifiers the description is
            // null and only the title shows.
            if (data.produceModifierCount > 0 && data.produceModifierValue != 0f)
                _statuses.Add(new ObjectInfoUIStatusData()
                {
                    hint = new HintData()
                    {
                        Tittle = LocalizationStrings.GetHintsString("hint_status_workshop_affect_name"),
                        Description = data.produceModifierCount == 1
                            ? LocalizationStrings.GetHintsString("hint_status_workshop_affect_description", (int)(data.produceModifierValue * 100))
                            : null
                    },
                    icon = GameState.Settings.globalSettings.data.uiSettings.auraWorkshop
                });

            // The tavern value is negated before use, so a food consumption modifier of -0.2 is
            // shown as 20.
            if (data.foodConsumingModifierCount > 0 && data.foodConsumingModifierValue != 0f)
                _statuses.Add(new ObjectInfoUIStatusData()
                {
                    hint = new HintData()
                    {
                        Tittle = LocalizationStrings.GetHintsString("hint_status_tavern_affect_name"),
                        Description = data.foodConsumingModifierCount == 1
                            ? LocalizationStrings.GetHintsString("hint_status_tavern_affect_description", (int)(-data.foodConsumingModifierValue * 100))
                            : null
                    },
                    icon = GameState.Settings.globalSettings.data.uiSettings.auraTavern
                });

            // Level 1 uses the first fountain texts; any higher level uses the second set.
            if (data.maxHousematesModifiersLevel > 0)
                _statuses.Add(new ObjectInfoUIStatusData()
                {
                    hint = new HintData()
                    {
                        Tittle = LocalizationStrings.GetHintsString(data.maxHousematesModifiersLevel == 1 ? "hint_status_fountain_affect_name" : "hint_status_fountain2_affect_name"),
                        Description = LocalizationStrings.GetHintsString(data.maxHousematesModifiersLevel == 1 ? "hint_status_fountain_affect_description" : "hint_status_fountain2_affect_description")
                    },
                    icon = GameState.Settings.globalSettings.data.uiSettings.auraFountain
                });

            if (data.totalSpiritProduceSpeed > 0f)
            {
                var value = data.totalSpiritProduceSpeed;
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_undead_souls_influx") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.Spirit,
                    text = string.Format("{0}", value)
                });
            }
            if (data.totalSoulsProduceSpeed > 0f)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_soul_produce") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.Souls,
                    text = string.Format("{0}", data.totalSoulsProduceSpeed)
                });
            // Limit bonuses are shown with a "+" prefix because they add to a shared cap rather
            // than being stock amounts.
            if (data.armyAdditionalLimit > 0)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_dark_energy") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.Allowance,
                    text = string.Format("+{0}", data.armyAdditionalLimit)
                });
            if (data.spreaderAdditionalLimit > 0)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_spreader_price") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.Spreader,
                    text = string.Format("+{0}", data.spreaderAdditionalLimit)
                });
            if (data.spiritAdditionalLimit > 0)
                _parameters.Add(new ObjectInfoUIParameterData()
                {
                    hint = new HintData() { Tittle = LocalizationStrings.GetHintsString("hint_parameter_undead_souls_storage") },
                    icon = GameState.Settings.globalSettings.data.uiSettings.Spirit,
                    text = string.Format("+{0}", data.spiritAdditionalLimit)
                });

            // Each indicator bit is tested on its own, in a fixed order that sets the order of the
            // statuses and alerts. HasAnyIndicator skips all the tests when no bit is set.
            if (GameState.SelectedBuildingsState.HasAnyIndicator)
            {
                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoFood))
                    PushIndicator(IndicatorType.NoFood);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoStone))
                    PushIndicator(IndicatorType.NoStone);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoIron))
                    PushIndicator(IndicatorType.NoIron);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.StorageFull))
                    PushIndicator(IndicatorType.StorageFull);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.FoodStorageFull))
                    PushIndicator(IndicatorType.FoodStorageFull);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.Paused))
                    PushIndicator(IndicatorType.Paused);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoTreesInRange))
                    PushIndicator(IndicatorType.NoTreesInRange);
                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoBerriesInRange))
                    PushIndicator(IndicatorType.NoBerriesInRange);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.CemeteryFull))
                    PushIndicator(IndicatorType.CemeteryFull);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoBuilders))
                    PushIndicator(IndicatorType.NoBuilders);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoPath))
                    PushIndicator(IndicatorType.NoPath);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoWoodForConsume))
                    PushIndicator(IndicatorType.NoWoodForConsume);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoSpiritForConsume))
                    PushIndicator(IndicatorType.NoSpiritForConsume);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.NoIronForConsume))
                    PushIndicator(IndicatorType.NoIronForConsume);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.BonesStorageFull))
                    PushIndicator(IndicatorType.BonesStorageFull);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.UndeadDisabled))
                    PushIndicator(IndicatorType.UndeadDisabled);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.DroughtAndPestilence))
                    PushIndicator(IndicatorType.DroughtAndPestilence);

                if (GameState.SelectedBuildingsState.buildingIndicators.IsAllBitSet(IndicatorType.SarangaRitualPause))
                    PushIndicator(IndicatorType.SarangaRitualPause);
            }

            // The training queue is rebuilt only for a single selection with a trainer. The loop
            // indexes SelectedTrainerProcesses up to trainerProcessesCount, so that count must not
            // exceed the array length.
            if (GameState.SelectionCommonState.SingleSelection && data.unitTrainersCount > 0)
            {
                for (var i = 0; i < data.trainerProcessesCount; i++)
                {
                    // Pooled items are reused by index. A missing item is instantiated under the
                    // queue transform and appended, so the pool ends up as long as the longest
                    // queue seen so far.
                    var instantiate = _unitTrainingItems.Count > i;
                    var item = instantiate
                        ? _unitTrainingItems[i]
                        : Instantiate(_unitTrainingItemPrefab, _unitTrainingQueueTransform);
                    if (!instantiate) _unitTrainingItems.Add(item);
                    var process = GameState.SelectedTrainerProcesses[i];
                    item.Init(GameState.ObjectsUIDataMap[process.UnitId].Icon, i);
                }

                // Surplus items are hidden rather than destroyed, so a longer queue later can
                // reuse them.
                if (GameState.SelectedTrainerProcesses.Length < _unitTrainingItems.Count)
                    for (var i = GameState.SelectedTrainerProcesses.Length; i < _unitTrainingItems.Count; i++)
                        _unitTrainingItems[i].Hide();

                if (data.trainerProcessesCount > 0 && trainerSliderAnimator != null)
                {
                    var increaseAllowance = GameState.SelectedBuildingsState.currentTrainAllowancePrice;
                    var increaseSpreader = GameState.SelectedBuildingsState.currentTrainSpreaderPrice;
                    var flashing = false;
                    // The free allowance after the next training is max minus used minus price.
                    // For example, max 20, used 18 and price 3 give -1, which adds a flashing
                    // status and makes the slider flash.
                    if (GameState.CommonState.undeadArmyMaxAllowance - GameState.CommonState.undeadArmyAllowance -
                        increaseAllowance < 0)
                    {
                        _statuses.Add(new ObjectInfoUIStatusData()
                        {
                            hint = new HintData()
                            {
                                Tittle = LocalizationStrings.GetHintsString("hint_status_not_enough_allowance"),
                                Description = LocalizationStrings.GetHintsString("hint_status_not_enough_allowance_description")
                            },
                            doAlertFlashing = true,
                            icon = GameState.Settings.globalSettings.data.uiSettings.Allowance
                        });
                        flashing = true;
                    }

                    // The same check is applied to the spreader pool. Either shortage alone is
                    // enough to turn on flashing.
                    if (GameState.CommonState.undeadMaxSpreader - GameState.CommonState.undeadSpreader -
                        increaseSpreader < 0)
                    {
                        _statuses.Add(new ObjectInfoUIStatusData()
                        {
                            hint = new HintData()
                            {
                                Tittle = LocalizationStrings.GetHintsString("hint_status_not_enough_spreader"),
                                Description = LocalizationStrings.GetHintsString("hint_status_not_enough_spreader_description")
                            },
                            doAlertFlashing = true,
                            icon = GameState.Settings.globalSettings.data.uiSettings.Spreader
                        });
                        flashing = true;
                    }

                    // Called with false when both pools have room, which switches off flashing
                    // left from an earlier update.
                    trainerSliderAnimator.SetFlashing(flashing);
                }
            }


            // Placement is updated here, inside the parameter rebuild. GameStateUpdateConsume
            // hides the non-matching panels afterwards.
            UpdateTowerPlacement();
            customPlaceButton.gameObject.SetActive(GameState.SelectedBuildingsState.IsCustomTower);
        }

        /// <summary>
        /// Shows the fixed place panel for the selected tower's pattern type, or refreshes the
        /// custom panels. It returns early for anything but a single, fully built, enemy-free
        /// selection that contains a tower.
        /// </summary>
        private void UpdateTowerPlacement()
        {
            if (!GameState.SelectionCommonState.SingleSelection ||
                GameState.SelectionCommonState.enemiesSelectedCount != 0) return;
            var data = GameState.SelectedBuildingsState;

            if (data.towersCount <= 0 || data.HasInBuild) return;

            // Custom panels redraw their views only when the TowerPlacement flag is set; fixed
            // panels receive Show on every call.
            var needUpdate =
                GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.TowerPlacement);

            switch (data.towerType)
            {
                case PlacesPatternType.Gate:
                    _gateTowerPlacePanel.Show();
                    break;
                case PlacesPatternType.BigGate:
                    _bigGateTowerPlacePanel.Show();
                    break;
                case PlacesPatternType.Tower:
                    _towerPlacePanel.Show();
                    break;
                case PlacesPatternType.BigTower:
                case PlacesPatternType.Ship:
                    _bigTowerPlacePanel.Show();
                    break;
                case PlacesPatternType.SinglePlaceTower:
                    _singleTowerPlacePanel.Show();
                    break;

                case PlacesPatternType.Barrack:
                    if (needUpdate)
                    {
                        towerPlaceBarrack1.UpdateView();
                        towerPlaceBarrack2.UpdateView();
                        towerPlaceBarrack3.UpdateView();
                    }

                    break;
                case PlacesPatternType.TownHall:
                    if (needUpdate)
                    {
                        towerPlaceTownHall1.UpdateView();
                        towerPlaceTownHall2.UpdateView();
                        towerPlaceTownHall3.UpdateView();
                    }

                    break;
                // Pattern types without a case throw ArgumentOutOfRangeException, so every tower
                // type that can be selected must be listed here.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns a click handler only for the NoPath indicator on a single selection. The handler
        /// queues ClickUIInfoPropertyLeft with the indicator value as its argument; null means the
        /// status has no click action.
        /// </summary>
        private Action? LeftClickOnUIInfoProperty(IndicatorType type)
        {
            if (!GameState.SelectionCommonState.SingleSelection) return null;

            if (type == IndicatorType.NoPath)
                return () =>
                {
                    UIInputHandler.PlayerActionContainer.Add(
                        new PlayerActionCallback(PlayerActionType.ClickUIInfoPropertyLeft, (int)type));
                };
            return null;
        }

        /// <summary>
        /// Returns every part of the panel to its empty state and sets _hided so an empty selection
        /// does not repeat this each update. squadPanel is re-enabled because custom place panels
        /// hide it.
        /// </summary>
        private void Hide()
        {
            _hided = true;

            _commonCanvas.enabled = false;
            _gateTowerPlacePanel.Hide();
            _bigGateTowerPlacePanel.Hide();
            _towerPlacePanel.Hide();
            _bigTowerPlacePanel.Hide();
            _singleTowerPlacePanel.Hide();
            towerPlaceBarrack1.Hide();
            towerPlaceBarrack2.Hide();
            towerPlaceBarrack3.Hide();
            towerPlaceTownHall1.Hide();
            towerPlaceTownHall2.Hide();
            towerPlaceTownHall3.Hide();
            this.squadPanel.enabled = true;
            _multipleDifferentCanvas.enabled = false;
            _progressSlider.gameObject.SetActive(false);
            _countDownSlider.gameObject.SetActive(false);
            _unitTrainingCanvas.enabled = false;
            _researchInfoPanel.Hide();
            _infoButton.gameObject.SetActive(false);
            _infoText.transform.parent.gameObject.SetActive(false);
            _unselectOneButton.gameObject.SetActive(false);
            _goToSelectedUnitButton.gameObject.SetActive(false);
            _healthWrapper.SetActive(false);
            _alertMessagesPanel.Clear();
            _progressSlider.gameObject.SetActive(false);
            _marketAirshipPanel.Disable();
            _multipleDifferentCanvas.enabled = false;

            // The widgets are hidden, but _parameters, _statuses and _alerts keep their contents
            // until the next rebuild clears them.
            for (var i = 0; i < _parameterElements.Count; i++) _parameterElements[i].Hide();

            for (var i = 0; i < _statusElements.Count; i++) _statusElements[i].Hide();
        }

        private void OnDestroy()
        {
            // Removes this consumer from UIUpdateHandler when the object is destroyed.
            UIUpdateHandler.GameStateUpdateRemoveConsumer(this);
        }

        /// <summary>
        /// Toggles the description panel. The new state is taken from the panel's activeSelf and
        /// not from _infoTextShowed, because GameStateUpdateConsume and Hide deactivate the panel
        /// directly.
        /// </summary>
        public void SwitchInfoText()
        {
            var trans = _infoText.transform.parent;
            _infoTextShowed = !trans.gameObject.activeSelf;
            trans.gameObject.SetActive(_infoTextShowed);

            if (_infoTextShowed)
            {
                var data = GameState.ObjectsUIDataMap[GameState.SelectionCommonState.id];

                // An empty description leaves the panel open with whatever text it held before.
                if (string.IsNullOrEmpty(data.Description)) return;

                string text = String.Empty;
                // When every selected object is a tavern, the description is formatted with the
                // food consumption effect as a whole percent; for example -0.25 gives 25.
                if (GameState.SelectedBuildingsState.tavernsCount != GameState.SelectionCommonState.SelectionCount)
                {
                    text = LocalizationStrings.GetObjectString(data.Description);
                }
                else
                {
                    text = LocalizationStrings.GetObjectString(data.Description, (int)(-GameState.SelectedBuildingsState.foodConsumingAffectValue * 100));
                }

                _infoText.text = text;
                UI.HelpersStorage.ContentRebuilder.RebuildContent((RectTransform)_infoText.transform.parent);
            }
        }

        /// <summary>
        /// Localized texts are baked into the entries when they are built, so a language change
        /// rebuilds the parameters and statuses. The name label is not refreshed here.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            UpdateParametersAndStatuses();
        }

        /// <summary>
        /// Each custom panel receives true only for its own building kind and level. For example,
        /// TownHall level 2 turns on only towerPlaceTownHall2. A level outside 1..3 turns all six
        /// off. Squad visibility is then adjusted to match.
        /// </summary>
        public void OnShowCustomPlacePanel()
        {
            if (!GameState.SelectedBuildingsState.IsCustomTower)
                return;
            var towerType = GameState.SelectedBuildingsState.towerType;
            var isLvL1 = GameState.SelectedBuildingsState.currentLevel == 1;
            var isLvl2 = GameState.SelectedBuildingsState.currentLevel == 2;
            var isLvl3 = GameState.SelectedBuildingsState.currentLevel == 3;
            
            towerPlaceBarrack1.UpdateViewState(towerType == PlacesPatternType.Barrack & isLvL1);
            towerPlaceBarrack2.UpdateViewState(towerType == PlacesPatternType.Barrack & isLvl2);
            towerPlaceBarrack3.UpdateViewState(towerType == PlacesPatternType.Barrack & isLvl3);
            towerPlaceTownHall1.UpdateViewState(towerType == PlacesPatternType.TownHall & isLvL1);
            towerPlaceTownHall2.UpdateViewState(towerType == PlacesPatternType.TownHall & isLvl2);
            towerPlaceTownHall3.UpdateViewState(towerType == PlacesPatternType.TownHall & isLvl3);
            UpdateSquadShowState();
        }

        /// <summary>
        /// squadPanel is hidden while any custom place panel is shown. It is written only when its
        /// state needs to change.
        /// </summary>
        private void UpdateSquadShowState()
        {
            var isNeedSquadHided = 
                towerPlaceBarrack1.IsShow || 
                towerPlaceBarrack2.IsShow || 
                towerPlaceBarrack3.IsShow || 
                towerPlaceTownHall1.IsShow || 
                towerPlaceTownHall2.IsShow || 
                towerPlaceTownHall3.IsShow;
            if (this.squadPanel.enabled == isNeedSquadHided)
                this.squadPanel.enabled = !isNeedSquadHided;
        }

        /// <summary>
        /// True for exactly one selected unit with no buildings in the selection, which both camera
        /// callbacks require.
        /// </summary>
        private bool IsSingleUnit()
        {
            if (GameState.SelectionCommonState.buildingsSelectedCount > 0) return false;

            return GameState.SelectionCommonState.unitsSelectedCount == 1;
        }
    }
}
