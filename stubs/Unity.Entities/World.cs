// Stand-in for Unity.Entities.World, Unity.Core.TimeData and DefaultWorldInitialization: the world, its systems, its clock and the default start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Core;

namespace Unity.Core
{
    /// <summary>The world clock.</summary>
    public readonly struct TimeData
    {
        public readonly double ElapsedTime;
        public readonly float DeltaTime;

        public TimeData(double elapsedTime, float deltaTime)
        {
            ElapsedTime = elapsedTime;
            DeltaTime = deltaTime;
        }
    }
}

namespace Unity.Entities
{
    public class World : IDisposable
    {
        public static World DefaultGameObjectInjectionWorld { get; set; }

        internal readonly EntityComponentStore Store = new EntityComponentStore();
        internal TimeData m_Time;
        private readonly List<ComponentSystemBase> m_Systems = new List<ComponentSystemBase>();
        private readonly Dictionary<Type, ComponentSystemBase> m_SystemLookup = new Dictionary<Type, ComponentSystemBase>();

        public World(string name)
        {
            Name = name;
            EntityManager = new EntityManager(this);
        }

        public string Name { get; }

        public EntityManager EntityManager { get; }

        public bool IsCreated { get; private set; } = true;


        public IReadOnlyList<ComponentSystemBase> Systems => m_Systems;

        // ---- systems ------------------------------------------------------------------------------

        internal ComponentSystemBase AllocateSystem(Type type)
        {
            if (!typeof(ComponentSystemBase).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"{type} is not a concrete system type");
            var system = (ComponentSystemBase)Activator.CreateInstance(type, true);
            system.m_World = this;
            m_Systems.Add(system);
            m_SystemLookup[type] = system;
            return system;
        }

        public ComponentSystemBase CreateSystem(Type type)
        {
            var system = AllocateSystem(type);
            system.CreateInstance();
            return system;
        }

        public T CreateSystem<T>() where T : ComponentSystemBase => (T)CreateSystem(typeof(T));

        public ComponentSystemBase GetExistingSystem(Type type)
        {
            if (m_SystemLookup.TryGetValue(type, out var system))
                return system;
            foreach (var candidate in m_Systems)
                if (type.IsInstanceOfType(candidate))
                    return candidate;
            return null;
        }

        public T GetExistingSystem<T>() where T : ComponentSystemBase => (T)GetExistingSystem(typeof(T));

        public ComponentSystemBase GetOrCreateSystem(Type type) => GetExistingSystem(type) ?? CreateSystem(type);

        public T GetOrCreateSystem<T>() where T : ComponentSystemBase => (T)GetOrCreateSystem(typeof(T));

        public void DestroySystem(ComponentSystemBase system)
        {
            if (system == null || system.m_World != this)
                return;
            system.DestroyInstance();
            m_Systems.Remove(system);
            var type = system.GetType();
            if (m_SystemLookup.TryGetValue(type, out var registered) && registered == system)
                m_SystemLookup.Remove(type);
        }

        /// <summary>One frame: the initialization, simulation and presentation groups in that order.</summary>
        public void Update()
        {
            GetExistingSystem(typeof(InitializationSystemGroup))?.Update();
            GetExistingSystem(typeof(SimulationSystemGroup))?.Update();
            GetExistingSystem(typeof(PresentationSystemGroup))?.Update();
        }

        /// <summary>
        /// Only the systems are destroyed here, and the Store and EntityManager are left untouched.
        /// Unity's World.Dispose also destroys the entity manager and frees its chunks.
        /// </summary>
        public void Dispose()
        {
            if (!IsCreated)
                return;
            for (var i = m_Systems.Count - 1; i >= 0; i--)
            {
                try
                {
                    m_Systems[i].DestroyInstance();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }

            m_Systems.Clear();
            m_SystemLookup.Clear();
            IsCreated = false;
            if (DefaultGameObjectInjectionWorld == this)
                DefaultGameObjectInjectionWorld = null;
        }

        public override string ToString() => Name;
    }

    /// <summary>Feeds the world clock from the engine clock at the start of each frame.</summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    internal class UpdateWorldTimeSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            var deltaTime = UnityEngine.Time.deltaTime;
            World.m_Time = new TimeData(World.m_Time.ElapsedTime + deltaTime, deltaTime);
        }
    }

    public static class DefaultWorldInitialization
    {
        /// <summary>
        /// Creates the default world with every system of the loaded assemblies (and the game's, Assembly-CSharp)
        /// that is not [DisableAutoCreation], each in its [UpdateInGroup] group (SimulationSystemGroup by default).
        /// </summary>
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            // editorWorld is ignored, and the world is not hooked into the engine's player loop,
            // so its Update runs only when something calls it. Unity's Initialize adds the default
            // world to the player loop so that it updates every frame.
            var world = new World(defaultWorldName);
            World.DefaultGameObjectInjectionWorld = world;
            AddSystemsToRootLevelSystemGroups(world, GetAllSystems(WorldSystemFilterFlags.Default));
            return world;
        }

        internal static IReadOnlyList<Type> GetAllSystems(WorldSystemFilterFlags filterFlags)
        {
            try
            {
                Assembly.Load("Assembly-CSharp");
            }
            catch (Exception)
            {
                // Not every host has the game assembly next to it.
            }

            var result = new List<Type>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || assembly.IsDefined(typeof(DisableAutoCreationAttribute)))
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (var type in types)
                {
                    if (!typeof(ComponentSystemBase).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters)
                        continue;
                    if (type.IsDefined(typeof(DisableAutoCreationAttribute), false))
                        continue;
                    var filter = type.GetCustomAttribute<WorldSystemFilterAttribute>(true)?.FilterFlags ?? WorldSystemFilterFlags.Default;
                    if ((filter & filterFlags) != 0)
                        result.Add(type);
                }
            }

            result.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
            return result;
        }

        /// <summary>Creates the systems (all constructed first, then each OnCreate), puts them in their groups and sorts the groups.</summary>
        internal static void AddSystemsToRootLevelSystemGroups(World world, IEnumerable<Type> systemTypes)
        {
            var roots = new[] { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };
            foreach (var root in roots)
                world.GetOrCreateSystem(root);
            var created = new List<ComponentSystemBase>();
            foreach (var type in systemTypes)
                if (!roots.Contains(type) && world.GetExistingSystem(type)?.GetType() != type)
                    created.Add(world.AllocateSystem(type));
            foreach (var system in created)
            {
                try
                {
                    system.CreateInstance();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }

            foreach (var system in created)
            {
                var groups = system.GetType().GetCustomAttributes<UpdateInGroupAttribute>(true).Select(a => a.GroupType).ToList();
                if (groups.Count == 0)
                    groups.Add(typeof(SimulationSystemGroup));
                foreach (var groupType in groups)
                {
                    if (world.GetExistingSystem(groupType) is ComponentSystemGroup group)
                        group.AddSystemToUpdateList(system);
                    else
                        UnityEngine.Debug.LogWarning(
                            $"{system.GetType()} is not updated: its group {groupType} is not a created ComponentSystemGroup of world {world.Name}");
                }
            }

            foreach (var system in world.Systems)
                if (system is ComponentSystemGroup group)
                    group.SortSystems();
        }
    }
}
