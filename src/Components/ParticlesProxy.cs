/*
 * Tags every converted particle object with Particles. For smoke it also records the particle
 * system's X velocity-over-lifetime settings as they are at conversion, in a Smoke component.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Components;
using Components.Structs;
using Components.SingletonComponents;
using UnityEngine;
using Utility;
using Attributes;

namespace Components
{
    /// <summary>
    /// As a class component Smoke is managed, so it can hold an AnimationCurve, but it cannot be
    /// read from Burst-compiled jobs.
    /// </summary>
    [Serializable]
    public class Smoke : IComponentData
    {
        public float initialMultiplier;
        public AnimationCurve initialCurve;
    }

    [RequireComponent(typeof(ParticleSystem))]
    [DisallowMultipleComponent]
    public class ParticlesProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool isSmoke;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<Particles>(entity);
            if (isSmoke)
            {
                var particleSystem = GetComponent<ParticleSystem>();
                
                // Only the x axis of velocityOverLifetime is recorded; y and z are not stored.
                var velocityModule = particleSystem.velocityOverLifetime;
                var x = velocityModule.x;
                
                dstManager.AddComponentData(entity, new Smoke
                {
                    initialMultiplier = x.curveMultiplier,
                    initialCurve = x.curve,
                });
            }
        }
    }
}
