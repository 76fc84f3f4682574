/*
 * Manages one horizontal row of formation unit items that scrolls sideways and can open a gap for
 * a dragged item. Each item keeps an integer index, and its local x is leftOffset plus index steps
 * of spacing plus itemSize. The row's own x is that step times _currentOffset, which stays at zero
 * or below. During a drag, ReservePosition shifts items to open a gap at _reserveIndex,
 * PushItemOnReserve drops an item into the gap, and DropReserve closes it by renumbering. Arrow
 * buttons, the scroll wheel and hovering an arrow during a drag all shift the offset by one step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using DG.Tweening;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;

namespace UI.FormationOrders {
    [Serializable]
    public class FormationUnitPanel : MonoBehaviour, IScrollHandler, IUIUpdateHandler {
        [SerializeField]
        private RectTransform clampRect;
        [SerializeField]
        private ExtendedButton moveLeftButton;
        [SerializeField]
        private ExtendedButton moveRightButton;
        /// <summary>
        /// Tweens started on items are tracked here so CleanState can complete them all at once.
        /// </summary>
        private readonly List<Sequence> _sequences = new List<Sequence>();
        /// <summary>
        /// Scroll position counted in item steps; it is 0 or negative, and -2 means the row is
        /// shifted two slots to the left.
        /// </summary>
        private int _currentOffset;
        /// <summary>
        /// Index of the open gap, or -1 when there is none.
        /// </summary>
        private int _reserveIndex;
        private bool _isRightButtonUnder;
        private float _spacing;
        private float _duration;
        private float _itemSize;
        private float _leftOffset;
        private float _underButtonTimer;
        private float _underButtonDefaultTimer;
        private Image _leftButtonImage;
        private Image _rightButtonImage;
        private RectTransform _rect;
        private List<FormationUnitItem> _unitItems;
        private FormationItemsPanel _formationItemsPanel;
        public int Count => _unitItems.Count;
        public int ReserveIndex => _reserveIndex;
        public RectTransform Rect => _rect;

        /// <summary>
        /// Must run before any other member, since it creates the item list and caches the arrow
        /// images. It copies sizes, duration and the hover timer from the items panel, and wires
        /// click, hold, enter and exit on both arrows.
        /// </summary>
        public void Initialize(FormationItemsPanel formationItemsPanel) {
            _reserveIndex = -1;
            _spacing = formationItemsPanel.spacing;
            _duration = formationItemsPanel.animationDuration;
            _itemSize = formationItemsPanel.itemSize;
            _leftOffset = formationItemsPanel.leftOffset;
            _underButtonTimer = formationItemsPanel.underButtonTimer;
            _underButtonDefaultTimer = formationItemsPanel.underButtonTimer;
            _leftButtonImage = moveLeftButton.GetComponent<Image>();
            _rightButtonImage = moveRightButton.GetComponent<Image>();
            _rect = (RectTransform) transform;
            _unitItems = new List<FormationUnitItem>();
            moveLeftButton.onExit.AddListener(OnButtonExitCallback);
            moveLeftButton.onEnter.AddListener(OnLeftButtonEnterCallback);
            moveLeftButton.onHold.AddListener(OnLeftClickCallback);
            moveLeftButton.onClick.AddListener(OnLeftClickCallback);
            moveRightButton.onEnter.AddListener(OnRightButtonEnterCallback);
            moveRightButton.onHold.AddListener(OnRightClickCallback);
            moveRightButton.onClick.AddListener(OnRightClickCallback);
            moveRightButton.onExit.AddListener(OnButtonExitCallback);
            _formationItemsPanel = formationItemsPanel;
        }
        
        /// <summary>
        /// Snaps the item to the given index with no animation and without shifting the others, so
        /// the caller must pass a free index.
        /// </summary>
        public void PushItem(FormationUnitItem unitItem, int index) {
            unitItem.index = index;
            unitItem.unitPanel = this;
            unitItem.Rect.SetParent(transform);
            unitItem.Rect.localPosition = new Vector3(GetPosition(index), 0, 0);
            _unitItems.Add(unitItem);
            UpdateWidth();
            UpdateArrowState();
            unitItem.Rect.localScale = Vector3.one;
        }
        
        /// <summary>
        /// Does nothing without an open gap. A gap beyond the end is pulled back to one past the
        /// highest index, so with items 0..2 a gap at 5 lands at 3. The item is tweened into place,
        /// and the gap is cleared.
        /// </summary>
        public void PushItemOnReserve(FormationUnitItem unitItem) {
            if (_reserveIndex < 0) {
                return;
            }
            var maxIndex = _unitItems.Count > 0 ? _unitItems.Max(a => a.index) : -1;
            if (_reserveIndex > maxIndex) {
                _reserveIndex = maxIndex + 1;
            }
            Vector3 position = new Vector3(GetPosition(_reserveIndex), 0, 0);
            unitItem.index = _reserveIndex;
            unitItem.unitPanel = this;
            unitItem.Rect.SetParent(transform);
            _sequences.Add(DOTween.Sequence().Append(unitItem.Rect.DOLocalMove(position, _duration)));
            _unitItems.Add(unitItem);
            _reserveIndex = -1;
            UpdateArrowState();
            UpdateWidth();
        }
        
        /// <summary>
        /// Removes the item with that index without renumbering the rest, leaving a hole, and
        /// returns null when no item has that index.
        /// </summary>
        public FormationUnitItem ExtrudeItem(int index) {
            var item = _unitItems.FirstOrDefault(a => a.index == index);
            if (item != null) {
                _unitItems.Remove(item);
            }
            UpdateWidth();
            UpdateArrowState();
            return item;
        }

        /// <summary>
        /// Completes pending tweens, removes the item and reserves its old index, so the gap stays
        /// where the item was. Returns null without changes when no item matches.
        /// </summary>
        public FormationUnitItem BeginDrag(int index) {
            var item = _unitItems.FirstOrDefault(a => a.index == index);
            if (item == null) {
                return item;
            }
            CleanState();
            _unitItems.Remove(item);
            UpdateWidth();
            _reserveIndex = item.index;
            return item;
        }
        
        /// <summary>
        /// Appends the items in index order, all tagged with groupIndex; an empty row adds nothing.
        /// </summary>
        public void GetUnitItems(List<FormationGroupObject> unitItemList, int groupIndex) {
            if (_unitItems.Count <= 0) {
                return;
            }
            foreach (var item in _unitItems.OrderBy(a => a.index)) {
                unitItemList.Add(new FormationGroupObject(groupIndex, item.ObjectId, item.index));
            }
        }
        
        /// <summary>
        /// Moves every item into the dictionary keyed by ObjectId, where a repeated id keeps the
        /// last one, and empties the row without updating its width.
        /// </summary>
        public void ExtrudeItems(Dictionary<int, FormationUnitItem> pull) {
            foreach (var unitItem in _unitItems) {
                pull[unitItem.ObjectId] = unitItem;
            }
            _unitItems.Clear();
        }
        
        /// <summary>
        /// Converts a local x into a slot index through GetIndex before reserving it.
        /// </summary>
        public void ReservePosition(Vector3 localPosition) {
            var reserveIndex = GetIndex(localPosition.x);
            ReservePosition(reserveIndex);
        }
        
        /// <summary>
        /// Opens or moves the gap and leaves the width unchanged. With no gap yet, every item at or
        /// beyond the target shifts right by one. When the gap moves right, items between the old
        /// and new gap shift left, so moving it from 1 to 3 moves items 2 and 3 to 1 and 2. When it
        /// moves left, items in between shift right.
        /// </summary>
        public void ReservePosition(int reserveIndex) {
            if (_reserveIndex == reserveIndex) {
                return;
            }
            
            if (_reserveIndex < 0) {
                foreach (var unitItem in _unitItems) {
                    if (unitItem.index >= reserveIndex) {
                        unitItem.index++;
                        var endValue = GetPosition(unitItem.index);
                        _sequences.Add(DOTween.Sequence().Append(
                            unitItem.Rect.DOLocalMoveX(endValue, _duration)));
                    }
                }
            }
            else if (_reserveIndex < reserveIndex) {
                foreach (var unitItem in _unitItems) {
                    if (unitItem.index >= _reserveIndex && unitItem.index <= reserveIndex) {
                        unitItem.index--;
                        var endValue = GetPosition(unitItem.index);
                        _sequences.Add(DOTween.Sequence().Append(
                            unitItem.Rect.DOLocalMoveX(endValue, _duration)));
                    }
                }
            }
            else {
                foreach (var unitItem in _unitItems) {
                    if (unitItem.index >= reserveIndex && unitItem.index <= _reserveIndex) {
                        unitItem.index++;
                        var endValue = GetPosition(unitItem.index);
                        _sequences.Add(DOTween.Sequence().Append(
                            unitItem.Rect.DOLocalMoveX(endValue, _duration)));
                    }
                }
            }
            
            _reserveIndex = reserveIndex;
            UpdateArrowState();
        }

        /// <summary>
        /// Closes the gap by renumbering the remaining items 0, 1, 2, and so on in their current
        /// order, so indices 0, 2, 3 become 0, 1, 2. It then recomputes the scroll offset.
        /// </summary>
        public void DropReserve() {
            if (_reserveIndex < 0) {
                return;
            }
            CleanState();
            
            var index = 0;
            foreach (var unitItem in _unitItems.OrderBy(a => a.index)) {
                unitItem.index = index;
                var endValue = GetPosition(unitItem.index);
                _sequences.Add(DOTween.Sequence().Append(
                    unitItem.Rect.DOLocalMoveX(endValue, _duration)));
                index++;
            }
            _reserveIndex = -1;
            UpdateCurrentOffset(true);
            UpdateArrowState();
        }

        public void CleanState() {
            _sequences.ForEach(a => a.Kill(true));
            _sequences.Clear();
        }
        
        public void UpdateArrowState() {
            // Six slots are visible (indices 0..5), and a gap before the last item uses one of
            // them, which raises the limit to 6. Arrow visibility is stored in Image.enabled,
            // which the click callbacks check. For example, max index 8 with offset -2 gives 6 >
            // 5, so the right arrow stays on.
            var maxIndex = _unitItems.Count > 0 ? _unitItems.Max(a => a.index) : 0;
            var maxAllowedIndex = maxIndex > 0 && _reserveIndex >= 0 && maxIndex > _reserveIndex ? 6 : 5;
            _leftButtonImage.enabled = _currentOffset < 0;
            _rightButtonImage.enabled = maxIndex + _currentOffset > maxAllowedIndex;
        }
        
        /// <summary>
        /// Keeps a world point horizontally inside clampRect with a margin of half an item plus 1
        /// on each side, working in the rect's local space and converting back.
        /// </summary>
        public Vector3 ClampPosition(Vector3 point) {
            var rect = clampRect.rect;
            var min = rect.x + 1 + _itemSize / 2;
            var max = rect.x + rect.width - 1 - _itemSize / 2;
            var localPoint = clampRect.InverseTransformPoint(point);
            localPoint.x = math.clamp(localPoint.x, min, max);
            return clampRect.TransformPoint(localPoint);
        }

        /// <summary>
        /// Subtracts a whole item width along with leftOffset, floors, then removes the scroll
        /// offset. With leftOffset 10, itemSize 100, spacing 20 and x 250, (250 - 110) / 120 = 1.16
        /// floors to 1, and offset -2 gives index 3.
        /// </summary>
        private int GetIndex(float position) {
            position -= (_leftOffset + _itemSize);
            position /= (_spacing + _itemSize);
            return (int)math.floor(position) - _currentOffset;
        }

        /// <summary>
        /// Width covers leftOffset plus one step per item, so 4 items with step 120 and leftOffset
        /// 10 give 490.
        /// </summary>
        private void UpdateWidth() {
            var sizeDelta = _rect.sizeDelta;
            sizeDelta.x = _leftOffset + (_spacing + _itemSize) * _unitItems.Count;
            _rect.sizeDelta = sizeDelta;
        }
        
        /// <summary>
        /// Scrolls back when too few items remain to fill the 6 visible slots, or 7 when a gap sits
        /// before the last item. The offset becomes min(slots - count, 0): 8 items at offset -5
        /// give 3 &lt; 6, so the offset becomes -2. Without animation, pending tweens are completed
        /// and the row is snapped.
        /// </summary>
        public void UpdateCurrentOffset(bool withAnimation = true) {
            var maxAllowed = 6;
            if (_unitItems.Count > 0 && _reserveIndex >= 0 ) {
                var maxIndex = _unitItems.Max(a => a.index);
                if (maxIndex > _reserveIndex) {
                    maxAllowed = 7;
                }
            }
            if ( _unitItems.Count + _currentOffset < maxAllowed) {
                _currentOffset = math.min(maxAllowed - _unitItems.Count, 0);
                if (withAnimation) {
                    _sequences.Add(DOTween.Sequence().Join(Rect
                        .DOLocalMoveX(( _spacing + _itemSize) * _currentOffset, _duration)));
                }
                else {
                    CleanState();
                    var position = Rect.localPosition;
                    position.x = (_spacing + _itemSize) * _currentOffset;
                    Rect.localPosition = position;
                }
            }
        }
        
        /// <summary>
        /// Local x of the slot at that index, before the row's scroll offset is applied.
        /// </summary>
        private float GetPosition(int index) {
            return _leftOffset + (_spacing + _itemSize) * index;
        }

        /// <summary>
        /// This scroll tween is not added to _sequences, so CleanState does not complete it. An
        /// open gap is closed and reopened one index further right, so it stays under the same
        /// visible slot.
        /// </summary>
        public void OnRightClickCallback() {
            if (!_rightButtonImage.enabled) {
                return; 
            }
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _currentOffset--;
            Rect.DOLocalMoveX((_spacing + _itemSize) * _currentOffset, _duration);
            if (_reserveIndex >= 0) {
                var newIndex = _reserveIndex + 1;
                DropReserve();
                ReservePosition(newIndex);
            }
            UpdateArrowState();
        }

        /// <summary>
        /// Mirrors the right-arrow handler: the offset rises toward 0, and the gap moves one index
        /// left.
        /// </summary>
        public void OnLeftClickCallback() {
            if (!_leftButtonImage.enabled) {
                return;
            }
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _currentOffset++;
            Rect.DOLocalMoveX((_spacing + _itemSize) * _currentOffset, _duration);
            if (_reserveIndex >= 0) {
                var newIndex = _reserveIndex - 1;
                DropReserve();
                ReservePosition(newIndex);
            }
            UpdateArrowState();
        }

        /// <summary>
        /// A positive vertical scroll goes left, and any other value, zero included, goes right.
        /// </summary>
        public void OnScroll(PointerEventData eventData) {
            if (eventData.scrollDelta.y > 0) {
                OnLeftClickCallback();
            }
            else {
                OnRightClickCallback();
            }
        }

        /// <summary>
        /// Runs only during an item drag; it restarts the hover countdown and registers for
        /// per-frame updates.
        /// </summary>
        public void OnRightButtonEnterCallback() {
            if (!_formationItemsPanel.HasUnitItemDrag) {
                return;
            }
            _isRightButtonUnder = true;
            _underButtonTimer = _underButtonDefaultTimer;
            UIUpdater.AddElementToUpdate(this);
        }

        public void OnLeftButtonEnterCallback() {
            if (!_formationItemsPanel.HasUnitItemDrag) {
                return;
            }
            _isRightButtonUnder = false;
            _underButtonTimer = _underButtonDefaultTimer;
            UIUpdater.AddElementToUpdate(this);
        }

        /// <summary>
        /// Counts down unscaled time, so it keeps running while time is scaled or paused. Each time
        /// the timer runs out it scrolls one step toward the hovered arrow and restarts, so with
        /// 0.5 seconds it steps twice a second while hovering.
        /// </summary>
        public void OnUiUpdate() {
            if (!_formationItemsPanel.HasUnitItemDrag) {
                _underButtonTimer = -1;
                return;
            }
            _underButtonTimer -= Time.unscaledDeltaTime;
            if (_underButtonTimer > 0) {
                return;
            }
            _underButtonTimer = _underButtonDefaultTimer;
            
            if (_isRightButtonUnder) {
                OnRightClickCallback();
            }
            else {
                OnLeftClickCallback();
            }
        }
        
        /// <summary>
        /// Stops the repeating scroll when the pointer leaves either arrow.
        /// </summary>
        public void OnButtonExitCallback() {
            _underButtonTimer = -1;
            UIUpdater.RemoveElementFromUpdate(this);
        }
    }
}
