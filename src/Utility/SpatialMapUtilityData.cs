using Unity.Collections;
using Unity.Entities;

namespace Utility {
    /// <summary>
    /// Per-query state kept across frames so the spatial map is only refilled when the tracked
    /// group changes. Both native containers are persistent and must be released with SafeDispose.
    /// </summary>
    public struct SpatialMapUtilityData {
        private EntityQuery _query;

        private NativeList<ArchetypeChunk> _chunksToProcess;
        private NativeReference<int> _lastQueryCount;

        /// <summary>
        /// False for a default-constructed value, which lets SafeDispose run on data that was never
        /// initialized.
        /// </summary>
        public bool IsCreated => _chunksToProcess.IsCreated && _lastQueryCount.IsCreated;

        public NativeList<ArchetypeChunk> ChunksToProcess => _chunksToProcess;
        public NativeReference<int> LastQueryCount => _lastQueryCount;
        public EntityQuery Query => _query;

        //Use this as an example and define whatever you need for your reusable or shared algorithm
        //If you need to support multiple different versions of how you store your data then use generics (and maybe the that |new()| constraint from the component extensions)
        public static SpatialMapUtilityData Initialize(EntityQuery query) {
            return new SpatialMapUtilityData() {
                _query = query,
                _chunksToProcess = new NativeList<ArchetypeChunk>(Allocator.Persistent),
                _lastQueryCount = new NativeReference<int>(Allocator.Persistent, NativeArrayOptions.ClearMemory) { Value = 0 },
            };
        }
        public void SafeDispose() {
            if (!IsCreated)
                return;

            _chunksToProcess.Dispose();
            _lastQueryCount.Dispose();
        }
    }
}
