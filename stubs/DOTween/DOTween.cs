// Stand-in for DOTween's entry points and extension methods (DG.Tweening): creating, chaining, completing and killing tweens, and the uGUI/Transform shortcuts the game uses.
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Sequence Sequence()
        {
            return new Sequence();
        }

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return new TweenerCore<float>(getter, setter, endValue, duration, TweenManager.Lerp);
        }

        /// <summary>Kills every tween without completing it; returns how many were killed.</summary>
        public static int KillAll()
        {
            return TweenManager.KillAll();
        }

        /// <summary>Tweens are kept in a growing list, so there is no capacity to set.</summary>
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity)
        {
        }
    }

    /// <summary>
    /// Holds the tweens that are not inside a sequence and advances them by the scaled frame time once per
    /// frame, from the Update of a hidden updater object created with the first tween.
    /// </summary>
    internal static class TweenManager
    {
        private static readonly List<Tween> _tweens = new List<Tween>();
        private static DOTweenUpdater _updater;

        internal static void Add(Tween tween)
        {
            _tweens.Add(tween);
            if (_updater == null)
            {
                var go = new GameObject("[DOTween]");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _updater = go.AddComponent<DOTweenUpdater>();
            }
        }

        internal static void Remove(Tween tween)
        {
            _tweens.Remove(tween);
        }

        internal static void Update(float deltaTime)
        {
            foreach (var tween in _tweens.ToArray())
            {
                if (tween.sequenceParent == null)
                {
                    tween.Advance(deltaTime);
                }
            }
        }

        internal static int KillAll()
        {
            var tweens = _tweens.ToArray();
            foreach (var tween in tweens)
            {
                tween.DoKill();
            }

            return tweens.Length;
        }

        internal static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        internal static Vector2 Round(Vector2 v)
        {
            return new Vector2((float)System.Math.Round(v.x), (float)System.Math.Round(v.y));
        }

        internal static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            return new Vector2(Lerp(a.x, b.x, t), Lerp(a.y, b.y, t));
        }

        internal static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            return new Vector3(Lerp(a.x, b.x, t), Lerp(a.y, b.y, t), Lerp(a.z, b.z, t));
        }

        internal static Color Lerp(Color a, Color b, float t)
        {
            return new Color(Lerp(a.r, b.r, t), Lerp(a.g, b.g, t), Lerp(a.b, b.b, t), Lerp(a.a, b.a, t));
        }
    }

    /// <summary>The hidden object whose per-frame Update moves every running tween forward.</summary>
    internal sealed class DOTweenUpdater : MonoBehaviour
    {
        private void Update()
        {
            TweenManager.Update(Time.deltaTime);
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        /// <summary>Plays the tween <paramref name="loops"/> times; -1 loops forever.</summary>
        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onUpdate = action;
            return t;
        }

        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onKill = action;
            return t;
        }

        /// <summary>Adds the tween at the end of the sequence.</summary>
        public static Sequence Append(this Sequence s, Tween t)
        {
            s.Add(s.duration, t);
            return s;
        }

        /// <summary>Adds the tween at the start time of the tween added last.</summary>
        public static Sequence Join(this Sequence s, Tween t)
        {
            s.Add(s.LastStart, t);
            return s;
        }

        /// <summary>Adds the tween at <paramref name="atPosition"/> seconds into the sequence.</summary>
        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            s.Add(atPosition, t);
            return s;
        }
    }

    public static class TweenExtensions
    {
        /// <summary>Jumps to the end, firing OnUpdate and OnComplete; a tween that loops forever is left as it is.</summary>
        public static void Complete(this Tween t)
        {
            t?.DoComplete();
        }

        /// <summary>Stops the tween for good, after sending it to its end when <paramref name="complete"/> is set.</summary>
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null)
            {
                return;
            }

            if (complete)
            {
                t.DoComplete();
            }

            t.DoKill();
        }

        public static T Play<T>(this T t) where T : Tween
        {
            if (t != null)
            {
                t.isPlaying = true;
            }

            return t;
        }

        /// <summary>True while the tween exists and has not been killed.</summary>
        public static bool IsActive(this Tween t)
        {
            return t != null && t.active;
        }
    }

    public static class ShortcutExtensions
    {
        public static TweenerCore<Vector3> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return new TweenerCore<Vector3>(() => target.localScale, x => target.localScale = x, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<Vector3> DOLocalMove(this Transform target, Vector3 endValue, float duration)
        {
            return new TweenerCore<Vector3>(() => target.localPosition, x => target.localPosition = x, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<float> DOLocalMoveX(this Transform target, float endValue, float duration)
        {
            return new TweenerCore<float>(() => target.localPosition.x, x =>
            {
                var p = target.localPosition;
                p.x = x;
                target.localPosition = p;
            }, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<float> DOLocalMoveY(this Transform target, float endValue, float duration)
        {
            return new TweenerCore<float>(() => target.localPosition.y, y =>
            {
                var p = target.localPosition;
                p.y = y;
                target.localPosition = p;
            }, endValue, duration, TweenManager.Lerp);
        }
    }

    public static class ShortcutExtensions46
    {
        public static TweenerCore<float> DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return new TweenerCore<float>(() => target.alpha, a => target.alpha = a, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<float> DOFade(this Graphic target, float endValue, float duration)
        {
            return new TweenerCore<float>(() => target.color.a, a =>
            {
                var c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<Color> DOColor(this Graphic target, Color endValue, float duration)
        {
            return new TweenerCore<Color>(() => target.color, c => target.color = c, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<Vector2> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration)
        {
            return new TweenerCore<Vector2>(() => target.anchoredPosition, p => target.anchoredPosition = p, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<float> DOAnchorPosX(this RectTransform target, float endValue, float duration)
        {
            return new TweenerCore<float>(() => target.anchoredPosition.x, x =>
            {
                var p = target.anchoredPosition;
                p.x = x;
                target.anchoredPosition = p;
            }, endValue, duration, TweenManager.Lerp);
        }

        public static TweenerCore<float> DOAnchorPosY(this RectTransform target, float endValue, float duration)
        {
            return new TweenerCore<float>(() => target.anchoredPosition.y, y =>
            {
                var p = target.anchoredPosition;
                p.y = y;
                target.anchoredPosition = p;
            }, endValue, duration, TweenManager.Lerp);
        }

        /// <summary>With <paramref name="snapping"/> the size moves in whole units.</summary>
        public static TweenerCore<Vector2> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return new TweenerCore<Vector2>(() => target.sizeDelta, s => target.sizeDelta = s, endValue, duration,
                snapping ? (a, b, t) => TweenManager.Round(TweenManager.Lerp(a, b, t)) : TweenManager.Lerp);
        }
    }
}
