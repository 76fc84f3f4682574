/*
 * Drop-down whose current choice is shown as a clone of the chosen option button, placed first
 * among this object's children. Clicking the clone toggles the option list, and _image.enabled
 * serves as the expanded flag. While expanded, the drop-down is registered with UIUpdater so
 * OnUiUpdate can close it on any key or mouse press that does not hit this object.
 */
using System.Collections.Generic;
using System.Linq;
using Audio;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UI.Sandbox
{
    public class SandboxDropDown : MonoBehaviour, IUIUpdateHandler
    {
        [SerializeField] private Button _currentOptionButton;
        [SerializeField] private Button[] _optionsButtons;
        [SerializeField] private GraphicRaycaster _raycaster;
        [SerializeField] private Image _image;
        private bool _initialized;

        /// <summary>
        /// Initializes here only for options assigned in the Inspector that SetOptions has not
        /// already wired.
        /// </summary>
        private void Start()
        {
            if(_optionsButtons.Length>0 && !_initialized)
                Init();
        }

        private void Init()
        {
            _initialized = true;
            for (var i = 0; i < _optionsButtons.Length; i++)
            {
                // Copies the loop variable so each listener captures its own index.
                var index = i;
                _optionsButtons[i].onClick.AddListener(() =>
                {
                    SelectOption(index);
                });
            }

            // Init shows option 0 as current, so it needs at least one option button.
            UpdateCurrent(0);
            Minimize();
        }
        /// <summary>
        /// Uses the background image's enabled state as the open/closed flag.
        /// </summary>
        public void Toggle()
        {
            if (!_image.enabled)
            {
                Expand();
                return;
            }
            
            Minimize();
        }

        public void Expand()
        {
            UIUpdater.AddElementToUpdate(this);

            foreach (var option in _optionsButtons)
            {
                option.gameObject.SetActive(true);
            }
            _image.enabled = true;
        }

        public void Minimize()
        {
            UIUpdater.RemoveElementFromUpdate(this);

            foreach (var option in _optionsButtons)
            {
                option.gameObject.SetActive(false);
            }
            _image.enabled = false;
        }

        public void SelectOption(int index, bool withSound = true)
        {
            UpdateCurrent(index);
            if(withSound)
                AudioManager.PlayUISound(UIAudioEvent.Click);
            
            Minimize();
        }

        /// <summary>
        /// Replaces the options and wires them again, adding listeners to the new buttons and
        /// rebuilding the current-choice clone.
        /// </summary>
        public void SetOptions(Button[] buttons)
        {
            _optionsButtons = buttons;
            Init();
        }

        public void OnUiUpdate()
        {
            if (Input.anyKeyDown)
            {
                PointerEventData pointerEventData = new PointerEventData(EventSystem.current);
                pointerEventData.position = Input.mousePosition;
                List<RaycastResult> results = new List<RaycastResult>();
                
                _raycaster.Raycast(pointerEventData, results);

                // Closes only when no raycast hit is this drop-down's own GameObject.
                if (results.All(r => r.gameObject != gameObject))
                {
                    Minimize();
                    UIUpdater.RemoveElementFromUpdate(this);
                }
            }
        }

        private void UpdateCurrent(int index)
        {
            // Destroys the previous clone so only one current-choice button exists.
            if(_currentOptionButton!=null)
                Destroy(_currentOptionButton.gameObject);
            
            _currentOptionButton = Object.Instantiate(_optionsButtons[index], transform);
            _currentOptionButton.transform.SetSiblingIndex(0);
            // Clears the click event copied from the option so the clone toggles the list instead
            // of reselecting.
            _currentOptionButton.onClick = new Button.ButtonClickedEvent();
            _currentOptionButton.onClick.AddListener(Toggle);
            _currentOptionButton.gameObject.SetActive(true);
            // Puts the clone into its selected visual state.
            _currentOptionButton.OnSelect( null);
        }
    }
}
