/*
 * Declares a simulation system excluded from automatic creation, whose OnUpdateSimulation override
 * does nothing.
 */
namespace Systems
{
    using UI.New;
    using Components;
    using Components.RawComponents;
    using ScriptableObjectDefinitions;
    using Unity.Entities;

    [DisableAutoCreation]
    public class MissionMessagesSystem : SystemBaseSimulation
    {
        protected override void OnUpdateSimulation()
        {
        }
    }
}
