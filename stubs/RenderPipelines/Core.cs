// Stand-in for the render-pipeline core types (UnityEngine.Rendering): pipeline asset base, volume and volume profile, held as plain objects.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public sealed class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }
}
