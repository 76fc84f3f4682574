/*
 * Links Twitch channel activity to the mission. Incoming raids and subscriptions spawn units, and
 * timed chat polls let viewers choose one of two events, which is then applied to the game.
 * OnStartRunning decides which of the three features are active, subscribes to the matching event
 * streams, copies prefab id lists into persistent native arrays, and creates the poll singleton
 * with its queue of enabled poll types. Each update first advances any running poll. Then, unless
 * a WinLoseSingleton exists, it may start a new poll and handles at most one raid event and one
 * subscription event. The outcomes run as Burst jobs that execute at once through Run and write
 * through the system's command buffers, and OnDestroy releases the containers, subscriptions and
 * poll entity.
 */
using System;
using System.Collections.Generic;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.RawComponents.ResearchComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.SystemStateComponents;
using Components.Structs;
using Door407.Integrations.Runtime;
using Door407.Integrations.Runtime.Services.Twitch;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.WorkersDistribution;
using TwitchSDK.Interop;
using UI;
using UI.HelpersStorage;
using UI.New;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.BlittableAnimationCurve;
using Utility.EntityCommands;
using Utility.NativeContainers;
using static Utility.UnitSpawnUtility;
using AnimationCurve = Utility.BlittableAnimationCurve.AnimationCurve;
using Quaternion = Unity.Mathematics.quaternion;
using Random = Unity.Mathematics.Random;
using Rotation = Unity.Transforms.Rotation;
using Translation = Unity.Transforms.Translation;
using TwitchPollType = ScriptableObjectDefinitions.TwitchPollType;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// Runs in the initialization group. OnStartRunning switches the system off whenever the
    /// mission cannot use the Twitch features, so later methods assume a valid config.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class TwitchIntegrationSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Maps integer prefab ids from settings to prefab entities. Every job in this class
        /// resolves its configured ids (raiders, animals, chickens, crabs, effects, highlights,
        /// citizen views) through this map.
        /// </summary>
        private NativeParallelHashMap<int, Entity> _prefabsMap;
        /// <summary>
        /// Living player citizen units that are not enemies, summoned, dead, exploded or pending
        /// delayed destroy. Its entity count sizes a mass disband, and MassDisbandJob iterates its
        /// chunks. Because every listed component is read in that job, an entity lacking any of
        /// them is never disbanded.
        /// </summary>
        private EntityQuery _disbandQuery;
        /// <summary>
        /// Candidate impact points for the meteorite poll: anything with a Translation that is a
        /// unit, citizen or building. It excludes entities that are inside, in training, ghosts,
        /// dead, enemies, being destroyed or flagged with CurrentBuildingForConstruction.
        /// </summary>
        private EntityQuery _payerEntitiesQuery;
        /// <summary>
        /// Copy of the settings singleton taken in OnStartRunning. All Twitch tuning values used by
        /// the methods and jobs below are read from it.
        /// </summary>
        private CurrentSettingsSingleton _settings;

        /// <summary>
        /// Raider prefab id lists copied from global Twitch settings into persistent native arrays
        /// so the Burst raid job can read them. They are allocated only when raids are included and
        /// are released in OnDestroy only if created.
        /// </summary>
        private NativeArray<int> _raidersBannerPrefabs;
        private NativeArray<int> _raidersForkPrefabs;
        private NativeArray<int> _raidersRipPrefabs;
        /// <summary>
        /// Subscriber prefab lists. Outside Regular mode, spawns pick from _animalPrefabs; in
        /// Regular mode they pick from _unitsPerSubscriptionPrefabs. Both are allocated only when
        /// subscribers are included.
        /// </summary>
        private NativeArray<int> _animalPrefabs;
        private NativeArray<int> _unitsPerSubscriptionPrefabs;

        /// <summary>
        /// Created on the first finished poll that needs it and kept afterwards. Each resource
        /// outcome overwrites its value with a fresh tracker before ProcessResourcePoll changes it
        /// and hands the reference to ResourceUtility.
        /// </summary>
        private NativeReference<ResourcesChangeTracker> _resourcesContainer;
        /// <summary>
        /// Created lazily by MassDisbandJob.Run to look up the unemployed citizen view prefabs. It
        /// is disposed in OnDestroy only if it was created.
        /// </summary>
        private CitizensViewUtility _citizensViewUtility;
        /// <summary>
        /// Lower-cased names of chat users who already voted in the current poll, emptied each time
        /// a poll starts. It stays null when polls are not included, and both poll methods treat
        /// that null as the signal to do nothing.
        /// </summary>
        private HashSet<string> _handledUserVotes;

        /// <summary>
        /// Only the two queries are built here. Settings-dependent setup waits for OnStartRunning,
        /// which runs only once the singletons required below exist.
        /// </summary>
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            _disbandQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<HealthBase>(), ComponentType.ReadOnly<Rotation>(),
                    ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<Health>(),
                    ComponentType.ReadOnly<Unit>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Summoned>(), ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<DelayedDestroy>()
                }
            });
            // Any means an entity qualifies with at least one of Unit, Citizen or BuildingBase.
            // All additionally requires a Translation for the meteorite to aim at.
            _payerEntitiesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Translation>()
                },
                Any = new ComponentType[]
                {
                    ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Citizen>(), ComponentType.ReadOnly<BuildingBase>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Dead>(), ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Exploded>(), ComponentType.ReadOnly<IsInside>(),
                    ComponentType.ReadOnly<InTraining>(), ComponentType.ReadOnly<GhostCitizen>(),
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<BuildingDestroyRequest>(),
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>()
                }
            });
        }

        /// <summary>
        /// Each guard below disables the system and stops setup. Code after them can therefore
        /// assume that the global Twitch settings and a valid optional mission config exist.
        /// </summary>
        protected override void OnStartRunning()
        {
            _settings = GetSingleton<CurrentSettingsSingleton>();
            _prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;

            // Both the global Twitch settings and the mission's optional Twitch config must be
            // present. Either being null turns the integration off for this mission without
            // logging.
            if (_settings.globalSettings.data.globalTwitchSettings == null ||
                _settings.missionDifficultyConfiguration.optionalTwitchConfig == null)
            {
                Enabled = false;
                return;
            }

            // The API must report at least partial readiness when the system starts; otherwise the
            // system stays disabled. OnUpdateSimulation checks the same flag again every frame.
            if (!TwitchAPI.PartialIntegrationReady)
            {
                Enabled = false;
                return;
            }

            // Undead missions never use the integration. A Twitch config found in one is reported
            // as an error and then ignored.
            if (_settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                Debug.LogError($"Twitch integration ignored in undead missions, but you have twitch config in undead mission {_settings.missionDifficultyConfiguration.name}!");
                Enabled = false;
                return;
            }

            // Valid is only read after the null checks above, so no null test is needed here. An
            // invalid config is logged and disables the system.
            if (!_settings.missionDifficultyConfiguration.optionalTwitchConfig.Valid)
            {
                Debug.LogError($"Mission {_settings.missionDifficultyConfiguration.name} has invalid Twitch configuration!");
                Enabled = false;
                return;
            }

            // A feature is included only when the mission config enables it and the player's
            // matching toggle in the main settings is on. Example: raids set to Regular with
            // twitchWaves off gives includeRaids false, so no raid subscription or raider arrays
            // are created.
            MainSettings currentMainSettings = GetSingleton<DefaultSettingsSingleton>().сommonConfiguration
                .currentMainSettings.data;
            bool includeRaids = _settings.missionDifficultyConfiguration.optionalTwitchConfig.raids !=
                                TwitchEventSpawnType.None && currentMainSettings.twitchWaves;
            bool includeSubscribers = _settings.missionDifficultyConfiguration.optionalTwitchConfig.subscribers !=
                                      TwitchEventSpawnType.None && currentMainSettings.twitchUnits;
            bool includePolls = _settings.missionDifficultyConfiguration.optionalTwitchConfig.polls !=
                                TwitchPollType.None && currentMainSettings.twitchVotes;

            // The status panel is told which of the three features are active before any event
            // subscription is made.
            TwitchStatusPanel.Init(includeRaids, includePolls, includeSubscribers);

            // Raids need the raid event subscription and all three raider prefab lists.
            // ProcessRaidSpawnJob later divides a raid between these lists by the banner, fork and
            // rip ratios.
            if (includeRaids)
            {
                TwitchAPI.EventsService.SubscribeToEvents(TwitchEventTypes.RaidEvents);

                _raidersBannerPrefabs =
                    new NativeArray<int>(_settings.globalSettings.data.globalTwitchSettings.raidersBannerPrefabs.Length,
                        Allocator.Persistent);
                _raidersBannerPrefabs.CopyFrom(_settings.globalSettings.data.globalTwitchSettings.raidersBannerPrefabs);

                _raidersForkPrefabs =
                    new NativeArray<int>(_settings.globalSettings.data.globalTwitchSettings.raidersForkPrefabs.Length,
                        Allocator.Persistent);
                _raidersForkPrefabs.CopyFrom(_settings.globalSettings.data.globalTwitchSettings.raidersForkPrefabs);

                _raidersRipPrefabs =
                    new NativeArray<int>(_settings.globalSettings.data.globalTwitchSettings.raidersRipPrefabs.Length,
                        Allocator.Persistent);
                _raidersRipPrefabs.CopyFrom(_settings.globalSettings.data.globalTwitchSettings.raidersRipPrefabs);
            }

            // Both subscriber lists are copied because the spawn mode, read later in
            // ProcessSubscriberSpawnJob, decides which one is used for each subscription.
            if (includeSubscribers)
            {
                TwitchAPI.EventsService.SubscribeToEvents(TwitchEventTypes.SubscribeEvents);

                _animalPrefabs =
                    new NativeArray<int>(_settings.globalSettings.data.globalTwitchSettings.animalPrefabs.Length,
                        Allocator.Persistent);
                _animalPrefabs.CopyFrom(_settings.globalSettings.data.globalTwitchSettings.animalPrefabs);

                _unitsPerSubscriptionPrefabs =
                    new NativeArray<int>(
                        _settings.globalSettings.data.globalTwitchSettings.unitsPerSubscription.Length,
                        Allocator.Persistent);
                _unitsPerSubscriptionPrefabs.CopyFrom(_settings.globalSettings.data.globalTwitchSettings
                    .unitsPerSubscription);
            }

            // Without polls the method ends here and _handledUserVotes stays null, which keeps
            // ProcessPollStart and ProcessPollProgress inactive for the whole mission.
            if (!includePolls)
            {
                return;
            }
            // Created before the singleton check so that an already existing poll singleton is
            // still driven by the poll methods.
            _handledUserVotes = new HashSet<string>();

            // An existing TwitchPollSingleton is kept as it is, including its state, schedule and
            // type queues; only a missing one is created and seeded below.
            if (HasSingleton<TwitchPollSingleton>())
            {
                return;
            }

            // The seed index comes from UnityEngine.Random so each start draws a different
            // sequence. Range with int bounds never returns the upper bound.
            Random random = Random.CreateFromIndex((uint) UnityEngine.Random.Range(1, 9999));
            // A new game schedules from zero; otherwise the first poll check is counted from the
            // session's unscaled elapsed time.
            float elapsedTime = _settings.isNewGame
                ? 0
                : GetSingleton<CurrentSessionTimeSingleton>().elapsedTimeUnscaled;

            EntityManager.CreateEntity(typeof(TwitchPollSingleton), typeof(TwitchPollTypesList));

            Entity entity = GetSingletonEntity<TwitchPollSingleton>();
            TwitchPollSingleton twitchPull = EntityManager.GetComponentData<TwitchPollSingleton>(entity);
            twitchPull.state = TwitchPollState.NotStarted;
            // The first check time is the base time plus a random delay from pollSpawnRange.
            // Example: base 120 and range (60, 90) give a first check between 180 and 210. The
            // spawn chance starts at pollSpawnBaseChance.
            twitchPull.nextPoolTimeCheck = elapsedTime + random.NextFloat(_settings.globalSettings.data.globalTwitchSettings.pollSpawnRange.x, _settings.globalSettings.data.globalTwitchSettings.pollSpawnRange.y);
            twitchPull.nextPoolSpawnChance = _settings.globalSettings.data.globalTwitchSettings.pollSpawnBaseChance;
            EntityManager.SetComponentData(entity, twitchPull);


            // Both lists are persistent because they live on the entity across frames. OnDestroy
            // disposes them before it destroys the entity.
            TwitchPollTypesList pollTypesList = new TwitchPollTypesList
            {
                processedPolls = new NativeList<ScriptableObjectDefinitions.TwitchPollType>(Allocator.Persistent),
                leftPolls = new NativeList<ScriptableObjectDefinitions.TwitchPollType>(Allocator.Persistent),
            };
            // Enum.GetValues returns the values sorted by value, and starting at index 1 skips the
            // lowest one. Each remaining value whose bit overlaps the mission's polls mask becomes
            // a candidate in leftPolls.
            ScriptableObjectDefinitions.TwitchPollType[] pollTypeValues = (ScriptableObjectDefinitions.TwitchPollType[]) Enum.GetValues(typeof(ScriptableObjectDefinitions.TwitchPollType));
            for (int i = 1; i < pollTypeValues.Length; i++)
            {
                ScriptableObjectDefinitions.TwitchPollType pollType = pollTypeValues[i];
                if ((_settings.missionDifficultyConfiguration.optionalTwitchConfig.polls & pollType) > 0)
                {
                    pollTypesList.leftPolls.Add(pollType);
                }
            }

            // A poll always offers two different types, so a mission with fewer than two enabled
            // types is reported. The list is still stored as it is.
            if (pollTypesList.leftPolls.Length < 2)
            {
                Debug.LogError($"Mission {_settings.missionDifficultyConfiguration.name} has invalid Twitch configuration! At least 2 poll types required to be enabled for mission!");
            }
            EntityManager.SetComponentData(entity, pollTypesList);
        }

        /// <summary>
        /// Per-frame driver. A running poll is advanced before the WinLoseSingleton check, so it
        /// can still be cancelled and hidden after the game ends. New polls, raids and subscribers
        /// are processed only while no WinLoseSingleton exists.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            if (!TwitchAPI.PartialIntegrationReady || !Enabled)
            {
                return;
            }

            // Both utilities are rebuilt every update from the current world state and passed by
            // value into the jobs that need a target point or a unit spawner.
            WavesTargetUtility wavesTargetUtility = WavesTargetUtility.Initialize(this);
            JobThread unitsUtility = JobThread.Init(this, _prefabsMap, _settings);
            MainSettings currentMainSettings = GetSingleton<DefaultSettingsSingleton>().сommonConfiguration
                .currentMainSettings.data;
            // Session elapsedTime, rather than the unscaled value read in OnStartRunning, drives
            // poll scheduling and the start time of spawn effects.
            float elapsedTime = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            ProcessPollProgress(unitsUtility, wavesTargetUtility, elapsedTime, currentMainSettings);
            if (HasSingleton<WinLoseSingleton>())
            {
                return;
            }
            ProcessPollStart(elapsedTime, currentMainSettings);
            // The player's toggles are checked again every update. Turning one off mid-mission
            // stops handling new events of that kind even though the event subscription made at
            // start is kept.
            if (currentMainSettings.twitchWaves && _settings.missionDifficultyConfiguration.optionalTwitchConfig.raids != TwitchEventSpawnType.None)
            {
                ProcessRaids(unitsUtility, wavesTargetUtility, elapsedTime);
            }
            if (currentMainSettings.twitchUnits && _settings.missionDifficultyConfiguration.optionalTwitchConfig.subscribers !=
                TwitchEventSpawnType.None)
            {
                ProcessSubscribers(unitsUtility, wavesTargetUtility, elapsedTime);
            }
        }

        /// <summary>
        /// Handles at most one raid per update. Raids from the logged-in channel itself are
        /// ignored, and the raid's viewer count becomes the number of raiders.
        /// </summary>
        private void ProcessRaids(JobThread unitsUtility, WavesTargetUtility wavesTargetUtility, float elapsedTime)
        {
            if (!TwitchAPI.EventsService.TryGetNextRaidEvent(out ChannelRaidEvent raidEvent))
            {
                return;
            }

            if (raidEvent.FromBroadcasterName == TwitchAPI.LoginName)
            {
                return;
            }
            string name = raidEvent.FromBroadcasterName;

            // Names longer than 32 UTF-16 characters are cut before being stored in a
            // FixedString64Bytes, the form in which the name reaches the Burst job.
            if (name.Length > 32)
            {
                name = name.Substring(0, 32);
            }
            FixedString64Bytes userName = new FixedString64Bytes(name);

            int viewersCount = (int) raidEvent.Viewers;
            // A raid smaller than raidersMinimumCount spawns nothing and only logs a warning.
            if (viewersCount < _settings.globalSettings.data.globalTwitchSettings.raidersMinimumCount)
            {
                Debug.LogWarning($"Raid is too small ({viewersCount}). Skip.");
                return;
            }
            // Regular raids need wave spawn point groups so they can be laid out on a map side.
            // The other mode spawns a single streamer near a target point and does not read them.
            if (_settings.missionDifficultyConfiguration.optionalTwitchConfig.raids == TwitchEventSpawnType.Regular && !GameStateSystems.GameState.WavesConfig.waveSpawnPointGroups.IsCreated)
            {
                Debug.LogError("Missing wave side groups! Can't spawn raid!");
                return;
            }
            
            ProcessRaidSpawnJob.Run(this, unitsUtility, wavesTargetUtility, viewersCount, userName, elapsedTime);
        }

        /// <summary>
        /// Handles at most one subscription per update. The display name is shortened like raid
        /// names and, in Regular mode, attached to the spawned unit.
        /// </summary>
        private void ProcessSubscribers(JobThread unitsUtility, WavesTargetUtility wavesTargetUtility, float elapsedTime)
        {
            if (!TwitchAPI.EventsService.TryGetNextSubscribeEvent(out ChannelSubscribeEvent subscribeEvent))
            {
                return;
            }

            string name = subscribeEvent.UserDisplayName;

            if (name.Length > 32)
            {
                name = name.Substring(0, 32);
            }
            
            FixedString64Bytes userName = new FixedString64Bytes(name);
            
            ProcessSubscriberSpawnJob.Run(this, unitsUtility, wavesTargetUtility, userName, elapsedTime);
        }

        /// <summary>
        /// Decides whether a new poll begins. It acts only when polls are enabled, no poll is
        /// running, and the scheduled check time has passed. Each such check either starts a poll
        /// or raises the chance for the next check, and always schedules the next check.
        /// </summary>
        private void ProcessPollStart(float elapsedTime, MainSettings currentMainSettings)
        {
            if (!currentMainSettings.twitchVotes || _settings.missionDifficultyConfiguration.optionalTwitchConfig.polls ==
                TwitchPollType.None || _handledUserVotes == null)
            {
                return;
            }
            Entity entity = GetSingletonEntity<TwitchPollSingleton>();
            TwitchPollSingleton twitchPoll = EntityManager.GetComponentData<TwitchPollSingleton>(entity);
            if (twitchPoll.state != TwitchPollState.NotStarted)
            {
                return;
            }

            if (twitchPoll.nextPoolTimeCheck > elapsedTime)
            {
                return;
            }
            Random random = Random.CreateFromIndex((uint) UnityEngine.Random.Range(1, 9999));
            
            bool spawnFail = true;
            // A failed roll leaves the poll idle and raises the chance by a step. Example: base
            // 0.3 and step 0.2 give 0.3, 0.5, 0.7 on consecutive checks, and a started poll resets
            // the chance to base.
            if (random.NextFloat(0, 1f) <= twitchPoll.nextPoolSpawnChance)
            {
                TwitchPollTypesList pollTypesList = EntityManager.GetComponentData<TwitchPollTypesList>(entity);
                // When fewer than two candidates remain, already used types are moved back.
                // Example with three enabled types: the first poll takes two and leaves one, so
                // the next poll refills the list to three before drawing.
                if (pollTypesList.leftPolls.Length < 2)
                {
                    pollTypesList.leftPolls.AddRange(pollTypesList.processedPolls);
                    pollTypesList.processedPolls.Clear();
                }

                // The second type is drawn only after the first is removed, so the two options are
                // different entries. RemoveAtSwapBack reorders the remaining candidates, which
                // does not matter for random draws.
                int index = random.NextInt(0, pollTypesList.leftPolls.Length);
                ScriptableObjectDefinitions.TwitchPollType typeOne = pollTypesList.leftPolls[index];
                
                pollTypesList.leftPolls.RemoveAtSwapBack(index);
                pollTypesList.processedPolls.Add(typeOne);

                index = random.NextInt(0, pollTypesList.leftPolls.Length);
                ScriptableObjectDefinitions.TwitchPollType typeTwo = pollTypesList.leftPolls[index];
                pollTypesList.leftPolls.RemoveAtSwapBack(index);
                pollTypesList.processedPolls.Add(typeTwo);
                
                // Chat tracking starts here and is stopped when the vote ends in
                // ProcessPollProgress. The voter set is emptied so every user can vote once in the
                // new poll.
                TwitchAPI.ChatService.StartTrackChat();
                _handledUserVotes.Clear();
                twitchPoll.state = TwitchPollState.Started;
                // The vote lasts pollTime. ProcessPollProgress lowers it by unscaled frame time,
                // and the same pollTime is shown in the poll UI.
                twitchPoll.timeLeft = _settings.globalSettings.data.globalTwitchSettings.pollTime;
                twitchPoll.votesOne = 0;
                twitchPoll.votesTwo = 0;
                twitchPoll.typeOne = typeOne;
                twitchPoll.typeTwo = typeTwo;
                twitchPoll.nextPoolSpawnChance = _settings.globalSettings.data.globalTwitchSettings.pollSpawnBaseChance;
                spawnFail = false;
                
                UIViewManager.ShowTwitchPoll(_settings.globalSettings.data.globalTwitchSettings.pollTime,
                    GetNameByType(typeOne), GetNameByType(typeTwo), GetIconByType(typeOne), GetIconByType(typeTwo));
            }

            if (spawnFail)
            {
                twitchPoll.nextPoolSpawnChance += _settings.globalSettings.data.globalTwitchSettings.pollSpawnChanceIncreaseStep;
            }
            // The next check is scheduled from the previous check time, not from now, whether or
            // not a poll started. Example: a check at 200 with range (60, 90) moves the next one
            // to 260–290. A poll that outlasts that gap makes the following check due as soon as
            // it ends.
            twitchPoll.nextPoolTimeCheck += random.NextFloat(_settings.globalSettings.data.globalTwitchSettings.pollSpawnRange.x, _settings.globalSettings.data.globalTwitchSettings.pollSpawnRange.y);
            
            // GetComponentData returned a copy of the struct, so every change above only takes
            // effect through this write-back.
            EntityManager.SetComponentData<TwitchPollSingleton>(entity, twitchPoll);
        }

        /// <summary>
        /// Format arguments for the winner panel. The three resource-granting polls pass their
        /// amount from settings, and the other listed types pass null. Any value outside the listed
        /// cases, such as a combination of flags, throws.
        /// </summary>
        private object[] GetArgsByType(ScriptableObjectDefinitions.TwitchPollType type)
        {
            switch (type)
            {
                case ScriptableObjectDefinitions.TwitchPollType.None:
                    return null;
                case ScriptableObjectDefinitions.TwitchPollType.AddFood:
                    return new object[] {_settings.globalSettings.data.globalTwitchSettings.foodAmount};
                case ScriptableObjectDefinitions.TwitchPollType.AddGold:
                    return new object[] {_settings.globalSettings.data.globalTwitchSettings.goldAmount};
                case ScriptableObjectDefinitions.TwitchPollType.AddCrystals:
                    return new object[] {_settings.globalSettings.data.globalTwitchSettings.crystalsAmount};
                case ScriptableObjectDefinitions.TwitchPollType.StoleFood:
                    return null;
                case ScriptableObjectDefinitions.TwitchPollType.ThrowMeteorite:
                    return null;
                case ScriptableObjectDefinitions.TwitchPollType.MassDisband:
                    return null;
                case ScriptableObjectDefinitions.TwitchPollType.ChickensInvasion:
                    return null;
                case ScriptableObjectDefinitions.TwitchPollType.CrabsAttack:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
        
        /// <summary>
        /// Icon per poll type, used both for the two options and for the winner; None yields null.
        /// Every switch in this group must list a new poll type, or the default case throws.
        /// </summary>
        private Sprite GetIconByType(ScriptableObjectDefinitions.TwitchPollType type)
        {
            switch (type)
            {
                case ScriptableObjectDefinitions.TwitchPollType.None:
                    return null;
                case ScriptableObjectDefinitions.TwitchPollType.AddFood:
                    return _settings.globalSettings.data.globalTwitchSettings.addFoodEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.AddGold:
                    return _settings.globalSettings.data.globalTwitchSettings.addGoldEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.AddCrystals:
                    return _settings.globalSettings.data.globalTwitchSettings.addCrystalsEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.StoleFood:
                    return _settings.globalSettings.data.globalTwitchSettings.stoleFoodEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.ThrowMeteorite:
                    return _settings.globalSettings.data.globalTwitchSettings.meteoriteEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.MassDisband:
                    return _settings.globalSettings.data.globalTwitchSettings.massDisbandEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.ChickensInvasion:
                    return _settings.globalSettings.data.globalTwitchSettings.chickensInvasionEventIcon;
                case ScriptableObjectDefinitions.TwitchPollType.CrabsAttack:
                    return _settings.globalSettings.data.globalTwitchSettings.crabsAttackEventIcon;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
        
        /// <summary>
        /// Description text, shown only with the winning type; None yields an empty string.
        /// </summary>
        private string GetDescriptionByType(ScriptableObjectDefinitions.TwitchPollType type)
        {
            switch (type)
            {
                case ScriptableObjectDefinitions.TwitchPollType.None:
                    return "";
                case ScriptableObjectDefinitions.TwitchPollType.AddFood:
                    return _settings.globalSettings.data.globalTwitchSettings.addFoodEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.AddGold:
                    return _settings.globalSettings.data.globalTwitchSettings.addGoldEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.AddCrystals:
                    return _settings.globalSettings.data.globalTwitchSettings.addCrystalsEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.StoleFood:
                    return _settings.globalSettings.data.globalTwitchSettings.stoleFoodEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.ThrowMeteorite:
                    return _settings.globalSettings.data.globalTwitchSettings.meteoriteEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.MassDisband:
                    return _settings.globalSettings.data.globalTwitchSettings.massDisbandEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.ChickensInvasion:
                    return _settings.globalSettings.data.globalTwitchSettings.chickensInvasionEventDescription;
                case ScriptableObjectDefinitions.TwitchPollType.CrabsAttack:
                    return _settings.globalSettings.data.globalTwitchSettings.crabsAttackEventDescription;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
        
        /// <summary>
        /// Display name per type for both options and the winner. A new poll type also needs a case
        /// in the outcome switch of ProcessPollProgress, which throws NotImplementedException
        /// otherwise.
        /// </summary>
        private string GetNameByType(ScriptableObjectDefinitions.TwitchPollType type)
        {
            switch (type)
            {
                case ScriptableObjectDefinitions.TwitchPollType.None:
                    return "";
                case ScriptableObjectDefinitions.TwitchPollType.AddFood:
                    return _settings.globalSettings.data.globalTwitchSettings.addFoodEventName;
                case ScriptableObjectDefinitions.TwitchPollType.AddGold:
                    return _settings.globalSettings.data.globalTwitchSettings.addGoldEventName;
                case ScriptableObjectDefinitions.TwitchPollType.AddCrystals:
                    return _settings.globalSettings.data.globalTwitchSettings.addCrystalsEventName;
                case ScriptableObjectDefinitions.TwitchPollType.StoleFood:
                    return _settings.globalSettings.data.globalTwitchSettings.stoleFoodEventName;
                case ScriptableObjectDefinitions.TwitchPollType.ThrowMeteorite:
                    return _settings.globalSettings.data.globalTwitchSettings.meteoriteEventName;
                case ScriptableObjectDefinitions.TwitchPollType.MassDisband:
                    return _settings.globalSettings.data.globalTwitchSettings.massDisbandEventName;
                case ScriptableObjectDefinitions.TwitchPollType.ChickensInvasion:
                    return _settings.globalSettings.data.globalTwitchSettings.chickensInvasionEventName;
                case ScriptableObjectDefinitions.TwitchPollType.CrabsAttack:
                    return _settings.globalSettings.data.globalTwitchSettings.crabsAttackEventName;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Advances a poll through its states. Started counts chat votes until the countdown ends;
        /// Finished then waits pollResultDelay, applies the winning event and resets to NotStarted.
        /// The singleton is read as a copy and written back once at the end, except on the WinLose
        /// path.
        /// </summary>
        private void ProcessPollProgress(JobThread unitsUtility, WavesTargetUtility wavesTargetUtility, float elapsedTime, MainSettings currentMainSettings)
        {
            if (!currentMainSettings.twitchVotes || _settings.missionDifficultyConfiguration.optionalTwitchConfig.polls ==
                TwitchPollType.None || _handledUserVotes == null)
            {
                return;
            }
            TwitchPollSingleton twitchPoll = GetSingleton<TwitchPollSingleton>();
            if (twitchPoll.state == TwitchPollState.NotStarted)
            {
                return;
            }
            // Once a WinLoseSingleton exists, a running poll is cleared without applying any
            // result, written back immediately and hidden.
            if (HasSingleton<WinLoseSingleton>())
            {
                twitchPoll.typeOne = ScriptableObjectDefinitions.TwitchPollType.None;
                twitchPoll.typeTwo = ScriptableObjectDefinitions.TwitchPollType.None;
                twitchPoll.votesOne = 0;
                twitchPoll.votesTwo = 0;
                twitchPoll.timeLeft = 0;
                twitchPoll.state = TwitchPollState.NotStarted;
                SetSingleton(twitchPoll);
                UIViewManager.HideTwitchPoll();
                return;
            }
            
            // The countdown is clamped at zero and uses unscaled frame time, so the vote length
            // does not depend on Time.timeScale.
            twitchPoll.timeLeft = math.max(0, twitchPoll.timeLeft - UnityEngine.Time.unscaledDeltaTime);
            if (twitchPoll.state == TwitchPollState.Started)
            {
                // All messages queued this frame are drained. Only content that is exactly "#1" or
                // "#2" after lower-casing and trimming counts as a vote.
                int votesOnes = 0;
                int votesTwo = 0;
                string content = null;
                string commandName = null;
                while (TwitchAPI.ChatService.TryGetNextMessageWithMetadata(ref content, ref commandName))
                {
                    content = content.ToLower().Trim();
                    // The voter name is the text between the first character and the first '!' of
                    // commandName. Example: ":viewer!v" has '!' at index 7, so Substring(1, 6)
                    // gives "viewer".
                    string userName = commandName.ToLower().Trim().Substring(1, commandName.IndexOf("!", StringComparison.Ordinal) - 1);
                    switch (content)
                    {
                        // The when clause adds the user to the voter set, and a user already in it
                        // falls through. Only each user's first valid vote counts, and a later
                        // switch to the other option is ignored.
                        case "#1" when _handledUserVotes.Add(userName):
                            votesOnes++;
                            break;
                        case "#2" when _handledUserVotes.Add(userName):
                            votesTwo++;
                            break;
                    }
                }

                // Frame totals are added to the stored counts, so votes accumulate over all frames
                // of the same poll.
                twitchPoll.votesOne += votesOnes;
                twitchPoll.votesTwo += votesTwo;
            }

            if (twitchPoll.timeLeft <= 0)
            {
                switch (twitchPoll.state)
                {
                    case TwitchPollState.Started:
                    {
                        // The end of the vote stops chat tracking and starts the result delay.
                        // From here until the reset, timeLeft counts down pollResultDelay instead
                        // of the vote.
                        TwitchAPI.ChatService.StopTrackChat();
                        twitchPoll.state = TwitchPollState.Finished;
                        twitchPoll.timeLeft = _settings.globalSettings.data.globalTwitchSettings.pollResultDelay;
                    
                        // A tie is broken by adding one vote to a random side, so the comparison
                        // below always has a strict winner. Example: 4 to 4 becomes 5 to 4 or 4 to
                        // 5.
                        if (twitchPoll.votesOne == twitchPoll.votesTwo)
                        {
                            Random random = Random.CreateFromIndex((uint) UnityEngine.Random.Range(1, 9999));
                            if (random.NextBool())
                            {
                                twitchPoll.votesOne++;
                            }
                            else
                            {
                                twitchPoll.votesTwo++;
                            }
                        }
                        // The winning type is stored in typeOne. Until the reset, typeOne means
                        // the winner rather than the first option.
                        twitchPoll.typeOne = twitchPoll.votesOne > twitchPoll.votesTwo ?
                            twitchPoll.typeOne : twitchPoll.typeTwo;

                        UIViewManager.ShowWinnerTwitchPoll(GetNameByType(twitchPoll.typeOne),
                            GetDescriptionByType(twitchPoll.typeOne), GetIconByType(twitchPoll.typeOne),
                            GetArgsByType(twitchPoll.typeOne));
                        break;
                    }
                    case TwitchPollState.Finished:
                    {
                        // Allocated once with cleared memory and reused by later polls. Each
                        // resource case replaces its value with a fresh tracker before use.
                        if (!_resourcesContainer.IsCreated)
                        {
                            _resourcesContainer = new NativeReference<ResourcesChangeTracker>(Allocator.Persistent, NativeArrayOptions.ClearMemory);
                        }
                        // Any value of Winner without a case here, including None, throws
                        // NotImplementedException.
                        switch (twitchPoll.Winner)
                        {
                            case ScriptableObjectDefinitions.TwitchPollType.AddFood:
                                _resourcesContainer.Value = new ResourcesChangeTracker(this, 0);
                                ProcessResourcePoll(new PriceBaseData
                                {
                                    foodPrice = _settings.globalSettings.data.globalTwitchSettings.foodAmount,
                                }, false);
                                break;
                            case ScriptableObjectDefinitions.TwitchPollType.AddGold:
                                _resourcesContainer.Value = new ResourcesChangeTracker(this, 0);
                                ProcessResourcePoll(new PriceBaseData
                                {
                                    moneyPrice = _settings.globalSettings.data.globalTwitchSettings.goldAmount,
                                }, false);
                                break;
                            case ScriptableObjectDefinitions.TwitchPollType.AddCrystals:
                                _resourcesContainer.Value = new ResourcesChangeTracker(this, 0);
                                ProcessResourcePoll(new PriceBaseData
                                {
                                    soulsPrice = _settings.globalSettings.data.globalTwitchSettings.crystalsAmount,
                                }, false);
                                break;
                            // Stolen food is a share of the tracker's current food, rounded up and
                            // capped at the total. Example: 95 food with foodStealPercent 0.1
                            // gives ceil(9.5) = 10. Passing true makes ProcessResourcePoll
                            // subtract it instead of adding.
                            case ScriptableObjectDefinitions.TwitchPollType.StoleFood:
                                _resourcesContainer.Value = new ResourcesChangeTracker(this, 0);
                                ProcessResourcePoll(new PriceBaseData
                                {
                                    foodPrice = (int) math.min(_resourcesContainer.Value.Food,
                                        math.ceil(_settings.globalSettings.data.globalTwitchSettings.foodStealPercent * _resourcesContainer.Value.Food)),
                                }, true);
                                break;
                            // The remaining outcomes do not touch resources. They spawn or replace
                            // entities through the jobs below, each run immediately on this
                            // thread.
                            case ScriptableObjectDefinitions.TwitchPollType.ThrowMeteorite:
                                ThrowMeteoriteJob.Run(this);
                                break;
                            case ScriptableObjectDefinitions.TwitchPollType.MassDisband:
                                MassDisbandJob.Run(this, elapsedTime);
                                break;
                            case ScriptableObjectDefinitions.TwitchPollType.ChickensInvasion:
                                ProcessChickensInvasionJob.Run(this, wavesTargetUtility, elapsedTime);
                                break;
                            case ScriptableObjectDefinitions.TwitchPollType.CrabsAttack:
                                ProcessCrabsSpawnJob.Run(this, unitsUtility);
                                break;
                            default:
                                throw new NotImplementedException("Poll type not implemented!");
                        }

                        // Back to NotStarted with votes and types cleared. nextPoolTimeCheck is
                        // never changed in this method, so the next poll still follows the
                        // schedule set in ProcessPollStart.
                        twitchPoll.typeOne = ScriptableObjectDefinitions.TwitchPollType.None;
                        twitchPoll.typeTwo = ScriptableObjectDefinitions.TwitchPollType.None;
                        twitchPoll.votesOne = 0;
                        twitchPoll.votesTwo = 0;
                        twitchPoll.timeLeft = 0;
                        twitchPoll.state = TwitchPollState.NotStarted;
                        UIViewManager.HideTwitchPoll();
                        break;
                    }
                }
            }

            // Only a running vote refreshes the live counter UI. During the result delay
            // UpdateTwitchPoll is not called.
            if (twitchPoll.state == TwitchPollState.Started)
            {
                UIViewManager.UpdateTwitchPoll(twitchPoll.timeLeft, twitchPoll.votesOne, twitchPoll.votesTwo);
            }
            SetSingleton<TwitchPollSingleton>(twitchPoll);
        }

        /// <summary>
        /// Applies a resource change. The tracker is a value type inside the NativeReference, so it
        /// is copied out, changed, and written back before ResourceUtility reads the reference. The
        /// temporary command buffer is played back at once only if it received commands, and is
        /// always disposed.
        /// </summary>
        private void ProcessResourcePoll(PriceBaseData value, bool spent)
        {
            EntityCommandBuffer changeBuffer = new EntityCommandBuffer(Allocator.TempJob);
            ResourcesChangeTracker tracker = _resourcesContainer.Value;
            if (spent)
            {
                tracker.SpentCurrent(value);
            }
            else
            {
                tracker.AddToCurrent(value);
            }
            _resourcesContainer.Value = tracker;
            ResourceUtility.RunUpdateResource(this, _resourcesContainer, changeBuffer);
            if (!changeBuffer.IsEmpty)
            {
                changeBuffer.Playback(EntityManager);
            }

            changeBuffer.Dispose();
        }

        protected override void OnDestroy()
        {
            if (!Enabled)
            {
                Enabled = true;
                return;
            }

            // Each native container is released only if it was created, because features that were
            // not included and lazily created fields leave them at their default.
            if (_raidersBannerPrefabs.IsCreated)
            {
                _raidersBannerPrefabs.Dispose();
            }

            if (_raidersForkPrefabs.IsCreated)
            {
                _raidersForkPrefabs.Dispose();
            }

            if (_raidersRipPrefabs.IsCreated)
            {
                _raidersRipPrefabs.Dispose();
            }

            if (_animalPrefabs.IsCreated)
            {
                _animalPrefabs.Dispose();
            }

            if (_unitsPerSubscriptionPrefabs.IsCreated)
            {
                _unitsPerSubscriptionPrefabs.Dispose();
            }

            if (_resourcesContainer.IsCreated)
            {
                _resourcesContainer.Dispose();
            }

            if (_citizensViewUtility.IsCreated)
            {
                _citizensViewUtility.Dispose();
            }
            
            // Unsubscribes from whatever mask is currently subscribed, which covers the raid and
            // subscribe events added in OnStartRunning.
            if (TwitchAPI.EventsService != null)
            {
                TwitchAPI.EventsService.UnsubscribeFromEvents(TwitchAPI.EventsService.CurrentSubscriptionMask);
            }
            
            // Poll cleanup applies only when the poll singleton exists. Chat tracking is stopped
            // if it is still active, for example when destruction happens during a vote.
            if (!HasSingleton<TwitchPollSingleton>())
            {
                return;
            }

            if (TwitchAPI.ChatService != null && TwitchAPI.ChatService.ChatMessagesTrackingActive)
            {
                TwitchAPI.ChatService.StopTrackChat();
            }
            // The lists in TwitchPollTypesList are persistent allocations owned by the entity.
            // Destroying the entity does not free them, so they are disposed first.
            Entity entity = GetSingletonEntity<TwitchPollSingleton>();
            TwitchPollTypesList pollTypesList = EntityManager.GetComponentData<TwitchPollTypesList>(entity);
            if (pollTypesList.processedPolls.IsCreated)
            {
                pollTypesList.processedPolls.Dispose();
            }

            if (pollTypesList.leftPolls.IsCreated)
            {
                pollTypesList.leftPolls.Dispose();
            }
            EntityManager.DestroyEntity(entity);
        }

        /// <summary>
        /// Picks a map side with spawn groups and lays out unitsCount positions in a grid behind a
        /// random stretch of one group's points. It returns false with default outputs when no side
        /// has groups. On success the caller receives a Temp list holding exactly unitsCount points
        /// and the facing for the units.
        /// </summary>
        private static bool GetSpawnPoints(WaveSpawnPointGroups waveSpawnPointGroups, int unitsCount, int cellSize, float cellSizeHalf, ref Random random, 
            out int2 direction, out NativeList<float2> positionsToSpawn)
        {
            direction = int2.zero;
            positionsToSpawn = default;
            
            // 1 << NextInt(1, 5) yields one of the single-bit values 2, 4, 8 or 16, which are cast
            // to WaveSide.
            WaveSide spawnSide = (WaveSide) ((byte) (1 << random.NextInt(1, 5)));
            int sideGroupsCount = waveSpawnPointGroups.GetGroupsCountForSide(spawnSide);
            // If the first pick has no groups, the three other sides are tried in random order,
            // each removed after its try, until one has groups. The loop breaker created with 4
            // bounds the number of passes.
            if (sideGroupsCount <= 0)
            {
                //find random side
                NativeList<WaveSide> allSides = new NativeList<WaveSide>(Allocator.Temp);
                for (int i = 1; i <= 4; i++)
                {
                    WaveSide side = (WaveSide) (1 << i);
                    if (side != spawnSide)
                    {
                        allSides.Add(side);
                    }
                }
                InfiniteLoopBreaker.Create(out InfiniteLoopBreaker infiniteLoopBreaker, 4);
                while (infiniteLoopBreaker.MoveNext() && sideGroupsCount == 0 &&
                       allSides.Length > 0)
                {
                    int randomIndex = random.NextInt(0, allSides.Length);
                    spawnSide = allSides[randomIndex];
                    allSides.RemoveAt(randomIndex);
                    sideGroupsCount = waveSpawnPointGroups.GetGroupsCountForSide(spawnSide);
                }
            }

            if (sideGroupsCount <= 0)
            {
                Debug.LogError("There is no sides for spawn found!");
                return false;
            }

            // Grid width in points: the square root truncated to an int, then halved with integer
            // division. Example: 50 units give (int)7.07 = 7, then 7 / 2 = 3; fewer than 4 units
            // give 0.
            int finalSpawnCount = (int) math.sqrt(unitsCount) / 2;

            int groupIndex = random.NextInt(0, sideGroupsCount);
            WaveSpawnPoints spawnPointGroup = waveSpawnPointGroups.GetGroupForSide(spawnSide, groupIndex);
            // Width is capped at the group's point count, and the start index is random among
            // positions that leave room for cellX points. Example: 10 points and width 3 give
            // NextInt(0, 7), so an index from 0 to 6.
            int cellX = math.min(spawnPointGroup.PointsCount, finalSpawnCount);
            int fromIndex = random.NextInt(0,
                math.clamp(spawnPointGroup.PointsCount - cellX, 0, int.MaxValue));

            positionsToSpawn = new NativeList<float2>(unitsCount, Allocator.Temp);

            // Per side, direction is the facing given to spawned units: North faces -y, East -x,
            // South +y and any other side +x. localForwardDirection shifts the whole grid 15 units
            // opposite to that facing.
            direction = spawnSide switch
            {
                WaveSide.North => new int2(0, -1),
                WaveSide.East => new int2(-1, 0),
                WaveSide.South => new int2(0, 1),
                _ => new int2(1, 0)
            };
            float2 localForwardDirection = spawnSide switch
            {
                WaveSide.North => new float2(0, 15),
                WaveSide.East => new float2(15, 0),
                WaveSide.South => new float2(0, -15),
                _ => new float2(-15, 0)
            };

            float2 initialCellPos = WavesUtilityData.GetInitialCellPos(fromIndex, spawnPointGroup, cellSize);
            // Row length in world units: cellX cells. A row is full when the in-row offset reaches
            // it.
            int yMax = cellX * cellSize;
            // spawnDirection points against the facing by half a cell, so each finished row moves
            // the next row one half-cell further back. The in-row step is also half a cell.
            float2 spawnDirection = new float2(direction) * -1 * cellSizeHalf;
            float2 cellSizeVector = new float2(cellSizeHalf);
            float2 localDirection = 0;
            for (int i = 0; i < unitsCount; i++)
            {
                float2 randomPosition = random.NextFloat2(-0.5f, 0.5f);
                // Each position is the group's start cell, plus the side offset, plus the current
                // grid offset, plus up to half a unit of random jitter on each axis.
                float2 finalPos = initialCellPos + localForwardDirection + randomPosition + localDirection;
                positionsToSpawn.AddNoResize(finalPos);
                // For East/West facing (x nonzero), rows run along y and step back along x;
                // North/South rows run along x and step back along y. Example: cellSize 2 and
                // cellX 3 give yMax 6 and step 1, so six positions per row. With cellX 0, yMax is
                // 0 and every unit starts a new row.
                if (math.abs(spawnDirection.x) > 0)
                {
                    localDirection.y += cellSizeVector.y;
                    if (localDirection.y >= yMax)
                    {
                        localDirection.y = 0;
                        localDirection.x += spawnDirection.x;
                    }
                }
                else
                {
                    localDirection.x += cellSizeVector.x;
                    if (localDirection.x >= yMax)
                    {
                        localDirection.x = 0;
                        localDirection.y += spawnDirection.y;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Drops one meteorite on a random candidate position. It creates the meteorite at its
        /// start point, a notification sound task, and a scaled target marker at the impact point,
        /// and restarts the camera shake with the meteorite curve.
        /// </summary>
        [BurstCompile]
        private struct ThrowMeteoriteJob : IJob
        {
            [ReadOnly] private NativeArray<Translation> _payerEntitiesPositions;
            [ReadOnly] private Entity _cameraShakeSingletonEntity;
            [ReadOnly] private Entity _finalTargetPrefab;
            [ReadOnly] private Entity _meteoritePrefab;
            [ReadOnly] private float _meteoriteStartHeight;
            [ReadOnly] private float3 _meteoriteSpeed;
            [ReadOnly] private AnimationCurve _cameraShakeCurve;
            [ReadOnly] private float _targetPrefabScale;
            private ThreadRandom _random;

            private EntityCommandBuffer _changeBuffer;
            private CameraShakeSingleton _cameraShakeSingleton;

            /// <summary>
            /// The candidate positions are copied into a TempJob array. The job runs immediately on
            /// this thread, and the array is disposed right after Run returns.
            /// </summary>
            public static void Run(TwitchIntegrationSystem system)
            {
                NativeArray<Translation> payerEntitiesPositions =
                    system._payerEntitiesQuery.ToComponentDataArray<Translation>(Allocator.TempJob);
                ThrowMeteoriteJob job = new ThrowMeteoriteJob
                {
                    _payerEntitiesPositions = payerEntitiesPositions,
                    _cameraShakeSingleton = system.GetSingleton<CameraShakeSingleton>(),
                    _cameraShakeSingletonEntity = system.GetSingletonEntity<CameraShakeSingleton>(),
                    _finalTargetPrefab =
                        GameState.PrefabsMap[
                            GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteFinalTarget],
                    _meteoritePrefab =
                        GameState.PrefabsMap[GameState.Settings.globalSettings.data.meteoriteSpellData.meteorite],
                    _meteoriteStartHeight = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteHeight,
                    _meteoriteSpeed = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteSpeed,
                    _cameraShakeCurve = GameState.Settings.globalSettings.data.meteoriteFlyCameraShakeCurveBlittable,
                    _targetPrefabScale = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteRadius / 13,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,

                    _changeBuffer = system.ChangeCommandBuffer,
                };
                job.Run();
                payerEntitiesPositions.Dispose();
            }

            public void Execute()
            {
                // The impact point uses only the candidate's x and z; its height is dropped.
                ref Random random = ref _random.GetRandomRef();
                Translation randomPosition = _payerEntitiesPositions[random.NextInt(0, _payerEntitiesPositions.Length)];
                float3 finalPosition = randomPosition.Value.xz.ToF3();

                // The start point traces the meteorite velocity back from the impact until it is
                // meteoriteStartHeight higher. Example: speed (6, -8, 0) and height 50 give
                // magnitude 10, dot with down 0.8, and time 50 / 0.8 / 10 = 6.25. The start is the
                // impact minus (37.5, -50, 0).
                float speedMagnitude = math.length(_meteoriteSpeed);
                float dotProduct = math.dot(math.normalizesafe(_meteoriteSpeed), math.down());
                float timeToCrossStartHeight = _meteoriteStartHeight / dotProduct / speedMagnitude;

                float3 meteofiteStart = finalPosition - _meteoriteSpeed * timeToCrossStartHeight;

                Entity newMeteorite = _changeBuffer.Instantiate(_meteoritePrefab);
                Entity meteoriteSoundEntity = _changeBuffer.CreateEntity();
                _changeBuffer.AddComponent<PlayNotificationAudioTask>(meteoriteSoundEntity, new PlayNotificationAudioTask
                {
                    audioEventTypeType = Audio.NotificationAudioEventType.Meteorite
                });
                _changeBuffer.SetComponent<Translation>(newMeteorite, new Translation
                {
                    Value = meteofiteStart
                });

                // The job's copy of the camera shake singleton gets the meteorite curve and time
                // 0, and is written back through the command buffer so the shake starts over.
                _cameraShakeSingleton.curve = _cameraShakeCurve;
                _cameraShakeSingleton.time = 0;
                _changeBuffer.SetComponent(_cameraShakeSingletonEntity, _cameraShakeSingleton);

                // The target marker is placed at the impact point with identity rotation and a
                // uniform Scale derived from the meteorite radius setting.
                Entity meteoriteTarget = _changeBuffer.Instantiate(_finalTargetPrefab);
                _changeBuffer.SetComponent<Translation>(meteoriteTarget, new Translation
                {
                    Value = finalPosition
                });
                _changeBuffer.SetComponent<Rotation>(meteoriteTarget, new Rotation
                {
                    Value = Quaternion.identity
                });
                _changeBuffer.AddComponent<Scale>(meteoriteTarget, new Scale
                {
                    Value = _targetPrefabScale
                });
            }
        }
        
        /// <summary>
        /// Replaces a share of the units in _disbandQuery with unemployed citizens of random
        /// gender. Position, rotation, health fraction, housing and needs carry over, tower places
        /// are released, and linked ghost citizens are restored. The original unit is destroyed.
        /// </summary>
        [BurstCompile]
        internal struct MassDisbandJob : IJobChunk
        {
            [ReadOnly] private ComponentDataFromEntity<HealthBase> _healthBaseDataRO;
            [ReadOnly] private ComponentDataFromEntity<Homeless> _homelessDataRO;
            [ReadOnly] private ComponentDataFromEntity<Hungry> _hungryDataRO;
            [ReadOnly] private ComponentDataFromEntity<Cold> _coldDataRO;
            private BufferFromEntity<Housemate> _housemateBufferDataRW;

            [ReadOnly] private EntityTypeHandle _entityTypeHandleRO;

            [ReadOnly] private ComponentTypeHandle<ParentBuildingState> _parentBuildingStateHandleRO;
            [ReadOnly] private ComponentTypeHandle<LocalToWorld> _localToWorldHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerHandleRO;
            [ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [ReadOnly] private ComponentTypeHandle<SquadMarker> _squadMarkerHandleRO;
            [ReadOnly] private ComponentTypeHandle<UnitBase> _unitBaseHandleRO;
            [ReadOnly] private ComponentTypeHandle<Rotation> _rotationHandleRO;
            [ReadOnly] private ComponentTypeHandle<Homeless> _homelessHandleRO;
            [ReadOnly] private ComponentTypeHandle<Citizen> _citizenHandleRO;
            [ReadOnly] private ComponentTypeHandle<Health> _healthHandleRO;
            [ReadOnly] private ComponentTypeHandle<Hungry> _hungryHandleRO;
            [ReadOnly] private ComponentTypeHandle<Cold> _coldHandleRO;
            [ReadOnly] private BufferTypeHandle<GhostCitizenReference> _ghostCitizenReferenceBufferHandleRO;

            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private int _manPrefab;
            [ReadOnly] private int _womanPrefab;
            [ReadOnly] private float2 _hungryRange;
            [ReadOnly] private float2 _homelessRange;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData> _healthAffectUtility;
            
            private TowerPlacesUtility.PlacesRWMetadataRW _towerPlacesUtility;
            
            private ThreadRandom _random;
            private EntityCommandBuffer _destroyBuffer;
            private EntityCommandBuffer _changeBuffer;
            private int _toDisbandCount;
            
            public static void Run(TwitchIntegrationSystem system, float elapsedTime)
            {
                // The citizen view utility is created on the first mass disband and kept for later
                // ones; OnDestroy disposes it.
                if (!system._citizensViewUtility.IsCreated)
                {
                    system._citizensViewUtility = CitizensViewUtility.Initialize(system);
                }

                TowerPlacesUtility.PlacesRWMetadataRW towerPlacesUtility = TowerPlacesUtility.PlacesRWMetadataRW.Initialize(system);
                MassDisbandJob job = new MassDisbandJob
                {
                    _healthBaseDataRO = system.GetComponentDataFromEntity<HealthBase>(true),
                    _homelessDataRO = system.GetComponentDataFromEntity<Homeless>(true),
                    _hungryDataRO = system.GetComponentDataFromEntity<Hungry>(true),
                    _coldDataRO = system.GetComponentDataFromEntity<Cold>(true),
                    _housemateBufferDataRW = system.GetBufferFromEntity<Housemate>(),
                    _entityTypeHandleRO = system.GetEntityTypeHandle(),
                    _parentBuildingStateHandleRO = system.GetComponentTypeHandle<ParentBuildingState>(true),
                    _localToWorldHandleRO = system.GetComponentTypeHandle<LocalToWorld>(true),
                    _unitOnTowerHandleRO = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _squadMarkerHandleRO = system.GetComponentTypeHandle<SquadMarker>(true),
                    _unitBaseHandleRO = system.GetComponentTypeHandle<UnitBase>(true),
                    _rotationHandleRO = system.GetComponentTypeHandle<Rotation>(true),
                    _homelessHandleRO = system.GetComponentTypeHandle<Homeless>(true),
                    _citizenHandleRO = system.GetComponentTypeHandle<Citizen>(true),
                    _healthHandleRO = system.GetComponentTypeHandle<Health>(true),
                    _hungryHandleRO = system.GetComponentTypeHandle<Hungry>(true),
                    _coldHandleRO = system.GetComponentTypeHandle<Cold>(true),
                    _ghostCitizenReferenceBufferHandleRO = system.GetBufferTypeHandle<GhostCitizenReference>(true),

                    _elapsedTime = elapsedTime,
                    _manPrefab = system._citizensViewUtility.GetViewReference(
                        EnumsStorage.CitizenType.Unemployed, true),
                    _womanPrefab = system._citizensViewUtility.GetViewReference(
                        EnumsStorage.CitizenType.Unemployed, false),
                    _hungryRange = system._settings.missionDifficultyConfiguration.citizensLifecycleConfig.hungryRange,
                    _homelessRange = system._settings.missionDifficultyConfiguration.citizensLifecycleConfig.homelessRange,
                    _prefabsMap = system._prefabsMap,

                    _towerPlacesUtility = towerPlacesUtility,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _healthAffectUtility = ResearchAffectUtility<ResearchHealthAffectData, HealthBase, HealthBaseData>
                        .Get(system),

                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _destroyBuffer = system.DestroyCommandBuffer,
                    _changeBuffer = system.ChangeCommandBuffer,
                    _toDisbandCount = (int) math.ceil(
                        system._disbandQuery.CalculateEntityCountWithoutFiltering() *
                        system._settings.globalSettings.data.globalTwitchSettings.massDisbandPercent),
                };
                // Run with the query executes the chunk job on the calling thread over every chunk
                // matching _disbandQuery.
                job.Run(system._disbandQuery);
            }
            
            /// <summary>
            /// Reads each chunk's arrays once. Optional components (tower, cold, parent building,
            /// ghost references) are replaced by default values when the chunk lacks them, and the
            /// Has flags tell ProcessDisbandUnit which values are real.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int chunkIndex, int firstEntityIndex)
            {
                ref Random random = ref _random.GetRandomRef();
                BufferAccessor<GhostCitizenReference> ghostCitizenReferenceAccessor =
                    chunk.GetBufferAccessor(_ghostCitizenReferenceBufferHandleRO);
                NativeArray<Entity> entities = chunk.GetNativeArray(_entityTypeHandleRO);
                NativeArray<ParentBuildingState> parentBuildingStates =
                    chunk.GetNativeArray(_parentBuildingStateHandleRO);
                NativeArray<UnitBase> unitBases = chunk.GetNativeArray(_unitBaseHandleRO);
                NativeArray<Citizen> citizens = chunk.GetNativeArray(_citizenHandleRO);
                NativeArray<Cold> colds = chunk.GetNativeArray(_coldHandleRO);
                NativeArray<Health> healths = chunk.GetNativeArray(_healthHandleRO);
                NativeArray<Translation> localPositions = chunk.GetNativeArray(_translationHandleRO);
                NativeArray<Rotation> rotations = chunk.GetNativeArray(_rotationHandleRO);
                NativeArray<LocalToWorld> localToWorlds = chunk.GetNativeArray(_localToWorldHandleRO);
                NativeArray<UnitOnTower> unitOnTowers = chunk.GetNativeArray(_unitOnTowerHandleRO);
                
                bool hasHomeless = chunk.Has(_homelessHandleRO);
                bool hasHungry = chunk.Has(_hungryHandleRO);
                bool hasCold = chunk.Has(_coldHandleRO);
                bool isOnTower = chunk.Has(_unitOnTowerHandleRO);
                bool hasSquadMarker = chunk.Has(_squadMarkerHandleRO);
                bool hasParentBuildingState = chunk.Has(_parentBuildingStateHandleRO);
                bool hasGhostCitizenReference = chunk.Has(_ghostCitizenReferenceBufferHandleRO);
                
                for (int i = 0; i < entities.Length; i++)
                {
                    ProcessDisbandUnit(ref random, unitBases[i], citizens[i], entities[i], healths[i],
                        localPositions[i], rotations[i], localToWorlds[i], isOnTower ? unitOnTowers[i] : new UnitOnTower(), hasCold ? colds[i] : new Cold(),
                        hasParentBuildingState ? parentBuildingStates[i] : new ParentBuildingState(),
                        hasGhostCitizenReference ? ghostCitizenReferenceAccessor[i] : new DynamicBuffer<GhostCitizenReference>(),
                        hasHomeless, hasHungry, hasCold, hasSquadMarker, 
                        hasParentBuildingState, hasGhostCitizenReference, isOnTower);
                }
            }
            
            private void ProcessDisbandUnit (ref Random random, UnitBase unitBase, Citizen citizen, Entity unitEntity, Health health, Translation translation, 
                Rotation rotation, LocalToWorld localToWorld, UnitOnTower unitOnTower, Cold cold, ParentBuildingState parentBuildingState,
                DynamicBuffer<GhostCitizenReference> ghostCitizenReference, bool isHomeless, bool isHungry, bool isCold, bool hasSquadMarker,
                bool hasParentBuildingState, bool hasGhostCitizenReference, bool isOnTower)
            {
                // Units marked disbandDisabled are skipped without using up the count. Once the
                // count reaches zero, every remaining unit is left unchanged.
                if (unitBase.value.Value.disbandDisabled || _toDisbandCount <= 0)
                {
                    return;
                }

                _toDisbandCount--;

                citizen.isMan = random.NextBool();
                // The gender roll picks between the unemployed man and woman view prefab ids,
                // which are resolved through the prefabs map.
                Entity prefab = _prefabsMap[citizen.isMan ? _manPrefab : _womanPrefab];
                CommandBufferCommands indicatorCommands = new CommandBufferCommands(_changeBuffer, new Entity());
                // Ghost citizens linked to the unit are moved to its transform and made ordinary
                // by removing GhostCitizen. Those that are Homeless or Hungry get fresh random
                // timers and indicators; Cold ones only get the UI indicator.
                if (hasGhostCitizenReference)
                {
                    for (int i = 0; i < ghostCitizenReference.Length; i++)
                    {
                        Entity ghostEntity = ghostCitizenReference[i].ghost;
                        _changeBuffer.SetComponent(ghostEntity, translation);
                        _changeBuffer.SetComponent(ghostEntity, rotation);
                        _changeBuffer.SetComponent(ghostEntity, localToWorld);
                        _changeBuffer.RemoveComponent<GhostCitizen>(ghostEntity);

                        if (_homelessDataRO.HasComponent(ghostEntity))
                        {
                            _changeBuffer.AddComponent(ghostEntity, new Homeless
                            {
                                timeLeft = _elapsedTime + random.NextFloat(_homelessRange.x, _homelessRange.y),
                            });
                            IndicatorsUtility.AddIndicator(indicatorCommands, EnumsStorage.IndicatorType.Homeless, ghostEntity);
                            IndicatorsUtility.AddUiIndicator(indicatorCommands, UIIndicatorType.Homeless, ghostEntity, 0);
                        }

                        if (_hungryDataRO.HasComponent(ghostEntity))
                        {
                            IndicatorsUtility.AddUiIndicator(indicatorCommands, UIIndicatorType.Hungry, ghostEntity, 0);
                            _changeBuffer.AddComponent(ghostEntity, new Hungry
                            {
                                hungryEndTime = _elapsedTime + random.NextFloat(_hungryRange.x, _hungryRange.y),
                            });
                        }

                        if (_coldDataRO.HasComponent(ghostEntity))
                        {
                            IndicatorsUtility.AddUiIndicator(indicatorCommands, UIIndicatorType.Cold, ghostEntity, 0);
                        }
                    }
                }

                Entity newCitizen = _changeBuffer.Instantiate(prefab);
                // A unit on a tower clears its place slot and is dropped to ground height, and the
                // tower's unit count goes down. When the tower becomes empty, its size resets to
                // Non and its places buffer is cleared.
                if (isOnTower)
                {
                    Entity towerEntity = _towerPlacesUtility.GetTowerReference(unitOnTower.PlacesHolder).Value;
                    DynamicBuffer<PlaceElement> towerPlaces = _towerPlacesUtility.GetWritablePlacesBuffer(towerEntity);
                    PlaceElement placeElement = towerPlaces[unitOnTower.PositionIndex];
                    placeElement.Unit = Entity.Null;
                    towerPlaces[unitOnTower.PositionIndex] = placeElement;
                    translation.Value.y = 0;
                    PlaceElementsMetadata towerMetadata = _towerPlacesUtility.GetPlacesMetadata(towerEntity);
                    towerMetadata.UnitOnTowerCount--;
                    if (towerMetadata.IsEmpty)
                    {
                        towerMetadata.UnitTowerSize = EnumsStorage.UnitTowerSize.Non;
                        towerPlaces.Clear();
                    }
                    _towerPlacesUtility.SetPlacesMetadata(towerEntity, towerMetadata);
                }
                // The new citizen takes the old transform. LocalToWorld is added rather than set,
                // while translation, rotation and health are set on the instantiated prefab.
                _changeBuffer.SetComponent(newCitizen, translation);
                _changeBuffer.SetComponent(newCitizen, rotation);
                _changeBuffer.AddComponent(newCitizen, localToWorld);
                

                // Health keeps the same fraction of maximum, measured against the
                // research-adjusted maximum of the old unit. Example: 30 of 120 is 0.25, so with a
                // prefab maximum of 80 the citizen starts at 20.
                float currentUnitHealth = health.currentHealth;
                float currentUnitMaxHealth = _healthAffectUtility.GetData(unitEntity).maxHealth;
                float healthProgress = math.clamp(currentUnitHealth, 0, currentUnitMaxHealth) / currentUnitMaxHealth;

                HealthBase prefabHealthBase = _healthBaseDataRO[prefab];
                health = new Health();
                health.currentHealth = prefabHealthBase.value.Value.maxHealth * healthProgress;

                _changeBuffer.SetComponent(newCitizen, health);
                // The old unit is removed from the house's Housemate buffer right away. The
                // replacement is appended through the command buffer because the new citizen is
                // only a deferred entity until playback. Only the first matching entry is
                // replaced.
                if (hasParentBuildingState)
                {
                    if (!parentBuildingState.value.Equals(Entity.Null) &&
                        _housemateBufferDataRW.HasComponent(parentBuildingState.value))
                    {
                        DynamicBuffer<Housemate> housemateBuffer =
                            _housemateBufferDataRW[parentBuildingState.value];
                        for (int i = 0; i < housemateBuffer.Length; i++)
                        {
                            Housemate housemate = housemateBuffer[i];
                            if (housemate.citizen.Equals(unitEntity))
                            {
                                housemateBuffer.RemoveAt(i);
                                _changeBuffer.AppendToBuffer(parentBuildingState.value, new Housemate
                                {
                                    citizen = newCitizen,
                                });
                                break;
                            }
                        }
                    }

                    _changeBuffer.AddComponent(newCitizen, parentBuildingState);
                }

                // Needs carry over. Homeless and hungry citizens get new random timers from the
                // lifecycle ranges, and Cold is copied as it was. The Hungry and Cold UI
                // indicators are moved from the old entity to the new one.
                if (isHomeless)
                {
                    _changeBuffer.AddComponent(newCitizen, new Homeless
                    {
                        timeLeft = _elapsedTime + random.NextFloat(_homelessRange.x, _homelessRange.y),
                    });
                    IndicatorsUtility.AddIndicator(indicatorCommands, EnumsStorage.IndicatorType.Homeless, newCitizen);
                    IndicatorsUtility.AddUiIndicator(indicatorCommands, UIIndicatorType.Homeless, newCitizen, 0);
                }

                if (isHungry)
                {
                    IndicatorsUtility.RemoveUiIndicator(indicatorCommands, UIIndicatorType.Hungry, unitEntity, 0);
                    IndicatorsUtility.AddUiIndicator(indicatorCommands, UIIndicatorType.Hungry, newCitizen, 0);
                    _changeBuffer.AddComponent(newCitizen, new Hungry
                    {
                        hungryEndTime = _elapsedTime + random.NextFloat(_hungryRange.x, _hungryRange.y),
                    });
                }
                
                if (isCold)
                {
                    IndicatorsUtility.RemoveUiIndicator(indicatorCommands, UIIndicatorType.Cold, unitEntity, 0);
                    IndicatorsUtility.AddUiIndicator(indicatorCommands, UIIndicatorType.Cold, newCitizen, 0);
                    _changeBuffer.AddComponent(newCitizen, cold);
                }
                
                // Game state refresh tasks for units, buildings and population are queued for
                // every disbanded unit, plus squads when the unit had a SquadMarker.
                if (hasSquadMarker)
                {
                    _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Squads);
                }
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Buildings);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
                
                // The original unit is destroyed through the separate destroy buffer after all
                // commands for its replacement have been recorded.
                _destroyBuffer.DestroyEntity(unitEntity);
            }
        }
        
        /// <summary>
        /// Spawns chickensSpawnCount chickens around the waves target point. Each gets a free
        /// position on the friendly global map, a random facing, a limited lifetime ending
        /// underground, and an optional spawn effect.
        /// </summary>
        [BurstCompile]
        private struct ProcessChickensInvasionJob : IJob
        {
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private int _chickenPrefab;
            [ReadOnly] private int _chickenSpawnEffectPrefab;
            [ReadOnly] private int _chickensSpawnCount;
            [ReadOnly] private float2 _chickenLifetimeMinMax;
            [ReadOnly] private float2 _chickensSpawnRadiusMinMax;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private WavesTargetUtility _wavesTargetUtility;
            [ReadOnly] private GlobalMap _globalMapFriendly;

            private ThreadRandom _random;
            private EntityCommandBuffer _changeBuffer;
            
            public static void Run(TwitchIntegrationSystem system, WavesTargetUtility wavesTargetUtility, float elapsedTime)
            {
                // Pending dependencies on the friendly global map are completed before its
                // container is read into the job.
                SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(system);
                GlobalMap globalMapFriendly = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
                ProcessChickensInvasionJob job = new ProcessChickensInvasionJob
                {
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _chickenPrefab = system._settings.globalSettings.data.globalTwitchSettings.chickenPrefab,
                    _chickenSpawnEffectPrefab = system._settings.globalSettings.data.globalTwitchSettings.chickenSpawnEffectPrefab,
                    _prefabsMap = system._prefabsMap,

                    _elapsedTime = elapsedTime,
                    _wavesTargetUtility = wavesTargetUtility,
                    _globalMapFriendly = globalMapFriendly,
                    _chickenLifetimeMinMax = system._settings.globalSettings.data.globalTwitchSettings.chickenLifetimeMinMax,
                    _chickensSpawnCount = system._settings.globalSettings.data.globalTwitchSettings.chickensSpawnCount,
                    _chickensSpawnRadiusMinMax = system._settings.globalSettings.data.globalTwitchSettings.chickensSpawnRadiusMinMax,
                    
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _changeBuffer = system.ChangeCommandBuffer,
                };
                
                job.Run();
            }
            
            public void Execute()
            {
                ref Random random = ref _random.GetRandomRef();
                for (int i = 0; i < _chickensSpawnCount; i++)
                {
                    SpawnChickens(ref random);
                }
            }
            
            private void SpawnChickens(ref Random random)
            {
                Entity prefab = _prefabsMap[_chickenPrefab];
                
                // The target point is recomputed for every chicken, then offset by a random point
                // from the radius range, with the maximum passed first and the minimum second.
                float2 targetPoint = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                                
                targetPoint += UtilityMethods.GetRandomInCircle(random, _chickensSpawnRadiusMinMax.y,
                    _chickensSpawnRadiusMinMax.x);
                
                // When no free position is found, that chicken is skipped, so fewer than
                // chickensSpawnCount may appear. The found point then gets up to 0.4 of jitter per
                // axis.
                if (!_globalMapFriendly.GetFirstFreePosition(
                        targetPoint, out targetPoint, -1, 0))
                {
                    return;
                }
                targetPoint += random.NextFloat2(-0.4f, 0.4f);
                
                Entity newEntity = _changeBuffer.Instantiate(prefab);

                float randomAngle = random.NextFloat(0, 2 * math.PI);
                float2 forward = new float2(math.cos(randomAngle), math.sin(randomAngle));

                // Lifetime is random within chickenLifetimeMinMax, and the underground move starts
                // two seconds before it ends. Example: lifetime 10 gives timeDelayBeforeMove 8.
                float lifetime = random.NextFloat(_chickenLifetimeMinMax.x, _chickenLifetimeMinMax.y);
                _changeBuffer.AddComponent(newEntity, new DelayedDestroy
                {
                    timeLeft = lifetime,
                    undergroundMoveVelocity = 3f,
                    timeDelayBeforeMove = lifetime - 2f
                });
                _changeBuffer.SetComponent(newEntity, new Boid
                {
                    velocity = forward
                });
                _changeBuffer.SetComponent(newEntity, new Translation
                {
                    Value = targetPoint.ToF3()
                });
                _changeBuffer.SetComponent(newEntity, new Rotation
                {
                    Value = Quaternion.LookRotationSafe(forward.ToF3(), math.up())
                });
                // A random animation time gives each chicken its own phase instead of all starting
                // at the same point.
                _changeBuffer.SetComponent(newEntity, new MmAnimationPropertyTime
                {
                    Value = random.NextFloat(0, 100)
                });
                SpawnEffect(targetPoint);
            }
            
            private void SpawnEffect(float2 spawnPoint)
            {
                // An effect id of zero or less means no spawn effect is configured; the effect
                // entity gets the current elapsed time as its shader start time.
                if (_chickenSpawnEffectPrefab <= 0)
                {
                    return;
                }

                Entity spawnEffectPrefab = _prefabsMap[_chickenSpawnEffectPrefab];
                Entity newEntity = _changeBuffer.Instantiate(spawnEffectPrefab);
                
                _changeBuffer.SetComponent(newEntity, new Translation
                {
                    Value = spawnPoint.ToF3()
                });
                _changeBuffer.AddComponent(newEntity, new ShaderStartTime(_elapsedTime));
            }
        }

        /// <summary>
        /// Spawns one entity per subscription. In Regular mode it is a defending player unit named
        /// after the subscriber and given a highlight; in any other mode it is a random animal near
        /// the target point.
        /// </summary>
        [BurstCompile]
        private struct ProcessSubscriberSpawnJob : IJob
        {
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private NativeArray<int> _animalPrefabs;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private NativeArray<int> _unitsPerSubscriptionPrefabs;
            [ReadOnly] private JobThread _unitsSpawnUtility;
            [ReadOnly] private int _subscriberHighlightPrefab;
            [ReadOnly] private int _subscriberSpawnEffectPrefab;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private TwitchEventSpawnType _spawnMode;
            [ReadOnly] private FixedString64Bytes _subscriberName;
            [ReadOnly] private WavesTargetUtility _wavesTargetUtility;
            [ReadOnly] private GameStateArchetypesStorage _gameStateArchetypesStorage;
            [ReadOnly] private float2 _subscribersSpawnRadiusRange;
            [ReadOnly] private float2 _subscribersAlternateSpawnRadiusRange;

            private ThreadRandom _random;
            private EntityCommandBuffer _changeBuffer;
            
            public static void Run(TwitchIntegrationSystem system, JobThread unitsSpawnUtility, WavesTargetUtility wavesTargetUtility, FixedString64Bytes subscriberName, float elapsedTime)
            {
                ProcessSubscriberSpawnJob job = new ProcessSubscriberSpawnJob
                {
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _animalPrefabs = system._animalPrefabs,
                    _prefabsMap = system._prefabsMap,
                    _unitsPerSubscriptionPrefabs = system._unitsPerSubscriptionPrefabs,
                    _subscriberHighlightPrefab = system._settings.globalSettings.data.globalTwitchSettings.subscriberHighlightPrefab,
                    _subscriberSpawnEffectPrefab = system._settings.globalSettings.data.globalTwitchSettings.subscriberSpawnEffectPrefab,
                    _unitsSpawnUtility = unitsSpawnUtility,
                    
                    _elapsedTime = elapsedTime,
                    _spawnMode = system._settings.missionDifficultyConfiguration.optionalTwitchConfig.subscribers,
                    _subscriberName = subscriberName,
                    _wavesTargetUtility = wavesTargetUtility,
                    _gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage(),
                    _subscribersSpawnRadiusRange = system._settings.globalSettings.data.globalTwitchSettings.subscribersSpawnRadiusRange,
                    _subscribersAlternateSpawnRadiusRange = system._settings.globalSettings.data.globalTwitchSettings.subscribersAlternateSpawnRadiusRange,

                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _changeBuffer = system.ChangeCommandBuffer,
                };
                job.Run();
            }

            public void Execute()
            {
                ref Random random = ref _random.GetRandomRef();
                switch (_spawnMode)
                {
                    case TwitchEventSpawnType.Regular:
                        SpawnSubscriber(ref random);
                        break;
                    default:
                        SpawnSubscriberAnimal(ref random);
                        break;
                }
            }

            /// <summary>
            /// The animal is placed around the target point within the alternate radius range, with
            /// a random facing and animation time. Unlike the chicken spawn, it checks no free map
            /// position, and it gets no name tag.
            /// </summary>
            private void SpawnSubscriberAnimal(ref Random random)
            {
                Entity prefab = _prefabsMap[_animalPrefabs[random.NextInt(0, _animalPrefabs.Length)]];
                float2 targetPoint = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                targetPoint += UtilityMethods.GetRandomInCircle(random, _subscribersAlternateSpawnRadiusRange.y,
                    _subscribersAlternateSpawnRadiusRange.x);
                Entity newEntity = _changeBuffer.Instantiate(prefab);
                float randomAngle = random.NextFloat(0, 2 * math.PI);
                float2 forward = new float2(math.cos(randomAngle), math.sin(randomAngle));
                _changeBuffer.SetComponent(newEntity, new Boid
                {
                    velocity = forward
                });
                _changeBuffer.SetComponent(newEntity, new Translation
                {
                    Value = targetPoint.ToF3()
                });
                _changeBuffer.SetComponent(newEntity, new Rotation
                {
                    Value = Quaternion.LookRotationSafe(forward.ToF3(), math.up())
                });
                _changeBuffer.SetComponent(newEntity, new MmAnimationPropertyTime
                {
                    Value = random.NextFloat(0, 100)
                });
                SpawnEffect(targetPoint);
            }

            private void SpawnSubscriber(ref Random random)
            {
                Entity prefab = _prefabsMap[_unitsPerSubscriptionPrefabs[
                    random.NextInt(0, _unitsPerSubscriptionPrefabs.Length)]];
                float2 targetPoint = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                targetPoint += UtilityMethods.GetRandomInCircle(random, _subscribersSpawnRadiusRange.y,
                    _subscribersSpawnRadiusRange.x);
                // Spawned through the units utility with setDefendState true, so the unit starts
                // in defend state. The returned entity receives the effect, the highlight and the
                // subscriber name, and then unit and population refresh tasks are queued.
                Entity newUnit = _unitsSpawnUtility.Spawn(Entity.Null, prefab, targetPoint.ToF3(),
                    Quaternion.Euler(0, math.radians(random.NextFloat(0, 360)), 0, math.RotationOrder.ZXY),
                    setDefendState: true, withLoitering: false, isPlayerSummon: false, _changeBuffer,
                    ref random);
                SpawnEffect(targetPoint);
                SpawnHighlight(newUnit);
                _changeBuffer.AddComponent(newUnit, new TwitchUserNameComponent
                {
                    value = _subscriberName,
                    streamer = false,
                });
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Units);
                _gameStateArchetypesStorage.UpdateGameState(_changeBuffer, GameStateUpdateTaskType.Population);
            }
            
            private void SpawnEffect(float2 spawnPoint)
            {
                if (_subscriberSpawnEffectPrefab <= 0)
                {
                    return;
                }

                Entity spawnEffectPrefab = _prefabsMap[_subscriberSpawnEffectPrefab];
                Entity newEntity = _changeBuffer.Instantiate(spawnEffectPrefab);
                
                _changeBuffer.SetComponent(newEntity, new Translation
                {
                    Value = spawnPoint.ToF3()
                });
                _changeBuffer.AddComponent(newEntity, new ShaderStartTime(_elapsedTime));
            }
            
            /// <summary>
            /// The highlight instance is attached to the new unit through Parent and LocalToParent,
            /// so it moves with it. An id of zero or less skips it.
            /// </summary>
            private void SpawnHighlight(Entity newEntity)
            {
                if (_subscriberHighlightPrefab <= 0)
                {
                    return;
                }

                Entity highlightPrefab = _prefabsMap[_subscriberHighlightPrefab];
                Entity newHighlight = _changeBuffer.Instantiate(highlightPrefab);
                _changeBuffer.AddComponent(newHighlight, new LocalToParent());
                _changeBuffer.AddComponent(newHighlight, new Parent
                {
                    Value = newEntity
                });
            }
        }
        
        /// <summary>
        /// Spawns a raid. In Regular mode the streamer plus raiders are laid out at a map side; in
        /// any other mode a single streamer unit appears near the target point. All spawned units
        /// are tagged with WithFinalWave, fog hiding and a defending fight state.
        /// </summary>
        [BurstCompile]
        private struct ProcessRaidSpawnJob : IJob
        {
            [ReadOnly] private ComponentDataFromEntity<Translation> _translationDataRO;
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private NativeArray<int> _raidersBannerPrefabs;
            [ReadOnly] private NativeArray<int> _raidersForkPrefabs;
            [ReadOnly] private NativeArray<int> _raidersRipPrefabs;
            [ReadOnly] private JobThread _unitsSpawnUtility;
            [ReadOnly] private WaveSpawnPointGroups _waveSpawnPointGroups;
            [ReadOnly] private int _raidHighlightPrefab;
            [ReadOnly] private int _streamerHulkSpawnEffectPrefab;
            [ReadOnly] private int _streamerHulkPrefab;
            [ReadOnly] private float _bannerPrefabsRatio;
            [ReadOnly] private float _forkPrefabsRatio;
            [ReadOnly] private float _ripPrefabsRatio;
            [ReadOnly] private int _raidMinimapIndicator;
            [ReadOnly] private int _raidersCount;
            [ReadOnly] private int _cellSize;
            [ReadOnly] private float _cellSizeHalf;
            [ReadOnly] private float _elapsedTime;
            [ReadOnly] private TwitchEventSpawnType _spawnMode;
            [ReadOnly] private WavesTargetUtility _wavesTargetUtility;
            [ReadOnly] private FixedString64Bytes _streamerName;
            [ReadOnly] private float2 _raidAlternateSpawnRadiusRange;

            private ThreadRandom _random;
            private EntityCommandBuffer _changeBuffer;
            
            public static void Run(TwitchIntegrationSystem system, JobThread unitsSpawnUtility, WavesTargetUtility wavesTargetUtility, int raidersCount, FixedString64Bytes streamerName, float elapsedTime)
            {
                // Cell size comes from the map generator settings; half of it is the grid step
                // used by GetSpawnPoints.
                int cellSize = system._settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
                ProcessRaidSpawnJob job = new ProcessRaidSpawnJob
                {
                    _translationDataRO = system.GetComponentDataFromEntity<Translation>(true),
                    _prefabsMap = system._prefabsMap,
                    _raidHighlightPrefab = system._settings.globalSettings.data.globalTwitchSettings.raidHighlightPrefab,
                    _streamerHulkSpawnEffectPrefab = system._settings.globalSettings.data.globalTwitchSettings.streamerHulkSpawnEffectPrefab,
                    _streamerHulkPrefab = system._settings.globalSettings.data.globalTwitchSettings.streamerHulkPrefab,
                    _bannerPrefabsRatio = system._settings.globalSettings.data.globalTwitchSettings.bannerPrefabsRatio,
                    _forkPrefabsRatio = system._settings.globalSettings.data.globalTwitchSettings.forkPrefabsRatio,
                    _ripPrefabsRatio = system._settings.globalSettings.data.globalTwitchSettings.ripPrefabsRatio,
                    _raidMinimapIndicator = system._settings.globalSettings.data.globalTwitchSettings.raidMinimapIndicator.GetHashCode(),
                    _raidersBannerPrefabs = system._raidersBannerPrefabs,
                    _raidersForkPrefabs = system._raidersForkPrefabs,
                    _raidersRipPrefabs = system._raidersRipPrefabs,
                    _unitsSpawnUtility = unitsSpawnUtility,
                    _waveSpawnPointGroups = GameState.WavesConfig.waveSpawnPointGroups,

                    _raidersCount = raidersCount,
                    _cellSize = cellSize,
                    _cellSizeHalf = cellSize / 2.0f,
                    _elapsedTime = elapsedTime,
                    _spawnMode = system._settings.missionDifficultyConfiguration.optionalTwitchConfig.raids,
                    _wavesTargetUtility = wavesTargetUtility,
                    _streamerName = streamerName,
                    _raidAlternateSpawnRadiusRange = system._settings.globalSettings.data.globalTwitchSettings.raidAlternateSpawnRadiusRange,
                    
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _changeBuffer = system.ChangeCommandBuffer,
                };
                job.Run();
            }

            /// <summary>
            /// In Regular mode nothing spawns when GetSpawnPoints finds no side with groups. Any
            /// other mode always spawns the single streamer.
            /// </summary>
            public void Execute()
            {
                ref Random random = ref _random.GetRandomRef();
                switch (_spawnMode)
                {
                    case TwitchEventSpawnType.Regular:
                        if (GetSpawnPoints(_waveSpawnPointGroups, _raidersCount, _cellSize, _cellSizeHalf, ref random,
                                out int2 direction, out NativeList<float2> positionsToSpawn))
                        {
                            SpawnRaidUnits(ref random, direction, positionsToSpawn);
                        }
                        break;
                    default:
                        SpawnSingleStreamer(ref random);
                        break;
                }
            }

            /// <summary>
            /// The single streamer gets an optional spawn effect and a highlight that is hidden in
            /// fog. It also gets its name flagged as a streamer, a minimap indicator,
            /// WithFinalWave, fog hiding and a defending fight state, but no WaveUnitDisabled.
            /// </summary>
            private void SpawnSingleStreamer(ref Random random)
            {
                float2 targetPoint = _wavesTargetUtility.GetTargetPoint(_translationDataRO);
                targetPoint += UtilityMethods.GetRandomInCircle(random, _raidAlternateSpawnRadiusRange.y,
                    _raidAlternateSpawnRadiusRange.x);
                Entity streamerPrefab = _prefabsMap[_streamerHulkPrefab];
                Entity newEntity = _unitsSpawnUtility.Spawn(Entity.Null, streamerPrefab, targetPoint.ToF3(),
                    Quaternion.Euler(0, math.radians(random.NextFloat(0, 360)), 0, math.RotationOrder.ZXY),
                    setDefendState: false, withLoitering: false, isPlayerSummon: false, _changeBuffer,
                    ref random);
                if (_streamerHulkSpawnEffectPrefab > 0)
                {
                    Entity spawnEffectPrefab = _prefabsMap[_streamerHulkSpawnEffectPrefab];
                    Entity newSpawnEffect = _changeBuffer.Instantiate(spawnEffectPrefab);
                    _changeBuffer.SetComponent(newSpawnEffect, new Translation
                    {
                        Value = targetPoint.ToF3()
                    });
                    _changeBuffer.AddComponent(newSpawnEffect, new ShaderStartTime(_elapsedTime));
                }

                if (_raidHighlightPrefab > 0)
                {
                    Entity highlightPrefab = _prefabsMap[_raidHighlightPrefab];
                    Entity newHighlight = _changeBuffer.Instantiate(highlightPrefab);
                    _changeBuffer.AddComponent(newHighlight, new HideUnitInFog());
                    _changeBuffer.AddComponent(newHighlight, new LocalToParent());
                    _changeBuffer.AddComponent(newHighlight, new Parent
                    {
                        Value = newEntity
                    });
                }
                _changeBuffer.AddComponent(newEntity, new TwitchUserNameComponent
                {
                    value = _streamerName,
                    streamer = true,
                });
                _changeBuffer.AddComponent(newEntity, new MapIndicatorReference
                {
                    mapIndicatorIndex = _raidMinimapIndicator
                });
                _changeBuffer.AddComponent<WithFinalWave>(newEntity);
                _changeBuffer.AddComponent(newEntity, new HideUnitInFog
                {
                    Value = 1f
                });
                _changeBuffer.AddComponent(newEntity, InDefend.Null);
                _changeBuffer.AddComponent(newEntity, new UnitFightState(EnumsStorage.UnitFightStates.InDefend));
            }

            /// <summary>
            /// Maps a position inside a type's share to a prefab index. Example: type ratio 0.5
            /// with two prefabs gives indexRatio 0.5. Loop ratio 0.2 gives 0.4 / 0.5 = 0.8, index
            /// 0; 0.4 gives 1.6, index 1; 0.5 gives 2, clamped to the last index, 1.
            /// </summary>
            private int GetPerTypePrefabId(float loopRatio, float typeRatio, float indexRatio, NativeArray<int> prefabs)
            {
                int forkPrefabIndex =
                    (int) math.floor(math.saturate(loopRatio / typeRatio) / indexRatio);
                return prefabs[math.min(forkPrefabIndex, prefabs.Length - 1)];
            }
            
            /// <summary>
            /// Unit i stands at ratio (i+1)/count. The first unit is always the streamer; the
            /// others fill the banner share, then the fork share, and the rest are rip. Example: 8
            /// raiders with banner 0.25 and fork 0.5: unit two is banner, units three to six are
            /// fork, and the last two are rip.
            /// </summary>
            private void SpawnRaidUnits(ref Random random, int2 direction, NativeList<float2> positionsToSpawn)
            {
                float bannerPortion = 1f / _raidersBannerPrefabs.Length;
                float forkPortion = 1f / _raidersForkPrefabs.Length;
                float ripPortion = 1f / _raidersRipPrefabs.Length;
                for (int i = 0; i < _raidersCount; i++)
                {
                    float loopRatio = math.saturate((i + 1) / (float) _raidersCount);
                    int prefabId = -1;
                    if (i == 0)
                    {
                        prefabId = _streamerHulkPrefab;
                    }
                    else if (loopRatio - _bannerPrefabsRatio <= 0)
                    {
                        prefabId = GetPerTypePrefabId(loopRatio, _bannerPrefabsRatio, bannerPortion, _raidersBannerPrefabs);
                    }
                    else if (loopRatio - _bannerPrefabsRatio - _forkPrefabsRatio <= 0)
                    {
                        prefabId = GetPerTypePrefabId(loopRatio - _bannerPrefabsRatio, _forkPrefabsRatio, forkPortion, _raidersForkPrefabs);
                    }
                    else
                    {
                        prefabId = GetPerTypePrefabId(loopRatio - _bannerPrefabsRatio - _forkPrefabsRatio, _ripPrefabsRatio, ripPortion, _raidersRipPrefabs);
                    }
                    Entity prefab = _prefabsMap[prefabId];
                    // Each unit takes a random remaining position, which is then removed, so each
                    // position is used once. The list holds exactly _raidersCount points, and
                    // every unit faces the side direction.
                    int positionIndex = random.NextInt(0, positionsToSpawn.Length);
                    float2 position = positionsToSpawn[positionIndex];
                    positionsToSpawn.RemoveAtSwapBack(positionIndex);
                    Entity spawnedUnit = _unitsSpawnUtility.Spawn(Entity.Null, prefab, position.ToF3(),
                        Quaternion.LookRotationSafe(((float2) direction).ToF3(), math.up()),
                        setDefendState: false, withLoitering: false, isPlayerSummon: false, _changeBuffer, ref random);
                    // Only the first unit, the streamer, gets the name tag, the minimap indicator
                    // and the optional highlight.
                    if (i == 0)
                    {
                        _changeBuffer.AddComponent(spawnedUnit, new TwitchUserNameComponent
                        {
                            value = _streamerName,
                            streamer = true,
                        });
                        _changeBuffer.AddComponent(spawnedUnit, new MapIndicatorReference
                        {
                            mapIndicatorIndex = _raidMinimapIndicator
                        });
                        if (_raidHighlightPrefab > 0)
                        {
                            Entity highlightPrefab = _prefabsMap[_raidHighlightPrefab];
                            Entity newHighlight = _changeBuffer.Instantiate(highlightPrefab);
                            _changeBuffer.AddComponent(newHighlight, new LocalToParent());
                            _changeBuffer.AddComponent(newHighlight, new HideUnitInFog());
                            _changeBuffer.AddComponent(newHighlight, new Parent
                            {
                                Value = spawnedUnit
                            });
                        }
                    }

                    // Every raider gets WaveUnitDisabled with the side direction, WithFinalWave,
                    // fog hiding and a defending fight state. The crab spawn adds the same set.
                    _changeBuffer.AddComponent(spawnedUnit, new WaveUnitDisabled
                    {
                        direction = direction
                    });
                    _changeBuffer.AddComponent<WithFinalWave>(spawnedUnit);
                    _changeBuffer.AddComponent(spawnedUnit, new HideUnitInFog
                    {
                        Value = 1f
                    });
                    _changeBuffer.AddComponent(spawnedUnit, InDefend.Null);
                    _changeBuffer.AddComponent(spawnedUnit, new UnitFightState(EnumsStorage.UnitFightStates.InDefend));
                }
            }
        }
        
        /// <summary>
        /// Spawns a crab attack sized by the player's population at a map side chosen by
        /// GetSpawnPoints. The first share of the count uses the crab prefab and the rest the
        /// shrimp prefab.
        /// </summary>
        [BurstCompile]
        private struct ProcessCrabsSpawnJob : IJob
        {
            [ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;
            [ReadOnly] private JobThread _unitsSpawnUtility;
            [ReadOnly] private WaveSpawnPointGroups _waveSpawnPointGroups;
            [ReadOnly] private int _crabPrefab;
            [ReadOnly] private int _shrimpPrefab;
            [ReadOnly] private int _crabMinimapIndicator;
            [ReadOnly] private int _playerPopulationCount;
            [ReadOnly] private int _cellSize;
            [ReadOnly] private float _cellSizeHalf;
            [ReadOnly] private float _crabToShrimpPrefabRatio;
            [ReadOnly] private float _populationDependencyCoefficient;

            private ThreadRandom _random;
            private EntityCommandBuffer _changeBuffer;
            
            public static void Run(TwitchIntegrationSystem system, JobThread unitsSpawnUtility)
            {
                int cellSize = system._settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
                ProcessCrabsSpawnJob job = new ProcessCrabsSpawnJob
                {
                    _prefabsMap = system._prefabsMap,
                    _shrimpPrefab = system._settings.globalSettings.data.globalTwitchSettings.shrimpPrefab,
                    _crabPrefab = system._settings.globalSettings.data.globalTwitchSettings.crabPrefab,
                    _crabMinimapIndicator = system._settings.globalSettings.data.globalTwitchSettings.crabMinimapIndicator.GetHashCode(),
                    _unitsSpawnUtility = unitsSpawnUtility,
                    _waveSpawnPointGroups = GameState.WavesConfig.waveSpawnPointGroups,
                    _crabToShrimpPrefabRatio = system._settings.globalSettings.data.globalTwitchSettings.crabToShrimpPrefabRatio,
                    _populationDependencyCoefficient = system._settings.globalSettings.data.globalTwitchSettings.populationDependencyCoefficient,
                    _playerPopulationCount = GameState.CommonState.populationValue,
                    
                    _cellSize = cellSize,
                    _cellSizeHalf = cellSize / 2.0f,
                    _random = system.GetSingleton<ThreadRandomSingleton>().Random,
                    _changeBuffer = system.ChangeCommandBuffer,
                };
                job.Run();
            }
            
            public void Execute()
            {
                ref Random random = ref _random.GetRandomRef();
                // The spawn count scales with population, rounded up. Example: coefficient 0.2 and
                // population 23 give ceil(4.6) = 5. A population of 0 gives 0, and GetSpawnPoints
                // is still called with that count.
                int totalSpawnCount = (int) math.ceil(_populationDependencyCoefficient * _playerPopulationCount);
                if (GetSpawnPoints(_waveSpawnPointGroups, totalSpawnCount, _cellSize, _cellSizeHalf, ref random, out int2 direction, out NativeList<float2> positionsToSpawn))
                {
                    SpawnCrabs(ref random, direction, totalSpawnCount, positionsToSpawn);
                }
            }
            
            private void SpawnCrabs(ref Random random, int2 direction, int totalSpawnCount, NativeList<float2> positionsToSpawn)
            {
                for (int i = 0; i < totalSpawnCount; i++)
                {
                    // A unit is a crab while (i+1)/total does not exceed the ratio. Example: 8
                    // units with ratio 0.25 give crabs for the first two (0.125 and 0.25) and
                    // shrimps for the remaining six.
                    int prefabId = (i + 1) / (float) totalSpawnCount - _crabToShrimpPrefabRatio <= 0 ? _crabPrefab : _shrimpPrefab;
                    Entity prefab = _prefabsMap[prefabId];
                    int positionIndex = random.NextInt(0, positionsToSpawn.Length);
                    float2 position = positionsToSpawn[positionIndex];
                    positionsToSpawn.RemoveAtSwapBack(positionIndex);
                    Entity spawnedUnit = _unitsSpawnUtility.Spawn(Entity.Null, prefab, position.ToF3(),
                        Quaternion.LookRotationSafe(((float2) direction).ToF3(), math.up()),
                        setDefendState: false, withLoitering: false, isPlayerSummon: false, _changeBuffer, ref random);
                    // The first spawned unit, whichever prefab it used, carries the minimap
                    // indicator and TwitchMainCrabTag.
                    if (i == 0)
                    {
                        _changeBuffer.AddComponent(spawnedUnit, new MapIndicatorReference
                        {
                            mapIndicatorIndex = _crabMinimapIndicator
                        });
                        _changeBuffer.AddComponent<TwitchMainCrabTag>(spawnedUnit);
                    }

                    _changeBuffer.AddComponent(spawnedUnit, new WaveUnitDisabled
                    {
                        direction = direction
                    });
                    _changeBuffer.AddComponent<WithFinalWave>(spawnedUnit);
                    _changeBuffer.AddComponent(spawnedUnit, new HideUnitInFog
                    {
                        Value = 1f
                    });
                    _changeBuffer.AddComponent(spawnedUnit, InDefend.Null);
                    _changeBuffer.AddComponent(spawnedUnit, new UnitFightState(EnumsStorage.UnitFightStates.InDefend));
                }
            }
        }
    }
}
