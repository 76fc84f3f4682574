/*
 * Tags a gravedigger house with GravediggerHouse and a default ConstructionTime; the attribute
 * keeps a WorkRadiusProxy on the same object.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [RequireComponent(typeof(WorkRadiusProxy))]
    [DisallowMultipleComponent]
    public class GravediggerHouseProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<GravediggerHouse>(entity);
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
        }
    }
}
