/*
 * Clamps two authored navigation values and then passes the data to
 * Navigation.InitializeComponents, which adds the agent components to the converted entity.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Components;
using Components.Structs;
using UnityEngine;
using Attributes;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class NavigationAgentProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public NavigationAgentBaseData baseData;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // Keeps speedRotationSlowdown within [0, 1] and acceleration at 0.1 or more. For
            // example, a slowdown of 1.4 becomes 1 and an acceleration of 0 becomes 0.1.
            baseData.speedRotationSlowdown = math.clamp(baseData.speedRotationSlowdown, 0f, 1f);
            baseData.acceleration = math.max(0.1f, baseData.acceleration);
            
            Navigation.InitializeComponents(dstManager, entity, baseData, this);
        }
    }
}
