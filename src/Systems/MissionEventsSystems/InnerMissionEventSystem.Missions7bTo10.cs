/*
 * Scripted per-mission event handlers for an Entities-based simulation system. The Start methods
 * set music and credits, edit which missions the profile hides and spawn extra units. The Update
 * methods poll ECS queries and singletons every frame to show messages, move the camera, spawn fog
 * reveals, rewrite the wave list and end or chain missions. Progress is kept in _triggerredValues
 * through TriggerToBuffer, and most one-shot steps test that list before acting, so the recorded
 * numbers act as step flags. The fields _timer, _timer2, _counter, _position and _triggered carry
 * state between frames, and many handlers set Enabled to false after their final camera focus so
 * the system stops updating.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using Door407.Integrations.Runtime;
using Options;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using ScriptableObjectDefinitions;
using UI;
using UI.MainMenuScripts;
using UI.New;
using UIProfiles = UI.Profiles;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using static Utility.Extensions;
using Array = System.Array;
using Object = UnityEngine.Object;

#endregion

namespace Systems.MissionEventsSystems
{
    public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
        #region Mission7b

        /// <summary>
        /// Pushes the current population into the custom resource display once at mission start,
        /// passing the value held by CustomResourceSingleton as the first argument.
        /// </summary>
        private void Mission7bStart()
        {
            UIViewManager.SetCustomResourceValue(this.GetSingleton<CustomResourceSingleton>().value,
                GameState.CommonState.populationValue);
        }
        
        /// <summary>
        /// Re-sends the population every frame so the display follows it while the mission runs.
        /// </summary>
        private void Mission7bUpdate()
        {
            CustomResourceValueUpdate(GameState.CommonState.populationValue);
        }
        

        #endregion

        #region Mission9
        /// <summary>
        /// Spawns the extra unit only for mission id 57808652, only when the current profile's
        /// specialValues holds ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID, and only on a new
        /// game, so loading a save does not spawn a second one.
        /// </summary>
        private void Mission9Start()
        {
            if (_missionId == 57808652 
                && UIProfiles.CurrentProfileData.specialValues.Contains(ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID) && GameState.Settings.isNewGame)
            {
                // The buffer is created, played back and disposed inside this block, so the spawn
                // reaches the EntityManager before the method returns and no TempJob memory
                // outlives it.
                EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.TempJob);

                UnitSpawnUtility.MainThread utilitySlaveUnitSpawn = UnitSpawnUtility.MainThread.Init(GameState.PrefabsMap, GameState.Settings);
                // The prefab entity is looked up in the prefab map by the key in EventSettings and
                // spawned at mission9ShanharOnGiantPosition with identity rotation.
                Entity shanharOnGiantprefab = GameState.PrefabsMap[this.EventSettings.mission9ShanharOnGiantPrefab];
                
                utilitySlaveUnitSpawn.Spawn(shanharOnGiantprefab, this.EventSettings.mission9ShanharOnGiantPosition, quaternion.identity, true, false, false, ecb, this.EntityManager);
                
                ecb.Playback(this.EntityManager);
                ecb.Dispose();
            }
        }

        /// <summary>
        /// Each frame decides whether the mission has ended. It ends once no stargate named
        /// TeleportLocation3 remains that has neither a stay trigger nor a received connection. The
        /// ending branch runs once, guarded by _triggered.
        /// </summary>
        private void Mission9Update()
        {
            bool endGame = true;
            float3 startPoint = float3.zero;
            
            // Any matching stargate that is still idle clears endGame. If no stargate has that
            // name at all, endGame stays true.
            Entities.WithoutBurst().ForEach((ref StargateComponent stargate, in Translation translation) =>
            {
                if (!stargate.stayTriggerReceived && !stargate.receiveConnectionState &&
                    stargate.stargateName == "TeleportLocation3")
                {
                    startPoint = translation.Value;
                    endGame = false;
                }
            }).Run();
            
            // For the two listed mission ids, until trigger value 2 is recorded, the owner-0
            // ToLobbyTowerStartBranch stargate is forced inactive but connectable on every frame,
            // so changes made to it elsewhere are overwritten.
            switch (_missionId)
            {
                case 57808652:
                case 1740925034:
                    if (!_triggerredValues.Contains(2))
                    {
                        Entities.WithoutBurst().ForEach((ref StargateComponent stargate) =>
                        {
                            if (!stargate.stayTriggerReceived && !stargate.receiveConnectionState &&
                                stargate.stargateOwner == 0 && stargate.stargateName == "ToLobbyTowerStartBranch")
                            {
                                stargate.isActive = false;
                                stargate.canBeConnected = true;
                            }
                        }).Run();
                    }
                    break;
            }

            if (endGame && !_triggered)
            {
                CameraToPosition(startPoint, EventSettings.mission9CameraTransitionTime);
                // The time-control action with argument 2 is queued to run after
                // mission9WinPanelTime seconds, not at once.
                UIUpdater.CreateDelayedTask(() =>
                {
                    UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                }, EventSettings.mission9WinPanelTime);


                // The achievement is unlocked only if the store integration is ready, the
                // achievement is not yet unlocked, the mission is one of the two listed ids, and
                // AchievementsDataSingleton shows no siege machine was trained.
                if (StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_NO_SIEGE_MACHINES") && (_missionId == 57808652 || _missionId == 1740925034) && !this.GetSingleton<AchievementsDataSingleton>().siegeMachineWasTrained)
                {
                    StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_NO_SIEGE_MACHINES");
                }
                
                // Maps the finished mission to the one to start next: 57808652 leads to 891890970,
                // 1740925034 to -18442317 and 308078077 to -1014087304. Any other id yields 0,
                // which is still passed to StartNewMissionFromGame.
                int nextMission;
                switch (_missionId)
                {
                    case 57808652:
                        nextMission = 891890970;
                        break;
                    case 1740925034:
                        nextMission = -18442317;
                        break;
                    case 308078077:
                        nextMission = -1014087304;
                        break;
                    default:
                        nextMission = 0;
                        break;
                }
                
                // Set before the delayed tasks are queued so later frames skip this branch and
                // never schedule a second mission start.
                _triggered = true;
                UIUpdater.CreateDelayedTask(() =>
                {
                    MainMenu.Instance.StartNewMissionFromGame(nextMission, GameState.Settings.difficultyIndex);
                }, EventSettings.mission9StartNewMissionTime);
                // Completion is saved at once with the current difficulty, while the next mission
                // only starts after mission9StartNewMissionTime seconds.
                Options.Options.Instance.SetMissionCompleted(GameState.Settings.missionConfiguration.missionId,
                    GameState.Settings.difficultyIndex);
                
                // UI views are closed three frames later rather than in this frame.
                UIUpdater.CreateDelayedTaskForFrames(() => { UIViewManager.CloseAllIrreversibly(); }, 3);
            }
        }

        #endregion

        #region Mission9b

        private void Mission9bStart()
        {
            CutScene.SetCreditsOnEnd();
        }

        #endregion

        #region Mission9bx

        /// <summary>
        /// Stores the starting citizen count in _counter so the first update has a baseline.
        /// MissionEventDetectionSingleton is created only when absent, so the singleton never gets
        /// a duplicate.
        /// </summary>
        private void Mission9bxStart()
        {
            CutScene.SetCreditsOnEnd();

            _counter = _citizenQuery.CalculateEntityCountWithoutFiltering();

            if (!this.HasSingleton<MissionEventDetectionSingleton>())
            {
                this.EntityManager.CreateEntity(typeof(MissionEventDetectionSingleton));
            }
            
            // Both the win delay and the win UI hide delay take the same value,
            // mission9bxWinUiHideDelay.
            UIViewManager.ChangeAdditionalWinDelay(EventSettings.mission9bxWinUiHideDelay);
            UIViewManager.ChangeAdditionalWinUiHideDelay(EventSettings.mission9bxWinUiHideDelay);
        }

        private void Mission9bxUpdate()
        {
            // Compares this frame's citizen count with last frame's. For example, 10 last frame
            // and 12 now gives diff 2, and _counter becomes 12 for the next comparison.
            int currentCount = _citizenQuery.CalculateEntityCountWithoutFiltering();
            int diff = currentCount - _counter;
            _counter = currentCount;
            
            // Only a gain of exactly one or exactly two citizens in a single frame shows a
            // message, each at most once (trigger values 0 and 1). Larger jumps and losses show
            // nothing.
            if (diff > 0)
            {
                if (diff == 1)
                {
                    if (!_triggerredValues.Contains(0))
                    {
                        UIViewManager.ShowCharacterMessage(EventSettings.mission9bxCitizenMessages[0]);
                        TriggerToBuffer(0);
                    }
                }
                else if (diff == 2)
                {
                    if (!_triggerredValues.Contains(1))
                    {
                        UIViewManager.ShowCharacterMessage(EventSettings.mission9bxDoubleCitizenMessages[0]);
                        TriggerToBuffer(1);
                    }
                }
            }
            
            bool bossExist = false;
            
            Entities.ForEach((in Boss boss) => {
                bossExist = true;
            }).Run();
            
            // _timer grows only while no Boss entity exists and is never reset here. Once the
            // total boss-free time passes mission9bxBossIHPHideTime, the boss HP bar is hidden
            // every frame.
            if (!bossExist) _timer += this.Time.DeltaTime;

            if (_timer > EventSettings.mission9bxBossIHPHideTime)
            {
                UIViewManager.HideBossHP();
            }
            
            // On a loss, and only if no camera focus command exists yet, the camera focuses on the
            // town hall. The stored townhallPosition is used when no TownHall entity is found;
            // with several, the last one iterated wins.
            if (this.HasSingleton<WinLoseSingleton>() && !this.GetSingleton<WinLoseSingleton>().isWin && !this.HasSingleton<CameraFocusCommandData>())
            {
                var tp = GameState.CommonState.townhallPosition;
                
                Entities.ForEach((in Translation trans, in TownHall towhall) => {
                    tp = trans.Value;
                }).Run();
                
                CameraToPositionAlternative(tp, 0f);
                // Disables the system after issuing the loss camera move so no further mission
                // update runs.
                Enabled = false;
            }
        }

        #endregion
        
        #region Mission10 
        
        private void Mission10cStart()
        {
            CutScene.SetCreditsOnEnd();
        }

        /// <summary>
        /// Unhides mission -18442317 and hides 1740925034 in the current profile, then saves it.
        /// The Contains checks keep the list free of duplicates and skip removing an absent id.
        /// </summary>
        private void Mission10aStart()
        {
            CutScene.SetCreditsOnEnd();
            
            if (UIProfiles.CurrentProfileData.hiddenMissionIds.Contains(-18442317))
            {
                UIProfiles.CurrentProfileData.hiddenMissionIds.Remove(-18442317);
            }

            if (!UIProfiles.CurrentProfileData.hiddenMissionIds.Contains(1740925034))
            {
                UIProfiles.CurrentProfileData.hiddenMissionIds.Add(1740925034);
            }
            
            UIProfiles.SaveProfileToJson(true);
            
            _audioManager.SetMusicState(MusicState.Battle);
        }
        
        /// <summary>
        /// Same pattern as Mission10aStart with the other pair of ids: unhides 891890970, hides
        /// 57808652, saves, and switches to battle music.
        /// </summary>
        private void Mission10Start()
        {
            CutScene.SetCreditsOnEnd();
            
            if (UIProfiles.CurrentProfileData.hiddenMissionIds.Contains(891890970))
            {
                UIProfiles.CurrentProfileData.hiddenMissionIds.Remove(891890970);
            }

            if (!UIProfiles.CurrentProfileData.hiddenMissionIds.Contains(57808652))
            {
                UIProfiles.CurrentProfileData.hiddenMissionIds.Add(57808652);
            }
            
            UIProfiles.SaveProfileToJson(true);
            
            _audioManager.SetMusicState(MusicState.Battle);
        }

        /// <summary>
        /// On a loss, points the camera at the FinalPortalTag entity (float3.zero if there is none)
        /// and disables the system. When _kingGuardsQuery is empty and no trigger value is recorded
        /// yet, it runs the one-time ending sequence below.
        /// </summary>
        private void Mission10Update()
        {
            if (this.HasSingleton<WinLoseSingleton>() && !this.GetSingleton<WinLoseSingleton>().isWin && !this.HasSingleton<CameraFocusCommandData>())
            {
                float3 startPoint = float3.zero;
                
                Entities.WithAll<FinalPortalTag>().ForEach((in Translation translation) =>
                {
                    startPoint = translation.Value;
                }).Run();
                
                CameraToPositionAlternative(startPoint, 0f);
                
                Enabled = false;
            }
            
            // The sequence needs the trigger list to be completely empty and adds 0 to it, so it
            // runs only once.
            if (_kingGuardsQuery.IsEmpty && _triggerredValues.Count == 0)
            {
                float3 fogRevealPosition = float3.zero;
                
                Entities.WithoutBurst().WithAll<FinalPortalTag>().ForEach(
                    (in Translation translation) => { fogRevealPosition = translation.Value; }).Run();
                
                // The fog reveal goes through ChangeCommandBuffer, so it appears when that buffer
                // plays back. It is placed at the final portal and given 40 seconds before its
                // delayed destruction.
                Entity fogRevealEntity = ChangeCommandBuffer.Instantiate(GameState.PrefabsMap[GameState.Settings.globalSettings.data.fogRevealPrefabs.bossInMission5FogReveal]);
                
                ChangeCommandBuffer.SetComponent(fogRevealEntity, new Translation() { Value = fogRevealPosition });
                ChangeCommandBuffer.SetComponent(fogRevealEntity, new DelayedDestroy() { timeLeft = 40f });
                
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                // Player input stays blocked while the camera moves to the portal over
                // mission10CameraTransitionTime.
                GameState.CommonState.inputBlockedByInnerEventSystem = true;
                CameraToPositionAlternative(fogRevealPosition, EventSettings.mission10CameraTransitionTime);
                _triggerredValues.Add(0);
                
                UIUpdater.CreateDelayedTaskForFrames(() => { UIViewManager.CloseAllIrreversibly(); }, 3);

                // After mission10OpenPanelTime seconds, instantiates the end-campaign choice
                // window and attaches it to the canvas. Scale, size delta and anchored position
                // are reset so it fills its parent.
                UIUpdater.CreateDelayedTask(() =>
                {
                    EndCampaignChoiceWindow endCampaignChoiceWindow = Object.Instantiate(EventSettings.endCampaignCustomСhoiceWindow);
                    UIViewManager.AddCustomUIToCanvas(endCampaignChoiceWindow.gameObject);
                    endCampaignChoiceWindow.transform.localScale = Vector3.one;
                    RectTransform endCampaignChoiceWindowRectTransform = endCampaignChoiceWindow.GetComponent<RectTransform>();
                    endCampaignChoiceWindowRectTransform.sizeDelta = Vector2.zero;
                    endCampaignChoiceWindowRectTransform.anchoredPosition = Vector2.zero;
                    // Button texts and the video clip depend on whether the mission id is
                    // 891890970; any other id takes the mission10a variants. Both buttons unlock
                    // the branch achievement matching the id (891890970 or -18442317) when the
                    // integration is ready and the achievement is still locked. The left button
                    // then shows the win cutscene unchanged.
                    endCampaignChoiceWindow.ShowTwoButtons(LocalizationStrings.GetMissionsString(_missionId == 891890970 ? EventSettings.mission10ChooseLeftText : EventSettings.mission10aChooseLeftText), LocalizationStrings.GetMissionsString(_missionId == 891890970 ? EventSettings.mission10ChooseRightText : EventSettings.mission10aChooseRightText), () =>
                    {
                        if (StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_KING_BRANCH_COMPLETE") && _missionId == 891890970)
                        {
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_KING_BRANCH_COMPLETE");
                        }

                        if (StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_BRANCH_COMPLETE") && _missionId == -18442317)
                        {
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_BRANCH_COMPLETE");
                        }
                        
                        UIViewManager.ShowWinCutscene();
                    }, () =>
                    {
                        if (StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_KING_BRANCH_COMPLETE") && _missionId == 891890970)
                        {
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_KING_BRANCH_COMPLETE");
                        }

                        if (StoreAPI.IntegrationEnabledAndReady && !StoreAPI.StatsAndAchievements.AchievementUnlocked("DNO_REBEL_BRANCH_COMPLETE") && _missionId == -18442317)
                        {
                            StoreAPI.StatsAndAchievements.UnlockAchievement("DNO_REBEL_BRANCH_COMPLETE");
                        }
                        
                        // The right button first substitutes the start scene of the id-specific
                        // right cutscene, so the two choices lead to different scenes.
                        CutScene.DataSubstitute(_missionId == 891890970 ? EventSettings.mission10RightCutscene.startScene : EventSettings.mission10aRightCutscene.startScene);
                        UIViewManager.ShowWinCutscene();
                    }, _missionId == 891890970 ? EventSettings.Mission10CustomСhoiceVideoClipReference.OperationHandle.Result as UnityEngine.Video.VideoClip : EventSettings.Mission10aCustomСhoiceVideoClipReference.OperationHandle.Result as UnityEngine.Video.VideoClip);
                    
                }, EventSettings.mission10OpenPanelTime);

                // Back in the immediate sequence: hides 891890970, unhides 57808652 and saves, the
                // reverse of what Mission10Start did. It then records completion and disables the
                // system.
                if (!UIProfiles.CurrentProfileData.hiddenMissionIds.Contains(891890970))
                {
                    UIProfiles.CurrentProfileData.hiddenMissionIds.Add(891890970);
                }

                if (UIProfiles.CurrentProfileData.hiddenMissionIds.Contains(57808652))
                {
                    UIProfiles.CurrentProfileData.hiddenMissionIds.Remove(57808652);
                }
                
                UIProfiles.SaveProfileToJson(true);
                Options.Options.Instance.SetMissionCompleted(GameState.Settings.missionConfiguration.missionId,
                    GameState.Settings.difficultyIndex);
                Enabled = false;
            }
        }
        #endregion

        #region Mission1aa

        /// <summary>
        /// With a changed-version filter on CellPosition, _unitCellPositionQuery is non-empty only
        /// in frames where a matching chunk's CellPosition was written since this system last ran.
        /// This lets the placement pass in Mission1aaUpdate skip quiet frames.
        /// </summary>
        private void Mission1aaCreate()
        {
            _unitCellPositionQuery.SetChangedVersionFilter(typeof(CellPosition));
        }
        
        private void Mission1aaStart()
        {
            _audioManager.SetMusicState(MusicState.Battle);
            _audioManager.SetBattleMusicState(true);
        }

        private void Mission1aaUpdate()
        {
            // Places every disabled player unit that has a CellPosition onto the grid and
            // re-enables it.
            if (!_unitCellPositionQuery.IsEmpty)
            {
                int counter = 0;

                Entities.WithoutBurst().WithStructuralChanges().WithAll<CellPosition, PlayerUnitTag, Disabled>().
                    ForEach(
                        (Entity entity, ref Translation translation, in CellPosition cellPosition,
                            in UnitGridDataComponent unitGridData) => {
                            // counter++ hands each entity the next search index (0, 1, 2, ...).
                            // The found cell's grid data sets the translation at once, while the
                            // CellPosition update and the Disabled removal are deferred through
                            // ChangeCommandBuffer.
                            CellSearchUtility.TryFindCellForAttackType(GameState.Grid, counter++,
                                unitGridData.attackType, out int2 cellId);
                            GridCellData tempData = GameState.Grid[cellId];
                            translation.Value = tempData.position;
                            ChangeCommandBuffer.SetComponent(entity, new CellPosition(cellPosition, cellId, tempData));
                            ChangeCommandBuffer.RemoveComponent<Disabled>(entity);
                        }).Run();
            }
            
 
            // Once a win or loss exists and no camera focus command does, the camera moves. A win
            // aims it at mission1aaTargetPosition; a loss aims it at the BossSpawnPotalTarget
            // entity instead.
            if (this.HasSingleton<WinLoseSingleton>()  && !this.HasSingleton<CameraFocusCommandData>())
            {
                float2 tp = EventSettings.mission1aaTargetPosition;
                
                if (!this.GetSingleton<WinLoseSingleton>().isWin)
                {
                    bool targetPositionAssigned = false;
                    
                    Entities.ForEach((in Translation trans, in BossSpawnPotalTarget target) => {
                        tp = trans.Value.ToF2();
                        targetPositionAssigned = true;
                    }).Run();
                    
                    // With no target entity, the method returns without disabling the system, so
                    // the check repeats each frame until one appears.
                    if (!targetPositionAssigned) return;
                    
                    // On a loss, a fog reveal lasting 40 seconds is placed at the target before
                    // the camera moves there.
                    Entity fogRevealEntity = ChangeCommandBuffer.Instantiate(GameState.PrefabsMap[GameState.Settings.globalSettings.data.fogRevealPrefabs.bossInMission5FogReveal]);
                    
                    ChangeCommandBuffer.SetComponent(fogRevealEntity, new Translation() { Value = tp.ToF3() });
                    ChangeCommandBuffer.SetComponent(fogRevealEntity, new DelayedDestroy() { timeLeft = 40f });
                }
                
                CameraToPositionAlternative(tp.ToF3(), EventSettings.mission10CameraTransitionTime);
                Enabled = false;
            }

        }

        #endregion

        #region Mission4a

        private void Mission4aUpdate()
        {
            if (this.HasSingleton<WinLoseSingleton>() && !this.GetSingleton<WinLoseSingleton>().isWin 
                                                      && !this.HasSingleton<CameraFocusCommandData>())
            {
                // On a loss, the camera goes to the last TownHall found, or to the stored
                // townhallPosition, over mission9CameraTransitionTime.
                var tp = GameState.CommonState.townhallPosition;
                
                Entities.ForEach((in Translation trans, in TownHall towhall) => {
                    tp = trans.Value;
                }).Run();
                
                CameraToPosition(tp, EventSettings.mission9CameraTransitionTime);
                Enabled = false;
            }

            // Once _scottFreedQuery matches any entity (filters ignored), the wave list collapses
            // to the final wave. TriggerFinalWaveWithWavesOverride records value 0 when it goes
            // through, which stops further calls.
            if (!_triggerredValues.Contains(0) && !_scottFreedQuery.IsEmptyIgnoreFilter)
            {
                TriggerFinalWaveWithWavesOverride();
            }
            
            // The first hero found in battle without expBonusReceived shows the in-battle message.
            // Trigger value 2 keeps it from showing again on later frames.
            if (!_triggerredValues.Contains(2))
            {
                Entities.WithoutBurst().ForEach((in HeroStateComponent heroState) =>
                {
                    if (heroState.currentState == HeroStateComponent.State.inBattle && !heroState.expBonusReceived)
                    {
                        UIViewManager.ShowCharacterMessage(EventSettings.scottInBattleMessages[0]);
                        TriggerToBuffer(2);
                    }
                }).Run();
            }
            
            if (!_triggerredValues.Contains(3))
            {
                // If a ShanHar_on_Shanbus entity exists, its position (the last one if several)
                // goes into _position for the camera move. A time-control action is queued one
                // frame later, and trigger 3 makes this a one-shot.
                bool found = false;
                
                Entities.WithoutBurst().ForEach((in ShanHar_on_Shanbus shanhar, in Translation trans) =>
                {
                    _position = trans.Value;
                    found = true;
                }).Run();
                
                if (found)
                {
                    CameraToPosition(_position, EventSettings.mission5CameraTransitionTime,
                        EventSettings.mission5ToPanelOpenTime);
                    UIUpdater.CreateDelayedTaskForFrames(() => {
                        UIInputHandler.PlayerActionContainer.Add(
                            new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                    }, 1);
                    TriggerToBuffer(3);
                }
            }
        }
        #endregion
        
        #region Mission8b
        /// <summary>
        /// Tracks the boss each frame: shows its HP bar, and switches to battle music while its HP
        /// is low. Once no boss remains, runs a one-time sequence at the final portal. Separately,
        /// it collapses the waves when _giantFatherKilledQuery matches.
        /// </summary>
        private void Mission8bUpdate()
        {
            bool endMission = false;
            bool bossExist = false;
            bool bossLow = false;
            int bossMaxHP = 0;
            int bossHP = 0;
            bool bossIsAlive = false;

            Entities.WithoutBurst().ForEach((in Boss boss,
                in UnitStatsElement unitStats,
                in UnitCurrentStatsElement unitCurrentStats) =>
            {
                bossExist = true;
            
                // Max HP comes from the boss's tribe, and current HP is truncated to int. The boss
                // counts as low at or below max times mission3aBossHpLowPercentage; for example,
                // max 1000 and 0.25 gives a threshold of 250. The return only leaves this entity's
                // iteration.
                bossMaxHP = unitStats.GetFinalHp(boss.tribe);
                bossHP = (int) unitCurrentStats.hp;
            
                if (bossHP <= (int) (bossMaxHP * Systems.GameStateSystems.GameState.Settings.globalSettings.data
                        .mission3aBossHpLowPercentage))
                {
                    bossLow = true;
                    return;
                }
            }).Run();
            
            // _position takes the final portal's translation each frame and keeps its earlier
            // value if no portal exists.
            Entities.WithoutBurst().WithAll<FinalPortalTag>().ForEach(
                (in Translation translation) => { _position = translation.Value; }).Run();
            
            // endMission is set only when no boss exists and the ending sequence has not run yet.
            if (bossExist) bossIsAlive = true;
            else if (!_triggered) endMission = true;
            
            if (bossExist && bossIsAlive)
            {
                UIViewManager.ShowBossHP(EventSettings.mission8bBossIcon, EventSettings.mission8bBossLocale.GetLocalizedString(), bossHP, bossMaxHP);
            }

            if (!bossIsAlive && bossMaxHP > 0 && GameState.CommonState.elapsedTime > EventSettings.mission8bStartMissionWithBossMessageTime && !_triggerredValues.Contains(2))
            {
                UIViewManager.ShowCharacterMessage(EventSettings.mission8bStartMissionWithBossMessage);
                TriggerToBuffer(2);
            }
            
            // Shows the message once, as soon as any wave is active (trigger value 3).
            if (!_triggerredValues.Contains(3) && GameState.ActiveWavesId.Count > 0)
            {
                UIViewManager.ShowCharacterMessage(EventSettings.mission8bBossDeathMessage);
                TriggerToBuffer(3);
            }


            // While a boss exists, the HP bar is refreshed and _timer is reset. After
            // mission8bBossHPLineHideTime seconds with no boss, the bar is hidden on every frame.
            if (bossExist || bossLow)
            {
                UIViewManager.ShowBossHP(EventSettings.mission8bBossIcon, EventSettings.mission8bBossLocale.GetLocalizedString(), bossHP, bossMaxHP);
                _timer = 0f;
            }
            else
            {
                _timer += this.Time.DeltaTime;
                if (_timer > EventSettings.mission8bBossHPLineHideTime)
                {
                    UIViewManager.HideBossHP();
                }
            }
            
            // _timer2 works the same way for music. Low boss HP forces battle music and resets the
            // timer; otherwise, after mission5BossHPLineHideTime seconds, DefaultMusicUpdate runs
            // every frame.
            if (bossLow)
            {
                _audioManager.SetMusicState(MusicState.Battle);
                _audioManager.SetBattleMusicState(true);
                _timer2 = 0f;
            }
            else
            {
                _timer2 += this.Time.DeltaTime;
                if (_timer2 > EventSettings.mission5BossHPLineHideTime)
                {
                    DefaultMusicUpdate();
                }
            }
            
            // Besides _triggered, this needs the trigger list to be empty. The sequence itself
            // records value 1 and sets _triggered, so it runs once.
            if (endMission && !_triggered && _triggerredValues.Count == 0)
            {
                CameraToPosition(_position, EventSettings.mission5CameraTransitionTime, EventSettings.mission5ToPanelOpenTime);

                // This fog reveal is instantiated directly through EntityManager, not buffered. It
                // is placed at the portal's xz converted back with ToF3.
                var prefaBuilding = this.GetSingleton<PrefabsMapSingleton>().prefabsMap;
                float3 posBuilding = _position;
                
                var buildingInstance = EntityManager.Instantiate(prefaBuilding[GameState.Settings.globalSettings.data.fogRevealPrefabs.bossInMission5FogReveal]);
                EntityManager.SetComponentData(buildingInstance, new Translation { Value = posBuilding.xz.ToF3()});

                // Autosaves under mission5ChangeBranchSaveName before trigger value 1 is recorded.
                Autosave(EventSettings.mission5ChangeBranchSaveName);
                TriggerToBuffer(1);

                UIUpdater.CreateDelayedTaskForFrames(() =>
                {
                    UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl, 2));
                },1);
                
                _triggered = true;
            }
            
            if (!_triggerredValues.Contains(0) && !_giantFatherKilledQuery.IsEmptyIgnoreFilter)
            {
                TriggerFinalWaveWithWavesOverride();
            }
        }
        #endregion
        
        #region Mission8c
        /// <summary>
        /// On a win, creates a camera focus command using mission8c's position and zoom with the
        /// global rotating speed, slope and move curve, then disables the system.
        /// </summary>
        private void Mission8cUpdate()
        {
            if (this.HasSingleton<WinLoseSingleton>() && this.GetSingleton<WinLoseSingleton>().isWin && !this.HasSingleton<CameraFocusCommandData>())
            {
                Entity i =  this.EntityManager.CreateEntity(typeof(CameraFocusCommandData));
                this.EntityManager.SetComponentData(i, new CameraFocusCommandData()
                {
                    targetPosition = EventSettings.mission8cWinCameraPosition.xz,
                    toStartPositionTime = EventSettings.mission9CameraTransitionTime,
                    rotatingSpeed = GameState.Settings.globalSettings.data.winloseRotatingSpeed,
                    zoom = EventSettings.mission8cWinCameraZoom,
                    slope = GameState.Settings.globalSettings.data.winloseSlope,
                    moveCurveBlittable = GameState.Settings.globalSettings.data
                        .winLoseMoveCurveBlittable,
                    endTime = 0f
                });
                Enabled = false;
            }
        }
        #endregion

        #region Mission1tx

        /// <summary>
        /// Mission 2012536894 uses mission1xData and any other mission uses mission1atData. The
        /// loaded clips of the first two customTutorialVideos are attached to the step 2 and step 4
        /// messages. The checks after that restore tutorial state when earlier steps are already
        /// recorded.
        /// </summary>
        private void Mission1tStart()
        {
            _customTutorialData = _missionId == 2012536894 ? EventSettings.mission1xData : EventSettings.mission1atData;
            
            _customTutorialData.step2Message.video = EventSettings.customTutorialVideos[0].OperationHandle.Result as UnityEngine.Video.VideoClip;
            _customTutorialData.step4message.video = EventSettings.customTutorialVideos[1].OperationHandle.Result as UnityEngine.Video.VideoClip;
            
            UIViewManager.SetTutorialAsCampaign();
            
            // If value 33 is already recorded, the wave counters are hidden again after loading.
            if (this._triggerredValues.Contains(33))
            {
                UIViewManager.SetWaveCountersInactive();
            }

            // Setting _timer to the full threshold makes the pending step 4 (or step 5) fire on
            // the first update, since _timer += DeltaTime then meets the >= test.
            if (!this._triggerredValues.Contains(4) && this._triggerredValues.Contains(3))
            {
                this._timer = _customTutorialData.step4messageTime;
            }

            if (!this._triggerredValues.Contains(5) && this._triggerredValues.Contains(4))
            {
                this._timer = _customTutorialData.step5Time;
            }

            // If step 2 was shown but step 3 was not reached, value 2 is removed. Update then
            // shows the step 2 message again once its time has passed.
            if (!this._triggerredValues.Contains(3) && this._triggerredValues.Contains(2))
            {
                this._triggerredValues.Remove(2);
            }
        }

        /// <summary>
        /// Runs the tutorial as a chain of recorded steps. Step 1 fires at step1MessageTime; step 2
        /// fires at step2MessageTime or on a next-step trigger; 33 is recorded when waves first
        /// become active; 3 when they all end. Step 4 comes step4messageTime after 3 or on a
        /// trigger; step 5 comes step5Time after 4 and spawns a wave. 55 is recorded while that
        /// wave is active, and the win triggers fire when waves end again.
        /// </summary>
        private void Mission1tUpdate()
        {
            // Step 4 spawns a wave prediction trigger, shows its message and records value 4. It
            // then focuses the camera on step4CameraPosition with the initial zoom and slope over
            // 2 seconds.
            void Step4()
            {
                EntityManager.CreateEntity(typeof(SpawnWavePredictionTrigger));
                UIViewManager.ShowTutorialMessage(_customTutorialData.step4message);
                TriggerToBuffer(4);
                
                this.EntityManager.AddComponentData(this.EntityManager.CreateEntity(), new CameraFocusCommandData()
                {
                    targetPosition = _customTutorialData.step4CameraPosition.xz,
                    toStartPositionTime = 2f,
                    zoom = GameState.Settings.globalSettings.data.initialZoom,
                    slope = GameState.Settings.globalSettings.data.initialSlope,
                    moveCurveBlittable = GameState.Settings.globalSettings.data
                        .winLoseMoveCurveBlittable,
                    endTime = 2f
                });
            }

            // Next-step trigger entities advance the tutorial one step: to step 2 if not yet
            // shown, otherwise to step 4 if not yet shown. All of them are destroyed in the same
            // frame, so several at once count as one.
            if (!this._nextStepTriggerQuery.IsEmpty)
            {
                if (!this._triggerredValues.Contains(2))
                {
                    UIViewManager.ShowTutorialMessage(_customTutorialData.step2Message);
                    TriggerToBuffer(2);
                }
                else if (!this._triggerredValues.Contains(4))
                {
                    Step4();
                }
                
                EntityManager.DestroyEntity(_nextStepTriggerQuery);
            }

            if (!this._triggerredValues.Contains(1) && GameState.CommonState.elapsedTime >= _customTutorialData.step1MessageTime)
            {
                UIViewManager.ShowTutorialMessage(_customTutorialData.step1Message);
                EntityManager.CreateEntity(typeof(SpawnWavePredictionTrigger));
                TriggerToBuffer(1);
            }

            if (!this._triggerredValues.Contains(2) && this._triggerredValues.Contains(1) &&
                GameState.CommonState.elapsedTime >= _customTutorialData.step2MessageTime)
            {
                UIViewManager.ShowTutorialMessage(_customTutorialData.step2Message);
                TriggerToBuffer(2);
            }

            // Value 33 marks that a wave has been active at least once.
            if (!this._triggerredValues.Contains(33) && GameState.ActiveWavesId.Count > 0)
            {
                UIViewManager.SetWaveCountersInactive();
                TriggerToBuffer(33);
            }

            // Step 3 needs value 33 and no active waves, so it fires when that first wave phase
            // has ended.
            if (!this._triggerredValues.Contains(3) && this._triggerredValues.Contains(33) &&
                GameState.ActiveWavesId.Count == 0)
            {
                UIViewManager.ShowTutorialMessage(_customTutorialData.step3Message);
                TriggerToBuffer(3);
            }

            // _timer counts from step 3, and is reset to 0 after the timed Step4 so step 5's wait
            // starts fresh.
            if (!this._triggerredValues.Contains(4) && this._triggerredValues.Contains(3))
            {
                this._timer += Time.DeltaTime;
                if (this._timer >= _customTutorialData.step4messageTime)
                {
                    Step4();
                    this._timer = 0f;
                }
            }

            if (!this._triggerredValues.Contains(5) && this._triggerredValues.Contains(4))
            {
                this._timer += Time.DeltaTime;
                if (this._timer >= _customTutorialData.step5Time)
                {
                    EntityManager.CreateEntity(typeof(SpawnWaveTrigger));
                    TriggerToBuffer(5);
                }
            }

            if (!this._triggerredValues.Contains(55) && this._triggerredValues.Contains(5) &&
                GameState.ActiveWavesId.Count > 0)
            {
                TriggerToBuffer(55);
            }

            // Once the wave spawned at step 5 has been active (55) and no waves remain, hides the
            // tutorial message and pulls the trigger of every Win-type mission target.
            if (this._triggerredValues.Contains(5) && this._triggerredValues.Contains(55) &&
                GameState.ActiveWavesId.Count == 0)
            {
                UIViewManager.HideTutorialMessage();
                foreach (var target in GameState.missionTargets.Where((t) =>
                             t.data.type == MissionTargetEventType.Win))
                {
                    this._eventTriggersSystem.PullTrigger(target.data.trigger);
                }
            }
            
            // As soon as any win or lose result exists, hides the tutorial message, moves the
            // camera to the origin and disables the system.
            if (this.HasSingleton<WinLoseSingleton>() && !this.HasSingleton<CameraFocusCommandData>())
            {
                UIViewManager.HideTutorialMessage();
                CameraToPosition(float3.zero, GameState.Settings.globalSettings.data.winloseToStartPositionTime);
                Enabled = false;
            }
        }
        #endregion
        
        /// <summary>
        /// Collapses the wave list so only waves already spawned plus the last wave remain. The
        /// last wave is made to start after its prediction offset, the mode becomes Finite, and a
        /// WavesStateUpdateEvent removes indicators. For example, five waves with waves 0 and 1
        /// spawned become [0, 1, 4], and waves 2 and 3 are disposed.
        /// </summary>
        private void TriggerFinalWaveWithWavesOverride()
        {
            NativeArray<WaveNative> waves = GameState.WavesConfig.waves;

            // With one wave or none, the method returns without changes unless the mode is
            // TriggerOnly.
            if (waves.Length <= 1 && GameState.WavesConfig.waveCounterMode != WavesMode.TriggerOnly)
            {
                return;
            }
            
            NativeList<WaveNative> finalWaves = new NativeList<WaveNative>(1, Allocator.TempJob);
            
            // The loop stops before the last element. Earlier waves that have not spawned have
            // Dispose called and are left out of the new list.
            for (var i = 0; i < waves.Length - 1; i++)
            {
                if (!waves[i].WaveSpawned())
                {
                    waves[i].Dispose();
                    continue;
                }

                finalWaves.Add(waves[i]);
            }

            finalWaves.Add(waves[^1]);
            
            // The old array is disposed after its kept elements were added to finalWaves. The
            // replacement is a Persistent array stored in WavesConfig.
            waves.Dispose();
            
            GameState.WavesConfig.waves = new NativeArray<WaveNative>(finalWaves, Allocator.Persistent);
            
            // Every kept wave except the last is rebuilt with WaveNative's single-argument
            // constructor. The last is rebuilt with true and a start time of the current elapsed
            // time plus its predictionTimerOffset, e.g. 120 + 15 = 135.
            for (var i = 0; i < GameState.WavesConfig.waves.Length - 1; i++)
            {
                GameState.WavesConfig.waves[i] = new WaveNative(GameState.WavesConfig.waves[i]);
            }

            var j = GameState.WavesConfig.waves.Length - 1;
            GameState.WavesConfig.waves[j] = new WaveNative(GameState.WavesConfig.waves[j], true, GameState.CommonState.elapsedTime + GameState.WavesConfig.waves[j].predictionTimerOffset);

            GameState.WavesConfig.waveCounterMode = WavesMode.Finite;
            
            ChangeCommandBuffer.AddComponent(ChangeCommandBuffer.CreateEntity(), new WavesStateUpdateEvent { WithIndicatorsRemove = true});
            
            // The TempJob list is released once its contents have been copied into the persistent
            // array.
            finalWaves.Dispose();
            
            // Records value 0, which the callers in Mission4a and Mission8b test before calling
            // again.
            TriggerToBuffer(0);
        }
        
        /// <summary>
        /// Creates a camera focus command on the position's xz, with the global win/lose rotating
        /// speed, zoom, slope and move curve. startTime sets the time to reach the target and
        /// endTime defaults to 0. Callers usually check HasSingleton&lt;CameraFocusCommandData&gt;
        /// first, so only one such command exists at a time.
        /// </summary>
        private void CameraToPosition(float3 position, float startTime, float endTime = 0f)
        {
            Entity e = this.EntityManager.CreateEntity(typeof(CameraFocusCommandData));
            this.EntityManager.SetComponentData(e,
                new CameraFocusCommandData()
                {
                    targetPosition = position.xz,
                    toStartPositionTime = startTime,
                    rotatingSpeed = GameState.Settings.globalSettings.data.winloseRotatingSpeed,
                    zoom = GameState.Settings.globalSettings.data.winloseZoom,
                    slope = GameState.Settings.globalSettings.data.winloseSlope,
                    moveCurveBlittable = GameState.Settings.globalSettings.data
                        .winLoseMoveCurveBlittable,
                    endTime = endTime
                });
        }
    }
}
