/*
 * Each frame, moves every entity that has a TestProjectile under simple ballistic motion and faces
 * it along its velocity. It destroys the projectile once it leaves an 80-unit box or comes within
 * 0.1 of its target.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;

public class TestProjectileSystem : SystemBase
{
    protected override void OnUpdate()
    {
        float deltaTime = base.Time.DeltaTime;

        // WithStructuralChanges together with Run keeps the loop on the main thread, which lets
        // DestroyEntity be called inside it.
        Entities.WithStructuralChanges().ForEach((Entity e, ref TestProjectile testProjectile, ref Translation translation, ref Rotation rotation) =>
        {
            translation.Value += testProjectile.projectileVelocity * deltaTime;
            rotation.Value = quaternion.LookRotationSafe(testProjectile.projectileVelocity, new float3(0, 1, 0));

            // Gravity is applied after the move, so each frame's step uses the previous frame's
            // velocity.
            testProjectile.projectileVelocity.y += testProjectile.gravity * deltaTime;

            Debug.DrawLine(translation.Value.xz.ToF3(), testProjectile.targetPos, UnityEngine.Color.magenta);

            // The test passes when any single coordinate exceeds 80 in magnitude, not the overall
            // distance.
            if (math.any(math.abs(translation.Value) > 80f) || math.distance(translation.Value, testProjectile.targetPos) < 0.1f)
            {
                EntityManager.DestroyEntity(e);
            }
        }).Run();
    }
}
