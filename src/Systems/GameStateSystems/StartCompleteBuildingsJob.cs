/*
 * Adds to the research container's complete-buildings set the object id of every entity the query
 * matches, plus every lower level reached by following PreviousLevel links through the prefab map.
 * Run first completes pending writes to the research container singleton, then takes its set and
 * runs the job immediately on the main thread over the query. Execute reads ObjectId for each
 * batch and, for each id, walks prefab entities backwards until it reaches one without
 * PreviousLevel.
 */
using Components;
using Components.RawComponents;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Utility;
using Utility.NativeContainers;
using SharedContainerSingletons = Components.SharedContainerSingletons;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct StartCompleteBuildingsJob: IJobEntityBatch
    {
        
        [ReadOnly]private NativeParallelHashMap<int, Entity> _prefabMap;
        [ReadOnly]private ComponentTypeHandle<ObjectId> _objectIdTypeHandle;
        [ReadOnly]private ComponentDataFromEntity<PreviousLevel> _previousLevel;
        [WriteOnly]private NativeParallelHashSet<int> _completeBuildings;
        
        public static void Run(SystemBase system, EntityQuery query)
        {
            SharedNativeContainersUtility.CompleteWriteDependencies<SharedContainerSingletons.ResearchContainerSingleton>(system);
            var researchContainer = system.GetSingleton<SharedContainerSingletons.ResearchContainerSingleton>().Container;
            
            new StartCompleteBuildingsJob
            {
                _prefabMap = GameState.PrefabsMap,
                _objectIdTypeHandle = system.GetComponentTypeHandle<ObjectId>(true),
                _previousLevel = system.GetComponentDataFromEntity<PreviousLevel>(true),
                //result data
                _completeBuildings = researchContainer.CompleteBuildings,
            }.Run(query);
        }

        public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
        {
            var objectIds = batchInChunk.GetNativeArray(_objectIdTypeHandle);

            for (var i = 0; i < objectIds.Length; i++)
            {
                var objectId = objectIds[i].value;
                
                // Adding an id that is already present leaves the set unchanged, so lower levels
                // shared by several buildings are stored once.
                _completeBuildings.Add(objectId);

                // The lookup expects every queried id, and every previous-level id reached below,
                // to have an entry in the prefab map.
                var prefabEntity = _prefabMap[objectId];

                // Example: a level-3 prefab linking to level 2, which links to a level-1 prefab
                // without PreviousLevel, adds all three ids. The loop stops only when it reaches a
                // prefab without PreviousLevel, so every chain of links has to end at one.
                while (_previousLevel.HasComponent(prefabEntity))
                {
                    var previousLevel = _previousLevel[prefabEntity].objectId;
                    
                    _completeBuildings.Add(previousLevel);

                    prefabEntity = _prefabMap[previousLevel];
                }
            }
        }
    }
}
