/*
 * Adds a SelectableState at its default of 0, equal to Deselected, plus a SelectableScale built
 * from the inspector's 2D scale.
 */
using Attributes;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [DisallowMultipleComponent]
    public class SelectableStateProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public float2 scale;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<SelectableState>(entity);
            dstManager.AddComponentData(entity, new SelectableScale(scale));
        }
    }
}
