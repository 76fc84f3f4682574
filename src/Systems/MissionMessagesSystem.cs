namespace Systems
{
    using UI.New;
    using _UI.Scripts.UI_Framework.Group;
    using Components;
    using Components.RawComponents;
    using Components.RawComponents.ResourceProducers;
    using DataExtractorSystems;
    using HarvestScreens;
    using ScriptableObjectDefinitions;
    using Utility.Functions;
    using Debug = Logging.Debug;
    using Systems.MonoGameSystems.Layer2;
    using Systems.Voice;
    using static Localization.DT;
    using MissionEvents;
    using Unity.Entities;

    /// <summary>
    /// Kept out of automatic world creation, so it runs only if something creates it explicitly.
    /// </summary>
    [DisableAutoCreation]
    public class MissionMessagesSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Does nothing on each simulation update.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
        }
    }
}
