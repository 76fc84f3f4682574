/*
 * Unit search state: the current search filter and a search timer.
 */
using System;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct UnitSearchFilterState : IComponentData
    {
        public UnitSearchFilter currentFilter;
        public float searchTimer;
    }
}
