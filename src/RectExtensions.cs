/*
 * Rect helpers: read a RectTransform's world rect, clamp a rect's centre to keep it on screen, and
 * rebuild a rect from one corner and a size.
 */
using UnityEngine;
using Unity.Mathematics;
using Math = System.Math;
using Vector2 = UnityEngine.Vector2;

public static class RectExtensions
{
    public static Rect WorldRect(this RectTransform rectTransform)
    {
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        // Origin is the bottom-left world corner but size is the unscaled local size, so callers
        // multiply by the canvas scale factor.
        return new Rect(corners[0], rectTransform.rect.size);
    }
    
    public static Vector2 GetCenterClampedToScreen(this Rect worldRect, Vector2 pivot, float scaleFactor = 1f)
    {
        float2 minScreenPosition = float2.zero;
        float2 maxScreenPosition = float2.zero;
        // Example: width 200, pivot 0.5, scale 1 on a screen 1920 wide clamps the centre x to
        // 100..1820.
        minScreenPosition.x = worldRect.width * pivot.x * scaleFactor;
        minScreenPosition.y = worldRect.height * pivot.y * scaleFactor;
        maxScreenPosition.x = Screen.width - worldRect.width * (1 - pivot.x) * scaleFactor;
        maxScreenPosition.y = Screen.height - worldRect.height * (1 - pivot.y) * scaleFactor;
        
        return math.clamp(worldRect.center, minScreenPosition, maxScreenPosition);
    }

    public static Rect GetRectByCornerAndSize(this int cornerIndex, Vector2 cornerPosition, Vector2 size)
    {
        Vector2 cornerWorldPos = cornerPosition;
        // Corner indices follow GetWorldCorners order (bottom-left, top-left, top-right,
        // bottom-right); any other index treats the position as bottom-left.
        switch (cornerIndex)
        {
            case 0:
                cornerWorldPos = cornerPosition;
                break;
            case 1:
                cornerWorldPos = cornerPosition - new Vector2(0, size.y);
                break;
            case 2:
                cornerWorldPos = cornerPosition - new Vector2(size.x, size.y);
                break;
            case 3:
                cornerWorldPos = cornerPosition - new Vector2(size.x, 0);
                break;
        }

        return new Rect(cornerWorldPos, size);
    }
}
