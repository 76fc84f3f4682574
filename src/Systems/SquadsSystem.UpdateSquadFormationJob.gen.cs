/*
 * Records the current formation factor and density for one squad type in the formation singleton's
 * shared map, keyed by the marker's integer value. This single-threaded job runs after the marker
 * jobs in the same Dependency chain, so it sees their _hasChanges result. It also registers itself
 * as a writer of FormationEnvironmentSingleton, so later users of the container are ordered after
 * it.
 */
using Components.SharedContainerSingletons;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;
using Utility.Jobs;
using Utility.NativeContainers;

namespace Systems
{
    public partial class SquadsSystem
    {
        [BurstCompile]
        struct UpdateSquadFormationJob : IJob
        {
            [ReadOnly] private Utility.EnumsStorage.SquadMarkerType _squadMarkerType;
            
            /// <summary>
            /// Read only after earlier jobs finish. It is true when SquadCleanupJob removed
            /// markers, not only when CreateSquadJob changed them.
            /// </summary>
            [ReadOnly] private NativeReference<bool> _hasChanges;
            
            [ReadOnly] private NativeReference<int2> _formationFactor;
            [ReadOnly] private NativeReference<float> _formationDensity;
            [WriteOnly] private NativeParallelHashMap<int, FormationEnvironmentContainer.SquadFormationData> _squadFactorMap;

            public static void Schedule(SystemJobContext<SquadsSystem> context, Utility.EnumsStorage.SquadMarkerType squadMarket)
            {
                var query = context.System._createSquadQuery;
                // Uses the same query as CreateSquadJob, so the two jobs skip together when
                // nothing is selected or marked.
                if (query.IsEmpty)
                {
                    return;
                }

                var formationContainer = context.System.GetSingleton<FormationEnvironmentSingleton>().Container;
                
                var job = new UpdateSquadFormationJob
                {
                    _squadMarkerType = squadMarket,
                    
                    _hasChanges = context.System._hasChanges,
                    
                    _formationFactor = formationContainer.FormationFactor,
                    _formationDensity = formationContainer.FormationDensity,
                    _squadFactorMap = formationContainer.SquadFactorMap
                };

                // Combines the system Dependency with the container's previous writers, so the map
                // write never overlaps another writer. The following AddWriteDependency call then
                // records this job as the latest writer.
                var squadFactorWrite = context.System.GetWriteDependency<FormationEnvironmentSingleton>(context.System.Dependency);
                context.System.Dependency = job.Schedule(squadFactorWrite);
                context.System.AddWriteDependency<FormationEnvironmentSingleton>(context.System.Dependency);
            }

            public void Execute()
            {
                if (!_hasChanges.Value) return;

                // Overwrites any earlier entry for this squad type. For example, a marker value of
                // 4 stores, at key 4, the factor and density read when the job runs.
                _squadFactorMap[(int) _squadMarkerType] = new FormationEnvironmentContainer.SquadFormationData(_formationFactor.Value, _formationDensity.Value);
            }
        }
    }
}
