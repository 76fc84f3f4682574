/*
 * Counts down the shared between-skills cast cooldown held in SkillsData for every entity in the
 * query. It runs as a Burst-compiled parallel chunk job, scheduled through its static helper with
 * the frame's delta time.
 */
using Unity.Jobs;
using Unity.Entities;
using Unity.Mathematics;
using Components.Skills;
using Unity.Burst;

namespace Systems.FightSystems.SkillSystems
{
    public partial class SkillsCooldownTracker
    {
        [BurstCompile]
        internal struct GeneralSkillsCooldownJob : IJobEntityBatch
        {
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRW;
            private float _deltaTime;

            public static JobHandle ScheduleParallel(SystemBase system, EntityQuery query, JobHandle dependency,
                float deltaTime)
            {
                return (new GeneralSkillsCooldownJob
                {
                    _skillsDataHandleRW = system.GetComponentTypeHandle<SkillsData>(false),
                    _deltaTime = deltaTime,
                }).ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var chunkSkillsDataArray = batchInChunk.GetNativeArray(_skillsDataHandleRW);

                for (int i = 0; i < chunkSkillsDataArray.Length; i++)
                {
                    var skillsData = chunkSkillsDataArray[i];

                    // Cooldowns already at zero or below are skipped, so idle entities get no
                    // write.
                    if (skillsData.castBetweenSkillsCooldown <= 0)
                        continue;

                    // Clamping stops at zero. For example, 0.1 left with a 0.25 delta becomes 0
                    // rather than -0.15, so the skip test above holds from the next frame on.
                    skillsData.castBetweenSkillsCooldown = 
                        math.clamp(skillsData.castBetweenSkillsCooldown - _deltaTime, 0, float.MaxValue);

                    // The element is a struct copy, so without this write-back the decrement would
                    // be lost.
                    chunkSkillsDataArray[i] = skillsData;
                }
            }
        }
    }
}
