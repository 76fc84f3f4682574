/*
 * Tags the converted entity with UnitTrainerFlag and adds nothing else; the proxy has no settings
 * to copy.
 */
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class UnitTrainerFlagProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<UnitTrainerFlag>(entity);
        }
    }
}
