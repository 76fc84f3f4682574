/*
 * Static helpers for construction code. Two of them maintain a construction queue kept as a
 * dynamic buffer on a single entity. The third records the creation of a helper-request entity
 * through a command buffer.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Unity.Entities;

namespace Systems.ConstructionSystems
{
    public static class ConstructionUtility
    {
        public static void AddToConstructionQueue(BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW, Entity constructionQueueBufferEntity, Entity e)
        {
            // Appends without checking for duplicates, so the same entity can be queued more than
            // once.
            constructionQueueBufferRW[constructionQueueBufferEntity].Add(e);
        }

        public static void RemoveFromConstructionQueue(BufferFromEntity<ConstructionQueueBuffer> constructionQueueBufferRW, Entity constructionQueueBufferEntity, Entity e)
        {
            DynamicBuffer<ConstructionQueueBuffer> queue = constructionQueueBufferRW[constructionQueueBufferEntity];
            // A linear scan removes only the first element whose Equals(e) holds and then stops;
            // if none matches, the buffer is unchanged.
            for (int i = 0; i < queue.Length; i++)
            {
                if (queue[i].Equals(e))
                {
                    queue.RemoveAt(i);
                    break;
                }
            }
        }

        public static void AddConstructionHelper(Entity e, EntityArchetype helperArchetype, EntityCommandBuffer ecb)
        {
            // The entity exists only after command-buffer playback, and the SetComponent fails
            // there unless helperArchetype includes ConstructionHelperRequest.
            var newE = ecb.CreateEntity(helperArchetype);
            ecb.SetComponent(newE, new ConstructionHelperRequest
            {
                reference = e
            });
        }
    }
}
