/*
 * A draggable list entry that passes its drag callbacks, with itself attached, to UnityEvents a
 * panel subscribes to, and splits clicks into left and right. _hasDrag and _hasHover together pick
 * the icon colour: _active while hovered or dragged, _normal otherwise.
 */
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UI.Utility
{
	public class DragItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
	{
		private bool _hasDrag;
		private bool _hasHover;

		[SerializeField]
		private Color _active;

		[SerializeField]
		private Color _normal;

		[SerializeField]
		private Image _dragIcon;

		[HideInInspector]
		public UnityEvent onLeftClick;

		[HideInInspector]
		public UnityEvent onRightClick;

		[HideInInspector]
		public UnityEvent<PointerEventData, DragItem> onBeginDrag;

		[HideInInspector]
		public UnityEvent<PointerEventData, DragItem> onDrag;

		[HideInInspector]
		public UnityEvent<PointerEventData, DragItem> onEndDrag;

		public RectTransform Rect
		{
			get { return (RectTransform)transform;}
		}

		public virtual void DragInit()
		{
			_dragIcon.color = _normal;
		}

		public void CleanState()
		{
			_hasDrag = false;
			_dragIcon.color = _normal;
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			_hasDrag = true;
			_dragIcon.color = _active;
			onBeginDrag.Invoke(eventData, this);
		}

		public void OnDrag(PointerEventData eventData)
		{
			onDrag.Invoke(eventData, this);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			_hasDrag = false;
			// If the pointer still rests on the item when the drag ends, the icon keeps _active
			// until pointer exit.
			if (!_hasHover)
			{
				_dragIcon.color = _normal;
			}
			onEndDrag.Invoke(eventData, this);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			_hasHover = true;
			if (!_hasDrag)
			{
				_dragIcon.color = _active;
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			_hasHover = false;
			if (!_hasDrag)
			{
				_dragIcon.color = _normal;
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// A click arriving while a drag is flagged is ignored; any button other than right,
			// middle included, counts as a left click.
			if (_hasDrag)
			{
				return;
			}
			if (eventData.button == PointerEventData.InputButton.Right)
			{
				onRightClick?.Invoke();
			}
			else
			{
				onLeftClick?.Invoke();
			}
		}
	}
}
