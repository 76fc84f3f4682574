/*
 * Keeps the indicator panels in an entity buffer with one element per UIIndicatorType value, and
 * updates them every simulation frame unless a win/lose singleton exists. Each frame, jobs are
 * scheduled in this order, each chained through Dependency: a job ticks down timed positions and
 * hides panels that have run out of them, left clicks cycle the camera (and sometimes the
 * selection) through a panel's entries, and right clicks hide a panel. An info-property click then
 * cycles the camera through the workers of selected buildings. Last, incoming UiIndicatorRequest
 * entities are grouped by type in a multi-hash map for a parallel job. The buffer's UnsafeLists,
 * that map and the two NativeReferences holding the worker cursor are persistent allocations made
 * in OnCreateSimulation and freed in OnDestroy.
 */
using System;
using System.Runtime.CompilerServices;
using Components;
using Utility.EnumsStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Components.Commands;
using Components.Commands.SelectionCommands;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Mathematics;
using UI.HelpersStorage;
using Unity.Transforms;
using Utility;
using Dead = Components.RawComponents.Dead;
using SingletonComponents = Components.SingletonComponents;

namespace Systems.IndicatorsSystems
{
    /// <summary> Система работы с экраном. Отвечает за обработку запросов на включение/выключение экранов подсказок, изменение их значений и параметров. </summary>
    public class UIIndicatorsSystem : SystemBaseSimulation
    {
        private EntityQuery _uiIndicatorRequestsQuery;
        /// <summary>
        /// Matches info-property left-click commands; GetSingleton on this query later requires
        /// exactly one match.
        /// </summary>
        private EntityQuery _uiInfoPropertyRequestsQuery;
        /// <summary>
        /// Left-click commands on an indicator panel; each command's parameter is used as an index
        /// into the indicators buffer.
        /// </summary>
        private EntityQuery _uiIndicatorLeftCommandsQuery;
        /// <summary>
        /// Right-click commands on a panel; the parameter indexes the indicators buffer the same
        /// way as for left clicks.
        /// </summary>
        private EntityQuery _uiIndicatorRightCommandsQuery;
        /// <summary>
        /// Selected, finished buildings with worker places whose workers can be focused by an
        /// info-property click.
        /// </summary>
        private EntityQuery _infoPropertyWorkersQuery;

        /// <summary>
        /// Requests grouped by indicator type (key is the type cast to short). It is cleared and
        /// refilled in each frame that has requests, then handed to ProcessUiIndicatorsJob.
        /// </summary>
        private NativeParallelMultiHashMap<short, UiIndicatorRequest> _processedSet;

        /// <summary>
        /// Incremented once per element added when the buffer is created; passed to
        /// ProcessUiIndicatorsJob.ScheduleParallel.
        /// </summary>
        private int _uiIndicatorTypesCount;

        /// <summary>
        /// Next worker-place index to examine for the building in _lastClickedInfoPropertyEntity.
        /// It survives between frames, so repeated clicks walk through that building's workers.
        /// </summary>
        NativeReference<int> _lastClickedInfoPropertyIndex;
        /// <summary>
        /// Building whose workers are being cycled; changing to a different building resets the
        /// index above to 0.
        /// </summary>
        NativeReference<Entity> _lastClickedInfoPropertyEntity;

        protected override void OnCreateSimulation()
        {
            // The system updates only while both of these singletons exist.
            RequireSingletonForUpdate<SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<SingletonComponents.CurrentSettingsSingleton>();

            // Every later step looks up the buffer singleton, so it is created before the first
            // update.
            InitializeUIIndicatorsBuffer();

            // Starts with capacity 100; UI_Indicator_Clear_HashSet_Job raises the capacity when a
            // frame brings more requests than that.
            _processedSet = new NativeParallelMultiHashMap<short, UiIndicatorRequest>(100, Allocator.Persistent);

            _uiInfoPropertyRequestsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<ClickUIInfoPropertyLeftCommand>(),
                    ComponentType.ReadOnly<CommandParameterData>(),
                }
            });

            _uiIndicatorLeftCommandsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<CommandParameterData>(),
                    ComponentType.ReadOnly<ClickUIIndicatorLeftCommand>(),
                }
            });

            _uiIndicatorRightCommandsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<CommandParameterData>(),
                    ComponentType.ReadOnly<ClickUIIndicatorRightCommand>(),
                }
            });

            // The None list keeps out buildings still being placed or already on their way to
            // destruction.
            _infoPropertyWorkersQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<WorkerPlace>(),
                    ComponentType.ReadOnly<IndicatorReference>(),
                    ComponentType.ReadOnly<BuildingBase>(),
                    ComponentType.ReadOnly<WorkersEmployment>(),
                    ComponentType.ReadOnly<Selected>(),
                },
                // Чтобы была возможность кликнуть на уже построенные.
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                }
            });

            _uiIndicatorRequestsQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<UiIndicatorRequest>(),
                }
            });

            // The cursor lives in NativeReferences so jobs can read and write it and the value
            // survives between frames. It starts cleared: index 0 and Entity.Null.
            _lastClickedInfoPropertyIndex = new NativeReference<int>(Allocator.Persistent);
            _lastClickedInfoPropertyEntity = new NativeReference<Entity>(Allocator.Persistent);
        }

        protected override void OnDestroy()
        {
            // The UnsafeLists inside the buffer elements are not freed along with the entity, so
            // they are released explicitly here.
            DisposeUIIndicatorsBuffer();

            if (_processedSet.IsCreated) _processedSet.Dispose();
            if (_lastClickedInfoPropertyIndex.IsCreated) _lastClickedInfoPropertyIndex.Dispose();
            if (_lastClickedInfoPropertyEntity.IsCreated) _lastClickedInfoPropertyEntity.Dispose();
        }

        protected override void OnUpdateSimulation()
        {
            // While a win/lose singleton exists, nothing is scheduled and the indicators keep
            // their last state.
            if (HandleWinLoseCleanup()) return;

            // The storage is passed into jobs that flag the Indicators game-state task when panel
            // data change.
            var archetypeStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            var changeBuffer = ChangeCommandBuffer;
            // The parallel writer is used only by ProcessUiIndicatorsJob, which runs across
            // indicator types.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();

            // Each helper assigns Dependency, so the jobs run in call order and each later step
            // sees the buffer as the earlier steps left it.
            ProcessIndicatorsCooldown(archetypeStorage, changeBuffer);

            HandleUIIndicatorsCommands(archetypeStorage, changeBuffer);
            HandleUIIndicatorsInfoPropertiesCommands(archetypeStorage, changeBuffer);

            // Runs last, after cooldowns and clicks have been applied for this frame.
            HandleUIIndicatorsRequests(archetypeStorage, changeBufferParallel);
        }

        /// <summary>
        /// Adds one element per value that Enum.GetValues returns, in that order, so a command
        /// parameter N addresses the N-th value. UnderAttack elements hold positions with matching
        /// cooldowns; all other types hold entity references.
        /// </summary>
        private void InitializeUIIndicatorsBuffer()
        {
            if (HasSingleton<UiIndicatorsBufferSingleton>())
                return;
            _uiIndicatorTypesCount = 0;

            var indicatorsBufferEntity = EntityManager.CreateEntity(typeof(UiIndicatorsBufferSingleton));
            // Passing false requests write access to the buffer.
            var dynamicBuffer = EntityManager.GetBuffer<UiIndicatorsBufferSingleton>(indicatorsBufferEntity, false);

            foreach (UIIndicatorType uiIndicatorType in Enum.GetValues(typeof(UIIndicatorType)))
            {
                _uiIndicatorTypesCount++;
                var indicatorBuffer = new UiIndicatorsBufferSingleton()
                {
                    visible = false,
                    globalAdditionalData = 0,
                    lastClickedIndex = 0,
                    uiIndicatorType = uiIndicatorType
                };
                // The UnderAttack position and cooldown lists are kept index-aligned by
                // process_indicators_cooldown_Job, which removes from both at the same index.
                if (uiIndicatorType == UIIndicatorType.UnderAttack)
                {
                    // The initial capacity of 1 is only a starting size; UnsafeList grows as
                    // entries are added.
                    indicatorBuffer.positions = new UnsafeList<float2>(1, Allocator.Persistent);
                    indicatorBuffer.cooldowns = new UnsafeList<float>(1, Allocator.Persistent);
                }
                else
                    indicatorBuffer.references = new UnsafeList<Entity>(1, Allocator.Persistent);

                dynamicBuffer.Add(indicatorBuffer);
            }
        }

        /// <summary>
        /// Frees every list held by the buffer elements, then destroys the singleton entity.
        /// </summary>
        private void DisposeUIIndicatorsBuffer()
        {
            if (!HasSingleton<UiIndicatorsBufferSingleton>())
                return;
            _uiIndicatorTypesCount = 0;
            var uiIndicatorsData = GetBuffer<UiIndicatorsBufferSingleton>(GetSingletonEntity<UiIndicatorsBufferSingleton>(), false);

            for (int i = 0; i < uiIndicatorsData.Length; i++)
            {
                // The copy points at the same list memory, so disposing through it frees the
                // buffer's allocation.
                var uiIndicatorData = uiIndicatorsData[i];

                if (uiIndicatorData.references.IsCreated)
                    uiIndicatorData.references.Dispose();

                if (uiIndicatorData.cooldowns.IsCreated)
                    uiIndicatorData.cooldowns.Dispose();

                if (uiIndicatorData.positions.IsCreated)
                    uiIndicatorData.positions.Dispose();
            }

            // The entity is destroyed only after its lists are disposed; destroying it first would
            // leave those allocations unreachable.
            EntityManager.DestroyEntity(GetSingletonEntity<UiIndicatorsBufferSingleton>());
        }

        /// <summary> Обрабатывает экраны с таймерами. Уменьшает таймеры, удаляет истёкшие и выключает экран, если таймеров не осталось. </summary>
        private void ProcessIndicatorsCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer)
        {
            if (!HasSingleton<UiIndicatorsBufferSingleton>()) return;

            // Unscaled frame time keeps the timers independent of the game's time scale, but they
            // freeze while the session's timeSpeed is 0. For example, at timeSpeed 2 a 0.016 s
            // frame still subtracts 0.016.
            var deltaTime = GetSingleton<SingletonComponents.CurrentSessionTimeSingleton>().timeSpeed == 0 ? 0f : UnityEngine.Time.unscaledDeltaTime;

            var uiIndicatorsBufferEntity = GetSingletonEntity<UiIndicatorsBufferSingleton>();
            // The lookup is writable because the job edits elements in place.
            var uiIndicatorsBufferDataWrite = GetBufferFromEntity<UiIndicatorsBufferSingleton>(false);


            process_indicators_cooldown_Execute(gameStateArchetypesStorage, changeBuffer, deltaTime, uiIndicatorsBufferEntity, uiIndicatorsBufferDataWrite);
        }



        /// <summary> Проверяет наличие синглтона победы-поражения. </summary>
        /// <returns> Возвращает true - если синглтон победы-поражения существует. </returns>
        private bool HandleWinLoseCleanup()
        {
            // This only tests for the singleton; nothing is removed here.
            var winLoseExist = HasSingleton<SingletonComponents.WinLoseSingleton>();

            if (winLoseExist)
                return true;
            return false;
        }

        /// <summary> Обрабатывает команды нажатия на экраны подсказок. При выборе экрана - происходит перемещение камеры. </summary>
        private void HandleUIIndicatorsCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer)
        {
            // A single writable lookup is shared by both click jobs; because they are chained,
            // they never touch the buffer at the same time.
            var uiIndicatorsBufferDataRW = GetBufferFromEntity<UiIndicatorsBufferSingleton>(false);
            var uiIndicatorsBufferEntity = GetSingletonEntity<UiIndicatorsBufferSingleton>();

            // Left clicks are handled before right clicks, so in a frame with both, a panel is
            // cycled first and then hidden.
            handle_UI_indicators_left_commands_Execute(changeBuffer, uiIndicatorsBufferDataRW, uiIndicatorsBufferEntity);
            handle_UI_indicators_right_commands_Execute(gameStateArchetypesStorage, changeBuffer, uiIndicatorsBufferDataRW, uiIndicatorsBufferEntity);
        }

        /// <summary> Обрабатывает команды переключения экранов подсказок. При выборе экрана - происходит перемещение камеры. </summary>
        private void HandleUIIndicatorsInfoPropertiesCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer)
        {
            // No job is scheduled when there is no info-property click.
            if (_uiInfoPropertyRequestsQuery.CalculateEntityCountWithoutFiltering() <= 0) return;

            // GetSingleton here needs exactly one matching command; its parameter is read as an
            // IndicatorType.
            var clickedIndicatorType = (IndicatorType) _uiInfoPropertyRequestsQuery.GetSingleton<CommandParameterData>().parameter;
            var translationData = GetComponentDataFromEntity<Translation>(true);
            var indicatorViewTypeData = GetComponentDataFromEntity<IndicatorViewType>(true);
            var linkedEntityGroupBuffer = GetBufferFromEntity<LinkedEntityGroup>(true);
            var indicatorPoolBuffer = GetBufferFromEntity<IndicatorPool>(true);

            // Copies of a NativeReference share its storage, so what the job writes is what the
            // next click reads.
            var lastClickedInfoPropertyEntity = _lastClickedInfoPropertyEntity;
            var lastClickedInfoPropertyIndex = _lastClickedInfoPropertyIndex;

            // Only NoPath has a handler; any other clicked type schedules nothing.
            switch (clickedIndicatorType)
            {
                case (IndicatorType.NoPath):
                focus_info_property_worker_Execute(changeBuffer, clickedIndicatorType, translationData, indicatorViewTypeData, linkedEntityGroupBuffer, indicatorPoolBuffer, lastClickedInfoPropertyEntity, lastClickedInfoPropertyIndex);
                break;
            }
        }

        private void HandleUIIndicatorsRequests(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer.ParallelWriter changeCommandBufferParallel)
        {
            // The unfiltered count is taken on the main thread and sizes the map before any job
            // writes to it.
            var requestsCount = _uiIndicatorRequestsQuery.CalculateEntityCountWithoutFiltering();
            if (requestsCount <= 0) return;

            var processedSet = _processedSet;
            var processedSetParallel = _processedSet.AsParallelWriter();
            var parallelDestroyBuffer = DestroyCommandBuffer.AsParallelWriter();

            // Scheduled as a job chained on Dependency, so the clear happens after earlier jobs
            // that use the map and before the parallel adds. Capacity must hold every request
            // because a parallel writer cannot grow the map; for example, 150 requests against
            // capacity 100 raise it to 150.
            UI_Indicator_Clear_HashSet_Execute(requestsCount, processedSet);

            // Each request is copied into the map and its entity is queued for destruction, so a
            // request is consumed only once.
            UI_Indicator_Request_Pre_Process_Execute(processedSetParallel, parallelDestroyBuffer);

            // ProcessUiIndicatorsJob receives the number of indicator types and the filled map,
            // and its handle becomes the new Dependency.
            Dependency = ProcessUiIndicatorsJob.ScheduleParallel(this, _uiIndicatorTypesCount, processedSet, changeCommandBufferParallel, gameStateArchetypesStorage, Dependency);
        }

        /// <summary>
        /// Uses single-threaded Schedule because the job writes the shared buffer and a
        /// non-parallel command buffer.
        /// </summary>
        private void handle_UI_indicators_left_commands_Execute(EntityCommandBuffer changeBuffer, BufferFromEntity<UiIndicatorsBufferSingleton> uiIndicatorsBufferDataRW, Entity uiIndicatorsBufferEntity)
        {
            var job = new handle_UI_indicators_left_commands_Job()
            {
                changeBuffer = changeBuffer,
                uiIndicatorsBufferDataRW = uiIndicatorsBufferDataRW,
                uiIndicatorsBufferEntity = uiIndicatorsBufferEntity,
                commandTypeHandle = GetComponentTypeHandle<CommandParameterData>(true),
                translationData = GetComponentDataFromEntity<Translation>(true),
                buildingBaseData = GetComponentDataFromEntity<BuildingBase>(true),
                unitBaseData = GetComponentDataFromEntity<UnitBase>(true),
                selectableData = GetComponentDataFromEntity<Selectable>(true),
                deadData = GetComponentDataFromEntity<Dead>(true),
                delayedDestroyData = GetComponentDataFromEntity<DelayedDestroy>(true),
                buildingDestroyRequestData = GetComponentDataFromEntity<BuildingDestroyRequest>(true)
            };
            Dependency = job.Schedule(_uiIndicatorLeftCommandsQuery, Dependency);
        }

        /// <summary>
        /// Uses single-threaded Schedule for the same reason as the left-click job: it writes the
        /// buffer and a plain command buffer.
        /// </summary>
        private void handle_UI_indicators_right_commands_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, BufferFromEntity<UiIndicatorsBufferSingleton> uiIndicatorsBufferDataRW, Entity uiIndicatorsBufferEntity)
        {
            var job = new handle_UI_indicators_right_commands_Job()
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                changeBuffer = changeBuffer,
                uiIndicatorsBufferDataRW = uiIndicatorsBufferDataRW,
                uiIndicatorsBufferEntity = uiIndicatorsBufferEntity,
                entityTypeHandle = GetEntityTypeHandle(),
                commandTypeHandle = GetComponentTypeHandle<CommandParameterData>(true)
            };
            Dependency = job.Schedule(_uiIndicatorRightCommandsQuery, Dependency);
        }

        /// <summary>
        /// Iterates the selected-building query on one thread, because the NativeReference cursor
        /// is shared by every building the job visits.
        /// </summary>
        private void focus_info_property_worker_Execute(EntityCommandBuffer changeBuffer, IndicatorType clickedUIIndicatorPropertyType, ComponentDataFromEntity<Translation> translationData, ComponentDataFromEntity<IndicatorViewType> indicatorViewTypeData, BufferFromEntity<LinkedEntityGroup> linkedEntityGroupBuffer, BufferFromEntity<IndicatorPool> indicatorPoolBuffer, NativeReference<Entity> lastClickedInfoPropertyEntity, NativeReference<int> lastClickedInfoPropertyIndex)
        {
            var job = new focus_info_property_worker_Job()
            {
                changeBuffer = changeBuffer,
                clickedUIIndicatorPropertyType = clickedUIIndicatorPropertyType,
                translationData = translationData,
                indicatorViewTypeData = indicatorViewTypeData,
                linkedEntityGroupBuffer = linkedEntityGroupBuffer,
                indicatorPoolBuffer = indicatorPoolBuffer,
                lastClickedInfoPropertyEntity = lastClickedInfoPropertyEntity,
                lastClickedInfoPropertyIndex = lastClickedInfoPropertyIndex,
                entityTypeHandle = GetEntityTypeHandle(),
                workerPlacesTypeHandle = GetBufferTypeHandle<WorkerPlace>(true),
                indicatorReferenceTypeHandle = GetComponentTypeHandle<IndicatorReference>(true),
                indicatorReferenceData = GetComponentDataFromEntity<IndicatorReference>(true),
                workerTranslationData = GetComponentDataFromEntity<Translation>(true),
                deadInProgressData = GetComponentDataFromEntity<DeadInProgress>(true),
                delayedDestroyData = GetComponentDataFromEntity<DelayedDestroy>(true),
                unemployedData = GetComponentDataFromEntity<Unemployed>(true),
                deadData = GetComponentDataFromEntity<Dead>(true)
            };
            Dependency = job.Schedule(_infoPropertyWorkersQuery, Dependency);
        }

        /// <summary>
        /// Scheduled in parallel; all writes go through parallel writers, with the entity index
        /// used as the destroy sort key.
        /// </summary>
        private void UI_Indicator_Request_Pre_Process_Execute(NativeParallelMultiHashMap<short, UiIndicatorRequest>.ParallelWriter processedSetParallel, EntityCommandBuffer.ParallelWriter parallelDestroyBuffer)
        {
            var job = new UI_Indicator_Request_Pre_Process_Job()
            {
                processedSetParallel = processedSetParallel,
                parallelDestroyBuffer = parallelDestroyBuffer,
                entityTypeHandle = GetEntityTypeHandle(),
                uiIndicatorRequestTypeHandle = GetComponentTypeHandle<UiIndicatorRequest>(true)
            };
            Dependency = job.ScheduleParallel(_uiIndicatorRequestsQuery, Dependency);
        }

        /// <summary>
        /// Runs as a single IJob because it walks and shrinks the whole buffer.
        /// </summary>
        private void process_indicators_cooldown_Execute(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, float deltaTime, Entity indicatorsBufferEntity, BufferFromEntity<UiIndicatorsBufferSingleton> indicatorsBufferDataRW)
        {
            var job = new process_indicators_cooldown_Job()
            {
                gameStateArchetypesStorage = gameStateArchetypesStorage,
                changeBuffer = changeBuffer,
                deltaTime = deltaTime,
                indicatorsBufferEntity = indicatorsBufferEntity,
                indicatorsBufferDataRW = indicatorsBufferDataRW
            };
            Dependency = job.Schedule(Dependency);
        }

        /// <summary>
        /// Runs as a job so the reset is ordered after earlier jobs in the Dependency chain instead
        /// of happening on the main thread.
        /// </summary>
        private void UI_Indicator_Clear_HashSet_Execute(int requestsCount, NativeParallelMultiHashMap<short, UiIndicatorRequest> processedSet)
        {
            var job = new UI_Indicator_Clear_HashSet_Job()
            {
                requestsCount = requestsCount,
                processedSet = processedSet
            };
            Dependency = job.Schedule(Dependency);
        }

#region Lambdas

        /// <summary>
        /// Focuses the next entry of the clicked panel: it may select the target, moves the camera
        /// to it and advances the panel's cycling index.
        /// </summary>
        [BurstCompile]
        internal struct handle_UI_indicators_left_commands_Job : IJobEntityBatch
        {
            public EntityCommandBuffer changeBuffer;
            public BufferFromEntity<UiIndicatorsBufferSingleton> uiIndicatorsBufferDataRW;
            public Entity uiIndicatorsBufferEntity;
            [ReadOnly]
            public ComponentDataFromEntity<Translation> translationData;
            [ReadOnly]
            public ComponentDataFromEntity<BuildingBase> buildingBaseData;
            [ReadOnly]
            public ComponentDataFromEntity<UnitBase> unitBaseData;
            [ReadOnly]
            public ComponentDataFromEntity<Selectable> selectableData;
            [ReadOnly]
            public ComponentDataFromEntity<Dead> deadData;
            [ReadOnly]
            public ComponentDataFromEntity<DelayedDestroy> delayedDestroyData;
            [ReadOnly]
            public ComponentDataFromEntity<BuildingDestroyRequest> buildingDestroyRequestData;

            [ReadOnly]
            public ComponentTypeHandle<CommandParameterData> commandTypeHandle;

            public void Execute(ArchetypeChunk chunk, int index)
            {
                var commandArray = chunk.GetNativeArray(commandTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    ProcessCommand(commandArray[i]);
                }
            }

            /// <summary>
            /// Cycling example with 3 references: clicks use indices 0, 1, 2. The fourth click
            /// finds 3 ≥ 3, wraps to 0 and ends at 1. The element is a copy, so it is written back
            /// at the end.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void ProcessCommand([NoAlias] in CommandParameterData command)
            {
                int parameter = command.parameter;
                var indicators = uiIndicatorsBufferDataRW[uiIndicatorsBufferEntity];
                // The parameter is used directly as the element index, in Enum.GetValues order.
                var indicator = indicators[parameter];

                // When InnerEventsCount reports zero, no camera command is issued and
                // lastClickedIndex stays as it was.
                if (indicator.InnerEventsCount() == 0)
                    return;

                // Wraps the index to 0 once it reaches the length of the list this kind of panel
                // uses. This also covers a list that shrank since the last click.
                if ((indicator.IsReferencedIndicator && indicator.references.IsCreated && indicator.lastClickedIndex >= indicator.references.Length) ||
                    (!indicator.IsReferencedIndicator && indicator.positions.IsCreated && indicator.lastClickedIndex >= indicator.positions.Length))
                    indicator.lastClickedIndex = 0;


                // Находим цель
                if (indicator.references.IsCreated && indicator.IsReferencedIndicator)
                {
                    // Reference panels read the entity at the cycling index; position panels read
                    // a stored point instead.
                    Entity target = indicator.references[indicator.lastClickedIndex];

                    // A target without Translation gets neither selection nor a camera move, but
                    // the index still advances.
                    if (translationData.HasComponent(target))
                    {
                        // Выделяем здание у игрока
                        if ((buildingBaseData.HasComponent(target) || (indicator.uiIndicatorType == UIIndicatorType.UndeadSpreader && unitBaseData.HasComponent(target)))
                            && selectableData.HasComponent(target)
                            && !deadData.HasComponent(target)
                            && !delayedDestroyData.HasComponent(target)
                            && !buildingDestroyRequestData.HasComponent(target))
                        {
                            // Selection is issued through its own command entity; the camera move
                            // below happens whether or not the target qualified for selection.
                            // Units qualify only for UndeadSpreader.
                            changeBuffer.AddComponent(changeBuffer.CreateEntity(), new SelectFromOtherSystemCommand(target));
                        }

                        // Коммандим камере переместиться туда
                        changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                            new CameraInstantMoveToPositionCommandData()
                                {position = translationData[target].Value.xz.ToF3()});
                    }
                }
                else if (indicator.positions.IsCreated)
                {
                    // Коммандим камере переместиться туда
                    changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                        new CameraInstantMoveToPositionCommandData()
                            {position = indicator.positions[indicator.lastClickedIndex].ToF3()});
                }

                // Advancing after every click makes consecutive clicks visit successive entries;
                // the wrap check above brings the index back into range.
                indicator.lastClickedIndex++;
                // Увеличиваем индекс нажатого экрана

                indicators[parameter] = indicator;
            }

        }





        /// <summary>
        /// Right click: hides the addressed panel and flags the Indicators game-state task. The
        /// panel's entries and cycling index are left unchanged.
        /// </summary>
        [BurstCompile]
        internal struct handle_UI_indicators_right_commands_Job : IJobEntityBatchWithIndex
        {
            [ReadOnly]
            public GameStateArchetypesStorage gameStateArchetypesStorage;

            public EntityCommandBuffer changeBuffer;
            public BufferFromEntity<UiIndicatorsBufferSingleton> uiIndicatorsBufferDataRW;
            public Entity uiIndicatorsBufferEntity;

            [ReadOnly]
            public EntityTypeHandle entityTypeHandle;

            [ReadOnly]
            public ComponentTypeHandle<CommandParameterData> commandTypeHandle;

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArray = chunk.GetNativeArray(entityTypeHandle);
                var commandArray = chunk.GetNativeArray(commandTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    var entity = entityArray[i];
                    ProcessCommand(entity, entityInQueryIndex, commandArray[i]);
                }

            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void ProcessCommand(Entity e, int entityInQueryIndex, [NoAlias] in CommandParameterData command)
            {
                var indicators = uiIndicatorsBufferDataRW[uiIndicatorsBufferEntity];
                var indicator = indicators[command.parameter];
                // Only visibility changes here; the lists and lastClickedIndex stay as they were.
                indicator.visible = false;
                indicators[command.parameter] = indicator;

                // The task is flagged once for every right-click command processed.
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Indicators);
            }
        }






        /// <summary>
        /// Info-property click: for each selected building that shows the clicked indicator, the
        /// camera moves to the next eligible worker, and the cursor is advanced past that worker.
        /// </summary>
        [BurstCompile]
        internal struct focus_info_property_worker_Job : IJobEntityBatch
        {
            public EntityCommandBuffer changeBuffer;
            public IndicatorType clickedUIIndicatorPropertyType;
            [ReadOnly]
            public ComponentDataFromEntity<Translation> translationData;
            [ReadOnly]
            public ComponentDataFromEntity<IndicatorViewType> indicatorViewTypeData;
            [ReadOnly]
            public BufferFromEntity<LinkedEntityGroup> linkedEntityGroupBuffer;
            [ReadOnly]
            public BufferFromEntity<IndicatorPool> indicatorPoolBuffer;

            public NativeReference<Entity> lastClickedInfoPropertyEntity;
            public NativeReference<int> lastClickedInfoPropertyIndex;

            [ReadOnly]
            public EntityTypeHandle entityTypeHandle;

            public BufferTypeHandle<WorkerPlace> workerPlacesTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<IndicatorReference> indicatorReferenceTypeHandle;

            [ReadOnly] public ComponentDataFromEntity<IndicatorReference> indicatorReferenceData;
            [ReadOnly] public ComponentDataFromEntity<Translation> workerTranslationData;
            [ReadOnly] public ComponentDataFromEntity<DeadInProgress> deadInProgressData;
            [ReadOnly] public ComponentDataFromEntity<DelayedDestroy> delayedDestroyData;
            [ReadOnly] public ComponentDataFromEntity<Unemployed> unemployedData;
            [ReadOnly] public ComponentDataFromEntity<Dead> deadData;

            public void Execute(ArchetypeChunk chunk, int index)
            {
                var entityArray = chunk.GetNativeArray(entityTypeHandle);
                var bufferAccessor_WorkerPlaces = chunk.GetBufferAccessor(workerPlacesTypeHandle);
                var indicatorReferenceDataArray =
                    chunk.GetNativeArray(indicatorReferenceTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    var workerPlaces = bufferAccessor_WorkerPlaces[i];
                    var entity = entityArray[i];
                    ProcessBuilding(entity, workerPlaces, indicatorReferenceDataArray[i]);
                }

            }

            /// <summary>
            /// Example with workers [A dead, B, C] and cursor 0. A is skipped (cursor 1); B is
            /// focused (cursor 2). The next click focuses C (cursor 3), and the click after that
            /// finds 3 ≥ 3, resets to 0 and starts again.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void ProcessBuilding(Entity e, DynamicBuffer<WorkerPlace> workerPlaces, [NoAlias] in IndicatorReference indicatorReference)
            {
                // Buildings that don't show the clicked indicator are skipped without touching the
                // cursor.
                if (!IndicatorsUtility.HasIndicatorBuilding(clickedUIIndicatorPropertyType, indicatorReference, linkedEntityGroupBuffer, indicatorViewTypeData))
                    return;

                // The cursor restarts when a different building is processed or when the previous
                // pass went past the last worker place.
                if (lastClickedInfoPropertyEntity.Value != e || lastClickedInfoPropertyIndex.Value >= workerPlaces.Length)
                {
                    lastClickedInfoPropertyEntity.Value = e;
                    lastClickedInfoPropertyIndex.Value = 0;
                }

                // The scan starts at the cursor; each ineligible worker is skipped by advancing
                // the cursor, so it is not rechecked on the next click.
                for (int i = lastClickedInfoPropertyIndex.Value; i < workerPlaces.Length; i++)
                {
                    var wp = workerPlaces[i];

                    // A worker qualifies only if it carries the clicked unit indicator, has a
                    // position, and is not dying, delayed-destroyed, unemployed or dead.
                    if (!indicatorReferenceData.HasComponent(wp.Worker) ||
                        !IndicatorsUtility.HasIndicatorUnit(clickedUIIndicatorPropertyType, indicatorReferenceData[wp.Worker], indicatorPoolBuffer) ||
                        !workerTranslationData.HasComponent(wp.Worker) ||
                        deadInProgressData.HasComponent(wp.Worker) ||
                        delayedDestroyData.HasComponent(wp.Worker) ||
                        unemployedData.HasComponent(wp.Worker) ||
                        deadData.HasComponent(wp.Worker))
                    {
                        lastClickedInfoPropertyIndex.Value++;
                        continue;
                    }

                    // The cursor moves past the focused worker first, so the next click starts at
                    // the following place.
                    lastClickedInfoPropertyIndex.Value++;
                    // Коммандим камере переместиться туда
                    changeBuffer.AddComponent(changeBuffer.CreateEntity(), new CameraInstantMoveToPositionCommandData()
                    {
                        position = translationData[wp.Worker].Value
                    });

                    // At most one camera command per building per click.
                    break;
                }
            }
        }

        /// <summary>
        /// Moves each UiIndicatorRequest into the shared multi-hash map keyed by its indicator type
        /// and queues its entity for destruction.
        /// </summary>
        [BurstCompile]
        internal struct UI_Indicator_Request_Pre_Process_Job : IJobEntityBatchWithIndex
        {
            public NativeParallelMultiHashMap<short, UiIndicatorRequest>.ParallelWriter processedSetParallel;
            public EntityCommandBuffer.ParallelWriter parallelDestroyBuffer;

            [ReadOnly]
            public EntityTypeHandle entityTypeHandle;
            [ReadOnly]
            public ComponentTypeHandle<UiIndicatorRequest> uiIndicatorRequestTypeHandle;

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var entityArray = chunk.GetNativeArray(entityTypeHandle);
                var uiIndicatorRequestDataArray = chunk.GetNativeArray(uiIndicatorRequestTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    int entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    var entity = entityArray[i];
                    ProcessRequest(entity, entityInQueryIndex, uiIndicatorRequestDataArray[i]);
                }

            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void ProcessRequest(Entity e, int entityInQueryIndex, [NoAlias] in UiIndicatorRequest uiIndicatorRequestData)
            {
                // A multi-hash map keeps every request for the same type, not just the last one.
                processedSetParallel.Add((short) uiIndicatorRequestData.uiIndicatorType, uiIndicatorRequestData);

                // Using the entity-in-query index as the sort key keeps destroy playback order
                // deterministic across worker threads.
                parallelDestroyBuffer.DestroyEntity(entityInQueryIndex, e);
            }
        }




        /// <summary>
        /// Ticks every element that has cooldowns, drops expired positions, hides panels left empty
        /// and flags the Indicators task once if anything expired.
        /// </summary>
        [BurstCompile]
        private struct process_indicators_cooldown_Job : IJob
        {
            public GameStateArchetypesStorage gameStateArchetypesStorage;
            public EntityCommandBuffer changeBuffer;
            public float deltaTime;
            public Entity indicatorsBufferEntity;
            public BufferFromEntity<UiIndicatorsBufferSingleton> indicatorsBufferDataRW;

            public void Execute()
            {
                bool wasChanged = false;

                var dynamicBuffer = indicatorsBufferDataRW[indicatorsBufferEntity];
                for (int i = 0; i < dynamicBuffer.Length; i++)
                {
                    var indicatorsBufferSingleton = dynamicBuffer[i];
                    // Elements without a cooldown list (every type but UnderAttack) or with an
                    // empty list are skipped, and their visibility is not touched.
                    if (!indicatorsBufferSingleton.cooldowns.IsCreated || indicatorsBufferSingleton.cooldowns.Length == 0)
                        continue;

                    for (int j = 0; j < indicatorsBufferSingleton.cooldowns.Length; j++)
                    {
                        indicatorsBufferSingleton.cooldowns[j] -= deltaTime;

                        // An entry expires once its timer reaches zero or below.
                        if (!(indicatorsBufferSingleton.cooldowns[j] <= 0f)) continue;

                        // Removing at the same index from both lists keeps each position paired
                        // with its timer.
                        indicatorsBufferSingleton.cooldowns.RemoveAt(j);
                        indicatorsBufferSingleton.positions.RemoveAt(j);
                        wasChanged = true;

                        // Stepping back revisits the index now holding the next element. For
                        // example, cooldowns [0.1, 0.5] with delta 0.2: the first becomes -0.1 and
                        // is removed, j returns to 0, and the remaining 0.5 becomes 0.3 and is
                        // kept.
                        j--;
                    }

                    // Hides the panel when its last timer expired this frame.
                    if (indicatorsBufferSingleton.cooldowns.Length == 0)
                        indicatorsBufferSingleton.visible = false;

                    // The element is a copy whose list structs carry the updated lengths, so it
                    // must be written back.
                    dynamicBuffer[i] = indicatorsBufferSingleton;
                }

                // The Indicators task is flagged at most once per run, however many entries
                // expired.
                if (wasChanged)
                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Indicators);
            }
        }

        /// <summary>
        /// Empties the request map and grows its capacity to at least the frame's request count
        /// before the parallel adds.
        /// </summary>
        [BurstCompile]
        private struct UI_Indicator_Clear_HashSet_Job : IJob
        {
            public int requestsCount;
            public NativeParallelMultiHashMap<short, UiIndicatorRequest> processedSet;

            public void Execute()
            {
                processedSet.Clear();
                if (processedSet.Capacity < requestsCount)
                    processedSet.Capacity = requestsCount;
            }
        }
#endregion

    }


}
