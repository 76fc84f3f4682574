/*
 * Holds the per-chunk job structs that InnerMissionEventSystem runs to check mission conditions
 * each update. Each job walks the entities of a chunk and passes each entity's components to its
 * OriginalLambdaBody method. The body either writes results into the job's own public fields
 * (positions, range flags, counters) or acts through the owning system via __this, showing UI
 * messages, calling TriggerToBuffer and reading EventSettings and _triggerredValues. Structural
 * changes never happen in place: they are recorded into entity command buffers and only take
 * effect when those buffers play back. Flags such as caravanInRange and inLabirint work as
 * latches, so the result depends on the value the field holds when the job starts.
 */
using Components;
using Components.RawComponents;
using Components.Structs;
using System;
using System.Linq;
using UI.New;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Services.Analytics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Systems.MissionEventsSystems
{
	public partial class InnerMissionEventSystem : SystemBaseSimulation
	{
		/// <summary>
		/// Finds every entity within radius of center and replaces it with a short-lived prefab
		/// copy. Each hit is queued to sink and be destroyed, and the copy is spawned in its place
		/// through the parallel command buffer.
		/// </summary>
		[Unity.Burst.NoAlias]
		[Unity.Burst.BurstCompile]
		internal struct InnerMissionEventSystem_LambdaJob_11_Job : Unity.Entities.IJobEntityBatchWithIndex
		{
			/// <summary>
			/// Parallel command buffer; every command is keyed by entityInQueryIndex so playback
			/// order stays deterministic however the chunks are split across threads.
			/// </summary>
			public Unity.Entities.EntityCommandBuffer.ParallelWriter buffer;

			/// <summary>
			/// Entity spawned once for each hit. It must already carry Translation and Rotation,
			/// because SetComponent on the new instance fails at playback if the component is
			/// absent.
			/// </summary>
			public Unity.Entities.Entity prefab;

			/// <summary>
			/// Time value stamped into ShaderStartTime on each spawned copy, so its shader effect
			/// can measure time from the moment of replacement.
			/// </summary>
			public float elapsedTime;

			/// <summary>
			/// Sphere centre for the hit test; the distance is full 3D, so height is included,
			/// unlike the xz tests in the other jobs.
			/// </summary>
			public Unity.Mathematics.float3 center;

			public float radius;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Rotation> __rotationTypeHandle;

			/// <summary>
			/// Tests one entity against the sphere and, on a hit, queues both the removal of that
			/// entity and the spawn of its replacement.
			/// </summary>
			[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			private void OriginalLambdaBody(Unity.Entities.Entity e, int entityInQueryIndex, [Unity.Burst.NoAlias] in Unity.Transforms.Translation translation, [Unity.Burst.NoAlias] in Unity.Transforms.Rotation rotation)
			{
				// The test is inclusive: with center (0,0,0) and radius 5, an entity at (3,0,4) is
				// exactly 5 away and still counts as a hit.
				if ((radius >= Unity.Mathematics.math.distance(translation.Value, center)))
				{
					// The hit entity is not destroyed at once: it gets 0.3 s of DelayedDestroy
					// with an underground move velocity of 2, so it sinks briefly before removal.
					buffer.AddComponent(entityInQueryIndex, e, new Components.RawComponents.DelayedDestroy
					{ 
						timeLeft = (0.3f), 
						undergroundMoveVelocity = (2f) 
					});
					// Instantiate returns a deferred entity; the commands below that target e2
					// resolve to the real instance only when the buffer plays back.
					Unity.Entities.Entity e2 = buffer.Instantiate(entityInQueryIndex,prefab);
					// Uses the same elapsedTime for every copy spawned by one run of the job.
					buffer.AddComponent(entityInQueryIndex, e2, new Components.RawComponents.ShaderStartTime(elapsedTime));
					// Copies the hit entity's pose so the replacement appears exactly where the
					// removed entity stood, facing the same way.
					buffer.SetComponent(entityInQueryIndex, e2,              translation);
					buffer.SetComponent(entityInQueryIndex, e2,              rotation);
					// The replacement lives for 3 s, ten times longer than the 0.3 s given to the
					// entity it replaces.
					buffer.AddComponent(entityInQueryIndex, e2, new Components.RawComponents.DelayedDestroy
					{ 
						timeLeft = (3f)
					});
				}
			}

			/// <summary>
			/// Resolves the chunk's entity, Translation and Rotation arrays to raw pointers once,
			/// then calls the body for each entity in the chunk.
			/// </summary>
			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				// Each pointer comes from a handle marked ReadOnly, so the body receives the
				// components as in parameters and cannot write them back.
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				global::System.IntPtr intPtr3 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Rotation>(chunk, __rotationTypeHandle);
				// i holds chunk.Count and num runs from 0 to i - 1; an empty chunk skips the loop
				// entirely.
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					// Offsets the chunk-local index by the chunk's first query index, giving each
					// entity a query-wide index (a chunk starting at 128 gives 128, 129, …) that
					// serves as the command buffer sort key.
					int entityInQueryIndex = indexOfFirstEntityInQuery + num;
					// The entity is passed as a copy and the components by reference into the
					// chunk memory, so no per-entity component copy is made.
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num), entityInQueryIndex, Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num), Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Rotation>(intPtr3, num));
				}
			}
		}

		/// <summary>
		/// Tracks the caravan's position and latches caravanInRange once it comes close enough to
		/// the mission 6b target on the ground plane.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_12_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			/// <summary>
			/// Latch. Once true it stays true for this instance, and the range test is skipped for
			/// every later entity.
			/// </summary>
			public bool caravanInRange;

			/// <summary>
			/// Ends up holding the Translation of the last entity processed, because it is
			/// overwritten for every entity.
			/// </summary>
			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				// Written before the latch check, so the position keeps updating even after the
				// caravan is in range.
				position = translation.Value;
				if ((caravanInRange))
				{
					return;
				}
				Unity.Mathematics.float3 value = (translation.Value);
				// Compares only x and z against a 2D target, ignoring height. A caravan at (3, 10,
				// 4) with target (0, 0) is 5 away, which counts when the trigger distance is 6.
				// The test is strict, so a distance exactly equal to the trigger distance does not
				// count.
				if ((Unity.Mathematics.math.distance(value.xz, (__this.EventSettings.mission6bCaravanTargetPosition)) < (__this.EventSettings.mission6bTriggerCaravanDistance)))
				{
					caravanInRange = (true);
				}
			}

			/// <summary>
			/// Same chunk walk as the other jobs: resolve the entity and Translation pointers once,
			/// then call the body for each entity in the chunk.
			/// </summary>
			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Shows the mission 6a labyrinth message once, the first time a matching unit comes within
		/// the message distance on the xz plane, and records trigger value 2.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_13_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			/// <summary>
			/// Latch. Once set, every later entity returns at once, so the message and the trigger
			/// fire at most once while the flag stays true.
			/// </summary>
			public bool inLabirint;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.RawComponents.ObjectId> __idTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.UnitBase> __unitBaseTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Components.RawComponents.ObjectId id,            in Components.UnitBase unitBase,            in Unity.Transforms.Translation translation)
			{
				// The ObjectId and UnitBase parameters are not read by the body; only the position
				// decides.
				if ((inLabirint))
				{
					return;
				}
				Unity.Mathematics.float3 value = (translation.Value);
				// Early exit when the unit is strictly farther than the message distance, so a
				// unit exactly at that distance still fires the message.
				if (Unity.Mathematics.math.distance(value.xz, (__this.EventSettings.mission6aLabirintMessagePosition)) > (__this.EventSettings.mission6aLabirintMessageDistance))
				{
					return;
				}
				inLabirint = (true);
				// The flag is set first, so any later entity in the same pass returns before
				// reaching the message and trigger.
				UIViewManager.ShowCharacterMessage(__this.EventSettings.mission6aLabirintMessage);
				__this.TriggerToBuffer(2);
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.RawComponents.ObjectId>(chunk, __idTypeHandle);
				global::System.IntPtr intPtr3 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.UnitBase>(chunk, __unitBaseTypeHandle);
				global::System.IntPtr intPtr4 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.RawComponents.ObjectId>(intPtr2, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.UnitBase>(intPtr3, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr4, num));
				}
			}
		}

		/// <summary>
		/// Same caravan tracking as the mission 6b job but against the mission 6a target. It also
		/// starts the final wave when the caravan arrives and trigger value 0 is not yet recorded.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_14_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			public bool caravanInRange;

			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				// Updated before the latch check, so position always reflects the last entity
				// processed.
				position = translation.Value;
				// When the latch is already set on entry, the body returns here, before the
				// final-wave check. The final wave can therefore start only in the pass where the
				// flag turns from false to true.
				if ((caravanInRange))
				{
					return;
				}
				Unity.Mathematics.float3 value = (translation.Value);
				// Strict xz distance test against the mission 6a target and trigger distance, with
				// height ignored.
				if ((Unity.Mathematics.math.distance(value.xz, (__this.EventSettings.mission6aCaravanTargetPosition)) < (__this.EventSettings.mission6aTriggerCaravanDistance)))
				{
					caravanInRange = (true);
				}
				// caravanInRange is necessarily true here only if it was set just above.
				// TriggerFinalWaveWithWavesOverride also requires that _triggerredValues does not
				// yet contain 0.
				if ((caravanInRange && (!__this._triggerredValues.Contains(0))))
				{
					__this.TriggerFinalWaveWithWavesOverride();
				}
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Reports a position only: after a run, position holds the Translation of the last entity
		/// processed.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_15_Job : Unity.Entities.IJobEntityBatch
		{
			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				// Overwritten for each entity, so with several matching entities only the last
				// one's position remains.
				position = translation.Value;
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Adds frame time to each entity's InnerMissionEventObject timer and sets attackSuccess
		/// once any timer passes the mission 7x enemy attack time.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_16_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			public bool attackSuccess;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			/// <summary>
			/// Not ReadOnly, because the body writes the timer back into the chunk through a ref.
			/// </summary>
			public Unity.Entities.ComponentTypeHandle<Components.InnerMissionEventObject> __innerMissionEventObjectTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            ref Components.InnerMissionEventObject innerMissionEventObject)
			{
				// The timer persists in the component across frames. With an attack time of 10 and
				// a steady DeltaTime of 0.5, the value reaches 10.0 after 20 frames and 10.5 after
				// 21.
				innerMissionEventObject.value += ((__this.Time).DeltaTime);
				// Strictly greater, so in that example the flag is set on the 21st frame, not the
				// 20th. The job only ever sets the flag, never clears it.
				if ((innerMissionEventObject.value > __this.EventSettings.mission7xEnemyAttackTime))
				{
					attackSuccess = (true);
				}
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.InnerMissionEventObject>(chunk, __innerMissionEventObjectTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.InnerMissionEventObject>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Records the position of the last entity processed and clears startNewMission if any
		/// processed entity lacks DelayedDestroy.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_17_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			/// <summary>
			/// The job can only clear this flag. If it starts true, it stays true only when every
			/// processed entity already has DelayedDestroy, or when no entity is processed.
			/// </summary>
			public bool startNewMission;

			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentDataFromEntity<Components.RawComponents.DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				position = translation.Value;
				// Looks up DelayedDestroy on the current entity state. A DelayedDestroy that is
				// still queued in a command buffer does not count yet.
				if ((!__Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(e)))
				{
					startNewMission = (false);
				}
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Checks each building's bounds against IsAreaVisible. For each visible one it shows the
		/// king town hall message and records trigger value 2.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_18_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			/// <summary>
			/// Only BuildingBase is read; the job needs neither the entity nor its position.
			/// </summary>
			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.BuildingBase> __buildingBaseTypeHandle;

			private void OriginalLambdaBody( in Components.BuildingBase buildingBase)
			{
				// Buildings whose currentMapWorldBounds fail IsAreaVisible are skipped with no
				// message.
				if ((!__this.IsAreaVisible(buildingBase.currentMapWorldBounds)))
				{
					return;
				}
				// When _missionId equals 57808652, the mission9 message is shown; any other id
				// gets the mission9a message. Nothing here stops the message from repeating for a
				// second visible building in the same pass.
				UIViewManager.ShowCharacterMessage((__this._missionId) == 57808652? __this.EventSettings.mission9KingTownHallVisibleMessage: __this.EventSettings.mission9aKingTownHallVisibleMessage);
				__this.TriggerToBuffer(2);
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				// Resolves the BuildingBase array once and hands each element to the body by
				// reference.
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.BuildingBase>(chunk, __buildingBaseTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.BuildingBase>(intPtr, num));
				}
			}
		}

		/// <summary>
		/// Drives the boss encounter. It shows the boss health bar once the boss is detected and
		/// posts health-threshold messages once each. It also queues HideUnitInFog and sets hasBoss
		/// for any boss still alive.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_19_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			/// <summary>
			/// Set true only by a living boss; it is never cleared here.
			/// </summary>
			public bool hasBoss;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.Health> __healthTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.HealthBase> __healthBaseTypeHandle;

			/// <summary>
			/// Lookups answer from the current entity state, so components still queued in a
			/// command buffer are not seen.
			/// </summary>
			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentDataFromEntity<Components.RawComponents.Detected> __Components_RawComponents_Detected_FromEntity;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentDataFromEntity<Components.RawComponents.Dead> __Components_RawComponents_Dead_FromEntity;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentDataFromEntity<Components.RawComponents.HideUnitInFog> __Components_RawComponents_HideUnitInFog_FromEntity;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Components.Health health,            in Components.HealthBase healthBase)
			{
				// The health bar appears while the boss has Detected. Once trigger value 15 is
				// recorded it keeps showing on later runs even without Detected. Its values are
				// maxHealth and currentHealth cast to int, which drops fractions.
				if (((__Components_RawComponents_Detected_FromEntity.HasComponent(e))) || ((__this._triggerredValues.Contains(15)))) 
				{
					UIViewManager.ShowBossHP(__this.EventSettings.mission9bxBossIcon,__this.EventSettings.mission9bxBossLocale.GetLocalizedString(), (int)(healthBase.value.Value.maxHealth), (int)(health.currentHealth));
					// Records trigger 15 the first time only, so it works as a latch that keeps
					// the health bar visible.
					if (((!__this._triggerredValues.Contains(15))))
					{
						__this.TriggerToBuffer(15);
					}
				}
				// A dead boss still refreshes the health bar above but stops here: no threshold
				// messages, no fog component and hasBoss unchanged.
				if ((__Components_RawComponents_Dead_FromEntity.HasComponent(e)))
				{
					return;
				}
				// Compares the health fraction with the first threshold. At 300 of 1000 health the
				// fraction is 0.3, which passes a threshold of 0.5, and the message shows if
				// trigger 2 is not yet recorded.
				if ((health.currentHealth / healthBase.value.Value.maxHealth <= __this.EventSettings.mission9bxUniqueEnemyHPValues[0] && ((!__this._triggerredValues.Contains(2)))))
				{
					UIViewManager.ShowCharacterMessage(__this.EventSettings.mission9bxUniqueHPValueMessages[0]);
					__this.TriggerToBuffer(2);
				}
				// Checked independently of the first threshold. If health drops past both
				// thresholds before either is recorded, both messages can be sent in the same
				// pass.
				if ((health.currentHealth / healthBase.value.Value.maxHealth <= __this.EventSettings.mission9bxUniqueEnemyHPValues[1] && ((!__this._triggerredValues.Contains(3)))))
				{
					UIViewManager.ShowCharacterMessage(__this.EventSettings.mission9bxUniqueHPValueMessages[1]);
					__this.TriggerToBuffer(3);
				}
				// HideUnitInFog is added only when missing. The addition is deferred until
				// ChangeCommandBuffer plays back, and until then HasComponent still reports false.
				if ((!__Components_RawComponents_HideUnitInFog_FromEntity.HasComponent(e)))
				{
					// Uses the system's single-threaded ChangeCommandBuffer; the command carries
					// no sort key.
					Unity.Entities.EntityCommandBuffer changeCommandBuffer = __this.ChangeCommandBuffer;
					changeCommandBuffer.AddComponent(e, new Components.RawComponents.HideUnitInFog
					{ 
						Value = (1f) 
					});
				}
				// Reached only by a boss that is not Dead, after the threshold and fog checks.
				hasBoss = (true);
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.Health>(chunk, __healthTypeHandle);
				global::System.IntPtr intPtr3 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.HealthBase>(chunk, __healthBaseTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.Health>(intPtr2, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.HealthBase>(intPtr3, num));
				}
			}
		}

		/// <summary>
		/// Position probe: leaves position at the Translation of the last entity processed.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_20_Job : Unity.Entities.IJobEntityBatch
		{
			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				position = translation.Value;
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Position probe identical to the one before it: position ends as the last processed
		/// entity's Translation.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_21_Job : Unity.Entities.IJobEntityBatch
		{
			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				position = translation.Value;
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Another position probe of the same form, reporting the last processed entity's
		/// Translation.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_22_Job : Unity.Entities.IJobEntityBatch
		{
			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				position = translation.Value;
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		/// <summary>
		/// Counts escort units of the mission 1aa types that are within target range on the xz
		/// plane. It tags units in range with both event-object components and strips the tags from
		/// units outside it.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_23_Job : Unity.Entities.IJobEntityBatch
		{
			public InnerMissionEventSystem __this;

			/// <summary>
			/// Adds 1 for each escort-type unit in range during the run, so its final value depends
			/// on what it held before the run.
			/// </summary>
			public int count;

			/// <summary>
			/// Non-parallel command buffer. The tag changes apply at playback, not while the job is
			/// iterating.
			/// </summary>
			public Unity.Entities.EntityCommandBuffer buffer;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.RawComponents.ObjectId> __idTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Components.UnitBase> __unitBaseTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentDataFromEntity<Components.InnerMissionEventObject> __Components_InnerMissionEventObject_FromEntity;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentDataFromEntity<Components.InnerMissionEventObjectAdditional> __Components_InnerMissionEventObjectAdditional_FromEntity;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Components.RawComponents.ObjectId id,            in Components.UnitBase unitBase,            in Unity.Transforms.Translation translation)
			{
				// Units whose ObjectId value is not in mission1aaEscortTypes are ignored
				// completely: not counted and with tags left as they are.
				if (((!__this.EventSettings.mission1aaEscortTypes.Contains(id.value))))
				{
					return;
				}
				// Both tag checks read the current entity state and are taken before any command
				// is queued for this entity.
				bool hasEventObject = (__Components_InnerMissionEventObject_FromEntity.HasComponent(e));
				bool hasEventObjectAdditional = (__Components_InnerMissionEventObjectAdditional_FromEntity.HasComponent(e));
				Unity.Mathematics.float3 value = (translation.Value);
				// Inclusive range test on x and z. With target (0, 0) and range 5, a unit at x 3,
				// z 4 is exactly 5 away and counts.
				if ((Unity.Mathematics.math.distance(value.xz, (__this.EventSettings.mission1aaTargetPosition)) <= (__this.EventSettings.mission1aaTargetRange)))
				{
					count += (1);
					// Each tag is added only when missing, so a unit that stays in range queues no
					// repeat additions.
					if ((!hasEventObject))
					{
						buffer.AddComponent(e, new Components.InnerMissionEventObject
						{
						});
					}
					if ((!hasEventObjectAdditional))
					{
						buffer.AddComponent(e, new Components.InnerMissionEventObjectAdditional
						{
						});
					}
				}
				else
				{
					// Units out of range lose whichever tags they carry, so walking out of range
					// undoes the tagging.
					if ((hasEventObject))
					{
						buffer.RemoveComponent(e,                 typeof(Components.InnerMissionEventObject));
					}
					if ((hasEventObjectAdditional))
					{
						buffer.RemoveComponent(e,                 typeof(Components.InnerMissionEventObjectAdditional));
					}
				}
			}

			/// <summary>
			/// Resolves the entity, ObjectId, UnitBase and Translation arrays once per chunk and
			/// calls the body for each entity in the chunk.
			/// </summary>
			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.RawComponents.ObjectId>(chunk, __idTypeHandle);
				global::System.IntPtr intPtr3 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.UnitBase>(chunk, __unitBaseTypeHandle);
				global::System.IntPtr intPtr4 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.RawComponents.ObjectId>(intPtr2, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.UnitBase>(intPtr3, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr4, num));
				}
			}
		}

		/// <summary>
		/// Reports the ground-plane position of the last entity processed and whether any entity
		/// was processed at all.
		/// </summary>
		internal struct InnerMissionEventSystem_LambdaJob_24_Job : Unity.Entities.IJobEntityBatch
		{
			/// <summary>
			/// A float2 holding x and z, unlike the float3 position fields of the other jobs.
			/// </summary>
			public Unity.Mathematics.float2 position;

			public bool hasDead;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				// The write below goes through a ref to this same struct, so it lands in the job's
				// own position field just as a direct assignment would.
				ref  InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_24_Job job = ref  this;
				Unity.Mathematics.float3 value = (translation.Value);
				job.position = (value.xz);
				// Set for every entity, so after a run it is true if at least one entity was
				// processed.
				hasDead = (true);
			}

			public void Execute(Unity.Entities.ArchetypeChunk chunk, int batchIndex)
			{
				global::System.IntPtr intPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __eTypeHandle);
				global::System.IntPtr intPtr2 = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
				for (int i = chunk.Count, num = 0; num != i; num++)
				{
					OriginalLambdaBody(Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(intPtr, num),     Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(intPtr2, num));
				}
			}
		}

		internal partial struct InnerMissionEventSystem_LambdaJob_25_Job : Unity.Entities.IJobEntityBatch
		{
			/// <summary>
			/// Holds the Translation of the last entity passed to the body.
			/// </summary>
			public Unity.Mathematics.float3 position;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.EntityTypeHandle __eTypeHandle;

			[Unity.Collections.ReadOnly]
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;

			/// <summary>
			/// Overwrites position with each entity's Translation, keeping only the last one.
			/// </summary>
			private void OriginalLambdaBody(Unity.Entities.Entity e,            in Unity.Transforms.Translation translation)
			{
				position = translation.Value;
			}
		}
	}
}
