// Stand-in for Unity.Entities.TypeManager: numbers the component types and records how each one is stored.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Unity.Entities
{
    public static class TypeManager
    {
        internal enum TypeCategory
        {
            ComponentData,
            BufferData,
            SharedComponentData,
            UnityEngineObject
        }

        internal sealed class TypeInfo
        {
            public Type Type;
            public int TypeIndex;
            public TypeCategory Category;
            // Bytes per entity in a chunk: the component itself, a buffer header pointer, or 0 for tags,
            // shared and managed components.
            public int SizeInChunk;
            // Size of the component (or of one buffer element).
            public int ElementSize;
            public int BufferCapacity;
            public bool IsZeroSized;
            // Class components (IComponentData classes and component objects) live in object arrays.
            public bool IsManaged;
            public bool IsSystemState;
            // Byte offsets of the Entity fields inside the value (nested structs included), for remapping.
            public int[] EntityOffsets = Array.Empty<int>();
        }

        private static readonly List<TypeInfo> s_Infos = new List<TypeInfo> { null };
        private static readonly Dictionary<Type, int> s_Indices = new Dictionary<Type, int>();
        private static readonly object s_Lock = new object();

        private static class Cache<T>
        {
            public static readonly int Index = GetTypeIndex(typeof(T));
        }

        public static int GetTypeIndex<T>() => Cache<T>.Index;

        public static int GetTypeIndex(Type type)
        {
            lock (s_Lock)
            {
                if (s_Indices.TryGetValue(type, out var index))
                    return index;
                var info = CreateInfo(type);
                info.TypeIndex = s_Infos.Count;
                s_Infos.Add(info);
                s_Indices.Add(type, info.TypeIndex);
                return info.TypeIndex;
            }
        }

        public static Type GetType(int typeIndex) => s_Infos[typeIndex].Type;

        internal static TypeInfo GetInfo(int typeIndex) => s_Infos[typeIndex];

        internal static int TypeCount => s_Infos.Count;

        internal static int SizeOf(Type type) =>
            (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(type).Invoke(null, null);

        private static TypeInfo CreateInfo(Type type)
        {
            var info = new TypeInfo { Type = type };
            if (!type.IsValueType)
            {
                info.IsManaged = true;
                info.Category = typeof(IComponentData).IsAssignableFrom(type)
                    ? TypeCategory.ComponentData
                    : TypeCategory.UnityEngineObject;
                return info;
            }

            if (IsReferenceOrContainsReferences(type) && !typeof(ISharedComponentData).IsAssignableFrom(type))
                throw new ArgumentException(
                    $"{type} cannot be a component: a struct component must not hold references to managed objects");

            info.ElementSize = SizeOf(type);
            info.EntityOffsets = FindEntityOffsets(type);
            if (typeof(IBufferElementData).IsAssignableFrom(type))
            {
                info.Category = TypeCategory.BufferData;
                info.SizeInChunk = IntPtr.Size;
                var capacity = type.GetCustomAttribute<InternalBufferCapacityAttribute>();
                info.BufferCapacity = capacity?.Capacity ?? Math.Max(1, 128 / info.ElementSize);
                info.IsSystemState = typeof(ISystemStateBufferElementData).IsAssignableFrom(type);
            }
            else if (typeof(ISharedComponentData).IsAssignableFrom(type))
            {
                info.Category = TypeCategory.SharedComponentData;
                info.IsSystemState = typeof(ISystemStateSharedComponentData).IsAssignableFrom(type);
            }
            else
            {
                info.Category = TypeCategory.ComponentData;
                info.IsZeroSized = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == 0;
                info.SizeInChunk = info.IsZeroSized ? 0 : info.ElementSize;
                info.IsSystemState = typeof(ISystemStateComponentData).IsAssignableFrom(type);
            }

            return info;
        }

        private static bool IsReferenceOrContainsReferences(Type type) =>
            (bool)typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences))
                .MakeGenericMethod(type).Invoke(null, null);

        private static int[] FindEntityOffsets(Type type)
        {
            var paths = new List<FieldInfo[]>();
            CollectEntityPaths(type, new List<FieldInfo>(), paths);
            if (paths.Count == 0)
                return Array.Empty<int>();
            var result = new int[paths.Count];
            for (var i = 0; i < paths.Count; i++)
                result[i] = OffsetOf(type, paths[i]);
            return result;
        }

        private static void CollectEntityPaths(Type type, List<FieldInfo> path, List<FieldInfo[]> paths)
        {
            if (path.Count > 8)
                return;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var fieldType = field.FieldType;
                if (!fieldType.IsValueType || fieldType.IsPrimitive || fieldType.IsEnum || fieldType.IsPointer)
                    continue;
                path.Add(field);
                if (fieldType == typeof(Entity))
                    paths.Add(path.ToArray());
                else
                    CollectEntityPaths(fieldType, path, paths);
                path.RemoveAt(path.Count - 1);
            }
        }

        // Offset of a (nested) field, taken from the field addresses the runtime itself computes.
        private static int OffsetOf(Type type, FieldInfo[] path)
        {
            var method = new DynamicMethod("OffsetOf", typeof(int), new[] { type.MakeByRefType() }, typeof(TypeManager).Module, true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            foreach (var field in path)
                il.Emit(OpCodes.Ldflda, field);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Sub);
            il.Emit(OpCodes.Conv_I4);
            il.Emit(OpCodes.Ret);
            var instance = Activator.CreateInstance(type);
            var args = new[] { instance };
            return (int)method.Invoke(null, args);
        }
    }
}
