/*
 * Singleton naming the spell type being cast.
 */
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.SingletonComponents
{
    public struct SpellCastSingleton : IComponentData
    {
        public SpellType spellType;
    }
}
