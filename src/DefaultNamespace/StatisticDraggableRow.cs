/*
 * Displays one citizen-type row with a localized label and a number, switches its sprites between
 * normal and hover looks, and lets the user drag it vertically to change its order among its
 * siblings. Pointer down starts a drag, Update moves the row with the mouse each frame and shifts
 * its sibling index once it passes half a row, and pointer up, or the row becoming hidden, ends
 * the drag. Each reorder asks the owning WorkPriorityPanel to lay out the other rows, and the end
 * of a drag calls FinishRowElementDrag so the panel can store the new order.
 */
using TMPro;
using UI;
using UI.InterfacesStorage;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DefaultNamespace
{
    public class StatisticDraggableRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ILocalizationUpdateHandler, IDragHandler
    {
        [SerializeField] private TextMeshProUGUI _label;
        [SerializeField] private TextMeshProUGUI _value;
        [SerializeField] private Image _rowImage;
        [SerializeField] private Image _dragImage;
        [SerializeField] private Sprite _normalRow;
        [SerializeField] private Sprite _hoverRow;
        [SerializeField] private Sprite _normalDragIcon;
        [SerializeField] private Sprite _hoverDragIcon;
        [SerializeField] private RectTransform _rectTransform;
        
        private WorkPriorityPanel _panel;
        private RectTransform _parentRect;
        private bool _inDrag;
        private bool _hovered;
        private float _initialYPosition;
        private float _dragOffsetY;
        /// <summary>
        /// Kept so OnLocalizationUpdate can look the label up again when the language changes.
        /// </summary>
        private string _labelLocalizationKey;
        private bool _visible = true;

        public bool Visible => _visible;
        public bool InDrag => _inDrag;
        public bool Hovered => _hovered;
        public int SiblingIndex => _rectTransform.GetSiblingIndex();
        public RectTransform RectTransform => _rectTransform;

        public void Init(string label, int value, WorkPriorityPanel panel, RectTransform parentRect)
        {
            _panel = panel;
            _parentRect = parentRect;
            _labelLocalizationKey = label;
            _value.text = value.ToString();
            _label.text = LocalizationStrings.GetHintsString(_labelLocalizationKey);
        }

        public void Show()
        {
            _visible = true;
        }

        /// <summary>
        /// Also drops drag and hover state and resets the sprites, so a row hidden mid-gesture
        /// comes back in its normal look.
        /// </summary>
        public void Hide()
        {
            _visible = false;
            _inDrag = false;
            _hovered = false;
            ToggleRowView(false);
        }

        public void UpdateValue(int value)
        {
            _value.text = value.ToString();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            if (!_inDrag)
            {
                ToggleRowView(true);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Ignores exits into a child object; hover is cleared only once the pointer has left
            // the row and all its children.
            if (!eventData.fullyExited) return;
            
            _hovered = false;
            if (!_inDrag)
            {
                ToggleRowView(false);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!_inDrag) return;
            
            _inDrag = false;
            ToggleRowView(_hovered);
            _panel.FinishRowElementDrag();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_inDrag) return;
            _inDrag = true;
            var pos = ((float3)_rectTransform.position).xy;
            // Storing the gap between mouse and row keeps the row at the same offset under the
            // cursor while it follows the mouse; _initialYPosition is the reference the reorder
            // distance is measured from.
            _dragOffsetY = Input.mousePosition.y - pos.y;
            _initialYPosition = pos.y;
        }

        private void Update()
        {
            if (!_inDrag) return;
            // A row still flagged as dragging that is no longer visible ends its drag the same way
            // as OnPointerUp.
            if (!_visible)
            {
                _inDrag = false;
                ToggleRowView(_hovered);
                _panel.FinishRowElementDrag();
                return;
            }
            
            var scale = ((float3)_rectTransform.lossyScale).xy;
            var scaledHeight = WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN * scale.y;
            var parentPos = ((float3)_parentRect.position).xy;
            var rect = _parentRect.rect;
            // emptySpace and availableSpace together reduce to ActiveCount row heights in world
            // units, so the clamp keeps the row between the parent's Y and ActiveCount - 1 rows
            // below it; with 5 active rows, scale 1 and parent Y 500 the range is 328 to 500.
            var emptySpace = rect.height - _panel.ActiveCount * WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN;
            var availableSpace = (rect.height - emptySpace) * scale.y;
            
            var newPosition = _rectTransform.position;
            newPosition.y = math.clamp(Input.mousePosition.y - _dragOffsetY, parentPos.y - availableSpace + scaledHeight, parentPos.y);

            // Positive when the row moved down, negative when it moved up, converted back to
            // unscaled row units.
            var dragDelta = (_initialYPosition - newPosition.y) / scale.y;

            var value = WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN_HALF;
            // Moving up by more than half a row, for example 30 units, gives ceil(30 / 43) = 1
            // step toward index 0, while 50 units gives 2; the index is kept at 0 or above.
            if (-dragDelta > value)
            {
                var countOfMoves = (int) math.ceil(math.abs(dragDelta) / WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN);
                _rectTransform.SetSiblingIndex(math.clamp(_rectTransform.GetSiblingIndex() - countOfMoves, 0, int.MaxValue));
                _panel.ProcessRowElementDragReorder();
                // Shifting the reference by the same world distance makes the next frame's delta
                // count from the new slot, so the same move is not applied again.
                _initialYPosition += WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN * scale.y * countOfMoves;
            }
            else if (dragDelta > value)
            {
                // Moving down mirrors the upward case with a larger sibling index.
                var countOfMoves = (int) math.ceil(math.abs(dragDelta) / WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN);
                _rectTransform.SetSiblingIndex(math.clamp(_rectTransform.GetSiblingIndex() + countOfMoves, 0, int.MaxValue));
                _panel.ProcessRowElementDragReorder();
                _initialYPosition -= WorkPriorityPanel.STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN * scale.y * countOfMoves;
            }
            
            // Applied after the reorder, because the panel's relayout skips rows in drag and this
            // row keeps its pointer-driven position.
            _rectTransform.position = newPosition;
        }

        private void ToggleRowView(bool hovered)
        {
            if (hovered)
            {
                _rowImage.sprite = _hoverRow;
                _dragImage.sprite = _hoverDragIcon;
            }
            else
            {
                _rowImage.sprite = _normalRow;
                _dragImage.sprite = _normalDragIcon;
            }
        }
        
        public void OnLocalizationUpdate()
        {
            _label.text = LocalizationStrings.GetHintsString(_labelLocalizationKey);

        }

        /// <summary>
        /// Implementing IDragHandler, even with an empty body, makes the EventSystem send drag
        /// events to this row rather than to a drag handler further up the hierarchy.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
        }
    }
}
