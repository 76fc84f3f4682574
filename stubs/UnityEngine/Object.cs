// Stands in for UnityEngine.Object: identity, the null of a destroyed object, Instantiate, Destroy and the Find calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityStubs;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static int s_nextInstanceId;

        private int _instanceId;
        private string _name;
        internal bool _destroyed;

        public Object()
        {
            AssignNewInstanceId();
        }

        internal void AssignNewInstanceId()
        {
            _instanceId = Interlocked.Increment(ref s_nextInstanceId);
            ObjectRegistry.Register(this);
        }

        public string name
        {
            get => this is Component component && component._gameObject != null ? component._gameObject.name : _name ?? "";
            set
            {
                if (this is Component component && component._gameObject != null)
                    component._gameObject.name = value;
                else
                    _name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// IDs here count up from 1 for every object made, assets and scene objects alike, while
        /// Unity gives objects created at runtime negative IDs.
        /// </summary>
        public int GetInstanceID() => _instanceId;

        public override int GetHashCode() => _instanceId;

        public override bool Equals(object other)
        {
            if (other is Object otherObject)
                return this == otherObject;
            return other == null && _destroyed;
        }

        public override string ToString() => $"{name} ({GetType().FullName})";

        internal Object ShallowClone() => (Object)MemberwiseClone();

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull)
                return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // --- Instantiate ---

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Instantiate(original, null, false, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloner.Instantiate(original, parent, false, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Instantiate(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Instantiate(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Instantiate(original, parent, false, position, rotation);

        // --- Destroy ---

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj))
                return;
            Lifecycle.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed either way; Unity
        /// refuses to destroy an asset and logs an error unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj))
                return;
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?._gameObject;
            if (IsNull(go))
                return;
            go.transform.root.gameObject.SetSceneRecursive(SceneRegistry.DontDestroyOnLoadHandle);
        }

        // --- Find ---

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object =>
            (T)FindObjectOfType(typeof(T), includeInactive);

        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);

        public static Object FindObjectOfType(Type type, bool includeInactive) =>
            ObjectRegistry.FindObjects(type, includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            ObjectRegistry.FindObjects(typeof(T), includeInactive).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) =>
            ObjectRegistry.FindObjects(type, includeInactive).ToArray();
    }
}
