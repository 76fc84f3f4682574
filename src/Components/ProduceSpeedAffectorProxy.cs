/*
 * At conversion, copies the inspector's affector parameters into a shared immutable blob. It then
 * attaches that blob to the converted entity as a ProduceSpeedAffector component, so runtime
 * systems read the parameters but never change them.
 */
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class ProduceSpeedAffectorProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public AffectorParametersFloat affectorParameters;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new ProduceSpeedAffector
            {
                AffectorParameters = BlobConstructor.ConstructSharedImmutableData(affectorParameters)
            });
        }
    }
}
