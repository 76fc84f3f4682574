/*
 * Converts an animal prefab into an entity that carries its base data as a shared blob and a
 * starting AnimalTarget with a randomized idle cooldown.
 */
using Components.Structs;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using Utility;
using Random = UnityEngine.Random;

namespace Components
{
    /// <summary>
    /// Used for Animals
    /// </summary>
    [DisallowMultipleComponent]
    public class AnimalProxy : MonoBehaviour, IConvertGameObjectToEntity
    {        
        public AnimalBaseData baseData;
        
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new AnimalBase()
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseData)
            });
            // The float overload of Random.Range returns a value from 3 to 15 inclusive, so each
            // converted animal gets its own cooldown. nextPosition starts at the origin.
            dstManager.AddComponentData(entity, new AnimalTarget() { idleTimeCooldown = Random.Range(3f, 15f), nextPosition = float2.zero});
        }
    }
}
