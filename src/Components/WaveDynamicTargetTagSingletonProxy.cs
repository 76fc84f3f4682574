/*
 * Converts the authoring GameObject into an entity by adding a WaveDynamicTargetTagSingleton
 * component with its default value.
 */
using Unity.Entities;
using UnityEngine;
using Components.SingletonComponents;

namespace Components
{
    public class WaveDynamicTargetTagSingletonProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<WaveDynamicTargetTagSingleton>(entity);
        }
    }
}
