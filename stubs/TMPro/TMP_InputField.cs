// Stand-in for TextMesh Pro's input field (TMPro): text kept within its limit and mirrored to its text component; focus, edit and submit events raised.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected int m_CharacterLimit;
        [SerializeField] protected string m_Text = string.Empty;

        private bool _isFocused;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>
        /// Nothing in this stub invokes onSubmit, whereas Unity's field raises it when the user
        /// submits with Enter.
        /// </summary>
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public TMP_Text textComponent
        {
            get => m_TextComponent;
            set => m_TextComponent = value;
        }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        /// <summary>The largest number of characters the field keeps; 0 means no limit.</summary>
        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                SetText(m_Text, true);
            }
        }

        public bool isFocused => _isFocused;

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit)
            {
                value = value.Substring(0, m_CharacterLimit);
            }

            if (m_TextComponent != null)
            {
                m_TextComponent.text = value;
            }

            if (m_Text == value)
            {
                return;
            }

            m_Text = value;
            if (sendCallback)
            {
                onValueChanged.Invoke(m_Text);
            }
        }

        /// <summary>
        /// Focus takes effect at once here; Unity's field becomes focused only on its next update.
        /// </summary>
        public void ActivateInputField()
        {
            _isFocused = true;
        }

        /// <summary>Ends editing: the field loses focus and onEndEdit receives the text.</summary>
        public void DeactivateInputField()
        {
            if (!_isFocused)
            {
                return;
            }

            _isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public void ReleaseSelection()
        {
            if (EventSystem.current != null && !EventSystem.current.alreadySelecting)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(m_Text);
            base.OnDeselect(eventData);
        }
    }
}
