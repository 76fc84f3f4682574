/*
 * Tags the converted entity as an UndeadCitizen. An UndeadLoitering blob with the time range and
 * radius is added only when loitering is configured.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;

namespace Components
{
    public class UndeadCitizenProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Range(0f, 10f)]
        public float loiteringMinTimeRange;
        [Range(0f, 10f)]
        public float loiteringMaxTimeRange;
        
        [Min(0f)]
        public float loiteringRadius;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<UndeadCitizen>(entity);

            var loiteringTimeRange = new float2(loiteringMinTimeRange, loiteringMaxTimeRange);
            // Loitering is skipped if both times are zero or less, or if the radius is; for
            // example, times (0, 3) with radius 2 still get loitering, while times (0, 0) do not.
            if(math.all(loiteringTimeRange <= 0f) || loiteringRadius <= 0f)
                return;

            dstManager.AddComponentData(entity, new UndeadLoitering
            {
                value = new UndeadLoiteringData
                {
                    loiteringTimeRange = loiteringTimeRange,
                    loiteringRadius = loiteringRadius
                }.ConstructSharedImmutableData()
            });
        }
    }
}
