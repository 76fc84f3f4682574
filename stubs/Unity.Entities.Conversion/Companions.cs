// Stand-in for Unity.Entities' companion GameObjects: engine components the game reads from entities (Camera, its URP data, Light, ParticleSystem) live on a companion copy that follows the entity's LocalToWorld.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace Unity.Entities
{
    /// <summary>The companion GameObject that holds the entity's engine components.</summary>
    internal class CompanionLink : IComponentData
    {
        public GameObject Companion;
    }

    /// <summary>
    /// For each converted GameObject with a companion component, makes a companion (a copy of the GameObject cut down to
    /// its Transform and companion components, kept across scene loads) and puts its companion components on the
    /// entity as component objects. Instances of a prefab entity share its companion.
    /// </summary>
    [UpdateInGroup(typeof(GameObjectConversionGroup), OrderFirst = true)]
    internal class CompanionComponentConversion : GameObjectConversionSystem
    {
        private static readonly Type[] s_CompanionTypes = { typeof(Camera), typeof(UniversalAdditionalCameraData), typeof(Light), typeof(ParticleSystem) };

        protected override void OnUpdate()
        {
            foreach (var gameObject in Conversion.GameObjects)
            {
                var entity = GetPrimaryEntity(gameObject);
                if (!s_CompanionTypes.Any(type => gameObject.GetComponent(type) != null) || !DstEntityManager.Exists(entity))
                    continue;
                var companion = CreateCompanion(gameObject);
                foreach (var component in companion.GetComponents<Component>())
                    if (!(component is Transform))
                        DstEntityManager.AddComponentObject(entity, component);
                DstEntityManager.AddComponentData(entity, new CompanionLink { Companion = companion });
            }
        }

        private static GameObject CreateCompanion(GameObject source)
        {
            // The copy is made under an inactive holder, so none of its scripts wakes before it is cut down.
            var holder = new GameObject("Companion holder");
            holder.SetActive(false);
            var companion = Object.Instantiate(source, holder.transform, false);
            foreach (var component in companion.GetComponents<Component>())
                if (!(component is Transform) && !s_CompanionTypes.Contains(component.GetType()))
                    Object.DestroyImmediate(component);
            foreach (var child in companion.transform.Cast<Transform>().ToList())
                Object.DestroyImmediate(child.gameObject);
            companion.transform.SetParent(null, false);
            companion.transform.position = source.transform.position;
            companion.transform.rotation = source.transform.rotation;
            Object.DestroyImmediate(holder);
            Object.DontDestroyOnLoad(companion);
            return companion;
        }
    }

    /// <summary>Moves each companion GameObject to its entity's LocalToWorld.</summary>
    [UpdateInGroup(typeof(TransformSystemGroup))]
    [UpdateAfter(typeof(LocalToWorldSystem))]
    internal class CompanionGameObjectUpdateTransformSystem : SystemBase
    {
        private EntityQuery _query;

        protected internal override void OnCreate()
        {
            _query = GetEntityQuery(ComponentType.ReadOnly<CompanionLink>(), ComponentType.ReadOnly<LocalToWorld>());
        }

        protected override void OnUpdate()
        {
            using var entities = _query.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                var companion = EntityManager.GetComponentData<CompanionLink>(entity).Companion;
                if (companion == null)
                    continue;
                var localToWorld = EntityManager.GetComponentData<LocalToWorld>(entity);
                companion.transform.position = localToWorld.Position;
                companion.transform.rotation = localToWorld.Rotation;
            }
        }
    }
}
