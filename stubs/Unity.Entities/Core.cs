// Stand-in for Unity.Entities core value types: Entity, the component interfaces, ComponentType, EntityArchetype and the built-in components.
using System;

namespace Unity.Entities
{
    public interface IComponentData
    {
    }

    public interface IBufferElementData
    {
    }

    public interface ISharedComponentData
    {
    }

    public interface ISystemStateComponentData : IComponentData
    {
    }

    public interface ISystemStateBufferElementData : IBufferElementData
    {
    }

    public interface ISystemStateSharedComponentData : ISharedComponentData
    {
    }

    /// <summary>An entity: an index into the world's entity table and the version that index had when the entity was made.</summary>
    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public static bool operator ==(Entity lhs, Entity rhs) => lhs.Index == rhs.Index && lhs.Version == rhs.Version;

        public static bool operator !=(Entity lhs, Entity rhs) => !(lhs == rhs);

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;

        public override bool Equals(object obj) => obj is Entity other && Equals(other);

        public override int GetHashCode() => Index;

        public int CompareTo(Entity other) => Index - other.Index;

        public override string ToString() => Equals(Null) ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    /// <summary>A component type and how a query or job accesses it.</summary>
    public struct ComponentType : IEquatable<ComponentType>
    {
        public enum AccessMode
        {
            ReadWrite,
            ReadOnly,
            Exclude
        }

        public int TypeIndex;
        public AccessMode AccessModeType;

        public ComponentType(Type type, AccessMode accessModeType = AccessMode.ReadWrite)
        {
            TypeIndex = TypeManager.GetTypeIndex(type);
            AccessModeType = accessModeType;
        }

        public static ComponentType ReadWrite<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>() };

        public static ComponentType ReadWrite(Type type) => new ComponentType(type);

        public static ComponentType ReadOnly<T>() =>
            new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.ReadOnly };

        public static ComponentType ReadOnly(Type type) => new ComponentType(type, AccessMode.ReadOnly);

        public static ComponentType ReadOnly(int typeIndex) =>
            new ComponentType { TypeIndex = typeIndex, AccessModeType = AccessMode.ReadOnly };

        public static ComponentType Exclude<T>() =>
            new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.Exclude };

        public static ComponentType Exclude(Type type) => new ComponentType(type, AccessMode.Exclude);

        public static implicit operator ComponentType(Type type) => new ComponentType(type);

        public Type GetManagedType() => TypeManager.GetType(TypeIndex);

        public static bool operator ==(ComponentType lhs, ComponentType rhs) =>
            lhs.TypeIndex == rhs.TypeIndex && lhs.AccessModeType == rhs.AccessModeType;

        public static bool operator !=(ComponentType lhs, ComponentType rhs) => !(lhs == rhs);

        public bool Equals(ComponentType other) => this == other;

        public override bool Equals(object obj) => obj is ComponentType other && this == other;

        public override int GetHashCode() => TypeIndex * 5813 + (int)AccessModeType;

        public override string ToString()
        {
            var name = TypeIndex == 0 ? "None" : GetManagedType().Name;
            return AccessModeType == AccessMode.ReadWrite ? name : $"{name} [{AccessModeType}]";
        }
    }

    /// <summary>A set of component types; the world keeps one archetype per set.</summary>
    public struct EntityArchetype : IEquatable<EntityArchetype>
    {
        // 1-based id of the archetype in its store; 0 is the invalid archetype.
        internal int ArchetypeId;
        internal int StoreId;

        internal Archetype Archetype => ArchetypeId == 0 ? null : EntityComponentStore.Get(StoreId).Archetypes[ArchetypeId - 1];

        public bool Valid => ArchetypeId != 0;

        public static bool operator ==(EntityArchetype lhs, EntityArchetype rhs) =>
            lhs.ArchetypeId == rhs.ArchetypeId && lhs.StoreId == rhs.StoreId;

        public static bool operator !=(EntityArchetype lhs, EntityArchetype rhs) => !(lhs == rhs);

        public bool Equals(EntityArchetype other) => this == other;

        public override bool Equals(object obj) => obj is EntityArchetype other && this == other;

        public override int GetHashCode() => ArchetypeId * 397 ^ StoreId;
    }

    /// <summary>Marks an entity as switched off: queries leave it out unless they ask for disabled entities.</summary>
    public struct Disabled : IComponentData
    {
    }

    /// <summary>Marks a prefab entity: queries leave it out unless they ask for prefabs; Instantiate removes it from the copies.</summary>
    public struct Prefab : IComponentData
    {
    }

    /// <summary>The entities instantiated and destroyed together with the entity that holds this buffer (itself first).</summary>
    [InternalBufferCapacity(1)]
    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;

        public static implicit operator LinkedEntityGroup(Entity e) => new LinkedEntityGroup { Value = e };
    }

    /// <summary>Left on an entity that was destroyed while it still had system state components.</summary>
    internal struct CleanupEntity : IComponentData
    {
    }

    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class InternalBufferCapacityAttribute : Attribute
    {
        public readonly int Capacity;

        public InternalBufferCapacityAttribute(int capacity)
        {
            Capacity = capacity;
        }
    }

    /// <summary>A 128-bit hash; src only names it in using aliases.</summary>
    public struct Hash128
    {
    }
}
