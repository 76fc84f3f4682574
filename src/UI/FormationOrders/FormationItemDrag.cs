/*
 * Drag handle of a formation row. It tints dragIcon with the active colour while the handle is
 * hovered or dragged and with the normal colour otherwise, and raises its begin-drag, drag,
 * end-drag and right-click UnityEvents when the matching pointer events arrive. _hasDrag and
 * _hasHover together decide the colour, so moving off the handle during a drag keeps it active
 * until the drag ends. Initialize must supply both colours first, and it adds the HintableElement
 * on this GameObject to the caller's list.
 */
using Audio;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

namespace UI.FormationOrders
{
    [System.Serializable]
    public class FormationItemDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        private bool _hasDrag;
        private bool _hasHover;

        private Color _active;
        private Color _normal;

        public Image dragIcon;

        [HideInInspector] public UnityEvent onRightClick;

        [HideInInspector] public UnityEvent<PointerEventData> onBeginDrag;

        [HideInInspector] public UnityEvent<PointerEventData> onDrag;

        [HideInInspector] public UnityEvent<PointerEventData> onEndDrag;

        public void Initialize(Color active, Color normal, List<HintableElement> hintableElements)
        {
            this._active = active;
            this._normal = normal;
            // Appends this object's HintableElement to the list the caller owns; the result of
            // GetComponent is added as it is.
            hintableElements.Add(gameObject.GetComponent<HintableElement>());
            this.dragIcon.color = this._normal;
        }


        /// <summary>
        /// Clears only the drag state and colour; _hasHover keeps its value.
        /// </summary>
        public void CleanState()
        {
            _hasDrag = false;
            this.dragIcon.color = this._normal;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            this._hasDrag = true;
            this.dragIcon.color = this._active;
            onBeginDrag.Invoke(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            onDrag.Invoke(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            this._hasDrag = false;
            // When a drag ends with the pointer still over the handle, the active colour stays
            // because the handle is still hovered.
            if (!this._hasHover)
            {
                this.dragIcon.color = this._normal;
            }
            onEndDrag.Invoke(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            this._hasHover = true;
            // While dragging, entering or leaving the handle does not change the colour, because
            // the drag already holds it active.
            if (!this._hasDrag)
            {
                this.dragIcon.color = this._active;
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            this._hasHover = false;
            if (!this._hasDrag)
            {
                this.dragIcon.color = this._normal;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the right button raises onRightClick; left and middle clicks are ignored here.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                onRightClick.Invoke();
            }
        }
    }
}
