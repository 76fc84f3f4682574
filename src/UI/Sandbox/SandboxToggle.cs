/*
 * A Unity UI toggle used for sandbox faction and preset buttons, with a label colour that follows
 * selection, an optional icon, pointer hover hooks and a click sound. An Init overload or
 * SetOnSelectCallback installs a single onValueChanged listener. That listener updates visuals
 * through SetSelected and forwards selection to the caller. With _autoInit set, Start installs a
 * sound-only listener instead. _started stays false until Start finishes, so any selection that
 * fires before then is silent.
 */
using Audio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxToggle : Toggle
    {
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_Text _buttonText;
        [SerializeField] private Color32 _selectedFontColor;
        [SerializeField] private Color32 _unselectedFontColor;
        /// <summary>
        /// When true, Start calls AutoInit. A later SetOnSelectCallback still replaces that
        /// listener, because it removes all listeners first.
        /// </summary>
        [SerializeField] private bool _autoInit;
        
        private UnityAction _onPointerEnter;
        private UnityAction _onPointerExit;
        /// <summary>
        /// Set at the end of Start. SetOnSelectCallback checks it so that selections made before
        /// Start play no click sound.
        /// </summary>
        private bool _started;

        protected override void Start()
        {
            base.Start();
            
            if (_autoInit)
            {
                AutoInit();
            }

            _started = true;
        }

        /// <summary>
        /// Recolours the label, then calls OnSelect or OnDeselect with null event data to push the
        /// Selectable's visual selection state. It does not change isOn, so callers can pair it
        /// with SetIsOnWithoutNotify to change the toggle silently.
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (_buttonText != null)
            {
                _buttonText.color = selected ? _selectedFontColor : _unselectedFontColor;
            }

            if (selected)
                OnSelect(null);
            else
                OnDeselect(null);
        }

        public void Init(string text, UnityAction<bool> callback)
        {
            SetText(text);
            SetOnSelectCallback(callback);
        }

        public void Init(Sprite sprite, UnityAction<bool> callback)
        {
            SetIcon(sprite);
            SetOnSelectCallback(callback);
        }

        /// <summary>
        /// The pointer callbacks are stored before the text and icon are set. SetText and SetIcon
        /// write to _buttonText and _icon without a null check, so both fields must be assigned for
        /// this overload.
        /// </summary>
        public void Init(Sprite icon, string text, UnityAction onPointEnter, UnityAction onPointerExit, 
            UnityAction<bool> onClick)
        {
            SetOnPointerEnterCallback(onPointEnter);
            SetOnPointerExitCallback(onPointerExit);
            SetOnSelectCallback(onClick);
            SetText(text);
            SetIcon(icon);
        }
        
        /// <summary>
        /// Plays the click sound only when the toggle turns on. Turning off just restores the
        /// unselected visuals.
        /// </summary>
        private void AutoInit()
        {
            onValueChanged.AddListener(selected =>
            {
                SetSelected(selected);
                
                if (!selected)
                    return;

                AudioManager.PlayUISound(UIAudioEvent.Click);
            });
        }

        public void SetText(string text)
        {
            _buttonText.text = text;
        }

        public void SetIcon(Sprite sprite)
        {
            _icon.sprite = sprite;
        }

        //override function for onValueChange 
        public void SetOnSelectCallback(UnityAction<bool> callback)
        {
            onValueChanged.RemoveAllListeners();

            onValueChanged.AddListener(selected =>
            {
                SetSelected(selected);
                
                // A false value reaches the callback only when the toggle belongs to a group that
                // allows switch-off. In a group that does not, switching to a sibling turns this
                // toggle off silently, and the callback only ever sees true.
                if (group != null && group.allowSwitchOff && !selected)
                {
                    callback.Invoke(false);
                    return;
                }

                if (!selected) return;

                if (_started)
                {
                    AudioManager.PlayUISound(UIAudioEvent.Click);
                }
                
                callback.Invoke(true);
            });
        }

        public void SetOnPointerEnterCallback(UnityAction action)
        {
            _onPointerEnter = action;
        }

        public void SetOnPointerExitCallback(UnityAction action)
        {
            _onPointerExit = action;
        }

        /// <summary>
        /// The base call runs first so the Selectable's highlight is updated before the stored
        /// hover action runs. A null action is skipped.
        /// </summary>
        public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            _onPointerEnter?.Invoke();
        }

        public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            _onPointerExit?.Invoke();
        }
    }
}
