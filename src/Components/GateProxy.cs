/*
 * Converts a gate into a default ConstructionTime, a GateBase blob built from the inspector base
 * data, a GateState that starts opened, and references to the entities of its wing obstacle and
 * wing mesh.
 */
using Attributes;
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Utility.InterfacesStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class GateProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GateBaseData baseData;

        public GameObject gateWingObstacle;
        public GameObject gateWingMesh;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
            dstManager.AddComponentData(entity, new GateBase
            {
                baseData = Utility.BlobConstructor.ConstructSharedImmutableData(baseData)
            });

            dstManager.AddComponentData(entity, new GateState
            {
                opened = true
            });

            dstManager.AddComponentData(entity, new GateLeafReference
            {
                gateWingNavEntity  = conversionSystem.GetPrimaryEntity(gateWingObstacle),
                gateWingMeshEntity = conversionSystem.GetPrimaryEntity(gateWingMesh)
            });
        }
    }
}
