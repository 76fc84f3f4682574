/*
 * Rebuilds the saved buildings, pickable resources and construction queue as entities when a saved
 * game world is loaded. LoadBuildings makes two passes: the first creates every building from its
 * prefab and records the saved reference id in the mapping, and the second restores per-building
 * state. The second pass can therefore resolve links between buildings whatever their save order.
 * Most second-pass writes go through the command buffer, while reads come from EntityManager, so
 * those reads see prefab defaults rather than values queued earlier in the same pass.
 * LoadBuildingQueue reads the same mapping, so it must run after LoadBuildings has filled it.
 */
using System;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Systems.IndicatorsSystems;
using Utility;
using Utility.EntityCommands;
using Utility.NativeContainers;
using Utility.Uniform;
using UI.HelpersStorage;
using Utility.EnumsStorage;

namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        /// <summary>
        /// Fills the mapping from saved reference ids to the new building entities and queues the
        /// state changes into the buffer. The caller decides when the buffer is played back.
        /// Version values gate the migration paths: saveVersionDiff must be positive for the market
        /// storage migration and at least 1 for the health research trigger. loadedSaveVersion
        /// below 3 selects the old market storage path, and 5 or more enables spawner restoring.
        /// </summary>
        private void LoadBuildings(NativeParallelHashMap<int, Entity> mapping,
            ref EntityCommandBuffer buffer,
            int saveVersionDiff,
            int loadedSaveVersion,
            int currentSaveVersion,
            bool alwaysEnableDamagedBars,
            GlobalMap globalMap)
        {
            // The grid helper built from the playable map size and cell size is used only by the
            // resource source path for saves older than version 4.
            var uniformSpace = UniformSpace.Create(globalMap.PlayableMapRealSize, globalMap.PlayableMapRealSizeHalf,
                globalMap.CellSize);
            // Archetype for the helper request of a building under construction; the upgrade case
            // uses the scaffold archetype below instead.
            var stubBuilding = EntityManager.CreateArchetype(typeof(ConstructionHelperRequest), typeof(Pillar));
            var stubBuildingScaffold = EntityManager.CreateArchetype(typeof(ConstructionHelperRequest),
                typeof(Scaffold));
            
            // Records the new entities in save order, so index i in the second pass points to the
            // same save record as in the first.
            var createdBuildings = new NativeList<Entity>(Allocator.Temp);
            var cmdCommands = new CommandBufferCommands(buffer);
            // First pass: instantiate and place every building before any state is restored, so
            // that every referenceId is already in the mapping when the links are resolved.
            for (var i = 0; i < _loadData.LoadedData.buildings.Length; i++)
            {
                // The prefab is looked up by the saved objectId; the same lookup is repeated in
                // the second pass so the prefab's own WorkRadius can be read.
                var building = _prefabsMap[_loadData.LoadedData.buildings[i].objectId];
                var buildingEntity = EntityManager.Instantiate(building);
                var buildingSaveData = _loadData.LoadedData.buildings[i];
                // These writes are immediate, not buffered, so the transform update below can use
                // the saved position and rotation.
                EntityManager.SetComponentData(buildingEntity,
                    new Translation { Value = buildingSaveData.position.ToF3() });
                // The saved orientation is used both as an index into Constants.Rotations and,
                // cast, as the OrientationType value, so it must be a valid index into that table.
                EntityManager.SetComponentData(buildingEntity, new Rotation
                { Value = Constants.Rotations[buildingSaveData.orientation] });
                EntityManager.SetComponentData(buildingEntity,
                    new Orientation { value = (OrientationType)buildingSaveData.orientation });
                createdBuildings.Add(buildingEntity);
                mapping.Add(buildingSaveData.referenceId, buildingEntity);
            }

            // Running the transform group now updates LocalToWorld and the child links of the new
            // instances. The second pass reads both, through the Child buffers and the tower place
            // positions.
            World.GetOrCreateSystem<TransformSystemGroup>().Update();
            // The visual helper is built once and reused for the disable and enable calls on each
            // building.
            var visualProcessUtility = BuildingProcessVisualsUtility.Initialize(this);
            for (var i = 0; i < createdBuildings.Length; i++)
            {
                var buildingEntity = createdBuildings[i];
                var building = _prefabsMap[_loadData.LoadedData.buildings[i].objectId];
                var buildingSaveData = _loadData.LoadedData.buildings[i];
                // A link is restored if either an entity id or a point was saved. Point components
                // above -9999 count as set. For example, workTargetLink 0 with point x of -9999
                // adds nothing. workTargetLink 7 with no point gives the entity mapped to 7, or
                // Entity.Null if 7 is unknown, and a NaN point.
                if (buildingSaveData.workTargetLink > 0 || buildingSaveData.workTargetLinkPoint.x > -9999f)
                {
                    buffer.AddComponent(buildingEntity, new WorkTargetLink
                    {
                        Value = buildingSaveData.workTargetLink >= 0 &&
                                mapping.ContainsKey(buildingSaveData.workTargetLink)
                            ? mapping[buildingSaveData.workTargetLink]
                            : Entity.Null,
                        Point = buildingSaveData.workTargetLinkPoint.x > -9999f
                            ? buildingSaveData.workTargetLinkPoint
                            : new float2(float.NaN, float.NaN)
                    });
                }
                
                // The trainer keeps the Type from the instance and replaces only the assembly
                // point. When no point was saved, the point is NaN.
                if (EntityManager.HasComponent<UnitTrainer>(buildingEntity))
                {
                    if (buildingSaveData.armyAssemblyPoint.x > -9999f)
                    {
                        buffer.SetComponent(buildingEntity, new UnitTrainer
                        {
                            Type = EntityManager.GetComponentData<UnitTrainer>(buildingEntity).Type,
                            FlagPoint = buildingSaveData.armyAssemblyPoint
                        });
                    }
                    else
                    {
                        buffer.SetComponent(buildingEntity, new UnitTrainer
                        {
                            Type = EntityManager.GetComponentData<UnitTrainer>(buildingEntity).Type,
                            FlagPoint = float.NaN
                        });
                    }
                }

                // An undead-disabled building gets the tag, has its process visuals disabled, and
                // gets both a world indicator and a UI indicator.
                if (buildingSaveData.undeadDisabled)
                {
                    buffer.AddComponent<UndeadDisabled>(buildingEntity);
                    visualProcessUtility.Disable(buildingEntity, buffer, true);
                    IndicatorsUtility.AddIndicator(cmdCommands, IndicatorType.UndeadDisabled,
                        buildingEntity);
                    IndicatorsUtility.AddUiIndicator(cmdCommands,UIIndicatorType.UndeadDisabled, buildingEntity);
                }
                
                // A paused flag only adds indicators here; for self producers the paused state
                // itself is written further down.
                if (buildingSaveData.isPaused)
                {
                    IndicatorsUtility.AddIndicator(cmdCommands, IndicatorType.Paused, buildingEntity);
                    IndicatorsUtility.AddUiIndicator(cmdCommands, UIIndicatorType.Paused, buildingEntity);
                }
                
                if(buildingSaveData.woodRestriction) 
                    buffer.AddComponent<WoodRestriction>(buildingEntity);
                if(buildingSaveData.stoneRestriction) 
                    buffer.AddComponent<StoneRestriction>(buildingEntity);
                if(buildingSaveData.ironRestriction) 
                    buffer.AddComponent<IronRestriction>(buildingEntity);
                if (buildingSaveData.inBuild) 
                    buffer.AddComponent<InConstruction>(buildingEntity);
                if (buildingSaveData.inRepair) 
                    buffer.AddComponent<InRepair>(buildingEntity);
                // A negative MoneyPriceCollected means no repair collector was saved, so the
                // component is only added when the value is zero or more.
                if (buildingSaveData.repairCollector.MoneyPriceCollected >= 0)
                {
                    buffer.AddComponent(buildingEntity, buildingSaveData.repairCollector);
                }
                if(buildingSaveData.hasAutoRepair) 
                    buffer.AddComponent<AutoRepair>(buildingEntity);
                if (buildingSaveData.inUpgrade) 
                    buffer.AddComponent<InUpgrade>(buildingEntity);
                if (buildingSaveData.inBuildPause)
                    buffer.AddComponent<ConstructionOnPause>(buildingEntity);
                // A negative nextLevelOverride means no override, so zero or more adds the
                // override with that objectId.
                if (buildingSaveData.nextLevelOverride >= 0)
                    buffer.AddComponent(buildingEntity,
                        new OverrideNextLevel { objectId = buildingSaveData.nextLevelOverride });

                // The saved radius is clamped to the maximum taken from the prefab. For example,
                // saved 12 with a max of 8 becomes 8, saved 5 stays 5, and -1 leaves the instance
                // unchanged.
                if (buildingSaveData.workRadius > -1)
                {
                    var maxRange = EntityManager.GetComponentData<WorkRadius>(building).MaxValue;
                    buffer.SetComponent(buildingEntity, new WorkRadius
                    {
                        Value = math.clamp(buildingSaveData.workRadius, 0, maxRange),
                        MaxValue = maxRange
                    });
                }

                // The instance's trap data is copied so that only the cooldown end time changes; a
                // cooldown of zero or less keeps the prefab value.
                if (EntityManager.HasComponent<OilTrapBase>(buildingEntity)&& buildingSaveData.oilTrapCooldown > 0)
                {
                    var trap = EntityManager.GetComponentData<OilTrapBase>(buildingEntity);
                    trap.cooldownEndTime = buildingSaveData.oilTrapCooldown;
                    buffer.SetComponent(buildingEntity, trap);
                }

                // A paused self producer shows the same indicators as a paused building. The
                // component is then rebuilt from the two saved fields, so any other field takes
                // its default value.
                if (EntityManager.HasComponent<SelfProducer>(buildingEntity))
                {
                    if (buildingSaveData.selfProducePaused)
                    {
                        IndicatorsUtility.AddIndicator(cmdCommands, IndicatorType.Paused, buildingEntity);
                        IndicatorsUtility.AddUiIndicator(cmdCommands, UIIndicatorType.Paused, buildingEntity);
                    }
                    buffer.SetComponent(buildingEntity, new SelfProducer
                    {
                        nextProduceTick = buildingSaveData.selfProduceTick,
                        paused = buildingSaveData.selfProducePaused
                    });
                }

                if (EntityManager.HasComponent<BurialGroundBase>(buildingEntity))
                {
                    var burial = EntityManager.GetComponentData<BurialGroundBase>(buildingEntity);
                    burial.sentToConvert = buildingSaveData.burialAutoConvert;
                    buffer.SetComponent(buildingEntity, burial);
                }

                // The saved open state is restored. The GateStateImmediate tag is added along with
                // it.
                if (EntityManager.HasComponent<GateState>(buildingEntity))
                {
                    buffer.SetComponent(buildingEntity, new GateState
                    {
                        opened = buildingSaveData.gateState
                    });
                    buffer.AddComponent<GateStateImmediate>(buildingEntity);
                }

                // Shared handling for buildings under construction, repair or upgrade. Progress
                // and the bar fill are only restored when the building is not under repair. When
                // both upgrade and build flags are set, the upgrade branch takes precedence.
                if (buildingSaveData.inBuild || buildingSaveData.inRepair || buildingSaveData.inUpgrade)
                {
                    if (!buildingSaveData.inRepair)
                    {
                        buffer.AddComponent(buildingEntity, new Progress { Value = buildingSaveData.progress });
                        if (EntityManager.HasComponent<ProgressBarReference>(buildingEntity))
                        {
                            // The progress bar is a separate entity reached through
                            // ProgressBarReference, so its fill is set on that entity.
                            buffer.SetComponent(EntityManager.GetComponentData<ProgressBarReference>(buildingEntity).Bar,
                                new BarFillPercent { Value = buildingSaveData.progress });
                        }
                    }

                    if (buildingSaveData.inUpgrade)
                    {
                        // Scaffold height comes from the building's BuildingBase blob: the extra
                        // level count and the vertical offset go into the scaffold helper request.
                        var buildingBaseValue = EntityManager.GetComponentData<BuildingBase>(buildingEntity).value.Value;
                        var request = buffer.CreateEntity(stubBuildingScaffold);
                        buffer.SetComponent(request, new ConstructionHelperRequest
                        {
                            reference = buildingEntity,
                            additionalLevelsCount = buildingBaseValue.additionalScaffoldsLevelsCount,
                            verticalOffset = buildingBaseValue.scaffoldsVerticalOffset
                        });
                    }
                    else if (buildingSaveData.inBuild)
                    {
                        // These child entities come from the Child buffer that the transform
                        // update refreshed above.
                        var buildingChildren = EntityManager.GetBuffer<Child>(buildingEntity);
                        for (int k = 0; k < buildingChildren.Length; k++)
                        {
                            var childEntity = buildingChildren[k].Value;
                            // Unlike the rest of this pass, the fill value is written at once
                            // through the SystemBase helpers rather than through the buffer.
                            if(HasComponent<Fillable>(childEntity))
                            {
                                var fillable = EntityManager.GetComponentData<Fillable>(childEntity);
                                fillable.Value = buildingSaveData.progress;
                                SetComponent(childEntity, fillable);
                            }

                            if (EntityManager.HasComponent<HideWhileBuild>(childEntity))
                            {
                                // Children marked HideWhileBuild are disabled while the building
                                // is still unfinished.
                                buffer.AddComponent<Disabled>(childEntity);
                            }
                            
                            // When no construction work has been done yet, navigation obstacle
                            // children are internally disabled, unless they already are.
                            if (buildingSaveData.constructionWorkCollector.WorkAmountDone == 0 
                                && EntityManager.HasComponent<NavigationObstacleBase>(childEntity) 
                                && !EntityManager.HasComponent<InternalDisable>(childEntity))
                            {
                                buffer.AddComponent<InternalDisable>(childEntity);
                            }
                            // This check reads current EntityManager state, so it only sees
                            // InternalDisable that the child already had, not the one queued just
                            // above. A child with both obstacle kinds and no tag beforehand
                            // therefore ends up disabled.
                            if (EntityManager.HasComponent<CollisionObstacleBase>(childEntity) 
                                && EntityManager.HasComponent<InternalDisable>(childEntity))
                            {
                                buffer.RemoveComponent<InternalDisable>(childEntity);
                            }
                        }
                        // Requests the construction helper for an unfinished building, using the
                        // Pillar archetype.
                        var request = buffer.CreateEntity(stubBuilding);
                        buffer.SetComponent(request, new ConstructionHelperRequest { reference = buildingEntity });
                    }

                    // The work collector is restored for construction, repair and upgrade alike.
                    buffer.AddComponent(buildingEntity, buildingSaveData.constructionWorkCollector);
                    // Once some work is done, a separate request entity is made with
                    // ConstructionHelperRequest and a Dust tag pointing at the building.
                    if (buildingSaveData.constructionWorkCollector.WorkAmountDone > 0)
                    {
                        var dustCallRequest = buffer.CreateEntity();
                        buffer.AddComponent(dustCallRequest, new ConstructionHelperRequest { reference = buildingEntity });
                        buffer.AddComponent<Dust>(dustCallRequest);
                    }
                }
                
                // -999 marks an unset value. Otherwise the value is written with SetComponent if
                // the prefab already has the component and with AddComponent if not, because
                // SetComponent needs an existing component.
                if (buildingSaveData.innerMissionEventObjectValue != -999)
                {
                    if (HasComponent<InnerMissionEventObject>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new InnerMissionEventObject()
                        {
                            value = buildingSaveData.innerMissionEventObjectValue
                        });
                    }
                    else
                    {
                        buffer.AddComponent(buildingEntity, new InnerMissionEventObject()
                        {
                            value = buildingSaveData.innerMissionEventObjectValue
                        });
                    }
                }
                // Same set-or-add rule for the additional mission value, with the same -999 unset
                // marker.
                if (buildingSaveData.innerMissionEventObjectAdditionalValue != -999)
                {
                    if (HasComponent<InnerMissionEventObjectAdditional>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new InnerMissionEventObjectAdditional()
                        {
                            value = buildingSaveData.innerMissionEventObjectAdditionalValue
                        });
                    }
                    else
                    {
                        buffer.AddComponent(buildingEntity, new InnerMissionEventObjectAdditional()
                        {
                            value = buildingSaveData.innerMissionEventObjectAdditionalValue
                        });
                    }
                }
                
                // Each saved amount is restored only if it is zero or more and the building has
                // the matching storage component. Negative amounts leave the prefab value in
                // place.
                if (EntityManager.HasComponent<StorageBase>(buildingEntity))
                {
                
                    if (buildingSaveData.storage.foodStored >= 0
                        && EntityManager.HasComponent<FoodStorage>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new FoodStorage
                        {
                            stored = buildingSaveData.storage.foodStored
                        });
                    }
                    if (buildingSaveData.storage.boneStored >= 0
                        && EntityManager.HasComponent<BonesStorage>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new BonesStorage
                        {
                            stored = buildingSaveData.storage.boneStored
                        });
                    }
                    if (buildingSaveData.storage.corpsesStored >= 0
                        && EntityManager.HasComponent<CorpseStorage>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new CorpseStorage
                        {
                            stored = buildingSaveData.storage.corpsesStored
                        });
                    }
                    if (buildingSaveData.storage.woodStored >= 0
                        && EntityManager.HasComponent<WoodStorage>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new WoodStorage
                        {
                            stored = buildingSaveData.storage.woodStored
                        });
                    }
                    if (buildingSaveData.storage.stoneStored >= 0
                        && EntityManager.HasComponent<StoneStorage>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new StoneStorage
                        {
                            stored = buildingSaveData.storage.stoneStored
                        });
                    }
                    if (buildingSaveData.storage.ironStored >= 0
                        && EntityManager.HasComponent<IronStorage>(buildingEntity))
                    {
                        buffer.SetComponent(buildingEntity, new IronStorage
                        {
                            stored = buildingSaveData.storage.ironStored
                        });
                    }
                }
                
                //Old save support for markets that have some resources stored
                
                var stored = buildingSaveData.storage.foodStored > 0 || buildingSaveData.storage.woodStored > 0 ||
                             buildingSaveData.storage.stoneStored > 0 || buildingSaveData.storage.ironStored > 0;
                // Markets get a full storage setup in two cases: the save is older than version 3
                // and the version gap is positive, or the save holds food, wood, stone or iron.
                // For example, with nothing stored, version 2 and a gap of 0, nothing is added.
                // With version 2 and a gap of 1, storage is added with zero amounts.
                if (EntityManager.HasComponent<Market>(buildingEntity))
                {
                    if ((saveVersionDiff > 0 && loadedSaveVersion < 3 || stored))
                    {
                        if (stored || loadedSaveVersion < 3)
                        {
                            // Capacity 999 for food and for wood, stone and iron is built into a
                            // new shared blob for each such market.
                            buffer.AddComponent(buildingEntity, new StorageBase()
                            {
                                value =
                                    BlobConstructor.ConstructSharedImmutableData(new StorageBaseData()
                                    {
                                        foodCapacity = 999,
                                        woodStoneIronCapacity = 999
                                    })
                            });
                            buffer.AddComponent<FoodStorage>(buildingEntity);
                            buffer.AddComponent<WoodStorage>(buildingEntity);
                            buffer.AddComponent<StoneStorage>(buildingEntity);
                            buffer.AddComponent<IronStorage>(buildingEntity);

                            // Reserve components are added next to each storage kind.
                            buffer.AddComponent<FoodReserve>(buildingEntity);
                            buffer.AddComponent<WoodReserve>(buildingEntity);
                            buffer.AddComponent<StoneReserve>(buildingEntity);
                            buffer.AddComponent<IronReserve>(buildingEntity);

                            // Only positive amounts are copied; zero amounts keep the default of
                            // the newly added components.
                            if (buildingSaveData.storage.foodStored > 0)
                            {
                                buffer.SetComponent(buildingEntity, new FoodStorage
                                    { stored = buildingSaveData.storage.foodStored });
                            }
                            if (buildingSaveData.storage.woodStored > 0)
                            {
                                buffer.SetComponent(buildingEntity, new WoodStorage
                                    { stored = buildingSaveData.storage.woodStored });
                            }
                            if (buildingSaveData.storage.stoneStored > 0)
                            {
                                buffer.SetComponent(buildingEntity, new StoneStorage
                                    { stored = buildingSaveData.storage.stoneStored });
                            }
                            if (buildingSaveData.storage.ironStored > 0)
                            {
                                buffer.SetComponent(buildingEntity,
                                    new IronStorage { stored = buildingSaveData.storage.ironStored });
                            }
                        }
                    }
                }
                // Finished buildings with any of the three affector components get a recalculation
                // task. Buildings still under construction do not get one.
                if (!buildingSaveData.inBuild 
                    && (EntityManager.HasComponent<FoodConsumingAffector>(buildingEntity) 
                    || EntityManager.HasComponent<MaxHousematesAffector>(buildingEntity) 
                    || EntityManager.HasComponent<ProduceSpeedAffector>(buildingEntity)))
                {
                    buffer.AddComponent<BuildingAffectorCalculateTask>(buildingEntity);
                }

                // Tower places are rebuilt for finished buildings: a place reference entity is
                // created, then metadata holding the saved tower size and unit count is set on it.
                if (EntityManager.HasComponent<TowerPlace>(buildingEntity) && !buildingSaveData.inBuild)
                {
                    var placeComponent = EntityManager.GetComponentData<TowerPlace>(buildingEntity);
                    // Refers to the place blob by reference, so the position helpers below read it
                    // in place rather than from a copy.
                    ref TowerPlaceBase towerPlace = ref placeComponent.Blob.Value;
                    var placeReference = TowerPlacesUtility.InitializePlaceReference(buffer, buildingEntity,
                        EntityManager.HasComponent<SectionBuilding>(buildingEntity));
                    buffer.SetComponent(placeReference, new PlaceElementsMetadata
                    {
                        UnitTowerSize = buildingSaveData.towerPlace.unitTowerSize,
                        UnitOnTowerCount = buildingSaveData.towerPlace.unitOnTowerCount
                    });
                    // A tower size of 0 leaves the element buffer empty. Any other size appends
                    // one PlaceElement per position, computed from the blob and the building's
                    // LocalToWorld.
                    if (buildingSaveData.towerPlace.unitTowerSize != 0)
                    {
                        var buildingWorldData = EntityManager.GetComponentData<LocalToWorld>(buildingEntity);
                        int positionsSize = UnitTowerUtility.GetPositionsSize(ref towerPlace,
                            buildingWorldData.Value, buildingSaveData.towerPlace.unitTowerSize);
                        for (int j = 0; j < positionsSize; j++)
                        {
                            buffer.AppendToBuffer(placeReference,
                                new PlaceElement(UnitTowerUtility.GetPosition(ref towerPlace, buildingWorldData.Value,
                                    buildingSaveData.towerPlace.unitTowerSize, j)));
                        }
                    }
                }

                // A negative employment value keeps the prefab limit. Otherwise the limit is
                // capped by the number of worker points; for example, 5 points with a saved value
                // of 7 gives 5.
                if (buildingSaveData.employment >= 0)
                {
                    var emplComp = EntityManager.GetComponentData<WorkersEmployment>(buildingEntity);
                    ref var pos = ref emplComp.workerPoints;
                    buffer.SetComponent(buildingEntity, new WorkersEmployment
                    {
                        currentLimit = math.min(pos.Value.Length, buildingSaveData.employment),
                        workerPoints = pos
                    });
                }

                // Loading across a version gap of 1 or more adds a health research trigger to
                // finished buildings.
                if (saveVersionDiff >= 1 && !buildingSaveData.inBuild)
                {
                    buffer.AddComponent<HealthResearchOnLoadTrigger>(buildingEntity);
                }
                
                // Health is handled through a separate command wrapper created with a default
                // entity. The saved health is passed by reference along with the version gap and
                // the damaged-bar flag.
                var commandBufferCommands = new CommandBufferCommands(buffer, default(Entity));
                ProcessHealthWithPatch(commandBufferCommands, buildingEntity, buildingSaveData.objectId, saveVersionDiff,
                    ref buildingSaveData.health, alwaysEnableDamagedBars);

                // Bounds are computed from the saved position and rotation, using half the cell
                // size from the current mission settings.
                UtilityMethods.PrecomputeBuildingBounds(buildingEntity, buildingSaveData.position.ToF3(), 
                    Constants.Rotations[buildingSaveData.orientation], _currentSettings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize / 2f,
                    EntityManager);

                // The last argument is true only for a building under construction with no work
                // done, the same condition that disabled its navigation obstacles above.
                UtilityMethods.PrecomputeProjectileObstacles(EntityManager, buildingEntity, 
                        buildingSaveData.position.ToF3(), Constants.Rotations[buildingSaveData.orientation], 
                        ref buffer,
                        buildingSaveData.constructionWorkCollector.WorkAmountDone == 0 && buildingSaveData.inBuild);

                //Resource Source.
                if (EntityManager.HasComponent<ProducerBase>(buildingEntity))
                {
                    // Only fishers and mines that have the classic component and lack the infinite
                    // one are tied to a resource source below.
                    var isFisher = EntityManager.HasComponent<FisherHouse>(buildingEntity);

                    var isClassicIron = EntityManager.HasComponent<IronMine>(buildingEntity);
                    var isClassicStone = EntityManager.HasComponent<StoneMine>(buildingEntity);

                    EntityManager.HasComponent<SoulMine>(buildingEntity);

                    var isInfiniteIron = EntityManager.HasComponent<InfiniteIronMine>(buildingEntity);
                    var isInfiniteStone = EntityManager.HasComponent<InfiniteStoneMine>(buildingEntity);

                    // For example, a building with both IronMine and InfiniteIronMine is skipped,
                    // while one with only StoneMine gets a source.
                    if (isFisher || (isClassicIron && !isInfiniteIron) || (isClassicStone && !isInfiniteStone))
                    {
                        var resourceSourceReference = new ResourceSourceReference();
                        // This branch reads the save version from the loaded data, not from the
                        // loadedSaveVersion parameter. Saves older than 4 stored no source
                        // reference, so the source is found from the map grid.
                        if (_loadData.LoadedData.saveVersion < 4)
                        {
                            #region ResourceSourceCompability
                            var buildingBaseData = EntityManager.GetComponentData<BuildingBase>(buildingEntity);
                            // Builds the building's world matrix from the saved position and
                            // rotation at unit scale, for the grid bound lookup.
                            var buildingLocalMatrix
                                = float4x4.TRS(buildingSaveData.position.ToF3(),
                                        Constants.Rotations[buildingSaveData.orientation], 1f);

                            // The bound is an int4. Top and Right use its (x, y) pair and Bottom
                            // and Left use its (z, w) pair, each moved one cell by the matching
                            // neighbour helper before the map lookup.
                            var buildingGridLocalIndex = uniformSpace.WorldToLocalBound(buildingLocalMatrix,
                                buildingBaseData.value.Value);

                            switch ((OrientationType)buildingSaveData.orientation)
                            {
                                case OrientationType.Top:
                                    resourceSourceReference.sourceReference =
                                        globalMap.GetResourceSourceByPlayableIndex(
                                            uniformSpace.LocalToIndex(
                                                UtilityMethods.Bottom(
                                                    new int2(buildingGridLocalIndex.x, buildingGridLocalIndex.y))));
                                    break;
                                case OrientationType.Right:
                                    resourceSourceReference.sourceReference =
                                        globalMap.GetResourceSourceByPlayableIndex(
                                            uniformSpace.LocalToIndex(
                                                UtilityMethods.Left(
                                                    new int2(buildingGridLocalIndex.x, buildingGridLocalIndex.y))));
                                    break;
                                case OrientationType.Bottom:
                                    resourceSourceReference.sourceReference =
                                        globalMap.GetResourceSourceByPlayableIndex(
                                            uniformSpace.LocalToIndex(
                                                UtilityMethods.Top(
                                                    new int2(buildingGridLocalIndex.z, buildingGridLocalIndex.w))));
                                    break;
                                case OrientationType.Left:
                                    resourceSourceReference.sourceReference =
                                        globalMap.GetResourceSourceByPlayableIndex(
                                            uniformSpace.LocalToIndex(
                                                UtilityMethods.Right(
                                                    new int2(buildingGridLocalIndex.z, buildingGridLocalIndex.w))));
                                    break;
                                default:
                                    // Any saved orientation other than the four handled values
                                    // stops the load with an exception.
                                    throw new ArgumentOutOfRangeException();
                            }
                            #endregion
                        }
                        else
                        {
                            // Newer saves store the source's reference id. Ids of zero or less, or
                            // ids missing from the mapping, give Entity.Null.
                            resourceSourceReference.sourceReference =
                                buildingSaveData.sourceReference > 0 && mapping.ContainsKey(buildingSaveData.sourceReference)
                                    ? mapping[buildingSaveData.sourceReference]
                                    : Entity.Null;
                        }

                        if (resourceSourceReference.sourceReference != Entity.Null)
                        {
                            buffer.AddComponent(buildingEntity, resourceSourceReference);
                            #region IncreasedProductionCheck
                            // A producer whose resource source multiplier is above 1, if finished,
                            // marks its source as increased. The source's data is read immediately
                            // and written back through the buffer.
                            if (EntityManager.GetComponentData<ProducerBase>(buildingEntity).value.Value
                                    .resourceSourceMultiplier
                                > 1f && !buildingSaveData.inBuild)
                            {
                                var originRes = EntityManager.GetComponentData<ResourceSourceBase>
                                    (resourceSourceReference.sourceReference);
                                originRes.increased = true;
                                buffer.SetComponent(resourceSourceReference.sourceReference, originRes);
                            }

                            #endregion
                        }
                        else
                        {
                            // With no source, the indicator type follows the building kind,
                            // checked in this order: fisher, stone, iron. Every such building also
                            // gets the SourceResourceEmpty tag.
                            if (isFisher)
                            {
                                IndicatorsUtility.AddIndicator(cmdCommands, IndicatorType.NoFood,
                                    buildingEntity);
                                IndicatorsUtility.AddUiIndicator(cmdCommands, UIIndicatorType.NoFood, buildingEntity);
                            }
                            else if (isClassicStone)
                            {
                                IndicatorsUtility.AddIndicator(cmdCommands, IndicatorType.NoStone,
                                    buildingEntity);
                                IndicatorsUtility.AddUiIndicator(cmdCommands, UIIndicatorType.NoStone, buildingEntity);
                            }
                            else if(isClassicIron)
                            {
                                IndicatorsUtility.AddIndicator(cmdCommands, IndicatorType.NoIron,
                                    buildingEntity);
                                IndicatorsUtility.AddUiIndicator(cmdCommands, UIIndicatorType.NoIron, buildingEntity);
                            }
                            buffer.AddComponent<SourceResourceEmpty>(buildingEntity);
                        }
                    }
                }

                

                // A positive mask is cast straight to SquadMarkerType; zero adds no marker.
                if(buildingSaveData.squadIndexesMask > 0)
                {
                    buffer.AddComponent(buildingEntity,
                        new SquadMarker { markerType = (SquadMarkerType)buildingSaveData.squadIndexesMask });
                }
                
                // Only buildings that already have ConstructionTime get the saved elapsed time.
                if (EntityManager.HasComponent<ConstructionTime>(buildingEntity))
                {
                    buffer.AddComponent(buildingEntity, new ConstructionTime
                    {
                        elapsed = buildingSaveData.constructionTime
                    });
                }
                // Spawner state is only restored from saves of version 5 or later. Older saves
                // keep the prefab spawner values.
                if (loadedSaveVersion >= 5)
                {
                    if (EntityManager.HasComponent<EnemySpawner>(buildingEntity))
                    {
                        // A spawnedCount of -1 removes the spawner entirely. Any other value
                        // restores the count and timing.
                        if (buildingSaveData.spawnedCount == -1)
                        {
                            buffer.RemoveComponent<EnemySpawner>(buildingEntity);
                        }
                        else
                        {
                            var enemySpawner = EntityManager.GetComponentData<EnemySpawner>(buildingEntity);
                            enemySpawner.spawnedCount = buildingSaveData.spawnedCount;
                            enemySpawner.nextSpawnTime = buildingSaveData.nextSpawnTime;
                            buffer.SetComponent(buildingEntity, enemySpawner);
                        }
                    }
                    else if (EntityManager.HasComponent<EnemyTriggerSpawner>(buildingEntity))
                    {
                        if (buildingSaveData.spawnedCount == -1)
                        {
                            buffer.RemoveComponent<EnemyTriggerSpawner>(buildingEntity);
                        }
                        else
                        {
                            var enemySpawner =
                                EntityManager.GetComponentData<EnemyTriggerSpawner>(buildingEntity);
                            enemySpawner.spawnedCount = buildingSaveData.spawnedCount;
                            // For trigger spawners, the saved nextSpawnTime goes into
                            // spawnCooldownTime.
                            enemySpawner.spawnCooldownTime = buildingSaveData.nextSpawnTime;
                            buffer.SetComponent(buildingEntity, enemySpawner);
                        }
                    }
                }

                // This removal does not depend on the save version, so every loaded building loses
                // its EnemyCitizenSpawner.
                if (EntityManager.HasComponent<EnemyCitizenSpawner>(buildingEntity))
                {
                    buffer.RemoveComponent<EnemyCitizenSpawner>(buildingEntity);
                }
                if (EntityManager.HasComponent<EnemyCitizenInterestPoint>(buildingEntity))
                {
                    // Only the spawn group comes from the save; the other interest point fields
                    // keep the instance values.
                    var citizen = EntityManager.GetComponentData<EnemyCitizenInterestPoint>(buildingEntity);
                    citizen.spawnGroup = buildingSaveData.spawnGroup;
                    buffer.SetComponent(buildingEntity, citizen);
                }

                // Process visuals are turned back on only when the building supports them and the
                // save recorded them as active.
                if (EntityManager.HasComponent<BuildingProcessVisualState>(buildingEntity) &&
                    buildingSaveData.visualState)
                {
                    visualProcessUtility.Enable(buildingEntity, buffer, false);
                }
            }
        }

        /// <summary>
        /// Creates saved pickable resources and mana drop requests, all through the buffer. Nothing
        /// is created until the buffer is played back.
        /// </summary>
        private void LoadPickableResources(ref EntityCommandBuffer buffer)
        {
            for (int i = 0; i < _loadData.LoadedData.pickableResourcesSaveData.Length; i++)
            {
                var pickableResourcesData = _loadData.LoadedData.pickableResourcesSaveData[i];
                var prefab = _prefabsMap[pickableResourcesData.PrefabId];
                var pickable = buffer.Instantiate(prefab);
                // Removing the parent links makes the saved Translation and Rotation the entity's
                // own world placement.
                buffer.RemoveComponent<Parent>(pickable);
                buffer.RemoveComponent<LocalToParent>(pickable);
                buffer.SetComponent(pickable, new Translation
                { Value = pickableResourcesData.Translation.ToF3() });
                buffer.SetComponent(pickable, new Rotation { Value = new quaternion(pickableResourcesData.Rotation) });
                // The custom value is a packed vector: x is cast to a byte and then to the
                // resource type, y is the count, and z above 0 flags a non-resource pickable. A
                // count of 0 or less means no override.
                if (pickableResourcesData.CustomOverrideValue.y > 0)
                {
                    buffer.AddComponent(pickable, new PickableResourceCustomValue
                    {
                        type = (ResourceType)(byte)pickableResourcesData.CustomOverrideValue.x,
                        count = pickableResourcesData.CustomOverrideValue.y,
                        isNonResourcePickable = pickableResourcesData.CustomOverrideValue.z > 0
                    });
                }
            }
            // Saves without drop request data give a null array, which is treated as empty. Each
            // entry becomes a standalone entity holding a ManaDropRequest.
            foreach (var pickableDropRequestSave in _loadData.LoadedData.pickableDropRequestSaveData ?? Array.Empty<PickableDropRequestSaveData>())
            {
                var entity = buffer.CreateEntity();
                buffer.AddComponent(entity,
                    new ManaDropRequest(pickableDropRequestSave.objectId, pickableDropRequestSave.dropBound));
            }
        }
        

        /// <summary>
        /// Appends the queued buildings, in saved order, to the singleton construction queue
        /// buffer. Every queued id must already be in the mapping, so LoadBuildings has to run
        /// first.
        /// </summary>
        private void LoadBuildingQueue(NativeParallelHashMap<int, Entity> mapping)
        {
            // The buffer is fetched from the singleton entity of the cached query and changed
            // directly, not through a command buffer.
            var queue = GetBuffer<ConstructionQueueBuffer>(__query_15.GetSingletonEntity());
            for (int i = 0; i < _loadData.LoadedData.buildingQueue.Length; i++)
            {
                queue.Add(mapping[_loadData.LoadedData.buildingQueue[i]]);
            }
        }
    }
}
