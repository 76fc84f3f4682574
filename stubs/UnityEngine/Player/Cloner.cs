// Instantiate: copies a GameObject hierarchy with its components, as Unity does through serialization. A script's
// serialized fields are copied deeply with references into the copied hierarchy remapped; its other fields keep the
// values its constructor gives. A stand-in component is copied field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace UnityStubs
{
    internal static class Cloner
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, FieldInfo[]> s_stubFields = new Dictionary<Type, FieldInfo[]>();

        public static UnityEngine.Object Instantiate(UnityEngine.Object original, Transform parent, bool worldPositionStays,
            Vector3? position, Quaternion? rotation)
        {
            if (UnityEngine.Object.IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");

            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldPositionStays, position, rotation, out _);
                case Component component:
                    CloneHierarchy(component._gameObject, parent, worldPositionStays, position, rotation,
                        out Dictionary<UnityEngine.Object, UnityEngine.Object> map);
                    return map[component];
                case ScriptableObject so:
                {
                    var clone = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                    CopyFields(so, clone, new Dictionary<UnityEngine.Object, UnityEngine.Object>(ReferenceEqualityComparer.Instance));
                    clone.name = so.name + "(Clone)";
                    Lifecycle.ScriptableObjectCreated(clone);
                    return clone;
                }
                default:
                {
                    // Any other object gets a memberwise copy, so its reference fields stay shared
                    // with the original, while Unity's Instantiate gives such an object, a
                    // Material for one, its own copy of the data.
                    UnityEngine.Object clone = original.ShallowClone();
                    clone.AssignNewInstanceId();
                    clone.name = original.name + "(Clone)";
                    return clone;
                }
            }
        }

        private static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays,
            Vector3? position, Quaternion? rotation, out Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            map = new Dictionary<UnityEngine.Object, UnityEngine.Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component source, Component clone)>();
            int sceneHandle = parent != null ? parent._gameObject._sceneHandle : SceneRegistry.SceneForNewObjects;

            Lifecycle.Suspend();
            try
            {
                GameObject root = CloneNode(original, null, sceneHandle, map, pairs);
                root.name = original.name + "(Clone)";
                foreach (var (source, clone) in pairs)
                    CopyFields(source, clone, map);

                if (parent != null)
                {
                    Transform t = root._transform;
                    if (worldPositionStays)
                    {
                        Vector3 p = t.localPosition;
                        Quaternion r = t.localRotation;
                        t.SetParentForClone(parent);
                        t.position = p;
                        t.rotation = r;
                    }
                    else
                        t.SetParentForClone(parent);
                }
                if (position.HasValue)
                    root._transform.position = position.Value;
                if (rotation.HasValue)
                    root._transform.rotation = rotation.Value;

                foreach (var (_, clone) in pairs)
                    Lifecycle.ComponentAdded(clone);
                return root;
            }
            finally
            {
                Lifecycle.Resume();
            }
        }

        private static GameObject CloneNode(GameObject source, GameObject parentClone, int sceneHandle,
            Dictionary<UnityEngine.Object, UnityEngine.Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, sceneHandle)
            {
                _activeSelf = source._activeSelf,
                layer = source.layer,
                tag = source.tag,
                hideFlags = source.hideFlags
            };
            map[source] = go;
            foreach (Component c in source._components)
            {
                if (c._destroyed)
                    continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(clone);
                map[c] = clone;
                pairs.Add((c, clone));
            }
            go._transform.SetParentForClone(parentClone?._transform);
            foreach (Transform child in source._transform._children)
                CloneNode(child._gameObject, go, sceneHandle, map, pairs);
            return go;
        }

        // --- field copies ---

        public static void CopyFields(object source, object target, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(UnityEngine.Object); t = t.BaseType)
            {
                if (!SerializedFields.IsStubType(t))
                    continue;
                foreach (FieldInfo f in StubFieldsOf(t))
                    f.SetValue(target, CopyStubValue(f.GetValue(source), map));
            }
            foreach (FieldInfo f in SerializedFields.Of(source.GetType()))
                if (!SerializedFields.IsStubType(f.DeclaringType))
                    f.SetValue(target, CopySerializedValue(f.GetValue(source), f.FieldType, map, 0));
        }

        private static FieldInfo[] StubFieldsOf(Type t)
        {
            lock (s_stubFields)
            {
                if (!s_stubFields.TryGetValue(t, out FieldInfo[] fields))
                {
                    var list = new List<FieldInfo>();
                    foreach (FieldInfo f in t.GetFields(Flags))
                        if (!f.IsInitOnly && !f.IsLiteral && f.GetCustomAttribute<NotClonedAttribute>() == null)
                            list.Add(f);
                    fields = list.ToArray();
                    s_stubFields[t] = fields;
                }
                return fields;
            }
        }

        private static UnityEngine.Object Remap(UnityEngine.Object o, Dictionary<UnityEngine.Object, UnityEngine.Object> map) =>
            !ReferenceEquals(o, null) && map.TryGetValue(o, out UnityEngine.Object mapped) ? mapped : o;

        // A stand-in's own state: shared, except object references (remapped), events (fresh) and collections (new).
        private static object CopyStubValue(object value, Dictionary<UnityEngine.Object, UnityEngine.Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case UnityEngine.Object o:
                    return Remap(o, map);
                case UnityEventBase e:
                    return Activator.CreateInstance(e.GetType(), true);
                case Array array:
                {
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is UnityEngine.Object element)
                            copy.SetValue(Remap(element, map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object element in list)
                        copy.Add(element is UnityEngine.Object o ? Remap(o, map) : element);
                    return copy;
                }
                default:
                    return value;
            }
        }

        // A serialized value, copied the way Unity's serializer round-trips it (depth limited as Unity's is).
        private static object CopySerializedValue(object value, Type declared, Dictionary<UnityEngine.Object, UnityEngine.Object> map,
            int depth)
        {
            // A null stays null here; Unity's serializer turns a null string into an empty one and
            // a null field of a serializable class into a new instance, unless the field is marked
            // [SerializeReference].
            if (value == null)
                return null;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string)
                return value;
            if (value is UnityEngine.Object o)
                return Remap(o, map);
            if (value is Array array)
            {
                Type elementType = type.GetElementType();
                Array copy = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopySerializedValue(array.GetValue(i), elementType, map, depth), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type elementType = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type, list.Count);
                foreach (object element in list)
                    copy.Add(CopySerializedValue(element, elementType, map, depth));
                return copy;
            }
            // The copy here is a fresh event without listeners, while Unity's copy keeps the
            // persistent listeners set in the Inspector and drops only those added at runtime.
            if (value is UnityEventBase)
                return Activator.CreateInstance(type, true);
            if (value is IStubSerializedCopy stubCopy)
                return stubCopy.SerializedCopy();
            if (SerializedFields.IsStubType(type))
                return value;
            if (depth >= 10)
                return type.IsValueType ? value : null;
            // The copy takes the value's runtime type; outside [SerializeReference], Unity's
            // serializer rebuilds a field by its declared type, so a derived instance comes back
            // as the base type.
            object target = type.IsValueType ? Activator.CreateInstance(type) : CreateInstance(type);
            foreach (FieldInfo f in SerializedFields.Of(type))
                f.SetValue(target, CopySerializedValue(f.GetValue(value), f.FieldType, map, depth + 1));
            return target;
        }

        private static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }
    }

    // A stand-in class Unity serializes by value (AnimationCurve): Instantiate gives the copy its own data.
    internal interface IStubSerializedCopy
    {
        object SerializedCopy();
    }
}
