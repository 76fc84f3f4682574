/*
 * Drives the main menu's profile screens: a list panel filled with one item per folder under the
 * persistent-data profile directory, and a new-profile panel with a name field. Selecting,
 * creating and deleting profiles all go through the static Profiles API. Afterwards the list is
 * rebuilt and the main menu is told to refresh. Init must run first, because it caches the shared
 * configuration that UpdateList reads for item colors. ProfileData holds a profile's serializable
 * progress and offers deep Clone methods. ProfileSaveHeader pairs a mission and difficulty with
 * the current profile's mission lists.
 */
using System;
using Components.SingletonComponents;
using DataProcessors;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Audio;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utility;
using Systems.GameStateSystems;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using TMPro;
using EnumsStorage = Utility.EnumsStorage;

namespace UI
{    
    /// <summary>
    /// Submit and Cancel events reach this component only while it is the EventSystem's selected
    /// object, which is why several methods move the selection back to this game object.
    /// </summary>
    public class ProfileManager : MonoBehaviour, ICancelHandler, ISubmitHandler
    {        
        [SerializeField]
        private Canvas _profilesListPanel;
        [SerializeField]
        private Canvas _newProfilePanel;
        [SerializeField]
        private TMP_InputField _profileNameInputField;
        [SerializeField]
        private ProfileItem _profileItemPrefab;
        [SerializeField]
        private List<ProfileItem> _profileItems;
        [SerializeField]
        private ConfirmWindow _confirmWindow;
        [SerializeField]
        private Button _createProfileButton;
        [SerializeField] 
        private MainMenu _mainMenu;
        [SerializeField]
        private Transform _listParent;
        [SerializeField]
        private GameObject _chickenLoader;
        
        /// <summary>
        /// Static, so it is shared by every ProfileManager; it is set in Init and read by
        /// UpdateList for the item color set.
        /// </summary>
        private static CommonConfigurationDefinition _commonConfiguration;

        /// <summary>
        /// True while either panel's canvas is enabled.
        /// </summary>
        public bool Active
        {
            get { return _profilesListPanel.enabled || _newProfilePanel.enabled; }
        }

        public void Init()
        {
            // The current profile is validated and the configuration cached before UpdateList,
            // because each list item is initialised with a color set taken from that
            // configuration.
            Profiles.ValidateCurrentProfile();
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            _commonConfiguration = entityManager.GetComponentData<DefaultSettingsSingleton>(ManualQueryCache.GetOrCacheQuery(entityManager, new ComponentType[] { typeof(DefaultSettingsSingleton) }).GetSingletonEntity()).сommonConfiguration;
            UpdateList();
            // When editing ends while the new-profile panel is open, selection returns to this
            // object so Cancel and Submit navigation events reach its handlers again.
            _profileNameInputField.onEndEdit.AddListener((s) =>
            {
                if (_newProfilePanel.enabled)
                {
                    EventSystem.current.SetSelectedGameObject(gameObject);
                }
            } );
            // Submitting from the field goes through OnSubmit, so it obeys the same guard as the
            // create button.
            _profileNameInputField.onSubmit.AddListener((s) =>
            {
                OnSubmit(null);
            } );
        }

        public void UpdateList()
        {
            // Existing items are destroyed and the list is cleared first, so repeated calls do not
            // stack duplicates.
            foreach (ProfileItem item in _profileItems)
            {
                Destroy(item.gameObject);
            }
            _profileItems.Clear();
            // A missing directory is created and the method returns with an empty list, since a
            // fresh folder cannot hold any profiles.
            if (!Directory.Exists(Application.persistentDataPath + "/DNOPersistentData/"))
            {
                Directory.CreateDirectory(Application.persistentDataPath + "/DNOPersistentData/");
                return;
            }
            string[] allDirectories = Directory.GetDirectories(Application.persistentDataPath + "/DNOPersistentData/");
            foreach (string profilePath in allDirectories)
            {
                ProfileItem item = Instantiate(_profileItemPrefab, _listParent);
                // The profile name is the text after the last '/', so
                // ".../DNOPersistentData/Slot1" yields "Slot1".
                item.Init(profilePath.Substring(profilePath.LastIndexOf("/") + 1), this, _commonConfiguration.globalSettings.data.uiSettings.menuColorSet);
                // Each new item is moved to the top, so the visible order is the reverse of the
                // directory enumeration order.
                item.transform.SetSiblingIndex(0);
                _profileItems.Add(item);
            }
        }

        public void OpenProfileList()
        {
            _profilesListPanel.enabled = true;
            
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void CloseProfileList()
        {
            _profilesListPanel.enabled = false;
        }

        public void OpenNewProfilePanel()
        {
            // The panel shows with the name field selected and emptied, and OnTextChange then
            // re-checks the empty name so the create button starts in the matching state.
            EventSystem.current.SetSelectedGameObject(_profileNameInputField.gameObject);
            _newProfilePanel.enabled = true;
            ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
            _profileNameInputField.text = "";
            OnTextChange();
        }

        public void CloseNewProfilePanel()
        {
            _newProfilePanel.enabled = false;
        }

        public void OnTextChange()
        {
            // The create button is enabled only while Profiles.IsFileNameValid accepts the current
            // text.
            _createProfileButton.interactable = Profiles.IsFileNameValid(_profileNameInputField.text);
        }

        public void CreateNewProfile()
        {
            string profileName = _profileNameInputField.text;
            // Only trailing spaces and tabs are stripped, so "Slot 1 \t" becomes "Slot 1" while
            // leading whitespace stays.
            profileName = Regex.Replace(profileName, @"[ \t]+$", "");
            profileName = RemoveInvalidPathChars(profileName);
            // If nothing is left after trimming and removing invalid characters, nothing is
            // created and the panel stays open.
            if (string.IsNullOrEmpty(profileName))
                return;
            // The list is refreshed after creation so the new folder appears. The panel is then
            // closed and selection returned here before the main menu updates its profile display.
            Profiles.CreateNewProfile(profileName);
            UpdateList();
            CloseNewProfilePanel();
            EventSystem.current.SetSelectedGameObject(gameObject);
            _mainMenu.UpdateProfileState();
        }

        private string RemoveInvalidPathChars(string input)
        {
            char[] invalidChars = Path.GetInvalidPathChars();
            // Fast path that returns the input unchanged when it holds no invalid path character.
            if(!invalidChars.Any(input.Contains))
                return input;
            // Each invalid path character is removed, so a name made only of invalid characters
            // is empty after this call.
            return invalidChars.Aggregate(input, (current, chr) => current.Replace(chr.ToString(), string.Empty));
        }

        public void SelectProfile(string name)
        {
            // Names passed in get the same invalid-character removal as new names, and an empty
            // result is ignored.
            name = RemoveInvalidPathChars(name);
            if (string.IsNullOrEmpty(name))
                return;
            Profiles.SelectProfile(name, false);
            // The loader stays visible until save processing reports completion.
            _chickenLoader.SetActive(true);
            Profiles.ProcessUpdateSaves(false, () =>
            {
                // The completion work is queued through DataHub.AddMainThreadJob, so the panel and
                // menu calls run as a main-thread job whichever thread invokes the callback.
                DataHub.AddMainThreadJob(() =>
                {
                    CloseProfileList();
                    _mainMenu.ShowAsInitialState(false);
                    _mainMenu.UpdateProfileState();
                    _chickenLoader.SetActive(false);
                });
            }, null);
        }

        public void RemoveProfile(string name)
        {
            // Nothing is deleted here; the confirm window shows a localized prompt with the
            // profile name. Removal runs only in the confirm callback, and the cancel callback is
            // null.
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("confirm_delete_profile"),
            name, () =>
            {
                Profiles.RemoveProfile(name);
                UpdateList();
                _mainMenu.UpdateProfileState();
                // If no profile is selected after removal, the main menu is reset to its initial
                // state.
                if (string.IsNullOrEmpty(Profiles.ProfileName))
                {
                    _mainMenu.ShowAsInitialState(false);
                }
            }, null);
        }

        public void OnCancel(BaseEventData eventData)
        {
            // Cancel closes both panels, whichever is open, and returns the menu to its initial
            // state.
            CloseProfileList();
            CloseNewProfilePanel();
            _mainMenu.ShowAsInitialState(false);
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Creation needs both the new-profile panel open and the create button enabled, so
            // Submit on the list panel or with an invalid name does nothing.
            if (_newProfilePanel.enabled && _createProfileButton.interactable)
            {        
                CreateNewProfile();
            }
        }
    }
    
    /// <summary>
    /// Serializable record of one profile's progress, with a Clone that copies every list it clones
    /// into new storage.
    /// </summary>
    [Serializable]
    public class ProfileData
    {
        [Serializable]
        public struct CompletedMissionData
        {
            public int id;
            public List<int> difficultyIndexes;

            /// <summary>
            /// Starts with an empty difficulty list. The second constructor copies the given array
            /// into a new list.
            /// </summary>
            public CompletedMissionData(int missionId)
            {
                id = missionId;
                difficultyIndexes = new List<int>();
            }

            public CompletedMissionData(int missionId, int[] difficulties)
            {
                id = missionId;
                difficultyIndexes = new List<int>(difficulties);
            }

            /// <summary>
            /// The clone always gets its own list, so later edits to either copy do not affect the
            /// other. A null source list yields an empty list rather than null.
            /// </summary>
            public CompletedMissionData Clone()
            {
                var clone = new CompletedMissionData()
                {
                    id = id,
                    difficultyIndexes = new List<int>()  
                };
                if (difficultyIndexes != null && difficultyIndexes.Count > 0)
                {
                    clone.difficultyIndexes.AddRange(difficultyIndexes);    
                }
                return clone;
            }
        }

        [Serializable]
        public class FormationPresetData
        {
            public int presetIndex;
            public bool isAlignOn;
            public List<int> disableAlignGroups = new List<int>();
            public List<FormationGroupData> unitItemMap = new List<FormationGroupData>();

            /// <summary>
            /// Copies the integer list and clones each group entry, so the preset and its clone
            /// share no lists or group objects.
            /// </summary>
            public FormationPresetData Clone()
            {
                var clone = new FormationPresetData()
                {
                    presetIndex = presetIndex,
                    isAlignOn = isAlignOn,
                    disableAlignGroups = new List<int>(),
                    unitItemMap = new List<FormationGroupData>()
                };
                if (disableAlignGroups != null && disableAlignGroups.Count > 0)
                {
                    clone.disableAlignGroups.AddRange(disableAlignGroups);
                }
                if (unitItemMap != null && unitItemMap.Count > 0)
                {
                    clone.unitItemMap.AddRange(unitItemMap.Select(a => a.Clone()));
                }
                return clone;
            }
        }

        [Serializable]
        public class FormationGroupData
        {
            public int groupId;
            public int objectId;
            public int priority;
            
            public FormationGroupData(int groupId, int objectId, int priority)
            {
                this.groupId = groupId;
                this.objectId = objectId;
                this.priority = priority;
            }

            /// <summary>
            /// Round-trips through the implicit conversions: this object becomes a
            /// FormationGroupObject, which converts back into a new FormationGroupData with the
            /// same three values.
            /// </summary>
            public FormationGroupData Clone()
            {
                FormationGroupObject groupObject = this;
                return groupObject;
            }

            public static implicit operator FormationGroupObject(FormationGroupData o)
            {
                return new FormationGroupObject(o.groupId, o.objectId, o.priority);
            }

            public static implicit operator FormationGroupData(FormationGroupObject o)
            {
                return new FormationGroupData(o.groupId, o.objectId, o.priority);
            }
        }

        public int version;
        public List<int> completedMissionIds = new List<int>();
        public List<int> disabledMissionIds = new List<int>();
        public List<int> hiddenMissionIds = new List<int>();
        public List<int> specialValues = new List<int>();
        public List<CompletedMissionData> completedMissionsData = new List<CompletedMissionData>();
        public int currentPresetId;
        public List<FormationPresetData> formationPresets = new List<FormationPresetData>();

        /// <summary>
        /// OptionalField marks members that may be absent from data written before they existed, so
        /// deserialization can tolerate their absence.
        /// </summary>
        [OptionalField]
        public int? lastChosenMissionId;
        [OptionalField]
        public int? lastChosenMissionDifficulty;
        [OptionalField]
        public SandboxOverride? lastSandBoxOverrideData;
        [OptionalField]
        public int? lastSandBoxPresetId;
        [OptionalField]
        public bool endlessGameHasNoInfinityWaves;

        [OptionalField] 
        public int2 sandboxFilterSizeRanges;
        [OptionalField] 
        public EnumsStorage.UnitFaction sandboxFilterFaction;
        [OptionalField] 
        public EnumsStorage.EnemyDensity sandboxFilterEnemyDensity;
        
        /// <summary>
        /// The mission lists are recreated here, while formationPresets keeps its field
        /// initializer. The size filter starts at the first entry of the sandbox size range table
        /// in GameState.DefaultSettings, so that configuration is dereferenced on every
        /// construction.
        /// </summary>
        public ProfileData()
        {
            completedMissionIds = new List<int>();
            disabledMissionIds = new List<int>();
            completedMissionsData = new List<CompletedMissionData>();
            hiddenMissionIds = new List<int>();
            specialValues = new List<int>();
            endlessGameHasNoInfinityWaves = false;
            sandboxFilterSizeRanges = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.sandboxSizeAmountRange[0];
            sandboxFilterFaction = EnumsStorage.UnitFaction.All;
            sandboxFilterEnemyDensity = EnumsStorage.EnemyDensity.Undefined;
        }

        /// <summary>
        /// Lists are copied into fresh storage, and the nested data is cloned through its own Clone
        /// methods. Scalar and nullable fields are assigned directly.
        /// </summary>
        public ProfileData Clone()
        {
            var clone = new ProfileData
            {
                version = version,
                completedMissionIds =  new List<int>(),
                disabledMissionIds = new List<int>(),
                hiddenMissionIds = new List<int>(),
                specialValues = new List<int>(),
                completedMissionsData = new List<CompletedMissionData>(),
                currentPresetId = currentPresetId,
                formationPresets = new List<FormationPresetData>(),
                lastChosenMissionId = lastChosenMissionId,
                lastSandBoxOverrideData = lastSandBoxOverrideData,
                lastSandBoxPresetId = lastSandBoxPresetId,
                endlessGameHasNoInfinityWaves = endlessGameHasNoInfinityWaves,
                sandboxFilterSizeRanges = sandboxFilterSizeRanges,
                sandboxFilterFaction = sandboxFilterFaction,
                sandboxFilterEnemyDensity = sandboxFilterEnemyDensity
            };
            clone.completedMissionIds.AddRange(completedMissionIds);
            clone.disabledMissionIds.AddRange(disabledMissionIds);
            clone.hiddenMissionIds.AddRange(hiddenMissionIds);
            clone.specialValues.AddRange(specialValues);
            // Unlike the nested Clone methods, these calls read the source lists without a null
            // check, so the lists are expected to be non-null here.
            clone.completedMissionsData.AddRange(completedMissionsData.Select(a => a.Clone()));
            clone.formationPresets.AddRange(formationPresets.Select(a => a.Clone()));


            return clone;
        }
    }
    
    [Serializable]
    public struct ProfileSaveHeader
    {
        public int saveVersion;
        public int missionId;
        public int difficultyId;
        public ProfileData profileData;
        [OptionalField]
        public SpecialHeaderValue specialHeaderValue;

        /// <summary>
        /// Defaults set by the ProfileData constructor are overwritten by the object initializer.
        /// The header's profileData then holds the same four list instances as
        /// Profiles.CurrentProfileData, not copies, with version set to 4.
        /// </summary>
        public ProfileSaveHeader(int missionId, int difficultyId, int saveVersion, SpecialHeaderValue specialValue = SpecialHeaderValue.None)
        {
            this.saveVersion = saveVersion;
            this.missionId = missionId;
            this.difficultyId = difficultyId;
            this.profileData = new ProfileData()
            {
                completedMissionIds = Profiles.CurrentProfileData.completedMissionIds,
                disabledMissionIds = Profiles.CurrentProfileData.disabledMissionIds,
                hiddenMissionIds = Profiles.CurrentProfileData.hiddenMissionIds,
                specialValues = Profiles.CurrentProfileData.specialValues,
                version = 4
            };
            this.specialHeaderValue = specialValue;
        }

        /// <summary>
        /// For mission 0 in a save of version 1, the stored difficulty is one higher than the index
        /// used now, so difficultyId 2 returns 1. All other saves return difficultyId unchanged.
        /// </summary>
        public int GetValidDifficultyIndex()
        {
            if (missionId == 0 && saveVersion == 1)
            {
                return difficultyId - 1;
            }
            else
            {
                return difficultyId;
            }
        }
    }
}
