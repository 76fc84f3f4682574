/*
 * UI bridge command to show or hide a predefined custom dialogue message by type.
 */
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.RawComponents.UIComponents
{
    public struct UIBridgeCommandCustomDialogueMessages : IComponentData
    {
        public PredefinedCustomDialogueMessageType messageType;
        public bool show;
    }
}
