// Unity's rule for which fields are serialized (used by Instantiate and JsonUtility): public or [SerializeField]
// instance fields, not readonly or [NonSerialized], of a type Unity serializes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UnityStubs
{
    // Marks a field of a stand-in that Instantiate leaves out of the copy (lifecycle and hierarchy state).
    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NotClonedAttribute : Attribute
    {
    }

    internal static class SerializedFields
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> s_cache = new Dictionary<Type, FieldInfo[]>();
        internal static readonly System.Reflection.Assembly StubAssembly = typeof(UnityEngine.Object).Assembly;

        public static bool IsStubType(Type t) => t.Assembly == StubAssembly;

        // Base classes first, as Unity orders them; the engine's own bases hold nothing serialized.
        public static FieldInfo[] Of(Type type)
        {
            lock (s_cache)
            {
                if (s_cache.TryGetValue(type, out FieldInfo[] fields))
                    return fields;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(UnityEngine.Object)
                     && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour)
                     && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                var list = new List<FieldInfo>();
                var names = new HashSet<string>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(Flags))
                        if (IsSerialized(f) && names.Add(f.Name))
                            list.Add(f);
                fields = list.ToArray();
                s_cache[type] = fields;
                return fields;
            }
        }

        public static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
                return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
                return false;
            if (f.GetCustomAttribute<NotClonedAttribute>() != null)
                return false;
            return IsSerializableType(f.FieldType, false);
        }

        public static bool IsSerializableType(Type t, bool asElement)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string))
                return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                return true;
            if (t.IsArray)
                return !asElement && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                return !asElement && IsSerializableType(t.GetGenericArguments()[0], true);
            if (t.IsPointer || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t))
                return false;
            // Every type of the stub assembly counts here without [Serializable], including plain
            // classes such as ComputeBuffer and MaterialPropertyBlock, which Unity does not
            // serialize.
            if (IsStubType(t))
                return true;
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.")))
                return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}
