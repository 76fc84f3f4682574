using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Components.SingletonComponents
{
    /// <summary>
    /// Side masks for placing environment prefabs at the edge of a biome area.
    /// </summary>
    public static class LookRotationMaskCalculator
    {
        /// <summary>
        /// The sides of a full-map cell whose neighbour is outside the area (does not carry every
        /// bit of areaMask, or lies off the map). Up and Down follow the map's y axis.
        /// </summary>
        public static LookOrientation CalculateCellOrientationMask(GlobalMap globalMap, int cellIndex,
            GlobalMapCellFlags areaMask)
        {
            var size = globalMap.MapFullCellSize;
            var x = cellIndex % size;
            var y = cellIndex / size;
            var result = LookOrientation.None;
            if (IsOutside(globalMap, x - 1, y, areaMask))
                result |= LookOrientation.Left;
            if (IsOutside(globalMap, x + 1, y, areaMask))
                result |= LookOrientation.Right;
            if (IsOutside(globalMap, x, y + 1, areaMask))
                result |= LookOrientation.Up;
            if (IsOutside(globalMap, x, y - 1, areaMask))
                result |= LookOrientation.Down;
            return result;
        }

        /// <summary>
        /// Turns a side mask a quarter clockwise: left to up, up to right, right to down, down to
        /// left.
        /// </summary>
        public static void RotateClockwise(ref LookOrientation orientation)
        {
            var sides = (int)(orientation & LookOrientation.All);
            orientation = (LookOrientation)(((sides << 1) | (sides >> 3)) & (int)LookOrientation.All);
        }

        private static bool IsOutside(GlobalMap globalMap, int x, int y, GlobalMapCellFlags areaMask)
        {
            var size = globalMap.MapFullCellSize;
            if (x < 0 || y < 0 || x >= size || y >= size)
                return true;
            return !globalMap.FullCellMap[y * size + x].IsAllBitSet(areaMask);
        }
    }
}
