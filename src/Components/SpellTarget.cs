/*
 * Marks an entity as a spell target with the spell type aimed at it.
 */
using System;
using Unity.Entities;
using Utility;
using Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct SpellTarget : IComponentData
    {
        public SpellType spellType;
    }
}
