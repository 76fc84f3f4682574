/*
 * Applies player building commands for the current selection once per simulation update, between
 * worker delivery and resource stacks in the resource delivery group. OnUpdateSimulation checks
 * which command components exist and, for each one present, schedules a job chained on Dependency.
 * The handlers run in this order: queue reorder, repair, auto-repair, upgrade, cancel upgrade,
 * destroy, construction pause and global auto-repair. Structural changes go through the shared
 * change command buffer, and the construction queue lives in a buffer on a single entity. Upgrade
 * spending and cancel refunds pass through a persistent resources container that is opened before
 * the handlers and closed after them.
 */
using System.Runtime.CompilerServices;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using ScriptableObjectDefinitions.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.WorkersDeliverySystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EntityCommands;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using UI;
using UI.New;
using Audio;
using Systems;


namespace Systems.ConstructionSystems
{
    [UpdateBefore(typeof(ResourceStacksSystem))]
    [UpdateAfter((typeof(WorkersDeliverySystem)))]
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    public class BuildingConstructionCommandsTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Moves each selected building that already sits in a construction queue to the front of
        /// that queue, shifting the entries ahead of it back by one slot, then posts a queue-change
        /// signal. It runs over every entity holding a ConstructionQueueBuffer and is scheduled
        /// single-threaded, so the in-place buffer edits and the non-parallel command buffer are
        /// used by one thread.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Construction_BuildingQueueUpCommand_job_Job : IJobEntityBatch
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            /// <summary>
            /// Entities matched by _selectedBuildings; HandleBuildingQueueUpCommands allocates this
            /// array and schedules its disposal after the job.
            /// </summary>
            [ReadOnly] public NativeArray<Entity> selectedBuildings;
            [ReadOnly] public EntityTypeHandle __queueTypeHandle;
            public BufferTypeHandle<ConstructionQueueBuffer> __queueBufferTypeHandle;


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Entity queue,
                DynamicBuffer<ConstructionQueueBuffer> queueBuffer
            )
            {
                // Selected buildings are handled in array order, so when several are queued the
                // last one processed ends up first: with queue [A,B,C,D] and selection [B,D] the
                // queue becomes [B,A,C,D] and then [D,B,A,C].
                for (var i = 0; i < selectedBuildings.Length; i++)
                {
                    var entity = selectedBuildings[i];

                    // Buildings that are not queued are left out of the rotation.
                    var inQueue = false;
                    // Linear membership scan that stops as soon as a match sets inQueue; an empty
                    // queue leaves inQueue false and the building is skipped.
                    for (var j = 0; j < queueBuffer.Length && !inQueue; j++)
                    {
                        Entity queued = queueBuffer[j];
                        inQueue = queued.Equals(entity);
                    }
                    if (!inQueue)
                    {
                        continue;
                    }

                    // current carries the entry displaced by the previous write; starting with the
                    // selected entity makes slot 0 receive it.
                    var current = entity;
                    // Shift loop: slot j takes current and current takes the old slot value, until
                    // the selected entity comes back out. For [A,B,C,D] and C the slots become
                    // C,A,B, current returns to C at j=3 and the loop stops, leaving [C,A,B,D].
                    for (var j = 0; j < queueBuffer.Length; j++)
                    {
                        var element = queueBuffer[j];
                        // The j != 0 guard is needed because current equals the entity on the
                        // first pass. If the entity is already in slot 0, the first pass writes it
                        // back unchanged and the second pass breaks, so the queue stays as it was.
                        if (current.Equals(entity) && j != 0)
                        {
                            break;
                        }

                        queueBuffer[j] = current;
                        current = element;
                    }
                }

                // Posted once per queue entity in the chunk, even when none of the selected
                // buildings was found in that queue.
                changeBuffer.AddComponent<ConstructionQueueChanged>(changeBuffer.CreateEntity());
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
            }
            
            /// <summary>
            /// Walks the chunk's entities and their queue buffers by index; the reordering writes
            /// go straight into the chunk's buffers, not through the command buffer.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __queueTypeHandle);
                var bufferAccesor = chunk.GetBufferAccessor(__queueBufferTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var queue = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);
                    var queueBuffer = bufferAccesor[ei];

                    OriginalLambdaBody(queue, queueBuffer);
                }
            }
        }
        /// <summary>
        /// Cancels in-progress upgrades of selected buildings. It refunds the unspent part of the
        /// upgrade price plus half of the part already consumed by work, drops the building from
        /// the construction queue and removes the upgrade state. It is scheduled single-threaded
        /// because every entity writes the shared resources container and the shared queue buffer.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Construction_HandleCancelUpgradeCommand_job_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            /// <summary>
            /// Maps an object id to its prefab entity, whose PriceBase gives the full price of the
            /// target level.
            /// </summary>
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabsMap;
            public BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW;
            /// <summary>
            /// The entity that holds the construction queue, located through
            /// _constructionQueueBufferQuery.
            /// </summary>
            public Entity constructionQueueBufferEntity;
            /// <summary>
            /// Shared with the upgrade job and the begin/end resource update calls; refunds are
            /// added to its current resources.
            /// </summary>
            public NativeReference<ResourcesChangeTracker> resourcesContainer;
            /// <summary>
            /// True only in sandbox missions with the free construction cheat; passed to
            /// PriceBase.Value whenever a price is read.
            /// </summary>
            public bool freeConstructionAndTrain;
            /// <summary>
            /// Used only for HasComponent, to tell buildings that train units apart from the rest
            /// when Progress is handled.
            /// </summary>
            [ReadOnly] public BufferFromEntity<UnitTrainingProcess> unitTrainingProcessBuffer;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<NextLevelBase> __nextLevelBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<PriceBase> __priceBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<ConstructionWorkCollector> __constructionWorkCollectorTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<OverrideNextLevel> __Components_RawComponents_OverrideNextLevel_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<PriceBase> __Components_PriceBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<ConstructionOnPause> __Components_RawComponents_ConstructionOnPause_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Progress> __Components_RawComponents_Progress_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Entity e, int entityInQueryIndex,
                [NoAlias] in NextLevelBase nextLevelBase,
                [NoAlias] in PriceBase priceBase,
                [NoAlias] in ConstructionWorkCollector constructionWorkCollector
            )
            {
                // An OverrideNextLevel on the entity takes precedence over the level named by its
                // NextLevelBase blob.
                var objectId = !__Components_RawComponents_OverrideNextLevel_FromEntity.HasComponent(e)
                    ? nextLevelBase.value.Value.objectId
                    : __Components_RawComponents_OverrideNextLevel_FromEntity[e].objectId;

                var prefabAsEntity = prefabsMap[objectId];

                var priceCurrentLevel = priceBase.Value(freeConstructionAndTrain);
                // The upgrade cost is the next level's full price minus the current level's price;
                // the upgrade job charges this same difference.
                var priceNextLevel =
                    __Components_PriceBase_FromEntity[prefabAsEntity].Value(freeConstructionAndTrain) -
                    priceCurrentLevel;
                
                // Share of the upgrade cost already consumed, scaled by work done over work
                // required and rounded up. With an upgrade cost of 100 and a done-to-required
                // ratio of 0.5 this is 50.
                var resources = priceNextLevel.MultiplyWithCeilRounding(constructionWorkCollector.WorkAmountDone /
                                                                        constructionWorkCollector.WorkAmountRequired);

                // The refund is the unspent part plus half of the consumed part, rounded down.
                // Continuing the example: 100 - 50 + 25 = 75 returned.
                priceNextLevel = priceNextLevel
                                 - resources
                                 + resources.MultiplyWithFloorRounding(0.5f);// Вернуть половину потраченных ресурсов

                // The NativeReference holds a struct, so it is read, changed and written back;
                // without the write-back the refund would be lost.
                var container = resourcesContainer.Value;
                container.AddToCurrent(priceNextLevel);
                resourcesContainer.Value = container;

                // Takes the building out of the shared queue held by
                // constructionQueueBufferEntity.
                ConstructionUtility.RemoveFromConstructionQueue(constructionQueueBufferRW, constructionQueueBufferEntity, e);

                // Removing the work collector and InUpgrade ends the upgrade; these removals take
                // effect when the command buffer plays back.
                changeBuffer.RemoveComponent<ConstructionWorkCollector>(e);
                changeBuffer.RemoveComponent<InUpgrade>(e);

                // Pause state belongs to the cancelled upgrade and is cleared together with it.
                if (__Components_RawComponents_ConstructionOnPause_FromEntity.HasComponent(e))
                {
                    changeBuffer.RemoveComponent<ConstructionOnPause>(e);
                }
                
                // Прогресс завершения так же меняется и для производства юнитов через здания
                if (unitTrainingProcessBuffer.HasComponent(e))
                {
                    // Добавляем обратно progress, если юнит уже готовится
                    changeBuffer.AddComponent<Progress>(e);
                }
                
                else if (__Components_RawComponents_Progress_FromEntity.HasComponent(e))
                {
                    // Сбрасываем прогресс
                    changeBuffer.RemoveComponent<Progress>(e);
                }

                // Wraps the same command buffer, so indicator removal plays back together with the
                // component changes above.
                var cb = new CommandBufferCommands(changeBuffer);
                // Убираем индикатор нехватки строителей
                cb.RemoveIndicator(Utility.EnumsStorage.IndicatorType.NoBuilders, e);
                cb.RemoveUiIndicator(UI.HelpersStorage.UIIndicatorType.NoBuilders, e);

                // Both buildings and resources changed, so both game state update tasks are
                // queued, once per cancelled building.
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Resources);
            }

            /// <summary>
            /// Resolves the chunk's entity and component arrays once, then calls OriginalLambdaBody
            /// for each entity in chunk order.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var nextLevelBaseArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __nextLevelBaseTypeHandle);
                var priceBaseArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __priceBaseTypeHandle);
                var constructionWorkCollectorArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __constructionWorkCollectorTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + ei;
                    
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);
                    var nextLevelBase = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<NextLevelBase>(nextLevelBaseArrayPtr, ei);
                    var priceBase = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PriceBase>(priceBaseArrayPtr, ei);
                    var constructionWorkCollector = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<ConstructionWorkCollector>(constructionWorkCollectorArrayPtr, ei);

                    OriginalLambdaBody(e, entityInQueryIndex, nextLevelBase, priceBase, constructionWorkCollector);
                }
            }
        }
        /// <summary>
        /// Turns a destroy command into a BuildingDestroyRequest on each selected building whose
        /// data allows destruction, and queues modifier clear tasks for houses, producers and
        /// resource gatherers. It runs in parallel, so every command-buffer write passes
        /// entityInQueryIndex as its sort key to keep playback order independent of thread timing.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        internal struct Construction_HandleDestroyCommand_job_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<BuildingBase> __buildingBaseTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<SpikeTrapBase> __Components_SpikeTrapBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<MineTrapBase> __Components_MineTrapBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<House> __Components_House_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<ProducerBase> __Components_ProducerBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<ResourceGatheringTime> __Components_RawComponents_ResourceGatheringTime_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in BuildingBase buildingBase)
            {
                var buildingData = buildingBase.value;
                // Buildings flagged disableDestroy in their blob data are left untouched, and no
                // game state update is queued for them.
                if (buildingData.Value.disableDestroy)
                    return;
                
                // Spike and mine traps are destroyed without dust; every other building gets
                // WithoutDust false.
                parallelChangeBuffer.AddComponent(entityInQueryIndex, e,
                    new BuildingDestroyRequest
                    {
                        WithoutDust = __Components_SpikeTrapBase_FromEntity.HasComponent(e) ||
                                         __Components_MineTrapBase_FromEntity.HasComponent(e)
                    });

                if (__Components_House_FromEntity.HasComponent(e))
                {
                    // Clear all modifiers from houses
                    parallelChangeBuffer.AddComponent<BuildingMaxHousematesModifiersClearTask>(entityInQueryIndex, e);
                    parallelChangeBuffer.AddComponent<BuildingFoodConsumingModifiersClearTask>(entityInQueryIndex, e);
                }
                
                // Producers and resource gatherers get the housemates-modifier clear task as well.
                if (__Components_ProducerBase_FromEntity.HasComponent(e) ||  __Components_RawComponents_ResourceGatheringTime_FromEntity.HasComponent(e))
                {
                    // Clear producer worker limit modifiers
                    parallelChangeBuffer.AddComponent<BuildingMaxHousematesModifiersClearTask>(entityInQueryIndex, e);
                }

                // Queued once per destroyed building, under that building's sort key.
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, parallelChangeBuffer,GameStateUpdateTaskType.Buildings);
            }

            /// <summary>
            /// entityInQueryIndex is the chunk's first query index plus the position in the chunk,
            /// so it is distinct for each entity in the query and can serve as the sort key.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var buildingBaseArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __buildingBaseTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + ei;
                    
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);
                    var buildingBase = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<BuildingBase>(buildingBaseArrayPtr, ei);

                    OriginalLambdaBody(e, entityInQueryIndex, buildingBase);
                }
            }
        }
        /// <summary>
        /// Toggles auto-repair on selected damageable buildings. If every selected building already
        /// has it, it is removed; otherwise it is added to those lacking it. Where such a building
        /// is damaged, past its under-attack window, not under construction or upgrade and not
        /// already repairing, a repair is also started the same way the repair job does.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Construction_HandleAutoRepairCommand_job_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW;
            public Entity constructionQueueBufferEntity;
            public EntityCommandBuffer changeBuffer;
            public bool freeConstructionAndTrain;
            /// <summary>
            /// Returns research-adjusted health data; its maxHealth is the divisor in the damage
            /// ratio.
            /// </summary>
            public ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> healthAffectUtility;
            /// <summary>
            /// Taken from SelectedBuildingsState.AllAutoRepair; true turns auto-repair off for the
            /// selection, false turns it on.
            /// </summary>
            public bool showActiveAutoRepair;
            public BuildResourcesCoefficients buildResourcesCoefficients;
            /// <summary>
            /// Current session time; a building counts as recently attacked while its
            /// underAttackTimerEnd is later than this.
            /// </summary>
            public float elapsedTime;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Health> __healthDataTypeHandle;
            [ReadOnly] public ComponentTypeHandle<HealthBase> __healthBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<PriceBase> __priceTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<AutoRepair> __Components_RawComponents_AutoRepair_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<BuildingBase> __Components_BuildingBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InConstruction> __Components_RawComponents_InConstruction_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InUpgrade> __Components_RawComponents_InUpgrade_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InRepair> __Components_RawComponents_InRepair_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RepairPersistentCollector> __Components_RawComponents_RepairPersistentCollector_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Entity e, int entityInQueryIndex,
                [NoAlias] in Health healthData,
                [NoAlias] in HealthBase healthBase,
                [NoAlias] in PriceBase price
            )
            {
                // In the off branch only entities that have AutoRepair are touched; in the on
                // branch entities that already have it are skipped, so a mixed selection ends with
                // all eligible buildings on.
                if (showActiveAutoRepair && __Components_RawComponents_AutoRepair_FromEntity.HasComponent(e))
                {
                    changeBuffer.RemoveComponent<AutoRepair>(e);
                }
                else if (!showActiveAutoRepair && !__Components_RawComponents_AutoRepair_FromEntity.HasComponent(e))
                {
                    bool skipHealing = false;
                    // Entities without BuildingBase are never skipped here, because disableRepair
                    // is read only from building data.
                    if (__Components_BuildingBase_FromEntity.HasComponent(e))
                    {
                        var buildingBase = __Components_BuildingBase_FromEntity[e];
                        var buildingData = buildingBase.value;
                        if (buildingData.Value.disableRepair)
                            skipHealing = true;
                    }
                    if (!skipHealing)
                    {
                        // Auto-repair is added even to a fully healthy building or one under
                        // construction or upgrade; only the immediate repair below depends on
                        // those states.
                        changeBuffer.AddComponent<AutoRepair>(e);
                        if (!__Components_RawComponents_InConstruction_FromEntity.HasComponent(e) &&
                            !__Components_RawComponents_InUpgrade_FromEntity.HasComponent(e))
                        {
                            var localHealthData = healthAffectUtility.GetData(e);
                            // A ratio below 1 means damaged: 40 of 100 health gives 0.4.
                            if (healthData.currentHealth / localHealthData.maxHealth < 1.0f &&
                                healthData.underAttackTimerEnd <= elapsedTime &&
                                !__Components_RawComponents_InRepair_FromEntity.HasComponent(e))
                            {
                                changeBuffer.AddComponent<InRepair>(e);
                                // Missing health as a fraction: 40 of 100 gives 0.6. The clamp
                                // keeps the result between 0 and 1 when health is above max or
                                // below zero.
                                var needProgressFraction = 1.0f - math.clamp(healthData.currentHealth / localHealthData.maxHealth, 0.0f, 1.0f);
                                // The repair price is that fraction of the full price, rounded up:
                                // a price of 50 with 0.6 gives 30.
                                var requiredPrice = price.Value(freeConstructionAndTrain)
                                    .MultiplyWithCeilRounding(needProgressFraction);
                                // The work target is derived from the repair price with the flag
                                // true; the upgrade job passes false to the same helper.
                                changeBuffer.AddComponent(
                                    e,
                                    new ConstructionWorkCollector
                                    {
                                        WorkAmountRequired = buildResourcesCoefficients.GetTotalWorkAmountForPrice(
                                            requiredPrice,
                                            true
                                        ),
                                    }
                                );
                        
                                // The persistent collector is added only when missing, so an
                                // existing one is kept as it is.
                                if (!__Components_RawComponents_RepairPersistentCollector_FromEntity.HasComponent(e))
                                {
                                    changeBuffer.AddComponent<RepairPersistentCollector>(e);
                                }
                        
                                // Appends the building to the shared construction queue.
                                ConstructionUtility.AddToConstructionQueue(constructionQueueBufferRW,
                                    constructionQueueBufferEntity, e);
                            }
                        }
                    }
                }

                // Queued for every matched entity, including ones where nothing changed.
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var healthDataArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __healthDataTypeHandle);
                var healthBaseArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __healthBaseTypeHandle);
                var priceArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __priceTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + ei;
                    
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);
                    var healthData = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Health>(healthDataArrayPtr, ei);
                    var healthBase = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<HealthBase>(healthBaseArrayPtr, ei);
                    var price = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PriceBase>(priceArrayPtr, ei);

                    OriginalLambdaBody(e, entityInQueryIndex, healthData, healthBase, price);
                }
            }
        }
        /// <summary>
        /// Toggles manual repair on selected damaged buildings. When every selected building is
        /// already repairing, it cancels repairs that are not backed by AutoRepair; otherwise it
        /// starts repairs on eligible buildings. Buildings under construction or upgrade and traps
        /// are excluded by the query.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Construction_HandleRepairCommand_job_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW;
            public Entity constructionQueueBufferEntity;
            public EntityCommandBuffer changeBuffer;
            public bool freeConstructionAndTrain;
            public ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> healthAffectUtility;
            /// <summary>
            /// Taken from SelectedBuildingsState.AllInRepair; true makes this command a cancel.
            /// </summary>
            public bool showActiveRepair;
            public BuildResourcesCoefficients buildResourcesCoefficients;
            public float elapsedTime;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Health> __healthDataTypeHandle;
            [ReadOnly] public ComponentTypeHandle<HealthBase> __healthBaseTypeHandle;
            [ReadOnly] public ComponentTypeHandle<PriceBase> __priceTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<InRepair> __Components_RawComponents_InRepair_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<AutoRepair> __Components_RawComponents_AutoRepair_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RepairPersistentCollector> __Components_RawComponents_RepairPersistentCollector_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<BuildingBase> __Components_BuildingBase_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Entity e, int entityInQueryIndex,
                [NoAlias] in Health healthData,
                [NoAlias] in HealthBase healthBase,
                [NoAlias] in PriceBase price
            )
            {
                // Fetched before the branch because the start condition divides by its maxHealth.
                var localHealthData = healthAffectUtility.GetData(e);
                // Buildings with AutoRepair keep their repair when manual repair is toggled off.
                if (showActiveRepair &&
                    __Components_RawComponents_InRepair_FromEntity.HasComponent(e) &&
                    !__Components_RawComponents_AutoRepair_FromEntity.HasComponent(e))
                {
                    changeBuffer.RemoveComponent<InRepair>(e);
                    
                    // The persistent collector is removed only when Empty reports it holds
                    // nothing; a non-empty one stays on the building.
                    if (__Components_RawComponents_RepairPersistentCollector_FromEntity.HasComponent(e))
                    {
                        if (__Components_RawComponents_RepairPersistentCollector_FromEntity[e].Empty())
                        {
                            changeBuffer.RemoveComponent<RepairPersistentCollector>(e);
                        }
                    }

                    // Dropping the work collector ends the repair's work tracking; the queue entry
                    // is removed right after.
                    changeBuffer.RemoveComponent<ConstructionWorkCollector>(e);

                    ConstructionUtility.RemoveFromConstructionQueue(constructionQueueBufferRW,
                        constructionQueueBufferEntity, e);
                }
                else if (!showActiveRepair && 
                    !__Components_RawComponents_InRepair_FromEntity.HasComponent(e) &&
                    healthData.underAttackTimerEnd <= elapsedTime && 
                    healthData.currentHealth / localHealthData.maxHealth < 1.0f
                )
                {
                    // Same disableRepair gate as in the auto-repair job.
                    bool skipRepair = false;
                    if (__Components_BuildingBase_FromEntity.HasComponent(e))
                    {
                        var buildingBase = __Components_BuildingBase_FromEntity[e];
                        var buildingData = buildingBase.value;
                        if (buildingData.Value.disableRepair)
                            skipRepair = true;
                    }
                    
                    if (!skipRepair)
                    {
                        changeBuffer.AddComponent<InRepair>(e);

                        // Same derivation as in the auto-repair job: 25 of 100 health gives 0.75
                        // of the full price, rounded up.
                        var needProgressFraction = 1.0f -
                                                   math.clamp(healthData.currentHealth / localHealthData.maxHealth, 0.0f,
                                                       1.0f);
                        var requiredPrice = price.Value(freeConstructionAndTrain)
                            .MultiplyWithCeilRounding(needProgressFraction);
                        changeBuffer.AddComponent(
                            e,
                            new ConstructionWorkCollector
                            {
                                WorkAmountRequired = buildResourcesCoefficients.GetTotalWorkAmountForPrice(
                                    requiredPrice,
                                    true
                                ),
                            }
                        );
                        
                        if (!__Components_RawComponents_RepairPersistentCollector_FromEntity.HasComponent(e))
                        {
                            changeBuffer.AddComponent<RepairPersistentCollector>(e);
                        }

                        ConstructionUtility.AddToConstructionQueue(constructionQueueBufferRW,
                            constructionQueueBufferEntity, e);
                    }
                }
                // Queued for every matched entity, whether or not its repair state changed.
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var healthDataArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __healthDataTypeHandle);
                var healthBaseArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __healthBaseTypeHandle);
                var priceArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __priceTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + ei;
                    
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);
                    var healthData = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Health>(healthDataArrayPtr, ei);
                    var healthBase = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<HealthBase>(healthBaseArrayPtr, ei);
                    var price = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<PriceBase>(priceArrayPtr, ei);

                    OriginalLambdaBody(e, entityInQueryIndex, healthData, healthBase, price);                    
                }
            }
        }
        /// <summary>
        /// Pauses or resumes construction or upgrade on selected buildings. Entities already in the
        /// requested state are skipped. Resuming also spawns one TriggerRadiusIndicatorBuilders
        /// entity per resumed building.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Construction_HandleConstructionPauseCommand_job_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            /// <summary>
            /// True when the command's parameter equals 1; any other value means resume.
            /// </summary>
            public bool toPause;

            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<ConstructionOnPause> __Components_RawComponents_ConstructionOnPause_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex)
            {
                if (toPause && !__Components_RawComponents_ConstructionOnPause_FromEntity.HasComponent(e))
                {
                    changeBufferParallel.AddComponent<ConstructionOnPause>(entityInQueryIndex, e);
                }
                else if (!toPause && __Components_RawComponents_ConstructionOnPause_FromEntity.HasComponent(e))
                {
                    changeBufferParallel.RemoveComponent<ConstructionOnPause>(entityInQueryIndex, e);
                    // The new trigger entity is created under the same sort key as the resumed
                    // building.
                    changeBufferParallel.AddComponent<TriggerRadiusIndicatorBuilders>(entityInQueryIndex, changeBufferParallel.CreateEntity(entityInQueryIndex));
                }

                // Queued for every matched entity, including those already in the requested state.
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBufferParallel, GameStateUpdateTaskType.Buildings);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + ei;
                    
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);

                    OriginalLambdaBody(e, entityInQueryIndex);
                }
            }
        }
        
        /// <summary>
        /// Flips the global auto-repair flag. The new value is the inverse of the flag read from
        /// GameState.CommonState on the main thread, written with SetComponent on each entity that
        /// has GlobalRepairSingleton.
        /// </summary>
        [NoAlias]
        [BurstCompile]
        internal struct Construction_HandleGlobalAutoRepairCommand_job_Job : IJobEntityBatchWithIndex
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer.ParallelWriter changeBufferParallel;
            /// <summary>
            /// Snapshot of GameState.CommonState.globalAutoRepairOn taken when the job is
            /// scheduled.
            /// </summary>
            public bool currentAutoRepairState;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<GlobalRepairSingleton> __singletonTypeHandle;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in GlobalRepairSingleton singleton)
            {
                // SetComponent writes a fresh struct that sets only globalAutoRepairEnabled, to
                // the inverted flag.
                changeBufferParallel.SetComponent(
                    entityInQueryIndex,
                    e,
                    new GlobalRepairSingleton
                    {
                        globalAutoRepairEnabled = !currentAutoRepairState
                    }
                );

                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBufferParallel, GameStateUpdateTaskType.GlobalRepair);
            }
            
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArrayPtr = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
                var singletonArrayPtr = InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr(chunk, __singletonTypeHandle);

                var count = chunk.Count;
                for (int ei = 0; ei != count; ei++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + ei;
                    
                    var e = InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Entity>(entityArrayPtr, ei);
                    var singleton = InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<GlobalRepairSingleton>(singletonArrayPtr, ei);

                    OriginalLambdaBody(e, entityInQueryIndex, singleton);
                }
            }
        }

        /// <summary>
        /// Starts upgrades for the buildings in GameState.AllowedUpgradeBuildings and charges the
        /// difference between the next level's price and the current price to the shared resources
        /// container. It is a plain IJob over that list, so buildings are paid for in list order,
        /// and the first one that cannot be afforded stops the rest.
        /// </summary>
        [BurstCompile]
        [NoAlias]
        private struct Construction_HandleUpgradeCommand_job_Job : IJob
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            [ReadOnly] public NativeParallelHashMap<int, Entity> prefabsMap;
            public BuildResourcesCoefficients buildResourcesCoefficients;
            public BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW;
            public Entity constructionQueueBufferEntity;
            public NativeReference<ResourcesChangeTracker> resourcesContainer;
            public bool freeConstructionAndTrain;
            /// <summary>
            /// List supplied by GameState; HandleUpgradeCommands returns before scheduling when it
            /// is empty.
            /// </summary>
            public NativeList<Entity> allowedUpgradeBuildings;
            /// <summary>
            /// Archetype created in OnCreateSimulation and passed to AddConstructionHelper to spawn
            /// the scaffold request.
            /// </summary>
            public EntityArchetype scaffoldArchetype;
            /// <summary>
            /// Sandbox cheat flag; when true the building is neither queued nor given a scaffold,
            /// and no radius indicator is triggered.
            /// </summary>
            public bool immediateConstruction;
            [ReadOnly] public ComponentDataFromEntity<PriceBase> __Components_PriceBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<NextLevelBase> __Components_NextLevelBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InUpgrade> __Components_RawComponents_InUpgrade_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<OverrideNextLevel> __Components_RawComponents_OverrideNextLevel_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<InRepair> __Components_RawComponents_InRepair_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<RepairPersistentCollector> __Components_RawComponents_RepairPersistentCollector_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody()
            {
                var localChangeBuffer = changeBuffer;
                for (var index = 0; index < allowedUpgradeBuildings.Length; index++)
                {
                    var e = allowedUpgradeBuildings[index];
                    // Buildings lacking a price or next level, or already upgrading, are skipped
                    // without any charge.
                    if (__Components_PriceBase_FromEntity.HasComponent(e) &&
                        __Components_NextLevelBase_FromEntity.HasComponent(e) &&
                        !__Components_RawComponents_InUpgrade_FromEntity.HasComponent(e))
                    {
                        var objectId = !__Components_RawComponents_OverrideNextLevel_FromEntity.HasComponent(e)
                            ? __Components_NextLevelBase_FromEntity[e].value.Value.objectId
                            : __Components_RawComponents_OverrideNextLevel_FromEntity[e].objectId;

                        // Prefab entity of the target level, whose price is the basis of the
                        // upgrade cost.
                        var prefabAsEntity = prefabsMap[objectId];

                        var priceCurrentLevel = __Components_PriceBase_FromEntity[e].Value(freeConstructionAndTrain);
                        var priceNextLevel =
                            __Components_PriceBase_FromEntity[prefabAsEntity].Value(freeConstructionAndTrain) -
                            priceCurrentLevel;

                        var container = resourcesContainer.Value;

                        // Records the upgrade's people cost on the local container copy before the
                        // spend check.
                        container.SetUnemployed(priceNextLevel.peoplePrice);

                        // If SpentCurrent fails, the job returns: this building and every later
                        // one in the list are not upgraded, and the local container copy,
                        // including its SetUnemployed change, is dropped. Buildings paid for
                        // earlier in the loop stay charged.
                        if (!container.SpentCurrent(priceNextLevel))
                        {
                            return;
                        }

                        // This write-back commits the spend, so each building is charged against
                        // what the previous ones left. With 120 of a resource and two upgrades
                        // costing 80 each, the first succeeds and leaves 40, and the second fails
                        // and ends the loop.
                        resourcesContainer.Value = container;

                        // Если здание поставили на апгрейд, тогда ремонт надо отменить
                        if (__Components_RawComponents_InRepair_FromEntity.HasComponent(e))
                        {
                            // A repair and an upgrade are not kept on the same building: the
                            // repair marker goes, and so does its queue entry below.
                            localChangeBuffer.RemoveComponent<InRepair>(e);
                        
                            if (__Components_RawComponents_RepairPersistentCollector_FromEntity.HasComponent(e))
                            {
                                if (__Components_RawComponents_RepairPersistentCollector_FromEntity[e].Empty())
                                {
                                    localChangeBuffer.RemoveComponent<RepairPersistentCollector>(e);
                                }
                            }

                            ConstructionUtility.RemoveFromConstructionQueue(constructionQueueBufferRW,
                                constructionQueueBufferEntity, e);
                        }

                        // Work target for the upgrade cost, computed with the repair flag false.
                        localChangeBuffer.AddComponent(
                            e,
                            new ConstructionWorkCollector
                            {
                                WorkAmountRequired = buildResourcesCoefficients.GetTotalWorkAmountForPrice(
                                    priceNextLevel,
                                    false
                                )
                            }
                        );
                        localChangeBuffer.AddComponent<InUpgrade>(e);
                        // Для того чтобы на здании появился прогресс выполнения для апгрейда
                        localChangeBuffer.AddComponent<Progress>(e);

                        // Without the immediate-construction cheat, the building joins the shared
                        // queue, gets a scaffold helper and triggers the builders radius
                        // indicator.
                        if (!immediateConstruction)
                        {
                            ConstructionUtility.AddToConstructionQueue(constructionQueueBufferRW, constructionQueueBufferEntity, e);
                            ConstructionUtility.AddConstructionHelper(e, scaffoldArchetype, localChangeBuffer);
                        
                            localChangeBuffer.AddComponent<TriggerRadiusIndicatorBuilders>(localChangeBuffer.CreateEntity());
                        }

                        gameStateArchetypesStorage.UpdateGameState(localChangeBuffer, GameStateUpdateTaskType.Buildings);
                        gameStateArchetypesStorage.UpdateGameState(localChangeBuffer, GameStateUpdateTaskType.Resources);
                        // One upgrade sound task is created per upgraded building.
                        localChangeBuffer.AddComponent(
                            localChangeBuffer.CreateEntity(),
                            new PlayActionAudioTask
                            {
                                audioActionAudioType = ActionAudioEventType.BuildingUpgrade,
                            }
                        );
                    }
                }
            }
            
            /// <summary>
            /// Runs once on a worker thread; all the work is done in OriginalLambdaBody.
            /// </summary>
            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Selected buildings that are not being destroyed and are not farm fields; used only by
        /// the queue-up command.
        /// </summary>
        private EntityQuery _selectedBuildings;
        /// <summary>
        /// Matches any entity carrying one of the eight command components; the system updates only
        /// while this query is non-empty.
        /// </summary>
        private EntityQuery _commandsQuery;
        private EntityArchetype _scaffoldArchetype;
        /// <summary>
        /// Resource tracker kept across frames; upgrade spending and cancel refunds pass through
        /// it, and OnDestroy frees it.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;

        protected override void OnCreateSimulation()
        {
            _selectedBuildings = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<BuildingBase>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<FarmField>()
                    }
                }
            );
            _commandsQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    Any = new ComponentType[]
                    {
                        ComponentType.ReadOnly<BuildingQueueUpCommand>(),
                        ComponentType.ReadOnly<BuildingRepairCommand>(),
                        ComponentType.ReadOnly<BuildingAutoRepairCommand>(),
                        ComponentType.ReadOnly<BuildingUpgradeCommand>(),
                        ComponentType.ReadOnly<BuildingCancelUpgradeCommand>(),
                        ComponentType.ReadOnly<BuildingDestroyCommand>(),
                        ComponentType.ReadOnly<BuildingConstructionPauseCommand>(),
                        ComponentType.ReadOnly<AutoRepairGlobalCommand>()
                    }
                }
            );

            _scaffoldArchetype = EntityManager.CreateArchetype(
                typeof(ConstructionHelperRequest),
                typeof(Scaffold)
            );
            
            // Persistent allocation so the same container lives across updates.
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);

            // Both conditions must hold: a command is present and the game-running singleton
            // exists.
            RequireForUpdate(_commandsQuery);
            RequireSingletonForUpdate<GameRunningSingleton>();
        }
        
        protected override void OnUpdateSimulation()
        {
            // Archetype storage passed to every job so each one can queue game state update tasks.
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            
            // Single-threaded jobs use changeBuffer and parallel jobs use its parallel writer;
            // both write into the same ChangeCommandBuffer.
            var changeBuffer = ChangeCommandBuffer;
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var currentSettings = this.GetSingleton<CurrentSettingsSingleton>();
            var buildResourcesCoefficients = currentSettings.globalSettings.data.buildResourcesCoefficients;
            // Writable queue-buffer lookup shared by the repair, auto-repair, upgrade and cancel
            // jobs, which run one after another through Dependency.
            var constructionQueueBufferRW = GetBufferFromEntity<ConstructionQueueBuffer>(false);
            // GetSingletonEntity expects exactly one entity with a ConstructionQueueBuffer.
            var constructionQueueBufferEntity = _constructionQueueBufferQuery.GetSingletonEntity();
            // True only for sandbox missions whose override enables the free-construction cheat;
            // the property pattern also yields false when sandboxOverride is null.
            bool freeConstructionAndTrain = currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox &&
                                            currentSettings.sandboxOverride is { cheats: { freeConstructionAndTrain: true } };

            // Opens the resources container before any handler runs; the upgrade and cancel jobs
            // use it after this step.
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);
            
            // Order matters: each handler chains its job on Dependency, so the jobs run in this
            // order, and upgrade charges land before cancel refunds in the same frame.
            HandleBuildingQueueUpCommands(gameStateArchetypesStorage, changeBuffer);
            HandleRepairCommands(gameStateArchetypesStorage, constructionQueueBufferRW, constructionQueueBufferEntity, changeBuffer,
                freeConstructionAndTrain);
            HandleAutoRepairCommands(gameStateArchetypesStorage, constructionQueueBufferRW, constructionQueueBufferEntity, changeBuffer,
                freeConstructionAndTrain);
            HandleUpgradeCommands(gameStateArchetypesStorage, changeBuffer, prefabsMap, buildResourcesCoefficients, constructionQueueBufferRW,
                constructionQueueBufferEntity, _resourcesContainer,
                freeConstructionAndTrain);
            HandleCancelUpgradeCommands(gameStateArchetypesStorage, changeBuffer, prefabsMap, constructionQueueBufferRW,
                constructionQueueBufferEntity, _resourcesContainer,
                freeConstructionAndTrain);
            HandleDestroyCommands(gameStateArchetypesStorage, changeBufferParallel);
            HandleConstructionPauseCommands(gameStateArchetypesStorage, changeBufferParallel);
            HandleGlobalAutoRepairCommands(gameStateArchetypesStorage, changeBufferParallel);

            // Closes the resources update, passing the container and the change buffer after every
            // handler has been scheduled.
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, changeBuffer, Dependency);
        }
        
        protected override void OnDestroy()
        {
            // Guards against disposing a reference that was never created or has already been
            // disposed.
            if (_resourcesContainer.IsCreated)
            {
                _resourcesContainer.Dispose();
            }
        }
        
        private void HandleBuildingQueueUpCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer
        )
        {
            // Each handler returns early when its command component is absent, so only the
            // commands present this frame schedule jobs.
            if (!HasSingleton<BuildingQueueUpCommand>())
            {
                return;
            }
            
            // Asynchronous copy of the selection; its handle is merged into Dependency so the
            // queue job waits until the array is filled.
            var selectedBuildings = _selectedBuildings.ToEntityArrayAsync(Allocator.TempJob, out var depEntity);
            Dependency = JobHandle.CombineDependencies(depEntity, Dependency);

            Construction_BuildingQueueUpCommand_job_Execute(gameStateArchetypesStorage, changeBuffer, selectedBuildings);
            
            // Disposal is scheduled after Dependency, so the TempJob array outlives the queue job
            // that reads it.
            selectedBuildings.Dispose(Dependency);
        }

        private void HandleUpgradeCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            NativeParallelHashMap<int, Entity> prefabsMap,
            BuildResourcesCoefficients buildResourcesCoefficients,
            BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW,
            Entity constructionQueueBufferEntity,
            NativeReference<ResourcesChangeTracker> resourcesContainer,
            bool freeConstructionAndTrain
        )
        {
            // No job is scheduled when there is nothing to upgrade.
            if (!HasSingleton<BuildingUpgradeCommand>()
                || GameState.AllowedUpgradeBuildings.IsEmpty
            )
            {
                return;
            }

            var allowedUpgradeBuildings = GameState.AllowedUpgradeBuildings;
            var scaffoldArchetype = _scaffoldArchetype;
            // Read from GameState settings, unlike freeConstructionAndTrain, which comes from
            // CurrentSettingsSingleton.
            var immediateConstruction = GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox &&
                                        GameState.Settings.sandboxOverride is { cheats: { immediateConstruction: true } };

            Construction_HandleUpgradeCommand_job_Execute(
                gameStateArchetypesStorage,
                changeBuffer,
                prefabsMap,
                buildResourcesCoefficients,
                constructionQueueBufferRW,
                constructionQueueBufferEntity,
                resourcesContainer,
                freeConstructionAndTrain,
                allowedUpgradeBuildings,
                scaffoldArchetype,
                immediateConstruction
            );
        }
        
        private void HandleCancelUpgradeCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer changeBuffer,
            NativeParallelHashMap<int, Entity> prefabsMap,
            BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW,
            Entity constructionQueueBufferEntity,
            NativeReference<ResourcesChangeTracker> resourcesContainer,
            bool freeConstructionAndTrain
        )
        {
            if (!HasSingleton<BuildingCancelUpgradeCommand>())
            {
                return;
            }
            
            // Read-only lookup; the cancel job uses it to choose between re-adding and removing
            // Progress.
            var unitTrainingProcessBuffer = GetBufferFromEntity<UnitTrainingProcess>(true);

            Construction_HandleCancelUpgradeCommand_job_Execute(
                gameStateArchetypesStorage,
                changeBuffer,
                prefabsMap,
                constructionQueueBufferRW,
                constructionQueueBufferEntity,
                resourcesContainer,
                freeConstructionAndTrain,
                unitTrainingProcessBuffer
            );
        }

        private void HandleDestroyCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter parallelChangeBuffer
        )
        {
            if (!HasSingleton<BuildingDestroyCommand>())
            {
                return;
            }
            
            Construction_HandleDestroyCommand_job_Execute(
                gameStateArchetypesStorage,
                parallelChangeBuffer
            );
        }

        private void HandleAutoRepairCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW,
            Entity constructionQueueBufferEntity,
            EntityCommandBuffer changeBuffer,
            bool freeConstructionAndTrain
        )
        {
            if (!HasSingleton<BuildingAutoRepairCommand>())
            {
                return;
            }

            var healthAffectUtility =
                ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(
                    this
                );

            // If every selected building already has auto-repair, this command turns it off.
            bool showActiveRepair = GameState.SelectedBuildingsState.AllAutoRepair;
            var buildResourcesCoefficients = GameState.Settings.globalSettings.data.buildResourcesCoefficients;
            // Session time, compared in the job with each building's underAttackTimerEnd.
            float elapsedTime = _sessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            Construction_HandleAutoRepairCommand_job_Execute(
                gameStateArchetypesStorage,
                constructionQueueBufferRW,
                constructionQueueBufferEntity,
                changeBuffer,
                freeConstructionAndTrain,
                healthAffectUtility,
                showActiveRepair,
                buildResourcesCoefficients,
                elapsedTime
            );
        }

        private void HandleRepairCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW,
            Entity constructionQueueBufferEntity,
            EntityCommandBuffer changeBuffer,
            bool freeConstructionAndTrain
        )
        {
            if (!HasSingleton<BuildingRepairCommand>())
            {
                return;
            }

            // The warning is shown, but the job is still scheduled; buildings still under attack
            // are filtered inside the job by underAttackTimerEnd.
            if (GameState.SelectionCommonState.hasUnderAttack)
            {
                UIViewManager.ShowWarningMessage(
                    LocalizationStrings.GetUIString("warning_cant_repair_attacked")
                );
            }
            
            var healthAffectUtility =
                ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>.Get(
                    this
                );

            // If every selected building is already repairing, this command cancels repairs.
            bool showActiveRepair = GameState.SelectedBuildingsState.AllInRepair;
            BuildResourcesCoefficients buildResourcesCoefficients = GameState.Settings.globalSettings.data.buildResourcesCoefficients;
            float elapsedTime = _sessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;

            Construction_HandleRepairCommand_job_Execute(
                gameStateArchetypesStorage,
                constructionQueueBufferRW,
                constructionQueueBufferEntity,
                changeBuffer,
                freeConstructionAndTrain,
                healthAffectUtility,
                showActiveRepair,
                buildResourcesCoefficients,
                elapsedTime
            );
        }

        private void HandleConstructionPauseCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBufferParallel
        )
        {
            if (!HasSingleton<BuildingConstructionPauseCommand>())
            {
                return;
            }

            // GetSingletonEntity expects exactly one pause command entity.
            var commandEntity = _constructionPauseCommandQuery.GetSingletonEntity();
            var commandData = GetComponent<CommandParameterData>(commandEntity);
            // Parameter 1 pauses; any other value resumes.
            var isPause = commandData.parameter == 1;
            
            Construction_HandleConstructionPauseCommand_job_Execute(gameStateArchetypesStorage, changeBufferParallel, isPause);
        }
        
        private void HandleGlobalAutoRepairCommands(
            GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBufferParallel
        )
        {
            if (!HasSingleton<AutoRepairGlobalCommand>())
                return;

            // Current flag from the main-thread game state; the job writes its inverse.
            var currentAutoRepairState = GameState.CommonState.globalAutoRepairOn;
            
            Construction_HandleGlobalAutoRepairCommand_job_Execute(gameStateArchetypesStorage, changeBufferParallel, currentAutoRepairState);
        }
        
        
        /// <summary>
        /// Scheduled single-threaded over every queue-buffer entity; the buffer type handle is
        /// writable because the job reorders queues in place.
        /// </summary>
        private void Construction_BuildingQueueUpCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, NativeArray<Entity> selectedBuildings)
        {
            var job = new Construction_BuildingQueueUpCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.changeBuffer = changeBuffer;
            job.selectedBuildings = selectedBuildings;
            job.__queueTypeHandle = GetEntityTypeHandle();
            job.__queueBufferTypeHandle = GetBufferTypeHandle<ConstructionQueueBuffer>(false);
            Dependency = job.Schedule(Construction_BuildingQueueUpCommand_job_Query, Dependency);
        }
        /// <summary>
        /// The cached read-only type handles are refreshed before use, since a type handle must be
        /// updated in the frame it is scheduled.
        /// </summary>
        private void Construction_HandleCancelUpgradeCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, NativeParallelHashMap<int, Entity> prefabsMap, BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW, Entity constructionQueueBufferEntity, NativeReference<ResourcesChangeTracker> resourcesContainer, bool freeConstructionAndTrain, BufferFromEntity<UnitTrainingProcess> unitTrainingProcessBuffer)
        {
            __Components_NextLevelBase_RO_ComponentTypeHandle.Update(this);
            __Components_PriceBase_RO_ComponentTypeHandle.Update(this);
            __Components_RawComponents_ConstructionWorkCollector_RO_ComponentTypeHandle.Update(this);
            var job = new Construction_HandleCancelUpgradeCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.changeBuffer = changeBuffer;
            job.prefabsMap = prefabsMap;
            job.constructionQueueBufferRW = constructionQueueBufferRW;
            job.constructionQueueBufferEntity = constructionQueueBufferEntity;
            job.resourcesContainer = resourcesContainer;
            job.freeConstructionAndTrain = freeConstructionAndTrain;
            job.unitTrainingProcessBuffer = unitTrainingProcessBuffer;
            job.__eTypeHandle = GetEntityTypeHandle();
            job.__nextLevelBaseTypeHandle = __Components_NextLevelBase_RO_ComponentTypeHandle;
            job.__priceBaseTypeHandle = __Components_PriceBase_RO_ComponentTypeHandle;
            job.__constructionWorkCollectorTypeHandle = __Components_RawComponents_ConstructionWorkCollector_RO_ComponentTypeHandle;
            job.__Components_RawComponents_OverrideNextLevel_FromEntity = GetComponentDataFromEntity<OverrideNextLevel>(true);
            job.__Components_PriceBase_FromEntity = GetComponentDataFromEntity<PriceBase>(true);
            job.__Components_RawComponents_ConstructionOnPause_FromEntity = GetComponentDataFromEntity<ConstructionOnPause>(true);
            job.__Components_RawComponents_Progress_FromEntity = GetComponentDataFromEntity<Progress>(true);
            // Single-threaded schedule, because the job writes the shared resources container and
            // queue buffer through the non-parallel command buffer.
            Dependency = job.Schedule(Construction_HandleCancelUpgradeCommand_job_Query, Dependency);
        }
        private void Construction_HandleDestroyCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
        {
            // Refreshes the cached BuildingBase handle before it is handed to the job.
            __Components_BuildingBase_RO_ComponentTypeHandle.Update(this);
            var job = new Construction_HandleDestroyCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.parallelChangeBuffer = parallelChangeBuffer;
            job.__eTypeHandle = GetEntityTypeHandle();
            job.__buildingBaseTypeHandle = __Components_BuildingBase_RO_ComponentTypeHandle;
            job.__Components_SpikeTrapBase_FromEntity = GetComponentDataFromEntity<SpikeTrapBase>(true);
            job.__Components_MineTrapBase_FromEntity = GetComponentDataFromEntity<MineTrapBase>(true);
            job.__Components_House_FromEntity = GetComponentDataFromEntity<House>(true);
            job.__Components_ProducerBase_FromEntity = GetComponentDataFromEntity<ProducerBase>(true);
            job.__Components_RawComponents_ResourceGatheringTime_FromEntity = GetComponentDataFromEntity<ResourceGatheringTime>(true);
            // A parallel schedule is allowed because the job reads only lookups and writes only
            // through the parallel command buffer.
            Dependency = job.ScheduleParallel(Construction_HandleDestroyCommand_job_Query, Dependency);
        }
        private void Construction_HandleAutoRepairCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW, Entity constructionQueueBufferEntity, EntityCommandBuffer changeBuffer, bool freeConstructionAndTrain, ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> healthAffectUtility, bool showActiveAutoRepair, BuildResourcesCoefficients buildResourcesCoefficients, float elapsedTime)
        {
            // Refreshes the Health, HealthBase and PriceBase handles before they are handed to the
            // job.
            __Components_Health_RO_ComponentTypeHandle.Update(this);
            __Components_HealthBase_RO_ComponentTypeHandle.Update(this);
            __Components_PriceBase_RO_ComponentTypeHandle.Update(this);
            var job = new Construction_HandleAutoRepairCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.constructionQueueBufferRW = constructionQueueBufferRW;
            job.constructionQueueBufferEntity = constructionQueueBufferEntity;
            job.changeBuffer = changeBuffer;
            job.freeConstructionAndTrain = freeConstructionAndTrain;
            job.healthAffectUtility = healthAffectUtility;
            job.showActiveAutoRepair = showActiveAutoRepair;
            job.buildResourcesCoefficients = buildResourcesCoefficients;
            job.elapsedTime = elapsedTime;
            job.__eTypeHandle = GetEntityTypeHandle();
            job.__healthDataTypeHandle = __Components_Health_RO_ComponentTypeHandle;
            job.__healthBaseTypeHandle = __Components_HealthBase_RO_ComponentTypeHandle;
            job.__priceTypeHandle = __Components_PriceBase_RO_ComponentTypeHandle;
            job.__Components_RawComponents_AutoRepair_FromEntity = GetComponentDataFromEntity<AutoRepair>(true);
            job.__Components_BuildingBase_FromEntity = GetComponentDataFromEntity<BuildingBase>(true);
            job.__Components_RawComponents_InConstruction_FromEntity = GetComponentDataFromEntity<InConstruction>(true);
            job.__Components_RawComponents_InUpgrade_FromEntity = GetComponentDataFromEntity<InUpgrade>(true);
            job.__Components_RawComponents_InRepair_FromEntity = GetComponentDataFromEntity<InRepair>(true);
            job.__Components_RawComponents_RepairPersistentCollector_FromEntity = GetComponentDataFromEntity<RepairPersistentCollector>(true);
            // Single-threaded, because the job edits the shared queue and uses the non-parallel
            // buffer.
            Dependency = job.Schedule(Construction_HandleAutoRepairCommand_job_Query, Dependency);
        }
        private void Construction_HandleRepairCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW, Entity constructionQueueBufferEntity, EntityCommandBuffer changeBuffer, bool freeConstructionAndTrain, ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> healthAffectUtility, bool showActiveRepair, BuildResourcesCoefficients buildResourcesCoefficients, float elapsedTime)
        {
            __Components_Health_RO_ComponentTypeHandle.Update(this);
            __Components_HealthBase_RO_ComponentTypeHandle.Update(this);
            __Components_PriceBase_RO_ComponentTypeHandle.Update(this);
            var job = new Construction_HandleRepairCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.constructionQueueBufferRW = constructionQueueBufferRW;
            job.constructionQueueBufferEntity = constructionQueueBufferEntity;
            job.changeBuffer = changeBuffer;
            job.freeConstructionAndTrain = freeConstructionAndTrain;
            job.healthAffectUtility = healthAffectUtility;
            job.showActiveRepair = showActiveRepair;
            job.buildResourcesCoefficients = buildResourcesCoefficients;
            job.elapsedTime = elapsedTime;
            job.__eTypeHandle = GetEntityTypeHandle();
            job.__healthDataTypeHandle = __Components_Health_RO_ComponentTypeHandle;
            job.__healthBaseTypeHandle = __Components_HealthBase_RO_ComponentTypeHandle;
            job.__priceTypeHandle = __Components_PriceBase_RO_ComponentTypeHandle;
            job.__Components_RawComponents_InRepair_FromEntity = GetComponentDataFromEntity<InRepair>(true);
            job.__Components_RawComponents_AutoRepair_FromEntity = GetComponentDataFromEntity<AutoRepair>(true);
            job.__Components_RawComponents_RepairPersistentCollector_FromEntity = GetComponentDataFromEntity<RepairPersistentCollector>(true);
            job.__Components_BuildingBase_FromEntity = GetComponentDataFromEntity<BuildingBase>(true);
            // Single-threaded for the same reason as the auto-repair job: shared queue edits and a
            // non-parallel buffer.
            Dependency = job.Schedule(Construction_HandleRepairCommand_job_Query, Dependency);
        }
        private void Construction_HandleConstructionPauseCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBufferParallel, bool toPause)
        {
            var job = new Construction_HandleConstructionPauseCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.changeBufferParallel = changeBufferParallel;
            job.toPause = toPause;
            job.__eTypeHandle = GetEntityTypeHandle();
            job.__Components_RawComponents_ConstructionOnPause_FromEntity = GetComponentDataFromEntity<ConstructionOnPause>(true);
            // Parallel: the job makes only HasComponent lookups and parallel command-buffer
            // writes.
            Dependency = job.ScheduleParallel(Construction_HandleConstructionPauseCommand_job_Query, Dependency);
        }
        private void Construction_HandleGlobalAutoRepairCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeBufferParallel, bool currentAutoRepairState)
        {
            __Components_SingletonComponents_GlobalRepairSingleton_RO_ComponentTypeHandle.Update(this);
            var job = new Construction_HandleGlobalAutoRepairCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.changeBufferParallel = changeBufferParallel;
            job.currentAutoRepairState = currentAutoRepairState;
            job.__eTypeHandle = GetEntityTypeHandle();
            job.__singletonTypeHandle = __Components_SingletonComponents_GlobalRepairSingleton_RO_ComponentTypeHandle;
            // Parallel schedule over the entities that have GlobalRepairSingleton.
            Dependency = job.ScheduleParallel(Construction_HandleGlobalAutoRepairCommand_job_Query, Dependency);
        }
        private void Construction_HandleUpgradeCommand_job_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, NativeParallelHashMap<int, Entity> prefabsMap, BuildResourcesCoefficients buildResourcesCoefficients, BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW, Entity constructionQueueBufferEntity, NativeReference<ResourcesChangeTracker> resourcesContainer, bool freeConstructionAndTrain, NativeList<Entity> allowedUpgradeBuildings, EntityArchetype scaffoldArchetype, bool immediateConstruction)
        {
            var job = new Construction_HandleUpgradeCommand_job_Job();
            job.gameStateArchetypesStorage = gameStateArchetypesStorage;
            job.changeBuffer = changeBuffer;
            job.prefabsMap = prefabsMap;
            job.buildResourcesCoefficients = buildResourcesCoefficients;
            job.constructionQueueBufferRW = constructionQueueBufferRW;
            job.constructionQueueBufferEntity = constructionQueueBufferEntity;
            job.resourcesContainer = resourcesContainer;
            job.freeConstructionAndTrain = freeConstructionAndTrain;
            job.allowedUpgradeBuildings = allowedUpgradeBuildings;
            job.scaffoldArchetype = scaffoldArchetype;
            job.immediateConstruction = immediateConstruction;
            job.__Components_PriceBase_FromEntity = GetComponentDataFromEntity<PriceBase>(true);
            job.__Components_NextLevelBase_FromEntity = GetComponentDataFromEntity<NextLevelBase>(true);
            job.__Components_RawComponents_InUpgrade_FromEntity = GetComponentDataFromEntity<InUpgrade>(true);
            job.__Components_RawComponents_OverrideNextLevel_FromEntity = GetComponentDataFromEntity<OverrideNextLevel>(true);
            job.__Components_RawComponents_InRepair_FromEntity = GetComponentDataFromEntity<InRepair>(true);
            job.__Components_RawComponents_RepairPersistentCollector_FromEntity = GetComponentDataFromEntity<RepairPersistentCollector>(true);
            // A plain IJob scheduled without a query; it works only from the list and lookups set
            // on it.
            Dependency = job.Schedule(Dependency);
        }
        private EntityQuery Construction_BuildingQueueUpCommand_job_Query;
        private EntityQuery Construction_HandleCancelUpgradeCommand_job_Query;
        private EntityQuery Construction_HandleDestroyCommand_job_Query;
        private EntityQuery Construction_HandleAutoRepairCommand_job_Query;
        private EntityQuery Construction_HandleRepairCommand_job_Query;
        private EntityQuery Construction_HandleConstructionPauseCommand_job_Query;
        private EntityQuery Construction_HandleGlobalAutoRepairCommand_job_Query;
        /// <summary>
        /// Locates the entity that holds the shared construction queue.
        /// </summary>
        private EntityQuery _constructionQueueBufferQuery;
        /// <summary>
        /// Source of the elapsed session time used in the repair checks.
        /// </summary>
        private EntityQuery _sessionTimeQuery;
        /// <summary>
        /// Locates the pause command so its parameter can be read.
        /// </summary>
        private EntityQuery _constructionPauseCommandQuery;
        /// <summary>
        /// Read-only type handles cached at creation and refreshed with Update(this) before each
        /// job that uses them.
        /// </summary>
        private ComponentTypeHandle<NextLevelBase> __Components_NextLevelBase_RO_ComponentTypeHandle;
        private ComponentTypeHandle<PriceBase> __Components_PriceBase_RO_ComponentTypeHandle;
        private ComponentTypeHandle<ConstructionWorkCollector> __Components_RawComponents_ConstructionWorkCollector_RO_ComponentTypeHandle;
        private ComponentTypeHandle<BuildingBase> __Components_BuildingBase_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Health> __Components_Health_RO_ComponentTypeHandle;
        private ComponentTypeHandle<HealthBase> __Components_HealthBase_RO_ComponentTypeHandle;
        private ComponentTypeHandle<GlobalRepairSingleton> __Components_SingletonComponents_GlobalRepairSingleton_RO_ComponentTypeHandle;
        /// <summary>
        /// Builds the per-job queries and caches the read-only type handles during system creation,
        /// so each update only has to refresh them.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // Matches every entity with a ConstructionQueueBuffer, read-write, so the queue-up job
            // can reorder the buffers in place.
            Construction_BuildingQueueUpCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadWrite<ConstructionQueueBuffer>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default
            });
            // Selected upgrading buildings that still carry their work collector, excluding
            // CurrentBuildingForConstruction and buildings marked for destruction.
            Construction_HandleCancelUpgradeCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<NextLevelBase>(), ComponentType.ReadOnly<PriceBase>(), ComponentType.ReadOnly<ConstructionWorkCollector>(), ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<InUpgrade>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>()},
                Options = EntityQueryOptions.Default
            });
            // Selected priced buildings not already marked for destruction, so a repeated command
            // does not add a second request.
            Construction_HandleDestroyCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<PriceBase>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>()},
                Options = EntityQueryOptions.Default
            });
            // Selected damageable buildings with a price, with traps excluded; construction and
            // upgrade are checked inside the job instead.
            Construction_HandleAutoRepairCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<HealthBase>(), ComponentType.ReadOnly<PriceBase>(), ComponentType.ReadOnly<Selected>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<SpikeTrapBase>()},
                Options = EntityQueryOptions.Default
            });
            // Like the auto-repair query but also excluding InConstruction and InUpgrade, so
            // manual repair never touches those buildings.
            Construction_HandleRepairCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Health>(), ComponentType.ReadOnly<HealthBase>(), ComponentType.ReadOnly<PriceBase>(), ComponentType.ReadOnly<Selected>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<InUpgrade>(), ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<SpikeTrapBase>()},
                Options = EntityQueryOptions.Default
            });
            // Selected buildings that are either under construction or upgrading, excluding those
            // marked for destruction.
            Construction_HandleConstructionPauseCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Selected>()},
                Any = new ComponentType[]{ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<InUpgrade>()},
                None = new ComponentType[]{ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>()},
                Options = EntityQueryOptions.Default
            });
            Construction_HandleGlobalAutoRepairCommand_job_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<GlobalRepairSingleton>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default
            });
            // Read-only query used only to find the queue entity; writes go through the buffer
            // lookup built in OnUpdateSimulation.
            _constructionQueueBufferQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<ConstructionQueueBuffer>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default
            });
            _sessionTimeQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<CurrentSessionTimeSingleton>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default
            });
            _constructionPauseCommandQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<BuildingConstructionPauseCommand>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default
            });
            __Components_NextLevelBase_RO_ComponentTypeHandle = GetComponentTypeHandle<NextLevelBase>(true);
            __Components_PriceBase_RO_ComponentTypeHandle = GetComponentTypeHandle<PriceBase>(true);
            __Components_RawComponents_ConstructionWorkCollector_RO_ComponentTypeHandle = GetComponentTypeHandle<ConstructionWorkCollector>(true);
            __Components_BuildingBase_RO_ComponentTypeHandle = GetComponentTypeHandle<BuildingBase>(true);
            __Components_Health_RO_ComponentTypeHandle = GetComponentTypeHandle<Health>(true);
            __Components_HealthBase_RO_ComponentTypeHandle = GetComponentTypeHandle<HealthBase>(true);
            __Components_SingletonComponents_GlobalRepairSingleton_RO_ComponentTypeHandle = GetComponentTypeHandle<GlobalRepairSingleton>(true);
        }
    }
}
