/*
 * Drives the main camera rig in an ECS world: a root entity (MainCameraRoot) whose translation and
 * yaw/pitch rotation place the view, and the camera entity it references, whose local z of minus
 * the zoom distance sets how far back it sits. Each frame OnUpdate reads command singletons and
 * input in a fixed priority. A scripted curve-driven move preempts everything and a timed focus
 * preempts normal control; otherwise following, slots, squad focus, north rotation, input, instant
 * moves and town-hall focus adjust target values. MoveProcess and ZoomProcess then ease the root
 * toward _targetCameraPosition and the camera toward _zoom, and each write updates Translation and
 * LocalToWorld together and notifies the game state of a camera change.
 */
using System;
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.CameraCommands;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Skills;
using Systems.GameStateSystems;
using ScriptableObjectDefinitions;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using Utility.BlittableAnimationCurve;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;
using Utility.NativeContainers;
using static Systems.GameStateSystems.GameState;

namespace Systems
{
    /// <summary>
    /// Runs in the initialization group and updates only while a MainCameraRoot, the current
    /// settings singleton and the game-running singleton exist (see OnCreate); ManualCreate and
    /// ManualDestroy replay OnCreate and OnDestroy for IReloadableSystem.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class CameraControllerSystem : SystemBase, IReloadableSystem
    {
        /// <summary>
        /// Target distance of the camera from the root, kept within the mission zoom limits by
        /// ZoomCamera; the camera entity's local z converges to minus this value, so a zoom of 30
        /// aims for z = -30.
        /// </summary>
        private float _zoom;
        /// <summary>
        /// Fraction of the remaining move gap covered per second in MoveProcess, recomputed each
        /// frame from the current zoom and zero once the root has arrived.
        /// </summary>
        private float _moveAcceleration;
        /// <summary>
        /// Grows while the camera is short of _zoom and resets to zero once it is within 0.01, so
        /// zoom ramps up instead of moving at a constant speed.
        /// </summary>
        private float _zoomAcceleration;
        /// <summary>
        /// Goal position the root eases toward in MoveProcess; SetCameraPosition clamps it to the
        /// allowed area.
        /// </summary>
        private float3 _targetCameraPosition;
        /// <summary>
        /// Full width of the allowed area; SetCameraPosition clamps each coordinate of the target,
        /// height included, to plus or minus half of it.
        /// </summary>
        private float _cameraAllowedMovementAreaSize;
        /// <summary>
        /// Pitch in degrees, clamped to slopeLimit by SetRotationSlope except where initialization,
        /// the focus or the scripted move writes it directly.
        /// </summary>
        private float _slope;
        /// <summary>
        /// Yaw in degrees; SetRotationSlope keeps it inside (-360, 360) with the sign of its input,
        /// e.g. 370 becomes 10 and -370 becomes -10.
        /// </summary>
        private float _rotation;
        /// <summary>
        /// Set on the first OnStartRunning so Init runs once per running period; OnStopRunning and
        /// OnDestroy clear it.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True only in a frame whose input is a mouse drag; ZoomProcess skips its step in such
        /// frames so zoom does not animate while dragging.
        /// </summary>
        private bool _hasMove;
        /// <summary>
        /// Request to turn back to north that persists across frames until CameraNorthRotation
        /// completes it; any CameraUpdateData input cancels it.
        /// </summary>
        private bool _hasNorthRotation;
        /// <summary>
        /// Entity the target follows; cleared by a manual or instant move, slot load, squad or
        /// town-hall focus, a focus command, or when it loses Translation or Selected.
        /// </summary>
        private Entity _followEntity;
        private GameWorldSettings _settings;
        /// <summary>
        /// While true, OnUpdate runs FocusCameraProcess after command intake and returns, skipping
        /// follow, slots and input.
        /// </summary>
        private bool _hasFocusProcess;
        /// <summary>
        /// Set when a CameraMoveCommandData arrives; while true, OnUpdate hands each frame to
        /// CustomMoveCameraProcess after checking only for a newer move command.
        /// </summary>
        private bool _hasCustomMoveProcess;
        private CameraMoveCommandData _currentMoveCommandData;
        /// <summary>
        /// Splits the focus into an approach phase, which eases position, slope and zoom to the
        /// target, and an orbit phase that only rotates.
        /// </summary>
        private bool _focusProcessOnOrbite;
        private CameraFocusCommandData _currentFocusCommandData;
        /// <summary>
        /// Seconds of unscaled time since the current focus or scripted move started; shared by
        /// both processes and reset when either command arrives.
        /// </summary>
        private float _timer;
        /// <summary>
        /// Start-to-target offsets captured when a focus command arrives; the approach scales them
        /// by one minus the curve value.
        /// </summary>
        private float3 _focusProcessMoveVector;
        private float _focusProcessDeltaSlope;
        private float _focusProcessDeltaZoom;

        /// <summary>
        /// Accumulators for MoveToSquadCenter (sum of x, sum of z, member count), allocated in
        /// OnCreate, disposed in OnDestroy and zeroed before each use.
        /// </summary>
        private NativeFloatCounter _centerX;
        private NativeFloatCounter _centerY;
        private NativeCounter _squadCounter;

        /// <summary>
        /// Shader property id of the global indicator scale, set in Init and by ZoomProcess.
        /// </summary>
        private readonly int _indicatorsScaleFactor = Shader.PropertyToID("_IndicatorsScaleFactor");

        public float Zoom => _zoom;
        public float CameraRotation => _rotation;

        /// <summary>
        /// Zoom position as a 0-to-1 fraction between the zoom limits, written by ZoomProcess
        /// whenever it moves the camera; starts at 1 and Init does not set it.
        /// </summary>
        public static float IndicatorScaleFactor = 1f;

        /// <summary>
        /// Takes movement bounds, slope, rotation and start position from the mission's
        /// initial-data config when it overrides them, otherwise from global settings. The start
        /// position only becomes a target, so MoveProcess glides the root there, while rotation and
        /// zoom are applied at once. Called from OnStartRunning.
        /// </summary>
        private void Init()
        {
            var currentSettingsSingleton = GetSingleton<CurrentSettingsSingleton>();

            _settings = currentSettingsSingleton.globalSettings.data;
            var initialDataConfig = currentSettingsSingleton.missionDifficultyConfiguration.playerInitialDataConfig;

            _cameraAllowedMovementAreaSize = initialDataConfig.overrideCameraMovementBounds
                ? initialDataConfig.cameraAllowedMovementAreaSize
                : _settings.cameraAllowedMovementAreaSize;

            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);
            if (initialDataConfig.overrideGlobalCameraProperties)
            {
                _slope = initialDataConfig.initialSlope;
                _rotation = initialDataConfig.initialRotation;

                // Uses the special unit's position only when the config asks for it and this is
                // not a new game; otherwise the configured initial position.
                SetCameraPosition(
                    initialDataConfig.goToSpecialUnitOnLoad && !Settings.isNewGame
                        ? GetCameraPositionSpecialUnit()
                        : initialDataConfig.initialPosition.ToF3(), mainCameraRoot, translation);
            }
            else
            {
                _slope = _settings.initialSlope;
                _rotation = _settings.initialRotation;
                SetCameraPosition(_settings.initialPosition.ToF3(), mainCameraRoot, translation);
            }

            UpdateCameraRotation();
            // Zeroing _zoom first makes ZoomCamera(-InitialZoom) land exactly on the initial zoom:
            // 0 - (-20) = 20, then clamped to the limits and applied immediately.
            _zoom = 0f;
            ZoomCamera(-_settings.InitialZoom(initialDataConfig), true);

            SetCameraPostProcessingProfile(currentSettingsSingleton.missionDifficultyConfiguration.mapGenerator.data
                .common.postProcessing);

            // Scales indicators by where the initial zoom sits in the zoom range: limits (10, 50)
            // and initial zoom 20 give (20 - 10) / 40 = 0.25, lerped between scaleLimits.x and
            // scaleLimits.y.
            var zoomLimit = _settings.ZoomLimit(initialDataConfig);
            var indicatorScaleFactor = (math.abs(_settings.InitialZoom(initialDataConfig)) - zoomLimit.x) /
                                       (zoomLimit.y - zoomLimit.x);
            var currentScale = math.lerp(_settings.scaleLimits.x, _settings.scaleLimits.y, indicatorScaleFactor);
            Shader.SetGlobalFloat(_indicatorsScaleFactor, currentScale);
        }

        /// <summary>
        /// Assigns the map's post-processing profile to every entity with a Volume component, on
        /// the main thread; a null profile leaves the volumes as they are.
        /// </summary>
        [ExcludeFromDocs]
        private void SetCameraPostProcessingProfile(VolumeProfile postProcessing)
        {
            if (postProcessing != null)
                Entities
                    .WithoutBurst()
                    .ForEach((Volume volume) => { volume.sharedProfile = postProcessing; })
                    .Run();
        }

        /// <summary>
        /// Returns the position of the alive, non-enemy entity whose ObjectId matches the config's
        /// special unit id; if several match, the last one visited wins, and with no match it falls
        /// back to the global initial position.
        /// </summary>
        [ExcludeFromDocs]
        private float3 GetCameraPositionSpecialUnit()
        {
            var position = _settings.initialPosition.ToF3();
            Entities
                .WithoutBurst()
                .WithAll<ObjectId, Translation>()
                .WithNone<Enemy, Dead>()
                .ForEach((Entity e, in ObjectId id, in Translation translation) =>
                {
                    if (id.value == Settings.missionDifficultyConfiguration.playerInitialDataConfig.specialUnitIdForCameraFocus)
                        position = translation.Value;
                })
                .Run();
            return position;
        }

        /// <summary>
        /// Declares the update requirements and allocates the three persistent counters used by
        /// MoveToSquadCenter; ManualCreate calls this again on reload.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnCreate()
        {
            RequireForUpdate(GetEntityQuery(ComponentType.ReadWrite<MainCameraRoot>()));
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GameRunningSingleton>();
            _centerX = new NativeFloatCounter(Allocator.Persistent);
            _centerY = new NativeFloatCounter(Allocator.Persistent);
            _squadCounter = new NativeCounter(Allocator.Persistent);
        }

        /// <summary>
        /// Resets the motion state and disposes whichever squad counters exist.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnDestroy()
        {
            _ready = false;
            _zoom = 0f;
            _moveAcceleration = 0f;
            _zoomAcceleration = 0f;
            _targetCameraPosition = default;
            _slope = 0f;
            _rotation = 0f;
            _ready = false;
            _hasFocusProcess = false;
            _hasCustomMoveProcess = false;
            _focusProcessOnOrbite = false;
            _timer = 0f;

            if (_centerX.IsCreated)
                _centerX.Dispose();
            if (_centerY.IsCreated)
                _centerY.Dispose();
            if (_squadCounter.IsCreated)
                _squadCounter.Dispose();
        }

        /// <summary>
        /// Init runs only when _ready is false, i.e. on the first start after creation or after
        /// OnStopRunning.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            if (_ready)
                return;
            _ready = true;
            Init();
        }

        /// <summary>
        /// Clears _ready so the next start reinitializes, and removes the CameraSlot buffer from
        /// the camera root entity.
        /// </summary>
        override protected void OnStopRunning()
        {
            _ready = false;
            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            EntityManager.RemoveComponent<CameraSlot>(mainCameraRoot);
        }

        /// <summary>
        /// A new scripted move captures the current zoom, slope, rotation and root position as its
        /// start, consumes the command and returns, so the move itself runs from the next frame. A
        /// focus command is consumed and, like an active focus, ends the frame after
        /// FocusCameraProcess. Only without either do following, slots, squad focus, input and
        /// instant commands run, followed by MoveProcess and ZoomProcess.
        /// </summary>
        [ExcludeFromDocs]
        protected override void OnUpdate()
        {
            _hasMove = false;

            // Settings are re-read each frame so changes such as zoom speed or inverted scroll
            // take effect at once.
            _settings = GetSingleton<CurrentSettingsSingleton>().globalSettings.data;

            if (HasSingleton<CameraMoveCommandData>())
            {
                _hasCustomMoveProcess = true;

                _currentMoveCommandData = GetSingleton<CameraMoveCommandData>();
                _currentMoveCommandData.startDistance = _zoom;
                _currentMoveCommandData.startSlope = _slope;
                _currentMoveCommandData.startRotation = _rotation;
                _currentMoveCommandData.startPosition =
                    EntityManager.GetComponentData<Translation>(GetSingletonEntity<MainCameraRoot>()).Value;
                _timer = 0f;

                // Destroying the command entity makes HasSingleton false next frame, so the start
                // values are captured only once.
                EntityManager.DestroyEntity(GetSingletonEntity<CameraMoveCommandData>());
                return;
            }

            if (_hasCustomMoveProcess)
            {
                CustomMoveCameraProcess();
                return;
            }

            if (HasSingleton<CameraFocusCommandData>())
            {
                var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
                var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);

                _currentFocusCommandData = GetSingleton<CameraFocusCommandData>();

                // In undead mode after a loss, when a resurrector exists, the focus target is
                // replaced by the xz position of the dead resurrector (the last one visited if
                // several).
                if (IsUndead && HasSingleton<WinLoseSingleton>() &&
                    !GetSingleton<WinLoseSingleton>().isWin &&
                    HasSingleton<PlayerResurrector>())
                    Entities
                        .WithoutBurst()
                        .WithAll<PlayerResurrector, Translation, Dead>()
                        .ForEach((Entity e, in Translation translation) =>
                            _currentFocusCommandData.targetPosition = translation.Value.xz
                        )
                        .Run();

                _followEntity = Entity.Null;
                _hasFocusProcess = true;
                _timer = 0f;
                // The position offset runs from current to target, while the slope and zoom
                // offsets run from target to current; FocusCameraProcess applies each with its
                // matching sign.
                _focusProcessMoveVector = _currentFocusCommandData.TargetPositionF3 - translation.Value;
                _focusProcessDeltaSlope = _slope - _currentFocusCommandData.slope;
                _focusProcessDeltaZoom = _zoom - _currentFocusCommandData.zoom;
                _focusProcessOnOrbite = false;

                EntityManager.DestroyEntity(GetSingletonEntity<CameraFocusCommandData>());
            }

            if (_hasFocusProcess)
            {
                FocusCameraProcess();
                return;
            }

            // Follow runs before input, so a manual move in the same frame clears _followEntity
            // and its target replaces the followed position.
            FollowCameraProcess();

            // Stores the current target state in the CameraSlot buffer of the CameraSingleton
            // entity at the index given by the command's parameter; the command entity is left in
            // place.
            if (HasSingleton<CameraSaveSlotCommand>())
            {
                var parameterEntity = GetSingletonEntity<CameraSaveSlotCommand>();
                var parameter = GetComponent<CommandParameterData>(parameterEntity).parameter;
                var settingsEntity = GetSingletonEntity<CameraSingleton>();
                var cameraSlots = GetBuffer<CameraSlot>(settingsEntity);
                var slot = cameraSlots[parameter];

                slot.isInitialized = true;
                slot.zoom = _zoom;
                slot.slope = _slope;
                slot.rotation = _rotation;
                slot.targetCameraPosition = _targetCameraPosition;
                cameraSlots[parameter] = slot;
            }

            // Loads only a saved slot. After copying the values, RotateCamera with a zero delta
            // applies the slot rotation and resets _zoom to the camera's current distance, so
            // ZoomCamera(_zoom - slot.zoom) yields exactly slot.zoom: distance 35, slot 20 gives
            // 35 - 15 = 20, applied immediately. The position only becomes the target.
            if (HasSingleton<CameraLoadSlotCommand>())
            {
                var parameterEntity = GetSingletonEntity<CameraLoadSlotCommand>();
                var parameter = GetComponent<CommandParameterData>(parameterEntity).parameter;
                var settingsEntity = GetSingletonEntity<CameraSingleton>();
                var cameraSlots = GetBuffer<CameraSlot>(settingsEntity);
                var slot = cameraSlots[parameter];

                if (slot.isInitialized)
                {
                    _zoom = slot.zoom;
                    _slope = slot.slope;
                    _rotation = slot.rotation;
                    _targetCameraPosition = slot.targetCameraPosition;
                    _followEntity = Entity.Null;
                    RotateCamera(new float2(_rotation - slot.rotation, _slope - slot.slope));
                    ZoomCamera(_zoom - slot.zoom, true);
                }
            }

            if (HasSingleton<CameraSquadFocusCommand>())
                MoveToSquadCenter();

            if (HasSingleton<CameraNorthRotationCommand>())
                _hasNorthRotation = true;

            // Mouse drags move the root immediately and set _hasMove; other moves only advance the
            // target.
            if (HasSingleton<CameraUpdateData>())
            {
                _hasNorthRotation = false;

                var d = GetSingleton<CameraUpdateData>().data;
                if (math.any(d.move))
                {
                    _followEntity = Entity.Null;
                    _hasMove = d.isMouseMove;
                    if (d.isMouseMove)
                        DragMoveCamera(d.move);
                    else
                        MoveCamera(d.move);
                }

                if (math.any(d.rotate))
                    RotateCamera(d.rotate);

                // Scroll ignores magnitude: each nonzero reading changes the target zoom by
                // zoomSpeed, with positive readings bringing the camera closer (ZoomCamera
                // subtracts) unless inverseScroll flips the sign.
                if (math.abs(d.zoom) > float.Epsilon)
                    ZoomCamera(math.sign(d.zoom) * _settings.zoomSpeed *
                               (_settings.inverseScroll ? -1 : 1));
            }

            if (_hasNorthRotation)
                CameraNorthRotation();

            if (HasSingleton<CameraInstantMoveToPositionCommandData>())
                InstantMoveCamera(GetSingleton<CameraInstantMoveToPositionCommandData>());

            if (HasSingleton<CameraSetZoomCommandData>())
                InstantZoomCamera(GetSingleton<CameraSetZoomCommandData>());

            if (HasSingleton<CameraTownHallFocusCommand>())
                CameraTownHallFocus();

            // Easing runs last, so every target change made above in this frame is acted on in the
            // same frame.
            MoveProcess();
            ZoomProcess();
        }

        /// <summary>
        /// Turns yaw back toward 0 by at most northRotationSpeed * commandRotationSpeed degrees per
        /// call, a per-frame step not scaled by time. absRotation is the angle left to the nearest
        /// multiple of 360: 30 and -30 stay 30, while 270 becomes 180 - 90 = 90. sign is -_rotation
        /// when the magnitude is below 180 and _rotation otherwise (-30 for 30, 270 for 270) and is
        /// handed to Directed with the clamped step. Within one step, yaw snaps to 0.
        /// </summary>
        private void CameraNorthRotation()
        {
            var rotationSpeed = _settings.northRotationSpeed * _settings.commandRotationSpeed;
            var absRotation = math.abs(_rotation);
            var isPositive = absRotation < 180f;
            if (!isPositive)
                absRotation = 180f - absRotation % 180f;
            var hasRotationToApply = absRotation > float.Epsilon && !_hasFocusProcess;
            var completeNorthRotation = absRotation <= rotationSpeed;
            if (!hasRotationToApply || completeNorthRotation)
                _hasNorthRotation = false;
            if (!hasRotationToApply)
                return;
            if (completeNorthRotation)
            {
                SetRotationSlope(0, _slope);
            }
            else
            {
                var sign = isPositive ? -_rotation : _rotation;
                absRotation = math.clamp(absRotation, 0, rotationSpeed);
                SetRotationSlope(_rotation + absRotation.Directed(sign), _slope);
            }

            UpdateCameraRotation();
        }

        /// <summary>
        /// Restores the starting framing: global slope and rotation, or the config's when it
        /// overrides them, the initial zoom applied immediately, and an immediate jump to the
        /// special unit or the town hall position. Unlike Init, the special-unit choice does not
        /// check for a new game.
        /// </summary>
        private void CameraTownHallFocus()
        {
            _hasNorthRotation = false;
            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);
            _slope = _settings.initialSlope;
            _rotation = _settings.initialRotation;
            var distance = _settings.InitialZoom(Settings.missionDifficultyConfiguration.playerInitialDataConfig);

            var initialDataConfig = Settings.missionDifficultyConfiguration.playerInitialDataConfig;
            if (initialDataConfig.overrideGlobalCameraProperties)
            {
                _slope = initialDataConfig.initialSlope;
                _rotation = initialDataConfig.initialRotation;
            }

            _followEntity = Entity.Null;
            // _zoom is zeroed so ZoomCamera(-distance) sets it to exactly distance, as in Init.
            _zoom = 0f;
            UpdateCameraRotation();
            ZoomCamera(-distance, true);
            SetCameraPosition(
                Settings.missionDifficultyConfiguration.playerInitialDataConfig.goToSpecialUnitOnLoad
                    ? GetCameraPositionSpecialUnit()
                    : GameState.CommonState.townhallPosition, mainCameraRoot, translation, true);
        }

        /// <summary>
        /// Eases the root toward _targetCameraPosition by a fraction of the remaining gap per
        /// second, so it slows as it nears the goal. The fraction lerps from speedFrame.x at the
        /// nearest zoom to speedFrame.y at the farthest, using the camera's actual distance: limits
        /// (10, 50) and distance 30 give t = 0.5. With acceleration 5 and a 0.02 s frame the root
        /// covers 10% of the gap, and a step larger than the gap is capped at the gap.
        /// </summary>
        private void MoveProcess()
        {
            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);
            // Any axis more than 0.0001 away counts as still moving; otherwise acceleration drops
            // to zero and nothing is written.
            var condition = math.any(math.abs(_targetCameraPosition - translation.Value) > 0.0001f);
            if (condition)
            {
                var cameraEntity = GetSingleton<MainCameraRoot>().camera;
                var cameraTransform = EntityManager.GetComponentData<Translation>(cameraEntity);

                var zoomLimit =
                    _settings.ZoomLimit(Settings.missionDifficultyConfiguration.playerInitialDataConfig);
                var speedFrame = _settings.MoveCameraSpeed(
                    Settings.missionDifficultyConfiguration.playerInitialDataConfig);

                var distanceForAccelerationCalculation = zoomLimit.y - zoomLimit.x;
                var currentDistance = -cameraTransform.Value.z - zoomLimit.x;
                var lerp = math.lerp(speedFrame.x, speedFrame.y, currentDistance / distanceForAccelerationCalculation);
                    
                _moveAcceleration = lerp;
            }
            else
                _moveAcceleration = 0;

            if (!condition)
                return;

            var cameraTargetPositionDelta = _targetCameraPosition - translation.Value;
            var nextTargetPositionDelta = cameraTargetPositionDelta * UnityEngine.Time.unscaledDeltaTime * _moveAcceleration;
            if (math.lengthsq(nextTargetPositionDelta) > math.lengthsq(cameraTargetPositionDelta))
                nextTargetPositionDelta = cameraTargetPositionDelta;

            // Rebuilds LocalToWorld from the new Translation and current Rotation so later reads
            // in this frame see the moved root.
            translation.Value += nextTargetPositionDelta;
            EntityManager.SetComponentData(mainCameraRoot, translation);
            EntityManager.SetComponentData(mainCameraRoot, new LocalToWorld
                {Value = float4x4.TRS(translation.Value, EntityManager.GetComponentData<Rotation>(mainCameraRoot).Value, new float3(1))});
            
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Camera);
        }

        /// <summary>
        /// Moves the camera entity's local z toward -_zoom. Acceleration rises by
        /// zoomCameraAcceleration per second, up to zoomSpeed, while the gap exceeds 0.01, and the
        /// step is gap * acceleration * dt, so motion ramps up and then slows near the end. E.g. z
        /// = -30 with _zoom 20: the gap is -10, z increases toward the root and is clamped at -20
        /// so it does not overshoot.
        /// </summary>
        private void ZoomProcess()
        {
            var cameraEntity = GetSingleton<MainCameraRoot>().camera;
            var cameraTransform = EntityManager.GetComponentData<Translation>(cameraEntity);

            if (math.abs(_zoom - -cameraTransform.Value.z) > 0.01f)
                _zoomAcceleration = math.clamp(_zoomAcceleration + UnityEngine.Time.unscaledDeltaTime * _settings.zoomCameraAcceleration, 0, _settings.zoomSpeed);
            else
                _zoomAcceleration = 0f;

            var zoomDelta = _zoom - -cameraTransform.Value.z;
            // Acceleration above keeps growing during drag frames, so zoom resumes at that higher
            // rate once the drag ends.
            if (!_hasMove && math.abs(zoomDelta) > 0.01f) // Изменяем зум, только если не меняется позиция
            {
                if (math.abs(zoomDelta) > 0f)
                {
                    // In each frame the zoom moves, a new entity with an audio task reports the
                    // camera's world height as ambient parameter 1.
                    var ambientParameterEntity = EntityManager.CreateEntity();
                    EntityManager.AddComponentData(ambientParameterEntity, new AmbientParameterChangeAudioTask
                    {
                        parameter = 1,
                        value = GetComponent<LocalToWorld>(GetSingleton<MainCameraRoot>().camera).Position.y
                    });
                }

                var delta = math.abs(zoomDelta) * _zoomAcceleration;
                var isReverse = zoomDelta < 0;
                cameraTransform.Value.z += isReverse ? UnityEngine.Time.unscaledDeltaTime * delta : -(UnityEngine.Time.unscaledDeltaTime * delta);

                if (isReverse && cameraTransform.Value.z > -_zoom)
                    cameraTransform.Value.z = -_zoom;
                else if (!isReverse && cameraTransform.Value.z < -_zoom)
                    cameraTransform.Value.z = -_zoom;

                EntityManager.SetComponentData(cameraEntity, cameraTransform);
                EntityManager.SetComponentData(cameraEntity, new LocalToWorld
                {
                    Value = float4x4.TRS(cameraTransform.Value,
                    EntityManager.GetComponentData<Rotation>(cameraEntity).Value, new float3(1))
                });
                
                // Recomputes the indicator scale from the new distance as Init does, and publishes
                // the raw 0-to-1 fraction through the static IndicatorScaleFactor.
                var zoomLimit =
                    _settings.ZoomLimit(Settings.missionDifficultyConfiguration.playerInitialDataConfig);
                var towerShowHideDistance = (math.abs(cameraTransform.Value.z) - zoomLimit.x) /
                                            (zoomLimit.y - zoomLimit.x);
                var currentScale =
                    math.lerp(_settings.scaleLimits.x, _settings.scaleLimits.y, towerShowHideDistance);
                Shader.SetGlobalFloat(_indicatorsScaleFactor, currentScale);
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Camera);

                IndicatorScaleFactor = towerShowHideDistance;
            }
        }

        /// <summary>
        /// Normalizes the direction so diagonals are not faster, scales it by dt and the same
        /// zoom-dependent speed as MoveProcess, and adds it to the current target rather than the
        /// root, so held input keeps the target ahead of the easing root. Right comes from the
        /// root's LocalToWorld and stays horizontal; cross(up, Right) is (0,0,-1) for Right
        /// (1,0,0), so subtracting it moves forward for positive y whatever the slope.
        /// </summary>
        private void MoveCamera(float2 move)
        {
            move = math.normalizesafe(move);

            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);
            var localToWorld = EntityManager.GetComponentData<LocalToWorld>(mainCameraRoot);

            var mainCameraTranslation = EntityManager.GetComponentData<Translation>(GetSingleton<MainCameraRoot>().camera);
            var zoomLimit =
                _settings.ZoomLimit(Settings.missionDifficultyConfiguration.playerInitialDataConfig);
            var speedFrame =
                _settings.MoveCameraSpeed(Settings.missionDifficultyConfiguration.playerInitialDataConfig);
            
            var distanceForAccelerationCalculation = zoomLimit.y - zoomLimit.x;
            var currentDistance = -mainCameraTranslation.Value.z - zoomLimit.x;
            var lerp = math.lerp(speedFrame.x, speedFrame.y, currentDistance/ distanceForAccelerationCalculation);
            
            move *= UnityEngine.Time.unscaledDeltaTime * lerp;
            var targetPosition = _targetCameraPosition;
            targetPosition += move.x * localToWorld.Right;
            targetPosition -= move.y * math.cross(math.up(), localToWorld.Right);

            SetCameraPosition(targetPosition, mainCameraRoot, translation);
        }

        /// <summary>
        /// Moves the root immediately from its current position, scaled by a zoom-dependent
        /// multiplier: minMultiplier at the nearest zoom up to 1 at the initial zoom, then 1 up to
        /// maxMultiplier at the farthest. E.g. limits (10, 50), initial zoom 20, distance 35:
        /// forward span 10, backward span 30, and (25 - 10) / 30 = 0.5, halfway between 1 and
        /// maxMultiplier. The signs on both axes are the reverse of MoveCamera's.
        /// </summary>
        private void DragMoveCamera(float2 move)
        {
            move *= _settings.dragMovementSpeed;
            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var cameraEntity = GetSingleton<MainCameraRoot>().camera;
            var mainCameraTranslation = EntityManager.GetComponentData<Translation>(cameraEntity);
            var initialDataConfig =
                Settings.missionDifficultyConfiguration.playerInitialDataConfig;
            var limits = _settings.ZoomLimit(initialDataConfig);
            var initialZoom = _settings.InitialZoom(initialDataConfig);
            var minMultiplier = _settings.MinZoomDragMoveMultiplier(initialDataConfig);
            var maxMultiplier = _settings.MaxZoomDragMoveMultiplier(initialDataConfig);
            var forwardDistance = initialZoom - limits.x;
            var backwardDistance = limits.y - limits.x - forwardDistance;
            var distance = -mainCameraTranslation.Value.z - limits.x;

            var multiplier = distance <= forwardDistance
                ? math.lerp(minMultiplier, 1, distance / forwardDistance)
                : math.lerp(1, maxMultiplier, (distance - forwardDistance) / backwardDistance);

            var speedForward = move.y * multiplier;
            var speedRight = move.x * multiplier;

            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);
            var cameraTransform = EntityManager.GetComponentData<LocalToWorld>(mainCameraRoot);

            var tRight = cameraTransform.Right;

            SetCameraPosition(translation.Value - tRight * speedRight
                                                + math.cross(math.up(), tRight) * speedForward
                , mainCameraRoot, translation, true);
        }

        /// <summary>
        /// Jumps the root to the command's position, clamped to the area, stops following and
        /// consumes the command.
        /// </summary>
        private void InstantMoveCamera(CameraInstantMoveToPositionCommandData instantMoveToPositionCommandData)
        {
            _followEntity = Entity.Null;
            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);
            SetCameraPosition(instantMoveToPositionCommandData.position, mainCameraRoot, translation, true);
            EntityManager.DestroyEntity(GetSingletonEntity<CameraInstantMoveToPositionCommandData>());
        }

        /// <summary>
        /// ZoomCamera subtracts _zoom - z from _zoom, leaving z, then clamps it and applies it
        /// immediately; the command is consumed.
        /// </summary>
        private void InstantZoomCamera(CameraSetZoomCommandData zoomCommandData)
        {
            ZoomCamera(_zoom - zoomCommandData.zoom, true);
            EntityManager.DestroyEntity(GetSingletonEntity<CameraSetZoomCommandData>());
        }

        /// <summary>
        /// x is scaled by commandRotationSpeed into yaw and y by slopeSeed and subtracted from
        /// pitch. Outside a focus, _zoom is first set to the camera's actual distance, ending any
        /// zoom still being eased; during a focus _zoom is left alone so the orbit keeps its
        /// distance.
        /// </summary>
        private void RotateCamera(float2 rotationDelta, bool withLimits = true)
        {
            if (!_hasFocusProcess)
            {
                var cameraEntity = GetSingleton<MainCameraRoot>().camera;
                var cameraTransform = EntityManager.GetComponentData<Translation>(cameraEntity);
                _zoom = -cameraTransform.Value.z;
            }

            var targetSlope = rotationDelta.y * _settings.slopeSeed;
            var targetRotation = rotationDelta.x * _settings.commandRotationSpeed;

            SetRotationSlope(_rotation + targetRotation,
                _slope - targetSlope
            );
            UpdateCameraRotation();
        }

        /// <summary>
        /// Pitch is clamped only when withLimits is true; yaw is wrapped with %, which keeps the
        /// sign of the input.
        /// </summary>
        private void SetRotationSlope(float rotation, float slope, bool withLimits = true)
        {
            _slope = withLimits ? math.clamp(slope, _settings.slopeLimit.x, _settings.slopeLimit.y) : slope;
            _rotation = rotation % 360;
        }

        /// <summary>
        /// Builds the root rotation from pitch about X and yaw about Y with no roll in ZXY order,
        /// writes Rotation and a matching LocalToWorld, reports the camera height as an audio
        /// parameter and notifies the game state. Callers change _slope or _rotation first, then
        /// call this to make them visible.
        /// </summary>
        private void UpdateCameraRotation()
        {
            var rotation = new Rotation
            {
                Value = quaternion.Euler(math.radians(_slope),
                    math.radians(_rotation), 0, math.RotationOrder.ZXY)
            };

            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            EntityManager.SetComponentData(mainCameraRoot, rotation);
            EntityManager.SetComponentData(mainCameraRoot, new LocalToWorld
            {
                Value = float4x4.TRS(EntityManager.GetComponentData<Translation>(mainCameraRoot).Value,
                    rotation.Value, new float3(1))
            });

            var ambientParameterEntity = EntityManager.CreateEntity();
            EntityManager.AddComponentData(ambientParameterEntity, new AmbientParameterChangeAudioTask
            {
                parameter = 1,
                value = GetComponent<LocalToWorld>(GetSingleton<MainCameraRoot>().camera).Position.y
            });
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Camera);
        }

        /// <summary>
        /// Clamps each component of the requested position to half the area size (area 200 gives
        /// [-100, 100] on x, y and z) and stores it as the target. Without immediate the root is
        /// left for MoveProcess to ease; with it, the root's Translation and LocalToWorld are
        /// written at once. The Translation argument is used only in the immediate path.
        /// </summary>
        private void SetCameraPosition(float3 pos, Entity e, Translation cameraRootTransform, bool immediate = false)
        {
            var boundMovementSize = _cameraAllowedMovementAreaSize / 2;
            _targetCameraPosition = math.clamp(pos, -boundMovementSize, boundMovementSize);
            if (!immediate)
                return;
            cameraRootTransform.Value = _targetCameraPosition;
            EntityManager.SetComponentData(e, cameraRootTransform);
            EntityManager.SetComponentData(e,
                new LocalToWorld
                {
                    Value = float4x4.TRS(_targetCameraPosition,
                        EntityManager.GetComponentData<Rotation>(e).Value, new float3(1))
                });
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Camera);
        }

        /// <summary>
        /// Subtracts value from the target distance and clamps it to the mission's zoom limits, so
        /// positive values bring the camera closer: _zoom 30, value 5, limits (10, 50) gives 25.
        /// With immediate the camera entity's z is set to -_zoom at once instead of easing in
        /// ZoomProcess.
        /// </summary>
        private void ZoomCamera(float value, bool immediate = false)
        {
            var zoomLimit = _settings.ZoomLimit(Settings.missionDifficultyConfiguration.playerInitialDataConfig);
            _zoom -= value;
            _zoom = math.clamp(_zoom, zoomLimit.x, zoomLimit.y);
            if (!immediate)
                return;
            var cameraEntity = GetSingleton<MainCameraRoot>().camera;
            var cameraTransform = EntityManager.GetComponentData<Translation>(cameraEntity);
            var tTranslation = cameraTransform.Value;
            tTranslation.z = -_zoom;
            cameraTransform.Value = tTranslation;
            EntityManager.SetComponentData(cameraEntity, cameraTransform);
            EntityManager.SetComponentData(cameraEntity, new LocalToWorld
            {
                Value = float4x4.TRS(cameraTransform.Value,
                    EntityManager.GetComponentData<Rotation>(cameraEntity).Value, new float3(1))
            });
            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Camera);
        }

        /// <summary>
        /// Targets the average ground position of squad members whose marker shares a flag with the
        /// requested mark, skipping dead, destroyed, delayed-destroy and tower-mounted units;
        /// members at x 10 and 20 give x 15, and y is 0. The fields are copied to locals for the
        /// Burst lambda, which cannot use the system's fields. With no members, nothing changes.
        /// </summary>
        private void MoveToSquadCenter()
        {
            var parameterEntity = GetSingletonEntity<CameraSquadFocusCommand>();
            var squadConverter = FlagUtility<SquadMarkerType, SquadMarkerConverter>.Create();
            var squadMark = (SquadMarkerType)GetComponent<CommandParameterData>(parameterEntity).parameter;

            _centerX.Count = 0;
            _centerY.Count = 0;
            _squadCounter.Count = 0;

            var centerX = _centerX;
            var centerY = _centerY;
            var squadCounter = _squadCounter;

            Entities
                .WithName("camera_squad_center")
                .WithBurst()
                .WithAll<SquadMarker, Translation>()
                .WithNone<Dead, BuildingDestroyRequest, DelayedDestroy, UnitOnTower>()
                .ForEach((in Translation translation, in SquadMarker squadMarker) =>
                {
                    if (!squadConverter.HasAnyFlag(squadMarker.markerType, squadMark))
                        return;

                    squadCounter.Increment();
                    centerX.Increment(translation.Value.x);
                    centerY.Increment(translation.Value.z);
                })
                .Run();

            if (squadCounter.Count <= 0)
                return;

            _followEntity = Entity.Null;
            var averageCenter = new float3(_centerX.Count, 0, _centerY.Count) / _squadCounter.Count;
            var cameraEntity = GetSingletonEntity<MainCameraRoot>();
            var cameraTransform = EntityManager.GetComponentData<Translation>(cameraEntity);

            SetCameraPosition(averageCenter, cameraEntity, cameraTransform);
        }

        /// <summary>
        /// Runs OnDestroy's reset and counter disposal on demand for reloads.
        /// </summary>
        public void ManualDestroy()
        {
            OnDestroy();
        }

        /// <summary>
        /// Reallocates the counters and re-registers update requirements on demand after
        /// ManualDestroy.
        /// </summary>
        public void ManualCreate()
        {
            OnCreate();
        }

        /// <summary>
        /// During the approach, curveInterpolation = 1 - curve(t / toStartPositionTime) falls from
        /// 1 to 0 as the curve rises, moving position, slope and zoom from their captured start
        /// values to the target's. The frame that reaches toStartPositionTime still evaluates once
        /// before the orbit begins. A nonzero rotatingSpeed turns yaw by that many degrees per
        /// second every frame. The focus ends once a positive endTime has passed; with endTime zero
        /// or less it does not end here.
        /// </summary>
        private void FocusCameraProcess()
        {
            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);

            _timer += UnityEngine.Time.unscaledDeltaTime;

            if (!_focusProcessOnOrbite)
            {
                if (_timer >= _currentFocusCommandData.toStartPositionTime)
                    _focusProcessOnOrbite = true;
                var curveInterpolation = 1f - AnimationCurveEvaluator.Evaluate(_timer / _currentFocusCommandData.toStartPositionTime,
                    ref _currentFocusCommandData.moveCurveBlittable);
                translation.Value = _currentFocusCommandData.TargetPositionF3 - curveInterpolation * _focusProcessMoveVector;
                _slope = _currentFocusCommandData.slope + curveInterpolation * _focusProcessDeltaSlope;
                _zoom = _currentFocusCommandData.zoom + curveInterpolation * _focusProcessDeltaZoom;
                UpdateCameraRotation();
                // ZoomCamera(0, true) clamps the eased _zoom and writes it to the camera entity.
                ZoomCamera(0f, true);
                EntityManager.SetComponentData(mainCameraRoot, translation);
                EntityManager.SetComponentData(mainCameraRoot,
                    new LocalToWorld
                    {
                        Value = float4x4.TRS(translation.Value,
                            EntityManager.GetComponentData<Rotation>(mainCameraRoot).Value, new float3(1))
                    });
            }

            if (_currentFocusCommandData.rotatingSpeed != 0f)
                RotateCamera(new float2(UnityEngine.Time.unscaledDeltaTime * _currentFocusCommandData.rotatingSpeed, 0f), false);

            if (_currentFocusCommandData.endTime > 0f && _timer > _currentFocusCommandData.endTime)
                _hasFocusProcess = false;

            // Keeping the target equal to the root means MoveProcess does not pull the view back
            // once the focus ends.
            _targetCameraPosition = translation.Value;
        }

        /// <summary>
        /// While _timer &lt;= toPositionDuration and that duration is nonzero, position lerps from
        /// start to the command position by the position curve at t / duration. Slope, rotation and
        /// zoom lerp from their start values toward each curve's value at time 0, so the second
        /// phase starts without a jump. Afterwards height, slope, rotation and distance come
        /// straight from their curves at t - duration. The timer advances after writing, so the
        /// first frame samples t = 0.
        /// </summary>
        private void CustomMoveCameraProcess()
        {
            var positionInterpolation =
                AnimationCurveEvaluator.Evaluate(_timer / _currentMoveCommandData.toPositionDuration,
                    ref _currentMoveCommandData.toPositionCurve);
            var newPosition =
                math.lerp(_currentMoveCommandData.startPosition, _currentMoveCommandData.position,
                    positionInterpolation);

            if (_timer <= _currentMoveCommandData.toPositionDuration &&
                _currentMoveCommandData.toPositionDuration != 0)
            {
                _slope = math.lerp(_currentMoveCommandData.startSlope,
                    AnimationCurveEvaluator.Evaluate(0f,
                        ref _currentMoveCommandData.slopeCurve), positionInterpolation);
                _rotation = math.lerp(_currentMoveCommandData.startRotation,
                    AnimationCurveEvaluator.Evaluate(0f,
                        ref _currentMoveCommandData.rotationCurve), positionInterpolation);
                _zoom = math.lerp(_currentMoveCommandData.startDistance,
                    AnimationCurveEvaluator.Evaluate(0f,
                        ref _currentMoveCommandData.distanceCurve), positionInterpolation);
            }
            else
            {
                newPosition.y = AnimationCurveEvaluator.Evaluate(_timer - _currentMoveCommandData.toPositionDuration,
                    ref _currentMoveCommandData.heightCurve);
                _slope = AnimationCurveEvaluator.Evaluate(_timer - _currentMoveCommandData.toPositionDuration,
                    ref _currentMoveCommandData.slopeCurve);
                _rotation = AnimationCurveEvaluator.Evaluate(_timer - _currentMoveCommandData.toPositionDuration,
                    ref _currentMoveCommandData.rotationCurve);
                _zoom = AnimationCurveEvaluator.Evaluate(_timer - _currentMoveCommandData.toPositionDuration,
                    ref _currentMoveCommandData.distanceCurve);
            }

            // Field of view follows fowCurve over the whole move, set on Camera.main directly,
            // outside ECS, in each frame.
            Camera.main.fieldOfView = AnimationCurveEvaluator.Evaluate(_timer, ref _currentMoveCommandData.fowCurve);

            // Yaw is wrapped for the quaternion only; _rotation keeps the curve's unwrapped value.
            var rotation = new Rotation
            {
                Value = quaternion.Euler(math.radians(_slope),
                    math.radians(_rotation % 360), 0, math.RotationOrder.ZXY)
            };

            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            EntityManager.SetComponentData(mainCameraRoot, rotation);
            EntityManager.SetComponentData(mainCameraRoot, new Translation {Value = newPosition});
            EntityManager.SetComponentData(mainCameraRoot,
                new LocalToWorld {Value = float4x4.TRS(newPosition, rotation.Value, new float3(1))});

            var cameraEntity = GetSingleton<MainCameraRoot>().camera;
            var cameraTransform = EntityManager.GetComponentData<Translation>(cameraEntity);
            var cTranslation = cameraTransform.Value;
            // Distance is written without the zoom-limit clamp that ZoomCamera applies.
            cTranslation.z = -_zoom;
            cameraTransform.Value = cTranslation;
            EntityManager.SetComponentData(cameraEntity, cameraTransform);
            EntityManager.SetComponentData(cameraEntity, new LocalToWorld
            {
                Value = float4x4.TRS(cameraTransform.Value,
                    EntityManager.GetComponentData<Rotation>(cameraEntity).Value, new float3(1))
            });

            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Camera);
            _timer += UnityEngine.Time.unscaledDeltaTime;
        }

        /// <summary>
        /// Keeps the target on the followed entity while it still has Translation and Selected, and
        /// the root eases there through MoveProcess. A follow command with parameter 1 makes it a
        /// one-shot recentre: the target is set once and following stops.
        /// </summary>
        private void FollowCameraProcess()
        {
            ProcessFollowCommand(out var followState);

            if (_followEntity == Entity.Null)
                return;

            if (!HasComponent<Translation>(_followEntity) ||
                !HasComponent<Selected>(_followEntity))
            {
                _followEntity = Entity.Null;
                return;
            }

            var mainCameraRoot = GetSingletonEntity<MainCameraRoot>();
            var translation = EntityManager.GetComponentData<Translation>(mainCameraRoot);

            var cameraTargetPosition = GetComponent<Translation>(_followEntity).Value;
            SetCameraPosition(cameraTargetPosition, mainCameraRoot, translation);
            if (followState == 1)
                _followEntity = Entity.Null;
        }

        /// <summary>
        /// followState stays 2 when no follow command exists this frame, so an existing follow
        /// continues. A follow command first clears the follow, then picks the selected entity only
        /// if it has Translation and Unit and is not an Enemy, and followState becomes the
        /// command's parameter.
        /// </summary>
        private void ProcessFollowCommand(out int followState)
        {
            followState = 2;

            if (!HasSingleton<CameraFollowCommand>())
                return;

            _followEntity = Entity.Null;
            if (!HasSingleton<Selected>())
                return;

            var selectedEntity = GetSingletonEntity<Selected>();
            if (!HasComponent<Translation>(selectedEntity) ||
                !HasComponent<Unit>(selectedEntity))
                return;

            if (HasComponent<Enemy>(selectedEntity))
                return;

            _followEntity = selectedEntity;
            var parameterEntity = GetSingletonEntity<CameraFollowCommand>();
            followState = GetComponent<CommandParameterData>(parameterEntity).parameter;
        }
    }
}
