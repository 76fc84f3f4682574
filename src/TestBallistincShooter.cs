/*
 * Converts an authoring object into an entity that holds a TestShooter. The shooter stores the
 * projectile prefab and the shoot point as entities, along with speed and rate, and the prefab is
 * declared so conversion also produces an entity for it.
 */
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

public class TestBallistincShooter : MonoBehaviour, IConvertGameObjectToEntity, IDeclareReferencedPrefabs
{
    public float shootRate;
    public float projectileSpeed;
    public GameObject projectilePrefab;
    public GameObject shootPoint;
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        // lastShoot is seeded with the same value as shootRate.
        dstManager.AddComponentData(entity, new TestShooter
        {
            projectilePrefab = conversionSystem.GetPrimaryEntity(projectilePrefab),
            shootPoint = conversionSystem.GetPrimaryEntity(shootPoint),
            projectileSpeed = this.projectileSpeed,
            shootRate = this.shootRate,
            lastShoot = this.shootRate
        });
    }
    public void DeclareReferencedPrefabs(List<GameObject> referencedPrefabs)
    {
        // Declaring the prefab gets it converted, so GetPrimaryEntity in Convert can resolve it to
        // an entity.
        referencedPrefabs.Add(projectilePrefab);
    }
}
