/*
 * Marks ground cells around spreader entities as cursed on the friendly global map, and copies the
 * per-cell curse values into a GPU buffer bound to a global shader property. When the system
 * starts in a new game, buildings and decorations that already carry a spreader curse their
 * surroundings; in a loaded game the stored map values are only uploaded. During play, a
 * CurseGroundCommand singleton turns each selected spreader unit into a building at its snapped
 * position. That building's footprint loses the Walkable flag and the job curses a radius around
 * it. A CursedGroundTrigger entity acts as the signal that the map changed, and the upload
 * consumes it.
 */
using Attributes;
using Components;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.Uniform;

namespace Systems
{
    [UpdateBefore(typeof(GameStateUpdateHandler))]
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    [UpdateAfter(typeof(ConstructionSystem))]
    [FactionSystem(ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead)]
    public partial class CurseGroundSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Resolved once; any shader that reads _CursedGroundCells sees the buffer bound to this id
        /// in OnStartRunning.
        /// </summary>
        private static readonly int CursedGroundCells = Shader.PropertyToID("_CursedGroundCells");

        /// <summary>
        /// Player-selected, living, non-enemy units that can spread curse; only these react to a
        /// CurseGroundCommand.
        /// </summary>
        private EntityQuery _selectedCurseGroundSpreaders;
        /// <summary>
        /// Placed non-enemy buildings or decorations that spread curse, excluding one still being
        /// placed for construction or already scheduled for destruction; used only to seed curse in
        /// a new game.
        /// </summary>
        private EntityQuery _initialCurseGroundSpreaders;
        /// <summary>
        /// Non-empty only after some code creates a CursedGroundTrigger entity;
        /// SendCurseGroundDataToGPU treats that as a dirty flag.
        /// </summary>
        private EntityQuery _triggerCursedGroundUpdate;
        /// <summary>
        /// Holds one float per entry of the map's CursedGroundCells; created lazily and released in
        /// OnDestroy.
        /// </summary>
        private ComputeBuffer _cursedCellsBuffer;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system updates only while a game is running and settings exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            _selectedCurseGroundSpreaders = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<CursedGroundSpreader>(), ComponentType.ReadOnly<Unity.Transforms.Translation>(), ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Selected>()},
                None = new ComponentType[]{ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Dead>()}
            });
            
            _initialCurseGroundSpreaders = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<CursedGroundSpreader>(), ComponentType.ReadOnly<Unity.Transforms.Translation>()},
                Any = new ComponentType[] { ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Decoration>()},
                None = new ComponentType[]{ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>()}
            });
            
            _triggerCursedGroundUpdate = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<CursedGroundTrigger>()}
            });
        }

        protected override void OnStartRunning()
        {
            // OnStartRunning can run again after the system stops; the null check keeps a single
            // buffer, sized from the map the first time.
            if (_cursedCellsBuffer == null)                                  
            {
                GlobalMap globalMap = this.GetSingleton<GlobalMapFriendlySingleton>().Container;
                // SubUpdates mode permits the BeginWrite/EndWrite direct writes used in
                // SendCurseGroundDataToGPU.
                _cursedCellsBuffer = new ComputeBuffer(globalMap.CursedGroundCells.Length, UnsafeUtility.SizeOf<float>(), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
                Shader.SetGlobalBuffer(CursedGroundCells, _cursedCellsBuffer);
            }
            
            var changeBuffer = ChangeBufferSystem.CreateCommandBuffer();

            // A new game computes curse from prebuilt spreaders now, while a loaded game already
            // holds curse values in the map and only needs the upload.
            if (this.GetSingleton<CurrentSettingsSingleton>().isNewGame)
            {
                // Jobs touching these containers must finish before the job below reads and writes
                // them on the main thread.
                this.CompleteDependencies<BuildingCacheSingleton>();
                this.CompleteDependencies<GlobalMapFriendlySingleton>();
                
                var archetypeStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
                var initialBuildings = _initialCurseGroundSpreaders.ToEntityArray(Allocator.TempJob);
                var globalMap = this.GetSingleton<GlobalMapFriendlySingleton>().Container;
                var cacheContainer = this.GetSingleton<BuildingCacheSingleton>().Container;
            
                // If initialBuildings is non-empty, the job also queues its own trigger and voice
                // task, on top of the trigger added at the end of this method.
                CurseGroundProcessJob.Run(this, initialBuildings, changeBuffer, globalMap, archetypeStorage, cacheContainer);
            
                initialBuildings.Dispose();
                
                // Tells the command buffer system that playback must wait for this system's
                // dependency.
                ChangeBufferSystem.AddJobHandleForProducer(Dependency);
            }
            else
            {
                // Passing true skips the trigger check, so the loaded map values reach the GPU
                // immediately.
                SendCurseGroundDataToGPU(true);
            }
            
            // Queued in every case through the change buffer, so a later update uploads the map
            // once the buffer has been played back.
            changeBuffer.AddComponent<CursedGroundTrigger>(changeBuffer.CreateEntity());
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // The buffer is released and the reference dropped here.
            _cursedCellsBuffer?.Release();
            _cursedCellsBuffer = null;
        }
        
        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var archetypeStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            
            // Command processing runs before the upload; any trigger it adds goes through the
            // change buffer and is seen only after playback.
            ProcessCurseGroundCommand(archetypeStorage, ChangeCommandBuffer, DestroyCommandBuffer);
            
            SendCurseGroundDataToGPU();
        }

        private void SendCurseGroundDataToGPU(bool ignoreTrigger = false)
        {
            // Without ignoreTrigger, the upload happens only when a trigger entity exists, so
            // frames without changes cost just this query check.
            if (ignoreTrigger == false && _triggerCursedGroundUpdate.IsEmptyIgnoreFilter)
                return;

            if (ignoreTrigger == false)
            {
                // Every pending trigger is destroyed at once, so several triggers still cause a
                // single upload.
                DestroyCommandBuffer.DestroyEntitiesForEntityQuery(_triggerCursedGroundUpdate);
            }
            
            // CursedGroundCells may still be written by scheduled jobs; completing them makes the
            // copy read final values.
            this.CompleteDependencies<GlobalMapFriendlySingleton>();
                
            var globalMap = this.GetSingleton<GlobalMapFriendlySingleton>().Container;

            // The write window spans the whole buffer, whose length was taken from
            // CursedGroundCells.Length when it was created, so the loop below indexes it
            // one-to-one.
            NativeArray<float> writableBuffer = _cursedCellsBuffer.BeginWrite<float>(0, _cursedCellsBuffer.count);

            Job.WithCode(() =>
            {
                for (int i = 0; i < globalMap.CursedGroundCells.Length; i++)
                {
                    // Only the x component of each entry is copied, so the GPU gets one float per
                    // cell.
                    writableBuffer[i] = globalMap.CursedGroundCells[i].x;
                }
            }).Run(); // Run on main thread because it's a small amount of cells

            _cursedCellsBuffer.EndWrite<float>(_cursedCellsBuffer.count);
        }

        private void ProcessCurseGroundCommand(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer)
        {
            // Requires both a command singleton and at least one selected spreader; otherwise the
            // method does nothing.
            if (HasSingleton<CurseGroundCommand>() == false || _selectedCurseGroundSpreaders.IsEmptyIgnoreFilter)
            {
                return;
            }

            this.CompleteDependencies<BuildingCacheSingleton>();
            this.CompleteDependencies<GlobalMapFriendlySingleton>();
            
            var globalMap = this.GetSingleton<GlobalMapFriendlySingleton>().Container;
            var cacheContainer = this.GetSingleton<BuildingCacheSingleton>().Container;
            var prefabsMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            
            // ProcessCommand spawns the buildings at once through EntityManager, so the job below
            // can already read their components.
            ProcessCommand(globalMap, prefabsMap, cacheContainer, out var builtSpreaders);
            
            CurseGroundProcessJob.Run(this, builtSpreaders, changeBuffer, globalMap, gameStateArchetypesStorage, cacheContainer);
            
            builtSpreaders.Dispose();
            // Tree cleanup is updated right here, inside this system's update, instead of waiting
            // for its own turn.
            World.GetOrCreateSystem<TreeCleanupSystem>().Update();
        }

        private void ProcessCommand(GlobalMap globalMap, NativeParallelHashMap<int, Entity> prefabsMap, BuildingCacheContainer cacheContainer, out NativeList<Entity> builtSpreaders)
        {
            // A snapshot is taken because the loop makes structural changes through EntityManager
            // while iterating.
            var selectedSpreaders = _selectedCurseGroundSpreaders.ToEntityArray(Allocator.Persistent);

            // The caller disposes this list after the job has run.
            builtSpreaders = new NativeList<Entity>(Allocator.TempJob);

            for (int i = 0; i < selectedSpreaders.Length; i++)
            {
                var spreader = selectedSpreaders[i];
                var pos = EntityManager.GetComponentData<Unity.Transforms.Translation>(spreader).Value;
                // Picks a random orientation 0 to 3 per spreader; the same value drives grid
                // snapping, the building's Orientation and its rotation.
                var orientation = (OrientationType)(byte)UnityEngine.Random.Range(0, 4);
                globalMap.StickToCellGrid(ref pos, 1, 1, orientation);

                // Spreaders whose snapped cell has region id 0 or less, or is not fully walkable,
                // are skipped and stay alive and selected.
                if (globalMap.GetRegionIdByPosition(pos.xz) <= 0 || !globalMap.GetFullMapCellValueByPos(pos.xz).IsAllBitSet(GlobalMapCellFlags.Walkable))
                {
                    continue;
                }

                var spreaderComponent = EntityManager.GetComponentData<CursedGroundSpreader>(spreader);
                // The prefab is looked up by the id in the spreader's blob; it must carry
                // BuildingBase, since that component is read below.
                var building = EntityManager.Instantiate(prefabsMap[spreaderComponent.Value.Value.spreadBuilding]);

                // An effect id of 0 or less means no spawn effect.
                if (spreaderComponent.Value.Value.spreadBuildingSpawnEffect > 0)
                {
                    var effect = EntityManager.Instantiate(prefabsMap[spreaderComponent.Value.Value.spreadBuildingSpawnEffect]);
                    var startTimeMarker = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
                    
                    // The effect records the current session time as its shader start time.
                    EntityManager.AddComponentData(effect, new ShaderStartTime(startTimeMarker));
                    EntityManager.SetComponentData(effect, new Unity.Transforms.Translation{ Value = pos });
                }
                
                var buildingComponent = EntityManager.GetComponentData<BuildingBase>(building);
                var rotation = Constants.Rotations[(int)orientation];
                float4x4 ltw = float4x4.TRS(pos, rotation, new float3(1,1,1));
                // Half extents in world units, e.g. width 2, length 3 and CellSize 4 give (4, 6).
                float2 halfWorldBoundSize = new float2(buildingComponent.value.Value.width, buildingComponent.value.Value.length) / 2f * globalMap.CellSize;
                 
                // Clears Walkable on the footprint using only the transform and extents, so it
                // does not depend on the component writes below.
                SetGlobalFlags(ltw, halfWorldBoundSize, cacheContainer, globalMap);

                EntityManager.SetComponentData(building, new Unity.Transforms.Translation{ Value = pos });
                EntityManager.SetComponentData(building, new Orientation {value = orientation});
                EntityManager.SetComponentData(building, new Unity.Transforms.LocalToWorld{Value = ltw});
                EntityManager.SetComponentData(building, new Unity.Transforms.Rotation { Value = rotation });

                // Bounds and projectile obstacles are computed from the final snapped position and
                // rotation.
                UtilityMethods.PrecomputeBuildingBounds(building, pos, rotation, globalMap.CellSizeHalf, EntityManager);
                UtilityMethods.PrecomputeProjectileObstacles(EntityManager, building, pos, rotation);

                IndicatorsUtility.RemoveUiIndicator(new EntityManagerCommands(EntityManager), UIIndicatorType.UndeadSpreader, spreader);
                
                builtSpreaders.Add(building);
                // Destruction is deferred through DestroyCommandBuffer, so the spreader entity
                // still exists for the rest of this frame.
                DestroyCommandBuffer.DestroyEntity(spreader);
            }

            selectedSpreaders.Dispose();
        }
        
        private static void SetGlobalFlags(float4x4 ltw, float2 halfWorldBoundSize, BuildingCacheContainer cacheContainer, GlobalMap globalMap)
        {
            // Converts the rotated footprint into a range of local cache cells for the iterator to
            // walk.
            int4 localBounds = cacheContainer.Space.WorldToLocalBound(ltw, halfWorldBoundSize.x, halfWorldBoundSize.y);

            UniformSpaceIterator iterator = new UniformSpaceIterator(localBounds);

            while (iterator.Next(out int2 localPos))
            {
                var localIndex = cacheContainer.Space.LocalToIndex(localPos);
                // Maps the local cache index to the full-map index used by the global map.
                int globalIndex = globalMap.PlayableCellsIndexes[localIndex];

                globalMap.UpdateFullMapCellIndexByIndex(globalIndex, GlobalMapCellFlags.Walkable, false);
            }
        }

        /// <summary>
        /// Run synchronously on the main thread through the static Run helper.
        /// </summary>
        [BurstCompile]
        private struct CurseGroundProcessJob : IJob
        {
            [ReadOnly]
            private ComponentDataFromEntity<CursedGroundSpreader> _cursedGroundSpreaderDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<Unity.Transforms.LocalToWorld> _localToWorldDataRO;

            [ReadOnly]
            private ComponentDataFromEntity<Decoration> _decorationDataRO;
            
            /// <summary>
            /// Either freshly built buildings from a command or the initial spreaders of a new
            /// game.
            /// </summary>
            [ReadOnly]
            private NativeArray<Entity> _builtSpreaders;

            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;

            /// <summary>
            /// Session time captured when the job is built; Execute turns it into the time marker.
            /// </summary>
            [ReadOnly]
            private float _elapsedTime;

            /// <summary>
            /// Written through CurseCell, so the map's curse values change during Execute.
            /// </summary>
            private GlobalMap _globalMap;
            private EntityCommandBuffer _changeBuffer;
            private BuildingCacheContainer _cacheContainer;

            public static void Run(SystemBase system, NativeArray<Entity> builtSpreaders, EntityCommandBuffer changeBuffer, GlobalMap globalMap,
                GameStateArchetypesStorage gameStateArchetypesStorage, BuildingCacheContainer cacheContainer)
            {
                new CurseGroundProcessJob
                {
                    _cursedGroundSpreaderDataRO = system.GetComponentDataFromEntity<CursedGroundSpreader>(true),
                    _buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
                    _decorationDataRO = system.GetComponentDataFromEntity<Decoration>(true),
                    _localToWorldDataRO = system.GetComponentDataFromEntity<Unity.Transforms.LocalToWorld>(true),
                    _builtSpreaders = builtSpreaders,
                    _gameStateArchetypesStorage = gameStateArchetypesStorage,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                    _globalMap = globalMap,
                    _changeBuffer = changeBuffer,
                    _cacheContainer = cacheContainer
                }.Run();
            }

            public void Execute()
            {
                // A time of 0 or less becomes 1, e.g. 0 gives 1 and 12.5 stays 12.5.
                var shaderTimeMarker = _elapsedTime > 0f ? _elapsedTime : 1f;
                
                for (int i = 0; i < _builtSpreaders.Length; i++)
                {
                    var spreader = _builtSpreaders[i];
                    // An entity with neither BuildingBase nor Decoration keeps size zero after the
                    // error is logged.
                    var size = int2.zero;

                    if (_buildingBaseDataRO.HasComponent(spreader))
                    {
                        var buildingBase = _buildingBaseDataRO[spreader];
                        size = new int2(buildingBase.value.Value.width, buildingBase.value.Value.length);
                    }
                    else if(_decorationDataRO.HasComponent(spreader))
                    {
                        var decoration = _decorationDataRO[spreader];
                        size = new int2(decoration.Value.Value.width, decoration.Value.Value.length);
                    }
                    else
                    {
                        Debug.LogError("Not supported initial curse ground spreader!");
                    }
                    
                    var spreaderComponent = _cursedGroundSpreaderDataRO[spreader];
                    var spreaderLTW = _localToWorldDataRO[spreader];
                    int radiusRaw = spreaderComponent.Value.Value.spreadRadius;
                    // The helper reports whether the footprint counts as odd and may change
                    // radiusRaw through ref; both values feed the circle test.
                    bool isOdd = UtilityMethods.GetIsOddBuildingAndModifyRadius(size.x, size.y, ref radiusRaw);
                    
                    SetCursedCells(spreaderLTW.Position, spreaderLTW.Value, isOdd, radiusRaw, shaderTimeMarker);

                    // Only the first entity gets the trigger and voice task, so one run makes one
                    // trigger and one voice line however many entities it processes.
                    if (i == 0)
                    {
                        _changeBuffer.AddComponent<CursedGroundTrigger>(_changeBuffer.CreateEntity());
                        
                        _changeBuffer.AddComponent(spreader, new Unit2dVoiceAudioTask()
                        {
                            type = Unit2dVoiceEventType.CurseGround
                        });
                    }
                }

                // Four game-state update tasks are queued once, after every entity's cells have
                // been cursed.
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Overlay);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Grass);
            }
            
            private void SetCursedCells(float3 position, float4x4 ltw, bool isOdd, int radiusInCells, float elapsedTime)
            {
                // Radius converted to world units, e.g. 3 cells with CellSize 4 give 12, used as
                // both half extents of the scanned square.
                int worldRadius = radiusInCells * _globalMap.CellSize;
                int4 localBounds = _cacheContainer.Space.WorldToLocalBound(ltw, worldRadius, worldRadius);
                
                var uniformSpaceIterator = new UniformSpaceIterator(localBounds);
                
                while (uniformSpaceIterator.Next(out var localCellIndex))
                {
                    var cellPos = (int2)_cacheContainer.Space.LocalToWorld(localCellIndex);
                    // Each cell in the square is tested as the world rectangle from cellPos to
                    // cellPos plus CellSize against the circle, so square corners outside the
                    // radius stay uncursed.
                    bool circleIntersectCell = UtilityMethods.CircleIntersectRect(new int4(cellPos, cellPos + _globalMap.CellSize), position.xz, radiusInCells, _globalMap.CellSize, isOdd);

                    if (circleIntersectCell)
                    {
                        var bufferIndex = _cacheContainer.Space.LocalToIndex(localCellIndex);
                        var buildingGridIndex = _globalMap.PlayableCellsIndexes[bufferIndex];
                        
                        // Curses the cell at its full-map index, passing the job's time marker.
                        _globalMap.CurseCell(buildingGridIndex, elapsedTime);
                    }
                }
            }
        }
    }
}
