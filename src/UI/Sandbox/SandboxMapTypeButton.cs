/*
 * Map-type button that shows a map's name and icon. Init must run before the first hover, because
 * pointer enter invokes the stored hover callback. Hovering highlights the name, plays a sound and
 * runs that callback, leaving restores the name's colour, and a click plays a sound and runs the
 * click callback.
 */
using Audio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxMapTypeButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_Text _mapName;
        [SerializeField] private Button _button;
        [SerializeField] private Color32 _selectedFontColor;
        [SerializeField] private Color32 _unselectedFontColor;
        
        private UnityAction _onPointEnter;
        private UnityAction _onCLick;
        
        public void Init(Sprite sprite, string name, UnityAction onPointEnter, UnityAction onClick)
        {
            _onPointEnter = onPointEnter;
            _onCLick = onClick;

            // Runtime listeners are cleared first so repeated Init calls do not stack click
            // handlers.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
                _onCLick.Invoke();
            });

            _mapName.text = name;
            _icon.sprite = sprite;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _mapName.color = _selectedFontColor;
            AudioManager.PlayUISound(UIAudioEvent.Slider);
            // Throws if Init has not yet stored the hover callback.
            _onPointEnter.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _mapName.color = _unselectedFontColor;
        }
    }
}
