/*
 * Button that adds right-click, double-click, repeating hold, and enter and exit events. Holding
 * registers the button with UIUpdater, which drives OnUiUpdate until pointer up, pointer exit or
 * disable unregisters it.
 */
using UI.New;
using UI.InterfacesStorage;
using UI.Utility;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Utility
{
    public class ExtendedButton : Button, IUIUpdateHandler
    {
        /// <summary>
        /// _holdActionTime is the number of seconds between repeated onHold calls once holding has
        /// begun; _preHoldTime is the delay before the first call.
        /// </summary>
        [SerializeField] private float _holdActionTime = 0.2f;
        [SerializeField] private float _preHoldTime = 0.2f;
        public UnityEngine.Events.UnityEvent onRightClick;
        public UnityEngine.Events.UnityEvent onDoubleClick;
        public UnityEngine.Events.UnityEvent onHold;
        public UnityEngine.Events.UnityEvent onEnter;
        public UnityEngine.Events.UnityEvent onExit;

        float _holdTimer = 0;
        
        public override void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable())
                return;

            if (eventData.button == PointerEventData.InputButton.Right)
                onRightClick.Invoke();

            // GetPersistentEventCount counts only listeners set in the Inspector, so listeners
            // added in code do not enable double-click handling. With such a listener, a
            // clickCount of 1 goes to onClick, 2 and 4 go to onDoubleClick, and 3 goes to neither.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // only left click events that don't have a double click event
                if (onDoubleClick.GetPersistentEventCount() == 0 || eventData.clickCount == 1)
                    base.OnPointerClick(eventData);
                else if (eventData.clickCount % 2 == 0)
                    onDoubleClick.Invoke();
            }
        }
        
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            // As with double-click, only Inspector listeners start the hold timer.
            if (onHold.GetPersistentEventCount() > 0)
            {
                _holdTimer = _preHoldTime;
                UIUpdater.AddElementToUpdate(this);
            }
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);
            UIUpdater.RemoveElementFromUpdate(this);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            UIUpdater.RemoveElementFromUpdate(this);
        }

        public void OnUiUpdate()
        {
            // Unscaled time keeps holding working when the time scale is 0 or altered; with both
            // defaults at 0.2, onHold fires at about 0.2 s and then every 0.2 s.
            _holdTimer -= Time.unscaledDeltaTime;
            if (_holdTimer <= 0)
            {
                _holdTimer = _holdActionTime;
                onHold.Invoke();
            }
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);
            onEnter.Invoke();
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);
            UIUpdater.RemoveElementFromUpdate(this);
            onExit.Invoke();
        }

        public void ClearListeners()
        {
            // RemoveAllListeners drops only code-added listeners, and onEnter and onExit are left
            // as they are.
            onRightClick.RemoveAllListeners();
            onDoubleClick.RemoveAllListeners();
            onClick.RemoveAllListeners();
            onHold.RemoveAllListeners();
        }
    }
}
