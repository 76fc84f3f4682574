/*
 * Toggles a UI panel between its starting size and an enlarged size by tweening the
 * RectTransform's sizeDelta with DOTween, optionally playing a click sound. Awake stores the
 * starting sizeDelta as the shrunk size and derives the expanded size from the rect and fullSize,
 * so fullSize must be set before Awake runs. Expand, Shrink and SwitchExpandedStatus share the
 * _isExpanded flag, and a click on the panel flips it only when selfClickable is set.
 */
using Audio;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.ComponentsMono
{
    [RequireComponent(typeof(RectTransform))]
    public class ExpandablePanel : MonoBehaviour, IPointerClickHandler
    {
        public bool selfClickable;
        
        private RectTransform _rectTransform;
        private bool _isExpanded;

        private Vector2 _shrinkedSize;
        private Vector2 _expandedSize;
        /// <summary>
        /// Per-axis multiplier applied to the panel's initial rect size to get the expanded size;
        /// the default of one on both axes leaves the size unchanged.
        /// </summary>
        public Vector2 fullSize = Vector2.one;
        [SerializeField] private float _expandTime;

        public void Expand(bool withSound)
        {
            if (withSound)
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
            }
            // The flag flips as soon as the tween starts, so a switch made mid-tween heads back
            // the other way.
            _isExpanded = true;
            _rectTransform.DOSizeDelta(_expandedSize, _expandTime);
        }
        
        public void Shrink(bool withSound)
        {
            if (withSound)
            {
                AudioManager.PlayUISound(UIAudioEvent.CloseClick);
            }
            _isExpanded = false;
            _rectTransform.DOSizeDelta(_shrinkedSize, _expandTime);
        }
        
        
        public void SwitchExpandedStatus(bool withSound = true)
        {
            if (_isExpanded)
            {
                Shrink(withSound);
            }
            else
            {
                Expand(withSound);
            }
        }

        public void Awake()
        {
            _rectTransform = GetComponent<RectTransform>();
            _shrinkedSize = _rectTransform.sizeDelta;
            
            Vector2 initialSize = _rectTransform.rect.size;
            Vector2 diff = initialSize - _shrinkedSize;
            // diff is the part of the size that comes from the anchors rather than sizeDelta. It
            // is subtracted because the result is a sizeDelta. Example: a rect of 200x100 with
            // sizeDelta 0x0 and fullSize (2,1) gives diff (200,100) and an expanded sizeDelta of
            // (400,100) minus (200,100), which is (200,0), so the rect becomes 400x100.
            _expandedSize = new Vector2(initialSize.x * fullSize.x, initialSize.y * fullSize.y) - diff;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!selfClickable)
            {
                return;
            }
            SwitchExpandedStatus();
        }
    }
}
