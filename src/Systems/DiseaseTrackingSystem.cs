/*
 * Simulates disease among citizens each frame through a chain of Burst jobs that share the
 * mission's disease configuration array, a per-frame list of hospitals and a map of citizens
 * queued for a new immunity buffer this frame. A single-threaded job first starts new outbreaks.
 * Hospitals are then gathered, and diseased citizens standing in a cell a hospital covers are
 * cured. On a configurable tick, hosts are indexed in a spatial map and healthy citizens near them
 * may catch the nearest host's disease. Once per second, sick citizens die or recover, old corpses
 * become hosts, and expired immunities are pruned last. Every structural change goes through
 * entity command buffers, so no job sees another's adds or removals until playback.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using System.Runtime.CompilerServices;
using UI.HelpersStorage;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EntityCommands;
using Utility.Jobs;
using Utility.NativeContainers;
using GameFaction = ScriptableObjectDefinitions.MissionConfiguration.GameFaction;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    [FactionSystem(GameFaction.Default)]
    public class DiseaseTrackingSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Radius handed to the spatial search around each healthy citizen; the per-disease and
        /// brothel spread radii are tested only on the hosts that this search returns.
        /// </summary>
        private const float MAXIMUM_DISESE_RADIUS = 35f;

        /// <summary>
        /// Citizens that can catch a disease: they have Citizen and Translation and none of the
        /// excluded tags (already sick, dead, doctors, units and others). This query supplies the
        /// outbreak job's entity snapshot and is also the infection job's query.
        /// </summary>
        private EntityQuery _healthyCitizensQuery;
        /// <summary>
        /// Entities carrying Disease that are still candidates to heal, die or recover; brothels,
        /// the dead and several other tags are left out.
        /// </summary>
        private EntityQuery _diseaseCitizensQuery;

        /// <summary>
        /// Every entity that can spread disease: anything with Disease and Translation, which
        /// includes brothels and the corpses tagged by the corpse job.
        /// </summary>
        private EntityQuery _diseaseHosts;
        /// <summary>
        /// Working hospitals: built, not under construction, upgrade or destruction, and not enemy
        /// owned.
        /// </summary>
        private EntityQuery _hospitalsQuery;
        /// <summary>
        /// Spatial index of hosts, rebuilt only on infection ticks and read only by the infection
        /// job.
        /// </summary>
        private SpatialSearchMap _diseaseHostsMap;

        /// <summary>
        /// Seconds since the last infection pass; compared against the configured diseasesTick.
        /// </summary>
        private float _checkDiseaseTick;
        /// <summary>
        /// Seconds since the last once-per-second pass (deaths, corpses, immunity expiry).
        /// </summary>
        private float _checkSecondTick;

        /// <summary>
        /// Citizens for which the outbreak job queued AddBuffer&lt;DiseaseImmunity&gt; this frame.
        /// That buffer only exists after command playback, so later jobs check this map as well as
        /// the buffer lookup when they choose between appending and adding a new buffer.
        /// </summary>
        private NativeParallelHashMap<Entity, bool> _hasImmunityBufferMap;
        /// <summary>
        /// Hospitals gathered this frame; cleared and refilled on every update before the heal and
        /// infection jobs read it.
        /// </summary>
        private NativeList<HospitalInfo> _hospitalInfo;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The update reads all three singletons, so the system does not run until they exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();

            // Starts with capacity 1; the outbreak job raises the capacity to the healthy citizen
            // count before it adds anything.
            _hasImmunityBufferMap = new NativeParallelHashMap<Entity, bool>(1, Allocator.Persistent);
            _hospitalInfo = new NativeList<HospitalInfo>(Allocator.Persistent);

            _hospitalsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<HospitalBase>(), ComponentType.ReadOnly<BuildingBase>(), ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<WorkerPlace>() },
                None = new[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<BuildingDestroyRequest>(), ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<InUpgrade>(), ComponentType.ReadOnly<Enemy>()
                }
            });
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Prepares the host spatial map before the first update clears and fills it.
            _diseaseHostsMap.LazyInitialize(this, 10, true, false);

            CurrentSettingsSingleton currentSettings = GetSingleton<CurrentSettingsSingleton>();

            // In sandbox missions, the remove-disease cheat turns the system off.
            if (currentSettings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox)
            {
                if (currentSettings.sandboxOverride is { cheats: { removeDisease: true } })
                {
                    Enabled = false;
                }
            }

            // With no disease definitions the system is also disabled. The update dereferences
            // diseasesConfig and indexes diseasesNative directly, so it must only run when this
            // check passes.
            if (currentSettings.missionDifficultyConfiguration.diseasesConfig == null || currentSettings.missionDifficultyConfiguration.diseasesConfig.diseases.Length == 0)
            {
                Enabled = false;
            }
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // Releases the host map and both persistent containers; the IsCreated checks skip any
            // container that was never allocated.
            _diseaseHostsMap.SafeDispose();

            if (_hasImmunityBufferMap.IsCreated)
            {
                _hasImmunityBufferMap.Dispose();
            }
            
            if (_hospitalInfo.IsCreated)
            {
                _hospitalInfo.Dispose();
            }

            // Leaves the system enabled on teardown, undoing any switch-off made in
            // OnStartRunning.
            if (!Enabled)
            {
                Enabled = true;
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Matches the disable logic in OnStartRunning.
            if (!Enabled)
                return;

            // Per-frame inputs: the thread-aware random source, the session clock and the global
            // spread modifier, read through cached singleton queries.
            ThreadRandom random = __query_5.GetSingleton<ThreadRandomSingleton>().Random;
            float elapsedTime = __query_6.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            CurrentSettingsSingleton currentSettings = GetSingleton<CurrentSettingsSingleton>();
            GlobalDiseaseSingleton globalDiseaseSingleton = __query_7.GetSingleton<GlobalDiseaseSingleton>();

            // Read-only lookup several jobs use to see whether a citizen already has an immunity
            // buffer.
            BufferFromEntity<DiseaseImmunity> immunityBuffer = GetBufferFromEntity<DiseaseImmunity>(true);

            // Resolves the corpse smell prefab entity from the settings id through the prefab map.
            Entity corpseSmellPrefab = GetSingleton<PrefabsMapSingleton>().prefabsMap[currentSettings.globalSettings.data.corpseSmellPrefab];

            // The outbreak and heal jobs write to the shared change buffer; each tick job below
            // gets its own command buffer from the buffer system.
            CommandBufferCommands diseasesSpawnCommands = new CommandBufferCommands(ChangeCommandBuffer, default);
            EntityCommandBuffer.ParallelWriter ccb = ChangeCommandBuffer.AsParallelWriter();

            // This is the same NativeArray the settings hold, so the outbreak job's writes to it
            // (the processed flags) persist across frames.
            NativeArray<DiseaseConfiguration> diseasesNative = currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesNative;
            // Healthy citizens are copied asynchronously; the copy's handle is combined into the
            // chain so the outbreak job waits for the array to be filled.
            NativeArray<Entity> healthyCitizens = _healthyCitizensQuery.ToEntityArrayAsync(Allocator.TempJob, out JobHandle jobHelth);
            var deps = JobHandle.CombineDependencies(Dependency, jobHelth);
            var map = _hasImmunityBufferMap;
            // The outbreak job runs first. It fills _hasImmunityBufferMap, which the heal and
            // death jobs read later in this same chain.
            deps = Disease_Check_New_Spawn_Execute(random, elapsedTime, immunityBuffer, diseasesSpawnCommands, diseasesNative, healthyCitizens, map, deps);
            // The snapshot is released only after the outbreak job that reads it completes.
            deps = healthyCitizens.Dispose(deps);
            
            // Hospitals must be collected before the heal job and the infection job read
            // _hospitalInfo.
            deps = HospitalGatherInfoJob.ScheduleParallel(this, deps);
            // Every branch below starts from the handle of this heal job.
            deps = DiseaseCitizensToHealJob.ScheduleParallel(this, elapsedTime, currentSettings, random, ccb, deps);
            
            // All three handles start equal to deps, so a branch that does not run this frame
            // still adds a valid handle to the final combine.
            JobHandle hospitalGatheringInfo = deps;
            JobHandle diseasedInfectingDependency = deps, corspeInfectingDependency = deps;
            
            // The infection pass runs only when the tick has elapsed and there are both healthy
            // citizens and hosts; otherwise the tick keeps accumulating and the pass is tried
            // again next frame.
            if (_checkDiseaseTick >= currentSettings.missionDifficultyConfiguration.diseasesConfig.diseasesTick && !_healthyCitizensQuery.IsEmpty && !_diseaseHosts.IsEmpty)
            {
                _checkDiseaseTick = 0f;
                SpatialSearchMap map2 = _diseaseHostsMap;

                // The map is cleared and sized for the host count, then filled, and only after
                // both steps does the infection job read it.
                hospitalGatheringInfo = map2.ClearAndCheckCapacityAsync(_diseaseHosts, deps);
                hospitalGatheringInfo = Disease_Fill_Hosts_Map_Execute(map2, hospitalGatheringInfo);
                
                EntityCommandBuffer.ParallelWriter ccb2 = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
                JobHandle diseaseFillDeps = hospitalGatheringInfo;

                // Grid sizes are copied to locals for the job; the half size shifts cell indices
                // into world-space cells.
                int temp_playableMapCellSize = GameState.CommonState.playableMapCellSize;
                int temp_playableMapCellSizeHalf = GameState.CommonState.playableMapCellSize / 2;
                int temp_cellZize = GameState.CommonState.cellSize;
                var tm_hs = _hospitalInfo;
                
                hospitalGatheringInfo = Disease_Check_Healthy_To_Disease_Execute(random, elapsedTime, globalDiseaseSingleton, immunityBuffer, diseasesNative, map2, 
                    ccb2, temp_playableMapCellSize, temp_playableMapCellSizeHalf, temp_cellZize,
                    tm_hs, 
                    diseaseFillDeps);
            }

            // Once-per-second pass. Both jobs inside start from deps and run alongside the
            // infection pass, not after it.
            bool fireCorpsesSecondCheckerXD = _checkSecondTick >= 1f;

            if (fireCorpsesSecondCheckerXD)
            {
                _checkSecondTick = 0f;
                EntityCommandBuffer.ParallelWriter ccb3 = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
                // Resolves diseases that have expired, and doctors who are inside.
                diseasedInfectingDependency = Disease_Check_Host_To_Dead_Execute(random, elapsedTime, immunityBuffer, diseasesNative, 
                    map, ccb3, 
                    deps);
                EntityCommandBuffer.ParallelWriter ccb4 = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
                // Turns sufficiently old corpses into hosts.
                corspeInfectingDependency = Disease_Corpse_To_Host_Execute(elapsedTime, corpseSmellPrefab, diseasesNative, ccb4, deps);
            }
            
            // Joins all branches, so the immunity job below and later systems wait for every job
            // scheduled here.
            Dependency = JobHandle.CombineDependencies(hospitalGatheringInfo, diseasedInfectingDependency, corspeInfectingDependency);
            
            // Immunity expiry runs after every other job, because it edits in place the immunity
            // buffers the other jobs read.
            if (fireCorpsesSecondCheckerXD)
            {
                EntityCommandBuffer.ParallelWriter ccb5 = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
                Dependency = Disease_Check_Immunity_End_Execute(elapsedTime, ccb5,
                    Dependency);
            }

            // Timers advance after the checks and are reset to zero when a pass fires, dropping
            // any excess. Example with a 0.3 s frame: the second timer reads 0, 0.3, 0.6, 0.9 and
            // 1.2 at the start of successive updates, so the pass fires on the fifth update and
            // the 0.2 over the threshold is lost.
            _checkSecondTick += Time.DeltaTime;
            _checkDiseaseTick += Time.DeltaTime;
        }

        [BurstCompile]
        internal partial struct HospitalGatherInfoJob : IJobEntityBatchWithIndex
        {
            [ReadOnly] private ComponentTypeHandle<HospitalBase> _hospitalBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseHandleRO;
            [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceBufferHandleRO;
            /// <summary>
            /// Parallel writer whose adds never resize, so enough capacity must be reserved before
            /// scheduling.
            /// </summary>
            private NativeList<HospitalInfo>.ParallelWriter _hospitalInfo;
        
            /// <summary>
            /// Runs on the main thread: clears the list and reserves room for every hospital the
            /// query can return, then schedules the batch job.
            /// </summary>
            public static JobHandle ScheduleParallel(DiseaseTrackingSystem system, JobHandle dependency)
            {
                // The count ignores filtering, so the reserved capacity covers every entity the
                // job can visit.
                int hospitalCount = system._hospitalsQuery.CalculateEntityCountWithoutFiltering();
                system._hospitalInfo.Clear();
                if (system._hospitalInfo.Capacity < hospitalCount)
                    system._hospitalInfo.Capacity = hospitalCount;
            
                dependency = new HospitalGatherInfoJob()
                {
                    _hospitalBaseHandleRO = system.GetComponentTypeHandle<HospitalBase>(true),
                    _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _priceBaseHandleRO = system.GetComponentTypeHandle<PriceBase>(true),
                    _workerPlaceBufferHandleRO = system.GetBufferTypeHandle<WorkerPlace>(true),
                    _hospitalInfo = system._hospitalInfo.AsParallelWriter(),
                }.ScheduleParallel(system._hospitalsQuery, dependency);
                return dependency;
            }
        
            /// <summary>
            /// Turns each staffed hospital into a circle on the XZ plane whose radius grows with
            /// staffing.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Translation> positions = batchInChunk.GetNativeArray(_translationHandleRO);
                NativeArray<BuildingBase> buildingBasesArray = batchInChunk.GetNativeArray(_buildingBaseHandleRO);
                NativeArray<HospitalBase> hospitalBasesArray = batchInChunk.GetNativeArray(_hospitalBaseHandleRO);
                NativeArray<PriceBase> pricesArray = batchInChunk.GetNativeArray(_priceBaseHandleRO);
                BufferAccessor<WorkerPlace> workerPlaceBuffers = batchInChunk.GetBufferAccessor(_workerPlaceBufferHandleRO);

                for (int i = 0; i < positions.Length; i++)
                {
                    var workerPlaceBuffer = workerPlaceBuffers[i];
                    // A hospital with no workers adds no entry, so it neither cures nor protects.
                    if (workerPlaceBuffer.Length == 0)
                        continue;

                    var buildingBase = buildingBasesArray[i];

                    int spawnVolume = hospitalBasesArray[i].value.Value.healRadius;

                    int width = buildingBase.value.Value.width, length = buildingBase.value.Value.length;

                    int peoplePrice = pricesArray[i].Value().peoplePrice;
                    float peopleRatio = workerPlaceBuffer.Length / (float)peoplePrice;

                    // Radius = ceil(healRadius * workers / peoplePrice). Example: healRadius 10, 3
                    // workers and peoplePrice 4 give a ratio of 0.75 and a radius of ceil(7.5) =
                    // 8.
                    spawnVolume = (int)math.ceil(hospitalBasesArray[i].value.Value.healRadius * peopleRatio);

                    // Footprint parity of the building; the helper may also adjust spawnVolume
                    // through ref, and the flag is stored with the entry for the intersection
                    // test.
                    var isOdd = UtilityMethods.GetIsOddBuildingAndModifyRadius(width, length, ref spawnVolume);
                    
                    // AddNoResize depends on the capacity reserved in ScheduleParallel.
                    _hospitalInfo.AddNoResize(new HospitalInfo
                    {
                        position = positions[i].Value.xz,
                        radius = spawnVolume,
                        isOdd = isOdd,
                    });
                }
            }
        
        }
        
        [BurstCompile]
        internal partial struct DiseaseCitizensToHealJob : IJobEntityBatchWithIndex
        {
            /// <summary>
            /// Used only to test whether a citizen already has an immunity buffer.
            /// </summary>
            [ReadOnly] private BufferFromEntity<DiseaseImmunity> _diseaseImmunityBufferDataRO;
            [ReadOnly] private EntityTypeHandle _entityHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<Disease> _diseaseHandleRO;
            
            /// <summary>
            /// Filled by HospitalGatherInfoJob earlier in the same dependency chain.
            /// </summary>
            [ReadOnly] private NativeList<HospitalInfo> _hospitalInfo;
            [ReadOnly] private NativeParallelHashMap<Entity, bool> _hasImmunityBufferMap;
            [ReadOnly] private NativeArray<DiseaseConfiguration> _diseasesConfiguration;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private int _playableMapCellSize;
            [ReadOnly] private int _playableMapCellSizeHalf;
            [ReadOnly] private int _cellSize;
        
            /// <summary>
            /// True on frames where the once-per-second pass also runs; see Execute.
            /// </summary>
            [ReadOnly] private bool _isTick;
            /// <summary>
            /// Evaluated once on the main thread: achievements are allowed, the store integration
            /// is ready and the cured achievement is not yet unlocked.
            /// </summary>
            [ReadOnly] private bool _doCuredAchievement;

            private ThreadRandom _threadRandom;
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
        
            /// <summary>
            /// Reads the grid sizes, tick state and achievement check on the main thread, then
            /// schedules the job over diseased citizens.
            /// </summary>
            public static JobHandle ScheduleParallel(DiseaseTrackingSystem system, float elapsedTime, CurrentSettingsSingleton settings, ThreadRandom random, EntityCommandBuffer.ParallelWriter changeBufferParallel, JobHandle dependency)
            {
                dependency = new DiseaseCitizensToHealJob
                {
                    _diseaseImmunityBufferDataRO = system.GetBufferFromEntity<DiseaseImmunity>(false),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _diseaseHandleRO = system.GetComponentTypeHandle<Disease>(true),
                    
                    _hospitalInfo = system._hospitalInfo,
                    _hasImmunityBufferMap = system._hasImmunityBufferMap,
                    _diseasesConfiguration = settings.missionDifficultyConfiguration.diseasesConfig.diseasesNative,
                    _elapsedTime = elapsedTime,
                    _playableMapCellSize = GameState.CommonState.playableMapCellSize,
                    _playableMapCellSizeHalf = GameState.CommonState.playableMapCellSize / 2,
                    _cellSize = GameState.CommonState.cellSize,
                    _isTick = system._checkSecondTick >= 1f,
                    _threadRandom = random,
                    _changeBufferParallel = changeBufferParallel,
                    _doCuredAchievement = settings.missionConfiguration.AchievementsAllowed && StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_CITIZEN_CURED"),
                }.ScheduleParallel(system._diseaseCitizensQuery, dependency);
                return dependency;
            }
        
            /// <summary>
            /// For each diseased citizen, finds its grid cell and cures it if that cell touches any
            /// hospital circle; the first hospital that matches ends the search for that citizen.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                ref var _random = ref _threadRandom.GetRandomRef();
                // The batch index is the sort key, so the commands from one batch play back
                // together.
                CommandBufferParallelCommands _changeBufferParallelCommands = new CommandBufferParallelCommands(_changeBufferParallel, batchIndex);

                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityHandleRO);
                NativeArray<Translation> positions = batchInChunk.GetNativeArray(_translationHandleRO);
                NativeArray<Disease> diseases = batchInChunk.GetNativeArray(_diseaseHandleRO);

                // Records whether any citizen in this batch was cured, for the achievement
                // trigger.
                bool isCured = false;
                
                for (int i = 0; i < positions.Length; i++)
                {
                    var disease = diseases[i];
                    // Configuration entry of this disease; Disease.Index must be a valid position
                    // in the array.
                    var diseaseValue = _diseasesConfiguration[disease.Index];

                    // On tick frames, diseases already at their end time are left to the death and
                    // recovery job scheduled this frame, so one citizen is not both cured here and
                    // resolved there.
                    if (_isTick && disease.DiseaseEndTime <= _elapsedTime)
                        continue;
                
                    var entity = entities[i];
                    
                    // Cell coordinates of the citizen, shifted by half the playable size into
                    // world-space cells; minPos is the cell's lower corner, and the rectangle
                    // tested runs from minPos to minPos + cellSize.
                    var mapIndex = GlobalMap.GetCellByIndex(GlobalMap.GetMapCellIndexByPos(positions[i].Value, _playableMapCellSizeHalf, _playableMapCellSize, _cellSize), _playableMapCellSize) - _playableMapCellSizeHalf;
                    int2 minPos = mapIndex * _cellSize;
                
                    for (int j = 0; j < _hospitalInfo.Length; j++)
                    {
                        int _spawnVolume = _hospitalInfo[j].radius;
                        bool _isOdd = _hospitalInfo[j].isOdd;
                        float2 _lastCursorPosition = _hospitalInfo[j].position;

                        if (UtilityMethods.CircleIntersectRect(new int4(minPos, minPos + _cellSize), _lastCursorPosition, _spawnVolume, _cellSize, _isOdd))
                        {
                            // Immunity is rolled once per cure; if the roll fails, the citizen is
                            // cured without immunity.
                            if (_random.NextFloat(0f, 1f) < diseaseValue.generatingImmunityChance)
                            {
                                // Appends when a buffer exists or the outbreak job queued one this
                                // frame, so those entries are kept; otherwise a new buffer holding
                                // this single entry is queued.
                                if (_diseaseImmunityBufferDataRO.HasComponent(entity) || _hasImmunityBufferMap.ContainsKey(entity))
                                {
                                    // Immunity lasts a random time between immunityLifetime.x and
                                    // immunityLifetime.y from now.
                                    var endTime = _elapsedTime + _random.NextFloat(diseaseValue.immunityLifetime.x, diseaseValue.immunityLifetime.y);
                                    _changeBufferParallelCommands.AppendToBuffer(entity, new DiseaseImmunity {Index = disease.Index, EndTime = endTime});
                                }
                                else
                                {
                                    var immunityBuffer = _changeBufferParallelCommands.AddBuffer<DiseaseImmunity>(entity);
                                    immunityBuffer.Add(new DiseaseImmunity {Index = disease.Index, EndTime = _elapsedTime + _random.NextFloat(diseaseValue.immunityLifetime.x, diseaseValue.immunityLifetime.y)});
                                }
                            }
                        
                            // A cure removes Disease and both indicators; break stops the loop
                            // from testing further hospitals.
                            isCured = true;
                            _changeBufferParallelCommands.RemoveComponent<Disease>(entity);
                            IndicatorsUtility.RemoveIndicator(_changeBufferParallelCommands, EnumsStorage.IndicatorType.Disease, entity);
                            IndicatorsUtility.RemoveUiIndicator(_changeBufferParallelCommands, UIIndicatorType.Disease, entity, disease.Index);
                            break;
                        }
                    }
                }

                // At most one trigger entity per batch, however many citizens in it were cured.
                if (_doCuredAchievement && isCured)
                {
                    var entity = _changeBufferParallel.CreateEntity(batchIndex);
                    _changeBufferParallel.AddComponent<CitizenCuredAchievementTrigger>(batchIndex, entity);
                }
            }
        }
        
        [BurstCompile]
        internal partial struct Disease_Fill_Hosts_Map_Job : IJobEntityBatch
        {
            /// <summary>
            /// Written from many threads through AddParallel; ClearAndCheckCapacityAsync has
            /// already sized it for the host count.
            /// </summary>
            public SpatialSearchMap map;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            
            [ReadOnly] public ComponentTypeHandle<Translation> __translationTypeHandle;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, [NoAlias] in Translation translation)
            {
                // Indexes the host by its XZ position only.
                map.AddParallel(translation.Value.xz, e);
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<Translation> translations = chunk.GetNativeArray(__translationTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    OriginalLambdaBody(entities[i], translations[i]);
                }
            }
        }
        
        [BurstCompile(CompileSynchronously = false, FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        internal partial struct Disease_Check_Healthy_To_Disease_Job : IJobEntityBatchWithIndex
        {
            /// <summary>
            /// Each thread draws from its own random state through GetRandomRef.
            /// </summary>
            public ThreadRandom random;
            public float elapsedTime;
            public GlobalDiseaseSingleton globalDiseaseSingleton;
            
            [ReadOnly] public BufferFromEntity<DiseaseImmunity> immunityBuffer;
            [ReadOnly] public NativeArray<DiseaseConfiguration> diseasesNative;
            [ReadOnly] public SpatialSearchMap map;
            
            /// <summary>
            /// Commands are keyed by the entity's index within the query.
            /// </summary>
            public EntityCommandBuffer.ParallelWriter checkPotentialDiseaseBufferParallel;

            public int playableMapCellSize;
            public int playableMapCellSizeHalf;
            public int cellSize;

            [ReadOnly] public NativeList<HospitalInfo> hospitalInfo;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            /// <summary>
            /// Filled by the job system with the worker thread index, which the map's parallel
            /// iteration uses to keep per-thread state; the 0 set at schedule time is overwritten.
            /// </summary>
            [NativeSetThreadIndex] internal int __NativeThreadIndex;
            
            [ReadOnly] public ComponentTypeHandle<Translation> __translationDataTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<Disease> __Components_RawComponents_Disease_FromEntity;
            /// <summary>
            /// Brothel hosts replace the configured spread radius and chance with their own values.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<Brothel> __Components_Brothel_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, int nativeThreadIndex, [NoAlias] in Translation translationData)
            {
                CommandBufferParallelCommands buffer = new CommandBufferParallelCommands(checkPotentialDiseaseBufferParallel, entityInQueryIndex);

                // Squared distance to the nearest qualifying host so far, and that host's disease
                // index; -1 means no host has qualified yet.
                var minDist = float.MaxValue;
                var index = -1;
                ref var _random = ref random.GetRandomRef();

                var mapIndex = GlobalMap.GetCellByIndex(GlobalMap.GetMapCellIndexByPos(translationData.Value, playableMapCellSizeHalf, playableMapCellSize, cellSize), playableMapCellSize) - playableMapCellSizeHalf;
                int2 minPos = mapIndex * cellSize;

                for (int j = 0; j < hospitalInfo.Length; j++)
                {
                    int _spawnVolume = hospitalInfo[j].radius;
                    bool _isOdd = hospitalInfo[j].isOdd;
                    float2 _lastCursorPosition = hospitalInfo[j].position;

                    // Hospital coverage protects the citizen from infection for this pass.
                    if(UtilityMethods.CircleIntersectRect(new int4(minPos, minPos+cellSize), _lastCursorPosition, _spawnVolume, cellSize, _isOdd))
                    {
                        return;
                    }
                }
                
                // Starts a per-thread search around the citizen with the fixed maximum radius.
                map.BeginIterateParallel(translationData.Value.xz, MAXIMUM_DISESE_RADIUS, 0f, nativeThreadIndex);
                
                while (true)
                {
                    // A false result ends the search; entries flagged through arrayIndex, or
                    // holding the default entity, are skipped.
                    bool isIncorrect = map.IterateParallel(out var arrayIndex, out bool hasNextElement, nativeThreadIndex);

                    // Once the search is over and a host has been picked, the nearest pick is
                    // applied and the loop stops.
                    if (!isIncorrect && index >= 0)
                    {
                        // The new disease's end time is drawn between lifetime.x and lifetime.y of
                        // the chosen entry.
                        var pickedDisease = diseasesNative[index];

                        var newDisease = new Disease
                        {
                            Index = index,
                            DiseaseEndTime = elapsedTime + _random.NextFloat(pickedDisease.lifetime.x, pickedDisease.lifetime.y)
                        };
                        buffer.AddComponent(e, newDisease);
                        IndicatorsUtility.AddIndicator(buffer, EnumsStorage.IndicatorType.Disease, e);
                        IndicatorsUtility.AddUiIndicator(buffer, UIIndicatorType.Disease, e, index);
                        break;
                    }

                    // The search ended with no qualifying host, so the citizen stays healthy.
                    if (!isIncorrect)
                        break;

                    if (arrayIndex)
                        continue;

                    if (map.GetCurrentEntityParallel(nativeThreadIndex) == default)
                        continue;

                    var entity = map.GetCurrentEntityParallel(nativeThreadIndex);

                    var translation = __Unity_Transforms_Translation_FromEntity[entity];

                    // Squared distance avoids a square root and is compared with the squared
                    // spread radius below.
                    var dist = math.distancesq(translationData.Value.xz, translation.Value.xz);

                    // Every map entry comes from the host query, which requires Disease, so the
                    // lookup finds a component.
                    var diseaseIndex = __Components_RawComponents_Disease_FromEntity[entity].Index;
                    var diseaseValue = diseasesNative[diseaseIndex];

                    // An active immunity to this host's disease (EndTime still in the future)
                    // blocks infection from this host only.
                    bool contains = false;
                    if (immunityBuffer.HasComponent(e))
                    {
                        var immunities = immunityBuffer[e];
                        for (int i = 0; i < immunities.Length; i++)
                        {
                            if (immunities[i].Index == diseaseIndex && immunities[i].EndTime > elapsedTime)
                            {
                                contains = true;
                                break;
                            }
                        }
                    }

                    float originDiseaseSpreadRadius = diseaseValue.spreadRadius;
                    float originDiseaseSpreadChance = diseaseValue.spreadChance;

                    if (__Components_Brothel_FromEntity.HasComponent(entity))
                    {
                        var brothel = __Components_Brothel_FromEntity[entity];
                        originDiseaseSpreadRadius = brothel.spreadRadius;
                        originDiseaseSpreadChance = brothel.spreadChance;
                    }

                    // The global modifier scales the chance: a spreadChanceModify of 0.2 turns a
                    // 0.1 chance into 0.12, and -1 brings any chance to zero.
                    float mul = 1f + globalDiseaseSingleton.spreadChanceModify;
                    
                    originDiseaseSpreadChance *= mul;
                    
                    // The conditions short-circuit, so the random roll is drawn only for hosts
                    // inside the spread radius and nearer than the current pick. Example: a radius
                    // of 5 allows dist up to 25, so a host at offset (3, 4) with dist exactly 25
                    // qualifies.
                    if (!contains && dist <= originDiseaseSpreadRadius * originDiseaseSpreadRadius && dist < minDist && _random.NextFloat(0f, 1f) < originDiseaseSpreadChance)
                    {
                        minDist = dist;
                        index = diseaseIndex;
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<Translation> translations = chunk.GetNativeArray(__translationDataTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    // Index within the query, used as the command sort key.
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entities[i], entityInQueryIndex, __NativeThreadIndex, translations[i]);
                }
            }
        }

        [BurstCompile(CompileSynchronously = false, FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        internal partial struct Disease_Check_Host_To_Dead_Job : IJobEntityBatchWithIndex
        {
            public ThreadRandom random;
            public float elapsedTime;
            
            [ReadOnly] public BufferFromEntity<DiseaseImmunity> immunityBuffer;
            [ReadOnly] public NativeArray<DiseaseConfiguration> diseasesNative;
            /// <summary>
            /// Citizens given an immunity buffer by this frame's outbreak job, whose buffers exist
            /// only after playback.
            /// </summary>
            [ReadOnly] public NativeParallelHashMap<Entity, bool> hasImmunityBufferMap;
            
            public EntityCommandBuffer.ParallelWriter checkDiseaseHostsBufferParallel;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Disease> __diseaseDataTypeHandle;
            [ReadOnly] public ComponentDataFromEntity<Doctor> __Components_Doctor_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<IsInside> __Components_IsInside_FromEntity;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in Disease diseaseData)
            {
                CommandBufferParallelCommands _buffer = new CommandBufferParallelCommands(checkDiseaseHostsBufferParallel, entityInQueryIndex);
                var isentityDoctor = __Components_Doctor_FromEntity.HasComponent(e);
                var isInside = __Components_IsInside_FromEntity.HasComponent(e);
                if (diseaseData.DiseaseEndTime <= elapsedTime || (isentityDoctor && isInside))
                {
                    ref var _random = ref random.GetRandomRef();
                    var diseaseValue = diseasesNative[diseaseData.Index];

                    // On death the immunity buffer is removed and Disease is reset to index 0 but
                    // kept, so the corpse remains a host and the corpse job, which skips entities
                    // with Disease, leaves it alone.
                    if (!isentityDoctor && _random.NextFloat(0f, 1f) < diseaseValue.mortalityChance)
                    {
                        if (immunityBuffer.HasComponent(e) || hasImmunityBufferMap.ContainsKey(e))
                        {
                            _buffer.RemoveBuffer<DiseaseImmunity>(e);
                        }
                        _buffer.SetComponent(e, new Disease { Index = 0 });
                        // Dead records the current time as the time of death.
                        _buffer.AddComponent(e, new Dead(elapsedTime));
                        IndicatorsUtility.RemoveUiIndicator(_buffer, UIIndicatorType.Disease, e, diseaseData.Index);
                    }
                    else
                    {
                        // The immunity roll uses the same append-or-add rule as the heal job.
                        if (_random.NextFloat(0f, 1f) < diseaseValue.generatingImmunityChance)
                        {
                            if (immunityBuffer.HasComponent(e) || hasImmunityBufferMap.ContainsKey(e))
                            {
                                _buffer.AppendToBuffer<DiseaseImmunity>(e, new DiseaseImmunity{ Index = diseaseData.Index, EndTime = elapsedTime + _random.NextFloat(diseaseValue.immunityLifetime.x, diseaseValue.immunityLifetime.y) });
                            }
                            else
                            {
                                var immunityBuffer = _buffer.AddBuffer<DiseaseImmunity>(e);
                                immunityBuffer.Add(new DiseaseImmunity { Index = diseaseData.Index, EndTime = elapsedTime + _random.NextFloat(diseaseValue.immunityLifetime.x, diseaseValue.immunityLifetime.y) });
                            }
                        }

                        _buffer.RemoveComponent<Disease>(e);
                        IndicatorsUtility.RemoveIndicator(_buffer, EnumsStorage.IndicatorType.Disease, e);
                        IndicatorsUtility.RemoveUiIndicator(_buffer, UIIndicatorType.Disease, e, diseaseData.Index);
                    }
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<Disease> diseases = chunk.GetNativeArray(__diseaseDataTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entities[i], entityInQueryIndex, diseases[i]);
                }
            }
        }
        
        [BurstCompile(CompileSynchronously = false, FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        internal partial struct Disease_Corpse_To_Host_Job : IJobEntityBatchWithIndex
        {
            public float elapsedTime;
            public Entity corpseSmellPrefab;
            [ReadOnly] public NativeArray<DiseaseConfiguration> diseasesNative;
            
            public EntityCommandBuffer.ParallelWriter checkCorpsesToDiseaseCorpsesParallel;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Dead> __deadDataTypeHandle;
            [ReadOnly] public ComponentTypeHandle<Translation> __posTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, [NoAlias] in Dead deadData, [NoAlias] in Translation pos)
            {
                if (elapsedTime - deadData.deadTime < diseasesNative[0].spawnRange.y)
                    return;
                
                checkCorpsesToDiseaseCorpsesParallel.AddComponent(entityInQueryIndex, e, new Disease{Index = 0});
                // The smell entity is parented to the corpse, placed one unit above it, appended
                // to the corpse's LinkedEntityGroup, and given as shader start time the moment the
                // corpse became a host.
                Entity smellEntity = checkCorpsesToDiseaseCorpsesParallel.Instantiate(entityInQueryIndex, corpseSmellPrefab);
                checkCorpsesToDiseaseCorpsesParallel.AddComponent(entityInQueryIndex, smellEntity, new Parent { Value = e });
                checkCorpsesToDiseaseCorpsesParallel.AddComponent<LocalToParent>(entityInQueryIndex, smellEntity);
                checkCorpsesToDiseaseCorpsesParallel.AppendToBuffer(entityInQueryIndex, e, new LinkedEntityGroup { Value = smellEntity });
                checkCorpsesToDiseaseCorpsesParallel.SetComponent(entityInQueryIndex, smellEntity, new Translation { Value = math.up() });
                checkCorpsesToDiseaseCorpsesParallel.AddComponent(entityInQueryIndex, smellEntity, new ShaderStartTime(deadData.deadTime + diseasesNative[0].spawnRange.y));
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
                NativeArray<Dead> deads = chunk.GetNativeArray(__deadDataTypeHandle);
                NativeArray<Translation> translations = chunk.GetNativeArray(__posTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entities[i], entityInQueryIndex, deads[i], translations[i]);
                }
            }
        }
        
        [BurstCompile(CompileSynchronously = false, FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        internal partial struct Disease_Check_Immunity_End_Job : IJobEntityBatchWithIndex
        {
            public float elapsedTime;
            public EntityCommandBuffer.ParallelWriter checkImmunityParallel;
            
            [ReadOnly] public EntityTypeHandle __eTypeHandle;
            /// <summary>
            /// Writable handle, because expired entries are removed directly in the chunk.
            /// </summary>
            public BufferTypeHandle<DiseaseImmunity> __immunityDataTypeHandle;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody(Entity e, int entityInQueryIndex, DynamicBuffer<DiseaseImmunity> immunityData)
            {
                for (int i = 0; i < immunityData.Length; i++)
                {
                    if (immunityData[i].EndTime <= elapsedTime)
                    {
                        immunityData.RemoveAtSwapBack(i);
                        --i;
                    }
                }

                if (immunityData.Length == 0)
                {
                    checkImmunityParallel.RemoveComponent<DiseaseImmunity>(entityInQueryIndex, e);
                }
            }

            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                NativeArray<Entity> entities = chunk.GetNativeArray(__eTypeHandle);
                BufferAccessor<DiseaseImmunity> immunityAccessor = chunk.GetBufferAccessor(__immunityDataTypeHandle);

                for (int i = 0; i < chunk.Count; i++)
                {
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;
                    OriginalLambdaBody(entities[i], entityInQueryIndex, immunityAccessor[i]);
                }
            }
        }
        
        [BurstCompile(CompileSynchronously = false, FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard)]
        private partial struct Disease_Check_New_Spawn_Job : IJob
        {
            public ThreadRandom random;
            public float elapsedTime;
            public BufferFromEntity<DiseaseImmunity> immunityBuffer;
            public CommandBufferCommands diseasesSpawnCommands;
            public NativeArray<DiseaseConfiguration> diseasesNative;
            public NativeArray<Entity> healthyCitizens;
            
            /// <summary>
            /// Shared with the heal and death jobs and reset here at the start of every frame's
            /// chain.
            /// </summary>
            public NativeParallelHashMap<Entity, bool> hasImmunityBufferMap;
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                // Cleared even when there are no healthy citizens, so entries from the previous
                // frame never reach this frame's jobs.
                hasImmunityBufferMap.Clear();

                if (healthyCitizens.Length > 0)
                {
                    // Grows capacity to the worst case of one entry per citizen.
                    if (healthyCitizens.Length > hasImmunityBufferMap.Capacity)
                    {
                        hasImmunityBufferMap.Capacity = healthyCitizens.Length;
                    }

                    ref var _random = ref random.GetRandomRef();
                
                    for (int i = 2; i < diseasesNative.Length; i++)
                    {
                        var diseaseValue = diseasesNative[i];
                        if (!diseaseValue.processed && diseaseValue.startTime <= elapsedTime)
                        {
                            // Written back below, so the entry is never considered again, whether
                            // or not the roll succeeds.
                            diseaseValue.processed = true;
                        
                            if (_random.NextFloat(0f, 1f) < diseaseValue.spawnChance)
                            {
                                // Example: 10 healthy citizens and an immunityPercent of 0.25 give
                                // ceil(2.5) = 3 immune citizens, at indices 0 to 2 in the
                                // snapshot's order.
                                int count = (int)math.ceil(healthyCitizens.Length * diseaseValue.immunityPercent);
                            
                                for (int j = 0; j < count; j++)
                                {
                                    // A citizen already immunised by an earlier disease in this
                                    // loop is in the map, so it gets an append instead of a second
                                    // new buffer.
                                    if (immunityBuffer.HasComponent(healthyCitizens[j]) || hasImmunityBufferMap.ContainsKey(healthyCitizens[j]))
                                    {
                                        diseasesSpawnCommands.AppendToBuffer(healthyCitizens[j], new DiseaseImmunity{Index = i, EndTime = elapsedTime + _random.NextFloat(diseaseValue.immunityLifetime.x, diseaseValue.immunityLifetime.y)});
                                        continue;
                                    }
                                
                                    hasImmunityBufferMap.Add(healthyCitizens[j], true);
                                    var immunity = diseasesSpawnCommands.AddBuffer<DiseaseImmunity>(healthyCitizens[j]);
                                    immunity.Add(new DiseaseImmunity{Index = i, EndTime = elapsedTime + _random.NextFloat(diseaseValue.immunityLifetime.x, diseaseValue.immunityLifetime.y)});
                                }
                            
                                // The first patient is drawn from the remaining range [count,
                                // Length), so it is never a citizen just made immune; if everyone
                                // was immunised, nobody is infected.
                                if (count < healthyCitizens.Length)
                                {
                                    var entity = healthyCitizens[_random.NextInt(count, healthyCitizens.Length)];

                                    diseasesSpawnCommands.AddComponent(entity, new Disease
                                    {
                                        Index = i,
                                        DiseaseEndTime = elapsedTime + _random.NextFloat(diseaseValue.lifetime.x, diseaseValue.lifetime.y)
                                    });

                                    IndicatorsUtility.AddIndicator(diseasesSpawnCommands, EnumsStorage.IndicatorType.Disease, entity);
                                    IndicatorsUtility.AddUiIndicator(diseasesSpawnCommands, UIIndicatorType.Disease, entity, i);
                                }
                            }
                        }

                        // Stores the possibly updated entry back into the shared configuration
                        // array.
                        diseasesNative[i] = diseaseValue;
                    }
                }
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
        }

        /// <summary>
        /// Builds the singleton queries and every job query; several queries are stored under two
        /// field names, each used by a different part of the update.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            __query_5 = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<ThreadRandomSingleton>(), },
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            __query_6 = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<Components.SingletonComponents.CurrentSessionTimeSingleton>(), },
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            __query_7 = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<GlobalDiseaseSingleton>(), },
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            // Host query, also stored as _diseaseHosts.
            Disease_Fill_Hosts_Map_Query = _diseaseHosts = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Disease>(), },
                Any = new ComponentType[]{},
                None = new [] { ComponentType.ReadOnly<InTraining>(), ComponentType.ReadOnly<GhostCitizen>(), },
                Options = EntityQueryOptions.Default,
            });
            
            // Healthy citizen query, also stored as _healthyCitizensQuery.
            Disease_Check_Healthy_To_Disease_Query = _healthyCitizensQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Citizen>(), },
                Any = new ComponentType[]{},
                None = new [] { ComponentType.ReadOnly<Disease>(), ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<GhostCitizen>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Doctor>(), ComponentType.ReadOnly<InTraining>(), },
                Options = EntityQueryOptions.Default,
            });
            // Diseased citizen query, also stored as _diseaseCitizensQuery and used by the heal
            // job.
            Disease_Check_Host_To_Dead_Query = _diseaseCitizensQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<Disease>(), },
                Any = new ComponentType[]{},
                None = new [] { ComponentType.ReadOnly<Brothel>(), ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<InTraining>(), ComponentType.ReadOnly<GhostCitizen>(), ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Unit>(), },
                Options = EntityQueryOptions.Default,
            });
            Disease_Corpse_To_Host_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Translation>(), },
                Any = new ComponentType[]{},
                None = new [] { ComponentType.ReadOnly<Disease>(), ComponentType.ReadOnly<Caravan>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<Summoned>(), },
                Options = EntityQueryOptions.Default,
            });
            Disease_Check_Immunity_End_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new [] { ComponentType.ReadWrite<DiseaseImmunity>(), },
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            // Cached read-only handles; each one is refreshed with Update(this) before scheduling,
            // as cached type handles must be on every frame.
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Translation>(true);
            __Components_RawComponents_Disease_RO_ComponentTypeHandle = GetComponentTypeHandle<Disease>(true);
            __Components_RawComponents_Dead_RO_ComponentTypeHandle = GetComponentTypeHandle<Dead>(true);
        }
        private EntityQuery __query_5;
        private EntityQuery __query_6;
        private EntityQuery __query_7;
        private EntityQuery Disease_Fill_Hosts_Map_Query;
        private EntityQuery Disease_Check_Healthy_To_Disease_Query;
        private EntityQuery Disease_Check_Host_To_Dead_Query;
        private EntityQuery Disease_Corpse_To_Host_Query;
        private EntityQuery Disease_Check_Immunity_End_Query;
        private ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Disease> __Components_RawComponents_Disease_RO_ComponentTypeHandle;
        private ComponentTypeHandle<Dead> __Components_RawComponents_Dead_RO_ComponentTypeHandle;
        /// <summary>
        /// Schedules the parallel fill of the host map over every host.
        /// </summary>
        private JobHandle Disease_Fill_Hosts_Map_Execute(SpatialSearchMap map, JobHandle __inputDependency)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            return new Disease_Fill_Hosts_Map_Job
            {
                map = map,
                __eTypeHandle = GetEntityTypeHandle(),
                __translationTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
            }.ScheduleParallel(Disease_Fill_Hosts_Map_Query, __inputDependency);
        }
        /// <summary>
        /// Schedules the infection job over healthy citizens with the hospital list and the filled
        /// host map.
        /// </summary>
        private JobHandle Disease_Check_Healthy_To_Disease_Execute(ThreadRandom random, float elapsedTime, GlobalDiseaseSingleton globalDiseaseSingleton, BufferFromEntity<DiseaseImmunity> immunityBuffer, NativeArray<DiseaseConfiguration> diseasesNative, SpatialSearchMap map, EntityCommandBuffer.ParallelWriter checkPotentialDiseaseBufferParallel, int playableMapCellSize, int playableMapCellSizeHalf, int cellSize, NativeList<HospitalInfo> hospitalInfo, JobHandle __inputDependency)
        {
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            return new Disease_Check_Healthy_To_Disease_Job
            {
                random = random,
                elapsedTime = elapsedTime,
                globalDiseaseSingleton = globalDiseaseSingleton,
                immunityBuffer = immunityBuffer,
                diseasesNative = diseasesNative,
                map = map,
                checkPotentialDiseaseBufferParallel = checkPotentialDiseaseBufferParallel,
                playableMapCellSize = playableMapCellSize,
                playableMapCellSizeHalf = playableMapCellSizeHalf,
                cellSize = cellSize,
                hospitalInfo = hospitalInfo,

                __eTypeHandle = GetEntityTypeHandle(),
                __NativeThreadIndex = 0,
                __translationDataTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
                __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(true),
                __Components_RawComponents_Disease_FromEntity = GetComponentDataFromEntity<Disease>(true),
                __Components_Brothel_FromEntity = GetComponentDataFromEntity<Brothel>(true),
            }.ScheduleParallel(Disease_Check_Healthy_To_Disease_Query, __inputDependency);
        }
        /// <summary>
        /// Schedules death and recovery over diseased citizens.
        /// </summary>
        private JobHandle Disease_Check_Host_To_Dead_Execute(ThreadRandom random, float elapsedTime, BufferFromEntity<DiseaseImmunity> immunityBuffer, NativeArray<DiseaseConfiguration> diseasesNative, NativeParallelHashMap<Entity, bool> hasImmunityBufferMap, EntityCommandBuffer.ParallelWriter checkDiseaseHostsBufferParallel, JobHandle __inputDependency)
        {
            __Components_RawComponents_Disease_RO_ComponentTypeHandle.Update(this);
            return new Disease_Check_Host_To_Dead_Job
            {
                random = random,
                elapsedTime = elapsedTime,
                immunityBuffer = immunityBuffer,
                diseasesNative = diseasesNative,
                hasImmunityBufferMap = hasImmunityBufferMap,
                checkDiseaseHostsBufferParallel = checkDiseaseHostsBufferParallel,
                __eTypeHandle = GetEntityTypeHandle(),
                __diseaseDataTypeHandle = __Components_RawComponents_Disease_RO_ComponentTypeHandle,
                __Components_Doctor_FromEntity = GetComponentDataFromEntity<Doctor>(true),
                __Components_IsInside_FromEntity = GetComponentDataFromEntity<IsInside>(true),
            }.ScheduleParallel(Disease_Check_Host_To_Dead_Query, __inputDependency);
        }
        /// <summary>
        /// Schedules the corpse job, which reads both the Dead and Translation handles.
        /// </summary>
        private JobHandle Disease_Corpse_To_Host_Execute(float elapsedTime, Entity corpseSmellPrefab, NativeArray<DiseaseConfiguration> diseasesNative, EntityCommandBuffer.ParallelWriter checkCorpsesToDiseaseCorpsesParallel, JobHandle __inputDependency)
        {
            __Components_RawComponents_Dead_RO_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RO_ComponentTypeHandle.Update(this);
            return new Disease_Corpse_To_Host_Job
            {
                elapsedTime = elapsedTime,
                corpseSmellPrefab = corpseSmellPrefab,
                diseasesNative = diseasesNative,
                checkCorpsesToDiseaseCorpsesParallel = checkCorpsesToDiseaseCorpsesParallel,
                __eTypeHandle = GetEntityTypeHandle(),
                __deadDataTypeHandle = __Components_RawComponents_Dead_RO_ComponentTypeHandle,
                __posTypeHandle = __Unity_Transforms_Translation_RO_ComponentTypeHandle,
            }.ScheduleParallel(Disease_Corpse_To_Host_Query, __inputDependency);
        }
        /// <summary>
        /// Requests the immunity buffer handle as writable, because the job edits the buffers in
        /// place.
        /// </summary>
        private JobHandle Disease_Check_Immunity_End_Execute(float elapsedTime, EntityCommandBuffer.ParallelWriter checkImmunityParallel, JobHandle __inputDependency)
        {
            return new Disease_Check_Immunity_End_Job
            {
                elapsedTime = elapsedTime,
                checkImmunityParallel = checkImmunityParallel,
                __eTypeHandle = GetEntityTypeHandle(),
                __immunityDataTypeHandle = GetBufferTypeHandle<DiseaseImmunity>(false),
            }.ScheduleParallel(Disease_Check_Immunity_End_Query, __inputDependency);
        }
        /// <summary>
        /// Uses single-threaded Schedule, because the job writes to the hash map and the
        /// configuration array without parallel writers.
        /// </summary>
        private JobHandle Disease_Check_New_Spawn_Execute(ThreadRandom random, float elapsedTime, BufferFromEntity<DiseaseImmunity> immunityBuffer, CommandBufferCommands diseasesSpawnCommands, NativeArray<DiseaseConfiguration> diseasesNative, NativeArray<Entity> healthyCitizens, NativeParallelHashMap<Entity, bool> hasImmunityBufferMap, JobHandle __inputDependency)
        {
            return new Disease_Check_New_Spawn_Job
            {
                random = random,
                elapsedTime = elapsedTime,
                immunityBuffer = immunityBuffer,
                diseasesSpawnCommands = diseasesSpawnCommands,
                diseasesNative = diseasesNative,
                healthyCitizens = healthyCitizens,
                hasImmunityBufferMap = hasImmunityBufferMap,
            }.Schedule(__inputDependency);
        }

        /// <summary>
        /// Hospital circle on the XZ plane, with the radius computed by HospitalGatherInfoJob and
        /// the footprint parity flag passed to CircleIntersectRect.
        /// </summary>
        internal struct HospitalInfo
        {
            public float2 position;
            public int radius;
            public bool isOdd;
        }
    }
}
