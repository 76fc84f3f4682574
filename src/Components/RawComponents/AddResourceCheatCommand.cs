/*
 * Cheat command component naming a resource type and an integer amount to add.
 */
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    public struct AddResourceCheatCommand : IComponentData
    {
        public ResourceType Type;
        public int Value;
    }
}
