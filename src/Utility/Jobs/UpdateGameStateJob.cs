/*
 * Applies queued game state update tasks by recording entity commands in one job that runs after
 * the given dependency. If the shared hasChanges flag is false, nothing is recorded. Otherwise
 * each task type in the array is passed in order, with the command buffer, to the archetype
 * storage, which records the changes.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Utility.Jobs
{
    using Systems.GameStateSystems;

    [BurstCompile]
    public struct UpdateGameStateJob : IJob
    {
        [ReadOnly]
        private NativeReference<bool> _hasChanges;
        [ReadOnly]
        private NativeArray<GameStateUpdateTaskType> _updateTaskTypes;
        [ReadOnly]
        private GameStateArchetypesStorage _archetypesStorage;
        [WriteOnly]
        private EntityCommandBuffer _ecb;

        public static JobHandle Schedule(EntityCommandBuffer ecb, NativeReference<bool> hasChanges, NativeArray<GameStateUpdateTaskType> updateTaskTypes, JobHandle jobHandle)
        {
            return new UpdateGameStateJob
            {
                _hasChanges = hasChanges,
                _updateTaskTypes = updateTaskTypes,
                _archetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                _ecb = ecb
            }.Schedule(jobHandle);
        }
        
        public void Execute()
        {
            // Read inside the job, so a flag set by an earlier job in the dependency chain is seen
            // here.
            if (!_hasChanges.Value)
                return;
            
            for (int i = 0; i < _updateTaskTypes.Length; i++)
            {
                GameStateUpdateTaskType taskType = _updateTaskTypes[i];
                _archetypesStorage.UpdateGameState(_ecb, taskType);
            }
        }
    }
}
