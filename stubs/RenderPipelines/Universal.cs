// Stand-in for the Universal Render Pipeline (UnityEngine.Rendering.Universal): the pipeline asset's settings, renderer data and features held; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode
    {
        None,
        FastApproximateAntialiasing,
        SubpixelMorphologicalAntiAliasing
    }

    public enum UpscalingFilterSelection
    {
        Auto,
        Linear,
        Point,
        FSR
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>The renderers of the pipeline; the first one is used. Public here, as the game reads it directly.</summary>
        public ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[1];

        public float renderScale { get; set; } = 1f;

        public int msaaSampleCount { get; set; } = 1;

        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;

        public float fsrSharpness { get; set; } = 0.92f;

        public bool fsrOverrideSharpness { get; set; }

        public int shadowCascadeCount { get; set; } = 1;

        public float shadowDepthBias { get; set; } = 1f;

        public float shadowNormalBias { get; set; } = 1f;

        public float shadowDistance { get; set; } = 50f;

        public bool supportsHDR { get; set; } = true;

        public bool supportsMainLightShadows { get; set; } = true;
    }

    public sealed class UniversalRenderPipeline
    {
        private static UniversalRenderPipelineAsset _asset;

        /// <summary>The active pipeline asset: the one the quality settings use, or else a default one with one empty renderer.</summary>
        public static UniversalRenderPipelineAsset asset
        {
            get
            {
                if (QualitySettings.renderPipeline is UniversalRenderPipelineAsset current)
                {
                    return current;
                }

                if (_asset == null)
                {
                    _asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
                    _asset.m_RendererDataList[0] = ScriptableObject.CreateInstance<ScriptableRendererData>();
                }

                return _asset;
            }
        }
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;

        public void SetActive(bool active)
        {
            isActive = active;
        }
    }

    /// <summary>Ambient occlusion feature; its settings sit in the private m_Settings field, which the game reads by reflection.</summary>
    public class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
        [SerializeField] private ScreenSpaceAmbientOcclusionSettings m_Settings = new ScreenSpaceAmbientOcclusionSettings();
    }

    [System.Serializable]
    public class ScreenSpaceAmbientOcclusionSettings
    {
        public enum DepthSource
        {
            Depth = 0,
            DepthNormals = 1
        }

        public enum NormalQuality
        {
            Low,
            Medium,
            High
        }

        public bool Downsample;
        public DepthSource Source = DepthSource.DepthNormals;
        public NormalQuality NormalSamples = NormalQuality.Medium;
    }
}
