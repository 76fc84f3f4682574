/*
 * Defines the per-citizen enemy ECS component and its authoring proxy. A targetPosition of -999 on
 * both axes marks "no target": Instantiate and ResetFearTarget set it, and HasTarget tests for it.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [System.Serializable]
    public struct EnemyCitizen : IComponentData
    {
        public Entity fearTarget;
        public float2 targetPosition;
        public float fearCurrentCooldown;
        public float targetSwitchCooldown;
        public int spawnGroup;
        public bool inFear;

        public bool HasFearTarget => fearTarget != Entity.Null;
        /// <summary>
        /// Tests only x against the -999 marker. After ResetFearTarget, x is -999 and this is
        /// false; any position with x above -999 counts as a target.
        /// </summary>
        public bool HasTarget => targetPosition.x > -999.0f;

        public void ResetFearTarget()
        {
            fearTarget = Entity.Null;
            // The scalar converts to a float2 with both axes set to -999.
            targetPosition = -999.0f;
        }

        public static EnemyCitizen Instantiate(int spawnGroup)
        {
            return new EnemyCitizen
            {
                fearTarget = Entity.Null,
                targetSwitchCooldown = default,
                targetPosition = -999.0f,
                fearCurrentCooldown = default,
                spawnGroup = spawnGroup,
                inFear = false
            };
        }
    }
    
    public class EnemyCitizenProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // Citizens converted from authoring objects always get spawn group 0.
            dstManager.AddComponentData(entity, EnemyCitizen.Instantiate(0));
        }
    }
}
