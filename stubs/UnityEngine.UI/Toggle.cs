// Stand-in for uGUI's Toggle and ToggleGroup (UnityEngine.UI): on/off state kept, onValueChanged raised on change, one toggle on per group.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set => Set(value, true);
        }

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                if (m_Group == value)
                {
                    return;
                }

                if (m_Group != null)
                {
                    m_Group.UnregisterToggle(this);
                }

                m_Group = value;
                if (m_Group != null && IsActive())
                {
                    m_Group.RegisterToggle(this);
                    if (m_IsOn)
                    {
                        m_Group.NotifyToggleOn(this, true);
                    }
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Group != null)
            {
                m_Group.RegisterToggle(this);
                if (m_IsOn)
                {
                    m_Group.NotifyToggleOn(this, true);
                }
            }
        }

        protected override void OnDisable()
        {
            if (m_Group != null)
            {
                m_Group.UnregisterToggle(this);
            }

            base.OnDisable();
        }

        /// <summary>
        /// In an active group that does not allow switch-off, the toggle that is on stays on; turning one
        /// on turns the others in its group off.
        /// </summary>
        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value)
            {
                return;
            }

            var inActiveGroup = m_Group != null && m_Group.isActiveAndEnabled && IsActive();
            // Unity's Toggle instead sets the last toggle back on and still raises onValueChanged
            // with true; here the call returns with no change and no event.
            if (!value && inActiveGroup && !m_Group.allowSwitchOff && !m_Group.AnyOtherToggleOn(this))
            {
                return;
            }

            m_IsOn = value;
            if (value && inActiveGroup)
            {
                m_Group.NotifyToggleOn(this, sendCallback);
            }

            if (sendCallback)
            {
                onValueChanged.Invoke(m_IsOn);
            }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }

            isOn = !isOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;

        private readonly List<Toggle> _toggles = new List<Toggle>();

        public bool allowSwitchOff
        {
            get => m_AllowSwitchOff;
            set => m_AllowSwitchOff = value;
        }

        internal void RegisterToggle(Toggle toggle)
        {
            if (!_toggles.Contains(toggle))
            {
                _toggles.Add(toggle);
            }
        }

        internal void UnregisterToggle(Toggle toggle)
        {
            _toggles.Remove(toggle);
        }

        /// <summary>Turns every other registered toggle off.</summary>
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            // No check is made that the toggle is registered; Unity's ToggleGroup throws an
            // ArgumentException for a toggle outside the group.
            foreach (var other in _toggles.ToArray())
            {
                if (other == toggle || !other.isOn)
                {
                    continue;
                }

                if (sendCallback)
                {
                    other.isOn = false;
                }
                else
                {
                    other.SetIsOnWithoutNotify(false);
                }
            }
        }

        internal bool AnyOtherToggleOn(Toggle toggle)
        {
            return _toggles.Exists(t => t != toggle && t.isOn);
        }

        public bool AnyTogglesOn()
        {
            return _toggles.Exists(t => t.isOn);
        }
    }
}
