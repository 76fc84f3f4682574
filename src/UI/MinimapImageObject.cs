/*
 * Minimap marker that is placed through MinimapObject.Init and then takes its sprite and tint from
 * the indicator data.
 */
using Components.SingletonComponents;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class MinimapImageObject: MinimapObject
    {
        [SerializeField] private Image image;

        public void Init(MapIndicatorData data, float2 worldPos, float2 minimapPos, bool useLink = false)
        {
            base.Init(worldPos, minimapPos, useLink);
            
            image.sprite = data.Sprite;
            image.color = data.Color;
        }
    }
}
