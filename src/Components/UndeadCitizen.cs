/*
 * Undead citizen state: a converter entity and a converted-this-frame flag.
 */
using System;
using Unity.Entities;

namespace Components
{
    [Serializable]
    public struct UndeadCitizen : IComponentData
    {
        public Entity converterReference;
        public bool convertedThisFrame;
    }
}
