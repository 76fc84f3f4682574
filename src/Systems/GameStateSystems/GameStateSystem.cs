/*
 * Two Burst-compiled chunk jobs scan building entities through a read-only BuildingBase handle and
 * run synchronously on the calling thread via Run. One records the highest building level into a
 * caller-supplied NativeReference, and the other tallies buildings per type into the game state's
 * per-type counts.
 */
using Components;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct GetBuildingMaxLevelJob : IJobEntityBatch
    {
        [ReadOnly]
        private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;
        private NativeReference<int> _levelRef;

        public static void Run(SystemBase system, EntityQuery query, NativeReference<int> levelRef)
        {
            // Reset before scanning so the result is a fresh maximum; with no matching entities,
            // or no level above zero, it stays 0.
            levelRef.Value = 0;
            
            var job = new GetBuildingMaxLevelJob
            {
                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),
                _levelRef = levelRef
            };
            job.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var buildings = chunk.GetNativeArray(_buildingBaseTypeHandler);

            for (int i = 0; i < buildings.Length; i++)
            {
                // Running maximum across all chunks, e.g. levels 2, 5, 3 leave 5.
                if (_levelRef.Value < buildings[i].value.Value.level)
                {
                    _levelRef.Value = buildings[i].value.Value.level;
                }
            }
        }
    }
    
    [BurstCompile]
    public struct UpdateBuildingLimitsJob : IJobEntityBatch
    {
        [ReadOnly]
        private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;
        private ObjectsDataState _state;
        public static void Run(SystemBase system, EntityQuery query)
        {
            var job = new UpdateBuildingLimitsJob()
            {
                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),
                _state = GameState.ObjectsDataState
            };
            job.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var buildings = chunk.GetNativeArray(_buildingBaseTypeHandler);

            for (int i = 0; i < buildings.Length; i++)
            {
                // The type is narrowed to a byte to form the count map's key.
                byte buildingKey = (byte)buildings[i].value.Value.type;

                // A type's first building inserts 1, and each later one adds 1.
                if (_state.BuildingsCountsByType.ContainsKey(buildingKey))
                    _state.BuildingsCountsByType[buildingKey] += 1;
                else
                    _state.BuildingsCountsByType[buildingKey] = 1;
            }
        }
    }
}
