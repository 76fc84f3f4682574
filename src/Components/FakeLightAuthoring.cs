/*
 * Adds a FakeLight component whose float4 packs a per-object start offset in x and an optional
 * flicker speed in y, leaving z and w at zero.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Components
{
    [RequireComponent(typeof(MeshRenderer))]
    public class FakeLightAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool randomizeStartTime;
        public bool overrideFlickerSpeed;
        public float flickerSpeed;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // A material with a different shader only logs an error; the component is still added
            // below.
            if(GetComponent<MeshRenderer>().sharedMaterial.shader.name != "DNO/FakeLight")
            {
                Debug.LogError("FakeLightAuthoring can be used only with materials using DNO/FakeLight shader");
            }

            dstManager.AddComponentData(entity, new FakeLight
            {
                Value = new float4(
                    randomizeStartTime ? UnityEngine.Random.Range(-100.0f, 100.0f) : 0f,
                    overrideFlickerSpeed ? flickerSpeed : 0f,
                    0f,
                    0f)
            });
        }
    }
}
