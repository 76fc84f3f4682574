/*
 * Runs interactive building placement each simulation frame. Each update first handles a
 * construction-select command, which tears down the old preview and sets up a new one. It then
 * ends build mode on a disaster or cancel command, updates cell maps, merge jobs and placement
 * validity for the current _modeType, and on a build command charges resources and creates the
 * constructions. _buildingObjectId, _modeType, _constructionEntity and the native flags carry this
 * state between frames. Persistent tables are allocated in OnCreateSimulation and freed in
 * OnDestroy, while map-sized section containers live only from OnStartRunning to OnStopRunning.
 */
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.ConstructionCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using ScriptableObjectDefinitions;
using Components.Structs;
using Components.SingletonComponents;
using Systems.InputSystems;
using UI;
using UI.New;
using Utility;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility.EnumsStorage;
using PlayerActionGroups = Systems.InputSystems.PlayerActionGroups;

namespace Systems.ConstructionSystems
{
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    [UpdateAfter(typeof(SectionMergeSystem))]
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Direction bits combine into a 4-bit neighbour mask from 0 to 15 that indexes
        /// SignTypeMap; for example Left|Right is 5, which maps to SectionI facing Right, and all
        /// four bits give 15, which maps to SectionX.
        /// </summary>
        private const int LeftSign = 0b0001;
        private const int TopSign = 0b0010;
        private const int RightSign = 0b0100;
        private const int BottomSign = 0b1000;

        /// <summary>
        /// -1 means no construction is selected, and OnUpdateSimulation then returns right after
        /// SwapConstruction.
        /// </summary>
        private int _buildingObjectId;
        /// <summary>
        /// Cursor cell in _space local coordinates, clamped in SwapConstruction so the footprint
        /// stays inside the non-build border.
        /// </summary>
        private int2 _currentLocalPosition;
        private int4 _currentLocalBound;
        /// <summary>
        /// Refreshed at the start of every active update and used for price warnings in trap-draw
        /// mode, separate from the tracker that is actually spent.
        /// </summary>
        private ResourcesChangeTracker _currentResources;

        /// <summary>
        /// Set after a build under the Alternative input preset; on a later frame without shift
        /// held, and with SectionIndex at 0 or below, build mode is discarded.
        /// </summary>
        private bool _hasDelayDiscardBuild;

        /// <summary>
        /// The current preview entity. In Farm mode it can be a field entity rather than
        /// _constructionFarmEntity, and ProcessCancel steps back through the farm's
        /// FarmFieldElement buffer.
        /// </summary>
        private Entity _constructionEntity;
        private Entity _constructionFarmEntity;
        private Entity _workLinkEntity;

        private ConstructionModeType _modeType;

        /// <summary>
        /// Kept in NativeReference so jobs can write the result; the build is allowed only when
        /// both this and _resourceEnough are true.
        /// </summary>
        private NativeReference<bool> _constructionIsAllowed;
        private NativeReference<bool> _resourceEnough;

        private SectionBuildData _sectionBuildData;

        private EntityArchetype _pillarArchetype;
        private EntityArchetype _scaffoldArchetype;


        /// <summary>
        /// Rotation lookup filled from Constants.Rotations, freed in OnDestroy.
        /// </summary>
        private NativeArray<quaternion> _rotationMap;

        private GameSettingsDefinition _globalSettings;

        private EntityQuery _applyConstructionQuery;
        private EntityQuery _buildConstructionQuery;
        private EntityQuery _wallMergeQuery;
        private EntityQuery _unemployedCitizensQuery;

        /// <summary>
        /// _space uses the map cell size; _globalSpace covers the same playable area with a cell
        /// size of 1.
        /// </summary>
        private UniformSpace _space, _globalSpace;
        private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
        private ConstructionDrawTrapsMode _drawTrapsMode;

        /// <summary>
        /// Static and persistent, so it outlives any single update; it is allocated in
        /// OnCreateSimulation and disposed in OnDestroy.
        /// </summary>
        public static NativeArray<SectionViewData> SignTypeMap;

        /// <summary>
        /// Positions outside the space are ignored, and the TryPush result is discarded, so a push
        /// the stack rejects leaves no trace.
        /// </summary>
        private static void AddToUpdate(NativeUniqIndexStack indexes, UniformSpace space, int2 uniformPosition)
        {
            if (!space.IsInSpace(uniformPosition))
                return;

            indexes.TryPush(space.LocalToIndex(uniformPosition));
        }

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {

            // Counts citizens free to work, excluding units, dead, exploding, training, ghost and
            // pending-destroy ones; the count is fed into every ResourcesChangeTracker.
            _unemployedCitizensQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Citizen>(),
                        ComponentType.ReadOnly<Unemployed>(),

                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Unit>(),
                        ComponentType.ReadOnly<Dead>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Exploded>(),
                        ComponentType.ReadOnly<InTraining>(),
                        ComponentType.ReadOnly<GhostCitizen>(),
                    }
                }
            });

            _applyConstructionQuery = GetEntityQuery(typeof(ApplyCreateConstruction));
            _wallMergeQuery = GetEntityQuery(typeof(WallMerge));

            // Matches preview entities that have BuildingBase plus either marker; a total farm
            // cancel destroys every match.
            _buildConstructionQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    Any = new ComponentType[]
                    {
                        ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                        ComponentType.ReadOnly<CurrentFarmFieldForConstruction>()
                    },
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<BuildingBase>()
                    }
                });

            // Archetypes for pillar and scaffold helper requests, created once here.
            _pillarArchetype = EntityManager.CreateArchetype(typeof(ConstructionHelperRequest), typeof(Pillar));
            _scaffoldArchetype =
                EntityManager.CreateArchetype(typeof(ConstructionHelperRequest), typeof(Scaffold));

            // UninitializedMemory is acceptable because all 16 entries are assigned in the
            // initializer.
            SignTypeMap = new NativeArray<SectionViewData>(16, Allocator.Persistent, NativeArrayOptions.UninitializedMemory)
            {
                [0] = new(SectionShapeType.SectionI, OrientationType.Top),
                [1] = new(SectionShapeType.SectionI, OrientationType.Right),
                [2] = new(SectionShapeType.SectionI, OrientationType.Top),
                [3] = new(SectionShapeType.SectionL, OrientationType.Right),
                [4] = new(SectionShapeType.SectionI, OrientationType.Right),
                [5] = new(SectionShapeType.SectionI, OrientationType.Right),
                [6] = new(SectionShapeType.SectionL, OrientationType.Bottom),
                [7] = new(SectionShapeType.SectionT, OrientationType.Right),
                [8] = new(SectionShapeType.SectionI, OrientationType.Top),
                [9] = new(SectionShapeType.SectionL, OrientationType.Top),
                [10] = new(SectionShapeType.SectionI, OrientationType.Top),
                [11] = new(SectionShapeType.SectionT, OrientationType.Top),
                [12] = new(SectionShapeType.SectionL, OrientationType.Left),
                [13] = new(SectionShapeType.SectionT, OrientationType.Left),
                [14] = new(SectionShapeType.SectionT, OrientationType.Bottom),
                [15] = new(SectionShapeType.SectionX, OrientationType.Top)
            };

            _rotationMap = new NativeArray<quaternion>(Constants.Rotations, Allocator.Persistent);
            _constructionIsAllowed = new NativeReference<bool>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
            _resourceEnough = new NativeReference<bool>(Allocator.Persistent, NativeArrayOptions.ClearMemory);

            // ObjectId -1 in the singleton mirrors the "nothing selected" value of
            // _buildingObjectId.
            EntityManager.CreateEntity(typeof(CurrentConstructionSingleton));
            SetSingleton(new CurrentConstructionSingleton
            {
                ObjectId = -1
            });

            _buildingObjectId = -1;

            _drawTrapsMode = new ConstructionDrawTrapsMode(this);

            // The system does not update at all until every listed singleton exists.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentConstructionSingleton>();
            RequireSingletonForUpdate<ConstructionQueueBuffer>();
            RequireSingletonForUpdate<CurrentWood>();
            RequireSingletonForUpdate<CurrentStone>();
            RequireSingletonForUpdate<CurrentIron>();
            RequireSingletonForUpdate<CurrentMoney>();
            RequireSingletonForUpdate<CurrentFood>();
            RequireSingletonForUpdate<MainCameraRoot>();
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            var globalMap =
                SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);

            var friendlyMapCache =
                GetSingleton<BuildingCacheSingleton>().Container.Space;

            // Overlay flags cover the friendly building cache's space and are published to
            // GameState every active update.
            _cellFlags = new NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter>(
                friendlyMapCache, Allocator.Persistent);

            _space = UniformSpace.Create(
                globalMap.PlayableMapRealSize,
                globalMap.PlayableMapRealSizeHalf,
                globalMap.CellSize);

            _globalSpace = UniformSpace.Create(
                globalMap.PlayableMapRealSize,
                globalMap.PlayableMapRealSizeHalf,
                1);

            // SectionIndex -1 means no section is in progress. SectionPositionMap has a fixed 1000
            // entries, and the other containers are sized to the cache or to _space.
            _sectionBuildData = new SectionBuildData
            {
                SectionIndex = -1,
                SectionItemsObjectIds = default,
                SectionPositionMap = new NativeArray<float3>(1000, Allocator.Persistent, NativeArrayOptions.ClearMemory),
                SectionItems = new NativeList<SectionItem>(friendlyMapCache.Length, Allocator.Persistent),
                SectionUniformCache = new(friendlyMapCache.Length, Allocator.Persistent),
                SectionUniformBoundLayout = new(friendlyMapCache.Length, _space, Allocator.Persistent),
                SectionItemCounter = new NativeUniformCounter(_space.Length, Allocator.Persistent),
                UpdateIndexes = new NativeUniqIndexStack(friendlyMapCache.Length, Allocator.Persistent)
            };
        }

        [ExcludeFromDocs]
        protected override void OnStopRunning()
        {
            // Section data and cell flags are freed on stop and rebuilt on the next start, since
            // their sizes depend on the current map.
            _sectionBuildData.Dispose();

            if (_cellFlags.IsCreated)
                _cellFlags.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Trap-draw helper and the persistent tables are released here, not in OnStopRunning.
            _drawTrapsMode.Dispose();

            if (SignTypeMap.IsCreated)
                SignTypeMap.Dispose();

            if (_rotationMap.IsCreated)
                _rotationMap.Dispose();

            if (_constructionIsAllowed.IsCreated)
                _constructionIsAllowed.Dispose();

            if (_resourceEnough.IsCreated)
                _resourceEnough.Dispose();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // A handled swap takes the whole frame, so no placement or build logic runs on the
            // same update.
            if (SwapConstruction())
                return;

            if (_buildingObjectId < 0)
                return;
            
            _globalSettings = GetSingleton<CurrentSettingsSingleton>().globalSettings;

            // Taken before the cancel checks so the snapshot is current even on frames that end
            // early.
            _currentResources = new ResourcesChangeTracker(this, _unemployedCitizensQuery.CalculateEntityCount());

            // Short-circuit order: when a disaster start cancels, the cancel commands are not
            // examined on that frame.
            if (ProcessDisasterStart() || ProcessCancelCommand())
            {
                CancelBuildMode();
                return;
            }

            // Only the Alternative preset uses delayed discard; the Default preset clears the flag
            // every frame.
            if (PlayerInputManager.Instance.PresetType == InputPresetType.Default)
            {
                _hasDelayDiscardBuild = false;
            }
            else if (_hasDelayDiscardBuild && !PlayerInputSystem.PlayerInputState.isShiftPress &&
                     _sectionBuildData.SectionIndex <= 0)
            {
                _hasDelayDiscardBuild = false;
                ProcessCancel(true);
                CancelBuildMode();

                var playerActions = UIInputHandler.PlayerActionContainer;
                playerActions.Add(PlayerActionGroups.PlayerActionType.SelectConstructionCategory, -1);
                return;
            }

            if (_modeType == ConstructionModeType.TrapsDraw)
            {
                _drawTrapsMode.UpdateBuildState();
            }

            // Because of ||, rotation is not processed on a frame where the move command reported
            // a change.
            var cameraMove = ProcessMoveCommand() || ProcessRotateCommand();

            // A second, temp-job tracker that is actually spent against the price and passed to
            // RunUpdateResource; every exit after this point disposes it.
            var currentResources = new NativeReference<ResourcesChangeTracker>(Allocator.TempJob)
            {
                Value = new ResourcesChangeTracker(this, _unemployedCitizensQuery.CalculateEntityCount())
            };

            var settings = GetSingleton<CurrentSettingsSingleton>();

            // Free building applies only in Sandbox missions with the freeConstructionAndTrain
            // cheat enabled, and it changes the price returned by PriceBase.Value.
            var godMode = settings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox &&
                          settings.sandboxOverride is { cheats: { freeConstructionAndTrain: true } };

            if (_modeType == ConstructionModeType.Section)
            {
                UpdateSectionItemsCells();
            }
            else if (_modeType == ConstructionModeType.TrapsDraw)
            {
                _drawTrapsMode.BuildDrawTraps();

                SetBuildingColorJob.Run(this);
            }
            else
            {
                UpdateCellMap();

                // Farm mode prices the farm entity itself, not the current field preview.
                var entity = _modeType == ConstructionModeType.Farm
                    ? _constructionFarmEntity
                    : _constructionEntity;

                var priceData =
                    EntityManager.GetComponentData<PriceBase>(entity)
                        .Value(godMode);

                // The tracker is a struct, so it is copied out, spent, and written back so the
                // spent state reaches RunUpdateResource.
                var resources = currentResources.Value;
                _resourceEnough.Value = resources.SpentCurrent(priceData);
                currentResources.Value = resources;

                switch (_modeType)
                {
                    // Merge jobs run in the order clear, update, apply before pending
                    // ApplyCreateConstruction requests are handled.
                    case ConstructionModeType.Tower:
                        ClearBuildingMergeJob.Run(this);
                        UpdateBuildingMergeJob.Run(this);
                        ApplyBuildingMergeJob.Run(this);

                        ApplyCreateConstruction();

                        break;
                    case ConstructionModeType.RestrictedPlacement:
                        UpdateRestrictedConstruction();
                        break;
                    case ConstructionModeType.PlacementCells:
                        UpdatePlacementCellsConstruction();
                        break;
                }

                SetBuildingColorJob.Run(this);
            }

            // Published to GameState together with the overlay flags for the UI to read.
            var allow = _constructionIsAllowed.Value && _resourceEnough.Value;

            GameState.ConstructionOverlayCellType = _cellFlags;
            GameState.ConstructionAllowed = allow;
            // The not-allowed indicator is suppressed in RestrictedPlacement and PlacementCells
            // modes.
            GameState.ShowNotAllowed =
                _modeType != ConstructionModeType.RestrictedPlacement &&
                _modeType != ConstructionModeType.PlacementCells;

            // Buildings and overlay state are refreshed only when the cursor or rotation changed
            // this frame.
            if (cameraMove)
            {
                GameStateUpdateTasksUtility.UpdateGameState(
                    EntityManager,
                    GameStateUpdateTaskType.Buildings);
                GameStateUpdateTasksUtility.UpdateGameState(
                    EntityManager,
                    GameStateUpdateTaskType.Overlay);
            }

            if (cameraMove && _modeType != ConstructionModeType.Section)
            {
                HideTrees(_constructionEntity);
            }
            
            
            UpdateWorkLinks(_constructionEntity);

            // Jobs are completed first because building and resource updates edit entities from
            // the main thread through the command buffer.
            if (ProcessBuildCommand(godMode))
            {
                Dependency.Complete();

                var commandBuffer = new EntityCommandBuffer(Allocator.TempJob);

                // Section mode skips RunUpdateResource here, so its cost is not charged through
                // this tracker.
                if (_modeType != ConstructionModeType.Section)
                {
                    ResourceUtility.RunUpdateResource(this, currentResources, commandBuffer);
                }

                BuildConstructions(commandBuffer);

                commandBuffer.Playback(EntityManager);

                commandBuffer.Dispose();

                SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(this);
               
                GameStateUpdateTasksUtility.UpdateGameState(
                    EntityManager,
                    GameStateUpdateTaskType.Buildings);
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Grass);
                // Tree cleanup runs right away so trees under the new constructions are handled on
                // the same frame.
                World.GetOrCreateSystem<TreeCleanupSystem>().Update();

                if (PlayerInputManager.Instance.PresetType == InputPresetType.Alternative)
                {
                    _hasDelayDiscardBuild = true;
                }

                // After a build a fresh preview is set up; sections restart facing Bottom, while
                // other modes keep the last orientation.
                if (_modeType == ConstructionModeType.Section)
                {
                    InitializeConstruction(OrientationType.Bottom);
                }
                else
                {
                    // Build mode ends if one more building of this ObjectId would pass the limit,
                    // so the next preview cannot be placed.
                    if (GameState.ObjectsDataState.BuildingLimitPlusOneReached(GetComponent<ObjectId>(_constructionEntity).value))
                    {
                        CancelBuildMode();
                        currentResources.Dispose();
                        return;
                    }

                    InitializeConstruction(GetComponent<Orientation>(_constructionEntity).value);
                }
            }
            else if (_modeType == ConstructionModeType.TrapsDraw)
            {
                // Trap drawing charges inside its own mode; this only shows price warnings against
                // the frame's resource snapshot.
                if (_drawTrapsMode.ShowResourceMessage())
                {
                    var priceData =
                        GetComponent<PriceBase>(_constructionEntity)
                            .Value(godMode);

                    UIViewManager.ShowPriceWarnings(priceData, _currentResources);
                }

                if (_drawTrapsMode.HasBuild)
                {
                    SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(this);

                    GameStateUpdateTasksUtility.UpdateGameState(
                        EntityManager,
                        GameStateUpdateTaskType.Buildings);
                    GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Grass);
                    World.GetOrCreateSystem<TreeCleanupSystem>().Update();
                }

                // Once no draw command remains, the mode falls back from TrapsDraw to plain Traps.
                if (!HasSingleton<ConstructionDrawCommand>())
                {
                    if (PlayerInputManager.Instance.PresetType == InputPresetType.Alternative)
                    {
                        _hasDelayDiscardBuild = true;
                    }

                    _modeType = ConstructionModeType.Traps;
                }
            }

            currentResources.Dispose();

            // Section previews are refreshed last, after any build has changed the section state.
            if (_modeType == ConstructionModeType.Section)
            {
                UpdateSectionBuildingView();
            }
            
        }

        /// <summary>
        /// Returns false when there is no select command or the id is unchanged. Otherwise it
        /// removes the old preview, stores the new id, and returns true, ending build mode when the
        /// id is negative or the building limit is reached.
        /// </summary>
        private bool SwapConstruction()
        {
            if (!HasSingleton<ConstructionSelectCommand>())
                return false;

            var entity = GetSingletonEntity<ConstructionSelectCommand>();
            var buildingObjectId = EntityManager.GetComponentData<CommandParameterData>(entity)
                .parameter;

            if (buildingObjectId == _buildingObjectId)
                return false;


            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Buildings);
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Overlay);


            var commandBuffer = new EntityCommandBuffer(Allocator.TempJob);

            switch (_modeType)
            {
                case ConstructionModeType.Section:
                    // Preview skins on existing walls are removed and their views shown again.
                    ConstructionSystem_LambdaJob_0_Execute(ref commandBuffer);

                    // Index 0 (not -1) keeps a section started while the counters and caches are
                    // emptied.
                    _sectionBuildData.SectionIndex = 0;
                    _sectionBuildData.SectionItemCounter.Clear();
                    _sectionBuildData.SectionUniformCache.Clear();
                    _sectionBuildData.SectionUniformBoundLayout.Clear();

                    break;
                case ConstructionModeType.Tower:
                    ClearBuildingMergeJob.Run(this, commandBuffer);

                    break;
                case ConstructionModeType.RestrictedPlacement:
                    break;
                case ConstructionModeType.PlacementCells:
                    break;
                case ConstructionModeType.Traps:
                    break;
            }

            // The old preview entities are queued for destruction after the mode-specific cleanup,
            // all in one playback.
            DestroyConstructions(commandBuffer);

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();


            _buildingObjectId = buildingObjectId;

            if (_buildingObjectId < 0)
            {
                CancelBuildMode();
                return true;
            }

            // Prefab lookup indexed by the selected object id.
            var newEntity = GetSingleton<PrefabsMapSingleton>().prefabsMap[_buildingObjectId];

            if (GameState.ObjectsDataState.BuildingLimitReached(GetComponent<ObjectId>(newEntity).value))
            {
                UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_limits"));
                CancelBuildMode();
                return true;
            }

            var playerInputPosition = _space.Clamp(PlayerInputSystem.PlayerInputState.groundPosition);
            var position = _space.WorldToLocal(
                playerInputPosition);

            var map =
                GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.mapGenerator.data.common;

            // With a 3-long, 2-wide building, size/2 is (1.5,1), giving floor (1,1) and ceil
            // (2,1); after yxwz the offset is (1,1,1,2). On a 100-cell map with a 5-cell border,
            // the cursor is then clamped between (6,6) and (94,93). Sections keep (0,0,1,1).
            var border = (float2)map.nonBuildBufferCellsSize;
            var worldDimension = (float2)map.playableMapSize;

            var offset = new float4(0, 0, 1, 1);

            if (_modeType != ConstructionModeType.Section)
            {
                var constructionComponentData = EntityManager.GetComponentData<BuildingBase>(newEntity);

                var buildingData = constructionComponentData.value.Value;
                var size = new float2(buildingData.length, buildingData.width);

                offset = new float4(
                    math.floor(size / 2),
                    math.ceil(size / 2));

                offset = offset.yxwz;
            }

            position = (int2)math.clamp(position, border + offset.xy, worldDimension - border - offset.zw);

            _currentLocalPosition = position;

            // The orientation comes from the select command entity when it has one; otherwise it
            // defaults to Bottom.
            if (HasComponent<Orientation>(entity))
                InitializeConstruction(GetComponent<Orientation>(entity).value);
            else
            {
                InitializeConstruction(OrientationType.Bottom);
            }

            // The cell map is rebuilt right away so the new preview's validity is known before the
            // next update.
            UpdateCellMap();

            return true;
        }

        /// <summary>
        /// Only the SarangaRituals disaster forces a total cancel; any other disaster, or none,
        /// returns false.
        /// </summary>
        private bool ProcessDisasterStart()
        {
            if (!HasSingleton<StartDisasterSingleton>() ||
                GetSingleton<StartDisasterSingleton>().type !=
                DisasterType.SarangaRituals)
            {
                return false;
            }

            return ProcessCancel(true);
        }

        /// <summary>
        /// When both commands are present, the total cancel wins.
        /// </summary>
        private bool ProcessCancelCommand()
        {
            var hasCancel = HasSingleton<ConstructionCancelCommand>();
            var hasTotalCancel =
                HasSingleton<ConstructionCancelTotalCommand>();

            if (!hasCancel && !hasTotalCancel)
                return false;

            return ProcessCancel(hasTotalCancel);
        }

        /// <summary>
        /// A true result tells the caller to end build mode; false keeps building with the
        /// remaining preview.
        /// </summary>
        private bool ProcessCancel(bool totalCancel)
        {
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Buildings);
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Overlay);

            if (_modeType == ConstructionModeType.Section)
            {
                if (totalCancel)
                {
                    // A total section cancel clears sections from the current index down, leaving
                    // SectionIndex at -1.
                    while (_sectionBuildData.SectionIndex >= 0)
                    {
                        ClearSection();
                        UpdateSectionItems();
                        _sectionBuildData.SectionIndex--;
                    }

                    return true;
                }


                // A single cancel removes one section; for example index 2 drops to 1 and keeps
                // the mode, while index 0 drops to -1 and ends it.
                ClearSection();
                UpdateSectionItems();
                _sectionBuildData.SectionIndex--;
                return _sectionBuildData.SectionIndex < 0;
            }

            if (_modeType == ConstructionModeType.Tower)
            {
                ClearBuildingMergeJob.Run(this);
            }
            
            // A total farm cancel destroys the current preview and every entity matched by
            // _buildConstructionQuery.
            if (_modeType == ConstructionModeType.Farm & totalCancel)
            {
                EntityManager.DestroyEntity(_constructionEntity);

                var entities = _buildConstructionQuery.ToEntityArray(Allocator.Temp);

                for (int i = 0; i < entities.Length; i++)
                {
                    EntityManager.DestroyEntity(entities[i]);
                }

                return true;
            }

            // A partial farm cancel drops the current field preview and moves back to the last
            // field in the buffer, re-snapped to the cursor. If the buffer is empty, the farm
            // entity becomes the preview again, and build mode stays on.
            if (_modeType == ConstructionModeType.Farm && _constructionEntity != _constructionFarmEntity)
            {
                EntityManager.DestroyEntity(_constructionEntity);

                var buffer = EntityManager.GetBuffer<FarmFieldElement>(_constructionFarmEntity);

                if (buffer.Length == 0)
                {
                    _constructionEntity = _constructionFarmEntity;
                    return false;
                }

                _constructionEntity = buffer[buffer.Length - 1].farmField;

                buffer.RemoveAt(buffer.Length - 1);

                var pos = _space.LocalToWorldCenter(_currentLocalPosition);
                StickToCellGrid(_constructionEntity, new float3(pos.x, 0, pos.y));

                return false;
            }
            

            // In all remaining modes, the preview is destroyed and build mode ends.
            EntityManager.DestroyEntity(_constructionEntity);

            return true;
        }
    }
}
