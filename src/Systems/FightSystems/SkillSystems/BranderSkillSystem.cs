/*
 * Makes entities that carry BranderExplodeSkillData explode once their cooldown has run out. Each
 * update takes a read dependency on the shared skills container and schedules a parallel batch job
 * over the query. It then registers that job as a reader again. For each ready entity, the job
 * queues a meteorite spell at the entity's position, spawns an effect prefab tagged with a
 * one-shot event, and turns the entity into a dead body that is destroyed later. All structural
 * changes go through the change command buffer, so they apply only after the job completes.
 */
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.Skills;
using Components.SingletonComponents;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    public class BranderSkillSystem : SystemBaseSimulation
    {

        /// <summary>
        /// Matches entities with explode data that are not yet dead, exploded or waiting for
        /// destruction.
        /// </summary>
        private EntityQuery _query;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            _query = GetEntityQuery(new EntityQueryDesc()
           {
                All = new[]
                {
                    // core data
                    ComponentType.ReadOnly<BranderExplodeSkillData>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<Exploded>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });

            // The system updates only while both singletons exist and the query has at least one
            // match.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            
            RequireForUpdate(_query);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // The read dependency must be merged into Dependency before the container is read, so
            // that the job waits for any pending writers.
            Dependency = SharedNativeContainersUtility.GetReadDependency<SkillsContainerSingleton>(this, Dependency);
            var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer,SkillsContainerSingleton>(this);
            var skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);

            Dependency = BranderExplosionCheckJob.ScheduleParallel(this,
                _query,
                Dependency,
                ChangeCommandBuffer.AsParallelWriter(),
                skillsUtility);

            // Registers this job as a reader of the container so that later writers wait for it to
            // finish.
            SharedNativeContainersUtility.AddReadDependency<SkillsContainerSingleton>(this, Dependency);
        }


        [BurstCompile]
        internal struct BranderExplosionCheckJob : IJobEntityBatch
        {
            [Unity.Collections.ReadOnly] private ComponentTypeHandle<BranderExplodeSkillData> _branderExplodeSkillDataHandleRO;

            [Unity.Collections.ReadOnly] private ComponentTypeHandle<Translation> _translationHandleRO;
            [Unity.Collections.ReadOnly] private EntityTypeHandle _entityHandleRO;


            [Unity.Collections.ReadOnly] private SkillsUtility _skillsUtility;
            [Unity.Collections.ReadOnly] private NativeParallelHashMap<int, Entity> _prefabsMap;

            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;

            /// <summary>
            /// Captured once at scheduling time, so every entity that dies in one run gets the same
            /// death time.
            /// </summary>
            private float _elapsedTime;

            public static JobHandle ScheduleParallel(SystemBase system,
                EntityQuery query,
                JobHandle dependency,
                EntityCommandBuffer.ParallelWriter changeBufferParallel,
                SkillsUtility skillsUtility)
            {
                return new BranderExplosionCheckJob()
                {
                    _branderExplodeSkillDataHandleRO = system.GetComponentTypeHandle<BranderExplodeSkillData>(true),

                    _translationHandleRO = system.GetComponentTypeHandle<Translation>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _skillsUtility = skillsUtility,
                    _prefabsMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
                    _changeBufferParallel = changeBufferParallel,
                    _elapsedTime = system.GetSingleton<CurrentSessionTimeSingleton>().elapsedTime
                }.ScheduleParallel(query, dependency);
            }

            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                var entities = batchInChunk.GetNativeArray(_entityHandleRO);
                var translations = batchInChunk.GetNativeArray(_translationHandleRO);
                var explodeDatas = batchInChunk.GetNativeArray(_branderExplodeSkillDataHandleRO);


                for (int index = 0; index < entities.Length; index++)
                {
                    Entity entity = entities[index];

                    // Only a strictly positive cooldown postpones the explosion: 0.2 is skipped,
                    // while 0 or a negative value fires.
                    if (explodeDatas[index].cooldownTimeLeft > 0f) continue;

                    // Reads the radius, damage, attenuation and effect key for this entity from
                    // the shared skills container.
                    _skillsUtility.GetSkillData(entity, out BranderExplodeSkill skillData);

                    // batchIndex is the sort key for parallel playback, so commands from one batch
                    // stay grouped and in order.
                    Entity spellEntity = _changeBufferParallel.CreateEntity(batchIndex);
                    // The three skill values are packed into overrideValues as x, y and z.
                    // chainExplode is set so that this spell is marked as chain-exploding.
                    _changeBufferParallel.AddComponent(batchIndex, spellEntity,
                        new SpellEffect()
                        {
                            SpellType = EnumsStorage.SpellType.Meteorite,
                            targetPosition = translations[index].Value,
                            overrideValues = new float3(skillData.radius, skillData.damage,
                                skillData.attenuationCoefficient),
                            chainExplode = true
                        });
                    // The effect prefab is looked up in the prefab map by the skill's effect key
                    // and placed at the exploding entity's position.
                    Entity effectEntity = _changeBufferParallel.Instantiate(batchIndex,
                        _prefabsMap[skillData.effect]);
                    _changeBufferParallel.SetComponent(batchIndex, effectEntity,
                        new Translation() {Value = translations[index].Value});
                    
                    _changeBufferParallel.AddComponent(batchIndex, effectEntity,
                        new OneShotEventTask()
                        {
                            type = MapOneShotEventType.BranderExplode
                        });

                    // Removing the explode data and adding Dead both keep the entity out of the
                    // query after playback, so it explodes only once.
                    _changeBufferParallel.RemoveComponent<BranderExplodeSkillData>(batchIndex, entity);
                    _changeBufferParallel.AddComponent(batchIndex, entity, new Dead(_elapsedTime, true));
                    // Sets timeLeft to 15, timeDelayBeforeMove to 3 and undergroundMoveVelocity to
                    // 3 for the delayed removal of the body.
                    _changeBufferParallel.AddComponent(batchIndex, entity, new DelayedDestroy()
                    {
                        timeLeft = 15f,
                        timeDelayBeforeMove = 3f,
                        undergroundMoveVelocity = 3f
                    });
                }
            }
        }
    }
}
