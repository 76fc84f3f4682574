/*
 * Runs the player's spell casting in the simulation: a spell-type change command spawns a scaled
 * target marker, the marker follows and spins at the ground point, and a cast command charges
 * souls and schedules the spell's effects. Each update runs in a set order: capture the ground
 * position, apply a type change, handle a cancel, update the death ray, then process the target.
 * Structural changes go through the change and destroy command buffers. Jobs read the shared
 * _resourcesSpent flag, which CheckAndSpentResources sets and each update first resets to false. A
 * death ray outlives its cast, dealing timed damage and dragging a trace until it expires.
 */
using System;
using Audio;
using Components;
using Components.Commands;
using Components.Commands.SpellCommands;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using Door407.Integrations.Runtime;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Internal;
using Utility;
using Utility.BlittableAnimationCurve;
using EnumsStorage = Utility.EnumsStorage;
using PlayerActionGroups = Systems.InputSystems.PlayerActionGroups;

namespace Systems
{
    public partial class SpellTargetSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Non-empty whenever any spell entity or spell command exists, and used as the update
        /// requirement so the system sleeps otherwise.
        /// </summary>
        private EntityQuery _updateQuery;
        private EntityQuery _spellTargetQuery;
        /// <summary>
        /// Counts only traces not yet scheduled for delayed destruction, so a fading trace does not
        /// block spawning a fresh one.
        /// </summary>
        private EntityQuery _deathRayTraceQuery;

        /// <summary>
        /// Kept across frames and refreshed only on frames with a move or cast command, so target
        /// placement, the meteorite start point and new markers all use the last such position.
        /// </summary>
        private float3 _groundPos;
        private bool _spellTypeChanged;

        /// <summary>
        /// Persistent native containers shared between the main thread and scheduled jobs; they
        /// live for the whole system and are freed in OnDestroy.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        /// <summary>
        /// Set by the payment job in CheckAndSpentResources and read inside later spell jobs, which
        /// skip their work when it is false.
        /// </summary>
        private NativeReference<bool> _resourcesSpent;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _spellTargetQuery = GetEntityQuery(typeof(SpellTarget));

            // Any with a single type acts as a plain "has DeathRayTrace" filter, combined with the
            // exclusion of DelayedDestroy.
            _deathRayTraceQuery = GetEntityQuery(new EntityQueryDesc
                {Any = new[] {ComponentType.ReadOnly<DeathRayTrace>()}, None = new[] {ComponentType.ReadOnly<DelayedDestroy>()},});

            _updateQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new[]
                {
                    ComponentType.ReadOnly<DeathRayTrace>(), ComponentType.ReadOnly<DeathRay>(),
                    ComponentType.ReadOnly<SpellTarget>(), ComponentType.ReadOnly<SpellTypeChangeCommand>(),
                    ComponentType.ReadOnly<SpellCastCommand>()
                }
            });

            // The cast singleton is created once here and later only rewritten through the change
            // buffer, so GetSingletonEntity can rely on it existing.
            EntityManager.CreateEntity(typeof(SpellCastSingleton));

            SetSingleton(new SpellCastSingleton {spellType = EnumsStorage.SpellType.None});
            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent);
            _resourcesSpent = new NativeReference<bool>(Allocator.Persistent);

            RequireSingletonForUpdate<MainCameraRoot>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<SpellsSettingSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            RequireForUpdate(_updateQuery);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var changeBuffer = ChangeCommandBuffer;
            var destroyBuffer = DestroyCommandBuffer;

            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            var spellCastSingletonEntity = GetSingletonEntity<SpellCastSingleton>();
            var spellTargetCount = _spellTargetQuery.CalculateEntityCountWithoutFiltering();

            // Reset before any job is scheduled, so a cast that never reaches
            // CheckAndSpentResources this frame cannot reuse last frame's successful payment.
            _resourcesSpent.Value = false;

            // Reading the input ground position only on these frames keeps the target and death
            // ray still when the cursor is not being tracked.
            if (HasSingleton<SpellTargetMoveCommand>() || HasSingleton<SpellCastCommand>())
                _groundPos = PlayerInputSystem.PlayerInputState.groundPosition.ToF3();

            // Runs before cancel and target handling so that a freshly chosen spell first clears
            // any previous target; its new marker comes from the command buffer and is not seen
            // until playback.
            HandleCastCommands(gameStateArchetypesStorage, changeBuffer);

            // A cancel clears the target, resets the spell type and ends any active death ray,
            // skipping all other processing this frame.
            if (HasSingleton<SpellCancelCommand>())
            {
                CancelCast(destroyBuffer, changeBuffer, spellCastSingletonEntity);
                OnDeathRayEnd(changeBuffer, destroyBuffer);
                return;
            }

            ProcessDeathRay(changeBuffer, destroyBuffer, spellCastSingletonEntity, _groundPos);

            // The count was taken before HandleCastCommands queued a new marker, so a marker
            // created this frame is not processed until the next update.
            if (spellTargetCount == 0)
                return;

            ProcessSpellTarget(changeBuffer, destroyBuffer, spellCastSingletonEntity, gameStateArchetypesStorage);
        }

        protected override void OnDestroy()
        {
            if (_resourcesContainer.IsCreated)
                _resourcesContainer.Dispose();

            if (_resourcesSpent.IsCreated)
                _resourcesSpent.Dispose();
        }

        /// <summary>
        /// Updates every death ray and its trace. A ray follows the ground point until a cast
        /// command fixes it, deals damage whenever its effect timer runs out, and is ended through
        /// OnDeathRayEnd once timeToEnd drops below zero. While a ray exists, the trace copies the
        /// ray's position except during pause. With no ray left, the trace receives an audio task
        /// and a three-second DelayedDestroy.
        /// </summary>
        private void ProcessDeathRay(EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer, Entity spellCastSingletonEntity,
            float3 groundPos)
        {
            var hasDeathRay = HasSingleton<DeathRay>();
            // Sampled once before scheduling, so the ray job spawns at most one trace per ray in a
            // frame where none existed.
            var hasDeathRayTrace = !_deathRayTraceQuery.IsEmpty;

            var deathRayDamageDelay = GameState.Settings.globalSettings.data.deathRaySpellData.deathRayDamageDelay;
            var prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.deathRaySpellData.deathRayTrace];
            var deltaTime = Time.DeltaTime;
            var hasSpellCast = HasSingleton<SpellCastCommand>();

            Entities.ForEach((Entity e, int entityInQueryIndex, ref Translation translationData, ref DeathRay ray) =>
            {
                ray.timeToEnd -= deltaTime;

                ray.timeToEffect -= deltaTime;

                // An unfixed ray tracks the ground point; the first frame that carries a cast
                // command pins it where it stands.
                if (!ray.isFixed)
                {
                    translationData.Value = groundPos;

                    if (hasSpellCast)
                        ray.isFixed = true;
                }

                // A zero delta time, as when paused, never triggers damage even if the timer is
                // already below zero. Example: with a delay of 0.5 and frames of 0.2, damage fires
                // on the third frame (0.5 - 0.6 < 0) and the timer resets to 0.5 rather than
                // carrying the overshoot.
                if (deltaTime != 0 && ray.timeToEffect <= 0f)
                {
                    var deathRayDamageEntity = changeBuffer.CreateEntity();
                    changeBuffer.AddComponent(deathRayDamageEntity,
                        new SpellEffect {SpellType = EnumsStorage.SpellType.DeathRay, targetPosition = translationData.Value});

                    ray.timeToEffect = deathRayDamageDelay;
                }

                // A trace already exists, so only the first frame without one spawns a new trace
                // at the ray's position.
                if (hasDeathRayTrace)
                    return;

                var traceEntity = changeBuffer.Instantiate(prefab);
                changeBuffer.SetComponent(traceEntity, translationData);
                changeBuffer.AddComponent<DeathRayTrace>(traceEntity);
            }).Schedule();

            var deathRayEntity = hasDeathRay ? GetSingletonEntity<DeathRay>() : Entity.Null;

            if (hasDeathRay)
            {
                // Read on the main thread after scheduling the ray job, so these checks act on the
                // ray's component values as they stand at this point.
                var deathRay = GetSingleton<DeathRay>();

                // Once the ray is fixed the targeting marker and spell selection are cleared, so
                // the ray keeps running on its own without a marker.
                if (deathRay.isFixed)
                    CancelCast(destroyBuffer, changeBuffer, spellCastSingletonEntity);

                if (deathRay.timeToEnd < 0f)
                {
                    OnDeathRayEnd(changeBuffer, destroyBuffer);

                    // A fixed ray already cancelled above, so the cast is cancelled here only for
                    // a ray that expired without ever being fixed.
                    if (!deathRay.isFixed)
                        CancelCast(destroyBuffer, changeBuffer, spellCastSingletonEntity);
                }
            }

            var onPause = GameState.CommonState.timeSpeed == EnumsStorage.TimeSpeed.Pause;

            // Excluding DelayedDestroy makes the fade-out branch apply only once per trace, since
            // later frames no longer match after playback.
            Entities.WithNone<DelayedDestroy>().ForEach((Entity e, int entityInQueryIndex, in DeathRayTrace trace) =>
            {
                if (hasDeathRay)
                {
                    if (onPause)
                        return;

                    changeBuffer.SetComponent(e, GetComponent<Translation>(deathRayEntity));
                }
                else
                {
                    changeBuffer.AddComponent(e, new SetDeathRayAudioEventTask {parameter = 1f});
                    changeBuffer.AddComponent(e, new DelayedDestroy {timeLeft = 3f});
                }
            }).Schedule();
        }

        /// <summary>
        /// Prices the current spell, charges it on a cast frame and schedules the spell-specific
        /// jobs. Each of those jobs does nothing unless the payment succeeded. Without a cast, the
        /// marker is cancelled if souls or obelisk level fall short. Otherwise it follows the
        /// ground point and spins, unless a fixed death ray is active.
        /// </summary>
        private void ProcessSpellTarget(EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer, Entity spellCastSingletonEntity,
            GameStateArchetypesStorage gameStateArchetypesStorage)
        {
            if (!HasSingleton<SpellTarget>())
                return;

            var spellTargetPosition = _groundPos;
            var cameraShakeSingleton = GetSingleton<CameraShakeSingleton>();
            var cameraShakeSingletonEntity = GetSingletonEntity<CameraShakeSingleton>();
            var rotationSpeed = GameState.Settings.globalSettings.data.spellTargetRotationSpeed;
            var hasSpellCast = HasSingleton<SpellCastCommand>();
            var towerTargetData = GetSingleton<SpellTarget>();

            var towerTargetEntity = GetSingletonEntity<SpellTarget>();

            var settings = this.GetSingleton<CurrentSettingsSingleton>();

            // Left at zero for a death ray that is already active, so neither the souls nor the
            // obelisk check below can cancel the marker then.
            var soulPrice = 0;
            var obeliskLevel = 0;
            // Default final-target prefab. Each cast branch except DeathRay overwrites it before
            // it is captured for the final instantiate job.
            var prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteFinalTarget];
            var resourcesSpent = _resourcesSpent;

            var spellsSettings = GetSingleton<SpellsSettingSingleton>();
            
            // Sandbox missions with the free-spells cheat zero both the price and the obelisk
            // requirement for every spell type; a missing sandbox override counts as no cheat.
            var infinityResource = GameState.Settings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Sandbox &&
                                   (GameState.Settings.sandboxOverride?.cheats.freeSpells ?? false);

            switch (towerTargetData.spellType)
            {
                case EnumsStorage.SpellType.Meteorite:
                    soulPrice = infinityResource ? 0 : GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteCost;
                    obeliskLevel = infinityResource ? 0 : GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteObeliskLevel;

                    // The achievement unlock runs on the main thread when the cast is issued,
                    // before the payment job has decided whether the spell actually fires.
                    if (hasSpellCast)
                    {
                        if (settings.missionConfiguration.AchievementsAllowed && StoreAPI.IntegrationEnabledAndReady &&
                            !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_METEORITE"))
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_METEORITE");
                        
                        CheckAndSpentResources(soulPrice);

                        prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteFinalTarget];
                        var meteoritePrefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.meteoriteSpellData.meteorite];

                        var meteoriteHeight = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteHeight;
                        var meteoriteSpeed = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteSpeed;
                        // The fall time is height divided by the downward component of the
                        // velocity. Example: velocity (3, -4, 0) has length 5 and cosine to down
                        // 0.8, so height 40 gives 40 / 0.8 / 5 = 10. The start point is then
                        // ground minus velocity times 10, that is ground plus (-30, 40, 0), so
                        // flying at that velocity for 10 seconds lands on the target.
                        var meteoriteSpeedLength = math.length(meteoriteSpeed);
                        var meteoriteSpeedDirectionUp = math.dot(math.normalizesafe(meteoriteSpeed), math.down());
                        var meteoriteFallTime = meteoriteHeight / meteoriteSpeedDirectionUp / meteoriteSpeedLength;
                        var meteoriteStartPoint = _groundPos - meteoriteSpeed * meteoriteFallTime;
                        var cameraShakeCurve = GameState.Settings.globalSettings.data.meteoriteFlyCameraShakeCurveBlittable;

                        Job.WithCode(() =>
                        {
                            if (!resourcesSpent.Value)
                                return;

                            var meteorite = changeBuffer.Instantiate(meteoritePrefab);
                            changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                                new PlayNotificationAudioTask {audioEventTypeType = NotificationAudioEventType.Meteorite});
                            changeBuffer.SetComponent(meteorite, new Translation {Value = meteoriteStartPoint});

                            // The singleton was read by value into a captured copy, so the shake
                            // restart only takes effect when the change buffer writes it back.
                            cameraShakeSingleton.curve = cameraShakeCurve;
                            cameraShakeSingleton.time = 0f;
                            changeBuffer.SetComponent(cameraShakeSingletonEntity, cameraShakeSingleton);
                        }).WithName("meteorite_process_target_job").Schedule();
                    }

                    break;
                case EnumsStorage.SpellType.Heal:
                    soulPrice = infinityResource ? 0 : GameState.Settings.globalSettings.data.healSpellData.healCost;
                    obeliskLevel = infinityResource ? 0 : GameState.Settings.globalSettings.data.healSpellData.healObeliskLevel;

                    if (hasSpellCast)
                    {
                        if (settings.missionConfiguration.AchievementsAllowed && StoreAPI.IntegrationEnabledAndReady &&
                            !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_MASS_HEAL"))
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_MASS_HEAL");
                        
                        CheckAndSpentResources(soulPrice);

                        prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.healSpellData.healFinalTarget];

                        Job.WithCode(() =>
                        {
                            if (!resourcesSpent.Value)
                                return;

                            var healEntity = changeBuffer.CreateEntity();
                            changeBuffer.AddComponent(healEntity,
                                new SpellEffect {SpellType = EnumsStorage.SpellType.Heal, targetPosition = spellTargetPosition});
                            changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                                new PlayNotificationAudioTask {audioEventTypeType = NotificationAudioEventType.Heal});
                        }).WithName("heal_process_target_job").Schedule();
                    }

                    break;

                case EnumsStorage.SpellType.Summon:
                    soulPrice = infinityResource ? 0 : GameState.CurrentSummonSpellData.summonCost;
                    obeliskLevel = infinityResource ? 0 : GameState.CurrentSummonSpellData.summonObeliskLevel;

                    if (hasSpellCast)
                    {
                        if (settings.missionConfiguration.AchievementsAllowed && StoreAPI.IntegrationEnabledAndReady &&
                            !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_KNIGHTS_SUMMON"))
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_KNIGHTS_SUMMON");

                        CheckAndSpentResources(soulPrice);

                        prefab = GameState.PrefabsMap[GameState.CurrentSummonSpellData.summonFinalTarget];
                        // Read on the main thread and captured by value, so the summon entity
                        // keeps the count that was set at cast time.
                        var remainingCount = spellsSettings.summonCount;

                        Job.WithCode(() =>
                        {
                            if (!resourcesSpent.Value)
                                return;

                            var summonEntity = changeBuffer.CreateEntity();
                            changeBuffer.AddComponent(summonEntity,
                                new SummonSpell {remainingCount = remainingCount, position = spellTargetPosition, timeForNextSummon = 0f});
                            changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                                new PlayNotificationAudioTask {audioEventTypeType = NotificationAudioEventType.Summon});
                        }).WithName("summon_process_target_job").Schedule();
                    }

                    break;

                case EnumsStorage.SpellType.DeathRay:
                    // While a ray is alive the DeathRay branch neither charges nor casts again,
                    // and its price and level stay at zero.
                    if (!HasSingleton<DeathRay>())
                    {
                        soulPrice = infinityResource ? 0 : GameState.Settings.globalSettings.data.deathRaySpellData.deathRayCost;
                        obeliskLevel = infinityResource ? 0 : GameState.Settings.globalSettings.data.deathRaySpellData.deathRayObeliskLevel;

                        // Unlike the other spells, the obelisk level is checked before paying, so
                        // an under-levelled cast is never charged.
                        if (hasSpellCast && GameState.CommonState.obeliskLevel >= obeliskLevel)
                        {
                            if (settings.missionConfiguration.AchievementsAllowed && StoreAPI.IntegrationEnabledAndReady &&
                                !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_ASTRAL_RAY"))
                                StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_ASTRAL_RAY");

                            CheckAndSpentResources(soulPrice);

                            var deathRayPrefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.deathRaySpellData.deathRayFlash];
                            var deathRayTime = GameState.Settings.globalSettings.data.deathRaySpellData.deathRayTime;

                            Job.WithCode(() =>
                            {
                                if (!resourcesSpent.Value)
                                    return;

                                var deathRayEntity = changeBuffer.Instantiate(deathRayPrefab);
                                changeBuffer.SetComponent(deathRayEntity, GetComponent<Translation>(towerTargetEntity));
                                // Only timeToEnd is set. timeToEffect starts at zero and isFixed
                                // at false, so ProcessDeathRay deals the first damage on the first
                                // non-paused update and lets the ray follow the ground until a
                                // later cast fixes it.
                                changeBuffer.AddComponent(deathRayEntity, new DeathRay {timeToEnd = deathRayTime});
                            }).WithName("deathray_process_target_job").Schedule();
                        }
                    }
                    break;

                case EnumsStorage.SpellType.UndeadResurrection:
                    soulPrice = infinityResource ? 0 : GameState.Settings.globalSettings.data.undeadResurrectionSpellData.cost;
                    obeliskLevel = infinityResource ? 0 : GameState.Settings.globalSettings.data.undeadResurrectionSpellData.obeliskLevel;

                    if (hasSpellCast)
                    {
                        CheckAndSpentResources(soulPrice);
                        prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.undeadResurrectionSpellData.finalTarget];

                        Job.WithCode(() =>
                        {
                            if (!resourcesSpent.Value)
                                return;

                            changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                                new SpellUndeadResurrection {position = spellTargetPosition});
                            changeBuffer.AddComponent(changeBuffer.CreateEntity(),
                                new PlayNotificationAudioTask {audioEventTypeType = NotificationAudioEventType.Heal});
                        }).WithName("UndeadResurrection_process_target_job").Schedule();
                    }

                    break;

                default:
                    // Any other spell type, including None, throws, so a SpellTarget must never
                    // hold a type outside these cases.
                    throw new ArgumentOutOfRangeException();
            }

            // The game-state refresh is scheduled on every cast frame, whether or not the payment
            // job succeeds.
            if (hasSpellCast)
            {
                Job.WithCode(() =>
                {
                    gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Spells);
                }).WithName("spell_update_state").Schedule();
            }

            // The death ray leaves its final target through OnDeathRayEnd instead, so it is
            // excluded here.
            if (hasSpellCast && towerTargetData.spellType != EnumsStorage.SpellType.DeathRay)
            {
                // Copies the prefab into a local variable so the job captures the value chosen by
                // the switch.
                var pref = prefab;

                Job.WithCode(() =>
                {
                    if (!resourcesSpent.Value)
                        return;

                    var finalEntity = changeBuffer.Instantiate(pref);
                    // The final marker inherits the targeting marker's position, rotation and
                    // scale; Scale is added rather than set.
                    changeBuffer.SetComponent(finalEntity, GetComponent<Translation>(towerTargetEntity));
                    changeBuffer.SetComponent(finalEntity, GetComponent<Rotation>(towerTargetEntity));
                    changeBuffer.AddComponent(finalEntity, GetComponent<Scale>(towerTargetEntity));
                }).WithName("final_instatntiate_process_target_job").Schedule();
            }
            
            // Because of operator precedence the check reads (no cast and too few souls) or
            // obelisk too low. On a cast frame a shortage of souls does not cancel here; the
            // payment job decides, and a failed payment only suppresses the spell jobs.
            var insufficientMana = GameState.ResourceState.soulsValue < soulPrice && !HasSingleton<DeathRay>();
            var noObelisk = GameState.CommonState.obeliskLevel < obeliskLevel;
            
            // Too low an obelisk level cancels even on a cast frame, after the cast jobs above
            // have already been scheduled.
            if (!hasSpellCast && insufficientMana || noObelisk)
            {
                CancelCast(destroyBuffer, changeBuffer, spellCastSingletonEntity);
                return;
            }

            var deltaTime = Time.DeltaTime;

            var deathRayActive = HasSingleton<DeathRay>();
            var deathRayFixed = deathRayActive && GetSingleton<DeathRay>().isFixed;
            
            if (!deathRayActive || !deathRayFixed)
            {
                // Spins the marker around the vertical axis at rotationSpeed degrees per second.
                // Example: speed 90 and delta 0.02 gives 1.8 degrees this frame.
                Entities.ForEach((Entity e, int entityInQueryIndex, ref Translation translationData, ref Rotation rotation,
                    ref SpellTarget spellTarget) =>
                {
                    rotation.Value = math.mul(rotation.Value, quaternion.Euler(0f, math.radians(deltaTime * rotationSpeed), 0f));
                    translationData.Value = spellTargetPosition;
                }).Schedule();
            }
        }

        /// <summary>
        /// Wraps one charge in the resource utility's begin/end pair, all chained through
        /// Dependency so that later jobs in this frame see the result in _resourcesSpent.
        /// </summary>
        private void CheckAndSpentResources(int soulPrice)
        {
            var price = new PriceBaseData
            {
                soulsPrice = soulPrice
            };
            
            var resourcesContainer = _resourcesContainer;
            var spent = _resourcesSpent;

            Dependency = ResourceUtility.ScheduleBeginUpdateResource(this, resourcesContainer, Dependency);

            Job.WithCode(() =>
            {
                // NativeReference.Value returns a copy, so the tracker is modified locally and
                // stored back for the end-update step to apply.
                var tracker = resourcesContainer.Value;
                spent.Value = tracker.SpentCurrent(price);
                resourcesContainer.Value = tracker;
            }).WithName("resources_process_spell_target_job").Schedule();

            Dependency = ResourceUtility.ScheduleEndUpdateResource(this, _resourcesContainer, ChangeCommandBuffer, Dependency);
        }

        /// <summary>
        /// Schedules destruction of every SpellTarget through the destroy buffer and resets the
        /// selected spell to None, then triggers the Spells game-state update.
        /// </summary>
        private void CancelCast(EntityCommandBuffer destroyBuffer, EntityCommandBuffer changeBuffer, Entity spellCastSingletonEntity)
        {
            Entities.ForEach((Entity e, in SpellTarget target) =>
            {
                destroyBuffer.DestroyEntity(e);
            }).Schedule();

            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();

            Job.WithCode(() =>
            {
                changeBuffer.SetComponent(spellCastSingletonEntity, new SpellCastSingleton {spellType = EnumsStorage.SpellType.None});
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Spells);
            }).Schedule();
        }

        /// <summary>
        /// Every live death ray is replaced by a final-target entity at its current position and
        /// destroyed through the destroy buffer; a trace then fades on its next update because no
        /// ray remains.
        /// </summary>
        private void OnDeathRayEnd(EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer)
        {
            var prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.deathRaySpellData.deathRayFinalTarget];

            Entities.ForEach((Entity e, int entityInQueryIndex, in DeathRay ray, in Translation translationData) =>
            {
                var finalEntity = changeBuffer.Instantiate(prefab);
                changeBuffer.SetComponent(finalEntity, translationData);
                destroyBuffer.DestroyEntity(e);
            }).Schedule();
        }

        private void HandleCastCommands(GameStateArchetypesStorage gameStateArchetypesStorage, EntityCommandBuffer changeBuffer)
        {
            // Spell type changes are ignored while a death ray exists, so the ray cannot be
            // interrupted by picking another spell.
            if (!HasSingleton<SpellTypeChangeCommand>() || HasSingleton<DeathRay>())
                return;

            var commandEntity = GetSingletonEntity<SpellTypeChangeCommand>();
            // The command parameter is narrowed to a byte before being cast to the spell enum.
            var newSpellType = (EnumsStorage.SpellType) (byte) GetComponent<CommandParameterData>(commandEntity).parameter;
            
            if (GameState.IsUndead && newSpellType == EnumsStorage.SpellType.Heal)
                newSpellType = EnumsStorage.SpellType.UndeadResurrection;

            var spellCastSingletonEntity = GetSingletonEntity<SpellCastSingleton>();

            // The previous marker is always cancelled, even when the new type turns out to be
            // unavailable, so choosing an unavailable spell leaves no spell selected.
            CancelCast(DestroyCommandBuffer, changeBuffer, spellCastSingletonEntity);

            if (!GameState.PlayerActionState.IsAvailable(PlayerActionGroups.PlayerActionType.ChangeSpellType, (byte) newSpellType))
                return;

            Job.WithCode(() =>
            {
                changeBuffer.SetComponent(spellCastSingletonEntity, new SpellCastSingleton {spellType = newSpellType});
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Spells);
            }).Schedule();

            // Each marker's scale is its configured radius divided by 13. Example: radius 6.5
            // gives 0.5. For Summon the radius grows with the square root of the count: factor 13
            // and count 4 give 13 * 2 / 13 = 2.
            var prefab = Entity.Null;
            var scale = 1f;
            // Uses the last stored ground position, so on a frame without a move or cast command
            // the new marker appears where the ground point was last read.
            var groundPosition = _groundPos;

            switch (newSpellType)
            {
                case EnumsStorage.SpellType.Meteorite:
                    prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteTarget];
                    scale = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteRadius / 13f;
                    break;

                case EnumsStorage.SpellType.Heal:
                    prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.healSpellData.healTarget];
                    scale = GameState.Settings.globalSettings.data.healSpellData.healRadius / 13f;
                    break;

                case EnumsStorage.SpellType.Summon:
                    prefab = GameState.PrefabsMap[GameState.CurrentSummonSpellData.summonTarget];
                    scale = GameState.CurrentSummonSpellData.summonRadiusPerUnitFactor *
                            math.sqrt(GetSingleton<SpellsSettingSingleton>().summonCount) / 13f;
                    break;

                case EnumsStorage.SpellType.DeathRay:
                    prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.deathRaySpellData.deathRayTarget];
                    scale = GameState.Settings.globalSettings.data.deathRaySpellData.deathRayRadius / 13f;
                    break;

                case EnumsStorage.SpellType.UndeadResurrection:
                    prefab = GameState.PrefabsMap[GameState.Settings.globalSettings.data.undeadResurrectionSpellData.target];
                    scale = GameState.Settings.globalSettings.data.undeadResurrectionSpellData.range / 13f;
                    break;
            }

            Job.WithCode(() =>
            {
                var targetEntity = changeBuffer.Instantiate(prefab);
                changeBuffer.SetComponent(targetEntity, new Translation {Value = groundPosition});
                changeBuffer.AddComponent(targetEntity, new Scale {Value = scale});
            }).Schedule();
        }
    }
}
