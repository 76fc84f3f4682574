/*
 * Spell command component carrying the float3 position for an undead resurrection.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.Commands.SpellCommands
{
    [Serializable]
    public struct SpellUndeadResurrection : IComponentData
    {
        public float3 position;
    }
}
