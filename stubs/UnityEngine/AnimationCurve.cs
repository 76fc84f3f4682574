// Stands in for UnityEngine.AnimationCurve and Keyframe: keys joined by cubic Hermite segments, clamped outside them.
using System;
using System.Collections.Generic;
using UnityStubs;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Keyframe also carries tangent weights and a weighted mode, which can bend a segment;
    /// this one has only plain tangents, so every segment is an unweighted Hermite cubic.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InSlope;
        [SerializeField] private float m_OutSlope;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InSlope = inTangent;
            m_OutSlope = outTangent;
        }

        public float time
        {
            get => m_Time;
            set => m_Time = value;
        }

        public float value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public float inTangent
        {
            get => m_InSlope;
            set => m_InSlope = value;
        }

        public float outTangent
        {
            get => m_OutSlope;
            set => m_OutSlope = value;
        }
    }

    [Serializable]
    public class AnimationCurve : IStubSerializedCopy
    {
        [SerializeField] private Keyframe[] m_Curve;

        public AnimationCurve()
        {
            m_Curve = Array.Empty<Keyframe>();
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        private Keyframe[] Curve => m_Curve ??= Array.Empty<Keyframe>();

        public Keyframe[] keys
        {
            get => (Keyframe[])Curve.Clone();
            set
            {
                var sorted = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                sorted.Sort((a, b) => a.time.CompareTo(b.time));
                m_Curve = sorted.ToArray();
            }
        }

        // Adds the key in time order; a key already at that time makes it fail with -1.
        public int AddKey(Keyframe key)
        {
            Keyframe[] curve = Curve;
            int index = 0;
            while (index < curve.Length && curve[index].time < key.time)
                index++;
            if (index < curve.Length && curve[index].time == key.time)
                return -1;
            var list = new List<Keyframe>(curve);
            list.Insert(index, key);
            m_Curve = list.ToArray();
            return index;
        }

        /// <summary>
        /// Before the first key and after the last this always returns that key's value; Unity
        /// applies the curve's preWrapMode and postWrapMode there, which can also loop or ping-pong
        /// it, and this stub has neither.
        /// </summary>
        public float Evaluate(float time)
        {
            Keyframe[] curve = Curve;
            if (curve.Length == 0)
                return 0f;
            if (time <= curve[0].time)
                return curve[0].value;
            Keyframe last = curve[curve.Length - 1];
            if (time >= last.time)
                return last.value;

            int i = 1;
            while (curve[i].time < time)
                i++;
            Keyframe k0 = curve[i - 1], k1 = curve[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f)
                return k1.value;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
                return k0.value;

            float s = (time - k0.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * k0.value + h10 * k0.outTangent * dt + h01 * k1.value + h11 * k1.inTangent * dt;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent),
                new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        object IStubSerializedCopy.SerializedCopy() => new AnimationCurve { m_Curve = (Keyframe[])Curve.Clone() };
    }
}
