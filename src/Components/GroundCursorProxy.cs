/*
 * Converts a ground cursor made of two separate visuals, each with its own frame count: a circle
 * whose scale runs between start and end values, and arrows whose offset does the same. Convert
 * first seeds each visual's entity with its start value. It then stores both entities, a frame
 * counter at zero and the full range settings in a shared blob on the cursor entity itself.
 */
using Attributes;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Utility;

namespace Components
{
    [DisallowMultipleComponent]
    public class GroundCursorProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public GameObject circleCursor;
        public GameObject arrowsCursor;

        public int circleFrameCount;

        [Range(0.0f, 2.0f)]
        public float circleStartScale;
        
        [Range(0.0f, 2.0f)]
        public float circleEndScale;
        
        public int arrowsFrameCount;

        [Range(0.0f, 2.0f)]
        public float arrowsStartOffset;
        
        [Range(0.0f, 2.0f)]
        public float arrowsEndOffset;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            Entity arrowEntity = conversionSystem.GetPrimaryEntity(arrowsCursor);
            // This component goes on the arrows entity, not on the cursor entity.
            dstManager.AddComponentData(arrowEntity,new GroundArrowCursorTexAnimationData()
            {
                Value = arrowsStartOffset
            });

            Entity circleEntity = conversionSystem.GetPrimaryEntity(circleCursor);
            // The circle begins at its start scale; a circleStartScale of 0.5 gives a Scale of
            // 0.5.
            dstManager.AddComponentData(circleEntity, new Scale
            {
                Value =  circleStartScale
            });

            GroundCursorBaseData baseData = new GroundCursorBaseData()
            {
                circleFrameCount  = circleFrameCount,
                circleStartScale  = circleStartScale,
                circleEndScale    = circleEndScale,
                arrowsFrameCount  = arrowsFrameCount,
                arrowsStartOffset = arrowsStartOffset,
                arrowsEndOffset   = arrowsEndOffset
            };
            
            dstManager.AddComponentData(entity, new GroundCursorData
            {
                circleCursor = circleEntity,
                arrowsCursor = arrowEntity,
                framesCount  = 0,
                Blob = Utility.BlobConstructor.ConstructSharedImmutableData(baseData)
            });
        }
    }
}
