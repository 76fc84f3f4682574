/*
 * Every converted iron mine gets default-valued IronMine and raw ConstructionTime components.
 * Setting isForInfiniteSource additionally adds an InfiniteIronMine component to the same entity.
 */
using System;
using Unity.Entities;
using Components;
using UnityEngine;
using Attributes;

namespace Components
{
    public class IronMineProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool isForInfiniteSource;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            if (isForInfiniteSource)
                dstManager.AddComponent<InfiniteIronMine>(entity);
            
            dstManager.AddComponent<IronMine>(entity);
            dstManager.AddComponent<Components.RawComponents.ConstructionTime>(entity);
        }
    }
}
