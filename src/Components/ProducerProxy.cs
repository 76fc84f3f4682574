/*
 * Converts a producer GameObject into an entity. The source multiplier is clamped to at least 1,
 * the base data is stored as a shared blob in ProducerBase, and buildings in SelfProducer mode get
 * the SelfProducer tag. OnValidate keeps the inspector data consistent. It clears allowPause
 * unless the mode is SelfProducer. It refuses the required-resource mechanism for wood producers.
 * It limits Bones and Souls as required types to self producers and resets any other unlisted type
 * to Food. It raises the required amount to at least 1.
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
    public class ProducerProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public ProducerBaseData baseData;
        public ProducerMode mode;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // Clamped before the blob is built, because the blob cannot be edited afterwards; for
            // example, 0.5 becomes 1.
            if (baseData.resourceSourceMultiplier < 1f)
                baseData.resourceSourceMultiplier = 1f;

            dstManager.AddComponentData(entity, new ProducerBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
            
            // WithWorkers mode adds nothing extra here; only SelfProducer adds a tag.
            if (mode == ProducerMode.SelfProducer)
                dstManager.AddComponent<SelfProducer>(entity);
        }
        
        public enum ProducerMode
        {
            WithWorkers,
            SelfProducer
        }

        private void OnValidate()
        {
            // Runs before the early return, so allowPause is reset even when no other resource is
            // required.
            if (mode != ProducerMode.SelfProducer)
                baseData.allowPause = false;
            
            if (!baseData.requireAnotherResourceForProduce)
                return;
            
            // Only Wood is rejected here. It clears the flag and returns, so the required-type and
            // amount checks below are skipped.
            switch (baseData.type)
            {
                case EnumsStorage.ResourceType.Wood:
                    Debug.LogError("This mechanism not allowed for lumber mills, only mines, farms and fisher!");
                    baseData.requireAnotherResourceForProduce = false;
                    return;
            }

            switch (baseData.requiredType)
            {
                case EnumsStorage.ResourceType.Food:
                case EnumsStorage.ResourceType.Wood:
                case EnumsStorage.ResourceType.Stone:
                case EnumsStorage.ResourceType.Iron:
                case EnumsStorage.ResourceType.Money:
                    break;
                case EnumsStorage.ResourceType.Bones:
                case EnumsStorage.ResourceType.Souls:
                    // Bones and Souls stay valid only in SelfProducer mode; in the other mode they
                    // fall back to Food.
                    if (mode != ProducerMode.SelfProducer)
                    {
                        Debug.LogError($"Type {baseData.requiredType} only allowed for self producer mode! Automatically reset to first one - Food");
                        baseData.requiredType = EnumsStorage.ResourceType.Food;
                    }
                    break;
                default:
                    Debug.LogError($"Type {baseData.requiredType} not allowed for this mechanism! Only Food, Wood, Stone, Iron, Money, Souls allowed! Automatically reset to first one - Food");
                    baseData.requiredType = EnumsStorage.ResourceType.Food;
                    break;
            }
            
            // Zero or negative amounts become 1.
            if (baseData.requiredAmount <= 0)
                baseData.requiredAmount = 1;
        }
    }
}
