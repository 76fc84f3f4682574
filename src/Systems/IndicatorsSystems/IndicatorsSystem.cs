/*
 * Keeps world-space indicator markers attached to the entities they track, and turns incoming
 * indicator requests into work for a parallel job. Each update first checks for a
 * WinLoseSingleton. When one exists, it destroys every request and indicator entity, strips
 * IndicatorReference from tracked entities, and does nothing else. Otherwise, request entities are
 * consumed into a persistent multi-hash map keyed by their Target, the distinct targets are
 * gathered into a list, and ProcessIndicatorRequestsJob is scheduled over them. The camera's world
 * position is then copied into a shared NativeReference, and a parallel job moves indicators,
 * cycles rotating ones, turns the rest toward the camera, and destroys indicators whose target is
 * gone or dead; every job chains through Dependency.
 */
using Unity.Entities;
using Unity.Jobs;
using Systems.GameStateSystems;
using Unity.Mathematics;
using Unity.Transforms;
using UI;
using UI.HelpersStorage;
using Utility;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Collections;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Attributes;

namespace Systems.IndicatorsSystems
{
	/// <summary>
	/// All structural changes here are recorded into the base class's ChangeCommandBuffer and
	/// DestroyCommandBuffer; nothing in this class calls the EntityManager directly.
	/// </summary>
	public class IndicatorsSystem : SystemBaseSimulation
	{
		/// <summary>
		/// Sizes the initial capacity of both request containers: 20 * 5 gives room for 100 entries
		/// before the clear job has to grow the map.
		/// </summary>
		public const int INDICATORS_TOTAL_COUNT_IN_ENUM = 20;

		/// <summary>
		/// Assigned the same query object as Indicator_Request_Pre_Process_Query in
		/// OnCreateForCompiler; used only to count pending requests.
		/// </summary>
		EntityQuery _requestsQuery;
		/// <summary>
		/// Persists across frames and is cleared and refilled on each update that has requests,
		/// holding every IndicatorRequest under its Target entity, so several requests for one
		/// target share a key.
		/// </summary>
		NativeParallelMultiHashMap<Entity, IndicatorRequest> _processedSet;
		/// <summary>
		/// Receives one entry per distinct target from the remap job, which fills it while jobs
		/// run, after ProcessIndicatorRequestsJob has already been scheduled with it.
		/// </summary>
		NativeList<Entity> _processedSetDeferredKeys;
		/// <summary>
		/// Written by the camera job and read by the position job in the same update; the
		/// Dependency chain orders the write before the read.
		/// </summary>
		NativeReference<float3> _cameraWorldPositionReference;

		#region EntityQueries

		EntityQuery Indicator_Cleanup_On_WinLose_Query;
		EntityQuery Indicator_reference_Cleanup_On_WinLose_Query;
		EntityQuery Indicator_Request_Pre_Process_Query;
		EntityQuery Indicator_Update_Position_Query;
		/// <summary>
		/// Matches entities carrying MainCameraRoot and is used only to read that singleton in
		/// ProcessIndicatorsMove.
		/// </summary>
		EntityQuery __query_4;

		#endregion

		/// <summary>
		/// Cached handles; each must be refreshed with Update(this) before it is put into a job,
		/// which the Execute helpers do every time they schedule.
		/// </summary>
		ComponentTypeHandle<IndicatorRequest> __Components_IndicatorRequest_RO_ComponentTypeHandle;
		ComponentTypeHandle<Translation> __Unity_Transforms_Translation_RW_ComponentTypeHandle;
		ComponentTypeHandle<Rotation> __Unity_Transforms_Rotation_RW_ComponentTypeHandle;
		ComponentTypeHandle<Indicator> __Components_Indicator_RO_ComponentTypeHandle;

		/// <summary>
		/// The RequireSingletonForUpdate calls keep OnUpdateSimulation from running until the game
		/// running, settings, prefab map and main camera singletons all exist; the containers start
		/// with room for 100 entries.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnCreateSimulation()
		{
			RequireSingletonForUpdate<GameRunningSingleton>();
			RequireSingletonForUpdate<CurrentSettingsSingleton>();
			RequireSingletonForUpdate<PrefabsMapSingleton>();
			RequireSingletonForUpdate<MainCameraRoot>();

			_processedSet = new NativeParallelMultiHashMap<Entity, IndicatorRequest>(INDICATORS_TOTAL_COUNT_IN_ENUM * 5, Allocator.Persistent);
			_processedSetDeferredKeys = new NativeList<Entity>(INDICATORS_TOTAL_COUNT_IN_ENUM * 5, Allocator.Persistent);
			_cameraWorldPositionReference = new NativeReference<float3>(Allocator.Persistent);
		}

		/// <summary>
		/// The IsCreated checks skip disposing any container that was never allocated.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnDestroy()
		{
			if (_processedSet.IsCreated)
				_processedSet.Dispose();
			if (_processedSetDeferredKeys.IsCreated)
				_processedSetDeferredKeys.Dispose();
			if (_cameraWorldPositionReference.IsCreated)
				_cameraWorldPositionReference.Dispose();
		}

		/// <summary>
		/// Gets the parallel writers once and hands the same pair to every job scheduled this
		/// update. Request processing is scheduled before movement, and since each assigns
		/// Dependency in turn, movement runs after this frame's requests are handled.
		/// </summary>
		[ExcludeFromDocs]
		protected override void OnUpdateSimulation()
		{
			var parallelChangeBuffer = ChangeCommandBuffer.AsParallelWriter();
			var parallelDestroyBuffer = DestroyCommandBuffer.AsParallelWriter();

			if (HandleWinLoseCleanup(parallelChangeBuffer, parallelDestroyBuffer))
				return;

			var settings = this.GetSingleton<CurrentSettingsSingleton>().globalSettings.data;

			// Both lookups are opened read-only and shared by the request and movement jobs.
			var indicatorPoolBuffer = GetBufferFromEntity<IndicatorPool>(true);
			var linkedEntityGroupBuffer = GetBufferFromEntity<LinkedEntityGroup>(true);

			ProcessIndicatorRequests(settings, indicatorPoolBuffer, linkedEntityGroupBuffer, parallelChangeBuffer,
				parallelDestroyBuffer);
			ProcessIndicatorsMove(settings, indicatorPoolBuffer, linkedEntityGroupBuffer, parallelChangeBuffer,
				parallelDestroyBuffer);
		}

		/// <summary>
		/// Returns true after scheduling destruction of every request and indicator entity and
		/// removal of IndicatorReference wherever it exists, and the caller then skips all other
		/// work for that update. With no WinLoseSingleton it schedules nothing and returns false.
		/// </summary>
		bool HandleWinLoseCleanup(EntityCommandBuffer.ParallelWriter parallelChangeBuffer,
			EntityCommandBuffer.ParallelWriter parallelDestroyBuffer)
		{
			if (!HasSingleton<WinLoseSingleton>())
				return false;

			Indicator_Cleanup_On_WinLose_Execute(parallelDestroyBuffer);
			Indicator_reference_Cleanup_On_WinLose_Execute(parallelChangeBuffer);
			return true;
		}

		void ProcessIndicatorRequests(ScriptableObjectDefinitions.GameWorldSettings settings,
			BufferFromEntity<IndicatorPool> indicatorPoolBuffer,
			BufferFromEntity<LinkedEntityGroup> linkedEntityGroupBuffer,
			EntityCommandBuffer.ParallelWriter parallelChangeBuffer, EntityCommandBuffer.ParallelWriter parallelDestroyBuffer)
		{
			// Counting ignores chunk filters; with no requests the method returns before the clear
			// job, so the map and key list keep the previous frame's contents.
			var requestsCount = _requestsQuery.CalculateEntityCountWithoutFiltering();

			if (requestsCount <= 0)
				return;

			// Jobs capture containers by value, and these copies share the underlying storage of
			// the persistent fields, so every job works on the same map and list.
			var processedSet = _processedSet;
			var processedSetParallel = _processedSet.AsParallelWriter();
			var processedSetDeferredKeys = _processedSetDeferredKeys;

			// Order matters: the clear job must grow the map to the request count before
			// pre-process adds to it, because the parallel writer cannot resize the map; remap
			// must follow pre-process to see all keys. Example: two requests for A and one for B
			// leave keys A, A, B in the map and A, B in the list.
			Indicator_Clear_HashSet_Execute(requestsCount, processedSet, processedSetDeferredKeys);
			Indicator_Request_Pre_Process_Execute(parallelDestroyBuffer, processedSetParallel);
			Indicator_Request_Remap_Execute(processedSet, processedSetDeferredKeys);

			// The key list is handed over before the remap job has filled it; its contents exist
			// only once the earlier jobs in the Dependency chain have run.
			Dependency = ProcessIndicatorRequestsJob.ScheduleParallel(this, processedSetDeferredKeys, processedSet, settings,
				parallelChangeBuffer, linkedEntityGroupBuffer, indicatorPoolBuffer,
				GameStateUpdateTasksUtility.GetArchetypeStorage(), parallelDestroyBuffer, Dependency);
		}

		/// <summary>
		/// Rotating indicators advance their cooldown and swap their active indicator, so
		/// rotatorData and activeData are opened writable. The camera job is scheduled first so the
		/// position job reads this frame's camera position.
		/// </summary>
		void ProcessIndicatorsMove(ScriptableObjectDefinitions.GameWorldSettings settings,
			BufferFromEntity<IndicatorPool> indicatorPoolBuffer,
			BufferFromEntity<LinkedEntityGroup> linkedEntityGroupBuffer,
			EntityCommandBuffer.ParallelWriter parallelChangeBuffer, EntityCommandBuffer.ParallelWriter parallelDestroyBuffer)
		{
			var deltaTime = Time.DeltaTime;
			// GetSingleton needs exactly one MainCameraRoot entity matched by __query_4; the
			// update requirement only guarantees that one exists.
			var cameraEntity = __query_4.GetSingleton<MainCameraRoot>().camera;
			var defaultOffset = settings.defaultOffset;
			var indicatorsRotatorCooldown = settings.indicatorSwitchCooldown;

			var rotatorData = GetComponentDataFromEntity<IndicatorRotator>(false);
			var activeData = GetComponentDataFromEntity<ActiveIndicator>(false);
			var cameraWorldPositionReference = _cameraWorldPositionReference;

			IndicatorsSystem_LambdaJob_6_Execute(cameraEntity, cameraWorldPositionReference);
			Indicator_Update_Position_Execute(indicatorPoolBuffer, linkedEntityGroupBuffer, parallelChangeBuffer, parallelDestroyBuffer, deltaTime,
				defaultOffset, indicatorsRotatorCooldown,
				rotatorData, activeData, cameraWorldPositionReference);
		}

		/// <summary>
		/// The cleanup query uses Any, so an entity carrying either IndicatorRequest or Indicator
		/// is queued for destruction.
		/// </summary>
		void Indicator_Cleanup_On_WinLose_Execute(EntityCommandBuffer.ParallelWriter parallelDestroyBuffer)
		{
			Indicator_Cleanup_On_WinLose_Job job = new Indicator_Cleanup_On_WinLose_Job
			{
				parallelDestroyBuffer = parallelDestroyBuffer,
				__eTypeHandle = GetEntityTypeHandle(),
			};
			Dependency = job.ScheduleParallel(Indicator_Cleanup_On_WinLose_Query, Dependency);
		}

		/// <summary>
		/// Only the IndicatorReference component is removed; the tracked entities themselves stay
		/// alive.
		/// </summary>
		void Indicator_reference_Cleanup_On_WinLose_Execute(EntityCommandBuffer.ParallelWriter parallelChangeBuffer)
		{
			Indicator_reference_Cleanup_On_WinLose_Job job = new Indicator_reference_Cleanup_On_WinLose_Job
			{
				parallelChangeBuffer = parallelChangeBuffer,
				__eTypeHandle = GetEntityTypeHandle(),
			};
			Dependency = job.ScheduleParallel(Indicator_reference_Cleanup_On_WinLose_Query, Dependency);
		}

		/// <summary>
		/// Each request is added to the map through the parallel writer, and its entity is queued
		/// for destruction in the same pass that records it.
		/// </summary>
		void Indicator_Request_Pre_Process_Execute(EntityCommandBuffer.ParallelWriter parallelDestroyBuffer,
			NativeParallelMultiHashMap<Entity, IndicatorRequest>.ParallelWriter processedSetParallel)
		{
			__Components_IndicatorRequest_RO_ComponentTypeHandle.Update(this);
			Indicator_Request_Pre_Process_Job job = new Indicator_Request_Pre_Process_Job
			{
				parallelDestroyBuffer = parallelDestroyBuffer,
				processedSetParallel = processedSetParallel,
				__eTypeHandle = GetEntityTypeHandle(),
				__indicatorRequestDataTypeHandle = __Components_IndicatorRequest_RO_ComponentTypeHandle,
			};
			Dependency = job.ScheduleParallel(Indicator_Request_Pre_Process_Query, Dependency);
		}

		/// <summary>
		/// Refreshes the three chunk handles and builds the read-only lookups from this update's
		/// GetComponentDataFromEntity calls before scheduling over every entity with Indicator,
		/// Translation and Rotation.
		/// </summary>
		void Indicator_Update_Position_Execute(BufferFromEntity<IndicatorPool> indicatorPoolBuffer,
			BufferFromEntity<LinkedEntityGroup> linkedEntityGroupBuffer,
			EntityCommandBuffer.ParallelWriter parallelChangeBuffer, EntityCommandBuffer.ParallelWriter parallelDestroyBuffer,
			float deltaTime, float3 defaultOffset, float indicatorsRotatorCooldown,
			ComponentDataFromEntity<IndicatorRotator> rotatorData, ComponentDataFromEntity<ActiveIndicator> activeData,
			NativeReference<float3> cameraWorldPositionReference)
		{
			__Unity_Transforms_Translation_RW_ComponentTypeHandle.Update(this);
			__Unity_Transforms_Rotation_RW_ComponentTypeHandle.Update(this);
			__Components_Indicator_RO_ComponentTypeHandle.Update(this);
			Indicator_Update_Position_Job job = new Indicator_Update_Position_Job
			{
				indicatorPoolBuffer = indicatorPoolBuffer,
				linkedEntityGroupBuffer = linkedEntityGroupBuffer,
				parallelChangeBuffer = parallelChangeBuffer,
				parallelDestroyBuffer = parallelDestroyBuffer,
				deltaTime = deltaTime,
				defaultOffset = defaultOffset,
				indicatorsRotatorCooldown = indicatorsRotatorCooldown,
				rotatorData = rotatorData,
				activeData = activeData,
				cameraWorldPositionReference = cameraWorldPositionReference,
				__eTypeHandle = GetEntityTypeHandle(),
				__translationTypeHandle = __Unity_Transforms_Translation_RW_ComponentTypeHandle,
				__rotationTypeHandle = __Unity_Transforms_Rotation_RW_ComponentTypeHandle,
				__indicatorDataTypeHandle = __Components_Indicator_RO_ComponentTypeHandle,
				__Components_RawComponents_DelayedDestroy_FromEntity = GetComponentDataFromEntity<DelayedDestroy>(true),
				__Components_RawComponents_Dead_FromEntity = GetComponentDataFromEntity<Dead>(true),
				__Unity_Transforms_LocalToWorld_FromEntity = GetComponentDataFromEntity<LocalToWorld>(true),
				__Components_IndicatorAnchor_FromEntity = GetComponentDataFromEntity<IndicatorAnchor>(true),
				__Components_IndicatorViewType_FromEntity = GetComponentDataFromEntity<IndicatorViewType>(true),
			};
			Dependency = job.ScheduleParallel(Indicator_Update_Position_Query, Dependency);
		}

		/// <summary>
		/// Runs as a single-threaded job because Clear and changing Capacity cannot be done through
		/// a parallel writer.
		/// </summary>
		void Indicator_Clear_HashSet_Execute(int requestsCount,
			NativeParallelMultiHashMap<Entity, IndicatorRequest> processedSet, NativeList<Entity> processedSetDeferredKeys)
		{
			Indicator_Clear_HashSet_Job job = new Indicator_Clear_HashSet_Job
			{
				requestsCount = requestsCount,
				processedSet = processedSet,
				processedSetDeferredKeys = processedSetDeferredKeys,
			};
			Dependency = job.Schedule(Dependency);
		}

		/// <summary>
		/// Single-threaded because it reads every key of the map and appends to the list.
		/// </summary>
		void Indicator_Request_Remap_Execute(NativeParallelMultiHashMap<Entity, IndicatorRequest> processedSet,
			NativeList<Entity> processedSetDeferredKeys)
		{
			Indicator_Request_Remap_Job job = new Indicator_Request_Remap_Job
			{
				processedSet = processedSet,
				processedSetDeferredKeys = processedSetDeferredKeys,
			};
			Dependency = job.Schedule(Dependency);
		}

		/// <summary>
		/// The camera entity comes from MainCameraRoot.camera and must carry LocalToWorld, since
		/// the job indexes the lookup without a check.
		/// </summary>
		void IndicatorsSystem_LambdaJob_6_Execute(Entity cameraEntity, NativeReference<float3> cameraWorldPositionReference)
		{
			IndicatorsSystem_LambdaJob_6_Job job = new IndicatorsSystem_LambdaJob_6_Job
			{
				cameraEntity = cameraEntity,
				cameraWorldPositionReference = cameraWorldPositionReference,
				__Unity_Transforms_LocalToWorld_FromEntity = GetComponentDataFromEntity<LocalToWorld>(true),
			};
			Dependency = job.Schedule(Dependency);
		}

		/// <summary>
		/// Builds every query and caches the component type handles once at creation. The position
		/// query declares Translation and Rotation writable to match the job's ref parameters.
		/// </summary>
		protected override void OnCreateForCompiler()
		{
			base.OnCreateForCompiler();
			Indicator_Cleanup_On_WinLose_Query = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[0]{},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<IndicatorRequest>(),
					ComponentType.ReadOnly<Indicator>(),
				},
				None = new ComponentType[0]{},
				Options = EntityQueryOptions.Default,
			}
			);
			Indicator_reference_Cleanup_On_WinLose_Query = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[0]{},
				Any = new ComponentType[]
				{
					ComponentType.ReadOnly<IndicatorReference>(),
				},
				None = new ComponentType[0]{},
				Options = EntityQueryOptions.Default,
			}
			);
			// One query serves both for counting requests and for scheduling the pre-process job.
			_requestsQuery = Indicator_Request_Pre_Process_Query = GetEntityQuery(new EntityQueryDesc
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<IndicatorRequest>(),
					},
					Any = new ComponentType[0]{},
					None = new ComponentType[0]{},
					Options = EntityQueryOptions.Default,
				}
			);
			Indicator_Update_Position_Query = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<Indicator>(),
					ComponentType.ReadWrite<Translation>(),
					ComponentType.ReadWrite<Rotation>(),
				},
				Any = new ComponentType[0]{},
				None = new ComponentType[0]{},
				Options = EntityQueryOptions.Default,
			}
			);
			__query_4 = GetEntityQuery(new EntityQueryDesc
			{
				All = new ComponentType[]
				{
					ComponentType.ReadOnly<MainCameraRoot>(),
				},
				Any = new ComponentType[0]{},
				None = new ComponentType[0]{},
				Options = EntityQueryOptions.Default,
			}
			);
			__Components_IndicatorRequest_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.IndicatorRequest>(true);
			__Unity_Transforms_Translation_RW_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Translation>(false);
			__Unity_Transforms_Rotation_RW_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Rotation>(false);
			__Components_Indicator_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.Indicator>(true);
		}

		/// <summary>
		/// Each entity's entityInQueryIndex, unique across the query, is the sort key for its
		/// command in the parallel buffer.
		/// </summary>
		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		internal struct Indicator_Cleanup_On_WinLose_Job : IJobEntityBatchWithIndex
		{
			public Unity.Entities.EntityCommandBuffer.ParallelWriter parallelDestroyBuffer;
			[global::Unity.Collections.ReadOnlyAttribute] public Unity.Entities.EntityTypeHandle __eTypeHandle;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody(Unity.Entities.Entity e, int entityInQueryIndex)
			{
				parallelDestroyBuffer.DestroyEntity(entityInQueryIndex, e);
			}

			/// <summary>
			/// The batch's first query index plus the position in the chunk gives a query-wide
			/// index; the third entity of a batch starting at 40 gets 42.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				var __entityTypeHandleVADRShort = __eTypeHandle;
				var chunkEntityArray = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandleVADRShort);
				var count = chunk.Count;
				for (var entityIndex = 0; entityIndex != count; entityIndex++)
				{
					var entityInQueryIndex = indexOfFirstEntityInQuery + entityIndex;
					OriginalLambdaBody(InternalCompilerInterface
						.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(chunkEntityArray, entityIndex), entityInQueryIndex
					);
				}
			}
		}

		/// <summary>
		/// Same per-entity loop as the destroy job, but only removes IndicatorReference through the
		/// change buffer.
		/// </summary>
		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		internal struct Indicator_reference_Cleanup_On_WinLose_Job : IJobEntityBatchWithIndex
		{
			public Unity.Entities.EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
			[global::Unity.Collections.ReadOnlyAttribute] public Unity.Entities.EntityTypeHandle __eTypeHandle;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody(Unity.Entities.Entity e, int entityInQueryIndex)
			{
				parallelChangeBuffer.RemoveComponent<IndicatorReference>(entityInQueryIndex, e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				var __entityTypeHandleVADRRRR = __eTypeHandle;
				var chunkEntityArray = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandleVADRRRR);
				var count = chunk.Count;
				for (var entityIndex = 0; entityIndex != count; entityIndex++)
				{
					var entityInQueryIndex = indexOfFirstEntityInQuery + entityIndex;
					OriginalLambdaBody(InternalCompilerInterface
						.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(chunkEntityArray, entityIndex), entityInQueryIndex
					);
				}
			}
		}

		/// <summary>
		/// Copies each request into the map under its Target, keeping duplicates, then queues the
		/// request entity for destruction.
		/// </summary>
		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		internal struct Indicator_Request_Pre_Process_Job : IJobEntityBatchWithIndex
		{
			public Unity.Entities.EntityCommandBuffer.ParallelWriter parallelDestroyBuffer;
			public Unity.Collections.NativeParallelMultiHashMap<Unity.Entities.Entity, Components.IndicatorRequest>.ParallelWriter
				processedSetParallel;
			[global::Unity.Collections.ReadOnlyAttribute] public Unity.Entities.EntityTypeHandle __eTypeHandle;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentTypeHandle<Components.IndicatorRequest> __indicatorRequestDataTypeHandle;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody(Unity.Entities.Entity e, int entityInQueryIndex,
					[global::Unity.Burst.NoAlias] in Components.IndicatorRequest indicatorRequestData)
			{
				// Add on a multi-hash map stores another value for an existing key instead of
				// replacing it, so every request for one target is kept.
				processedSetParallel.Add(indicatorRequestData.Target, indicatorRequestData);
				parallelDestroyBuffer.DestroyEntity(entityInQueryIndex, e);
			}

			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				var __entityTypeHandleVADRRR = __eTypeHandle;
				var chunkEntityArray = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandleVADRRR);
				var __indicatorRequestDataTypeHandleVADRR = __indicatorRequestDataTypeHandle;
				var chunkNativeArrayIndicatorRequestData =
					InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.IndicatorRequest>(chunk,
						__indicatorRequestDataTypeHandleVADRR
					);
				var count = chunk.Count;
				for (var entityIndex = 0; entityIndex != count; entityIndex++)
				{
					var entityInQueryIndex = indexOfFirstEntityInQuery + entityIndex;
					OriginalLambdaBody(InternalCompilerInterface
						.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(chunkEntityArray, entityIndex),
						entityInQueryIndex,
						in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.IndicatorRequest>(
							chunkNativeArrayIndicatorRequestData, entityIndex)
					);
				}
			}
		}

		/// <summary>
		/// NativeDisableParallelForRestriction lets parallel workers write rotatorData and
		/// activeData; each write indexes the entity being processed, e, so no two workers touch
		/// the same entry.
		/// </summary>
		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		internal struct Indicator_Update_Position_Job : IJobEntityBatchWithIndex
		{
			[global::Unity.Collections.ReadOnlyAttribute] public Unity.Entities.BufferFromEntity<Components.IndicatorPool> indicatorPoolBuffer;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.BufferFromEntity<Unity.Entities.LinkedEntityGroup> linkedEntityGroupBuffer;
			public Unity.Entities.EntityCommandBuffer.ParallelWriter parallelChangeBuffer;
			public Unity.Entities.EntityCommandBuffer.ParallelWriter parallelDestroyBuffer;
			public float deltaTime;
			public Unity.Mathematics.float3 defaultOffset;
			public float indicatorsRotatorCooldown;
			[global::Unity.Collections.NativeDisableParallelForRestriction]
			public Unity.Entities.ComponentDataFromEntity<Components.IndicatorRotator> rotatorData;
			[global::Unity.Collections.NativeDisableParallelForRestriction]
			public Unity.Entities.ComponentDataFromEntity<Components.ActiveIndicator> activeData;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Collections.NativeReference<Unity.Mathematics.float3> cameraWorldPositionReference;
			[global::Unity.Collections.ReadOnlyAttribute] public Unity.Entities.EntityTypeHandle __eTypeHandle;
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
			public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Rotation> __rotationTypeHandle;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentTypeHandle<Components.Indicator> __indicatorDataTypeHandle;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentDataFromEntity<Components.RawComponents.DelayedDestroy> __Components_RawComponents_DelayedDestroy_FromEntity;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentDataFromEntity<Components.RawComponents.Dead> __Components_RawComponents_Dead_FromEntity;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentDataFromEntity<Unity.Transforms.LocalToWorld> __Unity_Transforms_LocalToWorld_FromEntity;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentDataFromEntity<Components.IndicatorAnchor> __Components_IndicatorAnchor_FromEntity;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentDataFromEntity<Components.IndicatorViewType> __Components_IndicatorViewType_FromEntity;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody(Unity.Entities.Entity e, int entityInQueryIndex, [global::Unity.Burst.NoAlias] ref Unity.Transforms.Translation translation,
					[global::Unity.Burst.NoAlias] ref Unity.Transforms.Rotation rotation, [global::Unity.Burst.NoAlias] in Components.Indicator indicatorData)
			{
				// A target counts as dead when it carries DelayedDestroy or Dead, even if it still
				// has a LocalToWorld.
				var isTrackableDead = __Components_RawComponents_DelayedDestroy_FromEntity.HasComponent(indicatorData.TrackableReference) ||
				                      __Components_RawComponents_Dead_FromEntity.HasComponent(indicatorData.TrackableReference);
				// Only a live target with a LocalToWorld keeps its indicator; every other case
				// falls to the else branch, which destroys the indicator.
				if (__Unity_Transforms_LocalToWorld_FromEntity.HasComponent(indicatorData.TrackableReference) && !isTrackableDead)
				{
					var trackablePosition = __Unity_Transforms_LocalToWorld_FromEntity[indicatorData.TrackableReference].Position;
					float3 offset;
					// An IndicatorAnchor on the target overrides the settings' default offset.
					// Example: a target at (10, 0, 5) with offset (0, 2, 0) places the indicator
					// at (10, 2, 5).
					if (!__Components_IndicatorAnchor_FromEntity.HasComponent(indicatorData.TrackableReference))
						offset = defaultOffset;
					else
					{
						var indicatorAnchor = __Components_IndicatorAnchor_FromEntity[indicatorData.TrackableReference];
						offset = indicatorAnchor.Value.Value;
					}

					translation.Value = trackablePosition + offset;

					// Indicators with a rotator cycle through their pool and are never turned
					// toward the camera; only the others get a rotation here.
					if (rotatorData.HasComponent(e))
					{
						// With zero or one pool entry there is nothing to cycle; the method
						// returns with the translation already written and the cooldown left
						// unchanged.
						if (indicatorPoolBuffer[e].Length <= 1)
							return;
						var rotator = rotatorData[e];
						// The cooldown drops by frame time, and on reaching zero it is reset to
						// the full setting without carrying the overshoot: 0.1 left and a 0.15
						// frame reset it to indicatorSwitchCooldown, not that minus 0.05.
						rotator.Cooldown -= deltaTime;
						if (rotator.Cooldown <= 0.0f)
						{
							rotator.Cooldown = indicatorsRotatorCooldown;
							// The index wraps to 0 after the last pool entry: with three entries,
							// index 2 advances to 0.
							rotator.Indicator = rotator.Indicator + 1 < indicatorPoolBuffer[e].Length ? rotator.Indicator + 1 : 0;
							// ActiveIndicator is rewritten only on a switch, from the type of the
							// pool entry just selected.
							activeData[e] = UtilityMethods.GetIndicator(indicatorPoolBuffer[e][rotator.Indicator].Type);
						}

						// Written back every frame so the reduced cooldown persists even when no
						// switch happened.
						rotatorData[e] = rotator;
					}
					else
					{
						// normalizesafe returns its second argument when the first has zero
						// length, so a camera at the marker's position still yields a direction.
						var direction = math.normalizesafe(cameraWorldPositionReference.Value - translation.Value, translation.Value);
						// The rotation's forward axis points from the indicator toward the camera,
						// with world up as the up hint.
						rotation.Value = quaternion.LookRotationSafe(direction, math.up());
					}
				}
				else
				{
					// A dead target loses its IndicatorReference; a target that merely lacks
					// LocalToWorld keeps it.
					if (isTrackableDead)
						parallelChangeBuffer.RemoveComponent<IndicatorReference>(entityInQueryIndex, indicatorData.TrackableReference);

					// Rotating indicators are destroyed without touching UI indicators; for the
					// others, each child view's type decides which UI indicator is removed for the
					// target.
					if (!rotatorData.HasComponent(e))
					{
						// One wrapper carries this entity's sort key for all removals queued in
						// the loop.
						var commandBuffer = new CommandBufferParallelCommands(parallelChangeBuffer, entityInQueryIndex);
						var indicatorChildren = linkedEntityGroupBuffer[e];
						// Starts at 1 to skip element 0, which a LinkedEntityGroup normally holds
						// as the indicator entity itself; each child must carry IndicatorViewType,
						// since the lookup is indexed without a check.
						for (int i = 1; i < indicatorChildren.Length; i++)
						{
							switch (__Components_IndicatorViewType_FromEntity[indicatorChildren[i].Value].Value)
							{
								case IndicatorType.StorageFull: // Never disable this type of indicator on client.
									break;
								case IndicatorType.FoodStorageFull: // Never disable this type of indicator on client.
									break;
								case IndicatorType.BonesStorageFull: // Never disable this type of indicator on client.
									break;
								// Each remaining case removes the UI indicator of the matching
								// UIIndicatorType for the tracked entity; types with no case here
								// cause no removal.
								case IndicatorType.NoFood:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoFood, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoStone:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoStone, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoIron:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoIron, indicatorData.TrackableReference);
									break;
								case IndicatorType.Paused:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.Paused, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoTreesInRange:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoTreesInRange, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoBerriesInRange:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoBerriesInRange,
										indicatorData.TrackableReference);
									break;
								case IndicatorType.CemeteryFull:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.CemeteryFull,
										indicatorData.TrackableReference);
									break;
								case IndicatorType.NoBuilders:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoBuilders, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoPath:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoPath, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoWoodForConsume:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoWoodForConsume, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoSpiritForConsume:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoSpiritForConsume, indicatorData.TrackableReference);
									break;
								case IndicatorType.NoIronForConsume:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.NoIronForConsume, indicatorData.TrackableReference);
									break;
								case IndicatorType.UndeadDisabled:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.UndeadDisabled, indicatorData.TrackableReference);
									break;
								case IndicatorType.DroughtAndPestilence:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.DroughtAndPestilence,
										indicatorData.TrackableReference);
									break;
								case IndicatorType.SarangaRitualPause:
									IndicatorsUtility.RemoveUiIndicator(commandBuffer, UIIndicatorType.SarangaRitualPause, indicatorData.TrackableReference);
									break;
							}
						}
					}

					// The indicator is queued for destruction whether or not any UI removals were
					// queued.
					parallelDestroyBuffer.DestroyEntity(entityInQueryIndex, e);
				}
			}

			/// <summary>
			/// Reads the four chunk arrays once per chunk and passes Translation and Rotation by
			/// reference, so the body writes straight into the chunk's elements.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
			{
				var __entityTypeHandleVADR = __eTypeHandle;
				var chunkEntityArray = InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __entityTypeHandleVADR);
				var __translationTypeHandleVADR = __translationTypeHandle;
				var chunkNativeArrayTranslation =
					InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandleVADR);
				var __rotationTypeHandleVADR = __rotationTypeHandle;
				var chunkNativeArrayRotation = InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Rotation>(chunk,
					__rotationTypeHandleVADR
				);
				var __indicatorDataTypeHandleVADR = __indicatorDataTypeHandle;
				var chunkNativeArrayIndicatorData =
					InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Components.Indicator>(chunk, __indicatorDataTypeHandleVADR);
				var count = chunk.Count;
				for (var entityIndex = 0; entityIndex != count; entityIndex++)
				{
					var entityInQueryIndex = indexOfFirstEntityInQuery + entityIndex;
					OriginalLambdaBody(InternalCompilerInterface
							.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(chunkEntityArray, entityIndex), entityInQueryIndex,
						ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(chunkNativeArrayTranslation,
							entityIndex),
						ref InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Rotation>(chunkNativeArrayRotation,
							entityIndex),
						in InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.Indicator>(chunkNativeArrayIndicatorData,
							entityIndex)
					);
				}
			}
		}

		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		struct Indicator_Clear_HashSet_Job : IJob
		{
			public int requestsCount;
			public Unity.Collections.NativeParallelMultiHashMap<Unity.Entities.Entity, Components.IndicatorRequest> processedSet;
			public Unity.Collections.NativeList<Unity.Entities.Entity> processedSetDeferredKeys;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody()
			{
				processedSetDeferredKeys.Clear();
				processedSet.Clear();
				// Capacity only grows here and never shrinks, so a later frame with fewer requests
				// keeps the larger allocation. Example: 130 requests against the initial 100 raise
				// it to 130.
				if (processedSet.Capacity < requestsCount)
					processedSet.Capacity = requestsCount;
			}

			public void Execute()
			{
				OriginalLambdaBody();
			}
		}

		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		struct Indicator_Request_Remap_Job : IJob
		{
			public Unity.Collections.NativeParallelMultiHashMap<Unity.Entities.Entity, Components.IndicatorRequest> processedSet;
			public Unity.Collections.NativeList<Unity.Entities.Entity> processedSetDeferredKeys;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody()
			{
				// GetKeyArray yields one key per stored value, so a target with three requests
				// appears three times. Sorting puts equal entities side by side so Unique can
				// collapse them: [A, B, A] sorts to [A, A, B], Unique returns 2, and only A and B
				// are appended.
				var processedSetEntities = processedSet.GetKeyArray(Allocator.Temp);
				processedSetEntities.Sort();
				var uniqueCount = processedSetEntities.Unique();
				var uniqueEntities = processedSetEntities.GetSubArray(0, uniqueCount);
				// The list was emptied by the clear job earlier in the same chain, so it holds
				// only this frame's targets.
				processedSetDeferredKeys.AddRange(uniqueEntities);
			}

			public void Execute()
			{
				OriginalLambdaBody();
			}
		}

		[global::Unity.Burst.BurstCompile]
		[global::Unity.Burst.NoAlias]
		struct IndicatorsSystem_LambdaJob_6_Job : IJob
		{
			public Unity.Entities.Entity cameraEntity;
			public Unity.Collections.NativeReference<Unity.Mathematics.float3> cameraWorldPositionReference;
			[global::Unity.Collections.ReadOnlyAttribute]
			public Unity.Entities.ComponentDataFromEntity<Unity.Transforms.LocalToWorld> __Unity_Transforms_LocalToWorld_FromEntity;
			[global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
			void
				OriginalLambdaBody()
			{
				// Writes a single value, so this runs as a plain IJob rather than per entity.
				cameraWorldPositionReference.Value = __Unity_Transforms_LocalToWorld_FromEntity[cameraEntity].Position;
			}

			public void Execute()
			{
				OriginalLambdaBody();
			}
		}
	}
}
