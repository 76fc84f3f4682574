/*
 * Lets the user reorder this panel's DragItem children by dragging them vertically. InitDragItems
 * must run first: it creates the DragItemHandle that every other member reads and subscribes each
 * child's drag events. A drag switches _layout off so the items can move freely and reorders the
 * handle's list as the pointer crosses slots. When the drag finishes, onComplete puts sibling
 * order in line and re-enables the layout, which is why InCompletedState reads the layout's
 * enabled flag.
 */
using System.Collections.Generic;
using UI.HelpersStorage;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UI.Utility
{
	public class DragItemsPanel : MonoBehaviour
	{
		[SerializeField] private LayoutGroup _layout;

		[SerializeField] private bool _resetIndexes = false;

		private RectTransform _rect;
		protected DragItemHandle _itemHandle;
		public float animationDuration;

		[HideInInspector]
		public UnityEvent onChangeCallback;

		public int ItemsCount
		{
			get { return _itemHandle.ItemMap.Count; }
		}

		public List<DragItem> Items
		{
			get { return _itemHandle.ItemMap; }
		}

		public bool InCompletedState
		{
			get { return _layout.enabled; }
		}

		public virtual void AddDragItem(DragItem dragItem)
		{
			dragItem.onBeginDrag.AddListener(OnItemBeginDragCallback);
			dragItem.onDrag.AddListener(OnItemDragCallback);
			dragItem.onEndDrag.AddListener(OnEndItemDragCallback);
			dragItem.DragInit();

			_itemHandle.AddData(dragItem);
		}

		public virtual void RemoveDragItemAt(int index, bool withDestroy = true)
		{
			DragItem dragItem = _itemHandle.ItemMap[index];
			RemoveDragItem(dragItem);
			if (withDestroy)
			{
				Destroy(dragItem.gameObject);
			}
		}

		public virtual void RemoveDragItem(DragItem dragItem)
		{
			_itemHandle.RemoveData(dragItem);
		}

		public virtual void InitDragItems()
		{
			_rect = (RectTransform)transform;
			_itemHandle = new DragItemHandle(this);

			foreach (var item in GetComponentsInChildren<DragItem>())
			{
				AddDragItem(item);
			}

			if (_resetIndexes)
			{
				_itemHandle.onComplete = () =>
				{
					_itemHandle.SetIndexesByVerticalPosition();
					_layout.enabled = true;
				};
			}
			else
			{
				// Without _resetIndexes the list keeps the order the drag left; the siblings, which
				// the layout follows, are put in that order before the layout is restored.
				_itemHandle.onComplete = () =>
				{
					for (int i = 0; i < _itemHandle.ItemMap.Count; i++)
					{
						_itemHandle.ItemMap[i].transform.SetSiblingIndex(i);
					}
					_layout.enabled = true;
				};
			}
		}

		public virtual void CleanState()
		{
			if (_itemHandle.DragItem != null)
			{
				_itemHandle.FinalizeDrag();
			}

			_itemHandle.CleanState();
		}

		public virtual void ClearItems(bool withDestroy = true)
		{
			// Any drag in progress is finalized first, so the handle's state is reset before items
			// are destroyed and its data cleared.
			CleanState();

			if (withDestroy)
			{
				foreach (var item in _itemHandle.ItemMap)
				{
					Destroy(item.gameObject);
				}
			}

			_itemHandle.ClearAllData();
		}

		protected virtual void OnItemBeginDragCallback(PointerEventData eventData, DragItem dragItem)
		{
			_itemHandle.InitializeDrag(dragItem);
			_itemHandle.CompleteAnimation();
			_layout.enabled = false;
		}

		protected virtual void OnItemDragCallback(PointerEventData eventData, DragItem dragItem)
		{
			if (_itemHandle.DragItem == null)
			{
				return;
			}

			// Only the pointer's Y, passed through InverseTransformPoint, decides the slot; the
			// handle's return value tells whether the drag reached a new index.
			float posY = _rect.InverseTransformPoint(eventData.position).y;

			if (!_itemHandle.UpdateDragPosition(posY, out int newIndex))
			{
				return;
			}

			bool isReverseOrder = newIndex < _itemHandle.DragIndex;

			// Each step between the two slots calls MoveItem on neighbouring indexes: dragging
			// from 1 to 3 calls MoveItem(2, 1) then MoveItem(3, 2); from 3 to 1 it calls
			// MoveItem(2, 3) then MoveItem(1, 2).
			int minIndex = math.min(newIndex, _itemHandle.DragIndex);
			int maxIndex = math.max(newIndex, _itemHandle.DragIndex);

			if (isReverseOrder)
			{
				for (int i = maxIndex; i > minIndex; i--)
				{
					_itemHandle.MoveItem(i - 1, i);
				}
			}
			else
			{
				for (int i = minIndex; i < maxIndex; i++)
				{
					_itemHandle.MoveItem(i + 1, i);
				}
			}

			_itemHandle.DragIndex = newIndex;
			// As last sibling the dragged item is drawn after the others, above them.
			_itemHandle.DragItem.transform.SetAsLastSibling();
		}

		protected virtual void OnEndItemDragCallback(PointerEventData eventData, DragItem dragItem)
		{
			if (_itemHandle.DragItem == null)
			{
				return;
			}

			_itemHandle.FinalizeDrag();
			OnChange();
		}

		protected virtual void OnChange()
		{
			onChangeCallback?.Invoke();
		}
	}
}
