// Stand-in for the render-pipeline core types (UnityEngine.Rendering): pipeline asset base, the graphics settings' pipeline, volume and volume profile, held as plain objects.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        // The project's default pipeline, used where the quality level gives none.
        public static RenderPipelineAsset renderPipelineAsset { get; set; }

        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : renderPipelineAsset;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }
}
