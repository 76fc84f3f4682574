using Audio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.HelpersStorage
{
    /// <summary>
    /// Modal confirmation window: a title, a message, and either confirm and cancel buttons or a
    /// single OK button. Each button runs its action (which may be null) and closes the window.
    /// </summary>
    public class ConfirmWindow : MonoBehaviour
    {
        [SerializeField] private Canvas _canvas;
        [SerializeField] private TMP_Text _titleText;
        [SerializeField] private TMP_Text _messageText;
        [SerializeField] private Button _confirmButton;
        [SerializeField] private Button _cancelButton;

        public bool Active => _canvas != null && _canvas.enabled;

        public void ShowTwoButtons(string title, string message, UnityAction confirmAction, UnityAction cancelAction = null)
        {
            Show(title, message);
            SetButton(_confirmButton, confirmAction, UIAudioEvent.Click);
            SetButton(_cancelButton, cancelAction, UIAudioEvent.CloseClick);
            _cancelButton.gameObject.SetActive(true);
        }

        public void ShowOneButton(string title, string message, UnityAction confirmAction)
        {
            Show(title, message);
            SetButton(_confirmButton, confirmAction, UIAudioEvent.Click);
            _cancelButton.gameObject.SetActive(false);
        }

        public void Hide()
        {
            _canvas.enabled = false;
        }

        private void Show(string title, string message)
        {
            _titleText.text = title;
            _messageText.text = message;
            _canvas.enabled = true;
        }

        /// <summary>
        /// Old listeners are dropped so reopening the window does not stack earlier actions.
        /// </summary>
        private void SetButton(Button button, UnityAction action, UIAudioEvent sound)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(Hide);
            if (action != null)
            {
                button.onClick.AddListener(action);
            }
            button.onClick.AddListener(() => AudioManager.PlayUISound(sound));
        }
    }
}
