/*
 * Shared native handler type for the resource statistics container, with no members of its own.
 */
using System;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class ResourceStatSingleton : SharedNativeHandler<ResourceStatContainer>
    {
    }
}
