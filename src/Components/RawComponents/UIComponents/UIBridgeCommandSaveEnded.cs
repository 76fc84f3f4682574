/*
 * UI bridge command reporting a finished save by its name.
 */
using Unity.Collections;
using Unity.Entities;

namespace Components.RawComponents.UIComponents
{
    public struct UIBridgeCommandSaveEnded : IComponentData
    {
        public FixedString128Bytes saveName;
    }
}
