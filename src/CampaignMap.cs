/*
 * Runs the campaign map screen of the main menu. Init spawns the map prefab under the container
 * and collects every MapToMissionWay flag. Open then shows, hides or disables each flag based on
 * the current profile's completed, disabled and hidden mission ids and on the missions tree.
 * OpenMissionDetails fills the details panel and wires one button per difficulty to
 * SelectDifficulty, which calls StartCampaignGame. That method either plays a start cutscene in an
 * additively loaded scene and reopens the map, or builds settings and hands them to the main menu
 * to start a new game, with _chosenMissionIndex and _seedOverride carrying the choice between
 * these calls.
 */
using System.Collections.Generic;
using System.Linq;
using Audio;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using FMODUnity;
using Options;
using ScriptableObjectDefinitions;
using UI;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using static UI.Profiles;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


    public class CampaignMap : MonoBehaviour, ICancelHandler
    {
        [SerializeField] private GameObject missionDetails;
        [SerializeField] private GameObject missionDetailsHardDivider;
        [SerializeField] private GameObject missionDifficulty;
        [SerializeField] private GameObject missionContinue;
        [SerializeField] private TMPro.TMP_InputField seedField;
        [SerializeField] private TMPro.TMP_Text missionTittle;
        [SerializeField] private TMPro.TMP_Text missionDescription;
        /// <summary>
        /// Holds a mission id, not a list index: OpenMissionDetails stores the id it was given, and
        /// SelectDifficulty and StartCampaignGame look the mission up by that id.
        /// </summary>
        [SerializeField] private int _chosenMissionIndex;
        [SerializeField] private MainMenu _mainMenu;
        /// <summary>
        /// Seed typed into seedField. Only a value above zero is written to the map generator as an
        /// override, and zero or less means no override. It is reset to zero whenever the map or
        /// the details panel opens or closes.
        /// </summary>
        [SerializeField] private int _seedOverride;
        [SerializeField] private ConfirmWindow _confirmWindow;
        [SerializeField] private Transform _mapContainer;
        [SerializeField] private GameObject closeButton;
        [SerializeField] private GameObject saveLoadProfileButtons;
        [SerializeField] private SavedGames _profileSavedGames;
        [SerializeField] private GameObject _conditionText;
        [SerializeField] private GameObject _conditionList;
        [SerializeField] private GameObject _coldCondition;
        [SerializeField] private GameObject _droughtCondition;
        [SerializeField] private GameObject _ritualCondition;
        
        public EventReference flagSound;

        /// <summary>
        /// Filled once in Init with every MapToMissionWay in the scene, inactive ones included, so
        /// Open can restyle each flag.
        /// </summary>
        private List<MapToMissionWay> _missionFlags;

        /// <summary>
        /// Set through BlockClose. While it is true, Close returns at once and the close button
        /// stays hidden.
        /// </summary>
        private bool _closingBlocked;
        private int _counter;

        public bool Active => gameObject.activeSelf;

        public void Init(MainMenu mainMenu)
        {
            _mainMenu = mainMenu;
            // Clears any seed and hides the three details panels so the map starts with no mission
            // chosen.
            _seedOverride = 0;
            seedField.text = "";
            missionDetails.SetActive(false);
            missionContinue.SetActive(false);
            missionDifficulty.SetActive(false);
            // The map prefab is spawned before FindObjectsOfType so that flags inside it are
            // included in the search.
            Instantiate(_mainMenu.defaultSettings.сommonConfiguration.campaignMissionsTree.menuMapPrefab,
                _mapContainer);            
            _missionFlags = FindObjectsOfType<MapToMissionWay>(true).ToList();
            _profileSavedGames.Init(_mainMenu.defaultSettings.сommonConfiguration, _mainMenu);
        }

        public void SetAllFlagActive()
        {
        }


        public void Open(bool dontTutorial = false)
        {
            _counter = 0;
            gameObject.SetActive(true);
            var currentCompletedMissions = CurrentProfileData.completedMissionIds;
            var currentDisabledMissions = CurrentProfileData.disabledMissionIds;
            var currentHiddenMissions = CurrentProfileData.hiddenMissionIds;
            var missionsTree = _mainMenu.defaultSettings.сommonConfiguration.campaignMissionsTree;

            // completedBranch supplies the availableItems and completedItems used below to decide
            // whether a flag lies on the player's current path.
            var completedBranch =
                missionsTree.CompletedBranch(currentCompletedMissions.ToList(), currentDisabledMissions.ToList());

            // Unlocks the DNO_SHIP_BUILT achievement when the store integration is ready, it is
            // not yet unlocked and the completed list contains either of two specific mission ids.
            // The loop stops at the first match.
            if (currentCompletedMissions != null && StoreAPI.IntegrationEnabledAndReady &&
                !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SHIP_BUILT"))
            {
                for (int index = 0; index < currentCompletedMissions.Count; index++)
                {
                    var i = currentCompletedMissions[index];
                    if (i != -597802395 && i != -900579389)
                        continue;
                    StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SHIP_BUILT");
                    break;
                }
            }

            foreach (var way in _missionFlags)
            {
                var currentItem = missionsTree.GetItemById(way.MissionId);
                // Each flag is initialised even when its id is missing from the tree. It is then
                // logged and skipped before any show or hide call.
                way.Init(this, completedBranch, currentItem);

                if (currentItem == null)
                {
                    Debug.LogError($"invalid mission id [{way.MissionId}] on flag or mission tree");
                    continue;
                }

                // previousDisabled marks a mission whose sibling path was already taken. It
                // applies to a mission that is not completed, not disabled, not afterBranchChange
                // and has a parent. The code finds the first other next mission of its first
                // parent that is not afterBranchChange. Example: parent P leads to A and B; if B
                // is completed and A is not, A's flag is hidden. Only that first sibling is
                // checked.
                var previousDisabled = false;
                if (!currentCompletedMissions.Contains(currentItem.id)
                    && !currentDisabledMissions.Contains(currentItem.id)
                    && !currentItem.afterBranchChange
                    && currentItem.previousMissionIds.Count > 0
                    && missionsTree.GetItemById(currentItem.previousMissionIds[0]).nextMissionsIds.Any(id =>
                        id != currentItem.id && !missionsTree.GetItemById(id).afterBranchChange))
                {
                    var siblingId = missionsTree.GetItemById(currentItem.previousMissionIds[0]).nextMissionsIds.FirstOrDefault(id =>
                        id != currentItem.id && !missionsTree.GetItemById(id).afterBranchChange);

                    previousDisabled = currentCompletedMissions.Contains(siblingId);
                }

                // True when the item is either available or already completed on the branch
                // returned by CompletedBranch.
                var inBranch = completedBranch.availableItems.Contains(currentItem) ||
                               completedBranch.completedItems.Contains(currentItem);

                // The first matching case wins, in this order: a taken sibling path hides the
                // flag; then hidden ids; disabled ids on the branch; completed ids; the root; any
                // other mission with a parent on the branch. Everything else is hidden.
                if (previousDisabled)
                {
                    way.Hide(false);
                }
                else if (currentHiddenMissions.Contains(way.MissionId))
                {
                    // Hide is told whether the hidden mission was also completed.
                    way.Hide(currentCompletedMissions.Contains(way.MissionId));
                }
                else if (currentDisabledMissions.Contains(way.MissionId) && inBranch)
                {
                    // Missions with id 0 or 1 get the cannot-return text, and every other disabled
                    // mission gets the other-path text. The local function captures that text, so
                    // clicking the disabled flag shows it in a one-button confirm window.
                    var missionInfo =
                        way.MissionId == 0 || way.MissionId  == 1
                            ? LocalizationStrings.GetUIString("confirm_cant_return_mission_text")
                            : LocalizationStrings.GetUIString("confirm_other_path_text");

                    void EmergencyMission()
                    {
                        _confirmWindow.ShowOneButton(LocalizationStrings.GetUIString("confirm_cant_return_mission_tittle"),
                            missionInfo, null);
                    }

                    way.ShowImmediate(MapToMissionWay.FlagType.Disable, EmergencyMission);
                }
                else if (currentCompletedMissions.Contains(way.MissionId))
                {
                    way.ShowImmediate(MapToMissionWay.FlagType.Completed);
                }
                else if (currentItem.id == missionsTree.rootId)
                {
                    way.ShowImmediate(MapToMissionWay.FlagType.Active);
                }
                else if (currentItem.previousMissionIds.Count > 0 && inBranch)
                {
                    var state =
                        CurrentProfileData.disabledMissionIds.Contains(way.MissionId)
                            ? MapToMissionWay.FlagType.Disable
                            : MapToMissionWay.FlagType.Active;
                    // After a campaign win or a branch change the flag plays its Show transition
                    // instead of switching at once. The state is reset to Default once all flags
                    // are done, so this happens only on the first Open after such an event.
                    var menuOpenState = Options.Options.Instance.currentMenuOpenState;
                    if (menuOpenState == MenuOpenState.CampaignWin ||
                        menuOpenState == MenuOpenState.ChangedBranch)

                    {
                        way.Show();
                    }
                    else
                    {
                        way.ShowImmediate(state);
                    }
                }
                else
                {
                    way.Hide(false);
                }
            }
            

            Options.Options.Instance.currentMenuOpenState = MenuOpenState.Default;
            // Selecting the map object lets it receive OnCancel from the event system.
            EventSystem.current.SetSelectedGameObject(gameObject);
            ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
        }

        public void Close()
        {
            if (_closingBlocked)
                return;
            AudioManager.PlayUISound(UIAudioEvent.DisabledClick);
            gameObject.SetActive(false);
            // Returns the main menu to its initial view, then clears the seed and the details
            // panel. CloseMissionDetails plays its own close sound after the disabled-click sound.
            _mainMenu.ShowAsInitialState(true);
            _seedOverride = 0;
            seedField.text = "";
            CloseMissionDetails();
        }

        

        public void CloseMissionDetails()
        {
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);

            missionDetails.SetActive(false);
            missionContinue.SetActive(false);
            missionDifficulty.SetActive(false);
            _seedOverride = 0;
            seedField.text = "";
        }

        public void OpenMissionDetails(int missionId)
        {
            _seedOverride = 0;
            seedField.text = "";

            AudioManager.PlayUISound(UIAudioEvent.Click);
            // When the id has no config, the method logs an error and returns, leaving the panel
            // as it was apart from the cleared seed.
            var mission = _mainMenu.defaultSettings.сommonConfiguration.campaignMissionsTree.GetConfigById(missionId);
            if (mission == null)
            {
                Debug.LogError($"has no config with id: {missionId}");
                return;
            }

            _chosenMissionIndex = missionId;

            missionTittle.text = LocalizationStrings.GetMissionsString(mission.missionTitle);

            missionDescription.text = LocalizationStrings.GetMissionsString(mission.missionDescription);

            var childButtons = missionDifficulty.GetComponentsInChildren<Button>(true);
            var difficulties = mission.difficulties.ToList();
            var orders = mission.orderOfDifficulties;

            // orderOfDifficulties reorders the displayed difficulties only when its length matches
            // the difficulty count. For example, orders {2,0,1} shows difficulty 2 first.
            // Otherwise the config order is kept.
            if (orders.Length == difficulties.Count)
            {
                for (int i = 0; i < difficulties.Count; i++)
                {
                    difficulties[i] = mission.difficulties[orders[i]];
                }
            }
            
            // Buttons beyond the number of difficulties are hidden. Listeners are replaced on each
            // open so repeated opens do not stack calls.
            for (var index = 0; index < childButtons.Length; index++)
            {
                var button = childButtons[index];
                if (difficulties.Count <= index)
                {
                    button.gameObject.SetActive(false);
                    continue;
                }

                button.gameObject.SetActive(true);

                button.GetComponentInChildren<TMPro.TMP_Text>(true).text = LocalizationStrings.GetMissionsString( difficulties[index].difficultyName);
                button.onClick.RemoveAllListeners();
                // i maps the displayed position back to the index in mission.difficulties, so with
                // orders {2,0,1} the first button passes 2 to SelectDifficulty. A fresh local per
                // iteration gives each closure its own value.
                var i = mission.difficulties.ToList().IndexOf(difficulties[index]);
                button.onClick.AddListener(() => { SelectDifficulty(i); });
            }

            missionContinue.SetActive(false);
            missionDifficulty.SetActive(true);
            // The hard divider shows only with three or more difficulties.
            missionDetailsHardDivider.SetActive(difficulties.Count >= 3);
            foreach (var button in missionDetails.GetComponentsInChildren<MainMenuButton>())
            {
                button.Deselect();
            }

            // All condition markers are reset first. Then only the disasters in the first
            // displayed difficulty's optional config turn theirs on, and None or unlisted types
            // show nothing.
            _coldCondition.SetActive(false);
            _droughtCondition.SetActive(false);
            _ritualCondition.SetActive(false);
            _conditionText.SetActive(false);
            _conditionList.SetActive(false);
            
            if (difficulties.First().optionalDisastersConfig != null)
            {
                var disasters = difficulties.First().optionalDisastersConfig;

                _conditionText.SetActive(true);
                _conditionList.SetActive(true);
                
                foreach (var disaster in disasters.disasters)
                {
                    switch (disaster.type)
                    {
                        case DisasterType.None:
                            continue;
                        case DisasterType.DeadlyCold:
                            _coldCondition.SetActive(true);
                            continue;
                        case DisasterType.DroughtAndPestilence:
                            _droughtCondition.SetActive(true);
                            continue;
                        case DisasterType.SarangaRituals:
                            _ritualCondition.SetActive(true);
                            continue;
                    }
                }
            }
            
            missionDetails.SetActive(true);
            // The layout is rebuilt after the panel is activated so its size reflects the text and
            // buttons just set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(missionDetails.GetComponent<RectTransform>());
            ContentRebuilder.RebuildContent(missionDetails.GetComponent<RectTransform>());
        }

        public void SelectDifficulty(int difficultyIndex)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            var mission = _mainMenu.defaultSettings.сommonConfiguration.campaignMissionsTree.GetConfigById(_chosenMissionIndex);
            // Indices past the mission's difficulty count are ignored without starting anything.
            if (mission.difficulties.Length <= difficultyIndex)
                return;
            StartCampaignGame(difficultyIndex);
        }

        public void StartCampaignGame(int difficultyIndex)
        {
            // The difficulty index here refers to mission.difficulties in config order, as passed
            // by the button closures, not to the displayed order.
            var item = _mainMenu.defaultSettings.сommonConfiguration.campaignMissionsTree.GetItemById(_chosenMissionIndex);
            var mission = item.config;
            var difficultySettings = mission.difficulties[difficultyIndex];
            AudioManager.SetMusicVolume(0f, 2f);
            // A cutscene-only mission that has cutscenes never starts a game. Build index 6 is
            // loaded additively and the timeline asset loads asynchronously. When the cutscene
            // ends, the scene is unloaded and audio restored. The mission is marked completed
            // once, with the menu state set to CampaignWin. Finally the asset is released and the
            // map reopened so the new flag states appear.
            if (mission.onlyCutscene && difficultySettings.HasCutScenes)
            {
                SceneManager.LoadScene(6, LoadSceneMode.Additive);
                missionDetails.SetActive(false);
                missionContinue.SetActive(false);
                missionDifficulty.SetActive(false);
                difficultySettings.cutScenesConfig.startScene.timelineAssetReference
                    .LoadAssetAsync<UnityEngine.Timeline.TimelineAsset>()
                    .Completed += _ =>
                {
                    CutScene.CreateShowTask(difficultySettings.cutScenesConfig.startScene, () =>
                    {
                        SceneManager.UnloadSceneAsync(6);
                        AudioManager.SetVolumeToGameStateSettings();

                        if (!CurrentProfileData.completedMissionIds.Contains(mission.missionId))
                        {
                            Options.Options.Instance.currentMenuOpenState = MenuOpenState.CampaignWin;
                            CurrentProfileData.completedMissionIds.Add(mission.missionId);
                            SaveProfileToJson();
                        }

                        difficultySettings.cutScenesConfig.startScene.timelineAssetReference.ReleaseAsset();
                        Open();
                    });
                };
            }
            else
            {
                // The override is always written, zero when no seed was typed, so a seed from an
                // earlier start does not remain in the generator data.
                if (_seedOverride > 0)
                {
                    difficultySettings.mapGenerator.data.seedOverride = _seedOverride;
                }
                else
                {
                    difficultySettings.mapGenerator.data.seedOverride = 0;
                }

                CurrentSettingsSingleton settings = new CurrentSettingsSingleton
                {
                    globalSettings = _mainMenu.defaultSettings.сommonConfiguration.globalSettings,
                    missionConfiguration = mission,
                    difficultyIndex = difficultyIndex,
                    isNewGame = true
                };
                _mainMenu.StartNewGame(settings);
                Options.Options.Instance.currentMissionOpenState = MissionOpenState.Menu;
            }

            // Runs on both paths. On the cutscene path it runs before the cutscene ends, and the
            // completion is saved again in the callback.
            SaveProfileToJson();
        }

        public void OnCustomSeedChange()
        {
            // Empty text clears the override. Any parsed value of zero or less is treated by
            // StartCampaignGame as no override.
            if (seedField.text.Length > 0)
            {
                _seedOverride = int.Parse(seedField.text);
            }
            else
            {
                _seedOverride = 0;
            }
        }

        public void OnCancel(BaseEventData eventData)
        {
            // Cancel first closes only the open details panel, and a second cancel closes the
            // whole map.
            if (missionDetails.activeSelf)
            {
                CloseMissionDetails();
            }
            else
            {
                Close();
            }
        }

        public void BlockClose(bool value)
        {
            _closingBlocked = value;
            closeButton.SetActive(!value);
        }
        
        public void OpenProfileSave()
        {
            _profileSavedGames.OpenProfileSaves(true);
        }

        public void OpenProfileLoad()
        {
            _profileSavedGames.OpenProfileSaves(false);
        }
    }
