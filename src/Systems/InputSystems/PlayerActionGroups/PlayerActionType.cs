/*
 * PlayerActionType numbers every action a player can start through input, with Non as the empty
 * action at 0. No member has an explicit value, so each takes the value of the one before it plus
 * one. Inserting, removing or reordering a member therefore renumbers every member after it.
 * Stored or paired numbers then point at different actions, while members added at the end leave
 * earlier numbers unchanged. Many members carry a PlayerActionParameter attribute naming the enum
 * type of the extra value that action carries; the rest carry none.
 */
using System;
using Utility.EnumsStorage;

namespace Systems.InputSystems.PlayerActionGroups
{
    #region Enums

    /// <summary>
    /// Player Action List
    /// Here you can assign actions that a player can perform through input
    /// Требуется для работы System InputToInputSystem и привязки событий действий
    ///
    /// Порядок действий здесь и порядок создания Action в RunOnceSystem обязаны совпадать
    /// </summary>
    [Serializable]
    public enum PlayerActionType
    {
        //Empty Action
        Non = 0,
        /// <summary>
        /// Numbering example: Non is 0, so CurrentCancel is 1, FastGameSaveLoad is 2 and
        /// GameTimeControl is 3.
        /// </summary>
        CurrentCancel,
        /// <summary>
        /// PlayerActionParameter takes a Type, here GameSaveLoadType, that names the enum whose
        /// values choose the variant of this action.
        /// </summary>
        [PlayerActionParameter(typeof(GameSaveLoadType))]
        FastGameSaveLoad, //Parametrized Action
        [PlayerActionParameter(typeof(TimeScaleTaskType))]
        GameTimeControl,
        [PlayerActionParameter(typeof(HealthBarCommandType))]
        ExtraInfo,
        GridAction,
        GridHoldAction,
        GridAlternativeAction,
        /// <summary>
        /// The five squad actions from GroupSquad to SelectFocusSquad all take a SquadMarkerType
        /// parameter. The same action number can therefore serve different squads, one per marker
        /// value.
        /// </summary>
        [PlayerActionParameter(typeof(SquadMarkerType))]
        GroupSquad,
        [PlayerActionParameter(typeof(SquadMarkerType))]
        AddSquad,
        [PlayerActionParameter(typeof(SquadMarkerType))]
        RemoveSquad,
        [PlayerActionParameter(typeof(SquadMarkerType))]
        SelectSquad,
        [PlayerActionParameter(typeof(SquadMarkerType))]
        SelectFocusSquad,
        RunResearch,
        CloseResearch,
        SelectConstructionCategory,
        ApplyMarketDeal,
        NextTutorialStep,
        CloseCharacterMessage,
        ClickUIIndicatorLeft,
        ClickUIIndicatorRight,
        /// <summary>
        /// The six static camera moves, rotations and zoom take a DirectionActionType parameter, so
        /// one action covers both directions of its axis.
        /// </summary>
        [PlayerActionParameter(typeof(DirectionActionType))]
        CameraStaticHorizontalMove,
        [PlayerActionParameter(typeof(DirectionActionType))]
        CameraStaticVerticalMove,
        [PlayerActionParameter(typeof(DirectionActionType))]
        CameraStaticHorizontalRotate,
        [PlayerActionParameter(typeof(DirectionActionType))]
        CameraAlternativeStaticHorizontalRotate,
        [PlayerActionParameter(typeof(DirectionActionType))]
        CameraStaticVerticalRotate,
        [PlayerActionParameter(typeof(DirectionActionType))]
        CameraStaticZoom,
        /// <summary>
        /// CameraMove, CameraRotation and CameraZoom, unlike the static variants above, carry no
        /// parameter attribute.
        /// </summary>
        CameraMove,
        CameraRotation,
        CameraZoom,
        CameraSavePosition,
        CameraLoadPosition,
        CameraNextEvent,
        CameraTownHallFocus,

        /// <summary>
        /// SingleSelect, BoundPreSelect and BoundSelect take a SelectModificationType parameter;
        /// ScreenSelect between them carries none.
        /// </summary>
        [PlayerActionParameter(typeof(SelectModificationType))]
        SingleSelect,
        ScreenSelect,
        [PlayerActionParameter(typeof(SelectModificationType))]
        BoundPreSelect,
        [PlayerActionParameter(typeof(SelectModificationType))]
        BoundSelect,

        ScreenUnitSelect,
        TotalUnitSelect,

        SelectType,
        UnselectType,
        FrameUnselectType,
        SelectTypeRight,
        SelectTypeLeft,

        /// <summary>
        /// Both building selection actions share SelectBuildingType as their parameter type.
        /// </summary>
        [PlayerActionParameter(typeof(SelectBuildingType))]
        SelectBuildingNext,
        [PlayerActionParameter(typeof(SelectBuildingType))]
        SelectBuildingAll,
        DeselectAll,
        DeselectAllWithId,
        DeselectAllButId,

        DestroyBuilding,
        RepairBuilding,
        AutoRepairBuilding,
        TowerOutSwitchState,
        TowerSwitchPlace,
        UpgradeBuilding,
        CancelUpgradeBuilding,
        UpBuildPriority,
        ApplyUnitTrainerFlagLeft, //apply current train task for next action left
        ApplyUnitTrainerFlagRight, //apply current train task for next action right
        MoveUnitTrainerFlag,
        UnitTrainerFlag,
        WorkTargetLinkFlag,
        ApplyWorkTargetLinkFlagLeft,
        ApplyWorkTargetLinkFlagRight,
        ResetLinkFlag,
        CancelFlag,
        GateToggleBuilding,
        /// <summary>
        /// Worker limit, worker radius and resource restriction each take their own parameter enum.
        /// SetResourceRestriction uses ResourceType, so one action serves every resource kind.
        /// </summary>
        [PlayerActionParameter(typeof(BuildingWorkerActionType))]
        WorkerDistributionLimit,
        [PlayerActionParameter(typeof(BuildingWorkerRadiusActionType))]
        WorkersRadiusChange,
        [PlayerActionParameter(typeof(ResourceType))]
        SetResourceRestriction,
        StartTrainUnit,
        CancelTrainUnit,
        OpenResearchBuilding,
        TogglePauseBuild,
        OpenMarketBuilding,

        ConstructionMove,
        ConstructionBuild,
        ConstructionCancel,
        /// <summary>
        /// ConstructionRotate reuses DirectionActionType, the same parameter type as the static
        /// camera actions.
        /// </summary>
        [PlayerActionParameter(typeof(DirectionActionType))]
        ConstructionRotate,
        ConstructionSelectBuilding,

        SpellTargetMove,
        SpellTargetCast,
        /// <summary>
        /// ChangeSpellType takes the SpellType to switch to as its parameter.
        /// </summary>
        [PlayerActionParameter(typeof(SpellType))]
        ChangeSpellType,
        CancelSpell,

        ConstructionMenu, //Панель строительства
        ResearchPanel, // Панель исследований
        AutoRepair,
        [PlayerActionParameter(typeof(GateParameterType))]
        AllGateOpenClose,

        MarketPanel, // Панель торгов через Рынок

        StatisticPanel, // Панель со статистикой

        DestroyTool,
        OpenBuildingShop, //панель магазина

        MainMenu, // Главное меню
        MissionPanel, // Панель с инфо о миссии


        /// <summary>
        /// UnitSwitchAction and UnitStateAction each have their own parameter enum. Every other
        /// action from UnitAction to UnitFastAttack shares UnitActionParameterType.
        /// </summary>
        [PlayerActionParameter(typeof(UnitActionType))]
        UnitSwitchAction,
        [PlayerActionParameter(typeof(UnitStateCommandType))]
        UnitStateAction,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitAction,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitFormationAction,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitFormationActionDraw,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitFastMove,

        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitFastFormationMove,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitFastFormationMoveDraw,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitFastAttack,
        /// <summary>
        /// UnitAbility takes a UnitAbilityType parameter; UnitAbilityAlternative below it carries
        /// none.
        /// </summary>
        [PlayerActionParameter(typeof(UnitAbilityType))]
        UnitAbility,
        UnitAbilityAlternative,

        [PlayerActionParameter(typeof(DirectionActionType))]
        UnitFormationChange,

        /// <summary>
        /// From here on, members are no longer grouped by area. Selection, camera, tower, UI and
        /// sandbox actions sit side by side, so position says nothing about what an action belongs
        /// to.
        /// </summary>
        UnitTowerOut,
        DismissUnit,
        ScreenSelectToggle,
        DeselectOneWithId,
        MinimapClick,
        ScreenSelectAdd,
        GridPressAction,
        GridShowPress,
        CameraNorth,
        ToggleMarketDealRepeatState,
        UnitPointTowerOut,
        UnitPointTowerOutDraw,
        UnitPointTowerFastOut,
        ToggleUI,
        FastScreenSelect,
        ClickUIInfoPropertyLeft,
        ConstructionDraw,
        SandboxWavePanel,
        MissionPanelInfoToggle,
        /// <summary>
        /// UnitCastSwitchAction takes UnitCastActionType, while UnitCastAction takes the same
        /// UnitActionParameterType as UnitAction.
        /// </summary>
        [PlayerActionParameter(typeof(UnitCastActionType))]
        UnitCastSwitchAction,
        [PlayerActionParameter(typeof(UnitActionParameterType))]
        UnitCastAction,

        CopyBuildingForConstruction,
        SandboxSpawn,
        CancelSandboxSpawn,
        SandboxSpawnBrushSwitchState,

        UnitFormationChangeAdditional,
        ApplyFormationPreset,

        ToggleFormationOrderPanel,
        ApplyFormationOrder,

        CancelUndeadConversion,
        ZombiesToConvert,
        CurseGround,
        CameraFollowUnit,

        ConstructionAxisRotate,
        SelectedUndeadToBase,
        SelectedUndeadToConvert,
        
        TogglePauseSelfProducer,
        ToggleBurialAutoConvert,
        TogglePlayerResurrectAutoConvert,
        /// <summary>
        /// UI-only actions: listed among the UI-related actions, with no command of their own.
        /// </summary>
        EncyclopediaClick,
        /// <summary>
        /// These last three members carry no parameter attribute, like EncyclopediaClick above
        /// them.
        /// </summary>
        BreadCrumbAction,
        ResultScreenAction,
        EmoticonPreviewAction
    }

    #endregion
}
