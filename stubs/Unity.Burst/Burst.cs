// Stand-in for Unity.Burst: the attributes are markers; BurstCompiler hands back pointers to the managed methods.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Unity.Burst
{
    public enum FloatMode
    {
        Default = 0
    }

    public enum FloatPrecision
    {
        Standard = 0
    }

    // AllowMultiple: the game puts [BurstCompile] on more than one part of some partial job structs.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute()
        {
        }

        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode)
        {
            FloatPrecision = floatPrecision;
            FloatMode = floatMode;
        }

        public bool CompileSynchronously { get; set; }

        public FloatMode FloatMode { get; set; }

        public FloatPrecision FloatPrecision { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class BurstDiscardAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Struct | AttributeTargets.ReturnValue)]
    public sealed class NoAliasAttribute : Attribute
    {
    }

    public static unsafe class BurstCompiler
    {
        private static readonly List<Delegate> Methods = new List<Delegate>();

        /// <summary>Registers the managed method (as a delegate of the given type); the handle returned is looked up later.</summary>
        public static IntPtr CompileILPPMethod(RuntimeMethodHandle burstMethodHandle, RuntimeMethodHandle managedMethodHandle,
            RuntimeTypeHandle delegateTypeHandle)
        {
            var method = (MethodInfo)MethodBase.GetMethodFromHandle(managedMethodHandle);
            var function = Delegate.CreateDelegate(Type.GetTypeFromHandle(delegateTypeHandle), method);
            lock (Methods)
            {
                Methods.Add(function);
                return Methods.Count;
            }
        }

        /// <summary>A native pointer that calls the managed method registered by CompileILPPMethod.</summary>
        public static void* GetILPPMethodFunctionPointer(IntPtr ilppMethod)
        {
            lock (Methods)
            {
                return (void*)Marshal.GetFunctionPointerForDelegate(Methods[(int)ilppMethod - 1]);
            }
        }
    }
}

// The game imports these two namespaces without using anything from them; a type makes each namespace exist.
namespace Unity.Burst.Intrinsics
{
    internal static class NamespaceMarker
    {
    }
}

namespace Unity.Burst.CompilerServices
{
    internal static class NamespaceMarker
    {
    }
}
