using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility;

namespace Components.RawComponents
{

    /// <summary>
    /// Index into the cell grid that holds this entity.
    /// </summary>
    [Serializable]
    public struct CellPosition : IComponentData
    {
        public int currentCellIndex;

        /// <summary>
        /// The position moved onto a cell of the unit placement grid.
        /// </summary>
        public CellPosition(CellPosition previous, int2 cellId, GridCellData cell)
        {
            this = previous;
            currentCellIndex = cell.cellIndex;
        }
    }
}
