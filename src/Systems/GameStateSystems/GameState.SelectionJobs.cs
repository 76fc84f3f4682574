/*
 * Five Burst-compiled entity-batch jobs gather what the UI needs to know about the currently
 * selected buildings. They cover towers and the units on them, unit trainers and what can be
 * bought, the town hall level needed for upgrades, work radius bounds, and food/production
 * affector values. Each job has a static Run that builds the job from a SystemBase and runs it
 * synchronously on the given query. Each Execute copies the shared
 * NativeReference<SelectedBuildingsState>, changes the copy and writes it back, so results from
 * chunk to chunk build up in order. Some jobs also append to collections owned by GameState, such
 * as selected place data, trainer queues and per-unit purchase maps.
 */
using Components;
using ScriptableObjectDefinitions;
using UI;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using EnumsStorage = Utility.EnumsStorage;
using RawComponents = Components.RawComponents;
using Skills = Components.Skills;
using Structs = Components.Structs;
using HelpersStorage = UI.HelpersStorage;


namespace Systems.GameStateSystems
{
    /// <summary>
    /// Variant that does not work as a job chunk
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedTowersJob : IJobEntityBatch
    {
        /// <summary>
        /// Lookups are opened read-only in Run (the true argument), so the job only reads component
        /// data and writes solely to the NativeReference and NativeList fields below.
        /// </summary>
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<TowerPlace> _towerPlaceTypeHandler;
        [ReadOnly] private ComponentDataFromEntity<SiegeUnit> _siegeUnit;
        [ReadOnly] private ComponentDataFromEntity<RawComponents.ObjectId> _objectIdComponentData;
        [ReadOnly] private ComponentDataFromEntity<RawComponents.InAttackPoint> _inAttackPointComponentData;
        [ReadOnly] private ComponentDataFromEntity<RawComponents.InForceAttack> _inAttackComponentData;
        [ReadOnly] private ComponentDataFromEntity<UnitSearchFilterState> _unitSearchFilterStateComponentData;
        [ReadOnly] private ComponentDataFromEntity<Skills.SkillsData> _skillsDataComponentData;
        [ReadOnly] private ComponentDataFromEntity<Skills.RageSkillData> _rageSkillComponentData;
        [ReadOnly] private ComponentDataFromEntity<Skills.HealSkillData> _healerSkillComponentData;
        [ReadOnly] private SkillsContainer _skillsContainer;
        /// <summary>
        /// The three research utilities return component data via GetData(entity), and
        /// HasBaseComponent tells whether an entity carries the base component at all.
        /// </summary>
        [ReadOnly] private ResearchAffectUtility<RawComponents.ResearchComponents.ResearchUnitAffectData, UnitBase, Structs.UnitBaseData> _unitResearchUtility;
        [ReadOnly] private ResearchAffectUtility<RawComponents.ResearchComponents.ResearchTowerData, TowerPlace, Structs.TowerUnitModify> _towerResearchUtility;
        [ReadOnly] private ResearchAffectUtility<RawComponents.ResearchComponents.ResearchProjectileAffectData, ProjectileDataBase, Structs.ProjectileData> _projectileUtility;
        [ReadOnly] private Utility.TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;
        
        /// <summary>
        /// Shared output: read at the start of every Execute and written back at the end, so values
        /// build up across chunks.
        /// </summary>
        private NativeReference<SelectedBuildingsState> _buildingStateReference;
        private NativeReference<SelectedSkillDataContainer> _selectedSkillDataContainer;
        /// <summary>
        /// Appended to for every occupied place; nothing here clears it, so the caller owns
        /// resetting it between selections.
        /// </summary>
        private NativeList<HelpersStorage.TowerPlaceData> _selectedPlacesData;

        /// <summary>
        /// The list and skill container come from GameState statics, while the building state and
        /// skills container are passed in; job.Run executes on the calling thread, one chunk at a
        /// time.
        /// </summary>
        public static void Run(SystemBase system, EntityQuery query, NativeReference<SelectedBuildingsState> buildingsStateReference, SkillsContainer skillsContainer)
        {

            var job = new UpdateSelectedTowersJob
            {
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _towerPlaceTypeHandler = system.GetComponentTypeHandle<TowerPlace>(true),
                _siegeUnit = system.GetComponentDataFromEntity<SiegeUnit>(true),
                _objectIdComponentData = system.GetComponentDataFromEntity<RawComponents.ObjectId>(true),
                _inAttackPointComponentData = system.GetComponentDataFromEntity<RawComponents.InAttackPoint>(true),
                _inAttackComponentData = system.GetComponentDataFromEntity<RawComponents.InForceAttack>(true),
                _unitSearchFilterStateComponentData = system.GetComponentDataFromEntity<UnitSearchFilterState>(true),
                _skillsDataComponentData = system.GetComponentDataFromEntity<Skills.SkillsData>(true),
                _rageSkillComponentData = system.GetComponentDataFromEntity<Skills.RageSkillData>(true),
                _healerSkillComponentData = system.GetComponentDataFromEntity<Skills.HealSkillData>(true),
                _selectedPlacesData = GameState.SelectedTowerPlacesData,
                _selectedSkillDataContainer = GameState.SelectedSkillDataContainer,
                _buildingStateReference = buildingsStateReference,
                _skillsContainer = skillsContainer,
                _unitResearchUtility = ResearchAffectUtility<RawComponents.ResearchComponents.ResearchUnitAffectData, UnitBase, Structs.UnitBaseData>.Get(system),
                _towerResearchUtility = ResearchAffectUtility<RawComponents.ResearchComponents.ResearchTowerData, TowerPlace, Structs.TowerUnitModify>.Get(system),
                _projectileUtility = ResearchAffectUtility<RawComponents.ResearchComponents.ResearchProjectileAffectData, ProjectileDataBase, Structs.ProjectileData>.Get(system),
                _towerPlacesUtility = TowerPlacesUtility.PlacesROMetadataRO.Initialize(system)
            };
            job.Run(query);
        }
    
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            // Both structs are copied out here and written back at the end; writing to the copies
            // alone would not reach the references.
            var container = _selectedSkillDataContainer.Value;
            var state = _buildingStateReference.Value;
            // Taken from the reference rather than from state so it can be changed on its own; it
            // is stored back into state before state is written, or the skill changes would be
            // lost.
            var skillState = _buildingStateReference.Value.selectedSkillState;

        
            var entities = chunk.GetNativeArray(_entityTypeHandle);
            var chunkTowerPlaceInfoBuffers = chunk.GetNativeArray(_towerPlaceTypeHandler);
            // These flags are local to one chunk, so the state flags they raise below are decided
            // per chunk and added once for each chunk that meets them.
            bool hasUnitOnPlace = false;
            // Starts true and can only turn false; with no occupied place in the chunk it stays
            // true, and HasSiegeUnits is still added.
            bool allUnitsOnPlaceAreSiege = true;
            bool allUnitsiNoInAttack = true;

            // Component x becomes true once any unit's filter is not Defend, and y once any unit's
            // filter is not DefendPriority; they feed HasNoNearestFilter and HasNoStrongestFilter.
            bool2 noSorting = default;

            // True only while no unit seen so far has InAttackPoint; it drives HasNoPointAttack.
            bool allUnitsInAttackPoint = true;
            // Both keep the value from the last qualifying unit, not an aggregate.
            float affectRadius = 0f;
            RawComponents.InAttackPoint attackPoint = default;
            for (var i = 0; i < chunkTowerPlaceInfoBuffers.Length; i++)
            {
                // Tower data is read through the research utility rather than straight from the
                // TowerPlace component; it supplies range and fogAffect.
                var towerData = _towerResearchUtility.GetData(entities[i]);
                var tower = chunkTowerPlaceInfoBuffers[i];
                ref var towerPlace = ref tower.Blob.Value;
                
                if (towerPlace.towerType == EnumsStorage.PlacesPatternType.SinglePlaceTower)
                {
                    // Counters add up across every selected tower in every chunk, since state
                    // carries over between chunks.
                    state.singleTowersCount++;
                }

                if (towerPlace.towerType == EnumsStorage.PlacesPatternType.TownHall ||
                    towerPlace.towerType == EnumsStorage.PlacesPatternType.Barrack)
                {
                    state.customTowerCount++;
                }

                // Plain assignment, so after the loop this reflects only the last tower processed.
                state.hasShip = towerPlace.towerType == EnumsStorage.PlacesPatternType.Ship;
                
                // Running min/max over all selected towers; the starting values the caller puts
                // into state set the baseline the first tower is compared against.
                state.towerRangeMin = math.min(state.towerRangeMin, towerData.range);
                state.towerRangeMax = math.max(state.towerRangeMax, towerData.range);

                state.towerOverviewMin = math.min(state.towerOverviewMin, towerData.fogAffect);
                state.towerOverviewMax = math.max(state.towerOverviewMax, towerData.fogAffect);
                
                // A tower without places gets UnitTowerSize.Non, and that skips the unit scan
                // below.
                var hasPlace = _towerPlacesUtility.HasPlaces(entities[i]);
                if (hasPlace)
                {
                    state.unitTowerSize =
                        _towerPlacesUtility.GetPlacesMetadata(entities[i]).UnitTowerSize;
                }
                else
                {
                    state.unitTowerSize = EnumsStorage.UnitTowerSize.Non;
                }

                // Like unitTowerSize, this is overwritten for each tower, so the last tower
                // decides.
                state.towerType = towerPlace.towerType;

                if (state.unitTowerSize != EnumsStorage.UnitTowerSize.Non)
                {
                    if (hasPlace)
                    {
                        var placesBuffer = _towerPlacesUtility.GetReadablePlacesBuffer(entities[i]);
                        for (int j = 0; j < placesBuffer.Length; j++)
                        {
                            // Each buffer element is a slot; empty slots hold Entity.Null.
                            var entity = placesBuffer[j].Unit;

                            // Units lacking ObjectId are skipped entirely, so they affect no flag,
                            // skill or list entry.
                            if (entity == Entity.Null ||
                                !_objectIdComponentData.HasComponent(entity))
                            {
                                continue;
                            }

                            hasUnitOnPlace = true;
                        
                            if (allUnitsOnPlaceAreSiege)
                            {
                                // Checked only while still true, so a single non-siege unit turns
                                // it false for the rest of the chunk.
                                allUnitsOnPlaceAreSiege = _siegeUnit.HasComponent(entity);
                            }

                            var objectId = _objectIdComponentData[entity].value;
                            // placeIndex is the slot index inside this tower's own buffer, so
                            // entries from different towers can share the same index.
                            _selectedPlacesData.Add(new HelpersStorage.TowerPlaceData
                            {
                                placeIndex = j,
                                objectId = objectId
                            });
                            //skills
                            skillState.skillsMask = _skillsContainer.CombineWithEnabledSkillsMask(objectId, skillState.skillsMask);
                            
                            // Rage state is updated with the skill's cooldown and duration, taken
                            // from the skills container by this unit's objectId, together with the
                            // unit's own RageSkillData.
                            if (_skillsContainer.HasInEnabledSkills(objectId, EnumsStorage.UnitSkillType.Rage))
                            {
                                _skillsContainer.GetSkillData(objectId, out Skills.RageSkill rage);
                                skillState.rage.ProcessActiveSkillState(_rageSkillComponentData, 
                                    entity, rage.cooldown, rage.duration);
                            }

                            if (_skillsContainer.HasInEnabledSkills(objectId, EnumsStorage.UnitSkillType.Heal))
                            {
                                _skillsContainer.GetSkillData(objectId, out Skills.HealerSkill skill);
                                // Each healer overwrites this, so the container holds the healer
                                // skill of the last healer processed.
                                container.healerSkill = skill;

                                // Autocast counts only if the unit has SkillsData and heal
                                // autocast is on there; the negation is passed to
                                // ProcessSkillState.
                                var hasAutocast = _skillsDataComponentData.HasComponent(entity) &&
                                             _skillsDataComponentData[entity].AutoCastEnabled(EnumsStorage.UnitSkillType.Heal);
                                
                                skillState.heal.ProcessSkillState(_healerSkillComponentData,
                                    entity, skill.cooldown, !hasAutocast);
                            }

                            if (_skillsContainer.HasInEnabledSkills(objectId, EnumsStorage.UnitSkillType.Summon))
                            {
                                _skillsContainer.GetSkillData(objectId, out Skills.SummonSkill skill);
                                // Each mode clears the other mode's flag, and a unit without
                                // Summon clears both, so a flag can only be cleared here; it stays
                                // set only if every unit scanned summons in that mode.
                                switch (skill.mode)
                                {
                                    case Skills.SummonSkill.SummonMode.AroundTarget:
                                        skillState.allSummonRandomInCircle = false;
                                        break;
                                    case Skills.SummonSkill.SummonMode.RandomInCircle:
                                        skillState.allSummonAroundTarget = false;
                                        break;
                                }
                            }
                            else
                            {
                                skillState.allSummonAroundTarget = false;
                                skillState.allSummonRandomInCircle = false;
                            }

                            if (allUnitsiNoInAttack)
                            {
                                // Turns false at the first unit with InForceAttack and is then no
                                // longer checked.
                                allUnitsiNoInAttack = !_inAttackComponentData.HasComponent(entity);
                            }

                            var hasInAttackPoint = _inAttackPointComponentData.HasComponent(entity);
                            if (allUnitsInAttackPoint)
                            {
                                // Turns false once any unit has InAttackPoint, which is why true
                                // here leads to HasNoPointAttack.
                                allUnitsInAttackPoint = !hasInAttackPoint;
                            }

                            if (hasInAttackPoint)
                            {
                                // Keeps the last unit's attack point, which is stored as
                                // sameInAttackPoint.
                                attackPoint = _inAttackPointComponentData[entity];
                            }

                            // Only units with both projectile and unit base data that are not
                            // Ballista type give a radius; later units overwrite earlier ones.
                            if (_projectileUtility.HasBaseComponent(entity) &&
                                _unitResearchUtility.HasBaseComponent(entity) &&
                                _unitResearchUtility.GetData(entity).type != EnumsStorage.UnitType.Ballista)
                            {
                                affectRadius = _projectileUtility.GetData(entity).affectRadius;
                            }

                            // Once both components are true nothing can change, so the filter
                            // lookup is skipped.
                            if(!math.all(noSorting) && _unitSearchFilterStateComponentData.HasComponent(entity))
                            {
                                var unitSortType = _unitSearchFilterStateComponentData[entity].currentFilter;
                                if (unitSortType != EnumsStorage.UnitSearchFilter.Defend)
                                {
                                    noSorting.x = true;
                                }
                                if (unitSortType != EnumsStorage.UnitSearchFilter.DefendPriority)
                                {
                                    noSorting.y = true;
                                }
                            }
                        }
                    }
                }
            }

            // Flags are added to state.state only when the chunk-local condition holds; nothing
            // here removes a flag raised by an earlier chunk.
            if (allUnitsInAttackPoint)
            {
                state.state.Add(EnumsStorage.SelectedBuildingGameState.HasNoPointAttack);
            }
            
            if (allUnitsiNoInAttack)
            {
                state.state.Add(EnumsStorage.SelectedBuildingGameState.HasNoInAttack);
            }
            
            // Siege and on-tower flags are exclusive here: HasUnitOnTower is added only when at
            // least one unit was found and not all of them were siege units.
            if (allUnitsOnPlaceAreSiege)
            {
                state.state.Add(EnumsStorage.SelectedBuildingGameState.HasSiegeUnits);
            }
            else if(hasUnitOnPlace)
            {
                state.state.Add(EnumsStorage.SelectedBuildingGameState.HasUnitOnTower);
            }

            if (noSorting.x)
            {
                state.state.Add(EnumsStorage.SelectedBuildingGameState.HasNoNearestFilter);
            }

            if (noSorting.y)
            {
                state.state.Add(EnumsStorage.SelectedBuildingGameState.HasNoStrongestFilter);
            }

            // Both hold the last values seen; if no unit had InAttackPoint, attackPoint is the
            // default struct and affectRadius is whatever the last qualifying unit gave, or 0.
            state.sameInAttackPoint = attackPoint;
            state.sameAttackPointAffectRadius = affectRadius;
            
            // Must come before writing state back, since state still holds the skill state copied
            // at the start.
            state.selectedSkillState = skillState;
            _buildingStateReference.Value = state;
            _selectedSkillDataContainer.Value = container;
        }
    }
    
    /// <summary>
    /// Works out, for each trainable unit type in the current trainer category, whether a selected
    /// trainer can train it. It reserves as many units as resources and free queue slots allow, and
    /// collects the trainers' current queues.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedTrainersJob : IJobEntityBatch
    {
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ComponentTypeHandle<BuildingBase> _buildingBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<UnitTrainer> _unitShopsHandler;
        [ReadOnly] private BufferTypeHandle<RawComponents.UnitTrainingProcess> _unitTrainingProcessTypeHandler;
        [ReadOnly] private ComponentDataFromEntity<PriceBase> _priceBaseComponentData;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseComponentData;
        [ReadOnly] private Utility.ResourcesContainer _currentResources;
        
        /// <summary>
        /// Queue capacity per trainer; a queue at or over this length marks the trainer as
        /// overloaded.
        /// </summary>
        [ReadOnly] private int _maxUnitTrainingCountPerBuilding;
        /// <summary>
        /// Units to try to reserve per unit type per trainer in one pass: 5 while Shift is held,
        /// otherwise 1.
        /// </summary>
        [ReadOnly] private int _trainCount;
        /// <summary>
        /// Passed to PriceBase.Value so prices can be computed under the sandbox cheat.
        /// </summary>
        [ReadOnly] private bool _freeConstructionAndTrain;
        
        /// <summary>
        /// Keyed by unit id; buyPrice and buyCount add up across all selected trainers for that
        /// unit.
        /// </summary>
        private NativeParallelHashMap<int, TrainItemState> _unitShopStates;
        private NativeReference<SelectedBuildingsState> _buildingStateReference;
        private NativeParallelHashMap<int, Entity> _prefabsMap;
        private NativeList<RawComponents.UnitTrainingProcess> _selectedTrainerProcesses;
        /// <summary>
        /// Multi-map from unit id to the trainer entity, with one entry per unit reserved on that
        /// trainer.
        /// </summary>
        private NativeParallelMultiHashMap<int, Entity> _entitiesForTrainByUnitID;

        public static void Run(SystemBase system, EntityQuery query,
            NativeReference<SelectedBuildingsState> stateReference,
            int maxUnitTrainingCountPerBuilding)
        {
            // Free construction and training applies only in Sandbox missions whose sandbox
            // override turns the cheat on; a missing override counts as off.
            var freeConstructionAndTrain = GameState.Settings.missionConfiguration.type ==
                                           MissionConfiguration.MissionType.Sandbox &&
                                           GameState.Settings.sandboxOverride?.cheats.freeConstructionAndTrain == true;
            
            
            var job = new UpdateSelectedTrainersJob
            {
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _buildingBaseTypeHandler = system.GetComponentTypeHandle<BuildingBase>(true),
                _unitShopsHandler = system.GetComponentTypeHandle<UnitTrainer>(true),
                _unitTrainingProcessTypeHandler = system.GetBufferTypeHandle<RawComponents.UnitTrainingProcess>(true),
                _priceBaseComponentData = system.GetComponentDataFromEntity<PriceBase>(true),
                _buildingBaseComponentData = system.GetComponentDataFromEntity<BuildingBase>(true),
                _unitShopStates = GameState.GetShopStatesByType(stateReference.Value.currentTrainerType),
                _prefabsMap = GameState.PrefabsMap,
                _currentResources = GameState.ResourceState.AsResourcesContainer,
                _buildingStateReference = stateReference,
                _maxUnitTrainingCountPerBuilding = maxUnitTrainingCountPerBuilding,
                _selectedTrainerProcesses = GameState.SelectedTrainerProcesses,
                _entitiesForTrainByUnitID = GameState.EntitiesForTrainByUnitID,
                _trainCount = InputSystems.PlayerInputSystem.PlayerInputState.isShiftPress ? 5 : 1,
                _freeConstructionAndTrain = freeConstructionAndTrain
            };
            job.Run(query);

            // After the job, any unit type whose buyPrice is still default gets the price of one
            // unit from its prefab. This gives it a price even when nothing was reserved, for
            // example when resources fell short or every trainer was overloaded.
            var keys = job._unitShopStates.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < keys.Length; i++)
            {
                var id = keys[i];
                var state = job._unitShopStates[id];
                if (state.buyPrice.Equals(default(Structs.PriceBaseData)))
                {
                    var entity = job._prefabsMap[id];
                    var price = job._priceBaseComponentData[entity].Value(freeConstructionAndTrain);
                    state.buyPrice = price;
                    job._unitShopStates[id] = state;
                }
            }
        }
        
        /// <summary>
        /// Runs once per chunk of selected trainers and updates the shared state and shop states in
        /// place.
        /// </summary>
        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            var bases = chunk.GetNativeArray(_buildingBaseTypeHandler);
            var chunkUnitShops = chunk.GetNativeArray(_unitShopsHandler);
            var chunkTrainingProcesses = chunk.GetBufferAccessor(_unitTrainingProcessTypeHandler);
            var entities = chunk.GetNativeArray(_entityTypeHandle);

            for (var i = 0; i < chunkUnitShops.Length; i++)
            {
                var @base = bases[i];
                // The trainer's level, compared with the level of the building each unit requires.
                var level = @base.value.Value.level;

                // Length > 0 means the chunk has the training buffer at all. For example, with a
                // max of 5 and a queue of 3, canTrainNewCount is 2; with a queue of 5 the trainer
                // is overloaded.
                var hasOverloadedTrain = chunkTrainingProcesses.Length > 0 &&
                                         _maxUnitTrainingCountPerBuilding <= chunkTrainingProcesses[i].Length;
                var canTrainNewCount = chunkTrainingProcesses.Length > 0
                    ? _maxUnitTrainingCountPerBuilding - chunkTrainingProcesses[i].Length
                    : _maxUnitTrainingCountPerBuilding;
                if (hasOverloadedTrain)
                {
                    state.overloadedTrainersCount++;
                }

                if (chunkTrainingProcesses.Length > 0)
                {
                    for (var j = 0; j < chunkTrainingProcesses[i].Length; j++)
                    {
                        var process = chunkTrainingProcesses[i][j];
                        _selectedTrainerProcesses.Add(process);
                        state.trainerProcessesCount++;
                        // The allowance and spreader prices come from the first queued process
                        // only, priced without the free flag; a later trainer with a queue
                        // overwrites them.
                        if (j == 0)
                        {
                            state.currentTrainAllowancePrice = _priceBaseComponentData[_prefabsMap[process.UnitId]].Value().allowancePrice;
                            state.currentTrainSpreaderPrice = _priceBaseComponentData[_prefabsMap[process.UnitId]].Value().spreaderPrice;
                        }
                    }
                }
                
                // The key array is rebuilt for every trainer so each trainer is checked against
                // every unit type in the shop map.
                var keys = _unitShopStates.GetKeyArray(Allocator.Temp);
                for (var j = 0; j < keys.Length; j++)
                {
                    // Slot capacity is reset for each unit type, so on one trainer every unit type
                    // can reserve up to the free slot count by itself.
                    var trainCount = canTrainNewCount;
                    var key = keys[j];
                    var trainState = _unitShopStates[key];
                    
                    // The unit's required building is looked up by id in the prefab map, and its
                    // level is the threshold.
                    var buttonBuildingBase = _buildingBaseComponentData[_prefabsMap[trainState.buildingIdForTrain]];
                    var buttonLevel = buttonBuildingBase.value.Value.level;

                    if (level >= buttonLevel)
                    {
                        trainState.hasTrainer = true;
                        if (hasOverloadedTrain)
                        {
                            // An overloaded trainer still marks hasTrainer but reserves nothing,
                            // and the state is written back before skipping.
                            _unitShopStates[key] = trainState;
                            continue;
                        }

                        trainState.hasNotOverloadedTrainer = true;
                        var prefab = _prefabsMap[key];
                        var unitPriceBaseData = _priceBaseComponentData[prefab].Value(_freeConstructionAndTrain);
                        
                        for (int t = 0; t < _trainCount; t++)
                        {
                            // The check is cumulative: Enough gets the price already reserved for
                            // this unit type plus one more unit. For example, with 100 available,
                            // a unit price of 30 and 60 already reserved, 90 passes, and the next
                            // check at 120 stops. Free slots also stop the loop.
                            if (!_currentResources.Enough(trainState.buyPrice + unitPriceBaseData) ||
                                trainCount <= 0)
                            {
                                break;
                            }

                            trainState.buyPrice += unitPriceBaseData;

                            trainState.buyCount++;
                            _entitiesForTrainByUnitID.Add(key, entities[i]);
                            trainCount--;
                        }
                        // Written back so buyPrice, buyCount and the flags carry over to the next
                        // trainer and to the post-run price fill in Run.
                        _unitShopStates[key] = trainState;
                    }

                }
            }
            _buildingStateReference.Value = state;
        }
    }
    /// <summary>
    /// Finds the highest town hall level required by the next-level building of any selected
    /// building.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedNextLevelJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<NextLevelBase> _nextLevelBaseTypeHandler;
        [ReadOnly] private ComponentTypeHandle<RawComponents.OverrideNextLevel> _overrideNextLevelTypeHandler;
        [ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBaseComponentData;
        [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query,
            NativeReference<SelectedBuildingsState> stateReference)
        {
            var state = stateReference.Value;
            // Reset to 0 before the job so the maximum built up over chunks starts fresh for each
            // selection.
            state.townhallLevelForUpgrade = 0;
            stateReference.Value = state;
            
            var job = new UpdateSelectedNextLevelJob
            {
                _nextLevelBaseTypeHandler = system.GetComponentTypeHandle<NextLevelBase>(true),
                _overrideNextLevelTypeHandler = system.GetComponentTypeHandle<RawComponents.OverrideNextLevel>(true),
                _buildingBaseComponentData = system.GetComponentDataFromEntity<BuildingBase>(true),
                _prefabsMap = GameState.PrefabsMap,
                _buildingStateReference = stateReference
            };
            job.Run(query);
        }
        

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            var nextLevelBases = chunk.GetNativeArray(_nextLevelBaseTypeHandler);
            var overrideNextLevel = chunk.GetNativeArray(_overrideNextLevelTypeHandler);
            
            // Starts from the value built up by earlier chunks, since Execute runs once per chunk.
            var minLevelForTownHall = state.townhallLevelForUpgrade;
            for (var i = 0; i < nextLevelBases.Length; i++)
            {
                // If the chunk has OverrideNextLevel, its objectId replaces the one from the
                // NextLevelBase blob for every entity in the chunk.
                var objectId = overrideNextLevel.Length <= 0 ? nextLevelBases[i].value.Value.objectId : overrideNextLevel[i].objectId;
                
                var nextLevel = _prefabsMap[objectId];
                var buildingBase = _buildingBaseComponentData[nextLevel];
                var townHallLevelRestriction = buildingBase.value.Value.townHallLevelRestriction;
                // Keeps the largest restriction seen; for restrictions 2, 4 and 3 the result is 4.
                minLevelForTownHall = townHallLevelRestriction > minLevelForTownHall ? townHallLevelRestriction : minLevelForTownHall;
            }
            state.townhallLevelForUpgrade = minLevelForTownHall;
            _buildingStateReference.Value = state;
        }
    }
    /// <summary>
    /// Records whether any selected building can still widen or narrow its work radius.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedWorkRadiusJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<WorkRadius> _workRadiusTypeHandler;
        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query,
            NativeReference<SelectedBuildingsState> stateReference)
        {
            
            var job = new UpdateSelectedWorkRadiusJob
            {
                _workRadiusTypeHandler = system.GetComponentTypeHandle<WorkRadius>(true),
                _buildingStateReference = stateReference
            };
            job.Run(query);
        }

        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            var workRadiuses = chunk.GetNativeArray(_workRadiusTypeHandler);
            
            for (var i = 0; i < workRadiuses.Length; i++)
            {
                var workRadius = workRadiuses[i];
                
                // Each flag is added for each building that meets it, so one building below max is
                // enough to raise HasNotMaxWorkRadius.
                if (workRadius.Value < workRadius.MaxValue)
                {
                    state.state.Add(EnumsStorage.SelectedBuildingGameState.HasNotMaxWorkRadius);
                }

                // A radius of 1 is treated as the minimum, so only values above 1 raise
                // HasNotMinWorkRadius.
                if (workRadius.Value > 1)
                {
                    state.state.Add(EnumsStorage.SelectedBuildingGameState.HasNotMinWorkRadius);
                }
            }
            _buildingStateReference.Value = state;
        }
    }
    
    /// <summary>
    /// Computes the food-consumption and production-speed effect of selected affector buildings,
    /// scaled by how full their worker places are.
    /// </summary>
    [BurstCompile]
    public struct UpdateSelectedAffectorsJob : IJobEntityBatch
    {
        [ReadOnly] private ComponentTypeHandle<ProduceSpeedAffector> _produceSpeedAffectorTypeHandlerRO;
        [ReadOnly] private BufferTypeHandle<WorkerPlace> _workerPlaceTypeHandlerRO;
        [ReadOnly] private ComponentTypeHandle<PriceBase> _priceBaseTypeHandlerRO;
        [ReadOnly] private EntityTypeHandle _entityTypeHandle;
        [ReadOnly] private ResearchAffectUtility<RawComponents.ResearchComponents.ResearchFoodConsumingAffectData, FoodConsumingAffector, Structs.AffectorParametersFloat> _researchUtility;
        /// <summary>
        /// Only the two affect values in this state are written, and each entity overwrites them,
        /// so the last entity processed decides both.
        /// </summary>
        private NativeReference<SelectedBuildingsState> _buildingStateReference;

        public static void Run(SystemBase system, EntityQuery query,
            NativeReference<SelectedBuildingsState> stateReference)
        {
            var job = new UpdateSelectedAffectorsJob
            {
                _entityTypeHandle = system.GetEntityTypeHandle(),
                _produceSpeedAffectorTypeHandlerRO = system.GetComponentTypeHandle<ProduceSpeedAffector>(true),
                _workerPlaceTypeHandlerRO = system.GetBufferTypeHandle<WorkerPlace>(true),
                _priceBaseTypeHandlerRO = system.GetComponentTypeHandle<PriceBase>(true),
                _buildingStateReference = stateReference,
                _researchUtility = ResearchAffectUtility<RawComponents.ResearchComponents.ResearchFoodConsumingAffectData, FoodConsumingAffector, Structs.AffectorParametersFloat>.Get(system)
            };
            job.Run(query);
        }


        public void Execute(ArchetypeChunk chunk, int chunkIndex)
        {
            var state = _buildingStateReference.Value;
            var produceSpeedAffectors = chunk.GetNativeArray(_produceSpeedAffectorTypeHandlerRO);
            // Read by index for every entity, so every entity matched by the query must have
            // WorkerPlace and PriceBase.
            var workerPlaces = chunk.GetBufferAccessor(_workerPlaceTypeHandlerRO);
            var priceBase = chunk.GetNativeArray(_priceBaseTypeHandlerRO);
            var entities = chunk.GetNativeArray(_entityTypeHandle);

            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                var peopleCount = workerPlaces[i].Length;
                float peoplePrice = priceBase[i].Value().peoplePrice;
                // peoplePrice is a float, so this divides as floats: 3 workers with a peoplePrice
                // of 4 give an intensity of 0.75.
                var intensity = peopleCount / peoplePrice;

                var value = 0f;
                // With a research value of 0.2 and an intensity of 0.75 this adds 0.15; entities
                // without FoodConsumingAffector keep 0.
                if (_researchUtility.HasBaseComponent(entity))
                {
                    value += _researchUtility.GetData(entity).value * intensity;
                }

                state.foodConsumingAffectValue = value;
                
                value = 0f;
                // Length > 0 means the chunk has ProduceSpeedAffector; without it the production
                // value stays 0.
                if (produceSpeedAffectors.Length > 0)
                {
                    value += produceSpeedAffectors[i].AffectorParameters.Value.value * intensity;
                }

                state.produceSpeedAffectValue = value;
            }
            
            _buildingStateReference.Value = state;
        }
    }

}
