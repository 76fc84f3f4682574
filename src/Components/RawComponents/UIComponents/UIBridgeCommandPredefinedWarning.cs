/*
 * UI bridge command naming which predefined warning message to show.
 */
using Unity.Entities;
using UnityEngine.Serialization;
using Utility.EnumsStorage;

namespace Components.RawComponents.UIComponents
{
    public struct UIBridgeCommandPredefinedWarning : IComponentData
    {
        public PredefinedWarningMessageType messageType;
    }
}
