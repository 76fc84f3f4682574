/*
 * Converts a boid into an entity, grouping it by a shared group id and storing its base settings,
 * including two derived speed values, in a blob asset.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class BoidProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public BoidBaseData baseData;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Boid>(entity);

            dstManager.AddSharedComponentData(entity, new BoidGroup {groupId = baseData.groupId});

            // These are filled in before the blob is built so the blob holds them; for example,
            // maxSpeed 6 gives 2 and its square 4.
            baseData.maxSpeedThirdPart = baseData.maxSpeed / 3;
            baseData.maxSpeedThirdPartSq = baseData.maxSpeedThirdPart * baseData.maxSpeedThirdPart;

            dstManager.AddComponentData(entity, new BoidBase {Value = BlobConstructor.ConstructSharedImmutableData(baseData)});
        }

    }
}
