/*
 * Runs the main-menu panel for choosing an endless mission. It filters the endless missions from
 * the default settings by map size, enemy faction and enemy density, and builds one toggle for
 * each mission that passes. It then shows the chosen mission's map, enemies, records and survival
 * option. Start builds the faction dropdown once. Show then resets the filters and selection and
 * calls UpdateDropdowns, UpdateMapTypeList and ShowMissionTypeInfo in that order. _presetIndex is
 * the shared state and always indexes the full mission array; StartMission passes that mission,
 * with an override built from the survival option, to the main menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.Sandbox;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility.EnumsStorage;
using Button = UnityEngine.UI.Button;


namespace UI.MainMenuScripts
{
    public class EndlessMissionsPanel : MonoBehaviour, ICancelHandler, ISubmitHandler, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Both properties are re-read from the game state's default settings on every access, so
        /// they always reflect the configuration loaded at that moment.
        /// </summary>
        private ScriptableObjectDefinitions.ConfigOverrides.SandboxGlobalConfig sandboxGlobalConfig => Systems.GameStateSystems.GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;
        private MissionConfiguration[] EndlessMissions => Systems.GameStateSystems.GameState.DefaultSettings.сommonConfiguration.endlessMissions;
        /// <summary>
        /// Indexes the full mission array, not the filtered list; Show resets the index to 0, so
        /// the array must not be empty.
        /// </summary>
        private MissionConfiguration CurrentConfig => EndlessMissions[_presetIndex];
        
        
        [SerializeField] private Canvas _canvas;
        
        /// <summary>
        /// A fixed set of enemy slots; ShowMissionTypeInfo hides every slot past the end of the
        /// selected mission's enemy icon list.
        /// </summary>
        [SerializeField] private Image[] _enemyIcons;
        
        [SerializeField] private Transform _mapTypeGrid;
        [SerializeField] private SandboxToggle _mapTypeTogglePrefab;
     
        [SerializeField] private SandboxDropDown _factionDropDown;
        [SerializeField] private Button _factionDropDownItemPrefab;
        
        [SerializeField] private Image _densityImage;
        /// <summary>
        /// Indexed by the integer value of EnemyDensity, so the sprite order must match the enum
        /// values.
        /// </summary>
        [SerializeField] private Sprite[] _densitySprites;
        
        [SerializeField] private ToggleGroup _mapToggleGroup;
        /// <summary>
        /// Toggles for the current filter result; UpdateMapTypeList destroys and rebuilds them on
        /// every filter change.
        /// </summary>
        private List<SandboxToggle> _mapTypesButtons = new List<SandboxToggle>();
        [SerializeField] private SandboxDropDown _densityDropDown;
        [SerializeField] private SandboxDropDown _sizeDropDown;
      
        [SerializeField] private MainMenu _menu;
        
        [SerializeField] private TMPro.TMP_Text _mapSize;
        [SerializeField] private TMPro.TMP_Text _mapDescription;
        [SerializeField] private TMPro.TMP_Text _mapTittle;
        [SerializeField] private TMPro.TMP_Text _survivalDescription;
        [SerializeField] private TMPro.TMP_Text _commonRecord;
        [SerializeField] private TMPro.TMP_Text _survivalRecord;
        [SerializeField] private SandBoxOption _endlessSurvivalMode;
        [SerializeField] private ConfirmWindow _confirmWindow;
        [SerializeField] private TMPro.TMP_Text _survivalRecordLabel;
        [SerializeField] private TMPro.TMP_Text _survivalOptionLabel;
        
        
        /// <summary>
        /// Built from the survival option right before a mission starts.
        /// </summary>
        private EndlessOverride _endlessOverride;
        /// <summary>
        /// The lower bound is exclusive and the upper bound inclusive, as applied to a mission's
        /// playable map size in UpdateMapTypeList.
        /// </summary>
        private int2 _sizeRanges;
        private UnitFaction _faction;
        private EnemyDensity _enemyDensity;
        private int _presetIndex;
        private DG.Tweening.Sequence _sequence;
        
        private bool _inited;

        private void Start()
        {
            // Makes repeated calls harmless, so the faction buttons are created only once.
            if (_inited)
            {
                return;
            }

            _inited = true;
            var dropDownItems = new List<Button>();
            // The All entry is created first, so faction dropdown index 0 means All and each army
            // sits at its position plus one; UpdateDropdowns relies on this order.
            var button = Instantiate(_factionDropDownItemPrefab, _factionDropDown.transform);
            var image = button.transform.GetChild(0).GetComponent<Image>();
            
            var hint = button.GetComponent<HintableElement>();
            var hintData = hint.data;
            hintData.Tittle = "menu_sandbox_filter_all";
            hint.data = hintData;
            
            image.sprite = sandboxGlobalConfig.factionIcons[(int)UnitFaction.All];
            
            button.onClick.AddListener(() =>
            {
                SortByFaction(UnitFaction.All);
            });
            
            dropDownItems.Add(button);
            
            foreach (var enemyArmy in sandboxGlobalConfig.availableEnemyArmy)
            {
                button = Instantiate(_factionDropDownItemPrefab, _factionDropDown.transform);
                image = button.transform.GetChild(0).GetComponent<Image>();
                hint = button.GetComponent<HintableElement>();
                hintData = hint.data;
                hintData.Tittle = enemyArmy.groupHint;
                hint.data = hintData;
                image.sprite = sandboxGlobalConfig.factionIcons[(int)enemyArmy.faction];
                // foreach gives each iteration its own enemyArmy variable, so every listener
                // filters by the faction of its own button.
                button.onClick.AddListener(() =>
                {
                    SortByFaction(enemyArmy.faction);
                });
                dropDownItems.Add(button);
            }
            
            _factionDropDown.SetOptions(dropDownItems.ToArray());
            
            // Option 0 means on and option 1 means off; ShowMissionTypeInfo,
            // SurvivalModeChangeOption and ApplySurvivalOption all read the value this way.
            _endlessSurvivalMode.Init(new List<string>
            {
                LocalizationStrings.GetUIString("menu_on"),
                LocalizationStrings.GetUIString("menu_off")
            }, SurvivalModeChangeOption, false);
        }

        
        private void SortByFaction(UnitFaction faction)
        {
            _faction = faction;
            UpdateMapTypeList();
        }
        
        public void SortBySize(int size)
        {
            // size picks one entry of the configured size ranges; for example, if that entry is
            // (32, 64), only missions with a playable size greater than 32 and up to 64 stay in
            // the list.
            _sizeRanges = sandboxGlobalConfig.sandboxSizeAmountRange[size];
            UpdateMapTypeList();
        }

        public void SortBySize(MapSize size)
        {
            SortBySize((int)size);
        }

        public void SortByEnemyDensity(EnemyDensity enemyDensity)
        {
            _enemyDensity = enemyDensity;
            UpdateMapTypeList();
        }

        public void SortByEnemyDensity(int enemyDensity)
        {
            // The int overload casts straight to the enum, so the dropdown index must equal the
            // EnemyDensity value.
            SortByEnemyDensity((EnemyDensity)enemyDensity);
        }

        public void Show()
        {
            _canvas.enabled = true;
            // Each opening resets to the first mission, the first size range, all factions and any
            // density, and syncs the dropdowns before the list is built.
            _presetIndex = 0;
            _sizeRanges = sandboxGlobalConfig.sandboxSizeAmountRange[0];
            _faction = UnitFaction.All;
            _enemyDensity = EnemyDensity.Undefined;
            UpdateDropdowns();
            UpdateMapTypeList();
            ShowMissionTypeInfo(CurrentConfig);
            // Selecting the panel routes UI cancel and submit events to OnCancel and OnSubmit.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void OnLocalizationUpdate()
        {
            // The survival option labels are rebuilt so they use the new language.
            _endlessSurvivalMode.Init(new List<string>
            {
                LocalizationStrings.GetUIString("menu_on"),
                LocalizationStrings.GetUIString("menu_off")
            }, SurvivalModeChangeOption, false);

            GetComponent<RectTransform>().RebuildContent();

            // Uses the same wave test as ShowMissionTypeInfo, applied to the first difficulty of
            // the current mission.
            var containsWaves = CurrentConfig.difficulties[0].wavesSettings != null &&
                                CurrentConfig.difficulties[0].wavesSettings.waves.Length > 0;
            
            _survivalDescription.text = LocalizationStrings.GetUIString(
                containsWaves ? 
                    "menu_endless_survival_description" : 
                    "menu_endless_survival_no_waves_description");
        }

        public void Hide()
        {
            // The profile is saved before the panel closes, so the survival choice and other
            // profile changes are kept.
            Profiles.SaveProfileToJson(true);
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
            
            _canvas.enabled = false;
            _menu.ShowAsInitialState(false);
            _menu.DeselectAllButtons();
        }
        
        private void UpdateMapTypeList()
        {
            foreach (var toggle in _mapTypesButtons)
            {
                // Destroy only takes effect at the end of the frame, so each old toggle is taken
                // out of the group first; otherwise it would still belong to the group while the
                // new toggles register.
                toggle.group = null;
                Destroy(toggle.gameObject);
            }
            _mapTypesButtons.Clear();

            // A mission passes when the playable size of its first difficulty lies in the chosen
            // range, its main or an additional faction matches (or All is chosen), and its density
            // matches (or Undefined is chosen).
            var filteredConfigsList = EndlessMissions
                .Where(p =>
                    p.difficulties[0].mapGenerator.data.common.playableMapSize > _sizeRanges.x && 
                    p.difficulties[0].mapGenerator.data.common.playableMapSize <= _sizeRanges.y &&
                    (_faction == UnitFaction.All || 
                     p.difficulties[0].infoForPlayerConfig.faction == _faction ||
                     p.difficulties[0].infoForPlayerConfig.additionalFactions  is {Length: >0 } &&  p.difficulties[0].infoForPlayerConfig.additionalFactions.Contains(_faction)) &&
                    (_enemyDensity == EnemyDensity.Undefined || 
                     p.difficulties[0].infoForPlayerConfig.enemyDensity == _enemyDensity))
                .ToArray();
            
            var allMissionList = EndlessMissions.ToList();

            // If the current mission is filtered out, no new toggle is turned on; switch-off is
            // allowed during the loop only when the current mission is in the list, and is
            // disabled again afterward.
            var currentConfigInFilteredList = filteredConfigsList.Contains(CurrentConfig);

            _mapToggleGroup.allowSwitchOff = currentConfigInFilteredList;
            
            for (var index = 0; index < filteredConfigsList.Length; index++)
            {
                var preset = filteredConfigsList[index];
                // The position in the full array is kept so _presetIndex stays valid whatever the
                // filter; for example, with missions A, B, C and only C shown, choosing C sets
                // _presetIndex to 2.
                var realIndex = allMissionList.IndexOf(preset);

                var mapConfiguration = preset.difficulties[0];
                var mapTypeToggle = Instantiate(_mapTypeTogglePrefab, _mapTypeGrid);
                var sprite = sandboxGlobalConfig.factionIcons[(int)mapConfiguration.infoForPlayerConfig.faction];
                
                // The first callback shows this mission's info, the second returns to the current
                // mission's info, and the third makes this mission current.
                mapTypeToggle.Init(sprite,
                    LocalizationStrings.GetMissionsString(preset.missionTitle),
                    () => { ShowMissionTypeInfo(preset); },
                    () => { ShowMissionTypeInfo(CurrentConfig); },
                    _ =>
                    {
                        _presetIndex = realIndex;
                        ShowMissionTypeInfo(CurrentConfig);
                    });

                _mapTypesButtons.Add(mapTypeToggle);
                mapTypeToggle.group = _mapToggleGroup;

                // Set without notification, so restoring the selection does not run the third
                // callback again.
                mapTypeToggle.SetIsOnWithoutNotify(realIndex == _presetIndex);
                mapTypeToggle.SetSelected(realIndex == _presetIndex);
            }

            _mapToggleGroup.allowSwitchOff = false;
            Profiles.SaveProfileToJson(true);
        }

        private void ShowMissionTypeInfo(MissionConfiguration config)
        {
            var difficulty = config.difficulties[0];
            // A mission has waves when its first difficulty has wave settings with at least one
            // wave; without waves, the survival labels are dimmed to 0.45 alpha, the option is
            // disabled and the survival record is hidden.
            var containsWaves = difficulty.wavesSettings != null && difficulty.wavesSettings.waves.Length > 0;

            if (containsWaves)
            {
                _survivalDescription.text = LocalizationStrings.GetUIString("menu_endless_survival_description");
                
                var currentColor = _survivalRecordLabel.color;
                currentColor.a = 1f;
                _survivalRecordLabel.color = currentColor;
                
                currentColor = _survivalOptionLabel.color;
                currentColor.a = 1f;
                _survivalOptionLabel.color = currentColor;
                _endlessSurvivalMode.Interactable = true;
                
                _survivalRecord.gameObject.SetActive(true);
            }
            else
            {
                _survivalDescription.text =
                    LocalizationStrings.GetUIString("menu_endless_survival_no_waves_description");
                
                var currentColor = _survivalRecordLabel.color;
                currentColor.a = 0.45f;
                _survivalRecordLabel.color = currentColor;
                
                currentColor = _survivalOptionLabel.color;
                currentColor.a = 0.45f;
                _survivalOptionLabel.color = currentColor;
                _endlessSurvivalMode.Interactable = false;
                
                _survivalRecord.gameObject.SetActive(false);
            }
            
            // Shows off (1) when the profile asks for no infinite waves or the mission has no
            // waves, and on (0) otherwise.
            _endlessSurvivalMode.SetValueWithoutNotify(Profiles.CurrentProfileData.endlessGameHasNoInfinityWaves || !containsWaves ? 1 : 0);
                
            var config1 = difficulty.infoForPlayerConfig;

            for (var i = 0; i < _enemyIcons.Length; i++)
            {
                var enemyIcon = _enemyIcons[i];
                // A slot shows an icon only while the mission has one at that position; its hint
                // is replaced only when both a name and a description exist at that position.
                var enemyIconActive = config1 != null && i < config1.enemyIcons.Length;
                var enemyDescriptionActive = config1 != null && config1.enemyNames != null &&
                                             config1.enemyDescriptions != null && i < config1.enemyNames.Length &&
                                             i < config1.enemyDescriptions.Length;

                enemyIcon.gameObject.SetActive(enemyIconActive);
                
                if (enemyIconActive)
                {
                    enemyIcon.sprite = config1.enemyIcons[i];
                }

                if (enemyDescriptionActive)
                {
                    enemyIcon.gameObject.GetComponent<HintableElement>().data = new HintData
                    {
                        Tittle = LocalizationStrings.GetUnitsString(config1.enemyNames[i]),
                        Description = LocalizationStrings.GetUnitsString(config1.enemyDescriptions[i])
                    };
                }
            }


            // Maps are shown as square, so a playable size of 64 becomes 64x64.
            _mapSize.text = difficulty.mapGenerator.data.common.playableMapSize.ToString() + 'x' +
                            difficulty.mapGenerator.data.common.playableMapSize.ToString();
            _mapDescription.text = LocalizationStrings.GetMissionsString(config.missionDescription);
            _mapTittle.text = LocalizationStrings.GetMissionsString(config.missionTitle);

            // Only the hint title key is set here; the density sprite below is chosen from the
            // same density value.
            switch (difficulty.infoForPlayerConfig.enemyDensity)
            {
                case EnemyDensity.Undefined:
                    _densityImage.GetComponentInChildren<HintableElement>().data.Tittle = "menu_sandbox_filter_all";
                    break;
                case EnemyDensity.Low:
                    _densityImage.GetComponentInChildren<HintableElement>().data.Tittle = "menu_sandbox_filter_enemy_density_low";
                    break;
                case EnemyDensity.Medium:
                    _densityImage.GetComponentInChildren<HintableElement>().data.Tittle = "menu_sandbox_filter_enemy_density_medium";
                    break;
                case EnemyDensity.High:
                    _densityImage.GetComponentInChildren<HintableElement>().data.Tittle = "menu_sandbox_filter_enemy_density_high";
                    break;
                case EnemyDensity.No:
                    _densityImage.GetComponentInChildren<HintableElement>().data.Tittle = "menu_sandbox_wavewindow_presets_no_enemies_hint";
                    break;
            }
            
            _densityImage.sprite = _densitySprites[(int)difficulty.infoForPlayerConfig.enemyDensity];
            
            // The stored record for this mission id is loaded and passed to ActualiseMaxData
            // before its values are shown; a value of 0 or less is shown as a dash.
            var record = EndlessGameLeaderboard.LoadData(config.missionId);
            EndlessGameLeaderboard.ActualiseMaxData(record);
            _commonRecord.text =
                record.maxDaysWithNoInfinityWaves > 0 ? record.maxDaysWithNoInfinityWaves.ToString() : "-";
            _survivalRecord.text = record.maxDays > 0 ? record.maxDays.ToString() : "-";
            _canvas.enabled = true;
            GetComponent<RectTransform>().RebuildContent();
        }

        private void UpdateDropdowns()
        {
            // Index 0 is the All entry created first in Start, so a matching army at position i
            // selects item i + 1; a faction not found falls back to 0.
            var resultIndex = 0;
            if (_faction != UnitFaction.All)
            {
                for (int i = 0; i < sandboxGlobalConfig.availableEnemyArmy.Length; i++)
                {
                    var enemyArmy = sandboxGlobalConfig.availableEnemyArmy[i];
                    if (_faction == enemyArmy.faction)
                    {
                        resultIndex = i + 1;
                        break;
                    }
                }
            }
            _factionDropDown.SelectOption(resultIndex, true);

            // Falls back to the first size range when the current range is not among the
            // configured ones.
            var size = sandboxGlobalConfig.sandboxSizeAmountRange.Any(s => s.Equals(_sizeRanges)) ? 
                sandboxGlobalConfig.sandboxSizeAmountRange.First(s => s.Equals(_sizeRanges)) : 
                sandboxGlobalConfig.sandboxSizeAmountRange[0];
            
            _sizeDropDown.SelectOption(sandboxGlobalConfig.sandboxSizeAmountRange.ToList().IndexOf(size), true);
            _densityDropDown.SelectOption((int)_enemyDensity, true);
        }

        private void ApplySurvivalOption()
        {
            // The health increase for wave units is on only when option 0 (on) is chosen.
            _endlessOverride = new EndlessOverride {waveUnitsHealthIncrease = _endlessSurvivalMode.value == 0};
        }

        private void SurvivalModeChangeOption(int value)
        {
            // Every change asks for confirmation: confirming stores the choice in the profile, and
            // cancelling sets the widget back to the other value without raising this callback
            // again.
            if (value == 0)
            {
                _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_endless_survival_message_on_title"),
                    LocalizationStrings.GetUIString("menu_endless_survival_message_on_description"), () =>
                    { SetHasNoInfinityWavesMode(false); }, () =>
                    {
                        _endlessSurvivalMode.SetValueWithoutNotify(1);
                    });
            }
            else
            {
                _confirmWindow.ShowTwoButtons(
                    LocalizationStrings.GetUIString("menu_endless_survival_message_off_title"),
                    LocalizationStrings.GetUIString("menu_endless_survival_message_off_description"), () =>
                    {
                        SetHasNoInfinityWavesMode(true);
                    }, () =>
                    {
                        _endlessSurvivalMode.SetValueWithoutNotify(0);
                    });
            }
        }

        /// <summary>
        /// Writes the profile flag and saves it at once, so the choice persists even if the panel
        /// is never closed through Hide.
        /// </summary>
        private void SetHasNoInfinityWavesMode(bool value)
        {
            Profiles.CurrentProfileData.endlessGameHasNoInfinityWaves = value;
            Profiles.SaveProfileToJson(true);
        }
        
        public void StartMission()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // The override is rebuilt from the widget just before launch, so it reflects the
            // latest choice.
            ApplySurvivalOption();
            _menu.NewEndlessGame(CurrentConfig,_endlessOverride);
        }

        public void OnCancel(BaseEventData eventData)
        {
            // A UI cancel event received while the panel is selected closes it the same way as
            // Hide.
            Hide();
        }

        public void OnSubmit(BaseEventData eventData)
        {
        }
    }
}
