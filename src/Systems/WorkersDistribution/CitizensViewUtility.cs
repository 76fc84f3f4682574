/*
 * Picks the citizen prefab views to use for each citizen type, and prepares the data and the
 * free-citizen list that worker-distribution jobs work from. CitizensViewUtility starts from the
 * global settings defaults and then applies the mission's optional overrides; lookups map each
 * citizen type to one prefab set and pick the man or woman prefab index.
 * WorkersDistributionJobData collects read-only component lookups, settings values and shared
 * read-write containers into one value for jobs. CopyFreeCitizensArrayToList fills a
 * NativeList<Entity> with the free citizens in reverse order and sets two NativeReference<int>
 * indices to its last slot. WorkersDistributionJobData exposes containers of those same types, so
 * callers can pass it the list and indices that the copy job filled.
 */
using System;
using Utility;
using ScriptableObjectDefinitions;
using Components.SingletonComponents;
using ScriptableObjectDefinitions.Structs;
using Unity.Entities;
using Unity.Jobs;
using Systems.GameStateSystems;
using Components;
using Components.RawComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Transforms;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.WorkersDistribution
{
    /// <summary>
    /// Holds one prefab set per citizen category and resolves citizen types to those sets. Dispose
    /// frees no native memory; it only clears the created flag.
    /// </summary>
    public struct CitizensViewUtility : IDisposable
    {
        /// <summary>
        /// A default-constructed instance has this false, so every lookup throws until the instance
        /// comes from Initialize.
        /// </summary>
        private bool _isCreated;
        
        /// <summary>
        /// Shared by InnKeeper, WorkShopWorker, Doctor and Researcher, both for overrides and for
        /// lookups.
        /// </summary>
        private CitizenPrefabReferenceSet _workerViews;
        private CitizenPrefabReferenceSet _fisherViews;
        private CitizenPrefabReferenceSet _farmerViews;
        /// <summary>
        /// Serves the StoneCutter citizen type.
        /// </summary>
        private CitizenPrefabReferenceSet _stoneMinerViews;
        /// <summary>
        /// Serves the Steelmaker citizen type.
        /// </summary>
        private CitizenPrefabReferenceSet _ironMinerViews;
        private CitizenPrefabReferenceSet _soulBlacksmithViews;
        private CitizenPrefabReferenceSet _builderViews;
        private CitizenPrefabReferenceSet _foresterViews;
        private CitizenPrefabReferenceSet _gravediggerViews;
        private CitizenPrefabReferenceSet _woodcutterViews;
        private CitizenPrefabReferenceSet _berryPickerViews;
        /// <summary>
        /// GetViewReferences falls back to this set for Unemployed and for any type it does not
        /// list.
        /// </summary>
        private CitizenPrefabReferenceSet _unemployedViews;

        // Public Properties
        // ---------------------------------------
        public bool IsCreated => _isCreated;
        // ---------------------------------------

        public static CitizensViewUtility Initialize(SystemBase system)
        {
            // GetSingleton needs exactly one CurrentSettingsSingleton entity to exist, otherwise
            // Unity Entities throws before any views are read.
            return Initialize(system.GetSingleton<CurrentSettingsSingleton>());
        }

        /// <summary>
        /// Copies all twelve default sets from the global settings, then writes each mission
        /// override over the matching field.
        /// </summary>
        public static CitizensViewUtility Initialize(CurrentSettingsSingleton settings)
        {
            // The mission's optional config can be null; in that case the defaults copied below
            // stay unchanged.
            var missionOptionalConfig = settings.missionDifficultyConfiguration.optionalCitizensViewConfig;

            var citizensViewUtility = new CitizensViewUtility()
            {
                _workerViews = settings.globalSettings.data.worker,
                _fisherViews = settings.globalSettings.data.fisher,
                _farmerViews = settings.globalSettings.data.farmer,
                _stoneMinerViews = settings.globalSettings.data.stoneMiner,
                _ironMinerViews = settings.globalSettings.data.ironMiner,
                _soulBlacksmithViews = settings.globalSettings.data.soulBlacksmith,
                _builderViews = settings.globalSettings.data.builder,
                _foresterViews = settings.globalSettings.data.forester,
                _gravediggerViews = settings.globalSettings.data.gravedigger,
                _woodcutterViews = settings.globalSettings.data.woodcutter,
                _berryPickerViews = settings.globalSettings.data.berryPicker,
                _unemployedViews = settings.globalSettings.data.unemployed
            };

            // If the config or its overrides array is null or empty, the utility keeps the global
            // defaults and is still marked created.
            if (missionOptionalConfig != null && missionOptionalConfig.overrides != null && missionOptionalConfig.overrides.Length > 0)
            {
                // Overrides are applied in array order, so if the array holds Farmer twice, the
                // second entry's prefabs are the ones kept.
                for (var i = 0; i < missionOptionalConfig.overrides.Length; i++)
                {
                    var overrideData = missionOptionalConfig.overrides[i];

                    switch (overrideData.typeToOverride)
                    {
                        case EnumsStorage.CitizenType.Unemployed:
                            citizensViewUtility._unemployedViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.Forester:
                            citizensViewUtility._foresterViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.Builder:
                            citizensViewUtility._builderViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.Gravedigger:
                            citizensViewUtility._gravediggerViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.Woodcutter:
                            citizensViewUtility._woodcutterViews = overrideData.prefabs;
                            break;
                        
                        // Steelmaker writes the iron miner field, which is the same field
                        // GetViewReferences returns for Steelmaker.
                        case EnumsStorage.CitizenType.Steelmaker:
                            citizensViewUtility._ironMinerViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.Farmer:
                            citizensViewUtility._farmerViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.Fisher:
                            citizensViewUtility._fisherViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.StoneCutter:
                            citizensViewUtility._stoneMinerViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.SoulBlacksmith:
                            citizensViewUtility._soulBlacksmithViews = overrideData.prefabs;
                            break;
                        
                        case EnumsStorage.CitizenType.BerryPicker:
                            citizensViewUtility._berryPickerViews = overrideData.prefabs;
                            break;
                        
                        // Doesn't have overrides, worker is used by default.
                        case EnumsStorage.CitizenType.InnKeeper:
                        // These four types share the single worker field. An override for any one
                        // of them therefore replaces the views of all four, and among several such
                        // entries the last one wins.
                        case EnumsStorage.CitizenType.WorkShopWorker:
                        case EnumsStorage.CitizenType.Doctor:
                        case EnumsStorage.CitizenType.Researcher:
                            citizensViewUtility._workerViews = overrideData.prefabs;
                            break;
                        
                        // GetViewReferences falls back to the unemployed set, but an override with
                        // an unlisted type throws here instead. Initialize then returns no utility
                        // at all.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            // Set only after every override has been applied, so an exception above never produces
            // a half-built instance marked as created.
            citizensViewUtility._isCreated = true;

            return citizensViewUtility;
        }

        /// <summary>
        /// Returns the prefab set for a type by a fixed switch over the fields. Every other lookup
        /// method goes through this one, so each of them inherits its initialization check.
        /// </summary>
        public CitizenPrefabReferenceSet GetViewReferences(EnumsStorage.CitizenType type)
        {
            if(!_isCreated)
            {
                // The check covers default instances and instances whose Dispose has run. It
                // throws NullReferenceException rather than returning an empty set.
                throw new NullReferenceException($"Citizens view utility not initialized!");
            }
            
            switch (type)
            {
                case EnumsStorage.CitizenType.Forester: return _foresterViews;
                case EnumsStorage.CitizenType.Builder: return _builderViews;
                case EnumsStorage.CitizenType.Gravedigger: return _gravediggerViews;
                case EnumsStorage.CitizenType.Woodcutter: return _woodcutterViews;
                case EnumsStorage.CitizenType.BerryPicker: return _berryPickerViews;
                case EnumsStorage.CitizenType.Steelmaker: return _ironMinerViews;
                case EnumsStorage.CitizenType.SoulBlacksmith: return _soulBlacksmithViews;
                case EnumsStorage.CitizenType.Farmer: return _farmerViews;
                case EnumsStorage.CitizenType.Fisher: return _fisherViews;
                case EnumsStorage.CitizenType.StoneCutter: return _stoneMinerViews;
                case EnumsStorage.CitizenType.InnKeeper:
                case EnumsStorage.CitizenType.WorkShopWorker:
                case EnumsStorage.CitizenType.Doctor:
                case EnumsStorage.CitizenType.Researcher:
                    return _workerViews;
                // Covers Unemployed and any enum value not listed above.
                default: return _unemployedViews;
            }
        }

        /// <summary>
        /// Picks one prefab index from the resolved set: manPrefab when isMale is true, womanPrefab
        /// otherwise.
        /// </summary>
        public int GetViewReference(EnumsStorage.CitizenType type, bool isMale)
        {
            var views = GetViewReferences(type);

            return isMale ? views.manPrefab : views.womanPrefab;
        }

        public ViewSwitchRequest GetViewSwitchReference(EnumsStorage.CitizenType type, bool isMale)
        {
            var index = GetViewReference(type, isMale);
            
            // The prefab index from the lookup is wrapped as is; the second constructor argument
            // is always false here.
            return new ViewSwitchRequest(index, false);
        }

        /// <summary>
        /// Only this instance's flag is reset. Because this is a struct, copies made earlier keep
        /// IsCreated true and still answer lookups.
        /// </summary>
        public void Dispose()
        {
            _isCreated = false;
        }
    }

    /// <summary>
    /// Bundles the lookups, handles and shared containers a worker-distribution job needs, all
    /// taken from the system in the constructor and exposed through getters.
    /// </summary>
    public struct WorkersDistributionJobData
    {
        // Read Only
        // -------------------------------
        [ReadOnly]
        private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroupBufferRO;
        [ReadOnly]
        private ComponentTypeHandle<IndicatorReference> _indicatorReferenceHandleRO;
        [ReadOnly]
        private ComponentTypeHandle<WorkersEmployment> _workersEmploymentHandleRO;
        [ReadOnly]
        private ComponentTypeHandle<InConstruction> _inConstructionHandleRO;
        [ReadOnly]
        private ComponentTypeHandle<BuildingBase> _buildingBaseHandleRO;
        [ReadOnly]
        private ComponentTypeHandle<HospitalBase> _hospitalBaseHandleRO;
        [ReadOnly]
        private ComponentTypeHandle<Selected> _selectedHandleRO;
        [ReadOnly]
        private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;
        [ReadOnly]
        private ComponentDataFromEntity<WorkerDistributionDelay> _workerDistributionDelayDataRO;
        [ReadOnly]
        private ComponentDataFromEntity<IndicatorViewType> _indicatorViewTypeDataRO;
        [ReadOnly]
        private ComponentDataFromEntity<Translation> _translationDataRO;
        [ReadOnly]
        private ComponentDataFromEntity<IsInside> _isInsideDataRO;
        [ReadOnly]
        private ComponentDataFromEntity<Citizen> _citizenDataRO;
        [ReadOnly]
        private ComponentDataFromEntity<InFear> _inFearDataRO;
        [ReadOnly]
        private EntityTypeHandle _entityHandleRO;
        [ReadOnly]
        private GameStateArchetypesStorage _gameStateArchetypesStorage;
        [ReadOnly]
        private GlobalMap _globalMapRO;
        /// <summary>
        /// Copied from the global settings in the constructor, so a settings change shows up only
        /// in data built afterwards.
        /// </summary>
        [ReadOnly]
        private float _citizenWorkDistributionDelay;
        /// <summary>
        /// Supplied by the caller, so all jobs built from one instance see the same time value.
        /// </summary>
        [ReadOnly]
        private float _elapsedTime;
        // -------------------------------
        
        // Read Write
        // -------------------------------
        private BufferTypeHandle<WorkerPlace> _workerPlaceBufferHandle;
        /// <summary>
        /// Shared NativeReference: a job that writes Value changes what every holder of the same
        /// reference reads. CopyFreeCitizensArrayToList sets it to the last list index.
        /// </summary>
        private NativeReference<int> _lastFreeCitizenIndex;
        /// <summary>
        /// Kept apart from the plain index so the delayed path can move through the same list at
        /// its own position. The copy job sets both to the same starting value.
        /// </summary>
        private NativeReference<int> _lastFreeCitizenWithDelayIndex;
        /// <summary>
        /// Read-write; structural changes recorded here take effect only when the buffer is played
        /// back.
        /// </summary>
        private EntityCommandBuffer _commandBuffer;
        private NativeList<Entity> _freeCitizensList;
        private HighlightUtility _highlightUtility;
        // -------------------------------
        
        // Inner Fields
        // -------------------------------
        private Entity _currentDisasterSingletonEntity;
        // -------------------------------
        
        // Public Properties
        // -------------------------------
        public BufferFromEntity<LinkedEntityGroup> LinkedEntityGroupBufferRO => _linkedEntityGroupBufferRO;
        public ComponentTypeHandle<IndicatorReference> IndicatorReferenceHandleRO => _indicatorReferenceHandleRO;
        public ComponentDataFromEntity<IndicatorViewType> IndicatorViewTypeDataRO => _indicatorViewTypeDataRO;
        public ComponentDataFromEntity<CurrentDisasterSingleton> CurrentDisasterSingletonDataRO => _currentDisasterSingletonDataRO;
        public ComponentDataFromEntity<WorkerDistributionDelay> WorkerDistributionDelayDataRO => _workerDistributionDelayDataRO;
        public ComponentTypeHandle<WorkersEmployment> WorkersEmploymentHandleRO => _workersEmploymentHandleRO;
        public ComponentDataFromEntity<InFear> InFearDataRO => _inFearDataRO;
        public ComponentDataFromEntity<Translation> TranslationComponentDataRO => _translationDataRO;
        public ComponentTypeHandle<BuildingBase> BuildingBaseHandleRO => _buildingBaseHandleRO;
        public ComponentTypeHandle<HospitalBase> HospitalBaseHandleRO => _hospitalBaseHandleRO;
        public ComponentDataFromEntity<IsInside> IsInsideComponentDataRO => _isInsideDataRO;
        public ComponentDataFromEntity<Citizen> CitizenComponentDataRO => _citizenDataRO;
        public ComponentTypeHandle<InConstruction> InBuildHandleRO => _inConstructionHandleRO;
        public ComponentTypeHandle<Selected> SelectedHandleRO => _selectedHandleRO;
        public EntityTypeHandle EntityHandleRO => _entityHandleRO;
        public GameStateArchetypesStorage GameStateArchetypesStorage => _gameStateArchetypesStorage;
        public GlobalMap GlobalMapRO => _globalMapRO;
        public float CitizenWorkDistributionDelay => _citizenWorkDistributionDelay;
        public float ElapsedTime => _elapsedTime;
        public BufferTypeHandle<WorkerPlace> WorkerPlaceBufferHandle => _workerPlaceBufferHandle;
        public NativeReference<int> LastFreeCitizenIndex => _lastFreeCitizenIndex;
        public NativeReference<int> LastFreeCitizenWithDelayIndex => _lastFreeCitizenWithDelayIndex;
        public EntityCommandBuffer CommandBuffer => _commandBuffer;
        public NativeList<Entity> FreeCitizensList => _freeCitizensList;
        public HighlightUtility HighlightUtility => _highlightUtility;
        public Entity CurrentDisasterSingletonEntity => _currentDisasterSingletonEntity;
        // -------------------------------
        // End: Public Properties

        public WorkersDistributionJobData(
            SystemBaseSimulation system, 
            EntityCommandBuffer commandBuffer,
            GameStateArchetypesStorage gameStateArchetypesStorage,
            GlobalMap globalMap,
            NativeReference<int> lastFreeCitizenIndex,
            NativeReference<int> lastFreeCitizenWithDelayIndex,
            NativeList<Entity> freeCitizensList,
            float elapsedTime)
        {
            // Passing true requests read-only access, which matches the RO fields and lets the job
            // safety system treat these as readers.
            _linkedEntityGroupBufferRO = system.GetBufferFromEntity<LinkedEntityGroup>(true);
            _indicatorReferenceHandleRO = system.GetComponentTypeHandle<IndicatorReference>(true);
            _workersEmploymentHandleRO = system.GetComponentTypeHandle<WorkersEmployment>(true);
            _inConstructionHandleRO = system.GetComponentTypeHandle<InConstruction>(true);
            _buildingBaseHandleRO = system.GetComponentTypeHandle<BuildingBase>(true);
            _hospitalBaseHandleRO = system.GetComponentTypeHandle<HospitalBase>(true);
            _selectedHandleRO = system.GetComponentTypeHandle<Selected>(true);
            _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true);
            _workerDistributionDelayDataRO = system.GetComponentDataFromEntity<WorkerDistributionDelay>(true);
            _indicatorViewTypeDataRO = system.GetComponentDataFromEntity<IndicatorViewType>(true);
            _translationDataRO = system.GetComponentDataFromEntity<Translation>(true);
            _isInsideDataRO = system.GetComponentDataFromEntity<IsInside>(true);
            _citizenDataRO = system.GetComponentDataFromEntity<Citizen>(true);
            _inFearDataRO = system.GetComponentDataFromEntity<InFear>(true);
            _entityHandleRO = system.GetEntityTypeHandle();
            
            // Needs the settings singleton, just as CitizensViewUtility.Initialize does.
            _citizenWorkDistributionDelay = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.citizenWorkDistributionDelay;
            // Requested without the read-only flag, so WorkerPlace buffers are the only component
            // data this bundle can write through a type handle.
            _workerPlaceBufferHandle = system.GetBufferTypeHandle<WorkerPlace>();
            _elapsedTime = elapsedTime;
            _lastFreeCitizenIndex = lastFreeCitizenIndex;
            _lastFreeCitizenWithDelayIndex = lastFreeCitizenWithDelayIndex;
            _commandBuffer = commandBuffer;
            _gameStateArchetypesStorage = gameStateArchetypesStorage;
            _globalMapRO = globalMap;
            _freeCitizensList = freeCitizensList;
            
            _highlightUtility = HighlightUtility.Initialize(system);
            // The HasSingleton check avoids the exception GetSingletonEntity would throw when no
            // disaster is active.
            _currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>() ? system.GetSingletonEntity<CurrentDisasterSingleton>() : Entity.Null;
        }
    }
    
    // Job
    [BurstCompile]
    public struct CopyFreeCitizensArrayToList : IJob
    {
        /// <summary>
        /// Read-only and used only to read the disaster type of the entity below.
        /// </summary>
        [ReadOnly] private ComponentDataFromEntity<CurrentDisasterSingleton> _currentDisasterSingletonDataRO;
        /// <summary>
        /// Resolved on the main thread when the job is scheduled, so a disaster created after
        /// scheduling is not seen by this run.
        /// </summary>
        private Entity _currentDisasterSingletonEntity;
        
        private NativeArray<Entity> _freeCitizensArray;
        private NativeList<Entity> _freeCitizensList;

        private NativeReference<int> _lastFreeCitizenIndex;
        private NativeReference<int> _lastFreeCitizenWithDelayIndex;
        
        /// <summary>
        /// Builds the job from the system on the main thread and schedules it single-threaded after
        /// the given dependency. The list and both references may be read only after the returned
        /// handle completes or is chained.
        /// </summary>
        public static JobHandle Schedule(SystemBase system, JobHandle dependency, 
            NativeReference<int> lastFreeCitizenIndex, 
            NativeReference<int> lastFreeCitizenWithDelayIndex,
            NativeArray<Entity> freeCitizensArray, NativeList<Entity> freeCitizensList)
        {
            var job = new CopyFreeCitizensArrayToList()
            {
                _currentDisasterSingletonDataRO = system.GetComponentDataFromEntity<CurrentDisasterSingleton>(true),
                _currentDisasterSingletonEntity = system.HasSingleton<CurrentDisasterSingleton>() ? system.GetSingletonEntity<CurrentDisasterSingleton>() : Entity.Null,
                _freeCitizensArray = freeCitizensArray,
                _freeCitizensList = freeCitizensList,
                _lastFreeCitizenIndex = lastFreeCitizenIndex,
                _lastFreeCitizenWithDelayIndex = lastFreeCitizenWithDelayIndex
            };
            return job.Schedule(dependency);
        }
    
        public void Execute()
        {
            // Cleared first, so both early returns below leave an empty list. On those returns the
            // two indices keep whatever values they had before.
            _freeCitizensList.Clear();
            
            // Nothing to copy when the array is empty.
            if (_freeCitizensArray.Length <= 0) return;

            // During the SarangaRituals disaster the list stays empty and no citizen is offered
            // for distribution.
            if (_currentDisasterSingletonEntity != Entity.Null &&
                _currentDisasterSingletonDataRO[_currentDisasterSingletonEntity].type == DisasterType.SarangaRituals)
            {
                return;
            }

            // Make the free citizen list reversed for lesser commands when we iterate it later on.
            _freeCitizensList.Capacity = _freeCitizensArray.Length;
            // Capacity was raised first, so setting Length does not reallocate. The new slots are
            // uninitialized until the loop below overwrites every one of them.
            _freeCitizensList.Length = _freeCitizensArray.Length;

            for (var i = 0; i < _freeCitizensArray.Length; i++)
            {
                // Writes element i at the mirrored slot: an array [A, B, C] becomes the list [C,
                // B, A].
                _freeCitizensList[_freeCitizensArray.Length - 1 - i] = _freeCitizensArray[i];
            }

            // Both indices start at the last slot, for example 2 for a three-entry list, which
            // holds the first entry of the source array.
            _lastFreeCitizenIndex.Value = _freeCitizensList.Length - 1;
            _lastFreeCitizenWithDelayIndex.Value = _freeCitizensList.Length - 1;
        }
    }
}
