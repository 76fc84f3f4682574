/*
 * Converts a building prefab into an entity. It bakes base data into a blob, picks a default
 * orientation, marks child mesh renderers for color filling, and collects child animators and
 * particles into buffers. The size class and the inspector restrictions are written before the
 * blob is built, so the blob holds the final values. Animators and particles come either from a
 * search of all children, inactive ones included, or from the hand-filled arrays. A
 * BuildingProcessVisualState set to false is added only when at least one animator or particle
 * entry was written.
 */
using System;
using Attributes;
using Components.RawComponents;
using Components.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using static Utility.UtilityMethods;

namespace Components
{
    /// <summary>
    /// Holds a single flag; BuildingProxy adds it, disabled, only to buildings that got animator or
    /// particle entries.
    /// </summary>
    public struct BuildingProcessVisualState : IComponentData
    {
        public bool enabled;

        public BuildingProcessVisualState(bool enabled)
        {
            this.enabled = enabled;
        }
    }

    [DisallowMultipleComponent]
    public class BuildingProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public BuildingBaseData baseData;

        /// <summary>
        /// When true, the innerAnimators array is ignored and children are searched instead; the
        /// particle flag works the same way for innerParticles.
        /// </summary>
        public bool fillAnimatorsAutomatically = true;
        public AnimatorMeshRendererProxy[] innerAnimators;
        public bool fillParticlesAutomatically = true;
        public ParticlesProxy[] innerParticles;

        [BetterEnum(typeof(LookOrientation), false, new[]
        {
            nameof(LookOrientation.Left),
            nameof(LookOrientation.Top),
            nameof(LookOrientation.Right),
            nameof(LookOrientation.Bottom)
        }, false, true)]
        public LookOrientation restrictedSide;

        [BetterEnum(typeof(GlobalMapCellFlags), false, new[]
        {
            nameof(GlobalMapCellFlags.Resource),
            nameof(GlobalMapCellFlags.Water),
            nameof(GlobalMapCellFlags.Cliff),
        }, false, false)]
        public GlobalMapCellFlags restrictedFlag;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            var baseDataCopy = baseData;

            int maxSize = math.max(baseDataCopy.length, baseDataCopy.width);
            // The larger side picks the class: 2 or less is Small, 3 to 4 is Medium, and above 4
            // is Large. For example, length 3 and width 5 gives 5, which is Large.
            baseDataCopy.size = maxSize <= 2 ? BuildingSize.Small :
                maxSize <= 4 ? BuildingSize.Medium : BuildingSize.Large;

            baseDataCopy.restrictedSide = restrictedSide;
            baseDataCopy.restrictedFlag = restrictedFlag;

            dstManager.AddComponentData(entity, new BuildingBase
            {
                value = BlobConstructor.ConstructSharedImmutableData(baseDataCopy)
            });

            var hasOrientationEnemy = GetComponent<OrientationEnemyProxy>() != null;
            var hasEnemy = GetComponent<EnemyProxy>() != null;
            
            // Orientation depends on the enemy proxies: with neither, it is Bottom; with
            // EnemyProxy alone, it is Top; with OrientationEnemyProxy present, no Orientation is
            // added here.
            if (!hasOrientationEnemy && !hasEnemy)
            {
                dstManager.AddComponentData(entity, new Orientation
                {
                    value = OrientationType.Bottom
                });
            }
            else if (!hasOrientationEnemy)
            {
                dstManager.AddComponentData(entity, new Orientation
                {
                    value = OrientationType.Top
                });
            }
            
            // Only active renderers are found, since includeInactive is left false, and the
            // building's own renderer counts too.
            foreach (var meshRenderer in transform.GetComponentsInChildren<MeshRenderer>())
            {
                var childEntity = conversionSystem.GetPrimaryEntity(meshRenderer.gameObject);
                dstManager.AddComponentData(childEntity, new ColorFiller());
            }
            
            bool found = false;
            if (fillAnimatorsAutomatically)
            {
                // Passing true includes inactive children, and the building's own GameObject as
                // well.
                var potentialAnimators = GetComponentsInChildren<AnimatorMeshRendererProxy>(true);
                if (potentialAnimators.Length >= 1)
                {
                    found = true;
                    var inner = dstManager.AddBuffer<InnerAnimator>(entity);
                    for (int i = 0; i < potentialAnimators.Length; i++)
                    {
                        inner.Add(new InnerAnimator
                        {
                            animatedEntity = conversionSystem.GetPrimaryEntity(potentialAnimators[i])
                        });
                    }
                }
            }
            else if (innerAnimators.Length >= 1)
            {
                DynamicBuffer<InnerAnimator> dynamicBuffer = default;
                for (int i = 0; i < innerAnimators.Length; i++)
                {
                    // Null slots in the hand-filled array are skipped. The buffer is added at the
                    // first non-null entry, so an all-null array adds no buffer and leaves found
                    // false.
                    if (innerAnimators[i] == null) continue;
                    
                    // HasComponent also reports dynamic buffers, so the buffer is created once and
                    // the same handle is reused for later entries.
                    if (!dstManager.HasComponent<InnerAnimator>(entity)) dynamicBuffer = dstManager.AddBuffer<InnerAnimator>(entity);
                    found = true;
                    dynamicBuffer.Add(new InnerAnimator()
                    {
                        animatedEntity = conversionSystem.GetPrimaryEntity(innerAnimators[i])
                    });
                }
            }

            // Particles follow the same two routes as animators and share the found flag, so
            // either kind alone is enough to add the visual state.
            if (fillParticlesAutomatically)
            {
                var potentialParticles = GetComponentsInChildren<ParticlesProxy>(true);
                if (potentialParticles.Length >= 1)
                {
                    found = true;
                    var inner = dstManager.AddBuffer<InnerParticle>(entity);
                    for (int i = 0; i < potentialParticles.Length; i++)
                    {
                        inner.Add(new InnerParticle
                        {
                            particleEntity = conversionSystem.GetPrimaryEntity(potentialParticles[i])
                        });
                    }
                }
            }
            else if (innerParticles.Length >= 1)
            {
                DynamicBuffer<InnerParticle> dynamicBuffer = default;
                for (int i = 0; i < innerParticles.Length; i++)
                {
                    if (innerParticles[i] == null) continue;
                    
                    if (!dstManager.HasComponent<InnerParticle>(entity)) dynamicBuffer = dstManager.AddBuffer<InnerParticle>(entity);
                    found = true;
                    dynamicBuffer.Add(new InnerParticle()
                    {
                        particleEntity = conversionSystem.GetPrimaryEntity(innerParticles[i])
                    });
                }
            }

            if (!found)
                return;
            
            dstManager.AddComponentData(entity, new BuildingProcessVisualState
            {
                enabled = false
            });
        }
        
    }
}
