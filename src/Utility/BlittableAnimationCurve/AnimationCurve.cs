/*
 * Holds a blittable animation curve as a blob asset reference plus a cache of two indices, usable
 * from Burst-compiled code.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;


namespace Utility.BlittableAnimationCurve
{
    [BurstCompatible]
    public struct AnimationCurveCache
    {
        public int LhsIndex;
        public int RhsIndex;

        public void Reset()
        {
            LhsIndex = RhsIndex = 0;
        }
    }

    [BurstCompatible]
    public struct AnimationCurve : IDisposable
    {
        internal BlobAssetReference<Utility.BlittableAnimationCurve.AnimationCurveBlob> CurveBlob;
        internal Utility.BlittableAnimationCurve.AnimationCurveCache Cache;


        /// <summary>
        /// Reports whether the held blob reference is created; a default curve reports false.
        /// </summary>
        public bool IsCreated
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => CurveBlob.IsCreated;
        }

        public void SetAnimationCurveBlobAssetRef(BlobAssetReference<Utility.BlittableAnimationCurve.AnimationCurveBlob> curveBlob)
        {
            CurveBlob = curveBlob;
            // Resetting the cache stops indices from the previous blob being reused against the
            // new one.
            Cache.Reset();
        }

        public BlobAssetReference<Utility.BlittableAnimationCurve.AnimationCurveBlob> GetAnimationCurveBlobAssetRef()
        {
            return CurveBlob;
        }

        public void Dispose()
        {
            // Skips the release when no blob was ever assigned.
            if (CurveBlob.IsCreated)
            {
                CurveBlob.Dispose();
            }
        }
    }
}
