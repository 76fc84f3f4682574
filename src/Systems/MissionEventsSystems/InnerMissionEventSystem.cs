/*
 * Runs scripted, per-mission events inside a simulation system. Each mission has a Start method
 * that sets up its state and an Update method polled every frame. The Update methods watch
 * entities (the camera, waves, bosses, a market, a custom resource) and respond with camera moves,
 * cutscenes, autosaves, audio changes, spawned effects and mission-target trigger pulls. State
 * carries between frames in shared fields: _triggered marks a one-shot event as done,
 * _triggerredValues holds event indices that are checked so finished steps are skipped, and
 * _timer, _timer2, _flag, _flag2, _position and _value drive the timelines. Several Update methods
 * finish by moving the camera to a focal point and setting Enabled to false once a
 * WinLoseSingleton appears.
 */
namespace Systems.MissionEventsSystems
{
    using System;
    using System.Linq;
    using Audio;
    using Components;
    using Components.Commands;
    using Components.RawComponents;
    using Components.RawComponents.FightComponents;
    using Components.SingletonComponents;
    using GameStateSystems;
    using InputSystems;
    using InputSystems.PlayerActionGroups;
    using ScriptableObjectDefinitions;
    using UI;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Mathematics;
    using Unity.Transforms;
    using UnityEngine;
    using Utility;
    using Utility.EnumsStorage;
    using Random = UnityEngine.Random;
    using Time = UnityEngine.Time;
    using UIUpdater = UI.New.UIUpdater;
    using UIViewManager = UI.New.UIViewManager;

    public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
        #region SystemMethods

        #region SeaAtWestSystem

        /// <summary>
        /// Sends the bird ambience bus a new parameter value whenever the camera's x has moved more
        /// than one unit since the previous frame. Because _prevCameraPosition is overwritten every
        /// frame, the threshold compares movement per frame, so a camera creeping less than one
        /// unit per frame never sends a change.
        /// </summary>
        private void SeaAtWestUpdate()
        {
            // GetSingletonEntity requires exactly one entity to match the camera query; zero or
            // several matches throw.
            Entity cameraEntity = __query_34.GetSingletonEntity();
            var cameraPosition = EntityManager.GetComponentData<LocalToWorld>(cameraEntity).Position;
            if (math.abs(cameraPosition.x - _prevCameraPosition.x) > 1f)
            {
                // The value falls linearly as the camera moves toward positive x and is not
                // clamped. Example with playableMapRealSize 1000: x = -500 gives 0.2 + 1 = 1.2, x
                // = 0 gives 0.2, and x = 500 gives -0.8.
                var step = 0.2f + (-cameraPosition.x * 2f / GameState.CommonState.playableMapRealSize);
                // The change is deferred: a new entity carrying the audio task is created through
                // the command buffer, and the bus enum is stored as an int.
                ChangeCommandBuffer.AddComponent(ChangeCommandBuffer.CreateEntity(),
                                                 new AmbientParameterChangeAudioTask()
                                                 {
                                                     parameter = (int)AudioBusType.Birds,
                                                     value = step
                                                 });
            }

            _prevCameraPosition = cameraPosition;
        }

        #endregion

        #region Mission3

        /// <summary>
        /// Extends the win panel delay, then marks the branch event as already fired if the profile
        /// lists this mission as completed or disabled, or if any event index is already recorded.
        /// Update then never starts the branch sequence again.
        /// </summary>
        private void Mission3Start()
        {
            UIViewManager.ChangeAdditionalWinDelay(EventSettings.mission3WinPanelTime);
            if (Profiles.CurrentProfileData.completedMissionIds.Contains(_missionId)
             || Profiles.CurrentProfileData.disabledMissionIds.Contains(_missionId)
             || _triggerredValues.Count > 0
             )
            {
                _triggered = true;
            }
        }

        /// <summary>
        /// Has two independent parts. On a win, the camera flies to a marker and the system turns
        /// itself off. Until _triggered is set, it checks each frame whether the first configured
        /// wave is active in the wave spawner; if so, it pauses the game, blocks input, autosaves,
        /// plays the branch cutscene and records index 0.
        /// </summary>
        private void Mission3Update()
        {
            if (HasSingleton<WinLoseSingleton>()
             && __query_33.GetSingleton<WinLoseSingleton>().isWin
             && !HasSingleton<CameraFocusCommandData>())
            {
                // If no entity has both InnerEventFilter and CameraFixedPosition, the townhall
                // position is used. If several match, the last one iterated wins.
                var position = GameState.CommonState.townhallPosition;
                var height = -5f;
                Entities.WithAll<InnerEventFilter, CameraFixedPosition>()
                        .ForEach((in LocalToWorld localToWorld) =>
                                 {
                                     position = localToWorld.Position;
                                     // The target sits 5 units below the marker: a marker at y =
                                     // 12 sends the camera toward y = 7.
                                     position.y += height;
                                 })
                        .Run();
                CameraToPosition(position, GameState.Settings.globalSettings.data.winloseToStartPositionTime);
                // Disabling the system stops its future updates, and the return skips the branch
                // check for this frame.
                Enabled = false;
                return;
            }

            // The branch check needs at least one configured wave and no earlier firing, because
            // it reads waves[0] below.
            if (!Enabled || GameState.WavesConfig.waves.Length == 0 || _triggered)
            {
                return;
            }

            var changeMissionBranch = false;
            var wave = GameState.WavesConfig.waves[0];
            // Once the first wave's spawnTime is more than 200 behind elapsedTime, the branch
            // window is closed for good without firing. Example: spawnTime 100 and elapsedTime 301
            // give 100 < 101, so the event is marked done.
            if (wave.spawnTime < GameState.CommonState.elapsedTime - 200f)
            {
                _triggered = true;
                return;
            }

            // The flag is OR-ed across every matching spawner entity, so any single WaveNative
            // carrying the first wave's id is enough to start the branch.
            Entities.WithAll<WaveSpawnSingleton, WaveSpawnController, Waves>()
                    .ForEach((in WaveNative wave1) => { changeMissionBranch |= wave1.waveId == wave.waveId; })
                    .Run();
            if (changeMissionBranch)
            {
                // Input is blocked and a pause is queued before the cutscene starts, so the player
                // cannot act while it plays.
                GameState.CommonState.inputBlockedByInnerEventSystem = true;
                UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.GameTimeControl,
                                                                                  (int)TimeScaleTaskType.Pause));

                // The autosave name combines a localized prefix with the localized mission title.
                Autosave(LocalizationStrings.GetUIString("autosave_prefix_mission_branch",
                                                         LocalizationStrings.GetMissionsString(GameState.Settings
                                                                                                        .missionDifficultyConfiguration
                                                                                                        .missionEvents
                                                                                                        .missionTittle)));

                // The start scene comes from the default settings while the branch data comes from
                // EventSettings; no completion callback is given.
                CutScene.CreateShowTask(GameState.DefaultSettings.сommonConfiguration.globalSettings.data
                                                 .innerMissionEventsSettings
                                                .mission3ChangeMissionBranchCutsceneStart.startScene,
                                        EventSettings.mission3ChangeMissionBranchData,
                                        null);

                // TriggerToBuffer(0) runs one frame later through UIUpdater, but _triggered is set
                // now, so this block cannot queue it a second time.
                UIUpdater.CreateDelayedTaskForFrames(() => TriggerToBuffer(0), 1);
                _triggered = true;
            }
        }

        #endregion

        #region Mission3a

        /// <summary>
        /// Applies the same already-fired test as Mission3Start but leaves the win panel delay
        /// unchanged.
        /// </summary>
        private void Mission3aStart()
        {
            if (Profiles.CurrentProfileData.completedMissionIds.Contains(_missionId)
             || Profiles.CurrentProfileData.disabledMissionIds.Contains(_missionId)
             || _triggerredValues.Count > 0
             )
            {
                _triggered = true;
            }
        }

        /// <summary>
        /// Unlike Mission3, this reacts to either outcome. On a loss the camera goes straight to
        /// the marker through CameraToPositionAlternative; on a win it targets 5 units below the
        /// marker. Nothing returns after Enabled is cleared, so the branch check below still runs
        /// during this same call.
        /// </summary>
        private void Mission3aUpdate()
        {
            if (HasSingleton<WinLoseSingleton>() && !HasSingleton<CameraFocusCommandData>())
            {
                // __query_33 must resolve the WinLoseSingleton that HasSingleton just confirmed,
                // or GetSingleton throws.
                var isWin = __query_33.GetSingleton<WinLoseSingleton>().isWin;
                var position = GameState.CommonState.townhallPosition;
                if (!isWin)
                {
                    Entities.WithAll<InnerEventFilter, CameraFixedPosition>()
                            .ForEach((in LocalToWorld localToWorld) => { position = localToWorld.Position; })
                            .Run();
                    CameraToPositionAlternative(position);
                    Enabled = false;
                }
                else
                {
                    var height = -5f;
                    Entities.WithAll<InnerEventFilter, CameraFixedPosition>()
                            .ForEach((in LocalToWorld localToWorld) =>
                                     {
                                         position = localToWorld.Position;
                                         position.y += height;
                                     })
                            .Run();
                    CameraToPosition(position, GameState.Settings.globalSettings.data.winloseToStartPositionTime);
                    Enabled = false;
                }
            }

            // There is no Enabled check here, so the frame that disables the system can still
            // reach the wave test.
            if (_triggered || GameState.WavesConfig.waves.Length == 0)
            {
                return;
            }

            var changeMissionBranch = false;
            var wave = GameState.WavesConfig.waves[0];
            // This uses the same 200-unit cutoff on the first wave's spawnTime as Mission3.
            if (wave.spawnTime < GameState.CommonState.elapsedTime - 200f)
            {
                _triggered = true;
                return;
            }

            Entities.WithAll<WaveSpawnSingleton, WaveSpawnController, Waves>()
                    .ForEach((in WaveNative wave1) => { changeMissionBranch |= wave1.waveId == wave.waveId; })
                    .Run();
            if (changeMissionBranch && !_triggered)
            {
                GameState.CommonState.inputBlockedByInnerEventSystem = true;
                // The pause is queued as a player time-control action rather than applied
                // directly, and it goes in after the input block is set.
                UIInputHandler.PlayerActionContainer.Add(new(PlayerActionType.GameTimeControl,
                                                             (int)TimeScaleTaskType.Pause));
                Autosave(LocalizationStrings.GetUIString("autosave_prefix_mission_branch",
                                                         LocalizationStrings.GetMissionsString(GameState.Settings
                                                                                                        .missionDifficultyConfiguration
                                                                                                        .missionEvents
                                                                                                        .missionTittle)));

                CutScene.CreateShowTask(GameState.DefaultSettings.сommonConfiguration.globalSettings.data
                                                 .innerMissionEventsSettings
                                                .mission3aChangeMissionBranchCutsceneStart.startScene,
                                        EventSettings.mission3aChangeMissionBranchData, null);
                // As in Mission3, the index is recorded one frame later while _triggered guards
                // against repeats right away.
                UIUpdater.CreateDelayedTaskForFrames(() => TriggerToBuffer(0), 1);
                _triggered = true;
            }
        }

        #endregion

        #region Mission4 and Mission4x

        /// <summary>
        /// Shows the current custom resource value against the count of the first mission target.
        /// First() throws if missionTargets is empty.
        /// </summary>
        private void Mission4And4xStart()
        {
            UIViewManager.SetCustomResourceValue(
                                                 __query_32.GetSingleton<CustomResourceSingleton>()
                                                .value,
                                                 GameState.missionTargets.First().data.count
                                                );
        }

        /// <summary>
        /// Reads the goal from the difficulty configuration's first event target, not from
        /// missionTargets, and ignores whatever CustomResourceValueUpdate returns.
        /// </summary>
        private void Mission4And4xUpdate()
        {
            var target = GameState.Settings.missionDifficultyConfiguration.missionEvents.targets[0].count;
            CustomResourceValueUpdate(target);
        }

        #endregion

        /// <summary>
        /// Uses the same UI setup as Mission4, and treats any recorded event index as meaning the
        /// overflow event has already fired.
        /// </summary>
        private void Mission4bStart()
        {
            UIViewManager.SetCustomResourceValue(
                                                 __query_32.GetSingleton<CustomResourceSingleton>()
                                                .value,
                                                 GameState.missionTargets.First().data.count
                                                );
            _triggered = _triggerredValues.Count > 0;
        }

        /// <summary>
        /// Acts only on frames where CustomResourceValueUpdate reports a change. It fires index 0
        /// once when the resource passes its target, clamps the stored value back into range,
        /// refreshes the UI, and pulls the silent-win trigger until its count matches the resource
        /// value.
        /// </summary>
        private void Mission4bUpdate()
        {
            if (_triggered)
            {
                return;
            }

            var target = GameState.Settings.missionDifficultyConfiguration.missionEvents.targets[0].count;
            var change = CustomResourceValueUpdate(target);
            if (!change)
            {
                return;
            }

            var customResourceValue = __query_32.GetSingleton<CustomResourceSingleton>();
            // The overflow test comes before clamping and is strict. With target 10, a value of 11
            // fires the event and a value of 10 does not. The rest of this call still runs after
            // firing.
            if (customResourceValue.value > target)
            {
                TriggerToBuffer(0);
                _triggered = true;
            }

            // Clamping keeps the stored and displayed value within [0, target]. Example with
            // target 10: 11 becomes 10 and -2 becomes 0.
            customResourceValue.value = math.clamp(customResourceValue.value, 0, target);
            __query_35.SetSingleton(customResourceValue);
            UIViewManager.SetCustomResourceValue(customResourceValue.value, target);

            var eventTriggersSystem = World.GetExistingSystem<EventTriggersSystem>();
            // Only the first WinSilently target whose trigger type is CustomInnerSystem is
            // advanced. If there is none, the method stops after the UI refresh.
            var trigger = GameState.missionTargets
                                   .FirstOrDefault(t => t.data.type == MissionTargetEventType.WinSilently
                                                     && t.data.trigger.type == EventTriggerType
                                                                                  .CustomInnerSystem);
            if (trigger == null)
            {
                return;
            }

            // The number of pulls is the gap between the resource value and the trigger's current
            // count, capped at what is left to reach the target. Example: value 7, currentCount 4,
            // target 10 gives clamp(3, 0, 6) = 3 pulls. A value below currentCount gives 0.
            var requiredTimes = math.clamp(customResourceValue.value - trigger.currentCount, 0,
                                           target - trigger.currentCount);
            for (var i = 0; i < requiredTimes; i++)
            {
                eventTriggersSystem.PullTrigger(trigger.data.trigger, false);
            }
        }

        #region Mission5All

        /// <summary>
        /// The detection singleton entity is created only when absent, so running Start again does
        /// not make duplicates. _position is reset so the end camera has a defined target even if
        /// no boss death is seen.
        /// </summary>
        private void Mission5allStart()
        {
            if (!HasSingleton<MissionEventDetectionSingleton>())
            {
                EntityManager.CreateEntity(typeof(MissionEventDetectionSingleton));
            }

            _position = float3.zero;
            DefaultMusicUpdate();
        }

        /// <summary>
        /// Each frame reads every boss-tagged entity. It keeps the boss HP bar visible while there
        /// is combat, switches battle music on and off, runs a one-shot branch sequence when a boss
        /// dies, and on a win moves the camera to the death position and disables the system.
        /// </summary>
        private void Mission5AllUpdate()
        {
            if (!Enabled)
            {
                return;
            }

            var missionChange = false;
            var bossDamaged = false;
            var bossInBattle = false;
            var bossHP = 0;
            var bossMaxHP = 0;
            var bossAlive = false;
            // bossHP and bossMaxHP come from the last entity iterated, truncated to int, while the
            // alive, damaged and in-battle flags are OR-ed across all of them. _position is taken
            // from any boss at zero health or below.
            Entities.WithAll<InnerMissionEventObject>()
                    .ForEach((in HealthPool healthPool,
                              in LastHitSourceIndex lastHitSourceIndex,
                              in LocalToWorld localToWorld) =>
                    {
                        bossHP = (int)healthPool.currentHealth;
                        bossMaxHP = (int)healthPool.totalHealth;
                        bossAlive |= healthPool.currentHealth > 0f;
                        bossDamaged |= bossHP < bossMaxHP;
                        // A boss counts as in battle whenever its last hit source is anything
                        // other than UnknownSource.
                        bossInBattle |= lastHitSourceIndex.lastHitSourceValue != LastHitSourceIndex.UnknownSource;
                        if (healthPool.currentHealth <= 0f)
                        {
                            missionChange = true;
                            _position = localToWorld.Position;
                        }
                    })
                    .WithoutBurst()
                    .Run();
            if (bossDamaged && bossAlive)
            {
                UIViewManager.ShowBossHP(EventSettings.mission5BossIcon,
                                         EventSettings.mission5BossLocale.GetLocalizedString(),
                                         bossMaxHP,
                                         bossHP);
            }

            // Any damage or known hit source keeps the bar visible and resets the hide timer.
            // bossDamaged stays true while current health is below total, so the bar only hides
            // for an undamaged boss with no known hit source, after mission5BossHPLineHideTime of
            // such frames.
            if (bossDamaged || bossInBattle)
            {
                UIViewManager.ShowBossHP(EventSettings.mission5BossIcon,
                                         EventSettings.mission5BossLocale.GetLocalizedString(),
                                         bossMaxHP,
                                         bossHP);
                _timer = 0;
            }
            else
            {
                _timer += Time.DeltaTime;
                if (_timer > EventSettings.mission5BossHPLineHideTime)
                {
                    UIViewManager.HideBossHP();
                }
            }

            // Battle music follows the hit-source state. After the hide-time setting passes with
            // no known hit source, default music is restored through DefaultMusicUpdate on every
            // following frame.
            if (bossInBattle)
            {
                _audioManager.SetMusicState(MusicState.Battle);
                _audioManager.SetBattleMusicState(true);
                _timer2 = 0;
            }
            else
            {
                _timer2 += Time.DeltaTime;
                if (_timer2 > EventSettings.mission5BossHPLineHideTime)
                {
                    DefaultMusicUpdate();
                }
            }

            // The branch fires once per run. It needs a dead boss, no earlier firing, a mission
            // the profile lists as neither completed nor disabled, and at most one recorded index.
            if (missionChange
             && !_triggered
             && !Profiles.CurrentProfileData.completedMissionIds.Contains(_missionId)
             && !Profiles.CurrentProfileData.disabledMissionIds.Contains(_missionId)
             && _triggerredValues.Count <= 1
             )
            {
                // The camera moves to the boss's death point, with the panel-open time passed as a
                // second timing.
                CameraToPosition(_position, EventSettings.mission5CameraTransitionTime,
                                 EventSettings.mission5ToPanelOpenTime);
                // A fog-reveal prefab is instantiated immediately and placed at the xz pair of the
                // death position, converted through ToF3.
                var effect = this.GetSingleton<PrefabsMapSingleton>().prefabsMap[GameState.Settings.globalSettings.data
                                                                                          .fogRevealPrefabs
                                                                                          .bossInMission5FogReveal];
                Entity effectEntity;
                effectEntity = EntityManager.Instantiate(effect);
                EntityManager.SetComponentData(effectEntity,
                                               new Translation() { Value = _position.xz.ToF3() });
                // The autosave and the immediate TriggerToBuffer(0) happen only when no index is
                // recorded yet. The cutscene callback below calls TriggerToBuffer(0) again.
                if (_triggerredValues.Count == 0)
                {
                    Autosave(EventSettings.mission5ChangeBranchSaveName);
                    TriggerToBuffer(0);
                }

                // The pause is queued one frame later, while the input block takes effect at once.
                UIUpdater.CreateDelayedTaskForFrames(()
                                                         => UIInputHandler.PlayerActionContainer.Add(new(PlayerActionType.GameTimeControl,
                                                                                  (int)TimeScaleTaskType.Pause)), 1);
                GameState.CommonState.inputBlockedByInnerEventSystem = true;
                var cutScene = EventSettings.mission5ChangeMissionBranchCutsceneStart.startScene;
                // The cutscene is picked by mission id. Any id not listed keeps the mission5 scene
                // assigned above.
                switch (_missionId)
                {
                    case -226492927:
                        cutScene = EventSettings.mission5ChangeMissionBranchCutsceneStart.startScene;
                        break;
                    case 1328922842:
                        cutScene = EventSettings.mission5aChangeMissionBranchCutsceneStart.startScene;
                        break;
                    case -440476210:
                        cutScene = EventSettings.mission5bChangeMissionBranchCutsceneStart.startScene;
                        break;
                }

                // The cutscene starts after mission5ToPanelOpenTime. When it finishes, its
                // callback records index 0 and returns control to the game through
                // ChangeMissionBranchPanel.
                UIUpdater.CreateDelayedTask(()
                                                => CutScene.CreateShowTask(cutScene, () =>
                                                {
                                                    TriggerToBuffer(0);
                                                    UI.ChangeMissionBranchPanel.ReturnToGame();
                                                }), EventSettings.mission5ToPanelOpenTime);

                _triggered = true;
            }

            // The win camera goes to _position, which is still zero from Start unless a boss death
            // was seen.
            if (HasSingleton<WinLoseSingleton>() && __query_33.GetSingleton<WinLoseSingleton>().isWin
             && !HasSingleton<CameraFocusCommandData>())
            {
                CameraToPosition(_position, GameState.Settings.globalSettings.data.winloseToStartPositionTime);
                Enabled = false;
            }
        }

        #endregion

        #region Mission6

        /// <summary>
        /// Extends the win panel delay and initialises the three camera move data sets, which must
        /// happen before Update reads their blittableCurves and start positions.
        /// </summary>
        private void Mission6Start()
        {
            UIViewManager.ChangeAdditionalWinDelay(EventSettings.mission6WinPanelTime);
            EventSettings.mission6CameraMoveData.Init();
            EventSettings.mission6CameraMoveDataToEnemies.Init();
            EventSettings.mission6CameraMoveDataToTempleInEnd.Init();
        }

        /// <summary>
        /// Runs the win finale as a timeline on _timer, which advances in unscaled time. On the
        /// first frame it hides silhouettes, places the detection singleton, adds a glow, starts a
        /// camera move, silences audio and closes the UI. Later frames fire temple effects as their
        /// timings pass, spawn an enemy group inside the spawn window, grow a kill wave from the
        /// wave point, and finally send the camera back to the temple.
        /// </summary>
        private void Mission6Update()
        {
            if (HasSingleton<WinLoseSingleton>()
             && __query_33.GetSingleton<WinLoseSingleton>().isWin)
            {
                // This one-time setup also waits until no CameraFocusCommandData exists, so it
                // cannot start during a focus move.
                if (!HasSingleton<CameraFocusCommandData>()
                 && !_triggered)
                {
                    if (RenderFeatureUtilities.TryGetRenderFeature(out RenderFeature.Silhouette.SilhouetteRenderFeature
                                                                       renderFeature))
                    {
                        renderFeature.SetSilhouettesState(false);
                    }

                    _triggered = true;

                    // Every detection singleton entity is moved to _position with identity
                    // rotation. The same _position anchors the glow, the camera start and the
                    // temple effects.
                    Entities.WithAll<MissionEventDetectionSingleton>()
                            .ForEach((ref Translation translation, ref Rotation rotation) =>
                             {
                                 translation.Value = _position;
                                 rotation.Value = quaternion.identity;
                             })
                            .WithoutBurst()
                            .Run();

                    var glow = ChangeCommandBuffer.Instantiate(GameState.PrefabsMap[
                                                                   EventSettings.mission6TempleGlowEffect]);
                    // The glow sits 100 units above _position and is removed after 20 through
                    // DelayedDestroy. Both are deferred through the command buffer.
                    ChangeCommandBuffer.SetComponent(glow, new Translation() { Value = _position + new float3(0f, 100f, 0f) });
                    ChangeCommandBuffer.AddComponent(glow, new DelayedDestroy() { timeLeft = 20f });

                    // Curve slots 0 to 5 map in order to position, height, rotation, distance,
                    // slope and field-of-view curves, so blittableCurves needs at least six
                    // entries.
                    EntityManager.AddComponentData(EntityManager.CreateEntity(), new CameraMoveCommandData()
                    {
                        toPositionCurve = EventSettings.mission6CameraMoveData.blittableCurves[0],
                        heightCurve = EventSettings.mission6CameraMoveData.blittableCurves[1],
                        rotationCurve = EventSettings.mission6CameraMoveData.blittableCurves[2],
                        distanceCurve = EventSettings.mission6CameraMoveData.blittableCurves[3],
                        slopeCurve = EventSettings.mission6CameraMoveData.blittableCurves[4],
                        fowCurve = EventSettings.mission6CameraMoveData.blittableCurves[5],
                        position = EventSettings.mission6CameraMoveData.startPosition + _position,
                        toPositionDuration = EventSettings.mission6CameraMoveData.toStartPositionDuration

                    });
                    // Music fades to zero, the music state is cleared and all effects are muted
                    // before the end sound plays, leaving that sound on its own.
                    AudioManager.SetMusicVolume(0f, 1f);
                    AudioManager.SetMusicStateStatic(MusicState.None);
                    AudioManager.SetAllEffectsVolume(0, 0);
                    AudioManager.PlayEventSound(EventSettings.mission6EndSound);
                    UIViewManager.CloseAllIrreversibly();
                }

                if (_triggered)
                {
                    // Each temple effect index fires when _timer, minus the camera travel time and
                    // a 0.6 margin, reaches its timing; indices already in _triggerredValues are
                    // skipped. Example: travel 3 and timing 2 fire once _timer reaches 5.6.
                    for (var i = 0; i < EventSettings.mission6TempleEffects.Length; i++)
                    {
                        if (_triggerredValues.Contains(i))
                        {
                            continue;
                        }

                        if (_timer - EventSettings.mission6CameraMoveData.toStartPositionDuration
                          - 0.6f < EventSettings.mission6TempleTimings[i])
                        {
                            continue;
                        }

                        SpawnMission6Effect(i, _position);
                        TriggerToBuffer(i);
                        // Index 13 also casts a meteorite spell at the temple, with override
                        // values (80, 0, 0) and no chain explosion.
                        if (i == 13)
                        {
                            ChangeCommandBuffer.AddComponent(ChangeCommandBuffer.CreateEntity(),
                                                             new SpellEffect()
                                                             {
                                                                 SpellType = SpellType.Meteorite,
                                                                 targetPosition = _position,
                                                                 overrideValues = new(80f, 0f, 0f),
                                                                 chainExplode = false
                                                             });
                        }
                    }

                    // The spawn window excludes both ends, and _flag makes the spawn block run
                    // once inside it. Every frame in the window recomputes the wave radius and
                    // runs the kill pass.
                    if (_timer > EventSettings.mission6TimeToSpawn && _timer < EventSettings.mission6ReturnToTempleTime)
                    {
                        if (!_flag)
                        {
                            _flag = true;
                            // The parallel writer needs a per-entity sort key, which is why
                            // entityInQueryIndex is passed. The destroys are recorded by a
                            // scheduled job and applied when the command buffer plays back.
                            EntityCommandBuffer.ParallelWriter commandBuffer = ChangeCommandBuffer.AsParallelWriter();
                            Entities.WithAll<InnerMissionEventObject>()
                                    .ForEach((Entity entity, int entityInQueryIndex) =>
                                     {
                                         commandBuffer.DestroyEntity(entityInQueryIndex, entity);
                                     })
                                    .ScheduleParallel();
                            Entities.WithAll<MissionEventDetectionSingleton>()
                                    .ForEach((ref Translation translation, ref Rotation rotation) =>
                                     {
                                         translation.Value = _position;
                                         rotation.Value = quaternion.identity;
                                     })
                                    .WithoutBurst()
                                    .Run();
                            _timer2 -= UnityEngine.Time.unscaledDeltaTime;
                            // Random.Range with int arguments excludes the maximum, so the spawn
                            // offsets run from -140 to 139 on x and z, and the yaw is -1 or 0
                            // radians.
                            for (var i = 0; i < EventSettings.mission6CountForSpawn; i++)
                            {
                                var enemy = EntityManager.Instantiate(GameState.PrefabsMap[EventSettings.mission6EnemyForSpawn]);
                                var spawnPosition = EventSettings.mission6PositionForSpawn
                                                  + new float3(Random.Range(-140, 140), 0f, Random.Range(-140, 140));
                                var spawnRotation = quaternion.Euler(0f, Random.Range(-1, 1), 0f);
                                EntityManager.SetComponentData(enemy, new Translation() { Value = spawnPosition });
                                EntityManager.SetComponentData(enemy, new Rotation() { Value = spawnRotation });
                                // Each spawned enemy is tagged as a boss-event object and given
                                // defend plus attack-in-move fight states. Its animation time
                                // starts at a random value from 0 to 10, so the group does not
                                // animate in step.
                                EntityManager.AddComponent<InnerMissionEventObject>(enemy);
                                EntityManager.AddComponentData(enemy, new InDefend(float2.zero, default(float2)));
                                EntityManager.AddComponentData(enemy, new InAttackInMove(float2.zero));
                                EntityManager.AddComponentData(enemy,
                                                               new UnitFightState(UnitFightStates.InDefend
                                                                                | UnitFightStates.InAttackInMove));
                                EntityManager.SetComponentData(enemy,
                                                               new MmAnimationPropertyTime() { Value = Random.Range(0f, 10f) });
                            }

                            // Effect 13 is reused as the shockwave at the wave point, and its
                            // shader start is offset by mission6WaveEffectOffset. The global
                            // _ShockwaveCenter is set to the same point.
                            SpawnMission6Effect(13, EventSettings.mission6PositionForWave,
                                                EventSettings.mission6WaveEffectOffset);
                            Shader.SetGlobalVector("_ShockwaveCenter",
                                                   (Vector3)EventSettings.mission6PositionForWave);
                            // This second camera move uses the enemies curve set and a fixed
                            // camera position from EventSettings.
                            ChangeCommandBuffer.AddComponent(ChangeCommandBuffer.CreateEntity(),
                                                             new CameraMoveCommandData()
                                                             {
                                                                 toPositionCurve =
                                                                     EventSettings.mission6CameraMoveDataToEnemies
                                                                                  .blittableCurves[0],
                                                                 heightCurve =
                                                                     EventSettings.mission6CameraMoveDataToEnemies
                                                                                  .blittableCurves[1],
                                                                 rotationCurve =
                                                                     EventSettings.mission6CameraMoveDataToEnemies
                                                                                  .blittableCurves[2],
                                                                 distanceCurve =
                                                                     EventSettings.mission6CameraMoveDataToEnemies
                                                                                  .blittableCurves[3],
                                                                 slopeCurve =
                                                                     EventSettings.mission6CameraMoveDataToEnemies
                                                                                  .blittableCurves[4],
                                                                 fowCurve = EventSettings.mission6CameraMoveDataToEnemies
                                                                                         .blittableCurves[5],
                                                                 position =
                                                                     EventSettings.mission6PositionForSpawnCamera,
                                                                 toPositionDuration =
                                                                     EventSettings.mission6CameraMoveDataToEnemies
                                                                                  .toStartPositionDuration
                                                             });
                        }

                        // The wave radius grows linearly once the offset has passed. Example:
                        // TimeToSpawn 10, offset 1, speed 50 and _timer 12 give (12 - 10 - 1) * 50
                        // = 50. Earlier in the window the value is negative.
                        _value = (_timer - EventSettings.mission6TimeToSpawn
                                       - EventSettings.mission6WaveEffectOffset)
                               * EventSettings.mission6WaveSpeed;
                        Mission6KillEnemies();
                    }
                    else if (_timer >= EventSettings.mission6ReturnToTempleTime && !_flag2)
                    {
                        ChangeCommandBuffer.AddComponent(ChangeCommandBuffer.CreateEntity(),
                                                         new CameraMoveCommandData()
                                                         {
                                                             toPositionCurve =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .blittableCurves[0],
                                                             heightCurve =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .blittableCurves[1],
                                                             rotationCurve =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .blittableCurves[2],
                                                             distanceCurve =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .blittableCurves[3],
                                                             slopeCurve =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .blittableCurves[4],
                                                             fowCurve =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .blittableCurves[5],
                                                             position =
                                                                 EventSettings.mission6CameraMoveData.startPosition
                                                               + _position,
                                                             toPositionDuration =
                                                                 EventSettings.mission6CameraMoveDataToTempleInEnd
                                                                              .toStartPositionDuration
                                                         });
                        _flag2 = true;
                    }

                    // Unscaled delta time ignores the game time scale, so the timeline keeps
                    // advancing even when game time is paused or slowed.
                    _timer += UnityEngine.Time.unscaledDeltaTime;
                }
            }
        }

        /// <summary>
        /// For every entity that has EnemyDie and lies within the current wave, it schedules the
        /// enemy death effect prefab to be instantiated, stamped with the elapsed time captured
        /// before scheduling.
        /// </summary>
        private void Mission6KillEnemies()
        {
            EntityCommandBuffer.ParallelWriter commandBuffer = ChangeCommandBuffer.AsParallelWriter();
            var entity = GameState.PrefabsMap[EventSettings.mission6EnemyEffect];
            var elapsedTime = GameState.CommonState.elapsedTime;
            var position = EventSettings.mission6PositionForWave;
            var range = _value;

            Entities.ForEach((Entity entity1,
                              int entityInQueryIndex,
                              in EnemyDie enemyDie,
                              in LocalToWorld worldToLocal) =>
                    {
                        // Squaring makes a negative _value count the same as a positive one: -50
                        // and 50 both give 2500.
                        var range2 = math.pow(range, 2);
                        // The padding is added to the squared radius, not to the radius itself.
                        // Range 50 gives 2500 + 10000 = 12500, so entities within about 111.8
                        // units pass, not within 150.
                        if (range2 + 100 * 100
                            < math.distancesq(worldToLocal.Position, position))
                        {
                            return;
                        }

                        // Instances are created through the parallel writer and appear only when
                        // the command buffer plays back.
                        var vfx = commandBuffer.Instantiate(entityInQueryIndex, entity);
                        commandBuffer.SetComponent(entityInQueryIndex, vfx,
                                                   new ShaderStartTime
                                                   {
                                                       Value = elapsedTime
                                                   });
                    })
                    .ScheduleParallel();
        }

        /// <summary>
        /// Instantiates the temple effect at the given index and places it at the given position.
        /// It stamps shader start times, offset by startTimeOffset, on the root and on every linked
        /// entity, and destroys the effect after 25.
        /// </summary>
        private void SpawnMission6Effect(int index, float3 position, float startTimeOffset = 0f)
        {
            Entity effect;
            effect = EntityManager.Instantiate(
                                               GameState.PrefabsMap[EventSettings.mission6TempleEffects[index]]);
            // Linked entities get their start time through the deferred command buffer, while the
            // root gets its components immediately through EntityManager.
            if (EntityManager.HasComponent<LinkedEntityGroup>(effect))
            {
                DynamicBuffer<LinkedEntityGroup> linkedEntities =
                    EntityManager.GetBuffer<LinkedEntityGroup>(effect);
                for (var i = 0; i < linkedEntities.Length; i++)
                {
                    Entity linkedEntity = linkedEntities[i].Value;
                    ChangeCommandBuffer.AddComponent(linkedEntity,
                                                     new ShaderStartTime(GameState.CommonState.elapsedTime
                                                                       + startTimeOffset));
                }
            }

            EntityManager.SetComponentData(effect,
                                           new Translation() { Value = position });
            EntityManager.AddComponentData(effect,
                                           new ShaderStartTime(GameState.CommonState.elapsedTime + startTimeOffset));
            EntityManager.AddComponentData(effect,
                                           new ShaderSecondStartTime(5.1f
                                                                   - EventSettings.mission6TempleTimings[index]));
            EntityManager.AddComponentData(effect,
                                           new DelayedDestroy() { timeLeft = 25f });
        }

        #endregion

        #region Mission6b

        /// <summary>
        /// While any live boss-event object exists, it pulls every Win target's trigger once and
        /// records index 0, on every such frame. When a WinLoseSingleton appears, the camera and a
        /// fog reveal go to the boss position and the system disables itself.
        /// </summary>
        private void Mission6bUpdate()
        {
            if (!Enabled)
            {
                return;
            }

            // The last alive InnerMissionEventObject gives the position. This stays zero if none
            // exists.
            var TSomporyBossAlive = false;
            var TSomporyBossPosition = float3.zero;

            Entities.WithAll<IsAlive, InnerMissionEventObject>()
                    .ForEach((ref Translation translation) =>
                     {
                         TSomporyBossAlive = true;
                         TSomporyBossPosition = translation.Value;
                     })
                    .Run();
            if (TSomporyBossAlive)
            {
                // Nothing here records that the pull already happened, so the pulls repeat on each
                // frame the boss is alive.
                var missionTargetPosition = GameState.missionTargets
                                                     .Where(t => t.data.type
                                                              == MissionTargetEventType.Win);

                if (missionTargetPosition != null)
                {
                    foreach (MissionTarget target in missionTargetPosition)
                    {
                        _eventTriggersSystem.PullTrigger(target.data.trigger, false);
                    }
                }

                TriggerToBuffer(0);
            }

            // This reacts to either outcome. With no live boss this frame, the camera and fog
            // reveal go to the zero position.
            if (HasSingleton<WinLoseSingleton>() && !HasSingleton<CameraFocusCommandData>())
            {
                CameraToPositionAlternative(TSomporyBossPosition);
                Entity effect;
                effect = EntityManager.Instantiate(GameState
                                                  .PrefabsMap[GameState.Settings.globalSettings.data
                                                                       .fogRevealPrefabs.bossInMission5FogReveal]);
                EntityManager.SetComponentData(effect, new Translation() { Value = TSomporyBossPosition.xz.ToF3() });
                Enabled = false;
            }
        }

        #endregion

        #region Mission6a

        /// <summary>
        /// Uses event indices as one-shot markers. Index 3 shows a message when waves become
        /// active, and index 1 pulls the silent-win triggers once a boss is alive. The detection
        /// singleton follows the boss every frame, and on a WinLoseSingleton the camera and fog
        /// reveal go to the boss and the system disables itself.
        /// </summary>
        private void Mission6aUpdate()
        {
            if (!Enabled)
            {
                return;
            }

            var mission6aTemporyBossIsAlive = false;
            var mission6aTemporyBossPosition = float3.zero;
            var mission6aTemporyWaveSpawned = false;
            if (!_triggerredValues.Contains(2))
            {
                Entities.WithAll<MissionEventDetectionSingleton>()
                        .ForEach((Entity entity) => { mission6aTemporyWaveSpawned = true; })
                        .Run();
            }

            Entities.WithAll<IsAlive, InnerMissionEventObject>()
                    .ForEach((ref Translation translation) =>
                     {
                         mission6aTemporyBossIsAlive = true;
                         mission6aTemporyBossPosition = translation.Value;
                     })
                    .Run();
            // With no live boss this frame, the detection singleton is moved to the origin.
            Entities.WithAll<MissionEventDetectionSingleton>()
                    .ForEach((ref Translation translation, ref Rotation rotation) =>
                     {
                         translation.Value = mission6aTemporyBossPosition;
                         rotation.Value = quaternion.identity;
                     })
                    .Run();
            // The message shows the first time any wave is active and is then locked out by index
            // 3.
            if (!_triggerredValues.Contains(3)
             && GameState.ActiveWavesId.Count > 0)
            {
                UIViewManager.ShowCharacterMessage(EventSettings.mission6aWaveMessage);
                TriggerToBuffer(3);
            }

            if (mission6aTemporyBossIsAlive && !_triggerredValues.Contains(1))
            {
                // Only WinSilently targets whose trigger is not a WaveDestroy are pulled, each
                // once, before index 1 blocks this block from running again.
                var missionTargetPosition = GameState.missionTargets
                                                     .Where(t => t.data.type == MissionTargetEventType.WinSilently
                                                              && t.data.trigger.type
                                                              != EventTriggerType.WaveDestroy);

                if (missionTargetPosition != null)
                {
                    foreach (MissionTarget target in missionTargetPosition)
                    {
                        _eventTriggersSystem.PullTrigger(target.data.trigger, false);
                    }
                }

                TriggerToBuffer(1);
            }

            if (HasSingleton<WinLoseSingleton>() && !HasSingleton<CameraFocusCommandData>())
            {
                CameraToPositionAlternative(mission6aTemporyBossPosition);
                Entity effect;
                effect = EntityManager.Instantiate(GameState
                                                  .PrefabsMap[GameState.Settings.globalSettings.data
                                                                       .fogRevealPrefabs.bossInMission5FogReveal]);
                EntityManager.SetComponentData(effect,
                                               new Translation() { Value = mission6aTemporyBossPosition.xz.ToF3() });
                Enabled = false;
            }
        }

        #endregion

        #region Mission7x

        /// <summary>
        /// Disables the system up front if the mission is completed or disabled, if any index is
        /// recorded, or if the profile's special values already hold
        /// ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID.
        /// </summary>
        private void Mission7xStart()
        {
            if (Profiles.CurrentProfileData.completedMissionIds.Contains(_missionId)
             || Profiles.CurrentProfileData.disabledMissionIds.Contains(_missionId)
             || _triggerredValues.Count > 0 || Profiles.CurrentProfileData.specialValues.Contains(ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID))
            {
                Enabled = false;
            }
        }

        /// <summary>
        /// Waits for an entity carrying both a bool event trigger and MarketSingleton. When one
        /// appears, it stores the special value in the profile, which makes later Start calls
        /// disable the system. It then records index 0, disables itself, completes every Win target
        /// and substitutes the alternative cutscene data.
        /// </summary>
        private void Mission7xUpdate()
        {
            if (!Enabled)
            {
                return;
            }

            var missionTargetCompleted = false;
            Entities.WithAll<Systems.InputSystems.Interactions.InteractionTriggers.EventTrigger<bool>, MarketSingleton>()
                    .ForEach((Entity entity) => { missionTargetCompleted = true; })
                    .Run();
            if (missionTargetCompleted)
            {
                Profiles.CurrentProfileData.specialValues.Add(ALTERNATIVE_BUILDING_SHOP_FIRST_BRANCH_MISSION_ID);
                TriggerToBuffer(0);
                Enabled = false;
                var missionTargetPosition = GameState.missionTargets
                                                     .Where(t => t.data.type
                                                              == MissionTargetEventType.Win);

                if (missionTargetPosition != null)
                {
                    foreach (MissionTarget target in missionTargetPosition)
                    {
                        // The loop bound is re-read on every pass. With count 5 and currentCount 2
                        // it pulls three times, as long as currentCount does not change during the
                        // pulls.
                        for (var i = 0; i < target.data.count - target.currentCount; i++)
                        {
                            _eventTriggersSystem.PullTrigger(target.data.trigger, false);
                        }
                    }
                }

                CutScene.DataSubstitute(EventSettings.mission7xAltewrnativeCutscene.startScene);
            }
        }

        #endregion

        #endregion
    }
}
