/*
 * Each simulation update rebuilds spatial search maps of friendly and enemy targets, buildings,
 * projectile obstacles and corpses, then runs a parallel attack search over every unit that can
 * fight, and finally schedules a cleanup job over unit fight state. The maps are lazily
 * initialized when the system starts running and disposed when it is destroyed. The unit maps are
 * cleared and refilled every update. The building, projectile obstacle and corpse maps are
 * refreshed through change checks or the last system version. All work is chained through
 * Dependency, so the search job sees fully built maps. Read dependencies on the global maps and
 * skills container are taken before the search job and registered after it.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ProjectileObstacleBase = Components.RawComponents.ProjectileObstacleBase;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;
using Unity.Transforms;
using Utility;
using NativeContainers = Utility.NativeContainers;

namespace Systems.FightSystems
{
	[UpdateInGroup(typeof(FightGroup))]
	public partial class AttackSearchSystem : SystemBaseSimulation
	{
		#region Constants --------------------------------------------------------------------

		/// <summary>
		/// Grid resolution for the unit and corpse maps, passed to LazyInitialize in
		/// OnStartRunning.
		/// </summary>
		private const int SEARCH_RESOLUTION = 20;

		/// <summary>
		/// Half resolution, 20 &gt;&gt; 1 = 10, used for the building and projectile obstacle maps.
		/// </summary>
		private const int SEARCH_RESOLUTION_HALF = SEARCH_RESOLUTION >> 1;
		private const float SEARCH_SIEGE_RADIUS = 0.1f;
		private const float TARGET_MOVE_DELTA_SQUARED = 1;
		private const float SWITCH_MAX_DISTANCE = 5;
		private const float SWITCH_MAX_DISTANCE_RANGE = 30;
		/// <summary>
		/// Kept equal to SWITCH_MAX_DISTANCE_RANGE squared (30 × 30 = 900), so changing one of the
		/// two means changing the other as well.
		/// </summary>
		private const float SWITCH_MAX_DISTANCE_RANGE_SQ = 900;

		#endregion

		#region Fields -----------------------------------------------------------------------

		/// <summary>
		/// Every live enemy unit or building, the source for the all-enemies map.
		/// </summary>
		private EntityQuery _queryEnemy;
		/// <summary>
		/// The three priority queries split enemy units by their priority tags; they are built in
		/// PrepareEnemyQueries.
		/// </summary>
		private EntityQuery _queryEnemyHighPriority;
		private EntityQuery _queryEnemyMediumPriority;
		private EntityQuery _queryEnemyLowPriority;
		/// <summary>
		/// Friendly units, buildings and citizens that can be targeted; the source for the
		/// all-friends map.
		/// </summary>
		private EntityQuery _queryFriendly;
		/// <summary>
		/// Change detector for buildings; it only decides whether the building maps get rebuilt.
		/// </summary>
		private EntityQuery _queryBuildingUnited;
		/// <summary>
		/// Units the attack search job runs over.
		/// </summary>
		private EntityQuery _processQuery;
		private EntityQuery _queryProjectileObstacles;
		private EntityQuery _corpsesQuery;
		private EntityQuery _enemyCorpsesQuery;

		/// <summary>
		/// Unit maps are cleared and refilled every update; building, obstacle and corpse maps keep
		/// their contents between updates until they are refreshed.
		/// </summary>
		private SpatialSearchMap _friendsSpatialMapAll;
		private SpatialSearchMap _enemiesSpatialMapAll;
		private SpatialSearchMap _enemiesSpatialMapHighPriority;
		private SpatialSearchMap _enemiesSpatialMapMediumPriority;
		private SpatialSearchMap _enemiesSpatialMapLowPriority;
		private SpatialSearchMap _enemiesBuildingSpatialMap;
		private SpatialSearchMap _friendsBuildingSpatialMap;
		private SpatialSearchMap _projectileObstaclesMap;
		private SpatialSearchMap _corpsesMap;
		private SpatialSearchMap _enemyCorpsesMap;

		/// <summary>
		/// Utility data bound to the obstacle and corpse queries in OnCreateSimulation and consumed
		/// by the populate calls.
		/// </summary>
		private SpatialMapUtilityData _projectileObstaclesMapUtility;
		private SpatialMapUtilityData _corpsesMapUtility;
		private SpatialMapUtilityData _enemyCorpsesMapUtility;
		private Components.Navigation _navigationUtility;

		#endregion

		#region Queries ----------------------------------------------------------------------

		/// <summary>
		/// Queries scheduled against by the job planning helpers at the bottom of the class.
		/// </summary>
		private EntityQuery AttackSearch_PopulateBuildingsMap_Query;
		private EntityQuery AttackSearch_PopulateUnitsMap_Query;
		private EntityQuery Attack_Search_InconsistentStateCleanup_Query;

		/// <summary>
		/// Type handles must be refreshed with Update(this) right before each schedule, which the
		/// planning helpers do.
		/// </summary>
		private ComponentTypeHandle<BuildingBase> __Components_BuildingBase_RO_ComponentTypeHandle;
		private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;

		#endregion

		[Attributes.ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			// Enemy queries are created first; the friendly query below excludes Enemy, so an
			// entity belongs to at most one side.
			PrepareEnemyQueries();

			// A target counts as friendly if it has any of Unit, BuildingBase or Citizen. It must
			// not be inside, dead, a trap, pending destruction or exploded in flight.
			_queryFriendly = GetEntityQuery(new EntityQueryDesc()
			{
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<Citizen>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<SpikeTrapBase>(),
					ComponentType.ReadOnly<MineTrapBase>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<ExplodedInFly>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>()
				}
			});

			// Traps are left out, just as in the friendly query, so traps never enter the building
			// maps.
			_queryBuildingUnited = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<SpikeTrapBase>(),
					ComponentType.ReadOnly<MineTrapBase>(),
					ComponentType.ReadOnly<Dead>()
				}
			});
			// With the order version filter, IsEmpty in OnUpdateSimulation is false only when some
			// matching chunk had entities added, removed or moved since the system last ran.
			_queryBuildingUnited.SetOrderVersionFilter();

			// A unit is processed if it is melee, ranged or cast-only. MoveHeading and the
			// navigation agent target and status are read-write because the search job may
			// redirect the unit. Units that are force-moving, at an attack point, training,
			// disabled or dead are skipped.
			_processQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<UnitBase>(),
					ComponentType.ReadOnly<UnitSizeBase>(),
					ComponentType.ReadOnly<UnitSearchFilterState>(),
					ComponentType.ReadWrite<MoveHeading>(),
					ComponentType.ReadOnly<Translation>(),
					ComponentType.ReadWrite<Components.Navigation.AgentTarget>(),
					ComponentType.ReadWrite<Components.Navigation.AgentStatus>()
				},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<CastOnlyUnit>(),
					ComponentType.ReadOnly<MeleeUnit>(),
					ComponentType.ReadOnly<RangeUnit>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<InForceMove>(),
					ComponentType.ReadOnly<InAttackPoint>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<WaveUnitDisabled>(),
					ComponentType.ReadOnly<SpikeTrapBase>(),
					ComponentType.ReadOnly<MineTrapBase>(),
					ComponentType.ReadOnly<InTraining>(),
					ComponentType.ReadOnly<GhostCitizen>(),
				}
			});

			// Parent and LocalToWorld are required, so only parented obstacle entities with a
			// world transform are mapped.
			_queryProjectileObstacles = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<LocalToWorld>(),
					ComponentType.ReadOnly<ProjectileObstacleBase>(),
					ComponentType.ReadOnly<Parent>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<DelayedDestroy>()
				}
			});

			// Non-enemy corpses whose death has been processed. Reserved, stored, summoned,
			// caravan and emptied-resource corpses are excluded.
			_corpsesQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new[]
				{
					ComponentType.ReadOnly<Translation>(),
					ComponentType.ReadOnly<DeadProcessed>()
				},
				None = new[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Parent>(),
					ComponentType.ReadOnly<Reserved>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<Summoned>(),
					ComponentType.ReadOnly<Caravan>(),
					ComponentType.ReadOnly<OnStorage>(),
					ComponentType.ReadOnly<DeadInProgress>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<SourceResourceEmpty>()
				}
			});

			// Enemy corpses use a shorter exclusion list than friendly corpses; for example,
			// storage and caravan tags are not excluded.
			_enemyCorpsesQuery = GetEntityQuery(new EntityQueryDesc
			{
				All = new[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Translation>(),
					ComponentType.ReadOnly<DeadProcessed>()
				},
				None = new[]
				{
					ComponentType.ReadOnly<Parent>(),
					ComponentType.ReadOnly<Reserved>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<Summoned>(),
					ComponentType.ReadOnly<DeadInProgress>()
				}
			});

			// Without these three singletons the update does not run at all.
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

			// Each utility is tied to the query that later populates its matching map.
			_projectileObstaclesMapUtility = SpatialMapUtilityData.Initialize(_queryProjectileObstacles);
			_corpsesMapUtility = SpatialMapUtilityData.Initialize(_corpsesQuery);
			_enemyCorpsesMapUtility = SpatialMapUtilityData.Initialize(_enemyCorpsesQuery);
			_navigationUtility = Components.Navigation.Initialize(this);
		}

		private void PrepareEnemyQueries()
		{
			// This query also includes enemy buildings, while the three priority queries below
			// require Unit.
			_queryEnemy = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
				},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<BuildingBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<ExplodedInFly>(),
					ComponentType.ReadOnly<WaveUnitDisabled>(),
				}
			});
			// High takes units tagged High but not Medium, Medium takes the reverse, and Low takes
			// units with neither tag. An enemy tagged with both High and Medium lands in none of
			// the three priority maps, though it is still in the all-enemies map.
			_queryEnemyHighPriority = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<HighPriorityUnit>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<MediumPriorityUnit>(),
					ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<ExplodedInFly>(),
					ComponentType.ReadOnly<WaveUnitDisabled>(),
				}
			});
			_queryEnemyMediumPriority = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<MediumPriorityUnit>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<HighPriorityUnit>(),
					ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<ExplodedInFly>(),
					ComponentType.ReadOnly<WaveUnitDisabled>(),
				}
			});
			_queryEnemyLowPriority = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unit>(),
					ComponentType.ReadOnly<Enemy>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<HighPriorityUnit>(),
					ComponentType.ReadOnly<MediumPriorityUnit>(),
					ComponentType.ReadOnly<IsInside>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<ExplodedInFly>(),
					ComponentType.ReadOnly<WaveUnitDisabled>(),
				}
			});
		}

		[Attributes.ExcludeFromDocs]
		protected override void OnStartRunning()
		{
			// OnStartRunning runs every time the system resumes, so initialization goes through
			// LazyInitialize here rather than in OnCreateSimulation.
			_friendsSpatialMapAll.LazyInitialize(this, SEARCH_RESOLUTION);
			_enemiesSpatialMapAll.LazyInitialize(this, SEARCH_RESOLUTION);
			_enemiesSpatialMapHighPriority.LazyInitialize(this, SEARCH_RESOLUTION);
			_enemiesSpatialMapMediumPriority.LazyInitialize(this, SEARCH_RESOLUTION);
			_enemiesSpatialMapLowPriority.LazyInitialize(this, SEARCH_RESOLUTION);

			// Building and obstacle maps use the coarser half resolution; corpse maps use the full
			// one.
			_friendsBuildingSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION_HALF, true, false);
			_enemiesBuildingSpatialMap.LazyInitialize(this, SEARCH_RESOLUTION_HALF, true, false);
			_projectileObstaclesMap.LazyInitialize(this, SEARCH_RESOLUTION_HALF, true, false);
			_corpsesMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
			_enemyCorpsesMap.LazyInitialize(this, SEARCH_RESOLUTION, true, false);
		}

		[Attributes.ExcludeFromDocs]
		protected override void OnDestroy()
		{
			// Every map and utility allocated by this class is disposed here.
			_friendsSpatialMapAll.SafeDispose();
			_enemiesSpatialMapAll.SafeDispose();
			_enemiesSpatialMapHighPriority.SafeDispose();
			_enemiesSpatialMapMediumPriority.SafeDispose();
			_enemiesSpatialMapLowPriority.SafeDispose();
			_friendsBuildingSpatialMap.SafeDispose();
			_enemiesBuildingSpatialMap.SafeDispose();
			_projectileObstaclesMap.SafeDispose();
			_enemyCorpsesMap.SafeDispose();
			_corpsesMap.SafeDispose();
			_projectileObstaclesMapUtility.SafeDispose();
			_enemyCorpsesMapUtility.SafeDispose();
			_corpsesMapUtility.SafeDispose();
		}

		[Attributes.ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// Stays default when buildings are unchanged. Combining it at the Dependency merge
			// then adds nothing, and the building maps keep last update's contents.
			JobHandle jobHandle = default;

			bool buildingsUpdated = !_queryBuildingUnited.IsEmpty;

			// These locals are what every job scheduled in this update receives.
			SpatialSearchMap friendsBuildingSpatialMap = _friendsBuildingSpatialMap;
			SpatialSearchMap enemiesBuildingSpatialMap = _enemiesBuildingSpatialMap;
			SpatialSearchMap enemiesSpatialMapHighPriority = _enemiesSpatialMapHighPriority;
			SpatialSearchMap enemiesSpatialMapMediumPriority = _enemiesSpatialMapMediumPriority;
			SpatialSearchMap enemiesSpatialMapLowPriority = _enemiesSpatialMapLowPriority;
			SpatialSearchMap friendsSpatialMapAll = _friendsSpatialMapAll;
			SpatialSearchMap enemiesSpatialMapAll = _enemiesSpatialMapAll;

			// The search job records its commands through this parallel writer.
			var mSGEvents = ChangeCommandBuffer.AsParallelWriter();

			if(buildingsUpdated)
			{
				// Clearing must finish before repopulating, so the populate job depends on the
				// clear job.
				JobHandle clearMapsJob = AttackSearchSystem_LambdaJob_3_Execute(friendsBuildingSpatialMap, enemiesBuildingSpatialMap, Dependency);
				jobHandle = AttackSearch_PopulateBuildingsMap_Execute(friendsBuildingSpatialMap, enemiesBuildingSpatialMap, clearMapsJob);
			}

			// All five clears start from the same Dependency and may run concurrently. Each one
			// also checks map capacity against its query before the fill.
			var friendsAllArrayJob = friendsSpatialMapAll.ClearAndCheckCapacityAsync(_queryFriendly, Dependency);
			var enemiesAllArrayJob = enemiesSpatialMapAll.ClearAndCheckCapacityAsync(_queryEnemy, Dependency);
			var enemiesArrayJob = JobHandle.CombineDependencies(enemiesSpatialMapHighPriority.ClearAndCheckCapacityAsync(_queryEnemyHighPriority, Dependency),
				enemiesSpatialMapMediumPriority.ClearAndCheckCapacityAsync(_queryEnemyMediumPriority, Dependency),
				enemiesSpatialMapLowPriority.ClearAndCheckCapacityAsync(_queryEnemyLowPriority, Dependency)
			);
			
			// The fill waits on all five clear jobs, because it writes into all five unit maps in
			// one pass.
			JobHandle fillMaps = AttackSearch_PopulateUnitsMap_Execute(enemiesSpatialMapHighPriority,
				enemiesSpatialMapMediumPriority, enemiesSpatialMapLowPriority,
				friendsSpatialMapAll, enemiesSpatialMapAll,
				JobHandle.CombineDependencies(friendsAllArrayJob, enemiesAllArrayJob, enemiesArrayJob)
			);
			
			var unitFightStateAccessor = UnitFightState.Accessor.InitializeAccessor(this, false);

			// Merges the unit fill with the building rebuild, if any, before the singleton read
			// dependencies are added.
			Dependency = JobHandle.CombineDependencies(fillMaps, jobHandle);
			Dependency = this.GetReadDependency<GlobalMapEnemySingleton>(Dependency);
			Dependency = this.GetReadDependency<GlobalMapFriendlySingleton>(Dependency);
			Dependency = this.GetReadDependency<SkillsContainerSingleton>(Dependency);

			// Containers are fetched only after their read dependencies are folded into
			// Dependency.
			var skillsContainer = this.GetContainer<SkillsContainer, SkillsContainerSingleton>();
			var skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);

			var gridMapFriendly = this.GetContainer<NativeContainers.GlobalMap, GlobalMapFriendlySingleton>();
			var gridMapEnemy = this.GetContainer<NativeContainers.GlobalMap, GlobalMapEnemySingleton>();
			
			// Must run after the global maps are fetched, because their update flags decide
			// whether obstacles are rebuilt.
			BuildProjectileObstaclesMap(gridMapFriendly, gridMapEnemy);
			// The two corpse maps are chained one after the other on Dependency, and each gets
			// LastSystemVersion from the populate call.
			Dependency = _corpsesMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _corpsesMapUtility);
			Dependency = _enemyCorpsesMap.PopulateSpatialMapDeferredPointParallel(this, Dependency, LastSystemVersion, _enemyCorpsesMapUtility);

			_navigationUtility.Update(this);

			var projectileObstaclesMap = _projectileObstaclesMap;
			var corpsesMap = _corpsesMap;
			var enemyCorpsesMap = _enemyCorpsesMap;
			
			// The job gets every map, accessor and utility built above. It must be created after
			// navigation is updated.
			var attackSearchJob = AttackSearchJob.GetJob(this, mSGEvents, friendsSpatialMapAll, enemiesSpatialMapAll,
				enemiesSpatialMapHighPriority, enemiesSpatialMapMediumPriority, enemiesSpatialMapLowPriority,
				friendsBuildingSpatialMap, enemiesBuildingSpatialMap, projectileObstaclesMap, corpsesMap, enemyCorpsesMap,
				unitFightStateAccessor, skillsUtility, gridMapFriendly, gridMapEnemy, _navigationUtility);
			
			// Runs in parallel over the process query, after every map population in the chain.
			Dependency = attackSearchJob.ScheduleParallel(_processQuery, Dependency);
			
			// Registering these reads makes later writers of the global maps and skills container
			// wait for the search job.
			this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
			this.AddReadDependency<GlobalMapEnemySingleton>(Dependency);
			this.AddReadDependency<SkillsContainerSingleton>(Dependency);

			// Scheduled onto Dependency, so the cleanup runs only after the search job finishes.
			Attack_Search_InconsistentStateCleanup_Execute(unitFightStateAccessor);
		}
		
		/// <summary>
		/// When neither global map reports updates, the obstacle map keeps its previous contents
		/// and nothing is scheduled.
		/// </summary>
		private void BuildProjectileObstaclesMap(NativeContainers.GlobalMap globalMapFriendly, NativeContainers.GlobalMap globalMapEnemy)
		{
			if (globalMapFriendly.HasUpdates || globalMapEnemy.HasUpdates)
			{
				Dependency = _projectileObstaclesMap.PopulateSpatialMapBounds(this, Dependency, LastSystemVersion, _projectileObstaclesMapUtility);
			}
		}
		
		#region Jobs Planning

		/// <summary>
		/// Scheduled single-threaded with Schedule, so one job writes both building maps, choosing
		/// a map per building by its Enemy, construction and work-collector data.
		/// </summary>
		private JobHandle AttackSearch_PopulateBuildingsMap_Execute(SpatialSearchMap friendsBuildingSpatialMap, SpatialSearchMap enemiesBuildingSpatialMap, JobHandle __inputDependency)
		{
			__Components_BuildingBase_RO_ComponentTypeHandle.Update(this);

			return new AttackSearch_PopulateBuildingsMap_Job
			{
				friendsBuildingSpatialMap = friendsBuildingSpatialMap,
				enemiesBuildingSpatialMap = enemiesBuildingSpatialMap,
				__eTypeHandle = GetEntityTypeHandle(),
				__buildingBaseDataTypeHandle = __Components_BuildingBase_RO_ComponentTypeHandle,
				__Components_Enemy_FromEntity = GetComponentDataFromEntity<Enemy>(true),
				__Components_RawComponents_InConstruction_FromEntity = GetComponentDataFromEntity<InConstruction>(true),
				__Components_RawComponents_ConstructionWorkCollector_FromEntity = GetComponentDataFromEntity<ConstructionWorkCollector>(true),
			}.Schedule(AttackSearch_PopulateBuildingsMap_Query, __inputDependency);
		}

		/// <summary>
		/// Scheduled in parallel. Each unit is written into the all-friends or all-enemies map, and
		/// enemies also into one priority map, according to its Enemy and UnitBase data.
		/// </summary>
		private JobHandle AttackSearch_PopulateUnitsMap_Execute(SpatialSearchMap enemiesSpatialMapHighPriority,
			SpatialSearchMap enemiesSpatialMapMediumPriority, SpatialSearchMap enemiesSpatialMapLowPriority,
			SpatialSearchMap friendsSpatialMapAll, SpatialSearchMap enemiesSpatialMapAll,
			JobHandle __inputDependency)
		{
			__Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);

			return new AttackSearch_PopulateUnitsMap_Job
			{
				enemiesSpatialMapHighPriority = enemiesSpatialMapHighPriority,
				enemiesSpatialMapMediumPriority = enemiesSpatialMapMediumPriority,
				enemiesSpatialMapLowPriority = enemiesSpatialMapLowPriority,
				friendsSpatialMapAll = friendsSpatialMapAll,
				enemiesSpatialMapAll = enemiesSpatialMapAll,
				__eTypeHandle = GetEntityTypeHandle(),
				__translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
				__Components_Enemy_FromEntity = GetComponentDataFromEntity<Enemy>(true),
				__Components_UnitBase_FromEntity = GetComponentDataFromEntity<UnitBase>(true),
			}.ScheduleParallel(AttackSearch_PopulateUnitsMap_Query, __inputDependency);
		}

		/// <summary>
		/// Uses the same fight state accessor that was handed to the search job.
		/// </summary>
		private void Attack_Search_InconsistentStateCleanup_Execute(UnitFightState.Accessor unitFightStateAccessor)
		{
			Attack_Search_InconsistentStateCleanup_Job jobData = new Attack_Search_InconsistentStateCleanup_Job();
			jobData.unitFightStateAccessor = unitFightStateAccessor;
			jobData.__eTypeHandle = GetEntityTypeHandle();

			Dependency = jobData.ScheduleParallel(Attack_Search_InconsistentStateCleanup_Query, Dependency);
		}

		// BuildingsMap LambdaJob_3
		private JobHandle AttackSearchSystem_LambdaJob_3_Execute(SpatialSearchMap friendsBuildingSpatialMap, SpatialSearchMap enemiesBuildingSpatialMap, JobHandle __inputDependency)
		{
			// A single job with no query that clears both building maps ahead of the populate job.
			return new AttackSearchSystem_LambdaJob_3_Job
			{
				friendsBuildingSpatialMap = friendsBuildingSpatialMap,
				enemiesBuildingSpatialMap = enemiesBuildingSpatialMap
			}.Schedule(__inputDependency);
		}

		#endregion
	}
}
