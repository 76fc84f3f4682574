/*
 * Moves each target entity toward its current waypoint on the XZ plane at its speed and turns it
 * to face the direction of travel. When it gets close to the waypoint, it picks a random next one.
 * The heading it stores is what TestShootSystem reads as targetHeading.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;

public partial class TestTargetSystem : SystemBase
{
    protected override void OnUpdate()
    {
        var deltaTime = Time.DeltaTime;
        // Seeded from the frame count, so each frame draws a different sequence.
        var rnd = Unity.Mathematics.Random.CreateFromIndex((uint)(UnityEngine.Time.frameCount + 1));

        Entities
            .ForEach((Entity e, ref TestTargetData testTargetData, ref Translation translation, ref Rotation rotation, in DynamicBuffer<TestWaypoints> waypoints) =>
            {
                var pos = waypoints[testTargetData.targetIndex].position;
                // Counts as reached within about 0.316 units (squared distance 0.1); the new
                // random index can equal the old one.
                if (math.distancesq(pos.xz, translation.Value.xz) <= 0.1f)
                {
                    testTargetData.targetIndex = rnd.NextInt(
                        0,
                        waypoints.Length);
                    pos = waypoints[testTargetData.targetIndex].position;
                }
                float2 dirXZ = pos.xz - translation.Value.xz;
                float dirXZLen = math.length(dirXZ);
                float2 dirXZHeading = math.normalizesafe(dirXZ);
                testTargetData.targetHeading = dirXZHeading;
                dirXZHeading *= testTargetData.targetSpeed * deltaTime;
                // The step is capped at the remaining distance: with 0.2 left and a step of 0.5,
                // the target moves exactly 0.2 and does not overshoot.
                if (dirXZLen < math.length(dirXZHeading))
                {
                    dirXZHeading = dirXZ;
                }
                translation.Value += dirXZHeading.ToF3();
                rotation.Value = quaternion.LookRotationSafe(
                math.normalize(dirXZ).ToF3(),
                new float3(0, 1, 0));

            }).Run();
    }
}
