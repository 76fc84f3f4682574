/*
 * Converts an enemy spawner authoring object into either a time-driven EnemySpawner or a
 * trigger-driven EnemyTriggerSpawner, each pointing to a persistent blob built from the inspector
 * settings. Convert first validates the spawn batch, then calls both converters. Each converter
 * returns at once unless spawnerType matches its own kind, so at most one spawner component is
 * added. Both converters copy the batch list element by element into a blob array and share
 * spawnTimeInterval, spawnsLimit and destroyAfterLastSpawn; the remaining fields go only to the
 * kind that stores them.
 */
using System;
using System.Collections.Generic;
using Attributes;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class EnemySpawnerProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnemySpawnerType spawnerType;

        [Tooltip("List of prefabs to spawn")]
        public List<EnemySpawnerElement> spawnBatch;
        [Tooltip("Time interval between spawns")]
        public float spawnTimeInterval;
        [Tooltip("Limit amount of spawns, if set to 0 - no limit")]
        public int spawnsLimit;
        [Tooltip("If true - spawner will be destroyed after last spawn, otherwise just component will be removed")]
        public bool destroyAfterLastSpawn;
        [Tooltip("Time offset since session start before first spawn")]
        public float spawnTimeOffset;
        [Tooltip("Set to true if spawned units should move to waves point")]
        public bool moveToWavesPoint;
        [Tooltip("If true - units will spawn as dead")]
        public bool deadSpawn;
        [Tooltip("If true - units will move by specified patrol points.")]
        public bool moveToPatrolPoints;
        [Tooltip("If true - units move circle patrol.")]
        public bool isCirclePatrol;
        [Tooltip("Patrol waypoints reference id")]
        public int patrolPointsId;
        [Tooltip("If enabled spawner will trigger on taking damage")]
        public EnemyTriggerSpawnerType triggerType = EnemyTriggerSpawnerType.Damage;
        [Tooltip("Range in which spawner will check player units existence and spawn enemies")]
        [Range(0.0f,100.0f)]
        public float triggerRadius;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // A spawner with nothing to spawn fails conversion with an exception naming the
            // object, rather than producing an empty blob array.
            if (spawnBatch == null || spawnBatch.Count == 0)
            {
                throw new ArgumentException($"No prefabs in enemy spawner {gameObject.name}!");
            }
            ConvertTimeSpawner(entity,dstManager);
            ConvertTriggerSpawner(entity, dstManager);
        }

        private void ConvertTriggerSpawner(Entity entity, EntityManager dstManager)
        {
            if (spawnerType != EnemySpawnerType.Trigger) return;
            using BlobBuilder bb = new BlobBuilder(Allocator.Temp);
            ref var spawnerData = ref bb.ConstructRoot<EnemyTriggerSpawnerData>();
            spawnerData.spawnTimeInterval = spawnTimeInterval;
            spawnerData.spawnsLimit = spawnsLimit;
            spawnerData.destroyAfterLastSpawn = destroyAfterLastSpawn;
            spawnerData.triggerRadius = triggerRadius;
            spawnerData.triggerType = triggerType;

            // This must follow ConstructRoot, because the array is allocated inside the root's
            // spawnBatch field; its length equals the authoring list count.
            BlobBuilderArray<EnemySpawnerElement> array = bb.Allocate(ref spawnerData.spawnBatch,spawnBatch.Count);
            
            for (int i = 0; i < spawnBatch.Count; i++)
            {
                array[i] = spawnBatch[i];
            }
            dstManager.AddComponentData(entity, new EnemyTriggerSpawner
            {
                triggerPoint = new int2(-999),
                data = bb.CreateBlobAssetReference<EnemyTriggerSpawnerData>(Allocator.Persistent)
            });

        }

        private void ConvertTimeSpawner(Entity entity, EntityManager dstManager)
        {
            if (spawnerType != EnemySpawnerType.Time) return;
            using BlobBuilder bb = new BlobBuilder(Allocator.Temp);
            ref var spawnerData = ref bb.ConstructRoot<EnemySpawnerData>();
            spawnerData.spawnTimeInterval = spawnTimeInterval;
            spawnerData.spawnTimeOffset = spawnTimeOffset;
            spawnerData.moveToWavesPoint = moveToWavesPoint;
            spawnerData.spawnsLimit = spawnsLimit;
            spawnerData.destroyAfterLastSpawn = destroyAfterLastSpawn;
            spawnerData.deadSpawn = deadSpawn;
            spawnerData.moveToPatrolPoints = moveToPatrolPoints;
            spawnerData.isCirclePatrol = isCirclePatrol;
            spawnerData.patrolPointsId = patrolPointsId;

            BlobBuilderArray<EnemySpawnerElement> array = bb.Allocate(ref spawnerData.spawnBatch,spawnBatch.Count);
            
            for (int i = 0; i < spawnBatch.Count; i++)
            {
                array[i] = spawnBatch[i];
            }

            dstManager.AddComponentData(entity, new EnemySpawner
            {
                nextSpawnTime = spawnTimeOffset,
                data = bb.CreateBlobAssetReference<EnemySpawnerData>(Allocator.Persistent)
            });
        }
        
    }
}
