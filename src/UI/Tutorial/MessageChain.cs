/*
 * Stacks tutorial and character message panels down the screen, newest on top, and slides the
 * whole column on and off the left edge. Init must run before dialogs are shown: it gives every
 * MessageChainItem AlignAllPanels as its hide callback, shows the sandbox message when it applies,
 * and subscribes to the current faction's resource panel toggle. ShowNewDialog moves the last
 * panel in the list to the front and shows it there. AlignAllPanels then tweens each active panel
 * to a Y below the ones above it and invokes the callback stored by Init. The column's own Y comes
 * from GetHeight, which uses the screen aspect ratio and whether the resource panel is shrunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using DG.Tweening;
using Systems.GameStateSystems;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.Events;
using ScriptableObjectDefinitions;
using UI.HelpersStorage;
using UI.MainMenuScripts;
using UI.New;

namespace UI.Tutorial
{
    public class MessageChain : MonoBehaviour, IResolutionUpdateHandler, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Kept in display order: index 0 is the newest panel, and the last index is the one the
        /// next ShowNewDialog reuses.
        /// </summary>
        [SerializeField] private List<MessageChainItem> messagePanels = new();
        [SerializeField] private float alignTime;
        /// <summary>
        /// Vertical gap, in anchored units, added below the sandbox message and below each panel
        /// when stacking.
        /// </summary>
        [SerializeField] private float padding;
        [SerializeField] private float showTime;

        /// <summary>
        /// Column Y for screens with an aspect ratio above 1.7776. Narrower screens use
        /// additionalOffset, and at 1.59 or below they also add topPanelToggleOffset while the
        /// resource panel is not shrunk.
        /// </summary>
        [SerializeField] private float normalOffset;
        [SerializeField] private float additionalOffset;
        [SerializeField] private float topPanelToggleOffset;
        [SerializeField] private float animationTopPanelToggleTime;

        [SerializeField] private ResourcesPanel resourcePanel;
        [SerializeField] private ResourcesPanelUndead undeadResourcePanel;

        /// <summary>
        /// Kept out of messagePanels, so ShowNewDialog never reuses it; while it is active it takes
        /// the top slot of the stack.
        /// </summary>
        [SerializeField] private MessageChainItem sandboxMessage;

        public bool IsOpened => _showed;
        public bool HasAnyDialog
        {
            get
            {
                if (sandboxMessage.Active)
                {
                    return true;
                }
                
                return messagePanels.Any(a => a.Active);
            }
        }
        
        private Sequence _sequence;
        private RectTransform _rectTransform;
        /// <summary>
        /// Supplied by Init and invoked at the end of every AlignAllPanels.
        /// </summary>
        private Action _updateCallback;
        private Vector2 _defaultAnchor;
        private bool _showed;

        /// <summary>
        /// Records the starting anchored position so Show can slide back to its X, and marks the
        /// column as shown.
        /// </summary>
        private void Start()
        {
            _rectTransform = GetComponent<RectTransform>();
            _defaultAnchor = _rectTransform.anchoredPosition;
            _showed = true;
            SetHeight(GetHeight());
        }

        public void Init(Action updateCallback)
        {
            foreach (var panel in messagePanels)
            {
                panel.Init(null, AlignAllPanels);
            }

            ShowSandboxMessage();
            
            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Default)
            {
                resourcePanel.ToggleEvent.AddListener(OnTopPanelToggle);
            }
            else if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                undeadResourcePanel.ToggleEvent.AddListener(OnTopPanelToggle);
            }

            _updateCallback = updateCallback;
        }

        /// <summary>
        /// Moves the last panel to index 0, snaps it to Y 0 and shows it there. The panel is reused
        /// even if it is still active, and then its content is replaced. The returned container
        /// pairs the panel with a fresh show id for HideMessage.
        /// </summary>
        public CharacterMessageHideContainer ShowNewDialog(CharacterMessageContainer messageData)
        {
            var showId = Guid.NewGuid();
            var lowestUnusedPanel = messagePanels[^1];
            messagePanels.Remove(lowestUnusedPanel);
            messagePanels.Insert(0, lowestUnusedPanel);

            var anchorPos = lowestUnusedPanel.rectTransform.anchoredPosition;
            lowestUnusedPanel.rectTransform.anchoredPosition = new(anchorPos.x, 0);

            lowestUnusedPanel.Show(messageData, showId);
            // Pushes older panels down, and may hide the panel that now sits at the last index.
            AlignAllPanels();
            
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);

            return new(lowestUnusedPanel, showId);
        }

        /// <summary>
        /// Does nothing for an invalid container. Otherwise it hides the stored panel with
        /// animation, and when that animation finishes the panel's hide callback realigns the rest.
        /// </summary>
        public void HideMessage(CharacterMessageHideContainer hideContainer)
        {
            if (!hideContainer.IsValid)
            {
                return;
            }
            
            if (hideContainer.Panel != null)
            {
                hideContainer.Panel.Hide();
            }
        }

        /// <summary>
        /// Each HideImmediate also fires AlignAllPanels through the hide callback, so alignment
        /// runs once per panel and once more here.
        /// </summary>
        public void HideAll()
        {
            foreach (var messagePanel in messagePanels)
            {
                messagePanel.HideImmediate();
            }

            AlignAllPanels();
        }

        /// <summary>
        /// Slides the column to X -2900 over showTime; further calls while hidden do nothing.
        /// </summary>
        public void Hide()
        {
            if (!_showed)
            {
                return;
            }

            _showed = false;
            _rectTransform.DOAnchorPosX(-2900, showTime);
            AudioManager.PlayUISound(UIAudioEvent.ScrollClose);
        }
        /// <summary>
        /// Starts from X -2900 at the height for the current screen before sliding in, so a
        /// resolution change made while hidden is applied here.
        /// </summary>
        public void Show()
        {
            _rectTransform.anchoredPosition = new(-2900, GetHeight());

            _showed = true;
            _rectTransform.DOAnchorPosX(_defaultAnchor.x, showTime);
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
        }

        /// <summary>
        /// Skipped while hidden because Show recomputes the height itself.
        /// </summary>
        public void OnResolutionUpdate()
        {
            if (!_showed)
            {
                return;
            }

            SetHeight(GetHeight());
        }

        /// <summary>
        /// Shown only in sandbox missions that are not opened from a load. The title and text are
        /// localization keys.
        /// </summary>
        private void ShowSandboxMessage()
        {
            if (GameState.Settings.missionConfiguration.type != MissionConfiguration.MissionType.Sandbox)
            {
                return;
            }

            if (Options.Options.Instance.currentMissionOpenState == MissionOpenState.Load)
            {
                return;
            }

            var message = new CharacterMessageContainer
            {
                sprite = GameState.Settings.globalSettings.data.uiSettings.counsellorSprite,
                title = "message_title_helper",
                text = "mission_sandbox_message_0"
            };
            
            sandboxMessage.Show(message, Guid.NewGuid());
        }

        /// <summary>
        /// Walks the active panels from top to bottom, starting below the sandbox message. Example:
        /// a sandbox full height of 200 and padding of 10 put the first panel at -210, and if that
        /// panel is 150 tall the next goes to -370. An active panel at the last list index is
        /// hidden, so once a new dialog fills the list the oldest one leaves, and its hide callback
        /// runs this method again.
        /// </summary>
        private void AlignAllPanels()
        {
            var targetY = 0f;

            if (sandboxMessage.Active)
            {
                targetY -= sandboxMessage.GetFullHeight() + padding;
            }
            
            foreach (var panel in messagePanels.Where(a => a.Active).ToArray())
            {
                panel.rectTransform.DOAnchorPosY(targetY, alignTime);
                targetY -= panel.GetFullHeight();
                targetY -= padding;

                if (messagePanels.IndexOf(panel) == messagePanels.Count - 1)
                {
                    panel.Hide();
                }
            }
            _updateCallback?.Invoke();
        }

        /// <summary>
        /// Only screens with an aspect ratio of 1.59 or below react, matching the last branch of
        /// GetHeight. For example, 1920x1200 (1.6) returns early while 1024x768 (about 1.33) moves
        /// the column. A shrunk resource panel lets the column sit at additionalOffset; otherwise
        /// it also drops by topPanelToggleOffset.
        /// </summary>
        private void OnTopPanelToggle()
        {
            if (((float)Screen.width / Screen.height - 1.59f) > float.Epsilon)
            {
                return;
            }
            
            if ((resourcePanel.IsShrinked && GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Default) ||
                (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead && undeadResourcePanel.IsShrinked))
            {
                _rectTransform.DOAnchorPosY(additionalOffset, animationTopPanelToggleTime);
                return;
            }
            
            _rectTransform.DOAnchorPosY(additionalOffset + topPanelToggleOffset, animationTopPanelToggleTime);
        }

        /// <summary>
        /// Subtracting and testing against float.Epsilon amounts to a strict greater-than. Example:
        /// 1920x1080 gives about 1.7778, which is above 1.7776, so normalOffset; 1920x1200 gives
        /// 1.6, so additionalOffset; 1280x1024 gives 1.25 and falls through to the resource panel
        /// check.
        /// </summary>
        private float GetHeight()
        {
            var aspectRatio = (float)Screen.width / Screen.height;
            if (aspectRatio - 1.7776f > float.Epsilon)
            {
                return normalOffset;
            }

            if (aspectRatio - 1.59f > float.Epsilon)
            {
                return additionalOffset;
            }
            
            if ((GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Default && resourcePanel.IsShrinked) || 
                (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead && undeadResourcePanel.IsShrinked))
            {
                return additionalOffset;
            }
            
            return additionalOffset + topPanelToggleOffset;
        }

        private void SetHeight(float y)
        {
            _rectTransform.anchoredPosition = new Vector2(_rectTransform.anchoredPosition.x, y);
        }

        /// <summary>
        /// Waits five frames through UIUpdater before measuring. RecalculateSizeAndPosition resets
        /// each active panel to position zero, so AlignAllPanels must follow to rebuild the stack,
        /// and OnResolutionUpdate restores the column height.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            UIUpdater.CreateDelayedTaskForFrames(() =>
            {
                foreach (var panel in messagePanels.Where(a => a.Active).ToArray())
                {
                    panel.RecalculateSizeAndPosition();
                }

                AlignAllPanels();
                OnResolutionUpdate();
            }, 5);
        }
    }
}
