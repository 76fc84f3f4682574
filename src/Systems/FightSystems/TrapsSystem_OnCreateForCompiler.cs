/*
 * Sets up the queries and the type handle that map building and the spike timer use. The enemy
 * query selects units tagged Enemy, and the friendly query selects units or citizens without
 * Enemy. Both leave out anything exploded in flight, being destroyed, dead, inside, on a tower,
 * disabled for its wave or a ghost citizen. Each query is also stored in the field the system
 * counts from, so the clean-and-resize jobs size the maps from exactly the entities the fill jobs
 * will add.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Entities;
using Unity.Jobs;

namespace Systems.FightSystems
{
    public partial class TrapsSystem
    {

        EntityQuery Traps_construct_enemies_map_Query;

        EntityQuery Traps_construct_friendly_map_Query;

        /// <summary>
        /// Matches CurrentSessionTimeSingleton; ProcessSpikeTraps reads the elapsed time through
        /// it.
        /// </summary>
        EntityQuery __query_2;

        /// <summary>
        /// Created read-only once here and refreshed with Update before each schedule.
        /// </summary>
        ComponentTypeHandle<Unity.Transforms.Translation> __Unity_Transforms_Translation_RO_ComponentTypeHandle;

        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // The chained assignment makes _enemiesQuery and the fill query the same query object.
            _enemiesQuery = Traps_construct_enemies_map_Query = GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[3]
                    {
                        ComponentType.ReadOnly<Unity.Transforms.Translation>(),
                        ComponentType.ReadOnly<Enemy>(),
                        ComponentType.ReadOnly<Unit>()
                    },
                    Any = new ComponentType[0] { },
                    None = new ComponentType[7]
                    {
                        ComponentType.ReadOnly<ExplodedInFly>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Dead>(),
                        ComponentType.ReadOnly<IsInside>(),
                        ComponentType.ReadOnly<UnitOnTower>(),
                        ComponentType.ReadOnly<WaveUnitDisabled>(),
                        ComponentType.ReadOnly<GhostCitizen>()
                    },
                    Options = EntityQueryOptions.Default
                }
            });
            _friendlyQuery = Traps_construct_friendly_map_Query = GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    // Friendly means any Unit or Citizen with a Translation and without Enemy, so
                    // the two maps never hold the same entity.
                    All = new ComponentType[1]
                    {
                        ComponentType.ReadOnly<Unity.Transforms.Translation>()
                    },
                    Any = new ComponentType[2]
                    {
                        ComponentType.ReadOnly<Unit>(),
                        ComponentType.ReadOnly<Citizen>()
                    },
                    None = new ComponentType[8]
                    {
                        ComponentType.ReadOnly<ExplodedInFly>(),
                        ComponentType.ReadOnly<DelayedDestroy>(),
                        ComponentType.ReadOnly<Dead>(),
                        ComponentType.ReadOnly<IsInside>(),
                        ComponentType.ReadOnly<UnitOnTower>(),
                        ComponentType.ReadOnly<WaveUnitDisabled>(),
                        ComponentType.ReadOnly<GhostCitizen>(),
                        ComponentType.ReadOnly<Enemy>()
                    },
                    Options = EntityQueryOptions.Default
                }
            });
            __query_2 = GetEntityQuery(new EntityQueryDesc[1]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[1]
                    {
                        ComponentType.ReadOnly<CurrentSessionTimeSingleton>()
                    },
                    Any = new ComponentType[0] { },
                    None = new ComponentType[0] { },
                    Options = EntityQueryOptions.Default
                }
            });
            __Unity_Transforms_Translation_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Translation>(true);
        }
    }
}
