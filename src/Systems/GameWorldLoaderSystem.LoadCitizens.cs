/*
 * Rebuilds citizens, corpses, unit command queues, training queues, ghost-citizen links, legacy
 * storage counts and worker priorities from the arrays in _loadData.LoadedData as ECS entity
 * state. The loaders share one mapping from save reference ids to entities. LoadCitizens and
 * LoadCorpses add entries to it; the other loaders only read from it. Several lookups use the
 * mapping indexer with no ContainsKey check, so call order matters: homes and workplaces must be
 * mapped before LoadCitizens, and citizens before LoadArmyTranings and LoadGhostCitizens. A ghost
 * held by a trainer also needs the training buffer that LoadArmyTranings creates. Save-version
 * checks choose between older and newer data layouts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Systems.IndicatorsSystems;
using Systems.WorkersDistribution;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using UI.HelpersStorage;

namespace Systems
{
	public partial class GameWorldLoaderSystem : SystemBase
	{
		/// <summary>
		/// Saves older than version 1 carry no queues. Version 1 saves only hold waypoint lists, so
		/// the command type is inferred from the unit's current movement component. Later versions
		/// store full command items, which are copied across. Every unit that gets a buffer also
		/// gets the WithCommandQueue fight-state flag.
		/// </summary>
		private void LoadUnitQueueCommands(NativeParallelHashMap<int, Entity> mapping, int saveVersionDiff, int loadedSaveVersion, int currentSaveVersion)
		{
			if (loadedSaveVersion < 1)
			{
				return;
			}

			if (loadedSaveVersion == 1)
			{
				for (int i = 0; i < _loadData.LoadedData.wayTrackSaveData.Length; i++)
				{
					WayTrackSaveData data = _loadData.LoadedData.wayTrackSaveData[i];

					if (mapping.ContainsKey(data.referenceId))
					{
						Entity entity = mapping[data.referenceId];
						UnitQueueCommandType actionType;

						// Checks run in this order, so a unit with both InForceMove and InPatrol
						// becomes ForceMove. A unit with none of the three gets no buffer and no
						// flag.
						if (EntityManager.HasComponent<InForceMove>(entity))
						{
							actionType = UnitQueueCommandType.ForceMove;
						}
						else if (EntityManager.HasComponent<InAttackInMove>(entity))
						{
							actionType = UnitQueueCommandType.AttackInMove;
						}
						else if (EntityManager.HasComponent<InPatrol>(entity))
						{
							actionType = UnitQueueCommandType.Patrol;
						}
						else
						{
							continue;
						}

						DynamicBuffer<UnitQueueCommand> unitQueueCommands = EntityManager.AddBuffer<UnitQueueCommand>(entity);
						// All rebuilt commands share the unit's move group id, have no skill and
						// have a zero direction; only the point differs per waypoint.
						int unitGroupId = EntityManager.GetComponentData<MoveHeading>(entity).moveGroupId;

						for (int x = 0; x < data.points.Length; x++)
						{
							UnitQueueCommand command = UnitQueueCommand.Create(unitGroupId, actionType, UnitSkillType.None, data.points[x], float2.zero);
							unitQueueCommands.Add(command);
						}
					  
						// The flag is OR'd into the current state, so flags the unit already has
						// are kept.
						UnitFightStates state = EntityManager.GetComponentData<UnitFightState>(entity).GetCurrentState(this);
						state |= UnitFightStates.WithCommandQueue;
						EntityManager.SetComponentData(entity, new UnitFightState(state));
					}
				}
			}
			else
			{
				for (int i = 0; i < _loadData.LoadedData.unitQueueCommands.Length; i++)
				{
					UnitQueueCommandSave data = _loadData.LoadedData.unitQueueCommands[i];

					// An unmapped owner or an empty command list skips the record entirely, so no
					// buffer is added and no flag is set.
					if (mapping.ContainsKey(data.referenceId) == false || data.commands.Length == 0)
						continue;

					Entity entity = mapping[data.referenceId];
					DynamicBuffer<UnitQueueCommand> unitQueueCommands = EntityManager.AddBuffer<UnitQueueCommand>(entity);

					for (int x = 0; x < data.commands.Length; x++)
					{
						UnitQueueCommandItem item = data.commands[x];

						// Undefined-type items are dropped only for saves before version 6. From
						// version 6 on they are restored unchanged.
						if (item.commandType == UnitQueueCommandType.Undefined && loadedSaveVersion < 6)
							continue;

						UnitQueueCommand command = new UnitQueueCommand
						{
							groupId = item.groupId,
							point = item.point,
							direction = item.direction,
							sourceSkill = item.sourceSkill,
							entity = mapping.ContainsKey(item.referenceId) ? mapping[item.referenceId] : Entity.Null,
							commandType = item.commandType
						};
                        
						unitQueueCommands.Add(command);
					}
					
					// The flag is set even when every item was dropped above. For example, a
					// version 5 record holding only Undefined items leaves an empty buffer with
					// WithCommandQueue set.
					UnitFightStates state = EntityManager.GetComponentData<UnitFightState>(entity).GetCurrentState(this);
					state |= UnitFightStates.WithCommandQueue;
					EntityManager.SetComponentData(entity, new UnitFightState(state));
				}
			}
		}

		/// <summary>
		/// For each saved citizen, this instantiates the prefab for its objectId and registers the
		/// entity in mapping. It links the citizen to its home and workplace buffers and restores
		/// animation, status effects and their indicators. It then restores the worker role, target
		/// and reservations, and finally health and transform. The view utility is disposed once
		/// after the loop.
		/// </summary>
		private void LoadCitizens(NativeParallelHashMap<int, Entity> mapping, int saveVersionDiff, bool alwaysEnableDamagedBars)
		{
			CitizensViewUtility viewUtility = CitizensViewUtility.Initialize(this);
			LayersConstantsUtility layersConstants = LayersConstantsUtility.Init();
			EntityManagerCommands commands = new EntityManagerCommands(EntityManager);

			for (int i = 0; i < _loadData.LoadedData.citizens.Length; i++)
			{
				CitizenSaveData data = _loadData.LoadedData.citizens[i];
				Entity citizenEntity = EntityManager.Instantiate(_prefabsMap[data.objectId]);

				// Reference ids must be unique across everything added to mapping, because Add
				// does not overwrite an existing key.
				mapping.Add(data.referenceId, citizenEntity);

				// A positive parent id is the home building. The citizen is appended to that
				// building's Housemate buffer, and the first resident creates the buffer.
				if (data.parentReferenceId > 0)
				{
					Entity parent = mapping[data.parentReferenceId];

					EntityManager.AddComponentData(citizenEntity, new ParentBuildingState {value = mapping[data.parentReferenceId]});
					
					DynamicBuffer<Housemate> residents = EntityManager.HasComponent<Housemate>(parent)
						? residents = EntityManager.GetBuffer<Housemate>(parent)
						: residents = EntityManager.AddBuffer<Housemate>(parent);
					
					residents.Add(new Housemate {citizen = citizenEntity});
				}
				else
				{
					EntityManager.AddComponentData(citizenEntity, new ParentBuildingState {value = Entity.Null});
				}

				// A negative animationState keeps the prefab's animation values; the loop flag is
				// stored as 1 or 0.
				if (data.animationState > -1)
				{
					EntityManager.SetComponentData(citizenEntity, new MmAnimationPropertyType {Value = data.animationState});
					EntityManager.SetComponentData(citizenEntity, new MmAnimationPropertyTime {Value = data.animationTime});
					EntityManager.SetComponentData(citizenEntity, new MmAnimationPropertyLoop {Value = data.animationLoop ? 1 : 0});
				}

				// A Delay of -999 marks a citizen with no pending explosion.
				if (data.explodedData.Delay != -999)
				{
					EntityManager.AddComponentData(citizenEntity, data.explodedData);
				}
				
				if (data.explodedInFly)
				{
					EntityManager.AddComponent<ExplodedInFly>(citizenEntity);
				}

				// isInside wins over toInside. An inside citizen is moved off the friendly layer
				// and tagged IsInside.
				if (data.isInside)
				{
					LayerSwitchRequest.SwitchFriendlyLayer(EntityManager, citizenEntity, false, layersConstants);
					EntityManager.AddComponent<IsInside>(citizenEntity);
				}
				else if (data.toInside)
				{
					EntityManager.AddComponent<ToInside>(citizenEntity);
				}

				if (data.diseaseIndex >= 0)
				{
					EntityManager.AddComponentData(citizenEntity, new Disease {Index = data.diseaseIndex, DiseaseEndTime = data.diseaseEndTime});

					// The Disease component is always restored, but its world and UI indicators
					// are skipped for citizens in training and for ghost citizens.
					if (data.inTraining == false && data.isGhostCitizen == false)
					{
						IndicatorsUtility.AddIndicator(commands, IndicatorType.Disease, citizenEntity);
						IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Disease, citizenEntity, data.diseaseIndex);
					}
				}

				// A positive workplace reference must already be mapped. The citizen becomes a
				// Worker and is appended to the building's WorkerPlace buffer, which is created
				// for the first worker.
				if (data.workerPlaceReference > 0)
				{
					Entity workerBuilding = mapping[data.workerPlaceReference];
					
					EntityManager.AddComponentData(citizenEntity, new Worker {workerBuilding = workerBuilding});
                    
					DynamicBuffer<WorkerPlace> workerPlaceBuffer = (EntityManager.HasComponent<WorkerPlace>(workerBuilding) == true) 
                        ? EntityManager.GetBuffer<WorkerPlace>(workerBuilding) 
						: EntityManager.AddBuffer<WorkerPlace>(workerBuilding);

					workerPlaceBuffer.Add(new WorkerPlace{Worker = citizenEntity});

					// The role comes from the first building component matched in this chain. If
					// none matches, the type stays Unemployed and no role tag is added, yet the
					// Worker component is still set and the Unemployed tag is still removed below.
					CitizenType citizenType = CitizenType.Unemployed;
                    
					if (EntityManager.HasComponent<BuilderHouse>(workerBuilding))
					{
						citizenType = CitizenType.Builder;
						EntityManager.AddComponent<Builder>(citizenEntity);
					}
					else if (EntityManager.HasComponent<ForesterHouse>(workerBuilding))
					{
						citizenType = CitizenType.Forester;
						EntityManager.AddComponent<Forester>(citizenEntity);
					}
					else if (EntityManager.HasComponent<GravediggerHouse>(workerBuilding))
					{
						citizenType = CitizenType.Gravedigger;
						EntityManager.AddComponent<Gravedigger>(citizenEntity);
					}
					else if (EntityManager.HasComponent<SawmillHouse>(workerBuilding))
					{
						citizenType = CitizenType.Woodcutter;
						EntityManager.AddComponent<Woodcutter>(citizenEntity);
					}
					else if (EntityManager.HasComponent<BerryPickerHouse>(workerBuilding))
					{
						citizenType = CitizenType.BerryPicker;
						EntityManager.AddComponent<BerryPicker>(citizenEntity);
					}
					else if (EntityManager.HasComponent<Farm>(workerBuilding))
					{
						citizenType = CitizenType.Farmer;
						EntityManager.AddComponent<Farmer>(citizenEntity);
					}
					else if (EntityManager.HasComponent<FisherHouse>(workerBuilding))
					{
						citizenType = CitizenType.Fisher;
						EntityManager.AddComponent<Fisher>(citizenEntity);
					}
					else if (EntityManager.HasComponent<IronMine>(workerBuilding))
					{
						citizenType = CitizenType.Steelmaker;
						EntityManager.AddComponent<Steelmaker>(citizenEntity);
					}
					else if (EntityManager.HasComponent<SoulMine>(workerBuilding))
					{
						citizenType = CitizenType.SoulBlacksmith;
						EntityManager.AddComponent<SoulBlacksmith>(citizenEntity);
					}
					else if (EntityManager.HasComponent<StoneMine>(workerBuilding))
					{
						citizenType = CitizenType.StoneCutter;
						EntityManager.AddComponent<StoneCutter>(citizenEntity);
					}
					else if (EntityManager.HasComponent<HospitalBase>(workerBuilding))
                    {
            		    citizenType = CitizenType.Doctor;
						EntityManager.AddComponent<Doctor>(citizenEntity);
					}
					else if (EntityManager.HasComponent<ResearchProducerData>(workerBuilding))
					{
						citizenType = CitizenType.Researcher;
						EntityManager.AddComponent<Researcher>(citizenEntity);
					}
					else if (EntityManager.HasComponent<Tavern>(workerBuilding))
					{
						citizenType = CitizenType.InnKeeper;
						EntityManager.AddComponent<InnKeeper>(citizenEntity);
					}
					else if (EntityManager.HasComponent<Workshop>(workerBuilding))
					{
						citizenType = CitizenType.WorkShopWorker;
						EntityManager.AddComponent<WorkShopWorker>(citizenEntity);
					}

					// The role-specific view is requested only when the workplace is not under
					// construction.
					if (EntityManager.HasComponent<Components.RawComponents.InConstruction>(workerBuilding) == false)
					{
						ViewSwitchRequest viewSwitchRequestReference = viewUtility.GetViewSwitchReference(citizenType, data.isMan);
						EntityManager.AddComponentData(citizenEntity, viewSwitchRequestReference);
					}

					if (EntityManager.HasComponent<Unemployed>(citizenEntity))
					{
						EntityManager.RemoveComponent<Unemployed>(citizenEntity);
					}

					// These two use SetComponentData, so the prefab must already carry the
					// components. Only positive saved values overwrite the prefab defaults.
					if (data.loiteringData > 0)
					{
						EntityManager.SetComponentData(citizenEntity, new CitizenLoiteringData{loiteringCooldown = data.loiteringData});
					}

					if (data.distributionDelay > 0)
					{
						EntityManager.SetComponentData(citizenEntity, new WorkerDistributionDelay{allowedTime = data.distributionDelay });
					}

					// -1 means no work in progress. The action audio task is added only for
					// workers who are outside.
					if (data.workProcess != -1)
					{
						EntityManager.AddComponentData(citizenEntity, new WorkerProcess{workStartTime = data.workProcess});
						if (!data.isInside)
						{
							EntityManager.AddComponentData(citizenEntity, new Components.RawComponents.UnitActionAudioTask());
						}
					}

					if (data.catchResourceType != -1)
					{
						// The saved int is narrowed through byte before the cast to ResourceType.
						EntityManager.AddComponentData(citizenEntity, new WorkerCatchResource {type = (ResourceType)(byte)data.catchResourceType, count = data.catchResourceCount});
					}

					// A target is restored when either a reference or a point is saved. A point of
					// -999 in both axes means no point and is stored as zero, and an unmapped
					// reference becomes Entity.Null.
					if (data.workerTargetReference != -1 || math.all(data.workerTargetPoint != -999))
					{
                        EntityManager.AddComponentData(citizenEntity, 
							new WorkerTarget
							{
								target = mapping.ContainsKey(data.workerTargetReference) ? mapping[data.workerTargetReference] : Entity.Null,
								point = math.all(data.workerTargetPoint != -999) ? data.workerTargetPoint : int2.zero
							});
						
						// Reservations on the target are re-applied. A worker carrying a resource
						// reserves its carried count of the matching reserve type. Otherwise
						// gravediggers and woodcutters add Reserved and berry pickers add
						// FoodReserve, each with a count of 1, and other roles reserve nothing.
						if (data.workerTargetReference != -1 && mapping.ContainsKey(data.workerTargetReference))
						{
							Entity target = mapping[data.workerTargetReference];
							if (data.catchResourceType != -1)
							{
								switch ((ResourceType) (byte) data.catchResourceType)
								{
									case ResourceType.Food:
										ApplyReserves<FoodReserve>(target, EntityManager, data.catchResourceCount);
										break;
									case ResourceType.Wood:
										ApplyReserves<WoodReserve>(target, EntityManager, data.catchResourceCount);
										break;
									case ResourceType.Stone:
										ApplyReserves<StoneReserve>(target, EntityManager, data.catchResourceCount);
										break;
									case ResourceType.Iron:
										ApplyReserves<IronReserve>(target, EntityManager, data.catchResourceCount);
										break;
									case ResourceType.Corpse:
										ApplyReserves<CorpseReserve>(target, EntityManager, data.catchResourceCount);
										break;
								}
							}
							else
							{
								switch (citizenType)
								{
									case CitizenType.Gravedigger:
										ApplyReserves<Reserved>(target, EntityManager, 1);
										break;
									case CitizenType.BerryPicker:
										ApplyReserves<FoodReserve>(target, EntityManager, 1);
										break;
									case CitizenType.Woodcutter:
										ApplyReserves<Reserved>(target, EntityManager, 1);
										break;
								}
							}
						}
					}
				}

				// A positive inside-place reference reverses the inside state set earlier. An
				// inside citizen returns to the friendly layer with y set to 0 and loses IsInside,
				// and a citizen heading inside loses ToInside.
				if (data.insidePlaceReferenceId > 0)
				{
					if (data.isInside)
					{
						data.position.y = 0;
						LayerSwitchRequest.SwitchFriendlyLayer(EntityManager, citizenEntity, true, layersConstants);
						EntityManager.RemoveComponent<IsInside>(citizenEntity);
					}
					else if (data.toInside)
					{
						EntityManager.RemoveComponent<ToInside>(citizenEntity);
					}
				}

				// A ghost is linked to its root unit when that unit is already mapped, otherwise
				// it gets a default GhostCitizen. It is placed at y = -999.
				if (data.isGhostCitizen)
				{
					if (mapping.ContainsKey(data.rootUnitReferecneId))
					{
						EntityManager.AddComponentData(citizenEntity, new GhostCitizen(mapping[data.rootUnitReferecneId]));
					}
					else
					{
						EntityManager.AddComponentData(citizenEntity, new GhostCitizen());
					}
					
					data.position = new float3(0, -999, 0);
				}

				// A non-negative hungryTime marks a hungry citizen. The UI indicator follows the
				// same training and ghost rule as disease.
				if (data.hungryTime >= 0)
				{
					if (data.inTraining == false && data.isGhostCitizen == false)
					{
						IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Hungry, citizenEntity);
					}
						
					EntityManager.AddComponentData(citizenEntity, new Hungry {hungryEndTime = data.hungryTime});
				}

				// Cold exists only in saves of version 7 and later, and a negative cold.x means
				// not cold. x is the tick, y the start time and z the death time. This indicator
				// is added without the training or ghost check.
				if (_loadData.LoadedData.saveVersion >= 7 && data.cold.x >= 0)
				{
					IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Cold, citizenEntity);
					EntityManager.AddComponentData(citizenEntity, new Cold {tick = (int)data.cold.x, startTime = data.cold.y, deathTime = data.cold.z});
				}
				
				if (data.homelessTime >= 0)
				{
					if (data.inTraining == false && data.isGhostCitizen == false)
					{
						IndicatorsUtility.AddIndicator(commands, IndicatorType.Homeless, citizenEntity);
						IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Homeless, citizenEntity);
					}

					EntityManager.AddComponentData(citizenEntity, new Homeless {timeLeft = data.homelessTime});
				}
				
				EntityManagerCommands entityManagerCommands = new EntityManagerCommands(EntityManager);
				// Health is restored through ProcessHealthWithPatch with saveVersionDiff, so
				// prefab health changes between versions can be applied.
				ProcessHealthWithPatch(entityManagerCommands, citizenEntity, data.objectId, saveVersionDiff, ref data.health, alwaysEnableDamagedBars);

				// The transform is written last, so the position edits above (y = 0 for inside
				// citizens, y = -999 for ghosts) are what ends up on the entity.
				EntityManager.SetComponentData(citizenEntity, new Citizen {isMan = data.isMan});
				EntityManager.SetComponentData(citizenEntity, new Translation {Value = data.position});
				EntityManager.SetComponentData(citizenEntity, new Rotation {Value = new quaternion(data.rotation)});
			}
			
			viewUtility.Dispose();
		}

		/// <summary>
		/// Each training record hides its citizen by tagging it InTraining and moving it to y =
		/// -999. It then appends a UnitTrainingProcess to the trainer's buffer. A
		/// CitizenEntityReferenceId of -1 gives a process with no citizen; any other id must be
		/// mapped, as must the trainer.
		/// </summary>
		private void LoadArmyTranings(NativeParallelHashMap<int, Entity> mapping)
		{
			for (int i = 0; i < _loadData.LoadedData.armyTrainingSaveData.Length; i++)
			{
				ArmyTrainingSaveData data = _loadData.LoadedData.armyTrainingSaveData[i];
				Entity trainedCitizen = data.CitizenEntityReferenceId == -1 ? Entity.Null : mapping[data.CitizenEntityReferenceId];
				if (trainedCitizen != Entity.Null)
				{
					EntityManager.AddComponent<InTraining>(trainedCitizen);
					EntityManager.SetComponentData(trainedCitizen, new Translation {Value = new float3(0, -999,0)});
				
				}
				Entity trainer = mapping[data.ReferenceId];
				UnitTrainingProcess trainingProcess = new UnitTrainingProcess
				{
					CitizenEntity = trainedCitizen,
					FullTime = data.FullTime,
					UnitId = data.UnitId,
					TimeToTrainingEnd = data.TimeToTrainingEnd,
				};

				// Progress is added only when the trainer's first process creates the buffer, so
				// later records for the same trainer reuse both.
				if (EntityManager.HasComponent<UnitTrainingProcess>(trainer))
				{
					EntityManager.GetBuffer<UnitTrainingProcess>(trainer).Add(trainingProcess);
				}
				else
				{
					EntityManager.AddBuffer<UnitTrainingProcess>(trainer).Add(trainingProcess);
					EntityManager.AddComponent<Progress>(trainer);
				}
			}
		}

		/// <summary>
		/// A null array means the save has no ghost links. A Unit holder gets the ghost appended to
		/// its GhostCitizenReference buffer. A UnitTrainer holder gets the ghost added to the
		/// training process at OptionalIndex. A holder with neither component is ignored.
		/// </summary>
		private void LoadGhostCitizens(NativeParallelHashMap<int, Entity> mapping)
		{
			if (_loadData.LoadedData.ghostCitizenReferences == null)
				return;

			for (int i = 0; i < _loadData.LoadedData.ghostCitizenReferences.Length; i++)
			{
				GhostCitizenReferenceSaveData data = _loadData.LoadedData.ghostCitizenReferences[i];
				Entity holderEntity = mapping[data.HolderReferenceId];
				Entity ghostCitizen = mapping[data.CitizenReferenceId];
                
				if (EntityManager.HasComponent<Unit>(holderEntity))
				{
					DynamicBuffer<GhostCitizenReference> ghostReferences =  EntityManager.HasComponent<GhostCitizenReference>(holderEntity) 
                        ? EntityManager.GetBuffer<GhostCitizenReference>(holderEntity) 
						: EntityManager.AddBuffer<GhostCitizenReference>(holderEntity);
                    
					ghostReferences.Add(new GhostCitizenReference(ghostCitizen));
				}
				else if (EntityManager.HasComponent<UnitTrainer>(holderEntity))
				{
					DynamicBuffer<UnitTrainingProcess> trainingProcesses = EntityManager.GetBuffer<UnitTrainingProcess>(holderEntity);
					// Buffer elements are returned by value, so the process is copied, changed and
					// written back to the same index.
					UnitTrainingProcess unitTrainingProcess = trainingProcesses[data.OptionalIndex];
                    
					unitTrainingProcess.AddGhost(ghostCitizen);

					trainingProcesses[data.OptionalIndex] = unitTrainingProcess;
				}
			}
		}

		/// <summary>
		/// Older saves list each stored resource as its own record. Each record whose mapped parent
		/// is a building with matching storage raises that storage's stored count by one, so three
		/// wood records give +3 wood. Other resource types, and parents without the matching
		/// storage, are ignored.
		/// </summary>
		private void LoadResources_OLD_SAVES(NativeParallelHashMap<int, Entity> mapping)
		{
			if (_loadData.LoadedData.resources == null)
				return;

			for (int i = 0; i < _loadData.LoadedData.resources.Length; i++)
			{
				ResourcesSaveData data = _loadData.LoadedData.resources[i];

				if (data.parentReferenceId > 0 && mapping.ContainsKey(data.parentReferenceId))
				{
					Entity parent = mapping[data.parentReferenceId];
                  
					if (EntityManager.HasComponent<BuildingBase>(parent))
					{
						if (data.resourceType == ResourceType.Wood && EntityManager.HasComponent<WoodStorage>(parent))
						{
							WoodStorage woodStorage = EntityManager.GetComponentData<WoodStorage>(parent);
							woodStorage.stored++;
							EntityManager.SetComponentData(parent, woodStorage);
						}
						else if (data.resourceType == ResourceType.Stone && EntityManager.HasComponent<StoneStorage>(parent))
						{
							StoneStorage stoneStorage = EntityManager.GetComponentData<StoneStorage>(parent);
							stoneStorage.stored++;
							EntityManager.SetComponentData(parent, stoneStorage);
						}
						else if (data.resourceType == ResourceType.Iron && EntityManager.HasComponent<IronStorage>(parent))
						{
							IronStorage ironStorage = EntityManager.GetComponentData<IronStorage>(parent);
							ironStorage.stored++;
							EntityManager.SetComponentData(parent, ironStorage);
						}
					}
				}
			}
		}

		/// <summary>
		/// Every corpse is an instance of the global corpse view prefab. The dead unit's own
		/// prefab, looked up by objectId, supplies the mesh, the ObjectId value and the death
		/// animation settings. Each corpse gets a UI indicator and a Dead component built from its
		/// saved death time.
		/// </summary>
		private void LoadCorpses(NativeParallelHashMap<int, Entity> mapping)
		{
			LayersConstantsUtility layersConstants = LayersConstantsUtility.Init();
			float elapsedTime = __query_14.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
			
			EntityManagerCommands commands = new EntityManagerCommands(EntityManager);
			
			for (int i = 0; i < _loadData.LoadedData.corpsesSaveData.Length; i++)
			{
				CorpseSaveData data = _loadData.LoadedData.corpsesSaveData[i];
				Entity corpse = EntityManager.Instantiate(_prefabsMap[_currentSettings.globalSettings.data.corpseViewPrefab]);

				mapping.Add(data.referenceId, corpse);
                
				if (EntityManager.HasComponent<Unit>(_prefabsMap[data.objectId]))
				{
					RenderMesh renderMesh = EntityManager.GetSharedComponentData<RenderMesh>(_prefabsMap[data.objectId]);
					// For unit corpses, the unit's mesh is copied onto the corpse and moved to the
					// default animated layer.
					renderMesh.layer = (int)layersConstants.DefaultAnimatedLayer;
					
					EntityManager.SetSharedComponentData(corpse, renderMesh);
					EntityManager.SetComponentData(corpse, new ObjectId {value = data.objectId});
				}

				if (EntityManager.HasComponent<Unit>(_prefabsMap[data.objectId]))
				{
					if (EntityManager.HasComponent<HealthBase>(_prefabsMap[data.objectId]))
					{
						HealthBase healthBase = EntityManager.GetComponentData<HealthBase>(_prefabsMap[data.objectId]);
						
						// The death animation resumes from the saved time, without looping, only
						// when the unit has a positive death animation length.
						if (healthBase.value.Value.deathAnimationLength.x > 0.0f)
						{
							EntityManager.AddComponentData(corpse, new MmAnimationPropertyType {Value = (int)AnimationType.Death});
							EntityManager.AddComponentData(corpse, new MmAnimationPropertyTime {Value = data.deadTime});
							EntityManager.AddComponentData(corpse, new MmAnimationPropertyLoop {Value = 0f});
                    
							// The timer stores the time remaining until the corpse rises. That is
							// deadTime plus the unit's deadToZombieTime, or the global
							// corpseToZombieTime when the prefab has no UnitBase, minus the
							// current session time. For example, 100 + 30 - 120 = 10.
							EntityManager.AddComponentData(corpse, new Components.RawComponents.ZombieTimer 
							{ 
								resurrectionTime = data.deadTime + (EntityManager.HasComponent<UnitBase>(_prefabsMap[data.objectId]) 
									? EntityManager.GetComponentData<UnitBase>(_prefabsMap[data.objectId]).value.Value.deadToZombieTime 
									: _currentSettings.globalSettings.data.corpseToZombieTime)
								- elapsedTime
							});
						}
					}
				}
				
				IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Corpses, corpse);
				
				EntityManager.AddComponent<Components.RawComponents.DeadProcessed>(corpse);
				EntityManager.AddComponentData(corpse, new Dead(data.deadTime, false));
				EntityManager.SetComponentData(corpse, new Translation {Value = data.position});
				EntityManager.SetComponentData(corpse, new Rotation {Value = new quaternion(data.rotation)});
			}
		}

		/// <summary>
		/// The priority buffer is added to a singleton entity and reinterpreted as
		/// WorkersPrioritySaveData, which requires the two element types to share one layout.
		/// </summary>
		private void LoadWorkersDistributionPriority()
		{
			WorkersPrioritySaveData[] prioritySaveData = _loadData.LoadedData.workersPrioritySaveData;
			DynamicBuffer<WorkersPrioritySaveData> buffer = EntityManager.AddBuffer<WorkersPriorityBuffer>(__query_13.GetSingletonEntity()).Reinterpret<WorkersPrioritySaveData>();

			// Saves up to version 5 have no SoulBlacksmith priority entry, so one is added first,
			// ahead of the saved entries.
			if (_loadData.LoadedData.saveVersion <= 5)
			{
				buffer.Add(new WorkersPrioritySaveData
				{
					type = CitizenType.SoulBlacksmith
				});
			}
			
			// The saved managed array is copied into a temporary native array so it can be
			// appended in one call.
			buffer.AddRange(new NativeArray<WorkersPrioritySaveData>(prioritySaveData, Allocator.Temp));
		}
	}
}
