/*
 * Cycles one text field through a list of alert messages, switching every two seconds of unscaled
 * time while running. SetAlerts replaces the list and, if the message currently shown is still
 * present, keeps showing it at its new position; otherwise it restarts from the first message. An
 * empty list stops the cycling and hides the text. Awake creates the list, so SetAlerts must not
 * run before it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace UI
{
    public class ObjectAlertMessagePanel : MonoBehaviour
    {
        [SerializeField] private TMP_Text _alertMessage;

        /// <summary>
        /// Owned copy of the messages; SetAlerts clears and refills it rather than keeping the
        /// caller's list.
        /// </summary>
        private List<string> _alertMessages;
        /// <summary>
        /// Seconds left before the next switch, counted down in Update.
        /// </summary>
        private float _counter;
        private int _currentIndex;
        private bool _running;

        private const float ALERTS_CHANGE_COOLDOWN = 2f;
        
        public void SetAlerts(List<string> messages)
        {
            var needToSave = false;
            
            // Guards the lookup into the old list; after an empty list, _currentIndex is 0 and
            // Count is 0, so no lookup happens.
            if (_currentIndex < _alertMessages.Count)
            {
                for (int i = 0; i < messages.Count; i++)
                {
                    // The first equal message wins, so with duplicates the index moves to the
                    // earliest copy.
                    if (messages[i].Equals(_alertMessages[_currentIndex]))
                    {
                        needToSave = true;
                        _currentIndex = i;
                        break;
                    }
                }
            }

            _alertMessages.Clear();
            _alertMessages.AddRange(messages);

            if (!needToSave)
            {
                _counter = 0f;
                _currentIndex = 0;
            }

            // The list was already emptied above, so clearing here leaves nothing to cycle and
            // hides the text.
            if (messages.Count == 0)
            {
                Clear();
                return;
            }
            
            ShowAlert();
            RunAlerts();
        }

        /// <summary>
        /// Stops the cycling and hides the text but keeps the stored messages.
        /// </summary>
        public void Clear()
        {
            _running = false;
            if (_alertMessage.enabled)
            {
                _alertMessage.enabled = false;
            }
        }

        private void RunAlerts()
        {
            _running = true;
            if (!_alertMessage.enabled)
            {
                _alertMessage.enabled = true;
            }
        }

        private void Awake()
        {
            _alertMessages = new List<string>();
            _counter = 0f;
            _currentIndex = 0;
        }

        private void ShowAlert()
        {
            _alertMessage.text = _alertMessages[_currentIndex];
        }

        private void Update()
        {
            if (!_running || _alertMessages.Count <= 0)
            {
                return;
            }

            // Unscaled time keeps the messages cycling even when the game's time scale is zero.
            _counter -= Time.unscaledDeltaTime;
            if (_counter > 0f)
            {
                return;
            }

            _counter = ALERTS_CHANGE_COOLDOWN;
            _currentIndex++;
            // Wraps back to the first message after the last one.
            if (_currentIndex >= _alertMessages.Count)
            {
                _currentIndex = 0;
            }

            ShowAlert();
        }
    }
}
