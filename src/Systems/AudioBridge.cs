using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Debug = UnityEngine.Debug;
using EnumsStorage = Utility.EnumsStorage;
using Unit = Utility.Jobs.Unit;

namespace Systems
{
	[UpdateInGroup(typeof(InitializationSystemGroup))]
	public partial class AudioBridge : SystemBaseSimulation
	{
		/// <summary>
		/// Taken from the AudioDataSingleton entity in OnStartRunning. Every call in
		/// OnUpdateSimulation depends on it, and the RequireSingletonForUpdate rule ensures that
		/// entity exists before an update runs.
		/// </summary>
		private AudioManager _manager;
		/// <summary>
		/// Guards OnStartRunning so the manager is initialised only once per running period.
		/// OnStopRunning clears the flag, so the next start fetches the manager and calls Init
		/// again.
		/// </summary>
		private bool _inited;
		
		/// <summary>
		/// Matches entities that hold a FightTarget and are not Dead. When it is non-empty during
		/// battle music, the battle layer is switched on.
		/// </summary>
		private EntityQuery _battlesQuery;
		private EntityQuery _activeWaveQuery;
		private EntityQuery _selectedQuery;
		private EntityQuery _enemyQuery;
		private EntityQuery _unitsQuery;
		private EntityQuery _task2dAudioQuery;
		private EntityQuery _task3dAudioQuery;
		
		/// <summary>
		/// Number of living units near the player, counted by the parallel job at the end of an
		/// update. It is used as the divisor for the crowd centre in the next update.
		/// </summary>
		private NativeCounter _counter;
		private NativeCounter _agressionCounter;
		/// <summary>
		/// Running sums of unit x and z positions from the same job. Dividing them by the counter
		/// gives the crowd's centre of mass.
		/// </summary>
		private NativeFloatCounter _centerOfMassX;
		private NativeFloatCounter _centerOfMassY;
		
		/// <summary>
		/// Compared with the current time speed at the end of every update, so emitters are paused
		/// or resumed only when the speed actually changes.
		/// </summary>
		private EnumsStorage.TimeSpeed _previousTimeSpeed;
		/// <summary>
		/// The unit that received the last selection voice. Clicking the same unit again counts
		/// toward the bonus line, and selecting a building resets it to Entity.Null.
		/// </summary>
		private Entity _previousClickedUnitEvent;

		/// <summary>
		/// Counts repeated selection clicks. It is not reset when a different unit is clicked, only
		/// when the bonus line plays.
		/// </summary>
		private int _unitClicksCount;

		private float _magicSoundTimer = 0f;
		private float _magicSoundCooldown = 0.07f;

		private float _sundialSoundTimer = 0f;
		private float _sundialSoundCooldown = 0.1f;
		private float _spawnSoundCooldown = 0.04f;
		private float _spawnSoundTimer = 0f;

		/// <summary>
		/// Grows by the frame delta every update. It is reset to zero only when a horse or machine
		/// movement sound actually plays.
		/// </summary>
		private float _horseSoundTimer = 0f;
		private const float _horseSoundCooldown = 0.05f;
		private float _horseSoundCounter = 0f;

		private const float INIT_SOUND_DELAY = 0.2f;

		private float _sameSoundTime = 0f;
		/// <summary>
		/// Used as a per-pass cap. The counter is incremented before the check, so counts 1 to 3
		/// play and the fourth and later tasks in the same pass are dropped.
		/// </summary>
		private const int MAX_SAME_SOUND_COUNT = 4;
		private const float MAX_SAME_SOUND_UPDATE_TIME = 0.03f;
		
		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			// Built from a query description so the Dead exclusion can sit next to the required
			// FightTarget.
			_battlesQuery = GetEntityQuery(new EntityQueryDesc[]
			{
				new EntityQueryDesc()
				{
					All = new []{ComponentType.ReadOnly<FightTarget>()},
					None = new []{ComponentType.ReadOnly<Dead>()}
				},
			});
			// Any ActiveWaveSwitchMusic entity marks an active wave for the music logic below.
			_activeWaveQuery = GetEntityQuery(typeof(ActiveWaveSwitchMusic));
			_selectedQuery = GetEntityQuery(typeof(Selected));

			// Without an AudioDataSingleton entity the system does not update at all, which keeps
			// the manager lookup in OnStartRunning from failing.
			RequireSingletonForUpdate<AudioDataSingleton>();
			// Persistent allocations outlive individual updates, because values written by one
			// update's job are read in the next. Each one is paired with a Dispose in OnDestroy.
			_agressionCounter = new NativeCounter(Allocator.Persistent);
			_counter = new NativeCounter(Allocator.Persistent);
			_centerOfMassX = new NativeFloatCounter(Allocator.Persistent);
			_centerOfMassY = new NativeFloatCounter(Allocator.Persistent);
		}

		[ExcludeFromDocs]
		protected override void OnStartRunning()
		{
			if (_inited)
			{
				return;
			}

			_inited = true;

			// The AudioManager is a managed component object, so it is read with
			// GetComponentObject rather than as component data.
			var entity = GetSingletonEntity<AudioDataSingleton>();
			_manager = EntityManager.GetComponentObject<AudioManager>(entity);
			_manager.Init();

			// Starts the repeated-click logic fresh, so the first unit clicked after a start
			// always gets a plain Select voice.
			_previousClickedUnitEvent = Entity.Null;
		}

		protected override void OnStopRunning()
		{
			// Lets the next OnStartRunning fetch and initialise the manager again.
			_inited = false;
		}

		[ExcludeFromDocs]
		protected override void OnDestroy()
		{
			// Releases the four persistent counters made in OnCreateSimulation.
			_agressionCounter.Dispose();
			_counter.Dispose();
			_centerOfMassX.Dispose();
			_centerOfMassY.Dispose();
		}

		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// True while at least one ActiveWaveSwitchMusic entity exists.
			var waveOver = !_activeWaveQuery.IsEmpty;
			// Automatic music switching is skipped when the music state is None, when no game is
			// running, or when the map generator settings ask for custom music triggers.
			if (AudioManager.CurrentMusicState != MusicState.None && HasSingleton<GameRunningSingleton>() && !GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.customMusicTriggers)
			{
				// When a wave appears, the state switches to Battle with the battle layer off. For
				// example, a wave with no fights yet gives Battle and false, and the first living
				// FightTarget entity in a later update turns the layer on below.
				if (
					AudioManager.CurrentMusicState
					!= MusicState.Battle && waveOver
				)
				{
					_manager.SetMusicState(MusicState.Battle);
					_manager.SetBattleMusicState(false);
				}
				else if (!waveOver && AudioManager.CurrentMusicState != MusicState.Idle )
				{
					_manager.SetMusicState(MusicState.Idle);
				}
			}

			// Only raises the battle layer; nothing in this method lowers it except the switch
			// into Battle above.
			if (!_battlesQuery.IsEmpty
			    && AudioManager.CurrentMusicState == MusicState.Battle)
			{
				_manager.SetBattleMusicState(true);
			}

			// Outside a running game, or without a camera root, world audio is cleared and nothing
			// else runs this update. Note that the music logic above has already run.
			if (!HasSingleton<GameRunningSingleton>() || !HasSingleton<MainCameraRoot>())
			{
				_manager.ClearAtWorld();
				
				return;
			}
			
			// When InitAtWorld returns true, the rest of the update is skipped for this frame. The
			// only work done first is forcing battle music during the SarangaRituals disaster.
			if (_manager.InitAtWorld())
			{
				if (HasSingleton<CurrentDisasterSingleton>())
				{
					var currentDisasterSingleton = GetSingleton<CurrentDisasterSingleton>();

					if (currentDisasterSingleton.type == ScriptableObjectDefinitions.DisasterType.SarangaRituals)
					{
						AudioManager.SetMusicStateStatic(MusicState.Battle);
					}
				}
				
				return;
			}

			var settings = this.GetSingleton<CurrentSettingsSingleton>();
			// The camera entity is referenced from the MainCameraRoot component, while the player
			// transform belongs to the root entity itself.
			var cameraEntity = GetSingleton<MainCameraRoot>().camera;
			var playerEntity = GetSingletonEntity<MainCameraRoot>();
			var playerTransform = EntityManager.GetComponentData<LocalToWorld>(playerEntity);
			var playerLocation = playerTransform.Position;
			var cameraTransform = EntityManager.GetComponentData<LocalToWorld>(cameraEntity);
			var cameraLocation = cameraTransform.Position;

			// Camera position with y set to 0. The unit action pass measures distances from this
			// ground point.
			float3 pos = cameraLocation;
			pos.y = 0;
			
			int soundCounter = 0;
			
			// The listener sits straight above the player root at a height equal to the
			// camera-to-root distance. For example, root (10,0,5) and camera (10,30,-35) are 50
			// apart, so the listener is at (10,50,5).
			float3 listenerPosition = playerLocation +
			                          new float3(0, math.distance(cameraLocation, playerLocation), 0);

			_manager.SetListenerPosition(listenerPosition, playerTransform.Forward);
			// Destruction is queued and applied when the buffer plays back, so the ForEach passes
			// below never change structure while iterating.
			var destroyBuffer = DestroyCommandBuffer;

			// Each PlayActionAudioTask entity exists only to carry one action sound. It is
			// destroyed after the sound is requested, so the sound plays once.
			Entities
				.WithoutBurst()
				.ForEach((
					Entity e,
					in PlayActionAudioTask task) =>
				{
					Audio.AudioManager.PlayActionSound(task.audioActionAudioType);
					destroyBuffer.DestroyEntity(e);
				})
				.Run();

			// Routes an ambience value to the matching manager setter. An unknown parameter
			// matches no case, but its entity is still destroyed.
			Entities
				.WithoutBurst()
				.ForEach((
					Entity e,
					in AmbientParameterChangeAudioTask task) =>
				{
					var ambienceSoundParameter = (EnumsStorage.AmbienceSoundParameters)task.parameter;
					switch (ambienceSoundParameter)
					{
						case EnumsStorage.AmbienceSoundParameters.DayTime:
							_manager.SetAmbientDayTime(task.value);
							break;
						case EnumsStorage.AmbienceSoundParameters.Height:
							// The camera height is normalised by maxCameraAmbientHeight and
							// clamped to the 0 to 1 range. A value of 30 with a maximum of 120
							// gives 0.25, and 200 gives 1.
							_manager.SetAmbientHeight(math.clamp(task.value / settings.globalSettings.data.soundSettings.maxCameraAmbientHeight, 0, 1));
							break;
						case EnumsStorage.AmbienceSoundParameters.Sea:
							_manager.SetAmbientSea(task.value);
							break;
						case EnumsStorage.AmbienceSoundParameters.Swamp:
							_manager.SetAmbientSwamp(task.value);
							break;
						case EnumsStorage.AmbienceSoundParameters.Tropic:
							_manager.SetAmbientTropic(task.value);
							break;
						case EnumsStorage.AmbienceSoundParameters.Cave:
							_manager.SetAmbientCave(task.value);
							break;
					}


					destroyBuffer.DestroyEntity(e);
				})
				.Run();

			// Ensures at most one building selection sound per update. Once set, later selected
			// buildings skip the building branch and are tested against the unit, caravan and
			// citizen branches instead.
			var alreadyPlayed = false;

			Entities
				.WithoutBurst()
				.ForEach((
					Entity e,
					in SelectionAudioTask task) =>
				{
					// Farm fields are excluded even though they carry BuildingBase.
					if (!HasComponent<FarmField>(e) && HasComponent<BuildingBase>(e) && !alreadyPlayed)
					{
						// Selecting a building resets the unit click memory, so clicking the
						// previous unit again gives a fresh Select.
						_previousClickedUnitEvent = Entity.Null;
						var targetEvent = "";
						alreadyPlayed = true;
						var buildingSelectionEvent = "event:/SFX/Buildings/Select_building/";
						// The first matching component decides the event, so the order of these
						// checks matters for entities that carry several building components.
						if (HasComponent<Barraks>(e))
						{
							// The building level is appended to the name. For example, a level 2
							// barrack gives
							// "event:/SFX/Buildings/Select_building/barrack_selection_2".
							targetEvent = buildingSelectionEvent + "barrack_selection_" +
										  GetComponent<BuildingBase>(e).value.Value.level;
							// Listed ObjectId values replace the level-based barrack event with a
							// shared event for each group of ids.
							if (HasComponent<ObjectId>(e))
								switch (GetComponent<ObjectId>(e).value)
								{
									case 1722068924: // berber barrack
									case 1888641249: // berber barrack2
									case 1621870837: // native barrack
										targetEvent = buildingSelectionEvent + "native_barrack_selection";
										break;
									case 2013294239: // shanhar barrack
									case 1758500749: // shanhar 2
									case 926505642: // shanhar 3
										targetEvent = buildingSelectionEvent + "shanhar_house_selection";
										break;
								}
						}
						else if (HasComponent<TownHall>(e) && !HasComponent<TownHallAlternative>(e))
							targetEvent = buildingSelectionEvent + "townhall_selection_" +
										  GetComponent<BuildingBase>(e).value.Value.level;
						else if (HasComponent<House>(e))
							targetEvent = buildingSelectionEvent + "house_selection_" +
										  GetComponent<BuildingBase>(e).value.Value.level;
						else if (HasComponent<BuilderHouse>(e))
							targetEvent = buildingSelectionEvent + "builders_selection";
						else if (HasComponent<ResearchProducerData>(e))
							targetEvent = buildingSelectionEvent + "univer_selection";
						else if (HasComponent<EngineerGuild>(e))
							targetEvent = buildingSelectionEvent + "engineer_selection_" +
										  GetComponent<BuildingBase>(e).value.Value.level;
						else if (HasComponent<Farm>(e))
							targetEvent = buildingSelectionEvent + "farm_selection";
						else if (HasComponent<FisherHouse>(e))
							targetEvent = buildingSelectionEvent + "fisher_selection";
						else if (HasComponent<Fountain>(e))
							targetEvent = buildingSelectionEvent + "fountain_selection";
						else if (HasComponent<HospitalBase>(e))
							targetEvent = buildingSelectionEvent + "hospital_selection";
						else if (HasComponent<IronMine>(e))
							targetEvent = buildingSelectionEvent + "iron_mine_selection";
						else if (HasComponent<InfiniteIronMine>(e))
							targetEvent = buildingSelectionEvent + "iron_mine_selection";
						else if (HasComponent<SawmillHouse>(e))
							targetEvent = buildingSelectionEvent + "lumbermill_selection_" +
										  Mathf.Clamp(GetComponent<BuildingBase>(e).value.Value.level, 0, 2);
						else if (HasComponent<Market>(e))
							targetEvent = buildingSelectionEvent + "market_selection";
						else if (HasComponent<StoneMine>(e))
							targetEvent = buildingSelectionEvent + "stone_mine_selection";
						else if (HasComponent<InfiniteStoneMine>(e))
							targetEvent = buildingSelectionEvent + "stone_mine_selection";
						else if (HasComponent<Tavern>(e))
							targetEvent = buildingSelectionEvent + "tavern_selection";
						else if (HasComponent<Woodcutter>(e))
							targetEvent = buildingSelectionEvent + "wood_cutter_selection";
						else
							if (HasComponent<BerryPickerHouse>(e))
							targetEvent = buildingSelectionEvent + "berrypicker_selection";

						else if (HasComponent<Workshop>(e))
							targetEvent = buildingSelectionEvent + "workshop_selection";
						else if (HasComponent<CorpseStorage>(e))
							targetEvent = buildingSelectionEvent + "cemetry_selection";
						else if (HasComponent<GravediggerHouse>(e))
							targetEvent = buildingSelectionEvent + "undertaker_selection";
						else if (HasComponent<Obelisk>(e))
							targetEvent = buildingSelectionEvent + "obelisk_selection_" +
										  GetComponent<BuildingBase>(e).value.Value.level;
						else if (HasComponent<Stables>(e))
							targetEvent = buildingSelectionEvent + "stables_selection";
						else if (HasComponent<InnerMissionEventObject>(e))
						{
							// A mission event object gets the shipyard sound only for id 1023. Any
							// other id leaves the target empty, which falls back to the default
							// sound below.
							if (HasComponent<ObjectId>(e) && GetComponent<ObjectId>(e).value == 1023)
								targetEvent = buildingSelectionEvent + "shipyard_selection";
						}
						else if (HasComponent<ObjectId>(e))
						{
							// Both id checks run independently on entities that have none of the
							// building components above. An id outside both lists leaves the
							// target empty.
							if (GetComponent<ObjectId>(e).value == 1020 || GetComponent<ObjectId>(e).value == 1021 ||GetComponent<ObjectId>(e).value == 1022)
								targetEvent = buildingSelectionEvent + "shipyard_inbuild_selection";
							if (GetComponent<ObjectId>(e).value == 201019463)
								targetEvent = buildingSelectionEvent + "native_storage_selection";
						}
						// Buildings with no specific event, and buildings still in construction,
						// use the generic UI selection sound.
						if (string.IsNullOrEmpty(targetEvent) || HasComponent<InConstruction>(e))
							targetEvent = "event:/SFX/UI/default_selection";
						_manager.PlayBuildingSelectionAudio(targetEvent);
					}
					else if (HasComponent<Components.Unit>(e) && HasComponent<PotentialAudioSource>(e))
					{
						// The first click on a unit always queues a plain Select voice. Repeated
						// clicks on the same unit go through the counter below.
						if (_previousClickedUnitEvent != e)
						{
							_previousClickedUnitEvent = e;
							ChangeCommandBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
							{
								type = EnumsStorage.Unit2dVoiceEventType.Select
							});
						}
						else
						{
							// Starting from 0, the repeated clicks queue Select while the counter
							// rises from 0 to 5. The next repeated click finds 5 > 4, queues
							// SelectBonus and resets the counter to 1. After that, every fifth
							// repeated click is the bonus.
							if (_unitClicksCount > 4)
							{
								_unitClicksCount = 1;
								ChangeCommandBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
								{
									type = EnumsStorage.Unit2dVoiceEventType.SelectBonus
								});
							}
							else
							{
								ChangeCommandBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
								{
									type = EnumsStorage.Unit2dVoiceEventType.Select
								});
								_unitClicksCount++;
							}
						}
					} else if (HasComponent<Caravan>(e))
					{
						// The ObjectId is read without a HasComponent check, so a selected caravan
						// must carry one.
						if (GetComponent<ObjectId>(e).value == 385579040)
							_manager.PlayBuildingSelectionAudio("event:/SFX/Unit_sfx/bug_caravan_selection");
						else
							_manager.PlayUnit2dAudio("event:/Voice_over/2D/shanhar", EnumsStorage.Unit2dVoiceEventType.Select);
					}
					else if (HasComponent<EnemyCitizen>(e) && HasComponent<InnerMissionEventObjectAdditional>(e))
					{
						_manager.PlayBuildingSelectionAudio("event:/SFX/Unit_sfx/giant_deer_selection");
					}

					// Removed from every selected entity, whether or not a sound was chosen, so
					// each selection is handled once.
					ChangeCommandBuffer.RemoveComponent<SelectionAudioTask>(e);
				})
				.Run();

			#region -------------- 2d Audio --------------

			soundCounter = 0;
			// Indexed by the task's event type value, so a type with value 0 needs a source of
			// priority 3. The array is created anew each update, so the claimed slots below reset
			// every update.
			int[] priorities = { 3, 1, 2, 6, 0 };
			Entities
				.WithStoreEntityQueryInField(ref _task2dAudioQuery)
				.ForEach((Entity e, in Unit2dVoiceAudioTask task, in PotentialAudioSource source, in UnitBase unitBase) =>
				{
					// Removed before the cap check, so tasks beyond the cap are dropped rather
					// than kept for a later update.
					ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);

					soundCounter++;

					if (soundCounter >= MAX_SAME_SOUND_COUNT)
						return;

					string state = "";
					UnitType unitType = unitBase.value.Value.type;

					// Types up to TaskAttack are voice lines gated by priority. Higher types are
					// skill sounds that ignore priority.
					if (task.type <= Unit2dVoiceEventType.TaskAttack)
					{
						// A voice plays only when the source's priority equals the slot's required
						// value.
						if (priorities[ (int)task.type ] == source.priority)
						{
							string trackStart = "event:/Voice_over/2D/";

							// An unlisted unit type falls to the default arm, which returns the
							// empty state, and nothing plays.
							state = unitType switch
							{
								UnitType.Archer => trackStart + "archer",
								UnitType.Ballista => trackStart + "ballista",
								UnitType.Catapult => trackStart + "catapult",
								UnitType.Hammerman => trackStart + "hammerman",
								UnitType.Crossbowman => trackStart + "crossbower",
								UnitType.Doctor => trackStart + "healer",
								UnitType.Horseman => trackStart + "horseman",
								UnitType.Spearman => trackStart + "spearman",
								UnitType.Swordsman => trackStart + "swordman",
								UnitType.Trebuchet => trackStart + "trebuchet",
								UnitType.BannerPeasant => trackStart + "banner_bomj",
								UnitType.ShieldPeasant => trackStart + "club_bomj",
								UnitType.BigPeasant => trackStart + "big_bomj",
								UnitType.ForkPeasant => trackStart + "fork_bomj",
								UnitType.ScythePeasant => trackStart + "scythe_bomj",
								UnitType.PeasantCatapult => trackStart + "catapult",
								UnitType.Scott => trackStart + "scott_bloody",
								UnitType.DarkKnight => trackStart + "shadow_knight",
								UnitType.MountedArcher => trackStart + "mounted_archer",
								UnitType.Cavalier => trackStart + "cavalier",
								UnitType.Knight => trackStart + "knight",
								UnitType.AxeWarrior => trackStart + "axe_warrior",
								UnitType.Brander => trackStart + "brander",
								UnitType.Cadaver => trackStart + "zombie_3",

								UnitType.CadaverHorse => trackStart + "cadaver_horse",
								UnitType.UndeadCatapult => trackStart + "undead_catapult",
								UnitType.UndeadArmored => trackStart + "armored_cadaver",
								UnitType.UndeadGhost => trackStart + "ghost",
								UnitType.UndeadKamikaze => trackStart + "undead_kamikaze",
								UnitType.UndeadRabid => trackStart + "rabid",
								UnitType.UndeadZerg => trackStart + "zerg",
								UnitType.UndeadChest => trackStart + "undead_chest",



								UnitType.LichNecro => trackStart + "lich_necromancer",
								UnitType.LichSummon => trackStart + "lich_summoner",
								UnitType.DemonBoss => trackStart + "demon_boss",

								UnitType.NativesHealer => trackStart + "natives_monk",
								UnitType.NativesArcher => trackStart + "natives_archer",
								UnitType.NativesBomber => trackStart + "natives_bomber",
								UnitType.NativesChest => trackStart + "natives_chest",
								UnitType.NativesCrusher => trackStart + "natives_crusher",
								UnitType.NativesKnight => trackStart + "natives_knight",
								UnitType.NativesRogue => trackStart + "natives_rogue",
								UnitType.NativesScorpion => trackStart + "natives_scorpion",
								UnitType.NativesPlayerHealer => trackStart + "natives_monk",

								UnitType.SummonedRange => trackStart + "summon_range",
								UnitType.SummonedMelee => trackStart + "summon_melee",

								UnitType.RoyalSwordsman => trackStart + "royal_soldier",
								UnitType.RoyalSpearHorseman => trackStart + "royal_horseman",
								UnitType.RoyalSwordHorseman => trackStart + "royal_horseman",
								UnitType.RoyalBigSwordsMan => trackStart + "royal_tough_guy",
								UnitType.RoyalCatapult => trackStart + "royal_catapult",
								UnitType.RoyalRam => trackStart + "royal_ram",
								UnitType.RoyalBanner => trackStart + "royal_ban",
								UnitType.RoyalSpearman => trackStart + "royal_soldier",
								UnitType.RoyalBallista => trackStart + "royal_ballista",
								UnitType.RoyalTrebuchet => trackStart + "royal_treb_heavy",
								UnitType.RoyalTrebuchetLight => trackStart + "royal_treb_light",
								UnitType.RoyalDestructionMachine => trackStart + "royal_destruction_machine",
								UnitType.RoyalCrossbowman => trackStart + "royal_crossbower",
								UnitType.RoyalShortswordsman => trackStart + "royal_soldier",
								UnitType.RoyalArcher => trackStart + "royal_archer",
								UnitType.RoyalHulk => trackStart + "royal_hulk",


								UnitType.WaterCreature => trackStart + "water_creature",
								UnitType.WaterCreatureStrong => trackStart + "water_creature_strong",
								UnitType.WaterCreatureSmall => trackStart + "water_creature_small",
								UnitType.WaterCreatureRegular => trackStart + "water_creature_regular",

								UnitType.Giant => trackStart + "giant",
								UnitType.GiantBig => trackStart + "giant_big",
								UnitType.HarpyAcid => trackStart + "harpy_acid",
								UnitType.HarpyBig => trackStart + "harpy_big",
								UnitType.HarpyBoss => trackStart + "harpy_boss",
								UnitType.HarpyRegular => trackStart + "harpy_regular",
								UnitType.HarpyTiny => trackStart + "harpy_tiny",
								UnitType.HarpyFast => trackStart + "harpy_fast",
								UnitType.Lord => trackStart + "lord",
								UnitType.Shanhar => trackStart + "shanhar",
								UnitType.ShanharOnGiant => trackStart + "shanhar_on_giant",
								UnitType.Snut => trackStart + "snut",
								UnitType.Dragon => trackStart + "dragon",
								UnitType.King => trackStart + "king",

								UnitType.Pinata => trackStart + "pinata",

								UnitType.Wolf => trackStart + "wolf",
								UnitType.WolfAgile => trackStart + "wolf_agile",
								UnitType.WolfWeak => trackStart + "wolf_weak",
								UnitType.WolfMagic => trackStart + "wolf_magic",
								UnitType.GiantFather => trackStart + "giant_father",
								UnitType.Rabbit => trackStart + "rabbit",

								UnitType.PlayerUndeadKamikaze => trackStart + "undead_kamikaze",

								_ => state,
							};

							// Marks the slot as used. Later tasks of that type this update match
							// only a source whose priority is -1.
							priorities[(int)task.type] = -1;
						}
					}
					else
					{
						// Each skill type maps to one fixed SFX path. Any other type above
						// TaskAttack leaves state empty and plays nothing.
						if (task.type == Unit2dVoiceEventType.SkillBerserk)
							state = "event:/SFX/Unit_sfx/Skills/skill_berserk";

						if (task.type == Unit2dVoiceEventType.SkillBrander)
							state = "event:/SFX/Unit_sfx/Skills/skill_brander";

						if (task.type == Unit2dVoiceEventType.SkillRage)
							state = "event:/SFX/Unit_sfx/Skills/skill_rage";

						if (task.type == Unit2dVoiceEventType.SkillLastStand)
							state = "event:/SFX/Unit_sfx/Skills/skill_last_stand";

						if (task.type == Unit2dVoiceEventType.SkillSpeeds)
							state = "event:/SFX/Unit_sfx/Skills/sound_speed_up";

						if (task.type == Unit2dVoiceEventType.SkillHorseDose)
							state = "event:/SFX/Unit_sfx/Skills/skill_horse_dose";

						if (task.type == Unit2dVoiceEventType.SkillExplosiveArrow)
							state = "event:/SFX/Unit_sfx/Skills/skill_explosive_arrow";

						if (task.type == Unit2dVoiceEventType.SkillMassHeal)
							state = "event:/SFX/Unit_sfx/Skills/skill_mass_heal";

					}


					// One call handles both the voice lines and the skill sounds.
					if (!string.IsNullOrEmpty(state))
						_manager.PlayUnit2dAudio(state, task.type);




				}).WithoutBurst().Run();

			// The job runs on the main thread because it writes captured locals (soundCounter,
			// priorities) and calls the manager. It must finish before soundCounter is reset for
			// the 3D pass and before the next query runs.
			CompleteDependency();

			#endregion

			#region -------------- 3d Audio --------------

			// The 3D pass gets its own cap of three tasks.
			soundCounter = 0;
			Entities
				.WithStoreEntityQueryInField(ref _task3dAudioQuery)
				.ForEach((Entity e, in Unit3dVoiceAudioTask task, in UnitBase unitBase, in Translation translation) =>
				{
					// Removing the task is a change to that component, but it is queued and
					// applied later, so the change filter below sees it in a later update.
					ChangeCommandBuffer.RemoveComponent<Unit3dVoiceAudioTask>(e);

					soundCounter++;

					if (soundCounter >= MAX_SAME_SOUND_COUNT)
						return;

					string state = "";
					var unitType = unitBase.value.Value.type;
					#region Death
					// The event comes from the unit type alone, and task.type is only forwarded to
					// the manager. Every mapped name is a death line.
					state = unitType switch
					{
						UnitType.Archer => "archer_die",
						UnitType.Ballista => "ballista_die",
						UnitType.Catapult => "catapult_die",
						UnitType.Hammerman => "hammerman_die",
						UnitType.Crossbowman => "crossbower_die",
						UnitType.Doctor => "healer_die",
						UnitType.NativesPlayerHealer => "natives_monk_die",
						UnitType.Horseman => "horseman_die",
						UnitType.Spearman => "spearman_die",
						UnitType.Swordsman => "swordman_die",
						UnitType.Trebuchet => "trebuchet_die",
						UnitType.BannerPeasant => "Ban_bomj_die",
						UnitType.ShieldPeasant => "club_bomj_die",
						UnitType.BigPeasant => "big_bomj_die",
						UnitType.ForkPeasant => "fork_bomj_die",
						UnitType.ScythePeasant => "scythe_bomj_die",
						UnitType.PeasantCatapult => "catapult_die",
						UnitType.Cadaver => "zombie_1_die",
						UnitType.DarkKnight => "shadow_knight_die",
						UnitType.Scott => "scott_bloody_die",

						UnitType.AxeWarrior => "axe_warrior_die",
						UnitType.Knight => "knight_die",
						UnitType.Cavalier => "cavalier_die",
						UnitType.Brander => "brander_die",
						UnitType.MountedArcher => "mounted_archer_die",
						UnitType.CadaverHorse => "cadaver_horse_die",

						UnitType.UndeadCatapult => "undead_catapult_die",
						UnitType.UndeadArmored => "armored_cadaver_die",
						UnitType.UndeadGhost => "ghost_die",
						UnitType.UndeadKamikaze => "undead_kamikaze_die",
						UnitType.UndeadRabid => "rabid_die",
						UnitType.UndeadZerg => "zerg_die",
						UnitType.UndeadChest => "undead_chest_die",

						UnitType.LichNecro => "lich_necromancer_die",
						UnitType.LichSummon => "lich_summoner_die",
						UnitType.DemonBoss => "demon_boss_die",

						UnitType.NativesHealer => "natives_monk_die",
						UnitType.NativesArcher => "natives_archer_die",
						UnitType.NativesBomber => "natives_bomber_die",
						UnitType.NativesChest => "natives_chest_die",
						UnitType.NativesCrusher => "natives_crusher_die",
						UnitType.NativesKnight => "natives_knight_die",
						UnitType.NativesRogue => "natives_rogue_die",
						UnitType.NativesScorpion => "natives_scorpion_die",

						UnitType.SummonedRange => "summon_range_die",
						UnitType.SummonedMelee => "summon_melee_die",
						UnitType.RoyalSwordsman => "royal_soldier_die",
						UnitType.RoyalSpearHorseman => "royal_horseman_die",
						UnitType.RoyalSwordHorseman => "royal_horseman_die",
						UnitType.RoyalBigSwordsMan => "royal_tough_guy_die",
						UnitType.RoyalCatapult => "royal_catapult_die",
						UnitType.RoyalRam => "royal_ram_die",
						UnitType.RoyalBanner => "royal_ban_die",
						UnitType.RoyalSpearman => "royal_soldier_die",
						UnitType.RoyalBallista => "royal_ballista_die",
						UnitType.RoyalTrebuchet => "royal_treb_heavy_die",
						UnitType.RoyalTrebuchetLight => "royal_treb_light_die",
						UnitType.RoyalDestructionMachine => "royal_destruction_machine_die",
						UnitType.RoyalCrossbowman => "royal_crossbower_die",
						UnitType.RoyalShortswordsman => "royal_soldier_die",
						UnitType.RoyalArcher => "royal_archer_die",
						UnitType.RoyalHulk => "royal_hulk_die",

						UnitType.WaterCreature => "water_creature_die",
						UnitType.WaterCreatureRegular => "water_creature_regular_die",
						UnitType.WaterCreatureSmall => "water_creature_small_die",
						UnitType.WaterCreatureStrong => "water_creature_strong_die",

						UnitType.Giant => "giant_die",
						UnitType.GiantBig => "giant_big_die",
						UnitType.HarpyAcid => "harpy_acid_die",
						UnitType.HarpyBig => "harpy_big_die",
						UnitType.HarpyBoss => "harpy_boss_die",
						UnitType.HarpyRegular => "harpy_regular_die",
						UnitType.HarpyTiny => "harpy_tiny_die",
						UnitType.HarpyFast => "harpy_fast_die",
						UnitType.Lord => "lord_die",
						UnitType.Shanhar => "shanhar_die",
						UnitType.ShanharOnGiant => "shanhar_on_giant_die",
						UnitType.Snut => "snut_die",
						UnitType.Dragon => "dragon_die",
						UnitType.King => "king_die",
						UnitType.Pinata => "pinata_die",

						UnitType.Wolf => "wolf_die",
						UnitType.WolfAgile => "wolf_agile_die",
						UnitType.WolfWeak => "wolf_weak_die",
						UnitType.WolfMagic => "wolf_magic_die",
						UnitType.GiantFather => "giant_father_die",
						UnitType.Rabbit => "rabbit_die",

						UnitType.PlayerUndeadKamikaze => "undead_kamikaze_die",




						_ => state,
					};

					// The prefix is added only to a found name, so unmapped types stay empty and
					// are skipped.
					if (!string.IsNullOrEmpty(state))
						state = $"event:/Voice_over/3D/{state}";
					#endregion




					if (!string.IsNullOrEmpty(state))
						_manager.PlayUnit3dAudio(state, task.type, translation.Value);

				})
				.WithChangeFilter<Unit3dVoiceAudioTask>()
				.WithoutBurst()
				.Run();


			CompleteDependency();


			// Caravans have their own death events, chosen by ObjectId. This pass runs under the
			// same change filter as the unit pass.
			Entities
			   .ForEach((Entity e, in Unit3dVoiceAudioTask task, in Caravan caravan, in Translation translation, in ObjectId id) =>
			   {
				   ChangeCommandBuffer.RemoveComponent<Unit3dVoiceAudioTask>(e);

				   string state = id.value == 385579040 ? "event:/Voice_over/3D/bug_caravan_die" : "event:/Voice_over/3D/shanhar_die";

				   _manager.PlayUnit3dAudio(state, task.type, translation.Value);
			   })
			   .WithChangeFilter<Unit3dVoiceAudioTask>()
			   .WithoutBurst()
			   .Run();


			CompleteDependency();

			#endregion

			// Any enemy citizen with a 3D task plays the same death event at its position. This
			// pass has no change filter.
			Entities.ForEach((Entity e, in Unit3dVoiceAudioTask task, in EnemyCitizen enemyCitizen, in Translation translation) =>
			{
				ChangeCommandBuffer.RemoveComponent<Unit3dVoiceAudioTask>(e);
				_manager.PlayUnit3dAudio("event:/Voice_over/3D/giant_deer_die", task.type, (Vector3) translation.Value);
			}).WithoutBurst().Run();

			// Runs every update for every finished building with a PotentialAudioSource, so the
			// loop event and the PlayingAudioSource tag are set again each update.
			Entities.WithNone<InConstruction, BuildingInConstructionSource>().ForEach((Entity e, in PotentialAudioSource source, in Translation translation, in BuildingBase building) =>
			{
				string eventName = "";
				string str1 = "event:/SFX/Buildings/Loop_building/";
				if (HasComponent<Barraks>(e))
				{
					// Same naming scheme as selection. For example, a level 1 barrack gives
					// "event:/SFX/Buildings/Loop_building/barraks_loop_1", unless its ObjectId is
					// in one of the two lists.
					eventName = str1 + "barraks_loop_" + GetComponent<BuildingBase>(e).value.Value.level.ToString();
					if (HasComponent<ObjectId>(e))
					{
						int objectId = GetComponent<ObjectId>(e).value;
						if (objectId == 1722068924 || objectId == 1888641249 || objectId == 1621870837)
							eventName = str1 + "native_barrack_loop";
						else if (objectId == 2013294239 || objectId == 1758500749 || objectId == 926505642)
							eventName = str1 + "shanhar_house_loop";
					}
				}
				else if (HasComponent<TownHall>(e))
					eventName = str1 + "townhall_loop_" + GetComponent<BuildingBase>(e).value.Value.level.ToString();
				else if (HasComponent<House>(e))
					eventName = str1 + "house_loop_" + GetComponent<BuildingBase>(e).value.Value.level.ToString();
				else if (HasComponent<BuilderHouse>(e))
					eventName = str1 + "builders_loop";
				else if (HasComponent<ResearchProducerData>(e))
					eventName = str1 + "univer_loop";
				else if (HasComponent<EngineerGuild>(e))
					eventName = str1 + "engineer_loop_" + GetComponent<BuildingBase>(e).value.Value.level.ToString();
				else if (HasComponent<Farm>(e))
					eventName = str1 + "farm_loop_" + GetComponent<BuildingBase>(e).value.Value.level.ToString();
				else if (HasComponent<FisherHouse>(e))
					eventName = str1 + "fisher_loop";
				else if (HasComponent<Fountain>(e))
					eventName = str1 + "fountain_loop";
				else if (HasComponent<HospitalBase>(e))
				{
					eventName = str1 + "hospital_loop";
				}
				else
				{
					// The lumbermill level is clamped to 0–2 here as in selection, so a level 5
					// sawmill uses "lumbermill_loop_2".
					if (HasComponent<IronMine>(e))
						eventName = str1 + "iron_mine_loop";
					else if (HasComponent<SawmillHouse>(e))
						eventName = str1 + "lumbermill_loop_" + Mathf.Clamp(GetComponent<BuildingBase>(e).value.Value.level, 0, 2).ToString();
					else if (HasComponent<Market>(e))
						eventName = str1 + "market_loop";
					else if (HasComponent<StoneMine>(e))
						eventName = str1 + "Stone_mine_loop";
					else if (HasComponent<Tavern>(e))
						eventName = str1 + "tavern_loop";
					else if (HasComponent<Woodcutter>(e))
						eventName = str1 + "wood_cutter_loop";
					else if (HasComponent<BerryPickerHouse>(e))
						eventName = str1 + "berrypicker_loop";
					else if (HasComponent<Workshop>(e))
						eventName = str1 + "workshop_loop";
					else if (HasComponent<CorpseStorage>(e))
						eventName = str1 + "cemetry_loop";
					else if (HasComponent<GravediggerHouse>(e))
						eventName = str1 + "undertaker_loop";
					else if (HasComponent<Stables>(e))
						eventName = str1 + "stables_loop";
					else if (HasComponent<InnerMissionEventObject>(e))
					{
						if (HasComponent<ObjectId>(e) && GetComponent<ObjectId>(e).value == 1023)
							eventName = str1 + "shipyard_loop";
					}
					else if (HasComponent<ObjectId>(e))
					{
						if (GetComponent<ObjectId>(e).value == 1020 || GetComponent<ObjectId>(e).value == 1021 || GetComponent<ObjectId>(e).value == 1022)
							eventName = str1 + "shipyard_inbuild_loop";
						if (GetComponent<ObjectId>(e).value == 201019463)
							eventName = str1 + "native_storage_loop";
					}
				}
				// A building with a loop event keeps a looping emitter. One without a loop event
				// has any emitter removed, and its tag is cleared only if present.
				if (!string.IsNullOrEmpty(eventName))
				{
					_manager.Set3dEventEmitter((Vector3) translation.Value, e, eventName, true);
					ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
				}
				else
				{
					_manager.RemoveMapEventEmitter(e);
					if (!HasComponent<PlayingAudioSource>(e))
						return;
					ChangeCommandBuffer.RemoveComponent<PlayingAudioSource>(e);
				}
			}).WithoutBurst().Run();

			// Matches a building that still has the construction marker but is no longer
			// InConstruction, meaning construction has finished. The build loop is removed
			// together with both tags, so once the removals play back, the loop pass above picks
			// the building up.
			Entities.WithAll<BuildingInConstructionSource>().WithNone<InConstruction>().ForEach((Entity e, in PotentialAudioSource source, in Translation translation, in BuildingBase building) =>
			{
				_manager.Set3dEventEmitter((Vector3) translation.Value, e, "event:/SFX/Buildings/build_process", true);
				ChangeCommandBuffer.RemoveComponent<PlayingAudioSource>(e);
				ChangeCommandBuffer.RemoveComponent<BuildingInConstructionSource>(e);
				_manager.RemoveMapEventEmitter(e);
			}).WithoutBurst().Run();

			// Construction start: the build loop begins and both tags are added, so this pass
			// stops matching the entity once the buffer plays back.
			Entities.WithAll<InConstruction>().WithNone<BuildingInConstructionSource>().ForEach((Entity e, in PotentialAudioSource source, in Translation translation, in BuildingBase building) =>
			{
				_manager.Set3dEventEmitter((Vector3) translation.Value, e, "event:/SFX/Buildings/build_process", true);
				ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
				ChangeCommandBuffer.AddComponent<BuildingInConstructionSource>(e);
			}).WithoutBurst().Run();

			// Each update, every moving emitter is placed at its entity's current Translation, so
			// the 3D sound follows a moving object.
			Entities.WithAll<MovingAudioSource>().ForEach((Entity e, in PlayingAudioSource source, in Translation translation) =>
			{
				_manager.Set3dEventEmitterPosition(e, (Vector3) translation.Value);
			}).WithoutBurst().Run();

			// An entity waiting for delayed destruction loses its emitter right away. A death ray
			// keeps its sound until its timeLeft drops below 1, so a ray at 2.5 still sounds and
			// one at 0.8 does not.
			Entities.WithAll<DelayedDestroy>().ForEach((Entity e, in PlayingAudioSource source) =>
			{
				if (!HasComponent<DeathRayTrace>(e) || GetComponent<DelayedDestroy>(e).timeLeft < 1f)
				{
					ChangeCommandBuffer.RemoveComponent<PlayingAudioSource>(e);
					_manager.RemoveMapEventEmitter(e);
				}
			}).WithoutBurst().Run();

			// A clear request removes both the emitter and the playing tag, and the request itself
			// is removed.
			Entities.ForEach((Entity e, in PlayingAudioSource source, in ClearPlayingAudioSourceTask task) =>
			{
				_manager.RemoveMapEventEmitter(e);
				ChangeCommandBuffer.RemoveComponent<ClearPlayingAudioSourceTask>(e);
				ChangeCommandBuffer.RemoveComponent<PlayingAudioSource>(e);
			}).WithoutBurst().Run();

			// A clear request on an entity with no playing marker still removes the emitter, for
			// the cases where the manager holds an emitter the components do not show.
			Entities.WithNone<PlayingAudioSource>().ForEach((Entity e, in ClearPlayingAudioSourceTask task) =>
			{
				_manager.RemoveMapEventEmitter(e);
				ChangeCommandBuffer.RemoveComponent<ClearPlayingAudioSourceTask>(e);
			}).WithoutBurst().Run();

			// Each notification request is a separate entity, and it is destroyed once the sound
			// has been asked for, so each request plays at most once.
			Entities.ForEach((Entity e, in PlayNotificationAudioTask task) =>
			{
				AudioManager.TryPlayNotification(task.audioEventTypeType);
				destroyBuffer.DestroyEntity(e);
			}).WithoutBurst().Run();

			// Radius used by the crowd-counting job at the end of this update.
			var massGroupUnitRange = settings.globalSettings.data.soundSettings.crowdSearchRadius;
			
			// prepare crowd audio
			_manager.PlayMassGroupAudio(settings.globalSettings.data.soundSettings.crowdBigValue, _counter.Count, new float3(_centerOfMassX.Count, 0, _centerOfMassY.Count) / _counter.Count);

			// Airships get a looping emitter every update and are tagged as moving, so the
			// position pass keeps the sound on the ship.
			Entities.ForEach((Entity e, in Airship airship, in Translation translation) =>
			{
				_manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/airship", true);
				ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
				ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
			}).WithoutBurst().Run();

			// The WithNone filter starts each death ray's loop only once, in the Trace state.
			// Later state changes arrive as SetDeathRayAudioEventTask.
			Entities.WithNone<PlayingAudioSource>().ForEach((Entity e, in DeathRayTrace deathRay, in Translation translation) =>
			{
				_manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Magic/death_ray_spell", true);
				_manager.Set3dEventEmitterParameter(e, "Ray_State", (float)DeathRayState.Trace);
				ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
				ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
			}).WithoutBurst().Run();

			Entities.ForEach((Entity e, in SetDeathRayAudioEventTask task) =>
			{
				_manager.Set3dEventEmitterParameter(e, "Ray_State", task.parameter);
				ChangeCommandBuffer.RemoveComponent<SetDeathRayAudioEventTask>(e);
			}).WithoutBurst().Run();

			// The parameter is forwarded as is. Only the value equal to AirshipState.Stop also
			// plays the unload one-shot at the ship's position.
			Entities.ForEach((Entity e, in SetAirShipAudioEventTask task, in Translation trans) =>
			{
				_manager.Set3dEventEmitterParameter(e, "Airship_stop", task.parameter);
				if (task.parameter == (float)AirshipState.Stop)
				{
					AudioManager.Play3dOneShotEvent(MapOneShotEventType.AirshipUnload, trans.Value, 0f);
				}
				ChangeCommandBuffer.RemoveComponent<SetAirShipAudioEventTask>(e);
			}).WithoutBurst().Run();

			// Caravans are refreshed each update like airships, with the moving tag so their sound
			// follows them.
			Entities.ForEach((Entity e,in Caravan caravan, in Translation translation) =>
			{
				_manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Unit_sfx/caravan_moving", true);
				ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
				ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
			}).WithoutBurst().Run();

			bool oneEventFlag = false;
			// The timer keeps growing while no horse or machine is found, so the first eligible
			// unit after a quiet period plays at once.
			_horseSoundTimer += Time.DeltaTime;

			// At most one movement sound plays each frame; oneEventFlag is captured by the closure
			// and set once a sound plays, so the rest of the units skip the timer and the switch.
			Entities.ForEach((Entity e, in UnitBase unitBase, in Translation translation) =>
			{
				if(oneEventFlag) return;

				// The timer advances once per frame, before the query. With a 0.05 cooldown at
				// 60 fps (about 0.0167 per frame), a movement sound plays roughly every third frame.
				if( _horseSoundTimer < _horseSoundCooldown)
					return;

				string horseEventPath = "";
				switch (unitBase.value.Value.type)
				{
					case UnitType.Horseman:
					case UnitType.Scott:
					case UnitType.RoyalSpearHorseman:
					case UnitType.RoyalSwordHorseman:
					case UnitType.MountedArcher:
					case UnitType.Cavalier:
					case UnitType.CadaverHorse:
						horseEventPath = "event:/SFX/Unit_sfx/horse_moving";
						break;
					case UnitType.Trebuchet:
					case UnitType.Brander:
						horseEventPath = "event:/SFX/Unit_sfx/tech_moving";
						break;
					default:
						// Unit types without a movement sound leave the lambda here, so the next
						// unit is tried.
						return;
				}

				// Setting the flag and clearing the timer together stop further units this update
				// and restart the cooldown.
				oneEventFlag = true;
				_horseSoundTimer = 0.0f;
				AudioManager.Play3dOneShotEvent(translation.Value, horseEventPath, null, 0f);
			}).WithoutBurst().Run();

			// The camera ground position is copied into a local so the lambdas below capture a
			// plain value instead of reading through the system instance.
			var cameraGroundPosition = pos;

			// Entities that keep a Translation play the one-shot at their own position and only
			// lose the task.
			Entities.ForEach((Entity e, in OneShotEventTask task, in Translation translation) =>
			{
				AudioManager.Play3dOneShotEvent(task.type, translation.Value, task.parameter);
				ChangeCommandBuffer.RemoveComponent<OneShotEventTask>(e);
			}).WithoutBurst().Run();

			// Entities made only to carry a one-shot task are destroyed through the destroy
			// buffer's later playback, not right away, so structural changes stay out of the
			// running query.

			try
			{
				// Only the carriers without a Translation: an entity handled just above (a gate,
				// a trap, a healed unit) keeps standing and only loses its task.
				Entities.WithNone<Translation>().ForEach((Entity e, in OneShotEventTask task) =>
				{
					// Carriers without a Translation take their position from the task itself and
					// are then destroyed.
					AudioManager.Play3dOneShotEvent(task.type, task.translation, task.parameter);
					destroyBuffer.DestroyEntity(e);
				}).WithoutBurst().Run();
			}
			catch (Exception e)
			{
				// Logs the exception and then rethrows it, so the update still fails with the
				// original error.
				Debug.LogError(e);
				throw;
			}

			// Unit actions get their own cap of three tasks per update.
			soundCounter = 0;

			Entities.ForEach((Entity e, in PotentialAudioSource source, in UnitActionAudioTask task, in Translation translation) =>
			{
				// Removed first, so actions beyond the cap or out of range are dropped and not
				// retried.
				ChangeCommandBuffer.RemoveComponent<UnitActionAudioTask>(e);

				soundCounter++;
				if (soundCounter >= MAX_SAME_SOUND_COUNT)
				{
					return;
				}
				// Compares the squared distance from the camera's ground point with the
				// soundSearchRadius setting. Farther actions make no sound.
				if(math.distancesq(translation.Value, cameraGroundPosition) > settings.globalSettings.data.soundSettings.soundSearchRadius)
				{
					return;
				}

				// Builders and woodcutters get a looping emitter tagged as playing rather than a
				// one-shot. Their branches return, so they never reach the attack mapping.
				if (HasComponent<Builder>(e))
				{
					_manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Unit_sfx/citizen_build", true);
					ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);

					return;
				}

				if (HasComponent<Woodcutter>(e))
				{
					_manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Unit_sfx/citizen_treecutter", true);
					// Reads Citizen without a check, so a woodcutter with a task must carry it.
					// The parameter tells the event whether to use the man or the woman variant.
					_manager.Set3dEventEmitterParameter(e, "Citizen_type", GetComponent<Citizen>(e).isMan ? (float)CitizenSex.Man : (float)CitizenSex.Woman);
					ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);

					return;
				}

				// Every other unit plays a one-shot attack sound chosen by its type. An unmapped
				// type gives an empty path and plays nothing.
				if (HasComponent<UnitBase>(e))
				{
					var component = GetComponent<UnitBase>(e);
					var unitType = component.value.Value.type;

					string eventPath = "";
					string folder = "event:/SFX/Unit_sfx/Attack/";

					eventPath = unitType switch
					{
						UnitType.Archer           => folder + "archer_attack"       ,
						UnitType.Ballista         => folder + "ballista_attack"     ,
						UnitType.Catapult         => folder + "catapult_attack"     ,
						UnitType.Hammerman        => folder + "hammerman_attack"    ,
						UnitType.Crossbowman      => folder + "crossbower_attack"   ,
						UnitType.Doctor           
						or UnitType.NativesPlayerHealer => folder + "healer_attack",
						UnitType.Horseman         => folder + "horseman_attack"     ,
						UnitType.Spearman         => folder + "spearman_attack"     ,
						UnitType.Swordsman        => folder + "swordman_attack"     ,
						UnitType.Trebuchet        => folder + "trebuchet_attack"    ,
						UnitType.BannerPeasant    => folder + "ban_bomj_attack"     ,
						UnitType.ShieldPeasant    => folder + "club_bomj_attack"    ,
						UnitType.BigPeasant       => folder + "big_bomj_attack"     ,
						UnitType.ForkPeasant      => folder + "fork_bomj_attack"    ,
						UnitType.ScythePeasant    => folder + "scythe_bomj_attack"  ,
						UnitType.Cadaver          => folder + "zombie_attack"       ,
						UnitType.DarkKnight       => folder + "swordman_attack"     ,
						UnitType.Scott            => folder + "horseman_attack"     ,
						UnitType.AxeWarrior       => folder + "axe_warrior_attack"  ,
						UnitType.Knight           => folder + "knight_attack"       ,
						UnitType.Cavalier         => folder + "cavalier_attack"     ,
						UnitType.MountedArcher    => folder + "mounted_archer_attack",
						UnitType.PeasantCatapult  => folder + "bomj_catapult_attack",
						UnitType.CadaverHorse     => folder + "cadaver_horse_attack",
						UnitType.UndeadCatapult   => folder + "undead_catapult_attack",
						UnitType.UndeadArmored    => folder + "armored_cadaver_attack",
						UnitType.UndeadGhost      => folder + "ghost_attack",
						UnitType.UndeadRabid      => folder + "rabid_attack",
						UnitType.UndeadZerg       => folder + "zerg_attack",
						UnitType.UndeadChest      => folder + "undead_chest_attack",
						UnitType.LichNecro        => folder + "lich_necromancer_attack",
						UnitType.LichSummon      => folder + "lich_summoner_attack",
						UnitType.DemonBoss       => folder + "demon_boss_attack",

						UnitType.NativesHealer    => folder + "natives_monk_attack",
						UnitType.NativesArcher    => folder + "natives_archer_attack",
						UnitType.NativesCrusher   => folder + "natives_crusher_attack",
						UnitType.NativesKnight    => folder + "natives_knight_attack",
						UnitType.NativesRogue     => folder + "natives_rogue_attack",
						UnitType.NativesScorpion  => folder + "natives_scorpion_attack",
						UnitType.NativesBomber    => folder + "natives_bomber_attack",

						UnitType.SummonedRange    => folder + "summon_range_attack",
						UnitType.SummonedMelee    => folder + "summon_melee_attack",

						UnitType.RoyalSwordsman         => folder + "royal_swordsman_attack",
						UnitType.RoyalSpearHorseman   => folder + "royal_horseman_spear_attack",
						UnitType.RoyalSwordHorseman   => folder + "royal_horseman_sword_attack",
						UnitType.RoyalBigSwordsMan    => folder + "royal_tough_guy_attack",
						UnitType.RoyalCatapult        => folder + "royal_catapult_attack",
						UnitType.RoyalRam             => folder + "royal_ram_attack",
						UnitType.RoyalBanner          => folder + "royal_ban_attack",
						UnitType.RoyalSpearman        => folder + "royal_spearman_attack",
						UnitType.RoyalBallista        => folder + "royal_ballista_attack", 
						UnitType.RoyalTrebuchet       => folder + "royal_treb_heavy_attack",
						UnitType.RoyalTrebuchetLight  => folder + "royal_treb_light_attack",
						UnitType.RoyalDestructionMachine => folder + "royal_destruction_machine_attack",
						UnitType.RoyalCrossbowman     => folder + "royal_crossbower_attack",
						UnitType.RoyalShortswordsman  => folder + "royal_shortsword_attack",
						UnitType.RoyalArcher          => folder + "royal_archer_attack",
						UnitType.RoyalHulk            => folder + "royal_hulk_attack",

						UnitType.WaterCreature        => folder + "water_creature_attack",
						UnitType.WaterCreatureRegular => folder + "water_creature_regular_attack",
						UnitType.WaterCreatureSmall   => folder + "water_creature_small_attack",
						UnitType.WaterCreatureStrong  => folder + "water_creature_strong_attack",

						UnitType.Giant                => folder + "giant_attack",
						UnitType.GiantBig             => folder + "giant_big_attack",

						UnitType.HarpyAcid            => folder + "harpy_acid_attack",
						UnitType.HarpyBig             => folder + "harpy_big_attack",
						UnitType.HarpyBoss            => folder + "harpy_boss_attack",
						UnitType.HarpyRegular         => folder + "harpy_regular_attack",
						UnitType.HarpyTiny            => folder + "harpy_tiny_attack",
						UnitType.HarpyFast            => folder + "harpy_fast_attack",

						UnitType.Lord                 => folder + "swordman_attack",
						UnitType.Shanhar              => folder + "swordman_attack",
						UnitType.ShanharOnGiant       => folder + "giant_big_attack",
						UnitType.Snut                 => folder + "archer_attack",
						UnitType.King                 => folder + "knight_attack",
						UnitType.Dragon               => folder + "dragon_attack",
						UnitType.Pinata               => folder + "pinata_attack",
						UnitType.Wolf                 => folder + "wolf_attack",
						UnitType.WolfAgile            => folder + "wolf_agile_attack",
						UnitType.WolfWeak             => folder + "wolf_weak_attack",
						UnitType.WolfMagic            => folder + "wolf_magic_attack",
						UnitType.GiantFather          => folder + "giant_father_attack",
						UnitType.Rabbit               => folder + "rabbit_attack",
						UnitType.PlayerUndeadKamikaze => folder + "undead_kamikaze_attack",

						_ => ""
					};

					if (!String.IsNullOrEmpty(eventPath))
					{
						AudioManager.Play3dOneShotEvent(translation.Value, eventPath, null, 0f);
					}
				}

			}).WithoutBurst().Run();

			// While the game is not paused and no TimeControlCommand singleton exists, the look
			// speed and cooldown overdrive speeds are set back to 1 in parallel jobs.
			if (GameState.CommonState.timeSpeed != EnumsStorage.TimeSpeed.Pause && !HasSingleton<Components.Commands.TimeControlCommand>())
			{
				Entities.WithoutBurst().ForEach((ref Com_LookSpeed speed) => { speed.value = 1; }).ScheduleParallel();
				Entities.WithoutBurst().ForEach((ref CooldownOverdrive overdrive) => { overdrive.speed = 1; })
					.ScheduleParallel();
			}
			
			// Horses within 35 units of the player root each request a moving sound, up to 15 per
			// update.
			soundCounter = 0;
			Entities.WithoutBurst().
				ForEach(
					(ref Horse horse, in Translation translation) =>
					{
						float3 pos = new float3(translation.Value.x, translation.Value.y, translation.Value.z);
						if (math.distance(pos, playerLocation) > 35 || soundCounter >=  15)
						{
							return;
						}
						
						soundCounter++;
						_manager.PlayHorseMovingAudio(pos);
					}).Run();
			
				// The totals are zeroed just before the job refills them. The crowd audio call
				// near the top reads them in the next update.
				_agressionCounter.Count = 0;
                _counter.Count = 0;
                _centerOfMassX.Count = 0;
                _centerOfMassY.Count = 0;
				// Parallel writers let the ScheduleParallel job below increment and add from
				// several threads.
				var agressionCounterParallel = _agressionCounter.AsParallelWriter();
                var counterParallel = _counter.AsParallelWriter();
                var centerOfMassXParallel = _centerOfMassX.AsParallelWriter();
                var centerOfMassYParallel = _centerOfMassY.AsParallelWriter();
				Entities.WithoutBurst().
					ForEach(
						(ref Unit.Test _, in Translation translation, in UnitLie lie ) =>
						{
							if (math.distance(translation.Value, playerLocation) > massGroupUnitRange)
							{
								return;
							}
							
							// A unit whose UnitLie master entity is Dead is left out of the crowd.
							if (HasComponent<Dead>(lie.masterEntity))
							{
								return;
							}

                            // Each counted unit adds 1 to both counters, and its x and z to the
                            // centre sums, so the centre is the sum divided by the count.
                            counterParallel.Increment();
                            agressionCounterParallel.Increment();
                            centerOfMassXParallel.AddOrSubstract(translation.Value.x);
                            centerOfMassYParallel.AddOrSubstract(translation.Value.z);
					    }).ScheduleParallel();

			// Compares against the previous update's speed, so SetAll3dEmitterPause runs only on a
			// change: true when entering Pause, false when leaving it.
			if (GameState.CommonState.timeSpeed != _previousTimeSpeed)
			{
				_manager.SetAll3dEmitterPause(GameState.CommonState.timeSpeed == EnumsStorage.TimeSpeed.Pause);
			}

			_previousTimeSpeed = GameState.CommonState.timeSpeed;
		}

		/// <summary>
		/// Linear search over every entity with an ObjectId and a Translation. It returns the first
		/// match's position, or false with float3.zero when none matches or the query is empty.
		/// </summary>
		private bool TryGetPositionByObjectId(ObjectId objectId, out float3 position)
		{
			position = float3.zero;
			var query = GetEntityQuery(ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<Translation>());
			// Both arrays come from the same query in the same order, so index i refers to the
			// same entity in each. The using blocks dispose the temporary arrays.
			using (var ids = query.ToComponentDataArray<ObjectId>(Allocator.Temp))
			using (var translations = query.ToComponentDataArray<Translation>(Allocator.Temp))
			{
				for (int i = 0; i < ids.Length; i++)
				{
					if (ids[i].value != objectId.value) continue;

					position = translations[i].Value;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Scans entities that have all five listed components for a matching id. Whether or not
		/// one matches, the given position is returned unchanged.
		/// </summary>
		private float3 GetMissionEmitterPosition(ObjectId objectId, float3 currentPosition)
		{
			var query = GetEntityQuery(ComponentType.ReadOnly<ObjectId>(), ComponentType.ReadOnly<Translation>(),
				ComponentType.ReadOnly<InConstruction>(), ComponentType.ReadOnly<InnerMissionEventObject>(),
				ComponentType.ReadOnly<InnerMissionEventObjectAdditional>());
			using (var ids = query.ToComponentDataArray<ObjectId>(Allocator.Temp))
			using (var translations = query.ToComponentDataArray<Translation>(Allocator.Temp))
			using (var constructions = query.ToComponentDataArray<InConstruction>(Allocator.Temp))
			using (var missionInners = query.ToComponentDataArray<InnerMissionEventObject>(Allocator.Temp))
			using (var inners = query.ToComponentDataArray<InnerMissionEventObjectAdditional>(Allocator.Temp))
			{
				for (int i = 0; i < ids.Length; i++)
				{
					if (ids[i].value != objectId.value) continue;

					// InConstruction is a tag and neither mission component holds a use-parent flag: the
					// query only holds entities under construction with both components, so a found id
					// keeps the given position.
					break;
				}
			}

			return currentPosition;
		}
	}
}
