using System;
using Attributes;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    /// <summary>
    /// Disease source. diseaseIndexInSettings is an index into the disease settings and is not
    /// checked here.
    /// </summary>
    [DisallowMultipleComponent]
    public class BrothelProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int diseaseIndexInSettings;
        public float spreadRadius;
        /// <summary>
        /// spreadChance is a probability, limited to the 0 to 1 range in the inspector.
        /// </summary>
        [Range(0, 1)]
        public float spreadChance;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new Brothel
            {
                diseaseIndexInSettings = diseaseIndexInSettings,
                spreadRadius = spreadRadius,
                spreadChance = spreadChance
            });
            // The brothel is a disease host from the start: the disease of its index in the mission's disease settings.
            dstManager.AddComponentData(entity, new Components.RawComponents.Disease { Index = diseaseIndexInSettings });
        }
    }
}
