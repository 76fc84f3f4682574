/*
 * Animates a slide-in message panel with an icon, a title and either body text or a body image,
 * and tracks which show request it currently serves. Show stores the data, fills it in and runs a
 * two-phase open. Hide runs the reverse and clears ShowId. CharacterMessageHideContainer pairs a
 * panel with the id it was shown with, so a caller can tell later whether that showing is still
 * the current one. Init's show and hide callbacks fire when the respective animations complete.
 */
using System;
using Audio;
using DG.Tweening;
using ScriptableObjectDefinitions;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UI.New;
using UI.InterfacesStorage;
using Unity.Collections;

namespace UI
{
    /// <summary>
    /// Becomes invalid once the panel is hidden, is shown again under a different id, or Clear is
    /// called.
    /// </summary>
    public struct CharacterMessageHideContainer
    {
        private ICharacterMessage _panel;
        private Guid _showId;

        public bool IsValid => _panel != null && _panel.ShowId == _showId;
        public ICharacterMessage Panel => _panel;
        
        public CharacterMessageHideContainer(ICharacterMessage panel, Guid showId)
        {
            _panel = panel;
            _showId = showId;
        }

        public void Clear()
        {
            _panel = null;
        }
    }
    
    public class CharacterMessagePanel : MonoBehaviour, ILocalizationUpdateHandler, ICharacterMessage
    {
        [SerializeField] protected Image _icon;
        [SerializeField] private Image _textImage;
        [SerializeField] protected TMP_Text _text;
        [SerializeField] protected TMP_Text _title;
        [SerializeField] protected GameObject button;
        public Canvas canvas;
        public RectTransform rectTransform;
        [SerializeField] private float _firstTime;
        [SerializeField] private float _secondTime;
        [SerializeField] private float _width;
        [SerializeField] private float _minWidth;
        [SerializeField] protected float _defaultHeight;
        [SerializeField] private float _minHeight;
        [SerializeField] private float _outscreenOffset;
        [SerializeField] private float _defaultTextHeight;

        private CanvasGroup _canvasGroup;

        public bool Active { get; protected set; }
        public bool IsStaticNow { get; protected set; }
        /// <summary>
        /// Set by Show and reset to Guid.Empty at the start of Hide, so hide containers fail their
        /// IsValid check as soon as the hide begins.
        /// </summary>
        public Guid ShowId { get; protected set; }
        
        private void Awake()
        {
            canvas = GetComponent<Canvas>();
            rectTransform = GetComponent<RectTransform>();
            _canvasGroup = GetComponent<CanvasGroup>();
            // Panel starts invisible and collapsed to its minimum size until Show opens it.
            canvas.enabled = false;
            rectTransform.sizeDelta = new Vector2(_minWidth, _minHeight);
        }

        protected Sequence _sequence;
        protected Action _hideCallback;
        protected Action _showCallback;
        
        private CharacterMessageContainer _currentData;
        
        public void Init(Action showCallback, Action hideCallback)
        {
            _showCallback = showCallback;
            _hideCallback = hideCallback;
        }
        
        public void Show(CharacterMessageContainer data, Guid showId)
        {
            ShowId = showId;
            Active = true;
            _currentData = data;
            UpdateTexts();
            _icon.sprite = data.sprite;
            _textImage.gameObject.SetActive(data.hasImage);
            _text.gameObject.SetActive(!data.hasImage);
            if (data.hasImage)
            {
                _textImage.sprite = data.textImage;
                // The body image takes its sprite's native rect size, and GetFullHeight reads the
                // same size.
                _textImage.rectTransform.sizeDelta = data.textImage.rect.size;
            }
            
            ShowAnimate();
        }

        protected void ShowAnimate()
        {
            // The optional button stays inactive while the panel animates and is enabled only when
            // the open sequence completes.
            if (button != null)
            {
                button.SetActive(false);
            }
            IsStaticNow = false;
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
            canvas.enabled = true;
            // Killing the previous sequence stops a running hide, so its completion callback does
            // not disable the canvas after this show.
            _sequence?.Kill();
            _sequence = DOTween.Sequence();
            // First phase widens the panel with an elastic ease while it slides to x 0 and fades
            // in; the height grows in a second phase appended after this one ends.
            _sequence.Append(rectTransform.DOSizeDelta(new Vector2(_width, _minHeight), _firstTime).SetEase(Ease.OutElastic));
            _sequence.Insert(0f, rectTransform.DOAnchorPosX(0, _secondTime));
            _sequence.Insert(0f, _canvasGroup.DOFade(1f, _secondTime));
            _sequence.Append(rectTransform.DOSizeDelta(new Vector2(_width, GetFullHeight()), _secondTime).SetEase(Ease.InSine));
            _sequence.OnComplete(() =>
            {
                if (button != null)
                {
                    button.SetActive(true);
                }
                _showCallback?.Invoke();
                _sequence.Kill();
                // IsStaticNow turns true only after the full open animation, and Hide sets it
                // false again.
                IsStaticNow = true;
            });
            _sequence.Play();
        }

        public void Hide()
        {
            // Repeated Hide calls do nothing, so the close sound and hide callback happen once per
            // showing.
            if (!Active)
            {
                return;
            }
            
            AudioManager.PlayUISound(UIAudioEvent.ScrollClose);
            Active = false;
            ShowId = Guid.Empty;
            if (button != null)
            {
                button.SetActive(false);
            }
            _sequence?.Kill();
            _sequence = DOTween.Sequence();
            _sequence.Append(rectTransform.DOSizeDelta(new Vector2(_width, _minHeight), _secondTime).SetEase(Ease.InSine));
            _sequence.Append(rectTransform.DOSizeDelta(new Vector2(_minWidth, _minHeight), _firstTime).SetEase(Ease.InSine));
            // Slides out and fades after the height shrink, in parallel with the width shrink, to
            // x = -(_width + _outscreenOffset), e.g. -650 for 600 and 50.
            _sequence.Insert(_secondTime, rectTransform.DOAnchorPosX(-_width - _outscreenOffset, _firstTime));
            _sequence.Insert(_secondTime, _canvasGroup.DOFade(0f, _firstTime));
            IsStaticNow = false;
            _sequence.OnComplete(() =>
            {
                canvas.enabled = false;
                _sequence.Kill();
                _hideCallback?.Invoke();
            });
            _sequence.Play();
        }

        public virtual float GetFullHeight()
        {
            // Extra content height above the default text height is added to the default panel
            // height, never less than zero: default 200, text slot 80, content 130 gives 250, and
            // content 60 gives 200.
            return _defaultHeight + Mathf.Clamp((_currentData.hasImage ? _currentData.textImage.rect.size.y : _text.GetPreferredValues().y) - _defaultTextHeight, 0f, float.MaxValue);
        }

        protected virtual void UpdateTexts()
        {
            // Without a localization table key the stored strings go through GetMissionsString;
            // with one they are looked up in that table. Body text is skipped when an image
            // replaces it.
            if (string.IsNullOrEmpty(_currentData.localizationTableKey))
            {
                if (!_currentData.hasImage)
                {
                    _text.text = _currentData.text.GetMissionsString();
                }
                _title.text = _currentData.title.GetMissionsString();
                return;
            }
            if (!_currentData.hasImage)
            {
                _text.text = LocalizationStrings.GetStringAtTable(_currentData.localizationTableKey, _currentData.text);
            }
            _title.text = LocalizationStrings.GetStringAtTable(_currentData.localizationTableKey, _currentData.title);
        }
        public void OnLocalizationUpdate()
        {
            // Inactive panels skip the refresh; Show calls UpdateTexts again on the next showing.
            if (!Active)
            {
                return;
            }
            UpdateTexts();
        }
    }
}
