/*
 * Shows an optional highlight object while the pointer is over this UI element, and plays the
 * highlight sound each time the pointer enters.
 */
using Audio;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UI.MainMenuScripts
{
    public class UIElementHighlighter : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public GameObject highlightElement;
        
        private bool _highlighted;

        /// <summary>
        /// Nothing happens when no highlight object is assigned.
        /// </summary>
        private void UpdateView()
        {
            if (highlightElement)
            {
                highlightElement.SetActive(_highlighted);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioManager.PlayUISound(UIAudioEvent.Highlight);
            _highlighted = true;
            UpdateView();
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            // Moving onto a child object is not a full exit, so the highlight stays until the
            // pointer leaves the whole element.
            if(!eventData.fullyExited)
                return;
            
            _highlighted = false;
            UpdateView();
        }
    }
}
