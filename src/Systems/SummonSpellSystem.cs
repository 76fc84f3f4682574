/*
 * Runs a summon spell over time in four parallel entity passes scheduled on each update. A
 * SummonSpell entity emits one spawn point per summonProcessTime interval, at a random spot within
 * a radius of its position, and places a light effect there. Each SummonSpellPoint counts down
 * preSummonVfxTime and then spawns the creature. When GameState.IsUndead is false, the creature
 * gets a Summoned countdown that drives its progress bar until it is marked Dead. Dead summons get
 * a farewell light, unless persistent, and a DelayedDestroy. All structural changes go through
 * command buffers keyed by entityInQueryIndex, so they take effect only at buffer playback.
 */
using System;
using Attributes;
using Audio;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using Utility;

namespace Systems
{
    public partial class SummonSpellSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches any entity holding SummonSpellPoint, SummonSpell or Summoned; OnStartRunning
        /// passes it to RequireForUpdate, so updates are skipped while none of these exist.
        /// </summary>
        EntityQuery _summonQuery;
        CurrentSettingsSingleton _settings;
        /// <summary>
        /// Maps prefab ids to prefab entities; it is read from PrefabsMapSingleton in
        /// OnStartRunning and used to resolve the light and creature prefabs each update.
        /// </summary>
        NativeParallelHashMap<int, Entity> _prefabMap;

        EntityQuery _spellTargetQuery;
        
        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // OnStartRunning reads CurrentSettingsSingleton, and the update reads the session
            // time, so the system must not run before these singletons exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<CurrentSessionTimeSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            _summonQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new []
                {
                    ComponentType.ReadOnly<SummonSpellPoint>(),
                    ComponentType.ReadOnly<SummonSpell>(),
                    ComponentType.ReadOnly<Summoned>()
                }
            });
            
            // Settings and the prefab map are captured once, when the system starts running, not
            // on each update.
            _settings = GetSingleton<CurrentSettingsSingleton>();
            _prefabMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
            
            RequireForUpdate(_summonQuery);
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var random = GetSingleton<ThreadRandomSingleton>().Random;
            
            var buffer = ChangeCommandBuffer.AsParallelWriter();
            var destroyBuffer = DestroyCommandBuffer.AsParallelWriter();

            var preSummonVfxTime = GameState.CurrentSummonSpellData.preSummonVfxTime;
            var summonProcessTime = GameState.CurrentSummonSpellData.summonProcessTime;
            var summonTime = GameState.CurrentSummonSpellData.summonTime;
            // The spawn radius grows with the square root of the summon count, so spawn area grows
            // roughly linearly with the count; a factor of 0.5 with 16 summons gives 0.5 * 4 = 2.
            var summonRadius = GameState.CurrentSummonSpellData.summonRadiusPerUnitFactor * math.sqrt(GetSingleton<SpellsSettingSingleton>().summonCount);

            var summonLightPrefab = _prefabMap[GameState.CurrentSummonSpellData.summonLight];
            var summonCreaturePrefab = _prefabMap[GameState.CurrentSummonSpellData.summonCreaturePrefab];

            var deltaTime = Time.DeltaTime;
            
            var time = GetSingleton<CurrentSessionTimeSingleton>().elapsedTime;
            
            var barFillPercentData = GetComponentDataFromEntity<BarFillPercent>();
            
            var gameStateArchetypesStorage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            
            var unitSpawnUtility = UnitSpawnUtility.JobThread.Init(this, _prefabMap, _settings);

            var isUndead = GameState.IsUndead;
            
            Entities.WithAll<SummonSpell>().ForEach((Entity e, int entityInQueryIndex, ref SummonSpell summonSpell) =>
            {
                // When the timer reaches zero, one spawn point is emitted and the timer is reset
                // to summonProcessTime, giving one summon per interval.
                if (summonSpell.timeForNextSummon <= 0)
                {
                    ref var currentRandom = ref random.GetRandomRef();
                    
                    // Only the direction of this vector is kept, because it is normalized below;
                    // the distance from the centre is chosen separately in [0, radius).
                    var randomOffset = UtilityMethods.ClampMagnitude(currentRandom.NextFloat2(-1, 1), 1);
                    var radius = summonRadius;
                    
                    summonSpell.remainingCount--;
                    
                    // normalizesafe yields a zero vector for a zero input, so that rare case
                    // spawns exactly at the spell position.
                    var offset = math.normalizesafe(randomOffset) * currentRandom.NextFloat(0, radius);
                    // Spawns lie on the ground plane: y is forced to 0, and the 2D offset's y goes
                    // onto the world z axis.
                    var spawnPosition = new float3(summonSpell.position.x + offset.x, 0, summonSpell.position.z + offset.y);
                    
                    var spawnEffect = buffer.Instantiate(entityInQueryIndex, summonLightPrefab);
                    
                    buffer.SetComponent(entityInQueryIndex, spawnEffect, new Translation{Value = spawnPosition});
                    
                    // A separate point entity carries the spawn position and the pre-summon delay;
                    // the second pass consumes it.
                    var summonSpellPointEntity = buffer.CreateEntity(entityInQueryIndex);
                    
                    buffer.AddComponent(entityInQueryIndex, summonSpellPointEntity, new SummonSpellPoint
                    {
                        position = spawnPosition,
                        timeForSummon = preSummonVfxTime
                    });
                    
                    buffer.AddComponent(entityInQueryIndex, spawnEffect, new OneShotEventTask{ type = MapOneShotEventType.SummonOne });

                    summonSpell.timeForNextSummon = summonProcessTime;
                }
                    
                summonSpell.timeForNextSummon -= deltaTime;

                // A summon is emitted before this check on the same frame, so even a spell created
                // with remainingCount at zero or below still produces one summon if its timer is
                // due.
                if (summonSpell.remainingCount <= 0)
                {
                    destroyBuffer.DestroyEntity(entityInQueryIndex, e);
                }
            }).ScheduleParallel();
            
            Entities.WithAll<SummonSpellPoint>().WithReadOnly(unitSpawnUtility).ForEach((Entity e, int entityInQueryIndex, ref SummonSpellPoint summonSpellPoint) =>
            {
                summonSpellPoint.timeForSummon -= deltaTime;
                
                if(summonSpellPoint.timeForSummon > 0) return;
                
                ref var currentRandom =  ref random.GetRandomRef();
                
                // The creature comes from UnitSpawnUtility through the same command buffer, so it
                // exists only after playback.
                var unit = unitSpawnUtility.Spawn(summonCreaturePrefab, summonSpellPoint.position, quaternion.identity, true, false, true, buffer, entityInQueryIndex, ref currentRandom);
                                
                // In undead mode the unit gets no Summoned timer and so never expires here;
                // resource and unit game-state updates are requested instead.
                if (!isUndead)
                {
                    buffer.AddComponent(entityInQueryIndex, unit, new Summoned
                    {
                        timeToDisappear = summonTime,
                    });
                    
                    buffer.AddComponent(entityInQueryIndex, unit, new Progress{ Value = 1 });
                }
                else
                {
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, buffer, GameStateUpdateTaskType.Resources);
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, buffer, GameStateUpdateTaskType.Units);
                }
                
                // Each point spawns exactly one creature and is then removed.
                destroyBuffer.DestroyEntity(entityInQueryIndex, e);
            }).ScheduleParallel();

            // Counts down living summons that also carry Progress, Translation and
            // ProgressBarReference, and mirrors the remaining fraction onto the bar entity's
            // BarFillPercent.
            Entities.WithNone<Dead>().WithNativeDisableParallelForRestriction(barFillPercentData).ForEach((
                Entity e,
                int entityInQueryIndex,
                ref Progress progress,
                ref Summoned summoned,
                in Translation translation,
                in ProgressBarReference bar) =>
            {
                // Dead is added through the buffer, so the countdown below still runs this frame
                // and progress can fall slightly below zero.
                if (summoned.timeToDisappear <= 0)
                {
                    buffer.AddComponent(entityInQueryIndex, e, new Dead(time, false));
                    gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, buffer, GameStateUpdateTaskType.Units);
                }

                summoned.timeToDisappear -= deltaTime;
                // A summonTime of 10 with 2.5 seconds left gives 2.5 / 10 = 0.25.
                progress.Value = summoned.timeToDisappear / summonTime;
                
                var barEntity = bar.Bar;
                var barFillPercent = barFillPercentData[barEntity];
                barFillPercent.Value = progress.Value;
                barFillPercentData[barEntity] = barFillPercent;
                
                gameStateArchetypesStorage.UpdateGameState(entityInQueryIndex, buffer, GameStateUpdateTaskType.Progress);
            }).ScheduleParallel();
            
            // Excluding DelayedDestroy makes this run once per dead summon, because the component
            // added below stops it matching after playback.
            Entities.WithAll<Summoned, Translation, Dead>().WithNone<DelayedDestroy>()
            .ForEach((Entity e, int entityInQueryIndex, in Summoned summoned, in Translation translation) =>
            {
                var summon = summoned;
                
                // Persistent summons leave without the vanishing light effect.
                if (!summon.IsPersistent)
                {
                    var spawnEffect = buffer.Instantiate(entityInQueryIndex, summonLightPrefab);
                    
                    buffer.SetComponent(entityInQueryIndex, spawnEffect, translation);
                    
                    buffer.AddComponent(entityInQueryIndex, spawnEffect, new OneShotEventTask{ type = MapOneShotEventType.SummonOne });
                }

                buffer.AddComponent(entityInQueryIndex, e, new DelayedDestroy
                {
                    timeLeft = 4,
                    undergroundMoveVelocity = 5f,
                    timeDelayBeforeMove = 2,
                });
            }).ScheduleParallel();
        }
    }
}
