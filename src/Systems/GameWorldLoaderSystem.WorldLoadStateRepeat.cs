/*
 * Names the private stages of world loading for this partial loader system, from preparation to
 * ready to run.
 */
using Unity.Entities;


namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Underlying values follow the declared order from zero, so Prepare is 0 and ReadyToRun is
        /// 7.
        /// </summary>
        private enum WorldLoadState
        {
            Prepare,
            MapGenerationStart,
            MapGenerationProcessing,
            InstantiationStart,
            InstantiationProcessing,
            ObstaclesProcessing,
            Finished,
            ReadyToRun
        }
    }
}
