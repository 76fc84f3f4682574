/*
 * Stores the spell type chosen in the inspector on the converted entity as a SpellTarget
 * component.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.Internal;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class SpellTargetProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnumsStorage.SpellType spellType;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new SpellTarget { spellType = spellType });
        }
    }
}
