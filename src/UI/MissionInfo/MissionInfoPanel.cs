/*
 * Controls the in-game panel that lists mission targets. StartInit fills the target items from the
 * mission events of the current difficulty, and UpdateTargets refreshes their progress.
 * UpdateViewState fades the panel in or out depending on a setting, the mission type, and whether
 * dialogs or the mission panel are open. The panel's vertical position follows the screen aspect
 * ratio and, on narrower screens, whether the faction's resource panel is shrunk. Hovering shows a
 * background behind the targets, and the static IsOver flag reports whether the pointer is over
 * the panel.
 */
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Tutorial;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.MissionInfo
{
    using static MissionConfiguration;

    public class MissionInfoPanel : MonoBehaviour, IGameStateUpdateConsumer, IResolutionUpdateHandler, IPointerEnterHandler,
        IPointerExitHandler, ILocalizationUpdateHandler
    {
        [SerializeField] private float normalOffset;
        [SerializeField] private float additionalOffset;
        [SerializeField] private float topPanelToggleOffset;
        [SerializeField] private float animationTopPanelToggleTime;
        [SerializeField] private float opacityAnimationTime;
        [SerializeField] private Image background;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private List<MissionInfoItem> targetItems;
        [SerializeField] private MissionPanel missionPanel;
        [SerializeField] private TutorialAndMessageChain tutorialAndMessageChain;
        [SerializeField] private MessageChain messageChain;

        [SerializeField] private ResourcesPanel resourcePanel;
        [SerializeField] private ResourcesPanelUndead undeadResourcePanel;

        /// <summary>
        /// Static, so it is shared by all instances; only the pointer enter and exit handlers set
        /// it.
        /// </summary>
        public static bool IsOver;
        
        private Tweener _tweenFade;
        private MissionEventsDefinition _missionSettings;

        /// <summary>
        /// Background visibility is tracked separately from panel visibility; the background only
        /// changes while the panel is visible.
        /// </summary>
        private bool _isVisible;
        private bool _isVisibleBackground;

        public void OnResolutionUpdate()
        {
            var resolution = (float)Screen.width / Screen.height;
            const float offsetRation = 1.7776f;

            // Aspect ratios wider than about 16:9 use the normal offset; 1920x1080 gives 1.7778
            // and takes this branch, while 1920x1200 gives 1.6 and takes the next one.
            if (resolution - offsetRation > float.Epsilon)
            {
                SetHeight(normalOffset);
                return;
            }
            
            const float additionalOffsetRation = 1.59f;
            if (resolution - additionalOffsetRation > float.Epsilon)
            {
                SetHeight(additionalOffset);
                return;
            }
            
            // Only at ratios of 1.59 or less, such as 4:3, does the offset depend on the top
            // panel: shrunk means additionalOffset, otherwise topPanelToggleOffset is added to it.
            var currentMissionConfiguration = GameState.Settings.missionConfiguration; 
            
            if ((currentMissionConfiguration.faction == GameFaction.Default && resourcePanel.IsShrinked) ||
                (currentMissionConfiguration.faction == GameFaction.Undead && undeadResourcePanel.IsShrinked))
            {
                SetHeight(additionalOffset);
                return;
            }
            
            SetHeight(additionalOffset + topPanelToggleOffset);
        }
        
        public void StartInit()
        {
            var missionSettings = GameState.Settings.missionDifficultyConfiguration.missionEvents;
            _missionSettings = missionSettings;
            
            // Targets without a locale string get no item; a count above 1 is shown as a plain
            // number, such as 5, until progress is filled in.
            for (var i = 0; i < missionSettings.targets.Count; i++)
            {
                if (!string.IsNullOrEmpty(_missionSettings.targets[i].localeString))
                {
                    var target = _missionSettings.targets[i];
                    string leftDown = null;
                    
                    if (target.count > 1)
                    {
                        leftDown = target.count.ToString();
                    }
                    
                    targetItems[target.uiIndex].InitialSet("Missions", target.localeString, false, leftDown);
                    
                }
            }
            
            UpdateTargets();
            
            rectTransform.RebuildContent();

            // Subscribes only to the resource panel of the mission's faction, so the panel moves
            // when that top panel is toggled.
            if (GameState.Settings.missionConfiguration.faction == GameFaction.Default)
            {
                resourcePanel.ToggleEvent.AddListener(OnTopPanelToggle);
                return;
            }
            
            if (GameState.Settings.missionConfiguration.faction == GameFaction.Undead)
            {
                undeadResourcePanel.ToggleEvent.AddListener(OnTopPanelToggle);
            }
        }

        public void GameStateUpdateConsume()
        {
            
        }

        public void UpdateTargets()
        {
            // Only targets with a locale string and a uiIndex inside the item list are updated.
            var valid = GameState.missionTargets.Where(ValidTarget);

            foreach (var target in valid)
            {
                var targetItem = targetItems[target.data.uiIndex];
                // A target counts as done once its current count reaches the required count; for
                // counts above 1, progress is shown as, for example, 3/5.
                var completed = target.currentCount >= target.data.count;
                var leftDown = target.data.count > 1 ?
                    $"{target.currentCount}/{target.data.count}" 
                    :
                    null;
                
                targetItem.SetValues(completed, leftDown);
            }
        }

        public void UpdateViewState()
        {
            // Show and the target refresh run only on the change from hidden to visible, so
            // repeated calls while the panel is visible do nothing.
            if (ShouldUpdateView())
            {
                if (!_isVisible)
                {
                    Show();
                    UpdateTargets();
                    
                    rectTransform.RebuildContent();
                }
                
                return;
            }


            if (_isVisible)
            {
                Hide();
            }
        }

        public void AnimatedHide()
        {
            if (!_isVisible)
            {
                return;
            }
            
            var startPosition = rectTransform.anchoredPosition;
            // Slides the panel left by twice its width over 0.8 seconds; the visibility flag is
            // not changed.
            var endPosition = startPosition + Vector2.left * (rectTransform.sizeDelta.x * 2);
            
            rectTransform.DOAnchorPos(endPosition, 0.8f).SetEase(Ease.InOutCirc);
        }
        
        public void OnPointerEnter(PointerEventData eventData)
        {
            ShowBackground();
            IsOver = true;
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            // The background fades out only once the pointer has left the panel and all its
            // children.
            if (eventData.fullyExited)
            {
                HideBackground(opacityAnimationTime);
            }
            
            IsOver = false;
        }
        
        private bool ValidTarget(MissionTarget target)
        {
            if (string.IsNullOrEmpty(target.data.localeString))
            {
                return false;    
            }
            
            if (target.data.uiIndex < 0)
            {
                return false;
            }
            
            return target.data.uiIndex < targetItems.Count;
        }

        private void OnTopPanelToggle()
        {
            var resolution = (float)Screen.width / Screen.height;
            const float additionalOffsetRation = 1.59f;

            // Above a 1.59 ratio the offset does not depend on the top panel, so nothing moves.
            if (resolution - additionalOffsetRation > float.Epsilon)
            {
                return;
            }

            // Uses the same rule as OnResolutionUpdate, but animates the move over
            // animationTopPanelToggleTime.
            if ((GameState.Settings.missionConfiguration.faction == GameFaction.Default && resourcePanel.IsShrinked) ||
                (GameState.Settings.missionConfiguration.faction == GameFaction.Undead && undeadResourcePanel.IsShrinked))
            {
                rectTransform.DOAnchorPosY(additionalOffset, animationTopPanelToggleTime);
                return;
            }
            
            rectTransform.DOAnchorPosY(additionalOffset + topPanelToggleOffset, animationTopPanelToggleTime);
        }

        private void SetHeight(float y)
        {
            rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, y);
        }
        
        private void ShowBackground()
        {
            // The flag stops repeated pointer enters from starting new fades.
            if (!_isVisible || _isVisibleBackground)
            {
                return;
            }

            _isVisibleBackground = true;
            
            background.DOFade(1, opacityAnimationTime);

            foreach (var targetItem in targetItems)
            {
                if (targetItem.IsActive)
                {
                    targetItem.ShowCounterBack(opacityAnimationTime);
                }
            }
        }

        private void HideBackground(float time)
        {
            if (!_isVisible || !_isVisibleBackground)
            {
                return;
            }

            _isVisibleBackground = false;
            
            background.DOFade(0, time);
            
            foreach (var targetItem in targetItems.Where(targetItem => targetItem.IsActive))
            {
                targetItem.HideCounterBack(time);
            }
        }

        private bool ShouldUpdateView()
        {
            var missionType = GameState.Settings.missionConfiguration.type;
            var mode = GameState.DefaultSettings
                .сommonConfiguration.currentMainSettings.data.showMissionInfo && 
                       (missionType == MissionType.Campaign || missionType == MissionType.Block);
            
            // Requires the showMissionInfo setting, a Campaign or Block mission, no open dialog in
            // either chain, and a closed mission panel.
            return mode && !messageChain.HasAnyDialog && !missionPanel.IsOpened && !tutorialAndMessageChain.HasAnyDialog; 
        }
        
        private void Show()
        {
            if (_isVisible)
            {
                return;
            }

            _isVisible = true;
            // The fade tween is kept so Hide can stop it.
            _tweenFade = canvasGroup.DOFade(1, opacityAnimationTime);
        }
        
        private void Hide()
        {
            if (!_isVisible)
            {
                return;
            }
            
            // Runs before _isVisible is cleared, because HideBackground returns early when the
            // panel is not visible.
            HideBackground(0);
            
            _isVisible = false;
            canvasGroup.alpha = 0;

            // Killing the fade stops a fade-in that is still running from raising the alpha again
            // after it was set to 0.
            _tweenFade?.Kill();
        }

        public void OnLocalizationUpdate()
        {
            // Rebuilds the layout so the item sizes fit the newly localized text.
            rectTransform.RebuildContent();
        }
    }
}
