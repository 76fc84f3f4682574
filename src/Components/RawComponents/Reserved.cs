/*
 * Reservation counters behind IResourceReserve. Reserved is a fixed marker that reports one
 * reservation and ignores every change. The wood, food and stone variants each keep a plain
 * integer that callers raise and lower.
 */
using System;
using Unity.Entities;
using Utility.InterfacesStorage;

namespace Components.RawComponents
{
    public struct Reserved : IComponentData, IResourceReserve
    {
        /// <summary>
        /// Always 1: an entity with this component counts as one reservation, and the increase and
        /// decrease calls do nothing.
        /// </summary>
        public int CurrentReserve()
        {
            return 1;
        }

        public void IncreaseReserve(int value)
        {
        }

        public void DecreaseReserve(int value)
        {
        }
    }
    
    [Serializable]
    public struct WoodReserve : IComponentData, IResourceReserve
    {
        public int reserved;
        
        public int CurrentReserve()
        {
            return reserved;
        }

        public void IncreaseReserve(int value)
        {
            reserved += value;
        }

        public void DecreaseReserve(int value)
        {
            // There is no lower bound: decreasing by more than was reserved leaves a negative
            // count.
            reserved -= value;
        }
    }

    [Serializable]
    public struct FoodReserve : IComponentData, IResourceReserve
    {
        public int reserved;

        public int CurrentReserve()
        {
            return reserved;
        }

        public void IncreaseReserve(int value)
        {
            reserved += value;
        }

        public void DecreaseReserve(int value)
        {
            // Same as WoodReserve: subtraction is unchecked and can go below zero.
            reserved -= value;
        }
    }

    [Serializable]
    public struct StoneReserve : IComponentData, IResourceReserve
    {
        public int reserved;

        public int CurrentReserve()
        {
            return reserved;
        }

        public void IncreaseReserve(int value)
        {
            reserved += value;
        }

        public void DecreaseReserve(int value)
        {
            // Same unchecked subtraction as the other reserve counters.
            reserved -= value;
        }
    }
}
