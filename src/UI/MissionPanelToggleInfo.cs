/*
 * Shows or hides its game object and tracks whether the pointer is over it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI
{
    [Serializable]
    public class MissionPanelToggleInfo : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool IsMouseOver { get; private set; }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            IsMouseOver = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // fullyExited is false when the pointer only moves onto a child, so the hover state
            // stays true in that case.
            IsMouseOver = !eventData.fullyExited;
        }
    }
}
