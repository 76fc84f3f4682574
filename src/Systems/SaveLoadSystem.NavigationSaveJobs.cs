/*
 * Job structs that each walk one entity query and append one save record per matched entity to a
 * list field the caller supplies. Links between entities are not written as Entity values but as
 * referenceId numbers read from the shared Entity-to-EntityMappingRef map, so that map has to be
 * filled before these jobs run. A queued command whose target is null or unmapped is written as
 * -1. Pickable, drop-request and spawner records carry no reference of their own and are
 * identified by object id, bounds or position.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;
using Components;
using Utility;
using UnityEngine.Localization.Settings;
using Unity.Rendering;
using Components.RawComponents;
using Unity.Burst;
using Components.RawComponents.FightComponents;
using static Components.Navigation;
using Unity.Services.Analytics;
using UnityObject = UnityEngine.Object;

namespace Systems
{
    public partial class SaveLoadSystem : SystemBase
    {
        [BurstCompile]
        private partial struct Save_navigation_Job : IJobEntity
        {
            /// <summary>
            /// Lookup from live entity to its save reference; this job only reads from it.
            /// </summary>
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            public NativeList<NavigationAgentSaveData> navigationAgentSaveData;
            
            /// <summary>
            /// Status and target position are copied unchanged; the agent's own position and
            /// rotation are not part of this record.
            /// </summary>
            void Execute(Entity e, in AgentStatus navigationStatus, in AgentTarget navigationTarget)
            {
                // The indexer is used without a ContainsKey check, so every entity this job visits
                // must already have an entry in the mapping.
                navigationAgentSaveData.Add(new NavigationAgentSaveData
                {
                    referenceId = this.mapping[e].referenceId,
                    status = navigationStatus.CurrentStatus,
                    targetPos = navigationTarget.TargetPosition,
                });
            }
        }
        
        [BurstCompile]
        partial struct Save_pickable_resources_Job : IJobEntity
        {
            public NativeList<PickableResourcesSaveData> pickableResourcesSaveData;
            /// <summary>
            /// Optional per-entity override; entities without PickableResourceCustomValue are saved
            /// with int3.zero, so a zero override and no override are written the same way.
            /// </summary>
            [ReadOnly] public ComponentDataFromEntity<PickableResourceCustomValue> customValues;

            void Execute(Entity e, in ObjectId objectId, in Translation translation, in Rotation rotation)
            {
                // Only the xz part of the position is kept, so the height is not saved and has to
                // be rebuilt on load.
                pickableResourcesSaveData.Add(new PickableResourcesSaveData
                {
                    PrefabId = objectId.value,
                    Translation = translation.Value.xz,
                    Rotation = rotation.Value.value,
                    CustomOverrideValue = customValues.HasComponent(e)
                        ? (int3)customValues[e]
                        : int3.zero
                });
            }
        }

        [BurstCompile]
        partial struct Save_pickable_drop_requests_Job : IJobEntity
        {
            public NativeList<PickableDropRequestSaveData> pickableDropRequestSaveData;

            void Execute(in ManaDropRequest request)
            {
                // Drop requests are not tied to a mapped entity, so only the requested object id
                // and the drop bound are kept.
                pickableDropRequestSaveData.Add(new PickableDropRequestSaveData(request.objectId, request.dropBound));
            }
        }

        partial struct Save_units_queue_commands_Job : IJobEntity
        {
            public NativeParallelHashMap<Entity, EntityMappingRef> mapping;
            /// <summary>
            /// Managed List rather than a NativeList; unlike the other jobs in this file, this
            /// struct has no BurstCompile attribute.
            /// </summary>
            public List<UnitQueueCommandSave> unitQueueCommands;

            void Execute(Entity e, DynamicBuffer<UnitQueueCommand> commands)
            {
                // The owning unit must be in the mapping, because the indexer here has no
                // fallback.
                var saveData = new UnitQueueCommandSave()
                {
                    referenceId = this.mapping[e].referenceId,

                    commands = new UnitQueueCommandItem[commands.Length]
                };
                // The array is sized to the buffer, so command i keeps the same slot and order as
                // in the live buffer; an empty buffer still yields a record with an empty array.
                for (var i = 0; i < commands.Length; i++)
                {
                    var commandElem = commands[i];
                    // Each command's target entity is optional: a null or unmapped entity is
                    // written as -1 instead of throwing.
                    saveData.commands[i] = new UnitQueueCommandItem()
                    {
                        groupId = commandElem.groupId,
                        point = commandElem.point,
                        direction = commandElem.direction,
                        sourceSkill = commandElem.sourceSkill,
                        referenceId = this.mapping.ContainsKey(commandElem.entity) ? this.mapping[commandElem.entity].referenceId : -1,
                        commandType = commandElem.commandType,
                    };
                }

                unitQueueCommands.Add(saveData);
            }
        }

        [BurstCompile]
        unsafe partial struct Save_enemy_spawners_not_on_building_Job : IJobEntity
        {
            /// <summary>
            /// Output list; each record holds object id, xz position, rotation and spawn counters,
            /// but no referenceId.
            /// </summary>
            public NativeList<EnemySpawnerSaveData> enemySpawners;
            [ReadOnly] public ComponentDataFromEntity<EnemySpawner> spawners;
            [ReadOnly] public ComponentDataFromEntity<EnemyTriggerSpawner> triggerSpawners;

            void Execute(
                Entity e,
                in Translation translation, 
                in Rotation rotation,
                in ObjectId objectId)
            {
                // An entity here has either EnemySpawner or EnemyTriggerSpawner. If it has
                // neither, GetComponent on EnemyTriggerSpawner fails.
                var spawnedCount = spawners.HasComponent(e) ?  spawners[e].spawnedCount : triggerSpawners[e].spawnedCount;
                // For trigger spawners the cooldown time is stored in the nextSpawnTime field, so
                // the field's meaning depends on which component was present.
                var nextSpawnTime = spawners.HasComponent(e) ? spawners[e].nextSpawnTime : triggerSpawners[e].spawnCooldownTime;

                // Height is dropped, because only the xz part of the translation is stored.
                enemySpawners.Add(new EnemySpawnerSaveData
                {
                    position = translation.Value.xz,
                    rotation = rotation.Value.value,
                    objectId = objectId.value,
                    spawnedCount = spawnedCount,
                    nextSpawnTime = nextSpawnTime,
                });
            }
        }
    }
}
