/*
 * Changes the render layer of an entity's RenderMesh to a silhouette layer or back to the default
 * animated layer. The EntityManager overload does this at once on the target. The command buffer
 * overloads instead create a separate entity that carries a LayerSwitchRequest, which a consumer
 * of that component must then apply to the target.
 */
using System;
using Unity.Entities;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

namespace Components
{
    [Serializable]
    public struct LayerSwitchRequest : IComponentData
    {
        
        /// <summary>
        /// The entity whose render layer is to change; the request itself lives on a different,
        /// freshly created entity.
        /// </summary>
        public Entity target;
        public int newLayer;

        public LayerSwitchRequest(Entity target, int newLayer)
        {
            this.target = target;
            this.newLayer = newLayer;
        }
        
        /// <summary>
        /// Leaves newLayer at 0, so a request built this way asks for layer 0.
        /// </summary>
        public LayerSwitchRequest(Entity target)
        {
            this.target = target;
            this.newLayer = 0;
        }

        public static void SwitchFriendlyLayer(EntityManager em, Entity target, bool enable, Utility.LayersConstantsUtility layers)
        {
            // RenderMesh is shared component data, so it is read out, changed and written back
            // rather than edited in place.
            var sharedRenderData = em.GetSharedComponentData<RenderMesh>(target);
            // enable true picks the friendly silhouette layer and false restores the default
            // animated layer; the cast is needed because the layer field is an int.
            sharedRenderData.layer = (int)(enable ? layers.FriendlySilhouetteLayer : layers.DefaultAnimatedLayer);
            em.SetSharedComponentData(target, sharedRenderData);
        }

        public static void SwitchFriendlyLayer(EntityCommandBuffer commandBuffer, Entity target, bool enable,  Utility.LayersConstantsUtility layers)
        {
            // Deferred: at playback a new empty entity receives the request, so this overload
            // works where structural changes cannot be made directly.
            commandBuffer.AddComponent(commandBuffer.CreateEntity(),
                new LayerSwitchRequest(target, (int)(enable ? layers.FriendlySilhouetteLayer : layers.DefaultAnimatedLayer)));
        }

        public static void SwitchFriendlyLayer(EntityCommandBuffer.ParallelWriter commandBuffer, int index, Entity target, bool enable,  Utility.LayersConstantsUtility layers)
        {
            // index is the sort key that keeps playback order deterministic when several parallel
            // jobs write to the same buffer.
            commandBuffer.AddComponent(index, commandBuffer.CreateEntity(index), 
                new LayerSwitchRequest(target, (int)(enable ? layers.FriendlySilhouetteLayer : layers.DefaultAnimatedLayer)));
        }

        /// <summary>
        /// Same as the parallel friendly overload, but enable selects the enemy silhouette layer.
        /// </summary>
        public static void SwitchEnemyLayer(EntityCommandBuffer.ParallelWriter commandBuffer, int index, Entity target, bool enable, Utility.LayersConstantsUtility layers)
        {
            commandBuffer.AddComponent(index, commandBuffer.CreateEntity(index),
                                       new LayerSwitchRequest(target, (int)(enable ? layers.EnemySilhouetteLayer : layers.DefaultAnimatedLayer)));
        }
    }
}
