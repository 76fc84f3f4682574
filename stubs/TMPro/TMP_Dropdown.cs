// Stand-in for TextMesh Pro's dropdown (TMPro): options and the chosen index held, onValueChanged raised on change, caption shows the chosen option.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public string text
            {
                get => m_Text;
                set => m_Text = value;
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField] private TMP_Text m_CaptionText;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public TMP_Text captionText
        {
            get => m_CaptionText;
            set => m_CaptionText = value;
        }

        public List<OptionData> options
        {
            get => m_Options;
            set => m_Options = value;
        }

        public DropdownEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public int value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        private void Set(int input, bool sendCallback)
        {
            // The lowest value kept is 0 because this stub has no placeholder; Unity's dropdown
            // with a placeholder also accepts -1.
            var newValue = Mathf.Clamp(input, 0, Math.Max(0, m_Options.Count - 1));
            if (m_Value == newValue)
            {
                return;
            }

            m_Value = newValue;
            RefreshShownValue();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }

        /// <summary>Shows the chosen option's text in the caption, or nothing when there are no options.</summary>
        public void RefreshShownValue()
        {
            if (m_CaptionText == null)
            {
                return;
            }

            m_CaptionText.text = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)].text : string.Empty;
        }
    }
}
