/*
 * Turns a berry bush GameObject into an entity that holds a food stock and a fill value for its
 * shader. BerryBush tracks the stock through the gatherable-resource interface. BushFillData
 * carries the fill fraction that the Hybrid Renderer sends to the bush material. Conversion starts
 * the bush full: current and max food both equal the inspector amount, and fill x is 1.
 */
using System;
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using Utility;
using InterfacesStorage = Utility.InterfacesStorage;


namespace Components
{
    [Serializable]
    public struct BerryBush: IComponentData, InterfacesStorage.IGatherableResource
    {
        public int maxFoodAmount;
        public int currentFoodAmount;

        public int MaxAmount()
        {
            return maxFoodAmount;
        }

        public int CurrentAmount()
        {
            return currentFoodAmount;
        }

        public void IncreaseAmount(int value)
        {
            currentFoodAmount += value;
        }

        /// <summary>
        /// Neither change is clamped here; for example, current 3 followed by DecreaseAmount(5)
        /// leaves -2, and IncreaseAmount can push the stock past maxFoodAmount.
        /// </summary>
        public void DecreaseAmount(int value)
        {
            currentFoodAmount -= value;
        }
    }

    [MaterialProperty("_Bush_Fill_Data", MaterialPropertyFormat.Float4)]
    [Serializable]
    public struct BushFillData : IComponentData, InterfacesStorage.IFillable
    {
        public float4 Value;

        public void SetFillPercent(float fillPercent)
        {
            // Only x changes; y, z and w keep whatever they held, which is 0 after conversion.
            Value.x = fillPercent;
        }
    }
    
    [DisallowMultipleComponent]
    public class BerryBushProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int foodAmount;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<GatheringAnimationData>(entity);
            dstManager.AddComponent<FoodReserve>(entity);
            dstManager.AddComponentData(entity, new BushFillData
            {
                Value = new float4(1, 0, 0, 0)
            });
            dstManager.AddComponentData(entity, new BerryBush
            {
                currentFoodAmount = foodAmount,
                maxFoodAmount = foodAmount
            });
        }
    }
    
}
