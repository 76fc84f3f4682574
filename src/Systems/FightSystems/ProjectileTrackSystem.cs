/*
 * Moves every flying projectile each frame, resolves its hits against units, buildings, projectile
 * obstacles and the ground, and runs arrows stuck in obstacles until they drop and are destroyed.
 * Each update first schedules the stuck-projectile job. It rebuilds the obstacle map only when a
 * global map reports updates, then clears and refills the friends, enemies and united spatial maps
 * before the parallel flight job reads them. The flight job writes damage requests and entity
 * changes into command buffers, knockback vectors into a shared hash map, and triggered defenders
 * into a per-thread collector. A single-threaded job turns those keys into deferred lists, which
 * ProcessTriggered and ProcessExploded walk in parallel. Every step is chained through Dependency,
 * so each job sees exactly what the previous one filled.
 */
using System;
using System.Runtime.CompilerServices;
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Skills;
using Components.Structs;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using EnemyTriggerSpawner = Components.EnemyTriggerSpawner;
using Random = Unity.Mathematics.Random;
using Tree = Components.Tree;

namespace Systems.FightSystems
{
	/// <summary>
	/// Система перемещения снарядов и обработки попаданий в препятствия.
	/// </summary>
	[UpdateInGroup(typeof(FightGroup))]
	public class ProjectileTrackSystem : SystemBaseSimulation
	{
		#region Consts

		/// <summary>
		/// Passed to the lazy initialization of all four spatial search maps in OnStartRunning.
		/// </summary>
		private const int SEARCH_RESOLUTION = 10;

		/// <summary>
		/// Multiplies the gravity term that builds up a stuck projectile's DropVelocity once it is
		/// released from its obstacle, so released arrows fall faster than plain gravity would make
		/// them.
		/// </summary>
		private const float PROJETILE_DROP_ACCELERATION = 3f;
		/// <summary>
		/// Scales deltaTime into the per-frame step used to turn a falling stuck projectile toward
		/// its random TargetRotation.
		/// </summary>
		private const float PROJETILE_DROP_ROTATION_SPEED = 3f;

		/// <summary>
		/// Lower and upper bound of the random distance along the flight direction that a sticking
		/// projectile is pushed past the obstacle intersection point, so it looks embedded rather
		/// than resting on the surface.
		/// </summary>
		private const float PENETRATION_VALUE_MIN = 1f;
		private const float PENETRATION_VALUE_MAX = 2f;

		private const float MAX_FRAME_DELTA = 1f / 60f;

		#endregion

		#region Fields

		//link
		private EntityQuery _query;
		/// <summary>
		/// Archetype holding only HealthChangeRequest; DoDamage creates one entity of it per damage
		/// event and fills it through the change buffer.
		/// </summary>
		private EntityArchetype _changeRequestArchetype;
		/// <summary>
		/// Used only to check the capacity of the enemies spatial map before it is refilled each
		/// frame.
		/// </summary>
		private EntityQuery _queryEnemy;
		/// <summary>
		/// Used only to check the capacity of the friends spatial map before it is refilled each
		/// frame.
		/// </summary>
		private EntityQuery _queryFriendly;
		/// <summary>
		/// Checks the capacity of the united map, and its unfiltered count becomes the minimum
		/// capacity of the knockback map.
		/// </summary>
		private EntityQuery _queryUnited;
		/// <summary>
		/// Child obstacle entities whose parent is later tested for BuildingBase and InConstruction
		/// when a projectile hits them.
		/// </summary>
		private EntityQuery _queryProjectileObstacles;
		/// <summary>
		/// These three maps are cleared and rebuilt every frame: enemies holds Enemy entities,
		/// friends holds non-enemy entities that are not tree-like, united holds nearly all of them
		/// plus building bounds.
		/// </summary>
		private SpatialSearchMap _friendsSpatialMap;
		private SpatialSearchMap _enemiesSpatialMap;
		private SpatialSearchMap _unitedSpatialMap;
		/// <summary>
		/// Filled only by PopulateSpatialMapBounds when a global map has updates, so its contents
		/// carry over between frames otherwise.
		/// </summary>
		private SpatialSearchMap _projectileObstaclesMap;

		private SpatialMapUtilityData _projectileObstaclesMapUtility;
		private Navigation _navigationUtility;

		//data
		private UniquePerThreadHashMap<EntityMappable, float2> _triggeredCollector;

		/// <summary>
		/// Per-entity merge of the per-thread trigger collector built by BuildUnique;
		/// ProcessTriggered reads each entity's move target from it.
		/// </summary>
		private NativeParallelHashMap<EntityMappable, float2> _triggeredUniqueMap;
		/// <summary>
		/// Keys of the unique trigger map, filled inside a job so ProcessTriggered can be scheduled
		/// with AsDeferredJobArray before its length is known on the main thread.
		/// </summary>
		private NativeList<EntityMappable> _collectTriggeredDeferredList;

		/// <summary>
		/// Knockback velocity per target from ground explosions; the flight job adds with TryAdd,
		/// so only the first vector written for an entity in a frame is kept.
		/// </summary>
		private NativeParallelHashMap<Entity, float3> _collectExploded;
		/// <summary>
		/// Keys of the knockback map, filled in a job so ProcessExploded can be scheduled on a
		/// deferred length.
		/// </summary>
		private NativeList<Entity> _collectExplodedDeferredList;

		/// <summary>
		/// Queries for the hand-written chunk jobs below, created in OnCreateForCompiler.
		/// </summary>
		private EntityQuery Process_stuck_projectiles_Query;
		private EntityQuery projectile_build_single_map_Query;
		private EntityQuery projectile_build_united_map_Query;
		private EntityQuery _currentSessionTimeQuery;
		private EntityQuery _threadRandomQuery;

		/// <summary>
		/// Type handles fetched once in OnCreateForCompiler; each one must be refreshed with Update
		/// right before the job that uses it is scheduled.
		/// </summary>
		private ComponentTypeHandle<ProjectileStuckData> __Components_RawComponents_ProjectileStuckData_RW_ComponentTypeHandle;
		private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
		private ComponentTypeHandle<Rotation> __Unity_Transforms_Rotation_RO_ComponentTypeHandle;
		private ComponentTypeHandle<LocalToWorld> __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle;
		private ComponentTypeHandle<BuildingBase> __Components_BuildingBase_RO_ComponentTypeHandle;

		#endregion

		#region Overrides

		/// <summary>
		/// Sets up queries, persistent containers and utilities once; the containers are reused
		/// every frame and released in OnDestroy.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			// Update is skipped until all four singletons exist; OnUpdateSimulation and the flight
			// job read each of them with GetSingleton.
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
			RequireSingletonForUpdate<PrefabsMapSingleton>();

			// Flying projectiles. ProjectileFlyData is removed when a projectile sticks or lands
			// on the ground, which takes it out of this query.
			_query = GetEntityQuery(new EntityQueryDesc
			{
				All = new[]
				{
					ComponentType.ReadWrite<ProjectileFlyData>(), ComponentType.ReadWrite<Rotation>()
				}
			});

			// Live enemy units, caravans and buildings; traps and dead, inside, delayed-destroy or
			// wave-disabled entities are left out.
			_queryEnemy = GetEntityQuery(new EntityQueryDesc
			{
				All = new[] {ComponentType.ReadOnly<Enemy>()},
				Any = new[]
				{
					ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Caravan>(), ComponentType.ReadOnly<BuildingBase>()
				},
				None = new[]
				{
					ComponentType.ReadOnly<IsInside>(), ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<WaveUnitDisabled>(),
					ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<SpikeTrapBase>()
				}
			});

			// Alive non-enemy units, buildings, citizens and caravans that are not inside and not
			// traps.
			_queryFriendly = GetEntityQuery(new EntityQueryDesc
			{
				None = new[]
				{
					ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<SpikeTrapBase>()
				},
				Any = new[]
				{
					ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Caravan>()
				}
			});

			// Broadest set of possible targets, including trees and boids, excluding parented,
			// stored or disabled entities.
			_queryUnited = GetEntityQuery(new EntityQueryDesc
			{
				None = new[]
				{
					ComponentType.ReadOnly<WaveUnitDisabled>(), ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Parent>(), ComponentType.ReadOnly<OnStorage>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<MineTrapBase>(),
					ComponentType.ReadOnly<SpikeTrapBase>()
				},
				Any = new[]
				{
					ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Tree>(),
					ComponentType.ReadOnly<Boid>(), ComponentType.ReadOnly<EnemyCitizen>(),
					ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Caravan>()
				}
			});

			_queryProjectileObstacles = GetEntityQuery(new EntityQueryDesc
			{
				All = new[]
				{
					ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<ProjectileObstacleBase>(),
					ComponentType.ReadOnly<Parent>()
				},
				None = new[] {ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>()}
			});

			// Created once and reused every frame; jobs empty them instead of reallocating, and
			// OnDestroy releases them.
			_triggeredCollector =
				new UniquePerThreadHashMap<EntityMappable, float2>(Allocator.Persistent);
			_triggeredUniqueMap = new NativeParallelHashMap<EntityMappable, float2>(15, Allocator.Persistent);
			_collectExploded = new NativeParallelHashMap<Entity, float3>(15, Allocator.Persistent);
			_collectExplodedDeferredList = new NativeList<Entity>(15, Allocator.Persistent);
			_collectTriggeredDeferredList = new NativeList<EntityMappable>(15, Allocator.Persistent);

			_changeRequestArchetype = EntityManager.CreateArchetype(typeof(HealthChangeRequest));
			// Utility bound to the obstacle query that PopulateSpatialMapBounds uses to refill the
			// obstacle map.
			_projectileObstaclesMapUtility = SpatialMapUtilityData.Initialize(_queryProjectileObstacles);
			// Navigation helper refreshed each update and copied into ProcessTriggered to issue
			// move requests.
			_navigationUtility = Navigation.Initialize(this);
		}

		/// <summary>
		/// Creates the queries and component type handles that the manually scheduled jobs need.
		/// </summary>
		protected override void OnCreateForCompiler()
		{
			base.OnCreateForCompiler();

			// Stuck projectiles. Translation and Rotation are only read here, and new values are
			// written through the change buffer.
			Process_stuck_projectiles_Query = GetEntityQuery(new EntityQueryDesc
			{
				All = new[]
				{
					ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(),
					ComponentType.ReadWrite<ProjectileStuckData>()
				}
			});

			// Point-sized entities for the three per-frame maps; unlike the capacity queries it
			// also drops units in training, on towers and ghost citizens.
			projectile_build_single_map_Query = GetEntityQuery(new EntityQueryDesc
			{
				All = new[] {ComponentType.ReadOnly<LocalToWorld>()},
				Any = new[]
				{
					ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Tree>(),
					ComponentType.ReadOnly<Boid>(), ComponentType.ReadOnly<EnemyCitizen>(),
					ComponentType.ReadOnly<Caravan>()
				},
				None = new[]
				{
					ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<OnStorage>(), ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<WaveUnitDisabled>(), ComponentType.ReadOnly<InTraining>(),
					ComponentType.ReadOnly<GhostCitizen>(), ComponentType.ReadOnly<UnitOnTower>(),
					ComponentType.ReadOnly<MineTrapBase>(), ComponentType.ReadOnly<SpikeTrapBase>()
				}
			});

			// Buildings, which are added to the united map by their bounds in a separate
			// single-threaded job.
			projectile_build_united_map_Query = GetEntityQuery(new EntityQueryDesc
			{
				All = new[] {ComponentType.ReadOnly<BuildingBase>()},
				None = new[]
				{
					ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<MineTrapBase>(),
					ComponentType.ReadOnly<SpikeTrapBase>()
				}
			});

			// Singletons read on the main thread during update: elapsed session time and the
			// shared per-thread random generator.
			_currentSessionTimeQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new[] {ComponentType.ReadOnly<CurrentSessionTimeSingleton>()}
			});

			_threadRandomQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new[] {ComponentType.ReadOnly<ThreadRandomSingleton>()}
			});

			// Read-write only for ProjectileStuckData; the transforms and BuildingBase are
			// read-only.
			__Components_RawComponents_ProjectileStuckData_RW_ComponentTypeHandle = GetComponentTypeHandle<ProjectileStuckData>(false);
			__Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
			__Unity_Transforms_Rotation_RO_ComponentTypeHandle = GetComponentTypeHandle<Rotation>(true);
			__Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle = GetComponentTypeHandle<LocalToWorld>(true);
			__Components_BuildingBase_RO_ComponentTypeHandle = GetComponentTypeHandle<BuildingBase>(true);
		}

		/// <summary>
		/// Each spatial map is set up with SEARCH_RESOLUTION when the system starts running rather
		/// than at creation.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnStartRunning()
		{
			_friendsSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION);
			_enemiesSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION);
			_unitedSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION);
			_projectileObstaclesMap.LazyInitialize(this, SEARCH_RESOLUTION);
		}

		/// <summary>
		/// Releases every persistent container; the IsCreated checks skip containers that were
		/// never allocated.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnDestroy()
		{
			_friendsSpatialMap.SafeDispose();
			_enemiesSpatialMap.SafeDispose();
			_unitedSpatialMap.SafeDispose();
			_projectileObstaclesMap.SafeDispose();
			_projectileObstaclesMapUtility.SafeDispose();

			if (_triggeredCollector.IsCreated) _triggeredCollector.Dispose();
			if (_collectExploded.IsCreated) _collectExploded.Dispose();
			if (_collectExplodedDeferredList.IsCreated) _collectExplodedDeferredList.Dispose();
			if (_triggeredUniqueMap.IsCreated) _triggeredUniqueMap.Dispose();
			if (_collectTriggeredDeferredList.IsCreated) _collectTriggeredDeferredList.Dispose();
		}

		/// <summary>
		/// Schedules the whole per-frame chain; each step assigns Dependency so the next job waits
		/// for it.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// Once a win or lose singleton exists, nothing moves, not even stuck projectiles.
			if (HasSingleton<WinLoseSingleton>()) return;

			var destroyBuffer = DestroyCommandBuffer.AsParallelWriter();
			var changeBuffer = ChangeCommandBuffer.AsParallelWriter();

			var settings = this.GetSingleton<CurrentSettingsSingleton>();
			var deltaTime = Time.DeltaTime;

			// Stuck projectiles are processed even when no projectile is in flight, because this
			// runs before the empty-query return below.
			ProcessProjectilesDrop(destroyBuffer, changeBuffer, settings, deltaTime);

			var obstaclesMap = _projectileObstaclesMap;
			var friendlyGlobalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
			var enemyGlobalMap = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this);

			// The obstacle map is rebuilt only when one of the global maps changed, so obstacle
			// positions are taken from the last rebuild otherwise.
			if (friendlyGlobalMap.HasUpdates || enemyGlobalMap.HasUpdates)
			{
				Dependency = obstaclesMap.PopulateSpatialMapBounds(this, Dependency, LastSystemVersion,
					_projectileObstaclesMapUtility);
			}

			// Everything below concerns flying projectiles only.
			if (_query.IsEmptyIgnoreFilter) return;

			// Navigation data must be refreshed before ProcessTriggered copies _navigationUtility
			// into its job.
			_navigationUtility.Update(this);

			// Elapsed session time drives fog-reveal timing, shader start time of hit visuals and
			// knockback delay.
			var currentTime = _currentSessionTimeQuery.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
			var afterExplosionDelay = settings.globalSettings.data.afterExplosionDelay;

			var friendsSpatialMap = _friendsSpatialMap;
			var enemiesSpatialMap = _enemiesSpatialMap;
			var unitedSpatialMap = _unitedSpatialMap;

			var collectExplodedDeferredList = _collectExplodedDeferredList;
			var collectTriggeredDeferredList = _collectTriggeredDeferredList;
			var triggeredCollector = _triggeredCollector;
			var triggeredUniqueMap = _triggeredUniqueMap;
			var collectExploded = _collectExploded;
			var collectExplodedParallelMap = _collectExploded.AsParallelWriter();

			var entitiesTypeHandle = GetEntityTypeHandle();

			// Waits for writers of the skills container before the flight and exploded jobs read
			// it; the read is registered back at the end of the update.
			Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
			var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
			var skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);

			// One accessor is shared: the flight job only checks for state switches in progress,
			// and ProcessTriggered performs the switches after it.
			var unitFightStateAccessorRW = UnitFightState.Accessor.InitializeAccessor(this);

			// Clears and rebuilds the spatial maps and empties last frame's trigger and knockback
			// containers, all before the flight job through Dependency.
			BuildUtilityData(friendsSpatialMap, enemiesSpatialMap, unitedSpatialMap,
				collectExploded, collectExplodedDeferredList, triggeredCollector, triggeredUniqueMap,
				collectTriggeredDeferredList);

			// Both global maps are read by the flight job, and the friendly one is passed in as
			// the map whose cell flags it edits.
			Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
			Dependency = SharedNativeContainersUtility.GetReadDependency<GlobalMapEnemySingleton>(this, Dependency);

			Dependency = ProjectileFlyTrackJob.ScheduleParallel(
				this,
				_query,
				Dependency,

				destroyBuffer, changeBuffer, collectExplodedParallelMap,
				skillsUtility,
				entitiesTypeHandle,
				friendsSpatialMap,
				enemiesSpatialMap, obstaclesMap, unitedSpatialMap,

				_changeRequestArchetype, settings, currentTime, deltaTime,
				triggeredCollector, unitFightStateAccessorRW,
				friendlyGlobalMap,
				enemyGlobalMap);

			// Registers the flight job as a reader so later users of the global maps wait for it
			// to finish.
			SharedNativeContainersUtility.AddReadDependency<GlobalMapFriendlySingleton>(this, Dependency);
			SharedNativeContainersUtility.AddReadDependency<GlobalMapEnemySingleton>(this, Dependency);

			// Single-threaded step that copies the collected keys into the deferred lists, fixing
			// how many items the two parallel jobs below process.
			ProjectileTrackSystem_LambdaJob_3_Execute(collectExplodedDeferredList, collectTriggeredDeferredList,
				triggeredCollector, triggeredUniqueMap, collectExploded);

			// Puts each unique triggered entity into defend and attack-in-move state toward its
			// recorded position, in batches of 32.
			Dependency = new ProcessTriggered
			{
				_triggeredDeferredListRO = collectTriggeredDeferredList.AsDeferredJobArray(),
				_triggeredUniqueMapRO = triggeredUniqueMap,

				_navigationAgentTargetDataRW = GetComponentDataFromEntity<Navigation.AgentTarget>(false),
				_navigationAgentStatusDataRW = GetComponentDataFromEntity<Navigation.AgentStatus>(false),

				_unitFightStateAccessorRW = unitFightStateAccessorRW,

				_changeBuffer = changeBuffer,
				_navigationUtility = _navigationUtility
			}.Schedule(collectTriggeredDeferredList, 32, Dependency);

			// Starts knockback for each entity that received an explosion vector, in batches of
			// 32.
			Dependency = new ProcessExploded
			{
				Buffer = changeBuffer,
				Exploded = collectExplodedDeferredList.AsDeferredJobArray(),
				Time = currentTime,
				AfterExplosionDelay = afterExplosionDelay,

				ShootingVectors = collectExploded,
				UnemployedData = GetComponentDataFromEntity<Unemployed>(true),
				ExplodedData = GetComponentDataFromEntity<Exploded>(true),
				SkillsUtility = skillsUtility,
				GameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),

				Random = _threadRandomQuery.GetSingleton<ThreadRandomSingleton>().Random,
			}.Schedule(collectExplodedDeferredList, 32, Dependency);
			
			// Releases the skills container read taken above once the last job that reads it is
			// chained.
			SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
		}

		#endregion

		#region InternalMethods

		/// <summary>
		/// Reads the global gravity setting and hands it to the stuck-projectile job.
		/// </summary>
		private void ProcessProjectilesDrop(EntityCommandBuffer.ParallelWriter destroyBuffer,
			EntityCommandBuffer.ParallelWriter changeBuffer, CurrentSettingsSingleton settings, float deltaTime)
		{
			// Global gravity, not the per-projectile gravity stored in ProjectileFlyData, drives
			// falling stuck projectiles.
			var gravityDrop = settings.globalSettings.data.gravity;

			Process_stuck_projectiles_Execute(destroyBuffer, changeBuffer, deltaTime, gravityDrop);
		}

		#region BuildSpatialData

		/// <summary>
		/// Order matters: the trigger collector and maps are cleared (with capacity checks against
		/// their queries) before the fill jobs add to them, and the clear of last frame's results
		/// runs before the flight job writes new ones.
		/// </summary>
		private void BuildUtilityData(SpatialSearchMap friendsSpatialMap,
			SpatialSearchMap enemiesSpatialMap, SpatialSearchMap unitedSpatialMap,
			NativeParallelHashMap<Entity, float3> collectExploded,
			NativeList<Entity> collectExplodedDeferredList,
			UniquePerThreadHashMap<EntityMappable, float2> triggeredCollector,
			NativeParallelHashMap<EntityMappable, float2> triggeredUniqueMap,
			NativeList<EntityMappable> triggeredDeferredList)
		{
			Dependency = triggeredCollector.ClearParallel(Dependency);
			Dependency = JobHandle.CombineDependencies(
				friendsSpatialMap.ClearAndCheckCapacityAsync(_queryFriendly, Dependency),
				enemiesSpatialMap.ClearAndCheckCapacityAsync(_queryEnemy, Dependency),
				unitedSpatialMap.ClearAndCheckCapacityAsync(_queryUnited, Dependency));

			// The single map job runs before the building job, and both write the united map, so
			// the chain keeps their adds from overlapping.
			projectile_build_single_map_Execute(friendsSpatialMap, enemiesSpatialMap, unitedSpatialMap);
			projectile_build_united_map_Execute(unitedSpatialMap);

			// Used as the minimum capacity of the knockback map, since the flight job adds to it
			// through a parallel writer that cannot grow.
			var countBad = _queryUnited.CalculateEntityCountWithoutFiltering();
			projectile_clear_Execute(collectExploded, collectExplodedDeferredList, triggeredUniqueMap, triggeredDeferredList,
				countBad);
		}

		//Обработка упавших снарядов, которые торчат в препятствиях
		private void Process_stuck_projectiles_Execute(EntityCommandBuffer.ParallelWriter destroyBuffer,
			EntityCommandBuffer.ParallelWriter changeBuffer,
			float deltaTime, float gravityDrop)
		{
			// Handles are refreshed each frame before scheduling so they match the current world
			// state.
			__Components_RawComponents_ProjectileStuckData_RW_ComponentTypeHandle.Update(this);
			__Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
			__Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);

			var job = new Process_stuck_projectiles_Job
			{
				destroyBuffer = destroyBuffer,
				changeBuffer = changeBuffer,
				deltaTime = deltaTime,
				gravityDrop = gravityDrop,
				__eTypeHandle = GetEntityTypeHandle(),
				__stuckDataTypeHandle = __Components_RawComponents_ProjectileStuckData_RW_ComponentTypeHandle,
				__translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
				__rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle,
				__Unity_Transforms_Parent_FromEntity = GetComponentDataFromEntity<Parent>(true),
				__Components_RawComponents_BuildingDestroyRequest_FromEntity =
					GetComponentDataFromEntity<BuildingDestroyRequest>(true),
				__Components_RawComponents_DelayedDestroy_FromEntity =
					GetComponentDataFromEntity<DelayedDestroy>(true),
				__Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(true),
			};

			// Runs in parallel over all stuck projectiles; IJobEntityBatchWithIndex gives each
			// entity its query index to use as the command buffer sort key.
			Dependency = job.ScheduleParallel(Process_stuck_projectiles_Query, Dependency);
		}

		/// <summary>
		/// Fills the friends, enemies and united maps in parallel from point positions.
		/// </summary>
		private void projectile_build_single_map_Execute(SpatialSearchMap friendsSpatialMap,
			SpatialSearchMap enemiesSpatialMap, SpatialSearchMap unitedSpatialMap)
		{
			// The LocalToWorld handle is refreshed before the job copies it.
			__Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle.Update(this);

			var job = new projectile_build_single_map_Job
			{
				friendsSpatialMap = friendsSpatialMap,
				enemiesSpatialMap = enemiesSpatialMap,
				unitedSpatialMap = unitedSpatialMap,
				__eTypeHandle = GetEntityTypeHandle(),
				__ltwTypeHandle = __Unity_Transforms_LocalToWorld_RO_ComponentTypeHandle,
				__Components_Enemy_FromEntity = GetComponentDataFromEntity<Enemy>(true),
				__Components_Tree_FromEntity = GetComponentDataFromEntity<Tree>(true),
				__Components_Boid_FromEntity = GetComponentDataFromEntity<Boid>(true),
				__Components_EnemyCitizen_FromEntity = GetComponentDataFromEntity<EnemyCitizen>(true),
				__Unity_Transforms_Parent_FromEntity = GetComponentDataFromEntity<Parent>(true),
				__Components_RawComponents_Exploded_FromEntity = GetComponentDataFromEntity<Exploded>(true),
			};

			Dependency = job.ScheduleParallel(projectile_build_single_map_Query, Dependency);
		}

		/// <summary>
		/// Adds every live building to the united map by its bounds.
		/// </summary>
		private void projectile_build_united_map_Execute(SpatialSearchMap unitedSpatialMap)
		{
			__Components_BuildingBase_RO_ComponentTypeHandle.Update(this);

			var job = new projectile_build_united_map_Job
			{
				unitedSpatialMap = unitedSpatialMap,
				__eTypeHandle = GetEntityTypeHandle(),
				__buildingBaseTypeHandle = __Components_BuildingBase_RO_ComponentTypeHandle,
			};

			// Scheduled on one thread, since buildings are added with the non-parallel Add.
			Dependency = job.Schedule(projectile_build_united_map_Query, Dependency);
		}

		/// <summary>
		/// Runs after the flight job and before both deferred jobs, which iterate the lists it
		/// fills.
		/// </summary>
		private void ProjectileTrackSystem_LambdaJob_3_Execute(NativeList<Entity> collectExplodedDeferredList,
			NativeList<EntityMappable> collectTriggeredDeferredList,
			UniquePerThreadHashMap<EntityMappable, float2> triggeredCollector,
			NativeParallelHashMap<EntityMappable, float2> triggeredUniqueMap,
			NativeParallelHashMap<Entity, float3> collectExploded)
		{
			var job = new ProjectileTrackSystem_LambdaJob_3_Job
			{
				collectExplodedDeferredList = collectExplodedDeferredList,
				collectTriggeredDeferredList = collectTriggeredDeferredList,
				triggeredCollector = triggeredCollector,
				triggeredUniqueMap = triggeredUniqueMap,
				collectExploded = collectExploded
			};

			Dependency = job.Schedule(Dependency);
		}

		/// <summary>
		/// Empties last frame's knockback and trigger containers and grows the knockback map when
		/// needed.
		/// </summary>
		private void projectile_clear_Execute(NativeParallelHashMap<Entity, float3> collectExploded,
			NativeList<Entity> collectExplodedDeferredList, NativeParallelHashMap<EntityMappable, float2> triggeredUniqueMap,
			NativeList<EntityMappable> triggeredDeferredList, int countBad)
		{
			var job = new projectile_clear_Job
			{
				collectExploded = collectExploded,
				collectExplodedDeferredList = collectExplodedDeferredList,
				triggeredUniqueMap = triggeredUniqueMap,
				triggeredDeferredList = triggeredDeferredList,
				countBad = countBad
			};

			// Running as a job keeps the clear ordered after last frame's readers and before this
			// frame's writers.
			Dependency = job.Schedule(Dependency);
		}

		#endregion

		#endregion

		#region JobStructs

		//Основной цикл перемещения снарядов
		[BurstCompile]
		internal struct ProjectileFlyTrackJob : Unity.Entities.IJobEntityBatch
		{
			#region Containers

			/// <summary>
			/// Cell flags of the map passed in as globalMap (the friendly map);
			/// RemoveTreesFromGlobalMap clears tree bits in it from several threads with the
			/// container's safety checks off.
			/// </summary>
			[NativeDisableContainerSafetyRestriction]
			private NativeArray<GlobalMapCellFlags> _fullCellMapRW_Unsafe;

			/// <summary>
			/// Parallel restrictions are lifted on these lookups because the job reads and writes
			/// components of entities other than the current projectile, such as hit targets and
			/// shooters.
			/// </summary>
			[NativeDisableParallelForRestriction] private UnitFightState.Accessor _unitFightStateAccessorRW;

			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<Translation> _translationDataRW;

			[NativeDisableParallelForRestriction]
			private ComponentDataFromEntity<RevealInFogCollector> _revealInFogCollectorDataRW;

			[NativeDisableParallelForRestriction]
			private BufferFromEntity<ProjectileMultiHitBuffer> _projectileMultiHitBufferRW;

			/// <summary>
			/// Read-only lookups that classify hit targets (side, kind, size, armor, skills and
			/// fight state) and read obstacles and buildings.
			/// </summary>
			[ReadOnly] private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBaseDataRO;
			[ReadOnly] private ComponentDataFromEntity<EnemyTriggerSpawner> _enemyTriggerSpawnerDataRO;
			[ReadOnly] private ComponentDataFromEntity<LastStandSkillData> _lastStandSkillDataDataRO;
			[ReadOnly] private ComponentDataFromEntity<BerserkSkillData> _berserkSkillDataDataRO;
			[ReadOnly] private ComponentDataFromEntity<PinataComponent> _pinataComponentDataRO;
			[ReadOnly] private ComponentDataFromEntity<CocoonSkillData> _cocoonSkillDataDataRO;
			[ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
			[ReadOnly] private ComponentDataFromEntity<InAttackInMove> _inAttackInMoveDataRO;
			[ReadOnly] private ComponentDataFromEntity<InConstruction> _inConstructionDataRO;
			[ReadOnly] private ComponentDataFromEntity<CorpseStorage> _corpseStorageDataRO;
			[ReadOnly] private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
			[ReadOnly] private ComponentDataFromEntity<UnitSizeBase> _unitSizeBaseDataRO;
			[ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
			[ReadOnly] private ComponentDataFromEntity<FightTarget> _fightTargetDataRO;
			[ReadOnly] private ComponentDataFromEntity<InForceMove> _inForceMoveDataRO;
			[ReadOnly] private ComponentDataFromEntity<SkillsData> _skillsTagDataRO;
			[ReadOnly] private ComponentDataFromEntity<ArmorData> _armorDataDataRO;
			[ReadOnly] private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
			[ReadOnly] private ComponentDataFromEntity<Citizen> _citizenDataRO;
			[ReadOnly] private ComponentDataFromEntity<InFight> _inFightDataRO;
			[ReadOnly] private ComponentDataFromEntity<InCast> _inCastDataRO;
			[ReadOnly] private ComponentDataFromEntity<Parent> _parentDataRO;
			[ReadOnly] private ComponentDataFromEntity<Enemy> _enemyDataRO;
			[ReadOnly] private ComponentDataFromEntity<Unit> _unitDataRO;
			[ReadOnly] private ComponentDataFromEntity<Boid> _boidDataRO;
			[ReadOnly] private ComponentDataFromEntity<EnemyCitizen> _enemyCitizenDataRO;
			[ReadOnly] private ComponentDataFromEntity<Caravan> _caravanDataRO;
			[ReadOnly] private ComponentDataFromEntity<Tree> _treeDataRO;

			/// <summary>
			/// Per-chunk access to the projectile's own components, wrapped by BatchIterator.
			/// </summary>
			private ComponentTypeHandle<ProjectileFlyData> _projectileFlyDataHandleRW;
			private ComponentTypeHandle<Rotation> _rotationHandleRW;
			/// <summary>
			/// Chunk tags: Enemy marks an enemy projectile, UnitOnTower lets GetShooterPosition
			/// succeed outside any enemy map area.
			/// </summary>
			[ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
			[ReadOnly] private ComponentTypeHandle<Enemy> _enemyHandleRO;
			[ReadOnly] private EntityTypeHandle _entityHandleRO;

			/// <summary>
			/// Returns the research-adjusted ProjectileData for a projectile's source prefab.
			/// </summary>
			[ReadOnly] private ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData>
				_researchUtility;

			/// <summary>
			/// Maps prefab ids to prefab entities; used for a projectile's source prefab, hit
			/// visuals and fog-reveal prefabs.
			/// </summary>
			[ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMapRO;

			[ReadOnly] private SpatialSearchMap _projectileObstaclesMapRO;
			[ReadOnly] private SpatialSearchMap _friendsSpatialMapRO;
			[ReadOnly] private SpatialSearchMap _enemiesSpatialMapRO;
			[ReadOnly] private SpatialSearchMap _unitedSpatialMapRO;

			/// <summary>
			/// Damage multipliers indexed by armor type and weapon type through
			/// GetArmorWeaponMatrixIndex.
			/// </summary>
			[ReadOnly] private NativeArray<float> _armorWeaponMatrixRO;
			[ReadOnly] private SkillsUtility _skillsUtilityRO;
			[ReadOnly] private GlobalMap _globalMapEnemy;
			[ReadOnly] private GlobalMap _globalMap;

			/// <summary>
			/// Filled by the job system; every spatial map iteration and per-thread collector
			/// access is keyed by it so threads keep separate iteration state.
			/// </summary>
			[NativeSetThreadIndex] private int _nativeThreadIndex;
			/// <summary>
			/// Collects triggered units with their move targets per thread; duplicates across
			/// threads are merged later by BuildUnique.
			/// </summary>
			private UniquePerThreadHashMap<EntityMappable, float2> _triggeredCollectorRW;
			/// <summary>
			/// Parallel writer into the knockback map; it adds without growing, which is why the
			/// map's capacity is raised beforehand.
			/// </summary>
			private NativeParallelHashMap<Entity, float3>.ParallelWriter _collectExplodedParallelRW;
			#endregion

			#region Links

			private EntityCommandBuffer.ParallelWriter _destroyBuffer;
			private EntityCommandBuffer.ParallelWriter _changeBuffer;
			private EntityArchetype _changeRequestArchetype;

			/// <summary>
			/// Visual prefab for obstacle hits of explosive projectiles, looked up once from the
			/// prefabs map when scheduling.
			/// </summary>
			private Entity _collisionExplosionPrefab;

			/// <summary>
			/// Range from which a stuck projectile's lifetime in an obstacle is picked at random.
			/// </summary>
			private float2 _arrowsStuckInObstacleTimeRange;
			/// <summary>
			/// Height at which a target's position is taken when computing the direction of its
			/// knockback.
			/// </summary>
			private float _verticalObjectOffsetForExplosion;

			/// <summary>
			/// Scales the ground-to-target vector before its length is used for the knockback angle
			/// and speed.
			/// </summary>
			private float _explosionForceAccelerator;
			private float _gravityDrop;
			/// <summary>
			/// Pair of percentages of pi: y is used for targets near the explosion center, x for
			/// targets at the edge of its radius.
			/// </summary>
			private float2 _anglesRange;

			#endregion

			#region Data

			private float _elapsedTime;
			private float _deltaTime;

			/// <summary>
			/// Shared random source; each batch takes a reference to the generator of its thread.
			/// </summary>
			private ThreadRandom _random;

			#endregion

			#region Static

			/// <summary>
			/// Builds the job from the system and settings on the main thread and schedules it in
			/// parallel over flying projectiles.
			/// </summary>
			public static JobHandle ScheduleParallel(
				SystemBase system,
				EntityQuery query,
				JobHandle dependency,

				EntityCommandBuffer.ParallelWriter destroyBuffer,
				EntityCommandBuffer.ParallelWriter changeBuffer,
				NativeParallelHashMap<Entity, float3>.ParallelWriter collectExplodedParallelRW,

				SkillsUtility skillsUtilityRO,
					
				EntityTypeHandle entitiesTypeHandle,
				SpatialSearchMap friendsSpatialMapRO,
				SpatialSearchMap enemiesSpatialMapRO,
				SpatialSearchMap projectileObstaclesMapRO,
				SpatialSearchMap unitedSpatialMapRO,

				EntityArchetype changeRequestArchetype,
				CurrentSettingsSingleton settings,
				float elapsedTime,
				float deltaTime,
				UniquePerThreadHashMap<EntityMappable, float2> triggeredCollectorRW,
				UnitFightState.Accessor unitFightStateAccessorRW,
				GlobalMap globalMap,
				GlobalMap globalMapEnemy
			)
			{
				// Singletons are read here on the main thread, since the job cannot query them.
				var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
				// The cell array of the map passed as globalMap becomes the one whose tree flags
				// the job clears.
				var map = globalMap.FullCellMap;
				
				return new ProjectileFlyTrackJob
				{
					_fullCellMapRW_Unsafe = map,
					
					_unitFightStateAccessorRW = unitFightStateAccessorRW,
					_translationDataRW = system.GetComponentDataFromEntity<Translation>(false),
					_revealInFogCollectorDataRW = system.GetComponentDataFromEntity<RevealInFogCollector>(false),
					_projectileMultiHitBufferRW = system.GetBufferFromEntity<ProjectileMultiHitBuffer>(false),
					_projectileObstacleBaseDataRO = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
					_enemyTriggerSpawnerDataRO = system.GetComponentDataFromEntity<EnemyTriggerSpawner>(true),
					_lastStandSkillDataDataRO = system.GetComponentDataFromEntity<LastStandSkillData>(true),
					_berserkSkillDataDataRO = system.GetComponentDataFromEntity<BerserkSkillData>(true),
					_pinataComponentDataRO = system.GetComponentDataFromEntity<PinataComponent>(true),
					_cocoonSkillDataDataRO = system.GetComponentDataFromEntity<CocoonSkillData>(true),
					_delayedDestroyDataRO = system.GetComponentDataFromEntity<DelayedDestroy>(true),
					_inAttackInMoveDataRO = system.GetComponentDataFromEntity<InAttackInMove>(true),
					_inConstructionDataRO = system.GetComponentDataFromEntity<InConstruction>(true),
					_corpseStorageDataRO = system.GetComponentDataFromEntity<CorpseStorage>(true),
					_localToWorldDataRO = system.GetComponentDataFromEntity<LocalToWorld>(true),
					_unitSizeBaseDataRO = system.GetComponentDataFromEntity<UnitSizeBase>(true),
					_buildingBaseDataRO = system.GetComponentDataFromEntity<BuildingBase>(true),
					_fightTargetDataRO = system.GetComponentDataFromEntity<FightTarget>(true),
					_inForceMoveDataRO = system.GetComponentDataFromEntity<InForceMove>(true),
					_skillsTagDataRO = system.GetComponentDataFromEntity<SkillsData>(true),
					_armorDataDataRO = system.GetComponentDataFromEntity<ArmorData>(true),
					_unitBaseDataRO = system.GetComponentDataFromEntity<UnitBase>(true),
					_citizenDataRO = system.GetComponentDataFromEntity<Citizen>(true),
					_inFightDataRO = system.GetComponentDataFromEntity<InFight>(true),
					_inCastDataRO = system.GetComponentDataFromEntity<InCast>(true),
					_parentDataRO = system.GetComponentDataFromEntity<Parent>(true),
					_enemyDataRO = system.GetComponentDataFromEntity<Enemy>(true),
					_unitDataRO = system.GetComponentDataFromEntity<Unit>(true),
					_boidDataRO = system.GetComponentDataFromEntity<Boid>(true),
					_enemyCitizenDataRO = system.GetComponentDataFromEntity<EnemyCitizen>(true),
					_caravanDataRO = system.GetComponentDataFromEntity<Caravan>(true),
					_treeDataRO = system.GetComponentDataFromEntity<Tree>(true),
					
					_projectileFlyDataHandleRW = system.GetComponentTypeHandle<ProjectileFlyData>(false),
					_rotationHandleRW = system.GetComponentTypeHandle<Rotation>(false),
					_unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
					_enemyHandleRO = system.GetComponentTypeHandle<Enemy>(true),
					_entityHandleRO = entitiesTypeHandle,

					_researchUtility = ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase,
						ProjectileData>.Get(system),

					_prefabsMapRO = prefabsMap,
					_projectileObstaclesMapRO = projectileObstaclesMapRO,
					_friendsSpatialMapRO = friendsSpatialMapRO,
					_enemiesSpatialMapRO = enemiesSpatialMapRO,
					_unitedSpatialMapRO = unitedSpatialMapRO,

					_armorWeaponMatrixRO = settings.globalSettings.data.armorWeaponMatrixNative,
					_skillsUtilityRO = skillsUtilityRO,
					_globalMapEnemy = globalMapEnemy,
					_globalMap = globalMap,

					_triggeredCollectorRW = triggeredCollectorRW,
					_collectExplodedParallelRW = collectExplodedParallelRW,

					_destroyBuffer = destroyBuffer,
					_changeBuffer = changeBuffer,

					_changeRequestArchetype = changeRequestArchetype,
					_collisionExplosionPrefab = prefabsMap[settings.globalSettings.data.collisionExplosionPrefab],
					_arrowsStuckInObstacleTimeRange = settings.globalSettings.data.arrowsStuckInObstacleTimeRange,
					_verticalObjectOffsetForExplosion = settings.globalSettings.data.verticalObjectOffsetForExplosion,
					_explosionForceAccelerator = settings.globalSettings.data.explosionForceAccelerator,
					_gravityDrop = settings.globalSettings.data.gravity,
					_anglesRange = settings.globalSettings.data.explosionAnglesRange,

					_elapsedTime = elapsedTime,
					_deltaTime = deltaTime,
					_random = system.GetSingleton<ThreadRandomSingleton>().Random,
				}.ScheduleParallel(query, dependency);
			}

			#endregion

			#region IJobEntityBatch

			/// <summary>
			/// Steps every entity of the batch; all of them share the same per-thread random
			/// generator.
			/// </summary>
			public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
			{
				// The iterator wraps this batch and keeps per-entity scratch data such as
				// position, segment start and projectile data.
				var iterator = new BatchIterator(ref batchInChunk, ref this, batchIndex);
				ref var rnd = ref _random.GetRandomRef();
				while (iterator.Next())
				{
					ProcessFixedStep(ref iterator, ref rnd);
				}
			}

			/// <summary>
			/// Advances one projectile for this frame in sub-steps of at most one sixtieth of a
			/// second, stopping early when it lands or is used up by a hit.
			/// </summary>
			private void ProcessFixedStep(ref BatchIterator iterator, ref Random rnd)
			{
				// ProjectileData comes from the source prefab with research bonuses, not from the
				// live shooter; it is rebuilt every frame because BatchIterator keeps nothing
				// between frames.
				var sourceEntity = _prefabsMapRO[iterator.ProjectileFlyData.Value.sourceObjectId];
				iterator.ProjectileData = _researchUtility.GetData(sourceEntity);

				#region NewSystem

				// Projectiles fired under the explosive arrows skill become explosive, with
				// radius, prefab, attenuation and sound taken from the skill data of the source
				// prefab.
				if (iterator.ProjectileFlyData.Value.isExplosiveArrowsSkill)
				{
					if (_skillsUtilityRO.HasEnabledSkill(sourceEntity, UnitSkillType.ExplosiveArrows))
					{
						_skillsUtilityRO.GetSkillData(sourceEntity, out ExplosiveArrowsSkill skillData);
						iterator.ProjectileData.explosive = true;
						iterator.ProjectileData.affectRadius = skillData.affectRadius;
						// The squared radius is kept alongside so attenuation can compare squared
						// distances without a square root.
						iterator.ProjectileData.affectRadiusSquared = skillData.affectRadius * skillData.affectRadius;
						iterator.ProjectileData.explosionPrefab = skillData.explosionPrefab;
						iterator.ProjectileData.explosionAttenuationCoefficient =
							skillData.explosionAttenuationCoefficient;
						iterator.ProjectileData.hitSoundType = ProjectileHitSoundType.ExplosiveArrow;
					}
					else
					{
						// Without the enabled skill the arrow keeps its research data and behaves
						// as that data says.
						Debug.LogError(
							$"Missing explosion arrows skill for object '{iterator.Entity.Value.Index}:{iterator.Entity.Value.Version}'.");
					}
				}

				#endregion

				// Example: deltaTime 0.04 gives multiplier 2.4, two extra iterations and three
				// steps of 1/60, 1/60 and 0.04 − 2/60 ≈ 0.0067; deltaTime 0.01 gives one step of
				// 0.01.
				const float maxFrameDelta = 1.0f / 60.0f;
				var fixedDeltaMultiplier = _deltaTime / maxFrameDelta;
				var fixedFrameIterations = 1;
				var extraIterations = 0;
				
				if (fixedDeltaMultiplier > 1f)
				{
					extraIterations = (int)math.floor(fixedDeltaMultiplier);
				}

				fixedFrameIterations += extraIterations;
				
				for (var i = 0; i < fixedFrameIterations; i++)
				{
					// Every step but the last uses the full 1/60; the last takes what remains of
					// deltaTime after the extra steps.
					iterator.FixedDelta = i == fixedFrameIterations - 1 ? _deltaTime - (maxFrameDelta * extraIterations) : maxFrameDelta;

					// Ground is checked before moving, so a projectile that went below y = 0 in
					// the previous step lands at the start of the next step or frame.
					if (CheckProjectileHitGround(ref iterator))
					{
						break;
					}
					
					MoveProjectile(ref iterator);
					
					// A true result means the projectile stuck, was destroyed or exploded, so no
					// further steps run this frame.
					if (ProcessProjectileFly(ref iterator, ref rnd))
					{
						break;
					}	
				}
			}

			/// <summary>
			/// Reloads Translation from the lookup each step, since MoveProjectile writes it back
			/// there, and remembers it as the start of the segment tested for hits.
			/// </summary>
			private bool CheckProjectileHitGround(ref BatchIterator iterator)
			{
				iterator.Translation = _translationDataRW[iterator.Entity];

				iterator.PreviousFramePosition = iterator.Translation.Value;
				if (iterator.Translation.Value.y < 0f)
				{
					//Projectile has hit the ground
					if (iterator.ExplosiveProjectile)
					{
						ExplosiveHitGround(ref iterator);
					}
					else
					{
						NonExplosiveHitGround(ref iterator);
					}

					return true;
				}

				return false;
			}

			/// <summary>
			/// Destroys the projectile and spawns its explosion visual on the ground, applies area
			/// damage, then attaches hit audio whose parameter is the strongest reaction among
			/// targets.
			/// </summary>
			private void ExplosiveHitGround(ref BatchIterator iterator)
			{
				_destroyBuffer.DestroyEntity(iterator.BatchIndex, iterator.Entity);
				
				var hitPosition = iterator.Translation.Value;

				SpawnHitVisual(ref iterator, onGround: true, fromProjectileData: true, hitPosition, out var explosionEntity);

				ProcessGroundExplosionDamage(ref iterator, out var soundParameter);
				SpawnHitAudio(ref iterator, explosionEntity, soundParameter);
			}

			/// <summary>
			/// Damages everything in the united map within the affect radius and reports 2 when an
			/// enemy unit was hit by a friendly projectile, 1 for a building hit, 0 otherwise.
			/// </summary>
			private void ProcessGroundExplosionDamage(ref BatchIterator iterator, out float soundParameter)
			{
				soundParameter = 0f;

				var unitedMapRO = _unitedSpatialMapRO;
				unitedMapRO.BeginIterateParallel(iterator.Translation.Value.xz, iterator.ProjectileData.affectRadius,
					0f, _nativeThreadIndex);

				// Records only buildings, which the united map holds by bounds, so a building met
				// again during the iteration is damaged once.
				var processedTargets = new NativeParallelHashMap<Entity, bool>(1, Allocator.Temp);

				var mainHitAnyone = false;
				while (unitedMapRO.IterateParallel(out var empty, out var _, _nativeThreadIndex))
				{
					var targetEntity = unitedMapRO.GetCurrentEntityParallel(_nativeThreadIndex);

					if (empty) continue;
					if (targetEntity == default) continue;
					if (processedTargets.ContainsKey(targetEntity)) continue;
					if (!_translationDataRW.HasComponent(targetEntity)) continue;

					var targetIsBuilding = _buildingBaseDataRO.HasComponent(targetEntity);
					var targetIsEnemy = _enemyDataRO.HasComponent(targetEntity);
					var targetIsUnitOrCitizen = _unitDataRO.HasComponent(targetEntity) ||
					                            _citizenDataRO.HasComponent(targetEntity) ||
					                            _caravanDataRO.HasComponent(targetEntity);
					var targetIsTree = _treeDataRO.HasComponent(targetEntity);

					var targetIsBoid = _boidDataRO.HasComponent(targetEntity);
					var targetIsEnemyCitizen = _enemyCitizenDataRO.HasComponent(targetEntity);
					var targetIsCaravan = _caravanDataRO.HasComponent(targetEntity);

					// Trees, boids, enemy citizens and caravans pass regardless of side; units and
					// citizens pass only when on the side opposite the projectile; everything else
					// is tried as a building.
					var localSoundParameter = 0f;
					if (targetIsTree ||
					    targetIsBoid ||
					    targetIsEnemyCitizen ||
					    targetIsCaravan ||
					    (targetIsUnitOrCitizen &&
					     ((!iterator.IsEnemyProjectile && targetIsEnemy) ||
					      (iterator.IsEnemyProjectile && !targetIsEnemy))))
					{
						DoGroundExplosionDamage(ref iterator, ref localSoundParameter, targetEntity,
							targetIsEnemy, targetIsTree, targetIsUnitOrCitizen, ref mainHitAnyone);
					}
					else if (targetIsBuilding)
					{
						DoGroundExplosionDamageToBuilding(ref iterator, ref localSoundParameter,
							targetEntity, targetIsEnemy, processedTargets, ref mainHitAnyone);
					}

					// Keeps the largest sound parameter over all targets.
					soundParameter = math.max(localSoundParameter, soundParameter);
				}

				// The fog reveal happens at most once per explosion, after any unit or building
				// took damage.
				if (mainHitAnyone)
				{
					ProcessFogReveal(ref iterator);
				}
			}

			/// <summary>
			/// Applies one ground explosion to a point-sized target inside the radius: tree removal
			/// from the map, enemy triggering, attenuated damage to units, and a knockback vector.
			/// </summary>
			private void DoGroundExplosionDamage(ref BatchIterator iterator, ref float localSoundParameter,
				Entity targetEntity, bool targetIsEnemy, bool targetIsTree, bool targetIsUnitOrCitizen,
				ref bool hitAnyone)
			{
				var targetPosition = _translationDataRW[targetEntity].Value.xz;

				if (!targetPosition.IsInCircle(iterator.Translation.Value.xz, iterator.ProjectileData.affectRadius))
					return;

				var damage = 0f;
				// Trees are removed from the map only for non-skill explosives; skill arrows leave
				// the map untouched but still damage units.
				if (!iterator.ProjectileFlyData.Value.isExplosiveArrowsSkill && targetIsTree)
				{
					RemoveTreesFromGlobalMap(ref iterator, targetPosition);
				}
				else if (!iterator.IsEnemyProjectile && targetIsEnemy)
				{
					localSoundParameter = 2f;
					TriggerEnemyUnit(ref iterator, targetEntity, targetPosition);
				}

				// Units, citizens and caravans take damage here; trees, boids and enemy citizens
				// only get knockback.
				if (targetIsUnitOrCitizen)
				{
					damage = GatBaseDamageToArmour(ref iterator, targetEntity);
					damage = UtilityMethods.GetDamageWithAttenuation(
						math.lengthsq(targetPosition - iterator.Translation.Value.xz),
						damage,
						iterator.ProjectileData.affectRadiusSquared,
						iterator.ProjectileData.explosionAttenuationCoefficient);

					damage = ApplyExplosionDamageModifiersFromSkills(targetEntity, damage);
					DoDamage(ref iterator, targetEntity, damage);

					hitAnyone = true;
				}

				// Explosive arrows from the skill never knock targets back.
				if (iterator.ProjectileFlyData.Value.isExplosiveArrowsSkill)
					return;

				// TryAdd keeps the first vector when several explosions reach the same target in
				// one frame.
				_collectExplodedParallelRW.TryAdd(targetEntity,
					GetExplosionVector(targetEntity, iterator.ProjectileData.affectRadius,
						iterator.Translation.Value.xz));
			}

			/// <summary>
			/// Clears tree flags of the map cell under a destroyed tree and queues a minimap
			/// update; cells outside the map (index below zero) and cells without any tree flag are
			/// left alone.
			/// </summary>
			private void RemoveTreesFromGlobalMap(ref BatchIterator iterator, float2 targetPosition)
			{
				var cellIndex = _globalMap.GetFullMapCellIndexByPos(targetPosition);
				if (cellIndex < 0) return;
				if (!_fullCellMapRW_Unsafe[cellIndex].IsAllBitSet(GlobalMapCellFlags.SingleTree))
				{
					if (!_fullCellMapRW_Unsafe[cellIndex].IsAllBitSet(GlobalMapCellFlags.HardForest) &&
					    !_fullCellMapRW_Unsafe[cellIndex].IsAllBitSet(GlobalMapCellFlags.LightForest))
						return;
				}
				var cell = _fullCellMapRW_Unsafe[cellIndex];
				cell.UnsetBit(GlobalMapCellFlags.SingleTree);
				cell.UnsetBit(GlobalMapCellFlags.HardForest);
				cell.UnsetBit(GlobalMapCellFlags.LightForest);
				_fullCellMapRW_Unsafe[cellIndex] = cell;

				// One MinimapUpdateTask entity is created per cleared cell, so a blast clearing
				// several trees queues several tasks.
				var singleEntity = _changeBuffer.CreateEntity(iterator.BatchIndex);
				_changeBuffer.AddComponent<MinimapUpdateTask>(iterator.BatchIndex, singleEntity);
			}

			/// <summary>
			/// Damages a building whose bounds meet the blast circle and that belongs to the side
			/// opposite the projectile, with distance attenuation from its closest point.
			/// </summary>
			private void DoGroundExplosionDamageToBuilding(ref BatchIterator iterator, ref float localSoundParameter,
				Entity targetEntity, bool targetIsEnemy, NativeParallelHashMap<Entity, bool> processedTargets, ref bool hitAnyone)
			{
				// Recorded before the range and side checks, so a building that is out of range or
				// on the shooter's side is also skipped if met again.
				processedTargets.Add(targetEntity, false);
				if (!_buildingBaseDataRO[targetEntity].currentMapWorldBounds.CircleIntersectRect(
					    iterator.Translation.Value.xz, iterator.ProjectileData.affectRadius))
					return;

				if ((iterator.IsEnemyProjectile && targetIsEnemy) ||
				    (!iterator.IsEnemyProjectile && !targetIsEnemy))
					return;

				localSoundParameter = 1f;
				DoDamageToBuilding(ref iterator, targetEntity, true);
				hitAnyone = true;
			}

			/// <summary>
			/// Stops flight by removing ProjectileFlyData and hands the arrow over to
			/// DelayedDestroy with fixed lifetime, underground move speed and delay values.
			/// </summary>
			private void NonExplosiveHitGround(ref BatchIterator iterator)
			{
				_changeBuffer.RemoveComponent<ProjectileFlyData>(iterator.BatchIndex, iterator.Entity);

				var destroyTiny = new DelayedDestroy {timeLeft = 5f, undergroundMoveVelocity = 3f, timeDelayBeforeMove = 3f};
				_changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity, destroyTiny);

			}

			/// <summary>
			/// Moves by the current velocity, points the projectile along that velocity, then
			/// applies gravity to the vertical speed for the next step.
			/// </summary>
			private void MoveProjectile(ref BatchIterator iterator)
			{
				iterator.Translation.Value +=
					iterator.ProjectileFlyData.Value.velocity * iterator.FixedDelta;
				// The position is written back at once, because CheckProjectileHitGround reads it
				// again from the lookup next step.
				_translationDataRW[iterator.Entity] = iterator.Translation;

				//rotation
				var rotation = iterator.Rotation.Value;
				// Rotation uses the velocity before this step's gravity change.
				rotation.Value = quaternion.LookRotationSafe(iterator.ProjectileFlyData.Value.velocity,
					new float3(0f, 1f, 0f));
				iterator.Rotation.Value = rotation;

				//gravity acceleration
				var projectileFlyData = iterator.ProjectileFlyData.Value;
				// Uses the per-projectile gravity; its sign decides whether vertical speed rises
				// or falls.
				projectileFlyData.velocity.y += iterator.ProjectileFlyData.Value.gravity * iterator.FixedDelta;
				iterator.ProjectileFlyData.Value = projectileFlyData;
			}

			/// <summary>
			/// Unit hits are tested before obstacles, so a unit on the segment is hit before an
			/// obstacle on the same segment.
			/// </summary>
			private bool ProcessProjectileFly(ref BatchIterator iterator, ref Random rnd)
			{
				if (ProcessProjectileFlyIterateUnits(ref iterator, ref rnd)) return true;
				if (ProcessProjectileFlyIterateObstacles(ref iterator, ref rnd)) return true;

				return false;
			}

			/// <summary>
			/// Tests the segment travelled this step against opposite-side units; non-explosive
			/// projectiles only, since explosives react to obstacles and the ground.
			/// </summary>
			private bool ProcessProjectileFlyIterateUnits(ref BatchIterator iterator, ref Random rnd)
			{
				if (iterator.ExplosiveProjectile) return false;

				var enemiesMapRO = _enemiesSpatialMapRO;
				// Enemy projectiles search the friends map, all others the enemies map.
				if (iterator.IsEnemyProjectile)
				{
					enemiesMapRO = _friendsSpatialMapRO;
				}

				var anyKilled = false;
				var iterationFinished = false;
				// Walks the spatial cells along the step's ground segment from the previous to the
				// current position.
				enemiesMapRO.BeginTraversLineParallel(iterator.PreviousFramePosition.xz, iterator.Translation.Value.xz,
					_nativeThreadIndex);

				
				while (enemiesMapRO.TraversLineParallel(out var empty, _nativeThreadIndex))
				{
					var targetEntity = enemiesMapRO.GetCurrentEntityTraversParallel(_nativeThreadIndex);
					
					if (empty) continue;
					if (targetEntity == default) continue;
					// Buildings are handled as obstacles, not here.
					if (_buildingBaseDataRO.HasComponent(targetEntity)) continue;
					if (!_translationDataRW.HasComponent(targetEntity)) continue;

					var targetPos = _translationDataRW[targetEntity].Value;

					// Every target reached here is expected to carry UnitSizeBase, which gives the
					// cylinder used for the hit test.
					var unitRadius = _unitSizeBaseDataRO[targetEntity].value.Value.radius;
					var unitHeight = _unitSizeBaseDataRO[targetEntity].value.Value.height;

					var pass = false;
					// Multi-hit projectiles skip units already listed in their hit buffer, so one
					// unit is hit at most once per projectile.
					if (iterator.IsMultiHit && _projectileMultiHitBufferRW.HasComponent(iterator.Entity))
					{
						var buffer = _projectileMultiHitBufferRW[iterator.Entity];
						for (var i = 0; i < buffer.Length; i++)
						{
							var element = buffer[i];

							if (element.Value.Equals(targetEntity))
							{
								pass = true;
								break;
							}
						}
					}

					if (!pass)
					{
						// The 3D segment of this step is tested against the target's vertical
						// cylinder of given radius and height.
						if (math.any(UtilityMethods.LineCylinderIntersections(targetPos, unitRadius, unitHeight,
							    iterator.PreviousFramePosition, iterator.Translation.Value,
							    out _, out _)))
						{
							// Direct hits go through armor, then dodge and other skill modifiers
							// of the target.
							var damage = ApplyDirectDamageModifiersFromSkills(ref rnd, targetEntity,
								GatBaseDamageToArmour(ref iterator, targetEntity));
							DoDamage(ref iterator, targetEntity, damage);

							// Set on every hit, even when the damage is dodged to zero.
							anyKilled = true;

							// Only friendly projectiles pull enemy units into fighting back.
							if (!iterator.IsEnemyProjectile)
							{
								TriggerEnemyUnit(ref iterator, targetEntity,
									targetPos.xz);
							}

							if (iterator.IsMultiHit && _projectileMultiHitBufferRW.HasComponent(iterator.Entity))
							{
								var buffer = _projectileMultiHitBufferRW[iterator.Entity];
								buffer.Add(new ProjectileMultiHitBuffer
								{
									Value = targetEntity
								});
								
								buffer = _projectileMultiHitBufferRW[iterator.Entity];
								// Example: additionalHitsLimit 2 lets the buffer reach 3 distinct
								// targets before the projectile is finished.
								if (buffer.Length >= iterator.ProjectileData.additionalHitsLimit + 1)
								{
									iterationFinished = true;
									break;
								}
							}
							else
							{
								iterationFinished = true;
								break;
							}
						}
					}
				}

				if (anyKilled)
				{
					ProcessFogReveal(ref iterator);
				}

				// Multi-hit projectiles that have not used up their hits keep flying.
				if (!iterationFinished) return false;

				_destroyBuffer.DestroyEntity(iterator.BatchIndex, iterator.Entity);

				return true;
			}

			/// <summary>
			/// Applies the target's skills to a direct hit: Dodge, then Speeds (either can cancel
			/// the hit), then ArrowsProtection, MagicalShell, active Berserk, and an active Cocoon
			/// which zeroes it.
			/// </summary>
			private float ApplyDirectDamageModifiersFromSkills(ref Random rnd, Entity targetEntity, float damage)
			{
				if (!_skillsTagDataRO.HasComponent(targetEntity))
				{
					return damage;
				}

				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.Dodge))
				{
					_skillsUtilityRO.GetSkillData(targetEntity, out DodgeSkill dodgeSkillData);
					var dodgeChance = dodgeSkillData.dodgeChance;

					if (_lastStandSkillDataDataRO.HasComponent(targetEntity))
					{
						_skillsUtilityRO.GetSkillData(targetEntity, out LastStandSkill dodgeSkill);
						dodgeChance *= dodgeSkill.dodgeChanceMultiplier;
					}

					// Dodge chance is in percent; example: chance 20 with a LastStand multiplier
					// of 1.5 gives 30, so rolls 0 to 29 out of 0 to 99 dodge.
					if (rnd.NextInt(0, 100) < dodgeChance)
					{
						return 0f;
					}
				}

				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.Speeds))
				{
					_skillsUtilityRO.GetSkillData(targetEntity, out SpeedsSkill dodgeSkillData);
					var dodgeChance = dodgeSkillData.dodgeChance;

					if (_lastStandSkillDataDataRO.HasComponent(targetEntity))
					{
						_skillsUtilityRO.GetSkillData(targetEntity, out LastStandSkill dodgeSkill);
						dodgeChance *= dodgeSkill.dodgeChanceMultiplier;
					}

					if (rnd.NextInt(0, 100) < dodgeChance)
					{
						return 0f;
					}
				}

				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.ArrowsProtection))
				{
					_skillsUtilityRO.GetSkillData(targetEntity,
						out ArrowProtectionSkill arrowProtectionSkillData);
					damage *= arrowProtectionSkillData.takenDamageMultiplier;
				}

				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.MagicalShell))
				{
					_skillsUtilityRO.GetSkillData(targetEntity,
						out MagicalShellSkill magicalShellSkillData);
					var takenDamageMultiplier = magicalShellSkillData.takenDamageMultiplier;
					// A Pinata component lowers the MagicalShell multiplier by its
					// increaseValues.z.
					if (_pinataComponentDataRO.HasComponent(targetEntity))
					{
						takenDamageMultiplier -= _pinataComponentDataRO[targetEntity].increaseValues.z;
					}
					damage *= takenDamageMultiplier;
				}

				if (_berserkSkillDataDataRO.HasComponent(targetEntity))
				{
					if (_berserkSkillDataDataRO[targetEntity].IsInActiveState())
					{
						_skillsUtilityRO.GetSkillData(targetEntity, out BerserkSkill damageTakenMultiplier);
						damage *= damageTakenMultiplier.takenDamageMultiplier;
					}
				}

				// Cocoon zeroes damage only when the skill is enabled and its data reports the
				// active state.
				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.Cocoon))
				{
					if (_cocoonSkillDataDataRO.HasComponent(targetEntity))
					{
						if (_cocoonSkillDataDataRO[targetEntity].IsInActiveState())
						{
							damage = 0f;
						}
					}
				}

				return damage;
			}

			/// <summary>
			/// Explosions ignore Dodge, Speeds and ArrowsProtection; only Berserk, MagicalShell and
			/// Cocoon apply here.
			/// </summary>
			private float ApplyExplosionDamageModifiersFromSkills(Entity targetEntity, float damage)
			{
				if (_berserkSkillDataDataRO.HasComponent(targetEntity))
				{
					if (_berserkSkillDataDataRO[targetEntity].IsInActiveState())
					{
						_skillsUtilityRO.GetSkillData(targetEntity, out BerserkSkill damageTakenMultiplier);
						damage *= damageTakenMultiplier.takenDamageMultiplier;
					}
				}

				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.MagicalShell))
				{
					_skillsUtilityRO.GetSkillData(targetEntity,
						out MagicalShellSkill magicalShellSkillData);
					var delta = magicalShellSkillData.takenDamageMultiplier;
					if (_pinataComponentDataRO.HasComponent(targetEntity))
					{
						delta -= _pinataComponentDataRO[targetEntity].increaseValues.z;
					}
					damage *= delta;
				}
				
				// For explosions, Cocoon zeroes damage while the target has InCast, not by the
				// cocoon's own active state.
				if (_skillsUtilityRO.HasEnabledSkill(targetEntity, UnitSkillType.Cocoon))
				{
					if (_inCastDataRO.HasComponent(targetEntity))
					{
						damage = 0f;
					}
				}

				return damage;
			}

			/// <summary>
			/// Finds the first enabled obstacle on this step's segment, sticks or explodes the
			/// projectile there and returns true; returns false when nothing on the segment was
			/// hit.
			/// </summary>
			private bool ProcessProjectileFlyIterateObstacles(ref BatchIterator iterator, ref Random rnd)
			{
				_projectileObstaclesMapRO.BeginTraversLineParallel(iterator.PreviousFramePosition.xz,
					iterator.Translation.Value.xz, _nativeThreadIndex);

				// Penetration is drawn every step, hit or not, from the normalized step direction
				// times a random 1 to 2, so the random sequence advances each step.
				iterator.Penetration = math.normalizesafe(iterator.Translation.Value - iterator.PreviousFramePosition,
					default) * rnd.NextFloat(PENETRATION_VALUE_MIN, PENETRATION_VALUE_MAX);

				Entity projectileObstacleTargetEntity;
				ProjectileObstacleBase projectileObstacleBase;
				LocalToWorld projectileObstacleLocalToWorld;
				float3 intersection;
				while (true)
				{
					if (!_projectileObstaclesMapRO.TraversLineParallel(out var empty, _nativeThreadIndex))
						break;
					projectileObstacleTargetEntity =
						_projectileObstaclesMapRO.GetCurrentEntityTraversParallel(_nativeThreadIndex);

					if (empty) continue;
					if (projectileObstacleTargetEntity == default) continue;
					if (!_projectileObstacleBaseDataRO.HasComponent(projectileObstacleTargetEntity)) continue;
					if (!_localToWorldDataRO.HasComponent(projectileObstacleTargetEntity)) continue;

					projectileObstacleBase = _projectileObstacleBaseDataRO[projectileObstacleTargetEntity];

					if (!projectileObstacleBase.enabled) continue;

					projectileObstacleLocalToWorld =
						_localToWorldDataRO[projectileObstacleTargetEntity];

					// The exact 3D test against the obstacle's shape gives the intersection point
					// used for sticking and visuals.
					if (!UtilityMethods.IntersectFrustum(projectileObstacleBase, projectileObstacleLocalToWorld,
						    iterator.PreviousFramePosition,
						    iterator.Translation.Value, out intersection, out _,
						    false))
						continue;

					// True when the hit obstacle has a parent, which is the entity tested for
					// being a building or under construction.
					var parentInUse =
						_parentDataRO.HasComponent(
							projectileObstacleTargetEntity); //entity или его родитель, с которым мы столкнулись

					if (!iterator.ProjectileData.explosive)
						ProcessNonExplodeFlyBuildingHit(ref iterator, ref rnd, parentInUse,
							projectileObstacleTargetEntity,
							intersection);
					else
						ProcessExplodeFlyBuildingHit(ref iterator, parentInUse, projectileObstacleTargetEntity,
							intersection);

					// Only the first matching obstacle counts.
					return true;
				}

				return false;
			}

			/// <summary>
			/// Non-explosive obstacle hit: sticks the projectile or destroys it, then damages the
			/// parent building when it belongs to the other side.
			/// </summary>
			private void ProcessNonExplodeFlyBuildingHit(ref BatchIterator iterator, ref Random rnd,
				bool hasParent, Entity targetEntity, float3 intersection)
			{
				var parentInConstruction = hasParent &&
				                           _inConstructionDataRO.HasComponent(_parentDataRO[targetEntity]
					                           .Value);

				// A friendly projectile hitting a building under construction is destroyed and
				// does no damage at all.
				if (!iterator.IsEnemyProjectile && parentInConstruction)
				{
					_destroyBuffer.DestroyEntity(iterator.BatchIndex, iterator.Entity);
					return;
				}
				else if (!parentInConstruction)
				{
					//projectile stays stuck in the obstacle for a while
					_translationDataRW[iterator.Entity] =
						new Translation {Value = intersection + iterator.Penetration};

					_changeBuffer.RemoveComponent<ProjectileFlyData>(iterator.BatchIndex, iterator.Entity);
					_changeBuffer.AddComponent(iterator.BatchIndex, iterator.Entity,
						new ProjectileStuckData
						{
							Target = targetEntity,
							TargetRotation = rnd.NextQuaternionRotation(),
							TimeLeft = rnd.NextFloat(_arrowsStuckInObstacleTimeRange.x,
								_arrowsStuckInObstacleTimeRange.y)
						});
				}
				else
				{
					_destroyBuffer.DestroyEntity(iterator.BatchIndex, iterator.Entity);
				}

				if (!hasParent) return;
				if (!_buildingBaseDataRO.HasComponent(_parentDataRO[targetEntity].Value)) return;

				//hit Building by Unit arrow
				var buildingEntity = _parentDataRO[targetEntity].Value;
				// No damage when projectile and building are on the same side.
				if (iterator.IsEnemyProjectile && _enemyDataRO.HasComponent(buildingEntity)) return;
				if (!iterator.IsEnemyProjectile && !_enemyDataRO.HasComponent(buildingEntity)) return;

				DoDamageToBuilding(ref iterator, buildingEntity, false);
				ProcessFogReveal(ref iterator);
				
				var buildingPosition = _translationDataRW[buildingEntity].Value.xz;

				// Friendly hits on enemy buildings make enemy units near the building move toward
				// the shooter.
				if (!iterator.IsEnemyProjectile && GetShooterPosition(ref iterator, out var shooterPosition))
				{
					TriggerEnemyUnitsAround(ref iterator, buildingEntity,
						buildingPosition, true, shooterPosition);
				}
			}

			/// <summary>
			/// Explosive obstacle hit: damages an opposite-side parent building without
			/// attenuation, shows a hit visual unless the parent is under construction, and always
			/// destroys the projectile.
			/// </summary>
			private void ProcessExplodeFlyBuildingHit(ref BatchIterator iterator,
				bool hasParent, Entity targetEntity, float3 intersection)
			{
				var parentInConstruction = false;

				if (hasParent)
				{
					var buildingEntity = _parentDataRO[targetEntity].Value;
					var hasBuilding = _buildingBaseDataRO.HasComponent(buildingEntity);
					parentInConstruction = _inConstructionDataRO.HasComponent(buildingEntity);

					if (hasBuilding)
					{
						if ((iterator.IsEnemyProjectile && !_enemyDataRO.HasComponent(buildingEntity)) ||
						    (!iterator.IsEnemyProjectile && _enemyDataRO.HasComponent(buildingEntity)))
						{
							DoDamageToBuilding(ref iterator, buildingEntity, false);
							
							var buildingPosition = _translationDataRW[buildingEntity].Value.xz;

							if (!iterator.IsEnemyProjectile &&
							    GetShooterPosition(ref iterator, out var shooterPosition))
							{
								TriggerEnemyUnitsAround(ref iterator, buildingEntity,
									buildingPosition, true, shooterPosition);
							}
						}
					}
				}

				if (!parentInConstruction)
				{
					// Uses the shared collision explosion prefab rather than the projectile's own
					// prefab.
					SpawnHitVisual(ref iterator, onGround: false, fromProjectileData: false, intersection, out var explosionEntity);
					SpawnHitAudio(ref iterator, explosionEntity, 1f);
				}

				_destroyBuffer.DestroyEntity(iterator.BatchIndex, iterator.Entity);

				// Runs whether or not anything was damaged.
				ProcessFogReveal(ref iterator);
			}

			/// <summary>
			/// Gives the shooter's ground position and reports whether it may be used as a target:
			/// the shooter must still exist, and either the projectile is from a unit on a tower or
			/// the shooter stands in an area of the enemy global map.
			/// </summary>
			private bool GetShooterPosition(ref BatchIterator iterator, out float2 shooterPosition)
			{
				shooterPosition = float2.zero;
				if (!_translationDataRW.HasComponent(iterator.ProjectileFlyData.Value.sourceEntity))
					return false;

				var shooterData = _translationDataRW[iterator.ProjectileFlyData.Value.sourceEntity];
				shooterPosition = shooterData.Value.xz;
				var savedAreaId = _globalMapEnemy.GetAreaIdByPosition(shooterPosition);

				return iterator.IsUnitOnTower || savedAreaId != -1;
			}

			/// <summary>
			/// Sends a hit enemy unit, and the idle enemy units around it, toward the shooter,
			/// unless it is a caravan, already busy fighting or moving, or lacks UnitBase.
			/// </summary>
			private void TriggerEnemyUnit(ref BatchIterator iterator, Entity targetEntity, float2 targetPosition)
			{
				if (_caravanDataRO.HasComponent(targetEntity))
					return;

				if (_unitFightStateAccessorRW.StateSwitchInProgress(targetEntity)
				    || _inAttackInMoveDataRO.HasComponent(targetEntity)
				    || _inForceMoveDataRO.HasComponent(targetEntity)
				    || _inFightDataRO.HasComponent(targetEntity)
				    || !_unitBaseDataRO.HasComponent(targetEntity) //remove units without fighting components
				    || (_fightTargetDataRO.HasComponent(targetEntity) &&
				        _fightTargetDataRO[targetEntity].Target !=
				        Entity.Null)) //unit in movement mode due to wandering during stand ground
				{
					return;
				}

				if (!GetShooterPosition(ref iterator, out var shooterPosition)) return;

				// The hit unit itself goes straight to the shooter's position.
				SetTriggeredState(ref iterator, targetEntity, shooterPosition);
				TriggerEnemyUnitsAround(ref iterator, targetEntity, targetPosition, false, shooterPosition);
			}

			/// <summary>
			/// Within the trigger radius of the hit unit or building, sends each idle enemy unit
			/// inside the enemy map's areas to a free spot near the shooter.
			/// </summary>
			private void TriggerEnemyUnitsAround(ref BatchIterator iterator, Entity triggerEntity,
				float2 triggerPosition, bool triggerIsBuilding, float2 shooterPosition)
			{
				var attackTriggerRadius = 0f;

				if (!triggerIsBuilding)
					attackTriggerRadius = _unitBaseDataRO[triggerEntity].value.Value.attackTriggerRadius;
				else
					attackTriggerRadius = _buildingBaseDataRO[triggerEntity].value.Value.attackTriggerRadius;

				// A radius of zero turns triggering off for that unit or building.
				if (attackTriggerRadius == 0f) return;

				var radiusSq = attackTriggerRadius * attackTriggerRadius;

				// The search is centred on the projectile, while the radius test below is measured
				// from the trigger entity.
				_enemiesSpatialMapRO.BeginIterateParallel(iterator.Translation.Value.xz, attackTriggerRadius, 0f,
					_nativeThreadIndex);
				while (_enemiesSpatialMapRO.IterateParallel(out var empty, out _, _nativeThreadIndex))
				{
					var target = _enemiesSpatialMapRO.GetCurrentEntityParallel(_nativeThreadIndex);
					if (empty) continue;
					if (target == default) continue;

					if (_fightTargetDataRO.HasComponent(target)) continue;
					if (_inFightDataRO.HasComponent(target)) continue;
					if (_unitFightStateAccessorRW.StateSwitchInProgress(target)) continue;
					if (_buildingBaseDataRO.HasComponent(target)) continue;
					if (!_translationDataRW.HasComponent(target)) continue;

					var targetPosition = _translationDataRW[target].Value.xz;

					if (math.lengthsq(targetPosition - triggerPosition) > radiusSq)
						continue;

					if (_globalMapEnemy.GetAreaIdByPosition(targetPosition) == -1)
						continue;

					// Keeps each unit's offset from the trigger around the shooter; example:
					// shooter (10,0), trigger (50,50), unit (52,48) gives (12,−2) before snapping
					// to the first free position.
					var delta = shooterPosition + (targetPosition - triggerPosition);
					if (!_globalMapEnemy.GetFirstFreePosition(delta, out var freePos))
						continue;

					targetPosition = freePos;

					SetTriggeredState(ref iterator, target, targetPosition);
				}
			}

			/// <summary>
			/// Records a triggered unit once per thread with its first target; BuildUnique later
			/// merges the per-thread entries.
			/// </summary>
			private void SetTriggeredState(ref BatchIterator iterator, Entity triggeredEntity, float2 triggerTargetPosition)
			{
				if (!_triggeredCollectorRW.Contains(triggeredEntity, _nativeThreadIndex))
				{
					_triggeredCollectorRW.TryAdd(triggeredEntity, triggerTargetPosition, _nativeThreadIndex);
				}
			}

			/// <summary>
			/// Damages a building through armor and special rules, optionally attenuating by
			/// distance from the building's closest point to the blast, and marks the request when
			/// the building is an enemy trigger spawner.
			/// </summary>
			private void DoDamageToBuilding(ref BatchIterator iterator, Entity targetEntity, bool withAttenuation)
			{
				var damage = GatBaseDamageToArmour(ref iterator, targetEntity);

				ModifyBuildingDamageBySpecificConditions(ref iterator, ref damage, targetEntity);

				// Zero damage skips attenuation, and DoDamage skips it too.
				if (withAttenuation && damage != 0f)
				{
					damage = UtilityMethods.GetDamageWithAttenuation(
						math.lengthsq(_buildingBaseDataRO[targetEntity].currentMapWorldBounds
							.ClosestPointOnRect(iterator.Translation.Value.xz) - iterator.Translation.Value.xz),
						damage,
						iterator.ProjectileData.affectRadiusSquared,
						iterator.ProjectileData.explosionAttenuationCoefficient);
				}

				var isTrigger = _enemyTriggerSpawnerDataRO.HasComponent(targetEntity);
				DoDamage(ref iterator, targetEntity, damage, isTrigger);
			}

			/// <summary>
			/// Damage against a corpse storage is replaced by the fixed value 999999 when the
			/// projectile's source prefab has the EnemyResurrection skill enabled.
			/// </summary>
			private void ModifyBuildingDamageBySpecificConditions(ref BatchIterator iterator, ref float damage, Entity targetEntity)
			{
				if (_corpseStorageDataRO.HasComponent(targetEntity))
				{
					var shooterEntity =
						_prefabsMapRO[iterator.ProjectileFlyData.Value
							.sourceObjectId];
					if (_skillsUtilityRO.HasEnabledSkill(shooterEntity,
						    UnitSkillType.EnemyResurrection))
					{
						damage = 999999f;
					}
				}
			}

			/// <summary>
			/// Queues a HealthChangeRequest with negative damage; zero damage queues nothing.
			/// </summary>
			private void DoDamage(ref BatchIterator iterator, Entity entity, float damage, bool isDamageToTrigger = false)
			{
				if (damage == 0) return;


				// int2(-999) is passed when the target is not a trigger spawner or the shooter
				// position is unavailable; otherwise the shooter's position, truncated to int2.
				int2 shooterPosition = math.int2(-999);
				if (isDamageToTrigger)
				{
					if (GetShooterPosition(ref iterator, out float2 shooterPos))
					{
						shooterPosition = math.int2(shooterPos);
					}
				}

				var changeRequestEntity = _changeBuffer.CreateEntity(iterator.BatchIndex, _changeRequestArchetype);
				_changeBuffer.SetComponent(iterator.BatchIndex, changeRequestEntity,
					HealthChangeRequest.ApplyFromSource(-damage, entity, default, shooterPosition));
			}

			/// <summary>
			/// Spawns a hit visual that removes itself after 5 seconds, placed at the hit point and
			/// started at the current time.
			/// </summary>
			private void SpawnHitVisual(ref BatchIterator iterator, bool onGround, bool fromProjectileData,
				float3 hitPosition, out Entity explosionEntity)
			{
				if (fromProjectileData)
				{
					var cellValue = _globalMap.GetFullMapCellValueByPos(hitPosition.xz);
					// Over a water cell the water prefab is used, but only if the projectile
					// defines one (index above zero).
					var prefabIndex =
						cellValue.IsAnyBitSet(GlobalMapCellFlags.Water) && iterator.ProjectileData
																			.waterExplosionPrefab >
																		0
							? iterator.ProjectileData.waterExplosionPrefab
							: iterator.ProjectileData.explosionPrefab;

					explosionEntity = _changeBuffer.Instantiate(iterator.BatchIndex, _prefabsMapRO[prefabIndex]);
				}
				else
				{
					explosionEntity = _changeBuffer.Instantiate(iterator.BatchIndex, _collisionExplosionPrefab);
				}

				var destroyTinyData = new DelayedDestroy {timeLeft = 5f};
				_changeBuffer.AddComponent(iterator.BatchIndex, explosionEntity, destroyTinyData);
				
				var velocity = iterator.ProjectileFlyData.Value.velocity;
				velocity.y = 0f;

				// Projectile-data visuals face the horizontal flight direction; collision visuals
				// face up with their up axis against the horizontal flight direction.
				if (fromProjectileData)
				{
					_changeBuffer.SetComponent(iterator.BatchIndex, explosionEntity,
						new Rotation
						{
							Value = quaternion.LookRotationSafe(math.normalizesafe(velocity), math.up())
						});
				}
				else
				{
					_changeBuffer.SetComponent(iterator.BatchIndex, explosionEntity,
						new Rotation
						{
							Value = quaternion.LookRotationSafe(math.up(), -math.normalizesafe(velocity))
						});
				}

				// Ground visuals are lifted to y = 0.1 regardless of where below ground the
				// projectile was.
				if (onGround)
				{
					hitPosition.y = 0.1f;
				}

				_changeBuffer.SetComponent(iterator.BatchIndex, explosionEntity, new Translation {Value = hitPosition});

				var shaderStartData = new ShaderStartTime(_elapsedTime);
				_changeBuffer.AddComponent(iterator.BatchIndex, explosionEntity, shaderStartData);
			}

			/// <summary>
			/// Attaches a one-shot sound event to the visual entity, chosen by the projectile's hit
			/// sound type, with the given parameter.
			/// </summary>
			private void SpawnHitAudio(ref BatchIterator iterator, Entity explosionEntity, float soundParameter)
			{
				if (iterator.ProjectileData.hitSoundType == ProjectileHitSoundType.None) return;

				// Types without a case of their own keep this catapult sound.
				var oneShotType = MapOneShotEventType.CatapultStone;
				switch (iterator.ProjectileData.hitSoundType)
				{
					case ProjectileHitSoundType.Catapult:
					case ProjectileHitSoundType.UndeadCatapult:
						oneShotType = MapOneShotEventType.CatapultStone;
						break;
					case ProjectileHitSoundType.Trebuchet:
						oneShotType = MapOneShotEventType.TrebuchetStone;
						break;
					case ProjectileHitSoundType.ExplosiveArrow:
						oneShotType = MapOneShotEventType.ArrowExplode;
						break;
				}

				var oneshot = new OneShotEventTask
				{
					type = oneShotType,
					parameter = soundParameter
				};

				_changeBuffer.AddComponent(iterator.BatchIndex, explosionEntity, oneshot);
			}

			/// <summary>
			/// Base damage with armor: explosive-skill arrows use raw damage, others are multiplied
			/// by the armor/weapon matrix entry; example: damage 20 with multiplier 1.5 gives 30.
			/// </summary>
			private float GatBaseDamageToArmour(ref BatchIterator iterator, Entity targetEntity)
			{
				if (iterator.ProjectileFlyData.Value.isExplosiveArrowsSkill)
					return iterator.ProjectileFlyData.Value.damage;

				// Targets without ArmorData count as NoArmor.
				var armorType = _armorDataDataRO.HasComponent(targetEntity)
					? _armorDataDataRO[targetEntity].type
					: ArmorType.NoArmor;
				var multiplier =
					_armorWeaponMatrixRO[
						armorType.GetArmorWeaponMatrixIndex(iterator.ProjectileFlyData.Value.weaponType)];
				return iterator.ProjectileFlyData.Value.damage * multiplier;
			}

			/// <summary>
			/// Knockback velocity for a target: the horizontal direction from blast to target is
			/// tilted upward by an angle that grows toward the centre, and scaled by a speed from a
			/// ballistic formula using global gravity.
			/// </summary>
			private float3 GetExplosionVector(Entity e, float radius, float2 groundPos)
			{
				//target vert pos
				var start = _translationDataRW[e].Value;
				// The direction starts from the target at a fixed height, so it points upward even
				// for a target at ground level.
				start.y = _verticalObjectOffsetForExplosion;

				//vector projection on ground
				var readDirection = start - new float3(groundPos.x, 0f, groundPos.y);
				readDirection *= _explosionForceAccelerator;

				// Length of the scaled vector; it is compared with the radius, so the accelerator
				// also moves targets toward the edge angle.
				var dist = math.length(readDirection);

				//normalized direction
				readDirection = math.normalizesafe(readDirection, default);

				//start
				var origin = _translationDataRW[e].Value + readDirection;

				//angle
				var angle = math.PI * math.lerp(_anglesRange.y * 0.01f, _anglesRange.x * 0.01f,
					math.saturate(dist / radius));

				// Example for the angle: anglesRange (20,50), radius 4 and dist 2 give t = 0.5,
				// lerp(0.5, 0.2, 0.5) = 0.35 and an angle of 0.35π.
				var A = dist * -_gravityDrop;

				// Origin lies one unit from the target along the direction, so the height term
				// uses the target's height minus the origin's.
				var under = 2f * A * math.tan(angle) +
				            2f * -_gravityDrop * (_translationDataRW[e].Value.y - origin.y);

				var v = A / (math.cos(angle) * math.sqrt(under));

				// A negative value under the root falls back to speed 1.
				if (under < 0)
				{
					v = 1;
				}

				// Rodrigues' rotation formula
				var axial = math.normalizesafe(readDirection, default);
				// Rotating about the axis perpendicular to the direction and world up tilts the
				// direction by the angle.
				var axis = math.cross(axial, math.up());
				var rotationQuaternion = quaternion.AxisAngle(axis, angle);
				var vec = math.mul(rotationQuaternion, axial);

				return vec * v;
			}

			/// <summary>
			/// Reveals fog around an enemy shooter whose projectile hit, at most once per half of
			/// the reveal prefab's lifetime.
			/// </summary>
			private void ProcessFogReveal(ref BatchIterator iterator)
			{
				//spawn an entity that reveals the area around the shooter
				if (!iterator.IsEnemyProjectile || !iterator.ProjectileData.revealShooterFogOfWar) return;

				if (!_translationDataRW.HasComponent(iterator.ProjectileFlyData.Value.sourceEntity)) return;

				var prefab = _prefabsMapRO[iterator.ProjectileData.revealPrefab];
				// Example: a prefab lifetime of 6 gives 3; a reveal at time 10 blocks further
				// reveals by this shooter until time 13.
				var timeHalf = _delayedDestroyDataRO[prefab].timeLeft * 0.5f;

				// The shooter is expected to carry RevealInFogCollector whenever its projectiles
				// reveal fog.
				if (_revealInFogCollectorDataRW[iterator.ProjectileFlyData.Value.sourceEntity].revealEndTimeHalf >
				    _elapsedTime)
				{
					return;
				}

				_revealInFogCollectorDataRW[iterator.ProjectileFlyData.Value.sourceEntity] = new RevealInFogCollector
				{
					revealEndTimeHalf = _elapsedTime + timeHalf
				};

				// The reveal entity is placed at the shooter's current position.
				var entity = _changeBuffer.Instantiate(iterator.BatchIndex, prefab);
				_changeBuffer.SetComponent(iterator.BatchIndex, entity,
					_translationDataRW[iterator.ProjectileFlyData.Value.sourceEntity]);
			}

			/// <summary>
			/// Per-entity view of a batch for ProjectileFlyTrackJob: chunk-level access to the
			/// entity, tags and components, plus scratch values filled during ProcessFixedStep.
			/// </summary>
			private struct BatchIterator
			{
				private ChunkBatch _batch;

				public readonly ChunkEntity Entity;
				public ChunkTag<Enemy> IsEnemyProjectile;
				public ChunkTag<UnitOnTower> IsUnitOnTower;
				public ChunkComponent<ProjectileFlyData> ProjectileFlyData;
				public ChunkComponent<Rotation> Rotation;

				/// <summary>
				/// Start of the current step's segment, copied from Translation before each move.
				/// </summary>
				public float3 PreviousFramePosition;
				public float3 Penetration;
				public Translation Translation;

				public float FixedDelta;
				/// <summary>
				/// Filled from research data at the start of each frame's processing; its explosive
				/// and hit-limit fields drive ExplosiveProjectile and IsMultiHit.
				/// </summary>
				public ProjectileData ProjectileData;

				public BatchIterator(ref ArchetypeChunk chunk, ref ProjectileFlyTrackJob jobData, int batchIndex)
				{
					_batch = new ChunkBatch(chunk, batchIndex);
					Entity = new ChunkEntity(_batch, jobData._entityHandleRO);
					IsEnemyProjectile = new ChunkTag<Enemy>(_batch, jobData._enemyHandleRO);
					IsUnitOnTower = new ChunkTag<UnitOnTower>(_batch, jobData._unitOnTowerHandleRO);
					ProjectileFlyData = new ChunkComponent<ProjectileFlyData>(_batch, jobData._projectileFlyDataHandleRW);
					Rotation = new ChunkComponent<Rotation>(_batch, jobData._rotationHandleRW);

					FixedDelta = 0f;
					Penetration = default;
					PreviousFramePosition = default;
					Translation = default;
					ProjectileData = default;
				}

				public int ItemIndex => _batch.ItemIndex;
				public int BatchIndex => _batch.BatchIndex;

				public bool ExplosiveProjectile => ProjectileData.explosive;
				
				public bool IsMultiHit => ProjectileData.additionalHitsLimit > 0;

				public bool Next() => _batch.Next();
			}

			#endregion
		}

		/// <summary>
		/// Counts down a stuck projectile's time in its obstacle, then releases it to fall and turn
		/// until it is below y = −4, where it is destroyed.
		/// </summary>
		[NoAlias]
		[BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
		internal struct Process_stuck_projectiles_Job : IJobEntityBatchWithIndex
		{
			public EntityCommandBuffer.ParallelWriter destroyBuffer;
			public EntityCommandBuffer.ParallelWriter changeBuffer;
			public float deltaTime;
			public float gravityDrop;
			[ReadOnly] public EntityTypeHandle __eTypeHandle;
			public ComponentTypeHandle<ProjectileStuckData> __stuckDataTypeHandle;
			[ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
			[ReadOnly] public ComponentTypeHandle<Rotation> __rotationTypeHandle;
			[ReadOnly] public ComponentDataFromEntity<Parent> __Unity_Transforms_Parent_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<BuildingDestroyRequest> __Components_RawComponents_BuildingDestroyRequest_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;
			
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] ref ProjectileStuckData stuckData, [NoAlias] in Translation translation, [NoAlias] in Rotation rotation)
			{
				// A target whose parent has a destroy request or DelayedDestroy releases the
				// projectile early.
				bool destroyTarget = false;
				if (__Unity_Transforms_Parent_FromEntity.HasComponent(stuckData.Target))
				{
					var targetParent = __Unity_Transforms_Parent_FromEntity[stuckData.Target].Value;
					destroyTarget =
						__Components_RawComponents_BuildingDestroyRequest_FromEntity.HasComponent(
							targetParent) ||
						__Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(targetParent);
				}
			
				// Released when time runs out, the target no longer has Translation, or its parent
				// is being destroyed.
				if ((stuckData.TimeLeft <= 0 || !__Unity_Transforms_Translation_FromEntity.HasComponent(stuckData.Target)) || destroyTarget)
				{
					// Clearing Target to Entity.Null keeps the projectile in the falling branch on
					// later frames, since Entity.Null has no Translation.
					stuckData.TimeLeft = 0;
					stuckData.Target = Entity.Null;
			
					// DropVelocity changes by gravity × deltaTime × 3 each frame, and height drops
					// by DropVelocity × deltaTime.
					stuckData.DropVelocity -= gravityDrop * deltaTime * PROJETILE_DROP_ACCELERATION;
			
					var newTranslation = translation;
					var newRotation = rotation;
					newTranslation.Value.y -= stuckData.DropVelocity * deltaTime;
					newRotation.Value = rotation.Value.RotateTowards(stuckData.TargetRotation,
						deltaTime * PROJETILE_DROP_ROTATION_SPEED);
			
					// The check uses the height at the start of this frame, so the projectile is
					// moved one more time before the frame it is destroyed.
					if (translation.Value.y < -4)
					{
						destroyBuffer.DestroyEntity(entityInQueryIndex, e);
					}
					else
					{
						// New position and rotation go through the change buffer, since
						// Translation and Rotation are read-only in this job.
						changeBuffer.SetComponent(entityInQueryIndex, e, newTranslation);
						changeBuffer.SetComponent(entityInQueryIndex, e, newRotation);
					}
				}
				else
				{
					// While stuck, only TimeLeft changes and the projectile stays where it was
					// placed.
					stuckData.TimeLeft -= deltaTime;
				}
			}
			
			/// <summary>
			/// Runs the body for every entity in the chunk and writes the updated stuck data back
			/// into the chunk array.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
				NativeArray<ProjectileStuckData> stuckDatas = chunk.GetNativeArray(__stuckDataTypeHandle);
				NativeArray<Translation> translations = chunk.GetNativeArray(__translationTypeHandle);
				NativeArray<Rotation> rotations = chunk.GetNativeArray(__rotationTypeHandle);
				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					int entityInQueryIndex = indexOfFirstEntityInQuery + i;
					var stuckData = stuckDatas[i];
					OriginalLambdaBody(entities[i], entityInQueryIndex, ref stuckData, translations[i],
						rotations[i]);
					stuckDatas[i] = stuckData;
				}
			}
		}

		/// <summary>
		/// Sorts point-sized entities into the three per-frame maps by their world position on the
		/// ground plane.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
		[NoAlias]
		internal struct projectile_build_single_map_Job : IJobEntityBatch
		{
			public SpatialSearchMap friendsSpatialMap;
			public SpatialSearchMap enemiesSpatialMap;
			public SpatialSearchMap unitedSpatialMap;
			[ReadOnly] public EntityTypeHandle __eTypeHandle;
			[ReadOnly] public ComponentTypeHandle<LocalToWorld> __ltwTypeHandle;
			[ReadOnly] public ComponentDataFromEntity<Enemy> __Components_Enemy_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<Tree> __Components_Tree_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<Boid> __Components_Boid_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<EnemyCitizen> __Components_EnemyCitizen_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<Parent> __Unity_Transforms_Parent_FromEntity;
			[ReadOnly] public ComponentDataFromEntity<Exploded> __Components_RawComponents_Exploded_FromEntity;
			
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void OriginalLambdaBody(Entity e, [NoAlias] in LocalToWorld ltw)
			{
				var enemy = __Components_Enemy_FromEntity.HasComponent(e);
				// Trees, boids and enemy citizens count as tree-like: never in the friends map,
				// though enemy-tagged ones still go into the enemies map.
				var tree = __Components_Tree_FromEntity.HasComponent(e) ||
				           __Components_Boid_FromEntity.HasComponent(e) ||
				           __Components_EnemyCitizen_FromEntity.HasComponent(e);
				var hasParent = __Unity_Transforms_Parent_FromEntity.HasComponent(e) ||
				                __Components_RawComponents_Exploded_FromEntity.HasComponent(e);

				if (enemy)
				{
					enemiesSpatialMap.AddParallel(ltw.Position.xz, e);
				}
				else if (!tree)
				{
					friendsSpatialMap.AddParallel(ltw.Position.xz, e);
				}

				// Tree-like entities with a Parent or Exploded are kept out of the united map, so
				// ground explosions skip them; all others are added.
				if (!tree || !hasParent)
				{
					unitedSpatialMap.AddParallel(ltw.Position.xz, e);
				}
			}
			
			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
				NativeArray<LocalToWorld> localToWorlds = chunk.GetNativeArray(__ltwTypeHandle);
				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					OriginalLambdaBody(entities[i], localToWorlds[i]);
				}
			}
		}

		/// <summary>
		/// Adds every live building to the united map by its current world bounds.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
		[NoAlias]
		internal struct projectile_build_united_map_Job : IJobEntityBatch
		{
			public SpatialSearchMap unitedSpatialMap;
			[ReadOnly] public EntityTypeHandle __eTypeHandle;
			[ReadOnly] public ComponentTypeHandle<BuildingBase> __buildingBaseTypeHandle;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void OriginalLambdaBody(Entity e, [NoAlias] in BuildingBase buildingBase)
			{
				unitedSpatialMap.Add(e, buildingBase.currentMapWorldBounds);
			}
			
			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
				NativeArray<BuildingBase> buildingBases = chunk.GetNativeArray(__buildingBaseTypeHandle);
				int count = chunk.Count;
				for (int i = 0; i != count; i++)
				{
					OriginalLambdaBody(entities[i], buildingBases[i]);
				}
			}
		}

		/// <summary>
		/// For each unique triggered unit, adds InAttackInMove and InDefend toward its target, sets
		/// the matching fight-state flags, and requests navigation there.
		/// </summary>
		[BurstCompile]
		internal struct ProcessTriggered : IJobParallelForDefer
		{
			[ReadOnly] public NativeArray<EntityMappable> _triggeredDeferredListRO;
			[ReadOnly] public NativeParallelHashMap<EntityMappable, float2> _triggeredUniqueMapRO;

			[NativeDisableParallelForRestriction]
			public ComponentDataFromEntity<Navigation.AgentTarget> _navigationAgentTargetDataRW;

			[NativeDisableParallelForRestriction]
			public ComponentDataFromEntity<Navigation.AgentStatus> _navigationAgentStatusDataRW;

			public UnitFightState.Accessor _unitFightStateAccessorRW;

			public EntityCommandBuffer.ParallelWriter _changeBuffer;
			public Navigation _navigationUtility;

			public void Execute(int index)
			{
				var triggeredEntity = _triggeredDeferredListRO[index];
				// The target position comes from the merged map, so each unit gets exactly one
				// entry even if several threads triggered it.
				var triggerTargetPosition = _triggeredUniqueMapRO[triggeredEntity];

				// The list index doubles as the command buffer sort key.
				_changeBuffer.AddComponent(index, triggeredEntity.Entity, new InAttackInMove(triggerTargetPosition));
				_changeBuffer.AddComponent(index, triggeredEntity.Entity,
					new InDefend(triggerTargetPosition, default));

				// Flags are set between BeginStateSwitch and EndStateSwitch on the shared
				// accessor.
				var newState = _unitFightStateAccessorRW.BeginStateSwitch(triggeredEntity.Entity);
				newState.AddState(UnitFightStates.InDefend | UnitFightStates.InAttackInMove);
				_unitFightStateAccessorRW.EndStateSwitch(triggeredEntity.Entity, ref newState);

				// Triggered units are expected to carry navigation target and status; both are
				// updated in place by the request.
				var agentTarget = _navigationAgentTargetDataRW[triggeredEntity.Entity];
				var status = _navigationAgentStatusDataRW[triggeredEntity.Entity];
				_navigationUtility.Request(triggerTargetPosition, ref agentTarget, ref status);
				_navigationAgentTargetDataRW[triggeredEntity.Entity] = agentTarget;
				_navigationAgentStatusDataRW[triggeredEntity.Entity] = status;
			}
		}

		/// <summary>
		/// Copies knockback keys into their deferred list and merges the per-thread trigger
		/// collector into the unique map, then copies its keys too.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
		[NoAlias]
		private struct ProjectileTrackSystem_LambdaJob_3_Job : IJob
		{
			public NativeList<Entity> collectExplodedDeferredList;
			public NativeList<EntityMappable> collectTriggeredDeferredList;
			public UniquePerThreadHashMap<EntityMappable, float2> triggeredCollector;
			public NativeParallelHashMap<EntityMappable, float2> triggeredUniqueMap;
			public NativeParallelHashMap<Entity, float3> collectExploded;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void OriginalLambdaBody()
			{
				var keys = collectExploded.GetKeyArray(Allocator.Temp);
				collectExplodedDeferredList.AddRange(keys);
				// Must run before the unique map's keys are read, since BuildUnique fills that
				// map.
				triggeredCollector.BuildUnique(triggeredUniqueMap);
				collectTriggeredDeferredList.AddRange(triggeredUniqueMap.GetKeyArray(Allocator.Temp));
			}

			public void Execute()
			{
				OriginalLambdaBody();
			}
		}

		/// <summary>
		/// Empties the unique trigger map, both deferred lists and the knockback map, then raises
		/// the knockback map's capacity to at least countBad.
		/// </summary>
		[BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
		[NoAlias]
		private struct projectile_clear_Job : IJob
		{
			public NativeParallelHashMap<Entity, float3> collectExploded;
			public NativeList<Entity> collectExplodedDeferredList;
			public NativeParallelHashMap<EntityMappable, float2> triggeredUniqueMap;
			public NativeList<EntityMappable> triggeredDeferredList;
			public int countBad;

			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void OriginalLambdaBody()
			{
				triggeredUniqueMap.Clear();
				triggeredDeferredList.Clear();
				collectExplodedDeferredList.Clear();
				collectExploded.Clear();
				// Capacity only grows; the parallel writer in the flight job cannot make room
				// itself.
				if (collectExploded.Capacity < countBad)
				{
					collectExploded.Capacity = countBad;
				}
			}

			public void Execute()
			{
				OriginalLambdaBody();
			}
		}

		/// <summary>
		/// Starts knockback for each entity with a recorded explosion vector, unless it is already
		/// exploded or immune to knockdown.
		/// </summary>
		[BurstCompile]
		internal struct ProcessExploded : IJobParallelForDefer
		{
			[ReadOnly] public float AfterExplosionDelay;
			[ReadOnly] public float Time;
			[ReadOnly] public ComponentDataFromEntity<Unemployed> UnemployedData;
			[ReadOnly] public ComponentDataFromEntity<Exploded> ExplodedData;
			
			[ReadOnly] public NativeArray<Entity> Exploded;
			[ReadOnly] public NativeParallelHashMap<Entity, float3> ShootingVectors;
			[ReadOnly] public SkillsUtility SkillsUtility;
			[ReadOnly] public GameStateArchetypesStorage GameStateArchetypesStorage;
			public EntityCommandBuffer.ParallelWriter Buffer;
			public ThreadRandom Random;

			public void Execute(int index)
			{
				var triggeredEntity = Exploded[index];

				// An entity already flying from an earlier explosion keeps its current knockback.
				if (ExplodedData.HasComponent(triggeredEntity))
				{
					return;
				}

				ref var rnd = ref Random.GetRandomRef();

				// KnockdownImmunity blocks knockback entirely.
				if (SkillsUtility.HasEnabledSkill(triggeredEntity, UnitSkillType.KnockdownImmunity))
				{
					return;
				}

				// Velocity comes from the explosion vector; delay is the global delay ±2 seconds
				// and rotation a random value from 0 to 360 on each axis.
				Buffer.AddComponent(index, triggeredEntity, new Exploded
				{
					Velocity = ShootingVectors[triggeredEntity].xyz,

					Delay = AfterExplosionDelay + rnd.NextFloat(-2f, 2f),
					Rotation = rnd.NextFloat3(float3.zero, new float3(360)),
				});

				Buffer.AddComponent<ExplodedInFly>(index, triggeredEntity);

				// Knocking back an unemployed entity also queues a population game-state update.
				if (UnemployedData.HasComponent(triggeredEntity))
				{
					GameStateArchetypesStorage.UpdateGameState(index, Buffer,
						GameStateUpdateTaskType.Population);
				}
			}
		}
		#endregion
	}
}
