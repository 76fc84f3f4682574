/*
 * Component data for a custom trigger command, holding an integer count and a win flag.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;

namespace Components.Commands
{
    [Serializable]
    public struct PerformCustomTriggerCommand : IComponentData
    {
        public int count;
        public bool isWin;
    }
}
