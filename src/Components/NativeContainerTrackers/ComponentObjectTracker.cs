using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Components.NativeContainerTrackers
{
    /// <summary>
    /// Companion GameObjects of hybrid entities: conversion moves an entity's Camera and
    /// ParticleSystem onto a companion kept across scene loads. The world unloader destroys,
    /// after the entities are gone, every companion that no remaining entity (a prefab among
    /// them) still holds.
    /// </summary>
    public static class ComponentObjectTracker
    {
        public static void DestroyCompanions()
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var held = new HashSet<GameObject>();
            CollectHeld<Camera>(entityManager, held);
            CollectHeld<ParticleSystem>(entityManager, held);

            DestroyUnheld<Camera>(held);
            DestroyUnheld<ParticleSystem>(held);
        }

        private static void CollectHeld<T>(EntityManager entityManager, HashSet<GameObject> held) where T : Component
        {
            using var query = entityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<T>() },
                Options = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabled
            });
            using var entities = query.ToEntityArray(Allocator.Temp);
            foreach (var entity in entities)
            {
                var component = entityManager.GetComponentObject<T>(entity);
                if (component != null)
                    held.Add(component.gameObject);
            }
        }

        private static void DestroyUnheld<T>(HashSet<GameObject> held) where T : Component
        {
            foreach (var component in Object.FindObjectsOfType<T>(true))
            {
                var companion = component.gameObject;
                if (companion.scene.name == "DontDestroyOnLoad" && !held.Contains(companion))
                    Object.Destroy(companion);
            }
        }
    }
}
