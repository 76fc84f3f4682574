/*
 * Converts to a WorkRadius component whose current value starts at initialRadius and whose maximum
 * is maxRadius, defaulting to 1 and 10 unless changed in the inspector.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class WorkRadiusProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int initialRadius = 1;
        public int maxRadius = 10;
    
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new WorkRadius()
            {
                Value = initialRadius,
                MaxValue = maxRadius
            });
        }
    }
}
