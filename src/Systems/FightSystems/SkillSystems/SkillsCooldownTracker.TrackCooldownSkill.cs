/*
 * Counts down single-timer skill components, generic over the component type, and queues removal
 * of each component when its cooldown reaches zero. The system schedules one instance per skill
 * type, each with its own command buffer. A Units game-state update is queued only for entities
 * whose chunk also carries Selected.
 */
using Unity.Jobs;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Components.RawComponents;
using Systems.GameStateSystems;
using Utility;
using Components.Skills;

namespace Systems.FightSystems.SkillSystems
{
    public partial class SkillsCooldownTracker
    {
        [BurstCompile]
        internal struct TrackCooldownSkill<TSkillData> : IJobEntityBatch
            where TSkillData : unmanaged, ISkillCooldown, IComponentData
        {
            private ComponentTypeHandle<TSkillData> _skillHandleRW;
            [ReadOnly]
            private ComponentTypeHandle<Selected> _selectedHandleRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            private EntityCommandBuffer.ParallelWriter _changeBuffer;
            private float _deltaTime;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency, 
                EntityCommandBuffer.ParallelWriter changeBuffer, GameStateArchetypesStorage gameStateArchetypesStorage , float deltaTime)
            {
                return new TrackCooldownSkill<TSkillData>
                {
                    _skillHandleRW = system.GetComponentTypeHandle<TSkillData>(false),
                    _selectedHandleRO = system.GetComponentTypeHandle<Selected>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _changeBuffer = changeBuffer,
                    _deltaTime = deltaTime,
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkEntities = batchInChunk.GetNativeArray(_entityHandleRO);
                var chunkSkillArray = batchInChunk.GetNativeArray(_skillHandleRW);
                var selectedHas = batchInChunk.Has(_selectedHandleRO);

                for (int i = 0; i < chunkEntities.Length; i++)
                {
                    var e = chunkEntities[i];
                    var skill = chunkSkillArray[i];
                    
                    // The decremented value is written back before the expiry test, so until the
                    // queued removal plays back the component holds its zero or negative value.
                    skill.SetCooldown(skill.GetCooldown() - _deltaTime);
                    
                    chunkSkillArray[i] = skill;

                    // For example, 0.015 left with a 0.02 delta gives -0.005, which is not above
                    // zero, so removal is queued.
                    if (skill.GetCooldown() > 0)
                        continue;
                        
                    _changeBuffer.RemoveComponent<TSkillData>(batchIndex, e);

                    // Only selection of the entity itself is checked here; tower placement is not
                    // considered, unlike in the active-skill tracker.
                    if (selectedHas)
                    {
                        _gameStateArchetypesStorage.UpdateGameState(batchIndex, _changeBuffer, GameStateUpdateTaskType.Units);
                    }
                }
            }
        }
    }
}
