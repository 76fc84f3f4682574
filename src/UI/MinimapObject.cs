/*
 * Base pooled minimap marker: Init activates the object and sets its anchored position, and
 * Restart deactivates it and moves it back to zero so it can be reused. Subclasses extend both
 * methods.
 */
using UI.InterfacesStorage;
using Unity.Mathematics;
using UnityEngine;

namespace UI
{
    public class MinimapObject: MonoBehaviour, IMinimapPool
    {
        [SerializeField] private RectTransform _rectTransform;
        
        public virtual void Init(float2 worldPos, float2 minimapPos, bool useLink = false)
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            
            _rectTransform.anchoredPosition = minimapPos;
        }

        public virtual void Restart()
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
            
            _rectTransform.anchoredPosition = float2.zero;
        }
    }
}
