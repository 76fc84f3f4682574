// Stand-in for Unity.Entities' GameObject conversion world: turns GameObject hierarchies and the prefabs they declare into entities of a destination world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Rendering;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>The world the conversion systems run in; it knows the conversion it serves.</summary>
    internal sealed class GameObjectConversionWorld : World
    {
        public GameObjectConversionWorld(GameObjectConversion conversion) : base("GameObject Conversion")
        {
            Conversion = conversion;
        }

        public GameObjectConversion Conversion { get; }
    }

    /// <summary>
    /// One conversion. Every GameObject of the given hierarchies, and of the prefabs their IDeclareReferencedPrefabs
    /// components name (again and again, as prefabs can name prefabs), gets a primary entity in the destination world:
    /// named like it, with Translation, Rotation, LocalToWorld (Parent and LocalToParent under a converted parent,
    /// NonUniformScale when scaled), Prefab for prefab objects and Disabled for inactive ones (the top one of an inactive
    /// part of a hierarchy with a LinkedEntityGroup of that part). Then the conversion
    /// systems run in the conversion world (GameObjectBeforeConversionGroup, GameObjectConversionGroup, where each
    /// IConvertGameObjectToEntity.Convert runs, GameObjectAfterConversionGroup), and each prefab root and each
    /// GameObject passed to DeclareLinkedEntityGroup gets a LinkedEntityGroup of its hierarchy (itself first).
    /// </summary>
    internal sealed class GameObjectConversion
    {
        private readonly Dictionary<GameObject, Entity> _primaryEntities = new Dictionary<GameObject, Entity>();
        private readonly HashSet<GameObject> _prefabObjects = new HashSet<GameObject>();
        private readonly List<GameObject> _linkedGroupRoots = new List<GameObject>();

        private GameObjectConversion(World dstWorld)
        {
            DstEntityManager = dstWorld.EntityManager;
        }

        public EntityManager DstEntityManager { get; }

        /// <summary>Every converted GameObject, each hierarchy parents first.</summary>
        public List<GameObject> GameObjects { get; } = new List<GameObject>();

        /// <summary>
        /// Unity's conversion takes GameObjectConversionSettings (conversion flags, a blob asset
        /// store, scene sections) that decide what is converted and how; this stub has no settings,
        /// so every given hierarchy and every declared prefab is converted into dstWorld in the
        /// same way.
        /// </summary>
        public static void Convert(IEnumerable<GameObject> roots, World dstWorld)
        {
            var conversion = new GameObjectConversion(dstWorld);
            foreach (var root in roots)
                conversion.AddHierarchy(root, false);
            conversion.DeclareReferencedPrefabs();
            foreach (var gameObject in conversion.GameObjects)
                conversion.CreatePrimaryEntity(gameObject);
            using (var world = new GameObjectConversionWorld(conversion))
                conversion.RunConversionSystems(world);
            conversion.AddLinkedEntityGroups();
        }

        public Entity GetPrimaryEntity(GameObject gameObject) =>
            gameObject != null && _primaryEntities.TryGetValue(gameObject, out var entity) ? entity : Entity.Null;

        public void DeclareLinkedEntityGroup(GameObject gameObject)
        {
            if (gameObject != null && !_linkedGroupRoots.Contains(gameObject))
                _linkedGroupRoots.Add(gameObject);
        }

        private void AddHierarchy(GameObject root, bool isPrefab)
        {
            if (root == null || _primaryEntities.ContainsKey(root))
                return;
            _primaryEntities.Add(root, Entity.Null);
            GameObjects.Add(root);
            if (isPrefab)
                _prefabObjects.Add(root);
            foreach (Transform child in root.transform)
                AddHierarchy(child.gameObject, isPrefab);
        }

        private void DeclareReferencedPrefabs()
        {
            var declared = new List<GameObject>();
            for (var i = 0; i < GameObjects.Count; i++)
            {
                foreach (var component in GameObjects[i].GetComponents<IDeclareReferencedPrefabs>())
                {
                    declared.Clear();
                    component.DeclareReferencedPrefabs(declared);
                    foreach (var prefab in declared)
                    {
                        if (prefab == null || _primaryEntities.ContainsKey(prefab))
                            continue;
                        AddHierarchy(prefab, true);
                        DeclareLinkedEntityGroup(prefab);
                    }
                }
            }
        }

        private void CreatePrimaryEntity(GameObject gameObject)
        {
            var entityManager = DstEntityManager;
            var entity = entityManager.CreateEntity();
            _primaryEntities[gameObject] = entity;
            entityManager.SetName(entity, gameObject.name);
            if (_prefabObjects.Contains(gameObject))
                entityManager.AddComponent<Prefab>(entity);
            var transform = gameObject.transform;
            if (!gameObject.activeInHierarchy)
            {
                entityManager.AddComponent<Disabled>(entity);
                // The top of an inactive part of a hierarchy gets a linked group of its own, so that enabling it
                // enables its children too.
                if (!gameObject.activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy))
                    DeclareLinkedEntityGroup(gameObject);
            }

            var parent = transform.parent != null ? GetPrimaryEntity(transform.parent.gameObject) : Entity.Null;
            if (parent != Entity.Null)
            {
                var localToParent = float4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale);
                entityManager.AddComponentData(entity, new Translation { Value = transform.localPosition });
                entityManager.AddComponentData(entity, new Rotation { Value = transform.localRotation });
                if (transform.localScale != Vector3.one)
                    entityManager.AddComponentData(entity, new NonUniformScale { Value = transform.localScale });
                entityManager.AddComponentData(entity, new Parent { Value = parent });
                entityManager.AddComponentData(entity, new LocalToParent { Value = localToParent });
                entityManager.AddComponentData(entity, new LocalToWorld
                {
                    Value = math.mul(entityManager.GetComponentData<LocalToWorld>(parent).Value, localToParent)
                });
            }
            else
            {
                entityManager.AddComponentData(entity, new Translation { Value = transform.position });
                entityManager.AddComponentData(entity, new Rotation { Value = transform.rotation });
                if (transform.lossyScale != Vector3.one)
                    entityManager.AddComponentData(entity, new NonUniformScale { Value = transform.lossyScale });
                entityManager.AddComponentData(entity, new LocalToWorld
                {
                    Value = float4x4.TRS(transform.position, transform.rotation, transform.lossyScale)
                });
            }
        }

        private void RunConversionSystems(GameObjectConversionWorld world)
        {
            // The conversion world holds the authoring side: one entity per GameObject with its components.
            var entityManager = world.EntityManager;
            var components = new List<Component>();
            foreach (var gameObject in GameObjects)
            {
                var entity = entityManager.CreateEntity();
                gameObject.GetComponents(components);
                foreach (var component in components)
                    if (component != null)
                        entityManager.AddComponentObject(entity, component);
            }

            var groups = new ComponentSystemGroup[]
            {
                world.CreateSystem<GameObjectBeforeConversionGroup>(),
                world.CreateSystem<GameObjectConversionGroup>(),
                world.CreateSystem<GameObjectAfterConversionGroup>()
            };
            var systemTypes = DefaultWorldInitialization
                .GetAllSystems(WorldSystemFilterFlags.GameObjectConversion | WorldSystemFilterFlags.HybridGameObjectConversion)
                .Where(type => typeof(GameObjectConversionSystem).IsAssignableFrom(type));
            var systems = systemTypes.Select(world.AllocateSystem).ToList();
            foreach (var system in systems)
            {
                try
                {
                    system.CreateInstance();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            foreach (var system in systems)
            {
                var groupType = system.GetType().GetCustomAttribute<UpdateInGroupAttribute>(true)?.GroupType ?? typeof(GameObjectConversionGroup);
                if (world.GetExistingSystem(groupType) is ComponentSystemGroup group)
                    group.AddSystemToUpdateList(system);
                else
                    Debug.LogWarning($"{system.GetType()} is not updated: its group {groupType} is not a conversion group");
            }

            foreach (var group in groups)
            {
                group.SortSystems();
                group.Update();
            }
        }

        private void AddLinkedEntityGroups()
        {
            var entityManager = DstEntityManager;
            foreach (var root in _linkedGroupRoots)
            {
                var rootEntity = GetPrimaryEntity(root);
                if (!entityManager.Exists(rootEntity))
                    continue;
                var members = new List<Entity>();
                CollectHierarchy(root, members);
                var buffer = entityManager.HasComponent<LinkedEntityGroup>(rootEntity)
                    ? entityManager.GetBuffer<LinkedEntityGroup>(rootEntity)
                    : entityManager.AddBuffer<LinkedEntityGroup>(rootEntity);
                buffer.Clear();
                foreach (var member in members)
                    buffer.Add(member);
            }
        }

        private void CollectHierarchy(GameObject gameObject, List<Entity> members)
        {
            var entity = GetPrimaryEntity(gameObject);
            if (DstEntityManager.Exists(entity))
                members.Add(entity);
            foreach (Transform child in gameObject.transform)
                CollectHierarchy(child.gameObject, members);
        }
    }

    /// <summary>Runs each IConvertGameObjectToEntity.Convert of the converted GameObjects on their primary entities.</summary>
    [UpdateInGroup(typeof(GameObjectConversionGroup), OrderFirst = true)]
    [UpdateAfter(typeof(MeshRendererConversion))]
    [UpdateAfter(typeof(CompanionComponentConversion))]
    internal class ConvertGameObjectToEntitySystem : GameObjectConversionSystem
    {
        protected override void OnUpdate()
        {
            var converters = new List<IConvertGameObjectToEntity>();
            foreach (var gameObject in Conversion.GameObjects)
            {
                gameObject.GetComponents(converters);
                foreach (var converter in converters)
                {
                    var entity = GetPrimaryEntity(gameObject);
                    if (!DstEntityManager.Exists(entity))
                        break;
                    try
                    {
                        converter.Convert(entity, DstEntityManager, this);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
