/*
 * Advances the construction, upgrade and repair of matching buildings each simulation tick and
 * charges repairs against a shared resource tracker. The system chains three scheduled steps
 * through Dependency: a resource begin step, SelfConstructionJob, and a resource end step handed
 * ChangeCommandBuffer, all sharing one persistent NativeReference. For each entity the job copies
 * components into CurrentInfo and lets CanBeRepaired decide whether work may run this tick. It
 * then raises health, accrues repair cost and spends it in whole units, and adds work. On
 * completion it sets Done and drops the entity from the construction queue, then writes components
 * back. Upgrades gain work but never health.
 */
using Attributes;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Systems.ComponentSystemGroups;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;
using Health = Components.Health;
using HealthBase = Components.HealthBase;
using PriceBase = Components.PriceBase;

namespace Systems.ConstructionSystems
{
    [UpdateBefore(typeof(ResourceStacksSystem))]
    [FactionSystem(GameFaction.Undead)]
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    public class SelfConstructionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches buildings that carry a ConstructionWorkCollector and at least one of InUpgrade,
        /// InConstruction or InRepair, skipping those with BuildingDestroyRequest, UndeadDisabled
        /// or DelayedDestroy.
        /// </summary>
        private EntityQuery _query;

        /// <summary>
        /// Shared resource tracker allocated once for the system's lifetime; every step of the
        /// update chain reads or writes it, and OnDestroy releases it.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // OnUpdate is skipped entirely while no GameRunningSingleton exists, so no work,
            // health or repair cost accrues outside a running game.
            RequireSingletonForUpdate<GameRunningSingleton>();

            var queryDescription = new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Components.Health>(),
                    ComponentType.ReadOnly<Unity.Transforms.Rotation>(),
                    ComponentType.ReadOnly<Components.HealthBase>(),
                    ComponentType.ReadOnly<Unity.Transforms.Translation>(),
                    ComponentType.ReadOnly<Orientation>(),
                    ComponentType.ReadOnly<Unity.Transforms.LocalToWorld>(),
                    ComponentType.ReadOnly<ConstructionWorkCollector>()
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<InUpgrade>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<InRepair>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<UndeadDisabled>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            };
            _query = GetEntityQuery(queryDescription);

            // Persistent allocation because the container outlives single frames and is handed to
            // jobs on every update; ClearMemory starts every resource count at zero.
            _resourcesContainer =
                new NativeReference<ResourcesChangeTracker>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
        }

        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            // IsCreated guards against disposing a container that was never allocated.
            if (_resourcesContainer.IsCreated)
            {
                _resourcesContainer.Dispose();
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The three steps must stay in this order and chained on Dependency: the job reads
            // stock and records spending in _resourcesContainer between the begin and end steps,
            // and a step scheduled without the previous handle could touch the container at the
            // same time.
            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, _resourcesContainer, Dependency);

            Dependency = SelfConstructionJob.Schedule(this, _query, Dependency,
                _resourcesContainer);

            // The end step receives ChangeCommandBuffer, so whatever it writes through that buffer
            // is played back by that command buffer system rather than inside this update.
            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, ChangeCommandBuffer, Dependency);
        }

        /// <summary>
        /// Burst-compiled per-batch job; all inputs are gathered in Schedule on the main thread,
        /// and per-entity work goes through CurrentInfo so each component is read once and written
        /// once.
        /// </summary>
        [BurstCompile]
        internal struct SelfConstructionJob : IJobEntityBatch
        {
            /// <summary>
            /// Lookup for the construction queue buffer on its singleton entity; an entry is
            /// removed here when a building finishes.
            /// </summary>
            private BufferFromEntity<ConstructionQueueBuffer> _constructionQueueBufferBufferRW;

            /// <summary>
            /// Written back per entity after the state bits and work amount change.
            /// </summary>
            private ComponentTypeHandle<ConstructionWorkCollector> _constructionWorkCollectorHandleRW;

            /// <summary>
            /// Holds the fractional repair prices accrued between ticks; read and written through
            /// CurrentInfo.
            /// </summary>
            private ComponentTypeHandle<RepairPersistentCollector> _repairPersistentCollectorHandleRW;

            /// <summary>
            /// Health is raised here during construction and repair and written back for every
            /// entity.
            /// </summary>
            private ComponentTypeHandle<Health> _healthHandleRW;

            /// <summary>
            /// Keyed by the research entity stored in ResearchAffectedData.affect; when that entity
            /// has the component, its health data replaces the building's own base health.
            /// </summary>
            [ReadOnly]
            private ComponentDataFromEntity<ResearchHealthAffectData> _researchHealthAffectDataDataRO;

            [ReadOnly]
            private ComponentTypeHandle<ResearchAffectedData> _researchAffectedDataHandleRO;

            [ReadOnly]
            private ComponentTypeHandle<HealthBase> _healthBaseHandleRO;

            [ReadOnly]
            private ComponentTypeHandle<PriceBase> _priceBaseHandleRO;

            /// <summary>
            /// Used only to test whether a chunk has InUpgrade; no values are read.
            /// </summary>
            [ReadOnly]
            private ComponentTypeHandle<InUpgrade> _inUpgradeHandleRO;

            /// <summary>
            /// As with InUpgrade, only presence matters, and it marks the whole chunk as under
            /// repair.
            /// </summary>
            [ReadOnly]
            private ComponentTypeHandle<InRepair> _inRepairHandleRO;

            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;

            /// <summary>
            /// Same NativeReference as the system's; spending is written back into it entity by
            /// entity, so later entities in the run see the reduced stock.
            /// </summary>
            private NativeReference<ResourcesChangeTracker> _resourcesContainer;
            /// <summary>
            /// The single entity holding ConstructionQueueBuffer, resolved at schedule time.
            /// </summary>
            private Entity _constructionQueueBufferEntity;
            /// <summary>
            /// Snapshot taken when scheduling, so every entity in the run uses the same tick
            /// budget.
            /// </summary>
            private float _workersPerformancePerSecond;
            /// <summary>
            /// Session time compared with Health.underAttackTimerEnd to pause repairs.
            /// </summary>
            private float _elapsedTime;
            /// <summary>
            /// Frame delta; the work per tick is _workersPerformancePerSecond multiplied by this
            /// value.
            /// </summary>
            private float _deltaTime;

            /// <summary>
            /// Builds the job from the system's handles and singletons and chains it after
            /// dependency. GetSingletonEntity and GetSingleton need exactly one matching entity
            /// each and throw on the main thread otherwise, before anything is scheduled.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle dependency,
                NativeReference<ResourcesChangeTracker> resourcesContainer)
            {
                // Schedule rather than ScheduleParallel runs batches one after another on a single
                // worker; the per-entity read-modify-write of the shared container and the queue
                // buffer edits depend on that.
                dependency = new SelfConstructionJob
                    {
                        _constructionQueueBufferBufferRW = system.GetBufferFromEntity<ConstructionQueueBuffer>(),
                        _constructionWorkCollectorHandleRW =
                            system.GetComponentTypeHandle<ConstructionWorkCollector>(false),
                        _repairPersistentCollectorHandleRW =
                            system.GetComponentTypeHandle<RepairPersistentCollector>(false),
                        _healthHandleRW = system.GetComponentTypeHandle<Health>(false),
                        _researchHealthAffectDataDataRO =
                            system.GetComponentDataFromEntity<ResearchHealthAffectData>(true),
                        _researchAffectedDataHandleRO = system.GetComponentTypeHandle<ResearchAffectedData>(true),
                        _healthBaseHandleRO = system.GetComponentTypeHandle<HealthBase>(true),
                        _priceBaseHandleRO = system.GetComponentTypeHandle<PriceBase>(true),
                        _inUpgradeHandleRO = system.GetComponentTypeHandle<InUpgrade>(true),
                        _inRepairHandleRO = system.GetComponentTypeHandle<InRepair>(true),
                        _entityHandleRO = system.GetEntityTypeHandle(),
                        _resourcesContainer = resourcesContainer,
                        _constructionQueueBufferEntity = system.GetSingletonEntity<ConstructionQueueBuffer>(),
                        _workersPerformancePerSecond =
                            system.GetSingleton<CitizensLifecycleSingleton>().workersPerformancePerSecond,
                        _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime,
                        _deltaTime = system.Time.DeltaTime
                    }
                    .Schedule(query, dependency);

                return dependency;
            }

            /// <summary>
            /// One CurrentInfo per batch caches the chunk arrays and presence flags; each entity is
            /// then loaded, processed and written back in that order.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var currentInfo = new CurrentInfo(ref batchInChunk, ref this, batchIndex);

                for (int i = 0; i < batchInChunk.Count; i++)
                {
                    // Must come before processing: it overwrites the writable copies with this
                    // entity's values so nothing carries over from the previous entity.
                    currentInfo.InitPerEntityData(i);

                    ConstructProcessingCheck(ref currentInfo);

                    // Runs even when processing stopped early; the copies are then unchanged, so
                    // the write leaves the entity as it was.
                    currentInfo.WriteEntityDataBack();
                }
            }

            /// <summary>
            /// Works on a local copy of the collector, which is stored back into CurrentInfo only
            /// at the end of a productive tick.
            /// </summary>
            private void ConstructProcessingCheck(ref CurrentInfo data)
            {
                var workCollector = data.ConstructionWorkCollector;
                // Example: 2 work per second at a 0.5 s delta gives 1 work; with
                // WorkAmountRequired 10 the tick covers 0.1 of the job. A zero WorkAmountRequired
                // with positive performance divides to infinity and clamps to 1.
                float workerPerfomance = _workersPerformancePerSecond * _deltaTime;
                float workAmountToAddPercent = math.clamp(workerPerfomance / workCollector.WorkAmountRequired, 0f, 1f);

                // if building construction done already (or wasn't initialized somehow), just stop the process
                if (BuildingConstructionDone(ref data) ||
                    !CanBeRepaired(ref data,
                        workAmountToAddPercent,
                        out bool isRepair,
                        out float repairWoodPrice,
                        out float repairStonePrice,
                        out float repairIronPrice,
                        out float repairMoneyPrice,
                        out float repairSpiritPrice,
                        out float repairBonesPrice))
                {
                    // Early exit leaves health, collector and stock untouched for this tick; a
                    // repair blocked by attack or cost gains neither health nor work.
                    return;
                }

                // Started is set on the first productive tick only, after the checks have passed.
                SetStartConstructionState(ref data, ref workCollector);
                // Health is raised before repair cost is booked, and its fullHealth result decides
                // repair completion below.
                DoHealthIncreaseOnConstruction(ref data, workAmountToAddPercent, out bool fullHealth);

                if (isRepair)
                {
                    // Adds this tick's fractional price and spends only whole units; the prices
                    // were already checked as affordable in CanBeRepaired.
                    DoRepairProcess(ref data,
                        repairWoodPrice,
                        repairStonePrice,
                        repairIronPrice,
                        repairMoneyPrice,
                        repairSpiritPrice,
                        repairBonesPrice);
                }

                // Work accrues on every productive tick, repairs included, though repair
                // completion hinges on health.
                workCollector.WorkAmountDone += workerPerfomance;

                // A repair ends at full health whatever WorkAmountDone reads. Construction and
                // upgrade end only when both Started and InProgress are set and the work amount is
                // filled, so an upgrade, which never gains health, always ends on work alone.
                if ((isRepair & fullHealth) ||
                    workCollector.IsAllBitSet(ConstructionState.Started | ConstructionState.InProgress) &&
                    workCollector.WorkAmountFullyFilled)
                {
                    // Repairs that finish also receive Done and leave the construction queue.
                    MarkConstructionDone(ref data, ref workCollector);

                    if (isRepair & fullHealth)
                    {
                        // Charges the fractions left over from DoRepairProcess once the repair has
                        // finished.
                        FinalizeRepairResourcesSpent(ref data);
                    }
                }

                // The local copy carries the changes from SetStartConstructionState and
                // MarkConstructionDone; without this store they would be lost.
                data.ConstructionWorkCollector = workCollector;
            }

            /// <summary>
            /// Once Done is set, this job never clears it, so the building is skipped on later
            /// ticks.
            /// </summary>
            private static bool BuildingConstructionDone(ref CurrentInfo data)
            {
                return data.ConstructionWorkCollector.IsBitSet(ConstructionState.Done);
            }

            /// <summary>
            /// Returns true when work may run. Non-repair work is always allowed and costs nothing
            /// here, so isRepair stays false and every price stays zero.
            /// </summary>
            private bool CanBeRepaired(ref CurrentInfo data, float workAmountToAddPercent, out bool isRepair,
                out float repairWoodPrice, out float repairStonePrice, out float repairIronPrice,
                out float repairMoneyPrice, out float repairSpiritPrice, out float repairBonesPrice)
            {
                // The out values are assigned first so that every return path leaves them defined.
                repairWoodPrice = 0f;
                repairStonePrice = 0f;
                repairIronPrice = 0f;
                repairMoneyPrice = 0f;
                repairSpiritPrice = 0f;
                repairBonesPrice = 0f;
                isRepair = false;

                if (!data.InRepair)
                {
                    return true;
                }

                // While under attack, the timer end lies ahead of session time and the repair
                // pauses with no health, work or cost.
                if (data.Health.underAttackTimerEnd > _elapsedTime)
                {
                    return false;
                }

                isRepair = true;

                // Each price is the base price scaled by this tick's share. Example: woodPrice 50
                // at a share of 0.1 gives 5 wood; at 0.004 it gives 0.2 wood.
                var priceBases = data.PriceBase.Value(false);
                repairWoodPrice = priceBases.woodPrice * workAmountToAddPercent;
                repairStonePrice = priceBases.stonePrice * workAmountToAddPercent;
                repairIronPrice = priceBases.ironPrice * workAmountToAddPercent;
                repairMoneyPrice = priceBases.moneyPrice * workAmountToAddPercent;
                repairSpiritPrice = priceBases.spiritPrice * workAmountToAddPercent;
                repairBonesPrice = priceBases.bonesPrice * workAmountToAddPercent;

                // Affordability uses this tick's price rounded up, so 0.2 wood still needs 1 wood
                // in stock, and any single shortfall blocks the whole tick. The fractions already
                // accrued in the collector are not part of this check.
                if (_resourcesContainer.Value.Wood - math.ceil(repairWoodPrice) >= 0f &&
                    _resourcesContainer.Value.Stone - math.ceil(repairStonePrice) >= 0f &&
                    _resourcesContainer.Value.Iron - math.ceil(repairIronPrice) >= 0f &&
                    _resourcesContainer.Value.Money - math.ceil(repairMoneyPrice) >= 0f &&
                    _resourcesContainer.Value.Spirit - math.ceil(repairSpiritPrice) >= 0f &&
                    _resourcesContainer.Value.Bones - math.ceil(repairBonesPrice) >= 0f)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Sets Done on the caller's collector and removes the building from the global
            /// construction queue.
            /// </summary>
            private void MarkConstructionDone(ref CurrentInfo data,
                ref ConstructionWorkCollector constructionWorkCollector)
            {
                constructionWorkCollector.SetBit(ConstructionState.Done);

                // Writes through the DynamicBuffer go straight to the singleton's buffer, so no
                // write-back step is needed.
                var queueBuffer = _constructionQueueBufferBufferRW[_constructionQueueBufferEntity];
                for (int i = 0; i < queueBuffer.Length; i++)
                {
                    // Only the first matching entry is removed; if the entity is not queued,
                    // nothing changes.
                    if (queueBuffer[i].Equals(data.Entity))
                    {
                        queueBuffer.RemoveAt(i);
                        break;
                    }
                }
            }

            /// <summary>
            /// Sets Started when the tested bits are not set. This job never sets InProgress, yet
            /// completion by work in ConstructProcessingCheck requires it.
            /// </summary>
            private void SetStartConstructionState(ref CurrentInfo data,
                ref ConstructionWorkCollector constructionWorkCollector)
            {
                if (constructionWorkCollector.IsBitSet(ConstructionState.Started | ConstructionState.InProgress))
                {
                    return;
                }

                constructionWorkCollector.SetBit(ConstructionState.Started);
            }

            /// <summary>
            /// Upgrades return at once with fullHealth false; otherwise maxHealth scaled by the
            /// tick share is added.
            /// </summary>
            private void DoHealthIncreaseOnConstruction(ref CurrentInfo data, float workAmountToAddPercent,
                out bool fullHealth)
            {
                fullHealth = false;

                if (data.InUpgrade)
                {
                    return;
                }

                // Base health comes from the building's own HealthBase and is replaced by the
                // research entity's health data when the building is research-affected and that
                // entity carries it.
                var healthBaseData = data.HealthBase.value.Value;

                if (data.ResearchAffected)
                {
                    var researchAffectedValue = data.ResearchAffectedData.affect;
                    if (_researchHealthAffectDataDataRO.HasComponent(researchAffectedValue))
                    {
                        healthBaseData = _researchHealthAffectDataDataRO[researchAffectedValue].value;
                    }
                }

                // Example: maxHealth 200 at a share of 0.1 adds 20; from 185 the sum clamps to 200
                // and fullHealth becomes true.
                var healthPointsToAdd = healthBaseData.maxHealth * workAmountToAddPercent;

                data.Health.currentHealth = math.clamp(data.Health.currentHealth + healthPointsToAdd, 0f,
                    healthBaseData.maxHealth);

                fullHealth = data.Health.currentHealth >= healthBaseData.maxHealth;
            }

            /// <summary>
            /// Rounds each leftover repair fraction up when it exceeds 0.1 and drops it otherwise.
            /// Example: 0.35 wood costs 1 and 0.05 costs nothing.
            /// </summary>
            private void FinalizeRepairResourcesSpent(ref CurrentInfo data)
            {
                var repairPersistentCollector = data.RepairPersistentCollector;

                int fullWoodForSpent = repairPersistentCollector.WoodPriceCollected > 0.1f
                    ? (int)math.ceil(repairPersistentCollector.WoodPriceCollected)
                    : 0;

                int fullStoneForSpent = repairPersistentCollector.StonePriceCollected > 0.1f
                    ? (int)math.ceil(repairPersistentCollector.StonePriceCollected)
                    : 0;

                int fullIronForSpent = repairPersistentCollector.IronPriceCollected > 0.1f
                    ? (int)math.ceil(repairPersistentCollector.IronPriceCollected)
                    : 0;

                int fullMoneyForSpent = repairPersistentCollector.MoneyPriceCollected > 0.1f
                    ? (int)math.ceil(repairPersistentCollector.MoneyPriceCollected)
                    : 0;

                int fullSpiritForSpent = repairPersistentCollector.SpiritPriceCollected > 0.1f
                    ? (int)math.ceil(repairPersistentCollector.SpiritPriceCollected)
                    : 0;

                int fullBonesForSpent = repairPersistentCollector.BonesPriceCollected > 0.1f
                    ? (int)math.ceil(repairPersistentCollector.BonesPriceCollected)
                    : 0;

                // When nothing rounds to a charge, it returns before clearing, so fractions of 0.1
                // or less stay stored on the entity.
                if (fullWoodForSpent <= 0
                    && fullStoneForSpent <= 0
                    && fullIronForSpent <= 0
                    && fullMoneyForSpent <= 0
                    && fullSpiritForSpent <= 0
                    && fullBonesForSpent <= 0)
                {
                    return;
                }

                // All six counters are cleared, including those that were dropped, before the
                // charge is applied.
                repairPersistentCollector.WoodPriceCollected = 0f;
                repairPersistentCollector.StonePriceCollected = 0f;
                repairPersistentCollector.IronPriceCollected = 0f;
                repairPersistentCollector.MoneyPriceCollected = 0f;
                repairPersistentCollector.SpiritPriceCollected = 0f;
                repairPersistentCollector.BonesPriceCollected = 0f;

                ApplyRepairResourceSpent(ref data,
                    ref repairPersistentCollector,
                    fullWoodForSpent,
                    fullStoneForSpent,
                    fullIronForSpent,
                    fullMoneyForSpent,
                    fullSpiritForSpent,
                    fullBonesForSpent);
            }

            /// <summary>
            /// Accrues this tick's fractional prices and spends only the whole-unit part, keeping
            /// the remainder. Example: 0.4 wood per tick gives 0.4, then 0.8, then 1.2, at which
            /// point 1 wood is spent and 0.2 is kept.
            /// </summary>
            private void DoRepairProcess(ref CurrentInfo data, float repairWoodPrice, float repairStonePrice,
                float repairIronPrice, float repairMoneyPrice, float repairSpiritPrice, float repairBonesPrice)
            {
                var repairPersistentCollector = data.RepairPersistentCollector;
                repairPersistentCollector.WoodPriceCollected += repairWoodPrice;
                repairPersistentCollector.StonePriceCollected += repairStonePrice;
                repairPersistentCollector.IronPriceCollected += repairIronPrice;
                repairPersistentCollector.MoneyPriceCollected += repairMoneyPrice;
                repairPersistentCollector.SpiritPriceCollected += repairSpiritPrice;
                repairPersistentCollector.BonesPriceCollected += repairBonesPrice;

                int fullWoodForSpent = (int)math.floor(repairPersistentCollector.WoodPriceCollected);
                int fullStoneForSpent = (int)math.floor(repairPersistentCollector.StonePriceCollected);
                int fullIronForSpent = (int)math.floor(repairPersistentCollector.IronPriceCollected);
                int fullMoneyForSpent = (int)math.floor(repairPersistentCollector.MoneyPriceCollected);
                int fullSpiritForSpent = (int)math.floor(repairPersistentCollector.SpiritPriceCollected);
                int fullBonesForSpent = (int)math.floor(repairPersistentCollector.BonesPriceCollected);

                if (fullWoodForSpent <= 0
                    && fullStoneForSpent <= 0
                    && fullIronForSpent <= 0
                    && fullMoneyForSpent <= 0
                    && fullSpiritForSpent <= 0
                    && fullBonesForSpent <= 0)
                {
                    // This branch must store the collector itself, because on the other path
                    // ApplyRepairResourceSpent is what writes it back.
                    data.RepairPersistentCollector = repairPersistentCollector;
                    return;
                }

                // Subtracting the floored amounts leaves each counter in [0, 1) when prices are
                // non-negative.
                repairPersistentCollector.WoodPriceCollected -= fullWoodForSpent;
                repairPersistentCollector.StonePriceCollected -= fullStoneForSpent;
                repairPersistentCollector.IronPriceCollected -= fullIronForSpent;
                repairPersistentCollector.MoneyPriceCollected -= fullMoneyForSpent;
                repairPersistentCollector.SpiritPriceCollected -= fullSpiritForSpent;
                repairPersistentCollector.BonesPriceCollected -= fullBonesForSpent;

                ApplyRepairResourceSpent(ref data,
                    ref repairPersistentCollector,
                    fullWoodForSpent,
                    fullStoneForSpent,
                    fullIronForSpent,
                    fullMoneyForSpent,
                    fullSpiritForSpent,
                    fullBonesForSpent);
            }

            /// <summary>
            /// Charges each positive whole amount to the tracker and stores the collector, already
            /// adjusted by the caller, on the entity.
            /// </summary>
            private void ApplyRepairResourceSpent(ref CurrentInfo data, ref RepairPersistentCollector repairPersistentCollector,
                int fullWoodForSpent, int fullStoneForSpent, int fullIronForSpent, int fullMoneyForSpent,
                int fullSpiritForSpent, int fullBonesForSpent)
            {
                // Value returns a copy of the struct, so spending is made on the copy and written
                // back below; dropping that write would discard every charge.
                var resourcesContainerValue = _resourcesContainer.Value;

                if (fullWoodForSpent > 0)
                {
                    resourcesContainerValue.SpentCurrentByType(ResourceType.Wood, fullWoodForSpent);
                }
                
                if (fullStoneForSpent > 0)
                {
                    resourcesContainerValue.SpentCurrentByType(ResourceType.Stone, fullStoneForSpent);
                }
                
                if (fullIronForSpent > 0)
                {
                    resourcesContainerValue.SpentCurrentByType(ResourceType.Iron, fullIronForSpent);
                }
                
                if (fullMoneyForSpent > 0)
                {
                    resourcesContainerValue.SpentCurrentByType(ResourceType.Money, fullMoneyForSpent);
                }
                
                if (fullSpiritForSpent > 0)
                {
                    resourcesContainerValue.SpentCurrentByType(ResourceType.Spirit, fullSpiritForSpent);
                }
                
                if (fullBonesForSpent > 0)
                {
                    resourcesContainerValue.SpentCurrentByType(ResourceType.Bones, fullBonesForSpent);
                }

                _resourcesContainer.Value = resourcesContainerValue;
                data.RepairPersistentCollector = repairPersistentCollector;
            }

            /// <summary>
            /// Per-batch cache of chunk arrays and presence flags plus the current entity's
            /// component copies. The three public fields are the writable copies that
            /// WriteEntityDataBack stores; the rest are read-only.
            /// </summary>
            private struct CurrentInfo
            {
                public ConstructionWorkCollector ConstructionWorkCollector;
                public RepairPersistentCollector RepairPersistentCollector;
                public Health Health;
                private ResearchAffectedData _researchAffectedData;
                private HealthBase _healthBase;
                private PriceBase _priceBase;
                private Entity _entity;
                private int _entityIndex;
                private int _batchIndex;

                /// <summary>
                /// Presence flags are per chunk, so every entity in a batch either has a component
                /// or lacks it; absent optional components keep default values, and changes to them
                /// are never written back.
                /// </summary>
                private bool _hasConstructionWorkCollector;
                private bool _hasRepairPersistentCollector;
                private bool _researchAffected;
                private bool _inUpgrade;
                private bool _inRepair;

                private NativeArray<ConstructionWorkCollector> _constructionWorkCollectors;

                private NativeArray<RepairPersistentCollector> _repairPersistentCollectors;

                private NativeArray<ResearchAffectedData> _researchAffectedDatas;

                private NativeArray<HealthBase> _healthBases;

                private NativeArray<PriceBase> _priceBases;

                private NativeArray<Health> _healths;

                private NativeArray<Entity> _entities;

                public ResearchAffectedData ResearchAffectedData => _researchAffectedData;
                public HealthBase HealthBase => _healthBase;
                public PriceBase PriceBase => _priceBase;
                public Entity Entity => _entity;
                public int BatchIndex => _batchIndex;

                public bool ResearchAffected => _researchAffected;
                public bool InUpgrade => _inUpgrade;
                public bool InRepair => _inRepair;

                /// <summary>
                /// Every field is assigned because a struct constructor must initialise them all;
                /// the per-entity fields start at defaults and _entityIndex at -1 until
                /// InitPerEntityData runs.
                /// </summary>
                public CurrentInfo(ref ArchetypeChunk chunk, ref SelfConstructionJob job, int batchIndex)
                {
                    _batchIndex = batchIndex;

                    _entities = chunk.GetNativeArray(job._entityHandleRO);
                    _constructionWorkCollectors =
                        chunk.GetNativeArray(job._constructionWorkCollectorHandleRW);
                    _repairPersistentCollectors =
                        chunk.GetNativeArray(job._repairPersistentCollectorHandleRW);
                    _researchAffectedDatas =
                        chunk.GetNativeArray(job._researchAffectedDataHandleRO);
                    _healthBases = chunk.GetNativeArray(job._healthBaseHandleRO);
                    _priceBases = chunk.GetNativeArray(job._priceBaseHandleRO);
                    _healths = chunk.GetNativeArray(job._healthHandleRW);

                    _hasConstructionWorkCollector = chunk.Has(job._constructionWorkCollectorHandleRW);
                    _hasRepairPersistentCollector = chunk.Has(job._repairPersistentCollectorHandleRW);
                    _researchAffected = chunk.Has(job._researchAffectedDataHandleRO);
                    _inUpgrade = chunk.Has(job._inUpgradeHandleRO);
                    _inRepair = chunk.Has(job._inRepairHandleRO);

                    _researchAffectedData = new ResearchAffectedData();
                    _healthBase = new HealthBase();
                    _priceBase = new PriceBase();
                    _entity = Entity.Null;
                    _entityIndex = -1;

                    ConstructionWorkCollector = new ConstructionWorkCollector();
                    RepairPersistentCollector = new RepairPersistentCollector();
                    Health = new Health();
                }

                /// <summary>
                /// Loads the values for the entity at index; optional components are copied only
                /// when the chunk has them.
                /// </summary>
                public void InitPerEntityData(int index)
                {
                    _entity = _entities[index];
                    _entityIndex = index;

                    if (_researchAffected)
                    {
                        _researchAffectedData = _researchAffectedDatas[index];
                    }

                    _healthBase = _healthBases[index];
                    _priceBase = _priceBases[index];

                    if (_hasConstructionWorkCollector)
                    {
                        ConstructionWorkCollector = _constructionWorkCollectors[index];
                    }

                    if (_hasRepairPersistentCollector)
                    {
                        RepairPersistentCollector = _repairPersistentCollectors[index];
                    }

                    Health = _healths[index];
                }

                /// <summary>
                /// Stores the writable copies at the index recorded by InitPerEntityData, which
                /// must have been called first. Health is always written; the collectors are
                /// written only when present.
                /// </summary>
                public void WriteEntityDataBack()
                {
                    if (_hasConstructionWorkCollector)
                    {
                        _constructionWorkCollectors[_entityIndex] = ConstructionWorkCollector;
                    }

                    if (_hasRepairPersistentCollector)
                    {
                        _repairPersistentCollectors[_entityIndex] = RepairPersistentCollector;
                    }

                    _healths[_entityIndex] = Health;
                }
            }
        }
    }
}
