/*
 * Converts a selectable object into a Selectable component. The component holds a base data blob
 * and the primary entities of the selection visual and the weak selection visual. A missing visual
 * only logs an error, and the component is still added.
 */
using Attributes;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Serialization;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class SelectableProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// FormerlySerializedAs lets data serialized under the name Selectable load into this
        /// field.
        /// </summary>
        [FormerlySerializedAs("Selectable")] 
        public GameObject selectable;
        
        [FormerlySerializedAs("Weak selectable")] 
        public GameObject weakSelectable;
        
        [FormerlySerializedAs("SelectableBase")] 
        public SelectableBase selectableBase;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // These checks log errors but do not stop conversion.
            if (!selectable)
                Debug.LogError($"Missing selectable game object: {gameObject.name}");
            
            if (!weakSelectable)
                Debug.LogError($"Missing weak selectable game object: {gameObject.name}");

            dstManager.AddComponentData(entity, new Selectable
            {
                selectableBase = BlobConstructor.ConstructSharedImmutableData(selectableBase),
                selectionEntity = conversionSystem.GetPrimaryEntity(selectable),
                weakSelectable = conversionSystem.GetPrimaryEntity(weakSelectable)
            });
        }
    }
}
