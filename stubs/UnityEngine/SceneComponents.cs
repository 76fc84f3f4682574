// Stands in for UnityEngine's scene components that render, animate or lay out UI (Camera, Light, Animator, Animation,
// ParticleSystem) and their helpers: they hold their settings; a camera computes its rays.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Always the whole screen in this stub; Unity scales it by the camera's viewport
        /// rectangle.
        /// </summary>
        public int pixelWidth => Screen.width;

        public int pixelHeight => Screen.height;

        // The enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Object found in Object.FindObjectsOfType(typeof(Camera)))
                    if (found is Camera camera && camera.enabled && camera.gameObject.CompareTag("MainCamera"))
                        return camera;
                return null;
            }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float aspect = pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
                float cot = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                // Near and far are fixed here at 0.3 and 1000, which are Unity's default clip
                // planes, whereas Unity reads them from the camera.
                const float n = 0.3f, f = 1000f;
                var m = new Matrix4x4();
                m.m00 = cot / aspect;
                m.m11 = cot;
                m.m22 = -(f + n) / (f - n);
                m.m23 = -2f * f * n / (f - n);
                m.m32 = -1f;
                return m;
            }
        }

        // A perspective ray from the camera through the point of the viewport (0..1 across and up).
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float aspect = pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
            float tanHalf = (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            var local = new Vector3((2f * pos.x - 1f) * tanHalf * aspect, (2f * pos.y - 1f) * tanHalf, 1f);
            Vector3 direction = UnityStubs.TransformMath.Rotate(transform.rotation, local);
            // The ray starts at the camera's position; Unity starts it on the near plane.
            return new Ray(transform.position, direction);
        }

        public Ray ScreenPointToRay(Vector3 pos) =>
            ViewportPointToRay(new Vector3(pixelWidth == 0 ? 0f : pos.x / pixelWidth, pixelHeight == 0 ? 0f : pos.y / pixelHeight, pos.z));
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;

        public float shadowStrength { get; set; } = 1f;
    }

    public struct AnimatorStateInfo
    {
        internal int _nameHash;

        public float length { get; internal set; }

        public float normalizedTime { get; internal set; }

        public bool IsName(string name) => Animator.StringToHash(name) == _nameHash;
    }

    // Keeps its parameters and the state last played; there is no controller to run.
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        private AnimatorStateInfo _current;

        public static int StringToHash(string name)
        {
            // A stable hash of the name (the same name gives the same id in every run).
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? "")
                    hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public string GetLayerName(int layerIndex) => layerIndex == 0 ? "Base Layer" : "";

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        /// <summary>
        /// Nothing here ever clears a trigger; in Unity, a transition that uses a trigger consumes
        /// it.
        /// </summary>
        public void SetTrigger(int id) => _parameters[id] = true;

        public void SetBool(string name, bool value) => _parameters[StringToHash(name)] = value;

        public void SetBool(int id, bool value) => _parameters[id] = value;

        public bool GetBool(string name) => GetBool(StringToHash(name));

        public bool GetBool(int id) => _parameters.TryGetValue(id, out object v) && v is bool b && b;

        public void SetFloat(string name, float value) => _parameters[StringToHash(name)] = value;

        public void SetFloat(int id, float value) => _parameters[id] = value;

        public void SetInteger(string name, int value) => _parameters[StringToHash(name)] = value;

        public void SetInteger(int id, int value) => _parameters[id] = value;

        public void Play(string stateName, int layer, float normalizedTime) =>
            _current = new AnimatorStateInfo { _nameHash = StringToHash(stateName), normalizedTime = normalizedTime };

        public void PlayInFixedTime(string stateName, int layer, float fixedTime) =>
            _current = new AnimatorStateInfo { _nameHash = StringToHash(stateName) };

        public void StopPlayback()
        {
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _current;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
    }

    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }

        public WrapMode wrapMode { get; set; }

        /// <summary>
        /// Does nothing here; Unity poses the object as the clip is at that time.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    public sealed class Animation : Behaviour
    {
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxCurve _velocityX = new MinMaxCurve(0f);
        private MinMaxCurve _velocityY = new MinMaxCurve(0f);
        private MinMaxCurve _velocityZ = new MinMaxCurve(0f);

        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                curve = null;
                curveMultiplier = 1f;
            }

            public float constant { get; set; }

            public AnimationCurve curve { get; set; }

            public float curveMultiplier { get; set; }
        }

        // A view on the particle system, as in Unity: setting an axis on a copy sets it on the system.
        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal VelocityOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxCurve x
            {
                get => _system._velocityX;
                set => _system._velocityX = value;
            }

            public MinMaxCurve y
            {
                get => _system._velocityY;
                set => _system._velocityY = value;
            }

            public MinMaxCurve z
            {
                get => _system._velocityZ;
                set => _system._velocityZ = value;
            }
        }
    }

    public static class RectTransformUtility
    {
        // For a screen-space canvas the screen is the world: the point is taken into the rectangle's local space.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint)
        {
            // Ignores cam and always returns true; Unity projects through cam for camera-space
            // canvases and returns false when the point misses the rectangle's plane.
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }

    [Serializable]
    public class RectOffset
    {
        [SerializeField] private int m_Left;
        [SerializeField] private int m_Right;
        [SerializeField] private int m_Top;
        [SerializeField] private int m_Bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            m_Left = left;
            m_Right = right;
            m_Top = top;
            m_Bottom = bottom;
        }

        public int left
        {
            get => m_Left;
            set => m_Left = value;
        }

        public int right
        {
            get => m_Right;
            set => m_Right = value;
        }

        public int top
        {
            get => m_Top;
            set => m_Top = value;
        }

        public int bottom
        {
            get => m_Bottom;
            set => m_Bottom = value;
        }

        public int horizontal => m_Left + m_Right;

        public int vertical => m_Top + m_Bottom;
    }

    public static class GUI
    {
        /// <summary>
        /// Always false here and draws nothing; Unity draws the button and returns true in the
        /// frame it is clicked.
        /// </summary>
        public static bool Button(Rect position, string text) => false;
    }
}
