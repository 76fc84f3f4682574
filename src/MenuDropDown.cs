/*
 * Turns a TMP dropdown into a menu option row with optional left and right arrow buttons, hover
 * highlighting from a MenuColorSet and mouse-wheel stepping. The four-argument Init fills the
 * options and value listeners, then calls the two-argument Init. That overload applies the
 * serialized enable flags, sets the starting value without firing listeners and resets the
 * colours. Init has to run before Highlight or UnHighlight, since both read _colorSet.
 */
using System.Collections.Generic;
using Audio;
using ScriptableObjectDefinitions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


    public class MenuDropDown : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IScrollHandler
    {
        [SerializeField] private TMPro.TMP_Dropdown dropdown;
        [SerializeField] private TMPro.TMP_Text nameText;
        [SerializeField] private GameObject backLine;
        [SerializeField] private Button buttonLeft;
        [SerializeField] private Button buttonRight;

        [SerializeField] private bool dropDownEnabled;
        [SerializeField] private bool arrowsEnabled;
        private MenuColorSet _colorSet;


        public void Init(MenuColorSet menuColorSet, int currentValue = 0)
        {
            _colorSet = menuColorSet;
            buttonLeft.gameObject.SetActive(arrowsEnabled);
            buttonRight.gameObject.SetActive(arrowsEnabled);
            dropdown.interactable = dropDownEnabled;
            // Setting the value without notify keeps the caller's callback and the click sound
            // from firing during setup.
            dropdown.SetValueWithoutNotify(currentValue);
            dropdown.RefreshShownValue();
            // Old arrow listeners are removed on every Init so repeated calls do not step twice
            // per click.
            buttonLeft.onClick.RemoveAllListeners();
            buttonRight.onClick.RemoveAllListeners();

            if (arrowsEnabled)
            {
                buttonLeft.onClick.AddListener(DecValue);
                buttonRight.onClick.AddListener(IncValue);
            }
            
            UnHighlight();
        }

        private void IncValue()
        {
            // Stepping wraps around: with 3 options, up from index 2 goes to 0 and down from 0
            // goes to 2. Assigning value fires onValueChanged, so the callback and click sound
            // run.
            dropdown.value = dropdown.value == dropdown.options.Count - 1 ? 0 : dropdown.value + 1;
        }
        
        private void DecValue()
        {
            dropdown.value = dropdown.value == 0 ? dropdown.options.Count - 1 : dropdown.value - 1; 
        }

        public void Init(MenuColorSet menuColorSet, int currentValue, List<string> optionsTexts, UnityEngine.Events.UnityAction<int> onValueChange)
        {
            dropdown.options.Clear();
            foreach (var option in optionsTexts)
            {
                dropdown.options.Add(new TMP_Dropdown.OptionData() { text = option});
            }

            // Replaces any callback from an earlier Init. The caller's callback is added before
            // the click sound.
            dropdown.onValueChanged.RemoveAllListeners();
            dropdown.onValueChanged.AddListener(onValueChange);
            dropdown.onValueChanged.AddListener(x =>
            {
                 AudioManager.PlayUISound(UIAudioEvent.Click);
            });
            Init(menuColorSet, currentValue);
        }

        public void SetInteractableState(bool value)
        {
            // The dropdown stays locked while dropDownEnabled is off, even if value is true, while
            // the arrow buttons follow value alone.
            dropdown.interactable = value && dropDownEnabled;
            buttonLeft.interactable = value;
            buttonRight.interactable = value;
        }

        public void SetValueWithoutEvents(int value)
        {
            dropdown.SetValueWithoutNotify(value);
        }

        public void Highlight()
        {
            nameText.color = _colorSet.highlightedColor1;
            dropdown.captionText.color = _colorSet.pressedColor;
            
            backLine.SetActive(true);
            AudioManager.PlayUISound(UIAudioEvent.Highlight);
        }

        public void UnHighlight()
        {
            nameText.color = _colorSet.defaultColor1;
            dropdown.captionText.color = _colorSet.defaultColor2;
            backLine.SetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Highlight is skipped when the back line is already on, so the highlight sound is not
            // replayed.
            if (!backLine.activeSelf)
            {
                Highlight();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (eventData.fullyExited)
                UnHighlight();
        }
        

        public void OnScroll(PointerEventData data)
        {
            // Scrolling is ignored when the row is inactive or none of the three controls is
            // interactable. A positive y steps to the next option, a negative y to the previous
            // one, and zero does nothing.
            if (!isActiveAndEnabled || !dropdown.interactable && !buttonLeft.interactable && !buttonRight.interactable)
                return;
            var movement = data.scrollDelta;
            if (!data.IsScrolling())
                return;
            if (movement.y > 0)
                IncValue();
            else if (movement.y < 0)
                DecValue();
        }
    }
