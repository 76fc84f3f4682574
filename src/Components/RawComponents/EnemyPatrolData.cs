/*
 * Patrol state for an enemy: the waypoint set id, the current index within it, a cooldown, the
 * isCirclePass flag and an isInitialize flag.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct EnemyPatrolData : IComponentData
    {
        public float cooldown;
        public int wayPointsId;
        public int currentIndex;
        public bool isCirclePass;
        public bool isInitialize;

        /// <summary>
        /// Starts a new patrol. currentIndex -1 means no waypoint is chosen yet. isInitialize is
        /// true here and false in the other constructor, which separates new patrols from ones
        /// built with a given index and cooldown.
        /// </summary>
        public EnemyPatrolData(int wayPointsId, bool isCirclePass)
        {
            this.wayPointsId = wayPointsId;
            this.currentIndex = -1;
            this.isCirclePass = isCirclePass;

            cooldown = 0;
            isInitialize = true;
        }

        public EnemyPatrolData(int wayPointsId, int currentIndex, float cooldown, bool isCirclePass)
        {
            this.wayPointsId = wayPointsId;
            this.currentIndex = currentIndex;
            this.isCirclePass = isCirclePass;

            this.cooldown = cooldown;
            this.isInitialize = false;
        }
    }
}
