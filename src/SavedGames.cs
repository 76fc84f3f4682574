/*
 * Shows the current profile's saves as a list of item widgets and runs the save, load, delete and
 * rewrite flows from that list. There are two modes. Plain saves are extensionless files whose
 * headers name a mission. When _onlyProfileSaves is set, the list shows .dat files instead, and
 * saving writes a profile header and then opens the campaign map. Widgets are kept in _items,
 * keyed by save name, and are rebuilt by the Refresh methods. Init must run before Open, because
 * it captures the scroll area's base layout and the configuration used to build titles. Plain
 * loads and saves are only requested here, through LoadRequest and SaveRequest entities in the
 * default ECS world, and SaveProcessEndHandle adds the finished save and hides the loading
 * animation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UI.InterfacesStorage;
using UI.MainMenuScripts;
using Unity.Entities;
using ScriptableObjectDefinitions;
using Audio;
using Components.RawComponents;
using Unity.Collections;
using Utility;
using UnityEngine;
using Object = UnityEngine.Object;
using UI;
using UI.New;
using UI.HelpersStorage;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SavedGames : MonoBehaviour, ICancelHandler, ISubmitHandler, ILocalizationUpdateHandler
{
    [SerializeField] private Canvas _canvas;
    [SerializeField] private SavedGameItem _savedGameItemPrefab;
    [SerializeField] private GameObject _savesContainer;
    [SerializeField] private ConfirmWindow _confirmWindow;
    [SerializeField] private GameObject _saveEnterNameWindow;
    [SerializeField] private TMP_InputField _saveEnterNameField;
    [SerializeField] private Button _saveEnterNameButton;
    [SerializeField] private GameObject _noSavesText;
    [SerializeField] private GameObject _loadingAnimation;
    [SerializeField] private RectTransform _scrollRect;
    [SerializeField] private SavedGameItem _newSaveItem;
    /// <summary>
    /// When set, every flow works on .dat profile-header saves instead of extensionless game saves.
    /// </summary>
    [SerializeField] private bool _onlyProfileSaves;

    /// <summary>
    /// Keyed by file name for plain saves and by name without extension for .dat saves, so
    /// re-adding a save updates its widget instead of duplicating it, and RemoveGame can find it by
    /// the same name.
    /// </summary>
    private Dictionary<string, SavedGameItem> _items = new Dictionary<string, SavedGameItem>();
    
    private CommonConfigurationDefinition _commonConfiguration;

    /// <summary>
    /// Only one handler is held; it runs after every refresh and removal, and SetRefreshHandler
    /// replaces it.
    /// </summary>
    private Action _refreshHandler;

    /// <summary>
    /// True while the list is open for saving; it decides whether items are shown as save or load
    /// targets and whether a deletion reopens the list.
    /// </summary>
    private bool _inSave = false;
    
    private MainMenu _menu;

    /// <summary>
    /// Captured once in Init so that each Open offsets the scroll area from a fixed base instead of
    /// stacking offsets from earlier opens.
    /// </summary>
    private Vector2 _scrollStartAnchoredPosition;
    private Vector2 _scrollStartSizeDelta;

    public bool Active => _canvas.enabled;
    /// <summary>
    /// Checks the input field for null but reads the window's state.
    /// </summary>
    public bool EnterSaveNameActive => _saveEnterNameField != null && _saveEnterNameWindow.activeSelf;

    public void Init(CommonConfigurationDefinition configurationDefinition, MainMenu menu)
    {
        // Must be read before any Open changes these values, since they become the base for every
        // later layout offset.
        _scrollStartAnchoredPosition = _scrollRect.anchoredPosition;
        _scrollStartSizeDelta = _scrollRect.sizeDelta;
        
        _commonConfiguration = configurationDefinition;
        
        _menu = menu;

        if (_saveEnterNameField != null)
        {
            // The save button's enabled state follows the typed name on every change.
            _saveEnterNameField.onValueChanged.AddListener((text) =>
            {
                UpdateSaveButton();
            });

            _saveEnterNameField.onEndEdit.AddListener((s) =>
            {
                // Hands selection back to this object after editing, so its cancel and submit
                // handlers receive navigation events again, unless the confirm window is on top.
                if (_saveEnterNameWindow.activeSelf && !_confirmWindow.Active)
                {
                    EventSystem.current.SetSelectedGameObject(gameObject);
                }
            });

            // Pressing Enter goes through OnSubmit, which acts only if the button is interactable,
            // so an invalid name cannot be submitted from the keyboard.
            _saveEnterNameField.onSubmit.AddListener((s) =>
            {
                OnSubmit(null);
            });
        }

        // The new-save placeholder item is only set up where saving is possible: in an in-game
        // menu or in profile-save mode.
        if ((menu != null && menu.inGame) || _onlyProfileSaves)
        {
            _newSaveItem.Init(LocalizationStrings.GetUIString("menu_new_save"), "__.__.___  __:__", string.Empty, this, _commonConfiguration.globalSettings.data.uiSettings.menuColorSet, false);
            _newSaveItem.SetAsSave(true);
        }
        
        _loadingAnimation.SetActive(false);
    }

    private void UpdateSaveButton()
    {
        if (_saveEnterNameButton != null)
        {
            _saveEnterNameButton.interactable = Profiles.IsFileNameValid(_saveEnterNameField.text);
        }
    }

    /// <summary>
    /// Destroys every widget and rebuilds the list from disk. Files arrive oldest first and each
    /// new item is moved to the top, so the newest save ends up first. Files that fail are logged
    /// and skipped, and a missing profile folder leaves the list empty.
    /// </summary>
    public void RefreshSaves()
    {
        _loadingAnimation.SetActive(true);
        foreach (var item in _items.Values)
        {
            Destroy(item.gameObject);
        }
        
        _items.Clear();
        if (Directory.Exists(Profiles.CurrentProfilePath))
        {
            var files = GetSaveFilesListOrdered();
            foreach (var file in files)
            {
                string message;
                var result = AddSaveItemFromFile(file, out message);
                if (result == false)
                {
                    DNOLogger.Log(message);
                }
            }
        }

        _loadingAnimation.SetActive(false);
        
        _refreshHandler?.Invoke();
    }
    
    /// <summary>
    /// Same rebuild as RefreshSaves, but for .dat profile-header saves.
    /// </summary>
    public void RefreshProfileSaves()
    {
        _loadingAnimation.SetActive(true);
        foreach (var item in _items.Values)
        {
            Destroy(item.gameObject);
        }
        
        _items.Clear();
        if (Directory.Exists(Profiles.CurrentProfilePath))
        {
            var files = GetProfileSaveFilesListOrdered();
            foreach (var file in files)
            {
                string message;
                var result = AddProfileSaveItemFromFile(file, out message);
                if (result == false)
                {
                    DNOLogger.Log(message);
                }
            }
        }

        _loadingAnimation.SetActive(false);
        
        _refreshHandler?.Invoke();
    }

    /// <summary>
    /// Builds the title from the save header's mission and difficulty, and fails with a message
    /// when the header is missing or names an unknown mission.
    /// </summary>
    private bool AddSaveItemFromFile(FileSystemInfo save, out string message)
    {
        var fileName = Path.GetFileName(save.Name);
        
        var title = string.Empty;
        message = string.Empty;
        
        if (!Profiles.GetHeaderFromSave(save.Name, out var profileHeader))
        {
            message = $"Save \"{save.Name}\" has no Header";
            return false;
        }
        var mission = _commonConfiguration.GetMissionById(profileHeader.missionId);
        if (mission == null)
        {
            message = $"Mission id = {profileHeader.missionId} in save \"{save.Name}\" incorrect";
            return false;
        }

        var difficultyPostfix = "";

        DifficultyConfiguration difficulty = null;

        int difficultyIndex = profileHeader.GetValidDifficultyIndex();

        // An out-of-range index leaves difficulty null; for example, index 3 on a mission with
        // three difficulties gives the error postfix below instead of a name.
        if (difficultyIndex >= 0 && mission.difficulties.Length > difficultyIndex)
        {
            difficulty = mission.difficulties[difficultyIndex];
        }
        
        // The title format depends on the mission type; any type not handled here leaves the title
        // empty.
        if (mission.type == MissionConfiguration.MissionType.Campaign || mission.type == MissionConfiguration.MissionType.Block)
        {
            difficultyPostfix = difficulty != null ? " - " + LocalizationStrings.GetMissionsString(difficulty.difficultyName) : " _difficulty_read_Error_index:" + difficultyIndex;
            title = LocalizationStrings.GetMissionsString(mission.missionTitle) + difficultyPostfix;
        }
        else if (mission.type == MissionConfiguration.MissionType.Sandbox)
        {
            // Sandbox titles get a postfix only when the header carries the cheats flag.
            difficultyPostfix = profileHeader.specialHeaderValue == SpecialHeaderValue.SandboxCheats ? " - " + LocalizationStrings.GetUIString("menu_sandbox_cheats_enable"): "";
            title = LocalizationStrings.GetUIString("menu_sandbox") + " - " + LocalizationStrings.GetMissionsString(mission.missionTitle) + difficultyPostfix;
        }
        else if (mission.type == MissionConfiguration.MissionType.Endless)
        {
            // Endless titles get the survival postfix unless the header says the save has no
            // infinite waves.
            difficultyPostfix = profileHeader.specialHeaderValue == SpecialHeaderValue.EndlessSaveWithoutInfinityWaves ? "" : " - " + LocalizationStrings.GetUIString("menu_save_postfix_survival");
            title = LocalizationStrings.GetMissionsString(mission.missionTitle) + difficultyPostfix;
        }
        
        // Reuses the widget already shown for this name, otherwise creates a new one under the
        // container.
        var element = _items.ContainsKey(Path.GetFileName(save.Name)) ? _items[Path.GetFileName(save.Name)] : Instantiate(_savedGameItemPrefab, _savesContainer.transform);
        // The time uses the general short date/time format; the last argument flags saves older
        // than minimumCompatibleSaveVersion.
        element.Init(fileName, save.LastWriteTime.ToString("g"), title, this, _commonConfiguration.globalSettings.data.uiSettings.menuColorSet,
            profileHeader.saveVersion < _commonConfiguration.minimumCompatibleSaveVersion);
        
        if (_inSave)
        {
            element.SetAsSave();
        }
        else
        {
            element.SetAsLoad();
        }
        // Moved to the top, so with oldest-first input the newest save is listed first.
        element.transform.SetAsFirstSibling();
        _items[Path.GetFileName(save.Name)] = element;
        return true;
    }
    
    /// <summary>
    /// Lists a .dat profile-header save and describes it by the last entry in its
    /// completed-missions list.
    /// </summary>
    private bool AddProfileSaveItemFromFile(FileSystemInfo save, out string message)
    {
        message = string.Empty;
        // The key drops the extension, matching RemoveGame, which appends ".dat" itself.
        var saveName = Path.GetFileNameWithoutExtension(save.Name);
        
        // The header is read by the name without its extension; files with any other extension
        // fail here.
        if (save.Extension != ".dat" || !Profiles.GetHeaderFromSave(saveName, out var profileHeader))
        {
            message = $"Save \"{saveName}\" has no Header";
            return false;
        }
        
        var element = _items.ContainsKey(saveName) ? _items[saveName] : Instantiate(_savedGameItemPrefab, _savesContainer.transform);

        string missionName = string.Empty;
        
        //Try to get mission from save
        var missionId = profileHeader.profileData.completedMissionIds.Count > 0
            ? profileHeader.profileData.completedMissionIds[profileHeader.profileData.completedMissionIds.Count - 1]
            : (int?) null;
        // An empty completed list gives a null id, and an unknown id gives a null mission; both
        // show the no-completed text.
        var mission = missionId == null ? null : _commonConfiguration.GetMissionById(missionId.Value);
        //Display mission name or save has no complete missions
        if (mission == null)
        {
            missionName = "no_completed_missions";
        }
        else
        {
            missionName = "Last completed Mission : " + LocalizationStrings.GetMissionsString(mission.missionTitle);
        }

        element.Init(saveName, save.LastWriteTime.ToString("g"), missionName, this, _commonConfiguration.globalSettings.data.uiSettings.menuColorSet,
            profileHeader.saveVersion < _commonConfiguration.minimumCompatibleSaveVersion);
        
        if (_inSave)
        {
            element.SetAsSave(false, true);
        }
        else
        {
            element.SetAsLoad(true);
        }
        element.transform.SetAsFirstSibling();
        _items[saveName] = element;
        return true;
    }

    /// <summary>
    /// Plain saves are the non-directory entries with no extension, sorted oldest first.
    /// </summary>
    public static List<FileSystemInfo> GetSaveFilesListOrdered()
    {
        var saveFiles = new DirectoryInfo(Profiles.CurrentProfilePath)
            .GetFileSystemInfos()
            .Where(f => ((f.Attributes & FileAttributes.Directory) == 0)
                        && string.IsNullOrEmpty(f.Extension))
            .OrderBy(f => f.LastWriteTime)
            .ToList();
        return saveFiles;
    }
    
    /// <summary>
    /// Profile-header saves are the non-directory .dat entries, sorted oldest first.
    /// </summary>
    public static List<FileSystemInfo> GetProfileSaveFilesListOrdered()
    {
        var saveFiles = new DirectoryInfo(Profiles.CurrentProfilePath)
            .GetFileSystemInfos()
            .Where(f => ((f.Attributes & FileAttributes.Directory) == 0)
                        && f.Extension == ".dat")
            .OrderBy(f => f.LastWriteTime)
            .ToList();
        return saveFiles;
    }
    
    /// <summary>
    /// Returns the names of the subdirectories of the profiles folder; plain files are excluded.
    /// </summary>
    public static List<string> GetAllProfilesFolders()
    {
        var saveFiles = new DirectoryInfo(Profiles.ProfilesPath)
            .GetFileSystemInfos()
            .Where(f => (f.Attributes & FileAttributes.Directory) > 0)
            .Select(a => a.Name)
            .ToList();
        return saveFiles;
    }

    public void SetRefreshHandler(Action handler)
    {
        _refreshHandler = handler;
    }

    public void Close()
    {
        // Hides only the canvas, so widgets and _items stay in place and Active reports false.
        _canvas.enabled = false;
        HideEnterNameWindow();
    }
    
    /// <summary>
    /// Unlike Open, this rereads the list from disk every time it runs.
    /// </summary>
    public void OpenProfileSaves(bool save = false)
    {
        _inSave = save;
        RefreshProfileSaves();
        if (save)
        {
            _newSaveItem.gameObject.SetActive(save);
        }
        
        // With saving on, the scroll area moves down and shrinks by the new-save item's height;
        // for an item 80 high, both y values become the base minus 80. Otherwise the base values
        // are restored.
        var size = save && _newSaveItem != null ? new Vector2(0, _newSaveItem.GetComponent<RectTransform>().rect.height) : Vector2.zero;
        _scrollRect.anchoredPosition = _scrollStartAnchoredPosition - size;
        _scrollRect.sizeDelta = _scrollStartSizeDelta - size;
        _canvas.enabled = true;
        // The no-saves text appears only when loading, since when saving the new-save item fills
        // the list.
        _noSavesText.SetActive(!save && !HasProfileSaves());
        _newSaveItem.gameObject.SetActive(save);
        
        // Selecting this object routes cancel and submit events to it.
        EventSystem.current.SetSelectedGameObject(gameObject);
        if (save)
        {
            UpdateSaveButton();
        }
    }
    
    /// <summary>
    /// Does not reread the disk; it only switches the existing items between save and load modes.
    /// Outside profile mode this reads _menu.inGame, so Init must have received a menu.
    /// </summary>
    public void Open(bool save = false)
    {
        if (_onlyProfileSaves)
        {
            OpenProfileSaves(save);
            return;
        }
        _inSave = save;
        foreach (var item in _items.Values)
        {
            if (_inSave)
            {
                item.SetAsSave();
            }
            else
            {
                item.SetAsLoad();
            }
        }
        if (_menu.inGame)
        {
            _newSaveItem.gameObject.SetActive(save);
        }
        
        var size = save && _newSaveItem != null ? new Vector2(0, _newSaveItem.GetComponent<RectTransform>().rect.height) : Vector2.zero;
        _scrollRect.anchoredPosition = _scrollStartAnchoredPosition - size;
        _scrollRect.sizeDelta = _scrollStartSizeDelta - size;
        _canvas.enabled = true;
        _noSavesText.SetActive(!save && !HasSaves());
        
        EventSystem.current.SetSelectedGameObject(gameObject);
        if (_inSave)
        {
            UpdateSaveButton();
        }
    }

    /// <summary>
    /// After confirmation, in save mode the list reopens to refresh its layout; in load mode,
    /// deleting the last item closes the list.
    /// </summary>
    public void RemoveGameButtonClick(string saveName)
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_delete_save"),
            saveName, 
            () =>
            {
                RemoveGame(saveName);
                if (_inSave)
                {
                    Open(_inSave);
                }
                else if (_items.Count == 0)
                {
                    OnCancel(null);
                }
            }, 
            null);
    }

    /// <summary>
    /// Deletes whichever of the extensionless file and the .dat file with this name exist, then
    /// drops the widget and notifies the refresh handler.
    /// </summary>
    private void RemoveGame(string saveName)
    {
        if (File.Exists(Profiles.CurrentProfilePath + saveName))
        {
            File.Delete(Profiles.CurrentProfilePath + saveName);
        }
        if (File.Exists(Profiles.CurrentProfilePath + saveName + ".dat"))
        {
            File.Delete(Profiles.CurrentProfilePath + saveName + ".dat");
        }

        if (_items.ContainsKey(saveName))
        {
            Destroy(_items[saveName].gameObject);
            _items.Remove(saveName);
        }
        
        _refreshHandler?.Invoke();
    }

    public static bool HasSaveWithName(string saveName)
    {
        return File.Exists(Profiles.CurrentProfilePath + saveName);
    }
    
    public static bool HasHeaderSaveWithName(string saveName)
    {
        return File.Exists(Profiles.CurrentProfilePath + saveName + ".dat");
    }

    /// <summary>
    /// Returns true only when it shows the continue prompt. It returns false when there is no
    /// folder, no save, or the newest save's mission is already completed in the current profile.
    /// If the header cannot be read, the &amp;&amp; part is false, so the prompt is still shown.
    /// </summary>
    public bool LoadLastSaveIfUncompleted(UnityAction cancelAction)
    {
        if (Directory.Exists(Profiles.CurrentProfilePath))
        {
            var lastSaveName = GetLastSaveName();
            if (string.IsNullOrEmpty(lastSaveName)
                || Profiles.GetHeaderFromSave(lastSaveName, out var profileHeader)
                && Profiles.CurrentProfileData.completedMissionIds.Contains(profileHeader.missionId))
            { 
                return false;
            }
            
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_continue_tittle"),
                lastSaveName, 
                () =>
                {
                    LoadGame(lastSaveName);
                }, 
                cancelAction);
            
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the name of the newest extensionless save, or an empty string when there are none.
    /// LoadLastSaveIfUncompleted checks that the folder exists first, since listing a missing
    /// directory throws DirectoryNotFoundException.
    /// </summary>
    public static string GetLastSaveName()
    {
        var savesOrderedByDate = new DirectoryInfo(Profiles.CurrentProfilePath)
            .GetFileSystemInfos()
            .Where(f => ((f.Attributes & FileAttributes.Directory) == 0)
                        && string.IsNullOrEmpty(f.Extension)).OrderByDescending(f => f.LastWriteTime).ToList();
        var lastSave = !savesOrderedByDate.Any() ? string.Empty : Path.GetFileName(savesOrderedByDate.OrderByDescending(a => a.LastWriteTime.Ticks).First().Name);
        return lastSave; 
    }

    /// <summary>
    /// Returns false when no profile is set or its folder is missing, before the folder is listed.
    /// </summary>
    public static bool HasSaves()
    {
        if (Profiles.HasProfile && Directory.Exists(Profiles.CurrentProfilePath))
        {
            var saveFiles = new DirectoryInfo(Profiles.CurrentProfilePath)
                .GetFileSystemInfos()
                .Where(f => ((f.Attributes & FileAttributes.Directory) == 0)
                            && string.IsNullOrEmpty(f.Extension)).ToList();
            return saveFiles.Count > 0;
        }

        return false;
    }
    
    public static bool HasProfileSaves()
    {
        if (Profiles.HasProfile && Directory.Exists(Profiles.CurrentProfilePath))
        {
            var saveFiles = new DirectoryInfo(Profiles.CurrentProfilePath)
                .GetFileSystemInfos()
                .Where(f => ((f.Attributes & FileAttributes.Directory) == 0)
                            && f.Extension == ".dat").ToList();
            return saveFiles.Count > 0;
        }

        return false;
    }

    public void ShowLoadConfirm(string saveName)
    {
        _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_load_tittle"), 
            saveName,
            () => { LoadGame(saveName); },
            null);
    }

    /// <summary>
    /// Queues a LoadRequest entity for the ECS systems and closes the list. The loading animation
    /// is left on, and FromMenu is true when the menu is not in game, so _menu must not be null
    /// here.
    /// </summary>
    public void LoadGame(string saveName)
    {
        _loadingAnimation.SetActive(true);
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = entityManager.CreateEntity(typeof(LoadRequest));
        var dataEntityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        dataEntityManager.SetComponentData(entity, new LoadRequest()
        {
            NameToLoad = saveName, 
            FromMenu = !_menu.inGame
        });

        Close();
    }

    public void ShowSaveRewriteConfirm(string saveName)
    {
        // Ignored while the loading animation shows, so a rewrite cannot start during a refresh or
        // a pending save.
        if (!_loadingAnimation.activeSelf)
        {
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_rewrite_tittle"),
                saveName, 
                () =>
                {
                    SaveGame(saveName);
                }, 
                null);
        }
    }

    public void SaveGame(string saveName)
    {
        // Profile mode writes the profile header directly and switches to the campaign map,
        // without using an entity or the loading animation.
        if (_onlyProfileSaves)
        {
            var profileHeader = new ProfileSaveHeader(-999, -999, _commonConfiguration.currentSavesVersion, SpecialHeaderValue.OnlyMapSave);
            Profiles.SaveProfileToHeader(saveName, profileHeader);
            
            var campaignMap = Object.FindObjectOfType<CampaignMap>(true);
            campaignMap.Open(true);
            return;
        }
        
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = ManualQueryCache.GetOrCacheQuery(entityManager, new ComponentType[] { typeof(SaveRequest) });
        // Only one SaveRequest can be pending at a time; otherwise the call does nothing and the
        // name window stays open.
        if (query.IsEmpty)
        {
            var entity = entityManager.CreateEntity(typeof(SaveRequest));
            entityManager.SetComponentData(entity, new SaveRequest { SaveName = saveName });
            HideEnterNameWindow();
            // Stays on until SaveProcessEndHandle turns it off.
            _loadingAnimation.SetActive(true);
        }
    }

    /// <summary>
    /// Adds or updates the widget for the save just written. If the menu and this list are still
    /// visible, it reopens the list, in save mode when the menu is outside a game or the list was
    /// saving.
    /// </summary>
    public void SaveProcessEndHandle(string saveName)
    {
        if (HasSaveWithName(saveName))
        {
            var file = new FileInfo(Profiles.CurrentProfilePath + saveName);
            var result = AddSaveItemFromFile(file, out var message);
            if (result == false)
            {
                DNOLogger.Log(message);
            }
        }
        else
        {
            DNOLogger.Log("Has no save with asked name on save end process");
        }

        if (_menu != null && _menu.Active && _canvas.enabled)
        {
            Open(!_menu.inGame || _inSave);
        }
        _loadingAnimation.SetActive(false);
    }

    public void ShowEnterNameWindow()
    {
        _saveEnterNameWindow.SetActive(true);
        EventSystem.current.SetSelectedGameObject(_saveEnterNameField.gameObject);
        // Old listeners are cleared so that repeated opens do not stack several save calls on a
        // single click.
        _saveEnterNameButton.onClick.RemoveAllListeners();
        _saveEnterNameButton.onClick.AddListener(CreateNewSaveButtonClick);
        // Clearing a non-empty field fires onValueChanged, which re-runs UpdateSaveButton.
        _saveEnterNameField.text = "";
    }

    private void CreateNewSaveButtonClick()
    {
        // Which file counts as existing depends on the mode: the .dat file in profile mode, the
        // extensionless file otherwise. An existing name leads to the rewrite confirm instead of
        // saving at once.
        if (_onlyProfileSaves && !HasHeaderSaveWithName(_saveEnterNameField.text) 
            || !_onlyProfileSaves && !HasSaveWithName(_saveEnterNameField.text))
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            SaveGame(_saveEnterNameField.text);
        }
        else
        {
            _confirmWindow.ShowTwoButtons(LocalizationStrings.GetUIString("menu_rewrite_tittle"),
                _saveEnterNameField.text,
                () =>
                {
                    // Reads the field when the user confirms, not when the prompt opened.
                    SaveGame(_saveEnterNameField.text);
                },
                null);
        }
    }

    public void HideEnterNameWindow()
    {
        if (_saveEnterNameWindow)
        {
            _saveEnterNameWindow.SetActive(false);
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
        }
    }

    /// <summary>
    /// Besides hiding the list, this returns the menu to its initial state and clears its button
    /// selection.
    /// </summary>
    public void OnCancel(BaseEventData eventData)
    {
        Close();
        HideEnterNameWindow();
        if (_menu != null)
        {
            _menu.ShowAsInitialState(false);
            _menu.DeselectAllButtons();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // Submit only creates a save while the name window is open and the typed name has enabled
        // the button.
        if (_saveEnterNameWindow && _saveEnterNameWindow.activeSelf && _saveEnterNameButton.interactable)
            CreateNewSaveButtonClick();
    }

    /// <summary>
    /// Re-localises the new-save placeholder when in game and rebuilds the plain-save list so that
    /// titles use the new language.
    /// </summary>
    public void OnLocalizationUpdate()
    {
        if (_menu != null && _menu.inGame)
        {
            _newSaveItem.Init(LocalizationStrings.GetUIString("menu_new_save"), "__.__.___  __:__", string.Empty, this, _commonConfiguration.globalSettings.data.uiSettings.menuColorSet, false);
            _newSaveItem.SetAsSave(true);
        }
        RefreshSaves();
    }
}
