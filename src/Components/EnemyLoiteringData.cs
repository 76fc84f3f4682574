/*
 * Holds enemy loitering state and converts an authoring object into an Enemy component that
 * carries shared immutable base settings. EnemyLoiteringData is added as well, but only when
 * loitering is configured. A loitering cooldown of -999 or below is the "null" marker that IsNull
 * reads and Null produces.
 */
using Attributes;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [System.Serializable]
    public struct EnemyLoiteringData : IComponentData
    {
        public float2 loiteringAnchor;
        public float loiteringCooldown;

        public EnemyLoiteringData(float2 loiteringAnchor, float loiteringCooldown)
        {
            this.loiteringAnchor   = loiteringAnchor;
            this.loiteringCooldown = loiteringCooldown;
        }
        
        /// <summary>
        /// True for Null, whose anchor stays at the default zero, and for any cooldown at or below
        /// -999.
        /// </summary>
        public bool IsNull => loiteringCooldown <= -999.0f;
        
        public static EnemyLoiteringData Null => new EnemyLoiteringData
        {
            loiteringCooldown = -999.0f
        };
    }
    [DisallowMultipleComponent]
    public class EnemyProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// x and y are the lower and upper bounds for the random initial loitering cooldown.
        /// </summary>
        public float2 loiteringDelayTime;
        public float loiteringRadius;
        public float beginPatrolDelay;
        public float patrolMinDelay;
        public float patrolMaxDelay;

        [UnityEngine.Internal.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity,
                new Enemy()
                {
                    value = Utility.BlobConstructor.ConstructSharedImmutableData(new Structs.EnemyBaseData()
                    {
                        loiteringDelayTimeRange = loiteringDelayTime,
                        loiteringRadius = loiteringRadius,
                        beginPatrolDelay = beginPatrolDelay,
                        patrolMinDelay = patrolMinDelay,
                        patrolMaxDelay = patrolMaxDelay
                    })
                });

            // Loitering is enabled when either bound is positive and the radius is positive. For
            // example, delay (0, 3) with radius 2 adds the component, while radius 0 adds none
            // whatever the delays.
            if (math.any(loiteringDelayTime > 0.0f) && loiteringRadius > 0.0f)
            {
                dstManager.AddComponentData(entity, new EnemyLoiteringData
                {
                    loiteringAnchor   = float2.zero,
                    loiteringCooldown = UnityEngine.Random.Range(loiteringDelayTime.x,loiteringDelayTime.y)
                });
            }
        }
    }
}
