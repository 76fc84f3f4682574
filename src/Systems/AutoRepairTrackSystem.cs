/*
 * Turns repair requests into queued repair work for damaged non-enemy buildings. A per-building
 * pass handles buildings that carry TriggerAutoRepair. A global pass runs when any
 * TriggerGlobalAutoRepair entity exists and handles every other eligible building. Both passes
 * mark the building InRepair, price the repair by its missing share of health, attach work
 * collectors and append the building to the singleton construction queue. Structural changes go
 * through the shared command buffers and land after this update, while the scheduled jobs write
 * the queue buffer directly.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.WorkersDeliverySystems;
using Unity.Entities;
using Unity.Mathematics;
using Utility;

namespace Systems
{
    [UpdateInGroup(typeof(ResourceDeliveryGroup))]
    [UpdateAfter(typeof(WorkersDeliverySystem))]
    [UpdateBefore(typeof(ResourceStacksSystem))]
    public partial class AutoRepairTrackSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Never assigned in OnCreateSimulation. WithStoreEntityQueryInField on the per-building
        /// ForEach fills it when the system is created, so it can be tested before that ForEach
        /// runs.
        /// </summary>
        private EntityQuery _singleAutoRepairQuery;
        private EntityQuery _globalAutoRepairQuery;
        private EntityQuery _cleanupAutoRepairQuery;

        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            // Both jobs append to the buffer on this singleton entity, so the system must not
            // update without it.
            RequireSingletonForUpdate<ConstructionQueueBuffer>();

            _globalAutoRepairQuery = GetEntityQuery(typeof(TriggerGlobalAutoRepair)
            );

            // Matches buildings that are already being repaired but still carry a per-building
            // trigger.
            _cleanupAutoRepairQuery = GetEntityQuery(
                new EntityQueryDesc
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<BuildingBase>(),
                        ComponentType.ReadOnly<InRepair>(),
                        ComponentType.ReadOnly<TriggerAutoRepair>()
                    }
                }
            );
        }

        protected override void OnUpdateSimulation()
        {
            // The false argument asks for write access, because the jobs add entries to the queue
            // buffer.
            var constructionQueueBuffer = GetBufferFromEntity<ConstructionQueueBuffer>(false);
            var constructionQueueEntity = GetSingletonEntity<ConstructionQueueBuffer>();

            var changes = ChangeCommandBuffer;
            var destroys = DestroyCommandBuffer;
            var gameStateStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            var buildResourcesCoefficients =
                GameState.Settings.globalSettings.data.buildResourcesCoefficients;

            var healthAffectUtility =
                ResearchAffectUtility<
                    ResearchHealthAffectData,
                    HealthBase,
                    HealthBaseData>.Get(this);

            // This is compared against Health.underAttackTimerEnd, so a building whose attack
            // timer ends in the future is not repaired yet.
            var elapsedTime = GetSingleton<CurrentSessionTimeSingleton>()
                .elapsedTime;

            var configuration = this.GetSingleton<CurrentSettingsSingleton>();
            // This is true only for a Sandbox mission whose sandbox override turns on the
            // freeConstructionAndTrain cheat. It is handed to PriceBase.Value when the base price
            // is picked.
            var freeConstructionAndTrain =
                configuration.missionConfiguration.type ==
                ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox &&
                configuration.sandboxOverride is { cheats: { freeConstructionAndTrain: true } };

            if (!_singleAutoRepairQuery.IsEmpty)
            {
                // Records a GlobalRepair game-state task through the change buffer before the jobs
                // are scheduled.
                gameStateStorage.UpdateGameState(
                    changes,
                    GameStateUpdateTaskType.GlobalRepair
                );

                Entities
                    .WithName("AutoRepair_Per_Building")
                    .WithStoreEntityQueryInField(ref _singleAutoRepairQuery)
                    .WithNone<Enemy, InRepair, InConstruction>()
                    .WithNone<InUpgrade, DelayedDestroy, BuildingDestroyRequest>()
                    .WithNone<CurrentBuildingForConstruction, SpikeTrapBase, MineTrapBase>()
                    .WithAll<HealthBase, TriggerAutoRepair>()
                    .ForEach(
                        (
                            Entity e,
                            in Health healthData,
                            in PriceBase priceBaseData,
                            in BuildingBase buildingBase
                        ) =>
                        {
                            var healthBaseData = healthAffectUtility.GetData(e);
                            // Skips buildings at full health, buildings whose ratio is NaN (for
                            // example 0/0), buildings still under attack and buildings whose
                            // definition disables repair. On a skip the trigger is left in place,
                            // so the building is checked again on later updates.
                            if (!(healthData.currentHealth / healthBaseData.maxHealth < 1.0f) ||
                                healthData.underAttackTimerEnd > elapsedTime ||
                                buildingBase.value.Value.disableRepair)
                                return;

                            changes.AddComponent<InRepair>(e);

                            // This gives the missing share of health. With 30 of 120 health the
                            // ratio is 0.25, so normalizedDiff becomes 0.75 and the base price is
                            // scaled by 0.75. A negative ratio clamps to 0, which caps the charge
                            // at the full price.
                            var normalizedDiff = math.clamp(
                                healthData.currentHealth / healthBaseData.maxHealth,
                                0.0f,
                                1.0f
                            );
                            normalizedDiff = 1.0f - normalizedDiff;

                            var baseData = priceBaseData.Value(freeConstructionAndTrain);
                            var price = baseData.MultiplyWithCeilRounding(normalizedDiff);

                            // This adds the collector only when it is missing, so a collector left
                            // by an earlier repair is kept as is.
                            if (!HasComponent<RepairPersistentCollector>(e))
                                changes.AddComponent<RepairPersistentCollector>(e);

                            // The work needed is derived from the scaled price, so a lightly
                            // damaged building needs less work than a badly damaged one.
                            changes.AddComponent(
                                e,
                                new ConstructionWorkCollector
                                {
                                    WorkAmountRequired = buildResourcesCoefficients
                                        .GetTotalWorkAmountForPrice(price, true)
                                }
                            );

                            // This is written straight into the buffer and not through a command
                            // buffer, so the order of the queue follows the order in which the job
                            // meets the entities.
                            constructionQueueBuffer[constructionQueueEntity]
                                .Add((ConstructionQueueBuffer)e);
                            // Removing the trigger only on success consumes the request. Removal
                            // through the buffer is deferred.
                            changes.RemoveComponent<TriggerAutoRepair>(e);
                        }
                    )
                    .Schedule();
            }

            if (!_globalAutoRepairQuery.IsEmpty)
            {
                // Destroying the request entities through the destroy buffer makes each global
                // request trigger a single pass.
                destroys.DestroyEntitiesForEntityQuery(_globalAutoRepairQuery);

                gameStateStorage.UpdateGameState(
                    changes,
                    GameStateUpdateTaskType.GlobalRepair
                );

                // Excludes entities with TriggerAutoRepair, because the per-building pass already
                // handles them. Their trigger removal is deferred, so without this exclusion they
                // could be queued twice in one update.
                Entities
                    .WithName("AutoRepair_Global")
                    .WithNone<Enemy, InRepair, InConstruction>()
                    .WithNone<InUpgrade, DelayedDestroy, BuildingDestroyRequest>()
                    .WithNone<CurrentBuildingForConstruction, TriggerAutoRepair, SpikeTrapBase>()
                    .WithNone<MineTrapBase>()
                    .ForEach(
                        (
                            Entity e,
                            in Health healthData,
                            in PriceBase priceBaseData,
                            in BuildingBase buildingBase
                        ) =>
                        {
                            var healthBaseData = healthAffectUtility.GetData(e);
                            // These are the same skip rules as the per-building pass. A skipped
                            // building has no trigger to retry with, so it waits for the next
                            // global request.
                            if (!(healthData.currentHealth / healthBaseData.maxHealth < 1.0f) ||
                                healthData.underAttackTimerEnd > elapsedTime ||
                                buildingBase.value.Value.disableRepair)
                                return;

                            changes.AddComponent<InRepair>(e);

                            var normalizedDiff = math.clamp(
                                healthData.currentHealth / healthBaseData.maxHealth,
                                0.0f,
                                1.0f
                            );
                            normalizedDiff = 1.0f - normalizedDiff;

                            var baseData = priceBaseData.Value(freeConstructionAndTrain);
                            var price = baseData.MultiplyWithCeilRounding(normalizedDiff);

                            if (!HasComponent<RepairPersistentCollector>(e))
                                changes.AddComponent<RepairPersistentCollector>(e);

                            changes.AddComponent(
                                e,
                                new ConstructionWorkCollector
                                {
                                    WorkAmountRequired = buildResourcesCoefficients
                                        .GetTotalWorkAmountForPrice(price, true)
                                }
                            );

                            // The global pass appends to the same queue as the per-building pass,
                            // after it.
                            constructionQueueBuffer[constructionQueueEntity]
                                .Add((ConstructionQueueBuffer)e);
                        }
                    )
                    .Schedule();
            }

            // The per-building pass excludes InRepair, so a trigger placed on a building already
            // in repair would never be consumed. This step strips those triggers.
            if (!_cleanupAutoRepairQuery.IsEmpty)
                changes.RemoveComponentForEntityQuery<TriggerAutoRepair>(_cleanupAutoRepairQuery);
        }
    }
}
