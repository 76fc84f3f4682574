/*
 * Defines a limit component and the proxy that copies the inspector limit onto the entity at
 * conversion.
 */
using System;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    [Serializable]
    public struct CursedSpreaderLimiter : IComponentData
    {
        /// <summary>
        /// Because the field is readonly, the limit is fixed once constructed and can only change
        /// by writing a whole new component.
        /// </summary>
        public readonly int Limit;

        public CursedSpreaderLimiter(int limit)
        {
            Limit = limit;
        }
    }

    [Serializable]
    public class CursedSpreaderLimiterProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int limit;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new CursedSpreaderLimiter(limit));
        }
    }
}
