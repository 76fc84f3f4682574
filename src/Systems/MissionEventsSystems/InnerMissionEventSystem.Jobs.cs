/*
 * Runs scripted, mission-specific events inside a mission. Creation builds the entity queries and
 * turns the system off unless the current mission id has triggers. Start of run reads the
 * already-pulled trigger values from a singleton buffer into _triggerredValues, resets the shared
 * timer, counter and flag fields, and calls the matching per-mission start routine. Each update
 * dispatches on the same mission id to a per-mission update routine, then runs the shared
 * object-count message check for six ids. Trigger values such as 222 and 333 are looked up in
 * _triggerredValues before a one-shot message is shown, and TriggerToBuffer is called after
 * showing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI;
using UI.New;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using static UnityEngine.Mathf;


namespace Systems.MissionEventsSystems
{
      [DisableAutoCreation]
      public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
#region Prefferences
          /// <summary>
          /// Counts every entity carrying InnerMissionEventObject, with no other filter.
          /// CheckObjectCountMessages compares this count against the thresholds in _counter and
          /// _counter2.
          /// </summary>
          private EntityQuery _innerMissionEventObjectQuery;
          private EntityQuery _kingGuardsQuery;
          private EntityQuery _scottFreedQuery;
          private EntityQuery _giantFatherKilledQuery;
          private EntityQuery _unitCellPositionQuery;
          private EntityQuery _citizenQuery;
          private EntityQuery _activeWaveQuery;
          private EntityQuery _battlesQuery;
          private EntityQuery _nextStepTriggerQuery;
          /// <summary>
          /// Singleton queries built in OnCreateForCompiler. Two of them cover
          /// CustomResourceSingleton, one read-only and one read-write.
          /// </summary>
          private EntityQuery __query_32;
          private EntityQuery __query_33;
          private EntityQuery __query_34;
          private EntityQuery __query_35;
          /// <summary>
          /// Read once at creation from the mission configuration. Every switch in start and update
          /// dispatches on it, and it also selects the character used for predefined messages.
          /// </summary>
          private int _missionId;
          private EventTriggersSystem _eventTriggersSystem;
          private Audio.AudioManager _audioManager;
          /// <summary>
          /// Trigger values already pulled, filled at start from the PulledInnerTriggersElement
          /// buffer. A value present here means its guarded event has already run.
          /// </summary>
          private List<int> _triggerredValues;
          private UI.CharacterMessageHideContainer _hideContainer;
          private ScriptableObjectDefinitions.TutorialMissionData _customTutorialData;
          /// <summary>
          /// Set by PrepareObjectCountMessages: _message holds the message with the highest object
          /// count, and _message2 the one sorted just before it.
          /// </summary>
          private ScriptableObjectDefinitions.CharacterMessageContainer _message;
          private ScriptableObjectDefinitions.CharacterMessageContainer _message2;
          private bool _triggered;
          private float _timer;
          private float _timer2;
          private float3 _position;
          private int _counter;
          private int _counter2;
          private float _value;
          /// <summary>
          /// Camera root position seen by the previous SeaAtEastUpdate call; it starts at zero.
          /// </summary>
          private float3 _prevCameraPosition;
          private bool _flag;
          private bool _flag2;
          /// <summary>
          /// Used as a case label in both the start dispatch and the update dispatch.
          /// </summary>
          public const int ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID = -265554580;
#endregion

        protected override void OnCreateForCompiler()
        {
            // The base runs first, then four singleton queries are built.
            base.OnCreateForCompiler();
            __query_32 = GetEntityQuery(ComponentType.ReadOnly<CustomResourceSingleton>());
            __query_33 = GetEntityQuery(ComponentType.ReadOnly<WinLoseSingleton>());
            __query_34 = GetEntityQuery(ComponentType.ReadOnly<MainCameraRoot>());
            __query_35 = GetEntityQuery(ComponentType.ReadWrite<CustomResourceSingleton>());
        }


          /// <summary>
          /// Read through the global default configuration on every access. The camera move data
          /// disposed in OnDestroy is held here.
          /// </summary>
          public InnerMissionEventsSettings EventSettings => GameState.DefaultSettings.сommonConfiguration.globalSettings.data
              .innerMissionEventsSettings;
          
        protected override void OnCreateSimulation()
        {
            _innerMissionEventObjectQuery = GetEntityQuery(ComponentType.ReadOnly<InnerMissionEventObject>());
            // Friendly living units with a cell position: units that are not enemies, not dead and
            // not waiting for delayed destruction.
            _unitCellPositionQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<UnitBase>(),
                    ComponentType.ReadOnly<CellPosition>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            // Event objects that are enemies and still alive.
            _kingGuardsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<InnerMissionEventObject>(),
                    ComponentType.ReadOnly<Enemy>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            // Living, non-enemy event units that have a position.
            _scottFreedQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<InnerMissionEventObject>(), ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<UnitBase>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            // Enemy event units that are dead or waiting for delayed destruction. Any requires at
            // least one of the two, unlike the None filters above.
            _giantFatherKilledQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<InnerMissionEventObject>(), ComponentType.ReadOnly<Translation>(),
                    ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<Enemy>()
                },
                Any = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(), ComponentType.ReadOnly<Dead>()
                }
            });
            // Citizens that are alive and not enemies.
            _citizenQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Citizen>() },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<Enemy>()
                }
            });
            // Built from a Type, so the component is requested read-write.
            _activeWaveQuery = GetEntityQuery(typeof(ActiveWaveSwitchMusic));
            // Any entity with a fight target that is not dead.
            _battlesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    typeof(FightTarget)
                },
                None = new ComponentType[]
                {
                    typeof(Dead)
                }
            });
            _nextStepTriggerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<TutorialGoToNextTrigger>()
                }
            });
            _missionId = GameState.Settings.missionConfiguration.missionId;
            // Missions without triggers switch the system off, but the setup below still runs.
            if (!_missionIdsWithTriggers.Contains(_missionId))
            {
                Enabled = false;
            }

            _triggerredValues = new List<int>();
            // Input blocking starts off. Mission0Update sets it when the branch cutscene begins.
            GameState.CommonState.inputBlockedByInnerEventSystem = false;
            // This mission id is the only one that gets setup at creation time, before its start
            // routine.
            if (_missionId == 669943558)
            {
                Mission1aaCreate();
            }

            // Update runs only while all four singletons exist, so the
            // GetSingletonEntity<MainCameraRoot> call in SeaAtEastUpdate has an entity to find.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<MainCameraRoot>();
        }

        protected override void OnStartRunning()
        {
            // Unlocks the ship achievement when the store integration is ready and the achievement
            // is still locked. The profile's completed missions must include either of two ids.
            // The break stops the loop at the first match, so the unlock call is made at most once
            // here.
            if (Profiles.CurrentProfileData.completedMissionIds != null && StoreAPI.IntegrationEnabledAndReady &&
                !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_SHIP_BUILT"))
            {
                for (var i = 0; i < Profiles.CurrentProfileData.completedMissionIds.Count; i++)
                {
                    var completedMissionId = Profiles.CurrentProfileData.completedMissionIds[i];
                    if (completedMissionId == -597802395 || completedMissionId == -900579389)
                    {
                        StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_SHIP_BUILT");
                        break;
                    }
                }
            }

            _eventTriggersSystem = World.GetExistingSystem<EventTriggersSystem>();
            // GetSingletonEntity throws unless exactly one entity holds this buffer.
            var singletonEntity = GetSingletonEntity<PulledInnerTriggersElement>();
            var buffer = GetBuffer<PulledInnerTriggersElement>(singletonEntity);
            // The Temp copy lasts only the frame, so it is disposed right after the copy loop.
            var nativeArray = buffer.ToNativeArray(Allocator.Temp);
            var singletonEntity2 = GetSingletonEntity<Audio.AudioManager>();
            _audioManager = EntityManager.GetComponentObject<Audio.AudioManager>(singletonEntity2);
            // Resets the shared per-mission state before any start routine reads or sets it.
            _hideContainer.Clear();
            _triggered = false;
            _counter2 = (_counter = 0);
            _value = (_timer = (_timer2 = 0f));
            _flag = false;
            // Appends each pulled value. Start routines such as Mission0Start then see earlier
            // triggers through the list count.
            for (var i = 0; i < nativeArray.Length; i++)
            {
                _triggerredValues.Add(nativeArray[i].value);
            }

            nativeArray.Dispose();
            // Several ids share one start routine, and ids without a case get no start work.
            switch (_missionId)
            {
                case 0:
                    Mission0Start();
                    break;
                case 1:
                    Mission1Start();
                    break;
                case -2001413388:
                    Mission3Start();
                    break;
                case -1686517888:
                    Mission3aStart();
                    break;
                case -683937258:
                case -554986417:
                    Mission4And4xStart();
                    break;
                case -619759290:
                    Mission4bStart();
                    break;
                case -440476210:
                case -226492927:
                case 1328922842:
                    Mission5allStart();
                    break;
                case -1286678774:
                    Mission6Start();
                    break;
                case ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID:
                    Mission7xStart();
                    break;
                case -216410463:
                    Mission7bStart();
                    break;
                case 57808652:
                case 308078077:
                case 1740925034:
                    Mission9Start();
                    break;
                case -709105325:
                    Mission9bStart();
                    break;
                case -18442317:
                    Mission10aStart();
                    break;
                case -1014087304:
                    Mission10cStart();
                    break;
                case -726675576:
                case 2012536894:
                    Mission1tStart();
                    break;
                case 669943558:
                    Mission1aaStart();
                    break;
                case 975078832:
                    Mission9bxStart();
                    break;
                case 891890970:
                    Mission10Start();
                    break;
            }

            // The three checks run in order. If an id appears in more than one list, the later
            // check wins, and SarangaSnut is checked last.
            if (EventSettings.shanharCharacterMissionsIds.Contains(_missionId))
            {
                GameState.CommonState.predefinedMessageCharacterType = PredefinedMessagesCharacter.Shanhar;
            }

            if (EventSettings.rebelSnutCharacterMissionsIds.Contains(_missionId))
            {
                GameState.CommonState.predefinedMessageCharacterType = PredefinedMessagesCharacter.RebelSnut;
            }

            if (EventSettings.sarangaSnutCharacterMissionsIds.Contains(_missionId))
            {
                GameState.CommonState.predefinedMessageCharacterType = PredefinedMessagesCharacter.SarangaSnut;
            }

            // These six ids are checked again in CheckObjectCountMessages during updates, which
            // relies on the thresholds prepared here.
            switch (_missionId)
            {
                case -597802395:
                case -683937258:
                case -554986417:
                case -707423721:
                case -900579389:
                case -2092694633:
                    PrepareObjectCountMessages();
                    break;
            }
        }

        protected override void OnUpdateSimulation()
        {
            // The update set differs from the start set. For example, 428870644 has only an update
            // routine, while -1014087304 has only a start routine, and -18442317 starts with
            // Mission10aStart but shares Mission10Update with 891890970.
            switch (_missionId)
            {
                case 0:
                    Mission0Update();
                    break;
                case 1:
                    Mission1Update();
                    break;
                case 2:
                    Mission1aUpdate();
                    break;
                case -900579389:
                case -597802395:
                    SeaAtEastUpdate();
                    break;
                case -2001413388:
                    Mission3Update();
                    break;
                case -1686517888:
                    Mission3aUpdate();
                    break;
                case -683937258:
                case -554986417:
                    Mission4And4xUpdate();
                    break;
                case -619759290:
                    Mission4bUpdate();
                    break;
                case -440476210:
                case -226492927:
                case 1328922842:
                    Mission5AllUpdate();
                    break;
                case -1286678774:
                    Mission6Update();
                    break;
                case 428870644:
                    Mission6aUpdate();
                    break;
                case -1473307584:
                    Mission6bUpdate();
                    break;
                case ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID:
                    Mission7xUpdate();
                    break;
                case -216410463:
                    Mission7bUpdate();
                    break;
                case -2092694633:
                case -707423721:
                    SeaAtWestUpdate();
                    break;
                case 13673588:
                    Mission8cUpdate();
                    break;
                case 57808652:
                case 308078077:
                case 1740925034:
                    Mission9Update();
                    break;
                case -18442317:
                case 891890970:
                    Mission10Update();
                    break;
                case -726675576:
                case 2012536894:
                    Mission1tUpdate();
                    break;
                case 1212891547:
                    Mission8bUpdate();
                    break;
                case 669943558:
                    Mission1aaUpdate();
                    break;
                case 975078832:
                    Mission9bxUpdate();
                    break;
                case 1171731732:
                    Mission4aUpdate();
                    break;
            }

            // Runs after the mission routine in the same frame, for the ids prepared in
            // OnStartRunning.
            switch (_missionId)
            {
                case -597802395:
                case -683937258:
                case -554986417:
                case -707423721:
                case -900579389:
                case -2092694633:
                    CheckObjectCountMessages();
                    break;
            }
        }

        protected override void OnDestroy()
        {
            // Disposes both camera move data sets held on the settings, whatever the mission id.
            EventSettings.mission6CameraMoveData.Dispose();
            EventSettings.mission6CameraMoveDataToEnemies.Dispose();
            // Clears any filter left on the unit query.
            _unitCellPositionQuery.ResetFilter();
        }

        private void PrepareObjectCountMessages()
        {
            // Keeps only the character messages fired by this inner system whose trigger counts
            // more than one object.
            var list = Systems.GameStateSystems.GameState.Settings.missionDifficultyConfiguration.missionEvents
                .characterMessages.Where(m =>
                    m.eventTrigger.objectCount > 1 && m.eventTrigger.type ==
                    ScriptableObjectDefinitions.EventTriggerType.CustomInnerSystem).ToList();
            // Sorts ascending by object count, so the loop sees the lowest threshold first.
            list.Sort((x, y) => x.eventTrigger.objectCount.CompareTo(y.eventTrigger.objectCount));
            var index = 0;
            // Trace with two messages at counts 3 and 5. The first pass sets _counter to 3 and
            // _message to the 3-message. The second pass moves that message into _message2, then
            // sets _message to the 5-message and _counter2 to 5.
            foreach (var item in list)
            {
                var data = item;
                if (index == 0)
                {
                    _message = data.data;
                    _counter = data.eventTrigger.objectCount;
                }
                else
                {
                    _message2 = _message;
                    _message = data.data;
                    _counter2 = data.eventTrigger.objectCount;
                }

                index++;
            }
        }

        private void CheckObjectCountMessages()
        {
            // Once 333 is recorded, the final count message has been shown and this check does
            // nothing for the rest of the mission.
            if (_triggerredValues.Contains(333))
            {
                return;
            }

            // Counts without filtering, so any filter set on the query is ignored.
            var eventObjectCount = _innerMissionEventObjectQuery.CalculateEntityCountWithoutFiltering();
            switch (_missionId)
            {
                case -2092694633:
                case -900579389:
                case -597802395:
                    // These ids show the message only when the count equals _counter exactly. A
                    // count that jumps past it never matches.
                    if (eventObjectCount != _counter)
                    {
                        return;
                    }

                    break;
                case -707423721:
                    // Two-stage case, with 222 guarding the earlier message. With thresholds 3 and
                    // 5, a count of 3 shows _message2 and records 222. A count of 5 then falls
                    // through to show _message and record 333.
                    if (!_triggerredValues.Contains(222) && eventObjectCount == _counter)
                    {
                        UIViewManager.ShowCharacterMessage(_message2);
                        TriggerToBuffer(222);
                    }

                    if (eventObjectCount != _counter2)
                    {
                        return;
                    }

                    break;
                case -683937258:
                case -554986417:
                    // These ids compare the custom resource value instead of the object count. The
                    // message shows once the value reaches _counter or more.
                    if (GetSingleton<CustomResourceSingleton>().value < _counter)
                    {
                        return;
                    }

                    break;
                // Any other id shows nothing.
                default:
                    return;
            }

            UIViewManager.ShowCharacterMessage(_message);
            TriggerToBuffer(333);
        }

        private void Mission0Start()
        {
            // Disables the system if the profile lists this mission as completed or disabled, or
            // if any trigger was already pulled. This limits the branch event to a mission without
            // recorded triggers.
            if (Profiles.CurrentProfileData.completedMissionIds.Contains(_missionId) ||
                Profiles.CurrentProfileData.disabledMissionIds.Contains(_missionId) || _triggerredValues.Count > 0)
            {
                Enabled = false;
            }
        }

        private void Mission0Update()
        {
            // Guards the waves[0] access below.
            if (!Enabled || GameState.WavesConfig.waves.Length == 0)
            {
                return;
            }

            var Input = false;
            var item = GameState.WavesConfig.waves[0];
            // Gives up 200 seconds after the first wave's spawn time. For example, spawnTime 100
            // and elapsed time 301 gives 100 < 101, so the system disables itself.
            if (item.spawnTime < GameState.CommonState.elapsedTime - 200f)
            {
                Enabled = false;
                return;
            }

            // Sets Input when the spawn controller holds the first configured wave.
            InnerMissionEventSystem_LambdaJob_0_Execute(ref Input, ref item);

            if (Input)
            {
                // On a branch change: block input, queue a time-control action, play the branch
                // cutscene and autosave under the mission title.
                GameState.CommonState.inputBlockedByInnerEventSystem = true;
                UIInputHandler.PlayerActionContainer.Add(
                    new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                CutScene.CreateShowTask(EventSettings.mission0ChangeMissionBranchCutsceneStart.startScene,
                    EventSettings.mission0ChangeMissionBranchData);
                Autosave(LocalizationStrings.GetUIString("autosave_prefix_mission_branch",
                    LocalizationStrings.GetMissionsString(
                        GameState.Settings.missionDifficultyConfiguration.missionEvents.missionTittle)));
                // Trigger 0 is recorded one frame later through the UI updater, after the system
                // disables itself below.
                UIUpdater.CreateDelayedTaskForFrames(delegate { TriggerToBuffer(0); }, 1);
                Enabled = false;
            }
        }

        /// <summary>
        /// The branch check of Mission3 for mission 0: Input is set while the wave spawn controller
        /// holds a wave with the id of item, the first configured wave.
        /// </summary>
        private void InnerMissionEventSystem_LambdaJob_0_Execute(ref bool Input, ref WaveNative item)
        {
            // The ref parameters are copied into locals because a lambda cannot capture ref
            // parameters. Run executes on the calling thread, so the locals are read back right
            // after it. The |= keeps the flag true once any wave matches.
            var changeMissionBranch = Input;
            var wave = item;
            Entities.WithAll<WaveSpawnSingleton, WaveSpawnController, Waves>()
                    .ForEach((in WaveNative wave1) => { changeMissionBranch |= wave1.waveId == wave.waveId; })
                    .Run();
            Input = changeMissionBranch;
        }

        private void Mission1Start()
        {
            // Shows the branch panel until mission 1 appears in the completed list.
            if (!Profiles.CurrentProfileData.completedMissionIds.Contains(1))
            {
                UIViewManager.ShowMissionBranchInMissionPanel(EventSettings.mission1ChangeMissionBranchData);
            }

            // Only a new game keeps the system running for the autosave in Mission1Update.
            if (!GameState.Settings.isNewGame)
            {
                base.Enabled = false;
            }
        }

        private void Mission1Update()
        {
            // Skips the first update, so the autosave happens on the second update at the
            // earliest.
            if (!_flag)
            {
                _flag = true;
                return;
            }

            // Waits while a SaveRequest singleton exists, then autosaves once and disables the
            // system.
            if (!HasSingleton<SaveRequest>() && Enabled)
            {
                Autosave(LocalizationStrings.GetUIString("autosave_prefix_mission_branch",
                    LocalizationStrings.GetMissionsString(
                        GameState.Settings.missionDifficultyConfiguration.missionEvents.missionTittle)));
                _triggered = true;
                Enabled = false;
            }
        }

        private void Mission1aUpdate()
        {
            // Acts only on a loss, and only when no camera focus command is pending. HasSingleton
            // is checked first because GetSingleton throws when the singleton is missing.
            if (HasSingleton<WinLoseSingleton>() && !GetSingleton<WinLoseSingleton>().isWin &&
                !HasSingleton<CameraFocusCommandData>())
            {
                // Starts from the stored town hall position. The job overwrites it with a TownHall
                // entity's translation if one exists; with several, the last one visited wins.
                var singleton2 = GameState.CommonState.townhallPosition;
                InnerMissionEventSystem_LambdaJob_1_Execute(ref singleton2);

                // Moves the camera once, then disables the system, so this runs at most once.
                CameraToPositionAlternative(singleton2, 0f);
                Enabled = false;
            }
        }

        /// <summary>
        /// The camera target of a loss, as Mission4a finds it: the town hall's position while one
        /// is left, else the stored one passed in.
        /// </summary>
        private void InnerMissionEventSystem_LambdaJob_1_Execute(ref float3 singleton2)
        {
            // Copied into a local for the same reason as in the wave check: lambdas cannot capture
            // ref parameters.
            var position = singleton2;
            Entities.WithAll<TownHall>().ForEach((in Translation translation) => { position = translation.Value; }).Run();
            singleton2 = position;
        }


        private void SeaAtEastUpdate()
        {
            var singletonEntity = GetSingletonEntity<MainCameraRoot>();
            var a = EntityManager.GetComponentData<LocalToWorld>(singletonEntity).Position;
            // Updates the ambient mix only when the camera root moved more than one unit on x
            // since the previous call.
            if (Abs(a.x - _prevCameraPosition.x) > 1f)
            {
                // The peace proportion grows with x and is not clamped. It is 0.2 at x 0, and with
                // a map size of 100, x 20 gives 0.2 + 40/100 = 0.6.
                var proportionOfPeace = 0.2f + a.x * 2f / GameState.CommonState.playableMapRealSize;
                var commandBuffer = ChangeCommandBuffer;
                var obj = ChangeCommandBuffer;
                // Queues a new entity carrying an ambient parameter task for parameter 2 through
                // the change command buffer.
                commandBuffer.AddComponent(obj.CreateEntity(), new AmbientParameterChangeAudioTask
                {
                    parameter = 2,
                    value = proportionOfPeace
                });
            }

            // Saved on every call, so steady movement under one unit per call never triggers a
            // change.
            _prevCameraPosition = a;
        }
    }
}
