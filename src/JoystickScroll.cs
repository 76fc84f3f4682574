/*
 * Turns a horizontal drag into repeated step callbacks, like a spring-loaded scroll stick. While
 * dragging, the handle follows the pointer within _limits. Update drains a counter at a rate
 * proportional to the offset and calls back with +1 or -1 each time it empties. Releasing the drag
 * recenters the handle, and Init must run first to set the callback.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;

public class JoystickScroll : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    [SerializeField]
    [Range(1f, 50f)]
    private float _maxScrollSpeed = 20f;
    [SerializeField]
    private Canvas _canvas;
    [SerializeField]
    private float2 _limits = new(-75f, 75f);

    private bool _inDrag;
    private float _startPosX;
    private float _currentPosX;
    private float _delta;
    private float _counter;
    private Action<int> _callback;
    
    public void Init(Action<int> callback)
    {
        // A full counter means the first step fires only after one whole drain period.
        _counter = 1f;
        _callback = callback;
    }

    private void Update()
    {
        if(!_inDrag)
        {
            return;
        }
        
        Vector3 temp = transform.localPosition;
        temp.x = _delta;
        transform.localPosition = temp;

        // Speed is the offset divided by the left limit's size. With limits of ±75 and an offset
        // of 37.5, speed is 0.5, so at _maxScrollSpeed 20 the counter drops by 10 per second and
        // the callback fires about ten times a second.
        float speed = math.abs(_delta) / math.abs(_limits.x);

        _counter -= Time.unscaledDeltaTime * speed * _maxScrollSpeed;

        if (_counter > 0f)
        {
            return;
        }

        _counter = 1f;

        if (_delta != 0f)
        {
            _callback.Invoke(_delta > 0f ? 1 : -1);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!_inDrag)
        {
            return;
        }

        _currentPosX = eventData.position.x;
        // Dividing by the canvas scale factor converts screen pixels into canvas units before
        // clamping.
        _delta = math.clamp((_currentPosX - _startPosX) / _canvas.scaleFactor, _limits.x, _limits.y);

        Vector3 temp = transform.localPosition;
        temp.x = _delta;
        transform.localPosition = temp;

        eventData.Reset();
    }


    public void OnBeginDrag(PointerEventData eventData)
    {
        if (_inDrag)
        {
            return;
        }

        _inDrag = true;
        _delta = 0f;
        _startPosX = eventData.position.x;
        eventData.Reset();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _inDrag = false;
        _delta = 0f;
        // Recentering pairs with zeroing _delta, so no step fires until a new drag begins.
        transform.localPosition = new Vector3(0f, 0f, 0f);
    }
}
