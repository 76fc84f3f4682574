/*
 * Registers the converted entity as a possible sound emitter with the inspector priority, and also
 * tags it for periodic sounds when that option is set.
 */
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class AudioSourceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// Defaults to -1 unless changed in the inspector; the value is copied unchanged into
        /// PotentialAudioSource.
        /// </summary>
        public int priority = -1;
        public bool hasPeriodicSounds = false;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new PotentialAudioSource
            {
                priority = priority
            });

            if (hasPeriodicSounds)
                dstManager.AddComponentData(entity, new PotentialPeriodicAudioSource());
        }
    }
}
