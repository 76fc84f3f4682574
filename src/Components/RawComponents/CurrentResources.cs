/*
 * Keeps each player resource as a running total plus the amounts added and removed since the last
 * clear. CurrentResources does the bookkeeping: every Change adjusts the total and sends the
 * amount into the increase or decrease counter by its sign. Each resource component wraps one
 * CurrentResources and forwards its IUserUIResource calls to it, passing decreases as negated
 * changes. The daily counters only grow until ClearDailyChanges is called, so whoever reads them
 * also decides when a period ends.
 */
using System;
using Unity.Entities;
using static Utility.Extensions;
using Utility.InterfacesStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct CurrentResources
    {
        /// <summary>
        /// Running total; nothing here clamps it, so Change can drive it below zero.
        /// </summary>
        public int value;
        /// <summary>
        /// Sum of positive changes since the last clear.
        /// </summary>
        public int dailyIncrease;
        /// <summary>
        /// Sum of negative changes since the last clear, stored as a positive magnitude; for
        /// example, Change(-5) adds 5 here.
        /// </summary>
        public int dailyDecrease;

        /// <summary>
        /// True if anything moved since the last clear, even when the moves cancel out: +3 then -3
        /// leaves value unchanged but HasChanges true.
        /// </summary>
        public bool HasChanges => dailyIncrease != 0 || dailyDecrease != 0;

        public CurrentResources(int value, int dailyIncrease = 0, int dailyDecrease = 0)
        {
            this.value = value;
            this.dailyIncrease = dailyIncrease;
            this.dailyDecrease = dailyDecrease;
        }

        /// <summary>
        /// Example: value 10 and Change(-4) give value 6 and add 4 to dailyDecrease. Change(0)
        /// takes the else branch but adds nothing, so HasChanges stays as it was.
        /// </summary>
        public void Change(int different)
        {
            value += different;
            if (different < 0)
                dailyDecrease += -different;
            else
                dailyIncrease += different;
        }
        
        /// <summary>
        /// Resets only the daily counters; the total in value is kept.
        /// </summary>
        public void ClearDailyChanges()
        {
            dailyIncrease = 0;
            dailyDecrease = 0;
        }
    }
    
    [Serializable]
    public struct CurrentFood : IComponentData, IUserUIResource
    {
        public int value;
        public CurrentResources valueContainer;
        
        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            // Goes through Change, so the daily increase counter moves along with the total.
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            // The amount is negated before Change, so a positive amount lands in dailyDecrease. A
            // negative amount would instead count as an increase.
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            // Reports movement since the last ClearDailyChanges, not the current amount.
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }

    [Serializable]
    public struct CurrentWood : IComponentData, IUserUIResource
    {
        public int value;
        public CurrentResources valueContainer;
        
        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }

    [Serializable]
    public struct CurrentStone : IComponentData, IUserUIResource
    {
        public int value;
        public CurrentResources valueContainer;

        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }

    [Serializable]
    public struct CurrentIron : IComponentData, IUserUIResource
    {
        public int value;
        public CurrentResources valueContainer;

        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }
    
    [Serializable]
    public struct CurrentMoney : IComponentData, IUserUIResource
    {
        public int value;
        public CurrentResources valueContainer;

        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }

    [Serializable]
    public struct CurrentSouls : IComponentData, IUserUIResource
    {
        public int value;
        public CurrentResources valueContainer;

        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }

    /// <summary>
    /// Uses the same forwarding as the other resource components, with the container as its only
    /// field.
    /// </summary>
    [Serializable]
    public struct CurrentBones : IComponentData, IUserUIResource
    {
        public CurrentResources valueContainer;

        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }

    /// <summary>
    /// Uses the same forwarding as CurrentBones, with the container as its only field.
    /// </summary>
    [Serializable]
    public struct CurrentSpirit : IComponentData, IUserUIResource
    {
        public CurrentResources valueContainer;

        public int CurrentAmount()
        {
            return valueContainer.value;
        }

        public void IncreaseAmount(int amount)
        {
            valueContainer.Change(amount);
        }

        public void DecreaseAmount(int amount)
        {
            valueContainer.Change(-amount);
        }

        public bool HasDailyChanges()
        {
            return valueContainer.HasChanges;
        }

        public void ClearDailyChanges()
        {
            valueContainer.ClearDailyChanges();
        }
    }
}
