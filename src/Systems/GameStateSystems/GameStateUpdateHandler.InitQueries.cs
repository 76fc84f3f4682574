/*
 * Creates every EntityQuery that the GameStateUpdateHandler system keeps in its fields, plus two
 * hash maps that hold one query per CitizenType. The first group of queries each match a single
 * request component, so each query is empty or not depending on whether that component exists
 * anywhere in the world. The remaining queries pick out game entities such as buildings, citizens,
 * enemies and selected objects. Most of these queries exclude entities marked for destruction or
 * still being placed. The fields filled here are the state the rest of the system reads, so
 * InitQueries has to run before any of them is used. It should run only once, because the two maps
 * are filled with Add and would reject keys already present.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.UIComponents;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Events;
using Utility;
using Random = UnityEngine.Random;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
	/// <summary>
	/// It is system which sets if game state update is needed because some actions
	/// </summary>
	public partial class GameStateUpdateHandler : SystemBaseSimulation
	{
		
		#region InitQueries

		/// <summary>
		/// Every query made through GetEntityQuery is owned and cached by the system, so none of
		/// them needs disposing here. The two NativeParallelHashMaps are different: they are
		/// allocated Persistent and live until they are disposed explicitly.
		/// </summary>
		private void InitQueries()
		{
			// Each of the following queries matches any entity holding one request component, with
			// read-only access. Only the presence of that component matters, and no other filter
			// is applied.
			_stateUpdateProgressQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateProgress>());
			_stateRayUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateRayUpdate>());
			_stateUpdateHealthQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateHealth>());
			_stateUpdateUnitsQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateUnits>());
			_stateUpdateBuildingsQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateBuildings>());
			_stateUpdateOtherQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateOther>());
			_stateUpdateSelectionQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateSelection>());
			_stateUpdateResourcesQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateResources>());
			_stateUpdateGlobalRepairQuery= GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateGlobalRepair>());
			_stateUpdateSearchFilterQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateSearchFilter>());
			_stateUpdateTimeScaleQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateTimeScale>());
			_stateUpdateSpellsQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateSpells>());
			_stateUpdateWorkersQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateWorkers>());
			_stateUpdatePopulationQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdatePopulation>());
			_stateUpdateLocalizationQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateLocalization>());
			_stateUpdateSquadsQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateSquads>());
			_stateUpdateResearchesQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateResearches>());
			_stateUpdateCameraQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateCamera>());
			_stateUpdateMinimapQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateMinimap>());
			_stateUpdateUIQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateUI>());
			_stateUpdateOverlayQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateOverlay>());
			_stateUpdateLinkFlagQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateLinkFlag>());
			// Unlike most of its neighbours, the component type here follows the GameStateXUpdate
			// word order rather than GameStateUpdateX. The field name keeps the _stateUpdate
			// prefix, so search by component type, not by field name.
			_stateUpdateGrassQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateGrassUpdate>());
			_stateUpdateIndicatorsQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateIndicatorsUpdate>());
			_stateUpdateHotkeySettingsQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateHotkeySettingsUpdate>());
			_stateUpdateResearchProgressQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateResearchProgressUpdate>());
			_stateUpdatePlayerInputStateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStatePlayerInputStateUpdate>());
			_stateDailyStatisticUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateDailyStatisticUpdate>());
			_stateArmyLimitUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateArmyLimitUpdate>());
			// The field names break the _state prefix pattern from here on. They still follow the
			// same one-component rule as the queries above.
			_towerPlacementUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateTowerPlacementUpdate>());
			_formationOrderUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateFormationOrder>());
			// This query matches entities with GameStateUpdateTask. It is unrelated to the
			// per-topic request components above.
			_stateUpdateQuery = GetEntityQuery(ComponentType.ReadOnly<GameStateUpdateTask>());
			
			#region SquadQueryDesc

			// The squad query is built with the project's QueryBuilder and turned into an
			// EntityQueryDesc. It requires SquadMarker and rejects Dead, DelayedDestroy and
			// BuildingDestroyRequest, so destroyed or dying squads drop out.
			QueryBuilder squadQueryDesc = new();
			squadQueryDesc
				.All<SquadMarker>(true)
				.None<Dead, DelayedDestroy, BuildingDestroyRequest>(true);

			// GetQueryDesc has to be called after all the All and None calls, because the
			// description is taken from the builder's state at that moment.
			_squadUpdateQuery = GetEntityQuery(squadQueryDesc.GetQueryDesc());
			#endregion

			#region Entity Queries

			// Many building queries below repeat the same None list: DelayedDestroy,
			// BuildingDestroyRequest, CurrentBuildingForConstruction and InConstruction. With that
			// list, only finished buildings that are not queued for removal match. Dropping one of
			// these types from a list lets ghost previews or half-built buildings into the
			// results.
			_housesQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<HouseBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			_burialsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BurialGroundBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			// This query matches buildings that carry InRepair, with the usual exclusions plus
			// Enemy. A building that is both Enemy and InRepair is therefore never counted.
			_inRepairQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<InRepair>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
					ComponentType.ReadOnly<Enemy>(),
				}
			});
			
			// Here typeof converts to a read-write ComponentType, unlike the ReadOnly types used
			// elsewhere. That affects job dependency tracking for DeathRay.
			_deathRayQuery = GetEntityQuery(typeof(DeathRay));

			// Unlike _completeBuildingQuery, this query does not exclude InConstruction. Player
			// buildings still under construction therefore match, while placement previews
			// (CurrentBuildingForConstruction) and Enemy buildings do not.
			_playerBuildingsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<Enemy>(),
				}
			});

			// This query is the finished-building filter with traps added to the exclusions. A
			// SpikeTrapBase or MineTrapBase entity with BuildingBase never appears here, and
			// neither do Enemy buildings.
			_forRepairBuildingsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
					ComponentType.ReadOnly<SpikeTrapBase>(),
					ComponentType.ReadOnly<MineTrapBase>(),
					ComponentType.ReadOnly<Enemy>(),
				}
			});

			_obeliskQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Obelisk>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			_townHallQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<TownHall>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			_storagesQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<StorageBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});
			
			// Only living, non-enemy citizens match. BuildingDestroyRequest is not excluded here,
			// because that component is tied to buildings.
			_citizenQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Citizen>(), 
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
				}
			});

			// This query is keyed on Unemployed rather than Citizen. It also drops Unit,
			// InTraining, GhostCitizen and Exploded, so a citizen being trained or turned into a
			// unit is not counted as free labour.
			_unemployedCitizensQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Unemployed>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<InTraining>(),
					ComponentType.ReadOnly<GhostCitizen>(), ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Exploded>(),
				}
			});

			_gatesQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<GateState>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			_marketsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Market>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			// FarmField is excluded, so a selected farm field is absent from the general selection
			// query. It will still appear in any selected-X query that does not exclude it.
			_selectedEntitiesQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<FarmField>()
				}
			});
			
			// Any means a selected entity needs UnitBase or Caravan, or both. For example, a
			// selected Caravan without UnitBase still matches.
			_selectedUnitsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>()
				},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<UnitBase>(),
					ComponentType.ReadOnly<Caravan>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<FarmField>()
				}
			});
			
			// A selected entity must have UnitBase together with RangeUnit or MeleeUnit. Only
			// DelayedDestroy and Dead are excluded here, so BuildingDestroyRequest and
			// CurrentBuildingForConstruction do not filter these.
			_selectedAttackUnitsQuery = GetEntityQuery(new EntityQueryDesc()
			{		
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<RangeUnit>(),
					ComponentType.ReadOnly<MeleeUnit>()
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UnitBase>(),
					ComponentType.ReadOnly<Selected>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Dead>()
				}
			});
			
			// This query and the other one-line selected queries are built by
			// GetSelectedEntityWithComponentQuery, with the component type as the only input. Any
			// filtering beyond that type comes from that helper.
			_selectedBuildingsQuery =
				GetSelectedEntityWithComponentQuery<BuildingBase>();

			// At least one trap type is required, so a selected entity that has both SpikeTrapBase
			// and MineTrapBase still matches once.
			_selectedTrapsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<SpikeTrapBase>(),
					ComponentType.ReadOnly<MineTrapBase>(),
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
				}
			});

			_selectedEnemiesQuery =
				GetSelectedEntityWithComponentQuery<Enemy>();

			// Despite having no "selected" in its field name, this query is built through the same
			// selected-entity helper as its neighbours.
			_sarangaRitualCirclesQuery = 
				GetSelectedEntityWithComponentQuery<RitualCircleTag>();

			_selectedCaravansQuery =
				GetSelectedEntityWithComponentQuery<Caravan>();

			// This query matches a selected entity that carries any one of the five world-object
			// types: pickable resources, berry bushes, resource sources, environment prefabs or
			// decorations.
			_selectedOtherQuery = GetEntityQuery(new EntityQueryDesc()
			{		
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<PickableResource>(),
					ComponentType.ReadOnly<BerryBush>(),
					ComponentType.ReadOnly<ResourceSource>(),
					ComponentType.ReadOnly<EnvironmentPrefab>(),
					ComponentType.ReadOnly<Decoration>()
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
				}
			});

			_selectedProducersQuery = GetSelectedEntityWithComponentQuery<ProducerBase>();

			_selectedResourceGatheringQuery = GetSelectedEntityWithComponentQuery<ResourceGatheringTime>();

			_selectedStoragesQuery = GetSelectedEntityWithComponentQuery<StorageBase>();

			_selectedHousesQuery = GetSelectedEntityWithComponentQuery<HouseBase>();

			_selectedGatesQuery = GetSelectedEntityWithComponentQuery<GateBase>();

			_selectedNextLevelQuery = GetSelectedEntityWithComponentQuery<NextLevelBase>();

			_selectedWorkersEmploymentQuery = GetSelectedEntityWithComponentQuery<WorkersEmployment>();

			_selectedPriceBaseQuery = GetSelectedEntityWithComponentQuery<PriceBase>();

			// _selectedInBuildQuery is keyed on InConstruction, while _selectedInBuildPauseQuery
			// is keyed on ConstructionOnPause. A paused construction may match one or both,
			// depending on which components it carries.
			_selectedInBuildQuery = GetSelectedEntityWithComponentQuery<InConstruction>();

			_selectedInRepairQuery = GetSelectedEntityWithComponentQuery<InRepair>();

			_selectedInUpgradeQuery = GetSelectedEntityWithComponentQuery<InUpgrade>();

			_selectedInBuildPauseQuery = GetSelectedEntityWithComponentQuery<ConstructionOnPause>();

			_selectedProduceSpeedModifierQuery = GetSelectedEntityWithComponentQuery<ProduceSpeedModifier>();
			
			_selectedFoodConsumingModifierQuery = GetSelectedEntityWithComponentQuery<FoodConsumingModifier>();

			_selectedWorkRadiusQuery = GetSelectedEntityWithComponentQuery<WorkRadius>();

			_selectedTavernsQuery = GetSelectedEntityWithComponentQuery<Tavern>();

			_selectedOilTrapsQuery = GetSelectedEntityWithComponentQuery<OilTrapBase>();

			_selectedMineTrapsQuery = GetSelectedEntityWithComponentQuery<MineTrapBase>();

			_selectedSpikeTrapsQuery = GetSelectedEntityWithComponentQuery<SpikeTrapBase>();
			
			_selectedWorkshopsQuery = GetSelectedEntityWithComponentQuery<Workshop>();
			
			_selectedFountainsQuery = GetSelectedEntityWithComponentQuery<Fountain>();
			
			_selectedTownhallQuery = GetSelectedEntityWithComponentQuery<TownHall>();
			
			_selectedMarketsQuery = GetSelectedEntityWithComponentQuery<Market>();	
			
			_selectedResearchProducersQuery = GetSelectedEntityWithComponentQuery<ResearchProducerData>();
			
			_selectedTowersQuery = GetSelectedEntityWithComponentQuery<TowerPlace>();
			
			_selectedHospitalsQuery = GetSelectedEntityWithComponentQuery<HospitalBase>();
			
			_selectedAutoRepairQuery = GetSelectedEntityWithComponentQuery<AutoRepair>();

			_selectedTrainersQuery = GetSelectedEntityWithComponentQuery<UnitTrainer>();
			
			// Storage filters
			_selectedWoodStorageRestrictedQuery = GetSelectedEntityWithComponentQuery<WoodRestriction>();
			
			_selectedStoneStorageRestrictedQuery = GetSelectedEntityWithComponentQuery<StoneRestriction>();
			
			_selectedIronStorageRestrictedQuery = GetSelectedEntityWithComponentQuery<IronRestriction>();

			// _selectedWorkTargetLinkQuery only needs WorkTargetLink to exist.
			// _selectedWorkTargetLinkEnabledQuery is keyed on WorkLinkEnabled instead.
			_selectedWorkTargetLinkQuery = GetSelectedEntityWithComponentQuery<WorkTargetLink>();

			_selectedWorkTargetLinkEnabledQuery = GetSelectedEntityWithComponentQuery<WorkLinkEnabled>();

			_selectedStallQuery = GetSelectedEntityWithComponentQuery<UndeadStall>();

			_selectedBurialsQuery = GetSelectedEntityWithComponentQuery<BurialGroundBase>();

			// This query takes two descriptions, so it matches the union of both. The first
			// matches selected buildings with IndicatorReference. The second matches selected
			// storages that have both IsFullStorage and CorpseStorage, even without
			// IndicatorReference. Both share the same None list, including FarmField.
			_selectedWithIndicatorsQuery = GetEntityQuery(new EntityQueryDesc()
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<IndicatorReference>(),
						ComponentType.ReadOnly<BuildingBase>(),
						ComponentType.ReadOnly<Selected>(),
					},
					None = new ComponentType[]
					{
						ComponentType.ReadOnly<DelayedDestroy>(),
						ComponentType.ReadOnly<BuildingDestroyRequest>(),
						ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
						ComponentType.ReadOnly<FarmField>()
					}
				},
				new EntityQueryDesc()
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<IsFullStorage>(),
						ComponentType.ReadOnly<CorpseStorage>(),
						ComponentType.ReadOnly<BuildingBase>(),
						ComponentType.ReadOnly<StorageBase>(),
						ComponentType.ReadOnly<Selected>(),
					},
					None = new ComponentType[]
					{
						ComponentType.ReadOnly<DelayedDestroy>(),
						ComponentType.ReadOnly<BuildingDestroyRequest>(),
						ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
						ComponentType.ReadOnly<FarmField>()
					}
				});

			// Only placement entities (CurrentBuildingForConstruction) that also have WorkRadius
			// match. InConstruction is not excluded here.
			_inConstructionWorkRadiusQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<WorkRadius>(),

				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}

			});

			// This query matches a placement entity that has at least one of the three affectors
			// or HospitalBase. This is the same Any set as _selectedAllRadiusTypeQuery minus
			// WorkRadius.
			_inConstructionAffectorQuery = GetEntityQuery(new EntityQueryDesc()
			{
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<FoodConsumingAffector>(),
					ComponentType.ReadOnly<ProduceSpeedAffector>(),
					ComponentType.ReadOnly<MaxHousematesAffector>(),
					ComponentType.ReadOnly<HospitalBase>(),
					
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}
			});

			// Despite the inConstruction prefix, this query and the next three do not require
			// CurrentBuildingForConstruction. They match every entity with the given component,
			// placed or previewed, as long as it is not being destroyed.
			_inConstructionAffectorFood = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<FoodConsumingAffector>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}
			});

			_inConstructionAffectorProduce = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<ProduceSpeedAffector>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}
			});

			_inConstructionAffectorHousemates = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<MaxHousematesAffector>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}
			});
			// Each affector type has its own query, so the four can be counted or iterated
			// separately. _inConstructionAffectorQuery covers only placement entities.
			_inConstructionAffectorHospital = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<HospitalBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}
			});

			// This query matches every placement entity except those already being removed.
			_inConstructionQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
				}
			});

			// The fully qualified LinkLine type is used here, and typeof gives read-write access
			// to it.
			_linkQuery = GetEntityQuery(typeof(Systems.DrawSystems.LinkLine));

			// This query matches selected finished entities with at least one of the three
			// affector components. HospitalBase and WorkRadius are not included, unlike the next
			// query.
			_selectedAffectorQuery = GetEntityQuery(new EntityQueryDesc()
			{
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<FoodConsumingAffector>(),
					ComponentType.ReadOnly<ProduceSpeedAffector>(),
					ComponentType.ReadOnly<MaxHousematesAffector>()
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});

			// Example: a selected hospital with only HospitalBase matches this query but not
			// _selectedAffectorQuery. A selected building with only WorkRadius also matches only
			// this one.
			_selectedAllRadiusTypeQuery = GetEntityQuery(new EntityQueryDesc()
			{
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<FoodConsumingAffector>(),
					ComponentType.ReadOnly<ProduceSpeedAffector>(),
					ComponentType.ReadOnly<MaxHousematesAffector>(),
					ComponentType.ReadOnly<HospitalBase>(),
					ComponentType.ReadOnly<WorkRadius>()
				},
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});

			// Selected spreaders match whether or not they are buildings. Dead, Enemy and Exploded
			// entities drop out along with those being destroyed or placed.
			_selectedCurseSpreaderQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CursedGroundSpreader>(),
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});

			// This is the same query as the one above, except that BuildingBase is also in None,
			// so only selected spreaders that are not buildings remain.
			_selectedCurseSpreaderWithoutBuildingQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CursedGroundSpreader>(),
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});

			// Because Any is BuildingBase or Selected, every living spreader building matches
			// whether selected or not. A non-building spreader matches only while selected.
			_curseSpreaderSelectedAndBuildingsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CursedGroundSpreader>(),
				},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Exploded>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>()
				}
			});
			// Undead citizens in training, ghosts, exploded, dead or pending destruction are left
			// out. Enemy is not excluded here.
			_undeadCitizenQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UndeadCitizen>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<InTraining>(),
					ComponentType.ReadOnly<GhostCitizen>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Exploded>(),
				}
			});

			// This query uses typeof, so every type has read-write access. It matches non-enemy,
			// living units that are neither UndeadCitizen nor CursedGroundSpreader. DelayedDestroy
			// is not excluded.
			_undeadAllowanceQuery = GetEntityQuery(new EntityQueryDesc() {
				None = new ComponentType[] {
					typeof(Dead),
					typeof(Enemy),
					typeof(UndeadCitizen),
					typeof(CursedGroundSpreader)
				},
				All = new ComponentType[] {
					typeof(UnitBase)
				}
			});

			// This query matches spreaders except town halls. Enemy spreaders are kept, because
			// Enemy is not in None.
			_undeadSpreaderQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<CursedGroundSpreader>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<TownHall>(),
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
				}
			});
			
			_activeWavesQuery = GetEntityQuery(typeof(WaveHolder));

			// The value 14 is only an initial capacity. Add on the main map grows it when needed.
			// The key is the CitizenType cast to byte, so each enum value must be distinct and fit
			// in 0–255, or Add will see a duplicate key.
			_workerQueryByType = new NativeParallelHashMap<byte, EntityQuery>(14, Allocator.Persistent);

			_workerBuildingQueryByWorkerType = new NativeParallelHashMap<byte, EntityQuery>(14, Allocator.Persistent);

			// Enum.GetValues yields each declared CitizenType value. For a hypothetical value 3,
			// key 3 gets an entry in both maps, and Unemployed gets an entry only in
			// _workerQueryByType.
			foreach (EnumsStorage.CitizenType prof in System.Enum.GetValues(typeof(EnumsStorage.CitizenType)))
			{
				_workerQueryByType.Add((byte)prof, GetWorkerTypeComponentQueryByType(prof));

				// Unemployed has no building query, so a lookup for it in
				// _workerBuildingQueryByWorkerType must use a method that tolerates a missing key,
				// such as TryGetValue.
				if (prof != EnumsStorage.CitizenType.Unemployed)
				{
					_workerBuildingQueryByWorkerType.Add((byte)prof, GetWorkerTypeBuildingComponentQueryByType(prof));
				}
			}

			// This is the strict finished-building filter. It differs from _playerBuildingsQuery
			// in excluding InConstruction but keeping Enemy buildings.
			_completeBuildingQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<BuildingBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			// A selected entity must be a WorkerPlace with a food or produce affector. Selected
			// houses with only MaxHousematesAffector do not match.
			_selectedAffectorsQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<WorkerPlace>(),
					ComponentType.ReadOnly<Selected>()
				},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<FoodConsumingAffector>(),
					ComponentType.ReadOnly<ProduceSpeedAffector>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<FarmField>()
				}
			});

			// This query matches selected friendly units, because Enemy is excluded.
			// _selectedRayTowerQuery applies the same filters to TowerPlace.
			_selectedRayUnitQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UnitBase>(),
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<FarmField>(),
					ComponentType.ReadOnly<Enemy>()
				}
			});

			_selectedRayTowerQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<TowerPlace>(),
					ComponentType.ReadOnly<Selected>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<FarmField>(),
					ComponentType.ReadOnly<Enemy>()
				}
			});

			// Either spawner kind counts. Only DelayedDestroy is excluded, so spawners with other
			// removal markers still match.
			_selectedEnemySpawnerQuery = GetEntityQuery(	
				new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>()
				},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<EnemySpawner>(),
					ComponentType.ReadOnly<EnemyTriggerSpawner>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
				}
			});

			// This query matches living enemy units. Entities that are also buildings or
			// navigation obstacles are dropped, so enemy structures are not counted here.
			_enemyQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<UnitBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<BuildingBase>(),
					ComponentType.ReadOnly<NavigationObstacleBase>()
				}
			});

			// Unlike _enemyQuery, NavigationObstacleBase is not excluded. A special enemy that is
			// also a navigation obstacle still matches.
			_specialEnemyQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<SpecialUnitTag>(),
					ComponentType.ReadOnly<UnitBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<Dead>(),
					ComponentType.ReadOnly<BuildingBase>(),
				}
			});

			_selectedZombiesConverterQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Selected>(),
					ComponentType.ReadOnly<UndeadConverterBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<Enemy>()
				}
			});

			// This query matches finished, non-enemy undead stalls. InConstruction is in None,
			// unlike _zombiesConverterQuery.
			_undeadStallQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UndeadStall>(),
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<InConstruction>(),
				}
			});

			// Converters still under construction match here, because InConstruction is not
			// excluded.
			_zombiesConverterQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UndeadConverterBase>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<BuildingDestroyRequest>(),
					ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
					ComponentType.ReadOnly<Enemy>()
				}
			});

			// An undead citizen must also have Translation and ToInside to match. Ghosts,
			// trainees, enemies, dead citizens and those pending destruction are excluded.
			_zombieToConvertQuery = GetEntityQuery(new EntityQueryDesc()
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<UndeadCitizen>(),
					ComponentType.ReadOnly<Translation>(),
					ComponentType.ReadOnly<ToInside>()
				},
				None = new ComponentType[]
				{
					ComponentType.ReadOnly<DelayedDestroy>(),
					ComponentType.ReadOnly<GhostCitizen>(),
					ComponentType.ReadOnly<InTraining>(),
					ComponentType.ReadOnly<Enemy>(),
					ComponentType.ReadOnly<Dead>(),
				}
			});

			#endregion

			// This query matches entities with CitizensLifecycleSingleton and applies no
			// exclusions.
			__query_16 = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[] { ComponentType.ReadOnly<Components.SingletonComponents.CitizensLifecycleSingleton>() }
			});
			__query_31 = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[] { ComponentType.ReadOnly<Components.UiIndicatorsBufferSingleton>() }
			});
			// This query matches every entity with CurrentBuildingForConstruction, including ones
			// with DelayedDestroy or BuildingDestroyRequest. _inConstructionQuery excludes those.
			__query_32 = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[] { ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>() }
			});
		}

		#endregion
	}
}
