// Stand-in for Unity.Entities.ComponentSystemGroup, the built-in groups and the entity command buffer systems.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    /// <summary>A system that updates its member systems in the order given by their ordering attributes.</summary>
    public abstract class ComponentSystemGroup : SystemBase
    {
        private readonly List<ComponentSystemBase> m_systemsToUpdate = new List<ComponentSystemBase>();
        private readonly List<ComponentSystemBase> m_systemsToRemove = new List<ComponentSystemBase>();
        private bool m_systemSortDirty;

        public IReadOnlyList<ComponentSystemBase> Systems => m_systemsToUpdate;

        public void AddSystemToUpdateList(ComponentSystemBase sys)
        {
            if (sys == null || m_systemsToUpdate.Contains(sys))
                return;
            if (sys == this)
                throw new ArgumentException($"Can't add {GetType()} to its own update list");
            m_systemsToRemove.Remove(sys);
            m_systemsToUpdate.Add(sys);
            m_systemSortDirty = true;
        }

        /// <summary>Takes effect at the next sort, so the Systems list stays as it is until then.</summary>
        public void RemoveSystemFromUpdateList(ComponentSystemBase sys)
        {
            if (m_systemsToUpdate.Contains(sys) && !m_systemsToRemove.Contains(sys))
            {
                m_systemsToRemove.Add(sys);
                m_systemSortDirty = true;
            }
        }

        public void SortSystems()
        {
            foreach (var sys in m_systemsToRemove)
                m_systemsToUpdate.Remove(sys);
            m_systemsToRemove.Clear();
            var first = new List<ComponentSystemBase>();
            var middle = new List<ComponentSystemBase>();
            var last = new List<ComponentSystemBase>();
            foreach (var sys in m_systemsToUpdate)
            {
                var attribute = sys.GetType().GetCustomAttributes<UpdateInGroupAttribute>(true)
                    .FirstOrDefault(a => a.GroupType.IsInstanceOfType(this));
                if (attribute != null && attribute.OrderFirst)
                    first.Add(sys);
                else if (attribute != null && attribute.OrderLast)
                    last.Add(sys);
                else
                    middle.Add(sys);
            }

            m_systemsToUpdate.Clear();
            m_systemsToUpdate.AddRange(SortBucket(first));
            m_systemsToUpdate.AddRange(SortBucket(middle));
            m_systemsToUpdate.AddRange(SortBucket(last));
            m_systemSortDirty = false;
        }

        // Topological order over UpdateBefore/UpdateAfter between members of the same bucket; ties go by type name.
        private List<ComponentSystemBase> SortBucket(List<ComponentSystemBase> systems)
        {
            systems.Sort((a, b) => string.CompareOrdinal(a.GetType().FullName, b.GetType().FullName));
            var count = systems.Count;
            var successors = new List<int>[count];
            var predecessorCount = new int[count];
            for (var i = 0; i < count; i++)
                successors[i] = new List<int>();

            int IndexOf(Type type)
            {
                for (var i = 0; i < count; i++)
                    if (type.IsInstanceOfType(systems[i]))
                        return i;
                return -1;
            }

            void AddEdge(int from, int to)
            {
                if (from == to || successors[from].Contains(to))
                    return;
                successors[from].Add(to);
                predecessorCount[to]++;
            }

            for (var i = 0; i < count; i++)
            {
                var type = systems[i].GetType();
                foreach (var before in type.GetCustomAttributes<UpdateBeforeAttribute>(true))
                {
                    // An UpdateBefore or UpdateAfter that names a system outside this bucket is
                    // dropped silently in this stub, whereas Unity logs a warning about the
                    // ignored attribute.
                    var target = IndexOf(before.SystemType);
                    if (target >= 0)
                        AddEdge(i, target);
                }

                foreach (var after in type.GetCustomAttributes<UpdateAfterAttribute>(true))
                {
                    var target = IndexOf(after.SystemType);
                    if (target >= 0)
                        AddEdge(target, i);
                }
            }

            var result = new List<ComponentSystemBase>(count);
            var done = new bool[count];
            while (result.Count < count)
            {
                var next = -1;
                for (var i = 0; i < count; i++)
                    if (!done[i] && predecessorCount[i] == 0)
                    {
                        next = i;
                        break;
                    }

                // On a cycle this stub logs an error and appends the remaining systems in their
                // type-name order, while Unity's sorter throws a
                // CircularSystemDependencyException.
                if (next < 0)
                {
                    var cycle = string.Join(", ", Enumerable.Range(0, count).Where(i => !done[i]).Select(i => systems[i].GetType().Name));
                    UnityEngine.Debug.LogError($"Found a circular dependency among the systems of {GetType().Name}: {cycle}");
                    for (var i = 0; i < count; i++)
                        if (!done[i])
                            result.Add(systems[i]);
                    break;
                }

                done[next] = true;
                result.Add(systems[next]);
                foreach (var successor in successors[next])
                    predecessorCount[successor]--;
            }

            return result;
        }

        protected override void OnUpdate()
        {
            if (m_systemSortDirty)
                SortSystems();
            foreach (var sys in m_systemsToUpdate)
            {
                if (sys.World == null)
                    continue;
                try
                {
                    sys.Update();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }
    }

    public class InitializationSystemGroup : ComponentSystemGroup
    {
    }

    public class SimulationSystemGroup : ComponentSystemGroup
    {
    }

    public class PresentationSystemGroup : ComponentSystemGroup
    {
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    public class LateSimulationSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>Plays back, at its own update, the command buffers handed out since its last update.</summary>
    public abstract class EntityCommandBufferSystem : SystemBase
    {
        private readonly List<EntityCommandBuffer> m_PendingBuffers = new List<EntityCommandBuffer>();

        public EntityCommandBuffer CreateCommandBuffer()
        {
            var buffer = new EntityCommandBuffer(Allocator.TempJob);
            m_PendingBuffers.Add(buffer);
            return buffer;
        }

        /// <summary>
        /// The producer job handle is ignored in this stub, so playback never waits for the jobs
        /// that write into these buffers. In Unity the handle is combined into a dependency that is
        /// completed before the system plays its buffers back.
        /// </summary>
        public void AddJobHandleForProducer(JobHandle producerJob)
        {
        }

        protected override void OnUpdate()
        {
            var buffers = m_PendingBuffers.ToArray();
            m_PendingBuffers.Clear();
            foreach (var buffer in buffers)
            {
                try
                {
                    if (buffer.IsCreated)
                        buffer.Playback(EntityManager);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
                finally
                {
                    buffer.Dispose();
                }
            }
        }

        protected internal override void OnDestroy()
        {
            foreach (var buffer in m_PendingBuffers)
                buffer.Dispose();
            m_PendingBuffers.Clear();
        }
    }

    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    public class EndInitializationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    public class BeginSimulationEntityCommandBufferSystem : EntityCommandBufferSystem
    {
    }
}
