/*
 * Animates one message panel in and out. Show fills its title and either its text or an image,
 * then plays a tween that widens the panel, slides and fades it to X 0, and grows it to full
 * height. Hide plays the reverse and HideImmediate resets it at once; both clear Active and ShowId
 * and fire the hide callback given to Init, which lets an owner such as MessageChain restack its
 * panels. GetFullHeight measures the content for both the show tween and the owner's layout.
 */
using System;
using DG.Tweening;
using ScriptableObjectDefinitions;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Audio;

namespace UI.Tutorial
{
    public class MessageChainItem : MonoBehaviour, ILocalizationUpdateHandler, ICharacterMessage
    {
        [SerializeField] private Image icon;
        [SerializeField] private Image textImage;
        
        [SerializeField] protected TMP_Text text;
        [SerializeField] protected TMP_Text title;
        [SerializeField] protected GameObject button;
        
        public Canvas canvas;
        public RectTransform rectTransform;
        [SerializeField] private float firstTime;
        [SerializeField] private float secondTime;
        
        [SerializeField] private float width;
        [SerializeField] private float minWidth;
        
        [SerializeField] protected float defaultHeight;
        [SerializeField] private float minHeight;
        [SerializeField] private float outscreenOffset;
        [SerializeField] private float defaultTextHeight;
        [SerializeField] private float additionalOffsetHeight;
        
        private CanvasGroup _canvasGroup;
        protected Sequence _sequence;
        protected Action _hideCallback;
        protected Action _showCallback;
        private CharacterMessageContainer _currentData;
        
        /// <summary>
        /// Set true by Show and false as soon as a hide starts, before its animation ends.
        /// </summary>
        public bool Active { get; protected set; }
        /// <summary>
        /// True only after the show tween completes; false during any show or hide animation.
        /// </summary>
        public bool IsStaticNow { get; protected set; }
        /// <summary>
        /// Guid.Empty while hidden, so a caller can tell whether the panel still shows the message
        /// it started.
        /// </summary>
        public Guid ShowId { get; protected set; }

        /// <summary>
        /// Starts each panel hidden and collapsed to its minimum size.
        /// </summary>
        private void Awake()
        {
            canvas = GetComponent<Canvas>();
            rectTransform = GetComponent<RectTransform>();
            _canvasGroup = GetComponent<CanvasGroup>();
            canvas.enabled = false;
            rectTransform.sizeDelta = new(minWidth, minHeight);
        }

        public void Init(Action showCallback, Action hideCallback)
        {
            _showCallback = showCallback;
            _hideCallback = hideCallback;
        }

        /// <summary>
        /// When data.hasImage is set, the sprite is shown at its native rect size in place of the
        /// text object.
        /// </summary>
        public void Show(CharacterMessageContainer data, Guid showId)
        {
            ShowId = showId;
            Active = true;
            
            _currentData = data;
            UpdateTexts();
            
            icon.sprite = data.sprite;
            
            textImage.gameObject.SetActive(data.hasImage);
            text.gameObject.SetActive(!data.hasImage);

            if (data.hasImage)
            {
                textImage.sprite = data.textImage;
                textImage.rectTransform.sizeDelta = data.textImage.rect.size;
            }
            
            ShowAnimate();
        }

        /// <summary>
        /// Widening runs over firstTime while the slide and fade run over secondTime from the
        /// start; the height growth is appended after the longer of the two. Example: with
        /// firstTime 0.5 and secondTime 0.3, the height grows from 0.5 to 0.8 seconds. The button
        /// stays off until the tween completes, when the show callback runs and IsStaticNow becomes
        /// true.
        /// </summary>
        protected void ShowAnimate()
        {
            if (button != null)
            {
                button.SetActive(false);
            }
            IsStaticNow = false;
            AudioManager.PlayUISound(UIAudioEvent.ScrollOpen);
            
            _sequence?.Kill();
            canvas.enabled = true;
            _sequence = DOTween.Sequence();
            
            _sequence
                .Append(rectTransform.DOSizeDelta(new Vector2(width, minHeight), firstTime).SetEase(Ease.OutElastic))
                .Insert(0, rectTransform.DOAnchorPosX(0, secondTime))
                .Insert(0, _canvasGroup.DOFade(1, secondTime))
                .Append(rectTransform.DOSizeDelta(new Vector2(width, GetFullHeight()), secondTime).SetEase(Ease.InSine))
                .OnComplete(() =>
                {
                    if (button != null)
                    {
                        button.SetActive(true);
                    }

                    _showCallback?.Invoke();
                    _sequence.Kill();
                    IsStaticNow = true;
                });
            _sequence.Play();
        }

        /// <summary>
        /// Resets size, offscreen X, alpha and canvas without animation, and invokes the hide
        /// callback even if the panel was already inactive.
        /// </summary>
        public void HideImmediate()
        {
            Active = false;
            ShowId = Guid.Empty;
            
            if (button != null)
            {
                button.SetActive(false);
            }
            
            _sequence?.Kill();
            rectTransform.sizeDelta = new Vector2(minWidth, minHeight);
            // Offscreen X puts the panel's width plus outscreenOffset to the left of 0.
            rectTransform.anchoredPosition = new Vector2(-width - outscreenOffset, rectTransform.anchoredPosition.y);
            
            _canvasGroup.alpha = 0;
            canvas.enabled = false;
            
            _hideCallback?.Invoke();
        }

        /// <summary>
        /// Height shrinks over secondTime, then width shrinks over firstTime while the panel slides
        /// offscreen and fades, all three starting at secondTime. Example: secondTime 0.3 and
        /// firstTime 0.5 finish at 0.8 seconds, when the canvas is disabled and the hide callback
        /// fires. Active is cleared at once, so a second call returns early.
        /// </summary>
        public void Hide()
        {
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
            _sequence
                .Append(rectTransform.DOSizeDelta(new Vector2(width, minHeight), secondTime).SetEase(Ease.InSine))
                .Append(rectTransform.DOSizeDelta(new Vector2(minWidth, minHeight), firstTime).SetEase(Ease.InSine))
                .Insert(secondTime, rectTransform.DOAnchorPosX(-width - outscreenOffset, firstTime))
                .Insert(secondTime, _canvasGroup.DOFade(0, firstTime));
            IsStaticNow = false;
            
            _sequence.OnComplete(() =>
            {
                canvas.enabled = false;
                _sequence.Kill();
                _hideCallback?.Invoke();
            });
            _sequence.Play();
        }

        /// <summary>
        /// Adds only the content height beyond defaultTextHeight, never less than zero. Example:
        /// defaultHeight 200, defaultTextHeight 60, additionalOffsetHeight 10 and text 100 tall
        /// give 250; text 40 tall gives 210. Reads the data passed to the latest Show.
        /// </summary>
        public virtual float GetFullHeight()
        {
            var textHeight = _currentData.hasImage
                ? _currentData.textImage.rect.size.y
                : text.GetPreferredValues().y;
            
            return defaultHeight + Mathf.Clamp(textHeight - defaultTextHeight, 0, float.MaxValue) + additionalOffsetHeight;
        }
        
        /// <summary>
        /// An empty localizationTableKey takes the keys from the missions strings, otherwise from
        /// that table. The text field is left alone when an image replaces it.
        /// </summary>
        protected virtual void UpdateTexts()
        {
            if (string.IsNullOrEmpty(_currentData.localizationTableKey))
            {
                if (!_currentData.hasImage)
                {
                    text.text = LocalizationStrings.GetMissionsString(_currentData.text);
                }
                
                title.text = LocalizationStrings.GetMissionsString(_currentData.title);
            }
            else
            {
                if (!_currentData.hasImage)
                {
                    text.text = LocalizationStrings.GetStringAtTable(_currentData.localizationTableKey, _currentData.text);
                }
                
                title.text = LocalizationStrings.GetStringAtTable(_currentData.localizationTableKey, _currentData.title);
            }
        }
        
        /// <summary>
        /// Inactive panels keep their old text until their next Show.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            if (Active)
            {
                UpdateTexts();
            }
        }

        /// <summary>
        /// Snaps to full size and position zero without animation; MessageChain calls
        /// AlignAllPanels right after this to restack.
        /// </summary>
        public void RecalculateSizeAndPosition()
        {
            rectTransform.sizeDelta = new(width, GetFullHeight());
            rectTransform.anchoredPosition = Vector2.zero;
        }
    }
}
