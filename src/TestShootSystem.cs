/*
 * Fires projectiles from each shooter entity at the single entity that carries TestTargetData.
 * Each frame it reads the target's position, heading and speed, plus aim settings from
 * ProactiveStatic. It then counts down every shooter's timer. When a timer reaches zero, it resets
 * to shootRate, a launch velocity and gravity are solved, and a new projectile entity is spawned
 * carrying them.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;

public partial class TestShootSystem : SystemBase
{
    protected override void OnUpdate()
    {
        float deltaTime = Time.DeltaTime;

        // GetSingletonEntity expects exactly one entity with TestTargetData.
        Entity playerEntity = GetSingletonEntity<TestTargetData>();
        var targetPos = GetComponent<Translation>(playerEntity).Value;
        var targetHeading = GetComponent<TestTargetData>(playerEntity).targetHeading;
        var targetSpeed = GetComponent<TestTargetData>(playerEntity).targetSpeed;
        // Until ProactiveStatic is ready, PeekY, PeekSpreadRange and Pos all fall back to zero.
        var peekY = ProactiveStatic.Ready ? ProactiveStatic.PeekY : 0;
        var peekSpreadRange = ProactiveStatic.Ready ? ProactiveStatic.PeekSpreadRange : 0;
        var pos = ProactiveStatic.Ready ? ProactiveStatic.Pos : 0;

        Entities
            .WithStructuralChanges()
            .ForEach((Entity e, ref TestShooter testShooter, in Translation translation) =>
        {
            testShooter.lastShoot -= deltaTime;
            if (testShooter.lastShoot <= 0)
            {
                testShooter.lastShoot = testShooter.shootRate;

                // Every shooter spawns from the shared ProactiveStatic position, not its own
                // Translation.
                var startPos = pos;
                // UnityEngine.Random works here because the lambda runs on the main thread.
                var peek = UnityEngine.Random.Range(peekSpreadRange.x, peekSpreadRange.y);

                // The random offset is added to PeekY and the sum is clamped to 0..100, so 90 plus
                // 15 gives 100.
                Utility.UtilityMethods.CalculateShootVectorAndGravity(
                    out float3 projectileVelocity,
                    out float gravity,
                    out float2 heading_c,
                    startPos,
                    targetPos,
                    targetHeading,
                    testShooter.projectileSpeed,
                    targetSpeed,
                    math.clamp(peekY + peek, 0, 100));
                var shooter = EntityManager.Instantiate(testShooter.projectilePrefab);
                EntityManager.SetComponentData(shooter, new Translation { Value = startPos });
                EntityManager.AddComponentData(shooter, new TestProjectile
                {
                    projectileVelocity = projectileVelocity,
                    gravity = gravity,
                    targetPos = heading_c.ToF3(targetPos.y)
                });
            }
        })
            .Run();
    }
}
