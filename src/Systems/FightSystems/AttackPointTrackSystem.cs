/*
 * When a UnitAttackPointCommand singleton exists, this system spawns a ground cursor at the
 * command's point and schedules a parallel chunk job over selected siege units and selected
 * towers. For each tower, every occupied siege-unit place is tested against the point using the
 * tower's research-adjusted range. Each free unit is either stopped because it is already in
 * range, or sent toward the point (or an area move point) when it is out of range. Each accepted
 * unit gets InAttackPoint and an attack voice task, and loses PickupTarget and UnitToTower. Its
 * fight state is then switched through the begin/end accessor pair. Unit and building game-state
 * updates are queued once per batch through the command buffer.
 */
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using TowerPlace = Components.TowerPlace;

namespace Systems.FightSystems
{
    [UpdateBefore(typeof(UnitCommandSystem))]
    [UpdateInGroup(typeof(FightGroup))]
    public partial class AttackPointTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches either of two shapes: selected siege units with an AttackCooldown that are not
        /// dead or pending destroy, or selected towers that are not being destroyed, demolished or
        /// built. Execute tells them apart by the TowerPlace component.
        /// </summary>
        private EntityQuery _processQuery;

        /// <summary>
        /// Created once in OnCreateSimulation, refreshed by every Context constructor, then copied
        /// into the job.
        /// </summary>
        private Navigation _navigationUtility;


        /// <summary>
        /// Bundles the system with its change and destroy command buffers for one update.
        /// </summary>
        internal class Context : SystemJobContext<AttackPointTrackSystem>
        {
            public Navigation NavigationUtility;

            public Context(AttackPointTrackSystem system) : base(system, system.ChangeCommandBuffer,
                system.DestroyCommandBuffer)
            {
                // The refresh must happen before the field is read, so the job receives the
                // navigation state for this frame.
                system._navigationUtility.Update(system);
                NavigationUtility = system._navigationUtility;
            }
        }


        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The system runs only while all four singletons exist, which also makes the
            // GetSingleton calls in the update valid. The command singleton is what triggers a
            // frame of work.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UnitAttackPointCommand>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<PrefabsMapSingleton>();

            _processQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<UnitBase>(),
                        ComponentType.ReadOnly<SiegeUnit>(), ComponentType.ReadOnly<AttackCooldown>()
                    },
                    None = new[] { ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>() }
                },
                new EntityQueryDesc
                {
                    All = new[] { ComponentType.ReadOnly<Selected>(), ComponentType.ReadOnly<TowerPlace>() },
                    None = new[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<InConstruction>()
                    }
                }
            );

            _navigationUtility = Navigation.Initialize(this);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The context is built first because it refreshes navigation and supplies the command
            // buffer that both jobs below write to.
            var context = new Context(this);

            var prefabMap = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var settings = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;

            var commandEntity = GetSingletonEntity<UnitAttackPointCommand>();
            // The command's ground point is a 2D position. It is lifted to 3D for the cursor and
            // passed as float2 to the chunk job.
            var target = GetComponent<CommandGroundPositionData>(commandEntity).value;
            
            
            var ecb          = context.ChangeEcb;
            var attackGround = settings.attackGroundCursor;


            // The cursor job is single-threaded and creates one cursor entity per update, using
            // the prefab stored under the settings' attackGroundCursor key. Through SystemBase's
            // implicit Dependency, the chunk job scheduled next is chained after it.
            Job
                .WithReadOnly(prefabMap)
                .WithCode(() =>
                {
                    var cursor = ecb.Instantiate(prefabMap[attackGround]);
                    ecb.SetComponent(cursor, new Translation
                    {
                        Value = target.ToF3()
                    });
                })
                .Schedule();
            
            
            
            Dependency = AttackPointCommandHandleJob.ScheduleParallel(context, target, Dependency);
        }

        /// <summary>
        /// Handles each entity of the process query by branching between tower places and free
        /// units. The system's own writes go through the parallel command buffer, the writable
        /// nav/UnitToTower handles and the fight-state accessor.
        /// </summary>
        [BurstCompile]
        internal struct AttackPointCommandHandleJob : IJobEntityBatch
        {
            /// <summary>
            /// The commanded point in the XZ plane, the same for every entity.
            /// </summary>
            [ReadOnly] private float2 _targetPoint;
            [ReadOnly] private GlobalMap _globalMap;
            [ReadOnly] private GameStateArchetypesStorage _gameState;

            /// <summary>
            /// Keyed by area id. Each entry supplies a move point and a squared target distance for
            /// units that start in that area.
            /// </summary>
            [ReadOnly] private NativeParallelHashMap<int, BetweenAreaRangeAttackData> _unitAreaMap;

            [ReadOnly] private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitAffectUtility;

            [ReadOnly] private ResearchAffectUtility<ResearchTowerData, Components.TowerPlace, Components.Structs.TowerUnitModify>
                _towerAffectUtility;

            [ReadOnly] private TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;

            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<TowerPlace> _towerPlaceHandle;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandle;
            [ReadOnly] private ComponentTypeHandle<PickupTarget> _pickupTargetHandle;
            [ReadOnly] private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandle;
            [ReadOnly] private ComponentTypeHandle<AttackCooldown> _attackCooldownHandle;
            [ReadOnly] private ComponentTypeHandle<InAttackPoint> _inAttackPointHandle;

            private ComponentTypeHandle<UnitToTower> _unitToTowerHandle;
            private ComponentTypeHandle<Navigation.AgentTarget> _navTargetHandle;
            private ComponentTypeHandle<Navigation.AgentStatus> _navStatusHandle;

            [ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
            [ReadOnly] private ComponentDataFromEntity<SiegeUnit> _siegeUnit;
            
            /// <summary>
            /// Tower processing writes the fight state of units referenced from place buffers,
            /// which are not the chunk's own entities, so the parallel-for index restriction is
            /// lifted.
            /// </summary>
            [NativeDisableParallelForRestriction] private UnitFightState.Accessor _unitFightStateAccessor;

            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            private Navigation _navigationUtility;


            /// <summary>
            /// Returns the incoming handle unchanged when no entity matches, so no job is
            /// scheduled. Otherwise the job waits for earlier writers of the friendly global map
            /// and is then registered as a reader of it.
            /// </summary>
            public static JobHandle ScheduleParallel(Context context, float2 targetPoint, JobHandle jobHandle)
            {
                var system = context.System;
                if (system._processQuery.IsEmptyIgnoreFilter)
                    return jobHandle;

                var job = new AttackPointCommandHandleJob
                {
                    _targetPoint = targetPoint,
                    _globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container,
                    _gameState = GameStateUpdateTasksUtility.GetArchetypeStorage(),

                    _unitAreaMap = GameState.UnitAreaMap,

                    _unitAffectUtility =
                        ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData>.Get(system),
                    _towerAffectUtility = ResearchAffectUtility<ResearchTowerData, Components.TowerPlace, Components.Structs.TowerUnitModify>
                        .Get(system),
                    _towerPlacesUtility = TowerPlacesUtility.PlacesROMetadataRO.Initialize(system),

                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _towerPlaceHandle = system.GetComponentTypeHandle<TowerPlace>(true),
                    _translationHandle = system.GetComponentTypeHandle<Translation>(true),
                    _pickupTargetHandle = system.GetComponentTypeHandle<PickupTarget>(true),
                    _unitSizeBaseHandle = system.GetComponentTypeHandle<UnitSizeBase>(true),
                    _attackCooldownHandle = system.GetComponentTypeHandle<AttackCooldown>(true),
                    _inAttackPointHandle = system.GetComponentTypeHandle<InAttackPoint>(true),
                    
                    _unitToTowerHandle = system.GetComponentTypeHandle<UnitToTower>(false),
                    _navTargetHandle = system.GetComponentTypeHandle<Navigation.AgentTarget>(false),
                    _navStatusHandle = system.GetComponentTypeHandle<Navigation.AgentStatus>(false),

                    _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _siegeUnit = system.GetComponentDataFromEntity<SiegeUnit>(true),

                    _unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(system, false),

                    _ecb = context.ChangeEcbParallel,

                    _navigationUtility = context.NavigationUtility
                };

                jobHandle = system.GetReadDependency<GlobalMapFriendlySingleton>(jobHandle);
                jobHandle = job.ScheduleParallel(system._processQuery, jobHandle);
                system.AddReadDependency<GlobalMapFriendlySingleton>(jobHandle);
                return jobHandle;
            }


            /// <summary>
            /// Each entity is handled on its own. The per-type flags gathered during the loop make
            /// sure at most one game-state update task of each kind is queued per batch, however
            /// many entities changed.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int chunkIndex)
            {
                var iterator = new BatchIterator(this, chunk, chunkIndex);

                while (iterator.Next())
                {
                    if (iterator.TowerPlace.Has)
                        ProcessTower(ref iterator);
                    else
                        ProcessUnit(ref iterator);
                }

                if (iterator.HasUnitUpdate)
                    _gameState.UpdateGameState(iterator.BatchIndex, _ecb, GameStateUpdateTaskType.Units);

                if (iterator.HasBuildingUpdate)
                    _gameState.UpdateGameState(iterator.BatchIndex, _ecb, GameStateUpdateTaskType.Buildings);
            }


            /// <summary>
            /// Only the tower's occupants are affected. The tower entity itself gets no
            /// InAttackPoint.
            /// </summary>
            private void ProcessTower(ref BatchIterator iterator)
            {
                var tower = iterator.TowerPlace.Value;

                //если в башне никого нет, то выходим
                if (_towerPlacesUtility.IsEmpty(iterator.Entity))
                    return;

                // The tower's range after research modifiers is combined with the place metadata
                // in the range test below.
                var range = _towerAffectUtility.GetData(iterator.Entity).range;
                var towerPlaces = _towerPlacesUtility.GetReadablePlacesBuffer(iterator.Entity);
                var towerPlacesMetadata = _towerPlacesUtility.GetPlacesMetadata(iterator.Entity);


                // Empty slots, occupants in the middle of a state switch and occupants without
                // SiegeUnit are skipped.
                for (var i = 0; i < towerPlaces.Length; i++)
                {
                    var place = towerPlaces[i];
                    var unit = place.Unit;
                    
                    if (unit == Entity.Null)
                        continue;
                    
                    // если юнит достаётся из башни, то не надо должны на время их игнорировать
                    if(_unitFightStateAccessor.StateSwitchInProgress(unit))
                        continue;

                    if (!_siegeUnit.HasComponent(unit))
                        continue;
                    var unitBase = _unitAffectUtility.GetData(unit);
                    var unitSize = _unitSizeBase[unit];

                    var unitRadius = unitSize.value.Value.radius;
                    // Occupants are measured from their place position projected to XZ, not from
                    // their own Translation.
                    var unitAttackUtility = new UnitAttackUtility(unitRadius, 0, place.Place.xz, unitBase);

                    if (unitAttackUtility.IsInAttackRange(_targetPoint, tower, towerPlacesMetadata, range))
                    {
                        // Both flags are set because an occupant's state changes while it sits
                        // inside a building.
                        iterator.HasUnitUpdate = true;
                        iterator.HasBuildingUpdate = true;
                        UpdateUnitState(ref iterator, unit, iterator.BatchIndex);
                    }
                }
            }

            /// <summary>
            /// A unit ends in one of three ways. It can be in range, in which case it stops and is
            /// marked. It can be neither in range nor reported out of range, in which case nothing
            /// happens. Or it can be out of range, in which case it may be given a move order and
            /// is marked.
            /// </summary>
            private void ProcessUnit(ref BatchIterator iterator)
            {
                // если юнит достаётся из башни, то не надо должны на время их игнорировать
                if(_unitFightStateAccessor.StateSwitchInProgress(iterator.Entity))
                    return;
                
                var position = iterator.Translation.Value.Value.xz;
                var unitBase = _unitAffectUtility.GetData(iterator.Entity);
                var unitSize = iterator.UnitSizeBase.Value;
                var unitRadius = unitSize.value.Value.radius;
                var unitAttackUtility = new UnitAttackUtility(unitRadius, 0, position, unitBase);

                if (unitAttackUtility.IsInAttackRange(_targetPoint, out var isOutOfRange))
                {
                    iterator.HasUnitUpdate = true;

                    // The stop values are written straight into the chunk through the writable nav
                    // handles, so they take effect without command-buffer playback.
                    _navigationUtility.ForceStop(out var target, out var status);
                    iterator.NavTarget.Value = target;
                    iterator.NavStatus.Value = status;

                    UpdateUnitState(ref iterator, iterator.Entity, iterator.BatchIndex);
                    return;
                }


                if (!isOutOfRange)
                    return;

                // By default the unit walks straight to the point. An area entry can replace this
                // with its own move point.
                var movePoint = _targetPoint;

                // With an area entry, the unit moves only if that entry's TargetDistanceSq is at
                // most the unit's MaxAttackRangeSq. For example, 144 against 100 rejects the
                // command. Without an entry, only units already in the target's area move.
                var startAreaId = _globalMap.GetAreaIdByPosition(position);
                if (_unitAreaMap.ContainsKey(startAreaId))
                {
                    var betweenAreasRangeData = _unitAreaMap[startAreaId];

                    if (betweenAreasRangeData.TargetDistanceSq > unitAttackUtility.MaxAttackRangeSq)
                        return;
                    movePoint = betweenAreasRangeData.MovePoint;
                }
                else
                {
                    if (startAreaId != _globalMap.GetAreaIdByPosition(_targetPoint))
                        return;
                }

                iterator.HasUnitUpdate = true;

                _navigationUtility.ForceRequest(movePoint, out var newTarget, out var newStatus);
                iterator.NavTarget.Value = newTarget;
                iterator.NavStatus.Value = newStatus;
                
                // The cooldown value is kept but rebuilt with the target point by
                // NonShootCooldown. It is applied at command-buffer playback, after this job.
                var cooldown = iterator.AttackCooldown.Value;
                _ecb.SetComponent(iterator.BatchIndex, iterator.Entity,
                    AttackCooldown.NonShootCooldown(cooldown.value, _targetPoint));
                UpdateUnitState(ref iterator, iterator.Entity, iterator.BatchIndex);
            }


            /// <summary>
            /// Shared by tower occupants and free units. The entity e may differ from the
            /// iterator's current entity, while the component checks read the iterator's chunk.
            /// </summary>
            private void UpdateUnitState(ref BatchIterator iterator, Entity e, int batchIndex)
            {
                _ecb.AddComponent(batchIndex, e, new Unit2dVoiceAudioTask { type = Unit2dVoiceEventType.Attack });
                // Both additions are deferred to playback, so later systems see InAttackPoint and
                // the voice task, and this job does not.
                _ecb.AddComponent(batchIndex, e, new InAttackPoint(_targetPoint));

                if (iterator.PickupTarget.Has)
                {
                    _ecb.RemoveComponent<PickupTarget>(batchIndex, e);
                }

                if (iterator.UnitToTower.Has)
                {
                    _ecb.RemoveComponent<UnitToTower>(iterator.BatchIndex, e);
                    // The chunk value is marked as removed right away, while the command-buffer
                    // removal happens later.
                    iterator.UnitToTower.Value = UnitToTower.SetRemoved(iterator.UnitToTower.Value);
                }

                // BeginStateSwitch and EndStateSwitch must bracket the flag edits. Here
                // InAttackPoint is added and every listed fight, cast, patrol, force and queue
                // flag is cleared in one switch.
                var fightState = _unitFightStateAccessor.BeginStateSwitch(e);
                fightState.AddState(UnitFightStates.InAttackPoint);
                fightState.RemoveState(UnitFightStates.InCast | UnitFightStates.InFight | UnitFightStates.InPatrol |
                                       UnitFightStates.InDefend | UnitFightStates.InForceMove |
                                       UnitFightStates.InForceCast |
                                       UnitFightStates.InForceAttack | UnitFightStates.InAttackInMove |
                                       UnitFightStates.WithCastTarget | UnitFightStates.WithFightTarget |
                                       UnitFightStates.WithCommandQueue);
                _unitFightStateAccessor.EndStateSwitch(e, ref fightState, iterator.HasInAttackPoint);
            }


            /// <summary>
            /// Walks the entities of one batch, exposing the optional components as accessors that
            /// report whether the chunk has each of them.
            /// </summary>
            private struct BatchIterator
            {
                private ChunkBatch _batch;
                public bool HasUnitUpdate;
                public bool HasBuildingUpdate;

                public readonly bool HasInAttackPoint;

                public readonly ChunkEntity Entity;
                public ChunkComponent<TowerPlace> TowerPlace;
                public ChunkComponent<Translation> Translation;
                public ChunkComponent<PickupTarget> PickupTarget;
                public ChunkComponent<UnitToTower> UnitToTower;
                public ChunkComponent<UnitSizeBase> UnitSizeBase;
                public ChunkComponent<AttackCooldown> AttackCooldown;

                public ChunkComponent<Navigation.AgentTarget> NavTarget;
                public ChunkComponent<Navigation.AgentStatus> NavStatus;


                public int BatchIndex => _batch.BatchIndex;


                public BatchIterator(AttackPointCommandHandleJob job, ArchetypeChunk batchInChunk,
                    int batchIndex)
                {
                    _batch = new ChunkBatch(batchInChunk, batchIndex);
                    HasUnitUpdate = false;
                    HasBuildingUpdate = false;

                    // Computed once per chunk, since component presence is the same for every
                    // entity in it.
                    HasInAttackPoint = batchInChunk.Has(job._inAttackPointHandle);

                    Entity = new ChunkEntity(_batch, job._entityTypeHandle);
                    TowerPlace = new ChunkComponent<TowerPlace>(_batch, job._towerPlaceHandle);
                    Translation = new ChunkComponent<Translation>(_batch, job._translationHandle);
                    PickupTarget = new ChunkComponent<PickupTarget>(_batch, job._pickupTargetHandle);
                    UnitToTower = new ChunkComponent<UnitToTower>(_batch, job._unitToTowerHandle);
                    UnitSizeBase = new ChunkComponent<UnitSizeBase>(_batch, job._unitSizeBaseHandle);
                    AttackCooldown = new ChunkComponent<AttackCooldown>(_batch, job._attackCooldownHandle);
                    NavTarget = new ChunkComponent<Navigation.AgentTarget>(_batch, job._navTargetHandle);
                    NavStatus = new ChunkComponent<Navigation.AgentStatus>(_batch, job._navStatusHandle);
                }


                /// <summary>
                /// Returns false after the last entity of the batch.
                /// </summary>
                public bool Next() => _batch.Next();
            }
        }
    }
}
