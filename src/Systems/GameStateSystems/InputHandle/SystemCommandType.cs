/*
 * Defines the system commands that input handling can issue, and uses attributes to pair each
 * command with the component type that carries it and with the kinds of input that component
 * needs. The CommandParameter attribute names the input kinds, joined with bitwise OR when a
 * command needs more than one, and the command type. CommandActionLink ties a command to a
 * PlayerActionType. Many members have both attributes, some have only CommandParameter, and two
 * have neither. Several members share one command type and differ only in the input kinds they
 * list, so the member, not the type, decides which inputs are gathered.
 */
using System;
using Systems.InputSystems.PlayerActionGroups;
using Components;
using Components.Commands;
using Components.Commands.SelectionCommands;
using Components.Commands.SpellCommands;
using Components.Commands.UnitCommands;
using Components.RawComponents.UIComponents;
using Components.Commands.ConstructionCommands;
using Components.Commands.CameraCommands;
using Components.Commands.ResearchCommands;
using Components.Commands.BuildingCommands;
using Components.Commands.SquadCommands;

namespace Systems.GameStateSystems.InputHandle
{
    /// <summary>
    /// No member is given an explicit value, so each one is numbered by its position from zero:
    /// FastSaveLoad is 0, TimeControl is 1 and HealthBar is 2. Inserting a member after TimeControl
    /// would make HealthBar 3 and move every later member up by one, which changes the meaning of
    /// any number already stored or serialized. New members therefore belong at the end.
    /// </summary>
    [Serializable]
    public enum SystemCommandType
    {
        /// <summary>
        /// Fast save and load needs only the action parameter and is linked to the FastGameSaveLoad
        /// player action.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(FastSaveLoadCommand))]
        [CommandActionLink(PlayerActionType.FastGameSaveLoad)]
        FastSaveLoad,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(TimeControlCommand))]
        [CommandActionLink(PlayerActionType.GameTimeControl)]
        TimeControl,
        /// <summary>
        /// The member and action names differ here: HealthBar is linked to the ExtraInfo player
        /// action and is carried by ShowBarCommand.
        /// </summary>
        [CommandActionLink(PlayerActionType.ExtraInfo)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ShowBarCommand))]
        HealthBar,
        /// <summary>
        /// The three squad members, create, add and remove, each take only the action parameter and
        /// each has its own command type and player action.
        /// </summary>
        [CommandActionLink(PlayerActionType.GroupSquad)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SquadCreateCommand))]
        SquadCreate,
        [CommandActionLink(PlayerActionType.AddSquad)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SquadAddCommand))]
        SquadAdd,
        [CommandActionLink(PlayerActionType.RemoveSquad)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SquadRemoveCommand))]
        SquadRemove,
        /// <summary>
        /// CameraUpdate is the only member that uses the CameraParameters kind. Its carrier type,
        /// CameraUpdateData, does not follow the Command naming used elsewhere, and no player
        /// action is linked to it.
        /// </summary>
        [CommandParameter(CommandParameterType.CameraParameters, typeof(CameraUpdateData))]
        CameraUpdate,
        /// <summary>
        /// The save-slot and load-slot members form a pair. Each takes the action parameter and
        /// links to its own camera position action.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(CameraSaveSlotCommand))]
        [CommandActionLink(PlayerActionType.CameraSavePosition)]
        CameraSaveSlot,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(CameraLoadSlotCommand))]
        [CommandActionLink(PlayerActionType.CameraLoadPosition)]
        CameraLoadSlot,
        /// <summary>
        /// This member uses the same command type as ClickUIIndicatorLeft but links to the
        /// CameraNextEvent action, so two different player actions end up building the same kind of
        /// command component.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ClickUIIndicatorLeftCommand))]
        [CommandActionLink(PlayerActionType.CameraNextEvent)]
        CameraNextEvent,
        /// <summary>
        /// The town hall focus lists Non as its only kind. In this enum, Non is never combined with
        /// any other kind.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(CameraTownHallFocusCommand))]
        [CommandActionLink(PlayerActionType.CameraTownHallFocus)]
        CameraTownHallFocus,
        /// <summary>
        /// Squad camera focus links to the SelectFocusSquad action and not to an action named after
        /// the camera.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(CameraSquadFocusCommand))]
        [CommandActionLink(PlayerActionType.SelectFocusSquad)]
        CameraSquadFocus,
        [CommandActionLink(PlayerActionType.CameraNorth)]
        [CommandParameter(CommandParameterType.Non, typeof(CameraNorthRotationCommand))]
        CameraNorth,
        [CommandActionLink(PlayerActionType.CameraFollowUnit)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(CameraFollowCommand))]
        CameraFollowUnit,
        /// <summary>
        /// SingleSelect combines ActionParameter with RayEntityParameter, so one click gathers both
        /// the action value and the entity under the ray.
        /// </summary>
        [CommandActionLink(PlayerActionType.SingleSelect)]
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.RayEntityParameter,
            typeof(ObjectSelectCommand))]
        SingleSelect,
        /// <summary>
        /// Screen-wide type selection lists only RayEntityParameter. ScreenSelectToggle,
        /// ScreenSelectAdd and FastUnitTypeSelection list the same single kind, each with its own
        /// command type.
        /// </summary>
        [CommandActionLink(PlayerActionType.ScreenSelect)]
        [CommandParameter(CommandParameterType.RayEntityParameter, typeof(SelectScreenTypeCommand))]
        ScreenSelect,
        /// <summary>
        /// The bound selection is split into two steps. BoundSelect lists Non, while BoundPreSelect
        /// below is the only member in the enum that uses the ScreenRect kind.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(BorderSelectCommand))]
        [CommandActionLink(PlayerActionType.BoundSelect)]
        BoundSelect,
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.ScreenRect,
            typeof(BorderPreSelectCommand))]
        [CommandActionLink(PlayerActionType.BoundPreSelect)]
        BoundPreSelect,
        /// <summary>
        /// Selecting units on screen and selecting all units both list Non, so neither gathers any
        /// input beyond the command itself.
        /// </summary>
        [CommandActionLink(PlayerActionType.ScreenUnitSelect)]
        [CommandParameter(CommandParameterType.Non, typeof(SelectScreenUnitCommand))]
        UnitScreenSelect,
        [CommandParameter(CommandParameterType.Non, typeof(SelectTotalUnitCommand))]
        [CommandActionLink(PlayerActionType.TotalUnitSelect)]
        UnitTotalSelect,
        /// <summary>
        /// Next-building and all-building selection both take the action parameter.
        /// </summary>
        [CommandActionLink(PlayerActionType.SelectBuildingNext)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SelectNextBuildingCommand))]
        NextBuildingSelect,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SelectTotalBuildingCommand))]
        [CommandActionLink(PlayerActionType.SelectBuildingAll)]
        TotalBuildingSelect,
        /// <summary>
        /// DeselectAll lists Non. The three ID-based deselect variants that follow each take the
        /// action parameter instead.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(DeselectAllCommand))]
        [CommandActionLink(PlayerActionType.DeselectAll)]
        DeselectAll,
        [CommandActionLink(PlayerActionType.DeselectAllWithId)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(DeselectAllWithIDCommand))]
        DeselectAllWithId,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(DeselectAllButIDCommand))]
        [CommandActionLink(PlayerActionType.DeselectAllButId)]
        DeselectAllButId,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(DeselectOneWithIDCommand))]
        [CommandActionLink(PlayerActionType.DeselectOneWithId)]
        DeselectOneWithId,
        [CommandActionLink(PlayerActionType.SelectSquad)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SelectSquadCommand))]
        SelectSquad,
        /// <summary>
        /// Each UI panel toggle lists Non and is carried by its own UIBridge command type.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleMainMenu))]
        [CommandActionLink(PlayerActionType.MainMenu)]
        ToggleMainMenu,
        [CommandActionLink(PlayerActionType.StatisticPanel)]
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleStatisticPanel))]
        ToggleStatisticPanel,
        /// <summary>
        /// The research, mission and formation order panel toggles have no CommandActionLink, so no
        /// player action is tied to them through this enum.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleResearchPanel))]
        ToggleResearchPanel,
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleMissionPanel))]
        ToggleMissionPanel,
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleFormationOrderPanel))]
        ToggleFormationOrderPanel,
        [CommandActionLink(PlayerActionType.MarketPanel)]
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleMarketPanel))]
        ToggleMarketPanel,
        /// <summary>
        /// Choosing a construction shop category takes the action parameter, unlike the panel
        /// toggles above it.
        /// </summary>
        [CommandActionLink(PlayerActionType.SelectConstructionCategory)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UIBridgeCommandSelectBuildingShopCategory))]
        SelectConstructionCategory,
        [CommandParameter(CommandParameterType.Non, typeof(MarketDealCommand))]
        [CommandActionLink(PlayerActionType.ApplyMarketDeal)]
        ApplyMarketDeal,
        /// <summary>
        /// SkipCutScene and SkipWinLose carry no action link.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandSkipCutScene))]
        SkipCutScene,
        /// <summary>
        /// The next tutorial step is carried by TutorialGoToNextTrigger, whose name does not end in
        /// Command like most of the other types.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(TutorialGoToNextTrigger))]
        [CommandActionLink(PlayerActionType.NextTutorialStep)]
        NextTutorialStep,
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandSkipWinLose))]
        SkipWinLose,
        /// <summary>
        /// ClickUIIndicatorLeftCommand also serves CameraNextEvent, so this member and that one
        /// differ only in their linked action.
        /// </summary>
        [CommandActionLink(PlayerActionType.ClickUIIndicatorLeft)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ClickUIIndicatorLeftCommand))]
        ClickUIIndicatorLeft,
        [CommandActionLink(PlayerActionType.ClickUIIndicatorRight)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ClickUIIndicatorRightCommand))]
        ClickUIIndicatorRight,
        /// <summary>
        /// The minimap click lists Non even though it is a click, so no ground position or ray
        /// entity is requested through this attribute.
        /// </summary>
        [CommandActionLink(PlayerActionType.MinimapClick)]
        [CommandParameter(CommandParameterType.Non, typeof(MinimapClickCommand))]
        ClickUIMinimap,
#pragma warning disable 618
        [CommandActionLink(PlayerActionType.MissionPanelInfoToggle)]
        [CommandParameter(CommandParameterType.Non, typeof(MissionPanelInfoToggleCommand))]
        MissionPanelInfoToggle,
#pragma warning restore 618
        /// <summary>
        /// Copying a building for construction takes the action parameter and is carried by a
        /// UIBridge command type.
        /// </summary>
        [CommandActionLink(PlayerActionType.CopyBuildingForConstruction)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UIBridgeCommandCopyBuildingForConstructionCommand))]
        CopyBuildingForConstruction,
        /// <summary>
        /// Moving a construction preview lists only GroundPosition, without ActionParameter.
        /// </summary>
        [CommandActionLink(PlayerActionType.ConstructionMove)]
        [CommandParameter(CommandParameterType.GroundPosition, typeof(ConstructionMoveCommand))]
        ConstructionMove,
        /// <summary>
        /// Construction build and cancel both list Non. The total cancel member after them has no
        /// action link.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(ConstructionBuildCommand))]
        [CommandActionLink(PlayerActionType.ConstructionBuild)]
        ConstructionBuild,
        [CommandActionLink(PlayerActionType.ConstructionCancel)]
        [CommandParameter(CommandParameterType.Non, typeof(ConstructionCancelCommand))]
        ConstructionCancel,
        [CommandParameter(CommandParameterType.Non, typeof(ConstructionCancelTotalCommand))]
        ConstructionTotalCancel,
        /// <summary>
        /// Rotating a construction takes the action parameter and is linked to the
        /// ConstructionRotate action.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ConstructionRotateCommand))]
        [CommandActionLink(PlayerActionType.ConstructionRotate)]
        ConstructionRotate,
        /// <summary>
        /// Selecting a building for construction takes the action parameter but has no action link.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ConstructionSelectCommand))]
        ConstructionSelectBuilding,
        /// <summary>
        /// The switch-action, cast-switch-action and state-action members each take only the action
        /// parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitSwitchActionCommand))]
        [CommandActionLink(PlayerActionType.UnitSwitchAction)]
        UnitSwitchAction,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitCastSwitchActionCommand))]
        [CommandActionLink(PlayerActionType.UnitCastSwitchAction)]
        UnitCastSwitchAction,
        [CommandActionLink(PlayerActionType.UnitStateAction)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitSwitchStateCommand))]
        UnitStateAction,
        /// <summary>
        /// CancelUndeadConversion has an action link. ZombiesToConvert has none and adds a ray
        /// entity to the action parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(CancelUndeadConversionCommand))]
        [CommandActionLink(PlayerActionType.CancelUndeadConversion)]
        CancelUndeadConversion,
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.RayEntityParameter,
            typeof(ZombiesToConvertCommand))]
        ZombiesToConvert,
        /// <summary>
        /// UnitMove, UnitFormationMove and UnitFormationMoveDraw all build UnitMoveCommand. This
        /// plain move asks for one GroundPosition. The formation move swaps it for a bound position
        /// plus a bound direction. The draw variant asks for those same three kinds plus
        /// UpdateView.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.GroundPosition,
            typeof(UnitMoveCommand))]
        UnitMove,
        /// <summary>
        /// In every member of this enum, BoundGroundPosition appears together with
        /// BoundGroundDirection and ActionParameter. This formation move is linked to the
        /// UnitFastFormationMove action.
        /// </summary>
        [CommandActionLink(PlayerActionType.UnitFastFormationMove)]
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
                          CommandParameterType.BoundGroundDirection, typeof(UnitMoveCommand))]
        UnitFormationMove,
        /// <summary>
        /// UpdateView appears in four members, this one and the patrol, move-attack and tower-out
        /// draw variants, and each time only on top of the three bound formation kinds.
        /// </summary>
        [CommandParameter(
            CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
            CommandParameterType.BoundGroundDirection | CommandParameterType.UpdateView, typeof(UnitMoveCommand))]
        [CommandActionLink(PlayerActionType.UnitFastFormationMoveDraw)]
        UnitFormationMoveDraw,
        /// <summary>
        /// Casting heal on a unit combines the action parameter with the entity under the ray.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.RayEntityParameter,
            typeof(UnitCastHealCommand))]
        UnitCastHeal,
        /// <summary>
        /// The patrol trio mirrors the move trio: ground point, bound formation, and bound
        /// formation with view update. All three share UnitPatrolCommand, and none of them has an
        /// action link.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.GroundPosition,
            typeof(UnitPatrolCommand))]
        UnitPatrol,
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
                          CommandParameterType.BoundGroundDirection, typeof(UnitPatrolCommand))]
        UnitFormationPatrol,
        [CommandParameter(
            CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
            CommandParameterType.BoundGroundDirection | CommandParameterType.UpdateView, typeof(UnitPatrolCommand))]
        UnitFormationPatrolDraw,
        /// <summary>
        /// Targeted attack takes the action parameter plus a ray entity and is linked to the
        /// UnitFastAttack action.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.RayEntityParameter,
            typeof(UnitAttackCommand))]
        [CommandActionLink(PlayerActionType.UnitFastAttack)]
        UnitAttack,
        /// <summary>
        /// The move-attack trio follows the same three-step pattern as move and patrol, built on
        /// UnitMoveAttackCommand.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.GroundPosition,
            typeof(UnitMoveAttackCommand))]
        UnitMoveAttack,
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
                          CommandParameterType.BoundGroundDirection
                , typeof(UnitMoveAttackCommand))]
        UnitFormationMoveAttack,
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
                          CommandParameterType.BoundGroundDirection | CommandParameterType.UpdateView,
            typeof(UnitMoveAttackCommand))]
        UnitFormationMoveAttackDraw,
        /// <summary>
        /// Attacking a point lists only GroundPosition, without ActionParameter, unlike UnitAttack.
        /// </summary>
        [CommandParameter(CommandParameterType.GroundPosition, typeof(UnitAttackPointCommand))]
        UnitAttackPoint,
        /// <summary>
        /// The formation factor and density updates each take only the action parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UpdateFormationFactorCommand))]
        UnitFormationFactor,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UpdateFormationDensityCommand))]
        UnitFormationDensity,
        /// <summary>
        /// Sending units into a tower uses a ray entity to pick the target.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.RayEntityParameter
            , typeof(UnitToTowerCommand))]
        UnitToTower,
        /// <summary>
        /// UnitOutTowerCommand is shared by five members: this one, UnitPointTowerOut,
        /// UnitPointTowerOutDraw, UnitPointTowerFastOut and TowerToTower. They differ only in their
        /// parameter kinds. This one takes just the action parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitOutTowerCommand))]
        UnitTowerOut,
        /// <summary>
        /// Leaving a tower toward a point uses the bound formation position and direction, just as
        /// the formation moves do.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
                          CommandParameterType.BoundGroundDirection, typeof(UnitOutTowerCommand))]
        UnitPointTowerOut,
        /// <summary>
        /// These unit abilities list Non and have no action link, as do HorseDose,
        /// ExplosiveArrowsSkill, PlayerResurrection, MassHeal and PlayerSummon further down.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UnitDisbandCommand))]
        UnitDisband,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitAutoCastCommand))]
        UnitAutoCast,
        [CommandParameter(CommandParameterType.Non, typeof(UnitBerserkCommand))]
        UnitBerserk,
        [CommandParameter(CommandParameterType.Non, typeof(UnitBranderExplosionCommand))]
        UnitBranderExplosion,
        [CommandParameter(CommandParameterType.Non, typeof(UnitRageCommand))]
        UnitRage,
        [CommandParameter(CommandParameterType.Non, typeof(UnitLastStandCommand))]
        UnitLastStand,
        [CommandParameter(CommandParameterType.Non, typeof(UnitSpeedsCommand))]
        UnitSpeeds,
        /// <summary>
        /// CurseGround lists Non even though its name refers to ground, so no ground position is
        /// requested here.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(CurseGroundCommand))]
        [CommandActionLink(PlayerActionType.CurseGround)]
        CurseGround,
        /// <summary>
        /// Building upgrade and its cancel both list Non and each links to its own action.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(BuildingUpgradeCommand))]
        [CommandActionLink(PlayerActionType.UpgradeBuilding)]
        UpgradeBuilding,
        [CommandParameter(CommandParameterType.Non, typeof(BuildingCancelUpgradeCommand))]
        [CommandActionLink(PlayerActionType.CancelUpgradeBuilding)]
        CancelUpgradeBuilding,
        /// <summary>
        /// The worker distribution limit and radius changes take the action parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(WorkersDistributionLimitChangeCommand))]
        [CommandActionLink(PlayerActionType.WorkerDistributionLimit)]
        WorkerDistributionLimit,
        [CommandActionLink(PlayerActionType.WorkersRadiusChange)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(WorkersRadiusChangeCommand))]
        WorkersRadiusChange,
        /// <summary>
        /// TowerActionSwitch links to the TowerOutSwitchState action.
        /// </summary>
        [CommandActionLink(PlayerActionType.TowerOutSwitchState)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(TowerActionSwitchCommand))]
        TowerActionSwitch,
        [CommandActionLink(PlayerActionType.TowerSwitchPlace)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(TowerSwitchPlaceCommand))]
        TowerSwitchPlace,
        /// <summary>
        /// Raising the work target link flag lists Non. Applying it, below, requests both a ground
        /// position and a ray entity.
        /// </summary>
        [CommandActionLink(PlayerActionType.WorkTargetLinkFlag)]
        [CommandParameter(CommandParameterType.Non, typeof(WorkLinkFlagActionCommand))]
        WorkTargetLinkFlag,
        /// <summary>
        /// WorkLinkSetCommand serves both this member and ResetWorkTargetLinkFlag. Applying gathers
        /// a point and an entity, while resetting lists Non, so only the member tells the two uses
        /// apart.
        /// </summary>
        [CommandParameter(CommandParameterType.GroundPosition | CommandParameterType.RayEntityParameter
            , typeof(WorkLinkSetCommand))]
        ApplyWorkTargetLinkFlag,
        [CommandActionLink(PlayerActionType.ResetLinkFlag)]
        [CommandParameter(CommandParameterType.Non, typeof(WorkLinkSetCommand))]
        ResetWorkTargetLinkFlag,
        /// <summary>
        /// The trainer flag follows the same flag pattern. Raising it lists Non, and both applying
        /// and moving it request a GroundPosition, but only the move has an action link.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UnitTrainerFlagActionCommand))]
        [CommandActionLink(PlayerActionType.UnitTrainerFlag)]
        UnitTrainerFlag,
        [CommandParameter(CommandParameterType.GroundPosition, typeof(UnitTrainerFlagSetCommand))]
        ApplyUnitTrainerFlag,
        [CommandActionLink(PlayerActionType.MoveUnitTrainerFlag)]
        [CommandParameter(CommandParameterType.GroundPosition, typeof(UnitTrainerFlagMoveCommand))]
        MoveUnitTrainerFlag,
        /// <summary>
        /// A single CancelFlag member, listing Non, stands beside both flag groups.
        /// </summary>
        [CommandActionLink(PlayerActionType.CancelFlag)]
        [CommandParameter(CommandParameterType.Non, typeof(CancelFlagCommand))]
        CancelFlag,
        /// <summary>
        /// Starting and cancelling training each take the action parameter.
        /// </summary>
        [CommandActionLink(PlayerActionType.StartTrainUnit)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitTrainCommand))]
        StartTrain,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitTrainCancelCommand))]
        [CommandActionLink(PlayerActionType.CancelTrainUnit)]
        CancelTrain,
        /// <summary>
        /// Per-building repair and auto-repair list Non. AutoRepair further down is a separate
        /// global member that takes the action parameter.
        /// </summary>
        [CommandActionLink(PlayerActionType.RepairBuilding)]
        [CommandParameter(CommandParameterType.Non, typeof(BuildingRepairCommand))]
        RepairBuilding,
        [CommandParameter(CommandParameterType.Non, typeof(BuildingAutoRepairCommand))]
        [CommandActionLink(PlayerActionType.AutoRepairBuilding)]
        AutoRepairBuilding,
        /// <summary>
        /// Toggling one gate lists Non. Opening or closing all gates takes the action parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(GateToggleCommand))]
        [CommandActionLink(PlayerActionType.GateToggleBuilding)]
        GateToggleBuilding,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(GateAllOpenCloseCommand))]
        [CommandActionLink(PlayerActionType.AllGateOpenClose)]
        AllGateOpenClose,
        /// <summary>
        /// Raising build priority is carried by BuildingQueueUpCommand and linked to the
        /// UpBuildPriority action.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(BuildingQueueUpCommand))]
        [CommandActionLink(PlayerActionType.UpBuildPriority)]
        BuildPriorityUp,
        /// <summary>
        /// Destroying a building has no action link.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(BuildingDestroyCommand))]
        DestroyBuilding,
        [CommandActionLink(PlayerActionType.TogglePauseBuild)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(BuildingConstructionPauseCommand))]
        TogglePauseBuild,
        [CommandActionLink(PlayerActionType.AutoRepair)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(AutoRepairGlobalCommand))]
        AutoRepair,
        /// <summary>
        /// Resource restriction takes the action parameter and links to SetResourceRestriction.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ResourceRestrictionCommand))]
        [CommandActionLink(PlayerActionType.SetResourceRestriction)]
        ResourceRestriction,
        /// <summary>
        /// For spells, type change takes the action parameter, casting and moving the target take a
        /// GroundPosition, and cancelling lists Non.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SpellTypeChangeCommand))]
        [CommandActionLink(PlayerActionType.ChangeSpellType)]
        ChangeCastSpellType,
        [CommandParameter(CommandParameterType.GroundPosition, typeof(SpellCastCommand))]
        [CommandActionLink(PlayerActionType.SpellTargetCast)]
        CastSpell,
        [CommandActionLink(PlayerActionType.SpellTargetMove)]
        [CommandParameter(CommandParameterType.GroundPosition, typeof(SpellTargetMoveCommand))]
        MoveSpellTarget,
        [CommandParameter(CommandParameterType.Non, typeof(SpellCancelCommand))]
        [CommandActionLink(PlayerActionType.CancelSpell)]
        CancelSpell,
        /// <summary>
        /// Running and closing research each take the action parameter.
        /// </summary>
        [CommandActionLink(PlayerActionType.RunResearch)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(RunResearchCommand))]
        RunResearch,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(CloseResearchCommand))]
        [CommandActionLink(PlayerActionType.CloseResearch)]
        CloseResearch,
        /// <summary>
        /// The toggle and add screen selections list only RayEntityParameter, the same as
        /// ScreenSelect.
        /// </summary>
        [CommandActionLink(PlayerActionType.ScreenSelectToggle)]
        [CommandParameter(CommandParameterType.RayEntityParameter, typeof(SelectScreenTypeToggleCommand))]
        ScreenSelectToggle,
        [CommandActionLink(PlayerActionType.ScreenSelectAdd)]
        [CommandParameter(CommandParameterType.RayEntityParameter, typeof(SelectScreenTypeAddCommand))]
        ScreenSelectAdd,
        /// <summary>
        /// StartDisband is carried by a UIBridge button-hold type and is separate from UnitDisband,
        /// which has its own command type.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandDisbandButtonHold))]
        StartDisband,
        /// <summary>
        /// Pressing the show-grid button takes the action parameter.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UIBridgeCommandShowGridButtonPress))]
        [CommandActionLink(PlayerActionType.GridShowPress)]
        GridButtonShowPressed,
        [CommandParameter(CommandParameterType.Non, typeof(ToggleMarketDealRepeatStateCommand))]
        [CommandActionLink(PlayerActionType.ToggleMarketDealRepeatState)]
        ToggleMarketDealRepeatState,
        /// <summary>
        /// This is the tower-out variant of the bound formation draw, adding UpdateView on top of
        /// the bound kinds.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.BoundGroundPosition |
                          CommandParameterType.BoundGroundDirection | CommandParameterType.UpdateView,
            typeof(UnitOutTowerCommand))]
        UnitPointTowerOutDraw,
        /// <summary>
        /// The fast tower-out takes a single ground position instead of the bound pair.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.GroundPosition
            , typeof(UnitOutTowerCommand))]
        UnitPointTowerFastOut,
        [CommandActionLink(PlayerActionType.ToggleUI)]
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleUI))]
        ToggleUI,
        /// <summary>
        /// TowerToTower uses a ray entity on the shared tower-out command type.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter | CommandParameterType.RayEntityParameter
            , typeof(UnitOutTowerCommand))]
        TowerToTower,
        /// <summary>
        /// Toggling hold takes the action parameter and has no action link.
        /// </summary>
        [CommandParameter(CommandParameterType.ActionParameter, typeof(UnitToggleHoldCommand))]
        UnitToggleHold,
        /// <summary>
        /// Fast type selection links to the FastScreenSelect action and is based on the ray entity.
        /// </summary>
        [CommandActionLink(PlayerActionType.FastScreenSelect)]
        [CommandParameter(CommandParameterType.RayEntityParameter, typeof(FastSelectScreenTypeCommand))]
        FastUnitTypeSelection,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ClickUIInfoPropertyLeftCommand))]
        [CommandActionLink(PlayerActionType.ClickUIInfoPropertyLeft)]
        ClickUIInfoPropertyLeft,
        [CommandParameter(CommandParameterType.Non, typeof(UnitHorseDoseCommand))]
        HorseDose,
        [CommandParameter(CommandParameterType.Non, typeof(UnitExplosiveArrowsCommand))]
        ExplosiveArrowsSkill,
        /// <summary>
        /// Construction drawing lists Non and links to the ConstructionDraw action.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(ConstructionDrawCommand))]
        [CommandActionLink(PlayerActionType.ConstructionDraw)]
        ConstructionDraw,
        [CommandActionLink(PlayerActionType.SandboxWavePanel)]
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandToggleSandboxWavePanel))]
        ToggleSandboxWave,
        /// <summary>
        /// Sandbox spawning places at a GroundPosition. Its cancel lists Non, and the brush state
        /// switch has no action link.
        /// </summary>
        [CommandActionLink(PlayerActionType.SandboxSpawn)]
        [CommandParameter(CommandParameterType.GroundPosition, typeof(SandboxSpawnCommand))]
        SandboxSpawn,
        [CommandParameter(CommandParameterType.Non, typeof(CancelSandboxSpawnCommand))]
        [CommandActionLink(PlayerActionType.CancelSandboxSpawn)]
        CancelSandboxSpawn,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SandboxSpawnBrushSwitchStateCommand))]
        SandboxSpawnBrushSwitchState,
        /// <summary>
        /// Formation preset and order each take the action parameter and link to matching actions.
        /// </summary>
        [CommandActionLink(PlayerActionType.ApplyFormationPreset)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ApplyFormationPresetCommand))]
        ApplyFormationPreset,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ApplyFormationOrderCommand))]
        [CommandActionLink(PlayerActionType.ApplyFormationOrder)]
        ApplyFormationOrder,
        [CommandParameter(CommandParameterType.Non, typeof(UnitPlayerResurrectionCommand))]
        PlayerResurrection,
        [CommandParameter(CommandParameterType.Non, typeof(UnitMassHealCommand))]
        MassHeal,
        [CommandParameter(CommandParameterType.Non, typeof(UnitPlayerSummonCommand))]
        PlayerSummon,
        /// <summary>
        /// Sending selected undead to base or to conversion lists Non, so the current selection is
        /// the only target.
        /// </summary>
        [CommandActionLink(PlayerActionType.SelectedUndeadToBase)]
        [CommandParameter(CommandParameterType.Non, typeof(SelectedUndeadToBaseCommand))]
        SelectedUndeadToBase,
        [CommandActionLink(PlayerActionType.SelectedUndeadToConvert)]
        [CommandParameter(CommandParameterType.Non, typeof(SelectedUndeadToConvertCommand))]
        SelectedUndeadToConvert,
        /// <summary>
        /// The self-producer pause and the two auto-convert toggles each take the action parameter.
        /// </summary>
        [CommandActionLink(PlayerActionType.TogglePauseSelfProducer)]
        [CommandParameter(CommandParameterType.ActionParameter, typeof(SelfProducerPauseCommand))]
        TogglePauseSelfProducer,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(ToggleBurialAutoConvertCommand))]
        [CommandActionLink(PlayerActionType.ToggleBurialAutoConvert)]
        ToggleBurialAutoConvert,
        [CommandParameter(CommandParameterType.ActionParameter, typeof(TogglePlayerResurrectAutoConvertCommand))]
        [CommandActionLink(PlayerActionType.TogglePlayerResurrectAutoConvert)]
        TogglePlayerResurrectAutoConvert,
        /// <summary>
        /// The forced rebuild of the selection state lists Non and has no action link.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandForceRebuildSelectionState))]
        ForceRebuildSelectionState,
        /// <summary>
        /// The guard state switch and the input analytics are carried by no command component, so
        /// the produce job skips them.
        /// </summary>
        PlayerGuardStateSwitch,
        RecordInputAnalytics,
        /// <summary>
        /// The last member ends without a trailing comma. New members added after it keep the
        /// numbers of all earlier members unchanged.
        /// </summary>
        [CommandParameter(CommandParameterType.Non, typeof(UIBridgeCommandSandboxCloseSubMenu))]
        SandboxCloseSubMenu
    }
}
