/*
 * A request to change one target's health by Value. Two factories build it and differ only in
 * whether a source position is recorded.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    [Serializable]
    public struct HealthChangeRequest : IComponentData
    {
        public Entity Target;
        /// <summary>
        /// Integer position of the damage source; ApplyWithoutSource writes (-999, -999) here as
        /// its no-source value.
        /// </summary>
        public int2 DamageSourcePosition;
        public float Value;
        public HealthRequestFlags AdditionalData;

        public static HealthChangeRequest ApplyFromSource(float damage, Entity target, 
            HealthRequestFlags additionalData, int2 damageSourcePosition)
        {
            return new HealthChangeRequest
            {
                Value = damage,
                Target = target,
                DamageSourcePosition = damageSourcePosition,
                AdditionalData = additionalData
            };
        }

        /// <summary>
        /// When additionalData is omitted it takes the default flag value, and the position gets
        /// the -999 sentinel.
        /// </summary>
        public static HealthChangeRequest ApplyWithoutSource(float damage, Entity target, 
            HealthRequestFlags additionalData = default)
        {
            return new HealthChangeRequest
            {
                Value = damage,
                Target = target,
                DamageSourcePosition = new int2(-999),
                AdditionalData = additionalData
            };
        }
    }
}
