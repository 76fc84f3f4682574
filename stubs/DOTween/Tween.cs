// Stand-in for DOTween's tweens (DG.Tweening): Tween, Tweener and Sequence move their targets from the start to the end value as time passes and fire their callbacks.
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Unset,
        Linear,
        InSine,
        OutQuad,
        InExpo,
        OutQuint,
        OutElastic,
        InOutCirc
    }

    /// <summary>
    /// A tween's time runs from 0 to its duration once per loop. A tween that is not inside a sequence is
    /// advanced by <see cref="TweenManager"/> and killed when it completes.
    /// </summary>
    public abstract class Tween
    {
        internal float duration;
        internal int loops = 1;
        internal Ease ease = Ease.Unset;
        internal TweenCallback onComplete;
        internal TweenCallback onUpdate;
        internal TweenCallback onKill;
        internal bool active = true;
        internal bool isPlaying = true;
        internal Sequence sequenceParent;

        private bool _started;
        private bool _isComplete;
        private int _currentLoop;

        /// <summary>The time over all loops; infinite when the tween loops forever.</summary>
        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        /// <summary>Reads the start value the first time the tween's time reaches it.</summary>
        protected virtual void Startup()
        {
        }

        /// <summary>Sets the target to the state at <paramref name="position"/> seconds into one loop.</summary>
        internal abstract void ApplyAt(float position);

        /// <summary>Called when a new loop begins, before the target is set.</summary>
        protected virtual void OnLoopRestart()
        {
        }

        /// <summary>Moves the tween to <paramref name="time"/> seconds from its start, over all loops.</summary>
        internal void Goto(float time)
        {
            if (!active || _isComplete)
            {
                return;
            }

            if (!_started)
            {
                _started = true;
                Startup();
            }

            if (time >= FullDuration)
            {
                ApplyAt(duration);
                _isComplete = true;
                onUpdate?.Invoke();
                onComplete?.Invoke();
                if (sequenceParent == null)
                {
                    DoKill();
                }

                return;
            }

            var loop = duration > 0f ? (int)(time / duration) : 0;
            if (loop != _currentLoop)
            {
                _currentLoop = loop;
                OnLoopRestart();
            }

            ApplyAt(time - loop * duration);
            onUpdate?.Invoke();
        }

        /// <summary>Sends a started tween back to its start state so that it can play again.</summary>
        internal void Rewind()
        {
            if (!_started)
            {
                return;
            }

            _isComplete = false;
            _currentLoop = 0;
            ApplyAt(0f);
        }

        private float _elapsed;

        internal void Advance(float delta)
        {
            if (!active || !isPlaying)
            {
                return;
            }

            _elapsed += delta;
            Goto(_elapsed);
        }

        internal void DoComplete()
        {
            if (!active || loops < 0)
            {
                return;
            }

            _elapsed = FullDuration;
            Goto(_elapsed);
        }

        internal void DoKill()
        {
            if (!active)
            {
                return;
            }

            active = false;
            TweenManager.Remove(this);
            OnKilled();
            onKill?.Invoke();
        }

        protected virtual void OnKilled()
        {
        }

        /// <summary>Eases a 0..1 fraction of a loop with the tween's ease; an unset ease is OutQuad.</summary>
        protected float Evaluate(float position)
        {
            if (duration <= 0f)
            {
                return 1f;
            }

            var t = Math.Clamp(position / duration, 0f, 1f);
            switch (ease)
            {
                case Ease.Linear:
                    return t;
                case Ease.InSine:
                    return 1f - MathF.Cos(t * MathF.PI / 2f);
                case Ease.InExpo:
                    return t <= 0f ? 0f : MathF.Pow(2f, 10f * t - 10f);
                case Ease.OutQuint:
                    return 1f - MathF.Pow(1f - t, 5f);
                case Ease.OutElastic:
                    return t <= 0f ? 0f : t >= 1f ? 1f : MathF.Pow(2f, -10f * t) * MathF.Sin((t * 10f - 0.75f) * (2f * MathF.PI / 3f)) + 1f;
                case Ease.InOutCirc:
                    return t < 0.5f
                        ? (1f - MathF.Sqrt(1f - 4f * t * t)) / 2f
                        : (MathF.Sqrt(1f - MathF.Pow(-2f * t + 2f, 2f)) + 1f) / 2f;
                default:
                    return 1f - (1f - t) * (1f - t);
            }
        }
    }

    public abstract class Tweener : Tween
    {
    }

    /// <summary>
    /// Plays its tweens on one timeline: each starts at its insertion time and reads its start value when
    /// the sequence reaches it, so tweens appended one after another on the same value chain up.
    /// </summary>
    public sealed class Sequence : Tween
    {
        private readonly List<(float start, Tween tween)> _items = new List<(float start, Tween tween)>();
        private float _lastStart;

        internal Sequence()
        {
            TweenManager.Add(this);
        }

        internal void Add(float start, Tween tween)
        {
            if (tween == null || !tween.active || tween.sequenceParent != null)
            {
                return;
            }

            TweenManager.Remove(tween);
            tween.sequenceParent = this;
            _items.Add((start, tween));
            _lastStart = start;
            duration = Math.Max(duration, start + tween.FullDuration);
        }

        internal float LastStart => _lastStart;

        internal override void ApplyAt(float position)
        {
            foreach (var (start, tween) in _items)
            {
                if (position >= start)
                {
                    tween.Goto(position - start);
                }
            }
        }

        protected override void OnLoopRestart()
        {
            for (var i = _items.Count - 1; i >= 0; i--)
            {
                _items[i].tween.Rewind();
            }
        }

        protected override void OnKilled()
        {
            foreach (var (_, tween) in _items)
            {
                tween.active = false;
            }
        }
    }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>Tweens one value of type <typeparamref name="T"/> through a getter and a setter.</summary>
    public sealed class TweenerCore<T> : Tweener
    {
        private readonly DOGetter<T> _getter;
        private readonly DOSetter<T> _setter;
        private readonly T _endValue;
        private readonly Func<T, T, float, T> _lerp;
        private T _startValue;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            _getter = getter;
            _setter = setter;
            _endValue = endValue;
            _lerp = lerp;
            this.duration = Math.Max(0f, duration);
            TweenManager.Add(this);
        }

        protected override void Startup()
        {
            _startValue = _getter();
        }

        internal override void ApplyAt(float position)
        {
            _setter(_lerp(_startValue, _endValue, Evaluate(position)));
        }
    }
}
