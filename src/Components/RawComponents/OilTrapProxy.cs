/*
 * Converts an authored oil trap GameObject into entities. The visual object's entity gets an
 * OilTrapVisual component, and the trap entity gets OilTrapBase, which points at shared immutable
 * data built from the authored settings.
 */
using System;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components.RawComponents
{
    [DisallowMultipleComponent]
    public class OilTrapProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public OilTrapBaseData data;
        public GameObject oilTrapVisual;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            Entity visualEntity = conversionSystem.GetPrimaryEntity(oilTrapVisual);
            dstManager.AddComponent<OilTrapVisual>(visualEntity);
            // This is set before BlobConstructor is called, so the built data includes the
            // visual's world Y position as tubesHeight.
            data.tubesHeight = oilTrapVisual.transform.position.y;

            dstManager.AddComponentData(entity, new OilTrapBase()
            {
                value = BlobConstructor.ConstructSharedImmutableData(data)
            });
        }
    }
}
