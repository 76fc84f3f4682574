/*
 * Patrol progress holding a current index and a moveBackward flag; the one-argument constructor
 * starts the index at 0, and the other sets both values.
 */
using UnityEngine;
using Unity.Entities;
using Utility;
using Utility.EnumsStorage;

namespace Components.RawComponents.FightComponents
{
    [System.Serializable]
    public struct InPatrol : IComponentData
    {
        public bool moveBackward;
        public int currentIndex;

        public InPatrol(bool moveBackward, int currentIndex)
        {
            this.moveBackward = moveBackward;
            this.currentIndex = currentIndex;
        }
        public InPatrol(bool moveBackward)
        {
            this.moveBackward = moveBackward;
            this.currentIndex = 0;
        }
    }
}
