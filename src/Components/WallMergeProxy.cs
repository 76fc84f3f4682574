/*
 * Bakes a wall piece's object identifier into a WallMerge blob. It also defines WallMergeGroup, a
 * buffer element that links a target to one or two merge entities, with room for 12 elements
 * inside the chunk.
 */
using System;
using Unity.Entities;
using Utility;
using Object = UnityEngine.Object;

namespace Components
{
    [InternalBufferCapacity(12)]
    public struct WallMergeGroup : IBufferElementData
    {
        public Entity TargetEntity;
        public Entity MergeEntity;
        public Entity AdditionalMergeEntity;

        /// <summary>
        /// Builds the same group seen from another target. With one merge entity it is kept as is.
        /// With two, the entities swap places, so merge A with additional B mirrors to merge B with
        /// additional A.
        /// </summary>
        public WallMergeGroup Mirror(Entity targetEntity)
        {
            var mirrored = new WallMergeGroup {TargetEntity = targetEntity};
            if (AdditionalMergeEntity == Entity.Null)
            {
                mirrored.MergeEntity = MergeEntity;
            }
            else
            {
                mirrored.MergeEntity = AdditionalMergeEntity;
                mirrored.AdditionalMergeEntity = MergeEntity;
            }

            return mirrored;
        }
    }

    [UnityEngine.DisallowMultipleComponent]
    public class WallMergeProxy : UnityEngine.MonoBehaviour, IConvertGameObjectToEntity
    {
        [Attributes.UniqueIdentifierReference]
        public int objectId;

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
                            GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new WallMerge() { Blob = objectId.ConstructSharedImmutableData() });
        }
    }
}
