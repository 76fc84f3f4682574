using Utility;

namespace Components.SingletonComponents
{
    /// <summary>
    /// Shared holder for the spatial search map of player units.
    /// </summary>
    public class PlayerUnitsSpatialMapSingleton : SharedNativeHandler<SpatialSearchMap> { } //для хранения пространственной хэш-карты юнитов игрока для поиска юнитов поблизости
}
