/*
 * Forwards UI scroll events that reach this object to an action set at runtime; with no action
 * set, scrolling does nothing.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UI.Utility
{
    public class ScrollHandler : MonoBehaviour, IScrollHandler
    {
        UnityAction<PointerEventData> _scrollAction = null;

        public void SetAction(UnityAction<PointerEventData> scrollAction) => _scrollAction = scrollAction;
        
        /// <summary>
        /// The EventSystem skips disabled behaviours, so disabling this stops forwarding.
        /// </summary>
        public void SetEnabled(bool value) => enabled = value;

        // -- IScrollHandler
        public void OnScroll(PointerEventData eventData)
        {
            _scrollAction?.Invoke(eventData);
        }
    }
}
