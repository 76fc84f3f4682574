/*
 * Links a saved resource to its parent by reference id, with its ResourceType.
 */
using System;
using Utility.EnumsStorage;

namespace Utility
{
    [Serializable]
    public struct ResourcesSaveData
    {
        public int parentReferenceId;
        public ResourceType resourceType;
    }
}
