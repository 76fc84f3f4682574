/*
 * Four Burst-compiled entity jobs that copy map objects into plain save records. Each job visits
 * every entity that has the components in its Execute signature and appends one record per entity
 * to its own NativeList. Trees, caravans and berry bushes also look up each entity in a shared
 * entity-to-mapping hash map to get its referenceId. Boid animals skip that lookup and may be
 * filtered out. The lists grow through plain Add rather than a parallel writer.
 */
using System.Collections.Concurrent;
using Components;
using Components.RawComponents;
using DefaultNamespace;
using FMODUnity;
using Newtonsoft.Json;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Quaternion = UnityEngine.Quaternion;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        [BurstCompile]
        private partial struct Save_trees_Job : IJobEntity
        {
            /// <summary>
            /// Filled before the job runs. The indexer in Execute expects every matched tree entity
            /// to be a key in this map.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<TreeSaveData> treeSaveData;

            private void Execute(in Translation translation, in Rotation rotation, in ObjectId objectId, in Entity e)
            {
                // Rotation is stored as the quaternion's raw float4 components.
                treeSaveData.Add(new TreeSaveData
                {
                    referenceId = mapping[e].referenceId,
                    position = translation.Value,
                    rotation = rotation.Value.value,
                    objectId = objectId.value
                });
            }
        }

        [BurstCompile]
        private partial struct Save_boid_animals_Job : IJobEntity
        {
            public NativeList<BoidAnimalsSaveData> boidAnimalsSaveData;
            /// <summary>
            /// Read-only lookup, used only to check for and read the DelayedDestroy component of
            /// the current entity.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;

            private void Execute(in Translation translation, in Rotation rotation,
                in ObjectId objectId, in Boid boid, in Entity e)
            {
                // Stays 0 unless a DelayedDestroy component with a positive timeDelayBeforeMove
                // supplies its timeLeft.
                float delayedDestroyTime = 0f;
                var delayedDestroyComponentExists = _delayedDestroy.HasComponent(e);
                if (delayedDestroyComponentExists)
                {
                    var delayedDestroyComponent = _delayedDestroy[e];
                    if (delayedDestroyComponent.timeDelayBeforeMove > 0f)
                    {
                        delayedDestroyTime = delayedDestroyComponent.timeLeft;
                    }
                }
                // Animals with no DelayedDestroy are always saved with a time of 0. Animals that
                // have the component are saved only when the time read above is positive. For
                // example, timeDelayBeforeMove 2 and timeLeft 1.5 saves 1.5. A timeLeft of 0, or a
                // timeDelayBeforeMove of 0, skips the animal.
                if (!delayedDestroyComponentExists || delayedDestroyTime > 0f)
                {
                    boidAnimalsSaveData.Add(new BoidAnimalsSaveData
                        {
                            position = translation.Value,
                            rotation = rotation.Value.value,
                            objectId = objectId.value,
                            boid = boid,
                            delayedDestroyTime = delayedDestroyTime
                        }
                    );
                }
            }
        }

        [BurstCompile]
        private partial struct Save_caravans_Job : IJobEntity
        {
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<CaravansSaveData> caravansSaveDataSaveData;

            private void Execute(in Translation translation, in Rotation rotation,
                in ObjectId objectId, in Caravan caravan, in Health health, in Entity e)
            {
                // Caravans store their health and waypoint progress together with the transform.
                caravansSaveDataSaveData.Add(new CaravansSaveData
                    {
                        referenceId = mapping[e].referenceId,
                        position = translation.Value,
                        rotation = rotation.Value.value,
                        currentHealth = health.currentHealth,
                        objectId = objectId.value,
                        currentWaypointIndex = caravan.currentWaypointIndex,
                        currentWaypointSwitchCooldown = caravan.currentWaypointSwitchCooldown,
                    }
                );
            }
        }

        [BurstCompile]
        private partial struct Save_berry_bushes_Job : IJobEntity
        {
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<BerryBushSaveData> berryBushSaveData;
            [ReadOnly] public ComponentDataFromEntity<EmptyingTime> _emptyingTimes;

            private void Execute(in Translation translation, in Rotation rotation,
                in ObjectId objectId, in BerryBush berryBushData, in Entity e)
            {
                berryBushSaveData.Add(new BerryBushSaveData
                {
                    referenceId = mapping[e].referenceId,
                    position = translation.Value,
                    rotation = rotation.Value.value,
                    objectId = objectId.value,
                    currentFoodAmount = berryBushData.currentFoodAmount,
                    emptyingTime = _emptyingTimes.HasComponent(e) ? _emptyingTimes[e].time : -1f
                });
            }
        }
    }
}
