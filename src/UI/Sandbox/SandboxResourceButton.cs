/*
 * A clickable label that adds a resource amount in the sandbox panel. Each click plays the UI
 * click sound, runs the action given to Init, and floats a copy of the label upward while it fades
 * out. Hovering switches the label between the selected and unselected font colours.
 */
using Audio;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxResourceButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private TMP_Text _text;

        [SerializeField]
        private Button _button;

        [SerializeField]
        private TMP_Text _animText;

        [SerializeField]
        private float _animTime;

        [SerializeField]
        private float _animHeight;

        [SerializeField]
        private Color32 _selectedFontColor;

        [SerializeField]
        private Color32 _unselectedFontColor;

        private Sequence _sequence;

        private void Start()
        {
            _button.onClick.AddListener(TextAnimate);
            _button.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
            });

            _animText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Both labels show the same text, so the floating copy matches the button.
        /// </summary>
        public void Init(UnityAction clickAction, string text)
        {
            _text.text = text;
            _animText.text = text;

            _button.onClick.AddListener(clickAction);
        }

        /// <summary>
        /// Killing the running sequence first means a quick second click restarts the float from
        /// the origin. Otherwise two tweens would drive the same text at once.
        /// </summary>
        private void TextAnimate()
        {
            _sequence?.Kill();
            _sequence = DOTween.Sequence();
            _animText.color = _selectedFontColor;

            var rectTransform = _animText.GetComponent<RectTransform>();
            rectTransform.anchoredPosition = Vector2.zero;
            _animText.gameObject.SetActive(true);

            _sequence.Append(_animText.DOFade(0, _animTime));
            // Insert at time 0 runs the rise in parallel with the fade. Both last _animTime, so
            // the text reaches _animHeight just as it becomes fully transparent.
            _sequence.Insert(0, rectTransform.DOAnchorPosY(_animHeight, _animTime));
            _sequence.OnComplete(() =>
            {
                // The copy is hidden once the rise ends, so it is only visible while it animates.
                _animText.gameObject.SetActive(false);
            });
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _text.color = _selectedFontColor;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _text.color = _unselectedFontColor;
        }
    }
}
