/*
 * Drives a formation editor in which a fixed set of group rows can be reordered by vertical drag
 * and unit icons can be moved between rows by drag or by a two-click swap. Initialize records each
 * row's resting y position in a FormationItemHandle, which then maps pointer heights to row slots
 * and animates rows with DOTween. InitializeUnitView builds unit icons from GroupUnitMap, and
 * UpdateView redistributes the existing icons after that map changes. Each finished edit runs
 * OnChange, which rebuilds GroupUnitMap and disableAlignGroupMap from the UI and raises
 * onFormationChange. Hints are switched off while a drag is in progress and switched back on when
 * it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Audio;
using DG.Tweening;
using Systems.GameStateSystems;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;

using Unity.Mathematics;

namespace UI.FormationOrders
{
    /// <summary>
    /// 陣形オーダー編集パネル
    /// </summary>
    [Serializable]
    public class FormationItemsPanel : MonoBehaviour
    {
        [Header("Unit Panels")]
        [SerializeField] public float spacing;
        [SerializeField] public float itemSize;
        [SerializeField] public float leftOffset;
        [SerializeField] public float underButtonTimer;
        
        [SerializeField, Header("Prefabs")]
        private FormationUnitItem unitItemPrefab;

        [SerializeField, Header("Animations")] 
        public float animationDuration;
        
        [Header("Drag Colors")]
        public Color active;
        public Color normal;
        
        /// <summary>
        /// Raised by OnChange once GroupUnitMap and disableAlignGroupMap have been rebuilt from the
        /// rows.
        /// </summary>
        [HideInInspector] public UnityEvent onFormationChange;
        /// <summary>
        /// Carries true when a unit icon becomes the first pick of a swap, and false whenever the
        /// selection is cleared.
        /// </summary>
        [HideInInspector] public UnityEvent<bool> onUnitSelected;
        [HideInInspector] public UnityEvent<bool> onGroupSelected;
        /// <summary>
        /// Copied into every row's align toggle visibility by InitializeUnitView and UpdateView.
        /// </summary>
        public bool isAlignOn = false;
        
        private RectTransform _rect;
        /// <summary>
        /// Non-null while a unit icon is being dragged; group-row drags, clicks and hover
        /// highlighting are ignored during that time.
        /// </summary>
        private FormationUnitItem _dragUnitItem;
        /// <summary>
        /// First icon picked in a two-click swap; the next click on a different icon swaps the two.
        /// </summary>
        private FormationUnitItem _selectUnitItem;
        /// <summary>
        /// Icon under the pointer that is highlighted as the possible swap partner while a
        /// selection exists.
        /// </summary>
        private FormationUnitItem _hoveredUnitItem;
        private FormationItemHandle _itemHandle;
        
        /// <summary>
        /// Temporary holding map filled by the rows' ExtrudeItems in UpdateView and then read back
        /// by unit objectId, so it must contain an entry for every objectId listed in GroupUnitMap.
        /// </summary>
        private Dictionary<int, FormationUnitItem> _lineItemsPullMap = new Dictionary<int, FormationUnitItem>();
        /// <summary>
        /// Indices of rows whose align toggle is off; rebuilt from the toggles in OnChange and
        /// applied back to the toggles in the view methods.
        /// </summary>
        [HideInInspector]public HashSet<int> disableAlignGroupMap = new HashSet<int>();
        [HideInInspector]public List<HintableElement> hintableElements = new List<HintableElement>();

        public Dictionary<int, Sprite> GroupIconMap = new Dictionary<int, Sprite>();
        /// <summary>
        /// Row index to the units in that row. OnChange clears and refills these lists in place, so
        /// a caller holding a list sees the updated contents.
        /// </summary>
        public Dictionary<int, List<FormationGroupObject>> GroupUnitMap = new Dictionary<int, List<FormationGroupObject>>();

        public bool HasUnitItemDrag => _dragUnitItem != null;

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Must run before any other member, because the handle created here is used by every
        /// callback. Row order in ItemMap follows the child order returned by
        /// GetComponentsInChildren, and each row's current local y becomes its slot position.
        /// </summary>
        public void Initialize()
        {
            _rect = (RectTransform) transform;
            _itemHandle = new FormationItemHandle(this);
            _dragUnitItem = null;
            _selectUnitItem = null;
            _hoveredUnitItem = null;
            var items = GetComponentsInChildren<FormationItem>();
            for (var i = 0; i < items.Length; i++)
            {
                var item = items[i];
                item.onRightClick.AddListener(OnCleanUnitItemSelectionStateCallback);
                item.onAlignClick.AddListener(OnChange);
                item.onBeginDrag.AddListener(OnItemBeginDragCallback);
                item.onDrag.AddListener(OnItemDragCallback);
                item.onEndDrag.AddListener(OnEndItemDragCallback);
                _itemHandle.UpdateData(i, item);
                item.Initialize(active, normal, hintableElements);
                item.UnitPanel.Initialize(this);
            }

            IsInitialized = true;
        }

        /// <summary>
        /// Run once after GroupUnitMap and GroupIconMap are filled; each call instantiates a new
        /// icon for every unit, so calling it again would add duplicates.
        /// </summary>
        public void InitializeUnitView()
        {
            foreach (var unit in GroupUnitMap.Values.SelectMany(a => a))
            {
                var unitItem = Instantiate(unitItemPrefab);
                // A GroupIconMap entry overrides the default icon that would otherwise be looked
                // up in GameState.ObjectsUIDataMap for the same objectId.
                var sprite = GroupIconMap.ContainsKey(unit.objectId) ? GroupIconMap[unit.objectId]
                    : GameState.ObjectsUIDataMap[unit.objectId].Icon;
                unitItem.Initialize(unit.objectId, sprite, hintableElements);
                unitItem.onScroll.AddListener(OnUnitItemScrollCallback);
                unitItem.onClick.AddListener(OnUnitItemClickCallback);
                unitItem.onRightClick.AddListener(OnCleanUnitItemSelectionStateCallback);
                unitItem.onBeginDrag.AddListener(OnUnitItemBeginDragCallback);
                unitItem.onDrag.AddListener(OnUnitItemDragCallback);
                unitItem.onEndDrag.AddListener(OnUnitItemEndDragCallback);
                unitItem.onPointerEnter.AddListener(OnSelectEnter);
                unitItem.onPointerExit.AddListener(OnSelectExit);
                // unit.groupId must be a valid row index, and priority sets the position the icon
                // takes inside that row.
                _itemHandle.ItemMap[unit.groupId].UnitPanel.PushItem(unitItem, unit.priority);
            }

            for (var i = 0; i < _itemHandle.ItemMap.Length; i++)
            {
                var item = _itemHandle.ItemMap[i];
                item.UnitPanel.UpdateArrowState();
                item.SetToggleValue(!disableAlignGroupMap.Contains(i));
                item.SetAlignToggleActive(isAlignOn);
            }
        }
        
        /// <summary>
        /// Pulls every icon out of every row first and then pushes them back by group, so an icon
        /// can move to any row without a conflict with icons that have not moved yet.
        /// </summary>
        public void UpdateView()
        {
            _lineItemsPullMap.Clear();
            foreach (var item in _itemHandle.ItemMap)
            {
                item.UnitPanel.ExtrudeItems(_lineItemsPullMap);
            }

            for (var i = 0; i < _itemHandle.ItemMap.Length; i++)
            {
                if (!GroupUnitMap.ContainsKey(i)) continue;
                // Sorting by priority pushes lower priorities first, so each PushItem lands at an
                // index the row already reaches.
                var group = GroupUnitMap[i].OrderBy(a => a.priority);
                var item = _itemHandle.ItemMap[i];
                item.SetToggleValue(!disableAlignGroupMap.Contains(i));
                item.SetAlignToggleActive(isAlignOn);
                foreach (var unit in group)
                {
                    item.UnitPanel.PushItem(_lineItemsPullMap[unit.objectId], unit.priority);
                }
            }

            // 보정
            foreach (var item in _itemHandle.ItemMap)
            {
                item.UnitPanel.UpdateCurrentOffset(false);
                item.UnitPanel.UpdateArrowState();
            }
        }

        public void CleanUnitItemSelectionState()
        {
            OnCleanUnitItemSelectionStateCallback();
        }
        
        /// <summary>
        /// Cancels every in-progress interaction. A dragged unit icon goes back to the panel and
        /// index it came from, and a dragged row is animated back to its slot. The handle's
        /// CleanState then completes those tweens at once, so everything ends at rest.
        /// </summary>
        public void CleanState()
        {
            onUnitSelected.Invoke(false);
            ClearUnitItemSelectState();
            
            if (_dragUnitItem != null)
            {
                foreach (var item in _itemHandle.ItemMap)
                {
                    // Reservations are dropped on all rows before the origin row reserves the
                    // icon's old index, so no other row keeps an empty gap.
                    item.UnitPanel.DropReserve();
                }
                _dragUnitItem.unitPanel.ReservePosition(_dragUnitItem.index);
                _dragUnitItem.unitPanel.PushItemOnReserve(_dragUnitItem);
                _dragUnitItem = null;
            }

            foreach (var item in _itemHandle.ItemMap)
            {
                item.CleanState();
                item.UnitPanel.CleanState();
            }

            if (_itemHandle.DragItem != null)
            {
                _itemHandle.FinalizeDrag();
            }
            _itemHandle.CleanState();

            CleanHintState();
        }
        
        /// <summary>
        /// Rebuilds the shared data from what the rows show. For example, if row 3's align toggle
        /// is off, disableAlignGroupMap ends as {3}, and GroupUnitMap[3] is refilled by row 3's
        /// GetUnitItems with group index 3.
        /// </summary>
        private void OnChange()
        {
            disableAlignGroupMap.Clear();
            foreach (var list in GroupUnitMap.Values)
            {
                list.Clear();
            }
            for (var i = 0; i < _itemHandle.ItemMap.Length; i++)
            {
                var item = _itemHandle.ItemMap[i];
                if(!item.alignToggle.isOn)
                {
                    disableAlignGroupMap.Add(i);
                }
                if(!GroupUnitMap.ContainsKey(i))
                {
                    GroupUnitMap.Add(i, new List<FormationGroupObject>());
                }
                item.UnitPanel.GetUnitItems(GroupUnitMap[i], i);
            }
            
            onFormationChange.Invoke();
        }
        
        /// <summary>
        /// Runs HintCleanup on every hint element and disables it, so no hints appear while
        /// something is being dragged; CleanHintState enables them again.
        /// </summary>
        private void HideHints()
        {
            foreach (var element in hintableElements)
            {
                element.HintCleanup();
                element.enabled = false;
            }
        }

        private void CleanHintState()
        {
            hintableElements.ForEach(a => a.enabled = true);
        }

        private void OnAlignClickCallback()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            OnChange();
        }
        
        #region DragCallbacks

        /// <summary>
        /// A row drag cannot start while a unit icon is being dragged. Unfinished row tweens are
        /// completed first so the dragged row starts from its resting slot.
        /// </summary>
        private void OnItemBeginDragCallback(PointerEventData eventData, FormationItem formationItem)
        {
            if (_dragUnitItem != null)
            {
                return;
            }

            ClearUnitItemSelectState();
            HideHints();
            _itemHandle.InitializeDrag(formationItem);
            _itemHandle.CompleteAnimation();
        }

        /// <summary>
        /// Moves the dragged row to the pointer's clamped y and, when the nearest slot changes,
        /// shifts the rows between the old and new slot by one place. Example: DragIndex 2 and
        /// crossIndex 5 calls MoveItem(3,2), MoveItem(4,3), MoveItem(5,4). Each call moves the next
        /// row up one slot while the dragged row moves down with it, so the dragged row ends in
        /// ItemMap[5].
        /// </summary>
        private void OnItemDragCallback(PointerEventData eventData, FormationItem formationItem)
        {
            if (_itemHandle.DragItem == null)
            {
                return;
            }

            var currentPosition = _rect.InverseTransformPoint(eventData.position).y;
            if(!_itemHandle.UpdateDragPosition(currentPosition, out var crossIndex))
            {
                return;
            }

            var reverse = crossIndex < _itemHandle.DragIndex;
            var min = math.min(crossIndex, _itemHandle.DragIndex);
            var max = math.max(crossIndex, _itemHandle.DragIndex);
            if (reverse)
            {
                // Upward case: with DragIndex 5 and crossIndex 2, the calls are MoveItem(4,5),
                // MoveItem(3,4), MoveItem(2,3), which moves rows 4, 3 and 2 down one slot each.
                for (var i = max; i > min; i--)
                {
                    _itemHandle.MoveItem(i - 1, i);
                }
            }
            else
            {
                for (var i = min; i < max; i++)
                {
                    _itemHandle.MoveItem(i + 1, i);
                }
            }

            _itemHandle.DragIndex = crossIndex;
            // Keeps the dragged row drawn on top of the rows being animated past it.
            _itemHandle.DragItem.transform.SetAsLastSibling();
        }
        
        /// <summary>
        /// Snaps the dropped row to the slot it was last assigned, then commits the new row order.
        /// </summary>
        private void OnEndItemDragCallback(PointerEventData eventData, FormationItem formationItem)
        {
            if (_itemHandle.DragItem == null)
            {
                return;
            }
            _itemHandle.FinalizeDrag();
            OnChange();
            CleanHintState();
        }

        #endregion
        #region Click & Drag Callbacks

        /// <summary>
        /// Used for right clicks and by CleanUnitItemSelectionState; it plays the click sound only
        /// when a selection was actually cancelled.
        /// </summary>
        private void OnCleanUnitItemSelectionStateCallback()
        {
            if (_selectUnitItem != null)
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
            }
            ClearUnitItemSelectState();
            onUnitSelected.Invoke(false);
        }

        private void ClearUnitItemSelectState()
        {
            if (_selectUnitItem != null)
            {
                _selectUnitItem.Select(false);
                onUnitSelected.Invoke(false);
            }

            if (_hoveredUnitItem != null)
            {
                _hoveredUnitItem.Select(false);
            }

            _selectUnitItem = null;
            _hoveredUnitItem = null;
        }

        /// <summary>
        /// Sends a scroll over any icon to the row nearest the pointer height, not to the row that
        /// owns the icon.
        /// </summary>
        private void OnUnitItemScrollCallback(PointerEventData eventData)
        {
            var local = _itemHandle.Clamp(_rect.InverseTransformPoint(eventData.position));
            var index = _itemHandle.GetItemIndex(local.y);
            if (index < 0)
            {
                return;
            }
            _itemHandle.ItemMap[index].UnitPanel.OnScroll(eventData);
        }

        /// <summary>
        /// The first click selects an icon. A click on a different icon swaps the two between their
        /// rows, and a click on the same icon only deselects it.
        /// </summary>
        private void OnUnitItemClickCallback(FormationUnitItem unitItem)
        {
            if (_dragUnitItem != null)
            {
                return;
            }

            AudioManager.PlayUISound(UIAudioEvent.Click);

            if (_selectUnitItem == null)
            {
                _selectUnitItem = unitItem;
                _selectUnitItem.Select(true);
                onUnitSelected.Invoke(true);
                return;
            }
            
            if(_selectUnitItem != unitItem)
            {
                // Running tweens are completed before the swap so both icons are taken from their
                // settled places.
                _itemHandle.CompleteAnimation();
                
                var selectIndex = _selectUnitItem.index;
                var clickIndex = unitItem.index;
                var select = _selectUnitItem.unitPanel;
                var click = unitItem.unitPanel;
                // Both icons are taken out before either is pushed, so each goes into the index
                // the other one left.
                var selectItem = _selectUnitItem.unitPanel.ExtrudeItem(selectIndex);
                var clickedItem = unitItem.unitPanel.ExtrudeItem(clickIndex);
                select.PushItem(clickedItem, selectIndex);
                click.PushItem(selectItem, clickIndex);
                OnChange();
            }
            onUnitSelected.Invoke(false);
            unitItem.Select(false);
            ClearUnitItemSelectState();
        }
        #endregion

        #region Drag Calbacks
        
        /// <summary>
        /// A unit drag cannot begin while a swap selection or another unit drag is active. The
        /// dragged icon is reparented to this panel and drawn last so it floats above all rows.
        /// </summary>
        private void OnUnitItemBeginDragCallback(PointerEventData eventData, FormationUnitItem unitItem)
        {
            if (_selectUnitItem != null || _dragUnitItem != null)
            {
                return;
            }
            HideHints();
            var dragItem = unitItem.unitPanel.BeginDrag(unitItem.index);
            _dragUnitItem = dragItem;
            _dragUnitItem.Rect.SetParent(transform);
            _dragUnitItem.Rect.SetAsLastSibling();
        }

        private void OnUnitItemDragCallback(PointerEventData eventData)
        {
            if (_dragUnitItem == null)
            {
                return;
            }
            
            // The owning row's ClampPosition limits the pointer first, then Clamp keeps the y
            // within the highest and lowest row slots. The x is shifted by half the icon width
            // before it is applied.
            var position = _dragUnitItem.unitPanel.ClampPosition(eventData.position);
            var local = _itemHandle.Clamp(_rect.InverseTransformPoint(position));
            local.x -= _dragUnitItem.Rect.sizeDelta.x / 2f;
            _dragUnitItem.Rect.localPosition = local;
            var index = _itemHandle.GetItemIndex(local.y);
            // Only the nearest row keeps a reservation gap at the pointer, and every other row
            // drops its reservation, so at most one gap is shown at a time.
            for (var i = 0; i < _itemHandle.ItemMap.Length; i++)
            {
                if (index == i)
                {
                    _itemHandle.ItemMap[i].UnitPanel.ReservePosition(local);
                }
                else
                {
                    _itemHandle.ItemMap[i].UnitPanel.DropReserve();
                }
            }
        }
        
        /// <summary>
        /// Drops the icon into the nearest row. If that row holds no reservation yet, one is made
        /// at the drop point. A negative row index sends the icon back to its original index in its
        /// original row.
        /// </summary>
        private void OnUnitItemEndDragCallback(PointerEventData eventData)
        {
            if (_dragUnitItem == null)
            {
                return;
            }
            var position = _dragUnitItem.unitPanel.ClampPosition(eventData.position);
            var local = _itemHandle.Clamp(_rect.InverseTransformPoint(position));
            local.x -= _dragUnitItem.Rect.sizeDelta.x;
            var index = _itemHandle.GetItemIndex(local.y);
            if (index < 0)
            {
                _dragUnitItem.unitPanel.ReservePosition(_dragUnitItem.index);
                _dragUnitItem.unitPanel.PushItemOnReserve(_dragUnitItem);
            }
            else
            {
                for (var i = 0; i < _itemHandle.ItemMap.Length; i++)
                {
                    if (index == i)
                    {
                        if (_itemHandle.ItemMap[i].UnitPanel.ReserveIndex < 0)
                        {
                            _itemHandle.ItemMap[i].UnitPanel.ReservePosition(local);
                        }

                        _itemHandle.ItemMap[i].UnitPanel.PushItemOnReserve(_dragUnitItem);
                    }
                    else
                    {
                        _itemHandle.ItemMap[i].UnitPanel.DropReserve();
                    }
                }
            }

            _dragUnitItem = null;
            OnChange();
            CleanHintState();
        }        

        /// <summary>
        /// Hover highlighting only runs while a swap selection exists and no icon is dragged, and
        /// it never touches the selected icon itself. Only one hovered icon is highlighted at a
        /// time.
        /// </summary>
        private void OnSelectEnter(PointerEventData eventData, FormationUnitItem unitItem)
        {
            if (_selectUnitItem == null || _dragUnitItem != null || _selectUnitItem == unitItem)
            {
                return;
            }
            
            if (_hoveredUnitItem != null)
            {
                _hoveredUnitItem.Select(false);
            }
            
            _hoveredUnitItem = unitItem;
            _hoveredUnitItem.Select(true);
            AudioManager.PlayUISound(UIAudioEvent.Highlight);
        }

        /// <summary>
        /// Clears the highlight on the icon being left and on the tracked hovered icon, under the
        /// same conditions as OnSelectEnter.
        /// </summary>
        private void OnSelectExit(PointerEventData eventData, FormationUnitItem unitItem)
        {
            if (_selectUnitItem == null || _dragUnitItem != null || _selectUnitItem == unitItem)
            {
                return;
            }
            
            unitItem.Select(false);
            
            if (_hoveredUnitItem != null)
            {
                _hoveredUnitItem.Select(false);
            }
            
            _hoveredUnitItem = null;
        }
        
        #endregion

        #region Calc Class
        
        /// <summary>
        /// Tracks the row slots for group-row dragging. ItemMap[i] is the row that currently
        /// occupies slot i, and _positions[i] is that slot's resting local y. Both arrays have a
        /// fixed size of 9.
        /// </summary>
        class FormationItemHandle
        {
            public readonly FormationItem[] ItemMap;
            public int DragIndex;
            public FormationItem DragItem;
            
            private readonly float[] _positions;
            /// <summary>
            /// Row tweens that are still running; CompleteAnimation finishes and clears them all.
            /// </summary>
            private readonly List<Sequence> _animations;
            private readonly FormationItemsPanel _formationItemsPanel;
            /// <summary>
            /// x holds the lowest and y the highest slot y recorded; it starts inverted so the
            /// first UpdateData sets both bounds.
            /// </summary>
            private float2 _maxPositionRange;
            
            public FormationItemHandle(FormationItemsPanel formationItemsPanel)
            {
                _positions = new float[9];
                _animations = new List<Sequence>();
                _formationItemsPanel = formationItemsPanel;
                _maxPositionRange = new float2(float.MaxValue, float.MinValue);
                ItemMap = new FormationItem[9];
                DragIndex = -1;
            }
            
            public void UpdateData(int index, FormationItem formationItem)
            {
                var localPosition = formationItem.Rect.localPosition;
                _positions[index] = localPosition.y;
                _maxPositionRange.x = math.min(_maxPositionRange.x, localPosition.y);
                _maxPositionRange.y = math.max(_maxPositionRange.y, localPosition.y);
                ItemMap[index] = formationItem;
            }
            
            /// <summary>
            /// Returns the slot whose resting y is closest to the given position. Because the
            /// comparison uses &lt;=, a tie goes to the higher index, for example a point exactly
            /// halfway between slots 1 and 2 gives 2.
            /// </summary>
            public int GetItemIndex(float position)
            {
                var index = -1;
                var distance = float.MaxValue;
                for (var i = 0; i < _positions.Length; i++)
                {
                    var currentDistance = math.abs(position - _positions[i]);
                    if (currentDistance <= distance)
                    {
                        index = i;
                        distance = currentDistance;
                    }
                }

                return index;
            }

            private int GetItemIndex(FormationItem formationItem)
            {
                for (var i = 0; i < ItemMap.Length; i++)
                {
                    if (ItemMap[i] == formationItem)
                    {
                        return i;
                    }
                }

                return -1;
            }

            /// <summary>
            /// Records which slot the row occupies by its identity in ItemMap, so DragIndex stays
            /// -1 if the row is not there.
            /// </summary>
            public void InitializeDrag(FormationItem formationItem)
            {
                formationItem.transform.SetAsLastSibling();
                DragItem = formationItem;
                DragIndex = GetItemIndex(formationItem);
            }

            /// <summary>
            /// Moves the dragged row to the clamped y and reports true only when the nearest slot
            /// is valid and differs from DragIndex, so the caller reorders rows only when a slot
            /// boundary is crossed.
            /// </summary>
            public bool UpdateDragPosition(float currentPosition, out int crossIndex)
            {
                currentPosition = _maxPositionRange.Clamp(currentPosition);
                var rect = DragItem.Rect;
                var local = rect.localPosition;
                local.y = currentPosition;
                rect.localPosition = local;
                crossIndex = GetItemIndex(currentPosition);

                return crossIndex >= 0 && crossIndex != DragIndex;
            }

            /// <summary>
            /// Adds the tween that returns the dragged row to its slot's y, then clears the drag
            /// state. DragItem must not be null when this is called.
            /// </summary>
            public void FinalizeDrag()
            {
                _animations.Add(DOTween.Sequence()
                    .Append(MoveTo(DragIndex, DragItem)));
                DragItem = null;
                DragIndex = -1;
            }

            public Vector3 Clamp(Vector3 point)
            {
                point.y = _maxPositionRange.Clamp(point.y);
                return point;
            }

            /// <summary>
            /// Kill(true) completes each tween before killing it, so the rows jump to their final
            /// positions instead of stopping partway.
            /// </summary>
            public void CompleteAnimation()
            {
                _animations.ForEach(a => a.Kill(true));
                _animations.Clear();
            }

            public void CleanState()
            {
                CompleteAnimation();
                DragItem = null;
                DragIndex = -1;
            }

            /// <summary>
            /// Swaps two ItemMap entries, but only animates the row that ends up at the target
            /// slot. The other row is expected to be the dragged one, which follows the pointer.
            /// </summary>
            public void MoveItem(int from, int to)
            {
                var item = ItemMap[from];
                var target = ItemMap[to];
                ItemMap[to] = item;
                ItemMap[from] = target;
                _animations.Add(DOTween.Sequence()
                    .Append(MoveTo(to, item)));
            }

            /// <summary>
            /// Returns a tween to the slot's stored y lasting animationDuration; only the y
            /// changes, so x stays the same.
            /// </summary>
            private Tween MoveTo(int index, FormationItem item)
            {
                return item.Rect.DOLocalMoveY(_positions[index], _formationItemsPanel.animationDuration);
            }
        }
        #endregion
    }
}
