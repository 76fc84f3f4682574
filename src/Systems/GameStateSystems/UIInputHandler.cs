/*
 * Turns the player's raw input actions into command entities once per simulation update. Each
 * update queues last update's command entities for destruction and then runs three jobs in a fixed
 * order on the main thread. The filter job rebuilds a per-action allowed flag from the game, UI
 * and selection state and removes refused entries from the shared action multi-map. The convert
 * job maps the surviving entries to system command codes with integer parameters, and the produce
 * job creates one entity per command from archetypes built by reflection when the system is
 * created. The action and command maps are emptied at the end of every update, while the
 * unit-queue and bound-select flags and the grid hold times carry over to later updates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems.InputHandle;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI;
using UI.HelpersStorage;
using UI.Research;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    /// <summary>
    /// Owns every native container it allocates in OnCreateSimulation and disposes each one in
    /// OnDestroy. It updates only while both the GameRunningSingleton and CurrentSettingsSingleton
    /// singletons exist.
    /// </summary>
    public class UIInputHandler : SystemBaseSimulation
    {
        /// <summary>
        /// Static, so the PlayerActionContainer property can reach one container without a system
        /// reference. Its PlayerActions multi-map is what the filter and convert jobs read and
        /// edit, and it is cleared at the end of every update.
        /// </summary>
        private static PlayerActionContainer _playerActionContainer;
        public static PlayerActionContainer PlayerActionContainer => _playerActionContainer;
        /// <summary>
        /// Matches the command entities the produce job creates, because every archetype built in
        /// FillCommandMap starts with CommandDataTag. This lets them be destroyed at the start of
        /// the next update.
        /// </summary>
        private EntityQuery _commandTagQuery;
        /// <summary>
        /// Keyed by SystemCommandType value. Each entry holds the archetype and parameter flags for
        /// a command whose enum member carries a CommandParameterAttribute with a tag type.
        /// Commands without an entry are skipped by the produce job.
        /// </summary>
        private NativeParallelHashMap<int, CommandAction> _commandMap;
        /// <summary>
        /// This update's output: command value to parameter. Duplicates are allowed, so one command
        /// can carry several parameters and the same pair can appear twice, which yields two
        /// entities.
        /// </summary>
        private NativeParallelMultiHashMap<int, int> _systemCommands;
        /// <summary>
        /// Maps a PlayerActionType value to the SystemCommandType it produces by default. It is
        /// read from CommandActionLinkAttribute and used by the convert job for actions without a
        /// dedicated case.
        /// </summary>
        private NativeParallelHashMap<int, int> _actionCommandMap;
        /// <summary>
        /// True while a shift-queued group of unit orders is open. The first shifted unit order
        /// sets it. It is cleared when shift is up at the start of the convert job, which also
        /// emits UnitSwitchAction 0, or when a fast move is sent into a tower.
        /// </summary>
        private NativeReference<bool> _hasUnitQueueCommand;
        /// <summary>
        /// Set while a mode such as construction, a spell, tower-out, a unit or cast action or a
        /// flag is active. While it is set, BoundPreSelect and BoundSelect are refused. It clears
        /// only in an update where neither of them arrives, and it is also reset whenever the
        /// system starts running.
        /// </summary>
        private NativeReference<bool> _hasBoundSelectTrigger;
        /// <summary>
        /// Per-action allowed flag, indexed by PlayerActionType int value. The filter job resets
        /// every entry to false each time it runs and then sets some back. The convert job reads it
        /// for SpellTargetMove and ConstructionMove.
        /// </summary>
        private NativeArray<bool> _actionStates;
        /// <summary>
        /// Actions the player asked for but that were refused: restricted HUD actions, a restricted
        /// market panel, a research that can't start, or a spell cast into fog or outside the
        /// world. It is cleared at the start of each update, so readers see only the latest
        /// update's refusals.
        /// </summary>
        private NativeList<PlayerActionCallback> _warningCallbacks;
        public NativeList<PlayerActionCallback> WarningCallbacks => _warningCallbacks;
        /// <summary>
        /// Camera input for this update. It is reset to default before the jobs run, written by
        /// ConvertCameraActions, and copied into CameraUpdateData by the produce job.
        /// </summary>
        private NativeReference<CameraData> _cameraMoveData;
        /// <summary>
        /// Camera actions that the convert job's main loop skips, because ConvertCameraActions
        /// folds them into a single CameraUpdate command.
        /// </summary>
        private NativeParallelHashSet<int> _cameraActions;
        /// <summary>
        /// The UI-related actions except ConstructionMenu. Each entry of one of these actions that
        /// arrives while a spell is active adds a CancelSpell command.
        /// </summary>
        private NativeParallelHashSet<int> _magicCancelActions;
        /// <summary>
        /// Actions handled apart from the plain allowed-flag removal. While one of the four
        /// blocking panels is open, every entry of these actions is removed. Otherwise
        /// FilterUiRelatedActions judges them one parameter at a time.
        /// </summary>
        private NativeParallelHashSet<int> _uiRelatedActions;
        /// <summary>
        /// Real time when each grid slot's hold action last fired. The GridHoldAction parameter is
        /// used as the index, so it has to be below 16.
        /// </summary>
        private NativeArray<float> _lastGridActionTimeMap;

        /// <summary>
        /// Allocates the persistent containers, builds the command archetypes and the fixed action
        /// sets, and limits updates to frames where the running and settings singletons exist.
        /// </summary>
        protected override void OnCreateSimulation()
        {
            _playerActionContainer = new PlayerActionContainer(Allocator.Persistent);
            _commandTagQuery = GetEntityQuery(typeof(CommandDataTag));
            _hasUnitQueueCommand = new NativeReference<bool>(Allocator.Persistent);
            _hasBoundSelectTrigger = new NativeReference<bool>(Allocator.Persistent);
            _warningCallbacks = new NativeList<PlayerActionCallback>(64, Allocator.Persistent);
            _cameraMoveData = new NativeReference<CameraData>(Allocator.Persistent);
            // Runs before the action sets are built. It creates _commandMap, _systemCommands and
            // _actionCommandMap, which OnDestroy disposes along with the rest.
            FillCommandMap();
            Array values = Enum.GetValues(typeof(PlayerActionType));
            // Sized by the number of PlayerActionType members but indexed by each member's int
            // value. Every action's value must therefore be below the member count for the jobs'
            // indexing to stay in range.
            _actionStates = new NativeArray<bool>(values.Length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            // Nine camera inputs that ConvertCameraActions reads with GetAxis or HasAction.
            // CameraNorth, CameraFollowUnit and the save, load and focus actions are not in the
            // set, so they still reach the convert job's switch.
            _cameraActions = new NativeParallelHashSet<int>(16, Allocator.Persistent)
            {
                (int)PlayerActionType.CameraStaticHorizontalMove,
                (int)PlayerActionType.CameraStaticVerticalMove,
                (int)PlayerActionType.CameraStaticZoom,
                (int)PlayerActionType.CameraStaticHorizontalRotate,
                (int)PlayerActionType.CameraStaticVerticalRotate,
                (int)PlayerActionType.CameraAlternativeStaticHorizontalRotate,
                (int)PlayerActionType.CameraZoom,
                (int)PlayerActionType.CameraMove,
                (int)PlayerActionType.CameraRotation
            };
            
            // Membership sends an action through FilterUiRelatedActions instead of the plain flag
            // check. There, a HUD button can pass because PlayerActionState reports it available
            // for that parameter, even when no filter in this update allowed the action.
            _uiRelatedActions = new NativeParallelHashSet<int>(31, Allocator.Persistent)
            {
                (int)PlayerActionType.UnitTowerOut,
                (int)PlayerActionType.UnitPointTowerOutDraw,
                (int)PlayerActionType.TowerOutSwitchState,
                (int)PlayerActionType.UnitPointTowerOut,
                (int)PlayerActionType.UnitPointTowerFastOut,
                (int)PlayerActionType.ExtraInfo,
                (int)PlayerActionType.ApplyMarketDeal,
                (int)PlayerActionType.UnitSwitchAction,
                (int)PlayerActionType.UnitCastSwitchAction,
                (int)PlayerActionType.UnitAbility,
                (int)PlayerActionType.ToggleMarketDealRepeatState,
                (int)PlayerActionType.ToggleUI,
                (int)PlayerActionType.SelectSquad,
                (int)PlayerActionType.AddSquad,
                (int)PlayerActionType.GroupSquad,
                (int)PlayerActionType.SelectFocusSquad,
                (int)PlayerActionType.RemoveSquad,
                (int)PlayerActionType.UnitStateAction,
                (int)PlayerActionType.MinimapClick,
                (int)PlayerActionType.AutoRepair,
                (int)PlayerActionType.DismissUnit,
                (int)PlayerActionType.ConstructionMenu,
                (int)PlayerActionType.ConstructionSelectBuilding,
                (int)PlayerActionType.DestroyBuilding,
                (int)PlayerActionType.ChangeSpellType,
                (int)PlayerActionType.CancelUndeadConversion,
                (int)PlayerActionType.CancelFlag,
                (int)PlayerActionType.DeselectOneWithId,
                (int)PlayerActionType.EncyclopediaClick,
                (int)PlayerActionType.BreadCrumbAction,
                (int)PlayerActionType.ResultScreenAction,
                (int)PlayerActionType.EmoticonPreviewAction,
                (int)PlayerActionType.UpgradeBuilding,
                (int)PlayerActionType.StartTrainUnit,
                // The selected buildings' grid functions, as the action state offers them.
                (int)PlayerActionType.UpBuildPriority,
                (int)PlayerActionType.GateToggleBuilding,
                (int)PlayerActionType.WorkerDistributionLimit,
                (int)PlayerActionType.SetResourceRestriction,
                (int)PlayerActionType.WorkersRadiusChange,
                (int)PlayerActionType.OpenResearchBuilding,
                (int)PlayerActionType.RepairBuilding,
                (int)PlayerActionType.AutoRepairBuilding,
                (int)PlayerActionType.CancelUpgradeBuilding,
                (int)PlayerActionType.TogglePauseBuild,
                (int)PlayerActionType.TogglePauseSelfProducer,
                (int)PlayerActionType.ToggleBurialAutoConvert,
                (int)PlayerActionType.UnitTrainerFlag,
                (int)PlayerActionType.CancelTrainUnit,
                (int)PlayerActionType.WorkTargetLinkFlag,
                (int)PlayerActionType.ResetLinkFlag,
                (int)PlayerActionType.OpenMarketBuilding,
                // The selected zombies' convert and to-base buttons, a spreader's curse and a lich's auto-convert.
                (int)PlayerActionType.SelectedUndeadToConvert,
                (int)PlayerActionType.SelectedUndeadToBase,
                (int)PlayerActionType.CurseGround,
                (int)PlayerActionType.TogglePlayerResurrectAutoConvert
            };
            
            // Built from the UI-related set, so clicking most HUD controls cancels an active
            // spell. Opening the construction menu is the one exception kept out of the set.
            _magicCancelActions = new NativeParallelHashSet<int>(_uiRelatedActions.Capacity, Allocator.Persistent);
            foreach (var value in _uiRelatedActions)
            {
                if ((PlayerActionType)value != PlayerActionType.ConstructionMenu)
                {
                    _magicCancelActions.Add(value);
                }
            }

            // Sixteen slots starting at zero, so a slot's first hold fires once real time since
            // startup exceeds its hold time.
            _lastGridActionTimeMap = new NativeArray<float>(16, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            // Without either singleton, OnUpdateSimulation is skipped. The convert job's Run reads
            // CurrentSettingsSingleton through GetSingleton, which needs it to exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
        }

        protected override void OnStartRunning()
        {
            // Clears the trigger at every start of running, so bound selection isn't blocked by a
            // mode that was active when the system last stopped.
            _hasBoundSelectTrigger.Value = false;
        }

        protected override void OnDestroy()
        {
            _playerActionContainer.Dispose();
            // The IsCreated checks skip containers that are not allocated.
            if (_commandMap.IsCreated) 
                _commandMap.Dispose();

            if (_systemCommands.IsCreated)
                _systemCommands.Dispose();
            if (_cameraMoveData.IsCreated) 
                _cameraMoveData.Dispose();
            if (_actionStates.IsCreated) 
                _actionStates.Dispose();
            if (_cameraActions.IsCreated) 
                _cameraActions.Dispose();
            if (_uiRelatedActions.IsCreated) 
                _uiRelatedActions.Dispose();
            if (_warningCallbacks.IsCreated) 
                _warningCallbacks.Dispose();
            if (_actionCommandMap.IsCreated)
                _actionCommandMap.Dispose();
            if (_magicCancelActions.IsCreated)
                _magicCancelActions.Dispose();
            if (_hasUnitQueueCommand.IsCreated)
                _hasUnitQueueCommand.Dispose();
            if (_hasBoundSelectTrigger.IsCreated)
                _hasBoundSelectTrigger.Dispose();
            if (_lastGridActionTimeMap.IsCreated)
                _lastGridActionTimeMap.Dispose();
        }

        /// <summary>
        /// The order is required. Old command entities are queued for destruction before new ones
        /// are created. The filter job has to prune actions before the convert job reads them. The
        /// produce job needs the convert job's commands and camera data. Clearing the two maps last
        /// leaves them empty for the next update's input.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            // Reset every update, so camera data from an earlier update can't reach a command when
            // ConvertCameraActions returns before writing.
            _cameraMoveData.Value = default;
            _warningCallbacks.Clear();
            // A temporary buffer per update, played back on the main thread after the jobs and
            // disposed right after.
            var ecb = new EntityCommandBuffer(Allocator.TempJob);
            // Recorded before any creation, so playback removes the previous update's command
            // entities and leaves the ones this update creates.
            ecb.DestroyEntitiesForEntityQuery(_commandTagQuery);
            var enemy = PlayerInputSystem.PlayerInputState.rayObject;
            // The ray object counts as an enemy only when it is not null and carries both
            // Translation and Enemy. The result gates fast move, fast attack and the choice
            // between attack and attack-move.
            var hasRayEnemy = enemy != Entity.Null && HasComponent<Translation>(enemy) && HasComponent<Components.Enemy>(enemy);
            // Edits the shared action multi-map in place. Until the research state map exists,
            // this job returns without running, and the actions reach the convert job as they came
            // in.
            PlayerActionFilterJob.Run(this, hasRayEnemy);
            PlayerActionConvertJob.Run(this, hasRayEnemy);
            // Only records entity creation into the buffer. Nothing is created until Playback on
            // the next line.
            SystemCommandProduceJob.Run(this, ecb);
            ecb.Playback(EntityManager);
            ecb.Dispose();
            // Input actions live for one update. Anything added to the container after this point
            // is handled by the next update.
            _playerActionContainer.Clear();
            _systemCommands.Clear();
        }

        /// <summary>
        /// Reflects over SystemCommandType once, at creation. For each member with a
        /// CommandParameterAttribute and a tag type, it builds an archetype from CommandDataTag,
        /// the tag and one component per parameter flag, and stores it with the flags. A
        /// CommandActionLinkAttribute on the member also records which player action maps to that
        /// command by default.
        /// </summary>
        private void FillCommandMap()
        {
            var list = new List<ComponentType>();
            var commandTypeObj = typeof(SystemCommandType);
            Array values = Enum.GetValues(commandTypeObj);
            _commandMap = new NativeParallelHashMap<int, CommandAction>(values.Length, Allocator.Persistent);
            // The capacity is 32 times the command count. The map is emptied every update, so this
            // is room for a single update's commands.
            _systemCommands = new NativeParallelMultiHashMap<int, int>(values.Length * 32, Allocator.Persistent);
            _actionCommandMap = new NativeParallelHashMap<int, int>(values.Length, Allocator.Persistent);
            // The attributes sit on the enum members, so each value is turned back into its
            // declared member through its name before they can be read.
            foreach (SystemCommandType value in values)
            {
                var member = commandTypeObj.GetMember(value.ToString())[0];
                var commandParameterAttribute = member.GetCustomAttribute<CommandParameterAttribute>();
                // Members without the attribute or without a tag type get no archetype. Any
                // command queued under them is skipped by the produce job.
                if (commandParameterAttribute?.CommandTagType == null)
                {
                    continue;
                }
                list.Clear();
                list.Add(ComponentType.ReadOnly<CommandDataTag>());
                list.Add(ComponentType.ReadOnly(commandParameterAttribute.CommandTagType));
                var parameterType = commandParameterAttribute.ParameterType;
                // HasFlag requires every bit of the tested flag. A command declaring both
                // ActionParameter and RayEntityParameter therefore gets both CommandParameterData
                // and CommandTargetData.
                if (HasFlag(parameterType, CommandParameterType.ActionParameter))
                {
                    list.Add(ComponentType.ReadOnly<CommandParameterData>());
                }

                if (HasFlag(parameterType, CommandParameterType.RayEntityParameter))
                {
                    list.Add(ComponentType.ReadOnly<CommandTargetData>());
                }

                if (HasFlag(parameterType, CommandParameterType.ScreenRect))
                {
                    list.Add(ComponentType.ReadOnly<ScreenRectCommandData>());
                }
                
                // Both ground flags share CommandGroundPositionData. The produce job fills it from
                // groundPosition or from boundGroundPosition, and with both flags set the bound
                // position is written last.
                if (HasFlag(parameterType, CommandParameterType.GroundPosition) || HasFlag(parameterType, CommandParameterType.BoundGroundPosition))
                {
                    list.Add(ComponentType.ReadOnly<CommandGroundPositionData>());
                }
                
                if (HasFlag(parameterType, CommandParameterType.BoundGroundDirection))
                {
                    list.Add(ComponentType.ReadOnly<CommandGroundDirectionData>());
                }
                
                // UpdateView only adds a tag. The produce job sets no data for it.
                if (HasFlag(parameterType, CommandParameterType.UpdateView))
                {
                    list.Add(ComponentType.ReadOnly<CommandViewUpdateTag>());
                }

                // Each archetype is created once here and reused for every entity of that command
                // type.
                var archetype = EntityManager.CreateArchetype(list.ToArray());
                var commandAction = new CommandAction(archetype, parameterType);
                _commandMap.Add((int)value, commandAction);
                var actionLink = member.GetCustomAttribute<CommandActionLinkAttribute>();
                // A link to value 0 counts as no link, so the PlayerActionType whose int value is
                // 0 can't be mapped through this attribute.
                if (actionLink == null || actionLink.LinkAction == 0)
                    continue;
                // The indexer overwrites. If two commands link the same action, the later enum
                // member wins.
                _actionCommandMap[(int)actionLink.LinkAction] = (int)value;
            }
        }

        /// <summary>
        /// True when every bit of a is also set in x. For example, x = 0b0110 with a = 0b0100 gives
        /// 0b0100 == a, which is true, while a = 0b1100 gives 0b0100, which is false. With a = 0
        /// the result is always true.
        /// </summary>
        private static bool HasFlag(CommandParameterType x, CommandParameterType a)
        {
            return (x & a) == a;
        }

        /// <summary>
        /// Decides which incoming actions survive this update. Execute resets the allowed flags and
        /// sets them through the Filter methods from the copied game state. It then removes every
        /// present action whose flag stayed false, except the UI-related ones, which
        /// FilterUiRelatedActions judges per parameter. Because removal happens at the end,
        /// HasAction inside the filters sees the incoming actions plus whatever ConvertGridActions
        /// added.
        /// </summary>
        [BurstCompile]
        private struct PlayerActionFilterJob : IJob
        {
            /// <summary>
            /// Runs the job on the main thread with Run. State structs are copied by value, but the
            /// native containers are handles, so writes to the action map, flags, trigger, grid
            /// times and callbacks land in the system's own containers.
            /// </summary>
            public static void Run(UIInputHandler system, bool hasRayEnemy)
            {
                // Without the research map, FilterResearchActions can't look up research ids, so
                // no filtering runs this update.
                if (!GameState.ResearchesState.ResearchStateMap.IsCreated)
                {
                    return;
                }
                new PlayerActionFilterJob
                {
                    _hasRayEnemy = hasRayEnemy,
                    _towerOutIndex = GameState.CommonState.towerOutIndex,
                    _hasConstruction = GameState.CommonState.inConstruction,
                    _hasSpell = GameState.CommonState.HasActiveSpell,
                    _activeSpellType = GameState.CommonState.activeSpellType,
                    _selectionCommonState = GameState.SelectionCommonState,
                    _uiState = GameState.UIState,
                    _rayState = GameState.RayState.Value,
                    _unitAction = GameState.UIState.unitActionType,
                    _unitCastAction = GameState.UIState.unitCastActionType,
                    _actionState = GameState.PlayerActionState,
                    _selectedUnitsState = GameState.SelectedUnitsState,
                    _uiRelatedActions = system._uiRelatedActions,
                    _playerActions = _playerActionContainer.PlayerActions,
                    _hasBoundSelectTrigger = system._hasBoundSelectTrigger,
                    _actionStates = system._actionStates,
                    _restrictedCallbacks = system._warningCallbacks,
                    _hasUnitTrainerFlag = GameState.CommonState.hasUnitTrainerFlag,
                    _currentResearchId = GameState.ResearchesState.currentResearchId,
                    _researchProgress = GameState.ResearchesState.researchProgress,
                    _researchStateMap = GameState.ResearchesState.ResearchStateMap,
                    _hasLinkFlag = GameState.CommonState.hasLinkFlag,
                    _playerInputState = PlayerInputSystem.PlayerInputState,
                    _sandboxCheatState = GameState.SandboxCheatState,
                    _inWinLoseProcess = GameState.CommonState.inWinOrLoseProcess,
                    _currentDisaster = GameState.CommonState.currentDisaster,
                    _inputBlockedByInnerEventSystem = GameState.CommonState.inputBlockedByInnerEventSystem,
                    _hasUnitsOnTower = GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasUnitOnTower),
                    _lastGridActionTimeMap = system._lastGridActionTimeMap,
                    _time = UnityEngine.Time.realtimeSinceStartup,
                    _isAlternativeInput = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.inputPresetType == InputPresetType.Alternative,
                    _researchesCanceled = GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig != null && GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig.DeactivateResearchButton
                }.Run();
            }

            [ReadOnly] 
            private bool _hasRayEnemy;

            /// <summary>
            /// A value of 0 or more is treated as tower-out mode being active throughout this job.
            /// Negative values mean the mode is off.
            /// </summary>
            [ReadOnly] 
            private int _towerOutIndex;

            [ReadOnly] 
            private bool _hasConstruction;
            
            [ReadOnly]
            private bool _hasSpell;

            [ReadOnly]
            private SpellType _activeSpellType;

            [ReadOnly] 
            private bool _hasLinkFlag;

            [ReadOnly] 
            private bool _hasUnitTrainerFlag;

            [ReadOnly] 
            private bool _inWinLoseProcess;

            [ReadOnly]
            private bool _inputBlockedByInnerEventSystem;

            /// <summary>
            /// Compared with 0: a value of 0 or more lets CloseResearch through and, together with
            /// positive progress, blocks RunResearch.
            /// </summary>
            [ReadOnly] 
            private int _currentResearchId;
            
            [ReadOnly] 
            private float _researchProgress;

            [ReadOnly]
            private ScriptableObjectDefinitions.DisasterType _currentDisaster;

            [ReadOnly] 
            private UIState _uiState;

            [ReadOnly]
            private RayState _rayState;

            [ReadOnly]
            private UnitActionType _unitAction;
            
            [ReadOnly]
            private UnitCastActionType _unitCastAction;

            /// <summary>
            /// PlayerActionState answers availability, restriction and grid-slot questions. It is
            /// separate from _actionStates, the allowed-flag array this job writes.
            /// </summary>
            [ReadOnly]
            private PlayerActionState _actionState;

            [ReadOnly]
            private SelectedUnitsState _selectedUnitsState;

            [ReadOnly]
            private NativeParallelHashSet<int> _uiRelatedActions;

            [ReadOnly]
            private NativeParallelHashMap<int, ResearchState> _researchStateMap;

            [ReadOnly]
            private PlayerInputState _playerInputState;

            [ReadOnly]
            private SandboxCheatState _sandboxCheatState;

            [ReadOnly] 
            private SelectionCommonState _selectionCommonState;

            [ReadOnly] 
            private bool _hasUnitsOnTower;

            /// <summary>
            /// Real time since startup. It is used only to throttle grid hold actions.
            /// </summary>
            [ReadOnly]
            private float _time;

            [ReadOnly] 
            private bool _researchesCanceled;

            [ReadOnly] 
            private bool _isAlternativeInput;

            /// <summary>
            /// Shared with the convert job. This job removes refused entries and adds entries for
            /// translated grid actions and for the reinserted ExtraInfo.
            /// </summary>
            private NativeParallelMultiHashMap<PlayerActionId, int> _playerActions;
            private NativeReference<bool> _hasBoundSelectTrigger;
            /// <summary>
            /// This job resets it to all false, sets entries through PushAllowedState and
            /// PushSingleAllowed, and reads it in the removal pass.
            /// </summary>
            private NativeArray<bool> _actionStates;
            private NativeArray<float> _lastGridActionTimeMap;
            
            /// <summary>
            /// Receives a callback for each refused action that should warn the player.
            /// </summary>
            [WriteOnly]
            private NativeList<PlayerActionCallback> _restrictedCallbacks;

            public void Execute()
            {
                // Every flag starts false, so an action survives the plain check only if some
                // filter in this run sets it.
                for (var i = 0; i < _actionStates.Length; i++)
                {
                    _actionStates[i] = false;
                }

                // Any of these four panels blocks the gameplay filters and removes every
                // UI-related action. The market window is not one of them.
                var anyUiPanelIsOpened = _uiState.mainMenuOpened
                                         || _uiState.researchWindowOpened
                                         || _uiState.missionPanelOpened
                                         || _uiState.sandboxWavePanelOpened;
                // Under the alternative preset, MainMenu is allowed even during win/lose or
                // blocked input.
                if (_isAlternativeInput)
                {
                    PushAllowedState(PlayerActionType.MainMenu);
                }

                // This is the normal path. During win/lose, or while the inner event system blocks
                // input, only CurrentCancel and a GameTimeControl with parameter 2 are allowed,
                // plus MainMenu under the alternative preset.
                if (!_inWinLoseProcess && !_inputBlockedByInnerEventSystem)
                {
                    // Grid translation runs first, so the actions it adds are seen by every later
                    // filter and by the removal pass.
                    ConvertGridActions();
                    FilterSaveActions();
                    UnFilteredActions();
                    FilterMarketActions();
                    FilterMissionActions();
                    FilterResearchActions();
                    FilterSandboxActions();
                    FilterFormationActions();
                    FilterMissionPanelActions();
                    // MainMenu is blocked while the research window or mission panel is open,
                    // unless the sandbox wave panel is open too.
                    if ((!_uiState.researchWindowOpened && !_uiState.missionPanelOpened) || _uiState.sandboxWavePanelOpened)
                    {
                        PushAllowedState(PlayerActionType.MainMenu);
                    }

                    // The gameplay filters run only when none of the four panels is open.
                    if (!anyUiPanelIsOpened)
                    {
                        FilterTimeActions();
                        FilterCameraActions();
                        FilterConstructionActions();
                        FilterZombiesConvertAction();
                        FilterUnitFastMove();
                        FilterUnitFastAttack();
                        FilterUnitActiveActions();
                        FilterUnitCastActiveActions();
                        FilterTowerOutAction();
                        FilterSelectActions();
                        FilterSquadActions();
                        FilterFlagActions();
                        FilterMagicActions();
                        FilterCopyBuildingAction();
                        FilterMainButtonsActions();
                        FilterMinimapClick();
                        FilterSandboxCheat();
                    }
                }
                else
                {
                    PushAllowedState(PlayerActionType.CurrentCancel);
                    // Only the first GameTimeControl value is compared with 2. Once the action is
                    // allowed, every GameTimeControl value present survives, because the removal
                    // pass works per action type.
                    var hasActions = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.GameTimeControl, out var parameter,
                        out var iterator);
                    if(hasActions && parameter == 2)
                    {
                        PushAllowedState(PlayerActionType.GameTimeControl);
                    }
                }

                // One scratch list is reused for each UI-related action. FilterUiRelatedActions
                // clears it on entry, and it is allocated with Allocator.Temp.
                var hasParameters = new NativeList<int>(32, Allocator.Temp);
                // Removal pass over every action type. For example, ScreenSelect pushed through
                // PushSingleAllowed with two entries present gets false, and both entries are
                // removed. SelectSquad, being UI-related, goes through FilterUiRelatedActions
                // instead.
                for (var i = 0; i < _actionStates.Length; i++)
                {
                    var actionType = (PlayerActionType)i;
                    if(!HasAction(actionType))
                        continue;
                    //UI related actions: removed from actions while windows is open
                    if (!_inWinLoseProcess && !_inputBlockedByInnerEventSystem && _uiRelatedActions.Contains(i))
                    {
                        // With a panel open, every entry of a UI-related action is removed,
                        // whatever its parameter.
                        if (anyUiPanelIsOpened)
                        {
                            _playerActions.Remove((PlayerActionId)actionType);
                        }
                        else
                        {
                            FilterUiRelatedActions(actionType, hasParameters);
                        }
                    }
                    else if (!_actionStates[i])
                    {
                        // Non-UI actions are kept or dropped as a whole by their flag. So are
                        // UI-related ones during win/lose or blocked input.
                        _playerActions.Remove((PlayerActionId)actionType);
                    }
                }
            }

            /// <summary>
            /// Copying is offered for a single selection or several of the same kind, only with
            /// buildings selected and no enemies, and not during the SarangaRituals disaster.
            /// </summary>
            private void FilterCopyBuildingAction()
            {
                var globalState = _selectionCommonState;
                if ((!(globalState.MultipleSame || globalState.SingleSelection)
                    || (_selectionCommonState.enemiesSelectedCount > 0
                    || _selectionCommonState.buildingsSelectedCount <= 0)) 
                    || _currentDisaster == ScriptableObjectDefinitions.DisasterType.SarangaRituals)
                {
                    return;
                }
                PushAllowedState(PlayerActionType.CopyBuildingForConstruction);
            }

            /// <summary>
            /// Quick save/load is refused while the main menu or a cutscene is up, and when it
            /// arrives more than once in the update.
            /// </summary>
            private void FilterSaveActions()
            {
                if (_uiState.mainMenuOpened || _uiState.cutsceneIsPlaying)
                {
                    return;
                }
                PushSingleAllowed(PlayerActionType.FastGameSaveLoad);
            }

            /// <summary>
            /// With a spell active, targeting and casting are offered only while the cursor is off
            /// the minimap. CancelSpell is offered even over it.
            /// </summary>
            private void FilterMagicActions()
            {
                if (!_hasSpell)
                {
                    return;
                }

                if (!_playerInputState.isOverMinimap)
                {
                    PushAllowedState(PlayerActionType.SpellTargetMove);
                    if (HasAction(PlayerActionType.SpellTargetCast))
                    {
                        // Casting into fog or outside the playable world is refused with a warning
                        // callback. A Summon onto water or either cliff flag is refused without
                        // one.
                        if ((_playerInputState.notInFog &&
                             _playerInputState.isInsidePlayableWorld))
                        {
                            if (_activeSpellType != SpellType.Summon ||
                                !(_playerInputState.cursorCellFlags).IsAnyBitSet(GlobalMapCellFlags.Water |
                                                                                 GlobalMapCellFlags.SmallCliff |
                                                                                 GlobalMapCellFlags.BigCliff))
                                PushAllowedState(PlayerActionType.SpellTargetCast);
                        }
                        else
                        {
                            _restrictedCallbacks.Add(new PlayerActionCallback(PlayerActionType.SpellTargetCast));
                        }
                    }
                }

                PushAllowedState(PlayerActionType.CancelSpell);
            }

            /// <summary>
            /// These four are offered whenever the normal path runs, whether or not a panel is
            /// open.
            /// </summary>
            private void UnFilteredActions()
            {
                PushAllowedState(PlayerActionType.CurrentCancel);
                PushAllowedState(PlayerActionType.NextTutorialStep);
                PushAllowedState(PlayerActionType.TowerSwitchPlace);
                PushAllowedState(PlayerActionType.ToggleUI);
            }

            /// <summary>
            /// Market actions step aside when a mission or research panel request arrives in this
            /// update, or when any of the four blocking panels is open.
            /// </summary>
            private void FilterMarketActions()
            {
                var marketPanelRestricted = _actionState.IsRestricted(PlayerActionType.MarketPanel);
                if (HasAction(PlayerActionType.MissionPanel) ||
                    HasAction(PlayerActionType.ResearchPanel) ||
                    _uiState.mainMenuOpened || _uiState.researchWindowOpened ||
                    _uiState.missionPanelOpened || _uiState.sandboxWavePanelOpened)
                {
                    return;
                }

                // The repeat toggle depends only on the market panel not being restricted, not on
                // the market window being open.
                if (!marketPanelRestricted)
                {
                    PushAllowedState(PlayerActionType.ToggleMarketDealRepeatState);
                }

                if (_uiState.marketWindowOpened)
                {
                    PushAllowedState(PlayerActionType.ApplyMarketDeal);
                }

                // A restricted market panel request produces a warning callback instead of the
                // toggle.
                if (HasAction(PlayerActionType.MarketPanel))
                {
                    if (_actionState.IsRestricted(PlayerActionType.MarketPanel))
                    {
                        _restrictedCallbacks.Add(new PlayerActionCallback(PlayerActionType.MarketPanel));
                    }
                    else
                    {
                        PushAllowedState(PlayerActionType.MarketPanel);
                    }
                }
            }

            /// <summary>
            /// MissionPanel is offered unless the main menu or the sandbox wave panel is open.
            /// </summary>
            private void FilterMissionActions()
            {
                if (_uiState.mainMenuOpened || _uiState.sandboxWavePanelOpened)
                {
                    return;
                }
                PushAllowedState(PlayerActionType.MissionPanel);
            }

            /// <summary>
            /// HUD main buttons, offered whenever no blocking panel is open.
            /// </summary>
            private void FilterMainButtonsActions()
            {
                PushAllowedState(PlayerActionType.DestroyTool);
                PushAllowedState(PlayerActionType.OpenBuildingShop);
                PushAllowedState(PlayerActionType.AllGateOpenClose);
                PushAllowedState(PlayerActionType.StatisticPanel);
                PushAllowedState(PlayerActionType.ExtraInfo);
                // Several ExtraInfo entries collapse to the first one. Its value is read, every
                // entry is removed and that value is added back, so the later UI-related check
                // sees one entry and doesn't drop it as multiple.
                if(IsMultiple(PlayerActionType.ExtraInfo))
                {
                    _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.ExtraInfo, out var order, out var iterator);
                    _playerActions.Remove((PlayerActionId)PlayerActionType.ExtraInfo);
                    _playerActions.Add((PlayerActionId)PlayerActionType.ExtraInfo, order);
                }
                PushAllowedState(PlayerActionType.SelectConstructionCategory);
                PushAllowedState(PlayerActionType.ConstructionSelectBuilding);
                PushAllowedState(PlayerActionType.ConstructionMenu);
                PushAllowedState(PlayerActionType.AutoRepair);
                PushAllowedState(PlayerActionType.ClickUIIndicatorLeft);
                PushAllowedState(PlayerActionType.ClickUIIndicatorRight);
                PushAllowedState(PlayerActionType.ClickUIInfoPropertyLeft);
            }

            /// <summary>
            /// The info toggle is judged only with the mission panel open, and only when it arrives
            /// once.
            /// </summary>
            private void FilterMissionPanelActions()
            {
                if (!_uiState.missionPanelOpened)
                {
                    return;
                }
                PushSingleAllowed(PlayerActionType.MissionPanelInfoToggle);
            }
            
            /// <summary>
            /// A minimap click is refused in the empty branch below: a menu or panel is open, a
            /// unit or cast action or tower-out mode is active, or a fast move arrives with the
            /// move switch available. As a UI-related action, it can still survive
            /// FilterUiRelatedActions when PlayerActionState reports it available for its
            /// parameter.
            /// </summary>
            private void FilterMinimapClick()
            {
                if (!HasAction(PlayerActionType.MinimapClick) ||
                    !_playerInputState.isOverMinimap)
                {
                    return;
                }

                if (_uiState.mainMenuOpened ||
                    _uiState.missionPanelOpened ||
                    _uiState.sandboxWavePanelOpened ||
                    _unitAction != UnitActionType.None ||
                    _unitCastAction != UnitCastActionType.None ||
                    _towerOutIndex >= 0 ||
                    (HasAction(PlayerActionType.UnitFastMove) && _actionState.IsAvailable(new PlayerActionCallback
                        (PlayerActionType.UnitSwitchAction, (int)UnitActionType.Move))))
                {
                }
                else
                {
                    PushAllowedState(PlayerActionType.MinimapClick);
                }
            }

            private void FilterSandboxCheat()
            {
                // Brush toggling is offered whenever the gameplay filters run. Spawning needs
                // spawn mode on, a cursor outside fog and no cancel in the same update. Cancelling
                // needs spawn mode on and no brush toggle in the same update, so a toggle wins
                // over a cancel.
                PushAllowedState(PlayerActionType.SandboxSpawnBrushSwitchState);
                if (_sandboxCheatState.isSpawnEnable &&
                    _playerInputState.notInFog &&
                    !HasAction(PlayerActionType.CancelSandboxSpawn))
                {
                    PushAllowedState(PlayerActionType.SandboxSpawn);
                }
                if (_sandboxCheatState.isSpawnEnable &&
                   !HasAction(PlayerActionType.SandboxSpawnBrushSwitchState))
                {
                    PushAllowedState(PlayerActionType.CancelSandboxSpawn);
                }
            }

            /// <summary>
            /// ResearchPanel steps aside for a mission panel request, for open menus and when the
            /// difficulty config turns research off. Run and close are judged only with the
            /// research window open.
            /// </summary>
            private void FilterResearchActions()
            {
                if (HasAction(PlayerActionType.MissionPanel) ||
                    _uiState.mainMenuOpened || _uiState.missionPanelOpened ||
                    _uiState.sandboxWavePanelOpened || _researchesCanceled)
                {
                    return;
                }

                PushAllowedState(PlayerActionType.ResearchPanel);

                if (!_uiState.researchWindowOpened)
                {
                    return;
                }
                // Exactly one of RunResearch and CloseResearch must arrive singly. If both do, or
                // neither does, both are refused; a duplicated run next to a single close still
                // lets the close through.
                var hasRunCommand = HasAction(PlayerActionType.RunResearch) && !IsMultiple(PlayerActionType.RunResearch);
                var hasCloseCommand = HasAction(PlayerActionType.CloseResearch)  && !IsMultiple(PlayerActionType.CloseResearch);
                if (hasRunCommand && hasCloseCommand)
                {
                    return;
                }
                
                if (!hasRunCommand && !hasCloseCommand)
                {
                    return;
                }

                // Closing is offered only while _currentResearchId is 0 or more.
                if (hasCloseCommand && _currentResearchId >= 0)
                {
                    PushAllowedState(PlayerActionType.CloseResearch);
                }

                if (!hasRunCommand)
                {
                    return;
                }
                // The research id is the RunResearch parameter.
                _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.RunResearch, out var researchId, out var researchIterator);

                // Refused with a warning carrying the id when a research is already under way with
                // progress, when the id is not in the map, or when its state isn't Active. For
                // example, id 7 mapped to a non-Active state adds a RunResearch callback with
                // parameter 7.
                if (_currentResearchId >= 0 && _researchProgress > 0)
                {
                    _restrictedCallbacks.Add(new PlayerActionCallback(PlayerActionType.RunResearch, researchId));
                }
                else if (!_researchStateMap.ContainsKey(researchId))
                {
                    _restrictedCallbacks.Add(new PlayerActionCallback(PlayerActionType.RunResearch, researchId));
                }
                else if (_researchStateMap[researchId] != ResearchState.Active)
                {
                    _restrictedCallbacks.Add(new PlayerActionCallback(PlayerActionType.RunResearch, researchId));
                }
                else
                {
                    PushAllowedState(PlayerActionType.RunResearch);
                }
            }

            /// <summary>
            /// The sandbox wave panel yields to market, mission and research requests in the same
            /// update, and to the main menu, mission panel and research window being open.
            /// </summary>
            private void FilterSandboxActions()
            {
                if (HasAction(PlayerActionType.MarketPanel) ||
                    HasAction(PlayerActionType.MissionPanel) ||
                    HasAction(PlayerActionType.ResearchPanel) ||
                    _uiState.mainMenuOpened || _uiState.missionPanelOpened ||
                    _uiState.researchWindowOpened)
                {
                    return;
                }

                PushAllowedState(PlayerActionType.SandboxWavePanel);
            }

            /// <summary>
            /// Time control yields to any menu or panel request in the same update, and is refused
            /// when it arrives more than once.
            /// </summary>
            private void FilterTimeActions()
            {
                if (HasAction(PlayerActionType.MainMenu) ||
                    HasAction(PlayerActionType.MissionPanel) ||
                    HasAction(PlayerActionType.ResearchPanel) ||
                    HasAction(PlayerActionType.SandboxWavePanel))
                {
                    return;
                }

                PushSingleAllowed(PlayerActionType.GameTimeControl);
            }

            private void FilterCameraActions()
            {
                // No camera action is offered during a cutscene.
                if (_uiState.cutsceneIsPlaying)
                {
                    return;
                }

                PushAllowedState(PlayerActionType.CameraStaticHorizontalMove);
                PushAllowedState(PlayerActionType.CameraStaticVerticalMove);
                PushAllowedState(PlayerActionType.CameraStaticHorizontalRotate);
                PushAllowedState(PlayerActionType.CameraStaticVerticalRotate);
                PushAllowedState(PlayerActionType.CameraStaticZoom);
                PushAllowedState(PlayerActionType.CameraMove);
                PushAllowedState(PlayerActionType.CameraRotation);
                PushAllowedState(PlayerActionType.CameraFollowUnit);
                // Wheel zoom is withheld while the sandbox side panel or the formation panel is
                // hovered.
                if (!_uiState.sandboxSideHovered && !_uiState.formationPanelHovered)
                {
                    PushAllowedState(PlayerActionType.CameraZoom);
                }

                // While any formation or tower-out action arrives, CameraNorth and town hall focus
                // are withheld. ConvertCameraActions also skips camera movement in that case.
                var anyUnitForm = HasAction(PlayerActionType.UnitFormationChange) ||
                            HasAction(PlayerActionType.UnitFormationAction) || 
                            HasAction(PlayerActionType.UnitFormationActionDraw) ||
                            HasAction(PlayerActionType.UnitFastFormationMove) || 
                            HasAction(PlayerActionType.UnitFastFormationMoveDraw) ||
                            HasAction(PlayerActionType.UnitTowerOut) || 
                            HasAction(PlayerActionType.UnitPointTowerOutDraw) ||
                            HasAction(PlayerActionType.UnitPointTowerOut) || 
                            HasAction(PlayerActionType.UnitPointTowerFastOut);

                if (!anyUnitForm )
                {
                    PushAllowedState(PlayerActionType.CameraNorth);
                }

                // Save and load exclude each other. Save needs no load in the update and a single
                // save entry, and load mirrors that, so both arriving together leaves neither.
                if (!HasAction(PlayerActionType.CameraLoadPosition) &&
                    !IsMultiple(PlayerActionType.CameraSavePosition))
                {
                    PushAllowedState(PlayerActionType.CameraSavePosition);
                }

                if (!HasAction(PlayerActionType.CameraSavePosition) &&
                    !IsMultiple(PlayerActionType.CameraLoadPosition))
                {
                    PushAllowedState(PlayerActionType.CameraLoadPosition);
                }
                if (!IsMultiple(PlayerActionType.CameraNextEvent))
                {
                    PushAllowedState(PlayerActionType.CameraNextEvent);
                }
                
                if (!anyUnitForm && !IsMultiple(PlayerActionType.CameraTownHallFocus))
                {
                    PushAllowedState(PlayerActionType.CameraTownHallFocus);
                }

                // The alternative horizontal rotate is withheld during construction or while a
                // unit action is set.
                if (_hasConstruction)
                {
                    return;
                }
                
                if (_unitAction != UnitActionType.None)
                {
                    return;
                }
                
                PushAllowedState(PlayerActionType.CameraAlternativeStaticHorizontalRotate);
            }

            private void FilterConstructionActions()
            {
                // Construction controls need construction mode and a cursor off the minimap. Axis
                // rotate is offered only under the alternative preset.
                if (!_hasConstruction || _playerInputState.isOverMinimap)
                {
                    return;
                }

                PushAllowedState(PlayerActionType.ConstructionMove);
                PushAllowedState(PlayerActionType.ConstructionBuild);
                PushAllowedState(PlayerActionType.ConstructionCancel);
                PushAllowedState(PlayerActionType.ConstructionRotate);
                if (_isAlternativeInput)
                {
                    PushAllowedState(PlayerActionType.ConstructionAxisRotate);
                }
                PushAllowedState(PlayerActionType.ConstructionDraw);            
            }

            private void FilterFormationActions()
            {
                // A formation preset applies only when one entry arrives with a value from 0 to 3.
                // For example, a single entry of 4 is refused. This check runs even while a panel
                // is open.
                if (HasAction(PlayerActionType.ApplyFormationPreset) &&
                    !IsMultiple(PlayerActionType.ApplyFormationPreset))
                {
                    _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.ApplyFormationPreset, out var actionValue,
                        out var actionIterator);
                    if (actionValue > -1 && actionValue < 4)
                    {
                        PushAllowedState(PlayerActionType.ApplyFormationPreset);
                    }
                }
                // The formation order panel toggle yields to a mission panel request and to the
                // main menu, mission or sandbox wave panel being open.
                if (HasAction(PlayerActionType.MissionPanel) ||
                    _uiState.mainMenuOpened || _uiState.missionPanelOpened ||
                    _uiState.sandboxWavePanelOpened)
                {
                    return;
                }
                PushAllowedState(PlayerActionType.ToggleFormationOrderPanel);
            }

            /// <summary>
            /// Converting zombies needs no unit or cast action, a zombie converter under the ray
            /// and zombies in the selection. FilterUnitFastMove refuses exactly this case, so fast
            /// move and conversion can't both be offered.
            /// </summary>
            private void FilterZombiesConvertAction()
            {
                if (_unitAction != UnitActionType.None ||
                    _unitCastAction != UnitCastActionType.None)
                {
                    return;
                }

                if (!_rayState.state.Has(RayGameState.IsZombiesConverter))
                {
                    return;
                }

                if (!_selectedUnitsState.state.Has(SelectedUnitGameState.HasZombies))
                {
                    return;
                }
                
                PushAllowedState(PlayerActionType.ZombiesToConvert);
            }

            private void FilterUnitFastMove()
            {
                // Fast move needs no unit, cast, tower-out or spell mode.
                if (_unitAction != UnitActionType.None ||
                    _unitCastAction != UnitCastActionType.None ||
                    _towerOutIndex >= 0 || _hasSpell)
                {
                    return;
                }

                if(_rayState.state.Has(RayGameState.IsZombiesConverter) && _selectedUnitsState.state.Has(SelectedUnitGameState.HasZombies))
                    return;

                // PlayerActionState must offer UnitSwitchAction with parameter 1, or fast move
                // isn't offered.
                if (!_actionState.IsAvailable(new PlayerActionCallback(PlayerActionType.UnitSwitchAction, 1)))
                {
                    return;
                }

                // While a fast formation draw arrives, a single formation change is offered. The
                // wheel-driven additional change is offered only when no plain change came in.
                if (HasAction(PlayerActionType.UnitFastFormationMoveDraw))
                {
                    PushSingleAllowed(PlayerActionType.UnitFormationChange);
                    if (!HasAction(PlayerActionType.UnitFormationChange))
                    {
                        PushSingleAllowed(PlayerActionType.UnitFormationChangeAdditional);
                    }
                }
                
                // With an enemy under the ray, fast move is withheld, and the click is left to
                // FilterUnitFastAttack.
                if (!_hasRayEnemy)
                {
                    PushAllowedState(PlayerActionType.UnitFastMove);
                }

                PushAllowedState(PlayerActionType.UnitFastFormationMove);
                PushAllowedState(PlayerActionType.UnitFastFormationMoveDraw);
            }

            private void FilterUnitFastAttack()
            {
                // Fast attack needs an enemy under the ray that is an available attack target, no
                // active mode, and UnitSwitchAction with parameter 3 available.
                if (_unitAction != UnitActionType.None ||
                    _unitCastAction != UnitCastActionType.None ||
                    !_hasRayEnemy || _towerOutIndex >= 0 || _hasSpell)
                {
                    return;
                }

                if (!_rayState.state.Has(RayGameState.AvailableAttackTarget))
                {
                    return;
                }

                if (!_actionState.IsAvailable(new PlayerActionCallback(PlayerActionType.UnitSwitchAction, 3)))
                {
                    return;
                }
                PushAllowedState(PlayerActionType.UnitFastAttack);
            }

            private void FilterUnitActiveActions()
            {
                // Completes a chosen unit action. Attack and AttackPoint also need the ray to
                // report a valid target or point, and nothing is offered while a spell is active.
                if (_unitAction == UnitActionType.None ||
                    _hasSpell)
                {
                    return;
                }
                if (_unitAction == UnitActionType.Attack && !_rayState.state.Has(RayGameState.AvailableAttackTarget))
                {
                    return;
                }
                else if (_unitAction == UnitActionType.AttackPoint && !_rayState.state.Has(RayGameState.AvailableAttackPoint))
                {
                    return;
                }

                PushAllowedState(PlayerActionType.UnitAction);
                PushAllowedState(PlayerActionType.UnitFormationAction);
                PushAllowedState(PlayerActionType.UnitFormationActionDraw);
                // As with fast formation draw, a single formation change is offered during the
                // draw, and the additional change only when no plain change came in.
                if (HasAction(PlayerActionType.UnitFormationActionDraw) )
                {
                    PushSingleAllowed(PlayerActionType.UnitFormationChange);
                    if (!HasAction(PlayerActionType.UnitFormationChange))
                    {
                        PushSingleAllowed(PlayerActionType.UnitFormationChangeAdditional);
                    }
                }
            }

            private void FilterUnitCastActiveActions()
            {
                // Completes a cast action. Heal needs the ray to report a healable unit, and
                // nothing is offered while a spell is active.
                if (_unitCastAction == UnitCastActionType.None ||
                    _hasSpell)
                {
                    return;
                }

                if (_unitCastAction == UnitCastActionType.Heal && !_rayState.state.Has(RayGameState.AvailableUnitHeal))
                {
                    return;
                }

                PushAllowedState(PlayerActionType.UnitCastAction);
            }

            /// <summary>
            /// Tower-out actions are judged on their first value only. TowerOutSwitchState passes
            /// with a negative value or with units on a tower.
            /// </summary>
            private void FilterTowerOutAction()
            {
                var hasAction = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.TowerOutSwitchState, out var parameter,
                    out var iterator);
                if (hasAction)
                {
                    if (parameter < 0 ||
                        _hasUnitsOnTower)
                    { 
                        PushAllowedState(PlayerActionType.TowerOutSwitchState);
                    }
                }
                
                hasAction = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.UnitPointTowerOutDraw, out parameter,
                    out iterator);
                // The other four need units on a tower and a value that matches the mode: -1 while
                // tower-out is active, 0 or more while it is off. For example, _towerOutIndex 2
                // with value -1 passes, and value 3 doesn't.
                if (_hasUnitsOnTower & hasAction)
                {
                    if ((_towerOutIndex >= 0 && parameter == -1) ||
                        (_towerOutIndex < 0 && parameter >= 0))
                    {
                        PushAllowedState(PlayerActionType.UnitPointTowerOutDraw);
                    }
                }
                
                hasAction = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.UnitTowerOut, out parameter,
                    out iterator);
                if (_hasUnitsOnTower & hasAction)
                {
                    if ((_towerOutIndex >= 0 && parameter == -1)
                        || (_towerOutIndex < 0 && parameter >= 0))
                    {
                        PushAllowedState(PlayerActionType.UnitTowerOut);                    
                    }
                }

                hasAction = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.UnitPointTowerOut, out parameter,
                    out iterator);
                if (_hasUnitsOnTower & hasAction)
                {
                    if ((_towerOutIndex >= 0 && parameter == -1)
                        || (_towerOutIndex < 0 && parameter >= 0))
                    {
                        PushAllowedState(PlayerActionType.UnitPointTowerOut);
                    }
                }

                hasAction = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.UnitPointTowerFastOut, out parameter,
                    out iterator);
                if (_hasUnitsOnTower & hasAction)
                {
                    if ((_towerOutIndex >= 0 && parameter == -1)
                        || (_towerOutIndex < 0 && parameter >= 0))
                    {
                        PushAllowedState(PlayerActionType.UnitPointTowerFastOut);
                    }
                }
            }

            private void FilterSelectActions()
            {
                // While sandbox spawn mode is on, no selection action is offered and the trigger
                // keeps its value.
                if (_sandboxCheatState.isSpawnEnable)
                {
                    return;
                }

                // Any active mode blocks every selection action and arms the bound-select trigger.
                if (_hasConstruction ||
                    _hasSpell ||
                    _towerOutIndex >= 0 ||
                    _unitAction != UnitActionType.None ||
                    _unitCastAction != UnitCastActionType.None ||
                    _hasLinkFlag ||
                    _hasUnitTrainerFlag ||
                    _towerOutIndex >= 0)
                {
                    _hasBoundSelectTrigger.Value = true;
                    return;
                }

                // The trigger clears only in an update with no bound selection action. A bound
                // selection still arriving when the mode ends stays blocked until an update comes
                // without one.
                if (_hasBoundSelectTrigger.Value &&
                    !HasAction(PlayerActionType.BoundPreSelect) && !HasAction(PlayerActionType.BoundSelect))
                {
                    _hasBoundSelectTrigger.Value = false;
                }
                
                // Screen selection and pre-selection are judged before the unit switch check, so
                // they still apply when a unit switch arrives.
                PushSingleAllowed(PlayerActionType.ScreenSelect);
                if (!_hasBoundSelectTrigger.Value)
                {
                    PushSingleAllowed(PlayerActionType.BoundPreSelect);
                }

                // A unit switch in the same update suppresses single clicks, deselection, box
                // selection and the type and id selections below.
                if (HasAction(PlayerActionType.UnitSwitchAction))
                {
                    return;
                }

                // Single select and deselect-all are withheld over the minimap.
                if (!_playerInputState.isOverMinimap)
                {
                    PushSingleAllowed(PlayerActionType.SingleSelect);
                    PushSingleAllowed(PlayerActionType.DeselectAll);
                }

                if (!_hasBoundSelectTrigger.Value)
                {
                    PushSingleAllowed(PlayerActionType.BoundSelect);
                }
                
                PushSingleAllowed(PlayerActionType.ScreenUnitSelect);
                PushSingleAllowed(PlayerActionType.TotalUnitSelect);
                PushSingleAllowed(PlayerActionType.SelectType);
                PushSingleAllowed(PlayerActionType.UnselectType);
                PushSingleAllowed(PlayerActionType.FrameUnselectType);
                PushSingleAllowed(PlayerActionType.SelectTypeRight);
                PushSingleAllowed(PlayerActionType.SelectTypeLeft);
                PushSingleAllowed(PlayerActionType.SelectBuildingNext);
                PushSingleAllowed(PlayerActionType.SelectBuildingAll);
                PushSingleAllowed(PlayerActionType.ScreenSelectToggle);
                PushSingleAllowed(PlayerActionType.DeselectAllWithId);
                PushSingleAllowed(PlayerActionType.DeselectAllButId);
                PushSingleAllowed(PlayerActionType.DeselectOneWithId);
                PushSingleAllowed(PlayerActionType.ScreenSelectAdd);
                PushAllowedState(PlayerActionType.FastScreenSelect);
            }

            private void FilterSquadActions()
            {
                // Squad grouping and selection are refused during construction or while a unit or
                // cast action is set, and each is refused when it arrives more than once.
                if (_hasConstruction)
                {
                    return;
                }

                if (_unitAction != UnitActionType.None
                    || _unitCastAction != UnitCastActionType.None)
                {
                    return;
                }
                PushSingleAllowed(PlayerActionType.GroupSquad);
                PushSingleAllowed(PlayerActionType.AddSquad);
                PushSingleAllowed(PlayerActionType.RemoveSquad);
                PushSingleAllowed(PlayerActionType.SelectSquad);
                PushSingleAllowed(PlayerActionType.SelectFocusSquad);
            }

            private void FilterFlagActions()
            {
                // While units on a tower are in tower-out mode, no flag action is offered, not
                // even CancelFlag.
                if (_hasUnitsOnTower && _towerOutIndex >= 0)
                {
                    return;
                }

                // The left action applies a flag already held. The right action is offered only
                // when no flag of that kind is held and PlayerActionState makes it available.
                if (_playerInputState.notInFog && _playerInputState.isInsidePlayableWorld && !_hasSpell)
                {
                    if (_hasLinkFlag)
                    {
                        PushAllowedState(PlayerActionType.ApplyWorkTargetLinkFlagLeft);
                    }
                    else if (_actionState.IsAvailable(PlayerActionType.ApplyWorkTargetLinkFlagRight))
                    {
                        PushAllowedState(PlayerActionType.ApplyWorkTargetLinkFlagRight);
                    }

                    if (_hasUnitTrainerFlag)
                    {
                        PushAllowedState(PlayerActionType.ApplyUnitTrainerFlagLeft);
                    }
                    else if (_actionState.IsAvailable(PlayerActionType.ApplyUnitTrainerFlagRight))
                    {
                        PushAllowedState(PlayerActionType.ApplyUnitTrainerFlagRight);
                    }
                }

                // CancelFlag is offered whenever either flag is held, even over fog or outside the
                // world.
                if (_hasLinkFlag || _hasUnitTrainerFlag)
                {
                    PushAllowedState(PlayerActionType.CancelFlag);
                }
            }

            /// <summary>
            /// Judges each value of one UI-related action on its own and removes only the refused
            /// values. Removals are collected first and done after the walk, so the multi-map isn't
            /// changed while its iterator is in use.
            /// </summary>
            private void FilterUiRelatedActions(PlayerActionType actionType, NativeList<int> dropParameters)
            {
                dropParameters.Clear();
                var hasFirst = _playerActions.TryGetFirstValue((PlayerActionId)actionType, out var parameter, out var iterator);
                while (hasFirst)
                {
                    // Unit and cast switches are refused while a bound selection arrives in the
                    // same update. The switch checks below can add the same value again.
                    if (actionType == PlayerActionType.UnitCastSwitchAction)
                    {
                        if (HasAction(PlayerActionType.BoundPreSelect) || HasAction(PlayerActionType.BoundSelect))
                        {
                            dropParameters.Add(parameter);
                        }
                    }
                    if (actionType == PlayerActionType.UnitSwitchAction)
                    {
                        if (HasAction(PlayerActionType.BoundPreSelect) || HasAction(PlayerActionType.BoundSelect))
                        {
                            dropParameters.Add(parameter);
                        }
                    }
                    // A switch back to None is kept only while a unit action is set. For this
                    // value, the generic checks further down are skipped.
                    if (actionType == PlayerActionType.UnitSwitchAction && parameter == (int)UnitActionType.None)
                    {
                        if (_unitAction == UnitActionType.None)
                        {
                            dropParameters.Add(parameter);
                        }
                    }
                    else if (actionType == PlayerActionType.TowerOutSwitchState)
                    {
                        // A negative value needs tower-out mode on, and a positive one needs units
                        // on a tower. Value 0 is not refused here, and this action skips the
                        // generic checks.
                        if (parameter < 0 && _towerOutIndex < 0 ||
                            parameter > 0 && !_hasUnitsOnTower)
                        {
                            dropParameters.Add(parameter);
                        }
                    }
                    else if (actionType == PlayerActionType.UnitCastSwitchAction &&
                             parameter == (int)UnitCastActionType.None)
                    {
                        if (_unitCastAction == UnitCastActionType.None)
                        {
                            dropParameters.Add(parameter);
                        }
                    }
                    else if (actionType == PlayerActionType.CancelUndeadConversion)
                    {
                        // The undead conversion cancel is kept only while the market window is
                        // open.
                        if (!_uiState.marketWindowOpened)
                        {
                            dropParameters.Add(parameter);
                        }
                    }
                    // Allowed by this frame's filters (the squads, the tower-out, flag and main-button
                    // actions) or available with this parameter in the action state (the HUD's
                    // per-selection buttons).
                    else if (!_actionStates[(int)actionType] && !_actionState.IsAvailable(actionType, parameter))
                    {
                        // For example, SelectSquad with value 2 passes this test when
                        // PlayerActionState reports (SelectSquad, 2) available, even if
                        // FilterSquadActions didn't allow it.
                        dropParameters.Add(parameter);
                    }
                    else if (_actionState.IsRestricted(actionType, parameter))
                    {
                        // A restricted value is removed and reported through a warning callback
                        // carrying the action and parameter.
                        dropParameters.Add(parameter);
                        _restrictedCallbacks.Add(new PlayerActionCallback(actionType, parameter));
                    }
                    else if (IsMultiple(actionType))
                    {
                        // When the action arrived more than once, each value that reaches this
                        // test is removed, because IsMultiple looks at the whole action and not
                        // the value.
                        dropParameters.Add(parameter);
                    }
                    
                    hasFirst = _playerActions.TryGetNextValue(out parameter, ref iterator);
                }

                for (var i = 0; i < dropParameters.Length; i++)
                {
                    _playerActions.Remove((PlayerActionId)actionType, dropParameters[i]);
                }
            }

            /// <summary>
            /// Translates grid inputs, whose parameter is a grid slot, into the concrete actions
            /// PlayerActionState assigns to that slot. They are added to the action map, where the
            /// later filters judge them. Slots without an assignment add nothing, and the grid
            /// entries themselves get no flag, so the removal pass drops them.
            /// </summary>
            private void ConvertGridActions()
            {
                if (HasAction(PlayerActionType.GridAction))
                {
                    var hasFirst = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.GridAction, out var parameter,
                        out var iterator);
                    while (hasFirst)
                    {
                        // Each GridAction value is a slot. Its assigned action and parameter are
                        // added as a new entry.
                        if (_actionState.HasGridAction(parameter))
                        {
                            var target = _actionState.GetGridAction(parameter);
                            _playerActions.Add(target.ActionId, target.Parameter);
                        }

                        hasFirst = _playerActions.TryGetNextValue(out parameter, ref iterator);
                    }
                }

                if (HasAction(PlayerActionType.GridHoldAction))
                {
                    var hasFirst = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.GridHoldAction, out var parameter,
                        out var iterator);
                    while (hasFirst)
                    {
                        if (_actionState.HasHoldAction(parameter))
                        {
                            // A hold fires at most once per hold time per slot. For example, with
                            // hold time 0.5 and a last fire at 10.0, nothing is added at 10.3; at
                            // 10.6 the action is added and the slot time becomes 10.6.
                            if (_lastGridActionTimeMap[parameter] + _actionState.GetGridHoldTime(parameter) < _time)
                            {
                                var target = _actionState.GetGridHoldAction(parameter);
                                _playerActions.Add(target.ActionId, target.Parameter);
                                _lastGridActionTimeMap[parameter] = _time;
                            }
                        }
                        // A held slot also adds its press action, if it has one, in every update
                        // it is held, without throttling.
                        if (_actionState.HasPressGridAction(parameter))
                        {
                            var target = _actionState.GetGridPressAction(parameter);
                            _playerActions.Add(target.ActionId, target.Parameter);
                        }

                        hasFirst = _playerActions.TryGetNextValue(out parameter, ref iterator);
                    }
                }
                
                if (HasAction(PlayerActionType.GridAlternativeAction))
                {
                    var hasFirst = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.GridAlternativeAction, out var parameter,
                        out var iterator);
                    while (hasFirst)
                    {
                        // Alternative grid inputs use their own slot table in PlayerActionState.
                        if (_actionState.HasAlternativeGridAction(parameter))
                        {
                            var target = _actionState.GetGridAlternativeAction(parameter);
                            _playerActions.Add(target.ActionId, target.Parameter);
                        }

                        hasFirst = _playerActions.TryGetNextValue(out parameter, ref iterator);
                    }
                }

                if (HasAction(PlayerActionType.GridPressAction))
                {
                    var hasFirst = _playerActions.TryGetFirstValue((PlayerActionId)PlayerActionType.GridPressAction, out var parameter,
                        out var iterator);
                    while (hasFirst)
                    {
                        if (_actionState.HasPressGridAction(parameter))
                        {
                            var target = _actionState.GetGridPressAction(parameter);
                            _playerActions.Add(target.ActionId, target.Parameter);
                        }

                        hasFirst = _playerActions.TryGetNextValue(out parameter, ref iterator);
                    }
                }

                // GridShowPress survives only as a single entry.
                PushSingleAllowed(PlayerActionType.GridShowPress);
            }
            
            /// <summary>
            /// True when the action is in the map now, whether or not a filter has allowed it yet.
            /// </summary>
            private bool HasAction(PlayerActionType actionType) =>
                _playerActions.TryGetFirstValue((PlayerActionId)actionType, out _, out _);

            /// <summary>
            /// True when the action has at least two values, including the same parameter repeated.
            /// </summary>
            private bool IsMultiple(PlayerActionType actionType) =>
                _playerActions.TryGetFirstValue((PlayerActionId)actionType, out _, out var iterator) &&
                _playerActions.TryGetNextValue(out _, ref iterator);

            private void PushAllowedState(PlayerActionType actionType)
            {
                // Sets the flag without regard to how many entries arrived. No filter sets a flag
                // back to false afterwards, apart from PushSingleAllowed on the same action.
                _actionStates[(int)actionType] = true;
            }
            
            private void PushSingleAllowed(PlayerActionType actionType)
            {
                // Sets the flag to whether the action has at most one value, overwriting any
                // earlier push. An absent action gets true, which has no effect because the
                // removal pass only touches present actions.
                _actionStates[(int)actionType] = !IsMultiple(actionType);
            }
        }
        
        /// <summary>
        /// Turns each surviving action into system commands. Camera input becomes one CameraUpdate
        /// built from axes, mouse and screen edges. Unit orders get a shift-queue parameter, and
        /// CurrentCancel picks one thing to close by priority. Dedicated cases cover the rest, and
        /// any other action falls back to its linked command with its own parameter.
        /// </summary>
        [BurstCompile]
        private struct PlayerActionConvertJob : IJob
        {
            /// <summary>
            /// Reads the settings singleton and the UI indicator singleton entity, so both have to
            /// exist. Screen size and real time are sampled once per update.
            /// </summary>
            public static void Run(UIInputHandler system, bool hasRayEnemy)
            {
                var currentSettings = system.GetSingleton<CurrentSettingsSingleton>();
                new PlayerActionConvertJob
                {
                    _uiIndicator = system.GetSingletonEntity<UiIndicatorsBufferSingleton>(),
                    _hasRayEnemy = hasRayEnemy,
                    _hasKeyMove = currentSettings.globalSettings.data.moveCameraKeys,
                    _hasBorderMove = currentSettings.globalSettings.data.screenMoveBorders,
                    _isEnableSandboxSpawn = GameState.SandboxCheatState.isSpawnEnable,
                    _hasSelection = GameState.SelectionCommonState.HasSelection,
                    _screenSize = new float2(Screen.width, Screen.height),
                    _screenBorder = currentSettings.globalSettings.data.screenMoveBordersSize,
                    _selectionCommonState = GameState.SelectionCommonState,
                    _commonState = GameState.CommonState,
                    _uiState = GameState.UIState,
                    _ray = GameState.RayState.Value,
                    _unitAction = GameState.UIState.unitActionType,
                    _unitCastAction = GameState.UIState.unitCastActionType,
                    _playerInputState = PlayerInputSystem.PlayerInputState,
                    _actionStates = system._actionStates,
                    _unitsState = GameState.SelectedUnitsState,
                    _cameraActions = system._cameraActions,
                    _playerActions = _playerActionContainer.PlayerActions,
                    _commandActionMap = system._actionCommandMap,
                    _systemCommands = system._systemCommands,
                    _hasUnitQueueCommand = system._hasUnitQueueCommand,
                    _cameraMoveData = system._cameraMoveData,
                    _hasSpell = GameState.CommonState.HasActiveSpell,
                    _magicCancelActions = system._magicCancelActions,
                    _objectId = system.GetComponentDataFromEntity<ObjectId>(true),
                    _uiIndicatorsBuffer = system.GetBufferFromEntity<UiIndicatorsBufferSingleton>(),
                    _inWinLoseProcess = GameState.CommonState.inWinOrLoseProcess,
                    _isAlternativeInput = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.inputPresetType == InputPresetType.Alternative,
                    _winLosePanelOpened = GameState.UIState.winLosePanelOpened,
                    _towerOutIndex = GameState.CommonState.towerOutIndex,
                    _fixedTime = UnityEngine.Time.realtimeSinceStartup,
                    _disbandHoldTime = GameState.Settings.globalSettings.data.disbandHoldTime,
                    _selectedBuildingsCount = GameState.SelectionCommonState.buildingsSelectedCount
                }.Run();
            }
            
            [ReadOnly] 
            private SelectionCommonState _selectionCommonState;
            
            [ReadOnly] 
            private bool _hasRayEnemy;
            
            [ReadOnly] 
            private bool _hasKeyMove;
            
            [ReadOnly] 
            private bool _hasBorderMove;

            [ReadOnly]
            private bool _isEnableSandboxSpawn;

            [ReadOnly] 
            private bool _hasSelection;

            [ReadOnly] 
            private float2 _screenSize;

            [ReadOnly] 
            private float2 _screenBorder;

            [ReadOnly] 
            private CommonState _commonState;

            [ReadOnly] 
            private UIState _uiState;

            [ReadOnly] 
            private RayState _ray;

            [ReadOnly]
            private UnitActionType _unitAction;

            [ReadOnly]
            private UnitCastActionType _unitCastAction;

            [ReadOnly] 
            private PlayerInputState _playerInputState;

            [ReadOnly] 
            private SelectedUnitsState _unitsState;

            /// <summary>
            /// The flags as the filter job left them. Only the spell and construction move flags
            /// are read here.
            /// </summary>
            [ReadOnly]
            private NativeArray<bool> _actionStates;

            [ReadOnly]
            private NativeParallelHashSet<int> _cameraActions;

            /// <summary>
            /// Holds only filtered actions by the time this job runs.
            /// </summary>
            [ReadOnly]
            private NativeParallelMultiHashMap<PlayerActionId, int> _playerActions;

            [ReadOnly]
            private NativeParallelHashMap<int, int> _commandActionMap;
            
            [ReadOnly]
            private bool _hasSpell;
            
            [ReadOnly]
            private bool _inWinLoseProcess;

            [ReadOnly]
            private bool _isAlternativeInput;

            [ReadOnly]
            private bool _winLosePanelOpened;
            
            [ReadOnly]
            private NativeParallelHashSet<int> _magicCancelActions;
            
            [ReadOnly] 
            private ComponentDataFromEntity<ObjectId> _objectId;

            [ReadOnly]
            private BufferFromEntity<UiIndicatorsBufferSingleton> _uiIndicatorsBuffer;

            [ReadOnly]
            private int _towerOutIndex;

            /// <summary>
            /// Real time since startup, compared with the dismiss button's hold start.
            /// </summary>
            [ReadOnly]
            private float _fixedTime;

            [ReadOnly]
            private float _disbandHoldTime;

            [ReadOnly]
            private int _selectedBuildingsCount;

            /// <summary>
            /// The entity holding the UI indicator buffer that CameraNextEvent searches.
            /// </summary>
            [ReadOnly]
            private Entity _uiIndicator;
            
            /// <summary>
            /// Output commands, shared with the produce job.
            /// </summary>
            private NativeParallelMultiHashMap<int, int> _systemCommands;
            /// <summary>
            /// Persists across updates and is shared by the five unit-order helpers that compute
            /// the shift parameter.
            /// </summary>
            private NativeReference<bool> _hasUnitQueueCommand;

            [WriteOnly]
            private NativeReference<CameraData> _cameraMoveData;

            public void Execute()
            {
                // Releasing shift closes an open queue with UnitSwitchAction 0 before this
                // update's actions are converted. An unshifted order in the same update then
                // starts with parameter 0.
                if (!_playerInputState.isShiftPress)
                {
                    if (_hasUnitQueueCommand.Value) 
                    {
                        _systemCommands.Add((int)SystemCommandType.UnitSwitchAction, 0);
                    }
                    _hasUnitQueueCommand.Value = false;
                }
                // Camera actions are converted here rather than in the loop below, which skips
                // them.
                ConvertCameraActions();
                // A GUI click off the minimap while tower-out mode is active leaves the mode with
                // TowerActionSwitch -1. This is skipped when a cancel arrives in the same update
                // or during win/lose.
                if (!_inWinLoseProcess && !_winLosePanelOpened &&
                    _playerInputState.hasOverGuiClick && !_playerInputState.isOverMinimap &&
                    _towerOutIndex >= 0 &&
                    !HasAction(PlayerActionType.CurrentCancel))
                {
                    _systemCommands.Add((int)SystemCommandType.TowerActionSwitch, -1);
                }
                
                // When the ground point under the cursor changes, the spell target and the
                // construction preview are moved with -1 even without a move action, provided
                // their flags were set. Both actions need linked commands, because the map indexer
                // is read without a check.
                if (_playerInputState.hasGroundChange)
                {
                    if (_actionStates[(int) PlayerActionType.SpellTargetMove] &&
                        !HasAction(PlayerActionType.SpellTargetMove))
                    {
                        _systemCommands.Add(_commandActionMap[(int) PlayerActionType.SpellTargetMove], -1);
                    }

                    if (_actionStates[(int) PlayerActionType.ConstructionMove] &&
                        !HasAction(PlayerActionType.ConstructionMove))
                    {
                        _systemCommands.Add(_commandActionMap[(int) PlayerActionType.ConstructionMove], -1);
                    }
                }
                
                // Pairs come out in the hash map's order, not the order of input. When several
                // shifted unit orders arrive together, this order decides which one opens the
                // queue.
                var array = _playerActions.GetKeyValueArrays(Allocator.Temp);
                for (var i = 0; i < array.Length; i++)
                {
                    var actionId = array.Keys[i];
                    var parameter = array.Values[i];
                    var actionValue = (int) actionId.ActionType;
                    // Adds CancelSpell once per matching entry, and each duplicate becomes its own
                    // command entity.
                    if (_magicCancelActions.Contains((int)actionId.ActionType)
                        && _hasSpell)
                    {
                        _systemCommands.Add((int)SystemCommandType.CancelSpell, -1);
                    }

                    if (_cameraActions.Contains((int) actionId.ActionType))
                    {
                        continue;
                    }

                    // For fast tower-out, the mode's index is used, but when the index is above
                    // 40, the action's own parameter is used instead.
                    var towerOutValue = _towerOutIndex > 40 ? parameter : _towerOutIndex;
                    switch (actionId.ActionType)
                    {
                        case PlayerActionType.CameraNextEvent:
                            // The parameter is replaced by the index of an UnderAttack indicator.
                            // Nothing is sent when there is none.
                            parameter = _uiIndicatorsBuffer[_uiIndicator].GetIndexByType(UIIndicatorType.UnderAttack);
                            if (parameter < 0)
                            {
                                continue;
                            }
                            _systemCommands.Add(_commandActionMap[actionValue], parameter);
                            continue;
                        case PlayerActionType.ConstructionAxisRotate:
                            // The wheel's sign picks the direction, and a zero wheel counts as
                            // Negative.
                            var value = _playerInputState.wheelDelta > 0 ? DirectionActionType.Positive : DirectionActionType.Negative;
                            _systemCommands.Add((int)SystemCommandType.ConstructionRotate, (int)value);
                            continue;
                        case PlayerActionType.ScreenSelect:
                            // A ScreenSelect is sent only when its parameter is 0 or less and the
                            // ray object has an ObjectId. It carries that object's id instead of
                            // the input parameter.
                            if (parameter > 0 || !_objectId.HasComponent(_ray.rayObject))
                            {
                                continue;
                            }
                            parameter = _objectId[_ray.rayObject].value;
                            _systemCommands.Add(_commandActionMap[actionValue], parameter);
                            continue;
                        case PlayerActionType.UnitAction:
                        case PlayerActionType.UnitFormationAction:
                        case PlayerActionType.UnitFormationActionDraw:
                            // The three unit action variants are translated by the current unit
                            // mode in ConvertUnitActions.
                            ConvertUnitActions(actionId.ActionType);
                            continue;
                        case PlayerActionType.ZombiesToConvert:
                            ConvertZombiesConvertAction();
                            continue;
                        case PlayerActionType.UnitCastAction:
                            ConvertUnitCastActions(actionId.ActionType);
                            continue;
                        case PlayerActionType.UnitFastMove:
                            ConvertFastMoveUnitActions();
                            continue;
                        case PlayerActionType.UnitFastFormationMove:
                            ConvertUnitFastFormationMove(actionValue);
                            continue;
                        case PlayerActionType.UnitTowerOut:
                            // Ignored while tower-out mode is already active. An own tower under
                            // the ray, not an enemy, means moving units from tower to tower.
                            if (_towerOutIndex >= 0)
                            {
                                continue;
                            }
                            if (_ray.state.Has(RayGameState.HasRay) &&
                                _ray.state.Has(RayGameState.IsRayTower) &&
                                !_ray.state.Has(RayGameState.IsRayEnemy))
                            {
                                _systemCommands.Add((int)SystemCommandType.TowerToTower, parameter);
                            }
                            else
                            {
                                _systemCommands.Add((int)SystemCommandType.UnitTowerOut, parameter);
                            }
                            continue;
                        case PlayerActionType.UnitPointTowerOutDraw:
                            // Uses the same index rule as towerOutValue: the mode's index, or the
                            // action's parameter when the index is above 40.
                            _systemCommands.Add((int)SystemCommandType.UnitPointTowerOutDraw,
                                _towerOutIndex > 40
                                    ? parameter
                                    : _towerOutIndex);
                            continue;
                        case PlayerActionType.UnitPointTowerOut:
                            _systemCommands.Add((int)SystemCommandType.UnitPointTowerOut,
                                _towerOutIndex > 40
                                    ? parameter
                                    : _towerOutIndex);
                            // Point tower-out and fast tower-out also send TowerActionSwitch -1
                            // after the order.
                            _systemCommands.Add((int)SystemCommandType.TowerActionSwitch, -1);
                            continue;
                        case PlayerActionType.UnitPointTowerFastOut:
                            if (_ray.state.Has(RayGameState.HasRay) &&
                                _ray.state.Has(RayGameState.IsRayTower) &&
                                !_ray.state.Has(RayGameState.IsRayEnemy))
                            {
                                _systemCommands.Add((int)SystemCommandType.TowerToTower, towerOutValue);
                            }
                            else
                            {
                                _systemCommands.Add((int)SystemCommandType.UnitPointTowerFastOut, towerOutValue);
                            }
                            _systemCommands.Add((int)SystemCommandType.TowerActionSwitch, -1);
                            continue;
                        case PlayerActionType.UnitFormationChange:
                            ConvertUnitFormationAction(false, parameter);
                            continue;
                        case PlayerActionType.UnitFormationChangeAdditional:
                            ConvertUnitFormationAction(true, parameter);
                            continue;
                        case PlayerActionType.UnitAbility:
                            ConvertUnitAbilityAction(parameter);
                            continue;
                        case PlayerActionType.MainMenu:
                            ConvertMenuActions(SystemCommandType.ToggleMainMenu);
                            continue;
                        case PlayerActionType.MissionPanel:
                            ConvertMenuActions(SystemCommandType.ToggleMissionPanel);
                            continue;
                        case PlayerActionType.ToggleFormationOrderPanel:
                            ConvertMenuActions(SystemCommandType.ToggleFormationOrderPanel);
                            continue;
                        case PlayerActionType.ResearchPanel:
                            ConvertMenuActions(SystemCommandType.ToggleResearchPanel);
                            continue;
                        case PlayerActionType.SandboxWavePanel:
                            ConvertMenuActions(SystemCommandType.ToggleSandboxWave);
                            continue;
                        case PlayerActionType.OpenBuildingShop:
                            // Opening the building shop clears the selection and forces the
                            // selection state to be rebuilt. No linked command is sent.
                            _systemCommands.Add((int)SystemCommandType.DeselectAll, 0);
                            _systemCommands.Add((int)SystemCommandType.ForceRebuildSelectionState, -1);
                            continue;
                        case PlayerActionType.CopyBuildingForConstruction:
                            _systemCommands.Add((int)SystemCommandType.CopyBuildingForConstruction, _selectionCommonState.id);
                            continue;
                        case PlayerActionType.ApplyUnitTrainerFlagLeft:
                        case PlayerActionType.ApplyUnitTrainerFlagRight:
                            // Applying either flag also queues CancelFlag to leave flag mode.
                            _systemCommands.Add((int) SystemCommandType.ApplyUnitTrainerFlag, 0);
                            _systemCommands.Add((int) SystemCommandType.CancelFlag, 0);
                            continue;
                        case PlayerActionType.ApplyWorkTargetLinkFlagLeft:
                        case PlayerActionType.ApplyWorkTargetLinkFlagRight:
                            _systemCommands.Add((int) SystemCommandType.ApplyWorkTargetLinkFlag, 0);
                            _systemCommands.Add((int) SystemCommandType.CancelFlag, 0);
                            continue;
                        case PlayerActionType.CurrentCancel:
                            ConvertCurrentCancel();
                            continue;
                        case PlayerActionType.SandboxSpawnBrushSwitchState:
                            // Entering brush mode cancels a held flag, construction or spell as
                            // needed, clears the selection and the unit action, and then passes
                            // the brush parameter through.
                            if (_commonState.hasLinkFlag || _commonState.hasUnitTrainerFlag)      
                                _systemCommands.Add((int)SystemCommandType.CancelFlag, 0);
                            if (_commonState.inConstruction)      
                                _systemCommands.Add((int)SystemCommandType.ConstructionCancel, 0);
                            if (_commonState.HasActiveSpell)      
                                _systemCommands.Add((int)SystemCommandType.CancelSpell, 0);
                            _systemCommands.Add((int)SystemCommandType.DeselectAll, 0);
                            _systemCommands.Add((int)SystemCommandType.UnitSwitchAction, 0);
                            _systemCommands.Add((int)SystemCommandType.SandboxSpawnBrushSwitchState, parameter);
                            continue;
                        case PlayerActionType.ChangeSpellType:
                            // Changing the spell type leaves flag, construction and sandbox spawn
                            // modes and any unit action before the new type is sent.
                            if (_commonState.hasLinkFlag || _commonState.hasUnitTrainerFlag)      
                                _systemCommands.Add((int)SystemCommandType.CancelFlag, 0);
                            if (_commonState.inConstruction)      
                                _systemCommands.Add((int)SystemCommandType.ConstructionCancel, 0);
                            if (_isEnableSandboxSpawn)
                                _systemCommands.Add((int)SystemCommandType.SandboxSpawnBrushSwitchState, -1);
                            _systemCommands.Add((int)SystemCommandType.UnitSwitchAction, 0);
                            _systemCommands.Add((int)SystemCommandType.ChangeCastSpellType, parameter);
                            continue;
                        case PlayerActionType.ConstructionSelectBuilding:
                            // Picking a building turns sandbox spawn mode off first.
                            if (_isEnableSandboxSpawn)
                                _systemCommands.Add((int)SystemCommandType.SandboxSpawnBrushSwitchState, -1);
                            _systemCommands.Add((int)SystemCommandType.ConstructionSelectBuilding, parameter);
                            continue;
                        case PlayerActionType.DismissUnit:
                            // StartDisband is sent in every update the action arrives. UnitDisband
                            // follows once the hold exceeds disbandHoldTime: with a start of 5.0
                            // and a hold time of 1.5, only StartDisband is sent at 6.4, and both
                            // are sent at 6.6.
                            _systemCommands.Add((int)SystemCommandType.StartDisband, 0);
                            if (_uiState.dismissButtonHoldStartTime > 0 && _fixedTime - _uiState.dismissButtonHoldStartTime > _disbandHoldTime)
                            {
                                _systemCommands.Add((int)SystemCommandType.UnitDisband, 0);
                            }
                            continue;
                        case PlayerActionType.DestroyBuilding:
                            // A single selected building is destroyed at once. With more than one,
                            // StartDisband is sent and destruction waits for the same hold as
                            // dismissal, and with none it also waits for the hold.
                            if (_selectedBuildingsCount > 1)
                                _systemCommands.Add((int)SystemCommandType.StartDisband, 0);
                            if ((_uiState.dismissButtonHoldStartTime > 0 && _fixedTime - _uiState.dismissButtonHoldStartTime > _disbandHoldTime)
                                || _selectedBuildingsCount == 1)
                            {
                                _systemCommands.Add((int)SystemCommandType.DestroyBuilding, 0);
                            }

                            continue;
                        case PlayerActionType.UnitStateAction:
                            // With shift, PlayerGuard maps to PlayerGuardStateSwitch with 1, and
                            // other states map to UnitStateAction. Without shift, the break falls
                            // through to the linked command.
                            if (_playerInputState.isShiftPress)
                            {
                                switch(parameter)
                                {
                                    case (int)UnitStateActionType.PlayerGuard:
                                        _systemCommands.Add((int)SystemCommandType.PlayerGuardStateSwitch, 1);
                                        break;
                                    default:
                                        _systemCommands.Add((int)SystemCommandType.UnitStateAction, parameter);
                                        break;
                                }
                                continue;
                            }
                            break;
                    }
                    // Actions without a dedicated case, or that break out of one, use their linked
                    // command if there is one. Unlinked actions produce nothing.
                    if (_commandActionMap.ContainsKey(actionValue))
                    {
                        _systemCommands.Add(_commandActionMap[actionValue], parameter);
                    }
                }
            }

            /// <summary>
            /// Builds one CameraData from key axes, screen-edge scrolling, mouse drag, rotation and
            /// wheel, and stores it for the produce job. CameraUpdate is queued only when the data
            /// isn't default.
            /// </summary>
            private void ConvertCameraActions()
            {
                if (_systemCommands.ContainsKey((int) SystemCommandType.CameraUpdate))
                {
                    return;
                }

                // While a formation, tower-out, north or town hall focus action is present, no
                // camera data is built, and _cameraMoveData stays at its reset value.
                if (HasAction(PlayerActionType.UnitFormationChange) ||
                    HasAction(PlayerActionType.UnitFormationAction) ||
                    HasAction(PlayerActionType.UnitFormationActionDraw))
                {
                    return;
                }

                if (HasAction(PlayerActionType.UnitFastFormationMove) ||
                    HasAction(PlayerActionType.UnitFastFormationMoveDraw))
                {
                    return;
                }

                if (HasAction(PlayerActionType.UnitTowerOut) ||
                    HasAction(PlayerActionType.UnitPointTowerOutDraw) ||
                    HasAction(PlayerActionType.UnitPointTowerOut))
                {
                    return;
                }

                if (HasAction(PlayerActionType.UnitPointTowerFastOut) || 
                    HasAction(PlayerActionType.CameraNorth) ||
                    HasAction(PlayerActionType.CameraTownHallFocus))
                {
                    return;
                }

                var data = default(CameraData);
                var move = int2.zero;
                // Key movement counts only when moveCameraKeys is enabled in the settings.
                if (_hasKeyMove)
                {
                    move += GetAxis(PlayerActionType.CameraStaticHorizontalMove,
                        PlayerActionType.CameraStaticVerticalMove);
                }

                var rotate =
                    GetAxis(PlayerActionType.CameraStaticHorizontalRotate,
                        PlayerActionType.CameraStaticVerticalRotate);
                // When present, the alternative rotate replaces the horizontal rotate axis.
                if (HasAction(PlayerActionType.CameraAlternativeStaticHorizontalRotate))
                {
                    rotate.x = GetAxis(PlayerActionType.CameraAlternativeStaticHorizontalRotate);
                }
                var cameraZoom = GetAxis(PlayerActionType.CameraStaticZoom);

                var mousePosition = _playerInputState.mousePosition;
                // Edge scrolling needs the setting on, the mouse inside the screen, no wheel zoom
                // and no middle button, and no cutscene, main menu, mission or sandbox panel, or
                // win/lose.
                if (!HasAction(PlayerActionType.CameraZoom) &&
                    !_playerInputState.isMiddleMousePress &&
                    _hasBorderMove && mousePosition.IsAllBetween((float2) 0, _screenSize) &&
                    !_uiState.cutsceneIsPlaying && !_uiState.mainMenuOpened && !_uiState.missionPanelOpened && !_inWinLoseProcess && !_uiState.sandboxWavePanelOpened)
                {
                    // borders holds the inner rectangle as (left, bottom, right, top), with the
                    // border size taken off each side.
                    var borders = new float4(_screenBorder, _screenSize - _screenBorder);
                    // The checks come out as (right, top, left, bottom) hits, and xzyw reorders
                    // them to (right, left, top, bottom) for the two axes. With a 1920×1080 screen
                    // and a border of 20, mouse (1910, 500) gives move.x += 1, and mouse (5, 1075)
                    // gives (-1, 1).
                    var mouseSideCheck = new bool4(mousePosition > borders.zw, mousePosition < borders.xy);
                    move += GetAxis(mouseSideCheck.xzyw);
                }

                // Wheel zoom is used only without key zoom, and not during construction axis
                // rotate, which reads the same wheel delta.
                data.isMouseZoom = cameraZoom == 0 && HasAction(PlayerActionType.CameraZoom) && 
                                   !HasAction(PlayerActionType.ConstructionAxisRotate);
                // Mouse drag applies only when no key or edge movement happened, and rotation
                // follows the same rule.
                data.isMouseMove = !math.any(move) && HasAction(PlayerActionType.CameraMove);
                data.isMouseRotate = !math.any(rotate) && HasAction(PlayerActionType.CameraRotation);

                // Key and edge values are clamped. For example, key right plus the right edge
                // gives 2 and moves at 1, while mouse deltas pass unclamped.
                data.move =  data.isMouseMove ? _playerInputState.mouseDelta : math.clamp(move, -1, 1);
                data.rotate =  data.isMouseRotate ? _playerInputState.mouseDelta : math.clamp(rotate, -1, 1);
                // Mouse zoom is only the wheel's sign: -1, 0 or 1.
                data.zoom = data.isMouseZoom ? math.sign(_playerInputState.wheelDelta) : math.clamp(cameraZoom, -1, 1);
                _cameraMoveData.Value = data;
                // An idle camera sends no command, although _cameraMoveData still holds the zero
                // data.
                if (data == default)
                {
                    return;
                }

                _systemCommands.Add((int)SystemCommandType.CameraUpdate, 0);
            }

            private void ConvertMenuActions(SystemCommandType systemCommandType)
            {
                // Menu toggles are dropped while the win/lose panel is open. Each toggle that is
                // sent is paired with a UI analytics record.
                if (_winLosePanelOpened)
                {
                    return;
                }
                _systemCommands.Add((int)systemCommandType, 0);
                _systemCommands.Add((int)SystemCommandType.RecordInputAnalytics, (int) InputGroupType.UI);
            }

            /// <summary>
            /// Sends a formation factor step, or a density step while ctrl is held.
            /// </summary>
            private void ConvertUnitFormationAction(bool useWheel, int parameter)
            {
                if (useWheel)
                {
                    // For the wheel variant, no wheel movement sends nothing. Otherwise the value
                    // is 1 for a negative wheel delta and 0 for a positive one.
                    if (math.abs(_playerInputState.wheelDelta) < float.Epsilon)
                    {
                        return;
                    }

                    parameter = _playerInputState.wheelDelta < 0 ? 1 : 0;
                }

                if (_playerInputState.isCtrlPress)
                {
                    _systemCommands.Add((int) SystemCommandType.UnitFormationDensity, parameter);
                }
                else
                {
                    _systemCommands.Add((int) SystemCommandType.UnitFormationFactor, parameter);
                }
            }

            /// <summary>
            /// Fast move uses parameter 0 without shift. With shift, the first queued order gets
            /// CB_PrimaryOpenGroup and sets the queue flag, and later ones get CB_Secondary. The
            /// order goes into a ship or tower when the selection fits, and is a plain move
            /// otherwise.
            /// </summary>
            private void ConvertFastMoveUnitActions()
            {
                var parameter = 0;
                if(_playerInputState.isShiftPress)
                {
                    if(_hasUnitQueueCommand.Value)
                    {
                        parameter = (int) PlayerCommandApply.CB_Secondary;
                    }
                    else
                    {
                        parameter = (int) PlayerCommandApply.CB_PrimaryOpenGroup;
                        _hasUnitQueueCommand.Value = true;
                    }
                }
                var canSwitch = false;
                // A ship under the ray is entered only when the selection has ship-capable units.
                if(_ray.state.Has(RayGameState.IsShip))
                {
                    canSwitch = _unitsState.state.Has(SelectedUnitGameState.ShipAvailable);
                }
                else if(_ray.state.Has(RayGameState.IsRayTower) || _ray.state.Has(RayGameState.IsRayEnemy))
                {
                    // For a tower or enemy under the ray, entering is allowed when any selected
                    // size class is accepted by the target, checked small, then middle, then big.
                    canSwitch = _unitsState.state.Has(SelectedUnitGameState.HasSmall) &&
                                _ray.state.Has(RayGameState.IsRayTowerAvailableSmallUnit);
                    if(!canSwitch)
                    {
                        canSwitch = _unitsState.state.Has(SelectedUnitGameState.HasMiddle) &&
                                    _ray.state.Has(RayGameState.IsRayTowerAvailableMiddleUnit);
                    }
                    if(!canSwitch)
                    {
                        canSwitch = _unitsState.state.Has(SelectedUnitGameState.HasBig) &&
                                    _ray.state.Has(RayGameState.IsRayTowerAvailableBigUnit);
                    }
                }

                if (!canSwitch)
                {
                    _systemCommands.Add((int)SystemCommandType.UnitMove, parameter);
                }
                else
                {
                    _systemCommands.Add((int)SystemCommandType.UnitToTower, parameter);
                    // Entering a tower ends the queue, so the next shifted order opens a new
                    // group.
                    _hasUnitQueueCommand.Value = false;
                }
            }

            private void ConvertUnitFastFormationMove(int actionValue)
            {
                int parameter = 0;
                if(_playerInputState.isShiftPress)
                {
                    if(_hasUnitQueueCommand.Value)
                    {
                        parameter = (int) PlayerCommandApply.CB_Secondary;
                    }
                    else
                    {
                        parameter = (int) PlayerCommandApply.CB_PrimaryOpenGroup;
                        _hasUnitQueueCommand.Value = true;
                    }
                }

                // Without a linked command nothing is sent, although the queue flag may already
                // have been set above.
                if (!_commandActionMap.ContainsKey(actionValue))
                {
                    return;
                }
                _systemCommands.Add(_commandActionMap[actionValue], parameter);
            }

            /// <summary>
            /// Sends the command for the current unit mode and action variant. The shift-queue
            /// parameter is computed the same way as for fast move.
            /// </summary>
            private void ConvertUnitActions(PlayerActionType actionType)
            {
                var parameter = 0;
                if(_playerInputState.isShiftPress)
                {
                    if(_hasUnitQueueCommand.Value)
                    {
                        parameter = (int) PlayerCommandApply.CB_Secondary;
                    }
                    else
                    {
                        parameter = (int) PlayerCommandApply.CB_PrimaryOpenGroup;
                        _hasUnitQueueCommand.Value = true;
                    }
                }
                
                switch (_unitAction)
                {
                    case UnitActionType.Move:
                        if (actionType == PlayerActionType.UnitAction)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitMove, parameter);
                        }
                        else if (actionType == PlayerActionType.UnitFormationAction)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitFormationMove, parameter);
                        }
                        else if (actionType == PlayerActionType.UnitFormationActionDraw)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitFormationMoveDraw, parameter);
                        }
                        break;
                    case UnitActionType.Patrol:
                        if (actionType == PlayerActionType.UnitAction)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitPatrol, parameter);
                        }
                        else if (actionType == PlayerActionType.UnitFormationAction)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitFormationPatrol, parameter);
                        }
                        else if (actionType == PlayerActionType.UnitFormationActionDraw)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitFormationPatrolDraw, parameter);
                        }
                        break;
                    case UnitActionType.Attack:
                        if (actionType == PlayerActionType.UnitAction)
                        {
                            // Sends UnitAttack when an enemy is under the ray and either the UI
                            // state's unit action isn't Attack or buildings are selected without
                            // units. Otherwise it sends UnitMoveAttack.
                            if (_hasRayEnemy && 
                                (_uiState.unitActionType != UnitActionType.Attack
                                 || (_selectedBuildingsCount > 0
                                 && _selectionCommonState.unitsSelectedCount == 0)))
                            {
                                _systemCommands.Add((int)SystemCommandType.UnitAttack, parameter);
                            }
                            else
                            {
                                _systemCommands.Add((int)SystemCommandType.UnitMoveAttack, parameter);
                            }
                        }
                        else if (actionType == PlayerActionType.UnitFormationAction)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitFormationMoveAttack, parameter);
                        }
                        else if (actionType == PlayerActionType.UnitFormationActionDraw)
                        {
                            _systemCommands.Add((int)SystemCommandType.UnitFormationMoveAttackDraw, parameter);
                        }
                        break;
                    case UnitActionType.AttackPoint:
                        // AttackPoint has no formation variants, so only UnitAction sends a
                        // command.
                        if(actionType == PlayerActionType.UnitAction)
                            _systemCommands.Add((int)SystemCommandType.UnitAttackPoint, parameter);
                        break;
                }
                // An unshifted order, except the draw variant, also leaves the unit mode with
                // UnitSwitchAction 0. Shifted orders keep the mode for further queued orders.
                if (parameter == 0 && actionType != PlayerActionType.UnitFormationActionDraw)
                {
                    _systemCommands.Add((int)SystemCommandType.UnitSwitchAction, 0);
                }
            }
            
            /// <summary>
            /// Sends ZombiesToConvert with the same shift-queue parameter rule as the other unit
            /// orders.
            /// </summary>
            private void ConvertZombiesConvertAction()
            {
                var parameter = 0;
                if(_playerInputState.isShiftPress)
                {
                    if(_hasUnitQueueCommand.Value)
                    {
                        parameter = (int) PlayerCommandApply.CB_Secondary;
                    }
                    else
                    {
                        parameter = (int) PlayerCommandApply.CB_PrimaryOpenGroup;
                        _hasUnitQueueCommand.Value = true;
                    }
                }

                _systemCommands.Add((int) SystemCommandType.ZombiesToConvert, parameter);
            }

            /// <summary>
            /// Only Heal has a cast command. Any other cast mode sends nothing but the switch
            /// below.
            /// </summary>
            private void ConvertUnitCastActions(PlayerActionType actionType)
            {
                var parameter = 0;
                if(_playerInputState.isShiftPress)
                {
                    if(_hasUnitQueueCommand.Value)
                    {
                        parameter = (int) PlayerCommandApply.CB_Secondary;
                    }
                    else
                    {
                        parameter = (int) PlayerCommandApply.CB_PrimaryOpenGroup;
                        _hasUnitQueueCommand.Value = true;
                    }
                }

                if (_unitCastAction == UnitCastActionType.Heal
                    && actionType == PlayerActionType.UnitCastAction)
                {
                    _systemCommands.Add((int) SystemCommandType.UnitCastHeal, parameter);
                }

                // An unshifted cast leaves cast mode, and a shifted one keeps it for further
                // queued casts.
                if (parameter == 0)
                {
                    _systemCommands.Add((int)SystemCommandType.UnitCastSwitchAction, 0);
                }
            }

            /// <summary>
            /// Unknown ability values send nothing. The two auto-cast abilities share UnitAutoCast
            /// and pass their buff type as the parameter, and the rest pass -1.
            /// </summary>
            private void ConvertUnitAbilityAction(int parameter)
            {
                var abilityType = (UnitAbilityType) parameter;
                switch (abilityType)
                {
                    case UnitAbilityType.HorseDose:
                        _systemCommands.Add((int)SystemCommandType.HorseDose, -1);
                        break;
                    case UnitAbilityType.ExplosiveArrows:
                        _systemCommands.Add((int)SystemCommandType.ExplosiveArrowsSkill, -1);
                        break;
                    case UnitAbilityType.AutoHeal:
                        _systemCommands.Add((int)SystemCommandType.UnitAutoCast, (int) (UnitBuffType.AutoHealPlayer));
                        break;
                    case UnitAbilityType.Berserk:
                        _systemCommands.Add((int)SystemCommandType.UnitBerserk, -1);
                        break;
                    case UnitAbilityType.Rage:
                        _systemCommands.Add((int)SystemCommandType.UnitRage, -1);
                        break;
                    case UnitAbilityType.MassHeal:
                        _systemCommands.Add((int)SystemCommandType.MassHeal, -1);
                        break;
                    case UnitAbilityType.BranderExplosion:
                        _systemCommands.Add((int)SystemCommandType.UnitBranderExplosion, -1);
                        break;
                    case UnitAbilityType.Speeds:
                        _systemCommands.Add((int)SystemCommandType.UnitSpeeds, -1);
                        break;
                    case UnitAbilityType.LastStand:
                        _systemCommands.Add((int)SystemCommandType.UnitLastStand, -1);
                        break;
                    case UnitAbilityType.PlayerResurrection:
                        _systemCommands.Add((int)SystemCommandType.PlayerResurrection, -1);
                        break;
                    case UnitAbilityType.PlayerAutoResurrection:
                        _systemCommands.Add((int)SystemCommandType.UnitAutoCast, (int) (UnitBuffType.PlayerAutoResurrection));
                        break;
                    case UnitAbilityType.PlayerSummon:
                        _systemCommands.Add((int)SystemCommandType.PlayerSummon, -1);
                        break;
                }
            }

            private void ConvertCurrentCancel()
            {
                // During win/lose without its panel, one cancel closes everything that is open,
                // ends construction, spells, flags and sandbox spawn, and deselects.
                if (_inWinLoseProcess && !_winLosePanelOpened)
                {
                    if (_uiState.cutsceneIsPlaying)
                    {
                        _systemCommands.Add((int) SystemCommandType.SkipCutScene, 0);
                    }
                    if (_uiState.mainMenuOpened)
                    {
                        ConvertMenuActions(SystemCommandType.ToggleMainMenu);
                    }
                    if (_uiState.sandboxWavePanelOpened)
                    {
                        ConvertMenuActions(SystemCommandType.ToggleSandboxWave);
                    }
                    if (_uiState.missionPanelOpened)
                    {
                        ConvertMenuActions(SystemCommandType.ToggleMissionPanel);
                    }
                    if (_uiState.researchWindowOpened)
                    {
                        ConvertMenuActions(SystemCommandType.ToggleResearchPanel);
                    }
                    if (_uiState.marketWindowOpened)
                    {
                        _systemCommands.Add((int)SystemCommandType.ToggleMarketPanel, 0);
                    }
                    if (_uiState.formationOrderPanelOpened)
                    {
                        _systemCommands.Add((int)SystemCommandType.ToggleFormationOrderPanel, 0);
                    }
                    if (_commonState.inConstruction)
                    {
                        _systemCommands.Add((int)SystemCommandType.ConstructionCancel, 0);
                    }
                    if (_commonState.HasActiveSpell)
                    {
                        _systemCommands.Add((int)SystemCommandType.CancelSpell, 0);
                    }
                    if (_commonState.hasLinkFlag || _commonState.hasUnitTrainerFlag)
                    {
                        _systemCommands.Add((int)SystemCommandType.CancelFlag, 0);
                    }
                    if (_isEnableSandboxSpawn)
                    {
                        _systemCommands.Add((int)SystemCommandType.SandboxSpawnBrushSwitchState, -1);
                    }

                    // The selection is always cleared in this case, even when nothing else was
                    // open.
                    _systemCommands.Add((int)SystemCommandType.DeselectAll, 0);
                            
                    return;
                }
                // Otherwise a cancel closes at most one thing, taken in the order below. For
                // example, with the research window open and a spell active, the first cancel
                // closes research and the next one cancels the spell.
                if (_uiState.cutsceneIsPlaying)
                {
                    _systemCommands.Add((int) SystemCommandType.SkipCutScene, 0);
                    return;
                }
                if (_uiState.mainMenuOpened)
                {
                    ConvertMenuActions(SystemCommandType.ToggleMainMenu);
                    return;
                }
                if (_uiState.missionPanelOpened)
                {
                    ConvertMenuActions(SystemCommandType.ToggleMissionPanel);
                    return;
                }
                // An open sandbox sub-menu is closed before the wave panel itself.
                if (_uiState.sandboxWavePanelOpened)
                {
                    if (!_uiState.sandboxSubPanelOpened)
                    {
                        ConvertMenuActions(SystemCommandType.ToggleSandboxWave);
                        return;
                    }
                    _systemCommands.Add((int)SystemCommandType.SandboxCloseSubMenu, 0);
                    return;
                }
                if (_uiState.researchWindowOpened)
                {
                    ConvertMenuActions(SystemCommandType.ToggleResearchPanel);
                    return;
                }
                if (_uiState.marketWindowOpened)
                {
                    _systemCommands.Add((int)SystemCommandType.ToggleMarketPanel, 0);
                    return;
                }
                if (_uiState.formationOrderPanelOpened)
                {
                    ConvertMenuActions(SystemCommandType.ToggleFormationOrderPanel);
                    return;
                }
                if (_commonState.inConstruction)
                {
                    _systemCommands.Add((int)SystemCommandType.ConstructionCancel, 0);
                    return;
                } 
                if (_isEnableSandboxSpawn)
                {
                    _systemCommands.Add((int)SystemCommandType.SandboxSpawnBrushSwitchState, -1);
                    return;
                }
                // Under the alternative preset, an open building category is left by rebuilding
                // the selection state.
                if (_isAlternativeInput && _uiState.currentBuildingCategoryIndex >= 0)
                {
                    _systemCommands.Add((int) SystemCommandType.ForceRebuildSelectionState, -1);
                    return;
                }
                if (_commonState.HasActiveSpell)
                {
                    _systemCommands.Add((int)SystemCommandType.CancelSpell, 0);
                    return;
                }
                if (_commonState.hasLinkFlag || _commonState.hasUnitTrainerFlag)
                {
                    _systemCommands.Add((int)SystemCommandType.CancelFlag, 0);
                    return;
                }

                // With the win/lose panel open, cancel skips the win/lose flow once nothing
                // earlier in the chain applied.
                if (_inWinLoseProcess && _winLosePanelOpened)
                {
                    _systemCommands.Add((int) SystemCommandType.SkipWinLose, 0);
                    return;
                }
                if (_unitAction != UnitActionType.None)
                {
                    _systemCommands.Add((int)SystemCommandType.UnitSwitchAction, 0);
                    return;
                }
                if (_unitCastAction != UnitCastActionType.None)
                {
                    _systemCommands.Add((int) SystemCommandType.UnitCastSwitchAction, 0);
                    return;
                }

                if (_towerOutIndex >= 0)
                {
                    _systemCommands.Add((int) SystemCommandType.TowerActionSwitch, -1);
                    return;
                }
                if (_hasSelection)
                {
                    _systemCommands.Add((int)SystemCommandType.DeselectAll, 0);
                    return;
                }
                // With nothing left to close, cancel opens the main menu, except under the
                // alternative preset or during win/lose.
                if (!_inWinLoseProcess && !_isAlternativeInput)
                {
                    ConvertMenuActions(SystemCommandType.ToggleMainMenu);
                }
            }

            /// <summary>
            /// Sums the action's direction values: +1 per Positive, -1 per Negative, and other
            /// values are ignored. For example, Positive, Positive, Negative gives 1, and an absent
            /// action gives 0.
            /// </summary>
            private int GetAxis(PlayerActionType x)
            {
                var actionType = new PlayerActionId(x);
                if (!_playerActions.ContainsKey(actionType))
                {
                    return 0;
                }

                var result = 0;
                var hasAxis = _playerActions.TryGetFirstValue(actionType, out var direction, out var iterator);
                while (hasAxis)
                {
                    var value = (DirectionActionType) direction;
                    switch (value)
                    {
                        case DirectionActionType.Positive:
                        {
                            result++;
                            break;
                        }
                        case DirectionActionType.Negative:
                        {
                            result--;
                            break;
                        }
                    }

                    hasAxis = _playerActions.TryGetNextValue(out direction, ref iterator);
                }

                return result;
            }

            /// <summary>
            /// Pairs two axis actions into a vector, for example horizontal and vertical movement.
            /// </summary>
            private int2 GetAxis(PlayerActionType x, PlayerActionType y)
            {
                return new int2(GetAxis(x), GetAxis(y));
            }

            /// <summary>
            /// Turns two opposing hits into -1, 0 or 1. Both true cancel out to 0.
            /// </summary>
            private int GetAxis(bool p, bool n)
            {
                return (p ? 1 : 0) + (n ? -1 : 0);
            }

            /// <summary>
            /// Uses x and y for the horizontal pair and z and w for the vertical pair.
            /// </summary>
            private int2 GetAxis(bool4 x)
            {
                return new int2(GetAxis(x.x, x.y), GetAxis(x.z, x.w));
            }

            /// <summary>
            /// In this job, the map holds only actions that passed filtering.
            /// </summary>
            private bool HasAction(PlayerActionType actionType) =>
                _playerActions.ContainsKey((PlayerActionId) actionType);
        }
        
        /// <summary>
        /// The archetype and parameter flags for one command type. It is built once in
        /// FillCommandMap and read by the produce job for each command it creates.
        /// </summary>
        private readonly struct CommandAction
        {
            public readonly EntityArchetype Archetype;
            public readonly CommandParameterType ParameterType;

            public CommandAction(EntityArchetype archetype, CommandParameterType parameterType)
            {
                Archetype = archetype;
                ParameterType = parameterType;
            }
        }
        
        /// <summary>
        /// Creates the command entities. Each queued command with an archetype becomes one entity
        /// through the command buffer, and its components are filled from the command's value, this
        /// update's input state or the camera data, according to the flags.
        /// </summary>
        [BurstCompile]
        private struct SystemCommandProduceJob : IJob
        {
            /// <summary>
            /// Passes the system's command buffer, so the entities appear only when
            /// OnUpdateSimulation plays it back.
            /// </summary>
            public static void Run(UIInputHandler system, EntityCommandBuffer ecb)
            {
                new SystemCommandProduceJob
                {
                    _playerInputState = PlayerInputSystem.PlayerInputState,
                    _cameraMoveData = system._cameraMoveData,
                    _systemCommands = system._systemCommands,
                    _actionCommandMap = system._commandMap,
                    _ecb = ecb
                }.Run();
            }

            [ReadOnly] 
            private PlayerInputState _playerInputState;
            
            [ReadOnly] 
            private NativeReference<CameraData> _cameraMoveData;

            [ReadOnly] 
            private NativeParallelMultiHashMap<int, int> _systemCommands;

            [ReadOnly] 
            private NativeParallelHashMap<int, CommandAction> _actionCommandMap;

            [WriteOnly] 
            private EntityCommandBuffer _ecb;

            public void Execute()
            {
                // The array follows the hash map's order, not the order in which the commands were
                // added.
                var systemCommands = _systemCommands.GetKeyValueArrays(Allocator.Temp);
                for (var i = 0; i < systemCommands.Length; i++)
                {
                    var actionCommand = systemCommands.Keys[i];
                    // Commands with no archetype, because their member lacks a tag type or the
                    // attribute, are skipped.
                    if (!_actionCommandMap.ContainsKey(actionCommand))
                    {
                        continue;
                    }
                    var value = systemCommands.Values[i];
                    var commandAction = _actionCommandMap[actionCommand];
                    // One entity per key-value pair, duplicates included. The next update's query
                    // destroys it, so each command entity lasts one update.
                    var commandEntity = _ecb.CreateEntity(commandAction.Archetype);
                    // ActionParameter takes the command's value. The other flags read the input
                    // state captured in Run or the camera data.
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.ActionParameter))
                    {
                        _ecb.SetComponent(commandEntity, CommandParameterData.Get(value));
                    }
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.GroundPosition))
                    {
                        _ecb.SetComponent(commandEntity, CommandGroundPositionData.Get(_playerInputState.groundPosition));
                    }
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.CameraParameters))
                    {
                        _ecb.SetComponent(commandEntity, CameraUpdateData.Get(_cameraMoveData.Value));
                    }
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.RayEntityParameter))
                    {
                        _ecb.SetComponent(commandEntity, new CommandTargetData
                        {
                            value = _playerInputState.rayObject
                        });
                    }
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.ScreenRect))
                    {
                        _ecb.SetComponent(commandEntity, ScreenRectCommandData.Get(_playerInputState.screenRect));
                    }
                    // Written after GroundPosition, so with both flags set, the component holds
                    // the bound position.
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.BoundGroundPosition))
                    {
                        _ecb.SetComponent(commandEntity, CommandGroundPositionData.Get(_playerInputState.boundGroundPosition));
                    }
                    if (HasFlag(commandAction.ParameterType, CommandParameterType.BoundGroundDirection))
                    {
                        _ecb.SetComponent(commandEntity, CommandGroundDirectionData.Get(_playerInputState.boundGroundDirection));
                    }
                }
            }
        }
    }
}
