/*
 * Collects the entities of the listed animated child objects into a RootAnimatorStorage buffer on
 * the converted entity, keeping list order.
 */
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class RootAnimatorStorageProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GameObject[] animatedChildrens;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // An empty list logs an error and adds no buffer at all.
            if (animatedChildrens.Length == 0)
            {
                Debug.LogError($"GameObject: <b>{gameObject.name}</b> has RootAnimatorStorageProxy, but <b>animatedChildrens</b> list is empty Did you forget to add animated childrens to list?");
                return;
            }

            var buffer = dstManager.AddBuffer<RootAnimatorStorage>(entity);

            for (var i = 0; i < animatedChildrens.Length; i++)
                buffer.Add((RootAnimatorStorage) conversionSystem.GetPrimaryEntity(animatedChildrens[i]));
        }
    }
}
