/*
 * Saves one navigation agent's request: reference id, target position and PathRequestStatus.
 */
using System;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Utility
{
    [Serializable]
    public struct NavigationAgentSaveData
    {
        public int referenceId;
        public float2 targetPos;
        public PathRequestStatus status;
    }
}
