/*
 * Static extension helpers for a Unity ECS game. They cover float/int vector lanes, ground-plane
 * conversions, 2D and quaternion geometry, world-to-screen projection, byte bit flags, and
 * four-step orientation arithmetic. They also wrap native-container disposal, chunk component
 * access, animation and particle toggling through command buffers, and SSAO quality. The methods
 * keep no shared state and need no call order. Several build on each other: `GetRandomByBoolMask`
 * uses the `GetByIndex` overloads, `ToTranslation` uses `ToF3`, the world-to-screen overloads feed
 * into one another, and `AngleDegrees(float2)` wraps `Angle(float2)`.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Utility.EnumsStorage;

namespace Utility
{
    public static unsafe class Extensions
    {
        /// <summary>
        /// Scans every entry of the serialization info in order and compares names with exact,
        /// case-sensitive string equality. It returns false when the info holds no entries.
        /// </summary>
        public static bool Exists(this SerializationInfo info, string name)
        {
            foreach (var entry in info)
                if (name == entry.Name)
                    return true;

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetFirstByBoolMask(this float2x4 self, bool4 mask)
            => mask.x ? self.c0 : mask.y ? self.c1 : mask.z ? self.c2 : mask.w ? self.c3 : float.NaN;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetRandomByBoolMask(this float2x4 self, bool4 mask, ref Unity.Mathematics.Random random)
        {
            var index = random.NextInt(0, 4);

            return mask.GetByIndex(index) ? self.GetByIndex(index) : mask.x ? self.c0 : mask.y ? self.c1 : mask.z ? self.c2 : mask.w ? self.c3 : float.NaN;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetFirstByBoolMask(this int4 self, bool4 mask)
            => mask.x ? self.x : (mask.y ? self.y : mask.z ? self.z : mask.w ? self.w : -1);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetByIndex(this float2x4 self, int index)
        {
            return index switch { 0 => self.c0, 1 => self.c1, 2 => self.c2, _ => self.c3, };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool GetByIndex(this bool4 self, int index)
        {
            return index switch { 0 => self.x, 1 => self.y, 2 => self.z, _ => self.w, };
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetByIndex(this int4 self, int index)
        {
            return index switch { 0 => self.x, 1 => self.y, 2 => self.z, _ => self.w, };
        }

        /// <summary>
        /// Compares 'self' with any argument in 'other'. '-1' is an "off" value and will never return true, use this to
        /// optimize usage of less than 4 elements.
        /// 
        /// For example: 'new int4(1, 2, -1, -1).AnyMatch(new int4(3, 4, 5, 6))'. The result will be 'false' because '1, 2, -1' and '-1'
        /// does not match any of the arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool AnyMatch(this int4 self, int4 other) =>
            (self.x >= 0 && (self.x == other.x || self.x == other.y || self.x == other.z || self.x == other.w)) ||
            (self.y >= 0 && (self.y == other.x || self.y == other.y || self.y == other.z || self.y == other.w)) ||
            (self.z >= 0 && (self.z == other.x || self.z == other.y || self.z == other.z || self.z == other.w)) ||
            (self.w >= 0 && (self.w == other.x || self.w == other.y || self.w == other.z || self.w == other.w));

        /// <summary>
        /// Lifts a ground-plane point into 3D with zero height: (3, 5) becomes (3, 0, 5). The 2D y
        /// component becomes the 3D z.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ToF3(this float2 self)
            => new float3(self.x, 0, self.y);

        /// <summary>
        /// Like the one-argument overload, but places the point at the given height: (3, 5) with y
        /// 2 becomes (3, 2, 5).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 ToF3(this float2 self, float y)
            => new float3(self.x, y, self.y);

        /// <summary>
        /// Drops the height: (3, 1, 5) becomes (3, 5) on the ground plane.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 ToF2(this float3 self)
            => self.xz;

        /// <summary>
        /// Appends w = 1, so the result behaves as a point rather than a direction under a 4x4
        /// transform.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float4 ToF4(this float3 x)
            => new(x, 1);

        /// <summary>
        /// Builds a Translation at zero height from a ground-plane position, via `ToF3`.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Translation ToTranslation(this float2 x)
            => new() { Value = x.ToF3() };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rotation ToRotation(this quaternion x)
            => new() { Value = x };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float4 ToFloat4(this Color color)
            => new(color.r, color.g, color.b, color.a);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Color ToColor(this float4 color)
            => new(color.x, color.y, color.z, color.w);


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 ClampMagnitude(this float2 vector, float maxLength)
        {
            var sqrLength = math.lengthsq(vector);

            // The squared limit is computed in double, so a very large `maxLength` does not
            // overflow float before the comparison.
            if (sqrLength <= maxLength * (double)maxLength) return vector;

            var length = (float)math.sqrt(sqrLength);
            var nx = vector.x / length;
            var ny = vector.y / length;

            return new float2(nx * maxLength, ny * maxLength);
        }

        /// <summary>
        ///     Calculate a rotated point around the zero-centered rotation axis
        /// </summary>
        /// <param name="point">The read-only input value point</param>
        /// <param name="degree">Rotation along with z-axis on deg</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetRotatedPoint(this float2 point, float degree) => GetRotatedPoint(point, float2.zero, degree);

        /// <summary>
        ///     Calculate a rotated point around a specific point of rotation
        /// </summary>
        /// <param name="point">The read-only input value point</param>
        /// <param name="rotationCenter">Point of rotation</param>
        /// <param name="degree">Rotation along with z-axis on deg</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetRotatedPoint(this float2 point, float2 rotationCenter, float degree)
        {
            // A zero angle returns the input unchanged and skips the trigonometry.
            if(degree == 0)
                return point;
            //Degree from Unity is negative?
            var angle = math.radians(-degree);
            // Moves the point so the rotation centre sits at the origin. The centre is added back
            // after the standard 2D rotation formula is applied.
            var p = point - rotationCenter;

            var xPrime = math.cos(angle) * p.x - math.sin(angle) * p.y + rotationCenter.x;
            var yPrime = math.sin(angle) * p.x + math.cos(angle) * p.y + rotationCenter.y;

            return new float2(xPrime, yPrime);
        }

        /// <summary>
        /// Packs the entity's index and version into an int2, so two handles with the same index
        /// but different versions stay distinct.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int2 GetEntityHash(this Entity e)
            => new(e.Index, e.Version);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 Project(this float2 a, float2 b)
        {
            var sqrMag = math.dot(b, b);

            // A `b` with squared length below this tiny threshold returns zero instead of dividing
            // by a near-zero value.
            if (sqrMag < 1.1754944e-38f)
                return float2.zero;

            var dot = math.dot(a, b);

            return new(b.x * dot / sqrMag, b.y * dot / sqrMag);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 ProjectNormalized(this float2 a, float2 b)
        {
            var sqrMag = math.dot(b, b);

            if (sqrMag < 1.1754944e-38f)
                return float2.zero;

            var dot = math.dot(a, b);

            return math.normalizesafe(new float2(b.x * dot / sqrMag, b.y * dot / sqrMag));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static quaternion RotateTowards(this quaternion from, quaternion to, float maxRadiansDelta)
        {
            // Steps from `from` toward `to` by at most `maxRadiansDelta`, as a slerp fraction of
            // the full angle. With an angle of 1 rad and a delta of 0.25, t = 0.25. A delta at or
            // above the angle clamps t to 1 and lands on `to`.
            var angle = Angle(from, to);

            return angle <= float.Epsilon ? to : math.slerp(from, to, math.min(1.0f, maxRadiansDelta / angle));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static quaternion RotateTowards(this quaternion from, quaternion to, float maxRadiansDelta, float angleRadians)
        {
            // Same as the other overload but takes a precomputed angle, so a caller that already
            // has it avoids calling `Angle` twice. A non-positive angle returns `to` directly.
            return angleRadians <= float.Epsilon ? to : math.slerp(from, to, math.min(1.0f, maxRadiansDelta / angleRadians));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Angle(this quaternion q1, quaternion q2)
        {
            // Find the dot product between the two quaternions
            var quatDot = math.dot(q1, q2);

            // Check dot product is not good
            if (quatDot > 0.999998986721039)
                return 0;

            // Avoid floating point error down the road
            var quatDotClamped = math.min(math.abs(quatDot), 1.0f);

            // Determine angle
            return (float)(math.acos(quatDotClamped) * 2.0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Angle(this float2 v1, float2 v2)
            => math.acos(math.dot(v1, v2) / (math.length(v1) * math.length(v2)));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float AngleDegrees(this quaternion q1, quaternion q2)
        {
            // Find the dot product between the two quaternions
            var quatDot = math.dot(q1, q2);

            // Check dot product is not good
            if (quatDot > 0.999998986721039)
                return 0;

            // Avoid floating point error down the road
            var quatDotClamped = math.min(math.abs(quatDot), 1.0f);

            // Determine angle
            return (float)(math.acos(quatDotClamped) * 2.0 * (180 / Mathf.PI)); //Convert radians to degrees manually
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float AngleDegrees(this float2 v1, float2 v2)
            => math.degrees(Angle(v1, v2));

        /// <summary>
        /// Calculate the screen coordinates of a point in 3D space in Overlay mode.
        /// </summary>
        public static float2 ConvertWorldToScreenCoordinates(this float3 point, WorldToScreen worldToScreen)
            => ConvertWorldToScreenCoordinates(
                point,
                worldToScreen.Position,
                worldToScreen.ProjectionMatrix,
                worldToScreen.Up,
                worldToScreen.Right,
                worldToScreen.Forward,
                worldToScreen.PixelWidth,
                worldToScreen.PixelHeight,
                worldToScreen.ScaleFactor
            );
        
        /// <summary>
        /// First moves the point into camera space, then applies the projection matrix and the
        /// perspective divide. Normalised device coordinates in -1..1 are then mapped to pixels in
        /// 0..width and 0..height. An NDC x of 0 lands at width/2.
        /// </summary>
        public static float2 ConvertWorldToScreenCoordinates(this float3 point, float3 cameraPos, float4x4 camProjMatrix, float3 camUp, float3 camRight, float3 camForward, float pixelWidth, float pixelHeight, float scaleFactor)
        {
            var psc = ConvertWorldToCameraCoordinates(point, cameraPos, camUp, camRight, camForward);

            var clipPos = math.mul(camProjMatrix, psc);
            var normDevCoords = clipPos / clipPos.w;

            float2 pixelRect;

            pixelRect.x = pixelWidth / 2.0f * (normDevCoords.x + 1.0f);
            pixelRect.y = pixelHeight / 2.0f * (normDevCoords.y + 1.0f);

            // Dividing by the scale factor turns raw pixels into the scaled coordinate units of
            // the caller.
            return pixelRect / scaleFactor;
        }

        /// <summary>
        /// Builds a view matrix whose rows are right, up and -forward, and applies it to the
        /// camera-relative point. The negated forward follows the usual convention that the camera
        /// looks down -z. Column c3 stays at its identity value, so w remains 1.
        /// </summary>
        private static float4 ConvertWorldToCameraCoordinates(float3 point, float3 cameraPos, float3 camUp, float3 camRight, float3 camForward)
        {
            var viewPos = new float4(point - cameraPos, 1);

            var matrix = float4x4.identity;

            matrix.c0 = new(camRight.x, camUp.x, -camForward.x, 0);
            matrix.c1 = new(camRight.y, camUp.y, -camForward.y, 0);
            matrix.c2 = new(camRight.z, camUp.z, -camForward.z, 0);


            var final = math.mul(matrix, viewPos);

            return final;
        }

        /// <summary>
        /// Treats the float2 as a (min, max) range and clamps `a` into it: (0, 10).Clamp(12) gives
        /// 10.
        /// </summary>
        public static float Clamp(this float2 x, float a) => math.clamp(a, x.x, x.y);

        /// <summary>
        /// Positions outside 0..7 throw rather than shifting past the byte. For example,
        /// 0b0000_0100 with pos 2 is set.
        /// </summary>
        public static bool IsBitSet(this byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(pos), "Index must be in the range of 0-7.");
            }

            return (b & (1 << pos)) != 0;
        }

        /// <summary>
        /// Returns a new byte; the input value itself is not changed. SetBit(1, 3) gives 9
        /// (0b0000_1001).
        /// </summary>
        public static byte SetBit(this byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(pos), "Index must be in the range of 0-7.");
            }

            return (byte)(b | (1 << pos));
        }

        /// <summary>
        /// Clears one bit: UnsetBit(9, 0) gives 8.
        /// </summary>
        public static byte UnsetBit(this byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(pos), "Index must be in the range of 0-7.");
            }

            return (byte)(b & ~(1 << pos));
        }

        /// <summary>
        /// Flips one bit: ToggleBit(8, 3) gives 0.
        /// </summary>
        public static byte ToggleBit(this byte b, int pos)
        {
            if (pos < 0 || pos > 7)
            {
                throw new ArgumentOutOfRangeException(nameof(pos), "Index must be in the range of 0-7.");
            }

            return (byte)(b ^ (1 << pos));
        }

        /// <summary>
        /// Always eight characters with leading zeros: 5 becomes "00000101".
        /// </summary>
        public static string ToBinaryString(this byte b)
        {
            return Convert.ToString(b, 2).PadLeft(8, '0');
        }

        /// <summary>
        /// Builds the integer part with floor, then peels off up to `maxCharacter` decimal digits
        /// by repeatedly subtracting the last digit and multiplying by ten. For example, 3.25 with
        /// 2 digits gives next 2, then 5, so decimals is 25 and the text is "3.25". When no
        /// positive decimals remain, only the integer part is printed.
        /// </summary>
        public static string CutFloatToString(this float x, int maxCharacter, bool cutByFirstZero = false)
        {
            var first = (int)math.floor(x);
            var decimalValues = 0;
            var next = first;

            while (maxCharacter > 0)
            {
                maxCharacter--;
                x -= next;
                x *= 10;
                next = (int)math.floor(x);

                // With `cutByFirstZero`, the first zero digit ends the scan, so the digits after
                // it are not appended.
                if (cutByFirstZero && next == 0) break;

                decimalValues *= 10;
                decimalValues += next;
            }

            return decimalValues <= 0 ? $"{first}" : $"{first}.{decimalValues}";
        }

        /// <summary>
        /// Add 1 if positive = true, otherwise subtract 1.
        /// After incrementing, if the result goes outside the enum's size, it'll go back to the minimal enum index, or maximal.
        /// </summary>
        /// <param name="pos">The OrientationType to rotate.</param>
        /// <param name="positive">If true, add 1 to the OrientationType index, if false, subtract 1.</param>
        public static void Rotate(this ref OrientationType pos, bool positive)
        {
            if (positive)
            {
                // The arithmetic runs in int, so stepping past 3 wraps to 0 and stepping below 0
                // (to -1) wraps to 3, keeping the orientation within four values.
                var index = (byte)pos + 1;

                if (index > 3)
                    index = 0;

                pos = (OrientationType)(byte)index;
            }
            else
            {
                var index = (byte)pos - 1;

                if (index < 0)
                    index = 3;

                pos = (OrientationType)(byte)index;
            }
        }

        /// <summary>
        /// Adds the indexes of OrientationType, making it loop back to the minimal
        /// enum index if it goes outside the enum size.
        /// </summary>
        /// <param name="orientation">The orientation to modify.</param>
        /// <param name="second">The value to add.</param>
        public static void Add(this ref OrientationType orientation, OrientationType second)
        {
            // Sums the two orientation indexes and wraps them modulo 4: 3 + 2 = 5, which becomes
            // 1.
            var index = (byte)orientation + (byte)second;
            index %= 4;
            orientation = (OrientationType)(byte)index;
        }

        public static void Rotate(this ref OrientationType orientation, OrientationType targetRotation, int additionalRotation = 0)
        {
            // With no extra rotation, the target is copied as it is. Otherwise the extra steps are
            // added to the target and wrapped modulo 4: target 1 plus 2 gives 3.
            if (additionalRotation != 0)
            {
                const int rotationCount = 4;
                var index = (((byte)targetRotation) + additionalRotation) % rotationCount;
                
                orientation = (OrientationType)(byte)index;
            }
            else orientation = targetRotation;
        }

        /// <summary>
        /// Allocates a zero-cleared native reference with the given allocator and stores the value
        /// in it. The caller owns the allocation and must dispose it, for example with the
        /// `SafeDispose` overload below.
        /// </summary>
        public static NativeReference<T> ToDataRef<T>(this T data, Allocator allocator)
            where T : unmanaged
            => new NativeReference<T>(allocator, NativeArrayOptions.ClearMemory) { Value = data };

        /// <summary>
        /// Each `SafeDispose` overload checks `IsCreated` first, so a default, never-allocated
        /// container is skipped instead of being disposed.
        /// </summary>
        public static void SafeDispose<TKey, TValue>(
            this NativeParallelMultiHashMap<TKey, TValue> native)
            where TKey : unmanaged, IEquatable<TKey>
            where TValue : unmanaged
        {
            if (native.IsCreated) native.Dispose();
        }
        
        public static void SafeDispose(
            this SpatialSearchMap native)
        {
            if (native.IsCreated) native.SafeDispose();
        }

        public static void SafeDispose<TKey>(
            this NativeParallelHashSet<TKey> native)
            where TKey : unmanaged, IEquatable<TKey>
        {
            if (native.IsCreated) native.Dispose();
        }
        
        public static void SafeDispose<TKey>(
            this NativeContainers.NativeHeap<TKey> native)
            where TKey : unmanaged, NativeContainers.INativeHeapItem<TKey>
        {
            if (native.IsCreated) native.Dispose();
        }

        public static void SafeDispose<TKey, TValue>(
            this NativeParallelHashMap<TKey, TValue> native)
            where TKey : unmanaged, IEquatable<TKey>
            where TValue : unmanaged
        {
            if (native.IsCreated) native.Dispose();
        }

        public static void SafeDispose<TKey>(
            this NativeArray<TKey> native)
            where TKey : unmanaged
        {
            if (native.IsCreated) native.Dispose();
        }

        public static void SafeDispose<TKey>(
            this NativeList<TKey> native)
            where TKey : unmanaged
        {
            if (native.IsCreated) native.Dispose();
        }
        
        public static void SafeDispose<T>(
            this NativeReference<T> container)
            where T : unmanaged
        {
            if (container.IsCreated)
                container.Dispose();
        }
        
        /// <summary>
        /// Fills the array with its own indexes, so a length of 3 becomes [0, 1, 2]. An array that
        /// was never created is left alone.
        /// </summary>
        public static void IndexInitialize(
            this NativeArray<int> container)
        {
            if (!container.IsCreated) return;

            for (int i = 0; i < container.Length; ++i)
            {
                container[i] = i;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool GetComponents<T>(
            this ArchetypeChunk batchInChunk,
            ComponentTypeHandle<T> componentHandle,
            out NativeArray<T> components,
            bool conditional = true)
            where T : struct, IComponentData
        {
            if (conditional &&
                batchInChunk.Has<T>(componentHandle))
            {
                components = batchInChunk.GetNativeArray(componentHandle);

                return true;
            }

            components = default;

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool GetBuffers<T>(
            this ArchetypeChunk batchInChunk,
            BufferTypeHandle<T> componentHandle,
            out BufferAccessor<T> bufferAccessor)
            where T : struct, IBufferElementData
        {
            if (batchInChunk.Has<T>(componentHandle))
            {
                bufferAccessor = batchInChunk.GetBufferAccessor(componentHandle);

                return true;
            }

            bufferAccessor = default;

            return false;
        }

        /// <summary>
        /// Unboxes both enum values to int and reports true when they share at least one bit that
        /// gives a positive masked value.
        /// </summary>
        public static bool HasAnyFlag<T>(
            this T flag, T comparer) where T : struct, Enum, IConvertible
        {
            var flagValue = (int)(object)flag;
            var comparerValue = (int)(object)comparer;

            return (flagValue & comparerValue) > 0;
        }

        /// <summary>
        /// Writes the animation type and time straight into each inner animator entity. Only
        /// animators that have the type component are touched. They are then expected to carry the
        /// time component as well, since its lookup indexer is used without a check.
        /// </summary>
        public static void SetAnimation(
            this DynamicBuffer<InnerAnimator> innerAnimators,
            AnimationType animation,
            float time,
            ComponentDataFromEntity<MmAnimationPropertyType> mmAnimationPropertyTypeData,
            ComponentDataFromEntity<MmAnimationPropertyTime> mmAnimationPropertyTimeData)
        {
            for (int i = 0; i < innerAnimators.Length; i++)
            {
                var animator = innerAnimators[i].animatedEntity;

                if (mmAnimationPropertyTypeData.HasComponent(animator))
                {
                    var animationTypeData = mmAnimationPropertyTypeData[animator];
                    animationTypeData.Value = (int)animation;
                    mmAnimationPropertyTypeData[animator] = animationTypeData;

                    var mmAnimationTimeData = mmAnimationPropertyTimeData[animator];
                    mmAnimationTimeData.Value = time;
                    mmAnimationPropertyTimeData[animator] = mmAnimationTimeData;
                }
            }
        }

        /// <summary>
        /// Queues an add of both animation components for every inner animator. The values apply
        /// when the command buffer plays back, not immediately.
        /// </summary>
        public static void SetAnimation(
            this DynamicBuffer<InnerAnimator> innerAnimators,
            AnimationType animation,
            float time,
            EntityCommandBuffer changeBuffer)
        {
            for (int i = 0; i < innerAnimators.Length; i++)
            {
                var animator = innerAnimators[i].animatedEntity;

                changeBuffer.AddComponent(
                    animator, new MmAnimationPropertyType() { Value = (int)animation });
                
                changeBuffer.AddComponent(
                    animator, new MmAnimationPropertyTime() { Value = time });
            }
        }
        
        /// <summary>
        /// Parallel-job variant of the command-buffer overload; `index` is the sort key passed to
        /// every queued command.
        /// </summary>
        public static void SetAnimation(
            this DynamicBuffer<InnerAnimator> innerAnimators,
            AnimationType animation, 
            float time,
            EntityCommandBuffer.ParallelWriter changeBufferParallel,
            int index)
        {
            for (int i = 0; i < innerAnimators.Length; i++)
            {
                var animator = innerAnimators[i].animatedEntity;

                changeBufferParallel.AddComponent(
                    index, animator, new MmAnimationPropertyType() { Value = (int)animation });
                
                changeBufferParallel.AddComponent(
                    index, animator, new MmAnimationPropertyTime() { Value = time });
            }
        }

        /// <summary>
        /// Enabling removes `Disabled` only from particles that have it, and disabling adds it only
        /// to particles that lack it, so no redundant command is queued. The check reads component
        /// state at call time and ignores commands already pending.
        /// </summary>
        public static void SetParticles(
            this DynamicBuffer<InnerParticle> innerParticles,
            bool enable,
            ComponentDataFromEntity<Disabled> disabledData,
            EntityCommandBuffer changeBuffer)
        {
            for (int i = 0; i < innerParticles.Length; i++)
            {
                var particle = innerParticles[i].particleEntity;

                if (enable && disabledData.HasComponent(particle))
                    changeBuffer.RemoveComponent<Disabled>(particle);
                else if(!enable && !disabledData.HasComponent(particle))
                    changeBuffer.AddComponent<Disabled>(particle);
            }
        }
        
        /// <summary>
        /// Same enable/disable rule as the single-threaded overload, recorded through the parallel
        /// writer with `index` as the sort key.
        /// </summary>
        public static void SetParticles(
            this DynamicBuffer<InnerParticle> innerParticles,
            bool enable,
            ComponentDataFromEntity<Disabled> disabledData,
            EntityCommandBuffer.ParallelWriter changeBufferParallel,
            int index)
        {
            for (int i = 0; i < innerParticles.Length; i++)
            {
                var particle = innerParticles[i].particleEntity;

                if (enable && disabledData.HasComponent(particle))
                    changeBufferParallel.RemoveComponent<Disabled>(index, particle);
                else if(!enable && !disabledData.HasComponent(particle))
                    changeBufferParallel.AddComponent<Disabled>(index,particle);
            }
        }
        
        
        /// <summary>
        /// Linear search that returns the position of the first indicator of the given type, or -1
        /// when none matches.
        /// </summary>
        public static int GetIndexByType(
            this DynamicBuffer<UiIndicatorsBufferSingleton> indicators,
            UI.HelpersStorage.UIIndicatorType type)
        {
            for (int i = 0; i < indicators.Length; i++)
            {
                if (indicators[i].uiIndicatorType == type)
                    return i;
            }

            return -1;
        }
        
         /// <summary>
         /// Level 0 switches SSAO off, levels 1 to 4 switch it on and apply the preset, and any
         /// other level throws.
         /// </summary>
         internal static void SetQualityLevel(this ScreenSpaceAmbientOcclusion ssao, int level)
        {
            switch (level)
            {
                case 0:
                    ssao.SetActive(false);
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    SetSSAOLevel(ssao, level);
                    break;
                default:
                    throw new ArgumentException($"Unknown quality level for SSAO - {level}");
            }
        }

        private static void SetSSAOLevel(ScreenSpaceAmbientOcclusion ssao, int level)
        {
            ssao.SetActive(true);
            // The settings object is read by reflection from a non-public instance field. If that
            // field is not found, only the activation above takes effect.
            var field = typeof(ScreenSpaceAmbientOcclusion).GetField("m_Settings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (field == null)
                return;
            var settings = (ScreenSpaceAmbientOcclusionSettings) field.GetValue(ssao);
            // Levels 1 to 3 raise normal sampling from Low to High with downsampling on. Level 4
            // keeps High and turns downsampling off. Every level uses the depth source.
            switch (level)
            {
                case 1:                                                           
                    settings.NormalSamples = ScreenSpaceAmbientOcclusionSettings.NormalQuality.Low;           
                    settings.Downsample = true;                                       
                    settings.Source = ScreenSpaceAmbientOcclusionSettings.DepthSource.Depth;           
                    break;
                case 2:                                                           
                    settings.NormalSamples = ScreenSpaceAmbientOcclusionSettings.NormalQuality.Medium;        
                    settings.Downsample = true;                                       
                    settings.Source = ScreenSpaceAmbientOcclusionSettings.DepthSource.Depth;           
                    break;
                case 3:                                                           
                    settings.NormalSamples = ScreenSpaceAmbientOcclusionSettings.NormalQuality.High;          
                    settings.Downsample = true;                                       
                    settings.Source = ScreenSpaceAmbientOcclusionSettings.DepthSource.Depth;           
                    break;
                case 4:                                                           
                    settings.NormalSamples = ScreenSpaceAmbientOcclusionSettings.NormalQuality.High;          
                    settings.Downsample = false;                                      
                    settings.Source = ScreenSpaceAmbientOcclusionSettings.DepthSource.Depth;           
                    break;
            }
        }

        /// <summary>
        /// True when the two fight-state values share any bit.
        /// </summary>
        public static bool Has(this UnitFightStates state, UnitFightStates otherState) =>
            (state & otherState) != 0;

        /// <summary>
        /// Treats rotations as equal when the absolute dot is at or above the threshold, so q and
        /// -q compare equal.
        /// </summary>
        public static bool RotationEquals(this quaternion r1, quaternion r2)
            => math.abs(math.dot(r1, r2)) >= 0.99999f;

    }
}
