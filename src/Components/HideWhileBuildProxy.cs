/*
 * Adds the HideWhileBuild tag component to the converted entity, with no other data.
 */
using Attributes;
using Unity.Entities;

namespace Components
{
    [UnityEngine.DisallowMultipleComponent]
    public class HideWhileBuildProxy : UnityEngine.MonoBehaviour, IConvertGameObjectToEntity
    {
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<HideWhileBuild>(entity);
        }
    }
}
