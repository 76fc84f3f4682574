// Stand-in for Unity's video playback (UnityEngine.Video): the player holds its clip, time and speed; no frames are decoded.
namespace UnityEngine.Video
{
    public sealed class VideoClip : Object
    {
        public double length { get; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public VideoClip clip { get; set; }

        public RenderTexture targetTexture { get; set; }

        public float playbackSpeed { get; set; } = 1f;

        public double time { get; set; }

        public void Play()
        {
        }

        /// <summary>Stopping sends the player back to the start.</summary>
        public void Stop()
        {
            time = 0.0;
        }
    }
}
