/*
 * Tags a converted fisher house entity with FisherHouse and adds a ConstructionTime component with
 * default values.
 */
using Attributes;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility.InterfacesStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class FisherHouseProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<FisherHouse>(entity);
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
        }
    }
}
