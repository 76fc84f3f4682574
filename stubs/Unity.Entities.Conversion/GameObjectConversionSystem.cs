// Stand-in for the Unity.Entities GameObject conversion API: the authoring interfaces, GameObjectConversionSystem, its groups and ComponentSystem.Entities (EntityQueryBuilder).
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>An authoring component that writes its data onto the entity its GameObject converts to.</summary>
    public interface IConvertGameObjectToEntity
    {
        void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem);
    }

    /// <summary>An authoring component that names prefabs to convert along with its GameObject.</summary>
    public interface IDeclareReferencedPrefabs
    {
        void DeclareReferencedPrefabs(List<GameObject> referencedPrefabs);
    }

    [WorldSystemFilter(WorldSystemFilterFlags.GameObjectConversion)]
    public class GameObjectBeforeConversionGroup : ComponentSystemGroup
    {
    }

    /// <summary>The group conversion systems without an [UpdateInGroup] run in.</summary>
    [WorldSystemFilter(WorldSystemFilterFlags.GameObjectConversion)]
    public class GameObjectConversionGroup : ComponentSystemGroup
    {
    }

    [WorldSystemFilter(WorldSystemFilterFlags.GameObjectConversion)]
    public class GameObjectAfterConversionGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// A system of the conversion world. Its World holds one entity per converted GameObject with the GameObject's
    /// components as component objects (what Entities.ForEach visits); DstEntityManager is the world converted into.
    /// </summary>
    [WorldSystemFilter(WorldSystemFilterFlags.GameObjectConversion)]
    [AlwaysUpdateSystem]
    public abstract class GameObjectConversionSystem : ComponentSystem
    {
        internal GameObjectConversion Conversion => ((GameObjectConversionWorld)World).Conversion;

        public EntityManager DstEntityManager => Conversion.DstEntityManager;

        /// <summary>The entity the GameObject converts to; Entity.Null for null or for a GameObject outside this conversion.</summary>
        public Entity GetPrimaryEntity(GameObject gameObject) => Conversion.GetPrimaryEntity(gameObject);

        public Entity GetPrimaryEntity(Component component) => component == null ? Entity.Null : Conversion.GetPrimaryEntity(component.gameObject);

        /// <summary>Gives the GameObject's entity a LinkedEntityGroup of its converted hierarchy once conversion is done.</summary>
        public void DeclareLinkedEntityGroup(GameObject gameObject) => Conversion.DeclareLinkedEntityGroup(gameObject);
    }

    public abstract partial class ComponentSystem
    {
        public EntityQueryBuilder Entities => new EntityQueryBuilder(this, Array.Empty<ComponentType>());
    }

    /// <summary>The older ForEach over the component objects of the system's world (the conversion world's GameObject components).</summary>
    public readonly struct EntityQueryBuilder
    {
        private readonly ComponentSystemBase _system;
        private readonly ComponentType[] _none;

        internal EntityQueryBuilder(ComponentSystemBase system, ComponentType[] none)
        {
            _system = system;
            _none = none;
        }

        public EntityQueryBuilder WithNone<T0, T1>()
        {
            var none = new ComponentType[_none.Length + 2];
            _none.CopyTo(none, 0);
            none[_none.Length] = ComponentType.ReadOnly<T0>();
            none[_none.Length + 1] = ComponentType.ReadOnly<T1>();
            return new EntityQueryBuilder(_system, none);
        }

        public void ForEach<T0>(Action<T0> action) where T0 : class
        {
            var entityManager = _system.EntityManager;
            foreach (var entity in Gather(ComponentType.ReadOnly<T0>()))
                action(entityManager.GetComponentObject<T0>(entity));
        }

        public void ForEach<T0, T1>(Action<T0, T1> action) where T0 : class where T1 : class
        {
            var entityManager = _system.EntityManager;
            foreach (var entity in Gather(ComponentType.ReadOnly<T0>(), ComponentType.ReadOnly<T1>()))
                action(entityManager.GetComponentObject<T0>(entity), entityManager.GetComponentObject<T1>(entity));
        }

        // The matching entities are taken before the first call, so the lambdas may change either world.
        private Entity[] Gather(params ComponentType[] all)
        {
            var query = _system.GetEntityQuery(new EntityQueryDesc { All = all, None = _none });
            using var entities = query.ToEntityArray(Allocator.Temp);
            return entities.ToArray();
        }
    }
}
