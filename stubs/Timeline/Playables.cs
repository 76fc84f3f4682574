// Stand-in for Unity's Playables API (UnityEngine.Playables): playables hold their behaviour, inputs and times; a director's time runs while it plays, but no graph is evaluated and bindings drive nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState
    {
        Paused,
        Playing
    }

    public struct PlayableGraph
    {
    }

    public struct FrameData
    {
    }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    public interface IPlayableBehaviour
    {
    }

    /// <summary>The node a playable refers to: its behaviour, inputs with their weights, and its times.</summary>
    public sealed class PlayableHandle
    {
        internal readonly List<(PlayableHandle input, float weight)> inputs = new List<(PlayableHandle input, float weight)>();
        internal object behaviour;
        internal double time;
        internal double duration = double.MaxValue;
    }

    public struct Playable : IPlayable
    {
        private readonly PlayableHandle _handle;

        internal Playable(PlayableHandle handle)
        {
            _handle = handle;
        }

        public PlayableHandle GetHandle()
        {
            return _handle;
        }
    }

    public struct ScriptPlayable<T> : IPlayable where T : class, IPlayableBehaviour, new()
    {
        private readonly PlayableHandle _handle;

        private ScriptPlayable(PlayableHandle handle)
        {
            _handle = handle;
        }

        public PlayableHandle GetHandle()
        {
            return _handle;
        }

        /// <summary>Makes a playable with a new behaviour of type T and <paramref name="inputCount"/> empty inputs.</summary>
        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0)
        {
            var handle = new PlayableHandle { behaviour = new T() };
            for (var i = 0; i < inputCount; i++)
            {
                handle.inputs.Add((null, 0f));
            }

            return new ScriptPlayable<T>(handle);
        }

        public T GetBehaviour()
        {
            return _handle?.behaviour as T;
        }

        public static implicit operator Playable(ScriptPlayable<T> playable)
        {
            return new Playable(playable._handle);
        }

        public static explicit operator ScriptPlayable<T>(Playable playable)
        {
            var handle = playable.GetHandle();
            if (handle != null && handle.behaviour != null && !(handle.behaviour is T))
            {
                throw new InvalidCastException("Can't cast a playable of " + handle.behaviour.GetType() + " to one of " + typeof(T) + ".");
            }

            return new ScriptPlayable<T>(handle);
        }
    }

    public static class PlayableExtensions
    {
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable
        {
            return playable.GetHandle()?.inputs.Count ?? 0;
        }

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            return new Playable(playable.GetHandle().inputs[inputPort].input);
        }

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            return playable.GetHandle().inputs[inputIndex].weight;
        }

        public static double GetTime<U>(this U playable) where U : struct, IPlayable
        {
            return playable.GetHandle()?.time ?? 0.0;
        }

        public static double GetDuration<U>(this U playable) where U : struct, IPlayable
        {
            return playable.GetHandle()?.duration ?? 0.0;
        }
    }

    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
        }
    }

    public struct PlayableBinding
    {
        public Object sourceObject { get; set; }
    }

    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual double duration => 0.0;

        public virtual IEnumerable<PlayableBinding> outputs => Array.Empty<PlayableBinding>();

        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }

    /// <summary>
    /// Plays a playable asset: its time runs on by the scaled frame time while it plays and holds at the
    /// asset's duration. The asset's tracks are not evaluated. A MonoBehaviour here, so that the player loop
    /// runs its Update.
    /// </summary>
    public class PlayableDirector : MonoBehaviour
    {
        public PlayableAsset playableAsset { get; set; }

        public double time { get; set; }

        public PlayState state { get; private set; } = PlayState.Paused;

        public void Play()
        {
            state = PlayState.Playing;
        }

        public void Play(PlayableAsset asset)
        {
            playableAsset = asset;
            Play();
        }

        public void Pause()
        {
            state = PlayState.Paused;
        }

        public void Resume()
        {
            state = PlayState.Playing;
        }

        public void Stop()
        {
            state = PlayState.Paused;
            time = 0.0;
        }

        /// <summary>Nothing is built from the asset, so there is no graph to rebuild.</summary>
        public void RebuildGraph()
        {
        }

        /// <summary>No track is evaluated, so the bound objects are not driven.</summary>
        public void SetGenericBinding(Object key, Object value)
        {
        }

        private void Update()
        {
            if (state != PlayState.Playing)
            {
                return;
            }

            var duration = playableAsset != null ? playableAsset.duration : 0.0;
            time = Math.Min(time + Time.deltaTime, duration);
        }
    }
}
