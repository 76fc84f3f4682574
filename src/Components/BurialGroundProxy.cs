/*
 * Converts a burial ground into an entity whose settings and list of prefab ids are built into one
 * blob asset.
 */
using System.Collections.Generic;
using Attributes;
using Components.Structs;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Components
{
    public class BurialGroundProxy: MonoBehaviour, IConvertGameObjectToEntity
    {
        public int bornCount;
        public float loiteringRadius;
        
        [UniqueIdentifierReference(false)]
        public List<int> prefabs;
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // The temporary builder is disposed when the using block ends. The blob is created
            // with persistent memory inside the block, so the stored reference outlives the
            // builder.
            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var data = ref builder.ConstructRoot<BurialGroundData>();

                data.bornCount = bornCount;
                data.loiteringRadius = loiteringRadius;
                // The blob array is sized to the list, so an empty list yields an empty array.
                var prefabsArray =  builder.Allocate(ref data.prefabs, prefabs.Count);
                for (var i = 0; i < prefabs.Count; i++)
                {
                    prefabsArray[i] = prefabs[i];
                }
                
                dstManager.AddComponentData(entity, new BurialGroundBase
                {
                    value = builder.CreateBlobAssetReference<BurialGroundData>(Allocator.Persistent)
                });
            }
        }
    }
}
