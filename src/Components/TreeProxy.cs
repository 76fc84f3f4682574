/*
 * Defines Tree as a gatherable resource component and converts tree objects into entities that
 * carry Tree and GatheringAnimationData. Tree reports both its current and maximum amount as one
 * and ignores increases and decreases.
 */
using System;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;
using Utility.InterfacesStorage;
using Object = UnityEngine.Object;

namespace Components
{
    [Serializable]
    public struct Tree : IComponentData, IGatherableResource
    {
        /// <summary>
        /// Both amounts are fixed at 1 and the change methods do nothing, so gathering cannot lower
        /// a tree's count through this interface.
        /// </summary>
        public int MaxAmount()
            => 1;

        public int CurrentAmount()
            => 1;

        public void IncreaseAmount(int value)
        {
            return;
        }

        public void DecreaseAmount(int value)
        {
            return;
        }
    }

    [DisallowMultipleComponent]
    public class TreeProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Tree>(entity);
            dstManager.AddComponent<GatheringAnimationData>(entity);
        }
    }
}
