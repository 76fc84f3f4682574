/*
 * Represents one unit icon in the formation panel and re-raises its click, drag, hover and scroll
 * events as UnityEvents. It passes itself along where a listener must know which item sent the
 * event. The listeners decide what each event does; the item itself only stores its id, icon and
 * rect, and Select toggles the selection frame.
 */
using System;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.FormationOrders
{
    [Serializable]
    public class FormationUnitItem : MonoBehaviour,
                                     IPointerClickHandler, IBeginDragHandler,
                                     IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler,
                                     IScrollHandler
    {
        [SerializeField] private Image unitIcon;
        [SerializeField] private Image selectionFrame;
        [SerializeField] public int index;
        [HideInInspector] public UnityEvent<PointerEventData> onScroll;
        [HideInInspector] public UnityEvent<FormationUnitItem> onClick;
        [HideInInspector] public UnityEvent onRightClick;
        [HideInInspector] public UnityEvent<PointerEventData, FormationUnitItem> onBeginDrag;
        [HideInInspector] public UnityEvent<PointerEventData> onDrag;
        [HideInInspector] public UnityEvent<PointerEventData> onEndDrag;
        [HideInInspector] public UnityEvent<PointerEventData, FormationUnitItem> onPointerEnter;
        [HideInInspector] public UnityEvent<PointerEventData, FormationUnitItem> onPointerExit;
        [HideInInspector] public FormationUnitPanel unitPanel;

        /// <summary>
        /// Set by Initialize and zero before it.
        /// </summary>
        public int ObjectId { get; private set; }
        
        private RectTransform _rect;
        
        /// <summary>
        /// Null until Initialize caches the RectTransform.
        /// </summary>
        public RectTransform Rect => _rect;

        /// <summary>
        /// Stores the id, caches the rect, sets the icon and adds this object's HintableElement to
        /// the caller's list, so the item's hint joins that list.
        /// </summary>
        public void Initialize(int objectId, Sprite unitSprite, System.Collections.Generic.List<HintableElement>  hintableElements)
        {
            ObjectId = objectId;
            _rect = (RectTransform)transform;
            unitIcon.sprite = unitSprite;
            hintableElements.Add(gameObject.GetComponent<HintableElement>());
        }

        public void Select(bool state)
        {
            selectionFrame.enabled = state;
        }

        /// <summary>
        /// A left click sends the item itself; a right click sends no arguments; other buttons are
        /// ignored.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            switch (eventData.button)
            {
                case PointerEventData.InputButton.Left:
                    onClick.Invoke(this);
                    break;
                case PointerEventData.InputButton.Right:
                    onRightClick.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Only the left button starts a drag. OnDrag and OnEndDrag forward events for any button,
        /// so listeners see those even when no drag was begun here.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            
            onBeginDrag.Invoke(eventData, this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            onDrag.Invoke(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            onEndDrag.Invoke(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            onPointerEnter.Invoke(eventData, this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            onPointerExit.Invoke(eventData, this);
        }

        /// <summary>
        /// Scroll events are forwarded without the item, unlike the hover events.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            onScroll.Invoke(eventData);
        }
    }
}
