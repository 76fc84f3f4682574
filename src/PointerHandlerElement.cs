/*
 * Forwards pointer enter, exit and click on this UI object to three UnityEvents, which can be set
 * in the Inspector or replaced through Init.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class PointerHandlerElement : MonoBehaviour,
    IPointerEnterHandler, // 마우스가 화면에 올라갔을 때
    IPointerExitHandler, //이건 화면에서 마우스가 없어졌을 때를 검사합니다.
    IPointerClickHandler
{
    public UnityEvent _onEnter, _onExit, _onClick;
    
    public void Init(UnityEvent onEnter, UnityEvent onExit, UnityEvent onClick)
    {
        _onEnter = onEnter;
        _onExit = onExit;
        _onClick = onClick;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A null event is ignored, so any of the three may be left unset.
        _onEnter?.Invoke();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _onExit?.Invoke();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        _onClick?.Invoke();
    }
}
