using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{

    /// <summary>
    /// Index into the cell grid that holds this entity.
    /// </summary>
    [Serializable]
    public struct CellPosition : IComponentData
    {
        public int currentCellIndex;
    }
}
