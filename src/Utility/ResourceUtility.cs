/*
 * Keeps each global current-resource singleton in step with a ResourcesChangeTracker by spreading
 * the difference across storage buildings. A begin job copies the current values into the tracker,
 * and RunUpdateResource or ScheduleEndUpdateResource later chains CalculateResourceChanges,
 * GatherStoragesData, CalculateAveragePerStorage, two passes of UpdateResourceStorages and
 * ApplyResourceChanges. These jobs pass temporary NativeReferences between them: the pending
 * changes, the refills, storage totals, per-storage averages and a spirit limit. Wood, stone,
 * iron, food and bones change the current values by what storages actually took or gave, money and
 * souls follow the tracker directly, and spirit is capped by total spirit storage capacity.
 * Singleton entities and the storage query are cached in static fields until Dispose, and a
 * separate job records daily resource stats.
 */
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using Utility.InterfacesStorage;
using Systems;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Utility
{
	public static class ResourceUtility
	{
		/// <summary>
		/// Cache of the eight current-resource singleton entities, so jobs can index
		/// ComponentDataFromEntity without looking the singletons up each time.
		/// </summary>
		private readonly struct CurrentResourceEntityContainer
		{
			[ReadOnly] public readonly Entity Wood;
			[ReadOnly] public readonly Entity Stone;
			[ReadOnly] public readonly Entity Iron;
			[ReadOnly] public readonly Entity Food;
			[ReadOnly] public readonly Entity Money;
			[ReadOnly] public readonly Entity Souls;
			[ReadOnly] public readonly Entity Bones;
			[ReadOnly] public readonly Entity Spirit;

			/// <summary>
			/// Is false for default(CurrentResourceEntityContainer) and set true only by the
			/// constructor, which is how GetCurrentResourcesEntities tells a filled cache from an
			/// empty one.
			/// </summary>
			[ReadOnly] public readonly bool IsInitialized;
			
			public CurrentResourceEntityContainer(
				Entity wood,
				Entity stone,
				Entity iron,
				Entity food,
				Entity money,
				Entity souls,
				Entity bones,
				Entity spirit
			)
			{
				Wood = wood;
				Stone = stone;
				Iron = iron;
				Food = food;
				Money = money;
				Souls = souls;
				Bones = bones;
				Spirit = spirit;
				IsInitialized = true;
			}
		}

		/// <summary>
		/// Reads the eight current-resource components and hands them to the tracker, so the end
		/// pass later measures changes against these values.
		/// </summary>
		[BurstCompile]
		private struct BeginResourceUpdatesJob : IJob
		{
			/// <summary>
			/// Written back as a whole at the end of Execute, because Value hands out a copy of the
			/// struct.
			/// </summary>
			private NativeReference<ResourcesChangeTracker> _resourcesContainer;
			
			private CurrentResourceEntityContainer _currentResourceEntity;
			[ReadOnly] private ComponentDataFromEntity<CurrentWood> _currentWood;
			[ReadOnly] private ComponentDataFromEntity<CurrentStone> _currentStone;
			[ReadOnly] private ComponentDataFromEntity<CurrentIron> _currentIron;
			[ReadOnly] private ComponentDataFromEntity<CurrentFood> _currentFood;
			[ReadOnly] private ComponentDataFromEntity<CurrentMoney> _currentMoney;
			[ReadOnly] private ComponentDataFromEntity<CurrentSouls> _currentSouls;
			[ReadOnly] private ComponentDataFromEntity<CurrentBones> _currentBones;
			[ReadOnly] private ComponentDataFromEntity<CurrentSpirit> _currentSpirit;

			/// <summary>
			/// Lookups are taken read-only (true), since this job only reads the current
			/// components.
			/// </summary>
			public static BeginResourceUpdatesJob GetJob(
				SystemBase system,
				NativeReference<ResourcesChangeTracker> resourcesContainer)
			{
				return new BeginResourceUpdatesJob
				{
					_resourcesContainer = resourcesContainer,
					_currentResourceEntity = GetCurrentResourcesEntities(system),
					_currentWood = system.GetComponentDataFromEntity<CurrentWood>(true),
					_currentStone = system.GetComponentDataFromEntity<CurrentStone>(true),
					_currentIron = system.GetComponentDataFromEntity<CurrentIron>(true),
					_currentFood = system.GetComponentDataFromEntity<CurrentFood>(true),
					_currentMoney = system.GetComponentDataFromEntity<CurrentMoney>(true),
					_currentSouls = system.GetComponentDataFromEntity<CurrentSouls>(true),
					_currentBones = system.GetComponentDataFromEntity<CurrentBones>(true),
					_currentSpirit = system.GetComponentDataFromEntity<CurrentSpirit>(true)
				};
			}

			public void Execute()
			{
				// Value returns a copy, so the tracker is changed locally and stored again at the
				// end; without that store the calls below would have no effect.
				var resourceContainer = _resourcesContainer.Value;

				var currentWood = _currentWood[_currentResourceEntity.Wood];
				var currentStone = _currentStone[_currentResourceEntity.Stone];
				var currentIron = _currentIron[_currentResourceEntity.Iron];
				var currentFood = _currentFood[_currentResourceEntity.Food];
				var currentMoney = _currentMoney[_currentResourceEntity.Money];
				var currentSouls = _currentSouls[_currentResourceEntity.Souls];
				var currentBones = _currentBones[_currentResourceEntity.Bones];
				var currentSpirit = _currentSpirit[_currentResourceEntity.Spirit];
				
				
				// Refill amounts are cleared before the tracker is given the current values read
				// above.
				resourceContainer.ClearRefill();
				resourceContainer.UpdateToCurrent(currentWood, currentStone, currentIron, currentFood, currentMoney,
					currentSouls, currentBones, currentSpirit);

				_resourcesContainer.Value = resourceContainer;
			}
		}

		/// <summary>
		/// Set by GetStoragesQuery and cleared by Dispose; while true the cached query is returned.
		/// </summary>
		private static bool _storagesQueryInitialized;
		/// <summary>
		/// Query over storage entities, built once and reused by every update call.
		/// </summary>
		private static EntityQuery _storagesQueryCached;
		
		/// <summary>
		/// Static and shared by every system that calls into this class until Dispose resets it.
		/// </summary>
		private static CurrentResourceEntityContainer _entityContainer;

		/// <summary>
		/// Convenience overload for callers that don't need the ResourceChangeResult; a default
		/// reference makes the main overload allocate and free its own.
		/// </summary>
		public static void RunUpdateResource(
			this SystemBase system,
			NativeReference<ResourcesChangeTracker> resourcesContainer,
			EntityCommandBuffer ecb)
		{
			RunUpdateResource(system, resourcesContainer, default, ecb);
		}

		/// <summary>
		/// Runs the whole storage pipeline on the main thread and finishes before returning, so the
		/// tracker, storages, current values and changeResult are all updated when this returns.
		/// </summary>
		public static void RunUpdateResource(
			this SystemBase system,
			NativeReference<ResourcesChangeTracker> resourcesContainer,
			NativeReference<ResourceChangeResult> changeResult,
			EntityCommandBuffer ecb)
		{
			// A default changeResult is not created; a temporary one is allocated below so
			// ApplyResourceChanges always has a target, and only that owned one is disposed at the
			// end.
			var changeResultInitialized = changeResult.IsCreated;

			// -1 means no storage with spirit capacity was found; GatherStoragesData moves it to 0
			// at the first such storage, and ApplyResourceChanges allows no spirit change while it
			// is negative.
			var spiritLimits = new NativeReference<int>(Allocator.TempJob){Value = -1};
			var resourceChanges = new NativeReference<ResourceChanges>(Allocator.TempJob){Value = default};
			var originResourceChanges = new NativeReference<ResourceChanges>(Allocator.TempJob) { Value = default };
			var resourceRefill = new NativeReference<ResourceChanges>(Allocator.TempJob){Value = default};
			var averageLimits = new NativeReference<AverageLimits>(Allocator.TempJob){Value = default};
			var storagesData = new NativeReference<StoragesData>(Allocator.TempJob){Value = default};
			
			if (!changeResultInitialized)
			{
				changeResult = new NativeReference<ResourceChangeResult>(Allocator.TempJob);
			}
			
			// The same cached query is used by the gather pass and both update passes, so they
			// walk the same set of storages.
			var storagesQuery = GetStoragesQuery(system);
			
			// Order matters: each job reads the NativeReferences the previous one wrote, and Run
			// completes each before the next starts.
			CalculateResourceChanges.GetJob(system, resourceChanges, originResourceChanges, resourcesContainer, resourceRefill)
				.Run();
			// Sums counts, capacities and stored amounts across all storages for the average
			// calculation.
			GatherStoragesData.GetJob(system, spiritLimits, resourceChanges, resourceRefill, storagesData).Run(storagesQuery);
			// Turns the totals into per-storage caps and nets spending against refill in the
			// pending amounts.
			CalculateAveragePerStorage.GetJob(storagesData, averageLimits, resourceChanges, resourceRefill).Run();
			// First pass spreads the amounts evenly, capped per storage. Example: +10 wood over
			// three storages gives an average of ceil(10/3) = 4, placed as 4, 4, then 2.
			UpdateResourceStorages.GetJob(system, averageLimits, resourceChanges, resourceRefill).Run(storagesQuery);
			// Second pass gets a default, uncreated reference, so its averages are zero and
			// uncapped; it places whatever the first pass left, e.g. when one storage in the
			// example had room for only 1.
			UpdateResourceStorages.GetJob(system, default, resourceChanges, resourceRefill).Run(storagesQuery);
			// Applies what was really placed to the current values and fills changeResult.
			ApplyResourceChanges.GetJob(system, spiritLimits, resourceChanges, originResourceChanges, resourceRefill, 
				resourcesContainer, changeResult, ecb).Run();
			
			// All jobs above have completed through Run, so the temporaries can be freed at once.
			spiritLimits.Dispose();
			resourceChanges.Dispose();
			originResourceChanges.Dispose();
			resourceRefill.Dispose();
			averageLimits.Dispose();
			storagesData.Dispose();
			if (!changeResultInitialized)
			{
				changeResult.Dispose();
			}
		}

		/// <summary>
		/// Appends one stat row for dayIndex, synchronously.
		/// </summary>
		public static void RunUpdateResourceStat(SystemBase system, int dayIndex) => CollectResourceStatJob.Run(system, dayIndex);

		/// <summary>
		/// Schedules the same begin job as ScheduleBeginUpdateResource after jobHandle.
		/// </summary>
		public static JobHandle ScheduleBeginReadResource(this SystemBase system, NativeReference<ResourcesChangeTracker>  resourcesContainer, JobHandle jobHandle) => 
			BeginResourceUpdatesJob.GetJob(system, resourcesContainer).Schedule(jobHandle);

		public static JobHandle ScheduleBeginUpdateResource(this SystemBase system, NativeReference<ResourcesChangeTracker>  resourcesContainer, JobHandle jobHandle) 
			=> BeginResourceUpdatesJob.GetJob(system, resourcesContainer).Schedule(jobHandle);

		/// <summary>
		/// Scheduled overload without a result target; a default reference makes the main overload
		/// allocate and free its own.
		/// </summary>
		public static JobHandle ScheduleEndUpdateResource(
			this SystemBase system,
			NativeReference<ResourcesChangeTracker>  resourcesContainer,
			EntityCommandBuffer ecb,
			JobHandle jobHandle) => ScheduleEndUpdateResource(system, resourcesContainer, default, ecb, jobHandle);

		/// <summary>
		/// Same pipeline as RunUpdateResource, chained as job dependencies; the caller must
		/// complete or depend on the returned handle before reading the tracker, storages or
		/// changeResult.
		/// </summary>
		public static JobHandle ScheduleEndUpdateResource(
			this SystemBase system,
			NativeReference<ResourcesChangeTracker>  resourcesContainer,
			NativeReference<ResourceChangeResult> changeResult,
			EntityCommandBuffer ecb,
			JobHandle jobHandle)
		{
			var unchangedSpiritLimits = new NativeReference<int>(Allocator.TempJob){Value = -1};
			var resourceChanges = new NativeReference<ResourceChanges>(Allocator.TempJob){Value = default};
			var originResourceChanges = new NativeReference<ResourceChanges>(Allocator.TempJob){Value = default};
			var resourceRefill = new NativeReference<ResourceChanges>(Allocator.TempJob){Value = default};
			var unchangedAverageLimits = new NativeReference<AverageLimits>(Allocator.TempJob){Value = default};
			var storagesData = new NativeReference<StoragesData>(Allocator.TempJob){Value = default};
			// Checked before any replacement, so the caller's own reference is never disposed
			// here.
			var changeResultInitialized = changeResult.IsCreated;
			
			if (!changeResultInitialized)
			{
				changeResult = new NativeReference<ResourceChangeResult>(Allocator.TempJob);
			}
			
			var storagesQuery = GetStoragesQuery(system);
			
			jobHandle = CalculateResourceChanges.GetJob(system, resourceChanges, originResourceChanges, resourcesContainer, resourceRefill)
				.Schedule(jobHandle);
			// IJobEntityBatch.Schedule (not ScheduleParallel) walks the chunks one after another,
			// which the running totals in GatherStoragesData need.
			jobHandle = GatherStoragesData.GetJob(system, unchangedSpiritLimits, resourceChanges, resourceRefill, storagesData)
				.Schedule(storagesQuery, jobHandle);
			jobHandle = CalculateAveragePerStorage.GetJob(storagesData, unchangedAverageLimits, resourceChanges, resourceRefill)
				.Schedule(jobHandle);
			// Capped pass, then the uncapped pass below on the same storages, as in
			// RunUpdateResource.
			jobHandle =  UpdateResourceStorages.GetJob(system, unchangedAverageLimits, resourceChanges, resourceRefill)
				.Schedule(storagesQuery, jobHandle);
			jobHandle = UpdateResourceStorages.GetJob(system, default, resourceChanges, resourceRefill)
				.Schedule(storagesQuery, jobHandle);

			jobHandle = ApplyResourceChanges.GetJob(system, unchangedSpiritLimits, resourceChanges, originResourceChanges, resourceRefill, 
				resourcesContainer, changeResult, ecb).Schedule(jobHandle);
			// Each Dispose is scheduled after the last job, so the temporaries live until the
			// whole chain has finished and the returned handle covers the cleanup too.
			jobHandle = unchangedSpiritLimits.Dispose(jobHandle);
			jobHandle = resourceChanges.Dispose(jobHandle);
			jobHandle = originResourceChanges.Dispose(jobHandle);
			jobHandle = resourceRefill.Dispose(jobHandle);
			jobHandle = unchangedAverageLimits.Dispose(jobHandle);
			jobHandle = storagesData.Dispose(jobHandle);
			
			if (!changeResultInitialized)
			{
				jobHandle = changeResult.Dispose(jobHandle);
			}
			
			return jobHandle;
		}

		/// <summary>
		/// Read-modify-write, since the indexer returns a copy; a negative amount lowers the value,
		/// as ApplyResourceChanges passes signed deltas through IncreaseAmount.
		/// </summary>
		public static void ChangeCurrentResourceValue<TResourceType>(this ComponentDataFromEntity<TResourceType> uiResourceData, Entity uiResourceEntity, int amount) 
			where TResourceType : struct, IComponentData, IUserUIResource
		{
			var userUIResourceType = uiResourceData[uiResourceEntity];
			userUIResourceType.IncreaseAmount(amount);
			uiResourceData[uiResourceEntity] = userUIResourceType;
		}

		/// <summary>
		/// Signed per-resource amounts still waiting to go into or come out of storages; money and
		/// souls are not stored, so they have no field here.
		/// </summary>
		internal struct ResourceChanges
		{
			public int woodChange;
			public int stoneChange;
			public int ironChange;
			public int foodChange;
			public int bonesChange;
			public int spiritChange;
			
			/// <summary>
			/// Field-by-field difference, used to subtract what is still pending from the original
			/// change.
			/// </summary>
			public static ResourceChanges operator -(ResourceChanges a, ResourceChanges b) =>
				new ResourceChanges
				{
					woodChange = a.woodChange - b.woodChange,
					stoneChange = a.stoneChange - b.stoneChange,
					ironChange = a.ironChange - b.ironChange,
					foodChange = a.foodChange - b.foodChange,
					bonesChange = a.bonesChange - b.bonesChange,
					spiritChange = a.spiritChange - b.spiritChange
				};

			/// <summary>
			/// Wood, stone and iron are grouped because they share one storage capacity.
			/// </summary>
			public bool HasWsiChanges() => woodChange != 0 || stoneChange != 0 || ironChange != 0;
			public bool HasFoodChanges() => foodChange != 0;
			public bool HasBonesChanges() => bonesChange != 0;
			public bool HasSpiritChanges() => spiritChange != 0;

			public bool HasChanges() => HasWsiChanges() || HasFoodChanges() || HasBonesChanges() || HasSpiritChanges();
			/// <summary>
			/// Spirit is not part of this check.
			/// </summary>
			public bool HasPositiveChanges => foodChange > 0 || stoneChange > 0 || ironChange > 0 || woodChange > 0 || bonesChange > 0;
		}

		/// <summary>
		/// Per-storage caps from CalculateAveragePerStorage that ProcessChange uses; zero means no
		/// cap. Wood, stone and iron keep separate add and spend caps because restricted storages
		/// are left out of the add counts.
		/// </summary>
		internal struct AverageLimits
		{
			public int averageWoodAdd;
			public int averageStoneAdd;
			public int averageIronAdd;
			
			public int averageWoodSpend;
			public int averageStoneSpend;
			public int averageIronSpend;
			
			/// <summary>
			/// Food and bones use one signed field each: negative when the net result is spending,
			/// positive when adding.
			/// </summary>
			public int averageFood;
			public int averageBones;
		}

		/// <summary>
		/// Totals over all queried storages for one update.
		/// </summary>
		internal struct StoragesData
		{
			/// <summary>
			/// The Add counts and capacities leave out chunks restricted for that resource, while
			/// the Spend counts include every storage holding it.
			/// </summary>
			public int woodStoragesCountAdd;
			public int woodStoragesCountSpend;
			public int woodCapacityAdd;
			public int woodValue;
			
			public int stoneStoragesCountAdd;
			public int stoneStoragesCountSpend;
			public int stoneCapacityAdd;
			public int stoneValue;
			
			public int ironStoragesCountAdd;
			public int ironStoragesCountSpend;
			public int ironCapacityAdd;
			public int ironValue;
			
			/// <summary>
			/// Food and bones have no restriction, so one count serves both adding and spending.
			/// </summary>
			public int foodStoragesCount;
			public int foodCapacity;
			public int foodValue;
			
			public int bonesStoragesCount;
			public int bonesCapacity;
			public int bonesValue;
		}
		
		/// <summary>
		/// Computes the pending change as tracker value minus current value, e.g. tracker wood 120
		/// against current 100 gives +20 to put into storages, and stores a second copy that later
		/// jobs leave unchanged.
		/// </summary>
		[BurstCompile]
		private struct CalculateResourceChanges : IJob
		{
			[ReadOnly] private NativeReference<ResourcesChangeTracker> _resourcesContainer;
			
			[ReadOnly] private CurrentResourceEntityContainer _currentResourceEntity;
			[ReadOnly] private ComponentDataFromEntity<CurrentWood> _currentWood;
			[ReadOnly] private ComponentDataFromEntity<CurrentStone> _currentStone;
			[ReadOnly] private ComponentDataFromEntity<CurrentIron> _currentIron;
			[ReadOnly] private ComponentDataFromEntity<CurrentFood> _currentFood;
			[ReadOnly] private ComponentDataFromEntity<CurrentBones> _currentBones;
			[ReadOnly] private ComponentDataFromEntity<CurrentSpirit> _currentSpirit;
			
			[WriteOnly] private NativeReference<ResourceChanges> _resourceChanges;
			[WriteOnly] private NativeReference<ResourceChanges> _originResourceChanges;
			[WriteOnly] private NativeReference<ResourceChanges> _resourceRefill;

			public static CalculateResourceChanges GetJob(SystemBase system, NativeReference<ResourceChanges> resourceChanges, NativeReference<ResourceChanges> originResourceChanges, NativeReference<ResourcesChangeTracker> resourcesContainer, NativeReference<ResourceChanges> resourceRefill)
			{
				return new CalculateResourceChanges
				{
					_resourcesContainer = resourcesContainer,
					_currentResourceEntity = GetCurrentResourcesEntities(system),
					_currentWood = system.GetComponentDataFromEntity<CurrentWood>(),
					_currentStone = system.GetComponentDataFromEntity<CurrentStone>(),
					_currentIron = system.GetComponentDataFromEntity<CurrentIron>(),
					_currentFood = system.GetComponentDataFromEntity<CurrentFood>(),
					_currentBones = system.GetComponentDataFromEntity<CurrentBones>(),
					_currentSpirit = system.GetComponentDataFromEntity<CurrentSpirit>(),
					_resourceChanges = resourceChanges,
					_originResourceChanges = originResourceChanges,
					_resourceRefill = resourceRefill
				};
			}

			/// <summary>
			/// Changes and refill remain at the zeroed values set by the caller whenever the
			/// matching tracker part reports empty.
			/// </summary>
			public void Execute()
			{
				var resourceContainer = _resourcesContainer.Value;
				
				if (!resourceContainer.IsEmptyCurrent)
				{
					var resourceChanges = new ResourceChanges
					{
						woodChange = resourceContainer.Wood - _currentWood[_currentResourceEntity.Wood].CurrentAmount(),
						stoneChange = resourceContainer.Stone - _currentStone[_currentResourceEntity.Stone].CurrentAmount(),
						ironChange = resourceContainer.Iron - _currentIron[_currentResourceEntity.Iron].CurrentAmount(),
						foodChange = resourceContainer.Food - _currentFood[_currentResourceEntity.Food].CurrentAmount(),
						bonesChange = resourceContainer.Bones - _currentBones[_currentResourceEntity.Bones].CurrentAmount(),
						spiritChange = resourceContainer.Spirit - _currentSpirit[_currentResourceEntity.Spirit].CurrentAmount()
					};
					
					// Copy used by ApplyResourceChanges to see how much of the request the
					// storages actually absorbed.
					_resourceChanges.Value = resourceChanges;
					_originResourceChanges.Value = resourceChanges;
				}

				// Pending changes are already stored, so returning here only skips the refill
				// part.
				if (resourceContainer.IsEmptyToRefill)
				{
					return;
				}

				// Refills are taken as absolute amounts and always added to storages; spirit has
				// no refill and stays zero.
				var resourceRefill = new ResourceChanges
				{
					woodChange = math.abs(resourceContainer.WoodToRefill),
					stoneChange = math.abs(resourceContainer.StoneToRefill),
					ironChange = math.abs(resourceContainer.IronToRefill),
					foodChange = math.abs(resourceContainer.FoodToRefill),
					bonesChange = math.abs(resourceContainer.BonesToRefill)
				};
				
				_resourceRefill.Value = resourceRefill;
			}
		}

		/// <summary>
		/// Collects per-resource storage counts, capacities and stored totals, plus the summed
		/// spirit capacity, for CalculateAveragePerStorage and ApplyResourceChanges.
		/// </summary>
		[BurstCompile]
		internal struct GatherStoragesData : IJobEntityBatch
		{
			[ReadOnly] private ComponentTypeHandle<WoodRestriction> _woodRestrictionHandleRO;
			[ReadOnly] private ComponentTypeHandle<StoneRestriction> _stoneRestrictionHandleRO;
			[ReadOnly] private ComponentTypeHandle<IronRestriction> _ironRestrictionHandleRO;
			[ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseHandleRO;
			
			// resource
			[ReadOnly] private ComponentTypeHandle<WoodStorage> _woodStorageHandleRO;
			[ReadOnly] private ComponentTypeHandle<StoneStorage> _stoneStorageHandleRO;
			[ReadOnly] private ComponentTypeHandle<IronStorage> _ironStorageHandleRO;
			[ReadOnly] private ComponentTypeHandle<FoodStorage> _foodStorageHandleRO;
			[ReadOnly] private ComponentTypeHandle<BonesStorage> _bonesStorageHandleRO;
			[ReadOnly] private ComponentTypeHandle<SpiritStorage> _spiritStorageHandleRO;

			[ReadOnly] private NativeReference<ResourceChanges> _resourceChanges;
			[ReadOnly] private NativeReference<ResourceChanges> _resourceRefill;
			
			/// <summary>
			/// Running totals read at the start of each chunk and written back at its end.
			/// </summary>
			private NativeReference<StoragesData> _storagesDataRW;
			/// <summary>
			/// Starts at -1 from the caller and only grows once a storage with spirit capacity is
			/// seen.
			/// </summary>
			private NativeReference<int> _spiritLimitRW;

			public static GatherStoragesData GetJob(SystemBase system, NativeReference<int> spiritLimit, NativeReference<ResourceChanges> resourceChanges, NativeReference<ResourceChanges> resourceRefill, NativeReference<StoragesData> storagesData)
			{
				return new GatherStoragesData
				{
					_woodRestrictionHandleRO = system.GetComponentTypeHandle<WoodRestriction>(true),
					_stoneRestrictionHandleRO = system.GetComponentTypeHandle<StoneRestriction>(true),
					_ironRestrictionHandleRO= system.GetComponentTypeHandle<IronRestriction>(true),
					_storageBaseHandleRO= system.GetComponentTypeHandle<StorageBase>(true),
					_woodStorageHandleRO= system.GetComponentTypeHandle<WoodStorage>(true),
					_stoneStorageHandleRO = system.GetComponentTypeHandle<StoneStorage>(true),
					_ironStorageHandleRO= system.GetComponentTypeHandle<IronStorage>(true),
					_foodStorageHandleRO= system.GetComponentTypeHandle<FoodStorage>(true),
					_bonesStorageHandleRO = system.GetComponentTypeHandle<BonesStorage>(true),
					_spiritStorageHandleRO = system.GetComponentTypeHandle<SpiritStorage>(true),
					_resourceChanges = resourceChanges,
					_resourceRefill = resourceRefill,
					_storagesDataRW = storagesData,
					_spiritLimitRW = spiritLimit
				};
			}
			
			/// <summary>
			/// Totals carry over from chunk to chunk through the references, so chunks have to be
			/// processed one at a time, as Run and Schedule do.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int chunkIndex)
			{
				// With nothing pending the totals stay zeroed, and the later jobs skip their work
				// for the same reason.
				if (!_resourceChanges.Value.HasChanges() && !_resourceRefill.Value.HasChanges())
				{
					return;
				}
				
				var storagesData = _storagesDataRW.Value;
				var spiritLimits = _spiritLimitRW.Value;
				
				var storageArray= chunk.GetNativeArray(_storageBaseHandleRO);
				// Restriction components are checked per chunk, so every storage in a restricted
				// chunk is left out of that resource's add totals.
				var isWoodRestrictedAsBuilding = chunk.Has(_woodRestrictionHandleRO);
				var isStoneRestrictedAsBuilding = chunk.Has(_stoneRestrictionHandleRO);
				var isIronRestrictedAsBuilding = chunk.Has(_ironRestrictionHandleRO);
				// Spirit capacity is summed only when spirit changes are pending and the chunk has
				// SpiritStorage; otherwise the limit stays as it is.
				var hasSpiritStorage = (_resourceRefill.Value.HasSpiritChanges() || _resourceChanges.Value.HasSpiritChanges()) && chunk.Has(_spiritStorageHandleRO);
				
				// For a chunk without the component these arrays have length zero, which the
				// checks below use to skip the resource.
				var woodStorage = chunk.GetNativeArray(_woodStorageHandleRO);
				var stoneStorage = chunk.GetNativeArray(_stoneStorageHandleRO);
				var ironStorage = chunk.GetNativeArray(_ironStorageHandleRO);
				var foodStorage = chunk.GetNativeArray(_foodStorageHandleRO);
				var bonesStorage = chunk.GetNativeArray(_bonesStorageHandleRO);

				for (var i = 0; i < storageArray.Length; i++)
				{
					var storageBase = storageArray[i];
					var data = storageBase.value.Value;

					if (woodStorage.Length > 0)
					{
						storagesData.woodStoragesCountAdd += isWoodRestrictedAsBuilding ? 0 : 1;
						storagesData.woodStoragesCountSpend++;
						// The one woodStoneIronCapacity is added to each of the wood, stone and
						// iron totals, since the three share it.
						storagesData.woodCapacityAdd += isWoodRestrictedAsBuilding ? 0 : data.woodStoneIronCapacity;
						storagesData.woodValue += woodStorage[i].CurrentAmount();
					}
					if (stoneStorage.Length > 0)
					{
						storagesData.stoneStoragesCountAdd += isStoneRestrictedAsBuilding ? 0 : 1;
						storagesData.stoneStoragesCountSpend++;
						storagesData.stoneCapacityAdd += isStoneRestrictedAsBuilding ? 0 : data.woodStoneIronCapacity;
						storagesData.stoneValue += stoneStorage[i].CurrentAmount();
					}
					if (ironStorage.Length > 0)
					{
						storagesData.ironStoragesCountAdd += isIronRestrictedAsBuilding ? 0 : 1;
						storagesData.ironStoragesCountSpend++;
						storagesData.ironCapacityAdd += isIronRestrictedAsBuilding ? 0 : data.woodStoneIronCapacity;
						storagesData.ironValue += ironStorage[i].CurrentAmount();
					}
					if (foodStorage.Length > 0)
					{
						storagesData.foodStoragesCount++;
						storagesData.foodCapacity += data.foodCapacity;
						storagesData.foodValue += foodStorage[i].CurrentAmount();
					}
					if (bonesStorage.Length > 0)
					{
						storagesData.bonesStoragesCount++;
						storagesData.bonesCapacity += data.bonesCapacity;
						storagesData.bonesValue += bonesStorage[i].CurrentAmount();
					}
					
					// Storage totals above are already counted for this entity; skipping here only
					// leaves out spirit.
					if (!hasSpiritStorage)
					{
						continue;
					}

					// Example: capacities 0, 50, 30 leave the limit at -1 after the first storage,
					// then 0 + 50 = 50, then 80.
					if (spiritLimits < 0 && data.spiritCapacity > 0)
					{
						spiritLimits = 0;
					}

					spiritLimits += data.spiritCapacity;
				}
				
				_spiritLimitRW.Value = spiritLimits;
				_storagesDataRW.Value = storagesData;
			}
		}

		/// <summary>
		/// Nets spending against refill and works out per-storage caps for each resource group that
		/// has work.
		/// </summary>
		[BurstCompile]
		private struct CalculateAveragePerStorage : IJob
		{
			[ReadOnly] private NativeReference<StoragesData> _storagesData;
			
			private NativeReference<ResourceChanges> _resourceChanges;
			private NativeReference<ResourceChanges> _resourceRefill;
			
			private NativeReference<AverageLimits> _limits;

			public static CalculateAveragePerStorage GetJob(NativeReference<StoragesData> storagesData, NativeReference<AverageLimits> limits, NativeReference<ResourceChanges> resourceChanges, NativeReference<ResourceChanges> resourceRefill)
			{
				return new CalculateAveragePerStorage
				{
					_resourceChanges = resourceChanges,
					_storagesData = storagesData,
					_limits = limits,
					_resourceRefill = resourceRefill
				};
			}
			
			/// <summary>
			/// Same early exit as GatherStoragesData, leaving the limits at zero, which means
			/// uncapped.
			/// </summary>
			public void Execute()
			{
				if (!_resourceChanges.Value.HasChanges() && !_resourceRefill.Value.HasChanges())
				{
					return;
				}
				
				var resourceChanges = _resourceChanges.Value;
				var resourceRefill = _resourceRefill.Value;
				
				var limitsValue = _limits.Value;
				var stVal = _storagesData.Value;
				
				// Checks the job's references rather than the locals, so the test uses the amounts
				// as they were before any netting in this job.
				if (_resourceChanges.Value.HasWsiChanges() || _resourceRefill.Value.HasWsiChanges())
				{
					CalcFinalChange(
						ref resourceChanges.woodChange,
						ref resourceRefill.woodChange,
						ref limitsValue.averageWoodAdd,
						ref limitsValue.averageWoodSpend,
						stVal.woodValue,
						stVal.woodCapacityAdd,
						stVal.woodStoragesCountAdd,
						stVal.woodStoragesCountSpend
						);
					
					CalcFinalChange(
						ref resourceChanges.stoneChange,
						ref resourceRefill.stoneChange,
						ref limitsValue.averageStoneAdd,
						ref limitsValue.averageStoneSpend,
						stVal.stoneValue,
						stVal.stoneCapacityAdd,
						stVal.stoneStoragesCountAdd,
						stVal.stoneStoragesCountSpend
						);
					
					CalcFinalChange(
						ref resourceChanges.ironChange,
						ref resourceRefill.ironChange,
						ref limitsValue.averageIronAdd,
						ref limitsValue.averageIronSpend,
						stVal.ironValue,
						stVal.ironCapacityAdd,
						stVal.ironStoragesCountAdd,
						stVal.ironStoragesCountSpend
						);
				}
				
				if (_resourceChanges.Value.HasFoodChanges() || _resourceRefill.Value.HasFoodChanges())
				{
					// The same field is passed as both add and spend cap, and only one of them is
					// written, so averageFood ends up signed.
					CalcFinalChange(
						ref resourceChanges.foodChange,
						ref resourceRefill.foodChange,
						ref limitsValue.averageFood,
						ref limitsValue.averageFood,
						stVal.foodValue,
						stVal.foodCapacity,
						stVal.foodStoragesCount,
						stVal.foodStoragesCount
						);
				}
				
				if (_resourceChanges.Value.HasBonesChanges() || _resourceRefill.Value.HasBonesChanges())
				{
					CalcFinalChange(
						ref resourceChanges.bonesChange,
						ref resourceRefill.bonesChange,
						ref limitsValue.averageBones,
						ref limitsValue.averageBones,
						stVal.bonesValue,
						stVal.bonesCapacity,
						stVal.bonesStoragesCount,
						stVal.bonesStoragesCount
						);
				}
				
				// The netted changes and refills are written back too, so the update passes work
				// with the reduced amounts.
				_limits.Value = limitsValue;
				
				_resourceChanges.Value = resourceChanges;
				_resourceRefill.Value = resourceRefill;
			}

			/// <summary>
			/// Counts arrive as ints and are used as floats so the division is fractional before
			/// ceil. Only one of averageAdd or averageSpend is written per call, and neither is
			/// written when there are no storages to divide by.
			/// </summary>
			private static void CalcFinalChange(
				ref int resourceChange,
				ref int resourceRefill,
				ref int averageAdd,
				ref int averageSpend,
				int currentValue,
				int totalCapacityAdd,
				float storagesCountAdd,
				float storagesCountSpend
				)
			{
				// Spending is first met from refill. Example: change -30, refill 50 gives refill
				// 20, change 0; change -50, refill 30 gives change -20, refill 0.
				if (resourceChange < 0 && resourceRefill > 0)
				{
					var spendChangeAbs = math.abs(resourceChange);
					if (resourceRefill > spendChangeAbs)
					{
						resourceRefill -= spendChangeAbs;
						resourceChange = 0;
					}
					else
					{
						resourceChange += resourceRefill;
						resourceRefill = 0;
					}
				}

				// A negative result can only remain when the refill was used up, so the spend
				// branch has no refill left to place.
				var resourceResult = resourceChange + resourceRefill;
				if (resourceResult < 0)
				{
					// With no storages the cap stays zero, so the update passes try every storage
					// without a cap.
					if (storagesCountSpend == 0)
					{
						return;
					}
					
					// Spending is limited to what is stored. Example: result -20, 100 stored, 3
					// storages gives ceil(20/3) = 7, stored as -7.
					averageSpend = (int) math.ceil(math.min(currentValue, math.abs(resourceResult)) / (float) storagesCountSpend);
					averageSpend = averageSpend * -1;
				}
				else
				{
					if (storagesCountAdd <= 0)
					{
						return;
					}
					
					// Example: result 20, capacity 500, 3 storages gives ceil(20/3) = 7; a zero
					// result gives a cap of zero, meaning uncapped.
					averageAdd = (int) math.ceil(math.min(totalCapacityAdd, resourceResult) / (float) storagesCountAdd);
				}
			}
		}

		/// <summary>
		/// Moves the pending amounts into or out of storage components, chunk by chunk, and lowers
		/// the pending amounts by what was placed.
		/// </summary>
		[BurstCompile]
		internal struct UpdateResourceStorages : IJobEntityBatch
		{
			[ReadOnly] private EntityTypeHandle _entityHandleRO;
			
			[ReadOnly] private ComponentTypeHandle<WoodRestriction> _woodRestrictionHandleRO;
			[ReadOnly] private ComponentTypeHandle<StoneRestriction> _stoneRestrictionHandleRO;
			[ReadOnly] private ComponentTypeHandle<IronRestriction> _ironRestrictionHandleRO;
			[ReadOnly] private ComponentTypeHandle<StorageBase> _storageBaseHandleRO;

			/// <summary>
			/// The uncapped pass passes a default, uncreated reference here; it is read only after
			/// the IsCreated check.
			/// </summary>
			[NativeDisableContainerSafetyRestriction] private NativeReference<AverageLimits> _averageLimits;
			[NativeDisableParallelForRestriction] private NativeReference<ResourceChanges> _resourceChanges;
			[NativeDisableParallelForRestriction] private NativeReference<ResourceChanges> _resourceRefill;

			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<WoodStorage> _woodStorageDataRW;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<StoneStorage> _stoneStorageDataRW;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<IronStorage> _ironStorageDataRW;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<FoodStorage> _foodStorageDataRW;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<BonesStorage> _bonesStorageDataRW;

			public static UpdateResourceStorages GetJob(SystemBase system, NativeReference<AverageLimits> averageLimits, NativeReference<ResourceChanges> resourceChanges, NativeReference<ResourceChanges> resourceRefill)
			{
				return new UpdateResourceStorages
				{
					_entityHandleRO = system.GetEntityTypeHandle(),
					_woodRestrictionHandleRO = system.GetComponentTypeHandle<WoodRestriction>(true),
					_stoneRestrictionHandleRO = system.GetComponentTypeHandle<StoneRestriction>(true),
					_ironRestrictionHandleRO= system.GetComponentTypeHandle<IronRestriction>(true),
					_storageBaseHandleRO= system.GetComponentTypeHandle<StorageBase>(true),
					_resourceChanges = resourceChanges,
					_averageLimits = averageLimits,
					_resourceRefill = resourceRefill,
					_woodStorageDataRW = system.GetComponentDataFromEntity<WoodStorage>(),
					_stoneStorageDataRW = system.GetComponentDataFromEntity<StoneStorage>(),
					_ironStorageDataRW = system.GetComponentDataFromEntity<IronStorage>(),
					_foodStorageDataRW = system.GetComponentDataFromEntity<FoodStorage>(),
					_bonesStorageDataRW = system.GetComponentDataFromEntity<BonesStorage>()
				};
			}
			
			/// <summary>
			/// Pending amounts are shared across chunks, so later chunks only get what earlier
			/// chunks left.
			/// </summary>
			public void Execute(ArchetypeChunk chunk, int chunkIndex)
			{
				var resourceChanges = _resourceChanges.Value;
				var resourceRefill = _resourceRefill.Value;
				
				if (!resourceRefill.HasChanges() && !resourceChanges.HasChanges())
				{
					return;
				}
				
				var entities = chunk.GetNativeArray(_entityHandleRO);
				
				// All entities in a chunk share one archetype, so the first entity stands for the
				// whole chunk.
				var hasFoodStorage= (resourceRefill.HasFoodChanges() || resourceChanges.HasFoodChanges()) && _foodStorageDataRW.HasComponent(entities[0]);
				var hasBonesStorage= (resourceRefill.HasBonesChanges() || resourceChanges.HasBonesChanges()) && _bonesStorageDataRW.HasComponent(entities[0]);
				// Only WoodStorage is checked; stone and iron storage are then read from the same
				// entity below.
				var hasWsiStorage = (resourceRefill.HasWsiChanges() || resourceChanges.HasWsiChanges()) && _woodStorageDataRW.HasComponent(entities[0]);
				
				var storageArray = chunk.GetNativeArray(_storageBaseHandleRO);

				var isWoodRestricted = chunk.Has(_woodRestrictionHandleRO);
				var isStoneRestricted = chunk.Has(_stoneRestrictionHandleRO);
				var isIronRestricted = chunk.Has(_ironRestrictionHandleRO);

				// Zero averages mean ProcessChange applies no per-storage cap.
				var averageLimits = new AverageLimits();
				if (_averageLimits.IsCreated)
				{
					averageLimits = _averageLimits.Value;
				}

				for (var i = 0; i < entities.Length; i++)
				{
					// Stops at the first entity after everything is placed, storing the pending
					// amounts before leaving the loop.
					if (!resourceRefill.HasChanges() && !resourceChanges.HasChanges())
					{
						_resourceChanges.Value = resourceChanges;
						_resourceRefill.Value = resourceRefill;
						break;
					}

					var entity = entities[i];
					var storageBase = storageArray[i];

					if (hasFoodStorage)
					{
						if (resourceRefill.HasFoodChanges() || resourceChanges.HasFoodChanges())
						{
							var foodStorage = _foodStorageDataRW[entity];
					
							// Free space comes from the capacity in the shared StorageBase data
							// minus what is already stored.
							var freeSpace = storageBase.value.Value.foodCapacity - foodStorage.stored;
							var result = ProcessChange(
								ref resourceChanges.foodChange, 
								ref resourceRefill.foodChange,
								ref freeSpace,
								ref foodStorage,
								false,
								averageLimits.averageFood,
								averageLimits.averageFood
								);

							// The component is written back only when ProcessChange changed it.
							if (result)
							{
								_foodStorageDataRW[entity] = foodStorage;
							}
						}
					}

					if (hasBonesStorage)
					{
						if (resourceRefill.HasBonesChanges() || resourceChanges.HasBonesChanges())
						{
							var bonesStorage = _bonesStorageDataRW[entity];

							var freeSpace = storageBase.value.Value.bonesCapacity - bonesStorage.stored;
							var result = ProcessChange(
								ref resourceChanges.bonesChange,
								ref resourceRefill.bonesChange,
								ref freeSpace,
								ref bonesStorage,
								false,
								averageLimits.averageBones,
								averageLimits.averageBones
							);
							
							if (result)
							{
								_bonesStorageDataRW[entity] = bonesStorage;
							}
						}
					}

					if (hasWsiStorage)
					{
						if (resourceRefill.HasWsiChanges() || resourceChanges.HasWsiChanges())
						{
							var woodStorage = _woodStorageDataRW[entity];
							var stoneStorage = _stoneStorageDataRW[entity];
							var ironStorage = _ironStorageDataRW[entity];
							// Wood, stone and iron share one capacity, so free space is what
							// remains after all three.
							var existingElements = woodStorage.stored + stoneStorage.stored + ironStorage.stored;
							var freeSpace = storageBase.value.Value.woodStoneIronCapacity - existingElements;

							// freeSpace goes by ref through all three calls: wood placed here
							// leaves less room for stone and iron, and spending frees room for the
							// next resource.
							var result = ProcessChange(
								ref resourceChanges.woodChange,
								ref resourceRefill.woodChange,
								ref freeSpace,
								ref woodStorage,
								isWoodRestricted,
								averageLimits.averageWoodAdd,
								averageLimits.averageWoodSpend
								);
							
							
							if (result)
							{
								_woodStorageDataRW[entity] = woodStorage;
							}
							
							// Order gives wood first claim on shared space, then stone, then iron.
							result = ProcessChange(
								ref resourceChanges.stoneChange,
								ref resourceRefill.stoneChange,
								ref freeSpace,
								ref stoneStorage,
								isStoneRestricted,
								averageLimits.averageStoneAdd,
								averageLimits.averageStoneSpend
								);
							
							if (result)
							{
								_stoneStorageDataRW[entity] = stoneStorage;
							}
							
							result = ProcessChange(
								ref resourceChanges.ironChange,
								ref resourceRefill.ironChange,
								ref freeSpace,
								ref ironStorage,
								isIronRestricted,
								averageLimits.averageIronAdd,
								averageLimits.averageIronSpend
								);

							if (result)
							{
								_ironStorageDataRW[entity] = ironStorage;
							}
						}
					}
				}
				
				_resourceChanges.Value = resourceChanges;
				_resourceRefill.Value = resourceRefill;
			}

			/// <summary>
			/// Returns whether the storage was changed; the refill, the pending change and the free
			/// space are updated in place for the caller.
			/// </summary>
			private static bool ProcessChange<TStorage>(
				ref int resourceChange,
				ref int resourceRefill,
				ref int freeSpace,
				ref TStorage storage,
				bool restricted,
				int averageAdd,
				int averageSpend
				) where TStorage :struct, IComponentData, IResourceStorage
			{
				// A restricted storage takes no part while this resource has something to add, and
				// in that case it is not drawn on for spending either.
				if ((resourceRefill > 0 || resourceChange > 0) && restricted)
				{
					return false;
				}
				
				bool hasChanges = false;
				// Refill is placed first. Example: refill 50, cap 20, free space 15 gives +15,
				// refill 35 and no space left.
				if (freeSpace > 0 && resourceRefill > 0)
				{
					var newAmount = resourceRefill;
					if (averageAdd != 0)
					{
						newAmount = math.min(newAmount, averageAdd);
					}
					
					var change = math.clamp(newAmount, 0, freeSpace);
					
					storage.IncreaseAmount(change);
					resourceRefill -= change;
					
					freeSpace -= change;
					hasChanges = true;
				}
						
				// Spend caps arrive negative from CalcFinalChange, hence the absolute value.
				// Example: change -20, cap -7, stored 5 gives a spend of 5, change -15, space +5.
				if (storage.CurrentAmount() > 0 && resourceChange < 0)
				{
					var resourceChangeSpend = math.abs(resourceChange);
					averageSpend = math.abs(averageSpend);

					if (averageSpend != 0)
					{
						resourceChangeSpend = math.min(resourceChangeSpend, averageSpend);
					}
							
					var change = math.min(storage.CurrentAmount(), resourceChangeSpend);
					storage.DecreaseAmount(change);

					resourceChange += change;
					freeSpace += change;
					
					hasChanges = true;
				}
				else if (freeSpace > 0 && resourceChange > 0)
				{
					// Reached only when this storage is not spending, so one storage never both
					// gives and takes the pending change in one call.
					var resourceChangeRefill = resourceChange;
					
					if (averageAdd != 0)
					{
						resourceChangeRefill = math.min(resourceChangeRefill, averageAdd);
					}
							
					var change = math.clamp(resourceChangeRefill, 0, freeSpace);
					storage.IncreaseAmount(change);

					resourceChange -= change;
					freeSpace -= change;
					
					hasChanges = true;
				}

				// False leaves the caller's copy unwritten, so untouched storages are not marked
				// as written.
				return hasChanges;
			}
		}

		/// <summary>
		/// Applies the amounts storages really took or gave to the current-resource singletons,
		/// sets money, souls and spirit from the tracker, and reports the applied deltas.
		/// </summary>
		[BurstCompile]
		private struct ApplyResourceChanges: IJob
		{
			[ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
			
			[ReadOnly] private NativeReference<ResourcesChangeTracker> _resourcesContainer;
			[ReadOnly] private NativeReference<ResourceChanges> _resourceChanges;
			[ReadOnly] private NativeReference<ResourceChanges> _resourceRefill;
			[ReadOnly] private NativeReference<ResourceChanges> _originResourceChanges;
			[ReadOnly] private NativeReference<int> _spiritLimit;
			
			[ReadOnly] private CurrentResourceEntityContainer _currentResourceEntity;
			
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentWood> _currentWood;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentStone> _currentStone;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentIron> _currentIron;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentFood> _currentFood;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentMoney> _currentMoney;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentSouls> _currentSouls;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentBones> _currentBones;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentSpirit> _currentSpirit;
			
			[WriteOnly] private NativeReference<ResourceChangeResult>  _changes;
			[WriteOnly] private EntityCommandBuffer _ecb;

			public static ApplyResourceChanges GetJob(SystemBase system, NativeReference<int> spiritLimit,
				NativeReference<ResourceChanges> resourceChanges, NativeReference<ResourceChanges> originResourceChanges, NativeReference<ResourceChanges> resourceRefill, NativeReference<ResourcesChangeTracker> resourcesContainer, NativeReference<ResourceChangeResult> changeResult, EntityCommandBuffer ecb)
			{
				return new ApplyResourceChanges
				{
					_gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
					_resourcesContainer = resourcesContainer,
					_resourceChanges = resourceChanges,
					_originResourceChanges = originResourceChanges,
					_resourceRefill = resourceRefill,
					_spiritLimit = spiritLimit,
					_currentResourceEntity = GetCurrentResourcesEntities(system),
					_currentWood = system.GetComponentDataFromEntity<CurrentWood>(),
					_currentStone = system.GetComponentDataFromEntity<CurrentStone>(),
					_currentIron = system.GetComponentDataFromEntity<CurrentIron>(), 
					_currentFood = system.GetComponentDataFromEntity<CurrentFood>(),
					_currentMoney = system.GetComponentDataFromEntity<CurrentMoney>(),
					_currentSouls = system.GetComponentDataFromEntity<CurrentSouls>(),
					_currentBones = system.GetComponentDataFromEntity<CurrentBones>(),
					_currentSpirit = system.GetComponentDataFromEntity<CurrentSpirit>(),
					_changes = changeResult,
					_ecb = ecb
				};
			}

			public void Execute()
			{
				var resourceRefill = _resourceRefill.Value;
				
				var spiritLimit = _spiritLimit.Value;
				var resourceChanges = _resourceChanges.Value;
				var originResourceChanges = _originResourceChanges.Value;
				// Applied amount is the request minus what is still pending. Example: origin +40,
				// 15 left unplaced, no refill left gives +25.
				var resultResourceChanges = originResourceChanges - resourceChanges - resourceRefill;
				
				// Each resource is written only when its delta is nonzero, so unchanged singletons
				// are not touched.
				if (resultResourceChanges.woodChange != 0)
				{
					ChangeCurrentResourceValue(_currentWood, _currentResourceEntity.Wood, resultResourceChanges.woodChange);
				}
				
				if (resultResourceChanges.stoneChange != 0)
				{
					ChangeCurrentResourceValue(_currentStone, _currentResourceEntity.Stone, resultResourceChanges.stoneChange);
				}
				
				if (resultResourceChanges.ironChange != 0)
				{
					ChangeCurrentResourceValue(_currentIron, _currentResourceEntity.Iron, resultResourceChanges.ironChange);
				}
				
				if (resultResourceChanges.foodChange != 0)
				{
					ChangeCurrentResourceValue(_currentFood, _currentResourceEntity.Food, resultResourceChanges.foodChange);
				}
				
				if (resultResourceChanges.bonesChange != 0)
				{
					ChangeCurrentResourceValue(_currentBones, _currentResourceEntity.Bones, resultResourceChanges.bonesChange);
				}

				// Money and souls have no storages, so they move straight to the tracker values.
				var currentMoneyAmount = _currentMoney[_currentResourceEntity.Money].CurrentAmount();
				var currentSoulsAmount = _currentSouls[_currentResourceEntity.Souls].CurrentAmount();
				var currentSpiritAmount = _currentSpirit[_currentResourceEntity.Spirit].CurrentAmount();

				var resourcesTracker = _resourcesContainer.Value;
				var moneyChange = resourcesTracker.Money - currentMoneyAmount;
				var soulsChange = resourcesTracker.Souls - currentSoulsAmount;
				// Spirit can rise only to the limit. Example: limit 100, current 80, tracker 130
				// asks +50 and gets +20; a negative limit allows no spirit change.
				var spiritChange = spiritLimit >= 0
					? math.clamp(resourcesTracker.Spirit - currentSpiritAmount, int.MinValue, spiritLimit - currentSpiritAmount)
					: 0;

				var hasMoneyChanges = moneyChange != 0;
				var hasSoulsChanges = soulsChange != 0;
				var hasSpiritChanges = spiritChange != 0;

				// Worked out before the writes below, so it covers storage deltas and the three
				// direct resources.
				var hasChanges = resultResourceChanges.HasChanges() || hasMoneyChanges || hasSoulsChanges || hasSpiritChanges;

				if (hasMoneyChanges)
				{
					ChangeCurrentResourceValue(_currentMoney, _currentResourceEntity.Money, moneyChange);
				}

				if (hasSoulsChanges)
				{
					ChangeCurrentResourceValue(_currentSouls, _currentResourceEntity.Souls, soulsChange);
				}

				if (hasSpiritChanges)
				{
					ChangeCurrentResourceValue(_currentSpirit, _currentResourceEntity.Spirit, spiritChange);
				}

				// With nothing changed, changeResult is left unwritten and no game-state update is
				// queued.
				if (!hasChanges)
				{
					return;
				}

				// Holds the deltas applied above, so the caller can read what actually happened.
				_changes.Value = new ResourceChangeResult
				{
					Wood = resultResourceChanges.woodChange,
					Stone = resultResourceChanges.stoneChange,
					Iron = resultResourceChanges.ironChange,
					Food = resultResourceChanges.foodChange,
					Money = moneyChange,
					Spirit = spiritChange,
					Bones = resultResourceChanges.bonesChange
				};
				// Recorded on the command buffer, so it takes effect when that buffer is played
				// back.
				_gameStateArchetypesStorage.UpdateGameState(_ecb, GameStateUpdateTaskType.Resources);
			}
		}

		/// <summary>
		/// Appends one ResourceStatData row for a day to the DayStats list of the
		/// ResourceStatSingleton, reading and clearing each resource's daily changes.
		/// </summary>
		[BurstCompile]
		private struct CollectResourceStatJob : IJob
		{
			[ReadOnly] private int _dayIndex;
			[ReadOnly] private int _currentPopulation;
			
			[ReadOnly] private CurrentResourceEntityContainer _currentResourceEntity;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentWood> _currentWood;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentStone> _currentStone;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentIron> _currentIron;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentFood> _currentFood;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentMoney> _currentMoney;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentSouls> _currentSouls;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentBones> _currentBones;
			[NativeDisableParallelForRestriction] private ComponentDataFromEntity<CurrentSpirit> _currentSpirit;
			
			/// <summary>
			/// Taken from the singleton when the job is built, so Add appends to the shared list.
			/// </summary>
			private NativeList<ResourceStatData> _dayStats;
			
			/// <summary>
			/// Population is read on the main thread when the job is built, not when it executes.
			/// </summary>
			public static void Run(SystemBase system, int dayIndex)
			{
				var job = new CollectResourceStatJob
				{
					_dayIndex = dayIndex,
					_currentResourceEntity = ResourceUtility.GetCurrentResourcesEntities(system),
					_currentPopulation = GameState.CommonState.populationValue,
					_currentWood = system.GetComponentDataFromEntity<CurrentWood>(),
					_currentStone = system.GetComponentDataFromEntity<CurrentStone>(),
					_currentIron = system.GetComponentDataFromEntity<CurrentIron>(),
					_currentFood = system.GetComponentDataFromEntity<CurrentFood>(),
					_currentMoney = system.GetComponentDataFromEntity<CurrentMoney>(),
					_currentSouls = system.GetComponentDataFromEntity<CurrentSouls>(),
					_currentBones = system.GetComponentDataFromEntity<CurrentBones>(),
					_currentSpirit = system.GetComponentDataFromEntity<CurrentSpirit>(),
					_dayStats = system.GetSingleton<ResourceStatSingleton>().Container.DayStats
				};
				
				// Called before Run, which then appends to the singleton's list.
				SharedNativeContainersUtility.CompleteDependencies<ResourceStatSingleton>(system);
				job.Run();
			}

			/// <summary>
			/// Resources without daily changes keep their default value in the row.
			/// </summary>
			public void Execute()
			{
				var resourceStat = new ResourceStatData
				{
					Day = _dayIndex
				};
				
				CollectChanges(_currentResourceEntity.Wood, _currentWood, ref resourceStat.Wood);
				CollectChanges(_currentResourceEntity.Stone, _currentStone, ref resourceStat.Stone);
				CollectChanges(_currentResourceEntity.Iron, _currentIron, ref resourceStat.Iron);
				CollectChanges(_currentResourceEntity.Food, _currentFood, ref resourceStat.Food);
				CollectChanges(_currentResourceEntity.Money, _currentMoney, ref resourceStat.Money);
				CollectChanges(_currentResourceEntity.Souls, _currentSouls, ref resourceStat.Souls);
				CollectChanges(_currentResourceEntity.Bones, _currentBones, ref resourceStat.Bones);
				CollectChanges(_currentResourceEntity.Spirit, _currentSpirit, ref resourceStat.Spirit);
				resourceStat.Population = _currentPopulation;

				_dayStats.Add(ref resourceStat);
			}

			/// <summary>
			/// Copies the whole component into the stat only when it has daily changes, then clears
			/// those changes and writes the component back.
			/// </summary>
			private bool CollectChanges<TResourceType>(Entity e, ComponentDataFromEntity<TResourceType> resourceData, ref TResourceType statData)
				where TResourceType : struct, IComponentData, IUserUIResource
			{
				var currentResource = resourceData[e];
				if (!currentResource.HasDailyChanges())
				{
					return false;
				}

				statData = currentResource;
				currentResource.ClearDailyChanges();
				resourceData[e] = currentResource;
				return true;
			}
		}
		
		/// <summary>
		/// Clears both caches, so the next call fetches the singletons and builds the query again.
		/// </summary>
		public static void Dispose()
		{
			_storagesQueryInitialized = false;
			_entityContainer = default;
		}

		/// <summary>
		/// First call needs exactly one entity for each of the eight components; later calls return
		/// the cache whatever system asks until Dispose.
		/// </summary>
		private static CurrentResourceEntityContainer GetCurrentResourcesEntities(SystemBase system)
		{
			if (_entityContainer.IsInitialized)
			{
				return _entityContainer;
			}
			
			var wo = system.GetSingletonEntity<CurrentWood>();
			var st = system.GetSingletonEntity<CurrentStone>();
			var ir = system.GetSingletonEntity<CurrentIron>();
			var fd = system.GetSingletonEntity<CurrentFood>();
			var mo = system.GetSingletonEntity<CurrentMoney>();
			var so = system.GetSingletonEntity<CurrentSouls>();
			var bo = system.GetSingletonEntity<CurrentBones>();
			var sp = system.GetSingletonEntity<CurrentSpirit>();
			_entityContainer = new CurrentResourceEntityContainer(wo, st, ir, fd, mo, so, bo, sp);
			
			return _entityContainer;
		}
		
		/// <summary>
		/// Storages are entities with StorageBase and at least one storage component, excluding
		/// those under construction, being destroyed or disabled.
		/// </summary>
		private static EntityQuery GetStoragesQuery(SystemBase system)
		{
			if (_storagesQueryInitialized)
			{
				return _storagesQueryCached;
			}
			
			// Set before the query is built; the cached query is returned on every later call
			// until Dispose.
			_storagesQueryInitialized = true;

			var em = system.EntityManager;

			// All needs StorageBase, Any needs at least one of the six storage types, and None
			// leaves out any entity with one of the listed components.
			EntityQueryDesc[] queryDesc =
			{
				new EntityQueryDesc
				{
					All = new ComponentType[]
					{
						ComponentType.ReadOnly<StorageBase>()
					},
					Any = new ComponentType[]
					{
						ComponentType.ReadOnly<FoodStorage>(),
						ComponentType.ReadOnly<WoodStorage>(),
						ComponentType.ReadOnly<StoneStorage>(),
						ComponentType.ReadOnly<IronStorage>(),
						ComponentType.ReadOnly<BonesStorage>(),
						ComponentType.ReadOnly<SpiritStorage>()
					},
					None = new ComponentType[]
					{
						ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
						ComponentType.ReadOnly<BuildingDestroyRequest>(),
						ComponentType.ReadOnly<DelayedDestroy>(),
						ComponentType.ReadOnly<UndeadDisabled>(),
						ComponentType.ReadOnly<InConstruction>()
					}
				}
			};

			// The query comes from ManualQueryCache for this EntityManager, and the static field
			// keeps it for later calls.
			_storagesQueryCached = ManualQueryCache.GetOrCacheQuery(em, queryDesc);
			return _storagesQueryCached;
		}
	}
}
