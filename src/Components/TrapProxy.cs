/*
 * Converts a trap object into an entity that holds the data blob for its trap kind plus a TrapTag.
 * The type field decides which of the two serialized data sets becomes shared immutable data, and
 * the other one is ignored.
 */
using System;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class TrapProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public TrapType type;

        public MineTrapData mineTrapData;
        public SpikeTrapData spikeTrapData;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {

            switch (type)
            {
                case TrapType.Mine:
                    dstManager.AddComponentData(entity, new MineTrapBase
                    {
                        value = mineTrapData.ConstructSharedImmutableData()
                    });
                    break;
                case TrapType.Spike:
                    dstManager.AddComponentData(entity, new SpikeTrapBase
                    {
                        value = spikeTrapData.ConstructSharedImmutableData()
                    });
                    break;
                default:
                    // Any TrapType other than Mine or Spike aborts conversion here, so TrapTag is
                    // only added after a valid trap component.
                    throw new ArgumentOutOfRangeException();
            }

            dstManager.AddComponent<TrapTag>(entity);

        }
    }
}
