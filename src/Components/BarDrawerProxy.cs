/*
 * Links an entity to up to two bar objects, one for health and one for progress, during
 * conversion. For each reference that is set, it stores the bar's entity on the owner. It then
 * initializes the bar entity itself with show state 0, a starting fill and its size.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;
using Components.RawComponents;

namespace Components
{
    [DisallowMultipleComponent]
    public class BarDrawerProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public BarReferenceConfig healthBarReference;

        public BarReferenceConfig progressBarReference;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // A missing reference skips that bar entirely, so the owner gets no reference
            // component for it.
            if (healthBarReference.reference != null)
            {
                Entity healthBarRef = conversionSystem.GetPrimaryEntity(healthBarReference.reference);

                dstManager.AddComponentData(entity, new HealthBarReference { Bar = healthBarRef });
                dstManager.AddComponentData(healthBarRef, new BarShowState { Value = 0 });
                // Health bars start full at 1, while the progress bar below starts empty at 0.
                dstManager.AddComponentData(healthBarRef, new BarFillPercent { Value = 1 });
                // Width, height and scale are packed into x, y and z of one float4, and w is left
                // 0.
                dstManager.AddComponentData(healthBarRef, new BarSize { Value = new Unity.Mathematics.float4(healthBarReference.width, healthBarReference.height, healthBarReference.scale, 0) });
            }

            if (progressBarReference.reference != null)
            {
                Entity progressBarRef = conversionSystem.GetPrimaryEntity(progressBarReference.reference);

                dstManager.AddComponentData(entity, new ProgressBarReference { Bar = progressBarRef });
                dstManager.AddComponentData(progressBarRef, new BarShowState { Value = 0 });
                dstManager.AddComponentData(progressBarRef, new BarFillPercent { Value = 0 });
                dstManager.AddComponentData(progressBarRef, new BarSize { Value = new Unity.Mathematics.float4(progressBarReference.width, progressBarReference.height, progressBarReference.scale, 0) });
            }
        }
    }
}
