/*
 * Swaps the units standing on two slots of a selected tower whenever a TowerSwitchPlaceCommand
 * singleton exists. Both slot indices are packed into the command's parameter. The system queues
 * game-state update tasks for tower placement, buildings and UI. It then schedules a job over
 * selected tower-place entities that exchanges the Unit entities between the two slots of the
 * writable places buffer. Each moved unit is queued to take its new slot's position and a
 * UnitOnTower that points at the place entity and the new index. All of these changes go through
 * the change command buffer.
 */
using Attributes;
using Components;
using Components.Commands;
using Components.Commands.BuildingCommands;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using static Utility.TowerPlacesUtility;

namespace Systems
{
    [UpdateAfter(typeof(UIInputHandler))]
    public class TowerSwapSystem : SystemBaseSimulation
    {
        private EntityQuery tower_switch_place_command_Query;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<Components.SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<TowerSwitchPlaceCommand>();
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            var commandData = this.GetSingletonComponent<TowerSwitchPlaceCommand,CommandParameterData>();
            
            // The high bits hold the first index and the low 8 bits hold the second. For example,
            // parameter 773 (0x305) gives firstIndex 3 and secondIndex 773 - 768 = 5.
            var firstIndex =  commandData.parameter >> 8;
            var secondIndex = commandData.parameter - (firstIndex << 8);

            var cmd = ChangeCommandBuffer;
            var towerPlacesUtility = PlacesRW.Initialize(this);

            var gameStateUpdateArchetypes = GameStateUpdateTasksUtility.GetArchetypeStorage();
            
            // These tasks go into the same command buffer as the unit moves, so they play back
            // together with them.
            gameStateUpdateArchetypes.UpdateGameState(cmd, GameStateUpdateTaskType.TowerPlacementUpdate);
            gameStateUpdateArchetypes.UpdateGameState(cmd, GameStateUpdateTaskType.Buildings);
            gameStateUpdateArchetypes.UpdateGameState(cmd, GameStateUpdateTaskType.UI);
            
            tower_switch_place_command_Execute(firstIndex, secondIndex, cmd, towerPlacesUtility);
        }

        private static void UpdateUnit(PlaceElement placeElementData, int placeIndex, Entity placeEntity,
            ref EntityCommandBuffer ecb)
        {
            // An empty slot has no unit to move, so swapping with an empty slot updates only one
            // unit.
            if (placeElementData.Unit == Entity.Null)
                return;
            // Place is the slot's position and stays with the slot; only the Unit reference was
            // swapped, so the unit is moved to its new slot's position here.
            ecb.SetComponent(placeElementData.Unit, new Translation {Value = placeElementData.Place});
            ecb.SetComponent(placeElementData.Unit, UnitOnTower.Create(placeEntity, placeIndex));
        }

        private void tower_switch_place_command_Execute(in int firstIndex, in int secondIndex, EntityCommandBuffer ecb,
            PlacesRW towerPlacesUtility)
        {
            var tower_switch_place_command_job = new tower_switch_place_command_Job
            {
                firstIndex = firstIndex, secondIndex = secondIndex, ecb = ecb,
                towerPlacesUtility = towerPlacesUtility,
                __eTypeHandle = GetEntityTypeHandle()
            };
            // Scheduled on a single thread because the job writes to a plain EntityCommandBuffer
            // rather than a parallel writer.
            Dependency = tower_switch_place_command_job.Schedule(tower_switch_place_command_Query, Dependency);
        }

        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            // The query matches entities that have both Selected and TowerPlace; the empty Any and
            // None lists add no filter.
            tower_switch_place_command_Query = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] {typeof(Selected), typeof(TowerPlace)},
                Any = new ComponentType[] { },
                None = new ComponentType[] { },
                Options = EntityQueryOptions.Default
            });
        }
        
        
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        [NoAlias]
        internal struct tower_switch_place_command_Job : IJobEntityBatch
        {
            public int firstIndex;
            public int secondIndex;

            public EntityCommandBuffer ecb;

            public PlacesRW towerPlacesUtility;
            [ReadOnly] public EntityTypeHandle __eTypeHandle;

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions
                .AggressiveInlining)]
            private void OriginalLambdaBody(Entity e)
            {
                var placesBuffer = towerPlacesUtility.GetWritablePlacesBuffer(e);

                var firstPlaceElementData = placesBuffer[firstIndex];
                // When the two indices are equal the swap changes nothing, and the same unit is
                // simply updated twice.
                var secondPlaceElementData = placesBuffer[secondIndex];
                (firstPlaceElementData.Unit, secondPlaceElementData.Unit) =
                    (secondPlaceElementData.Unit, firstPlaceElementData.Unit);

                // The elements are copies, so both must be written back for the buffer itself to
                // change.
                placesBuffer[firstIndex] = firstPlaceElementData;
                placesBuffer[secondIndex] = secondPlaceElementData;
                var placeEntity = towerPlacesUtility.GetPlaceReference(e).Value;

                UpdateUnit(firstPlaceElementData, firstIndex, placeEntity, ref ecb);
                UpdateUnit(secondPlaceElementData, secondIndex, placeEntity, ref ecb);
            }


            public void Execute(ArchetypeChunk chunk, int batchIndex)
            {
                var __ChunkEntityBufferPtr = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(
                    (ArchetypeChunk) chunk, (Unity.Entities.EntityTypeHandle) __eTypeHandle);
                var count = chunk.Count;

                // Runs the body once for each entity in the chunk, in chunk order.
                for (var i = 0; i != count; ++i)
                {
                    var e = Unity.Entities.InternalCompilerInterface
                        .UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(__ChunkEntityBufferPtr, i);
                    OriginalLambdaBody(e);
                }
            }
        }
    }
}
