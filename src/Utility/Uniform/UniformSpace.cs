/*
 * Maps positions between world space and a square grid of UniformSize by UniformSize cells, each
 * UnitPerUnit world units wide, with world coordinates shifted by WorldPivot. Cells are numbered
 * row by row as index = y * UniformSize + x. The public converters check their input and throw
 * ArgumentOutOfRangeException outside the space, while the bound and clamp helpers pull world
 * values inward by small insets so that an edge lying exactly on a cell border does not reach the
 * next cell. For example, worldSize 100, pivot 50 and 2 units per cell give 50 by 50 cells and
 * Length 2500.
 */
using System;
using Attributes;
using Components.Structs;
using Unity.Burst;
using Unity.Mathematics;
using static Unity.Mathematics.math;
using static Utility.UtilityMethods;

namespace Utility.Uniform
{
    public readonly struct UniformSpace
    {
        public readonly int UniformSize;
        public readonly int WorldSize;
        public readonly int WorldPivot;
        public readonly int UnitPerUnit;
        public readonly int Length;

        private UniformSpace(int worldSize, int worldPivot, int unitPerUnit)
        {
            UnitPerUnit = unitPerUnit;
            WorldSize = worldSize;
            WorldPivot = worldPivot;
            // Integer division drops any remainder: worldSize 101 with 2 units per cell gives
            // UniformSize 50.
            UniformSize = worldSize / unitPerUnit;
            Length = UniformSize * UniformSize;
        }

        public static UniformSpace Create(int worldSize, int worldPivot, int unitPerUnit)
        {
            return new UniformSpace(worldSize, worldPivot, unitPerUnit);
        }

        /// <summary>
        /// Centres the space on the origin with one world unit per cell; worldSize 100 covers -50
        /// up to just under 50.
        /// </summary>
        public static UniformSpace Create(int worldSize)
        {
            return Create(worldSize, worldSize / 2, 1);
        }

        [ExcludeFromDocs]
        public override string ToString()
        {
            return string.Format("Space size[{0} - {1}] pivot[{2}] UnitPerUnit[{3}]", WorldSize, UniformSize, WorldPivot, UnitPerUnit);
        }
        
        public bool IsValid() => UniformSize > 0 && UnitPerUnit > 0 && WorldSize > 0;
        public bool IsInSpace(float2 worldPosition)
        {
            // World (-50, -50) with pivot 50 becomes (0, 0), and it is inside the space because
            // the range is [0, WorldSize).
            var t = worldPosition + WorldPivot;
            return all(t >= 0) && all(t < WorldSize);
        }

        public bool IsInSpace(int2 localPosition) => all(localPosition >= 0) && all(localPosition < UniformSize);
        public bool IsAnyInSpace(int4 localBound) =>
            IsInSpace(localBound.xy) || IsInSpace(localBound.xw) || IsInSpace(localBound.zy) || IsInSpace(localBound.zw);

        public bool IsAllInSpace(int4 localBound) => all(localBound >= 0) && all(localBound < UniformSize);

        public int2 WorldToLocal(float2 worldPosition)
        {
            CheckInSpace(worldPosition);
            return InternalWorldToLocal(worldPosition);
        }

        public int LocalToIndex(int2 localPosition)
        {
            CheckInSpace(localPosition);
            return mad(UniformSize, localPosition.y, localPosition.x);
        }

        public int WorldToIndex(float2 worldPosition)
        {
            CheckInSpace(worldPosition);
            return LocalToIndex(WorldToLocal(worldPosition));
        }

        /// <summary>
        /// Undoes LocalToIndex: index 1299 in a 50-wide grid gives x = 1299 % 50 = 49 and y = (1299
        /// - 49) / 50 = 25.
        /// </summary>
        public int2 IndexToLocal(int index)
        {
            CheckIndex(index);
            var localPosition = (int2)(index % UniformSize);
            localPosition.y = (index - localPosition.x) / UniformSize;
            return localPosition;
        }

        public float2 LocalToWorldCenter(int2 localPosition)
        {
            CheckInSpace(localPosition);
            // Cell (49, 25) with 2 units per cell and pivot 50 gives (98 + 1 - 50, 50 + 1 - 50) =
            // (49, 1).
            return mad(localPosition, UnitPerUnit, UnitPerUnit / 2f) - WorldPivot;
        }

        public float2 LocalToWorld(int2 localPosition)
        {
            CheckInSpace(localPosition);
            return mad(localPosition, UnitPerUnit, 0) - WorldPivot;
        }

        public int4 LocalToWorldBound(int2 localPosition)
        {
            CheckInSpace(localPosition);
            // The result is (minX, minY, maxX, maxY) in whole world units: cell (0, 0) gives (-50,
            // -50, -48, -48).
            var t = mad(localPosition, UnitPerUnit, -WorldPivot);
            return new int4(t, t + UnitPerUnit);
        }
        
        /// <summary>
        /// zw gets one added so that the far cell is fully covered: cells (0, 0) to (1, 1) give
        /// (-50, -50, -46, -46). This overload does no range check.
        /// </summary>
        public float4 LocalToWorldBound(int4 localBound)
        {
            return new float4
            {
                xy = mad(localBound.xy, UnitPerUnit, -WorldPivot),
                zw = mad(localBound.zw + 1, UnitPerUnit, -WorldPivot),
            };
        }

        public float4 LocalToWorldBoundSafe(int2 uniformPosition)
        {
            CheckInSpace(uniformPosition);
            var t = mad(uniformPosition, UnitPerUnit, -WorldPivot);
            // Shrinks the cell's rectangle by 0.1 on each side, so the result lies strictly inside
            // the cell and does not touch its neighbours.
            return (float4)new int4(t, t + UnitPerUnit) + new float4(0.1f, 0.1f, -0.1f, -0.1f);
        }

        public int4 WorldToLocalBound(float2 worldPosition, float size)
        {
            var t = new float4(worldPosition - size, worldPosition + size);
            // The clamp range is symmetric around zero and set by WorldPivot, with the upper limit
            // pulled in by 0.01 so that floor lands on the last cell rather than one past it.
            t = clamp(t, -WorldPivot, WorldPivot - 0.01f);
            CheckInSpace(t);
            return (int4)floor((t + WorldPivot) / UnitPerUnit);
        }

        public int4 WorldToLocalBound(float4 worldBound)
        {
            // The 0.01 inset keeps an edge that lies exactly on a cell border in the inner cell: a
            // max x of -48 becomes (-48.01 + 50) / 2 = 0.995, which floors to cell 0.
            return (int4)floor((Clamp(worldBound + new float4(0.01f, 0.01f, -0.01f, -0.01f)) + WorldPivot) / UnitPerUnit);

        }

        public int4 WorldToLocalBound(float4x4 localToWorld, float halfWidth, float halfLength)
        {
            // The bound is shrunk by 0.1 here, before the further 0.01 inset and the clamp of the
            // float4 overload.
            return WorldToLocalBound(WorldToWorldBound(localToWorld, halfWidth, halfLength) + new float4(0.1f, 0.1f, -0.1f, -0.1f));
        }

        public int4 WorldToLocalBound(float4x4 localToWorld, BuildingBaseData buildingBaseData)
        {
            // Building sizes are in cells, so width 3 with 2 units per cell gives a half width of
            // 3 world units.
            var halfWidth = buildingBaseData.width * UnitPerUnit / 2f;
            var halfLength = buildingBaseData.length * UnitPerUnit / 2f;
            
            return WorldToLocalBound(localToWorld, halfWidth, halfLength);
        }
        
        public int4 WorldToLocalBound(float4x4 localToWorld, float2 halfSize)
        {
            return WorldToLocalBound(localToWorld, halfSize.x, halfSize.y);
        }

        public float2x4 LocalToWorldPoly(int2 localPosition)
        {
            var t = LocalToWorldBound(localPosition);
            // Corners are ordered (min, min), (max, min), (max, max), (min, max), going around the
            // cell.
            return new float2x4(t.xy, t.zy, t.zw, t.xw);
        }

        public float2 Clamp(float2 worldPosition)
        {
            return clamp(worldPosition, 0.01f - WorldPivot, WorldPivot - 0.01f);
        }

        public float4 Clamp(float4 worldBound)
        {
            return clamp(worldBound, -WorldPivot, WorldPivot - 0.01f);
        }

        public bool ClampLine(ref float2 from, ref float2 to)
        {
            return UtilityMethods.ClampLine(new float4(0.1f - WorldPivot, 0.1f - WorldPivot, WorldPivot - 0.1f, WorldPivot - 0.1f), ref from, ref to);
        }

        public bool ClampLine(ref float3 from, ref float3 to)
        {
            return UtilityMethods.ClampLine(new float4(0.1f - WorldPivot, 0.1f - WorldPivot, WorldPivot - 0.1f, WorldPivot - 0.1f), ref from, ref to);
        }

        public int4 ConvertBoundFrom(UniformSpace from, int4 bound)
        {
            return new int4(ConvertLocalFrom(from, bound.xy), ConvertLocalFrom(from, bound.zw));
        }

        public int2 ConvertLocalFrom(UniformSpace from, int2 localPosition)
        {
            // Goes through the centre of the source cell, so a cell maps to the target cell
            // containing that centre. No range check is done on the result.
            return InternalWorldToLocal(from.LocalToWorldCenter(localPosition));
        }

        private int2 InternalWorldToLocal(float2 worldPosition)
        {
            return (int2)floor((worldPosition + WorldPivot) / UnitPerUnit);
        }

        private void CheckInSpace(float2 worldPosition)
        {
            if(IsInSpace(worldPosition)) return;
            throw new ArgumentOutOfRangeException(nameof(worldPosition), $"The world position '{worldPosition}' must be in space '{this}'.");
        }
        
        private void CheckInSpace(int2 uniformPosition)
        {
            if(IsInSpace(uniformPosition)) return;
            throw new ArgumentOutOfRangeException(nameof(uniformPosition), $"The uniform position '{uniformPosition}' must be in space '{this}'.");
        }
        
        private void CheckInSpace(float4 worldUniform)
        {
            if(IsInSpace(worldUniform.xy) && IsInSpace(worldUniform.zw)) return;
            throw new ArgumentOutOfRangeException(nameof(worldUniform), $"World bound '{worldUniform}' must be in space '{this}'.");
        }

        private void CheckIndex(int index)
        {
            if(index >= 0 && index < Length) return;
            throw new ArgumentOutOfRangeException(nameof(index), $"Uniform index '{index}' must be in space '{this}'.");
        }
    }
}
