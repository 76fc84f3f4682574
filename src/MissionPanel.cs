/*
 * Runs the mission scroll panel. StartInit caches the mission events from GameState, fills the
 * target checklist and the disaster condition rows, and collapses the panel. It must run before
 * Show, because OnLocalizationUpdate reads _missionSettings and both Show and Hide use _fitter.
 * Show and Hide animate height and fade through the DOTween sequence held in _sequence.
 * ShowMissionBranch switches to a branch-choice view whose texts are laid over the mission texts,
 * and StayBranch and GoToOtherBranch handle the two choices through a confirm window. The
 * show-mission-info option is edited locally and written back to the saved settings on Hide.
 */
using System;
using System.Linq;
using Audio;
using DG.Tweening;
using Door407.Integrations.Runtime;
using Options;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI;
using static UI.ChangeMissionBranchPanel;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.MainMenuScripts;
using UI.New;
using static UI.Profiles;
using UnityEngine;
using UnityEngine.UI;

public class MissionPanel : MonoBehaviour, ILocalizationUpdateHandler, IGameStateUpdateConsumer
{
    [SerializeField] private Canvas _canvas;
    [SerializeField] private TMP_Text _tittle;
    [SerializeField] private TMP_Text _description;
    [SerializeField] private GameObject _missionBranch;
    [SerializeField] private GameObject _closeButton;
    [SerializeField] private GameObject _topCloseButton;
    /// <summary>
    /// Shown only for Campaign and Block missions. Its mouse-over state gates
    /// ToggleMissionInfoAction.
    /// </summary>
    [SerializeField] private MissionPanelToggleInfo toggleMissionInfo;        
    /// <summary>
    /// Indexed by each target's uiIndex, so the list order must match the uiIndex values in the
    /// mission events config.
    /// </summary>
    [SerializeField] private System.Collections.Generic.List<ToggleCheck> _targetItems;

    /// <summary>
    /// Collapsed height, used at init and as the target height of Hide.
    /// </summary>
    [SerializeField] private float _minHeight;
    /// <summary>
    /// Length of the height and panel fades. The content fade lasts a fifth of it.
    /// </summary>
    [SerializeField] private float _showHideTime;
    [SerializeField] private RectTransform _content;
    [SerializeField] private CanvasGroup _contentGroup;
    [SerializeField] private RectTransform _rectTransform;
    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private CanvasGroup _hiderGroup;
    /// <summary>
    /// Separate overlay canvas. It fades in on Show and fades out only after Hide's sequence
    /// completes.
    /// </summary>
    [SerializeField] private Canvas _hider;
    
    /// <summary>
    /// Both branch description texts are sized to the taller preferred height so the two options
    /// stay level.
    /// </summary>
    [SerializeField] private TMP_Text _branchDescriptionRect1;
    [SerializeField] private TMP_Text _branchDescriptionRect2;
    [SerializeField] private Image _leftImage;
    [SerializeField] private TMP_Text _leftText;
    [SerializeField] private TMP_Text _leftButtonText;
    [SerializeField] private Image _rightImage;
    [SerializeField] private TMP_Text _rightText;
    [SerializeField] private TMP_Text _rightButtonText;
    [SerializeField] private TMP_Text showMissionInfoText;
    
    [SerializeField] private GameObject _conditionText;
    [SerializeField] private GameObject _conditionDivider;
    [SerializeField] private GameObject _conditionList;
    [SerializeField] private GameObject _coldCondition;
    [SerializeField] private GameObject _droughtCondition;
    [SerializeField] private GameObject _ritualCondition;
    
    /// <summary>
    /// Null until StartInit assigns it.
    /// </summary>
    private MissionEventsDefinition _missionSettings;
    /// <summary>
    /// Current open or close tween. Show kills it before building a new one.
    /// </summary>
    private Sequence _sequence;
    /// <summary>
    /// Kept off while the height tweens run, since both the fitter and DOSizeDelta set the same
    /// RectTransform size.
    /// </summary>
    private ContentSizeFitter _fitter;
    private bool _notFirstHide;
    /// <summary>
    /// Set by ShowMissionBranch. The branch texts and both confirm callbacks read it, so they need
    /// ShowMissionBranch to have run first.
    /// </summary>
    private ChangeMissionPanelData _anotherBranchMissionPanelData;
    /// <summary>
    /// Becomes true once the player confirms staying, so later StayBranch calls skip the confirm
    /// window.
    /// </summary>
    private bool _stayed;
    
    public bool IsOpened =>  _canvas.enabled;
    /// <summary>
    /// Working copy of the saved showMissionInfo option. Show loads it, the toggle flips it, and
    /// Hide saves it if it changed.
    /// </summary>
    public bool ShowMissionInfo { get; private set; }
    
    public void StartInit()
    {
        var settings = GameState.Settings.missionDifficultyConfiguration.missionEvents;
        
        _fitter = GetComponent<ContentSizeFitter>();
        _fitter.enabled = false;
        
        _missionSettings = settings;
        
        for (int i = 0; i < settings.targets.Count; i++)
        {   
            // Targets with an empty locale string get no row.
            if (string.IsNullOrEmpty(_missionSettings.targets[i].localeString)) continue;
            // A count appears only above 1: a count of 3 shows "3", a count of 1 shows nothing.
            _targetItems[_missionSettings.targets[i].uiIndex].InitialSet("Missions", _missionSettings.targets[i].localeString, false, _missionSettings.targets[i].count > 1 ? _missionSettings.targets[i].count.ToString() : null);
        }
        
        // Starts collapsed and transparent, the same state Hide leaves behind, so the first Show
        // animates open the same way later ones do.
        _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, _minHeight);
        _canvasGroup.alpha = 0;
        _missionBranch.SetActive(false);
        _closeButton.SetActive(true);
        UpdateTargets();

        // Every condition row is hidden first. Only the disaster types found in the config are
        // switched back on, and other types fall through the switch unchanged.
        _conditionDivider.SetActive(false);
        _conditionText.SetActive(false);
        _conditionList.SetActive(false);
        _coldCondition.SetActive(false);
        _droughtCondition.SetActive(false);
        _ritualCondition.SetActive(false);
        
        if (GameState.DisastersConfig.IsCreated)
        {
            _conditionDivider.SetActive(true);
            _conditionText.SetActive(true);
            _conditionList.SetActive(true);
            
            foreach (var disaster in GameState.DisastersConfig.disasters)
            {
                switch (disaster.type)
                {
                    case DisasterType.DeadlyCold:
                        _coldCondition.SetActive(true);
                        break;
                    case DisasterType.DroughtAndPestilence:
                        _droughtCondition.SetActive(true);
                        break;
                    case DisasterType.SarangaRituals:
                        _ritualCondition.SetActive(true);
                        break;
                }
            }
        }
        
        // Needs _missionSettings, which is assigned above.
        OnLocalizationUpdate();
        ContentRebuilder.RebuildContent(_rectTransform);
    }

    public void UpdateTargets()
    {
        // Skips targets with no locale string or with a uiIndex outside _targetItems.
        foreach (var target in GameState.missionTargets.Where(target => !string.IsNullOrEmpty(target.data.localeString) && target.data.uiIndex >= 0 && target.data.uiIndex < _targetItems.Count))
        {
            // Ticked once currentCount reaches count. Progress appears only for counts above 1,
            // e.g. 2 of 5 shows "2/5".
            _targetItems[target.data.uiIndex].SetValues(target.currentCount >= target.data.count, target.data.count > 1? $"{target.currentCount}/{target.data.count}" : null);
        }    
    }

    /// <summary>
    /// Swaps the bottom close button for the branch view. In a new game the top close button stays
    /// off here and is turned on by Hide's completion callback while the branch view is active.
    /// </summary>
    public void ShowMissionBranch(ChangeMissionPanelData anotherBranchMissionPanelData)
    {
        _anotherBranchMissionPanelData = anotherBranchMissionPanelData;
        
        _leftImage.sprite = anotherBranchMissionPanelData.leftSprite; 
        _rightImage.sprite = anotherBranchMissionPanelData.rightSprite;
        
        _missionBranch.SetActive(true);
        _closeButton.SetActive(false);
        if (!GameState.Settings.isNewGame) _topCloseButton.SetActive(true);
            
        OnLocalizationUpdate();
    }
    
    private void UpdateBranchTexts()
    {
        // Branch texts override the title and description only while the branch view is active.
        // OnLocalizationUpdate calls this after writing the mission texts, so the branch title
        // stays through a refresh.
        if (!_missionBranch.activeSelf) return;
        
        _tittle.text = LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.tittle);
        _description.text = LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.description);
        
        _leftText.text = LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.leftText);
        _rightText.text = LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.rightText);
        
        _leftButtonText.text = LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.leftButtonText);
        _rightButtonText.text = LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.rightButtonText);
    }

    public void UpdateInfoState()
    {
        ShowMissionInfo = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.showMissionInfo;
    }

    public void Show()
    {
        // Reloads the saved option, so any unsaved toggle from a previous open is discarded.
        UpdateInfoState();
        
        OnLocalizationUpdate();
        AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
        
        _canvas.enabled = true;
        
        var missionType = GameState.Settings.missionConfiguration.type;
        
        if (missionType is MissionConfiguration.MissionType.Campaign or MissionConfiguration.MissionType.Block)
            toggleMissionInfo.Show(); 
        else
            toggleMissionInfo.Hide();   

        _sequence?.Kill();
        _sequence = DOTween.Sequence();
        // Height grows to the content's height while the panel fades in over the same time. With
        // _showHideTime 0.5, both take 0.5 s, then the appended content fade takes 0.1 s.
        _sequence.Append(_rectTransform.DOSizeDelta(new Vector2(_rectTransform.sizeDelta.x, _content.sizeDelta.y), _showHideTime, false));
        _sequence.Insert(0, _canvasGroup.DOFade(1, _showHideTime).SetEase(Ease.OutQuint));
        _sequence.Append(_contentGroup.DOFade(1, _showHideTime / 5));
        _sequence.OnComplete(() =>
        {
            // The fitter is enabled only after the tween ends, then the layout is rebuilt at the
            // final size.
            _fitter.enabled = true;
            ContentRebuilder.RebuildContent(_rectTransform);
        });
        _sequence.Play();

        _hider.enabled = true;
        _hiderGroup.DOFade(1, 0.6f);
        UIViewManager.HideCharacterMessages();
    }

    public void Hide(Action callback = null)
    {
        AudioManager.PlayUISound(UIAudioEvent.ScrollClose);

        // All three tweens start at time 0, so content vanishes within a fifth of the time while
        // height and panel alpha shrink together.
        _sequence = DOTween.Sequence();
        _sequence.Append(_rectTransform.DOSizeDelta(new Vector2(_rectTransform.sizeDelta.x, _minHeight), _showHideTime ,false));
        _sequence.Insert(0, _canvasGroup.DOFade(0, _showHideTime).SetEase(Ease.InExpo));
        _sequence.Insert(0, _contentGroup.DOFade(0, _showHideTime / 5));

        // Turned off before the tween starts so it stops holding the height at the content size.
        _fitter.enabled = false;
        _sequence.OnComplete(() =>
        {
            // The callback runs before the canvas is disabled and before the hider fades out over
            // 0.6 s.
            callback?.Invoke();
            _canvas.enabled = false;
            _hiderGroup.DOFade(0, 0.6f).OnComplete(() =>
            {
                _hider.enabled = false;
            });
            _sequence.Kill();
            if (!_topCloseButton.activeSelf && _missionBranch.activeSelf) _topCloseButton.SetActive(true);
        });
        _sequence.Play(); 
        
        // The values differ only if the player toggled while the panel was open. In that case
        // !currentState equals ShowMissionInfo, and it is saved to JSON and then reloaded.
        bool currentState = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.showMissionInfo;

        if (ShowMissionInfo != currentState)
        {
            GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.showMissionInfo = !currentState;
            Options.Options.Instance.SaveCurrentSettingsToJson();
            Options.Options.Instance.LoadSavedSettings();
        }
    }

    public void StayBranch()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);
        
        // After the first confirmation, the panel is toggled directly. Cancelling the window
        // leaves _stayed false, so the question is asked again.
        if (_stayed)
        {
            Toggle();
            return;
        }
        
        UIViewManager.ConfirmWindow.ShowTwoButtons(LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.stayConfirmTittle), LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.stayConfirmText), 
            () =>
            {
                Toggle();
                _stayed = true;
            }, 
            null);
    }

    private void Toggle()
    {
        // Closes the panel by queuing a MissionPanel player action with -1, instead of calling
        // Hide directly.
        UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MissionPanel, -1));
    }

    public void GoToOtherBranch()
    {
        UIViewManager.ConfirmWindow.ShowTwoButtons(LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.confirmTittle), LocalizationStrings.GetMissionsString(_anotherBranchMissionPanelData.confirmText), 
            () =>
            {
                // The current mission is marked both disabled and completed before its siblings
                // are handled.
                CurrentProfileData.disabledMissionIds.Add(GameState.Settings.missionConfiguration.missionId);
                CurrentProfileData.completedMissionIds.Add(GameState.Settings.missionConfiguration.missionId);
                
                // Each achievement is checked as already unlocked before unlocking, and only when
                // the store integration is ready.
                if (StoreAPI.IntegrationEnabledAndReady)
                {
                    if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_CHOICE_0") && GameState.Settings.missionConfiguration.missionId == 0)
                    {
                        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_CHOICE_0");
                    }
                    if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_CHOICE_1") && GameState.Settings.missionConfiguration.missionId == 1)
                    {
                        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_CHOICE_1");
                    }
                    if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SARRANGA_CHOICE") && (GameState.Settings.missionConfiguration.missionId == -2001413388 || GameState.Settings.missionConfiguration.missionId == -1686517888))
                    {
                        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SARRANGA_CHOICE");
                    }
                    if (!StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_UNDEAD_CHOICE") && (GameState.Settings.missionConfiguration.missionId == -226492927 || GameState.Settings.missionConfiguration.missionId == 1328922842 || GameState.Settings.missionConfiguration.missionId == -440476210))
                    {
                        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_UNDEAD_CHOICE");
                    }
                }
                
                var missionTreeItem = GameState.DefaultSettings.сommonConfiguration.campaignMissionsTree.GetItemById(GameState.Settings.missionConfiguration.missionId);
                
                // Every next mission of the current one is disabled and hidden, except the chosen
                // other branch.
                CurrentProfileData.disabledMissionIds.AddRange(missionTreeItem.nextMissionsIds.Where(id => id != _anotherBranchMissionPanelData.anotherBranchMissionId));
                CurrentProfileData.hiddenMissionIds.AddRange(missionTreeItem.nextMissionsIds.Where(id => id != _anotherBranchMissionPanelData.anotherBranchMissionId));
                
                // Every completed Campaign mission is disabled, including the one added just
                // above.
                CurrentProfileData.disabledMissionIds.AddRange(CurrentProfileData.completedMissionIds.Where(id => GameState.DefaultSettings.сommonConfiguration.GetMissionById(id).type == MissionConfiguration.MissionType.Campaign));
                
                SaveProfileToJson(true);
                
                
                // The menu reads this state after QuitToMenu, so it must be set first.
                Options.Options.Instance.currentMenuOpenState = MenuOpenState.ChangedBranch;
                UIViewManager.QuitToMenu();
            }, 
            null);
    }

    public void OnLocalizationUpdate()
    {
        // Mission texts are written first, and UpdateBranchTexts may overwrite the title and
        // description.
        _tittle.text = LocalizationStrings.GetMissionsString(_missionSettings.missionTittle);
        _description.text = LocalizationStrings.GetMissionsString(_missionSettings.missionDescription);
        showMissionInfoText.text = LocalizationStrings.GetUIString(ShowMissionInfo ? "menu_yes" : "menu_no");

        UpdateBranchTexts();

        // For example, preferred heights 80 and 120 give both rects a height of 120. Both take
        // their width from the first rect.
        float maxTextHeight = Mathf.Max(_branchDescriptionRect1.preferredHeight, _branchDescriptionRect2.preferredHeight);

        var textRect1 = _branchDescriptionRect1.rectTransform;
        var textRect2 = _branchDescriptionRect2.rectTransform;
        
        Vector2 sizeDelta = new Vector2(_branchDescriptionRect1.rectTransform.sizeDelta.x, maxTextHeight);
        textRect2.sizeDelta = sizeDelta;
        textRect1.sizeDelta = sizeDelta;
    }

    public void GameStateUpdateConsume() { }

    public void ShowMissionInfoToggle()
    {
        // Changes only the local value and label. Hide persists it.
        ShowMissionInfo = !ShowMissionInfo;
        showMissionInfoText.text = LocalizationStrings.GetUIString(ShowMissionInfo ? "menu_yes" : "menu_no");
    }

    public void ToggleMissionInfoAction()
    {
        // Ignored unless the pointer is over the toggle.
        if (!toggleMissionInfo.IsMouseOver)
            return;
        
        ShowMissionInfoToggle();
    }
}
