/*
 * Names the next level by objectId; the attribute marks the field as a unique identifier
 * reference.
 */
using System;
using Unity.Entities;
using Attributes;

namespace Components.RawComponents
{
    [Serializable]
    public struct OverrideNextLevel : IComponentData
    {
        [UniqueIdentifierReference] public int objectId;
    }
}
