/*
 * Animates ground cursor entities, each owning a circle entity and an arrows entity. Every
 * simulation update a parallel job advances a per-cursor frame counter, scales the circle and
 * shifts the arrows' texture offset by interpolating between start and end values held in a shared
 * blob. A cursor and its parts are destroyed when either part reference is null or both animations
 * have run their frame counts. All changes go through command buffers, so they apply after the
 * job.
 */
namespace Systems {
    using Components.SingletonComponents;
    using Unity.Entities;
    using Components;
    using Unity.Transforms;
    using Unity.Mathematics;
    using Attributes;

    public class GroundCursorSystem : SystemBaseSimulation {
        [ExcludeFromDocs]
        protected override void OnCreate() {
            base.OnCreate();
            // The system updates only while a GameRunningSingleton exists and at least one
            // GroundCursorData entity exists.
            RequireSingletonForUpdate<GameRunningSingleton>();

            RequireForUpdate(GetEntityQuery(ComponentType.ReadWrite<GroundCursorData>()));
        }

        [ExcludeFromDocs]
        protected override void OnUpdateSimulation() {

            // Parallel writers need a sort key; entityInQueryIndex is passed with each command.
            var ecb = ChangeCommandBuffer.AsParallelWriter();
            var destroyBuffer = DestroyCommandBuffer.AsParallelWriter();

            Dependency = Entities
                .WithAll<GroundCursorData>()
                .ForEach((Entity e, int entityInQueryIndex, ref GroundCursorData groundCursorData) => {
                    // If either part is missing, the cursor is torn down, destroying only the
                    // references that are not null.
                    if (groundCursorData.circleCursor == Entity.Null || groundCursorData.arrowsCursor == Entity.Null) {
                        if(groundCursorData.circleCursor != Entity.Null) {
                            destroyBuffer.DestroyEntity(entityInQueryIndex, groundCursorData.circleCursor);
                        }

                        if (groundCursorData.arrowsCursor != Entity.Null) {
                            destroyBuffer.DestroyEntity(entityInQueryIndex, groundCursorData.arrowsCursor);
                        }
                        

                        destroyBuffer.DestroyEntity(entityInQueryIndex, e);

                        return;
                    }

                    var cursorBaseData = groundCursorData.Blob.Value;

                    // Both checks use >=, so the last step lands exactly on the end value. With
                    // circleFrameCount 10, frame 10 gives perc 1.0 and frame 11 stops the circle.
                    var processCircle = cursorBaseData.circleFrameCount >= groundCursorData.framesCount;
                    var processArrows = cursorBaseData.arrowsFrameCount >= groundCursorData.framesCount;

                    if(!processCircle && !processArrows) {
                        destroyBuffer.DestroyEntity(entityInQueryIndex, groundCursorData.circleCursor);
                        destroyBuffer.DestroyEntity(entityInQueryIndex, groundCursorData.arrowsCursor);

                        destroyBuffer.DestroyEntity(entityInQueryIndex, e);

                        return;
                    }

                    if(processCircle) {
                        var startScale = cursorBaseData.circleStartScale;
                        var endScale = cursorBaseData.circleEndScale;
                        // The float cast avoids integer division. With framesCount 5 and
                        // circleFrameCount 10, perc is 0.5, halfway between start and end scale.
                        var perc = groundCursorData.framesCount / (float)cursorBaseData.circleFrameCount;

                        var circleScale = math.lerp(startScale, endScale, perc);

                        ecb.SetComponent(entityInQueryIndex, groundCursorData.circleCursor, new Scale { Value = circleScale });
                    }

                    if(processArrows) {
                        var startOffset = cursorBaseData.arrowsStartOffset;
                        var endOffset = cursorBaseData.arrowsEndOffset;
                        var perc = groundCursorData.framesCount / (float)cursorBaseData.arrowsFrameCount;

                        var arrowsOffset = math.lerp(startOffset, endOffset, perc);

                        ecb.SetComponent(entityInQueryIndex, groundCursorData.arrowsCursor, new Components.GroundArrowCursorTexAnimationData { Value = arrowsOffset });
                    }

                    // The counter increments after both animations, so the first update uses perc
                    // 0, the start values.
                    groundCursorData.framesCount++;
                })
                .ScheduleParallel(Dependency);
        }
    }
}
