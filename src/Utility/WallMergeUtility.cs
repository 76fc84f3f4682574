/*
 * Finds where a cached building touches mergeable neighbours on the grid and spawns merge pieces
 * there. Create copies the building cache's space, cell-to-building layout and cache, plus
 * read-only component lookups, out of singletons on a system. GetMergeContext walks the edge cells
 * of a building's box and pairs each with the cell given by the matching MergeContext helper,
 * keeping only the pairs that ValidatedMergeAdd accepts. CreateMerge then resolves the neighbour
 * entity and instantiates the merge prefab through the supplied commands. All lookups are
 * read-only, so entity changes go only through ec.
 */
using System;
using System.Diagnostics;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Utility.EnumsStorage;
using Utility.EntityCommands;
using Utility.NativeContainers;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Utility
{
    public struct WallMergeUtility
    {
        /// <summary>
        /// ReadOnly marks these containers and lookups as read-only for Unity jobs that carry this
        /// struct.
        /// </summary>
        [ReadOnly] private Utility.Uniform.UniformSpace                                       _space;
        [ReadOnly] private NativeArray<quaternion>                                            _rotationMap;
        [ReadOnly] private NativeIndexedList<Entity> _cache;
        [ReadOnly] private Utility.NativeContainers.UniformContainers.NativeUniformBoundLayout    _boundLayout;
        [ReadOnly] private NativeParallelHashMap<int, Entity>              _prefabsMap;
        [ReadOnly] private                 ComponentDataFromEntity<GateBase>    _gateBase;
        [ReadOnly] private                 ComponentDataFromEntity<WallMerge>   _wallMerge;
        [ReadOnly] private                 ComponentDataFromEntity<DelayedDestroy>   _delayedDestroy;
        [ReadOnly] private                 ComponentDataFromEntity<SectionBuilding>   _sectionBuilding;

        public static WallMergeUtility Create(SystemBase system, NativeArray<quaternion> rotationMap)
        {
            var prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap;
            var container  = system.GetSingleton<BuildingCacheSingleton>().Container;
            return new WallMergeUtility
                   {
                           _space         = container.Space,
                           _rotationMap   = rotationMap,
                           _cache         = container.Cache,
                           _boundLayout   = container.BoundLayout,
                           _prefabsMap    = prefabsMap,
                           _gateBase      = system.GetComponentDataFromEntity<GateBase>(true),
                           _wallMerge     = system.GetComponentDataFromEntity<WallMerge>(true),
                           _delayedDestroy= system.GetComponentDataFromEntity<DelayedDestroy>(true),
                           _sectionBuilding    = system.GetComponentDataFromEntity<SectionBuilding>(true)
                   };
        }

        public void GetMergeContext(int cacheIndex, NativeList<MergeContext> contextList)
        {
            // The cache index locates both the entity, which is tested for being a gate, and its
            // stored box.
            var isGate = _gateBase.HasComponent(_cache[cacheIndex]);
            var boundLayout = _boundLayout.GetBound(cacheIndex);
            GetMergeContext(boundLayout, isGate, contextList);
        }

        public void GetMergeContext(int4 buildingBound, bool isGate, NativeList<MergeContext> contextList)
        {
            // contextList is output only, since it is cleared first.
            contextList.Clear();
            for (var i = buildingBound.x; i <= buildingBound.z; i++)
            {
                // gate offset
                if (isGate && math.all(i != buildingBound.xz))
                    continue;

                // A gate keeps only its two end columns, because math.all(i != xz) skips every
                // column that is neither x nor z. For box (0,0,4,1), only columns 0 and 4 are
                // offered top and bottom. Corner cells get contexts from both loops, but with
                // different orientations.
                ValidatedMergeAdd(MergeContext.GetTop(new int2(i, buildingBound.w)), contextList);
                ValidatedMergeAdd(MergeContext.GetBottom(new int2(i, buildingBound.y)), contextList);
            }

            // The same pass runs over rows for the left and right sides; a gate keeps only rows y
            // and w.
            for (var i = buildingBound.y; i <= buildingBound.w; i++)
            {
                // gate offset
                if (isGate && math.all(i != buildingBound.yw))
                    continue;

                ValidatedMergeAdd(MergeContext.GetLeft(new int2(buildingBound.x, i)), contextList);
                ValidatedMergeAdd(MergeContext.GetRight(new int2(buildingBound.z, i)), contextList);
            }
        }

        public WallMergeGroup CreateMerge<T>(Entity e, MergeContext context, T ec) where T : struct,IEntityCommands
        {
            var localIndex = context.TargetPosition;
            // The target cell is read from the layout without a Has test, so context must come
            // from GetMergeContext or pass the same checks.
            var targetIndex = _boundLayout[localIndex];
            var targetEntity = _cache[targetIndex];

            // The prefab comes from e's WallMerge blob value, used as a prefabsMap key, so e must
            // carry WallMerge.
            var mergeOrigin = _prefabsMap[_wallMerge[e].Blob.Value];
            return new WallMergeGroup
                   {
                           TargetEntity = targetEntity,
                           MergeEntity = InstantiateMergeEntity(mergeOrigin, context, ec),
                           AdditionalMergeEntity = Entity.Null
                   };
        }

        public Entity InstantiateMergeEntity<T>(Entity prefab, MergeContext context, T ec,bool isInverse = false)where T : struct,IEntityCommands
        {
            var e = ec.Instantiate(prefab);
            // By default the piece sits on the building's own edge cell and faces the inverse
            // orientation. isInverse places it on the target cell with the context orientation.
            var targetLocalPosition= isInverse?context.TargetPosition:context.Position;
            var localOrientation= isInverse?context.Orientation:UtilityMethods.InverseOrientation(context.Orientation);
            // The orientation's byte value indexes rotationMap, so the map needs an entry for
            // every orientation used.
            ec.SetComponent(e, new Rotation{Value = _rotationMap[(byte)localOrientation]});
            ec.AddComponent(e, new Orientation{value = localOrientation});
            var worldLocalPosition = _boundLayout.Space.LocalToWorldCenter(targetLocalPosition);
            ec.SetComponent(e, new Translation
                               { Value = worldLocalPosition.ToF3() });
            return e;
        }

        private void ValidatedMergeAdd(MergeContext context, NativeList<MergeContext> mergeList)
        {
            // Space bounds are tested first, so the layout and cache lookups below only receive
            // cells inside the space.
            if (!_space.IsInSpace(context.Position) || !_space.IsInSpace(context.TargetPosition))
                return;

            if (!_boundLayout.Has(context.TargetPosition))
                return;

            var targetIndex = _boundLayout[context.TargetPosition];
            var target = _cache[targetIndex];

            // Neighbours pending destruction are not merged with.
            if (_delayedDestroy.HasComponent(target))
                return;

            var isSection = _sectionBuilding.HasComponent(target);

            var isMerge = _wallMerge.HasComponent(target);

            // A gate that has WallMerge only merges at the corners of its box. For box (0,0,3,1),
            // cell (3,1) passes and cell (1,1) does not, unless the gate is also a section
            // building.
            if (isMerge && _gateBase.HasComponent(target))
            {
                var targetBound = _boundLayout.GetBound(targetIndex);
                isMerge = math.any(context.TargetPosition.x == targetBound.xz) && math.any(context.TargetPosition.y == targetBound.yw);
            }

            // A target is kept only if it has SectionBuilding or passed the WallMerge check.
            if (!isSection && !isMerge)
                return;

            mergeList.Add(context);
        }

        [Conditional("UNITY_EDITOR")]
        private void ProperlyInitialized()
        {
        }

        [Conditional("UNITY_EDITOR")]
        private void CacheIndexSafetyCheck(int cacheIndex)
        {
        }

        /// <summary>
        /// Position is the building's edge cell, and TargetPosition is the cell that
        /// ValidatedMergeAdd and CreateMerge look up as the neighbour. Orientation is the side
        /// taken to reach it.
        /// </summary>
        [Serializable]
        public readonly struct MergeContext
        {
            public readonly OrientationType Orientation;
            public readonly int2            Position;
            public readonly int2            TargetPosition;

            public MergeContext(OrientationType orientation, int2 position, int2 targetPosition)
            {
                Orientation    = orientation;
                Position       = position;
                TargetPosition = targetPosition;
            }

            public static MergeContext GetTop(int2 position)
            {
                return new MergeContext(OrientationType.Top, position, position.Top());
            }

            public static MergeContext GetBottom(int2 position)
            {
                return new MergeContext(OrientationType.Bottom, position, position.Bottom());
            }

            public static MergeContext GetLeft(int2 position)
            {
                return new MergeContext(OrientationType.Left, position, position.Left());
            }

            public static MergeContext GetRight(int2 position)
            {
                return new MergeContext(OrientationType.Right, position, position.Right());
            }
        }
    }
}
