/*
 * Static helpers shared by worker systems. They mark citizens unemployed or employed through
 * command buffers, release reservations held on map cells or on target entities, and switch a
 * worker's animation. The animation setters come in pairs: one takes a parallel command buffer
 * with a sort index and one takes a plain buffer. Each setter first resolves the wanted animation
 * from its flags and returns without recording anything when the worker already plays that
 * animation.
 */
using Components;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.InterfacesStorage;
using Utility.NativeContainers;

namespace Systems.WorkersDeliverySystems
{
    public static class WorkersUtility
    {
        #region Fire & Hire

        /// <summary>
        /// Employment is represented only by the absence of the Unemployed component: firing adds
        /// it and hiring removes it.
        /// </summary>
        public static void ProcessFireCitizen(EntityCommandBuffer commandBuffer, Entity target)
        {
            commandBuffer.AddComponent<Unemployed>(target);
        }

        /// <summary>
        /// Parallel variant; index is the sort key that orders commands recorded from different
        /// batches.
        /// </summary>
        public static void ProcessFireCitizen(EntityCommandBuffer.ParallelWriter commandBufferParallel, int index, Entity target)
        {
            commandBufferParallel.AddComponent<Unemployed>(index, target);
        }

        public static void ProcessHireCitizen(EntityCommandBuffer commandBuffer, Entity target)
        {
            commandBuffer.RemoveComponent<Unemployed>(target);
        }

        #endregion

        #region Worker Reserve Remove

        public static void ProcessWorkerCellReserveRemove(float2 workerTargetPosition, GlobalMapCellFlags unsetFlag, ref GlobalMap globalMap)
        {
            // A negative index means the position lies outside the map; the cell is also left
            // alone unless every bit of unsetFlag is set on it.
            int fullCellIndex = globalMap.GetFullMapCellIndexByPos(workerTargetPosition);
            if (fullCellIndex < 0 || !globalMap.FullCellMap[fullCellIndex].IsAllBitSet(unsetFlag))
                return;

            // The cell is read as a value, so the cleared bit takes effect only once the copy is
            // written back into the map.
            var fullMap = globalMap.FullCellMap;
            var targetCell = fullMap[fullCellIndex];

            targetCell.UnsetBit(unsetFlag);
            fullMap[fullCellIndex] = targetCell;
        }

        #endregion

        #region Worker Reserve Remove

        public static void ProcessWorkerReserveRemove<TReserve>(Entity workerTarget, EntityCommandBuffer commandBuffer, int reserveCount, ComponentDataFromEntity<TReserve> reserveData) where TReserve : struct, IComponentData, IResourceReserve
        {
            if (!reserveData.HasComponent(workerTarget)) return;

            // A component with no fields has a size of 1, so a size of at most 1 treats TReserve
            // as a marker and removes it through the buffer; larger reserves hold a count that is
            // decreased right away.
            if (UnsafeUtility.SizeOf<TReserve>() <= 1)
            {
                commandBuffer.RemoveComponent<TReserve>(workerTarget);
            }
            else
            {
                // The decrease is written straight through reserveData, so the lookup passed in
                // must be writable, while the removal above waits for buffer playback.
                var reserver = reserveData[workerTarget];
                reserver.DecreaseReserve(reserveCount);

                reserveData[workerTarget] = reserver;
            }
        }

        #endregion

        #region SetWorkerType

        /// <summary>
        /// The default elapsedTime of -1 leaves the animation time alone; passing a non-negative
        /// time also writes MmAnimationPropertyTime.
        /// </summary>
        public static void SetWorkerIdleType(Entity workerEntity, AnimationType currentWorkerAnimation, EntityCommandBuffer.ParallelWriter commandBuffer, int batchIndex, bool withResource = false, bool alternate = false, float elapsedTime = -1f)
        {
            if (!GetIdleType(currentWorkerAnimation, withResource, alternate, out AnimationType type))
                return;

            SetAnimation(workerEntity, commandBuffer, batchIndex, elapsedTime, type);
        }

        public static void SetWorkerIdleType(Entity workerEntity, AnimationType currentWorkerAnimation, EntityCommandBuffer commandBuffer, bool withResource, bool alternate, float elapsedTime)
        {

            if (!GetIdleType(currentWorkerAnimation, withResource, alternate, out AnimationType type))
                return;
            SetAnimation(workerEntity, commandBuffer, elapsedTime, type);
        }


        public static void SetWorkerWalkType(Entity workerEntity, AnimationType currentWorkerAnimation, EntityCommandBuffer.ParallelWriter commandBuffer, int batchIndex, bool withResource, bool alternate, float elapsedTime)
        {
            if (!GetWalkType(currentWorkerAnimation, withResource, alternate, out AnimationType type))
                return;

            SetAnimation(workerEntity, commandBuffer, batchIndex, elapsedTime, type);
        }

        public static void SetWorkerWalkType(Entity workerEntity, AnimationType currentWorkerAnimation, EntityCommandBuffer commandBuffer, bool withResource, bool alternate, float elapsedTime)
        {
            if (!GetWalkType(currentWorkerAnimation, withResource, alternate, out AnimationType type))
                return;
            SetAnimation(workerEntity, commandBuffer, elapsedTime, type);
        }


        public static void SetWorkerActionType(Entity workerEntity, AnimationType currentWorkerAnimation, EntityCommandBuffer.ParallelWriter commandBuffer, int batchIndex, bool alternate = false, float elapsedTime = -1f)
        {
            if (!GetActionType(currentWorkerAnimation, alternate, out AnimationType type))
                return;

            SetAnimation(workerEntity, commandBuffer, batchIndex, elapsedTime, type);
        }

        public static void SetWorkerActionType(Entity workerEntity, AnimationType currentWorkerAnimation, EntityCommandBuffer commandBuffer, bool alternate, float elapsedTime)
        {
            if (!GetActionType(currentWorkerAnimation, alternate, out AnimationType type))
                return;

            SetAnimation(workerEntity, commandBuffer, elapsedTime, type);
        }

        #endregion

        #region Set Worker Type Helpers

        private static bool GetIdleType(AnimationType currentWorkerAnimation, bool withResource, bool alternate, out AnimationType animation)
        {
            // alternate takes precedence over withResource: alternate with withResource gives
            // Idle_Alt, withResource alone gives Idle_ResourceBig, and neither gives Idle.
            animation = alternate ? AnimationType.Idle_Alt : (withResource ? AnimationType.Idle_ResourceBig : AnimationType.Idle);
            // Returning false when the worker already plays this animation keeps callers from
            // recording redundant commands.
            return currentWorkerAnimation != animation;
        }

        private static bool GetWalkType(AnimationType currentWorkerAnimation, bool withResource, bool alternate, out AnimationType animation)
        {
            // Same precedence as idle: alternate first, then withResource, then the plain walk.
            animation = alternate ? AnimationType.Walk_Alt : (withResource ? AnimationType.Walk_ResourceBig : AnimationType.Walk);
            return currentWorkerAnimation != animation;
        }

        private static bool GetActionType(AnimationType currentWorkerAnimation, bool alternate, out AnimationType animation)
        {
            // Actions choose only between the alternate action and the pickup action.
            animation = alternate ? AnimationType.Action_Alt : AnimationType.Action_Pickup;
            return currentWorkerAnimation != animation;
        }

        private static void SetAnimation(Entity workerEntity, EntityCommandBuffer.ParallelWriter commandBuffer, int batchIndex, float elapsedTime, AnimationType animation)
        {
            // The animation enum is stored as its integer value.
            commandBuffer.SetComponent(batchIndex, workerEntity, new MmAnimationPropertyType { Value = (int)animation });

            // A negative elapsedTime means the stored animation time is left unchanged.
            if (elapsedTime >= 0f)
                commandBuffer.SetComponent(batchIndex, workerEntity, new MmAnimationPropertyTime { Value = elapsedTime });
        }

        /// <summary>
        /// Same steps as the parallel version, recorded without a sort index into a single-threaded
        /// buffer.
        /// </summary>
        private static void SetAnimation(Entity workerEntity, EntityCommandBuffer commandBuffer, float elapsedTime, AnimationType animation)
        {
            commandBuffer.SetComponent(workerEntity, new MmAnimationPropertyType { Value = (int)animation });

            if (elapsedTime >= 0f)
                commandBuffer.SetComponent(workerEntity, new MmAnimationPropertyTime { Value = elapsedTime });
        }

        #endregion
    }
}
