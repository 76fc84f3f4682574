/*
 * Decides each frame which health bars and progress bars are visible. It writes a show value of 0
 * or 1 into the BarShowState of the bar entity that a HealthBarReference or ProgressBarReference
 * points to. It also adds or removes the HealthBarShowed or ProgressBarShowed tag on the owning
 * entity through a parallel command buffer. OnUpdateSimulation first turns the bar-show setting
 * and any ShowBarCommand into the persistent _barsShowed flag, then schedules a chain of
 * Entities.ForEach jobs and TrackHideInFogBarsJob. All of these share one BarShowState lookup, one
 * BarFillPercent lookup and one command buffer, and they are ordered through the system's
 * Dependency.
 */
using System.Runtime.CompilerServices;
using Attributes;
using Components;
using Components.Commands;
using Components.SingletonComponents;
using JetBrains.Annotations;
using ScriptableObjectDefinitions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using RawComponents = Components.RawComponents;
using Structs = Components.Structs;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.DrawSystems
{
    /// <summary>
    /// PresentationSystemGroup runs after the simulation group, so the bar state written here
    /// reflects the current frame's health, fog and hover changes.
    /// </summary>
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class BarDrawSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Persists across frames. PressShow recomputes it on every update from the command.
        /// ToggleShow flips it on each Tap and otherwise keeps it. Any other mode leaves it
        /// untouched.
        /// </summary>
        private bool _barsShowed;
        /// <summary>
        /// Holds the last applied value of alwaysEnableDamagedBars. The damaged-bar pass runs only
        /// on updates where the setting differs from this flag. Because the flag starts false, an
        /// enabled setting triggers that pass once on the first update.
        /// </summary>
        private bool _damageShowed;

        /// <summary>
        /// The query fields below, except _hideInFogQuery, are filled by
        /// WithStoreEntityQueryInField in the matching ForEach. Each one is checked with
        /// IsEmptyIgnoreFilter so that its job is not scheduled when no entity matches.
        /// </summary>
        private EntityQuery _triggerQuery;
        private EntityQuery _hideInFogQuery;
        private EntityQuery _destroyedHealthNotShowedQuery;
        private EntityQuery _hoveredHealthNotShowedQuery;
        private EntityQuery _newProgressNotShowedQueryQuery;
        private EntityQuery _removedProgressShowedQueryQuery;
        private EntityQuery _destroyedProgressShowedQueryQuery;
        private EntityQuery _newResourceAmountHoveredQuery;
        private EntityQuery _newResourceAmountSelectedQuery;
        private EntityQuery _damagedShowedHealthQuery;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // The update reads DefaultSettingsSingleton with no existence check, so the system
            // must not update until both singletons exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<DefaultSettingsSingleton>();
            
            // Selects entities with a health bar and a fog flag that are not disabled, destroyed,
            // inside, exploded or dead. The destroyed-health pass handles bars of those excluded
            // states instead.
            _hideInFogQuery = GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc()
                {
                    All = new[]
                    {
                        ComponentType.ReadOnly<HealthBarReference>(),
                        ComponentType.ReadOnly<RawComponents.HideUnitInFog>(),
                    },
                    None = new[]
                    {
                        ComponentType.ReadOnly<RawComponents.WaveUnitDisabled>(),
                        ComponentType.ReadOnly<RawComponents.DelayedDestroy>(),
                        ComponentType.ReadOnly<IsInside>(),
                        ComponentType.ReadOnly<RawComponents.Exploded>(),
                        ComponentType.ReadOnly<RawComponents.Dead>(),
                    }
                }
            });
            
            // With the change filter, only chunks whose HideUnitInFog was written since this
            // system last ran reach the job, so fog handling costs nothing on frames without fog
            // updates.
            _hideInFogQuery.SetChangedVersionFilter(typeof(RawComponents.HideUnitInFog));
        }
        
        /// <summary>
        /// Reconciles health bars with fog visibility for the chunks picked by _hideInFogQuery. A
        /// hidden unit loses its bar. A visible unit's bar follows the global show flag and its
        /// damaged state.
        /// </summary>
        [BurstCompile]
        internal struct TrackHideInFogBarsJob : IJobEntityBatch
        {
            /// <summary>
            /// Writes go to the bar entity named in HealthBarReference, not to the iterated entity.
            /// Without this attribute the safety system would reject random-access writes from
            /// parallel batches.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<BarShowState> _barShowStateDataRW;

            [ReadOnly]
            private ComponentTypeHandle<HealthBarReference> _healthBarReferenceHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<HealthBarShowed> _healthBarShowedHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.HideUnitInFog> _hideUnitInFogHandleRO;
            [ReadOnly]
            private ComponentTypeHandle<RawComponents.Damaged> _damagedHandleRO;
            [ReadOnly]
            private EntityTypeHandle _entityHandleRO;
            
            private EntityCommandBuffer.ParallelWriter _changeBufferParallel;
            /// <summary>
            /// Taken from LastSystemVersion when scheduled and compared in Execute as a second,
            /// per-batch change check.
            /// </summary>
            private uint _lastSystemVersion;
            /// <summary>
            /// Holds the current frame's _barsShowed, passed in by value because the job cannot
            /// read the system's fields.
            /// </summary>
            private bool _barsShowed;
            private bool _showDamagedAlways;

            /// <summary>
            /// Builds every type handle from the given system, with read-only handles requested as
            /// true, and schedules over the query after the given dependency. The caller must store
            /// the returned handle so that later jobs wait for its writes.
            /// </summary>
            public static JobHandle ScheduleParallel(SystemBase system, 
                ComponentDataFromEntity<BarShowState> barShowStateDataRW,
                EntityCommandBuffer.ParallelWriter changeBufferParallel,
                bool barsShowed, bool showDamagedAlways, 
                EntityQuery query, JobHandle dependency)
            {
                return new TrackHideInFogBarsJob()
                {
                    _barShowStateDataRW = barShowStateDataRW,
                    _healthBarReferenceHandleRO = system.GetComponentTypeHandle<HealthBarReference>(true),
                    _healthBarShowedHandleRO = system.GetComponentTypeHandle<HealthBarShowed>(true),
                    _hideUnitInFogHandleRO = system.GetComponentTypeHandle<RawComponents.HideUnitInFog>(true),
                    _damagedHandleRO = system.GetComponentTypeHandle<RawComponents.Damaged>(true),
                    _entityHandleRO = system.GetEntityTypeHandle(),
                    _changeBufferParallel = changeBufferParallel,
                    _lastSystemVersion = system.LastSystemVersion,
                    _barsShowed = barsShowed,
                    _showDamagedAlways = showDamagedAlways
                }.ScheduleParallel(query, dependency);
            }

            /// <summary>
            /// Runs for each batch. It reads the per-entity fog value and bar reference, plus the
            /// tag presence shared by the whole chunk, and hands each entity to ProcessBar.
            /// </summary>
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                // A write to any entity's HideUnitInFog marks the whole chunk as changed. All
                // entities in a changed chunk are therefore reprocessed, not only the one that
                // changed.
                if (!batchInChunk.DidChange(_hideUnitInFogHandleRO, _lastSystemVersion))
                {
                    return;
                }

                var chunkEntities = batchInChunk.GetNativeArray(_entityHandleRO);
                var chunkHideUnitInFogs = batchInChunk.GetNativeArray(_hideUnitInFogHandleRO);
                var chunkHealthBarReferences = batchInChunk.GetNativeArray(_healthBarReferenceHandleRO);
                
                // HealthBarShowed and Damaged are checked with Has on the chunk. Every entity in a
                // chunk shares one archetype, so these flags hold for all entities in the batch.
                bool chunkHasHealthBarsShowed = batchInChunk.Has(_healthBarShowedHandleRO);
                bool chunkHasDamaged = batchInChunk.Has(_damagedHandleRO);

                for (int i = 0; i < chunkEntities.Length; i++)
                {
                    // Any positive fog value counts as hidden. A value of 0 or less counts as
                    // visible.
                    ProcessBar(chunkEntities[i], chunkHealthBarReferences[i], batchIndex, chunkHideUnitInFogs[i].Value > 0, chunkHasHealthBarsShowed, chunkHasDamaged);
                }
            }

            /// <summary>
            /// Handles three cases. A hidden entity with a shown bar loses the tag and gets show
            /// value 0. A visible entity gets its show value recomputed and its tag added or
            /// removed. A hidden entity without the tag is left unchanged.
            /// </summary>
            private void ProcessBar(Entity e, HealthBarReference healthBarReference, int batchIndex, bool hideInFog,
                bool healthBarShowed, bool damaged)
            {
                // Both operands are bools, so the non-short-circuit & gives the same result as &&
                // here.
                if (hideInFog & healthBarShowed)
                {
                    _changeBufferParallel.RemoveComponent<HealthBarShowed>(batchIndex, e);

                    var barShowState = _barShowStateDataRW[healthBarReference.Bar];
                    barShowState.Value = 0;
                    _barShowStateDataRW[healthBarReference.Bar] = barShowState;
                    return;
                }

                if (!hideInFog)
                {
                    var barShowState = _barShowStateDataRW[healthBarReference.Bar];
                    // The bar shows when bars are globally on, or when damaged bars are always
                    // shown and this entity is damaged. For example, barsShowed false,
                    // showDamagedAlways true and damaged true give 1.
                    var value = _barsShowed || (_showDamagedAlways && damaged) ? 1 : 0;

                    // The write-back is skipped when the stored value already matches.
                    if (value != (int)barShowState.Value)
                    {
                        barShowState.Value = value;
                        _barShowStateDataRW[healthBarReference.Bar] = barShowState;
                    }

                    // && binds tighter than ||, so this reads as (_barsShowed && !healthBarShowed)
                    // || (damaged && !healthBarShowed). The tag is added when either the global
                    // flag or damage calls for a bar that is not yet tagged.
                    if (_barsShowed && !healthBarShowed || damaged && !healthBarShowed)
                    {
                        _changeBufferParallel.AddComponent<HealthBarShowed>(batchIndex, e);
                        return;
                    }

                    // The tag is removed only when neither the global flag nor damage keeps the
                    // bar, which mirrors the add condition above.
                    if (!_barsShowed && healthBarShowed && !damaged)
                    {
                        _changeBufferParallel.RemoveComponent<HealthBarShowed>(batchIndex, e);
                    }
                }
            }
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var mainSettings = this.GetSingleton<DefaultSettingsSingleton>().сommonConfiguration.currentMainSettings.data;
            var barShowMode = mainSettings.barsShowMode;
            var showDamagedAlways = mainSettings.alwaysEnableDamagedBars;
            var forceEnableBar = false;
            var barShowPressed = HasSingleton<ShowBarCommand>();
            // The command parameter is read only when a ShowBarCommand singleton exists. Otherwise
            // the cast uses the default enum value, and barShowPressed stays false, so that value
            // is never acted on.
            var barCommandType = (EnumsStorage.HealthBarCommandType)(barShowPressed ? this.GetSingletonComponent<ShowBarCommand, CommandParameterData>().parameter : default);

            switch (barShowMode)
            {
                // PressShow shows bars only on frames where a Press command exists. On any frame
                // without one, _barsShowed resets to false, so bars show for as long as the press
                // is held.
                case EnumsStorage.BarShowMode.PressShow:
                    barShowPressed = barShowPressed && barCommandType == EnumsStorage.HealthBarCommandType.Press;
                    _barsShowed = barShowPressed;
                    // forceEnableBar is true on every frame the press exists in this mode. In
                    // toggle mode it is true only on the frame a Tap turns bars on.
                    forceEnableBar = _barsShowed;
                    break;
                // ToggleShow flips the flag on each Tap and ignores Press. For example, false
                // becomes true on a Tap, stays true on frames with no command, and becomes false
                // on the next Tap.
                case EnumsStorage.BarShowMode.ToggleShow:
                {
                    if(barShowPressed)
                        barShowPressed = barCommandType == EnumsStorage.HealthBarCommandType.Tap;

                    if (barShowPressed)
                    {
                        _barsShowed = !_barsShowed;
                        forceEnableBar = _barsShowed;
                    }
                    break;
                }
            }
            

            // Copied into a local so the Burst lambdas capture a plain value rather than the
            // system instance.
            var barsShowed = _barsShowed;

            // Every ForEach below records structural changes into this one writer, using
            // entityInQueryIndex as the sort key. The tag changes apply when the buffer is played
            // back, not while these jobs run.
            var changeBufferParallel = ChangeCommandBuffer.AsParallelWriter();
            // Both lookups are writable (false means not read-only). Each job writes the bar
            // entity and not the iterated entity, so the parallel restriction is disabled on each
            // one.
            var barShowStateCdfe = GetComponentDataFromEntity<BarShowState>(false);
            var barFillPercentCdfe = GetComponentDataFromEntity<BarFillPercent>(false);

            // While a win or lose sequence is running, every shown health bar and progress bar is
            // hidden and the update returns. The fog job, the damaged passes and the fill refresh
            // are all skipped on such frames.
            if (GameStateSystems.GameState.CommonState.inWinOrLoseProcess)
            {
                Entities
                    .WithBurst()
                    .WithAll<HealthBarShowed>()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[healthBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<HealthBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();

                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _newResourceAmountHoveredQuery)
                    .WithAll<ProgressBarShowed>()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();

                return;
            }

            // Supplies research-adjusted HealthBaseData for each entity. The damaged-setting pass
            // and the fill refresh both use it to get the current maximum health.
            var healthAffectUtility =
                ResearchAffectUtility<RawComponents.ResearchComponents.ResearchHealthAffectData, HealthBase,
                    Structs.HealthBaseData>.Get(this);
            
            // Runs only on the update where alwaysEnableDamagedBars differs from the last applied
            // value. It brings every health bar into line with the new setting once.
            if (_damageShowed != showDamagedAlways)
            {
                Entities
                    .WithBurst()
                    .WithNone<RawComponents.WaveUnitDisabled, SpikeTrapBase>()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithNativeDisableParallelForRestriction(barFillPercentCdfe)
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference,
                        in Health healthData, in HealthBase healthBase) =>
                    {
                        var healthBaseData = healthAffectUtility.GetData(e);
                        
                        //initial damaged check
                        bool initialDamaged = healthData.currentHealth < healthBaseData.maxHealth * healthBase.GetMaxHealthMultiplier();

                        var barShowState = barShowStateCdfe[healthBarReference.Bar];

                        // Enabling refreshes the fill and tags damaged entities. The bar itself is
                        // shown later by the damaged pass, once the Damaged tag has been applied
                        // from the buffer.
                        if (showDamagedAlways)
                        {
                            //Set data for downImage FillAmount (displayed in 0-1 range, health / maxHealth)
                            var barFillPercent = barFillPercentCdfe[healthBarReference.Bar];
                            // Fill fraction, for example 30 / (100 * 1) = 0.3. The base maximum is
                            // scaled by the multiplier before the division.
                            barFillPercent.Value = healthData.currentHealth / (healthBaseData.maxHealth * healthBase.GetMaxHealthMultiplier());
                            barFillPercentCdfe[healthBarReference.Bar] = barFillPercent;

                            // The tag is added only when it is missing, so entities already marked
                            // are not queued twice.
                            if (initialDamaged && !HasComponent<RawComponents.Damaged>(e))
                            {
                                changeBufferParallel.AddComponent<RawComponents.Damaged>(entityInQueryIndex, e);
                            }
                        }
                        else
                        {
                            // Disabling strips both Damaged and HealthBarShowed and zeroes the
                            // show value for every bar in the query. Bars that should stay visible
                            // through the global flag or hover are re-added by their own passes
                            // once the tag removal is applied.
                            if (HasComponent<RawComponents.Damaged>(e))
                            {
                                changeBufferParallel.RemoveComponent<RawComponents.Damaged>(entityInQueryIndex, e);
                            }

                            if (HasComponent<HealthBarShowed>(e))
                            {
                                changeBufferParallel.RemoveComponent<HealthBarShowed>(entityInQueryIndex, e);
                            }

                            barShowState.Value = 0;
                            barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        }
                    })
                    .ScheduleParallel();
                // The new value is stored right after scheduling, so this pass is not repeated
                // until the setting changes again.
                _damageShowed = showDamagedAlways;
            }

            if (barsShowed == true)
            {
                // Shows every untagged health bar on living, active entities. Damaged entities are
                // excluded because their bars are handled by the damaged pass.
                Entities
                    .WithBurst()
                    .WithNone<RawComponents.Exploded, IsInside, RawComponents.Dead, RawComponents.DelayedDestroy,
                        RawComponents.Damaged, HealthBarShowed, RawComponents.WaveUnitDisabled>()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                    {
                        // HideUnitInFog is optional. Entities without it always show, and entities
                        // with a positive fog value are skipped, which matches the fog job's rule.
                        if (HasComponent<RawComponents.HideUnitInFog>(e) &&
                            GetComponent<RawComponents.HideUnitInFog>(e).Value > 0)
                            return;
                        
                        var barShowState = barShowStateCdfe[healthBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<HealthBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();

                // A resource source or berry bush without a Progress component always gets its
                // progress bar while bars are globally on.
                Entities
                    .WithBurst()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAny<ResourceSource, BerryBush>()
                    .WithNone<RawComponents.Progress, ProgressBarShowed>()
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
                
                if (forceEnableBar)
                {
                    // On a frame where bars were just switched on, a hovered bar that is already
                    // tagged has its show value written to 1 again and the tag re-queued.
                    Entities
                        .WithBurst()
                        .WithAll<HealthBarShowed, RawComponents.Hovered>()
                        .WithNone<RawComponents.Exploded, IsInside, RawComponents.Dead, RawComponents.DelayedDestroy,
                            RawComponents.Damaged>()
                        .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                        .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                        {
                            var barShowState = barShowStateCdfe[healthBarReference.Bar];
                            barShowState.Value = 1;
                            barShowStateCdfe[healthBarReference.Bar] = barShowState;
                            changeBufferParallel.AddComponent<HealthBarShowed>(entityInQueryIndex, e);
                        })
                        .ScheduleParallel();
                }
            }
            else
            {
                // With bars globally off, shown health bars are hidden. Bars kept visible by
                // another reason are left alone: hovered, damaged, dead, inside or destroyed
                // entities are excluded here.
                Entities
                    .WithBurst()
                    .WithAll<HealthBarShowed>()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithNone<RawComponents.Exploded, IsInside, RawComponents.Dead, RawComponents.Hovered,
                        RawComponents.DelayedDestroy, RawComponents.Damaged, RawComponents.WaveUnitDisabled>()
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[healthBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<HealthBarShowed>(entityInQueryIndex, e);
                    }).ScheduleParallel();

                // Resource progress bars are hidden unless the resource is hovered or selected.
                // The hovered-resource and selected-resource passes below show those bars.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _newResourceAmountHoveredQuery)
                    .WithAll<ProgressBarShowed>()
                    .WithAny<ResourceSource, BerryBush>()
                    .WithNone<RawComponents.Progress, RawComponents.Hovered, RawComponents.Selected>()
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    }).ScheduleParallel();
                
                if (forceEnableBar)
                {
                    Entities
                        .WithBurst()
                        .WithAll<HealthBarShowed, RawComponents.Hovered>()
                        .WithNone<RawComponents.Exploded, IsInside, RawComponents.Dead, RawComponents.DelayedDestroy,
                            RawComponents.Damaged, RawComponents.WaveUnitDisabled>()
                        .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                        .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                        {
                            var barShowState = barShowStateCdfe[healthBarReference.Bar];
                            barShowState.Value = 1;
                            barShowStateCdfe[healthBarReference.Bar] = barShowState;
                            changeBufferParallel.AddComponent<HealthBarShowed>(entityInQueryIndex, e);
                        })
                        .ScheduleParallel();
                }
            }

            // Assigning the returned handle to Dependency makes the later jobs wait for this job's
            // writes to the shared BarShowState lookup.
            Dependency = TrackHideInFogBarsJob.ScheduleParallel(this,
                 barShowStateCdfe, changeBufferParallel, barsShowed,
                showDamagedAlways, _hideInFogQuery, Dependency);

            if (!_destroyedHealthNotShowedQuery.IsEmptyIgnoreFilter)
            {
                // Hides the shown health bar of any entity that has exploded, gone inside, died,
                // been queued for destruction or been disabled.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _destroyedHealthNotShowedQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<HealthBarShowed>()
                    .WithAny<RawComponents.Exploded, IsInside, RawComponents.Dead, RawComponents.DelayedDestroy, RawComponents.WaveUnitDisabled>()
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[healthBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<HealthBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }

            if (!_hoveredHealthNotShowedQuery.IsEmptyIgnoreFilter)
            {
                // Shows a hovered entity's health bar regardless of the global flag. Damaged
                // entities are excluded because the damaged pass owns their bars.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _hoveredHealthNotShowedQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<RawComponents.Hovered>()
                    .WithNone<HealthBarShowed, RawComponents.Exploded, IsInside, RawComponents.Dead,
                        RawComponents.DelayedDestroy, RawComponents.Damaged, RawComponents.WaveUnitDisabled>()
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[healthBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<HealthBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }
            
            if (!_damagedShowedHealthQuery.IsEmptyIgnoreFilter)
            {
                // Shows the health bar of every damaged, living, unhovered entity outside fog.
                // Spike traps never get one. The Damaged tag itself is maintained only while
                // alwaysEnableDamagedBars is on.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _damagedShowedHealthQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<RawComponents.Damaged>()
                    .WithNone<HealthBarShowed, RawComponents.Exploded, RawComponents.Hovered, IsInside, RawComponents.Dead, RawComponents.DelayedDestroy, RawComponents.WaveUnitDisabled, SpikeTrapBase>()
                    .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference) =>
                    {
                        // Follows the same fog rule as the global show pass, so a damaged unit
                        // hidden in fog keeps its bar off.
                        if (HasComponent<RawComponents.HideUnitInFog>(e) &&
                            GetComponent<RawComponents.HideUnitInFog>(e).Value > 0)
                            return;

                        var barShowState = barShowStateCdfe[healthBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[healthBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<HealthBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }
            
            if (!_newProgressNotShowedQueryQuery.IsEmptyIgnoreFilter)
            {
                // Shows the progress bar of any active, non-resource entity that has a Progress
                // component and no bar tag yet.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _newProgressNotShowedQueryQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<RawComponents.Progress>()
                    .WithNone<RawComponents.Exploded, ResourceSource, BerryBush, IsInside, RawComponents.Dead, RawComponents.DelayedDestroy, ProgressBarShowed, RawComponents.WaveUnitDisabled>()
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }
            
            if (!_removedProgressShowedQueryQuery.IsEmptyIgnoreFilter)
            {
                // Hides the progress bar of a non-resource entity whose Progress is gone and which
                // has exploded, gone inside, been disabled, died or been queued for destruction.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _removedProgressShowedQueryQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<ProgressBarShowed>()
                    .WithAny<RawComponents.Exploded, IsInside, RawComponents.WaveUnitDisabled, RawComponents.Dead, RawComponents.DelayedDestroy>()
                    .WithNone<RawComponents.Progress, ResourceSource, BerryBush>()
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }
            
            if (!_destroyedProgressShowedQueryQuery.IsEmptyIgnoreFilter)
            {
                // Has no state filter, so it hides the shown progress bar of any non-resource
                // entity without Progress. This covers progress that ended while the entity is
                // still alive.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _destroyedProgressShowedQueryQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<ProgressBarShowed>()
                    .WithNone<RawComponents.Progress, ResourceSource, BerryBush>()
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 0;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.RemoveComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }
            
            if (!_newResourceAmountHoveredQuery.IsEmptyIgnoreFilter)
            {
                // A hovered resource gets its progress bar even when bars are globally off.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _newResourceAmountHoveredQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<RawComponents.Hovered>()
                    .WithAny<ResourceSource, BerryBush>()
                    .WithNone<RawComponents.Progress, ProgressBarShowed>()
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }
            
            if (!_newResourceAmountSelectedQuery.IsEmptyIgnoreFilter)
            {
                // A selected resource gets its progress bar in the same way.
                Entities
                    .WithBurst()
                    .WithStoreEntityQueryInField(ref _newResourceAmountSelectedQuery)
                    .WithNativeDisableParallelForRestriction(barShowStateCdfe)
                    .WithAll<RawComponents.Selected>()
                    .WithAny<ResourceSource, BerryBush>()
                    .WithNone<RawComponents.Progress, ProgressBarShowed>()
                    .ForEach((Entity e, int entityInQueryIndex, in ProgressBarReference progressBarReference) =>
                    {
                        var barShowState = barShowStateCdfe[progressBarReference.Bar];
                        barShowState.Value = 1;
                        barShowStateCdfe[progressBarReference.Bar] = barShowState;
                        changeBufferParallel.AddComponent<ProgressBarShowed>(entityInQueryIndex, e);
                    })
                    .ScheduleParallel();
            }

            if (_triggerQuery.IsEmptyIgnoreFilter) return;

            // Recomputes the health fill only for entities tagged TriggerBarRefresh. When the
            // damaged setting is on, it also updates the Damaged tag from the new fraction.
            Entities
                .WithBurst()
                .WithStoreEntityQueryInField(ref _triggerQuery)
                .WithNativeDisableParallelForRestriction(barFillPercentCdfe)
                .WithAll<TriggerBarRefresh>()
                .ForEach((Entity e, int entityInQueryIndex, in HealthBarReference healthBarReference,
                    in Health healthData, in HealthBase healthBase) =>
                {
                    var healthBaseData = healthAffectUtility.GetData(e);
                    
                    //Set data for downImage FillAmount (displayed in 0-1 range, health / maxHealth)
                    var barFillPercent = barFillPercentCdfe[healthBarReference.Bar];
                    // The fill is health divided by the scaled maximum. For example, 45 / (100 *
                    // 1.5) = 0.3.
                    barFillPercent.Value = healthData.currentHealth / (healthBaseData.maxHealth * healthBase.GetMaxHealthMultiplier());
                    barFillPercentCdfe[healthBarReference.Bar] = barFillPercent;

                    // The trigger is consumed, so each TriggerBarRefresh causes exactly one
                    // recomputation.
                    changeBufferParallel.RemoveComponent<TriggerBarRefresh>(entityInQueryIndex, e);

                    // With the setting off, the Damaged tag is not maintained here. The setting's
                    // disable pass has already stripped it.
                    if (showDamagedAlways == false)
                        return;

                    // A fraction below 1 tags the entity as damaged, except for spike traps.
                    // Reaching 1 or more removes the tag, so a heal from 45/150 back to 150/150 =
                    // 1 clears it.
                    if (barFillPercent.Value < 1 && 
                         !HasComponent<RawComponents.Damaged>(e) && !HasComponent<SpikeTrapBase>(e))
                    {
                        changeBufferParallel.AddComponent<RawComponents.Damaged>(entityInQueryIndex, e);
                    }
                    else if (barFillPercent.Value >= 1 && HasComponent<RawComponents.Damaged>(e))
                    {
                        changeBufferParallel.RemoveComponent<RawComponents.Damaged>(entityInQueryIndex, e);
                    }
                }).ScheduleParallel();
        }
    }
}
