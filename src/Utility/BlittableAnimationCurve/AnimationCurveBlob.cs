using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Utility.BlittableAnimationCurve
{
    /// <summary>
    /// Keys of a curve in blob memory, one array per key field, ordered by time.
    /// </summary>
    public struct AnimationCurveBlob
    {
        public BlobArray<float> KeyframesTime;
        public BlobArray<float> KeyframesValue;
        public BlobArray<float> KeyframesInTangent;
        public BlobArray<float> KeyframesOutTangent;
    }

    /// <summary>
    /// Turns an editor curve into its blittable form, usable in jobs.
    /// </summary>
    public static class CurveConversion
    {
        public static AnimationCurve ToDotsAnimationCurve(UnityEngine.AnimationCurve curve)
        {
            var keys = curve != null ? curve.keys : new UnityEngine.Keyframe[0];
            var builder = new BlobBuilder(Allocator.Temp);
            ref var root = ref builder.ConstructRoot<AnimationCurveBlob>();
            var times = builder.Allocate(ref root.KeyframesTime, keys.Length);
            var values = builder.Allocate(ref root.KeyframesValue, keys.Length);
            var inTangents = builder.Allocate(ref root.KeyframesInTangent, keys.Length);
            var outTangents = builder.Allocate(ref root.KeyframesOutTangent, keys.Length);
            for (var i = 0; i < keys.Length; i++)
            {
                times[i] = keys[i].time;
                values[i] = keys[i].value;
                inTangents[i] = keys[i].inTangent;
                outTangents[i] = keys[i].outTangent;
            }
            var result = new AnimationCurve();
            result.SetAnimationCurveBlobAssetRef(builder.CreateBlobAssetReference<AnimationCurveBlob>(Allocator.Persistent));
            builder.Dispose();
            return result;
        }
    }

    /// <summary>
    /// Evaluates a blittable curve like the editor curve: Hermite interpolation between keys,
    /// and the end values outside the key range. An empty curve gives 0.
    /// </summary>
    public static class AnimationCurveEvaluator
    {
        public static float Evaluate(float time, ref AnimationCurve curve)
        {
            if (!curve.IsCreated)
            {
                return 0f;
            }
            ref var blob = ref curve.CurveBlob.Value;
            var count = blob.KeyframesTime.Length;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1 || time <= blob.KeyframesTime[0])
            {
                return blob.KeyframesValue[0];
            }
            if (time >= blob.KeyframesTime[count - 1])
            {
                return blob.KeyframesValue[count - 1];
            }
            // The cached segment is tried first, since curves are mostly evaluated at times that
            // move forward a little each frame.
            var lhs = curve.Cache.LhsIndex;
            if (lhs < 0 || lhs >= count - 1 || time < blob.KeyframesTime[lhs] || time > blob.KeyframesTime[lhs + 1])
            {
                lhs = 0;
                while (lhs < count - 2 && time > blob.KeyframesTime[lhs + 1])
                {
                    lhs++;
                }
                curve.Cache.LhsIndex = lhs;
                curve.Cache.RhsIndex = lhs + 1;
            }
            var rhs = lhs + 1;
            var duration = blob.KeyframesTime[rhs] - blob.KeyframesTime[lhs];
            if (duration <= 0f)
            {
                return blob.KeyframesValue[rhs];
            }
            var t = (time - blob.KeyframesTime[lhs]) / duration;
            var t2 = t * t;
            var t3 = t2 * t;
            var startTangent = blob.KeyframesOutTangent[lhs] * duration;
            var endTangent = blob.KeyframesInTangent[rhs] * duration;
            if (float.IsInfinity(startTangent) || float.IsInfinity(endTangent))
            {
                return blob.KeyframesValue[lhs];
            }
            return (2f * t3 - 3f * t2 + 1f) * blob.KeyframesValue[lhs] + (t3 - 2f * t2 + t) * startTangent +
                   (-2f * t3 + 3f * t2) * blob.KeyframesValue[rhs] + (t3 - t2) * endTangent;
        }
    }
}
