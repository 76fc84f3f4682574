/*
 * Carries research affector parameters for food consumption in a shared immutable blob and exposes
 * them through IResearchAffectProvider.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

namespace Components
{
    public struct FoodConsumingAffector : IComponentData, Utility.InterfacesStorage.IResearchAffectProvider<Structs.AffectorParametersFloat>
    {
        public BlobAssetReference<Structs.AffectorParametersFloat> AffectorParameters;

        /// <summary>
        /// Reads through the blob reference, so it needs a created blob such as the one Convert
        /// builds; a default component has none.
        /// </summary>
        public Structs.AffectorParametersFloat GetData()
        {
            return AffectorParameters.Value;
        }
    }
    [DisallowMultipleComponent]
    public class FoodConsumingAffectorProxy: MonoBehaviour, IConvertGameObjectToEntity
    {
        public Structs.AffectorParametersFloat affectorParameters;
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new FoodConsumingAffector
            {
                AffectorParameters = Utility.BlobConstructor.ConstructSharedImmutableData(affectorParameters)
            });
        }
    }
}
