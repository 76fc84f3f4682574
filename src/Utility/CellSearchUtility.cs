using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;

namespace Utility
{
    /// <summary>
    /// Cell of the unit placement grid: the attack type of the units it takes, where a unit placed
    /// on it stands, and its full-map cell index.
    /// </summary>
    public struct GridCellData
    {
        public int attackType;
        public float3 position;
        public int cellIndex;
    }

    /// <summary>
    /// Searches the unit placement grid for cells.
    /// </summary>
    public static class CellSearchUtility
    {
        /// <summary>
        /// Finds the index-th cell, in row-major order of the cell ids, that takes units of the
        /// attack type. Returns false when there are not that many such cells.
        /// </summary>
        public static bool TryFindCellForAttackType(NativeParallelHashMap<int2, GridCellData> grid, int index,
            int attackType, out int2 cellId)
        {
            cellId = default;
            var cells = new NativeList<int2>(Allocator.Temp);
            foreach (var cell in grid)
            {
                if (cell.Value.attackType == attackType)
                {
                    cells.Add(cell.Key);
                }
            }

            cells.Sort(new RowMajorComparer());
            bool found = index >= 0 && index < cells.Length;
            if (found)
            {
                cellId = cells[index];
            }

            cells.Dispose();
            return found;
        }

        private struct RowMajorComparer : IComparer<int2>
        {
            public int Compare(int2 a, int2 b)
            {
                return a.y != b.y ? a.y.CompareTo(b.y) : a.x.CompareTo(b.x);
            }
        }
    }
}
