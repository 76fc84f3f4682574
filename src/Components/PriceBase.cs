/*
 * Keeps authored price data in a read-only blob and can return a reduced "free" view of it.
 * PriceProxy bakes the inspector-set PriceBaseData into that blob at conversion.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Components;
using Components.Structs;
using Systems;
using UnityEngine;
using Utility;
using Attributes;

namespace Components
{
    [Serializable]
    public struct PriceBase : IComponentData
    {
        private BlobAssetReference<PriceBaseData> value;

        public PriceBase(BlobAssetReference<PriceBaseData> value)
        {
            this.value = value;
        }

        /// <summary>
        /// With free false this returns the blob data as stored. With free true it builds a new
        /// value that keeps only the work amounts (raised to at least 0), the two multipliers
        /// (raised to at least 1), and the people, allowance and spreader prices, leaving every
        /// other field, such as the resource prices, at its default. For example, workAmountPrice
        /// -2 and totalWorkAmountMultiplier 0 become 0 and 1.
        /// </summary>
        public PriceBaseData Value(bool free = false)
        {
            if (free)
            {
                return new PriceBaseData
                {
                    workAmountPrice = math.max(0, value.Value.workAmountPrice),
                    workAmountPriceRepair = math.max(0, value.Value.workAmountPriceRepair),
                    totalWorkAmountMultiplier = math.max(1, value.Value.totalWorkAmountMultiplier),
                    totalRepairWorkAmountMultiplier = math.max(1, value.Value.totalRepairWorkAmountMultiplier),
                    peoplePrice =  value.Value.peoplePrice,
                    allowancePrice = value.Value.allowancePrice,
                    spreaderPrice =  value.Value.spreaderPrice
                };
            }
            return value.Value;
        }
    }
    
    [DisallowMultipleComponent]
    public class PriceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public PriceBaseData baseData;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            var data = baseData;
            
            dstManager.AddComponentData(entity, new PriceBase(BlobConstructor.ConstructSharedImmutableData(data)));
        }
    }
}
