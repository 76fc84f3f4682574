/*
 * Moves one airship entity through the life of a market deal, using four jobs that each run over
 * the airships in one phase. The deal-start job pays the price and queues the flight and deal
 * components. The flight job flies the ship out and back along two quadratic Bezier arcs, then
 * hands it over to unloading. The market-destroy job makes the ship fall or flee. The fall job
 * counts down, spawns an explosion and destroys the ship. Each job sees only its own phase because
 * the queries' None filters leave out the components the other phases add. Every structural change
 * goes through command buffers, so it takes effect only when the buffer plays back after the
 * scheduled jobs finish.
 */
namespace Systems
{
    using System.Runtime.CompilerServices;
    using Attributes;
    using Components;
    using Components.RawComponents;
    using Components.RawComponents.UIComponents;
    using Components.SingletonComponents;
    using Components.Structs;
    using ScriptableObjectDefinitions;
    using Systems.GameStateSystems;
    using Unity.Burst;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Mathematics;
    using Unity.Transforms;
    using UnityEngine;
    using Utility;
    using Random = UnityEngine.Random;
    
    public partial class MarketSystem
    {
        /// <summary>
        /// Runs on every airship that has neither AirshipFlight nor AirshipUnloading, which means
        /// it is idle at the market. For each one it tries to pay the deal price, and only when
        /// that succeeds does it start the outbound flight.
        /// </summary>
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        internal struct Airship_deal_start_Job : IJobEntityBatchWithIndex
        {
            public Systems.GameStateSystems.GameStateArchetypesStorage gameStateArchetypesStorage;
            public Unity.Entities.EntityCommandBuffer changeBuffer;
            /// <summary>
            /// Shared resource balance. Schedule runs the batches one after another, so each
            /// airship sees the balance left by the one before it.
            /// </summary>
            public Unity.Collections.NativeReference<Utility.ResourcesChangeTracker> resourceContainer;
            /// <summary>
            /// Copied unchanged into AirshipResourcesDeal. The flight job later reads ValueToBuy
            /// from it to size the unloading.
            /// </summary>
            public Components.Structs.MarketDeal dealData;
            /// <summary>
            /// World point the outbound arc ends at. It becomes AirshipFlight.targetPosition.
            /// </summary>
            public UnityEngine.Vector3 targetForFlight;
            public Components.Structs.PriceBaseData price;
            public Unity.Entities.Entity marketEntity;
            /// <summary>
            /// Elapsed game time, stamped into MmAnimationPropertyTime so a newly chosen animation
            /// starts from this moment.
            /// </summary>
            public float time;
            /// <summary>
            /// Length of one leg of the trip. The return leg takes the same time, so a round trip
            /// is twice this value.
            /// </summary>
            public float airShipFlightTime;
            public float unloadingAnimTime;
            
            [ReadOnly]
            public Unity.Entities.EntityTypeHandle __airshipEntityTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyTime> __animationTimeTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyType> __animationTypeTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyLoop> __animationLoopTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.Airship> __airshipTypeHandle;
            /// <summary>
            /// Read-only lookups used only to read the market entity's pose, which anchors both
            /// arcs of the flight.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<Translation> __Unity_Transforms_Translation_FromEntity;
            [ReadOnly] 
            public ComponentDataFromEntity<Rotation> __Unity_Transforms_Rotation_FromEntity;

            /// <summary>
            /// Handles one airship: charges the price, queues the deal and flight components,
            /// starts the animation and audio, and sets the time until the ship returns.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Unity.Entities.Entity airshipEntity, 
                int entityInQueryIndex, 
                [NoAlias] ref Components.MmAnimationPropertyTime animationTime,
                [NoAlias] ref Components.MmAnimationPropertyType animationType,
                [NoAlias] ref Components.MmAnimationPropertyLoop animationLoop,
                [NoAlias] ref Components.Airship airship)
            {
                // ResourcesChangeTracker is a struct, so SpentCurrent works on this local copy.
                // When it returns false the method leaves before anything is queued, and the
                // airship stays idle.
                var values = resourceContainer.Value;
                if(!values.SpentCurrent(price))
                    return;

                // Writing the copy back is what makes the deduction stick. Without it the next
                // airship, and the end-of-update flush, would still see the old balance.
                resourceContainer.Value = values;

                changeBuffer.AddComponent(airshipEntity, 
                    new Components.AirshipResourcesDeal()
                    {
                        dealData = dealData
                    });
                
                // The market's current position and rotation become the anchor. Both Bezier arcs
                // start or end there, and the ship is snapped back to it after landing.
                var marketPos = __Unity_Transforms_Translation_FromEntity[marketEntity].Value;
                changeBuffer.AddComponent(airshipEntity,
                    new Components.AirshipFlight()
                    {
                        MarketAnchorPosition = marketPos,
                        MarketAnchorRotation = __Unity_Transforms_Rotation_FromEntity[marketEntity].Value,
                        targetPosition = targetForFlight,
                        TimeSinceFlightStart = 0,
                    }
                );
                // The animation is set only when its type differs from 5. This keeps an already
                // running animation from having its start time reset.
                if (animationType.Value != 5f)
                {
                    animationTime.Value = time;
                    animationType.Value = 5f;
                    animationLoop.Value = 1;
                }
                // Queues audio parameter 0.55. The market-destroy job queues the same value when
                // it starts a flee flight.
                changeBuffer.AddComponent(airshipEntity,
                    new SetAirShipAudioEventTask()
                    {
                        parameter = 0.55f,
                    }
                );
            
                
                // Total time until the ship is free again: out, back, then the unloading
                // animation. Example: flight 4 and animation 1 give 4*2+1 = 9.
                airship.TimeToReturn = airShipFlightTime * 2 + unloadingAnimTime;
                // Asks for a refresh of the building state and the UI state through the same
                // buffer, so the refresh is applied together with the new components.
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.Buildings);
                gameStateArchetypesStorage.UpdateGameState(changeBuffer, GameStateUpdateTaskType.UI);
            }
            
            /// <summary>
            /// Gets raw pointers to the chunk's component arrays and walks every entity in the
            /// chunk. Passing elements by ref means writes land directly in chunk memory, with no
            /// copy to write back.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var airshipEntityNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __airshipEntityTypeHandle);
                var animationTimeNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyTime>(chunk, __animationTimeTypeHandle);
                var animationTypeNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyType>(chunk, __animationTypeTypeHandle);
                var animationLoopNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyLoop>(chunk, __animationLoopTypeHandle);
                var airshipNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.Airship>(chunk, __airshipTypeHandle);
                var batchInChunk = chunk.Count;
                for(var i = 0; i < batchInChunk; i++) 
                {
                    var airshipEntity = Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(airshipEntityNativeArray, i);
                    // Index of this entity across the whole query: the batch's first index plus
                    // its offset in the chunk.
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;

                    OriginalLambdaBody(
                        airshipEntity,
                        entityInQueryIndex, 
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyTime>(animationTimeNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyType>(animationTypeNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyLoop>(animationLoopNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.Airship>(airshipNativeArray, i)
                        
                    );
                }
            }
        }
        /// <summary>
        /// Runs each frame on airships that have AirshipFlight but no AirshipUnloading. It advances
        /// the flight timer and places the ship on the outbound arc, on the return arc, or at the
        /// market, depending on how much time has passed.
        /// </summary>
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        internal struct Airship_flight_Job : IJobEntityBatchWithIndex
        {
            /// <summary>
            /// Largest roll in radians that the Perlin wobble can add, before scaling by the
            /// height-based intensity.
            /// </summary>
            public float hesitationRadianFactor;
            /// <summary>
            /// Multiplies elapsed time before it samples the noise. Larger values make the wobble
            /// change faster.
            /// </summary>
            public float hesitationSpeed;
            public float time;
            public Systems.GameStateSystems.GameStateArchetypesStorage gameStateArchetypesStorage;
            public Unity.Entities.EntityCommandBuffer buffer;
            /// <summary>
            /// Separate buffer used only to destroy airships that finished fleeing. Other changes
            /// use buffer.
            /// </summary>
            public Unity.Entities.EntityCommandBuffer destroyBuffer;
            public float deltaTime;
            /// <summary>
            /// Seconds of unloading per unit of ValueToBuy. It sets the AirshipUnloading duration
            /// once the ship lands.
            /// </summary>
            public float airshipUnloadingTime;
            public float airShipFlightTime;
            public float unloadingAnimTime;
            /// <summary>
            /// Distance along the market's forward axis from the anchor to each Bezier control
            /// point. It sets how wide the arcs bulge.
            /// </summary>
            public float arcRadius;
            
            [ReadOnly]
            public Unity.Entities.EntityTypeHandle __airshipEntityTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.AirshipFlight> __flightDataTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyTime> __animationTimeTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyType> __animationTypeTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyLoop> __animationLoopTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Rotation> __rotationTypeHandle;
            /// <summary>
            /// Tells a fleeing ship apart from one that is trading. The two take different paths
            /// once the outbound leg ends.
            /// </summary>
            [ReadOnly]
            public ComponentDataFromEntity<AirshipFlee> __Components_AirshipFlee_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<AirshipResourcesDeal> __Components_AirshipResourcesDeal_FromEntity;

            /// <summary>
            /// Rolls target around its own z axis by a small amount that follows Perlin noise. The
            /// noise is sampled on the diagonal at time*hesitationSpeed. Subtracting 0.5 centres
            /// its output, which lies near 0..1, on zero. Example: noise 0.7, factor 0.2 and
            /// intensity 1 give a roll of 0.04 rad.
            /// </summary>
            private quaternion NoiseRotation(quaternion target, float intensity)
            {
                var time = this.time * hesitationSpeed;
                var noise = quaternion.Euler(
                    0,
                    0,
                    (Mathf.PerlinNoise(time, time) - 0.5f) * hesitationRadianFactor * intensity
                );
                // Multiplying on the right applies the roll in the target's local frame, so the
                // ship banks about its own heading.
                return math.mul(target, noise);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Unity.Entities.Entity airshipEntity, 
                int entityInQueryIndex, 
                [NoAlias] ref Components.AirshipFlight flightData,
                [NoAlias] ref Components.MmAnimationPropertyTime animationTime,
                [NoAlias] ref Components.MmAnimationPropertyType animationType,
                [NoAlias] ref Components.MmAnimationPropertyLoop animationLoop,
                [NoAlias] ref Unity.Transforms.Translation translation,
                [NoAlias] ref Unity.Transforms.Rotation rotation)
            {
                // The timer is advanced before it is used, so even the first frame places the ship
                // a little way along the arc.
                flightData.TimeSinceFlightStart += deltaTime;

                // Vertical gap between the target and the anchor. It lifts both control points to
                // the target's height, so the arcs rise toward it.
                var heightOffset = new float3(0, flightData.targetPosition.y - flightData.MarketAnchorPosition.y, 0);
                // Time left until unloading ends. Example: flight 4, animation 1 and timer 3 give
                // 8-3+1 = 6. This becomes Airship.TimeToReturn unless landing forces it to 0.
                var unloadTime = airShipFlightTime * 2  - flightData.TimeSinceFlightStart + unloadingAnimTime;

                // control1 lies ahead of the market and control2 behind it, both at target height.
                // The outbound arc leaves forward and the return arc comes in from behind, so the
                // trip forms a loop.
                var control1 =
                    flightData.MarketAnchorPosition + math.forward(flightData.MarketAnchorRotation) * arcRadius +
                    heightOffset * math.up();
                var control2 =
                    flightData.MarketAnchorPosition - math.forward(flightData.MarketAnchorRotation) * arcRadius +
                    heightOffset * math.up();

                // Outbound leg: anchor to target, through control1, while the timer is no more
                // than one flight time.
                if (flightData.TimeSinceFlightStart <= airShipFlightTime)
                {
                    // Normalised progress along the leg. Example: flight 4 and timer 1 give t =
                    // 0.25. The point is then 0.5625*anchor + 0.375*control1 + 0.0625*target.
                    var t = flightData.TimeSinceFlightStart / (airShipFlightTime);
                    translation.Value =
                        (1 - t) * (1 - t) * flightData.MarketAnchorPosition + 2 * t *
                        (1 - t) * control1 + t * t * flightData.targetPosition;
                    // Expanding the Bezier shows this equals t times half the curve's tangent, so
                    // it points along the direction of travel.
                    var dir = (translation.Value - flightData.MarketAnchorPosition) - (control1 - flightData.MarketAnchorPosition) * t;
                    // The vertical part is dropped so the heading only turns the ship left or
                    // right and never pitches it.
                    dir.y = 0;
                    // Wobble intensity is current height over target height. It is close to zero
                    // near the ground and reaches about 1 at cruise height.
                    rotation.Value = NoiseRotation(quaternion.LookRotation(dir, math.up()), translation.Value.y / flightData.targetPosition.y);
                }
                else
                {
                    // Past the outbound leg, a fleeing ship never returns. It either vanishes near
                    // the target or starts a new arc toward it.
                    if (__Components_AirshipFlee_FromEntity.HasComponent(airshipEntity))
                    {
                        // distancesq below 10 means the ship is within about 3.16 units of the
                        // target.
                        if (math.distancesq(translation.Value, flightData.targetPosition) < 10)
                        {
                            destroyBuffer.DestroyEntity(airshipEntity);
                            return;
                        }

                        // Restarts the flight from the current pose. The next frame runs a fresh
                        // outbound arc from here to the target, and this repeats until the
                        // distance check above passes.
                        flightData.TimeSinceFlightStart = 0;
                        flightData.MarketAnchorRotation = rotation.Value;
                        flightData.MarketAnchorPosition = translation.Value;
                        return;
                    }

                    // Return leg, between one and two flight times. The timer is rebased so t
                    // again runs from 0 to 1. Example: flight 4 and timer 6 give t = 0.5.
                    if (flightData.TimeSinceFlightStart < airShipFlightTime * 2)
                    {
                        var t = (flightData.TimeSinceFlightStart - airShipFlightTime) / airShipFlightTime;
                        translation.Value =
                            (1 - t) * (1 - t) * flightData.targetPosition + 2 * t *
                            (1 - t) * control2 + t * t * flightData.MarketAnchorPosition;
                        // The same tangent-times-t heading as the outbound leg, taken relative to
                        // the target, which is this leg's starting point.
                        var dir = (translation.Value - flightData.targetPosition) - (control2 - flightData.targetPosition) * t;
                        dir.y = 0;
                        rotation.Value = NoiseRotation(quaternion.LookRotation(dir, math.up()), translation.Value.y / flightData.targetPosition.y);
                    }
                    else if (animationType.Value != 10f)
                    {
                        animationLoop.Value = 0;
                        animationType.Value = 10f;
                        animationTime.Value = time;
                    }
                }

                // Reached only by a ship that is not fleeing, because fleeing ships return
                // earlier. It triggers once the timer passes out, back and animation, e.g. 4+4+1 =
                // 9.
                if (flightData.TimeSinceFlightStart >= airShipFlightTime * 2 + unloadingAnimTime)
                {
                    // Reads the deal that the deal-start job attached. Unloading takes ValueToBuy
                    // * airshipUnloadingTime, e.g. 5 units at 0.5 give 2.5 seconds.
                    var dealData = __Components_AirshipResourcesDeal_FromEntity[airshipEntity].dealData;
                    // Snaps exactly onto the anchor pose, because the arc's last sampled frame
                    // usually stops short of t = 1.
                    translation.Value = flightData.MarketAnchorPosition;
                    rotation.Value = flightData.MarketAnchorRotation;
                    buffer.AddComponent(airshipEntity, new AirshipUnloading()
                    {
                        UnloadingTime = dealData.ValueToBuy * airshipUnloadingTime,
                    });
                    // With AirshipFlight removed and AirshipUnloading added, this query stops
                    // matching the ship and the unloading code in the system takes over.
                    buffer.RemoveComponent<AirshipFlight>(airshipEntity);
                    buffer.AddComponent(airshipEntity,
                        new SetAirShipAudioEventTask()
                        {
                            parameter = 1,
                        }
                    );
                    // Zero tells the rest of the game that the ship is back, rather than the
                    // slightly negative value the formula would give.
                    unloadTime = 0;
                }

                // Written through the buffer every frame, so Airship.TimeToReturn counts down as
                // the flight goes on.
                buffer.SetComponent(airshipEntity,
                    new Airship()
                    {
                        TimeToReturn = unloadTime,
                    });
                
                gameStateArchetypesStorage.UpdateGameState(buffer, GameStateUpdateTaskType.Buildings);
            }
            
            /// <summary>
            /// Same chunk walk as the deal-start job, with flight data and transform components
            /// also passed by ref.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var airshipEntityNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __airshipEntityTypeHandle);
                var flightDataNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.AirshipFlight>(chunk, __flightDataTypeHandle);
                var animationTimeNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyTime>(chunk, __animationTimeTypeHandle);
                var animationTypeNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyType>(chunk, __animationTypeTypeHandle);
                var animationLoopNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyLoop>(chunk, __animationLoopTypeHandle);
                var translationNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
                var rotationNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Rotation>(chunk, __rotationTypeHandle);
                var batchInChunk = chunk.Count;
                for(var i = 0; i < batchInChunk; i++) 
                {
                    var airshipEntity = Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(airshipEntityNativeArray, i);
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;

                    OriginalLambdaBody(
                        airshipEntity,
                        entityInQueryIndex, 
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.AirshipFlight>(flightDataNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyTime>(animationTimeNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyType>(animationTypeNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyLoop>(animationLoopNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(translationNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Rotation>(rotationNativeArray, i)
                        
                    );
                }
            }
        }
        /// <summary>
        /// Runs while a market carries a destroy request, on every airship that is not already
        /// falling or fleeing. It either sends the ship into a fall or sets it fleeing toward
        /// targetForFlight.
        /// </summary>
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        internal struct Airship_market_destroy_Job : IJobEntityBatchWithIndex
        {
            public Unity.Entities.EntityCommandBuffer buffer;
            public float time;
            public float fallTime;
            public Vector3 targetForFlight;
            /// <summary>
            /// Entities of markets being destroyed. Only element 0 is examined, and the caller only
            /// schedules this job when the array is not empty.
            /// </summary>
            public NativeArray<Entity> marketsForDestroy;
            
            [ReadOnly]
            public Unity.Entities.EntityTypeHandle __airshipEntityTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyTime> __animationTimeTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyType> __animationTypeTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.MmAnimationPropertyLoop> __animationLoopTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.Airship> __airshipTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
            /// <summary>
            /// Rotation is only read, to seed the flee arc. That is why it uses a read-only handle
            /// and is passed by in.
            /// </summary>
            [ReadOnly]
            public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Rotation> __rotationTypeHandle;
            [ReadOnly]
            public ComponentDataFromEntity<BuildingDestroyRequest> __Components_RawComponents_BuildingDestroyRequest_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<AirshipFlight> __Components_AirshipFlight_FromEntity;
            [ReadOnly]
            public ComponentDataFromEntity<AirshipUnloading> __Components_AirshipUnloading_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Unity.Entities.Entity airshipEntity, 
                int entityInQueryIndex, 
                [NoAlias] ref Components.MmAnimationPropertyTime animationTime,
                [NoAlias] ref Components.MmAnimationPropertyType animationType,
                [NoAlias] ref Components.MmAnimationPropertyLoop animationLoop,
                [NoAlias] ref Components.Airship airship,
                [NoAlias] ref Unity.Transforms.Translation translation, [NoAlias] in Unity.Transforms.Rotation rotation)
            {
                // Position of the ship projected to ground height. A falling ship is dropped here,
                // and a flee arc starts from here.
                var pos = translation.Value;
                pos .y = 0;
                
                var deleteMarketRequestS = marketsForDestroy[0];
                // A ship falls only when the destroy request came from damage and the ship is
                // idle, meaning neither flying nor unloading. Every other case, including a
                // missing request component, makes it flee.
                if(__Components_RawComponents_BuildingDestroyRequest_FromEntity.HasComponent(deleteMarketRequestS) && __Components_RawComponents_BuildingDestroyRequest_FromEntity[deleteMarketRequestS].FromDamage && __Components_AirshipFlight_FromEntity.HasComponent(airshipEntity) == false && __Components_AirshipUnloading_FromEntity.HasComponent(airshipEntity) == false)
                {
                    // fallTime seeds the countdown in the fall job. Because this query leaves out
                    // AirshipFall, the ship is not handled here again.
                    buffer.AddComponent(airshipEntity, new AirshipFall(){timeToFall = fallTime});
                    translation.Value = pos;
                    if (animationType.Value != 13f)
                    {
                        animationTime.Value = time;
                        animationType.Value = 13f;
                        animationLoop.Value = 0;
                    }
                }
                else
                {
                    // AirshipFlee removes the ship from this query and makes the flight job take
                    // its flee branch once the outbound leg ends.
                    buffer.AddComponent(airshipEntity, new AirshipFlee());
                    // A ship already in flight keeps its current AirshipFlight. Only an idle or
                    // unloading ship gets a new arc from its ground position to the target.
                    if (__Components_AirshipFlight_FromEntity.HasComponent(airshipEntity) == false)
                    {
                        buffer.AddComponent(airshipEntity,
                            new AirshipFlight()
                            {
                                MarketAnchorPosition = pos,
                                MarketAnchorRotation = rotation.Value,
                                targetPosition = targetForFlight,
                                TimeSinceFlightStart = 0,
                            }
                        );
                        buffer.AddComponent(airshipEntity,
                            new SetAirShipAudioEventTask()
                            {
                                parameter = 0.55f,
                            }
                        );
                    }

                    // Unloading is dropped so the flight query, which leaves out AirshipUnloading,
                    // can pick the ship up.
                    if (__Components_AirshipUnloading_FromEntity.HasComponent(airshipEntity))
                    {                        
                        buffer.RemoveComponent<AirshipUnloading>(airshipEntity);
                    }

                    if (animationType.Value != 5f)
                    {
                        animationTime.Value = time;
                        animationType.Value = 5f;
                        animationLoop.Value = 1;
                    }
                }
            }
            
            /// <summary>
            /// Chunk walk as in the other jobs. The rotation array comes from the read-only
            /// accessor, which matches the in parameter.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var airshipEntityNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __airshipEntityTypeHandle);
                var animationTimeNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyTime>(chunk, __animationTimeTypeHandle);
                var animationTypeNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyType>(chunk, __animationTypeTypeHandle);
                var animationLoopNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.MmAnimationPropertyLoop>(chunk, __animationLoopTypeHandle);
                var airshipNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.Airship>(chunk, __airshipTypeHandle);
                var translationNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
                var rotationNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayReadOnlyIntPtr<Unity.Transforms.Rotation>(chunk, __rotationTypeHandle);
                var batchInChunk = chunk.Count;
                for(var i = 0; i < batchInChunk; i++) 
                {
                    var airshipEntity = Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(airshipEntityNativeArray, i);
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;

                    OriginalLambdaBody(
                        airshipEntity,
                        entityInQueryIndex, 
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyTime>(animationTimeNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyType>(animationTypeNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.MmAnimationPropertyLoop>(animationLoopNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.Airship>(airshipNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(translationNativeArray, i),
                        in Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Rotation>(rotationNativeArray, i)
                        
                    );
                }
            }
        }
        /// <summary>
        /// Runs every frame on airships with AirshipFall. When the countdown expires it spawns an
        /// explosion and a meteorite spell effect where the ship is, then destroys the ship.
        /// </summary>
        [NoAlias]
        [BurstCompile(FloatMode = FloatMode.Default, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = false)]
        internal struct Airship_fall_Job : IJobEntityBatchWithIndex
        {
            public Unity.Entities.EntityCommandBuffer buffer;
            public Unity.Entities.EntityCommandBuffer destroyBuffer;
            public float deltaTime;
            /// <summary>
            /// Prefab entity instantiated for the explosion visual and sound.
            /// </summary>
            public Unity.Entities.Entity explosion;
            public float fallTime;
            
            [ReadOnly]
            public Unity.Entities.EntityTypeHandle __airshipEntityTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.AirshipFall> __airshipFallTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Components.Airship> __airshipTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> __translationTypeHandle;
            public Unity.Entities.ComponentTypeHandle<Unity.Transforms.Rotation> __rotationTypeHandle;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void OriginalLambdaBody(
                Unity.Entities.Entity airshipEntity, 
                int entityInQueryIndex, 
                [NoAlias] ref Components.AirshipFall airshipFall,
                [NoAlias] ref Components.Airship airship,
                [NoAlias] ref Unity.Transforms.Translation translation,
                [NoAlias] ref Unity.Transforms.Rotation rotation)
            {            
                // Countdown in seconds. Example: fallTime 2 at a delta of 0.5 expires on the
                // fourth frame.
                airshipFall.timeToFall -= deltaTime;
                if (airshipFall.timeToFall <= 0)
                {
                    var explodePos = translation.Value;
                    // The explosion is placed at height 1 above the ship's ground position, while
                    // the spell effect targets the ship's own translation.
                    explodePos.y = 1f;
                    var explosionEntity = buffer.Instantiate(explosion);
                    buffer.SetComponent(explosionEntity, new Translation(){Value = explodePos});
                    // A fresh entity that carries only SpellEffect, with chainExplode set, aimed
                    // at the crash point.
                    var meteorite = buffer.CreateEntity();
                    buffer.AddComponent(meteorite, new SpellEffect()
                    {
                        SpellType = Utility.EnumsStorage.SpellType.Meteorite,
                        targetPosition = translation.Value,
                        chainExplode = true,
                    });
                    buffer.AddComponent(explosionEntity, new OneShotEventTask()
                    {
                        type = Audio.MapOneShotEventType.MeteoriteStone,
                    });
                    // Destruction goes through destroyBuffer, separate from the buffer that
                    // creates the explosion and the effect.
                    destroyBuffer.DestroyEntity(airshipEntity);
                }
            }
            
            /// <summary>
            /// Chunk walk passing the fall state and transforms by ref for each entity.
            /// </summary>
            public void Execute(ArchetypeChunk chunk, int batchIndex, int indexOfFirstEntityInQuery)
            {
                var airshipEntityNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkEntityArrayIntPtr(chunk, __airshipEntityTypeHandle);
                var airshipFallNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.AirshipFall>(chunk, __airshipFallTypeHandle);
                var airshipNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Components.Airship>(chunk, __airshipTypeHandle);
                var translationNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Translation>(chunk, __translationTypeHandle);
                var rotationNativeArray = Unity.Entities.InternalCompilerInterface.UnsafeGetChunkNativeArrayIntPtr<Unity.Transforms.Rotation>(chunk, __rotationTypeHandle);
                var batchInChunk = chunk.Count;
                for(var i = 0; i < batchInChunk; i++) 
                {
                    var airshipEntity = Unity.Entities.InternalCompilerInterface.UnsafeGetCopyOfNativeArrayPtrElement<Unity.Entities.Entity>(airshipEntityNativeArray, i);
                    var entityInQueryIndex = indexOfFirstEntityInQuery + i;

                    OriginalLambdaBody(
                        airshipEntity,
                        entityInQueryIndex, 
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.AirshipFall>(airshipFallNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Components.Airship>(airshipNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Translation>(translationNativeArray, i),
                        ref Unity.Entities.InternalCompilerInterface.UnsafeGetRefToNativeArrayPtrElement<Unity.Transforms.Rotation>(rotationNativeArray, i)
                        
                    );
                }
            }
        }
        
        /// <summary>
        /// Builds the queries each job runs over and caches the component type handles they need.
        /// The None filters keep the phases apart: deal start leaves out flying and unloading
        /// ships, flight leaves out unloading ones, and market destroy leaves out falling and
        /// fleeing ones.
        /// </summary>
        protected override void OnCreateForCompiler()
        {
            base.OnCreateForCompiler();
            Airship_deal_start_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadWrite<Components.MmAnimationPropertyTime>(), ComponentType.ReadWrite<Components.MmAnimationPropertyType>(), ComponentType.ReadWrite<Components.MmAnimationPropertyLoop>(), ComponentType.ReadWrite<Components.Airship>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<Components.AirshipFlight>(), ComponentType.ReadOnly<Components.AirshipUnloading>()},
                Options = EntityQueryOptions.Default,
            });
            Airship_flight_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadWrite<Components.AirshipFlight>(), ComponentType.ReadWrite<Components.MmAnimationPropertyTime>(), ComponentType.ReadWrite<Components.MmAnimationPropertyType>(), ComponentType.ReadWrite<Components.MmAnimationPropertyLoop>(), ComponentType.ReadWrite<Unity.Transforms.Translation>(), ComponentType.ReadWrite<Unity.Transforms.Rotation>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<Components.AirshipUnloading>()},
                Options = EntityQueryOptions.Default,
            });
            Airship_market_destroy_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Unity.Transforms.Rotation>(), ComponentType.ReadWrite<Components.MmAnimationPropertyTime>(), ComponentType.ReadWrite<Components.MmAnimationPropertyType>(), ComponentType.ReadWrite<Components.MmAnimationPropertyLoop>(), ComponentType.ReadWrite<Components.Airship>(), ComponentType.ReadWrite<Unity.Transforms.Translation>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{ComponentType.ReadOnly<Components.AirshipFall>(), ComponentType.ReadOnly<Components.AirshipFlee>()},
                Options = EntityQueryOptions.Default,
            });
            Airship_fall_Query = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadWrite<Components.AirshipFall>(), ComponentType.ReadWrite<Components.Airship>(), ComponentType.ReadWrite<Unity.Transforms.Translation>(), ComponentType.ReadWrite<Unity.Transforms.Rotation>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            // Singleton-style queries that MarketSystem uses to find the one market, the one
            // airship and the settings entity.
            _anyMarketQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Components.Market>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            _anyAirshipQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Components.Airship>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            _marketSettingQuery = GetEntityQuery(new EntityQueryDesc()
            {
                All = new ComponentType[]{ComponentType.ReadOnly<Components.SingletonComponents.MarketSettingSingleton>()},
                Any = new ComponentType[]{},
                None = new ComponentType[]{},
                Options = EntityQueryOptions.Default,
            });
            __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle = GetComponentTypeHandle<Components.MmAnimationPropertyTime>(false);
            __Components_MmAnimationPropertyType_RW_ComponentTypeHandle = GetComponentTypeHandle<Components.MmAnimationPropertyType>(false);
            __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle = GetComponentTypeHandle<Components.MmAnimationPropertyLoop>(false);
            __Components_Airship_RW_ComponentTypeHandle = GetComponentTypeHandle<Components.Airship>(false);
            __Components_AirshipFlight_RW_ComponentTypeHandle = GetComponentTypeHandle<Components.AirshipFlight>(false);
            __Unity_Transforms_Translation_RW_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Translation>(false);
            __Unity_Transforms_Rotation_RW_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Rotation>(false);
            // Rotation has two handles: read-write for the flight and fall jobs, read-only for the
            // market-destroy job.
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle = GetComponentTypeHandle<Unity.Transforms.Rotation>(true);
            __Components_AirshipFall_RW_ComponentTypeHandle = GetComponentTypeHandle<Components.AirshipFall>(false);
        }

        EntityQuery Airship_deal_start_Query;
        EntityQuery Airship_flight_Query;
        EntityQuery Airship_market_destroy_Query;
        EntityQuery Airship_fall_Query;
        EntityQuery _anyMarketQuery;
        EntityQuery _anyAirshipQuery;
        EntityQuery _marketSettingQuery;
        ComponentTypeHandle<Components.MmAnimationPropertyTime> __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle;
        ComponentTypeHandle<Components.MmAnimationPropertyType> __Components_MmAnimationPropertyType_RW_ComponentTypeHandle;
        ComponentTypeHandle<Components.MmAnimationPropertyLoop> __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle;
        ComponentTypeHandle<Components.Airship> __Components_Airship_RW_ComponentTypeHandle;
        ComponentTypeHandle<Components.AirshipFlight> __Components_AirshipFlight_RW_ComponentTypeHandle;
        ComponentTypeHandle<Unity.Transforms.Translation> __Unity_Transforms_Translation_RW_ComponentTypeHandle;
        ComponentTypeHandle<Unity.Transforms.Rotation> __Unity_Transforms_Rotation_RW_ComponentTypeHandle;
        ComponentTypeHandle<Unity.Transforms.Rotation> __Unity_Transforms_Rotation_RO_ComponentTypeHandle;
        ComponentTypeHandle<Components.AirshipFall> __Components_AirshipFall_RW_ComponentTypeHandle;

        public MarketSystem()
        {
        }

        /// <summary>
        /// Refreshes the cached handles so they match this frame's component versions, packs the
        /// arguments into the job, and schedules it single-threaded after the current Dependency.
        /// The Translation and Rotation lookups are created read-only.
        /// </summary>
        private void Airship_deal_start_Execute(Systems.GameStateSystems.GameStateArchetypesStorage gameStateArchetypesStorage, Unity.Entities.EntityCommandBuffer changeBuffer, Unity.Collections.NativeReference<Utility.ResourcesChangeTracker> resourceContainer, Components.Structs.MarketDeal dealData, UnityEngine.Vector3 targetForFlight, Components.Structs.PriceBaseData price, Unity.Entities.Entity marketEntity, float time, float airShipFlightTime, float unloadingAnimTime)
        {
            __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyType_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle.Update(this);
            __Components_Airship_RW_ComponentTypeHandle.Update(this);
            var jobProperties = new Airship_deal_start_Job{gameStateArchetypesStorage = gameStateArchetypesStorage, changeBuffer = changeBuffer, resourceContainer = resourceContainer, dealData = dealData, targetForFlight = targetForFlight, price = price, marketEntity = marketEntity, time = time, airShipFlightTime = airShipFlightTime, unloadingAnimTime = unloadingAnimTime, __airshipEntityTypeHandle = GetEntityTypeHandle(), __animationTimeTypeHandle = __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle, __animationTypeTypeHandle = __Components_MmAnimationPropertyType_RW_ComponentTypeHandle, __animationLoopTypeHandle = __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle, __airshipTypeHandle = __Components_Airship_RW_ComponentTypeHandle, __Unity_Transforms_Translation_FromEntity = GetComponentDataFromEntity<Translation>(true), __Unity_Transforms_Rotation_FromEntity = GetComponentDataFromEntity<Rotation>(true)};
            Dependency = jobProperties.Schedule(Airship_deal_start_Query, Dependency);
        }

        /// <summary>
        /// Same pattern for the flight job. AirshipFlee and AirshipResourcesDeal are passed as
        /// read-only lookups because the job only tests for them or reads them.
        /// </summary>
        private void Airship_flight_Execute(float hesitationRadianFactor, float hesitationSpeed, float time, Systems.GameStateSystems.GameStateArchetypesStorage gameStateArchetypesStorage, Unity.Entities.EntityCommandBuffer buffer, Unity.Entities.EntityCommandBuffer destroyBuffer, float deltaTime, float airshipUnloadingTime, float airShipFlightTime, float unloadingAnimTime, float arcRadius)
        {
            __Components_AirshipFlight_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyType_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RW_ComponentTypeHandle.Update(this);
            var jobProperties = new Airship_flight_Job{hesitationRadianFactor = hesitationRadianFactor, hesitationSpeed = hesitationSpeed, time = time, gameStateArchetypesStorage = gameStateArchetypesStorage, buffer = buffer, destroyBuffer = destroyBuffer, deltaTime = deltaTime, airshipUnloadingTime = airshipUnloadingTime, airShipFlightTime = airShipFlightTime, unloadingAnimTime = unloadingAnimTime, arcRadius = arcRadius, __airshipEntityTypeHandle = GetEntityTypeHandle(), __flightDataTypeHandle = __Components_AirshipFlight_RW_ComponentTypeHandle, __animationTimeTypeHandle = __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle, __animationTypeTypeHandle = __Components_MmAnimationPropertyType_RW_ComponentTypeHandle, __animationLoopTypeHandle = __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle, __translationTypeHandle = __Unity_Transforms_Translation_RW_ComponentTypeHandle, __rotationTypeHandle = __Unity_Transforms_Rotation_RW_ComponentTypeHandle, __Components_AirshipFlee_FromEntity = GetComponentDataFromEntity<Components.AirshipFlee>(true), __Components_AirshipResourcesDeal_FromEntity = GetComponentDataFromEntity<Components.AirshipResourcesDeal>(true)};
            Dependency = jobProperties.Schedule(Airship_flight_Query, Dependency);
        }

        /// <summary>
        /// The marketsForDestroy array must stay alive until this job finishes. The caller chains
        /// its disposal on the returned Dependency.
        /// </summary>
        private void Airship_market_destroy_Execute(Unity.Entities.EntityCommandBuffer buffer, float time, float fallTime, UnityEngine.Vector3 targetForFlight, Unity.Collections.NativeArray<Unity.Entities.Entity> marketsForDestroy)
        {
            __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyType_RW_ComponentTypeHandle.Update(this);
            __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle.Update(this);
            __Components_Airship_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RO_ComponentTypeHandle.Update(this);
            var jobProperties = new Airship_market_destroy_Job{buffer = buffer, time = time, fallTime = fallTime, targetForFlight = targetForFlight, marketsForDestroy = marketsForDestroy, __airshipEntityTypeHandle = GetEntityTypeHandle(), __animationTimeTypeHandle = __Components_MmAnimationPropertyTime_RW_ComponentTypeHandle, __animationTypeTypeHandle = __Components_MmAnimationPropertyType_RW_ComponentTypeHandle, __animationLoopTypeHandle = __Components_MmAnimationPropertyLoop_RW_ComponentTypeHandle, __airshipTypeHandle = __Components_Airship_RW_ComponentTypeHandle, __translationTypeHandle = __Unity_Transforms_Translation_RW_ComponentTypeHandle, __rotationTypeHandle = __Unity_Transforms_Rotation_RO_ComponentTypeHandle, __Components_RawComponents_BuildingDestroyRequest_FromEntity = GetComponentDataFromEntity<Components.RawComponents.BuildingDestroyRequest>(true), __Components_AirshipFlight_FromEntity = GetComponentDataFromEntity<Components.AirshipFlight>(true), __Components_AirshipUnloading_FromEntity = GetComponentDataFromEntity<Components.AirshipUnloading>(true)};
            Dependency = jobProperties.Schedule(Airship_market_destroy_Query, Dependency);
        }

        /// <summary>
        /// Schedules the fall countdown. fallTime is copied into the job along with the other
        /// settings.
        /// </summary>
        private void Airship_fall_Execute(Unity.Entities.EntityCommandBuffer buffer, Unity.Entities.EntityCommandBuffer destroyBuffer, float deltaTime, Unity.Entities.Entity explosion, float fallTime)
        {
            __Components_AirshipFall_RW_ComponentTypeHandle.Update(this);
            __Components_Airship_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Translation_RW_ComponentTypeHandle.Update(this);
            __Unity_Transforms_Rotation_RW_ComponentTypeHandle.Update(this);
            var jobProperties = new Airship_fall_Job{buffer = buffer, destroyBuffer = destroyBuffer, deltaTime = deltaTime, explosion = explosion, fallTime = fallTime, __airshipEntityTypeHandle = GetEntityTypeHandle(), __airshipFallTypeHandle = __Components_AirshipFall_RW_ComponentTypeHandle, __airshipTypeHandle = __Components_Airship_RW_ComponentTypeHandle, __translationTypeHandle = __Unity_Transforms_Translation_RW_ComponentTypeHandle, __rotationTypeHandle = __Unity_Transforms_Rotation_RW_ComponentTypeHandle};
            Dependency = jobProperties.Schedule(Airship_fall_Query, Dependency);
        }
    }
}
