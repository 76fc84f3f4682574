/*
 * Component data for a cancel command; the cancelAll bool is its only payload.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility;

namespace Components.Commands
{
    [Serializable]
    public struct CancelCommandData : IComponentData
    {
        public bool cancelAll;
    }
}
