/*
 * Defines HealthBase, which pairs a shared blob of base health settings with a per-entity
 * max-health multiplier, and the proxy that converts health authoring data. Convert adds
 * Regeneration when regeneration is positive and starts current health at the maximum. When the
 * material enables a death keyword, it also writes the material's death length vector into the
 * blob data. The multiplier can be set only through two overloads whose first parameter is a
 * system or job type.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using Utility.InterfacesStorage;

namespace Components
{
    [Serializable]
    public struct HealthBase : IComponentData, IResearchAffectProvider<Structs.HealthBaseData>
    {
        public BlobAssetReference<Structs.HealthBaseData> value;
        /// <summary>
        /// Zero by default, which HasHealthMultiplier reads as no multiplier.
        /// </summary>
        private float _maxHealthMultiplier;
        
        public Structs.HealthBaseData GetData()
        {
            return value.Value;
        }

        public bool HasHealthMultiplier => _maxHealthMultiplier > 0.0f;
        public float GetMaxHealthMultiplier()
        {
            // Any value at or below 0 reads as 1. For example, 1.5 returns 1.5, while 0 or -2
            // returns 1.
            return HasHealthMultiplier ? _maxHealthMultiplier : 1.0f;
        }

        public void SetMaxHealthMultiplier(Systems.WavesSpawnSystem.ProcessWavesSpawnJob safety, float maxHealthMultiplier)
        {
            _maxHealthMultiplier = maxHealthMultiplier;
        }

        public void SetMaxHealthMultiplier(Systems.GameWorldLoaderSystem safety, float maxHealthMultiplier)
        {
            _maxHealthMultiplier = maxHealthMultiplier;
        }
    }
    
    [DisallowMultipleComponent]
    public class HealthProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public Structs.HealthBaseData baseData;
        /// <summary>
        /// Cached shader property id for the material's death length vector.
        /// </summary>
        private static readonly int LengthDeath = Shader.PropertyToID("_LengthDeath");

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            if(baseData.regenerationValue > 0.0f)
                dstManager.AddComponent<Regeneration>(entity);

            dstManager.AddComponentData(entity, new Health
            {
                currentHealth = baseData.maxHealth
            });

            // A local copy, so the death length can be set without changing the inspector data.
            Structs.HealthBaseData dataToAssign = baseData;
            
            var renderer = GetComponent<MeshRenderer>();
            // Reset so the blob holds zero unless the checks below find a death length.
            dataToAssign.deathAnimationLength = 0;
            
            if (renderer != null && renderer.sharedMaterial != null && (renderer.sharedMaterial.IsKeywordEnabled("ENABLED_DEATH1") ||
                                                                        renderer.sharedMaterial.IsKeywordEnabled("ENABLED_DEATH2") ||
                                                                        renderer.sharedMaterial.IsKeywordEnabled("ENABLED_DEATH3") ||
                                                                        renderer.sharedMaterial.IsKeywordEnabled("ENABLED_DEATH4")))
            {
                // The vector is used only if at least one of its four components is positive. For
                // example, (0, 0, 1.2, 0) is taken, while (0, 0, 0, 0) leaves the length at zero.
                if (math.any((float4)renderer.sharedMaterial.GetVector(LengthDeath) > 0))
                {
                    float4 vector = (float4)renderer.sharedMaterial.GetVector(LengthDeath);
                    dataToAssign.deathAnimationLength = vector;
                }
            }
            
            dstManager.AddComponentData(entity, new HealthBase
            {
                value = Utility.BlobConstructor.ConstructSharedImmutableData(dataToAssign)
            });
        }
    }
}
