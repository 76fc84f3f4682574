using UnityEngine.Rendering.Universal;

namespace RenderFeature.Silhouette
{
    /// <summary>
    /// Render feature that draws unit silhouettes through obstacles, always or only while
    /// hidden.
    /// </summary>
    public class SilhouetteRenderFeature : ScriptableRendererFeature
    {
        private bool _alwaysShowSilhouettes;

        public void SetSilhouettesState(bool alwaysShowSilhouettes)
        {
            _alwaysShowSilhouettes = alwaysShowSilhouettes;
        }
    }
}
