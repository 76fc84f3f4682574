/*
 * Shows a two-choice panel that offers to stay on the current campaign mission or switch to
 * another branch, and then carries out the choice. Init fills texts and sprites from a
 * ChangeMissionPanelData, gives both branch descriptions the same height and picks the optional
 * cutscenes, and Show then animates the panel open. Each button first asks for confirmation
 * through the ConfirmWindow. Staying closes the panel, optionally plays the start cutscene and
 * hands control back through ReturnToGame. Switching optionally plays the end cutscene, then
 * rewrites the profile's mission lists, saves them and starts the other mission. Init must run
 * before Show, because Show measures the content that Init fills.
 */
using System;
using Audio;
using DG.Tweening;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.InputSystems;
using UnityEngine;
using UnityEngine.UI;
using UI.InterfacesStorage;
using UI.HelpersStorage;
using System.Linq;
using System.Collections.Generic;
using UI.New;
using PlayerActionGroups = Systems.InputSystems.PlayerActionGroups;

namespace UI
{
    public class ChangeMissionBranchPanel : MonoBehaviour
    {
        /// <summary>
        /// Settings for one branch offer. Its strings are passed through GetMissionsString before
        /// display. The confirm pair is used by the right (switch) button and the stayConfirm pair
        /// by the left (stay) button.
        /// </summary>
        [Serializable]
        public struct ChangeMissionPanelData
        {
            /// <summary>
            /// Id of the mission to start on switching; every other next mission of the current
            /// tree item gets disabled and hidden.
            /// </summary>
            public int anotherBranchMissionId;
            public string tittle;
            public string description;
            public Sprite leftSprite;
            public Sprite rightSprite;
            public string leftText;
            public string rightText;
            public string leftButtonText;
            public string rightButtonText;
            /// <summary>
            /// Its startScene plays after staying and its endScene plays before switching, each
            /// only if its timeline reference has a valid runtime key.
            /// </summary>
            public CutScenesDefinition cutScenesDefinition;

            public string confirmTittle;
            public string confirmText;
            
            public string stayConfirmTittle;
            public string stayConfirmText;
            /// <summary>
            /// When true, the new mission reuses the current map generator seed; when false, seed 0
            /// is passed.
            /// </summary>
            public bool useCurrentSeed;
        }

        [SerializeField] private Image _leftImage;
        [SerializeField] private TMPro.TMP_Text _leftText;
        [SerializeField] private TMPro.TMP_Text _leftButtonText;
        [SerializeField] private Image _rightImage;
        [SerializeField] private TMPro.TMP_Text _rightText;
        [SerializeField] private TMPro.TMP_Text _rightButtonText;
        [SerializeField] private TMPro.TMP_Text _tittle;
        [SerializeField] private TMPro.TMP_Text _description;
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private Canvas _canvas;

        /// <summary>
        /// Collapsed height that the panel opens from and closes back to.
        /// </summary>
        [SerializeField] private float _minHeight;
        [SerializeField] private float _showHideTime;

        [SerializeField] private RectTransform _content;
        [SerializeField] private CanvasGroup _contentGroup;
        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private ConfirmWindow _confirmWindow;

        /// <summary>
        /// Enabled while Init lays out the content and disabled during the tweens so the height can
        /// be animated by hand.
        /// </summary>
        [SerializeField] private ContentSizeFitter _fitter;
        [SerializeField] private TMPro.TMP_Text _branchDescriptionRect1;
        [SerializeField] private TMPro.TMP_Text _branchDescriptionRect2;
        
        /// <summary>
        /// Null when the definition is missing, has no timeline reference or the reference's
        /// runtime key is invalid; the close and switch paths then skip the cutscene.
        /// </summary>
        private CutSceneData? _leftButtonCutscene;
        private CutSceneData? _rightButtonCutscene;

        /// <summary>
        /// Shared by Show and Close; each call replaces it with a new sequence.
        /// </summary>
        private Sequence _sequence;
        /// <summary>
        /// Kept after Init for the confirm texts and the target branch id that the button handlers
        /// need.
        /// </summary>
        private ChangeMissionPanelData _data;

        public void Init(ChangeMissionPanelData data)
        {
            _fitter.enabled = true;
            _data = data;
            _tittle.text = data.tittle.GetMissionsString();
            _description.text = data.description.GetMissionsString();
            _leftText.text = data.leftText.GetMissionsString();
            _rightText.text = data.rightText.GetMissionsString();
            _leftButtonText.text = data.leftButtonText.GetMissionsString();
            _rightButtonText.text = data.rightButtonText.GetMissionsString();
            _leftImage.sprite = data.leftSprite;
            _rightImage.sprite = data.rightSprite;
            // Both ternaries check the definition, then the reference, then the Addressables
            // runtime key, so a partly filled definition yields null instead of a cutscene that
            // cannot load.
            _leftButtonCutscene = (data.cutScenesDefinition != null && data.cutScenesDefinition.startScene.timelineAssetReference != null && data.cutScenesDefinition.startScene.timelineAssetReference.RuntimeKeyIsValid()) ? data.cutScenesDefinition.startScene : null;
            _rightButtonCutscene = (data.cutScenesDefinition != null && data.cutScenesDefinition.endScene.timelineAssetReference != null && data.cutScenesDefinition.endScene.timelineAssetReference.RuntimeKeyIsValid()) ? data.cutScenesDefinition.endScene : null;
            
            // Both description boxes take the taller preferred height, e.g. 120 and 80 give 120
            // for both, so the two columns line up.
            float maxHeight = Mathf.Max(_branchDescriptionRect1.preferredHeight, _branchDescriptionRect2.preferredHeight);

            _branchDescriptionRect2.rectTransform.sizeDelta = _branchDescriptionRect1.rectTransform.sizeDelta = new Vector2(_branchDescriptionRect1.rectTransform.sizeDelta.x, maxHeight); 

            _rectTransform.RebuildContent();
        }

        public void Show()
        {
            // Height is reset to the collapsed value before the fitter is turned off, so the tween
            // below always starts from _minHeight.
            _rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, _minHeight);
            _fitter.enabled = false;
            
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
            _canvas.enabled = true;
            _sequence = DOTween.Sequence();
            // The target height is the content group's preferred height from the layout system,
            // measured from the content Init filled.
            _sequence.Append(_rectTransform.DOSizeDelta(new Vector2(_rectTransform.sizeDelta.x, LayoutUtility.GetPreferredHeight(_contentGroup.transform as RectTransform)), _showHideTime));
            _sequence.Insert(0f, _canvasGroup.DOFade(1f, _showHideTime).SetEase(Ease.OutQuint));
            // The content starts fading in 0.2 seconds after the panel, so the frame is already
            // growing when the text appears.
            _sequence.Insert(0.2f, _contentGroup.DOFade(1f, _showHideTime));
            _sequence.Play();
        }

        public void LeftButtonClick()
        {
            // Only the confirm callback closes the panel; if the confirmation is declined, the
            // panel stays open.
            _confirmWindow.ShowTwoButtons(_data.stayConfirmTittle.GetMissionsString(), _data.stayConfirmText.GetMissionsString(), () =>
            {
                Close();
            });
        }

        private void Close()
        {
            AudioManager.PlayUISound(UIAudioEvent.ScrollClose);
            _sequence = DOTween.Sequence();
            _sequence.Append(_rectTransform.DOSizeDelta(new Vector2(_rectTransform.sizeDelta.x, _minHeight), _showHideTime));
            _sequence.Insert(0f, _canvasGroup.DOFade(0f, _showHideTime).SetEase(Ease.InExpo));
            // Content fades out in a fifth of the panel time, e.g. 0.1 s of a 0.5 s close, so the
            // text is gone before the frame shrinks.
            _sequence.Insert(0f, _contentGroup.DOFade(0f, _showHideTime/5));
            _fitter.enabled = false;
            _sequence.OnComplete(() =>
            {
                _canvas.enabled = false;
                _sequence.Kill();

                // The stay path uses the start scene; ReturnToGame runs as the cutscene's
                // completion callback, or at once when there is none.
                if (_leftButtonCutscene != null)
                {
                    CutScene.CreateShowTask(_leftButtonCutscene.Value, ReturnToGame);
                }
                else
                {
                    ReturnToGame();
                    CutScene.HideImmediate();
                }
            });
            _sequence.Play();
        }

        /// <summary>
        /// Restores game control after the panel or cutscene. It queues a game time control action,
        /// resets volume to the game state settings and unblocks inner event system input at once.
        /// It restores the world view and UI and clears the cutscene flag only after a one-second
        /// delayed task.
        /// </summary>
        public static void ReturnToGame()
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionGroups.PlayerActionCallback(PlayerActionGroups.PlayerActionType.GameTimeControl, 3));
            AudioManager.SetVolumeToGameStateSettings();
            UIUpdater.CreateDelayedTask(() =>
            {
                UIViewManager.HideWorldSceneHider();
                UIViewManager.ShowUIWithFade(0);
                // No disabling for all cutscene, cause its already "ending" and we need input block for 1 second.
                GameState.UIState.cutsceneIsPlaying = false;
            }, 1f);

            GameState.CommonState.inputBlockedByInnerEventSystem = false;
        }

        public void RightButtonCLick()
        {
            _confirmWindow.ShowTwoButtons(_data.confirmTittle.GetMissionsString(), _data.confirmText.GetMissionsString(), () =>
            {
                // The canvas is hidden right after the cutscene or switch starts, without the
                // close animation.
                if (_rightButtonCutscene != null)
                {
                    CutScene.CreateShowTask(_rightButtonCutscene.Value, GoToOtherBranch);
                }
                else
                {
                    GoToOtherBranch();
                }

                _canvas.enabled = false;
            }); 
        }

        private void GoToOtherBranch()
        {
            // The current mission is disabled first, so it counts as left behind whether or not
            // the achievement checks below run.
            Profiles.CurrentProfileData.disabledMissionIds.Add(GameState.Settings.missionConfiguration.missionId);

            // Achievements are only touched when the store integration is ready. Each one is
            // unlocked only when it is still locked and the current mission id matches one of the
            // ids listed for it.
            if (Door407.Integrations.Runtime.StoreAPI.IntegrationEnabledAndReady)
            {
                if (!Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_CHOICE_0"))
                {
                    if (GameState.Settings.missionConfiguration.missionId == 0)
                    {
                        Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_CHOICE_0");
                    }
                }
                
                if (!Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_CHOICE_1"))
                {
                    if (GameState.Settings.missionConfiguration.missionId == 1)
                    {
                        Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_CHOICE_1");
                    }
                }
                
                if (!Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SARRANGA_CHOICE"))
                {
                    if (GameState.Settings.missionConfiguration.missionId == -2001413388 || GameState.Settings.missionConfiguration.missionId == -1686517888)
                    {
                        Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SARRANGA_CHOICE");
                    }
                }
                
                if (!Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_UNDEAD_CHOICE"))
                {
                    if (GameState.Settings.missionConfiguration.missionId == -226492927 || GameState.Settings.missionConfiguration.missionId == 1328922842 || GameState.Settings.missionConfiguration.missionId == -440476210)
                    {
                        Door407.Integrations.Runtime.StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_UNDEAD_CHOICE");
                    }
                }
            }

            var defaultTree = GameState.DefaultSettings.сommonConfiguration.campaignMissionsTree;
            var currentMission = defaultTree.GetItemById(GameState.Settings.missionConfiguration.missionId);
            
            // Every next mission except the chosen branch is closed off, e.g. next ids [5, 7] with
            // target 7 give [5], which is then disabled and hidden.
            int[] ways = currentMission.nextMissionsIds.Where(id => id != _data.anotherBranchMissionId).ToArray();
            Profiles.CurrentProfileData.disabledMissionIds.AddRange(ways);
            Profiles.CurrentProfileData.hiddenMissionIds.AddRange(ways);
            // All completed Campaign-type missions are disabled too, so earlier missions of the
            // abandoned branch cannot be replayed.
            Profiles.CurrentProfileData.disabledMissionIds.AddRange(Profiles.CurrentProfileData.completedMissionIds.Where(id =>
                GameState.DefaultSettings.сommonConfiguration.GetMissionById(id).type ==
                MissionConfiguration.MissionType.Campaign));

            if (!currentMission.dontHideAfterBranchChange)
            {
                Profiles.CurrentProfileData.hiddenMissionIds.Add(GameState.Settings.missionConfiguration.missionId);
            }

            // The current mission is recorded as completed after the campaign filter above, so it
            // was already added to the disabled list earlier and is not added again by that
            // filter.
            Profiles.CurrentProfileData.completedMissionIds.Add(GameState.Settings.missionConfiguration.missionId);
            // The profile is saved before the menu state is changed and the new mission starts.
            Profiles.SaveProfileToJson(true);

            Options.Options.Instance.currentMenuOpenState = MainMenuScripts.MenuOpenState.ChangedBranch;

            var anotherBranchMission = defaultTree.GetItemById(_data.anotherBranchMissionId);
            AudioManager.StopCutSceneSound();
            
            AudioManager.SetVolumeToGameStateSettings();

            // Undead faction missions always start at difficulty index 0; other factions keep the
            // current difficulty.
            int difficulty = anotherBranchMission.config.faction == MissionConfiguration.GameFaction.Undead ? 0 : GameState.Settings.difficultyIndex;

            MainMenuScripts.MainMenu.Instance.StartNewMissionFromGame(anotherBranchMission.id, difficulty, _data.useCurrentSeed ? GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.seed : 0);
        }
    }
}
