/*
 * Drives the game's audio once per simulation update. It first sets the music state from the wave
 * and battle queries, then leaves early unless a game with a main camera is running. It places the
 * listener and turns audio task entities into calls on _manager, tagging each handled task for
 * destruction through DestroyCommandBuffer. Voice plays are capped per pass by soundCounter. At
 * the end it refills the crowd counters, which the next update reads for crowd audio, and pauses
 * or resumes 3D emitters when the time speed changes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Attributes;
using Audio;
using Components;
using Components.LayoutComponents;
using Components.RawComponents;
using Components.SingletonComponents;
using DefaultNamespace.Components.Commands;
using Managers;
using Systems.GameStateSystems;
using Systems.LayoutSystems;
using Systems.UnitSystems;
using Unity.Entities;
using Unity.Entities.Hybrid;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using Attack = Components.RawComponents.Attack;
using Debug = UnityEngine.Debug;
using TickEvent = Utility.EnumsStorage.TickEvent;
using Unit = Utility.Jobs.Unit;

namespace Systems
{
	public partial class AudioBridge
	{
		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			// True while _activeWaveQuery matches any entity; it decides between battle and idle
			// music.
			var waveOver = !_activeWaveQuery.IsEmpty;
			// Music is switched here only when some music is playing, a game is running and the
			// map's common data does not enable custom music triggers.
			if (AudioManager.CurrentMusicState != MusicState.None && HasSingleton<GameRunningSingleton>() && !GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.customMusicTriggers)
			{
				if (
					AudioManager.CurrentMusicState
					!= MusicState.Battle && waveOver
				)
				{
					_manager.SetMusicState(MusicState.Battle);
					// Entering battle music starts with the battle flag off; it is raised
					// separately below while _battlesQuery is non-empty.
					_manager.SetBattleMusicState(false);
				}
				else if (!waveOver && AudioManager.CurrentMusicState != MusicState.Idle )
				{
					_manager.SetMusicState(MusicState.Idle);
				}
			}

			if (!_battlesQuery.IsEmpty
			    && AudioManager.CurrentMusicState == MusicState.Battle)
			{
				_manager.SetBattleMusicState(true);
			}

			// Without a running game or a main camera root there is nothing to position sounds
			// against, so the world-bound audio is cleared and the rest of the update is skipped.
			if (!HasSingleton<GameRunningSingleton>() || !HasSingleton<MainCameraRoot>())
			{
				_manager.ClearAtWorld();
				
				return;
			}
			
			// When InitAtWorld returns true, this update only sets up the world audio and then
			// returns; during the SarangaRituals disaster the music starts in its battle state.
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
			var cameraEntity = GetSingleton<MainCameraRoot>().camera;
			var playerEntity = GetSingletonEntity<MainCameraRoot>();
			var playerTransform = EntityManager.GetComponentData<LocalToWorld>(playerEntity);
			var playerLocation = playerTransform.Position;
			var cameraTransform = EntityManager.GetComponentData<LocalToWorld>(cameraEntity);
			var cameraLocation = cameraTransform.Position;

			float3 pos = cameraLocation;
			pos.y = 0;
			
			int soundCounter = 0;
			
			// The listener sits above the player root at a height equal to the camera's distance
			// from it, e.g. player (10,0,10) and camera (10,30,-30) give distance 50, so the
			// listener is at (10,50,10).
			float3 listenerPosition = playerLocation +
			                          new float3(0, math.distance(cameraLocation, playerLocation), 0);

			_manager.SetListenerPosition(listenerPosition, playerTransform.Forward);
			var destroyBuffer = DestroyCommandBuffer;

			Entities.WithoutBurst().
				ForEach((Entity taskEntity, in PlayActionAudioTask task) =>
				{
					_manager.PlayAudioSfxTask(task, 0.0f);
					destroyBuffer.AddComponent<DestroyEntityTag>(taskEntity);
				}).Run();

			// Ambient tasks map summer and winter days to a general location and the day number to
			// a time of day, then are tagged for destruction.
			Entities.WithoutBurst().ForEach((in AmbientParameterChangeAudioTask task) =>
			{
				switch (task.parameter)
				{
					case EnumsStorage.AmbientParameter.DaySummer:
						settings.data.audioSettings.curGeneralLocation = GravediggerParams.GeneralLocation.Summer;
						break;
					case EnumsStorage.AmbientParameter.DayWinter:
						settings.data.audioSettings.curGeneralLocation = GravediggerParams.GeneralLocation.Winter;
						break;
					case EnumsStorage.AmbientParameter.DayNumber:
						settings.data.audioSettings.timeOfDay = (GravediggerParams.TimeOfDay)task.intValue;
						break;
				}

				destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
			}).Run();
			
			bool alreadyPlayed = false;
			
			Entities.WithoutBurst().ForEach((in Unit2dVoiceAudioTask task) =>
			{
				if (soundCounter >= MAX_SAME_SOUND_COUNT)
					return;
				
				// Tasks without an emitter ObjectId are left alone, and the two 2D types are left
				// for the PotentialAudioSource passes below.
				if (task.emitterId == ObjectId.Null)
					return;
				
				
				var targetPos = float3.zero;
				var entity = Entity.Null;
				if (task.type is EnumsStorage.AudioTaskType.TwoDSpawn or EnumsStorage.AudioTaskType.TwoDVoiceHit)
				{
					return;
				}

				// A farm field or building emitter resolves to its entity before the reference
				// type is looked at; the switch below can then set it again.
				if (HasComponent<FarmField>(task.emitter))
				{
					entity = task.emitter;
				}

				if (HasComponent<BuildingBase>(task.emitter))
				{
					entity = task.emitter;
				}

				switch (task.referenceType)
				{
					case EnumsStorage.AudioReferenceEntityType.Building:
						 if (HasComponent<Barraks>(task.emitter))
						 {
							 entity = task.emitter;
						 }
						 else
						 {
							 // A building reference that is not barracks only yields a position
							 // looked up by ObjectId, with no entity.
							 TryGetPositionByObjectId(task.emitterId, out targetPos);
						 }
						break;
					case EnumsStorage.AudioReferenceEntityType.MissionEvent:
						if (HasComponent<InnerMissionEventObject>(task.emitterReference))
						{
							entity = task.emitter;
						}
						break;
					case EnumsStorage.AudioReferenceEntityType.Unit:
						if (HasComponent<Components.Unit>(task.emitterReference) ||
						    HasComponent<PotentialAudioSource>(task.emitterReference))
						{
							entity = task.emitter;
						}
						break;
					case EnumsStorage.AudioReferenceEntityType.Caravan:
						if (HasComponent<Caravan>(task.emitterReference) ||
						    HasComponent<EnemyCitizen>(task.emitterReference))
						{
							entity = task.emitter;
						}
						break;
					default:
						Debug.LogError("Not placed units or buidlings cant be reference type of sound");
						return;
				}

				// With no resolved entity the position comes from GetMissionEmitterPosition,
				// starting from any position found above; otherwise it is the entity's
				// Translation.
				if (entity == Entity.Null)
				{
					targetPos = GetMissionEmitterPosition(task.emitterId, targetPos);
				}
				else
				{
					if (entity != task.emitter)
					{
						Debug.LogError("Sound task entity " + entity.Index + " does not math emitter entity" + task.emitter.Index);
					}

					targetPos = GetComponent<Translation>(entity).Value;

				}
				
				// Horizontal direction from player to target; a target right at the player is
				// nudged by 0.0011 on x so normalize gets a non-zero vector.
				var pos2d = new float3(targetPos.x - playerLocation.x, 0, targetPos.z - playerLocation.z);
				if (math.distancesq(pos2d, float3.zero) <= 0.0001f)
					pos2d.x += 0.0011f;
				pos2d = math.normalize(pos2d);
				
				// The third argument is a point 5 units from the player toward the target, e.g. an
				// offset of (3,0,4) normalizes to (0.6,0,0.8) and gives player + (3,0,4).
				alreadyPlayed = _manager.PlaySound(targetPos, entity, playerLocation + new float3(pos2d.x * 5.0f, 0, pos2d.z*5.0f), task.type, 
					task.objectType , task.missionGroup, task.missionSubgroup);
				destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
			}).Run();
			
			// One slot per voice event type, indexed by the enum value cast to int.
			int[] priorities = new int[Enum.GetNames(typeof(EnumsStorage.Unit2dVoiceEventType)).Length];
			// First pass finds the highest priority per voice type among tasks whose source's
			// other entity has no PotentialAudioSource.
			Entities.WithoutBurst().
				ForEach((in Unit2dVoiceAudioTask task, in PotentialAudioSource source, in UnitBase unit) =>
				{
					if (HasComponent<PotentialAudioSource>(source.other))
					{
						return;
					}
					var type = (int)task.customVoiceType;
					priorities[type] = math.max(task.priority, priorities[type]);
				}).Run();
			
			soundCounter = 0;
			// Second pass plays only tasks that reach that highest priority, at most
			// MAX_SAME_SOUND_COUNT in all; only tasks that played are tagged, so the rest stay for
			// a later update.
			Entities.WithoutBurst().
				ForEach((in Unit2dVoiceAudioTask task, in PotentialAudioSource source, in UnitBase unit) =>
				{
					if (soundCounter >= MAX_SAME_SOUND_COUNT)
						return;
					if(HasComponent<PotentialAudioSource>(source.other))
					{
						return;
					}
					var type = (int)task.customVoiceType;
					if (task.priority < priorities[type])
					{
						return;
					}

					if (_manager.PlaySound(default, default,  default, task.customVoiceType,
						    task.objectType , EnumsStorage.MissionGroup.None, EnumsStorage.MissionSubGroup.None))
					{
						soundCounter++;
						// After a play the type's priority becomes -1, so every later task of that
						// type passes the priority check.
						priorities[type] = -1;
						destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
						
					}
				}).Run();

			// 3D unit voices share the same cap and, like the 2D pass, are destroyed only when
			// PlaySound reports a play.
			soundCounter = 0;
			Entities.WithoutBurst().
				ForEach((in Unit3dVoiceAudioTask task, in UnitBase unit, in Translation position) =>
				{
					if (soundCounter >= MAX_SAME_SOUND_COUNT)
						return;
					if (_manager.PlaySound(position.Value, default, playerLocation + new float3(0, 5, 0), task.customVoiceType,
						    task.objectType , EnumsStorage.MissionGroup.None, task.missionSubgroup ))
					{
						destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
						soundCounter++;						
					}
				}).Run();
			
			
			// Caravan and enemy citizen voices have no cap and their tasks are tagged whether or
			// not they played.
			Entities.WithoutBurst().
				ForEach((in Unit3dVoiceAudioTask task, in Caravan unit, in Translation position, in ObjectId id) =>
				{
					_manager.PlaySound(position.Value, default, playerLocation + new float3(0, 5, 0), task.customVoiceType,
						(EnumsStorage.MissionObjectType)(-1), EnumsStorage.MissionGroup.None, EnumsStorage.MissionSubGroup.City);
					destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
				}).Run();
			
						
			Entities.WithoutBurst().
				ForEach((in Unit3dVoiceAudioTask task, in EnemyCitizen unit, in Translation position) =>
				{
					_manager.PlaySound(position.Value, default, playerLocation + new float3(0, 5, 0), task.customVoiceType,
						(EnumsStorage.MissionObjectType)(-1), EnumsStorage.MissionGroup.None, EnumsStorage.MissionSubGroup.None);
					destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
				}).Run();
			
			Entities.WithoutBurst().
				ForEach(
					(in PlayNotificationAudioTask task) =>
					{
						_manager.PlaySound(default, default, playerLocation + new float3(0, 5, 0),
							task.customVoiceType, task.objectType, EnumsStorage.MissionGroup.None, EnumsStorage.MissionSubGroup.General);
						destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
					}).Run();

			// Crowd audio uses the counters filled by the previous update, since they are reset
			// and refilled further down; the centre is the mean x and z, e.g. two units at x 4 and
			// 6 give x 5.
			var massGroupUnitRange = settings.globalSettings.data.soundSettings.crowdSearchRadius;
			
			// prepare crowd audio
			_manager.PlayMassGroupAudio(settings.globalSettings.data.soundSettings.crowdBigValue, _counter.Count, new float3(_centerOfMassX.Count, 0, _centerOfMassY.Count) / _counter.Count);
			
			Entities.WithoutBurst().
				ForEach((in Airship airship) =>
				{
					// Airships whose engine emitter lacks an AirshipAudioEmitter are logged and
					// skipped.
					if (!EntityManager.HasComponent<AirshipAudioEmitter>(airship.enginesEmitter))
					{
						Debug.Log("No ASE on " + airship.enginesEmitter+" but should be for airship " + airship.dataCache.ni.definition.spawnerData.presenceData.uniqueName);
						return;
					}
					
					var ase = GetComponent<AirshipAudioEmitter>(airship.enginesEmitter);
					// The airship effect is started only while the emitter has no current sound,
					// and the updated emitter is written back afterwards.
					if (ase.currentSound != EnumsStorage.AirshipEvent.Undefined)
						return;

					ase.currentSound = EnumsStorage.AirshipEvent.Undefined;
					_manager.PlayAirshipVfx(airship, ref ase);
					SetComponent(airship.enginesEmitter, ase);
					
				}).Run();
			
			Entities.WithoutBurst().
				ForEach(
					(in SetDeathRayAudioEventTask task, in DeathRay deathRay) =>
					{
						_manager.PlayDeathRayAudio(task, deathRay);
						destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
					}).Run();
			
			Entities.WithoutBurst().
				ForEach(
					(in SetAirShipAudioEventTask task) =>
					{
						_manager.PlayAirshipAudio(task);
						destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
					}).Run();
			
			
			bool playedClick = false;
			Entities.WithoutBurst().
				ForEach(
					(in OneShotEventTask task) =>
					{
						// Clicks are ignored while a time control command singleton exists; a
						// handled click resets the click count to 1 for the clicked event.
						if (HasSingleton<Components.Commands.TimeControlCommand>())
							return;

						_previousClickedUnitEvent = task.self;
						_unitClicksCount = 1;

						destroyBuffer.AddComponent<DestroyEntityTag>(task.self);
					}).Run();
			
			// While the game runs unpaused and no time control command is pending, look speeds and
			// cooldown overdrive speeds are set back to 1 in parallel jobs.
			if (GameState.CommonState.timeSpeed != EnumsStorage.TimeSpeed.Pause && !HasSingleton<Components.Commands.TimeControlCommand>())
			{
				Entities.WithoutBurst().ForEach((ref Com_LookSpeed speed) => { speed.value = 1; }).ScheduleParallel();
				Entities.WithoutBurst().ForEach((ref CooldownOverdrive overdrive) => { overdrive.speed = 1; })
					.ScheduleParallel();
			}
			
			soundCounter = 0;
			Entities.WithoutBurst().
				ForEach(
					(ref Horse horse, in Translation translation) =>
					{
						float3 pos = new float3(translation.Value.x, translation.Value.y, translation.Value.z);
						// Horse movement sounds play only within 35 units of the player and for at
						// most 15 horses per update.
						if (math.distance(pos, playerLocation) > 35 || soundCounter >=  15)
						{
							return;
						}
						
						soundCounter++;
						_manager.PlayHorseMovingAudio(pos);
					}).Run();
			
				// Counters are cleared before the parallel job writes to them through their
				// parallel writers.
				_agressionCounter.Count = 0;
                _counter.Count = 0;
                _centerOfMassX.Count = 0;
                _centerOfMassY.Count = 0;
				var agressionCounterParallel = _agressionCounter.AsParallelWriter();
                var counterParallel = _counter.AsParallelWriter();
                var centerOfMassXParallel = _centerOfMassX.AsParallelWriter();
                var centerOfMassYParallel = _centerOfMassY.AsParallelWriter();
				Entities.WithoutBurst().
					ForEach(
						(ref Unit.Test _, in Translation translation, in UnitLie lie ) =>
						{
							// A unit counts toward the crowd only within crowdSearchRadius of the
							// player and while its master entity is not Dead.
							if (math.distance(translation.Value, playerLocation) > massGroupUnitRange)
							{
								return;
							}
							
							if (HasComponent<Dead>(lie.masterEntity))
							{
								return;
							}

                            counterParallel.Increment();
                            agressionCounterParallel.Increment();
                            centerOfMassXParallel.AddOrSubstract(translation.Value.x);
                            centerOfMassYParallel.AddOrSubstract(translation.Value.z);
					    }).ScheduleParallel();

			// 3D emitters are paused or resumed only when the time speed differs from the previous
			// update's value, which is stored just after.
			if (GameState.CommonState.timeSpeed != _previousTimeSpeed)
			{
				_manager.SetAll3dEmitterPause(GameState.CommonState.timeSpeed == EnumsStorage.TimeSpeed.Pause);
			}

			_previousTimeSpeed = GameState.CommonState.timeSpeed;
		}
	}
}
