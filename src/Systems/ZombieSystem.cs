/*
 * Turns dead units and the corpses held by cemeteries into zombie units. Each update, one job
 * spawns one zombie for each stored corpse at every cemetery that has a destroy request. A second
 * job gives each newly processed corpse a countdown, and a third job counts those down; when one
 * runs out, it removes the corpse and spawns a zombie in its place. Every zombie gets a random
 * cadaver prefab, a navigation request toward a wave target point, and attack-in-move and defend
 * states. All structural changes go through parallel command buffers keyed by entity-in-query
 * index, and the cadaver prefab array is resolved when the system starts running and freed on
 * destroy.
 */
#region

using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using UI;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using EnumsStorage = Utility.EnumsStorage;
using HelpersStorage = UI.HelpersStorage;

#endregion

namespace Systems
{
    /// <summary>
    /// Tagged for the Default game faction through FactionSystem. Per-frame work is split across
    /// three Burst jobs chained on Dependency.
    /// </summary>
    [FactionSystem(MissionConfiguration.GameFaction.Default)]
    public class ZombieSystem : SystemBaseSimulation
    {
        #region Fields

        /// <summary>
        /// Matches either of two descriptions. The first is processed dead units that are not
        /// Reserved, Exploded, Enemy or DeadInProgress. The second is cemeteries with
        /// CorpseStorage, Translation and a BuildingDestroyRequest. It is used only to decide
        /// whether the system updates.
        /// </summary>
        private EntityQuery _updateQuery;
        /// <summary>
        /// Cadaver prefab entities resolved from the settings' prefab IDs. This persistent
        /// allocation is owned by this system and shared read-only with the jobs; it is filled in
        /// OnStartRunning and disposed in OnDestroy.
        /// </summary>
        private NativeArray<Entity> _cadaverPrefabs;
        /// <summary>
        /// Navigation helper kept across frames; it is refreshed each update before being copied
        /// into the jobs.
        /// </summary>
        private Navigation _navigationUtility;

        #endregion

        #region Monobehaviour

        /// <summary>
        /// Builds the update-gate query and the navigation helper. The queries the jobs are
        /// scheduled against come from OnCreateForCompiler.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _updateQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<Translation>(),
                        ComponentType.ReadOnly<DeadProcessed>(),
                        ComponentType.ReadOnly<Dead>()
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<Reserved>(),
                        ComponentType.ReadOnly<Exploded>(),
                        ComponentType.ReadOnly<Enemy>(),
                        ComponentType.ReadOnly<DeadInProgress>()
                    }
                },
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<CorpseStorage>(),
                        ComponentType.ReadOnly<Translation>()
                    }
                });

            // The system skips updating unless both singletons exist and the gate query matches
            // something, so the CurrentSettingsSingleton lookups in OnUpdateSimulation can rely on
            // it being present.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireForUpdate(_updateQuery);

            _navigationUtility = Navigation.Initialize(this);
        }

        /// <summary>
        /// Can run each time the system begins running again, which is why the allocation below is
        /// guarded.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {

            // In a tutorial the system turns itself off, but execution continues, so the prefab
            // array below is still built.
            if (HasSingleton<Tutorial>())
            {
                Enabled = false;
            }

            // Keeps a repeated start from allocating a new array over the existing one.
            if (_cadaverPrefabs.IsCreated)
            {
                return;
            }

            // Example: with three cadaver IDs, _cadaverPrefabs gets three entities, with index i
            // holding prefabsMap[cadaverPrefabIDs[i]].
            var cadaverPrefabIDs = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.cadaverPrefabs;
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;

            _cadaverPrefabs = new NativeArray<Entity>(cadaverPrefabIDs.Length, Allocator.Persistent);
            for (var i = 0; i < cadaverPrefabIDs.Length; i++)
            {
                _cadaverPrefabs[i] = prefabsMap[cadaverPrefabIDs[i]];
            }
        }

        /// <summary>
        /// Releases the persistent prefab array. The IsCreated check covers a system destroyed
        /// before it ever started running.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            if (_cadaverPrefabs.IsCreated)
            {
                _cadaverPrefabs.Dispose();
            }
        }

        #endregion

        #region Main logic

        /// <summary>
        /// Gathers frame inputs on the main thread, then schedules the three jobs in order. Each is
        /// chained on Dependency, so the cemetery job, the timer-assigning job and the countdown
        /// job run one after another.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var random = __query_3.GetSingleton<ThreadRandomSingleton>().Random;
            var settings = this.GetSingleton<CurrentSettingsSingleton>();

            // changeBuffer carries spawns and component additions; destroyBuffer carries only
            // corpse removals.
            var changeBuffer = ChangeCommandBuffer.AsParallelWriter();
            var destroyBuffer = DestroyCommandBuffer.AsParallelWriter();
            var dt = Time.DeltaTime;

            var cadaverPrefabs = _cadaverPrefabs;
            // Global countdown, used as the fallback when a corpse has no UnitBase.
            var resurrectionTime = settings.globalSettings.data.corpseToZombieTime;

            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var unitSpawnUtility = UnitSpawnUtility.JobThread.Init(this, prefabsMap, settings);
            var wavesTargetUtility = WavesTargetUtility.Initialize(this);
            var translationDataRO = GetComponentDataFromEntity<Translation>(true);

            // Refreshed before the copy, so the struct passed to the jobs carries this frame's
            // state.
            _navigationUtility.Update(this);
            var navigationUtility = _navigationUtility;

            // Order matters within a frame. Job 1 records ZombieTimer additions through a command
            // buffer, so job 2 only sees those corpses after the buffer plays back. A corpse
            // therefore starts counting down on a later update.
            ZombieSystem_HandleCemeteryDestroy_Execute(random, changeBuffer, cadaverPrefabs, unitSpawnUtility, wavesTargetUtility, translationDataRO, navigationUtility);
            ZombieSystem_LambdaJob_1_Execute(changeBuffer, resurrectionTime);
            ZombieSystem_LambdaJob_2_Execute(random, changeBuffer, destroyBuffer, dt, cadaverPrefabs, unitSpawnUtility, wavesTargetUtility, translationDataRO, navigationUtility);
        }

        #endregion

        #region Jobs sheduling

        /// <summary>
        /// Refreshes the type handles for the current frame before filling the job struct, as Unity
        /// requires handles to be updated before each scheduling.
        /// </summary>
        private void ZombieSystem_HandleCemeteryDestroy_Execute(ThreadRandom random, EntityCommandBuffer.ParallelWriter changeBuffer, NativeArray<Entity> cadaverPrefabs, UnitSpawnUtility.JobThread unitSpawnUtility, WavesTargetUtility wavesTargetUtility, ComponentDataFromEntity<Translation> translationDataRO, Navigation navigationUtility)
        {
            __Components_CorpseStorage_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            var jobData = new ZombieSystem_HandleCemeteryDestroy_Job{random = random, changeBuffer = changeBuffer, cadaverPrefabs = cadaverPrefabs, unitSpawnUtility = unitSpawnUtility, wavesTargetUtility = wavesTargetUtility, translationDataRO = translationDataRO, navigationUtility = navigationUtility, __eTypeHandle = GetEntityTypeHandle(), __corpseStorageTypeHandle = __Components_CorpseStorage_RO_ComponentTypeHandle, __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle};
            Dependency = jobData.ScheduleParallel(ZombieSystem_HandleCemeteryDestroy_Query, Dependency);
        }
        
        
        /// <summary>
        /// Reads UnitBase through a read-only per-entity lookup rather than a chunk handle, because
        /// matching entities need not have UnitBase.
        /// </summary>
        private void ZombieSystem_LambdaJob_1_Execute(EntityCommandBuffer.ParallelWriter changeBuffer, float resurrectionTime)
        {
            var jobData = new ZombieSystem_LambdaJob_1_Job{changeBuffer = changeBuffer, resurrectionTime = resurrectionTime, __eTypeHandle = GetEntityTypeHandle(), __Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true)};
            Dependency = jobData.ScheduleParallel(ZombieSystem_LambdaJob_1_Query, Dependency);
        }
        
        
        /// <summary>
        /// The ZombieTimer handle is read-write because this job decrements timers in place.
        /// </summary>
        private void ZombieSystem_LambdaJob_2_Execute(ThreadRandom random, EntityCommandBuffer.ParallelWriter changeBuffer, EntityCommandBuffer.ParallelWriter destroyBuffer, float deltaTime, NativeArray<Entity> cadaverPrefabs, UnitSpawnUtility.JobThread unitSpawnUtility, WavesTargetUtility wavesTargetUtility, ComponentDataFromEntity<Translation> translationDataRO, Navigation navigationUtility)
        {
            __Components_RawComponents_ZombieTimer_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            var jobData = new ZombieSystem_LambdaJob_2_Job{random = random, changeBuffer = changeBuffer, destroyBuffer = destroyBuffer, deltaTime = deltaTime, cadaverPrefabs = cadaverPrefabs, unitSpawnUtility = unitSpawnUtility, wavesTargetUtility = wavesTargetUtility, translationDataRO = translationDataRO, navigationUtility = navigationUtility, __eTypeHandle = GetEntityTypeHandle(), __timerTypeHandle = __Components_RawComponents_ZombieTimer_RW_ComponentTypeHandle, __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle};
            Dependency = jobData.ScheduleParallel(ZombieSystem_LambdaJob_2_Query, Dependency);
        }

        #endregion

        #region Jobs

        #region Cemetry Destroy System


        /// <summary>
        /// For every cemetery with a pending destroy request, spawns one zombie for each stored
        /// corpse at the cemetery's position.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct ZombieSystem_HandleCemeteryDestroy_Job: IJobEntityBatchWithIndex
        {
            public ThreadRandom random;
            public EntityCommandBuffer.ParallelWriter changeBuffer;
            [ReadOnly] public NativeArray<Entity> cadaverPrefabs;
            [ReadOnly] public UnitSpawnUtility.JobThread unitSpawnUtility;
            public WavesTargetUtility wavesTargetUtility;
            [ReadOnly] public ComponentDataFromEntity<Translation> translationDataRO;
            public Navigation navigationUtility;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<CorpseStorage> __corpseStorageTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in CorpseStorage corpseStorage, [NoAlias] in Translation translation)

            {
                // Taken by ref, so every NextInt and Spawn call advances the same random state
                // rather than a copy.
                ref var randomValue = ref random.GetRandomRef();

                // A stored count of 0 yields no spawns. Each pass picks its prefab independently,
                // so stored = 4 with two prefabs can yield any mix of the two.
                for (var i = 0; i < corpseStorage.stored; i++)
                {
                    var cadaver = cadaverPrefabs[randomValue.NextInt(0, cadaverPrefabs.Length)];
                    var spawnedCadaver = unitSpawnUtility.Spawn(cadaver, translation.Value, quaternion.identity, false, false, false, changeBuffer, entityInQueryIndex, ref randomValue);
                    // A target point is requested separately for each zombie inside the loop.
                    var targetPoint = wavesTargetUtility.GetTargetPoint(translationDataRO);

                    // The navigation request and the component additions all target the deferred
                    // spawned entity through the same buffer and sort key, so they resolve
                    // together at playback.
                    navigationUtility.ForceRequestDeferred(targetPoint, spawnedCadaver, entityInQueryIndex, changeBuffer);
                    changeBuffer.AddComponent<Zombie>(entityInQueryIndex, spawnedCadaver);
                    changeBuffer.AddComponent(entityInQueryIndex, spawnedCadaver, new InAttackInMove(targetPoint));
                    changeBuffer.AddComponent(entityInQueryIndex, spawnedCadaver, new InDefend(targetPoint, default));
                    // Both flags are combined with bitwise OR, matching the two state components
                    // added just above.
                    changeBuffer.AddComponent(entityInQueryIndex, spawnedCadaver, new UnitFightState(EnumsStorage.UnitFightStates.InDefend | EnumsStorage.UnitFightStates.InAttackInMove));
                }
            }

            /// <summary>
            /// Walks the chunk through raw pointers. currentIndex = indexOfFirstEntityInQuery +
            /// index gives each entity a sort key unique across batches; for example, a first
            /// entity of 64 and index 3 give key 67, which keeps parallel command playback
            /// deterministic.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var __chunkEntitiesPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var __corpseStoragePtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __corpseStorageTypeHandle);
                var __translationPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __translationTypeHandle);
                var count = chunk.Count;

                for (var index = 0; index != count; ++index)
                {
                    var currentIndex = indexOfFirstEntityInQuery + index;
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(__chunkEntitiesPtr, index);
                    OriginalLambdaBody(
                        e,
                        currentIndex,
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<CorpseStorage>(__corpseStoragePtr, index),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(__translationPtr, index));
                }
            }
        }

        #endregion

        #region Define New Zombie Resurrection System

        /// <summary>
        /// Gives every processed dead unit a countdown. Its query excludes ZombieTimer, so each
        /// corpse is stamped only once; it also excludes Summoned and Caravan, so those corpses
        /// never get a timer.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct ZombieSystem_LambdaJob_1_Job: IJobEntityBatchWithIndex
        {
            public EntityCommandBuffer.ParallelWriter changeBuffer;
            public float resurrectionTime;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<UnitBase> __Components_UnitBase_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex)
            {
                // The per-unit deadToZombieTime read through UnitBase's value.Value wins;
                // otherwise the global time applies. Example: UnitBase says 5 and global is 10,
                // giving 5; with no UnitBase, the result is 10.
                var resurrectionTimer = __Components_UnitBase_FromEntity.HasComponent(e)
                    ? __Components_UnitBase_FromEntity[e].value.Value.deadToZombieTime
                    : resurrectionTime;

                // Added through the command buffer because a parallel job cannot make structural
                // changes directly.
                changeBuffer.AddComponent(entityInQueryIndex,
                    e,
                    new ZombieTimer {resurrectionTime = resurrectionTimer});
            }

            /// <summary>
            /// Only entities are needed here, so no component arrays are fetched from the chunk.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var __chunkEntitiesPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var count = chunk.Count;

                for (var index = 0; index != count; ++index)
                {
                    var currentIndex = indexOfFirstEntityInQuery + index;
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(__chunkEntitiesPtr, index);
                    OriginalLambdaBody(e, currentIndex);
                }
            }
        }

        #endregion

        #region Zombie in game execution system

        /// <summary>
        /// Counts down each corpse's ZombieTimer and, when it runs out, replaces the corpse with a
        /// freshly spawned zombie at the same position.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct ZombieSystem_LambdaJob_2_Job: IJobEntityBatchWithIndex
        {
            public ThreadRandom random;
            public EntityCommandBuffer.ParallelWriter changeBuffer;
            public EntityCommandBuffer.ParallelWriter destroyBuffer;
            public float deltaTime;

            [ReadOnly] public NativeArray<Entity> cadaverPrefabs;
            [ReadOnly] public UnitSpawnUtility.JobThread unitSpawnUtility;
            public WavesTargetUtility wavesTargetUtility;
            [ReadOnly] public ComponentDataFromEntity<Translation> translationDataRO;
            public Navigation navigationUtility;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            public ComponentTypeHandle<ZombieTimer> __timerTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] ref ZombieTimer timer, [NoAlias] in Translation translation)
            {
                ref var randomValue = ref random.GetRandomRef();

                // The write goes straight into chunk memory through the ref, so the remaining time
                // carries to the next frame. Example: with 0.05 left and dt of 0.1, the timer
                // becomes -0.05, which is not above zero, so conversion happens this frame;
                // exactly 0 also converts.
                timer.resurrectionTime -= deltaTime;
                if (timer.resurrectionTime > 0)
                {
                    return;
                }

                // Queues removal of the corpse UI indicator for e on the change buffer, alongside
                // the destruction below.
                IndicatorsSystems.IndicatorsUtility.RemoveUiIndicator(new CommandBufferParallelCommands(changeBuffer, entityInQueryIndex, default), HelpersStorage.UIIndicatorType.Corpses, e, 0);

                // Destruction is recorded on destroyBuffer, so the corpse keeps matching this
                // job's query until that buffer plays back.
                destroyBuffer.DestroyEntity(entityInQueryIndex, e);

                // Same spawn-and-equip sequence as the cemetery job, done once for each expired
                // corpse.
                var cadaver = cadaverPrefabs[randomValue.NextInt(0, cadaverPrefabs.Length)];
                var spawnedCadaver = unitSpawnUtility.Spawn(cadaver, translation.Value, quaternion.identity, false, false, false, changeBuffer, entityInQueryIndex, ref randomValue);
                var targetPoint = wavesTargetUtility.GetTargetPoint(translationDataRO);

                navigationUtility.ForceRequestDeferred(targetPoint, spawnedCadaver, entityInQueryIndex, changeBuffer);
                changeBuffer.AddComponent<Zombie>(entityInQueryIndex, spawnedCadaver);
                changeBuffer.AddComponent(entityInQueryIndex, spawnedCadaver, new InAttackInMove(targetPoint));
                changeBuffer.AddComponent(entityInQueryIndex, spawnedCadaver, new InDefend(targetPoint, default));
                changeBuffer.AddComponent(entityInQueryIndex, spawnedCadaver, new UnitFightState(EnumsStorage.UnitFightStates.InDefend | EnumsStorage.UnitFightStates.InAttackInMove));
            }

            /// <summary>
            /// Same batching as the other jobs, but the timer array is fetched read-write so the
            /// ref passed to OriginalLambdaBody changes the stored component.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var __chunkEntitiesPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var __timerPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr(chunk, __timerTypeHandle);
                var __translationPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __translationTypeHandle);
                var count = chunk.Count;

                for (var index = 0; index != count; ++index)
                {
                    var currentIndex = indexOfFirstEntityInQuery + index;
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(__chunkEntitiesPtr, index);
                    OriginalLambdaBody(
                        e,
                        currentIndex,
                        ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ZombieTimer>(__timerPtr, index),
                        in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Translation>(__translationPtr, index));
                }
            }
        }

        #endregion

        #endregion


        /// <summary>
        /// Builds the query each job is scheduled against, the query used to read
        /// ThreadRandomSingleton, and the component type handles refreshed before scheduling.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            ZombieSystem_HandleCemeteryDestroy_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ ComponentType.ReadOnly<CorpseStorage>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<BuildingDestroyRequest>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[]{  },
                Options = EntityQueryOptions.Default
            });
            // Requires DeadProcessed and Dead and excludes ZombieTimer, so once the timer is added
            // the entity moves over to the countdown job's query.
            ZombieSystem_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ ComponentType.ReadOnly<DeadProcessed>(), ComponentType.ReadOnly<Dead>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[]{ ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<ZombieTimer>(), ComponentType.ReadOnly<Summoned>(), ComponentType.ReadOnly<Reserved>(), ComponentType.ReadOnly<DeadInProgress>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<Caravan>() },
                Options = EntityQueryOptions.Default
            });
            // ZombieTimer is listed read-write so the countdown job may modify it; Summoned and
            // Caravan are not excluded here, because such corpses never gain a timer.
            ZombieSystem_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<DeadProcessed>(), ComponentType.ReadOnly<Dead>(), ComponentType.ReadWrite<ZombieTimer>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[]{ ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<Reserved>(), ComponentType.ReadOnly<DeadInProgress>() },
                Options = EntityQueryOptions.Default
            });
            // Used only by the GetSingleton call at the start of OnUpdateSimulation.
            __query_3 = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]{ ComponentType.ReadOnly<ThreadRandomSingleton>() },
                Any = new ComponentType[]{  },
                None = new ComponentType[]{  },
                Options = EntityQueryOptions.Default
            });
            __Components_CorpseStorage_RO_ComponentTypeHandle = GetComponentTypeHandle<CorpseStorage>(true);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
            __Components_RawComponents_ZombieTimer_RW_ComponentTypeHandle = GetComponentTypeHandle<ZombieTimer>();
        }
        /// <summary>
        /// Queries and handles set up in OnCreateForCompiler. The handles are refreshed with
        /// Update(this) before each scheduling that uses them.
        /// </summary>
        private EntityQuery ZombieSystem_HandleCemeteryDestroy_Query;
        private EntityQuery ZombieSystem_LambdaJob_1_Query;
        private EntityQuery ZombieSystem_LambdaJob_2_Query;
        private EntityQuery __query_3;
        private ComponentTypeHandle<CorpseStorage> __Components_CorpseStorage_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<ZombieTimer> __Components_RawComponents_ZombieTimer_RW_ComponentTypeHandle;
    }
}
