/*
 * Stores, on the converted entity, the entity that the referenced modifierView GameObject converts
 * to. It is kept in a HouseModifierView component.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    [Serializable]
    [DisallowMultipleComponent]
    public class HouseModifierViewProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GameObject modifierView;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // GetPrimaryEntity maps a GameObject to its converted entity, so modifierView must be
            // part of the same conversion.
            dstManager.AddComponentData(entity, new HouseModifierView
            {
                ModifierView = conversionSystem.GetPrimaryEntity(modifierView)
            });
        }
    }
}
