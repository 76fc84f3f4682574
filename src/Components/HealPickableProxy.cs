/*
 * Tags a pickable resource as HealPickable; the attribute keeps a PickableResourceProxy on the
 * same object.
 */
using System;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [RequireComponent(typeof(PickableResourceProxy))]
    public class HealPickableProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<HealPickable>(entity);
        }
    }
}
