/*
 * Declares test projectile, shooter, target and waypoint components in the global namespace, with
 * no behaviour of their own.
 */
using Unity.Entities;
using Unity.Mathematics;

public struct TestProjectile : IComponentData
{
    public float gravity;
    public float3 targetPos;
    public float3 projectileVelocity;
}

public struct TestShooter : IComponentData
{
    public float projectileSpeed;
    public Entity projectilePrefab;
    public Entity shootPoint;
    public float shootRate;
    public float lastShoot;
}

public struct TestTargetData : IComponentData
{
    public float2 targetHeading;
    public float targetSpeed;
    public int targetIndex;
}

/// <summary>
/// Twenty float3 waypoints fit inline, which takes 20 × 12 bytes = 240 bytes of chunk space per
/// entity.
/// </summary>
[InternalBufferCapacity(20)]
public struct TestWaypoints : IBufferElementData
{
    public float3 position;
}
