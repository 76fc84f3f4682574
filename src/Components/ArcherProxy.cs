/*
 * Marks a converted entity as an archer by adding the Archer tag component, with no data taken
 * from the GameObject.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class ArcherProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Archer>(entity);
        }
    }
}
