/*
 * Tags the converted entity with the Fountain component and nothing else.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility.InterfacesStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class FountainProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Fountain>(entity);
        }
    }
}
