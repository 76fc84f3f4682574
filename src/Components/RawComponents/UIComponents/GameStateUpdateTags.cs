/*
 * Pairing a marker with GameStateUpdateTask gives each refresh kind its own archetype. That way
 * one consumer can query a single kind, while a query on GameStateUpdateTask alone sees every
 * pending refresh. A request entity carries no data, only which part of the state to refresh.
 */
using Unity.Entities;

namespace Components.RawComponents.UIComponents
{
    // Markers of game-state refresh requests: GameStateArchetypesStorage builds one archetype per
    // GameStateUpdateTaskType from its marker and GameStateUpdateTask.

    public struct GameStateArmyLimitUpdate : IComponentData
    {
    }

    public struct GameStateDailyStatisticUpdate : IComponentData
    {
    }

    /// <summary>
    /// GameStateFormationOrder follows neither name form, yet it sits with the other markers.
    /// </summary>
    public struct GameStateFormationOrder : IComponentData
    {
    }

    /// <summary>
    /// The name order is mixed, with some markers reading GameStateXUpdate and others
    /// GameStateUpdateX, so search for both forms when looking one up.
    /// </summary>
    public struct GameStateGrassUpdate : IComponentData
    {
    }

    public struct GameStateHotkeySettingsUpdate : IComponentData
    {
    }

    public struct GameStateIndicatorsUpdate : IComponentData
    {
    }

    public struct GameStatePlayerInputStateUpdate : IComponentData
    {
    }

    public struct GameStateRayUpdate : IComponentData
    {
    }

    public struct GameStateResearchProgressUpdate : IComponentData
    {
    }

    public struct GameStateTowerPlacementUpdate : IComponentData
    {
    }

    public struct GameStateUpdateBuildings : IComponentData
    {
    }

    public struct GameStateUpdateCamera : IComponentData
    {
    }

    public struct GameStateUpdateGlobalRepair : IComponentData
    {
    }

    public struct GameStateUpdateHealth : IComponentData
    {
    }

    public struct GameStateUpdateLinkFlag : IComponentData
    {
    }

    public struct GameStateUpdateLocalization : IComponentData
    {
    }

    public struct GameStateUpdateMinimap : IComponentData
    {
    }

    public struct GameStateUpdateOther : IComponentData
    {
    }

    public struct GameStateUpdateOverlay : IComponentData
    {
    }

    public struct GameStateUpdatePopulation : IComponentData
    {
    }

    public struct GameStateUpdateProgress : IComponentData
    {
    }

    public struct GameStateUpdateResearches : IComponentData
    {
    }

    public struct GameStateUpdateResources : IComponentData
    {
    }

    public struct GameStateUpdateSearchFilter : IComponentData
    {
    }

    public struct GameStateUpdateSelection : IComponentData
    {
    }

    public struct GameStateUpdateSpells : IComponentData
    {
    }

    public struct GameStateUpdateSquads : IComponentData
    {
    }

    /// <summary>
    /// The shared half of every request archetype rather than a refresh kind of its own.
    /// </summary>
    public struct GameStateUpdateTask : IComponentData
    {
    }

    public struct GameStateUpdateTimeScale : IComponentData
    {
    }

    public struct GameStateUpdateUI : IComponentData
    {
    }

    public struct GameStateUpdateUnits : IComponentData
    {
    }

    public struct GameStateUpdateWorkers : IComponentData
    {
    }
}
