/*
 * Keeps the order of vertically stacked drag items and animates reordering with DOTween.
 * _positions holds one y per slot, read from the items' local positions, and ItemMap maps each
 * slot to its item. InitializeDrag starts a drag, UpdateDragPosition moves the dragged item and
 * reports the nearest slot, and MoveItem swaps entries. FinalizeDrag tweens the dragged item into
 * its slot and calls onComplete when done.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Unity.Mathematics;
using UnityEngine;
using UI.New;
using Utility;

namespace UI.Utility
{
    public class DragItemHandle
    {
        private readonly List<float> _positions;
        private readonly List<Sequence> _animations;
        private readonly DragItemsPanel _dragItemsPanel;
        /// <summary>
        /// x is the lowest and y the highest item y seen since the last reset; (MaxValue, MinValue)
        /// is the empty start, so the first item sets both.
        /// </summary>
        private float2 _maxPositionRange;
        public List<DragItem> ItemMap;
        public int DragIndex;
        public DragItem DragItem;

        public bool InAnimation => _animations.Count > 0;
        public Action onComplete;

        public DragItemHandle(DragItemsPanel dragItemsPanel)
        {
            _positions = new List<float>();
            _animations = new List<Sequence>();
            _dragItemsPanel = dragItemsPanel;
            _maxPositionRange = new float2(float.MaxValue, float.MinValue);
            ItemMap = new List<DragItem>();
            DragIndex = -1;
        }

        public void AddData(DragItem dragItem)
        {
            ItemMap.Add(dragItem);
            // The 0 is a placeholder until the UpdatePositions call three frames later reads the
            // item's real y; until then GetItemIndex treats the slot as sitting at 0.
            _positions.Add(0);
            UIUpdater.CreateDelayedTaskForFrames(() => UpdatePositions(), 3);
        }

        public void RemoveData(DragItem dragItem)
        {
            var index = ItemMap.IndexOf(dragItem);
            RemoveDataAt(index);
        }

        public void RemoveDataAt(int index)
        {
            ItemMap.RemoveAt(index);
            _positions.RemoveAt(index);
            UIUpdater.CreateDelayedTaskForFrames(() => UpdatePositions(), 3);
        }

        public void ClearAllData()
        {
            ItemMap.Clear();
            _positions.Clear();
            _maxPositionRange = new float2(float.MaxValue, float.MinValue);
        }
        
        public void UpdatePositions()
        {
            // The range starts empty again so removed items no longer widen it; then every slot is
            // re-read and ItemMap is re-sorted top to bottom.
            _maxPositionRange = new float2(float.MaxValue, float.MinValue);
            for (int i = 0; i < ItemMap.Count; i++)
            {
                UpdatePosition(i, ItemMap[i]);
            }
            SetIndexesByVerticalPosition();
        }

        public void UpdatePosition(int index, DragItem dragItem)
        {
            var pos = dragItem.Rect.localPosition;
            _positions[index] = pos.y;
            _maxPositionRange.x = math.min(_maxPositionRange.x, pos.y);
            _maxPositionRange.y = math.max(_maxPositionRange.y, pos.y);
        }

        public void UpdateData(int index, DragItem dragItem)
        {
            UpdatePosition(index, dragItem);
            ItemMap[index] = dragItem;
        }

        /// <summary>
        /// Returns the slot whose stored y is nearest, and &lt;= sends ties to the later slot; for
        /// example, positions 0, -50 and -100 with position -25 give slot 1, and no slots give -1.
        /// </summary>
        public int GetItemIndex(float position)
        {
            int idx = -1;
            float minDistance = float.MaxValue;
            for (int i = 0; i < _positions.Count; i++)
            {
                var currentDistance = math.abs(position - _positions[i]);
                if (currentDistance <= minDistance)
                {
                    idx = i;
                    minDistance = currentDistance;
                }
            }
        
            return idx;
        }

        public void InitializeDrag(DragItem dragItem)
        {
            // As the last sibling, the item draws above the others while it is dragged;
            // SetIndexesByVerticalPosition later restores the order.
            dragItem.transform.SetAsLastSibling();
            DragItem = dragItem;
            DragIndex = ItemMap.IndexOf(dragItem);
        }

        public bool UpdateDragPosition(float currentPosition, out int crossIndex)
        {
            // The drag position is passed through the range's Clamp helper before it is applied.
            currentPosition = _maxPositionRange.Clamp(currentPosition);
            var rectTransform = DragItem.Rect;
            var pos = rectTransform.localPosition;
            pos.y = currentPosition;
            rectTransform.localPosition = pos;
            crossIndex = GetItemIndex(currentPosition);
            // True only when the nearest slot differs from the dragged item's own slot.
            return crossIndex >= 0 && crossIndex != DragIndex;
        }

        public void FinalizeDrag()
        {
            var sequence = DOTween.Sequence();
            // The tween is built before DragItem and DragIndex are cleared below. On completion it
            // removes itself and any inactive sequences, which also prunes finished MoveItem
            // sequences.
            _animations.Add(sequence.Append(MoveTo(DragIndex, DragItem)).OnComplete(() =>
            {
                _animations.RemoveAll(a => a == sequence || !a.IsActive());
                onComplete?.Invoke();
            }));
            DragItem = null;
            DragIndex = -1;
        }

        public Vector3 Clamp(Vector3 point)
        {
            point.y = _maxPositionRange.Clamp(point.y);
            return point;
        }

        public void CompleteAnimation()
        {
            // Iterates a copy because Kill(true) completes each tween and can fire the
            // FinalizeDrag callback, which removes entries from _animations.
            Array.ForEach(_animations.ToArray(), (a) => { a.Kill(true); });
            _animations.Clear();
            onComplete?.Invoke();
        }

        public void CleanState()
        {
            foreach (var data in ItemMap)
            {
                data.CleanState();
            }
            CompleteAnimation();
            DragItem = null;
            DragIndex = -1;
        }

        public void MoveItem(int from, int to)
        {
            var frItem = ItemMap[from];
            var toItem = ItemMap[to];
            // Only the ItemMap entries swap, while _positions stays per slot. The moved item
            // therefore tweens to the y of slot to, and the other item is not animated here.
            ItemMap[to] = frItem;
            ItemMap[from] = toItem;
            _animations.Add(DOTween.Sequence().Append(MoveTo(to, frItem)));
        }

        private Tween MoveTo(int index, DragItem item) => item.Rect.DOLocalMoveY(_positions[index], _dragItemsPanel.animationDuration);

        public void SetIndexesByVerticalPosition()
        {
            // Descending y puts the highest item first; for example, ys of 0, 80 and -40 order as
            // 80, 0, -40.
            ItemMap.Sort((x, y) =>
            {
                if (x.Rect.localPosition.y < y.Rect.localPosition.y) return 1;
                if (x.Rect.localPosition.y > y.Rect.localPosition.y) return -1;
                return 0;
            });
            for (int i = 0; i < ItemMap.Count; i++)
            {
                ItemMap[i].transform.SetSiblingIndex(i);
            }
        }
    }
}
