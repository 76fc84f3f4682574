/*
 * Converts a resource source GameObject into three parts. ResourceSourceBase holds the data blob
 * and starts its maximum at the initial amount. ResourceSource holds the current amount and the
 * view entity. A Food, Stone or Iron source tag marks the kind of source. When a replacement
 * visual is set, its entity becomes the view, and it gets a LinkedEntityGroup listing itself and
 * its direct children, so instantiating or destroying the view affects them all.
 */
using Attributes;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class ResourceSourceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GameObject visualsForReplace;
        public ResourceSourceBaseData baseData;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new ResourceSourceBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData),
                maxTotalAmount = baseData.initialAmount,
                increased = false
            });

            // Stays Entity.Null when no visual is assigned.
            var viewEntity = Entity.Null;

            if (visualsForReplace != null)
            {
                viewEntity = conversionSystem.GetPrimaryEntity(visualsForReplace);

                // A visual with no children gets no LinkedEntityGroup buffer.
                if (visualsForReplace.transform.childCount > 0)
                {
                    var buffer = dstManager.AddBuffer<LinkedEntityGroup>(viewEntity);

                    // The view entity itself is the first element, followed by each child in
                    // transform order.
                    var meshLink = new LinkedEntityGroup {Value = viewEntity};
                    buffer.Add(meshLink);


                    // Only direct children are listed; grandchildren are not added to the group.
                    foreach (Transform child in visualsForReplace.transform)
                    {
                        meshLink.Value = conversionSystem.GetPrimaryEntity(child.gameObject);
                        buffer.Add(meshLink);
                    }
                }
            }

            dstManager.AddComponentData(entity, new ResourceSource
            {
                currentAmount = baseData.initialAmount,
                resourceView = viewEntity
            });

            // Source types other than Food, Stone and Iron get no tag.
            switch (baseData.resourceType)
            {
                case EnumsStorage.ResourceSourceType.Food:
                    dstManager.AddComponent<FoodSource>(entity);
                    break;
                case EnumsStorage.ResourceSourceType.Stone:
                    dstManager.AddComponent<StoneSource>(entity);
                    break;
                case EnumsStorage.ResourceSourceType.Iron:
                    dstManager.AddComponent<IronSource>(entity);
                    break;
            }
        }
    }
}
