/*
 * Shows credits that fade in and then scroll upward for DURATION seconds, then invoke a completion
 * callback. Click skips to the end by invoking the callback and hiding. Hide kills the sequence,
 * so the completion callback does not fire a second time.
 */
using System;
using DG.Tweening;
using Unity.Mathematics;
using UnityEngine;

namespace UI
{
    public class Credits : MonoBehaviour
    {
        public const float DURATION = 120f;

        private Sequence _sequence;
        [SerializeField] private Canvas _canvas;
        [SerializeField] private RectTransform _rect;
        private Action _completeCallback;

        public void Show(Action completeCallback)
        {
            _completeCallback = completeCallback;
            _sequence?.Kill();
            _sequence = DOTween.Sequence(); 
            _canvas.enabled = true;
            _rect.anchoredPosition = Vector2.zero;
            var group = _canvas.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            _sequence.Append(group.DOFade(1f, 0.7f));
            // Target y is the credits' own height plus the parent's height, so the scroll starts
            // from position zero and moves the whole block past the top of its parent.
            _sequence.Append(
                _rect.DOAnchorPosY(_rect.rect.height + ((RectTransform)_rect.transform.parent).rect.height, DURATION).SetEase(Ease.Linear)
                );
            _sequence.OnComplete(() =>
            {
                _completeCallback?.Invoke();
            });
        }

        public void Click()
        {
            _completeCallback?.Invoke();
            Hide();
        }
        
        public void Hide()
        {
            _canvas.enabled = false;
            _sequence?.Kill();
        }
    }
}
