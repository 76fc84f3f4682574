/*
 * Tags the converted entity as a StoneMine with a default ConstructionTime. It also adds
 * InfiniteStoneMine when isForInfiniteSource is checked, alongside the StoneMine tag rather than
 * in place of it.
 */
using Attributes;
using Unity.Entities;
using UnityEngine;
using RawComponents = Components.RawComponents;

namespace Components
{
    [DisallowMultipleComponent]
    public class StoneMineProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool isForInfiniteSource;
        
        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            if(isForInfiniteSource)
                dstManager.AddComponent<InfiniteStoneMine>(entity);
                
            dstManager.AddComponent<StoneMine>(entity);
            dstManager.AddComponent<RawComponents.ConstructionTime>(entity);
        }
    }
}
