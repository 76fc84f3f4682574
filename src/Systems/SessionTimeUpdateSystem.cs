/*
 * Keeps the session clock and game speed in step each frame. OnStartRunning marks the
 * CurrentSessionTimeSingleton dirty and sets both of its speeds to Dirty. OnUpdate then advances
 * scaled and unscaled elapsed time, publishes both to shaders, and picks one time-scale task:
 * FirstSpeed for a dirty session, or otherwise the parameter of a TimeControlCommand entity.
 * ProcessTimeTask turns that task into a target speed, and SetTimeSpeed applies it to Unity's
 * global timeScale, notifying the game state only when the scale actually changes. The singleton
 * is read once, changed by ref, and written back at the end of OnUpdate.
 */
using Attributes;
using Components.Commands;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using static Systems.GameStateSystems.GameStateUpdateTasksUtility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    /// <summary>
    /// Runs during initialization and ahead of DayCycleSystem, so that system sees this frame's
    /// elapsed time and speed.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    [UpdateBefore(typeof(DayCycleSystem))]
    public class SessionTimeUpdateSystem : SystemBase
    {
        /// <summary>
        /// True only while this system itself paused the game because a window opened. ToggleWindow
        /// resumes only in that case, so a pause the player set before opening a window survives
        /// closing it.
        /// </summary>
        private bool _hasToggleWindow;

        /// <summary>
        /// Property IDs are resolved once per system instance, so the global shader writes each
        /// frame avoid string lookups.
        /// </summary>
        private readonly int _timeVar = Shader.PropertyToID("_TimeSinceSessionStarted");
        private readonly int _timeVarUnscaled = Shader.PropertyToID("_TimeSinceSessionStartedUnscaled");

        [ExcludeFromDocs]
        protected override void OnCreate()
        {
            // OnUpdate is skipped until all three singletons exist; the settings singleton is not
            // read here but still gates updates.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
        }

        protected override void OnStartRunning()
        {
            // Keeps the accumulated times but forces a fresh start: dirty makes the next OnUpdate
            // issue FirstSpeed, and Dirty as the current speed makes SetTimeSpeed see a change
            // instead of returning early.
            var sessionTime = GetSingleton<CurrentSessionTimeSingleton>();
            SetSingleton(new CurrentSessionTimeSingleton
            {
                dirty = true,
                elapsedTime = sessionTime.elapsedTime,
                elapsedTimeUnscaled = sessionTime.elapsedTimeUnscaled,
                previousFrameElapsedTime = sessionTime.previousFrameElapsedTime,
                timeSpeed = EnumsStorage.TimeSpeed.Dirty,
                lastTimeSpeed = EnumsStorage.TimeSpeed.Dirty
            });
        }

        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            var sessionTime = GetSingleton<CurrentSessionTimeSingleton>();
            // Holds the value from before this frame's increment, so readers can take the
            // difference to get this frame's scaled step.
            sessionTime.previousFrameElapsedTime = sessionTime.elapsedTime;
            // The world's DeltaTime follows Unity's timeScale, so this total stops while paused
            // and grows four times faster at ThirdSpeed; the unscaled total below keeps advancing
            // regardless.
            sessionTime.elapsedTime += Time.DeltaTime;
            sessionTime.elapsedTimeUnscaled += UnityEngine.Time.unscaledDeltaTime;

            Shader.SetGlobalFloat(_timeVar, sessionTime.elapsedTime);
            Shader.SetGlobalFloat(_timeVarUnscaled, sessionTime.elapsedTimeUnscaled);

            // A dirty session always resets to FirstSpeed and clears the flag. On that frame any
            // pending TimeControlCommand is left untouched and is read on a later frame.
            var scaleTaskType = sessionTime.dirty ? EnumsStorage.TimeScaleTaskType.FirstSpeed : EnumsStorage.TimeScaleTaskType.None;
            sessionTime.dirty = false;

            if (scaleTaskType == EnumsStorage.TimeScaleTaskType.None && HasSingleton<TimeControlCommand>())
            {
                // The command's CommandParameterData value is cast straight to a task type; values
                // outside the handled cases reach the default branch and throw.
                var timeCommand = GetSingletonEntity<TimeControlCommand>();
                scaleTaskType = (EnumsStorage.TimeScaleTaskType)GetComponent<CommandParameterData>(timeCommand).parameter;
                // Commands without CommandDataTag are one-shot and destroyed once read. A tagged
                // command entity is kept, so its task is read and applied again on every following
                // frame.
                if (!HasComponent<CommandDataTag>(timeCommand))
                {
                    EntityManager.DestroyEntity(timeCommand);
                }
            }

            ProcessTimeTask(ref sessionTime, scaleTaskType);
            // Writes back the advanced times together with any speed change made by ref above.
            SetSingleton(sessionTime);
        }

        private void ProcessTimeTask(ref CurrentSessionTimeSingleton sessionTime, EnumsStorage.TimeScaleTaskType scaleTaskType)
        {
            // None means no request this frame, so UI state is not consulted.
            if (scaleTaskType == EnumsStorage.TimeScaleTaskType.None)
                return;

            var uiState = GameState.UIState;

            switch (scaleTaskType)
            {
                case EnumsStorage.TimeScaleTaskType.ToggleWindow:
                    // Example: with the research window open and speed at SecondSpeed, the game
                    // pauses and the flag is set. After all four windows close, lastTimeSpeed
                    // (SecondSpeed) is restored. If the speed was already Pause when the window
                    // opened, nothing is remembered and closing leaves the game paused.
                    var hasToggleWindow = uiState.mainMenuOpened || uiState.researchWindowOpened || uiState.missionPanelOpened || uiState.sandboxWavePanelOpened;

                    if (hasToggleWindow && sessionTime.timeSpeed != EnumsStorage.TimeSpeed.Pause)
                    {
                        _hasToggleWindow = true;
                        SetTimeSpeed(ref sessionTime, EnumsStorage.TimeSpeed.Pause);
                    }
                    else if (!hasToggleWindow && _hasToggleWindow)
                    {
                        _hasToggleWindow = false;
                        SetTimeSpeed(ref sessionTime, sessionTime.lastTimeSpeed);
                    }

                    break;
                case EnumsStorage.TimeScaleTaskType.Pause:
                    SetTimeSpeed(ref sessionTime, EnumsStorage.TimeSpeed.Pause);
                    break;
                case EnumsStorage.TimeScaleTaskType.FirstSpeed:
                    SetTimeSpeed(ref sessionTime, EnumsStorage.TimeSpeed.FirstSpeed);
                    break;
                case EnumsStorage.TimeScaleTaskType.SecondSpeed:
                    SetTimeSpeed(ref sessionTime, EnumsStorage.TimeSpeed.SecondSpeed);
                    break;
                case EnumsStorage.TimeScaleTaskType.ThirdSpeed:
                    SetTimeSpeed(ref sessionTime, EnumsStorage.TimeSpeed.ThirdSpeed);
                    break;
                case EnumsStorage.TimeScaleTaskType.Increase:
                    // Steps the speed by its byte value and clamps the result to 0..3. From inside
                    // that range, stepping past either end yields the current speed again, and
                    // SetTimeSpeed returns without a change.
                    var timeSpeedIncrease = math.clamp((byte)sessionTime.timeSpeed + 1, 0, 3);
                    SetTimeSpeed(ref sessionTime, (EnumsStorage.TimeSpeed)(byte)timeSpeedIncrease);
                    break;
                case EnumsStorage.TimeScaleTaskType.Decrease:
                    var timeSpeedDecrease = math.clamp((byte)sessionTime.timeSpeed - 1, 0, 3);
                    SetTimeSpeed(ref sessionTime, (EnumsStorage.TimeSpeed)(byte)timeSpeedDecrease);
                    break;
                case EnumsStorage.TimeScaleTaskType.TogglePause:
                    // Unpausing returns to lastTimeSpeed, which SetTimeSpeed set to the speed in
                    // force just before the pause.
                    var toggleTimeSpeed = sessionTime.timeSpeed == EnumsStorage.TimeSpeed.Pause ? sessionTime.lastTimeSpeed : EnumsStorage.TimeSpeed.Pause;
                    SetTimeSpeed(ref sessionTime, toggleTimeSpeed);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        private void SetTimeSpeed(ref CurrentSessionTimeSingleton sessionTime, EnumsStorage.TimeSpeed speed)
        {
            // Requesting the current speed again does nothing. Without this check lastTimeSpeed
            // would be overwritten with the same value, losing the speed that TogglePause and
            // ToggleWindow restore.
            if (sessionTime.timeSpeed == speed)
                return;

            sessionTime.lastTimeSpeed = sessionTime.timeSpeed;
            sessionTime.timeSpeed = speed;

            // Speeds map to multipliers 1, 2 and 4; Pause, Dirty and any other value stop time
            // with a scale of 0.
            var realTimeScale = speed switch
            {
                EnumsStorage.TimeSpeed.FirstSpeed => 1f,
                EnumsStorage.TimeSpeed.SecondSpeed => 2f,
                EnumsStorage.TimeSpeed.ThirdSpeed => 4f,
                _ => 0f
            };

            // The global scale and the game-state notification change only when the scale differs
            // by more than 0.001. Switching between two speeds that share a scale, such as Dirty
            // and Pause, therefore updates the singleton alone.
            if (math.abs(realTimeScale - UnityEngine.Time.timeScale) > 0.001f)
            {
                UnityEngine.Time.timeScale = realTimeScale;
                UpdateGameState(EntityManager, GameStateUpdateTaskType.TimeScale);
            }
        }
    }
}
