/*
 * Holds the entity queries built when AttackSearchSystem is created, and the full field set of its
 * Burst-compiled per-batch job. One query feeds a map of standing buildings and one feeds a map of
 * living units, citizens and caravans. A third query finds units caught in a contradictory
 * fight-and-forced-move state. The job reads its own chunk through type handles and reaches other
 * entities through lookups. Those other entities include targets, buildings and corpses. The job
 * finds candidates through spatial maps and records structural changes in a command buffer instead
 * of applying them.
 */
using System.Runtime.CompilerServices;
using Components;
using static Components.Navigation;
using Components.RawComponents;
using Components.RawComponents.CastSkillsComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.Skills;
using Components.Structs;
using ScriptableObjectDefinitions.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.NativeContainers;

#pragma warning disable 618

namespace Systems.FightSystems
{
    /*
     * Units that are subject to this system can be in one of these states:
     *      FirstSearch: New unit; only subject to this system once
     *      InFight: In attack mode taking an action each AttackAnimEnterTime
     *      Proceeding: After first search, move towards target, do nothing else
     *      OnTower: Unit in defence on a tower; only subject to this system to resolve attack cooldown if automatic attack
     *      InForceMove: Unit given order to move to specific location
     *      InForceAttack: Unit given order to attack specific target
     *      InAttackInMove: Unit attacking/casting without being in range
     *      InForceCast: Unit given order to cast specific target
     *      InDefend: Unit given order to remain close to certain area
     *      InPatrol: Unit given order to remain between two points
     *      InHold: Unit given order to remain in position and attack whatever enemy comes in range
     *      InCocoon: Unit encapsulated inside a cocoon; cocoon decides its next action
     *      Dead: Unit health <= 0; remove from all searches, play death animation and remove unit
     *      IncorrectActionCleanup: Units that have one of the above states but are missing some components for its correct operation
     */

    public partial class AttackSearchSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Adding this to a rectangle stored as (minX, minY, maxX, maxY) grows each side by 0.1.
        /// For example, (0, 0, 5, 5) becomes (-0.1, -0.1, 5.1, 5.1).
        /// </summary>
        private static readonly float4 BOUNDS_OFFSET = new float4(-0.1f, -0.1f, 0.1f, 0.1f);
        /// <summary>
        /// This is static readonly and not const, so code in other assemblies reads the current
        /// value at run time instead of a copy baked in when they are compiled.
        /// </summary>
        public static readonly int MEDIUM_POWER_LEVEL_START = 2;
        /// <summary>
        /// The high band starts ten times above the medium start of 2, so the medium band spans at
        /// least the values 2 through 19.
        /// </summary>
        public static readonly int HIGH_POWER_LEVEL_START = 20;

        /// <summary>
        /// Builds the three queries and caches two read-only type handles, so the job setup code
        /// can use them without rebuilding them each frame.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            // The base setup runs before the queries are created, so anything it prepares is
            // already in place.
            base.OnCreateForCompiler();
            // Matches only standing, finished, non-trap buildings. It leaves out buildings queued
            // for destruction, sites still under construction, mine and spike traps, and farm
            // fields, so none of these show up as targets in the buildings map.
            AttackSearch_PopulateBuildingsMap_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingBase>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<CurrentFarmFieldForConstruction>(),
                    ComponentType.ReadOnly<MineTrapBase>(),
                    ComponentType.ReadOnly<SpikeTrapBase>(),
                    ComponentType.ReadOnly<FarmField>(),
                }
            });
            // Translation is required because each entry is placed in the map by position. The Any
            // list admits an entity if it has at least one of Unit, Citizen or Caravan. The None
            // list keeps out dead, exploding, destroyed, sheltered, disabled, training and ghost
            // entities.
            AttackSearch_PopulateUnitsMap_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Translation>(),
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<Unit>(),
                    ComponentType.ReadOnly<Citizen>(),
                    ComponentType.ReadOnly<Caravan>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<ExplodedInFly>(),
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<IsInside>(),
                    ComponentType.ReadOnly<WaveUnitDisabled>(),
                    ComponentType.ReadOnly<InTraining>(),
                    ComponentType.ReadOnly<GhostCitizen>(),
                }
            });
            // Selects entities that carry InFight and InForceMove together, a pair that cannot
            // both hold. Dead or pending-destroy entities are skipped because other cleanup
            // already removes them.
            Attack_Search_InconsistentStateCleanup_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<InFight>(),
                    ComponentType.ReadOnly<InForceMove>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                }
            });
            // The true argument makes the handle read-only, which lets jobs using it run alongside
            // other readers of BuildingBase.
            __Components_BuildingBase_RO_ComponentTypeHandle = GetComponentTypeHandle<BuildingBase>(true);
            // Also read-only; the units map needs only positions from Translation, not write
            // access.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
        }

        [BurstCompile]
        internal partial struct AttackSearchJob : IJobEntityBatch
        {
            /// <summary>
            /// NativeDisableParallelForRestriction allows batches running in parallel to write this
            /// component on any entity, not only their own. The scheduling logic must ensure that
            /// no two batches write the same entity in one run.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<UnitSearchFilterState> _unitSearchFilterStateDataRW;
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<AgentStatus> _agentStatusDataRW;
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<AgentTarget> _agentTargetDataRW;
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<EnemyLoiteringData> _enemyLoiteringDataRW;
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<AttackCooldown> _attackCooldownDataRW;
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<MoveHeading> _moveHeadingDataRW;
            /// <summary>
            /// This gives random-access reads of UnitQueueCommand buffers on other entities. The
            /// BufferTypeHandle of the same type further down reads the buffers of the batch's own
            /// chunk.
            /// </summary>
            [ReadOnly]
            private BufferFromEntity<UnitQueueCommand> _wayTrackPointsBufferRO;
            /// <summary>
            /// The ComponentTypeHandle fields from here down serve per-chunk access to the entities
            /// in the current batch. Their ReadOnly attribute lets the job share those components
            /// with other read-only jobs.
            /// </summary>
            [ReadOnly]
            private ComponentTypeHandle<PickableSpawnerOnDestroy> _pickableSpawnerOnDestroyHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnemyResurrectionSkillData> _enemyResurrectionSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<PlayerResurrectionSkillData> _playerResurrectionSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<UpdateUnitTargetTask> _updateUnitTargetTaskHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<MeteorCastSkillData> _meteorCastSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<WaveHolderReference> _waveHolderReferenceHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<LastStandSkillData> _lastStandSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnemyUnitMetadata> _enemyUnitMetadataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<CavalrySkillData> _cavalrySkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<BerserkSkillData> _berserkSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<CocoonSkillData> _cocoonSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<SummonSkillData> _summonSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InAttackInMove> _inAttackInMoveHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<HealSkillData> _healSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<WithFinalWave> _withFinalWaveHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InForceAttack> _inForceAttackHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RageSkillData> _rageSkillDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<UnitSizeBase> _unitSizeBaseHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<MeteorCaster> _meteorCasterHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<CocoonCaster> _cocoonCasterHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<EnemyResurrector> _enemyResurrectorHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<PlayerResurrector> _playerResurrectorHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InForceCast> _inForceCastHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<FightTarget> _fightTargetHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<SkillsData> _skillsDataHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<CastTarget> _castTargetHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RangeUnit> _rangeUnitHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<MeleeUnit> _meleeUnitHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InPatrol> _inPatrolHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InDefend> _inDefendHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Summoner> _summonerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<ObjectId> _objectIdHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InFight> _inFightHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InHold> _inHoldHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<InCast> _inCastHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Healer> _healerHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<Enemy> _enemyHandleRO;
            [ReadOnly]
            private BufferTypeHandle<UnitQueueCommand> _wayTrackDataHandleRO;
            /// <summary>
            /// The ComponentDataFromEntity lookups from here down read components of entities other
            /// than the one being processed, such as targets, parents, buildings and towers. They
            /// are only read, never written.
            /// </summary>
            [ReadOnly]
            private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBaseDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<CocoonSkillData> _cocoonSkillDataDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy> _delayedDestroyDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<ExplodedInFly> _explodedInFlyDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<LocalToWorld> _localToWorldDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<UnitSizeBase> _unitSizeBaseDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<BuildingBase> _buildingBaseDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<UnitOnTower> _unitOnTowerDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<TowerPlace> _towerPlaceDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<MeleeUnit> _meleeUnitDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<GateState> _gateStateDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Rotation> _rotationDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<IsInside> _isInsideDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<UnitBase> _unitBaseDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Parent> _parentDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Health> _healthDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<Dead> _deadDataRO;
            /// <summary>
            /// The rectangle and the radius override below are plain values copied into the job
            /// when it is built, so every batch sees the same settings.
            /// </summary>
            [ReadOnly]
            private float2 _waveMeleeEnemySearchRect;
            [ReadOnly]
            private float _waveMeleeEnemySearchRadiusOverride;
            /// <summary>
            /// Captured once per job instance, so all entities in one run compare against the same
            /// time even if batches finish at different moments.
            /// </summary>
            [ReadOnly]
            private float _elapsedTime;
            /// <summary>
            /// There are two separate maps, one general and one for the enemy side, so each side
            /// can query its own layout.
            /// </summary>
            [ReadOnly]
            private GlobalMap _globalMap;
            [ReadOnly]
            private GlobalMap _globalMapEnemy;
            [ReadOnly]
            private EntityTypeHandle _entityType;
            /// <summary>
            /// The friend-side and enemy-side unit maps are kept apart. The enemy units are also
            /// split into high, medium and low priority maps alongside one map holding all of them,
            /// so a search can look at one priority level without filtering.
            /// </summary>
            [ReadOnly]
            private SpatialSearchMap _friendsSpatialMapAll;
            [ReadOnly]
            private SpatialSearchMap _enemiesSpatialMapAll;
            [ReadOnly]
            private SpatialSearchMap _enemiesSpatialMapHighPriority;
            [ReadOnly]
            private SpatialSearchMap _enemiesSpatialMapMediumPriority;
            [ReadOnly]
            private SpatialSearchMap _enemiesSpatialMapLowPriority;
            /// <summary>
            /// Buildings get their own maps per side, apart from the unit maps, and projectile
            /// obstacles get a separate map as well.
            /// </summary>
            [ReadOnly]
            private SpatialSearchMap _enemiesBuildingSpatialMap;
            [ReadOnly]
            private SpatialSearchMap _friendsBuildingSpatialMap;
            [ReadOnly]
            private SpatialSearchMap _projectileObstaclesMap;
            /// <summary>
            /// There are two corpse maps, one general and one for enemy corpses, so a search on
            /// either side can query only the corpses it needs.
            /// </summary>
            [ReadOnly]
            private SpatialSearchMap _corpsesMap;
            [ReadOnly]
            private SpatialSearchMap _enemyCorpsesMap;
            [ReadOnly]
            private SkillsUtility _skillsUtility;
            /// <summary>
            /// Maps an integer key to a prefab entity; a key that is absent has no entry to spawn.
            /// </summary>
            [ReadOnly]
            private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly]
            private GameStateArchetypesStorage _gameStateArchetypesStorage;
            /// <summary>
            /// The four research utilities each pair a research data type with a base component and
            /// a modified result type. The job can then compute values with completed research
            /// applied, without writing the base components.
            /// </summary>
            [ReadOnly]
            private ResearchAffectUtility<ResearchProjectileAffectData, ProjectileDataBase, ProjectileData> _projectileAffectUtility;
            [ReadOnly]
            private ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> _healthAffectUtility;
            [ReadOnly]
            private ResearchAffectUtility<ResearchUnitAffectData, UnitBase, UnitBaseData> _unitAffectUtility;
            [ReadOnly]
            private ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify> _towerAffectUtility;
            /// <summary>
            /// A multi hash map lets one key hold several PickableSpawnData entries, so a single
            /// key can yield more than one spawn.
            /// </summary>
            [ReadOnly]
            private NativeParallelMultiHashMap<int, PickableSpawnData> _pickableSpawnDataMap;
            [ReadOnly]
            private Navigation _navigationUtility;
            /// <summary>
            /// The fight-state accessor is written across parallel batches in the same way as the
            /// lookups above, under the same rule that no entity is written twice.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private UnitFightState.Accessor _unitFightStateAccessor;

            /// <summary>
            /// The fields from here down carry no ReadOnly attribute, so the safety system treats
            /// any native containers inside them as writable.
            /// </summary>
            private TowerPlacesUtility.MetadataRO _towerPlacesUtility;
            private WavesTargetUtility _wavesTargetUtility;
            /// <summary>
            /// Structural changes such as adding or removing components are recorded here and
            /// applied when the buffer plays back. Entities in this run do not see those changes
            /// until then.
            /// </summary>
            private EntityCommandBuffer.ParallelWriter _bufferParallel;
            private ThreadRandom _random;
            /// <summary>
            /// The job system fills this with the index of the worker thread running the batch, and
            /// any value set when scheduling is overwritten.
            /// </summary>
            [NativeSetThreadIndex]
            private int _nativeThreadIndex;
            /// <summary>
            /// The current and maximum population are copied in at scheduling time. Changes made
            /// elsewhere during the run are not seen by the job.
            /// </summary>
            private int _populationValue;
            private int _populationMaxValue;
        }
    }
}
