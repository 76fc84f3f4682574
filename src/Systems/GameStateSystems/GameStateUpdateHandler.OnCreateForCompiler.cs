/*
 * Registers, once at system creation, every entity query, read-only component type handle and job
 * function pointer that GameStateUpdateHandler works with; the class runs in
 * GameplayInitializationSystemsGroup after ConstructionSystem. The nine LambdaJob queries filter
 * units, producers, limiters and undead citizens by component sets, and most of them exclude dead,
 * disabled, destroyed or unfinished entities. The numbered __query fields each match one component
 * type, such as TownHall, the camera root, session and spell settings, airship state, the Current*
 * resource counters and the UI indicator buffer. The handles for jobs 0, 2, 3, 4 and 8 and the ten
 * Burst and non-Burst function pointers are set up last.
 */
using System.Runtime.CompilerServices;
using Systems.ComponentSystemGroups;
using Systems.ConstructionSystems;
using Unity.Entities;
using Unity.Mathematics;

namespace Systems.GameStateSystems
{
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    [UpdateAfter(typeof(ConstructionSystem))]

    public partial class GameStateUpdateHandler : SystemBaseSimulation
    {
        /// <summary>
        /// Only sets fields and registers queries with the system; nothing here reads or writes
        /// component data, so calling it with no matching entities in the world is harmless. Each
        /// query is built once and kept in a field rather than rebuilt per update, and later code
        /// in the class can only use a query or handle after this method has filled its field.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            // The base setup runs first, before this class registers any query of its own.
            base.OnCreateForCompiler();
            // Matches entities that carry all three of PriceBase, ObjectId and UnitBase and none
            // of Dead, Enemy or UndeadCitizen. An undead citizen that also has a price and a unit
            // base is left out. The empty Any array adds no constraint, so only the All and None
            // lists decide membership. UnitBase only filters here: the handles below cover
            // PriceBase and ObjectId, and none is created for UnitBase.
            GameStateUpdateHandler_LambdaJob_0_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.PriceBase>(),
                ComponentType.ReadOnly<Components.RawComponents.ObjectId>(),
                ComponentType.ReadOnly<Components.UnitBase>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.Enemy>(),
                ComponentType.ReadOnly<Components.UndeadCitizen>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // The only query in this method that declares write access: UnitTrainingProcess is
            // ReadWrite, so Unity's dependency tracking treats job 1 as a writer of that
            // component. It has no exclusions, so every entity with a training process matches,
            // dead or not. If this were changed to ReadOnly, any code in the job that writes the
            // component would conflict with the declared access.
            GameStateUpdateHandler_LambdaJob_1_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadWrite<Components.RawComponents.UnitTrainingProcess>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Matches every ProducerBase entity that is working. The six None types drop entities
            // that are dead, undead-disabled, still in construction, waiting for delayed
            // destruction, under a destroy request, or marked as the current building for
            // construction. A producer with any one of these, for example InConstruction, is
            // skipped until that component is removed.
            GameStateUpdateHandler_LambdaJob_2_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.ProducerBase>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.RawComponents.UndeadDisabled>(),
                ComponentType.ReadOnly<Components.RawComponents.InConstruction>(),
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // Matches UndeadArmyLimiter entities under the same six exclusions as the producer
            // query. The order of types inside None does not change the result, because an entity
            // is rejected if it has any one of them.
            GameStateUpdateHandler_LambdaJob_3_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.UndeadArmyLimiter>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.RawComponents.UndeadDisabled>(),
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
                ComponentType.ReadOnly<Components.RawComponents.InConstruction>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // Matches CursedSpreaderLimiter entities under the same six exclusions, UndeadDisabled
            // among them. This is the unselected counterpart of query 6, which filters with one
            // exclusion fewer.
            GameStateUpdateHandler_LambdaJob_4_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.CursedSpreaderLimiter>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.RawComponents.UndeadDisabled>(),
                ComponentType.ReadOnly<Components.RawComponents.InConstruction>(),
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // Narrows query 3 to selected limiters. Selected joins UndeadArmyLimiter in All, so an
            // entity needs both, and the six exclusions stay the same. For example, a selected
            // limiter that is still InConstruction does not match.
            GameStateUpdateHandler_LambdaJob_5_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.UndeadArmyLimiter>(),
                ComponentType.ReadOnly<Components.RawComponents.Selected>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.RawComponents.UndeadDisabled>(),
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
                ComponentType.ReadOnly<Components.RawComponents.InConstruction>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // Selected CursedSpreaderLimiter entities. The None list has five types: unlike query
            // 4, it does not exclude UndeadDisabled, so a selected, undead-disabled spreader
            // limiter matches here but not in query 4.
            GameStateUpdateHandler_LambdaJob_6_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.CursedSpreaderLimiter>(),
                ComponentType.ReadOnly<Components.RawComponents.Selected>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
                ComponentType.ReadOnly<Components.RawComponents.InConstruction>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // Undead citizens that are still active. All is empty, so the single Any entry,
            // UndeadCitizen, is the one requirement: with one type, Any works the same as All. The
            // None list drops entities that are dead, waiting for delayed destruction, enemies, in
            // training or marked as ghost citizens. Query 0, by contrast, excludes UndeadCitizen
            // entities.
            GameStateUpdateHandler_LambdaJob_7_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
            },
                Any = new ComponentType[] {
                ComponentType.ReadOnly<Components.UndeadCitizen>(),
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.Enemy>(),
                ComponentType.ReadOnly<Components.RawComponents.InTraining>(),
                ComponentType.ReadOnly<Components.RawComponents.GhostCitizen>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // Selected producers that also carry SelfProducer. All three types are needed, with
            // the same five exclusions as query 6 (UndeadDisabled is not among them). An entity is
            // in this query only if it would also pass query 2's All and most of its None list,
            // without the UndeadDisabled check.
            GameStateUpdateHandler_LambdaJob_8_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SelfProducer>(),
                ComponentType.ReadOnly<Components.ProducerBase>(),
                ComponentType.ReadOnly<Components.RawComponents.Selected>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.Dead>(),
                ComponentType.ReadOnly<Components.RawComponents.InConstruction>(),
                ComponentType.ReadOnly<Components.RawComponents.DelayedDestroy>(),
                ComponentType.ReadOnly<Components.RawComponents.BuildingDestroyRequest>(),
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
            },
                Options = EntityQueryOptions.Default,
            });
            // From here on, each __query field matches every entity with one component type and
            // has no exclusions, so a Dead or destroyed entity holding that type still matches.
            // This one finds entities with TownHall.
            __query_9 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.TownHall>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with MainCameraRoot.
            __query_10 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.MainCameraRoot>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with ConstructionQueueBuffer from the SingletonComponents namespace. The
            // query itself does not enforce that only one such entity exists; that has to hold
            // wherever these entities are created.
            __query_11 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.ConstructionQueueBuffer>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with CurrentSessionTimeSingleton.
            __query_12 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.CurrentSessionTimeSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with GlobalRepairSingleton.
            __query_13 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.GlobalRepairSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with SpellCastSingleton.
            __query_14 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.SpellCastSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with CurrentDisasterSingleton. Unlike its neighbours, this type is written
            // without a Components prefix, so it resolves through the enclosing namespace or the
            // using directives at the top of the file.
            __query_15 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<CurrentDisasterSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with CitizensLifecycleSingleton.
            __query_16 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.CitizensLifecycleSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with MarketSettingSingleton.
            __query_17 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.MarketSettingSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with SpellsSettingSingleton.
            __query_18 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.SpellsSettingSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with KilledEnemiesCounterSingleton.
            __query_19 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.SingletonComponents.KilledEnemiesCounterSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Three separate airship queries follow: AirshipFlight here, then AirshipResourcesDeal
            // and AirshipUnloading. Each is its own query, so an entity that holds two of these
            // types matches both.
            __query_20 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.AirshipFlight>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_21 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.AirshipResourcesDeal>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_22 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.AirshipUnloading>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // The Current* resource queries start here: food, wood, stone, iron, money, bones,
            // spirit and souls, one query per type in that order, each under its own field from
            // __query_23 to __query_30.
            __query_23 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentFood>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_24 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentWood>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_25 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentStone>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_26 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentIron>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_27 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentMoney>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_28 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentBones>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_29 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentSpirit>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            __query_30 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentSouls>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with UiIndicatorsBufferSingleton. This type sits directly in Components,
            // not in SingletonComponents like the other singleton types above.
            __query_31 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.UiIndicatorsBufferSingleton>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Entities with CurrentBuildingForConstruction. This is the same type that queries 2
            // to 6 and 8 list in None, so an entity found here never appears in those queries
            // while it keeps the component.
            __query_32 = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[] {
                ComponentType.ReadOnly<Components.RawComponents.CurrentBuildingForConstruction>(),
            },
                Any = new ComponentType[] {
            },
                None = new ComponentType[] {
            },
                Options = EntityQueryOptions.Default,
            });
            // Read-only type handles, requested with the argument true, for the components that
            // job 0 reads through query 0: PriceBase here and ObjectId on the next line.
            __Components_PriceBase_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.PriceBase>(true);
            __Components_RawComponents_ObjectId_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.RawComponents.ObjectId>(true);
            // ProducerBase handle, shared in read-only form by the producer queries 2 and 8.
            __Components_ProducerBase_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.ProducerBase>(true);
            // UndeadArmyLimiter handle, matching the component required by queries 3 and 5.
            __Components_UndeadArmyLimiter_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.UndeadArmyLimiter>(true);
            // CursedSpreaderLimiter handle, matching the component required by queries 4 and 6.
            __Components_CursedSpreaderLimiter_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.CursedSpreaderLimiter>(true);
            // SelfProducer handle, for the extra component that query 8 requires.
            __Components_SelfProducer_RO_ComponentTypeHandle = GetComponentTypeHandle<Components.SelfProducer>(true);
// Each job gets two function pointers. The non-Burst field is set first to the job's
// RunWithoutJobSystem. The Burst field is then produced by passing that same field to
// BurstCompile, so the two lines of each pair must stay in this order: if they were swapped,
// BurstCompile would receive a field that has not yet been set.
GameStateUpdateHandler_LambdaJob_0_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_0_Job.RunWithoutJobSystem;
// Only the pointer already held in FunctionPtrFieldNoBurst is handed to BurstCompile, and the
// result is kept separately, so both paths stay available.
GameStateUpdateHandler_LambdaJob_0_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_0_Job.FunctionPtrFieldNoBurst);
// The same two-step pattern repeats for jobs 1 to 8, each on its own job type, with no ordering
// between different jobs.
GameStateUpdateHandler_LambdaJob_1_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_1_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_1_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_1_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_2_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_2_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_2_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_2_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_3_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_3_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_3_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_3_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_4_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_4_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_4_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_4_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_5_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_5_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_5_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_5_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_6_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_6_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_6_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_6_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_7_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_7_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_7_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_7_Job.FunctionPtrFieldNoBurst);
GameStateUpdateHandler_LambdaJob_8_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_8_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_8_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_8_Job.FunctionPtrFieldNoBurst);
// Job 9 gets its function pointers the same way as jobs 0 to 8. No LambdaJob_9_Query is built in
// this method, and __query_9 is the TownHall query set up above.
GameStateUpdateHandler_LambdaJob_9_Job.FunctionPtrFieldNoBurst = GameStateUpdateHandler_LambdaJob_9_Job.RunWithoutJobSystem;
GameStateUpdateHandler_LambdaJob_9_Job.FunctionPtrFieldBurst =
    Unity.Entities.InternalCompilerInterface.BurstCompile(GameStateUpdateHandler_LambdaJob_9_Job.FunctionPtrFieldNoBurst);
        }

    }
}
