/*
 * Rewires the wall-merge graph after walls are upgraded. Each resolve-map entry pairs an upgrading
 * wall with its replacement. The job copies the old wall's WallMergeGroup entries onto the
 * replacement, swapping merge entities for instances of a next-level merge prefab. Entries whose
 * neighbour is also upgrading are pointed at that neighbour's replacement. Neighbours that stay
 * have their back-reference retargeted to the replacement. A temporary map ensures that each old
 * merge entity is replaced at most once within a run.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;

namespace Systems.ConstructionSystems
{
    [BurstCompile]
    public struct UpgradeWallMergeResolveJob : IJob
    {
        /// <summary>
        /// Maps ids to prefab entities; GetWallMergePrefab uses it for both the next-level object
        /// id and the wall-merge blob id.
        /// </summary>
        [ReadOnly]
        NativeParallelHashMap<int, Entity> _prefabsMap;

        [ReadOnly]
        private NativeParallelHashMap<Entity, Entity> _wallMergeUpgradeResolveMap;

        [ReadOnly]
        private ComponentDataFromEntity<Rotation> _rotation;

        [ReadOnly]
        private ComponentDataFromEntity<WallMerge> _wallMerge;

        [ReadOnly]
        private ComponentDataFromEntity<Translation> _translation;

        [ReadOnly]
        private ComponentDataFromEntity<Orientation> _orientation;

        [ReadOnly]
        ComponentDataFromEntity<LocalToWorld> _localToWorld;

        [ReadOnly]
        ComponentDataFromEntity<NextLevelBase> _nextLevelBase;

        [ReadOnly]
        ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBase;

        /// <summary>
        /// Not read-only, because neighbours' buffers are edited in place during Execute while the
        /// replacement's buffer is filled through _changeBuffer.
        /// </summary>
        BufferFromEntity<WallMergeGroup> _wallMergeGroup;

        /// <summary>
        /// Instantiations, added buffers and component values are recorded here; only destruction
        /// of superseded merge entities goes to _destroyBuffer.
        /// </summary>
        [WriteOnly]
        private EntityCommandBuffer _changeBuffer;

        [WriteOnly]
        EntityCommandBuffer _destroyBuffer;

        /// <summary>
        /// The prefab singleton and all lookups are captured from the system at schedule time, so
        /// this is called from the system's update with the current Dependency.
        /// </summary>
        public static JobHandle Schedule(SystemBase system,
            NativeParallelHashMap<Entity, Entity> wallMergeUpgradeResolveMap,
            EntityCommandBuffer changeBuffer, EntityCommandBuffer destroyBuffer,
            JobHandle jobHandle)
        {
            var job = new UpgradeWallMergeResolveJob()
            {
                _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                _wallMergeUpgradeResolveMap = wallMergeUpgradeResolveMap,
                _rotation = system.GetComponentDataFromEntity<Rotation>(true),
                _wallMerge = system.GetComponentDataFromEntity<WallMerge>(true),
                _translation = system.GetComponentDataFromEntity<Translation>(true),
                _orientation = system.GetComponentDataFromEntity<Orientation>(true),
                _localToWorld = system.GetComponentDataFromEntity<LocalToWorld>(true),
                _nextLevelBase = system.GetComponentDataFromEntity<NextLevelBase>(true),
                _projectileObstacleBase = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true),
                _wallMergeGroup = system.GetBufferFromEntity<WallMergeGroup>(),
                _changeBuffer = changeBuffer,
                _destroyBuffer = destroyBuffer
            };

            return job.Schedule(jobHandle);
        }

        public void Execute()
        {
            if (_wallMergeUpgradeResolveMap.IsEmpty)
                return;

            var keyValueArrays = _wallMergeUpgradeResolveMap.GetKeyValueArrays(Allocator.Temp);
            // A merge entity shared by two upgrading walls is visited from both sides; this temp
            // map from old to new merge entity makes the second visit reuse the first instance.
            var additionalResolveMergeMap = new NativeParallelHashMap<Entity, Entity>(keyValueArrays.Length * 12, Allocator.Temp);

            for (int i = 0; i < keyValueArrays.Length; i++)
            {
                Entity key = keyValueArrays.Keys[i];
                Entity targetGhostEntity = keyValueArrays.Values[i];
                // The replacement gets a fresh buffer, and the entries appended below follow it at
                // playback in recording order.
                _changeBuffer.AddBuffer<WallMergeGroup>(targetGhostEntity);
                Entity wallMergePrefab = GetWallMergePrefab(key);
                DynamicBuffer<WallMergeGroup> childBuffer = _wallMergeGroup[key];

                for (int j = 0; j < childBuffer.Length; j++)
                {
                    var unit = childBuffer[j];
                    Entity childBaseMergeEntity = unit.MergeEntity;
                    // toReplace means the neighbour across this joint is itself upgrading; the
                    // neighbour's prefab is only looked up in that case.
                    bool toReplace = _wallMergeUpgradeResolveMap.ContainsKey(unit.TargetEntity);
                    bool hasWallMerge = _wallMerge.HasComponent(unit.TargetEntity);
                    Entity targetMergePrefab = toReplace && hasWallMerge ? GetWallMergePrefab(unit.TargetEntity) : Entity.Null;

                    // The upgrading wall's own next-level merge prefab takes priority, then the
                    // neighbour's; when both are null, the old merge entity is kept as is.
                    if (wallMergePrefab != Entity.Null)
                    {
                        unit.MergeEntity = GetOrCreateMerge(unit.MergeEntity, wallMergePrefab, additionalResolveMergeMap);
                    }
                    else if (targetMergePrefab != Entity.Null)
                    {
                        unit.MergeEntity = GetOrCreateMerge(unit.MergeEntity, targetMergePrefab, additionalResolveMergeMap);
                    }

                    if (toReplace)
                    {
                        // The additional merge entity is only replaced with the neighbour's
                        // prefab, and only when the neighbour is upgrading.
                        if (unit.AdditionalMergeEntity != Entity.Null && targetMergePrefab != Entity.Null)
                        {
                            unit.AdditionalMergeEntity = GetOrCreateMerge(unit.AdditionalMergeEntity, targetMergePrefab, additionalResolveMergeMap);
                        }

                        unit.TargetEntity = _wallMergeUpgradeResolveMap[unit.TargetEntity];
                    }

                    _changeBuffer.AppendToBuffer(targetGhostEntity, unit);

                    // A neighbour that stays still references the old wall, so its entry pointing
                    // back at key must follow the replacement.
                    if (!toReplace)
                    {
                        DynamicBuffer<WallMergeGroup> parentBuffer = _wallMergeGroup[unit.TargetEntity];

                        for (int k = 0; k < parentBuffer.Length; k++)
                        {
                            var unitParent = parentBuffer[k];

                            if (unitParent.TargetEntity == key)
                            {
                                unitParent.TargetEntity = targetGhostEntity;

                                // Whichever slot held the old merge entity takes the new one; for
                                // example, if this joint's M1 became M2, the neighbour's entry
                                // with MergeEntity M1 now holds M2 and targets the replacement.
                                // Entries where neither slot matches are skipped and the search
                                // goes on.
                                if (unitParent.MergeEntity == childBaseMergeEntity)
                                {
                                    unitParent.MergeEntity = unit.MergeEntity;
                                }
                                else if (unitParent.AdditionalMergeEntity == childBaseMergeEntity)
                                {
                                    unitParent.AdditionalMergeEntity = unit.MergeEntity;
                                }
                                else
                                {
                                    continue;
                                }

                                // The entry is removed from the live buffer now and re-added
                                // through the command buffer, so after playback it sits at the end
                                // of the neighbour's buffer; only the first matching entry is
                                // moved.
                                parentBuffer.RemoveAt(k);

                                _changeBuffer.AppendToBuffer(unit.TargetEntity, unitParent);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Memoised on the old merge entity, so each one is instantiated and destroyed once per
        /// run.
        /// </summary>
        Entity GetOrCreateMerge(Entity mergeEntity, Entity mergePrefab, NativeParallelHashMap<Entity, Entity> map)
        {
            if (map.ContainsKey(mergeEntity))
            {
                return map[mergeEntity];
            }
            else
            {
                Entity newEntity = InstantiateWallMerge(mergeEntity, mergePrefab);
                map[mergeEntity] = newEntity;
                return newEntity;
            }
        }

        Entity GetWallMergePrefab(Entity e)
        {
            // Returns Entity.Null when the wall has no NextLevelBase, the next-level prefab is
            // null, or that prefab lacks WallMerge.
            if (!_nextLevelBase.HasComponent(e))
                return Entity.Null;

            Entity nextLevelPrefab = _prefabsMap[_nextLevelBase[e].value.Value.objectId];

            if (nextLevelPrefab == Entity.Null || !_wallMerge.HasComponent(nextLevelPrefab))
                return Entity.Null;

            // The next-level prefab's WallMerge blob value is itself a key into the same prefab
            // map.
            int wallMergeBlobId = _wallMerge[nextLevelPrefab].Blob.Value;
            return _prefabsMap[wallMergeBlobId];
        }

        Entity InstantiateWallMerge(Entity mergeEntity, Entity prefab)
        {
            // The new instance copies the old merge entity's Translation, Orientation and
            // Rotation; these reads see live data because the old entity is only destroyed when
            // _destroyBuffer plays back.
            Entity newWallMerge = _changeBuffer.Instantiate(prefab);
            _changeBuffer.SetComponent(newWallMerge, _translation[mergeEntity]);

            _changeBuffer.AddComponent(newWallMerge, _orientation[mergeEntity]);

            _changeBuffer.SetComponent(newWallMerge, _rotation[mergeEntity]);

            if (_projectileObstacleBase.HasComponent(prefab))
            {
                CalculateProjectileObstacle(newWallMerge, _translation[mergeEntity].Value, _rotation[mergeEntity].Value, _projectileObstacleBase[prefab], _localToWorld[prefab]);
            }

            _destroyBuffer.DestroyEntity(mergeEntity);
            return newWallMerge;
        }

        void CalculateProjectileObstacle(Entity newMergeEntity, float3 pos, quaternion rot, ProjectileObstacleBase prefabProjectileObstacleData, LocalToWorld ltwParent)
        {
            prefabProjectileObstacleData.enabled = true;

            // The prefab's LocalToWorld is applied after the instance's unit-scale TRS; with an
            // identity prefab transform, the result equals TRS(pos, rot, 1).
            var renderTransform = new LocalToWorld { Value = float4x4.TRS(pos, rot, new float3(1)) };
            renderTransform.Value = math.mul(ltwParent.Value, renderTransform.Value);
            // The ground AABB is computed from the same matrix that is written as LocalToWorld, so
            // the stored obstacle matches the instance's transform.
            prefabProjectileObstacleData.CalculateWorldSpaceGroundAABB(renderTransform.Value);

            _changeBuffer.SetComponent(newMergeEntity, renderTransform);
            _changeBuffer.SetComponent(newMergeEntity, prefabProjectileObstacleData);
        }
    }
}
