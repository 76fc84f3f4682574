// Stand-in for the Unity.Transforms systems: TransformSystemGroup keeps the Child buffers and computes LocalToParent and LocalToWorld.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class TransformSystemGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// Keeps each parent's Child buffer equal to the entities whose Parent names it (children already listed keep
    /// their place), removes the buffer when the last child leaves, and unparents the children of destroyed parents.
    /// </summary>
    [UpdateInGroup(typeof(TransformSystemGroup))]
    public class ParentSystem : SystemBase
    {
        private EntityQuery _childrenQuery;
        private EntityQuery _parentsQuery;
        private EntityQuery _deletedParentsQuery;

        protected internal override void OnCreate()
        {
            _childrenQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Parent>() },
                Options = EntityQueryOptions.IncludeDisabled
            });
            _parentsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Child>(), ComponentType.ReadOnly<LocalToWorld>() },
                Options = EntityQueryOptions.IncludeDisabled
            });
            // A destroyed parent keeps only its Child buffer (a system state component), so it has no LocalToWorld.
            _deletedParentsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Child>() },
                None = new[] { ComponentType.ReadOnly<LocalToWorld>() },
                Options = EntityQueryOptions.IncludeDisabled
            });
        }

        /// <summary>
        /// Every update rebuilds the Child buffers from the current Parent values.
        /// Unity.Transforms' ParentSystem instead tracks changes through a PreviousParent component
        /// that it adds to each child; this stub never adds one.
        /// </summary>
        protected override void OnUpdate()
        {
            var entityManager = EntityManager;
            UnparentChildrenOfDeletedParents(entityManager);

            var byParent = new Dictionary<Entity, List<Entity>>();
            using (var children = _childrenQuery.ToEntityArray(Allocator.Temp))
            using (var parents = _childrenQuery.ToComponentDataArray<Parent>(Allocator.Temp))
            {
                for (var i = 0; i < children.Length; i++)
                {
                    var parent = parents[i].Value;
                    if (!entityManager.Exists(parent) || !entityManager.HasComponent<LocalToWorld>(parent))
                        continue;
                    if (!byParent.TryGetValue(parent, out var list))
                        byParent.Add(parent, list = new List<Entity>());
                    list.Add(children[i]);
                }
            }

            var emptied = new List<Entity>();
            using (var parentEntities = _parentsQuery.ToEntityArray(Allocator.Temp))
            {
                foreach (var parent in parentEntities)
                {
                    if (!byParent.TryGetValue(parent, out var list))
                    {
                        emptied.Add(parent);
                        continue;
                    }

                    byParent.Remove(parent);
                    var buffer = entityManager.GetBuffer<Child>(parent);
                    var pending = new HashSet<Entity>(list);
                    var ordered = new List<Entity>(list.Count);
                    for (var i = 0; i < buffer.Length; i++)
                        if (pending.Remove(buffer[i].Value))
                            ordered.Add(buffer[i].Value);
                    foreach (var child in list)
                        if (pending.Contains(child))
                            ordered.Add(child);
                    if (SameChildren(buffer, ordered))
                        continue;
                    buffer.Clear();
                    foreach (var child in ordered)
                        buffer.Add(new Child { Value = child });
                }
            }

            foreach (var parent in emptied)
                entityManager.RemoveComponent<Child>(parent);
            foreach (var pair in byParent)
            {
                var buffer = entityManager.AddBuffer<Child>(pair.Key);
                foreach (var child in pair.Value)
                    buffer.Add(new Child { Value = child });
            }
        }

        private void UnparentChildrenOfDeletedParents(EntityManager entityManager)
        {
            if (_deletedParentsQuery.IsEmptyIgnoreFilter)
                return;
            using var deleted = _deletedParentsQuery.ToEntityArray(Allocator.Temp);
            foreach (var parent in deleted)
            {
                using var children = entityManager.GetBuffer<Child>(parent).ToNativeArray(Allocator.Temp);
                foreach (var child in children)
                {
                    if (!entityManager.Exists(child.Value) || !entityManager.HasComponent<Parent>(child.Value) ||
                        entityManager.GetComponentData<Parent>(child.Value).Value != parent)
                        continue;
                    entityManager.RemoveComponent<Parent>(child.Value);
                    entityManager.RemoveComponent<LocalToParent>(child.Value);
                }

                entityManager.RemoveComponent<Child>(parent);
            }
        }

        private static bool SameChildren(DynamicBuffer<Child> buffer, List<Entity> children)
        {
            if (buffer.Length != children.Count)
                return false;
            for (var i = 0; i < children.Count; i++)
                if (buffer[i].Value != children[i])
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Composes Translation, Rotation and Scale/NonUniformScale into LocalToWorld for entities without a parent and
    /// into LocalToParent for entities with one, then walks the Child buffers from the roots down, so each child's
    /// LocalToWorld is its parent's times its LocalToParent.
    /// </summary>
    [UpdateInGroup(typeof(TransformSystemGroup))]
    [UpdateAfter(typeof(ParentSystem))]
    internal class LocalToWorldSystem : SystemBase
    {
        private static readonly ComponentType[] s_TRS =
        {
            ComponentType.ReadOnly<Translation>(), ComponentType.ReadOnly<Rotation>(),
            ComponentType.ReadOnly<Scale>(), ComponentType.ReadOnly<NonUniformScale>()
        };

        private EntityQuery _rootsQuery;
        private EntityQuery _childrenQuery;
        private EntityQuery _hierarchyRootsQuery;

        protected internal override void OnCreate()
        {
            // Unlike the Unity.Transforms systems, these queries don't filter by write group, so a
            // LocalToWorld or LocalToParent that another system writes through a write group is
            // still overwritten here. Every matching chunk is also recomposed on every update,
            // with no change-version check.
            _rootsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadWrite<LocalToWorld>() },
                Any = s_TRS,
                None = new[] { ComponentType.ReadOnly<Parent>() }
            });
            _childrenQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadWrite<LocalToParent>(), ComponentType.ReadOnly<Parent>() },
                Any = s_TRS
            });
            _hierarchyRootsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<Child>() },
                None = new[] { ComponentType.ReadOnly<Parent>() }
            });
        }

        protected override void OnUpdate()
        {
            var localToWorldHandle = GetComponentTypeHandle<LocalToWorld>();
            using (var chunks = _rootsQuery.CreateArchetypeChunkArray(Allocator.Temp))
            {
                foreach (var chunk in chunks)
                {
                    var composed = ComposeTRS(chunk);
                    var matrices = chunk.GetNativeArray(localToWorldHandle);
                    for (var i = 0; i < composed.Length; i++)
                        matrices[i] = new LocalToWorld { Value = composed[i] };
                }
            }

            var localToParentHandle = GetComponentTypeHandle<LocalToParent>();
            using (var chunks = _childrenQuery.CreateArchetypeChunkArray(Allocator.Temp))
            {
                foreach (var chunk in chunks)
                {
                    var composed = ComposeTRS(chunk);
                    var matrices = chunk.GetNativeArray(localToParentHandle);
                    for (var i = 0; i < composed.Length; i++)
                        matrices[i] = new LocalToParent { Value = composed[i] };
                }
            }

            var localToWorld = GetComponentDataFromEntity<LocalToWorld>();
            var localToParent = GetComponentDataFromEntity<LocalToParent>(true);
            var childBuffers = GetBufferFromEntity<Child>(true);
            using var roots = _hierarchyRootsQuery.ToEntityArray(Allocator.Temp);
            foreach (var root in roots)
                UpdateChildren(root, localToWorld[root].Value, localToWorld, localToParent, childBuffers);
        }

        private static void UpdateChildren(Entity parent, float4x4 parentMatrix, ComponentDataFromEntity<LocalToWorld> localToWorld,
            ComponentDataFromEntity<LocalToParent> localToParent, BufferFromEntity<Child> childBuffers)
        {
            var children = childBuffers[parent];
            for (var i = 0; i < children.Length; i++)
            {
                var child = children[i].Value;
                if (!localToParent.HasComponent(child) || !localToWorld.HasComponent(child))
                    continue;
                var matrix = math.mul(parentMatrix, localToParent[child].Value);
                localToWorld[child] = new LocalToWorld { Value = matrix };
                if (childBuffers.HasComponent(child))
                    UpdateChildren(child, matrix, localToWorld, localToParent, childBuffers);
            }
        }

        private float4x4[] ComposeTRS(ArchetypeChunk chunk)
        {
            var translationHandle = GetComponentTypeHandle<Translation>(true);
            var rotationHandle = GetComponentTypeHandle<Rotation>(true);
            var scaleHandle = GetComponentTypeHandle<Scale>(true);
            var nonUniformScaleHandle = GetComponentTypeHandle<NonUniformScale>(true);
            var hasTranslation = chunk.Has(translationHandle);
            var hasRotation = chunk.Has(rotationHandle);
            var hasScale = chunk.Has(scaleHandle);
            var hasNonUniformScale = chunk.Has(nonUniformScaleHandle);
            var translations = hasTranslation ? chunk.GetNativeArray(translationHandle) : default;
            var rotations = hasRotation ? chunk.GetNativeArray(rotationHandle) : default;
            var scales = hasScale ? chunk.GetNativeArray(scaleHandle) : default;
            var nonUniformScales = hasNonUniformScale ? chunk.GetNativeArray(nonUniformScaleHandle) : default;
            var result = new float4x4[chunk.Count];
            for (var i = 0; i < result.Length; i++)
            {
                var scale = hasScale ? new float3(scales[i].Value) : hasNonUniformScale ? nonUniformScales[i].Value : new float3(1f);
                result[i] = float4x4.TRS(hasTranslation ? translations[i].Value : float3.zero,
                    hasRotation ? rotations[i].Value : quaternion.identity, scale);
            }

            return result;
        }
    }
}
