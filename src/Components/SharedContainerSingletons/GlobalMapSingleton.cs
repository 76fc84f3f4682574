/*
 * Declares two empty handler types over GlobalMap, so two separate GlobalMap containers can each
 * be found as a distinct singleton type. All behaviour comes from SharedNativeHandler.
 */
using System;
using System.Runtime.CompilerServices;
using Components.Structs;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    [Serializable]
    public class GlobalMapEnemySingleton : SharedNativeHandler<GlobalMap>
    {
        
    }

    [Serializable] public class GlobalMapFriendlySingleton : SharedNativeHandler<GlobalMap>
    {
        
    }
}
