/*
 * Runs a series of entity queries at once on the main thread, each wrapped in a method that takes
 * the caller's local values by reference. Every method follows the same order: refresh the cached
 * read-only component type handles against this system, and pack them with the caller's values and
 * any read-only per-entity lookups into a job struct. It then finishes pending scheduled work,
 * runs the job over its stored query, and copies the struct's fields back into the ref parameters.
 * The caller's variables thus serve as starting values that the job can read and change across the
 * matching entities.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Unity.Jobs;
using Unity.Transforms;
using Random = Unity.Mathematics.Random;

namespace Systems.MissionEventsSystems
{
    public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
        private void InnerMissionEventSystem_LambdaJob_23_Execute(ref int count, ref EntityCommandBuffer buffer)
        {
            // Type handles are structs copied into the job below, so they must be updated before
            // the struct is built; updating afterwards would leave the job holding the stale
            // handle values.
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle.Update(this);
            __Components_UnitBase_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            // The job works on its own count and buffer fields, not on the ref parameters, so the
            // caller's values go in here as starting values.
            InnerMissionEventSystem_LambdaJob_23_Job jobData = new InnerMissionEventSystem_LambdaJob_23_Job
            {
                __this = this,
                count = count,
                buffer = buffer,
                __eTypeHandle = GetEntityTypeHandle(),
                __idTypeHandle = __Components_RawComponents_ObjectId_RO_ComponentTypeHandle,
                __unitBaseTypeHandle = __Components_UnitBase_RO_ComponentTypeHandle,
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __Components_InnerMissionEventObject_FromEntity = GetComponentDataFromEntity<Components.InnerMissionEventObject>(true),
                __Components_InnerMissionEventObjectAdditional_FromEntity = GetComponentDataFromEntity<Components.InnerMissionEventObjectAdditional>(true)
            };
            // Waits for work already scheduled on this system's dependency, so reading components
            // on the calling thread does not overlap with it.
            CompleteDependency();
            // Iterates the query immediately on the calling thread, so the job's fields hold their
            // final values when this returns.
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_23_Query);
            // jobData is a local struct, so without these copies any change the job made to count
            // or buffer would be lost when the method returns.
            count = jobData.count;
            buffer = jobData.buffer;
        }

        private void InnerMissionEventSystem_LambdaJob_24_Execute(ref float2 position, ref bool hasDead)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            // Since the job fields start as the caller's values, anything the job leaves untouched
            // comes back exactly as passed in.
            InnerMissionEventSystem_LambdaJob_24_Job jobData = new InnerMissionEventSystem_LambdaJob_24_Job
            {
                position = position,
                hasDead = hasDead,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle
            };
            CompleteDependency();
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_24_Query);
            // Written back in the same pair they were passed in, so the caller sees both results
            // together.
            position = jobData.position;
            hasDead = jobData.hasDead;
        }

        private void InnerMissionEventSystem_LambdaJob_25_Execute(ref float3 position)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            InnerMissionEventSystem_LambdaJob_25_Job jobData = new InnerMissionEventSystem_LambdaJob_25_Job
            {
                position = position,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle
            };
            // Same finish-then-run order as the other methods, with position as the only value
            // carried in and out.
            CompleteDependency();
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_25_Query);
            position = jobData.position;
        }

        private void InnerMissionEventSystem_LambdaJob_26_Execute()
        {
            // Only one type handle is refreshed here, and no entity handle is fetched, because the
            // job is given just the BuildingBase handle and the system.
            __Components_BuildingBase_RO_ComponentTypeHandle.Update(this);
            InnerMissionEventSystem_LambdaJob_26_Job jobData = new InnerMissionEventSystem_LambdaJob_26_Job
            {
                __this = this,
                __buildingBaseTypeHandle = __Components_BuildingBase_RO_ComponentTypeHandle
            };
            CompleteDependency();
            // Nothing is passed in or copied back, so any effect of this run comes through the
            // job's reference to this system.
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_26_Query);
        }

        private void InnerMissionEventSystem_LambdaJob_27_Execute(ref bool hasScott)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            InnerMissionEventSystem_LambdaJob_27_Job jobData = new InnerMissionEventSystem_LambdaJob_27_Job
            {
                __this = this,
                hasScott = hasScott,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle
            };
            CompleteDependency();
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_27_Query);
            // hasScott is copied back after the run so the caller's flag reflects the job's
            // result.
            hasScott = jobData.hasScott;
        }

        private void InnerMissionEventSystem_LambdaJob_28_Execute(ref bool bossDetected, ref bool bossVisible, ref bool hasAttackTarget, ref int hp, ref int maxHp, ref bool dead)
        {
            // All four handles are refreshed before the struct is built, since each one is copied
            // into it.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            __Components_Health_RO_ComponentTypeHandle.Update(this);
            __Components_HealthBase_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_HideUnitInFog_RO_ComponentTypeHandle.Update(this);
            InnerMissionEventSystem_LambdaJob_28_Job jobData = new InnerMissionEventSystem_LambdaJob_28_Job
            {
                __this = this,
                bossDetected = bossDetected,
                bossVisible = bossVisible,
                hasAttackTarget = hasAttackTarget,
                hp = hp,
                maxHp = maxHp,
                dead = dead,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __healthTypeHandle = __Components_Health_RO_ComponentTypeHandle,
                __healthBaseTypeHandle = __Components_HealthBase_RO_ComponentTypeHandle,
                __hideInFogTypeHandle = __Components_RawComponents_HideUnitInFog_RO_ComponentTypeHandle,
                __Components_RawComponents_FightComponents_UnitFightState_FromEntity = GetComponentDataFromEntity<Components.RawComponents.FightComponents.UnitFightState>(true),
                __Components_RawComponents_Detected_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Detected>(true),
                __Components_RawComponents_Dead_FromEntity = GetComponentDataFromEntity<Components.RawComponents.Dead>(true)
            };
            CompleteDependency();
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_28_Query);
            // All six values are copied back, because each was copied into the job as a separate
            // field.
            bossDetected = jobData.bossDetected;
            bossVisible = jobData.bossVisible;
            hasAttackTarget = jobData.hasAttackTarget;
            hp = jobData.hp;
            maxHp = jobData.maxHp;
            dead = jobData.dead;
        }

        private void InnerMissionEventSystem_LambdaJob_29_Execute(ref int count)
        {
            // Refreshed before the struct is built, since the handle value is copied into it.
            __Components_RawComponents_MissionPickableEvent_RO_ComponentTypeHandle.Update(this);
            InnerMissionEventSystem_LambdaJob_29_Job jobData = new InnerMissionEventSystem_LambdaJob_29_Job
            {
                __this = this,
                count = count,
                __eTypeHandle = GetEntityTypeHandle(),
                __missionPickableTypeHandle = __Components_RawComponents_MissionPickableEvent_RO_ComponentTypeHandle
            };
            CompleteDependency();
            jobData.RunWithoutJobs(InnerMissionEventSystem_LambdaJob_29_Query);
            // count is written back so the caller's variable keeps the total the job reached.
            count = jobData.count;
        }
    }
}
