/*
 * Shared native handler type that wraps a SpatialSearchMap container.
 */
using Utility;

namespace Components.SingletonComponents
{
    public class PlayerBuildingsSpatialMapSingleton : SharedNativeHandler<SpatialSearchMap> { }
}
