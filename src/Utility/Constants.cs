using Unity.Mathematics;

namespace Utility
{
    /// <summary>
    /// Game-wide constants.
    /// </summary>
    public static class Constants
    {
        public const int DecimalZero = 0;

        /// <summary>
        /// Cell size of the gameplay unit space, and the most cells per side a space level may
        /// have before a coarser level is added. The coarser level is 4 or 5 times the base cell,
        /// so maps up to 20 * 4 * 64 units wide need one level.
        /// </summary>
        public const int GAMEPLAY_UNIFORM_CELL_SIZE = 4;
        public const int GAMEPLAY_UNIFORM_MAX_CELLS_PER_UNIT = 64;
        public const int GAMEPLAY_UNIFORM_LAYOUTS_COUNT = 16;

        /// <summary>
        /// Fog refresh interval in seconds per fog quality (low, medium, high).
        /// </summary>
        public static readonly float[] FogUpdateRates = { 0.5f, 0.3f, 0.15f };

        /// <summary>
        /// Rotation per OrientationType: a quarter turn clockwise (seen from above) per step from
        /// Top.
        /// </summary>
        public static readonly quaternion[] Rotations =
        {
            quaternion.RotateY(0f),
            quaternion.RotateY(math.PI * 0.5f),
            quaternion.RotateY(math.PI),
            quaternion.RotateY(math.PI * 1.5f),
        };
    }
}
