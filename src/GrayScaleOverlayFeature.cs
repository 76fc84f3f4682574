using UnityEngine.Rendering.Universal;

/// <summary>
/// Render feature that fades the screen to gray (0 full colour, 1 fully gray), as on the lose
/// screen.
/// </summary>
public class GrayScaleOverlayFeature : ScriptableRendererFeature
{
    private float _grayscale;

    public void SetGrayscale(float grayscale)
    {
        _grayscale = grayscale;
    }
}
