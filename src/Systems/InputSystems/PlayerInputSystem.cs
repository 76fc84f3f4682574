/*
 * Turns each frame's raw keyboard and mouse input into gameplay actions and a shared cursor state.
 * Once per binding version, Reinitialize rebuilds the native maps from the hotkey list, and then
 * every OnUpdate runs in a fixed order. UpdateRawData advances per-key press/release timers, and
 * InteractionJob turns those timers into tap, double-tap, hold, press, drag and border-drag events
 * and adds the matching callbacks to UIInputHandler.PlayerActionContainer. The system then
 * raycasts the cursor onto the ground plane and against units and buildings, and
 * UpdateWeakSelectionJob moves the Hovered marker to the entity under the cursor. The static
 * PlayerInputState holds the results, and state-update entities are created when parts of that
 * state change.
 */
#region

using ScriptableObjectDefinitions.Input;
using Systems.GameStateSystems;
using JetBrains.Annotations;
using System;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Systems.InputSystems.Interactions;
using Systems.InputSystems.PlayerActionGroups;
using Systems.InputSystems.Raw;
using Systems.ComponentSystemGroups;
using UI;
using UI.MissionInfo;
using UnityEngine.EventSystems;
using Unity.Entities;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.InterfacesStorage;
using Utility.NativeContainers;
using static Utility.RayCastExtensions;
using Component = UnityEngine.Component;

#endregion

namespace Systems.InputSystems
{
	/// <summary>
	/// 1. Система опрашивает контроллер и рассчитывает нажатые кнопки.
	/// 2. По типу действий (нажатие, возврат клавиши, удержание) обрабатывает и определяется действия основанные на нажатиях пользователя.
	/// 3. Генерирует сущности, которые дальше обрабатывают эти действия.
	/// </summary>
	[UpdateInGroup(typeof(GameplayInitializationSystemsGroup), OrderFirst = true)]
	[UsedImplicitly]
	public class PlayerInputSystem : SystemBase, IReloadableSystem
	{
		/// <summary>
		/// Exposes the protected OnCreate hook so IReloadableSystem callers can rebuild the native
		/// containers outside the normal world lifecycle.
		/// </summary>
		public void ManualCreate() { OnCreate(); }

		/// <summary>
		/// Counterpart of ManualCreate; the IsCreated guards in OnDestroy make it tolerate
		/// containers that were never allocated.
		/// </summary>
		public void ManualDestroy() { OnDestroy(); }

        /// <summary>
        /// Last PlayerInputManager.BindingVersion the maps were built from; when it differs,
        /// Reinitialize rebuilds every binding map in the next update.
        /// </summary>
        int _bindingVersion;
        /// <summary>
        /// Horizontal plane through the origin with an upward normal; cursor rays are intersected
        /// with it to get ground positions.
        /// </summary>
        Plane _groundPlane;

        /// <summary>
        /// Left/right Ctrl and Shift are tracked apart from _keyStates so modifier state stays
        /// current even if no hotkey binds these keys; InteractionJob treats either side as the
        /// modifier.
        /// </summary>
        RawKeyState _ctrlKeyState;
        RawKeyState _ctrlRightKeyState;
        RawKeyState _shiftKeyState;
        RawKeyState _shiftRightKeyState;

        /// <summary>
        /// Drag rectangle in screen pixels: xy is where the locked drag's button went down, zw is
        /// the current mouse position; default (all zero) when no border drag is active.
        /// </summary>
        NativeReference<float4> _screenRect;
        /// <summary>
        /// Entity that currently carries the Hovered marker, kept across frames so
        /// UpdateWeakSelectionJob can remove the marker when the cursor moves away.
        /// </summary>
        NativeReference<Entity> _hoveredEntity;
        /// <summary>
        /// Binding that owns the current border drag; a sourceType of Non means no drag is locked,
        /// and only the owner may report BorderDrag events.
        /// </summary>
        NativeReference<RawKeyBinding> _lockDragAction;

        //RawKeys state 
        NativeParallelHashMap<RawKeyBinding, InteractionType> _keyBindings;
        /// <summary>
        /// Per-binding timers and up/down state, one entry per key in _keyBindings, advanced every
        /// frame by UpdateRawData.
        /// </summary>
        NativeParallelHashMap<RawKeyBinding, RawKeyState> _keyStates;

        //Interaction linking
        NativeParallelMultiHashMap<InteractionId, PlayerActionCallback> _interactionMap;
        /// <summary>
        /// Modifier variants are split into three maps so PushInteraction can give Ctrl+Shift
        /// priority over Ctrl or Shift alone, and either modifier priority over the plain
        /// _interactionMap callbacks.
        /// </summary>
        NativeParallelMultiHashMap<InteractionId, InteractionLink> _interactionCtrlLinkMap;
        NativeParallelMultiHashMap<InteractionId, InteractionLink> _interactionShiftLinkMap;
        NativeParallelMultiHashMap<InteractionId, InteractionLink> _interactionCtrlShiftLinkMap;
        /// <summary>
        /// Mutable per-binding trigger memory (button-down position, first tap, between-tap window)
        /// carried between frames for tap, double-tap and drag detection.
        /// </summary>
        NativeParallelHashMap<RawKeyBinding, InteractionTriggers> _interactionTriggers;

        /// <summary>
        /// Archetypes for GameStateUpdateTaskType entities; an entity of one of these archetypes is
        /// created to signal that a part of the input state has changed.
        /// </summary>
        GameStateArchetypesStorage _stateArchetypes;
        /// <summary>
        /// Keyboard codes swallowed while a sandbox text field is being edited, so typing digits or
        /// moving the caret does not fire hotkeys.
        /// </summary>
        NativeParallelHashSet<int> _inputFieldsCodesMap;
        Camera _currentCamera; 

        /// <summary>
        /// Shared per-frame result read by other systems; InteractionJob.Run also reads its mouse
        /// fields, so those fields must be written before the job runs.
        /// </summary>
        public static PlayerInputState PlayerInputState;


        /// <summary>
        /// Allocates the persistent native containers and fills the input-field key set; the maps
        /// start with capacity 4 or 16 and grow as Reinitialize adds bindings.
        /// </summary>
        protected override void OnCreate()
		{
			base.OnCreate();
            // OnUpdate only runs while these singletons exist, which OnStartRunning and OnUpdate
            // rely on when they call GetSingleton without checks.
            RequireSingletonForUpdate<MainCameraRoot>();
            RequireSingletonForUpdate<GameCursorSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

            _screenRect = new NativeReference<float4>(Allocator.Persistent);
            _hoveredEntity = new NativeReference<Entity>(Allocator.Persistent);
            _lockDragAction = new NativeReference<RawKeyBinding>(Allocator.Persistent);

            // math.up() normal and zero point give the world plane y = 0, used for every ground
            // raycast below.
            _groundPlane = new Plane(math.up(), float3.zero);

            _keyBindings = new NativeParallelHashMap<RawKeyBinding, InteractionType>(4, Allocator.Persistent);
            _keyStates = new NativeParallelHashMap<RawKeyBinding, RawKeyState>(4, Allocator.Persistent);

            _interactionMap = new NativeParallelMultiHashMap<InteractionId, PlayerActionCallback>(4, Allocator.Persistent);
            _interactionCtrlLinkMap = new NativeParallelMultiHashMap<InteractionId, InteractionLink>(4, Allocator.Persistent);
            _interactionShiftLinkMap = new NativeParallelMultiHashMap<InteractionId, InteractionLink>(4, Allocator.Persistent);
            _interactionCtrlShiftLinkMap = new NativeParallelMultiHashMap<InteractionId, InteractionLink>(4, Allocator.Persistent);
            _interactionTriggers = new NativeParallelHashMap<RawKeyBinding, InteractionTriggers>(4, Allocator.Persistent);

            //UIInput
            _inputFieldsCodesMap = new NativeParallelHashSet<int>(16, Allocator.Persistent);

            // Digits, keypad digits, deletion and navigation keys; while sandboxSideEditing is
            // true, InteractionJob ignores keyboard bindings whose code is in this set.
            KeyCode[] block = 
            {
                KeyCode.Alpha0,
                KeyCode.Alpha1,
                KeyCode.Alpha2,
                KeyCode.Alpha3,
                KeyCode.Alpha4,
                KeyCode.Alpha5,
                KeyCode.Alpha6,
                KeyCode.Alpha7,
                KeyCode.Alpha8,
                KeyCode.Alpha9,

                KeyCode.Backspace,
                KeyCode.Delete,
                KeyCode.Keypad0,
                KeyCode.Keypad1,
                KeyCode.Keypad2,
                KeyCode.Keypad3,
                KeyCode.Keypad4,
                KeyCode.Keypad5,
                KeyCode.Keypad6,
                KeyCode.Keypad7,
                KeyCode.Keypad8,
                KeyCode.Keypad9,
                KeyCode.PageDown,
                KeyCode.PageUp,
                KeyCode.End,
                KeyCode.Home,
                KeyCode.UpArrow,
                KeyCode.DownArrow,
                KeyCode.LeftArrow,
                KeyCode.RightArrow
            };

            foreach (KeyCode t in block)
            {
                // Stored as int because InteractionJob compares them with RawKeyBinding.buttonId,
                // which is an int.
                _inputFieldsCodesMap.Add((int)t);
            }
		}

		/// <summary>
		/// Releases every persistent container; each Dispose is guarded by IsCreated, so containers
		/// that were never allocated or already disposed are skipped.
		/// </summary>
		protected override void OnDestroy()
		{
            base.OnDestroy();

            if (_keyBindings.IsCreated) { _keyBindings.Dispose(); }
            if (_keyStates.IsCreated) { _keyStates.Dispose(); }

            if (_interactionMap.IsCreated) { _interactionMap.Dispose(); }
            if (_interactionCtrlLinkMap.IsCreated) { _interactionCtrlLinkMap.Dispose(); }
            if (_interactionShiftLinkMap.IsCreated) { _interactionShiftLinkMap.Dispose(); }
            if (_interactionCtrlShiftLinkMap.IsCreated) { _interactionCtrlShiftLinkMap.Dispose(); }
            if (_interactionTriggers.IsCreated) { _interactionTriggers.Dispose(); }

            if (_screenRect.IsCreated) { _screenRect.Dispose(); }
            if (_hoveredEntity.IsCreated) { _hoveredEntity.Dispose(); }
            if (_lockDragAction.IsCreated) { _lockDragAction.Dispose(); }

            if (_inputFieldsCodesMap.IsCreated) { _inputFieldsCodesMap.Dispose(); }
        }

        /// <summary>
        /// Runs when the required singletons first appear: caches the main Camera component and the
        /// archetype storage, then forces a binding rebuild with isDefault true, which does not
        /// create a HotkeySettings entity.
        /// </summary>
        protected override void OnStartRunning()
        {
            var cameraEntity = GetSingleton<MainCameraRoot>().camera;
            _currentCamera = EntityManager.GetComponentObject<Camera>(cameraEntity);
            _stateArchetypes = GameStateUpdateTasksUtility.GetArchetypeStorage();
            Reinitialize(true);
        }

        protected override void OnUpdate()
        {
            // Waits for jobs scheduled earlier on this system's dependency, because the jobs below
            // run synchronously on the main thread and read and write the shared native
            // containers.
            Dependency.Complete();

            // Cheap when the binding version is unchanged: Reinitialize returns at once unless
            // hotkeys were rebound since the last frame.
            Reinitialize(false);

            // Key timers must be advanced before the interaction job reads them, and before
            // isCtrlPress/isShiftPress are computed from the modifier states.
            UpdateRawData();

            // Compared at the end of the method with the newly written fields to decide which
            // state-update entities to create.
            var oldState = PlayerInputState;

            var globalMap = GetSingleton<GlobalMapFriendlySingleton>().Container;

            // The pointer counts as over GUI only when the EventSystem reports a UI object and the
            // mission info panel does not claim the pointer.
            PlayerInputState.isOverGui = EventSystem.current.IsPointerOverGameObject() && !MissionInfoPanel.IsOver;
            PlayerInputState.isOverMinimap = Minimap.isOver;
            PlayerInputState.mousePosition = new float2(Input.mousePosition.x, Input.mousePosition.y);
            PlayerInputState.mouseDelta = new float2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
            PlayerInputState.wheelDelta = Input.mouseScrollDelta.y;
            // Only the steady Press state counts here, so the flag becomes true one frame after
            // the key goes Down.
            PlayerInputState.isCtrlPress = _ctrlKeyState.StateType == RawKeyStateType.Press || _ctrlRightKeyState.StateType == RawKeyStateType.Press;
            PlayerInputState.isShiftPress = _shiftKeyState.StateType == RawKeyStateType.Press || _shiftRightKeyState.StateType == RawKeyStateType.Press;
            PlayerInputState.isMiddleMousePress = Input.GetMouseButton(2);

            if (PlayerInputState.isOverGui)
            {
                // Indexing assumes mouse buttons 0 and 1 are in _keyStates, which is true only if
                // some hotkey binds them; a missing key makes the indexer throw.
                bool isLeftClick = _keyStates[RawKeyBinding.GetMouse(0)].StateType == RawKeyStateType.Down;
                bool isRightClick = _keyStates[RawKeyBinding.GetMouse(1)].StateType == RawKeyStateType.Down;
                PlayerInputState.hasOverGuiClick = isLeftClick || isRightClick;
            }
            else
            {
                PlayerInputState.hasOverGuiClick = false;
            }

            // Cleared before the job so that, if no border drag is active, the job's default value
            // reaches PlayerInputState.screenRect.
            _screenRect.Value = default;

            // Must run after the mouse fields above are written, since InteractionJob.Run reads
            // them from PlayerInputState.
            InteractionJob.Run(this);

            // Ray from the camera through the cursor; the hit distance on the y = 0 plane gives
            // the cursor's ground point below.
            var ray = _currentCamera.ScreenPointToRay(new float3(PlayerInputState.mousePosition, 0));
            _groundPlane.Raycast(ray, out var distance);

            PlayerInputState.screenRect = _screenRect.Value;

            // Over the minimap the ground point comes from the minimap's own mapping; otherwise it
            // is the xz of the plane hit, e.g. a hit at (12, 0, -5) gives (12, -5).
            PlayerInputState.groundPosition = PlayerInputState.isOverMinimap ? Minimap.mousePosition.xz : ((float3)ray.GetPoint(distance)).xz;

            PlayerInputState.isInsidePlayableWorld = globalMap.InsidePlayMapReal(PlayerInputState.groundPosition);

            // Short-circuit order matters: the fog map is indexed only when the point is inside
            // the playable map and the map is allocated and non-empty; a nonzero cell counts as
            // not in fog.
            PlayerInputState.notInFog = PlayerInputState.isInsidePlayableWorld &&
                                         FogOfWarCalculationSystem.FogMapStatic.IsCreated &&
                                         FogOfWarCalculationSystem.FogMapStatic.Length > 0 &&
                                         FogOfWarCalculationSystem.FogMapStatic[globalMap.GetPlayableMapRealCellIndex(PlayerInputState.groundPosition)] != 0;

            PlayerInputState.cursorCellFlags = globalMap.GetFullMapCellValueByPos(PlayerInputState.groundPosition);



            // While a border drag is locked, the screen point where the drag started
            // (screenRect.xy) is projected onto the ground to give the drag anchor and the unit
            // direction from anchor to cursor.
            if (_lockDragAction.Value.sourceType != RawSourceType.Non)
            {
                ray = _currentCamera.ScreenPointToRay(new float3(PlayerInputState.screenRect.xy, 0));
                _groundPlane.Raycast(ray, out distance);
                PlayerInputState.boundGroundPosition = ((float3)ray.GetPoint(distance)).xz;
                PlayerInputState.boundGroundDirection = math.normalize(PlayerInputState.groundPosition - PlayerInputState.boundGroundPosition);
            }
            else
            {
                // Zero anchor and direction mark that no border drag is active.
                PlayerInputState.boundGroundPosition = float2.zero;
                PlayerInputState.boundGroundDirection = float2.zero;
            }


            // Over GUI no world raycast is done; if an entity was under the cursor last frame it
            // is cleared, and the hover marker is removed by running the selection job with
            // Entity.Null.
            if (PlayerInputState.isOverGui)
            {
                if (PlayerInputState.rayObject != Entity.Null)
                {
                    PlayerInputState.rayObject = Entity.Null;

                    if (_hoveredEntity.Value != Entity.Null)
                    {
                        // Hover changes are structural (adding or removing Hovered), so they are
                        // recorded in a command buffer and played back here, after the job has
                        // finished.
                        var ecb = new EntityCommandBuffer(Allocator.TempJob);
                        UpdateWeakSelectionJob.Run(this, PlayerInputState.rayObject, ecb);
                        ecb.Playback(EntityManager);
                        ecb.Dispose();
                    }
                }
            }
            else
            {
                // Ray segment from the camera to the cursor's ground point; units are tested
                // first, and buildings only when no unit is hit, so a unit in front of a building
                // wins.
                float3 origin = _currentCamera.transform.position;
                float3 destination = PlayerInputState.groundPosition.ToF3();
                PlayerInputState.rayObject = UnitRayCastJob.Run(this, origin, destination);

                if (PlayerInputState.rayObject == Entity.Null)
                {
                    PlayerInputState.rayObject = BuildingRayCastJob.Run(this, origin, destination);
                }

                // Runs every frame even if rayObject did not change, so an entity that became
                // hidden by fog loses its hover marker.
                var ecb = new EntityCommandBuffer(Allocator.TempJob);
                UpdateWeakSelectionJob.Run(this, PlayerInputState.rayObject, ecb);
                ecb.Playback(EntityManager);
                ecb.Dispose();
            }

            // A Ray update task entity is queued whenever GUI hover, the hit entity or the ground
            // point changed since the start of this update.
            if (oldState.isOverGui != PlayerInputState.isOverGui || oldState.rayObject != PlayerInputState.rayObject || math.any(oldState.groundPosition != PlayerInputState.groundPosition))
            {
                EntityManager.CreateEntity(_stateArchetypes.GetArchetype(GameStateUpdateTaskType.Ray));
            }

            PlayerInputState.hasGroundChange = oldState.groundPosition.IsAnyDifferent(PlayerInputState.groundPosition);

            // A PlayerInputState update task is queued only on a change of the Shift flag; Ctrl
            // changes do not create one.
            if (oldState.isShiftPress != PlayerInputState.isShiftPress)
            {
                EntityManager.CreateEntity(_stateArchetypes.GetArchetype(GameStateUpdateTaskType.PlayerInputState));
            }
        }

        /// <summary>
        /// Rebuilds every binding map from PlayerInputManager when isDefault is true or the binding
        /// version changed; all key timers and trigger memory are reset, so a half-finished tap or
        /// drag is dropped.
        /// </summary>
        void Reinitialize(bool isDefault)
        {
            if (!isDefault && _bindingVersion == PlayerInputManager.Instance.BindingVersion)
            {
                return;
            }

            if (!isDefault)
            {
                // Signals other systems that hotkeys changed; skipped on the initial build from
                // OnStartRunning.
                EntityManager.CreateEntity(_stateArchetypes.GetArchetype(GameStateUpdateTaskType.HotkeySettings));
            }

            _bindingVersion = PlayerInputManager.Instance.BindingVersion;

            _ctrlKeyState = default;
            _ctrlRightKeyState = default;
            _shiftKeyState = default;
            _shiftRightKeyState = default;

            // Maps are cleared rather than reallocated, so their grown capacity is kept across
            // rebinds.
            _keyBindings.Clear();
            _keyStates.Clear();

            _interactionMap.Clear();
            _interactionCtrlLinkMap.Clear();
            _interactionShiftLinkMap.Clear();
            _interactionCtrlShiftLinkMap.Clear();
            _interactionTriggers.Clear();

            foreach (PlayerHotkey playerHotkey in PlayerInputManager.Instance.PlayerHotkeys)
            {
                // Each hotkey's key comes from RawBindings indexed by its HotkeyId; several
                // hotkeys may resolve to the same key, which InitializeBinding merges.
                RawKeyBinding binding = PlayerInputManager.Instance.RawBindings[playerHotkey.HotkeyId].binding;

                InitializeBinding(playerHotkey, binding);

                // A hotkey bound to LeftAlt is also registered on RightAlt and AltGr, so either
                // Alt key triggers it.
                if (binding.sourceType == RawSourceType.Keyboard && binding.buttonId == (int)KeyCode.LeftAlt)
                {
                    InitializeBinding(playerHotkey, RawKeyBinding.GetKeyboard(KeyCode.RightAlt));
                    InitializeBinding(playerHotkey, RawKeyBinding.GetKeyboard(KeyCode.AltGr));
                }
            }
        }

        /// <summary>
        /// Registers one hotkey on one key: merges its interaction kind into the key's
        /// InteractionType flags, seeds the key's timers and triggers the first time the key is
        /// seen, and files the callback under the modifier map chosen by modificationType.
        /// </summary>
        void InitializeBinding(PlayerHotkey playerHotkey, RawKeyBinding keyBinding)
        {
            InteractionType interactionType = InteractionType.Non;

            switch (playerHotkey.interactionEventType)
            {
                case InteractionEventType.Non:
                    // A hotkey with no interaction type is reported and not registered, so its key
                    // gets no entry unless another hotkey uses it.
                    Debug.LogError($"Empty interaction for action '{playerHotkey.playerAction}[{playerHotkey.actionParameter}]'.");
                    return;

                case InteractionEventType.Tap:
                    interactionType |= InteractionType.Tap;
                    break;

                case InteractionEventType.DoubleTap:
                    // DoubleTap also enables Tap, because a double tap is detected as a second tap
                    // following a recorded first tap.
                    interactionType |= InteractionType.Tap | InteractionType.DoubleTap;
                    break;

                case InteractionEventType.Press:
                    interactionType |= InteractionType.Press;
                    break;

                case InteractionEventType.Hold:
                    interactionType |= InteractionType.Hold;
                    break;

                case InteractionEventType.Drag:
                    interactionType |= InteractionType.Drag;
                    break;

                case InteractionEventType.BorderDrag:
                    interactionType |= InteractionType.DragBorder;
                    break;

                // BorderDragComplete needs the same DragBorder flag as BorderDrag; the two hotkeys
                // differ only in the InteractionId event type they are keyed by.
                case InteractionEventType.BorderDragComplete:
                    interactionType |= InteractionType.DragBorder;
                    break;

                case InteractionEventType.Scroll:
                    interactionType |= InteractionType.Scroll;
                    break;

                case InteractionEventType.MouseAxis:
                    interactionType |= InteractionType.MouseAxis;
                    break;
            }

            // Flags from all hotkeys on the same key are OR-ed; e.g. a Tap hotkey and a Hold
            // hotkey on one key give Tap | Hold, so the job checks both.
            if (_keyBindings.ContainsKey(keyBinding))
            {
                interactionType |= _keyBindings[keyBinding];
            }
            else
            {
                // Only a key seen for the first time gets default timers and triggers; a later
                // hotkey on the same key must not reset state shared with earlier ones.
                _keyStates[keyBinding] = default;
                _interactionTriggers[keyBinding] = default;
            }

            _keyBindings[keyBinding] = interactionType;

            // The lookup key pairs the physical key with the event type, so Tap and Hold hotkeys
            // on the same key end up under different ids.
            var interactionId = new InteractionId(keyBinding, playerHotkey.interactionEventType);

            switch (playerHotkey.modificationType)
            {
                case InteractionModificationType.Ctrl:
                    _interactionCtrlLinkMap.Add(interactionId, new InteractionLink(playerHotkey));
                    break;
                case InteractionModificationType.Shift:
                    _interactionShiftLinkMap.Add(interactionId, new InteractionLink(playerHotkey));
                    break;
                case InteractionModificationType.CtrlShift:
                    _interactionCtrlShiftLinkMap.Add(interactionId, new InteractionLink(playerHotkey));
                    break;
                default:
                    // Any modification type other than Ctrl, Shift or CtrlShift goes into the
                    // plain map, whose callbacks fire only when no modifier link fires.
                    _interactionMap.Add(interactionId, playerHotkey.GetCallback());
                    break;
            }
        }

        /// <summary>
        /// Advances the four modifier states and then every bound key's state by one frame, using
        /// unscaled delta time so pausing or slowing game time does not stretch tap or hold timing.
        /// </summary>
        void UpdateRawData()
        {
            // Unscaled frame time in seconds, added to the running press or release timer of each
            // key.
            float elapsed = UnityEngine.Time.unscaledDeltaTime;

            // Update competitive modifiers (Right\Left).
            _ctrlKeyState = GetKeyState(_ctrlKeyState, GetKey(RawKeyBinding.GetKeyboard(KeyCode.LeftControl)), elapsed);
            _ctrlRightKeyState = GetKeyState(_ctrlRightKeyState, GetKey(RawKeyBinding.GetKeyboard(KeyCode.RightControl)), elapsed);
            _shiftKeyState = GetKeyState(_shiftKeyState, GetKey(RawKeyBinding.GetKeyboard(KeyCode.LeftShift)), elapsed);
            _shiftRightKeyState = GetKeyState(_shiftRightKeyState, GetKey(RawKeyBinding.GetKeyboard(KeyCode.RightShift)), elapsed);

            // Update custom actions.
            var keys = _keyBindings.GetKeyArray(Allocator.Temp);

            // Keys are copied to a temporary array first because _keyStates is written inside the
            // loop.
            for (int i = 0, length = keys.Length; i < length; i++)
            {
                var key = keys[i];
                _keyStates[key] = GetKeyState(_keyStates[key], GetKey(key), elapsed);
            }
        }

        /// <summary>
        /// Reads the live button state for a binding; axis bindings have no button and always read
        /// as not pressed, and unknown source types throw.
        /// </summary>
        bool GetKey(RawKeyBinding rawKeyBinding)
        {
            switch (rawKeyBinding.sourceType)
            {
                case RawSourceType.Keyboard:
                    return Input.GetKey((KeyCode) rawKeyBinding.buttonId);

                case RawSourceType.Mouse:
                    return Input.GetMouseButton(rawKeyBinding.buttonId);

                case RawSourceType.Axis:
                    return false;

                default:
                    throw new InvalidOperationException($"Raw controller source type '{rawKeyBinding.sourceType}' is not supported.");
            }
        }

        /// <summary>
        /// Advances one key's state machine from the previous state and whether the key is held
        /// now: up→held gives Down, held→held Press, held→up Up, up→up Release.
        /// </summary>
        RawKeyState GetKeyState(RawKeyState state, bool keyState, float elapsed)
        {
            var pressTime = state.PressTime;
            var releaseTime = state.ReleaseTime;

            // Down and Press both mean the key was held last frame.
            bool prevState = state.StateType == RawKeyStateType.Down || state.StateType == RawKeyStateType.Press;

            RawKeyStateType type = keyState
                                       ? prevState
                                         ? RawKeyStateType.Press
                                         : RawKeyStateType.Down
                                       : prevState
                                         ? RawKeyStateType.Up
                                         : RawKeyStateType.Release;

            switch (type)
            {
                // Up resets only the release timer; pressTime keeps the length of the press just
                // ended, which the tap check reads on this Up frame.
                case RawKeyStateType.Up:
                    releaseTime = 0;
                    break;

                // Down resets only the press timer; releaseTime keeps how long the key was up
                // before this press, which the double-tap window check reads.
                case RawKeyStateType.Down:
                    pressTime = 0;
                    break;

                case RawKeyStateType.Press:
                    // Example: held for three frames of 0.016 s gives Down (pressTime 0), then
                    // Press 0.016, then Press 0.032.
                    pressTime += elapsed;
                    break;

                case RawKeyStateType.Release:
                    releaseTime += elapsed;
                    break;
            }

            return new RawKeyState(pressTime, releaseTime, type);
        }

		#region Jobs

        /// <summary>
        /// Runs once per frame on the main thread: turns every bound key's state into at most one
        /// event (axis bindings can push two), pushes matching callbacks into the shared action
        /// container, and maintains the border-drag lock and rectangle.
        /// </summary>
        [BurstCompile]
        struct InteractionJob : IJob
        {
            /// <summary>
            /// Thresholds (tap duration, hold duration, tap distance, double-tap window) already
            /// scaled for the current zoom and screen height.
            /// </summary>
            [ReadOnly] ScriptableObjectDefinitions.Input.InteractionProcessData _processData;
            [ReadOnly] float2 _mousePosition;
            [ReadOnly] float2 _mouseDelta;
            [ReadOnly] float _scrollDelta;
            [ReadOnly] bool _isOverGui;
            [ReadOnly] bool _isOverMinimap;
            /// <summary>
            /// True when the mouse lies within the screen in pixels; most branches reset trigger
            /// memory and emit nothing while it is false.
            /// </summary>
            [ReadOnly] bool _isInScreen;
            [ReadOnly] RawKeyState _ctrlKeyState;
            [ReadOnly] RawKeyState _ctrlRightKeyState;
            [ReadOnly] RawKeyState _shiftKeyState;
            [ReadOnly] RawKeyState _shiftRightKeyState;

            [ReadOnly] NativeParallelHashMap<RawKeyBinding, InteractionType> _keyBindings;
            [ReadOnly] NativeParallelHashMap<RawKeyBinding, RawKeyState> _keyStates;

            [ReadOnly] NativeParallelMultiHashMap<InteractionId, InteractionLink> _interactionCtrlLinkMap;
            [ReadOnly] NativeParallelMultiHashMap<InteractionId, InteractionLink> _interactionShiftLinkMap;
            [ReadOnly] NativeParallelMultiHashMap<InteractionId, InteractionLink> _interactionCtrlShiftLinkMap;
            [ReadOnly] NativeParallelMultiHashMap<InteractionId, PlayerActionCallback> _interactionMap;

            [ReadOnly] NativeParallelHashSet<int> _inputFieldCodes;
            [ReadOnly] bool _inputFieldIsActive;

            /// <summary>
            /// Written back per binding, because the map values are structs that Execute edits as
            /// local copies.
            /// </summary>
            NativeParallelHashMap<RawKeyBinding, InteractionTriggers> _interactionTriggers;
            PlayerActionContainer _activeActions;
            NativeReference<float4> _screenRect;
            NativeReference<RawKeyBinding> _lockDragAction;

            /// <summary>
            /// Gathers camera, settings and screen data on the main thread and runs the job
            /// synchronously, so results are ready when Run returns.
            /// </summary>
            public static void Run(PlayerInputSystem system)
            {
                float2 limitZoom = system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.ZoomLimit(
                    GameState.Settings.missionDifficultyConfiguration.playerInitialDataConfig);

                // Normalises the camera zoom to 0–1 within the configured limits; e.g. limits (10,
                // 50) and zoom 30 give (30 - 10) / 40 = 0.5, and a zoom above 50 is clamped to 1.
                var zoom = (math.clamp(system.World.GetExistingSystem<CameraControllerSystem>().Zoom, limitZoom.x, limitZoom.y) - limitZoom.x) / (limitZoom.y - limitZoom.x);
                var inputSettings = GameState.DefaultSettings.сommonConfiguration.playerInputSettings;
                var screenSize = new float2(Screen.width, Screen.height);
                float2 mousePosition = PlayerInputState.mousePosition;

                // Both coordinates must lie in [0, width] and [0, height]; a cursor outside the
                // game window fails this.
                var isInScreen = math.all(mousePosition >= 0) && math.all(mousePosition <= screenSize);

                new InteractionJob
                {
                    // Thresholds are adapted to zoom and to screen height relative to 1080 pixels,
                    // e.g. a 1440-pixel-high screen passes 1440 / 1080 ≈ 1.33.
                    _processData = inputSettings.interactionSettings.GetProcessData(zoom, Screen.height / 1080f),
                    _mousePosition = PlayerInputState.mousePosition,
                    _mouseDelta = PlayerInputState.mouseDelta,
                    _scrollDelta = PlayerInputState.wheelDelta,
                    _isOverGui = PlayerInputState.isOverGui,
                    _isOverMinimap = PlayerInputState.isOverMinimap,
                    _isInScreen = isInScreen,
                    _ctrlKeyState = system._ctrlKeyState,
                    _ctrlRightKeyState = system._ctrlRightKeyState,
                    _shiftKeyState = system._shiftKeyState,
                    _shiftRightKeyState = system._shiftRightKeyState,
                    _keyBindings = system._keyBindings,
                    _keyStates = system._keyStates,
                    _interactionCtrlLinkMap = system._interactionCtrlLinkMap,
                    _interactionShiftLinkMap = system._interactionShiftLinkMap,
                    _interactionCtrlShiftLinkMap = system._interactionCtrlShiftLinkMap,
                    _interactionMap = system._interactionMap,
                    _interactionTriggers = system._interactionTriggers,
                    _activeActions = UIInputHandler.PlayerActionContainer,
                    _screenRect = system._screenRect,
                    _lockDragAction = system._lockDragAction,

                    _inputFieldCodes = system._inputFieldsCodesMap,
                    _inputFieldIsActive = GameState.UIState.sandboxSideEditing
                }.Run();

            }

            /// <summary>
            /// Processes every binding, then sets or clears the drag lock and rectangle, and
            /// finally calls ApplyRefresh on all triggers as a separate pass after all bindings are
            /// handled.
            /// </summary>
            public void Execute()
            {
                bool anyDrag = false;

                // Check interactions.
                var kvp = _keyBindings.GetKeyValueArrays(Allocator.Temp);

                // Bindings are visited in hash-map order, so when two bindings start a border drag
                // in the same frame, the one visited first takes the lock.
                for (int i = 0, length = kvp.Length; i < length; i++)
                {
                    Execute(kvp.Keys[i], kvp.Values[i], ref anyDrag);
                }

                // With no binding reporting a border drag this frame, the lock is released and the
                // rectangle cleared, so the next drag can start on any button.
                if (!anyDrag)
                {
                    _lockDragAction.Value = default;
                    _screenRect.Value = default;
                }
                else
                {
                    // anyDrag being true means VerifyBorderDrug either locked a binding this frame
                    // or found one already locked, so the lock value is a bound key present in
                    // _interactionTriggers.
                    var interaction = _interactionTriggers[_lockDragAction.Value];
                    _screenRect.Value = new float4(interaction.downMouseTrigger.Data.Item1, _mousePosition);
                }

                // Refresh triggers.
                var values = _interactionTriggers.GetKeyValueArrays(Allocator.Temp);

                // The trigger values are struct copies, so each edited state is written back to
                // the map.
                for (int i = 0, length = values.Length; i < length; i++)
                {
                    var key = values.Keys[i];
                    var state = values.Values[i];
                    state.betweenTapTrigger.ApplyRefresh();
                    state.downMouseTrigger.ApplyRefresh();
                    state.firstTapTrigger.ApplyRefresh();

                    _interactionTriggers[key] = state;
                }
            }

            /// <summary>
            /// Handles one binding: reads its timers and trigger memory, picks an event by source
            /// type, stores the updated triggers and pushes the event's callbacks.
            /// </summary>
            void Execute(RawKeyBinding binding, InteractionType interactionType, ref bool anyDrag)
            {
                RawKeyState keyState = _keyStates[binding];

                InteractionTriggers interactionState = _interactionTriggers[binding];

                InteractionEventType eventType;

                switch (binding.sourceType)
                {
                    case RawSourceType.Keyboard:
                        // While a sandbox text field is being edited, keys in the input-field set
                        // clear their trigger memory and produce no event, so a tap begun before
                        // editing cannot finish during it.
                        if (_inputFieldIsActive && _inputFieldCodes.Contains(binding.buttonId))
                        {
                            interactionState.RefreshAllTriggers();
                            eventType = InteractionEventType.Non;
                            break;
                        }
                        eventType = KeyboardInteraction(keyState, interactionType, ref interactionState);
                        break;

                    case RawSourceType.Mouse:
                        eventType = MouseInteraction(keyState, interactionType, ref interactionState);
                        // Only mouse events can be border drags; this may downgrade the event to
                        // Non if another binding owns the drag.
                        VerifyBorderDrug(binding, ref eventType, ref interactionState, ref anyDrag);
                        break;

                    case RawSourceType.Axis:
                        // Axis bindings bypass the common push below: MouseAxis and Scroll are
                        // pushed here directly, possibly both in one frame, and eventType stays
                        // Non.
                        eventType = InteractionEventType.Non;

                        if (math.any(_mouseDelta))
                        {
                            PushInteraction(InteractionEventType.MouseAxis, binding);
                        }

                        // Scroll counts only when its magnitude exceeds float.Epsilon, so tiny
                        // scroll values are treated as no scroll.
                        if (math.abs(_scrollDelta) > float.Epsilon)
                        {
                            PushInteraction(InteractionEventType.Scroll, binding);
                        }

                        break;

                    default:
                        throw new InvalidOperationException($"Raw controller source type '{binding.sourceType}' is not supported.");
                }

                // Stored before pushing so the edited trigger memory is kept even when the event
                // fires no callback.
                _interactionTriggers[binding] = interactionState;
                PushInteraction(eventType, binding);
            }

            /// <summary>
            /// Lets only one binding report border-drag events at a time: the first to do so takes
            /// the lock, the owner keeps it, and any other binding's drag event becomes Non and its
            /// button-down memory is refreshed.
            /// </summary>
            void VerifyBorderDrug(RawKeyBinding binding, ref InteractionEventType eventType, ref InteractionTriggers interactionState, ref bool anyDrag)
            {
                if (eventType != InteractionEventType.BorderDrag && eventType != InteractionEventType.BorderDragComplete)
                {
                    return;
                }

                anyDrag = true;

                if (_lockDragAction.Value.sourceType == RawSourceType.Non)
                {
                    _lockDragAction.Value = binding;
                    return;
                }

                if (_lockDragAction.Value == binding)
                {
                    return;
                }

                eventType = InteractionEventType.Non;
                interactionState.downMouseTrigger.Refresh();
            }

            /// <summary>
            /// Looks up callbacks for the key and event in priority order: Ctrl+Shift links, then
            /// Ctrl and Shift links, then plain callbacks; a higher tier that fires suppresses the
            /// lower ones.
            /// </summary>
            void PushInteraction(InteractionEventType interactionEventType, RawKeyBinding binding)
            {
                if (interactionEventType == InteractionEventType.Non)
                {
                    return;
                }

                var interactionId = new InteractionId(binding, interactionEventType);

                if (PushModifiers(interactionId, _interactionCtrlShiftLinkMap))
                {
                    return;
                }

                // Both are evaluated before the check, so with Ctrl and Shift held, matching
                // Ctrl-only and Shift-only links can fire together.
                bool hasCtrlLink = PushModifiers(interactionId, _interactionCtrlLinkMap);
                bool hasShiftLink = PushModifiers(interactionId, _interactionShiftLinkMap);

                if (hasCtrlLink || hasShiftLink)
                {
                    return;
                }

                // A multi-map holds all plain callbacks for the id; each one is added, so several
                // hotkeys on the same key and event fire together.
                if (_interactionMap.TryGetFirstValue(interactionId, out PlayerActionCallback playerActionCallback, out var iterator))
                {
                    do
                    {
                        _activeActions.Add(playerActionCallback);
                    } while (_interactionMap.TryGetNextValue(out playerActionCallback, ref iterator));
                }
            }

            /// <summary>
            /// Adds the callback of every link under this id whose modifiers are satisfied and
            /// returns whether at least one was added.
            /// </summary>
            bool PushModifiers(InteractionId interactionId, NativeParallelMultiHashMap<InteractionId, InteractionLink> map)
            {
                bool hasAction = false;

                if (map.TryGetFirstValue(interactionId, out InteractionLink link, out var iterator))
                {
                    do
                    {
                        bool allow = false;

                        switch (link.ModificationType)
                        {
                            case InteractionModificationType.Ctrl:
                                allow = HasModify(_ctrlKeyState, _ctrlRightKeyState, link.CtrlDelay);
                                break;

                            case InteractionModificationType.Shift:
                                allow = HasModify(_shiftKeyState, _shiftRightKeyState, link.ShiftDelay);
                                break;

                            case InteractionModificationType.CtrlShift:
                                allow = HasModify(_ctrlKeyState, _ctrlRightKeyState, link.CtrlDelay) && HasModify(_shiftKeyState, _shiftRightKeyState, link.ShiftDelay);
                                break;
                        }

                        if (allow)
                        {
                            hasAction = true;
                            _activeActions.Add(link.Callback);
                        }
                    } while (map.TryGetNextValue(out link, ref iterator));
                }

                return hasAction;
            }

            /// <summary>
            /// A modifier counts when either its left or its right key satisfies it.
            /// </summary>
            bool HasModify(RawKeyState left, RawKeyState right, float delay)
            {
                return HasModify(left, delay) || HasModify(right, delay);
            }

            /// <summary>
            /// Keyboard event rules: a release within tapDuration after a recorded down is a Tap,
            /// or a DoubleTap if the between-tap window was armed; a held key gives Hold once
            /// holdMinDuration is passed, otherwise Press if enabled.
            /// </summary>
            InteractionEventType KeyboardInteraction(RawKeyState keyState, InteractionType interactionType, ref InteractionTriggers interactionState)
            {
                switch (keyState.StateType)
                {
                    case RawKeyStateType.Up:
                        // A tap needs the cursor on screen, a recorded down this press and a short
                        // press; e.g. if tapDuration were 0.2 s, a 0.15 s press passes and a 0.3 s
                        // press does not.
                        if (!_isInScreen || !interactionState.downMouseTrigger || !HasKeyTap(keyState.PressTime))
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        if (IsProcessed(interactionType, InteractionType.DoubleTap) && HasKeyDoubleTap(interactionState))
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.DoubleTap;
                        }

                        // Keyboard taps have no position, so the first tap is recorded at the zero
                        // point.
                        interactionState.firstTapTrigger.Trigger(float2.zero);
                        interactionState.downMouseTrigger.Refresh();
                        interactionState.betweenTapTrigger.Refresh();
                        return InteractionEventType.Tap;

                    case RawKeyStateType.Down:
                        if (!_isInScreen)
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        // On the second press, if a first tap is recorded and the key was up for
                        // less than doubleTapTapDuration, the between-tap trigger is armed, and
                        // the next short release becomes a DoubleTap.
                        if (interactionState.firstTapTrigger && HasDoubleReleaseTrigger(interactionType, keyState.ReleaseTime))
                        {
                            interactionState.betweenTapTrigger.Trigger();
                        }

                        // Records the down with a zero position and whether the pointer was over
                        // GUI at that moment.
                        interactionState.downMouseTrigger.Trigger((float2.zero, _isOverGui));
                        return InteractionEventType.Non;

                    case RawKeyStateType.Press:
                        if (!_isInScreen)
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        // Hold is checked before Press, so a key with both flags reports Hold once
                        // holdMinDuration is passed, and Press before that.
                        if (IsProcessed(interactionType, InteractionType.Hold) && HasHold(keyState.PressTime))
                        {
                            return InteractionEventType.Hold;
                        }

                        if (IsProcessed(interactionType, InteractionType.Press))
                        {
                            return InteractionEventType.Press;
                        }

                        return InteractionEventType.Non;

                    default:
                        return InteractionEventType.Non;
                }
            }

            /// <summary>
            /// Mouse event rules: the squared distance the pointer moved since button-down
            /// separates taps from border drags, and on a held button DragBorder takes precedence
            /// over Drag, which takes precedence over Press.
            /// </summary>
            InteractionEventType MouseInteraction(RawKeyState keyState, InteractionType interactionType, ref InteractionTriggers interactionState)
            {
                switch (keyState.StateType)
                {
                    case RawKeyStateType.Up:
                        if (!_isInScreen || !interactionState.downMouseTrigger)
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        // Squared distance in pixels between where the button went down and where
                        // it is released.
                        float lengthSq = math.lengthsq(interactionState.downMouseTrigger.Data.Item1 - _mousePosition);

                        // A border drag only completes if the button went down outside the GUI
                        // (Data.Item2 is the over-GUI flag stored at down time).
                        if (HasBorderDrag(interactionType, lengthSq) && !interactionState.downMouseTrigger.Data.Item2)
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.BorderDragComplete;
                        }

                        if (!HasMouseTap(interactionType, keyState.PressTime, lengthSq))
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        if (HasMouseDoubleTap(interactionType, interactionState))
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.DoubleTap;
                        }

                        interactionState.firstTapTrigger.Trigger(interactionState.downMouseTrigger.Data.Item1);
                        interactionState.downMouseTrigger.Refresh();
                        interactionState.betweenTapTrigger.Refresh();
                        return InteractionEventType.Tap;

                    case RawKeyStateType.Down:
                        // A press over GUI is ignored unless the GUI element is the minimap, so
                        // clicks on UI panels never start world taps or drags.
                        if (!_isInScreen || _isOverGui && !_isOverMinimap)
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        if (interactionState.firstTapTrigger && HasDoubleReleaseTrigger(interactionType, keyState.ReleaseTime))
                        {
                            interactionState.betweenTapTrigger.Trigger();
                        }

                        // Stores the down position and GUI flag; tap distance, drag anchor and
                        // screenRect.xy all come from this.
                        interactionState.downMouseTrigger.Trigger((_mousePosition, _isOverGui));

                        return InteractionEventType.Non;

                    case RawKeyStateType.Press:
                        if (!_isInScreen)
                        {
                            interactionState.RefreshAllTriggers();
                            return InteractionEventType.Non;
                        }

                        // Without a recorded down (e.g. the press started over GUI), a held button
                        // produces no event.
                        if (!interactionState.downMouseTrigger)
                        {
                            return InteractionEventType.Non;
                        }

                        // For border-drag bindings the button stays a Press until the pointer
                        // moves beyond maxTapDistance from the down point, then reports BorderDrag
                        // every frame.
                        if (IsProcessed(interactionType, InteractionType.DragBorder) && !interactionState.downMouseTrigger.Data.Item2)
                        {
                            float lengthSqNow = math.lengthsq(interactionState.downMouseTrigger.Data.Item1 - _mousePosition);

                            if (!HasBorderDrag(interactionType, lengthSqNow))
                            {
                                if (!IsProcessed(interactionType, InteractionType.Press))
                                {
                                    return InteractionEventType.Non;
                                }

                                return InteractionEventType.Press;
                            }

                            return InteractionEventType.BorderDrag;
                        }

                        // Drag fires only on frames with nonzero mouse delta; a held but still
                        // mouse falls back to Press if enabled.
                        if (!IsProcessed(interactionType, InteractionType.Drag) || !math.any(_mouseDelta))
                        {
                            if (!IsProcessed(interactionType, InteractionType.Press))
                            {
                                return InteractionEventType.Non;
                            }

                            return InteractionEventType.Press;
                        }



                        return InteractionEventType.Drag;

                    default:
                        return InteractionEventType.Non;
                }
            }

            /// <summary>
            /// Border drag needs the DragBorder flag and a squared movement above maxTapDistance,
            /// the same threshold that rules out a tap.
            /// </summary>
            bool HasBorderDrag(InteractionType interactionType, float lengthSq)
            {
                if (!IsProcessed(interactionType, InteractionType.DragBorder))
                {
                    return false;
                }

                return lengthSq > _processData.maxTapDistance;
            }

            /// <summary>
            /// A mouse tap needs the Tap flag, movement within maxTapDistance (squared) and a short
            /// enough press.
            /// </summary>
            bool HasMouseTap(InteractionType interactionType, double pressTime, float lengthSq)
            {
                if (!IsProcessed(interactionType, InteractionType.Tap))
                {
                    return false;
                }

                if (lengthSq > _processData.maxTapDistance)
                {
                    return false;
                }

                return HasKeyTap(pressTime);
            }

            /// <summary>
            /// Strictly greater than holdMinDuration, so a press exactly equal to it is not yet a
            /// hold.
            /// </summary>
            bool HasHold(double pressTime)
            {
                return pressTime > _processData.holdMinDuration;
            }

            bool HasKeyTap(double pressTime)
            {
                return pressTime <= _processData.tapDuration;
            }

            /// <summary>
            /// A mouse double tap also requires the second release to be within maxTapDistance
            /// (squared) of the first tap's position.
            /// </summary>
            bool HasMouseDoubleTap(InteractionType interactionType, in InteractionTriggers interactionState)
            {
                if (!IsProcessed(interactionType, InteractionType.DoubleTap))
                {
                    return false;
                }

                if (!HasKeyDoubleTap(interactionState))
                {
                    return false;
                }

                return math.lengthsq(interactionState.firstTapTrigger.Data - _mousePosition) < _processData.maxTapDistance;
            }

            /// <summary>
            /// Both triggers must be set: a first tap recorded and the between-tap window armed on
            /// the following down.
            /// </summary>
            bool HasKeyDoubleTap(in InteractionTriggers interactionState)
            {
                return interactionState.firstTapTrigger && interactionState.betweenTapTrigger;
            }

            /// <summary>
            /// True when the key was up for less than doubleTapTapDuration before pressing again,
            /// and only for bindings with DoubleTap enabled.
            /// </summary>
            bool HasDoubleReleaseTrigger(InteractionType interactionType, double releaseTime)
            {
                if (!IsProcessed(interactionType, InteractionType.DoubleTap))
                {
                    return false;
                }

                return releaseTime < _processData.doubleTapTapDuration;
            }

            /// <summary>
            /// A modifier counts while Down or Press, or while released for less than the link's
            /// delay; since Up resets releaseTime to 0, a modifier let go just before the action
            /// still counts when delay is above 0.
            /// </summary>
            bool HasModify(RawKeyState state, float delay)
            {
                switch (state.StateType)
                {
                    case RawKeyStateType.Down:
                    case RawKeyStateType.Press:
                        return true;
                    default:
                        return state.ReleaseTime < delay;
                }
            }

            /// <summary>
            /// True only when every flag in a is set in x.
            /// </summary>
            bool IsProcessed(InteractionType x, InteractionType a)
            {
                return (x & a) == a;
            }
        }

        /// <summary>
        /// Moves the hover marker: adds Hovered (and sets the weak selection state to 1) on the ray
        /// entity, and removes it from the previous one, all through a command buffer played back
        /// by the caller.
        /// </summary>
        [BurstCompile]
        struct UpdateWeakSelectionJob : IJob
        {
            [ReadOnly] Entity _rayEntity;
            [ReadOnly] ComponentDataFromEntity<Hovered> _hovered;
            [ReadOnly] ComponentDataFromEntity<Selectable> _selectable;
            [ReadOnly] ComponentDataFromEntity<HideUnitInFog> _hideUnitInFog;
            /// <summary>
            /// When the game is in its win/lose process, the current hover is removed and no new
            /// one is set.
            /// </summary>
            [ReadOnly] bool _cancelSelection;

            NativeReference<Entity> _hoveredEntity;
            EntityCommandBuffer _ecb;

            public static void Run(PlayerInputSystem systemOld, Entity rayObject, EntityCommandBuffer ecb)
            {
                new UpdateWeakSelectionJob
                {
                    _rayEntity = rayObject,
                    _hovered = systemOld.GetComponentDataFromEntity<Hovered>(true),
                    _selectable = systemOld.GetComponentDataFromEntity<Selectable>(true),
                    _hideUnitInFog = systemOld.GetComponentDataFromEntity<HideUnitInFog>(true),
                    _hoveredEntity = systemOld._hoveredEntity,
                    _cancelSelection = GameState.CommonState.inWinOrLoseProcess,
                    _ecb = ecb
                }.Run();
            }

            public void Execute()
            {
                bool hasRay = _rayEntity != Entity.Null;
                bool isHoveredExist = _hoveredEntity.Value != Entity.Null;

                // Clears the hover when the ray hits nothing or selection is cancelled; with no
                // current hover the Off call finds no Hovered component and does nothing.
                if ((!hasRay && isHoveredExist) || _cancelSelection)
                {
                    OffWeakSelection(_hoveredEntity.Value);
                    _hoveredEntity.Value = Entity.Null;
                    return;
                }

                // A new hover is stored only if OnWeakSelection accepts the entity, so a
                // fog-hidden entity under the cursor leaves _hoveredEntity empty.
                if (hasRay && !isHoveredExist)
                {
                    if (OnWeakSelection(_rayEntity))
                    {
                        _hoveredEntity.Value = _rayEntity;
                    }
                }
                else if (hasRay)
                {
                    // Cursor moved onto a different entity: the old marker is removed before the
                    // new one is tried.
                    if (_hoveredEntity.Value != _rayEntity)
                    {
                        OffWeakSelection(_hoveredEntity.Value);

                        if (OnWeakSelection(_rayEntity))
                        {
                            _hoveredEntity.Value = _rayEntity;
                        }
                    }
                    else if (_hideUnitInFog.HasComponent(_hoveredEntity.Value) && _hideUnitInFog[_hoveredEntity.Value].Value > 0)
                    {
                        OffWeakSelection(_hoveredEntity.Value);
                        _hoveredEntity.Value = Entity.Null;
                    }
                }
            }

            /// <summary>
            /// Returns false only for entities hidden in fog; an entity already carrying Hovered is
            /// accepted without queuing anything again.
            /// </summary>
            bool OnWeakSelection(Entity e)
            {
                if (_hideUnitInFog.HasComponent(e) && _hideUnitInFog[e].Value > 0)
                {
                    return false;
                }

                if (_hovered.HasComponent(e))
                {
                    return true;
                }

                _ecb.AddComponent<Hovered>(e);

                if (!_selectable.HasComponent(e))
                {
                    return true;
                }

                // The weak-selection state lives on a separate entity referenced by
                // Selectable.weakSelectable, so the state component is set there.
                _ecb.SetComponent(_selectable[e].weakSelectable, new SelectableState() { State = 1 });
                return true;
            }

            /// <summary>
            /// Reverses OnWeakSelection: removes Hovered and resets the weak-selection entity's
            /// state to default; entities without Hovered are left alone.
            /// </summary>
            void OffWeakSelection(Entity e)
            {
                if (!_hovered.HasComponent(e))
                {
                    return;
                }

                _ecb.RemoveComponent<Hovered>(e);

                if (!_selectable.HasComponent(e))
                {
                    return;
                }

                _ecb.SetComponent(_selectable[e].weakSelectable, new SelectableState());
            }
        }
        #endregion
	}
}
