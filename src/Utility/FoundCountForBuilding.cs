using Unity.Entities;

namespace Utility
{
    /// <summary>
    /// Список количества найденных зданий
    /// Просто для разгрузки метода
    /// </summary>
    [System.Serializable]
    public struct FoundCountForBuilding
    {
        /// <summary>
        /// Number found for one building.
        /// </summary>
        public Entity Building;
        public int Count;
    }
}
