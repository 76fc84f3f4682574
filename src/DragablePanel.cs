/*
 * Lets a UI panel be dragged by the mouse while it stays on screen. OnBeginDrag arms dragging
 * unless the press lands in a lock zone, and records the panel-to-mouse offset; OnDrag adds that
 * offset to the mouse and hands the result to ClampPosition, which subclasses may override.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using Vector2 = UnityEngine.Vector2;

public class DragablePanel : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    [SerializeField] protected List<RectTransform> LockZones = new List<RectTransform>();

    private bool _isDragged;
    [SerializeField] protected Canvas _canvas;
    protected Vector3 _delta;
    protected Vector3 _targetPosition;
    protected RectTransform _rectTransform;
    protected float2 _pivotDelta;
    protected bool _dragBlocked;

    protected virtual void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _pivotDelta = _rectTransform.pivot;
    }
    
    public virtual void OnBeginDrag(PointerEventData eventData)
    {
        // Each lock zone tests the pointer in its own local space; a hit leaves _isDragged false,
        // so OnDrag ignores the whole gesture.
        if (LockZones.Any(a => a.rect.Contains(a.InverseTransformPoint(eventData.position))))
        {
            return;                
        }
        _isDragged = true;
        RecalculateDelta();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_dragBlocked || !_isDragged)
        {
            return;
        }
        
        _targetPosition = Input.mousePosition + _delta;
        ClampPosition(_targetPosition);
    }

    public virtual void OnEndDrag(PointerEventData eventData)
    {
        _isDragged = false;
    }

    /// <summary>
    /// Reads _targetPosition, not the parameter; the rect is centred there and clamped with the
    /// pivot captured in Awake.
    /// </summary>
    protected virtual void ClampPosition(Vector3 position)
    {
        Rect safeRect = _rectTransform.WorldRect();
        safeRect.center = _targetPosition;
        transform.position = safeRect.GetCenterClampedToScreen(_pivotDelta, _canvas.scaleFactor);
    }

    private void RecalculateDelta()
    {
        _delta = transform.position - Input.mousePosition;
    }
}
