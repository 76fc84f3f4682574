/*
 * Tracks mission event triggers, keeping a count of the pulls each one has left, and turns pulls
 * into mission-target progress, character messages and the end of the mission as a win or a loss.
 * RegisterTarget and RegisterMessage fill the counts and the time and wave sets. Each update polls
 * time, wave-destroyed and custom-command sources, and each of these only enqueues through
 * PullTrigger. The queue is drained in order by PerformEvent once a UILoadedSingleton exists.
 * Pulls already stored in the PulledTriggersSingleton buffer when the system starts running are
 * replayed as initial pulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components;
using Components.Commands;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using Systems.MissionEventsSystems.Base;
using UI;
using UI.New;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Properties;
using Unity.Services.Analytics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.ResourceManagement;
using UnityEngine.Scripting;
using Utility;
using Object = UnityEngine.Object;
using MainMenuScripts = UI.MainMenuScripts;

namespace Systems.MissionEventsSystems
{
    [DisableAutoCreation]
    public class EventTriggersSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Pulls left for each registered trigger. PerformEvent ignores any trigger that is not a
        /// key here. For ObjectsCounter triggers the value is the current count, written through
        /// SetTriggerCount, and it is not decremented.
        /// </summary>
        private Dictionary<EventTrigger, int> _triggerCounts;
        /// <summary>
        /// Time triggers that have not fired yet. CheckTimeTriggers removes each one once it has
        /// pulled it.
        /// </summary>
        private HashSet<EventTrigger> _timeTriggers;
        /// <summary>
        /// Wave triggers stay in this set after they fire, so repeat pulls are bounded only by
        /// _triggerCounts dropping the key.
        /// </summary>
        private HashSet<EventTrigger> _waveTriggers;
        /// <summary>
        /// Showings left for each registered message, keyed separately from the trigger counts.
        /// </summary>
        private Dictionary<CharacterMessageData, int> _messagesCounts;
        /// <summary>
        /// Pending pulls in arrival order. The flag marks pulls replayed from the stored buffer,
        /// which update targets but show no messages.
        /// </summary>
        private Queue<(EventTrigger trigger, bool initial)> _triggersToPerform;
        /// <summary>
        /// Earliest time among the remaining time triggers, or float.MaxValue when there are none,
        /// which lets CheckTimeTriggers return at once.
        /// </summary>
        private float _nextTime;
        private EntityQuery _waveHoldersQuery;
        private bool _savedProcessDone;
        /// <summary>
        /// Shared by the win and lose paths, so whichever ends the mission first runs and the other
        /// is ignored.
        /// </summary>
        private bool _winLoseStarted;
        
        private void PerformEvent(EventTrigger trigger, bool initial = false)
        {
            if (!_triggerCounts.ContainsKey(trigger))
            {
                return;
            }
            // Counter triggers skip the decrement and the buffer record. They only copy their
            // count into matching targets.
            var isCounter = trigger.type == EventTriggerType.ObjectsCounter;
            if (!isCounter)
            {
                _triggerCounts[trigger]--;
                var triggerCount = _triggerCounts[trigger];
                if (triggerCount <= 0)
                {
                    _triggerCounts.Remove(trigger);
                    // A count already at zero or below before this pull, for example one set
                    // through SetTriggerCount, drops the trigger and does nothing else.
                    if (triggerCount < 0) return;
                }
                // Real trigger performing
                var pulledBuffer = GetBuffer<PulledTriggersElement>(GetSingletonEntity<PulledTriggersSingleton>());
                // Stored so that OnStartRunning can replay the pull later as an initial one.
                pulledBuffer.Add(new PulledTriggersElement()
                {
                    trigger = trigger
                });
                // triggerCount == 0 when even all events in wave destroyed
                if (trigger.type == EventTriggerType.WaveDestroy && trigger.objectCount > 0 && triggerCount % trigger.objectCount != 0)
                {
                    return;
                }
            }
            // The list is copied because finished targets are removed while looping.
            foreach (var t in GameState.missionTargets.ToArray())
            {
                if (!t.data.trigger.Equals(trigger)) continue;
                
                if (!isCounter) t.currentCount++;
                else t.currentCount = _triggerCounts[trigger];
                UIViewManager.UpdateMissionTargets();
                if (!t.IsDone) continue;

                // Counter targets stay in the list after they are done, so a later change of the
                // count still reaches them.
                if (!isCounter) 
                    GameState.missionTargets.Remove(t);

                // The mission is won once every Win target is done, which also holds when no Win
                // target is left, unless the finished target is a Lose target, which ends the
                // mission as a loss.
                if (t.data.type != MissionTargetEventType.Lose && GameState.missionTargets.All(t => t.data.type != MissionTargetEventType.Win || t.IsDone))
                {
                    ProcessWinEndOfMission();
                }
                else if (t.data.type == MissionTargetEventType.Lose)
                {
                    ProcessLoseEndOfMission();
                }
            }
            
            // The keys are copied because entries are removed inside the loop. With showCount 2,
            // the first pull shows the message and leaves 1, and the second shows it and removes
            // the entry. An initial pull uses up a showing without displaying anything.
            foreach (var message in _messagesCounts.Keys.Where(message => message.eventTrigger.Equals(trigger)).ToArray())
            {
                if (_messagesCounts[message] > 0 && !initial)
                {
                    UIViewManager.ShowCharacterMessage(message);
                }

                _messagesCounts[message]--;
                if (_messagesCounts[message] <= 0)
                {
                    _messagesCounts.Remove(message);
                }
            }

            // The fired time trigger may have left _triggerCounts, so the next due time is found
            // again.
            if (trigger.type == EventTriggerType.TimeFromGameStart)
            {
                CalculateNextTime();
            }
        }

        /// <summary>
        /// Records the completion, picks the menu state from the mission type, schedules the win
        /// view and a cancel action two frames later, and sends analytics. It then queues entities
        /// for the win flag and the camera focus. An unlisted mission type throws after the guard
        /// flag is set.
        /// </summary>
        private void ProcessWinEndOfMission()
        {
            if (_winLoseStarted)
            {
                return;
            }
            _winLoseStarted = true;
            var settings = GameState.Settings;
            var resources = GameState.ResourceState.AsResourcesContainer;
            
            Options.Options.Instance.SetMissionCompleted(settings.missionConfiguration.missionId, settings.difficultyIndex);
            switch (settings.missionConfiguration.type)
            {
                case MissionConfiguration.MissionType.Endless:
                case MissionConfiguration.MissionType.Tutorial:
                case MissionConfiguration.MissionType.None:
                    Options.Options.Instance.currentMenuOpenState = MainMenuScripts.MenuOpenState.Default;
                    break;
                case MissionConfiguration.MissionType.Campaign:
                    Options.Options.Instance.currentMenuOpenState = MainMenuScripts.MenuOpenState.CampaignWin;
                    break;
                case MissionConfiguration.MissionType.Block:
                    Options.Options.Instance.currentMenuOpenState = MainMenuScripts.MenuOpenState.BlockMission;
                    break;
                case MissionConfiguration.MissionType.Sandbox:
                    Options.Options.Instance.currentMenuOpenState = MainMenuScripts.MenuOpenState.Sandbox;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            UIUpdater.CreateDelayedTask(UIViewManager.ShowWin, GameState.Settings.globalSettings.data.winDelay);
            UIUpdater.CreateDelayedTaskForFrames(() =>
            {
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.CurrentCancel, -1));
            }, 2);
            
            AnalyticsService.Instance.CustomData("mission_win", new Dictionary<string, object> {
                {"mission_id", settings.missionConfiguration.missionId},
                {"difficulty_id", settings.difficultyIndex},
                {"session_time", GameState.CommonState.elapsedTime},
                {"resource_wood", resources.Wood},
                {"resource_stone", resources.Stone},
                {"resource_iron", resources.Iron},
                {"resource_food", resources.Food},
                {"resource_money", resources.Money},
                {"resource_souls", resources.Souls},
            });
            
            // The time-control action is queued only while the game is not paused.
            if (GameState.CommonState.timeSpeed != Utility.EnumsStorage.TimeSpeed.Pause)
            {
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl, 3));
            }

            {
                // The entities are created through the command buffer, so they exist only once
                // that buffer plays back.
                ChangeCommandBuffer.AddComponent<WinLoseSingleton>(ChangeCommandBuffer.CreateEntity(),
                    new WinLoseSingleton()
                    {
                        isWin = true,
                    });
                // The camera aims at the town hall's x and z as a 2D position.
                ChangeCommandBuffer.AddComponent<CameraFocusCommandData>(ChangeCommandBuffer.CreateEntity(),
                    new CameraFocusCommandData()
                    {
                        targetPosition = GameState.CommonState.townhallPosition.xz,
                        toStartPositionTime = GameState.Settings.globalSettings.data.winloseToStartPositionTime,
                        rotatingSpeed = GameState.Settings.globalSettings.data.winloseRotatingSpeed,
                        zoom = GameState.Settings.globalSettings.data.winloseZoom,
                        slope = GameState.Settings.globalSettings.data.winloseSlope,
                        moveCurveBlittable = GameState.Settings.globalSettings.data.winLoseMoveCurveBlittable
                    });
            }
        }
        
        /// <summary>
        /// Mirrors the win path for a loss: it updates the endless leaderboard for endless
        /// missions, hides open character messages before the lose view is scheduled, and sends the
        /// loss analytics.
        /// </summary>
        private void ProcessLoseEndOfMission()
        {
            if (_winLoseStarted)
            {
                return;
            }
            _winLoseStarted = true;
            if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Endless)
            {
                EndlessGameLeaderboard.UpdateData(true);
            }

            UIViewManager.HideCharacterMessages();
            UIUpdater.CreateDelayedTask(UIViewManager.ShowLose, GameState.Settings.globalSettings.data.loseDelay);
            UIUpdater.CreateDelayedTaskForFrames(() =>
            {
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.CurrentCancel, -1));
            }, 2);
            
            var resources = GameState.ResourceState.AsResourcesContainer;
            AnalyticsService.Instance.CustomData("mission_lose", new Dictionary<string, object> {
                {"mission_id", GameState.Settings.missionConfiguration.missionId},
                {"difficulty_id", GameState.Settings.difficultyIndex},
                {"session_time", GameState.CommonState.elapsedTime},
                {"resource_wood", resources.Wood},
                {"resource_stone", resources.Stone},
                {"resource_iron", resources.Iron},
                {"resource_food", resources.Food},
                {"resource_money", resources.Money},
                {"resource_souls", resources.Souls},
            });
            
            // The flag component keeps its default values here, unlike the win path, which sets
            // isWin.
            ChangeCommandBuffer.AddComponent<WinLoseSingleton>(ChangeCommandBuffer.CreateEntity());
            ChangeCommandBuffer.AddComponent<CameraFocusCommandData>(ChangeCommandBuffer.CreateEntity(),
                new CameraFocusCommandData()
                {
                    targetPosition = GameState.Settings.missionDifficultyConfiguration.playerInitialDataConfig.overrideGlobalCameraProperties 
                        ? GameState.Settings.missionDifficultyConfiguration.playerInitialDataConfig.initialPosition.xy 
                        : GameState.CommonState.townhallPosition.xz,
                    toStartPositionTime = GameState.Settings.globalSettings.data.winloseToStartPositionTime,
                    rotatingSpeed = GameState.Settings.globalSettings.data.winloseRotatingSpeed,
                    zoom = GameState.Settings.globalSettings.data.winloseZoom,
                    slope = GameState.Settings.globalSettings.data.winloseSlope,
                    moveCurveBlittable = GameState.Settings.globalSettings.data.winLoseMoveCurveBlittable
                });
        }

        /// <summary>
        /// Takes the minimum time over the time triggers still in _triggerCounts. With triggers at
        /// 30 and 60, once the 30 trigger's count reaches zero and its key is removed, the result
        /// becomes 60.
        /// </summary>
        void CalculateNextTime()
        {
            var timeTriggers = _triggerCounts.Keys.Where(k => k.type == EventTriggerType.TimeFromGameStart).ToArray();
            if (timeTriggers.Length > 0 && _timeTriggers.Count > 0)
            {
                _nextTime = timeTriggers.Select(t => t.time).Min();
            }
            else
            {
                _nextTime = float.MaxValue;
            }
        }
        
        /// <summary>
        /// Fires every pending time trigger whose time is strictly below the elapsed time. Because
        /// each one is removed from _timeTriggers, it fires only once from here, even though
        /// _nextTime changes only later when PerformEvent runs.
        /// </summary>
        private void CheckTimeTriggers()
        {
            // nextTime = Float.MAX - fix for > 10 seconds missions (20 timers triggers per second) %)
            if (_nextTime > GameState.CommonState.elapsedTime)
            {
                return;
            }
            var timeTriggers = _timeTriggers.Where(t => t.time < GameState.CommonState.elapsedTime).ToArray();
            foreach (var timeTrigger in timeTriggers)
            {
                PullTrigger(timeTrigger);
                _timeTriggers.Remove(timeTrigger);
            }
        }
        
        /// <summary>
        /// Only wave holders that are both destroyed and major count. A trigger value of 0 matches
        /// any wave, and any other value must equal the wave id.
        /// </summary>
        private void CheckWaveDestroyTriggers()
        {
            if (_waveTriggers.Count == 0 || _waveHoldersQuery.IsEmptyIgnoreFilter)
            {
                return;
            }
            // This TempJob array must be disposed at the end of the method.
            var entities = _waveHoldersQuery.ToEntityArray(Allocator.TempJob);
            foreach (var entity in entities)
            {
                var waveHolder = EntityManager.GetComponentData<WaveHolder>(entity);
                if (!waveHolder.waveDestroyed || !waveHolder.major)
                {
                    continue;
                }
                foreach (var trigger in _waveTriggers.ToArray())
                {
                    if (trigger.value == 0 || trigger.value == waveHolder.waveId)
                    {
                        PullTrigger(trigger);
                    }
                }
            }
            entities.Dispose();
        }

        /// <summary>
        /// Routes a custom command to the first Win or Lose target, chosen by the command's flag,
        /// whose trigger is CustomInnerSystem, and pulls that trigger count times. With no such
        /// target it returns before destroying the command entity, so the command is checked again
        /// on the next update.
        /// </summary>
        private void CheckCustomTriggers()
        {
            if (!HasSingleton<PerformCustomTriggerCommand>())
            {
                return;
            }
            var customTrigger = GetSingleton<PerformCustomTriggerCommand>();
            var type = customTrigger.isWin ? MissionTargetEventType.Win : MissionTargetEventType.Lose;
            var targetTrigger = GameState.missionTargets
                .FirstOrDefault(t => t.data.type == type && t.data.trigger.type == EventTriggerType.CustomInnerSystem);
            if (targetTrigger == null)
            {
                return;
            }
            for (var i = 0; i < customTrigger.count; i++)
            {
                PullTrigger(targetTrigger.data.trigger);
            }
            DestroyCommandBuffer.DestroyEntity(GetSingletonEntity<PerformCustomTriggerCommand>());
        }

        /// <summary>
        /// Object-based types first get an ObjectEventTriggerSystem added to the mission events
        /// group, then share the count registration through goto. A None trigger is never counted,
        /// so PerformEvent ignores it.
        /// </summary>
        private void RegisterTrigger(EventTrigger trigger, int count)
        {
            var missionEventsGroup = World.GetOrCreateSystem<MissionEventsGroup>();
            switch (trigger.type)
            {
                case EventTriggerType.None:
                    break;
                case EventTriggerType.ObjectCreation:
                case EventTriggerType.ObjectDestroy:
                case EventTriggerType.ObjectDetection:
                case EventTriggerType.ObjectChange:
                case EventTriggerType.ObjectTotalDestroy:
                case EventTriggerType.ObjectsCounter:
                    // Detection triggers need the detection singleton, which is created only if it
                    // is missing.
                    if (trigger.type == EventTriggerType.ObjectDetection && !HasSingleton<MissionEventDetectionSingleton>())
                    {
                        EntityManager.CreateEntity(typeof(MissionEventDetectionSingleton));
                    }
                    var eventTriggersSystem = ObjectEventTriggerSystem.GetOrCreate(World, trigger, GameState.DefaultSettings.сommonConfiguration.globalSettings.data.triggerObjectTags);
                    missionEventsGroup.AddSystemToUpdateList(eventTriggersSystem);
                    goto case EventTriggerType.TimeFromGameStart;
                
                case EventTriggerType.TimeFromGameStart:
                case EventTriggerType.WaveDestroy:
                case EventTriggerType.CustomInnerSystem:
                    // A repeat registration keeps the larger count instead of adding: a target
                    // count of 3 and a message showCount of 2 on the same trigger leave 3.
                    if (!_triggerCounts.TryGetValue(trigger, out var triggerCount))
                    {
                        triggerCount = 1;
                    }
                    switch (trigger.type)
                    {
                        case EventTriggerType.TimeFromGameStart:
                            _timeTriggers.Add(trigger);
                            break;
                        case EventTriggerType.WaveDestroy:
                            _waveTriggers.Add(trigger);
                            if (trigger.objectCount > 0)
                            {
                                // The count scales by the objects in the wave: count 2 with
                                // objectCount 3 gives 6, and count 0 gives 3.
                                count = Mathf.Max(1, count) * trigger.objectCount;
                            }
                            break;
                    } 
                    triggerCount = Mathf.Max(triggerCount, count);
                    _triggerCounts[trigger] = triggerCount;
                    break;
                    
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        #region SystemBase

        
        protected override void OnCreateSimulation()
        {
            _triggersToPerform = new Queue<(EventTrigger trigger, bool initial)>();
            _triggerCounts = new Dictionary<EventTrigger, int>();
            _messagesCounts = new Dictionary<CharacterMessageData, int>();
            _timeTriggers = new HashSet<EventTrigger>();
            _waveTriggers = new HashSet<EventTrigger>();
            _waveHoldersQuery = GetEntityQuery(typeof(WaveHolder));
            _winLoseStarted = false;
            // Updates run only while a game is running and settings exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
        }

        /// <summary>
        /// Replays the stored pulls as initial ones. The buffer is copied and cleared first because
        /// PerformEvent adds each pull back to it.
        /// </summary>
        protected override void OnStartRunning()
        {
            var pulledEntity = GetSingletonEntity<PulledTriggersSingleton>();
            var triggersBuffer = GetBuffer<PulledTriggersElement>(pulledEntity);
            var triggersArray = triggersBuffer.ToNativeArray(Allocator.TempJob);
            triggersBuffer.Clear();
            for (var i = 0; i < triggersArray.Length; i++)
            {
                PullTrigger(triggersArray[i].trigger, true);
            }
            triggersArray.Dispose();
            // The replayed pulls are only queued at this point, so this uses the counts as they
            // were registered.
            CalculateNextTime();
        }

        /// <summary>
        /// The sources are polled before the UI check so that pulls are queued even before the UI
        /// loads. Performing them waits until it has loaded.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            CheckTimeTriggers();
            CheckWaveDestroyTriggers();
            CheckCustomTriggers();
            if (!HasSingleton<UILoadedSingleton>())
            {
                return;
            }
            while (_triggersToPerform.Count > 0)
            {
                var trigger = _triggersToPerform.Dequeue();
                PerformEvent(trigger.trigger, trigger.initial);
            }
        }

        /// <summary>
        /// Pulls still queued when the system is destroyed are never performed and are only logged.
        /// </summary>
        protected override void OnDestroy()
        {
            if (_triggersToPerform.Count > 0)
            {
                Debug.LogError("Exist enqueued event triggers on destroy!" + _triggersToPerform.Count);
            }
        }


        /// <summary>
        /// Adds the target to the shared GameState list before registering its trigger.
        /// </summary>
        public void RegisterTarget(MissionTargetEventData targetData)
        {
            GameState.missionTargets.Add(new MissionTarget { data = targetData });
            RegisterTrigger(targetData.trigger, targetData.count);
        }

        /// <summary>
        /// A showCount of zero or less still allows one showing.
        /// </summary>
        public void RegisterMessage(CharacterMessageData messageData)
        {
            _messagesCounts[messageData] = Mathf.Max(1, messageData.showCount);
            RegisterTrigger(messageData.eventTrigger, messageData.showCount); 
        }

        /// <summary>
        /// Has no effect until the next update drains the queue after the UI has loaded.
        /// </summary>
        public void PullTrigger(EventTrigger trigger, bool initial = false)
        {
            _triggersToPerform.Enqueue((trigger, initial));
        }

        /// <summary>
        /// Overwrites the count and adds the key if it is missing. This is how ObjectsCounter
        /// values reach PerformEvent.
        /// </summary>
        public void SetTriggerCount(EventTrigger trigger, int count)
        {
            _triggerCounts[trigger] = count;
        }

        #endregion
        
    }
}
