/*
 * Turns pending unit skill commands into skill components and counts down every skill timer, once
 * per frame at the end of the fight group after attack search, and only while a
 * GameRunningSingleton exists. ProcessCommands schedules one job for each command type present;
 * each job adds the skill's timer data, animation and voice changes to the selected units.
 * ProcessCooldowns then schedules the shared cast-cooldown job, followed by fourteen per-skill
 * trackers that run side by side. Each skill has its own command buffer from ChangeBufferSystem,
 * shared by its command and cooldown jobs. The read dependency on the shared skills container is
 * taken before any job and registered after all of them.
 */
using Attributes;
using Utility;
using Components;
using Unity.Entities;
using Unity.Jobs;
using Unity.Collections;
using Unity.Transforms;
using Unity.Mathematics;
using Components.Skills;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Commands.UnitCommands;
using Systems.ComponentSystemGroups;
using Systems.GameStateSystems;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.FightSystems.SkillSystems
{
    [UpdateInGroup(typeof(FightGroup), OrderLast = true)]
    [UpdateAfter(typeof(AttackSearchSystem))]
    public partial class SkillsCooldownTracker : SystemBaseSimulation
    {
        /// <summary>
        /// The command queries are used only to test whether a command entity exists this frame.
        /// The cooldown queries select entities carrying each skill's data component. The two
        /// selection queries define which entities the auto-cast and rage commands act on.
        /// </summary>
        private EntityQuery
            _berserkCommandQuery,
            _branderCommandQuery,
            _rageCommandQuery,
            _lastStandCommandQuery,
            _speedsCommandQuery,
            _horseDoseCommandQuery,
            _explosiveArrowsCommandQuery,
            _generalCooldownQuery,
            _berserkCooldownQuery,
            _healCooldownQuery,
            _massHealCooldownQuery,
            _branderCooldownQuery,
            _rageCooldownQuery,
            _lastStandCooldownQuery,
            _speedsCooldownQuery,
            _horseDoseCooldownQuery,
            _explosiveArrowsCooldownQuery,
            _summonSkillCooldownQuery,
            _enemyResurrectionCooldownQuery,
            _playerResurrectionCooldownQuery,
            _meteorCastCooldownQuery,
            _cocoonCooldownQuery,
            _autoCastSelectionQuery,
            _rageSelectionQuery;

        /// <summary>
        /// An archetype for standalone entities carrying a HealthChangeRequest, used by the horse
        /// dose command to queue self-damage.
        /// </summary>
        private EntityArchetype _healthTrackRequestArchetype;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Without a running game the system skips its update entirely, so no timers advance
            // while paused or outside a match.
            RequireSingletonForUpdate<GameRunningSingleton>();

            _berserkCommandQuery = GetEntityQuery(typeof(UnitBerserkCommand));
            _branderCommandQuery = GetEntityQuery(typeof(UnitBranderExplosionCommand));
            _rageCommandQuery = GetEntityQuery(typeof(UnitRageCommand));
            _lastStandCommandQuery = GetEntityQuery(typeof(UnitLastStandCommand));
            _speedsCommandQuery = GetEntityQuery(typeof(UnitSpeedsCommand));
            _horseDoseCommandQuery = GetEntityQuery(typeof(UnitHorseDoseCommand));
            _explosiveArrowsCommandQuery = GetEntityQuery(typeof(UnitExplosiveArrowsCommand));
            _generalCooldownQuery = GetEntityQuery(typeof(SkillsData));
            _berserkCooldownQuery = GetEntityQuery(typeof(BerserkSkillData));
            _healCooldownQuery = GetEntityQuery(typeof(HealSkillData));
            _massHealCooldownQuery = GetEntityQuery(typeof(MassHealSkillData));
            _branderCooldownQuery = GetEntityQuery(typeof(BranderExplodeSkillData));
            _rageCooldownQuery = GetEntityQuery(typeof(RageSkillData));
            _lastStandCooldownQuery = GetEntityQuery(typeof(LastStandSkillData));
            _speedsCooldownQuery = GetEntityQuery(typeof(SpeedsSkillData));
            _horseDoseCooldownQuery = GetEntityQuery(typeof(HorseDoseSkillData));
            _explosiveArrowsCooldownQuery = GetEntityQuery(typeof(ExplosiveArrowsSkillData));
            _summonSkillCooldownQuery = GetEntityQuery(typeof(SummonSkillData));
            _enemyResurrectionCooldownQuery = GetEntityQuery(typeof(EnemyResurrectionSkillData));
            _playerResurrectionCooldownQuery = GetEntityQuery(typeof(PlayerResurrectionSkillData));
            _meteorCastCooldownQuery = GetEntityQuery(typeof(MeteorCastSkillData));
            _cocoonCooldownQuery = GetEntityQuery(typeof(CocoonSkillData));
            // Two alternatives are combined. The first matches selected living units with
            // SkillsData and ObjectId. The second matches selected tower places that are neither
            // being destroyed nor under construction. The job tells them apart per chunk by
            // checking for TowerPlace.
            _autoCastSelectionQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<SkillsData>(),
                        ComponentType.ReadOnly<ObjectId>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Dead>(), 
                        ComponentType.ReadOnly<DelayedDestroy>()
                    },
                },
                new()
                {
                    All = new ComponentType[]
                    {
                    	ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<TowerPlace>(),
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(), 
                        ComponentType.ReadOnly<BuildingDestroyRequest>(), 
                        ComponentType.ReadOnly<InConstruction>(),
                    },
                },
            });

            // Same shape as the auto-cast query, but selected units that already carry
            // RageSkillData are excluded. The exclusion does not reach units sitting on towers,
            // which ProcessRageCommandJob filters itself.
            _rageSelectionQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<SkillsData>(),
                        ComponentType.ReadOnly<ObjectId>()
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Dead>(), 
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<RageSkillData>(),
                    },
                },
                new()
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<Selected>(),
                        ComponentType.ReadOnly<TowerPlace>(),
                    },
                    None = new ComponentType[]
                    {
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<BuildingDestroyRequest>(),
                        ComponentType.ReadOnly<InConstruction>(),
                    },
                },
            });

            // Created once so the horse dose job can create request entities through the command
            // buffer without building the type set each frame.
            _healthTrackRequestArchetype = EntityManager.CreateArchetype(typeof(HealthChangeRequest));
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            // Fetched once and passed by value to every job that queues game-state updates.
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            // Every timer in every job uses this same frame delta, so all skills advance by the
            // same amount in a frame.
            var deltaTime = Time.DeltaTime;
            
            // One parallel writer per skill family. Each is handed both to that skill's command
            // job and to its cooldown job, and the heal buffer also carries the auto-cast
            // commands.
            var speedsBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var berserkBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var healBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var massHealBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var branderBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var rageBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var lastStandBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var horseDoseBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var explosiveArrowsBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var summonBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var enemyResurrectionBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var playerResurrectionBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var meteorCastBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();
            var cocoonBuffer = ChangeBufferSystem.CreateCommandBuffer().AsParallelWriter();

            // Waits for any job writing the skills container before the command and cooldown jobs
            // read it. The matching AddReadDependency at the end registers this frame's jobs as
            // readers.
            Dependency = this.GetReadDependency<SkillsContainerSingleton>(Dependency);

            var skillsContainer = SharedNativeContainersUtility.GetContainer<SkillsContainer, SkillsContainerSingleton>(this);
            // A read-only view of the container; every job that checks or reads skill settings
            // receives a copy of it.
            var skillsUtility = SkillsUtility.InitializeRead(this, skillsContainer);
            
            // A read-only tower-place metadata view, used to expand tower places into units and to
            // resolve a unit's tower.
            var placesMetadataUtility = TowerPlacesUtility.PlacesROMetadataRO.Initialize(this);
            
            // Commands are scheduled before cooldowns and chained through Dependency. Their
            // components are added only at command buffer playback, so a skill started this frame
            // is first counted down on a later frame.
            ProcessCommands(gameStateArchetypesStorage, healBuffer, berserkBuffer, branderBuffer, rageBuffer, 
                lastStandBuffer, speedsBuffer, horseDoseBuffer, explosiveArrowsBuffer, placesMetadataUtility, skillsUtility, deltaTime);
            ProcessCooldowns(gameStateArchetypesStorage, skillsUtility, healBuffer, massHealBuffer, berserkBuffer, branderBuffer, rageBuffer, 
                lastStandBuffer, speedsBuffer, horseDoseBuffer, explosiveArrowsBuffer, summonBuffer, 
                enemyResurrectionBuffer, playerResurrectionBuffer, meteorCastBuffer, cocoonBuffer, placesMetadataUtility, deltaTime);
            
            this.AddReadDependency<SkillsContainerSingleton>(Dependency);
        }

        private void ProcessCommands(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter healBuffer, EntityCommandBuffer.ParallelWriter berserkBuffer, 
            EntityCommandBuffer.ParallelWriter branderBuffer, EntityCommandBuffer.ParallelWriter rageBuffer, 
            EntityCommandBuffer.ParallelWriter lastStandBuffer, EntityCommandBuffer.ParallelWriter speedsBuffer, 
            EntityCommandBuffer.ParallelWriter horseDoseBuffer, EntityCommandBuffer.ParallelWriter explosiveArrowsBuffer,
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, SkillsUtility skillsUtility, float deltaTime)
        {
            // Each call returns at once when its command is absent. The jobs that do run are
            // chained one after another through Dependency.
            ProcessAutoCastCommands(gameStateArchetypesStorage, healBuffer, towerPlacesUtility, skillsUtility);
            ProcessBerserkCommand(gameStateArchetypesStorage, berserkBuffer, skillsUtility, deltaTime);
            ProcessBranderExplosionCommand(gameStateArchetypesStorage, branderBuffer, skillsUtility);
            ProcessRageCommand(gameStateArchetypesStorage, rageBuffer, towerPlacesUtility, skillsUtility, deltaTime);
            ProcessLastStandCommand(gameStateArchetypesStorage, lastStandBuffer, skillsUtility, deltaTime);
            ProcessSpeedsCommand(gameStateArchetypesStorage, speedsBuffer, skillsUtility, deltaTime);
            ProcessHorseDoseCommand(gameStateArchetypesStorage, horseDoseBuffer, skillsUtility);
            ProcessExplosiveArrowsCommand(gameStateArchetypesStorage, explosiveArrowsBuffer, skillsUtility);
        }

        private void ProcessAutoCastCommands(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, 
            SkillsUtility skillsUtility)
        {
            // Guards the GetSingletonEntity call made by the job's scheduling helper, which
            // requires the command to exist.
            if (!HasSingleton<UnitAutoCastCommand>())
                return;

            Dependency = ProcessAutoCastCommandJob.ScheduleParallel(this, _autoCastSelectionQuery, Dependency, 
                towerPlacesUtility, skillsUtility, gameStateArchetypesStorage, changeBuffer);
        }

        /// <summary>
        /// Starts Berserk on selected living units that are not already berserk, as long as the
        /// command entity exists.
        /// </summary>
        private void ProcessBerserkCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, SkillsUtility skillsUtility, float deltaTime)
        {
            // IsEmpty only tells whether a berserk command entity exists. The lambda then runs
            // over every selected unit that matches the filters, not over the command entities.
            if (_berserkCommandQuery.IsEmpty)
                return;

            Entities
                .WithName("add_berserk_ability_command")
                .WithAll<Selected, SkillsData, ObjectId>()
                .WithNone<Dead, DelayedDestroy, BerserkSkillData>()
                .WithReadOnly(skillsUtility)
                .ForEach((Entity e, int entityInQueryIndex) =>
                {
                    if (!skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.Berserk))
                        return;

                    // Reads the unit's configured Berserk parameters from the skills container.
                    skillsUtility.GetSkillData(e, out BerserkSkill berserkSkill);

                    // The active phase lasts duration and the whole cycle duration plus cooldown.
                    // For example, duration 6 and cooldown 20 give 6 seconds of berserk and reuse
                    // after 26.
                    var berserkSkillData = new BerserkSkillData
                    {
                        activeTimeLeft = berserkSkill.duration,
                        cooldownTimeLeft = berserkSkill.duration + berserkSkill.cooldown,
                    };

                    // Turns the emission effect on. TrackCooldownActiveSkill, scheduled for
                    // Berserk with the effect flag set, turns it off when the active phase ends.
                    changeBuffer.AddComponent(entityInQueryIndex, e, MmAnimationPropertyEmission.Enable());
                    // The reciprocal of the multiplier slows or speeds the attack animation to
                    // match the scaled cooldown. SetComponent requires the unit to already have
                    // the modifier component when the buffer plays back.
                    changeBuffer.SetComponent(entityInQueryIndex, e, 
                        new MmAnimationPropertyAttackSpeedModifier(1f / berserkSkill.attackSpeedMultiplier));
                    changeBuffer.AddComponent(entityInQueryIndex, e, berserkSkillData);

                    changeBuffer.AddComponent(entityInQueryIndex, e,
                        new Unit2dVoiceAudioTask
                        {
                            type = EnumsStorage.Unit2dVoiceEventType.SkillBerserk,
                        });
                    
                    // Queued before the attack-cooldown checks, so it happens for every activated
                    // unit, including one with no pending attack.
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBuffer, GameStateUpdateTaskType.Units);

                    // Inside Entities.ForEach, HasComponent and GetComponent are lookups, so units
                    // without AttackCooldown stop here after being activated.
                    if (!HasComponent<AttackCooldown>(e)) 
                        return;

                    var attackCooldown = GetComponent<AttackCooldown>(e);
                    // The delta only decides whether the attack cooldown will still be pending
                    // after this frame. Writing !(x > 0) also returns when the value is NaN.
                    var newCooldown = attackCooldown.value - deltaTime;

                    if (!(newCooldown > 0))
                        return;
                    
                    // Scales the original remaining cooldown. For example, 1.0 left with
                    // multiplier 0.5 becomes 0.5; the Berserk tracker divides it back when the
                    // active phase ends.
                    attackCooldown.value *= berserkSkill.attackSpeedMultiplier;

                    changeBuffer.SetComponent(entityInQueryIndex, e, attackCooldown);
                })
                .ScheduleParallel();
        }
        
        /// <summary>
        /// Starts the brander explosion countdown on selected living units that do not already have
        /// one.
        /// </summary>
        private void ProcessBranderExplosionCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, SkillsUtility skillsUtility)
        {
            if (_branderCommandQuery.IsEmpty)
                return;

            Entities
                .WithName("add_brander_ability_command")
                .WithAll<Selected, SkillsData, ObjectId>()
                .WithNone<Dead, DelayedDestroy, BranderExplodeSkillData>()
                .WithReadOnly(skillsUtility)
                .ForEach((Entity e, int entityInQueryIndex) =>
                {
                    if (!skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.BranderExplosion))
                        return;

                    skillsUtility.GetSkillData(e, out BranderExplodeSkill skill);

                    // This skill has a single timer: the component counts down from timeToExplode
                    // through TrackCooldownSkill and is removed at zero.
                    var skillData = new BranderExplodeSkillData
                    {
                        cooldownTimeLeft = skill.timeToExplode,
                    };

                    changeBuffer.AddComponent(entityInQueryIndex, e, skillData);
                    
                    changeBuffer.AddComponent(entityInQueryIndex, e,
                        new Unit2dVoiceAudioTask
                        {
                            type = EnumsStorage.Unit2dVoiceEventType.SkillBrander,
                        });
                    
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBuffer, GameStateUpdateTaskType.Units);
                })
                .ScheduleParallel();
        }
        
        /// <summary>
        /// Scheduled as a custom chunk job rather than a lambda, because rage also reaches units
        /// standing in selected tower places.
        /// </summary>
        private void ProcessRageCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility,
            SkillsUtility skillsUtility, float deltaTime)
        {
            if (_rageCommandQuery.IsEmpty)
                return;

            // Runs over the rage selection query. The command query is used only for its presence
            // check above.
            Dependency = ProcessRageCommandJob.ScheduleParallel(this, _rageSelectionQuery, Dependency, towerPlacesUtility, 
                skillsUtility, gameStateArchetypesStorage, changeBuffer, deltaTime);
        }
        
        /// <summary>
        /// Starts Last Stand on selected living units that do not already have it.
        /// </summary>
        private void ProcessLastStandCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, SkillsUtility skillsUtility, float deltaTime)
        {
            if (_lastStandCommandQuery.IsEmpty)
                return;

            Entities
                .WithName("add_last_stand_ability_command")
                .WithAll<Selected, SkillsData, ObjectId>()
                .WithNone<Dead, DelayedDestroy, LastStandSkillData>()
                .WithReadOnly(skillsUtility)
                .ForEach((Entity e, int entityInQueryIndex) =>
                {
                    if (!skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.LastStand))
                        return;

                    skillsUtility.GetSkillData(e, out LastStandSkill skill);

                    // A single timer: the component lasts duration seconds and is then removed by
                    // TrackCooldownSkill.
                    var skillData = new LastStandSkillData
                    {
                        cooldownTimeLeft = skill.duration,
                    };
                    
                    changeBuffer.AddComponent(entityInQueryIndex, e, new Progress
                    {
                        Value = 1,
                    });
                    // Added here, whereas Berserk and Rage use SetComponent on a modifier they
                    // expect to exist.
                    changeBuffer.AddComponent(entityInQueryIndex, e, 
                        new MmAnimationPropertyAttackSpeedModifier(1f / skill.attackSpeedMultiplier));
                    // As with Berserk, a pending attack cooldown is multiplied by the skill's
                    // multiplier only if it will still be above zero after this frame.
                    if (HasComponent<AttackCooldown>(e))
                    {
                        var attackCooldown = GetComponent<AttackCooldown>(e);
                        var newCooldown = attackCooldown.value - deltaTime;

                        if (newCooldown > 0)
                        {
                            attackCooldown.value *= skill.attackSpeedMultiplier;

                            changeBuffer.SetComponent(entityInQueryIndex, e, attackCooldown);
                        }
                    }
                    
                    changeBuffer.AddComponent(entityInQueryIndex, e, skillData);

                    changeBuffer.AddComponent(entityInQueryIndex, e,
                        new Unit2dVoiceAudioTask
                        {
                            type = EnumsStorage.Unit2dVoiceEventType.SkillLastStand,
                        });
                    
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBuffer, GameStateUpdateTaskType.Units);
                })
                .ScheduleParallel();
        }
        
        /// <summary>
        /// Starts Speeds on selected living units that do not already have it. It changes no attack
        /// cooldown or animation at activation.
        /// </summary>
        private void ProcessSpeedsCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, SkillsUtility skillsUtility, float deltaTime)
        {
            if (_speedsCommandQuery.IsEmpty)
                return;

            Entities
                .WithName("add_speeds_ability_command")
                .WithAll<Selected, SkillsData, ObjectId>()
                .WithNone<Dead, DelayedDestroy, SpeedsSkillData>()
                .WithReadOnly(skillsUtility)
                .ForEach((Entity e, int entityInQueryIndex) =>
                {
                    if (!skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.Speeds))
                        return;
                    
                    skillsUtility.GetSkillData(e, out SpeedsSkill skill);

                    // duration 4 and cooldown 12 would give a 4-second active phase and reuse
                    // after 16, both tracked by TrackCooldownActiveSkill.
                    var skillData = new SpeedsSkillData
                    {
                        activeTimeLeft = skill.duration,
                        cooldownTimeLeft = skill.duration + skill.cooldown,
                    };

                    changeBuffer.AddComponent(entityInQueryIndex, e, skillData);
                    
                    changeBuffer.AddComponent(entityInQueryIndex, e,
                        new Unit2dVoiceAudioTask
                        {
                            type = EnumsStorage.Unit2dVoiceEventType.SkillSpeeds,
                        });
                    
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBuffer, GameStateUpdateTaskType.Units);
                })
                .ScheduleParallel();
        }

        /// <summary>
        /// Starts Horse Dose on selected living units that have Health and do not already have the
        /// skill, and charges them self-damage.
        /// </summary>
        private void ProcessHorseDoseCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, SkillsUtility skillsUtility)
        {
            if (_horseDoseCommandQuery.IsEmpty)
                return;

            // Copied into a local so the lambda captures a value instead of reading a field of the
            // system.
            var healthTrackRequestArchetype = _healthTrackRequestArchetype;
            
            Entities
                .WithName("add_horse_dose_ability_command")
                .WithAll<Selected, SkillsData, ObjectId>()
                .WithNone<Dead, DelayedDestroy, HorseDoseSkillData>()
                .WithReadOnly(skillsUtility)
                .ForEach((Entity e, int entityInQueryIndex, in Health health) =>
                {
                    if (!skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.HorseDose))
                        return;
                    
                    skillsUtility.GetSkillData(e, out HorseDoseSkill skill);

                    var skillData = new HorseDoseSkillData
                    {
                        activeTimeLeft = skill.duration,
                        cooldownTimeLeft = skill.duration + skill.cooldown,
                    };

                    // Self-damage is capped so health does not fall below minHealthAfterSkill. For
                    // example, selfDamage 30, health 50 and minimum 40 clamp to 10, giving a -10
                    // request that leaves 40. If health is already below the minimum, the upper
                    // bound is negative and the clamp yields 0. The damage is flagged to ignore
                    // damage events.
                    var healthChangeRequest = HealthChangeRequest.ApplyWithoutSource(
                        -math.clamp(skill.selfDamage, 0, 
                            health.currentHealth - skill.minHealthAfterSkill),
                        e, HealthRequestFlags.IgnoreDamageEvents);

                    // The request entity is created from the stored archetype, which already holds
                    // HealthChangeRequest. The following SetComponent only fills in the value.
                    var healthTrackRequestEntity = changeBuffer.CreateEntity(entityInQueryIndex, healthTrackRequestArchetype);
                    
                    changeBuffer.SetComponent(entityInQueryIndex, healthTrackRequestEntity, healthChangeRequest);
                    changeBuffer.AddComponent(entityInQueryIndex, e, skillData);
                    
                    changeBuffer.AddComponent(entityInQueryIndex, e,
                        new Unit2dVoiceAudioTask
                        {
                            type = EnumsStorage.Unit2dVoiceEventType.SkillHorseDose,
                        });
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBuffer, GameStateUpdateTaskType.Units);
                })
                .ScheduleParallel();
        }

        /// <summary>
        /// Starts Explosive Arrows on selected living units that do not already have it.
        /// </summary>
        private void ProcessExplosiveArrowsCommand(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, SkillsUtility skillsUtility)
        {
            if (_explosiveArrowsCommandQuery.IsEmpty)
                return;

            Entities
                .WithName("add_explosive_arrows_ability_command")
                .WithAll<Selected, SkillsData, ObjectId>()
                .WithNone<Dead, DelayedDestroy, ExplosiveArrowsSkillData>()
                .WithReadOnly(skillsUtility)
                .ForEach((Entity e, int entityInQueryIndex) =>
                {
                    if (!skillsUtility.HasEnabledSkill(e, EnumsStorage.UnitSkillType.ExplosiveArrows))
                        return;

                    skillsUtility.GetSkillData(e, out ExplosiveArrowsSkill skill);
                    
                    // The two-phase timers are counted down by TrackCooldownActiveSkill, which
                    // also clears the emission effect when the active phase ends.
                    var skillData = new ExplosiveArrowsSkillData
                    {
                        activeTimeLeft = skill.duration,
                        cooldownTimeLeft = skill.duration + skill.cooldown,
                    };
                        
                    changeBuffer.AddComponent(entityInQueryIndex, e, skillData);
                    
                    changeBuffer.AddComponent(entityInQueryIndex, e, 
                        new Unit2dVoiceAudioTask
                        {
                            type = EnumsStorage.Unit2dVoiceEventType.SkillExplosiveArrow,
                        });
                    
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, changeBuffer, GameStateUpdateTaskType.Units);
                })
                .ScheduleParallel();
        }

        /// <summary>
        /// The general cooldown job runs first. The fourteen trackers then start from its handle
        /// and run concurrently, since each writes its own skill component and its own command
        /// buffer.
        /// </summary>
        private void ProcessCooldowns(GameStateArchetypesStorage gameStateArchetypesStorage, SkillsUtility skillsUtility,
            EntityCommandBuffer.ParallelWriter healBuffer, EntityCommandBuffer.ParallelWriter massHealBuffer, 
            EntityCommandBuffer.ParallelWriter berserkBuffer, EntityCommandBuffer.ParallelWriter branderBuffer,
            EntityCommandBuffer.ParallelWriter rageBuffer, EntityCommandBuffer.ParallelWriter lastStandBuffer, 
            EntityCommandBuffer.ParallelWriter speedsBuffer, EntityCommandBuffer.ParallelWriter horseDoseBuffer,
            EntityCommandBuffer.ParallelWriter explosiveArrowsBuffer, EntityCommandBuffer.ParallelWriter summonBuffer,
            EntityCommandBuffer.ParallelWriter enemyResurrectionBuffer, EntityCommandBuffer.ParallelWriter playerResurrectionBuffer,
            EntityCommandBuffer.ParallelWriter meteorCastBuffer, EntityCommandBuffer.ParallelWriter cocoonBuffer,
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, float deltaTime)
        {
            // Chained onto everything scheduled so far, including the command jobs, so its handle
            // becomes the dependency every tracker below reads.
            Dependency = GeneralSkillsCooldownJob.ScheduleParallel(this, _generalCooldownQuery, Dependency, deltaTime);
            
            // The length must match the fourteen indexed entries below; adding a skill tracker
            // means enlarging this number too.
            var cooldownHandles = new NativeArray<JobHandle>(
                14, 
                Allocator.TempJob)
            {
                [0] = ProcessBerserkCooldown(gameStateArchetypesStorage, towerPlacesUtility, berserkBuffer, deltaTime, 
                    skillsUtility),
                [1] = ProcessHealCooldown(gameStateArchetypesStorage, healBuffer, deltaTime),
                [2] = ProcessBranderCooldown(gameStateArchetypesStorage, branderBuffer, deltaTime),
                [3] = ProcessRageCooldown(gameStateArchetypesStorage, towerPlacesUtility, rageBuffer, deltaTime, 
                    skillsUtility),
                [4] = ProcessLastStandCooldown(gameStateArchetypesStorage, lastStandBuffer, deltaTime),
                [5] = ProcessSpeedsCooldown(gameStateArchetypesStorage, towerPlacesUtility, speedsBuffer, deltaTime, 
                    skillsUtility),
                [6] = ProcessHorseDoseCooldown(gameStateArchetypesStorage, towerPlacesUtility, horseDoseBuffer, 
                    deltaTime, skillsUtility),
                [7] = ProcessExplosiveArrowsCooldown(gameStateArchetypesStorage, towerPlacesUtility, 
                    explosiveArrowsBuffer, deltaTime, skillsUtility),
                [8] = ProcessSummonCooldown(gameStateArchetypesStorage, summonBuffer, deltaTime),
                [9] = ProcessEnemyResurrectionCooldown(gameStateArchetypesStorage, enemyResurrectionBuffer, deltaTime),
                [10] = ProcessPlayerResurrectionCooldown(gameStateArchetypesStorage, playerResurrectionBuffer, deltaTime),
                [11] = ProcessMeteorCastCooldown(gameStateArchetypesStorage, meteorCastBuffer, deltaTime),
                [12] = ProcessCocoonCooldown(gameStateArchetypesStorage, cocoonBuffer, deltaTime),
                [13] = ProcessMassHealCooldown(gameStateArchetypesStorage, massHealBuffer, deltaTime),
            };

            // Merges the fourteen handles so later systems wait for every tracker.
            Dependency = JobHandle.CombineDependencies(cooldownHandles);
            
            // The array is only needed to build the combined handle, so it is disposed at once.
            cooldownHandles.Dispose();
        }
        
        private JobHandle ProcessBerserkCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, EntityCommandBuffer.ParallelWriter changeBuffer, 
            float deltaTime, SkillsUtility skillsUtility)
        {
            // Berserk resets attack speed and disables the emission effect when its active phase
            // ends.
            return TrackCooldownActiveSkill<BerserkSkillData>.ScheduleParallel(this, _berserkCooldownQuery, Dependency, 
                changeBuffer, EnumsStorage.UnitSkillType.Berserk, gameStateArchetypesStorage, deltaTime, towerPlacesUtility, 
                true, true, skillsUtility);
        }

        private JobHandle ProcessHealCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            // Heal has a single timer, removed at zero.
            return TrackCooldownSkill<HealSkillData>.ScheduleParallel(this, _healCooldownQuery, Dependency, 
                changeBuffer, gameStateArchetypesStorage, deltaTime);
        }
        
        private JobHandle ProcessMassHealCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<MassHealSkillData>.ScheduleParallel(this, _massHealCooldownQuery, Dependency, 
                changeBuffer, gameStateArchetypesStorage, deltaTime);
        }

        private JobHandle ProcessBranderCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<BranderExplodeSkillData>.ScheduleParallel(this, _branderCooldownQuery, Dependency, 
                changeBuffer, gameStateArchetypesStorage, deltaTime);
        }

        private JobHandle ProcessRageCooldown(GameStateArchetypesStorage gameStateArchetypesStorage,
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, EntityCommandBuffer.ParallelWriter changeBuffer, 
            float deltaTime, SkillsUtility skillsUtility)
        {
            // Rage resets attack speed at the end of its active phase but has no emission effect
            // to disable; its command enables none.
            return TrackCooldownActiveSkill<RageSkillData>.ScheduleParallel(this, _rageCooldownQuery, Dependency, changeBuffer, 
                EnumsStorage.UnitSkillType.Rage, gameStateArchetypesStorage, deltaTime, towerPlacesUtility, true, false, skillsUtility);
        }

        private JobHandle ProcessLastStandCooldown(GameStateArchetypesStorage gameStateArchetypesStorage,
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<LastStandSkillData>.ScheduleParallel(this, _lastStandCooldownQuery, Dependency, 
                changeBuffer, gameStateArchetypesStorage, deltaTime);
        }
        
        private JobHandle ProcessSummonCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<SummonSkillData>.ScheduleParallel(this, _summonSkillCooldownQuery, Dependency, 
                changeBuffer, gameStateArchetypesStorage, deltaTime);
        }
        
        private JobHandle ProcessEnemyResurrectionCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<EnemyResurrectionSkillData>.ScheduleParallel(this, _enemyResurrectionCooldownQuery, 
                Dependency, changeBuffer, gameStateArchetypesStorage, deltaTime);
        }
        
        private JobHandle ProcessPlayerResurrectionCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<PlayerResurrectionSkillData>.ScheduleParallel(this, _playerResurrectionCooldownQuery, 
                Dependency, changeBuffer, gameStateArchetypesStorage, deltaTime);
        }
        
        private JobHandle ProcessMeteorCastCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<MeteorCastSkillData>.ScheduleParallel(this, _meteorCastCooldownQuery, 
                Dependency, changeBuffer, gameStateArchetypesStorage, deltaTime);
        }
        
        private JobHandle ProcessCocoonCooldown(GameStateArchetypesStorage gameStateArchetypesStorage, 
            EntityCommandBuffer.ParallelWriter changeBuffer, float deltaTime)
        {
            return TrackCooldownSkill<CocoonSkillData>.ScheduleParallel(this, _cocoonCooldownQuery, 
                Dependency, changeBuffer, gameStateArchetypesStorage, deltaTime);
        }

        private JobHandle ProcessSpeedsCooldown(GameStateArchetypesStorage gameStateArchetypesStorage,
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, EntityCommandBuffer.ParallelWriter changeBuffer,
            float deltaTime, SkillsUtility skillsUtility)
        {
            // Speeds changes no attack speed, so only the emission effect is cleared when its
            // active phase ends.
            return TrackCooldownActiveSkill<SpeedsSkillData>.ScheduleParallel(this, _speedsCooldownQuery, Dependency, 
                changeBuffer, EnumsStorage.UnitSkillType.Speeds, gameStateArchetypesStorage, deltaTime, towerPlacesUtility, 
                false, true, skillsUtility);
        }
        
        private JobHandle ProcessHorseDoseCooldown(GameStateArchetypesStorage gameStateArchetypesStorage,
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, EntityCommandBuffer.ParallelWriter changeBuffer,
            float deltaTime, SkillsUtility skillsUtility)
        {
            // Horse Dose clears only the emission effect when its active phase ends; the
            // self-damage taken at activation is not undone here.
            return TrackCooldownActiveSkill<HorseDoseSkillData>.ScheduleParallel(
                this, _horseDoseCooldownQuery, Dependency, 
                changeBuffer, EnumsStorage.UnitSkillType.HorseDose, gameStateArchetypesStorage, deltaTime, towerPlacesUtility, 
                false, true, skillsUtility);
        }
        
        private JobHandle ProcessExplosiveArrowsCooldown(GameStateArchetypesStorage gameStateArchetypesStorage,
            TowerPlacesUtility.PlacesROMetadataRO towerPlacesUtility, EntityCommandBuffer.ParallelWriter changeBuffer,
            float deltaTime, SkillsUtility skillsUtility)
        {
            // Explosive Arrows, like Speeds and Horse Dose, clears only the emission effect when
            // its active phase ends.
            return TrackCooldownActiveSkill<ExplosiveArrowsSkillData>.ScheduleParallel(this, _explosiveArrowsCooldownQuery, 
                Dependency, changeBuffer, EnumsStorage.UnitSkillType.ExplosiveArrows, gameStateArchetypesStorage, deltaTime, 
                towerPlacesUtility, false, true, skillsUtility);
        }
    }
}
