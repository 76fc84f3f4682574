/*
 * Drives the sandbox setup panel of the main menu. It edits one SandboxOverride (map preset,
 * biome, starting resources, resource sources, cheats and starting army), keeps it in the current
 * profile, and finally turns it into a CurrentSettingsSingleton for a new game. Show loads the
 * saved override, or the config defaults, and restores the saved map filters. UpdateFieldsFromData
 * then pushes that data into the widgets. UpdateDataFromFields reads the widgets back, clamped to
 * capacities that UpdateLimitsData sums from ECS prefab components. Start must run first, because
 * it fills _prefabMap, which the limit calculation reads. Hide and StartMission both read the
 * fields back and save the profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using Components;
using Components.SingletonComponents;
using DG.Tweening;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using ScriptableObjectDefinitions.Structs;
using Systems;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.MainMenuScripts;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;
using Utility.EnumsStorage;
using Object = UnityEngine.Object;
using GameStateSystems = Systems.GameStateSystems;

namespace UI.Sandbox
{
    public class SandboxPanel : MonoBehaviour, ICancelHandler, ISubmitHandler, ILocalizationUpdateHandler, IPointerClickHandler
    {
        /// <summary>
        /// The root canvas toggled by Show and Hide; the two canvases below are the map and
        /// conditions tabs that ShowMap and ShowConditions switch between.
        /// </summary>
        [SerializeField] private Canvas _canvas;
        [SerializeField] private Canvas _mapCanvas;
        [SerializeField] private Canvas _conditionCanvas;
        
        [SerializeField] private MainMenu _menu;
        /// <summary>
        /// A fixed pool of icon slots; ShowMissionTypeInfo hides the slots beyond the preset's
        /// enemy icon count.
        /// </summary>
        [SerializeField] private Image[] _enemyIcons;
        /// <summary>
        /// For the yes/no options in this panel, index 0 means yes and index 1 means no, both when
        /// writing and when reading back.
        /// </summary>
        [SerializeField] private SandBoxOption _enemiesCampOption;
        [SerializeField] private TMP_Text _mapSize;
        [SerializeField] private TMP_Text _mapDescription;
        [SerializeField] private TMP_Text _mapTittle;
        
        [SerializeField] private SandBoxOption _biomeIdOption;
        /// <summary>
        /// Resource input fields; their text is parsed with ParseInputFieldString, so text that is
        /// not a number counts as 0.
        /// </summary>
        [SerializeField] private TMP_InputField _workersField;
        [SerializeField] private TMP_InputField _foodField;
        [SerializeField] private TMP_InputField _woodField;
        [SerializeField] private TMP_InputField _stoneField;
        [SerializeField] private TMP_InputField _ironField;
        [SerializeField] private TMP_InputField _goldField;
        [SerializeField] private TMP_InputField _soulsField;

        [SerializeField] private SandBoxOption _berryBushesOption;
        [SerializeField] private SandBoxOption _fishOption;
        [SerializeField] private SandBoxOption _treesOption;
        [SerializeField] private SandBoxOption _stoneOption;
        [SerializeField] private SandBoxOption _ironOption;
        [SerializeField] private SandBoxOption _infiniteOreOption;
        [SerializeField] private SandBoxOption _soulSources;
        
        /// <summary>
        /// Labels showing "/limit" next to the matching input fields.
        /// </summary>
        [SerializeField] private TMP_Text _maxWorkers;
        [SerializeField] private TMP_Text _maxFood;
        [SerializeField] private TMP_Text _maxWSI;
        [SerializeField] private TMP_Text _maxGold;
        [SerializeField] private TMP_Text _maxSouls;
        
        [SerializeField] private Image _biomeImage;
        
        /// <summary>
        /// Parent of the unit rows; new rows are placed from sibling index 1 onward.
        /// </summary>
        [SerializeField] private Transform _unitItemsGreed;
        [SerializeField] private TMP_Text _totalUnitsCount;
        
        /// <summary>
        /// Text color for fields holding a nonzero value; the next color is used for an unfocused
        /// "0".
        /// </summary>
        [SerializeField] private Color _inputFieldsMoreNullColor;
        [SerializeField] private Color _inputFieldsNullColor;
        [SerializeField] private Color _redTextColor;
        [SerializeField] private Color _normalTextColor;
        
        [SerializeField] private SandboxArmyPanel _sandboxArmyPanel;
        
        [SerializeField] private Transform _mapTypeGrid;
        [SerializeField] private Button _removeAllButton;
        [SerializeField] private Button _unitItemAddButton;
        [SerializeField] private SandboxUnitUIItem _unitUIItemPrefab;
        [SerializeField] private SandboxToggle _mapTypeTogglePrefab;
        [SerializeField] private SandboxDropDown _factionDropDown;
        [SerializeField] private Button _factionDropDownItemPrefab;
        
        [SerializeField] private Image _densityImage;
        [SerializeField] private Sprite[] _densitySprites;
        
        [SerializeField] private ToggleGroup _mapToggleGroup;
        [SerializeField] private SandboxToggle _mapToggle;
        
        [SerializeField] private SandboxDropDown _densityDropDown;
        [SerializeField] private SandboxDropDown _sizeDropDown;
        
        [SerializeField] private SandBoxOption _cheatOption;
        [SerializeField] private Toggle _fogToggle;
        [SerializeField] private Toggle _instantBuildToggle;
        [SerializeField] private Toggle _instantHiringToggle;
        [SerializeField] private Toggle _freeBuildToggle;
        [SerializeField] private Toggle _prerequisitesToggle;
        [SerializeField] private Toggle _freeSpellsToggle;
        [SerializeField] private Toggle _resourcesToggle;
        [SerializeField] private Toggle _famineToggle;
        [SerializeField] private Toggle _diseaseToggle;
        [SerializeField] private Toggle _researches1Toggle;
        [SerializeField] private Toggle _researches2Toggle;
        [SerializeField] private Toggle _researches3Toggle;
        
        /// <summary>
        /// Unit rows in creation order; the army data is rebuilt from this list, and lookups by
        /// prefabId use First, so each id is expected once.
        /// </summary>
        private List<SandboxUnitUIItem> _unitItems = new();
        private List<SandboxToggle> _mapTypesButtons = new();
        /// <summary>
        /// Maps a map object id to its ECS prefab entity; filled once in Start from the
        /// PrefabsMapSingleton.
        /// </summary>
        private NativeParallelHashMap<int, Entity> _prefabMap;
        
        /// <summary>
        /// The working settings that the widgets are read from and written into.
        /// </summary>
        private SandboxOverride _sandboxOverride;

        /// <summary>
        /// Wood/stone/iron capacity before the latest UpdateLimitsData; ClampInputFieldWSIValues
        /// compares it to detect a shrinking capacity.
        /// </summary>
        int _prevWsiCapacity;
        /// <summary>
        /// Capacities summed from the current preset's initial buildings; they are rebuilt on every
        /// UpdateLimitsData call.
        /// </summary>
        private int _foodCapacity;
        private int _wsiCapacity;
        private int _peopleCapacity;

        /// <summary>
        /// Index into the full sandboxGlobalConfig.presets array, not into the filtered toggle
        /// list; it is saved as lastSandBoxPresetId.
        /// </summary>
        private int _presetIndex;

        private MissionConfiguration CurrentConfig => sandboxGlobalConfig.presets[_presetIndex];
        private SandboxGlobalConfig sandboxGlobalConfig => Systems.GameStateSystems.GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig; 

        private Sequence _sequence;
        /// <summary>
        /// Set by OnLocalizationUpdate and consumed by the next Show, which redraws the graphics
        /// once.
        /// </summary>
        private bool _redraw;

        /// <summary>
        /// Map size filter: x is the exclusive lower bound and y the inclusive upper bound on
        /// playableMapSize. With (64, 128), a 64 map is excluded and a 128 map is included.
        /// </summary>
        private int2 _sizeRanges;
        private UnitFaction _faction;
        private EnemyDensity _enemyDensity;
        
        /// <summary>
        /// Lets Start do its one-time setup only once.
        /// </summary>
        private bool _inited = false;

        /// <summary>
        /// Refreshes the preset info, biome image and capacity labels from the current state. First
        /// throws if the override's biome id is not among the configured biomes.
        /// </summary>
        void UpdateView()
        {
            ShowMissionTypeInfo(CurrentConfig);
            SandboxBiomeDefinition currentBiome = sandboxGlobalConfig.biomes.First(b => b.biomeDefinitionId == _sandboxOverride.biomeDefinitionId);
            _biomeImage.sprite = currentBiome.biomeImage;
            
            _maxFood.text = "/" + _foodCapacity;
            _maxWSI.text = "/" + _wsiCapacity;
            _maxWorkers.text = "/" + _peopleCapacity;
            
            UpdateInputFieldColors();
        }

        /// <summary>
        /// Sums storage and housing capacity over the first difficulty's initial map objects. Each
        /// object's prefab entity is checked for StorageBase and HouseBase. For example, two
        /// storages with 100 food each give _foodCapacity 200.
        /// </summary>
        private void UpdateLimitsData()
        {
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            
            // Saves the old capacity before resetting, so a later clamp can scale values down
            // proportionally.
            _prevWsiCapacity = _wsiCapacity;
            _foodCapacity = 0;
            _wsiCapacity = 0;
            _peopleCapacity = 0;

            // Only difficulty 0 is read, which matches StartMission always starting with
            // difficultyIndex 0.
            var sandboxInitialResources = CurrentConfig.difficulties[0].mapGenerator.data.initialMapObjects;
            foreach (MapObjectSpawn item in sandboxInitialResources)
            {
                MapObjectSpawn cached = item;
                var castleEntity = _prefabMap[cached.placement.objectId];
                if (em.HasComponent<StorageBase>(castleEntity))
                {
                    _foodCapacity += em.GetComponentData<StorageBase>(castleEntity).value.Value.foodCapacity;
                    _wsiCapacity += em.GetComponentData<StorageBase>(castleEntity).value.Value.woodStoneIronCapacity;
                }

                if(em.HasComponent<HouseBase>(castleEntity))
                    //The Number of maximum people available (that can be settled in the city)
                    _peopleCapacity += em.GetComponentData<HouseBase>(castleEntity).value.Value.peopleCapacity;
            }
        }

        /// <summary>
        /// Re-initialises every option with freshly localised labels and rebinds the cheat toggles.
        /// It runs from Start and again on every Show, so labels follow the current language.
        /// </summary>
        private void UpdateOptionsList()
        {
            // Five-step scale shared by the resource source options; an option index is mapped to
            // a config value through GetIndexFromValue and FromIndex.
            List<string> optionsList = new() {
                LocalizationStrings.GetUIString("menu_sandbox_count_option_1"),
                LocalizationStrings.GetUIString("menu_sandbox_count_option_2"),
                LocalizationStrings.GetUIString("menu_sandbox_count_option_3"),
                LocalizationStrings.GetUIString("menu_sandbox_count_option_4"),
                LocalizationStrings.GetUIString("menu_sandbox_count_option_5")
            };

            _enemiesCampOption.Init(
                new List<string>
                {
                    LocalizationStrings.GetUIString("menu_yes"),
                    LocalizationStrings.GetUIString("menu_no"),
                });

            // The option order equals the order of sandboxGlobalConfig.biomes, and
            // UpdateDataFromFields indexes biomes by this option's value.
            _biomeIdOption.Init(sandboxGlobalConfig.biomes
                .Select(p => LocalizationStrings.GetUIString(p.biomeName))
                .ToList());
            
            _berryBushesOption.Init(optionsList);
            _fishOption.Init(optionsList);
            _treesOption.Init(optionsList);
            _stoneOption.Init(optionsList);
            _ironOption.Init(optionsList);
            
            _infiniteOreOption.Init(
                new List<string>
                {
                    LocalizationStrings.GetUIString("menu_yes"),
                    LocalizationStrings.GetUIString("menu_no"),
                });
            _soulSources.Init(
                new List<string>
                {
                    LocalizationStrings.GetUIString("menu_yes"),
                    LocalizationStrings.GetUIString("menu_no"),
                });

            // Only this option gets a change callback; choosing yes or no switches every cheat at
            // once.
            _cheatOption.Init(
                new List<string>
                {
                    LocalizationStrings.GetUIString("menu_yes"),
                    LocalizationStrings.GetUIString("menu_no"),
                }, OnCheatToggleChanged);

            // Old listeners are removed first. This method runs more than once, so without the
            // removal each toggle click would call OnAnyCheatChanged several times.
            _fogToggle.onValueChanged.RemoveAllListeners();
            _instantBuildToggle.onValueChanged.RemoveAllListeners();
            _instantHiringToggle.onValueChanged.RemoveAllListeners();
            _freeBuildToggle.onValueChanged.RemoveAllListeners();
            _prerequisitesToggle.onValueChanged.RemoveAllListeners();
            _freeSpellsToggle.onValueChanged.RemoveAllListeners();
            _resourcesToggle.onValueChanged.RemoveAllListeners();
            _famineToggle.onValueChanged.RemoveAllListeners();
            _diseaseToggle.onValueChanged.RemoveAllListeners();
            _researches1Toggle.onValueChanged.RemoveAllListeners();
            _researches2Toggle.onValueChanged.RemoveAllListeners();
            _researches3Toggle.onValueChanged.RemoveAllListeners();
            
            _fogToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _instantBuildToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _instantHiringToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _freeBuildToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _prerequisitesToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _freeSpellsToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _resourcesToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _famineToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _diseaseToggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _researches1Toggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _researches2Toggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
            _researches3Toggle.onValueChanged.AddListener((_ => OnAnyCheatChanged()));
        }

        /// <summary>
        /// Index 0 (yes) turns every cheat on and 1 (no) turns every cheat off; the toggles are
        /// then refreshed to match.
        /// </summary>
        void OnCheatToggleChanged(int newValue)
        {
            _sandboxOverride.cheats.SetStateAll(newValue == 0);
            UpdateCheatsFieldsFromData();
        }

        /// <summary>
        /// Reads all toggles back into the override, then refreshes, so the master yes/no option
        /// follows HasAnyCheat.
        /// </summary>
        void OnAnyCheatChanged()
        {
            _sandboxOverride.cheats = GetCheatsDataFromFields();
            UpdateCheatsFieldsFromData();
        }

        /// <summary>
        /// Creates one army row bound to this panel's remove, max-count and change callbacks, then
        /// recomputes the totals. The default sibling index 1 puts the row right after the grid's
        /// first child.
        /// </summary>
        private void CreateUnitItem(SandboxInitialArmyItem data, int siblingIndex = 1)
        {
            SandboxUnitUIItem item = Instantiate(_unitUIItemPrefab, _unitItemsGreed);
            item.Init(data.prefabId, data.count, RemoveUnitWithId, GetUnitItemMaxCount, UpdateUnitDataFromItems);
            _unitItems.Add(item);
            item.transform.SetSiblingIndex(siblingIndex);
            UpdateUnitDataFromItems();
        }
        
        /// <summary>
        /// Callback from the army panel with the chosen prefab ids. Each id gets a row with count 1
        /// while the total stays below maxInitialArmyCount. With a max of 20, a current total of 19
        /// and ids [a, b], a is added (total 20) and the loop stops before b.
        /// </summary>
        private void TryCreateGroupOfUnitItems(int[] ids)
        {
            // Increments per added row, so new rows keep the selection order near the top of the
            // grid.
            int siblingIndex = 1;
            for (int i = 0; i < ids.Length; i++)
            {
                int id = ids[i];
                if (_unitItems.Sum(u => u.Count) < sandboxGlobalConfig.maxInitialArmyCount)
                {
                    CreateUnitItem(new SandboxInitialArmyItem() {prefabId = id, count = 1}, siblingIndex);
                    siblingIndex++;
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Pushes the saved override and preset into every widget.
        /// </summary>
        private void UpdateFieldsFromData()
        {
            // A saved override exists; without one the resource sources start at the middle step,
            // index 2.
            bool changed = Profiles.CurrentProfileData.lastSandBoxOverrideData != null;
            _presetIndex = Profiles.CurrentProfileData.lastSandBoxPresetId ?? 0;
            
            // Capacities must be current before UpdateView shows them.
            UpdateLimitsData();

            DifficultyConfiguration diffConfig = CurrentConfig.difficulties[0];

            _enemiesCampOption.SetValueWithoutNotify(_sandboxOverride.enemyCamps ? 0 : 1);
            // FindIndex gives -1 when the saved biome id is not in the config.
            _biomeIdOption.SetValueWithoutNotify(sandboxGlobalConfig.biomes.ToList().FindIndex(b => b.biomeDefinitionId == _sandboxOverride.biomeDefinitionId));
            _workersField.text = _sandboxOverride.initialResources.initialPeople.ToString();
            _foodField.text = _sandboxOverride.initialResources.food.ToString();
            _woodField.text = _sandboxOverride.initialResources.wood.ToString();
            _stoneField.text = _sandboxOverride.initialResources.stone.ToString();
            _ironField.text = _sandboxOverride.initialResources.iron.ToString();
            _goldField.text = _sandboxOverride.initialResources.money.ToString();
            _soulsField.text = _sandboxOverride.initialResources.souls.ToString();

            if (changed)
            {
                // Converts the saved amounts back to option indices using the current preset's
                // scale.
                _berryBushesOption.SetValueWithoutNotify(diffConfig.optionalSandboxConfig.berryBushes.GetIndexFromValue(_sandboxOverride.resourceSources.berryBushes));
                _fishOption.SetValueWithoutNotify(diffConfig.optionalSandboxConfig.fish.GetIndexFromValue(_sandboxOverride.resourceSources.fish));
                _treesOption.SetValueWithoutNotify(diffConfig.optionalSandboxConfig.hardForest.GetIndexFromValue(_sandboxOverride.resourceSources.hardForest));
                _stoneOption.SetValueWithoutNotify(diffConfig.optionalSandboxConfig.stoneBig.GetIndexFromValue(_sandboxOverride.resourceSources.stoneBig));
                _ironOption.SetValueWithoutNotify(diffConfig.optionalSandboxConfig.ironBig.GetIndexFromValue(_sandboxOverride.resourceSources.ironBig));
            }
            else
            {
                _berryBushesOption.SetValueWithoutNotify(2);
                _fishOption.SetValueWithoutNotify(2);
                _treesOption.SetValueWithoutNotify(2);
                _stoneOption.SetValueWithoutNotify(2);
                _ironOption.SetValueWithoutNotify(2);
            }
            
            _infiniteOreOption.SetValueWithoutNotify(_sandboxOverride.resourceSources.infiniteIron ? 0 : 1);
            _infiniteOreOption.SetValueWithoutNotify(_sandboxOverride.resourceSources.infiniteStone ? 0 : 1);
            _soulSources.SetValueWithoutNotify(_sandboxOverride.resourceSources.infiniteSouls ? 0 : 1);

            // Copied into a local first: RemoveAllUnits ends in UpdateUnitDataFromItems, which
            // overwrites _sandboxOverride.initialArmy with the now-empty row list.
            SandboxInitialArmyItem[] initialArmy = _sandboxOverride.initialArmy;

            // Clears the previous rows so the saved army is not added on top of them.
            RemoveAllUnits();
           
            if (initialArmy != null)
            {
                foreach (var item in initialArmy)
                {
                    CreateUnitItem(item);
                }
            }

            // Totals and cheat widgets are refreshed last, after the rows and option values are in
            // place.
            UpdateView();
            UpdateUnitDataFromItems();
            UpdateCheatsFieldsFromData();
        }

        /// <summary>
        /// Uses the WithoutNotify setters so that refreshing the widgets does not trigger
        /// OnAnyCheatChanged or OnCheatToggleChanged again.
        /// </summary>
        void UpdateCheatsFieldsFromData()
        {
            _cheatOption.SetValueWithoutNotify(_sandboxOverride.cheats.HasAnyCheat ? 0 : 1);
            
            _fogToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.removeFogOfWar);
            _instantBuildToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.immediateConstruction);
            _instantHiringToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.immediateTrain);
            _freeBuildToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.freeConstructionAndTrain);
            _prerequisitesToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.disableConstructionRequirements);
            _freeSpellsToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.freeSpells);
            _resourcesToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.addResourcesPanel);
            _famineToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.removeHunger);
            _diseaseToggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.removeDisease);
            _researches1Toggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.tier1ResearchesFinished);
            _researches2Toggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.tier2ResearchesFinished);
            _researches3Toggle.SetIsOnWithoutNotify(_sandboxOverride.cheats.tier3ResearchesFinished);
        }
        
        /// <summary>
        /// One-time setup: builds the faction filter buttons, caches the prefab map, binds the
        /// options and sets input limits.
        /// </summary>
        private void Start()
        {
            if (_inited)
                return;
            _inited = true;

            List<Button> factionButtons = new();
            Button item;
            
            // Button 0 is the "All" filter, so button i + 1 matches availableEnemyArmy[i];
            // UpdateDropdowns depends on this offset.
            item = Instantiate(_factionDropDownItemPrefab, _factionDropDown.transform);
            Image image = item.transform.GetChild(0).GetComponent<Image>();
            var hintableElement = item.GetComponent<HintableElement>();
            // The hint data is read, its title edited, and then assigned back as a whole.
            var data = hintableElement.data;
            data.Tittle = "menu_sandbox_filter_all";
            hintableElement.data = data;
            image.sprite = sandboxGlobalConfig.factionIcons[6];
            item.onClick.AddListener(() => SortByFaction(UnitFaction.All));
            factionButtons.Add(item);
            
            foreach (var enemyArmy in sandboxGlobalConfig.availableEnemyArmy)
            {
                item = Instantiate(_factionDropDownItemPrefab, _factionDropDown.transform);
                image = item.transform.GetChild(0).GetComponent<Image>();
                hintableElement = item.GetComponent<HintableElement>();
                data = hintableElement.data;
                data.Tittle = enemyArmy.groupHint;
                hintableElement.data = data;
                image.sprite = sandboxGlobalConfig.factionIcons[(int) enemyArmy.faction];
                // The foreach variable is a fresh one per iteration, so each button sorts by its
                // own army's faction.
                item.onClick.AddListener(() => SortByFaction(enemyArmy.faction));
                factionButtons.Add(item);
            }
            
            _factionDropDown.SetOptions(factionButtons.ToArray());

            _maxGold.text = $"/{sandboxGlobalConfig.maxInitialGold}";
            _maxSouls.text = $"/{sandboxGlobalConfig.maxInitialSoulCrystals}";

            // Fetches the singleton that holds the prefab map, using a cached query.
            EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
            var singleton = em.GetComponentData<PrefabsMapSingleton>(ManualQueryCache.GetOrCacheQuery(em,
                new ComponentType[] { typeof(PrefabsMapSingleton) }).GetSingletonEntity());
            _prefabMap = singleton.prefabsMap;
            
            UpdateOptionsList();

            // Five characters keep the typed values at most 99999 before clamping.
            _workersField.characterLimit = 5;
            _foodField.characterLimit = 5;
            _woodField.characterLimit = 5;
            _stoneField.characterLimit = 5;
            _ironField.characterLimit = 5;
            _goldField.characterLimit = 5;
            _soulsField.characterLimit = 5;
        }

        /// <summary>
        /// Ends editing in every input field and unit row, so pending text is committed before
        /// fields are read.
        /// </summary>
        void UnfocusAll()
        {
            _workersField.Unfocus();
            _foodField.Unfocus();
            _woodField.Unfocus();
            _stoneField.Unfocus();
            _ironField.Unfocus();
            _goldField.Unfocus();
            _soulsField.Unfocus();

            foreach (SandboxUnitUIItem item in _unitItems)
            {
                item.StopEdit();
            }
        }

        public void ShowMap()
        {
            _mapCanvas.enabled = true;
            _conditionCanvas.enabled = false;
        }
        public void ShowConditions()
        {
            _mapCanvas.enabled = false;
            _conditionCanvas.enabled = true;
        }

        /// <summary>
        /// Order matters here. The override and filters are loaded and validated before the
        /// dropdowns and toggles are built from them, and the options are bound before
        /// UpdateFieldsFromData sets their values.
        /// </summary>
        public void Show()
        {
            _sandboxArmyPanel.Hide();
            _canvas.enabled = true;
            _mapToggle.isOn = true;
            _sandboxOverride = Profiles.CurrentProfileData.lastSandBoxOverrideData ?? sandboxGlobalConfig.defaults;

            _faction = Profiles.CurrentProfileData.sandboxFilterFaction;
            _enemyDensity = Profiles.CurrentProfileData.sandboxFilterEnemyDensity;
            _sizeRanges = Profiles.CurrentProfileData.sandboxFilterSizeRanges;

            // A saved size range that is no longer configured falls back to the first range.
            if (!sandboxGlobalConfig.sandboxSizeAmountRange.Any(s => s.Equals(_sizeRanges)))
            {
                _sizeRanges = sandboxGlobalConfig.sandboxSizeAmountRange[0];
            }

            // A saved faction that no available enemy army uses falls back to All.
            if (Profiles.CurrentProfileData.sandboxFilterFaction != UnitFaction.All &&
                sandboxGlobalConfig.availableEnemyArmy.All(a => a.faction != _faction))
            {
                _faction = UnitFaction.All;
            }

            UpdateDropdowns();

            UpdateOptionsList();
            
            UpdateFieldsFromData();
            
            UpdateMapTypeList();

            // Selecting the panel lets it receive the Cancel and Submit events it handles.
            EventSystem.current.SetSelectedGameObject(gameObject);
            if (_redraw)
            {
                ContentRebuilder.RedrawGraphics(transform);
                _redraw = false;
            }
        }

        /// <summary>
        /// Closes the panel. Field values are read into the override and the profile is saved
        /// before returning to the menu.
        /// </summary>
        public void Hide()
        {
            _sandboxArmyPanel.Hide();
            UnfocusAll();
            UpdateDataFromFields();
            Profiles.SaveProfileToJson();
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
            _canvas.enabled = false;
            _menu.ShowAsInitialState(false);
            _menu.DeselectAllButtons();
        }

        /// <summary>
        /// A field shows the "zero" color only when its text is exactly "0" and it is not focused.
        /// A focused field or any other text, such as "00", uses the normal color.
        /// </summary>
        public void UpdateInputFieldColors()
        {
            _workersField.textComponent.color = _workersField.text == "0" && !_workersField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
            _foodField.textComponent.color = _foodField.text == "0" && !_foodField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
            _woodField.textComponent.color = _woodField.text == "0" && !_woodField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
            _stoneField.textComponent.color = _stoneField.text == "0" && !_stoneField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
            _ironField.textComponent.color = _ironField.text == "0" && !_ironField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
            _goldField.textComponent.color = _goldField.text == "0" && !_goldField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
            _soulsField.textComponent.color = _soulsField.text == "0" && !_soulsField.isFocused
                ? _inputFieldsNullColor
                : _inputFieldsMoreNullColor;
        }

        /// <summary>
        /// Cancel input closes the panel, which also saves the current settings.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            Hide();
        }

        public void OnSubmit(BaseEventData eventData)
        {
        }

        /// <summary>
        /// Rebuilds the layout and toggles the object off and on to restart it; the graphic redraw
        /// waits for the next Show.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
            gameObject.SetActive(false);
            gameObject.SetActive(true);
            _redraw = true;
        }

        /// <summary>
        /// Saves the current settings, builds new-game settings from the selected preset, lets the
        /// override rewrite them and starts the game.
        /// </summary>
        public void StartMission()
        {
            UnfocusAll();
            UpdateDataFromFields();
            Profiles.SaveProfileToJson();
            AudioManager.PlayUISound(UIAudioEvent.Click);

            // difficultyIndex 0 matches the difficulties[0] entry that this panel reads
            // everywhere.
            CurrentSettingsSingleton mission = new CurrentSettingsSingleton()
            {
                globalSettings = _menu.defaultSettings.сommonConfiguration.globalSettings,
                missionConfiguration = CurrentConfig,
                difficultyIndex = 0,
                isNewGame = true,
            };
            
            // The override writes into mission through ref before the game is started with it.
            _sandboxOverride.OverrideMissionConfig(ref mission, in _menu.defaultSettings.сommonConfiguration.globalSandboxConfig, World.DefaultGameObjectInjectionWorld.EntityManager, _prefabMap);
            _menu.StartNewGame(mission);
            Options.Options.Instance.currentMissionOpenState = MissionOpenState.Menu;
        }
        
        /// <summary>
        /// uiValue -1 is the rescale pass used by UpdateDataFromFields; 0, 1 and 2 mean the wood,
        /// stone or iron field was just edited. The three values together must fit _wsiCapacity.
        /// </summary>
        public void ClampInputFieldWSIValues(int uiValue)
        {
            int maxCapacity = _wsiCapacity;
            
            int woodValue = ParseInputFieldString(_woodField.text);
            int stoneValue = ParseInputFieldString(_stoneField.text);
            int ironValue = ParseInputFieldString(_ironField.text);
            
            int updatingSum = woodValue + stoneValue + ironValue;
            // Rescaling happens only when capacity shrank and the sum no longer fits; the sum then
            // exceeds a non-negative capacity, so the divisions below never divide by zero.
            if (uiValue == -1 && _prevWsiCapacity > _wsiCapacity && updatingSum > _wsiCapacity)
            {
                // Each share keeps its proportion. With capacity 200 shrinking to 100 and values
                // 100/60/40, the ratios 0.5/0.3/0.2 give 50/30/20.
                float cVar1 = woodValue / (float)updatingSum;
                float cVar2 = stoneValue / (float)updatingSum;
                float cVar3 = ironValue / (float)updatingSum;

                woodValue = Mathf.Clamp((int)(_wsiCapacity * cVar1), 0, maxCapacity);
                // Each later clamp subtracts the values already fixed, so rounding cannot push the
                // total over capacity.
                stoneValue = Mathf.Clamp((int)(_wsiCapacity * cVar2), 0, maxCapacity - woodValue);
                ironValue = Mathf.Clamp((int)(_wsiCapacity * cVar3), 0, maxCapacity - woodValue - stoneValue);
            }
            
            if (uiValue == 0)
            {
                // The edited field yields to the others. With capacity 100, stone 30 and iron 20,
                // a typed wood of 80 becomes 50.
                woodValue = Mathf.Clamp(woodValue, 0, maxCapacity - stoneValue - ironValue);
            }

            if (uiValue == 1)
            {
                stoneValue = Mathf.Clamp(stoneValue, 0, maxCapacity - woodValue - ironValue);
            }

            if (uiValue == 2)
            {
                ironValue = Mathf.Clamp(ironValue, 0, maxCapacity - woodValue - stoneValue);
            }
            
            _woodField.text = woodValue.ToString();
            _stoneField.text = stoneValue.ToString();
            _ironField.text = ironValue.ToString();
        }

        /// <summary>
        /// Clamps the other fields to their limits. Text that is not a number parses to 0, so
        /// workers then become the minimum of 2.
        /// </summary>
        public void ClampInputFieldValues()
        {
            _workersField.text = Mathf.Clamp(ParseInputFieldString(_workersField.text), 2, _peopleCapacity).ToString();
            _foodField.text = Mathf.Clamp(ParseInputFieldString(_foodField.text), 0, _foodCapacity).ToString();
            _goldField.text = Mathf.Clamp(ParseInputFieldString(_goldField.text), 0, sandboxGlobalConfig.maxInitialGold).ToString();
            _soulsField.text = Mathf.Clamp(ParseInputFieldString(_soulsField.text), 0, sandboxGlobalConfig.maxInitialSoulCrystals).ToString();
        }

        /// <summary>
        /// Order matters: capacities are recomputed first, the fields are clamped to them, and only
        /// then is a new override built from the clamped text.
        /// </summary>
        public void UpdateDataFromFields()
        {
            UpdateLimitsData();
            ClampInputFieldValues();
            ClampInputFieldWSIValues(-1);

            DifficultyConfiguration diffConfig = CurrentConfig.difficulties[0];
            
            // Replaces the override entirely, so the army and spawn radius set elsewhere are
            // filled back in by UpdateUnitDataFromItems right after.
            _sandboxOverride = new SandboxOverride()
            {
                initialArmySpawnPoint = diffConfig.optionalSandboxConfig.initialArmySpawnPoint,
                enemyCamps = _enemiesCampOption.value == 0,
                biomeDefinitionId = sandboxGlobalConfig.biomes[_biomeIdOption.value].biomeDefinitionId,
                initialResources = new SandboxInitialResources()
                {
                    initialPeople = ParseInputFieldString(_workersField.text),
                    food = ParseInputFieldString(_foodField.text),
                    wood = ParseInputFieldString(_woodField.text),
                    stone = ParseInputFieldString(_stoneField.text),
                    iron = ParseInputFieldString(_ironField.text),
                    money = ParseInputFieldString(_goldField.text),
                    souls = ParseInputFieldString(_soulsField.text),
                },
                resourceSources = new SandboxResourceSources()
                {
                    berryBushes = diffConfig.optionalSandboxConfig.berryBushes.FromIndex(_berryBushesOption.value),
                    fish = diffConfig.optionalSandboxConfig.fish.FromIndex(_fishOption.value),
                    hardForest = diffConfig.optionalSandboxConfig.hardForest.FromIndex(_treesOption.value),
                    lightForest = diffConfig.optionalSandboxConfig.lightForest.FromIndex(_treesOption.value),
                    stoneSmall = diffConfig.optionalSandboxConfig.stoneSmall.FromIndex(_stoneOption.value),
                    stoneBig = diffConfig.optionalSandboxConfig.stoneBig.FromIndex(_stoneOption.value),
                    ironSmall = diffConfig.optionalSandboxConfig.ironSmall.FromIndex(_ironOption.value),
                    ironBig = diffConfig.optionalSandboxConfig.ironBig.FromIndex(_ironOption.value),
                    infiniteIron = _infiniteOreOption.value == 0,
                    infiniteStone = _infiniteOreOption.value == 0,
                    infiniteSouls = _soulSources.value == 0,
                },
                cheats = GetCheatsDataFromFields()
            };
            
            // Restores the army rows into the freshly built override; without this call the
            // starting army would be lost.
            UpdateUnitDataFromItems();

            // Stores the settings in the profile; the caller decides when to save it to disk.
            Profiles.CurrentProfileData.lastSandBoxOverrideData = _sandboxOverride;
            Profiles.CurrentProfileData.lastSandBoxPresetId = _presetIndex;

            // The EventSystem refuses a selection change while it is already changing selection,
            // so this call happens only outside that case.
            if (!EventSystem.current.alreadySelecting)
            {
                EventSystem.current.SetSelectedGameObject(gameObject);
            }

            UpdateView();
        }

        /// <summary>
        /// Snapshot of every cheat toggle, mapped one to one onto SandboxCheats fields.
        /// </summary>
        SandboxCheats GetCheatsDataFromFields() => new()
        {
            removeFogOfWar = _fogToggle.isOn,
            immediateConstruction = _instantBuildToggle.isOn,
            immediateTrain = _instantHiringToggle.isOn,
            freeConstructionAndTrain = _freeBuildToggle.isOn, 
            disableConstructionRequirements = _prerequisitesToggle.isOn, 
            freeSpells = _freeSpellsToggle.isOn, 
            addResourcesPanel = _resourcesToggle.isOn, 
            removeHunger = _famineToggle.isOn, 
            removeDisease = _diseaseToggle.isOn, 
            tier1ResearchesFinished = _researches1Toggle.isOn, 
            tier2ResearchesFinished = _researches2Toggle.isOn, 
            tier3ResearchesFinished = _researches3Toggle.isOn, 
        };
        
        /// <summary>
        /// Always removes the first row until the list is empty. Each removal destroys the row and
        /// recomputes the totals.
        /// </summary>
        public void RemoveAllUnits()
        {
            while (_unitItems.Count > 0)
            {
                RemoveUnitWithId(_unitItems[0].prefabId);
            }
        }

        public void RemoveAllUnitsButton()
        {
            RemoveAllUnits();
            UpdateUnitDataFromItems();
            
            AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
        }

        /// <summary>
        /// Rebuilds the army array from the rows and updates the totals, the spawn radius and the
        /// button states.
        /// </summary>
        public void UpdateUnitDataFromItems()
        {
            _sandboxOverride.initialArmy = _unitItems.Select(i => new SandboxInitialArmyItem()
            {
                count = i.Count,
                prefabId = i.prefabId
            }).ToArray();

            int totalCount = _unitItems.Sum(i => i.Count);

            // Strict thresholds pick the radius. With small count 10 and medium count 30, a total
            // of 9 gives small, 10 to 29 give medium, and 30 or more give big.
            _sandboxOverride.initialArmySpawnRadius = totalCount < sandboxGlobalConfig.initialArmySpawnRadiusSmallCount
                ? sandboxGlobalConfig.initialArmySpawnRadiusSmall
                : totalCount < sandboxGlobalConfig.initialArmySpawnRadiusMediumCount
                    ? sandboxGlobalConfig.initialArmySpawnRadiusMedium
                    : sandboxGlobalConfig.initialArmySpawnRadiusBig;
            _totalUnitsCount.text = $"{totalCount}/{sandboxGlobalConfig.maxInitialArmyCount}";
            _totalUnitsCount.color = totalCount >= sandboxGlobalConfig.maxInitialArmyCount ? _redTextColor : _normalTextColor;
            // Adding is blocked once the total reaches the maximum; removing all needs at least
            // one row.
            _unitItemAddButton.interactable = totalCount < sandboxGlobalConfig.maxInitialArmyCount;
            _removeAllButton.interactable = _unitItems.Count > 0;
        }

        /// <summary>
        /// Opens the army picker with the ids already in use. The picker reselects this panel when
        /// it closes and hands new ids to TryCreateGroupOfUnitItems.
        /// </summary>
        public void AddUnit()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _sandboxArmyPanel.Show(() => EventSystem.current.SetSelectedGameObject(gameObject),
                _unitItems.Select(i => i.prefabId).ToArray(),
                TryCreateGroupOfUnitItems);
        }

        /// <summary>
        /// First throws if no row has this id. The row is cleared before its GameObject is
        /// destroyed, then the totals are recomputed.
        /// </summary>
        public void RemoveUnitWithId(int id)
        {
            var item = _unitItems.First(i => i.prefabId == id);
            _unitItems.Remove(item);
            item.Clear();
            Destroy(item.gameObject);
            UpdateUnitDataFromItems();
        }

        /// <summary>
        /// The room left for one row is the maximum minus every other row's count. With a max of 50
        /// and other rows totalling 30, this row may hold up to 20.
        /// </summary>
        public int GetUnitItemMaxCount(int id)
        {
            var item = _unitItems.First(i => i.prefabId == id);
            int totalCount = _unitItems.ToArray().Where(i => i != item).Sum(i => i.Count);
            return sandboxGlobalConfig.maxInitialArmyCount - totalCount;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            UnfocusAll();
        }

        /// <summary>
        /// size indexes sandboxSizeAmountRange, so the size dropdown order must match that array.
        /// </summary>
        public void SortBySize(int size)
        {
            _sizeRanges = sandboxGlobalConfig.sandboxSizeAmountRange[size];
            
            UpdateMapTypeList();
        }
        
        public void SortBySize(MapSize size)
        {
            SortBySize((int) size);
        }
        public void SortByFaction(int faction)
        {
            SortByFaction((UnitFaction) faction);
        }
        public void SortByFaction(UnitFaction faction)
        {
            _faction = faction;

            UpdateMapTypeList();
        }
        
        public void SortByEnemyDensity(EnemyDensity enemyDensity)
        {
            _enemyDensity = enemyDensity;

            UpdateMapTypeList();
        }
        public void SortByEnemyDensity(int enemyDensity)
        {
            SortByEnemyDensity((EnemyDensity)enemyDensity);
        }

        /// <summary>
        /// Returns min only when parsing fails; this is not a clamp. "abc" and "" give 0, while
        /// "-5" gives -5.
        /// </summary>
        public static int ParseInputFieldString(string s,int min = 0)
        {
            return int.TryParse(s, out var number) ? number : min;
        }

        /// <summary>
        /// Rebuilds the map toggles for the presets passing the size, faction and density filters,
        /// then saves the filters to the profile.
        /// </summary>
        void UpdateMapTypeList()
        {
            foreach (SandboxToggle button in _mapTypesButtons)
            {
                // Detaching from the group before destroying keeps the group from holding toggles
                // that are being removed.
                button.group = null;
                Destroy(button.gameObject);
            }
            _mapTypesButtons.Clear();

            MissionConfiguration[] arr = sandboxGlobalConfig.presets;
            List<MissionConfiguration> arrList = sandboxGlobalConfig.presets.ToList();

            // A preset passes when its size is in range. Its faction must be All, its main
            // faction, or listed in a non-empty additionalFactions. Its density must be Undefined
            // or equal to the filter.
            MissionConfiguration[] presets = arr.Where(p =>
                    p.difficulties[0].mapGenerator.data.common.playableMapSize > _sizeRanges.x&&
                    p.difficulties[0].mapGenerator.data.common.playableMapSize <= _sizeRanges.y && 
                    (_faction == UnitFaction.All || p.difficulties[0].infoForPlayerConfig.faction == _faction || p.difficulties[0].infoForPlayerConfig.additionalFactions is {Length: > 0} &&
                        p.difficulties[0].infoForPlayerConfig.additionalFactions.Contains(_faction)) &&
                    (_enemyDensity == EnemyDensity.Undefined ||
                        p.difficulties[0].infoForPlayerConfig.enemyDensity == _enemyDensity))
                .ToArray();

            // Switch-off is allowed while building so every new toggle can start off; it is then
            // disallowed so one map stays chosen.
            _mapToggleGroup.allowSwitchOff = true;

            for (int i = 0; i < presets.Length; i++)
            {
                MissionConfiguration preset = presets[i];
                // The index in the full array, so _presetIndex stays valid whatever the filters
                // hide.
                int presetIndex = arrList.IndexOf(preset);
                DifficultyConfiguration difficulty = preset.difficulties[0];
                
                SandboxToggle toggle = Object.Instantiate(_mapTypeTogglePrefab, _mapTypeGrid);
                Sprite sprite = sandboxGlobalConfig.factionIcons[(int) difficulty.infoForPlayerConfig.faction];
                // Hovering previews a preset and leaving restores the current one. Choosing a
                // preset switches to it and re-reads the fields, which reclamps the values to the
                // new preset's capacities.
                toggle.Init(sprite, 
                    LocalizationStrings.GetMissionsString(preset.missionTitle),
                    () =>
                    {
                        ShowMissionTypeInfo(preset);
                    },
                    () =>
                    {
                        ShowMissionTypeInfo(CurrentConfig);
                    },
                    _ =>
                    {
                        _presetIndex = presetIndex;
                        UpdateDataFromFields();
                    });
                _mapTypesButtons.Add(toggle);
                toggle.group = _mapToggleGroup;
                // Marks the current preset if it is still visible after filtering.
                toggle.SetIsOnWithoutNotify(presetIndex == _presetIndex);
                toggle.SetSelected(presetIndex == _presetIndex);
            }
            _mapToggleGroup.allowSwitchOff = false;

            Profiles.CurrentProfileData.sandboxFilterFaction = _faction;
            Profiles.CurrentProfileData.sandboxFilterEnemyDensity = _enemyDensity;
            Profiles.CurrentProfileData.sandboxFilterSizeRanges = _sizeRanges;
            Profiles.SaveProfileToJson();
        }

        /// <summary>
        /// Fills the info area from a preset's first difficulty. It is also used as a hover
        /// preview, so it does not change _presetIndex.
        /// </summary>
        void ShowMissionTypeInfo(MissionConfiguration config)
        {
            DifficultyConfiguration mainDifficulty = config.difficulties[0];
            var junpJump = mainDifficulty.infoForPlayerConfig;
            for (int i = 0; i < _enemyIcons.Length; i++)
            {
                // A slot is shown when the preset has an icon for it. A tooltip is set only when
                // both the names and the descriptions arrays reach that slot.
                bool active = junpJump != null && i < junpJump.enemyIcons.Length;
                bool tooltip = junpJump != null && junpJump.enemyNames != null && junpJump.enemyDescriptions != null && i < junpJump.enemyNames.Length &&
                               i < junpJump.enemyDescriptions.Length;
                _enemyIcons[i].gameObject.SetActive(active);
                if (active)
                    _enemyIcons[i].sprite = junpJump.enemyIcons[i];
                if (tooltip)
                    _enemyIcons[i].gameObject.GetComponent<HintableElement>().data = new()
                    {
                        Tittle = LocalizationStrings.GetUnitsString(junpJump.enemyNames[i]),
                        Description = LocalizationStrings.GetUnitsString(junpJump.enemyDescriptions[i]),
                    };
            }
            
            // Maps are square, so one size value gives "N x N".
            _mapSize.text = mainDifficulty.mapGenerator.data.common.playableMapSize + "x" + mainDifficulty.mapGenerator.data.common.playableMapSize;
            _mapDescription.text = LocalizationStrings.GetMissionsString(config.missionDescription);
            _mapTittle.text = LocalizationStrings.GetMissionsString(config.missionTitle);

            switch (mainDifficulty.infoForPlayerConfig.enemyDensity)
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
            }
            // The density sprite is indexed by the enum value, so _densitySprites needs one entry
            // per EnemyDensity value in enum order.
            _densityImage.sprite = _densitySprites[(int) mainDifficulty.infoForPlayerConfig.enemyDensity];
        }

        /// <summary>
        /// Sets the three filter dropdowns to the current filter state.
        /// </summary>
        void UpdateDropdowns()
        {
            int factionIndex = 0;
            if (_faction != UnitFaction.All)
            {
                for (int i = 0; i < sandboxGlobalConfig.availableEnemyArmy.Length; i++)
                {
                    SandboxUnitsGroupDefinition enemyArmyDefinition = sandboxGlobalConfig.availableEnemyArmy[i];
                    if (_faction == enemyArmyDefinition.faction)
                    {
                        // The +1 skips the "All" button that Start puts at index 0.
                        factionIndex = i+1;
                        break;
                    }
                }
            }
            
            _factionDropDown.SelectOption(factionIndex, true);

            // A range not found in the config falls back to the first range.
            var sizeOption = sandboxGlobalConfig.sandboxSizeAmountRange.Any(s => s.Equals(_sizeRanges)) ? sandboxGlobalConfig.sandboxSizeAmountRange.First(s => s.Equals(_sizeRanges)) : sandboxGlobalConfig.sandboxSizeAmountRange[0];
            _sizeDropDown.SelectOption(sandboxGlobalConfig.sandboxSizeAmountRange.ToList().IndexOf(sizeOption), true);

            // The density dropdown order is expected to follow the EnemyDensity values.
            _densityDropDown.SelectOption((int) _enemyDensity, true);
        }
    }
}
