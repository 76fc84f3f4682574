/*
 * Shows a menu button's state by colouring its text and toggling extra elements, based on three
 * flags: interactable, selected (set by Select and Deselect) and highlighted (pointer hover).
 * Every change goes through UpdateView, which reads _text, so Init, or Awake with autoDeselect
 * set, has to run before any state change.
 */
using System.Collections.Generic;
using Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


    public class MainMenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Color selectedColor;
        public Color deselectedColor;
        public Color notInteractableColor;
        public List<GameObject> elementsToEnable = new List<GameObject>();
        public List<GameObject> elementsToDisable = new List<GameObject>();
        public GameObject highlightElement;
        private TMPro.TMP_Text _text;

        private bool _interactable = true;
        private bool _selected;
        private bool _highlighted;

        public bool autoDeselect;
        
        public bool Interactable
        {
            get => _interactable;
            // Turning interactivity off also clears hover and selection, so the button comes back
            // unselected when re-enabled.
            set
            {
                _interactable = value;
                if (!_interactable)
                {
                    _highlighted = false;
                    Deselect();
                    return;
                }
                UpdateView();
            }
        }

        
        public void Init(Color selectedColor, Color deselectedColor, Color notInteractableColor)
        {
            this.selectedColor = selectedColor;
            this.deselectedColor = deselectedColor;
            this.notInteractableColor = notInteractableColor;
            Init();
        }

        public void Init()
        {
            _text = GetComponentInChildren<TMPro.TMP_Text>(true);
            _text.raycastTarget = false;

            // Raycasts are turned off for the text and for child images, so only this object's own
            // graphic takes pointer hits.
            foreach (var image in GetComponentsInChildren<Image>(true))
            {
                if (image.gameObject != gameObject)
                {
                    image.raycastTarget = false;
                }
            }
           
            UpdateView();
        }

        private void Awake()
        {
            if (autoDeselect)
            {
                if (_text == null)
                {
                     _text = GetComponentInChildren<TMPro.TMP_Text>(true);
                }
                UpdateView();
            }
        }

        private void OnDisable()
        {
            // Clears hover so a button that was disabled mid-hover is not highlighted on its next
            // update.
            _highlighted = false;
        }

        public void Select()
        {
            if (!Interactable)
                return;
            _selected = true;
            UpdateView();
        }

        public void Deselect()
        {
            _selected = false;
            UpdateView();
        }

        private void UpdateView()
        {
            foreach (var element in elementsToEnable)
            {
                element.SetActive(_selected);
            }

            foreach (var element in elementsToDisable)
            {
                element.SetActive(!_selected);
            }

            // An interactable button uses selectedColor when hovered or selected and
            // deselectedColor otherwise. A non-interactable button always uses
            // notInteractableColor.
            _text.color = _interactable
                ? _highlighted || _selected ? selectedColor : deselectedColor
                : notInteractableColor;
            if (highlightElement)
            {
                highlightElement.SetActive(_highlighted && _interactable );
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // The highlight sound plays on every enter, including for non-interactable buttons.
            AudioManager.PlayUISound(UIAudioEvent.Highlight);
            _highlighted = true;
      
            UpdateView();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // fullyExited is false when the pointer only moved onto a child, so hover is kept
            // until the pointer leaves the whole button.
            if (!eventData.fullyExited)
                return;
            _highlighted = false;
            UpdateView();
        }
    }
