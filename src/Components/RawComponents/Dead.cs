/*
 * Marks an entity as dead, with the time of death and an alternate-death flag, and also acts as a
 * gatherable resource whose amount is fixed at one.
 */
using System;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct Dead : IComponentData, IGatherableResource
    {
        public float deadTime;
        public bool alternateDead;
        
        public Dead(float deadTime, bool alternateDead = false)
        {
            this.deadTime = deadTime;
            this.alternateDead = alternateDead;
        }

        /// <summary>
        /// Both max and current amount are 1, and the increase and decrease calls are empty, so the
        /// reported amount stays 1 whatever is gathered.
        /// </summary>
        public int MaxAmount()
        {
            return 1;
        }

        public int CurrentAmount()
        {
            return 1;
        }

        public void IncreaseAmount(int value)
        {
        }

        public void DecreaseAmount(int value)
        {
        }
    }
}
