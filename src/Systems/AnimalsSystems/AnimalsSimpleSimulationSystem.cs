/*
 * Moves wandering animals that have no Boid component across the playable map. OnUpdateSimulation
 * reads a random source, the frame's delta time and half the playable map size.
 * Fly_Animals_Simulation_Execute then refreshes the cached component handles and schedules
 * Fly_Animals_Simulation_Job in parallel. The job's Execute passes each entity's components by
 * reference to OriginalLambdaBody, which flies the animal to its target, idles there and then
 * picks a new random point. OnCreateForCompiler builds the queries and handles that the update
 * depends on.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Components;
using Components.SingletonComponents;
using Attributes;
using Unity.Collections;

namespace Systems.AnimalsSystems
{
    public class AnimalsSimpleSimulationSystem : SystemBaseSimulation
    {
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system does not update until all three singletons exist, so the singleton reads
            // in OnUpdateSimulation always find a value.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Read through __query_1, which is built on ThreadRandomSingleton, and handed to the
            // job together with the other per-frame values.
            var random = __query_1.GetSingleton<ThreadRandomSingleton>().Random;
            var deltaTime = Time.DeltaTime;
            var commonConfig = this.GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.mapGenerator.data.common;
            // Integer half of the playable world size. Example: 64 cells of size 4 give 128, so
            // new targets fall between -128 and 128 on each axis.
            var halfMapSize = (commonConfig.playableMapSize * commonConfig.cellSize) / 2;
            UnityEngine.Random.Range(1, 9999);

            Fly_Animals_Simulation_Execute(random, deltaTime, halfMapSize);
        }

        [BurstCompile(CompileSynchronously = false)]
        [NoAlias]
        internal struct Fly_Animals_Simulation_Job : IJobEntityBatchWithIndex
        {
            public ThreadRandom random;
            public float deltaTime;
            public int halfMapSize;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            public ComponentTypeHandle<MmAnimationPropertyType> __animationTypeTypeHandle;
            public ComponentTypeHandle<AnimalTarget> __animalTargetDataTypeHandle;
            public ComponentTypeHandle<Translation> __translationTypeHandle;
            public ComponentTypeHandle<Rotation> __rotationTypeHandle;
            [ReadOnly] public ComponentTypeHandle<AnimalBase> __animalBaseDataTypeHandle;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions
                .AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] ref MmAnimationPropertyType animationType, [NoAlias] ref AnimalTarget animalTargetData, [NoAlias] ref Translation translation, [NoAlias] ref Rotation rotation, [NoAlias] in AnimalBase animalBaseData)
            {
                // Remaining offset to the target on the horizontal plane, using the x and z of the
                // position.
                var targetPosition = animalTargetData.nextPosition - translation.Value.xz;
                // An animal within one unit of its target (squared length at most 1) counts as
                // arrived.
                if (math.lengthsq(targetPosition) <= 1f)
                {
                    // The idle time counted down here was drawn when the animal left its previous
                    // point. Example: arriving with a cooldown of 0 draws, say, 3 seconds and a
                    // new target, and the animal leaves at once; it then waits those 3 seconds at
                    // the next target.
                    if (animalTargetData.idleTimeCooldown > 0f)
                    {
                        // Writes animation value 1 while waiting, and skips the write when the
                        // value is already 1.
                        if (animationType.Value != 1f)
                            animationType.Value = 1;

                        animalTargetData.idleTimeCooldown -= deltaTime;
                        return;
                    }

                    ref var localRandom = ref random.GetRandomRef();
                    // The idle time is drawn between idleRange.x and idleRange.y. After this
                    // return, movement starts on a later frame once the new target is more than
                    // one unit away.
                    animalTargetData.idleTimeCooldown = localRandom.NextFloat(animalBaseData.value.Value.idleRange.x, animalBaseData.value.Value.idleRange.y);
                    animalTargetData.nextPosition = localRandom.NextFloat2(-halfMapSize, halfMapSize);
                    return;
                }

                // While flying, the animation value is 5.
                if (animationType.Value != 5f)
                    animationType.Value = 5;

                // targetPosition is longer than one unit at this point, so normalizesafe never
                // falls back to zero here.
                var targetDir = math.normalizesafe(targetPosition);

                // Moves at most flySpeed * deltaTime per frame and lands exactly on the target
                // when it is closer than that. Example: flySpeed 10 at a deltaTime of 0.02 gives a
                // 0.2 step; with 0.1 left, the step is that 0.1 offset, so the animal never
                // overshoots.
                var positionAdd = math.length(targetPosition) >= animalBaseData.value.Value.flySpeed * deltaTime
                    ? targetDir * animalBaseData.value.Value.flySpeed * deltaTime
                    : targetPosition;

                translation.Value += positionAdd.ToF3();

                // Faces the target direction with world up, turning by a step of deltaTime times
                // flyRotationSpeed through Extensions.RotateTowards instead of snapping.
                var rot = quaternion.LookRotationSafe(targetPosition.ToF3(), math.up());
                rotation.Value = Extensions.RotateTowards(rotation.Value, rot,
                    deltaTime * animalBaseData.value.Value.flyRotationSpeed);
            }

            /// <summary>
            /// Fetches raw pointers to each component array in the chunk and passes the elements by
            /// ref. OriginalLambdaBody therefore writes straight into chunk memory.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var __entitiesPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var animationType = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, __animationTypeTypeHandle);
                var animalTargetData = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, __animalTargetDataTypeHandle);
                var translation = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, __translationTypeHandle);
                var rotation = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, __rotationTypeHandle);
                var animalBaseData = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __animalBaseDataTypeHandle);

                var count = chunk.Count;

                for (var i = 0; i != count; i++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(
                        InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(__entitiesPtr, i),
                        entityInQueryIndex,
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<MmAnimationPropertyType>(animationType, i),
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<AnimalTarget>(animalTargetData, i),
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(translation, i),
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Rotation>(rotation, i),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<AnimalBase>(animalBaseData, i)
                    );
                }
            }
        }

        /// <summary>
        /// These fields are created once in OnCreateForCompiler. Each handle must be refreshed with
        /// Update before the job is scheduled.
        /// </summary>
        private EntityQuery Fly_Animals_Simulation_Query;
        private EntityQuery __query_1;
        private ComponentTypeHandle<MmAnimationPropertyType> __Components_MmAnimationPropertyType_RW_ComponentTypeHandle;
        private ComponentTypeHandle<AnimalTarget> __Components_AnimalTarget_RW_ComponentTypeHandle;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RW_ComponentTypeHandle;
        private ComponentTypeHandle<Rotation> __Unity_Transforms_Rotation_RW_ComponentTypeHandle;
        private ComponentTypeHandle<AnimalBase> __Components_AnimalBase_RO_ComponentTypeHandle;

        void Fly_Animals_Simulation_Execute(ThreadRandom random, float deltaTime, int halfMapSize)
        {
            // Brings the handles cached at creation up to date for this frame before they are
            // copied into the job.
            __Components_MmAnimationPropertyType_RW_ComponentTypeHandle.Update(this);
            __Components_AnimalTarget_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RW_ComponentTypeHandle.Update(this);
            __Components_AnimalBase_RO_ComponentTypeHandle.Update(this);
            var job = new Fly_Animals_Simulation_Job()
            {
                random = random,
                deltaTime = deltaTime,
                halfMapSize = halfMapSize,
                __eTypeHandle = GetEntityTypeHandle(),
                __animationTypeTypeHandle = __Components_MmAnimationPropertyType_RW_ComponentTypeHandle,
                __animalTargetDataTypeHandle = __Components_AnimalTarget_RW_ComponentTypeHandle,
                __translationTypeHandle = __Unity_Transforms_Translation_RW_ComponentTypeHandle,
                __rotationTypeHandle = __Unity_Transforms_Rotation_RW_ComponentTypeHandle,
                __animalBaseDataTypeHandle = __Components_AnimalBase_RO_ComponentTypeHandle,
            };

            // Chains the job after earlier work through Dependency, so later work that touches
            // these components waits for it.
            Dependency = job.ScheduleParallel(Fly_Animals_Simulation_Query, Dependency);
        }

        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // The access modes here match the job: AnimalBase is read-only and the other four
            // components are read-write.
            Fly_Animals_Simulation_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<AnimalBase>(),
                    ComponentType.ReadWrite<MmAnimationPropertyType>(),
                    ComponentType.ReadWrite<AnimalTarget>(),
                    ComponentType.ReadWrite<Translation>(),
                    ComponentType.ReadWrite<Rotation>()
                },
                None = new[]
                {
                    //so we can mix boids fly logic with this
                    ComponentType.ReadOnly<Boid>(),
                },
                Options = EntityQueryOptions.Default
            });
            // Used only to read ThreadRandomSingleton in OnUpdateSimulation.
            __query_1 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] { ComponentType.ReadOnly<ThreadRandomSingleton>() }
            });
            __Components_MmAnimationPropertyType_RW_ComponentTypeHandle = GetComponentTypeHandle<MmAnimationPropertyType>();
            __Components_AnimalTarget_RW_ComponentTypeHandle = GetComponentTypeHandle<AnimalTarget>();
            __Unity_Transforms_Translation_RW_ComponentTypeHandle = GetComponentTypeHandle<Translation>();
            __Unity_Transforms_Rotation_RW_ComponentTypeHandle = GetComponentTypeHandle<Rotation>();
            // Passing true requests a read-only handle, which matches the ReadOnly field in the
            // job.
            __Components_AnimalBase_RO_ComponentTypeHandle = GetComponentTypeHandle<AnimalBase>(true);
        }
    }
}
