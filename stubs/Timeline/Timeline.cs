// Stand-in for Unity's Timeline package (UnityEngine.Timeline): the asset, track and clip types the game derives from or names; a timeline asset has no tracks, so it lasts its fixed length or nothing.
using System;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps
    {
        None = 0,
        Looping = 1,
        Extrapolation = 2,
        ClipIn = 4,
        SpeedMultiplier = 8,
        Blending = 16,
        All = Looping | Extrapolation | ClipIn | SpeedMultiplier | Blending
    }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    public interface IPropertyCollector
    {
        void AddFromName<T>(string name) where T : Component;
    }

    public interface IPropertyPreview
    {
        void GatherProperties(PlayableDirector director, IPropertyCollector driver);
    }

    public class TimelineAsset : PlayableAsset
    {
        public enum DurationMode
        {
            BasedOnClips,
            FixedLength
        }

        [SerializeField] private DurationMode m_DurationMode;
        [SerializeField] private double m_FixedDuration;

        public DurationMode durationMode
        {
            get => m_DurationMode;
            set => m_DurationMode = value;
        }

        public double fixedDuration
        {
            get => m_FixedDuration;
            set => m_FixedDuration = value;
        }

        // With no tracks, a timeline that takes its length from its clips is empty; one of fixed length lasts that long.
        public override double duration => m_DurationMode == DurationMode.FixedLength ? m_FixedDuration : 0.0;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            return default;
        }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount)
        {
            return default;
        }

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            return default;
        }
    }

    public class AnimationTrack : TrackAsset
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public TrackColorAttribute(float r, float g, float b)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public TrackClipTypeAttribute(Type clipClass)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public TrackBindingTypeAttribute(Type type)
        {
        }
    }
}
