/*
 * Turns projectile settings on a GameObject into a ProjectileDataBase blob component, with the
 * squared affect radius computed first. A RevealInFogCollector is also added when the projectile
 * reveals the shooter in fog of war. OnValidate keeps each peek range ordered with its minimum at
 * or below its maximum.
 */
using System;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [Serializable]
    [DisallowMultipleComponent]
    public class ProjectileTypeProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public ProjectileData baseData;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // Checked before anything is added, so a reveal-enabled projectile without a prefab id
            // above zero throws and gets no components.
            if (baseData.revealShooterFogOfWar && baseData.revealPrefab <= 0)
                throw new NullReferenceException($"Missing reveal prefab on '{gameObject.name}' with revealShooterFogOfWar enabled!");
            
            // Computed before the blob is built, because the blob is immutable afterwards; for
            // example, a radius of 3 stores 9.
            baseData.affectRadiusSquared = baseData.affectRadius * baseData.affectRadius;

            dstManager.AddComponentData(entity, new ProjectileDataBase
            {
                Value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });

            // The collector starts with revealEndTimeHalf at 0.
            if (baseData.revealShooterFogOfWar)
                dstManager.AddComponentData(entity, new RevealInFogCollector{revealEndTimeHalf = 0});
        }

        private void OnValidate()
        {
            // Only the onGround and onGroundWithObstacle minimums are clamped at zero; the onTower
            // minimum may stay negative.
            if (baseData.onGround.peek.x < 0f)
                baseData.onGround.peek.x = 0;
            
            // Prevent Min > Max
            if (baseData.onGround.peek.x > baseData.onGround.peek.y)
                baseData.onGround.peek.y = baseData.onGround.peek.x;
            
            // Prevent Min > Max
            if (baseData.onTower.peek.x > baseData.onTower.peek.y)
                baseData.onTower.peek.y = baseData.onTower.peek.x;

            if (baseData.onGroundWithObstacle.peek.x < 0f)
                baseData.onGroundWithObstacle.peek.x = 0;
            
            // Prevent Min > Max
            if (baseData.onGroundWithObstacle.peek.x > baseData.onGroundWithObstacle.peek.y)
                baseData.onGroundWithObstacle.peek.y = baseData.onGroundWithObstacle.peek.x;
        }
    }
}
