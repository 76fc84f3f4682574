/*
 * Nested batch jobs of AudioBridge that turn ECS component state into audio calls on the bridge's
 * _manager and into component changes recorded through the bridge's command buffers. Each job's
 * Execute fetches per-chunk arrays from its handles and calls OriginalLambdaBody once per entity,
 * in index order. Building loops are started with Set3dEventEmitter and marked by adding
 * PlayingAudioSource. Other jobs move those emitters, or stop them with RemoveMapEventEmitter and
 * drop the marker. One-shot voice and notification requests are consumed by removing the task
 * component or destroying the entity that carries it.
 */
using Audio;
using Bridges;
using Components;
using Components.RawComponents;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Systems
{
	public partial class AudioBridge : SystemBaseSimulation
	{
		/// <summary>
		/// Plays a 3D voice line for each entity that carries Unit3dVoiceAudioTask together with
		/// EnemyCitizen and Translation. Every such entity uses the same fixed event path, and only
		/// task.type varies what is passed to PlayUnit3dAudio.
		/// </summary>
		private struct AudioBridge_LambdaJob_7_Job : IJobEntityBatch
		{
			/// <summary>
			/// Owning system, through which every job reaches _manager and the ChangeCommandBuffer
			/// or DestroyCommandBuffer; all jobs below hold it the same way.
			/// </summary>
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Components.RawComponents.Unit3dVoiceAudioTask> __taskTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Components.EnemyCitizen> __enemyCitizenTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			/// <summary>
			/// The enemyCitizen argument is not read here; the sound is placed at the entity's
			/// translation, converted to a Vector3 by an explicit cast.
			/// </summary>
			private void OriginalLambdaBody(Entity e, in Components.RawComponents.Unit3dVoiceAudioTask task, in Components.EnemyCitizen enemyCitizen, in Unity.Transforms.Translation translation)
			{
				// Dropping the task makes the request one-shot, so the same task does not replay
				// the voice line on later runs.
				this.__this.ChangeCommandBuffer.RemoveComponent<Unit3dVoiceAudioTask>(e);
				this.__this._manager.PlayUnit3dAudio("event:/Voice_over/3D/giant_deer_die", task.type, (Vector3) translation.Value);
			}

			/// <summary>
			/// The four arrays are parallel: the same index is the same entity in this chunk. The
			/// loop runs chunk.Count times, and an empty chunk does nothing.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray1 = chunk.GetNativeArray(this.__eTypeHandle);
				NativeArray<Components.RawComponents.Unit3dVoiceAudioTask> nativeArray2 = chunk.GetNativeArray<Components.RawComponents.Unit3dVoiceAudioTask>(this.__taskTypeHandle);
				NativeArray<Components.EnemyCitizen> nativeArray3 = chunk.GetNativeArray<Components.EnemyCitizen>(this.__enemyCitizenTypeHandle);
				NativeArray<Unity.Transforms.Translation> nativeArray4 = chunk.GetNativeArray<Unity.Transforms.Translation>(this.__translationTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
					this.OriginalLambdaBody(nativeArray1[index], nativeArray2[index], nativeArray3[index], nativeArray4[index]);
			}
		}

		/// <summary>
		/// Chooses a looping ambience event for each building from the components it has, then
		/// starts or stops that entity's emitter to match.
		/// </summary>
		private struct AudioBridge_LambdaJob_8_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<PotentialAudioSource> __sourceTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<BuildingBase> __buildingTypeHandle;
			/// <summary>
			/// Each lookup below is tested with HasComponent in the order of the if chain in
			/// OriginalLambdaBody; only the first match sets the event name.
			/// </summary>
			[ReadOnly]
			public ComponentDataFromEntity<Components.Barraks> __Components_Barraks_FromEntity;
			/// <summary>
			/// The level appended to several event names is read through this lookup and its
			/// value.Value blob reference, not through the building argument.
			/// </summary>
			[ReadOnly]
			public ComponentDataFromEntity<BuildingBase> __Components_BuildingBase_FromEntity;
			/// <summary>
			/// ObjectId is used three ways: it overrides the barracks name, gates the shipyard name
			/// for mission objects, and picks names for entities with none of the typed components.
			/// </summary>
			[ReadOnly]
			public ComponentDataFromEntity<Components.RawComponents.ObjectId> __Components_RawComponents_ObjectId_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.TownHall> __Components_TownHall_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.House> __Components_House_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.BuilderHouse> __Components_BuilderHouse_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.ResearchProducerData> __Components_ResearchProducerData_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.EngineerGuild> __Components_EngineerGuild_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Farm> __Components_Farm_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.FisherHouse> __Components_FisherHouse_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Fountain> __Components_Fountain_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.HospitalBase> __Components_HospitalBase_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.IronMine> __Components_IronMine_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.SawmillHouse> __Components_SawmillHouse_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Market> __Components_Market_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.StoneMine> __Components_StoneMine_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Tavern> __Components_Tavern_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Woodcutter> __Components_Woodcutter_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.BerryPickerHouse> __Components_BerryPickerHouse_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Workshop> __Components_Workshop_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.CorpseStorage> __Components_CorpseStorage_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.GravediggerHouse> __Components_GravediggerHouse_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.Stables> __Components_Stables_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.InnerMissionEventObject> __Components_InnerMissionEventObject_FromEntity;
			/// <summary>
			/// Read only in the empty-name branch, so the marker is removed only from entities that
			/// actually have it.
			/// </summary>
			[ReadOnly]
			public ComponentDataFromEntity<Components.RawComponents.PlayingAudioSource> __Components_RawComponents_PlayingAudioSource_FromEntity;

			private void OriginalLambdaBody(
			  Entity e,
			  in PotentialAudioSource source,
			  in Unity.Transforms.Translation translation,
			  in BuildingBase building)
			{
				// An empty name at the end means no loop applies, and that sends control to the
				// removal branch.
				string eventName = "";
				// Shared prefix that every loop event name in this method is appended to.
				string str1 = "event:/SFX/Buildings/Loop_building/";
				// First match wins. An entity with both Barraks and House gets the barracks loop,
				// because the House test is never reached.
				if (this.__Components_Barraks_FromEntity.HasComponent(e))
				{
				  // Level is appended as decimal text; a barracks at level 2 gives the prefix
				  // followed by "barraks_loop_2".
				  eventName = str1 + "barraks_loop_" + this.__Components_BuildingBase_FromEntity[e].value.Value.level.ToString();
				  // Without an ObjectId component, the level-based barracks name stands.
				  if (this.__Components_RawComponents_ObjectId_FromEntity.HasComponent(e))
				  {
					int objectId = this.__Components_RawComponents_ObjectId_FromEntity[e].value;
					// The first group of three ids selects native_barrack_loop and the second
					// group selects shanhar_house_loop. Any other id keeps the level-based name
					// set just above.
					if (objectId == 1722068924 || objectId == 1888641249 || objectId == 1621870837)
					  eventName = str1 + "native_barrack_loop";
					else if (objectId == 2013294239 || objectId == 1758500749 || objectId == 926505642)
					  eventName = str1 + "shanhar_house_loop";
				  }
				}
				else if (this.__Components_TownHall_FromEntity.HasComponent(e))
				  eventName = str1 + "townhall_loop_" + this.__Components_BuildingBase_FromEntity[e].value.Value.level.ToString();
				else if (this.__Components_House_FromEntity.HasComponent(e))
				  eventName = str1 + "house_loop_" + this.__Components_BuildingBase_FromEntity[e].value.Value.level.ToString();
				else if (this.__Components_BuilderHouse_FromEntity.HasComponent(e))
				  eventName = str1 + "builders_loop";
				else if (this.__Components_ResearchProducerData_FromEntity.HasComponent(e))
				  eventName = str1 + "univer_loop";
				else if (this.__Components_EngineerGuild_FromEntity.HasComponent(e))
				  eventName = str1 + "engineer_loop_" + this.__Components_BuildingBase_FromEntity[e].value.Value.level.ToString();
				else if (this.__Components_Farm_FromEntity.HasComponent(e))
				  eventName = str1 + "farm_loop_" + this.__Components_BuildingBase_FromEntity[e].value.Value.level.ToString();
				else if (this.__Components_FisherHouse_FromEntity.HasComponent(e))
				  eventName = str1 + "fisher_loop";
				else if (this.__Components_Fountain_FromEntity.HasComponent(e))
				  eventName = str1 + "fountain_loop";
				else if (this.__Components_HospitalBase_FromEntity.HasComponent(e))
				{
				  // The chain continues in the else block below with the same first-match rule.
				  eventName = str1 + "hospital_loop";
				}
				else
				{
				  // The lumbermill level is clamped to 0..2 before it is appended, so level 5
				  // gives "lumbermill_loop_2" and a negative level gives "lumbermill_loop_0"; the
				  // other level-based names are not clamped.
				  if (this.__Components_IronMine_FromEntity.HasComponent(e))
					eventName = str1 + "iron_mine_loop";
				  else if (this.__Components_SawmillHouse_FromEntity.HasComponent(e))
					eventName = str1 + "lumbermill_loop_" + Mathf.Clamp(this.__Components_BuildingBase_FromEntity[e].value.Value.level, 0, 2).ToString();
				  else if (this.__Components_Market_FromEntity.HasComponent(e))
					eventName = str1 + "market_loop";
				  else if (this.__Components_StoneMine_FromEntity.HasComponent(e))
					eventName = str1 + "Stone_mine_loop";
				  else if (this.__Components_Tavern_FromEntity.HasComponent(e))
					eventName = str1 + "tavern_loop";
				  else if (this.__Components_Woodcutter_FromEntity.HasComponent(e))
					eventName = str1 + "wood_cutter_loop";
				  else if (this.__Components_BerryPickerHouse_FromEntity.HasComponent(e))
					eventName = str1 + "berrypicker_loop";
				  else if (this.__Components_Workshop_FromEntity.HasComponent(e))
					eventName = str1 + "workshop_loop";
				  else if (this.__Components_CorpseStorage_FromEntity.HasComponent(e))
					eventName = str1 + "cemetry_loop";
				  else if (this.__Components_GravediggerHouse_FromEntity.HasComponent(e))
					eventName = str1 + "undertaker_loop";
				  else if (this.__Components_Stables_FromEntity.HasComponent(e))
					eventName = str1 + "stables_loop";
				  else if (this.__Components_InnerMissionEventObject_FromEntity.HasComponent(e))
				  {
					// A mission event object gets shipyard_loop only when it has ObjectId 1023.
					// Otherwise its name stays empty, and the ObjectId branch below is not tried
					// for it, because it is an else-if.
					if (this.__Components_RawComponents_ObjectId_FromEntity.HasComponent(e) && this.__Components_RawComponents_ObjectId_FromEntity[e].value == 1023)
					  eventName = str1 + "shipyard_loop";
				  }
				  else if (this.__Components_RawComponents_ObjectId_FromEntity.HasComponent(e))
				  {
					// Ids 1020, 1021 and 1022 give the in-construction shipyard loop.
					if (this.__Components_RawComponents_ObjectId_FromEntity[e].value == 1020 || this.__Components_RawComponents_ObjectId_FromEntity[e].value == 1021 || this.__Components_RawComponents_ObjectId_FromEntity[e].value == 1022)
					  eventName = str1 + "shipyard_inbuild_loop";
					// This is a separate if, not an else-if, but an id cannot equal both sets, so
					// at most one of the two names is assigned.
					if (this.__Components_RawComponents_ObjectId_FromEntity[e].value == 201019463)
					  eventName = str1 + "native_storage_loop";
				  }
				}
				// A chosen name starts a 3D emitter at the entity's position with the final
				// argument true and adds the PlayingAudioSource marker. No name removes the map
				// emitter for the entity.
				if (!string.IsNullOrEmpty(eventName))
				{
				  this.__this._manager.Set3dEventEmitter((Vector3) translation.Value, e, eventName, true);
				  this.__this.ChangeCommandBuffer.AddComponent<Components.RawComponents.PlayingAudioSource>(e);
				}
				else
				{
				  // RemoveMapEventEmitter is called for every unnamed entity, while marker removal
				  // is guarded by the HasComponent check below.
				  this.__this._manager.RemoveMapEventEmitter(e);
				  if (!this.__Components_RawComponents_PlayingAudioSource_FromEntity.HasComponent(e))
					return;
				  this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.PlayingAudioSource>(e);
				}
			}

			/// <summary>
			/// Same per-chunk pattern as the other jobs. Source and building are fetched and
			/// passed, but the body's choice depends only on the lookups and the translation.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray1 = chunk.GetNativeArray(this.__eTypeHandle);
				NativeArray<PotentialAudioSource> nativeArray2 = chunk.GetNativeArray<PotentialAudioSource>(this.__sourceTypeHandle);
				NativeArray<Unity.Transforms.Translation> nativeArray3 = chunk.GetNativeArray<Unity.Transforms.Translation>(this.__translationTypeHandle);
				NativeArray<BuildingBase> nativeArray4 = chunk.GetNativeArray<BuildingBase>(this.__buildingTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
					this.OriginalLambdaBody(nativeArray1[index], nativeArray2[index], nativeArray3[index], nativeArray4[index]);
			}
		}

		/// <summary>
		/// Handles buildings leaving the construction-sound state. It calls Set3dEventEmitter with
		/// build_process, removes both the PlayingAudioSource and BuildingInConstructionSource
		/// markers, and then calls RemoveMapEventEmitter for the same entity.
		/// </summary>
		private struct AudioBridge_LambdaJob_9_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<PotentialAudioSource> __sourceTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<BuildingBase> __buildingTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in PotentialAudioSource source,
			  in Unity.Transforms.Translation translation,
			  in BuildingBase building)
			{
				this.__this._manager.Set3dEventEmitter((Vector3) translation.Value, e, "event:/SFX/Buildings/build_process", true);
				// These two removals undo exactly the two markers that the job below adds.
				this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.PlayingAudioSource>(e);
				this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.BuildingInConstructionSource>(e);
				this.__this._manager.RemoveMapEventEmitter(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray1 = chunk.GetNativeArray(this.__eTypeHandle);
				NativeArray<PotentialAudioSource> nativeArray2 = chunk.GetNativeArray<PotentialAudioSource>(this.__sourceTypeHandle);
				NativeArray<Unity.Transforms.Translation> nativeArray3 = chunk.GetNativeArray<Unity.Transforms.Translation>(this.__translationTypeHandle);
				NativeArray<BuildingBase> nativeArray4 = chunk.GetNativeArray<BuildingBase>(this.__buildingTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
					this.OriginalLambdaBody(nativeArray1[index], nativeArray2[index], nativeArray3[index], nativeArray4[index]);
			}
		}

		/// <summary>
		/// Starts the looping build_process event at each building's position. It tags the entity
		/// with both PlayingAudioSource and BuildingInConstructionSource, which the job above later
		/// removes.
		/// </summary>
		private struct AudioBridge_LambdaJob_10_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<PotentialAudioSource> __sourceTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<BuildingBase> __buildingTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in PotentialAudioSource source,
			  in Unity.Transforms.Translation translation,
			  in BuildingBase building)
			{
				this.__this._manager.Set3dEventEmitter((Vector3) translation.Value, e, "event:/SFX/Buildings/build_process", true);
				// With PlayingAudioSource added, the entity becomes eligible for the
				// position-following and stop jobs that match on that marker.
				this.__this.ChangeCommandBuffer.AddComponent<Components.RawComponents.PlayingAudioSource>(e);
				this.__this.ChangeCommandBuffer.AddComponent<Components.RawComponents.BuildingInConstructionSource>(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray1 = chunk.GetNativeArray(this.__eTypeHandle);
				NativeArray<PotentialAudioSource> nativeArray2 = chunk.GetNativeArray<PotentialAudioSource>(this.__sourceTypeHandle);
				NativeArray<Unity.Transforms.Translation> nativeArray3 = chunk.GetNativeArray<Unity.Transforms.Translation>(this.__translationTypeHandle);
				NativeArray<BuildingBase> nativeArray4 = chunk.GetNativeArray<BuildingBase>(this.__buildingTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
					this.OriginalLambdaBody(nativeArray1[index], nativeArray2[index], nativeArray3[index], nativeArray4[index]);
			}
		}

		/// <summary>
		/// Keeps each playing emitter at its entity's current translation by pushing the position
		/// to _manager on every run.
		/// </summary>
		private struct AudioBridge_LambdaJob_11_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in Components.RawComponents.PlayingAudioSource source,
			  in Unity.Transforms.Translation translation)
			{
				// This only moves an existing emitter keyed by the entity; it does not create one.
				this.__this._manager.Set3dEventEmitterPosition(e, (Vector3) translation.Value);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray = chunk.GetNativeArray(this.__eTypeHandle);
				NativeArray<Unity.Transforms.Translation> nativeArray2 = chunk.GetNativeArray<Unity.Transforms.Translation>(this.__translationTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
				{
					// The job holds no handle for PlayingAudioSource, and the body does not read
					// it, so a default-constructed value is passed in.
					Components.RawComponents.PlayingAudioSource playingAudioSource = new Components.RawComponents.PlayingAudioSource();
					this.OriginalLambdaBody(nativeArray[index], playingAudioSource, nativeArray2[index]);
				}
			}
		}

		/// <summary>
		/// Stops the emitter and removes the PlayingAudioSource marker for every matched entity,
		/// with no condition.
		/// </summary>
		private struct AudioBridge_LambdaJob_12_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in Components.RawComponents.PlayingAudioSource source)
			{
				this.__this._manager.RemoveMapEventEmitter(e);
				this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.PlayingAudioSource>(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray = chunk.GetNativeArray(this.__eTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
				{
					// Default value passed for the same reason as in the position job: the
					// marker's contents are never read.
					Components.RawComponents.PlayingAudioSource playingAudioSource = new Components.RawComponents.PlayingAudioSource();
					this.OriginalLambdaBody(nativeArray[index], playingAudioSource);
				}
			}
		}

		/// <summary>
		/// Stops playing sources unless the entity has DeathRayTrace and its
		/// DelayedDestroy.timeLeft is at least 1.
		/// </summary>
		private struct AudioBridge_LambdaJob_13_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentDataFromEntity<Components.RawComponents.DeathRayTrace> __Components_RawComponents_DeathRayTrace_FromEntity;
			[ReadOnly]
			public ComponentDataFromEntity<Components.RawComponents.DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;

			private void OriginalLambdaBody(
			  Entity e,
			  in Components.RawComponents.PlayingAudioSource source)
			{
				// With no DeathRayTrace, the || short-circuits and DelayedDestroy is never read.
				// With DeathRayTrace, a timeLeft of 0.5 stops the sound, while 2.0 leaves it
				// playing until a later run in which timeLeft drops below 1.
				if (!this.__Components_RawComponents_DeathRayTrace_FromEntity.HasComponent(e) || this.__Components_RawComponents_DelayedDestroy_FromEntity[e].timeLeft < 1f)
				{
					this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.PlayingAudioSource>(e);
					this.__this._manager.RemoveMapEventEmitter(e);
				}
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray = chunk.GetNativeArray(this.__eTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
				{
					Components.RawComponents.PlayingAudioSource playingAudioSource = new Components.RawComponents.PlayingAudioSource();
					this.OriginalLambdaBody(nativeArray[index], playingAudioSource);
				}
			}
		}

		/// <summary>
		/// Handles an explicit clear request on a playing entity: it stops the emitter, consumes
		/// the ClearPlayingAudioSourceTask and drops the PlayingAudioSource marker together.
		/// </summary>
		private struct AudioBridge_LambdaJob_14_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in Components.RawComponents.PlayingAudioSource source,
			  in ClearPlayingAudioSourceTask task)
			{
				this.__this._manager.RemoveMapEventEmitter(e);
				this.__this.ChangeCommandBuffer.RemoveComponent<ClearPlayingAudioSourceTask>(e);
				this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.PlayingAudioSource>(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray = chunk.GetNativeArray(this.__eTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
				{
					Components.RawComponents.PlayingAudioSource playingAudioSource = new Components.RawComponents.PlayingAudioSource();
					// Neither component's contents are read, so both arguments are
					// default-constructed rather than fetched from the chunk.
					ClearPlayingAudioSourceTask playingAudioSourceTask = new ClearPlayingAudioSourceTask();
					this.OriginalLambdaBody(nativeArray[index], playingAudioSource, playingAudioSourceTask);
				}
			}
		}

		/// <summary>
		/// Handles ClearPlayingAudioSourceTask by stopping the map emitter and consuming the task.
		/// Unlike the job above, it leaves PlayingAudioSource untouched.
		/// </summary>
		private struct AudioBridge_LambdaJob_15_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in ClearPlayingAudioSourceTask task)
			{
				this.__this._manager.RemoveMapEventEmitter(e);
				// Removing the task keeps the clear from being handled again on later runs.
				this.__this.ChangeCommandBuffer.RemoveComponent<ClearPlayingAudioSourceTask>(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray = chunk.GetNativeArray(this.__eTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
				{
					ClearPlayingAudioSourceTask playingAudioSourceTask = new ClearPlayingAudioSourceTask();
					this.OriginalLambdaBody(nativeArray[index], playingAudioSourceTask);
				}
			}
		}

		/// <summary>
		/// Same effect as the unconditional stop job above: the emitter is removed and the
		/// PlayingAudioSource marker is dropped for each matched entity.
		/// </summary>
		private struct AudioBridge_LambdaJob_16_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;

			private void OriginalLambdaBody(
			  Entity e,
			  in Components.RawComponents.PlayingAudioSource source)
			{
				this.__this._manager.RemoveMapEventEmitter(e);
				this.__this.ChangeCommandBuffer.RemoveComponent<Components.RawComponents.PlayingAudioSource>(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray = chunk.GetNativeArray(this.__eTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
				{
					Components.RawComponents.PlayingAudioSource playingAudioSource = new Components.RawComponents.PlayingAudioSource();
					this.OriginalLambdaBody(nativeArray[index], playingAudioSource);
				}
			}
		}

		/// <summary>
		/// Plays a notification sound for each PlayNotificationAudioTask through the static
		/// AudioManager rather than the bridge's _manager, then destroys the entity that carried
		/// the request.
		/// </summary>
		private struct AudioBridge_LambdaJob_17_Job : IJobEntityBatch
		{
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<PlayNotificationAudioTask> __taskTypeHandle;

			private void OriginalLambdaBody(Entity e, in PlayNotificationAudioTask task)
			{
				// The call is a try; the entity is destroyed on the next line either way, so a
				// notification that does not play is not retried.
				AudioManager.TryPlayNotification(task.audioEventTypeType);
				// Destroying the whole entity, rather than removing the task, also discards any
				// other components on it.
				this.__this.DestroyCommandBuffer.DestroyEntity(e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex)
			{
				NativeArray<Entity> nativeArray1 = chunk.GetNativeArray(this.__eTypeHandle);
				NativeArray<PlayNotificationAudioTask> nativeArray2 = chunk.GetNativeArray<PlayNotificationAudioTask>(this.__taskTypeHandle);
				int count = chunk.Count;
				for (int index = 0; index != count; ++index)
					this.OriginalLambdaBody(nativeArray1[index], nativeArray2[index]);
			}
		}

		private partial struct AudioBridge_LambdaJob_18_Job : IJobEntityBatch
		{
			/// <summary>
			/// Holds the same owner reference as the other jobs, plus entity, Airship and
			/// Translation handles.
			/// </summary>
			public AudioBridge __this;
			[ReadOnly]
			public EntityTypeHandle __eTypeHandle;
			/// <summary>
			/// Like every handle in these jobs, the Airship and Translation handles are marked
			/// read-only.
			/// </summary>
			[ReadOnly]
			public ComponentTypeHandle<Components.Airship> __airshipTypeHandle;
			[ReadOnly]
			public ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
		}
	}
}
