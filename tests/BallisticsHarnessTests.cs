using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The ballistics harness (a development tool): its systems, created by the start, idle in the start's world; its
    // own authoring converted into that world (a target walking between two waypoints, a shooter with its projectile
    // prefab) makes the shooter fire projectiles that fly to the point where the target will be and are destroyed there.
    public class BallisticsHarnessTests : GameTest
    {
        static GameObject At(string name, float x, float z)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, z);
            return go;
        }

        [Fact]
        public void TheShootersProjectilesFlyToTheTargetAndAreDestroyedThere()
        {
            Assert.NotNull(System<TestShootSystem>());
            RunFrames(3);
            Assert.DoesNotContain("Exception", Logged);

            var target = At("Target", 10f, 10f).AddComponent<TestTarget>();
            target.targetSpeed = 1f;
            target.waypoints = new[] { At("Waypoint", 10f, 10f), At("Waypoint", 14f, 10f) };
            target.gameObject.AddComponent<ConvertToEntity>();
            var shooter = At("Shooter", 0f, 0f).AddComponent<TestBallistincShooter>();
            shooter.shootRate = 0.5f;
            shooter.projectileSpeed = 4f;
            shooter.projectilePrefab = new GameObject("Projectile");
            shooter.shootPoint = shooter.gameObject;
            shooter.gameObject.AddComponent<ConvertToEntity>();

            // Each projectile's place and aim in the frame before it is gone.
            var projectiles = EntityManager.CreateEntityQuery(typeof(TestProjectile), typeof(Translation));
            var flying = new Dictionary<Entity, (float3 at, float3 aim)>();
            int fired = 0, landed = 0;
            for (int i = 0; i < 480; i++)
            {
                RunFrames();
                var now = new HashSet<Entity>(projectiles.ToEntityArray(Allocator.Temp));
                foreach (var gone in new List<Entity>(flying.Keys))
                    if (!now.Contains(gone))
                    {
                        Assert.InRange(math.distance(flying[gone].at, flying[gone].aim), 0f, 0.5f);
                        landed++;
                        flying.Remove(gone);
                    }
                foreach (var projectile in now)
                {
                    fired += flying.ContainsKey(projectile) ? 0 : 1;
                    flying[projectile] = (EntityManager.GetComponentData<Translation>(projectile).Value,
                        EntityManager.GetComponentData<TestProjectile>(projectile).targetPos);
                }
            }

            Assert.True(fired >= 5, fired.ToString());
            Assert.True(landed >= 3, landed.ToString());
            Assert.DoesNotContain("Exception", Logged);
        }
    }
}
