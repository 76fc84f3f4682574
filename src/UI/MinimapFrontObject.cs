/*
 * Pooled minimap marker that also takes a height and a z rotation; Init activates and places it,
 * and Restart deactivates it and zeroes position, height and rotation for reuse.
 */
using UI.InterfacesStorage;
using Unity.Mathematics;
using UnityEngine;

namespace UI
{
    public class MinimapFrontObject: MonoBehaviour, IMinimapPool
    {
        [SerializeField] private RectTransform _rectTransform;

        public virtual void Init(float2 worldPos, float2 minimapPos, float2 minimapSize, float rotation)
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
            
            _rectTransform.anchoredPosition = minimapPos;
            // Only the y component of minimapSize is used, so the width keeps its layout value.
            _rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, minimapSize.y);
            _rectTransform.localRotation = Quaternion.Euler(0, 0, rotation);
        }

        public virtual void Restart()
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
            
            _rectTransform.anchoredPosition = float2.zero;
            _rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0);
            _rectTransform.localRotation = Quaternion.identity;
        }
    }
}
