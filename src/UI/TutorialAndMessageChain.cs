/*
 * Stacks character dialog panels, a tutorial message and a sandbox message vertically, and slides
 * the whole column in and out horizontally. ShowNewDialog recycles the panel at the end of
 * _messagePanels by moving it to the front, so newer dialogs sit at the top and older ones drift
 * toward the end, and then realigns every active panel. Panels receive AlignAllPanels as a
 * callback through Init, and callers keep the returned container, which pairs the panel with a
 * fresh Guid, to hide that dialog later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using DG.Tweening;
using ScriptableObjectDefinitions;
using UI.New;
using UnityEngine;

namespace UI
{
    public class TutorialAndMessageChain : MonoBehaviour
    {
        [SerializeField] private List<CharacterMessagePanel> _messagePanels = new List<CharacterMessagePanel>();
        
        [SerializeField] private float _alignTime;
        [SerializeField] private float _padding;
        [SerializeField] private float _showTime;
        [SerializeField] private TutorialMessage _tutorialMessage;
        [SerializeField] private CharacterMessagePanel _sandboxMessage;
        
        private Sequence _sequence;
        private RectTransform _rectTransform;
        private Vector2 _startAnchoredPosition;
        private bool _showed;

        public bool HasAnyDialog
        {
            get
            {
                if (_tutorialMessage.Active == true)
                {
                    return true;
                }

                // The sandbox message does not count toward this check.
                return _messagePanels.Any(a => a.Active == true);
            }
        }

        public bool IsOpened => _showed;

        public bool IsTutorialMessageStatic => _tutorialMessage.IsStaticNow;

        private void Start()
        {
            _rectTransform = GetComponent<RectTransform>();
            // The column starts shown, and its starting X is kept as the target for Show.
            _startAnchoredPosition = _rectTransform.anchoredPosition;
            _showed = true;
        }

        public void Init(MissionEventsDefinition events, CommonConfigurationDefinition commonSettings)
        {
            foreach (var panel in _messagePanels)
            {
                panel.Init(null, AlignAllPanels);
            }
        }
        
        public CharacterMessageHideContainer ShowNewDialog(CharacterMessageContainer messageData)
        {
            var guid = Guid.NewGuid();

            var panel = _messagePanels[_messagePanels.Count - 1];
            _messagePanels.Remove(panel);
            _messagePanels.Insert(0, panel);
            // The recycled panel starts from the top before AlignAllPanels animates it to its
            // slot.
            panel.rectTransform.anchoredPosition = new Vector2(panel.rectTransform.anchoredPosition.x, 0f);

            panel.Show(messageData, guid);
            AlignAllPanels();
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
            UIViewManager.UpdateMissionPanelInfoViewState();
            return new CharacterMessageHideContainer(panel, guid);
        }

        public void ShowNewTutorialStep(TutorialMessageData data)
        {
            _tutorialMessage.ShowNewStep(data);
            UIViewManager.UpdateMissionPanelInfoViewState();
        }

        public void UpdateTutorialStep(int check1Value = 0, int check2Value = 0)
        {
            _tutorialMessage.UpdateStep(check1Value, check2Value);
        }

        public void HideMessage(CharacterMessageHideContainer hideContainer)
        {

            // Containers that report themselves invalid are ignored.
            if (!hideContainer.IsValid) return;

            if (hideContainer.Panel != null)
            {
                hideContainer.Panel.Hide();
            }
        }

        public void HideTutorial()
        {
            _tutorialMessage.Hide();
            _tutorialMessage.Init(null, null);
            UIViewManager.UpdateMissionPanelInfoViewState();
        }

        public void SetTutorialAsCampaign()
        {
            _tutorialMessage.SetAsCampaign();
        }

        public void AlignAllPanels()
        {
            // Layout runs downward from 0: with an active 100-high tutorial, padding 10, no
            // sandbox and active panels 50 and 60 high, the panels go to -110 and -170.
            var yPos = 0f;
            if (_tutorialMessage.Active == true)
            {
                yPos -= _tutorialMessage.GetFullHeight() + _padding;
            }

            if (_sandboxMessage.Active == true)
            {
                yPos -= _sandboxMessage.GetFullHeight() + _padding;
            }

            foreach (var panel in _messagePanels.Where(a => a.Active == true).ToArray())
            {
                panel.rectTransform.DOAnchorPosY(yPos, _alignTime);
                yPos -= panel.GetFullHeight();
                yPos -= _padding;
                // An active panel at the final list index is hidden once placed; since new dialogs
                // enter at index 0, that is the oldest one.
                if (_messagePanels.IndexOf(panel) == _messagePanels.Count - 1)
                {
                    panel.Hide();
                }
            }
        }

        public void Hide()
        {
            // Only the first call while shown slides the column off to X -1200 and plays the close
            // sound; Show always animates back.
            if (!_showed) return;
            _showed = false;
            _rectTransform.DOAnchorPosX(-1200f, _showTime);
            
            AudioManager.PlayUISound(UIAudioEvent.ScrollClose);
        }
        
        public void Show()
        {
            _showed = true;
            _rectTransform.DOAnchorPosX(_startAnchoredPosition.x, _showTime);
            
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
        }
    }
}
