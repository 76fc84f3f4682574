// Stands in for UnityEngine.GameObject: a named node holding components, its Transform first, active or not.
using System;
using System.Collections.Generic;
using UnityStubs;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal int _sceneHandle;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _sceneHandle = SceneRegistry.SceneForNewObjects;
            ObjectRegistry.AddGameObject(this);
            AttachComponent(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
                AddComponent(type);
        }

        // A GameObject without components, for the cloner and the asset catalogue, which add them.
        internal GameObject(string name, int sceneHandle)
        {
            this.name = name;
            _sceneHandle = sceneHandle;
            ObjectRegistry.AddGameObject(this);
        }

        public Transform transform => _transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is kept as the layer here; Unity accepts only 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string can be set as the tag here, and CompareTag is a plain string comparison;
        /// Unity throws when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public UnityEngine.SceneManagement.Scene scene => new UnityEngine.SceneManagement.Scene(_sceneHandle);

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf || _destroyed)
                    return false;
                Transform parent = _transform?._parent;
                return parent == null || parent._gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed)
                return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy)
                Lifecycle.OnActiveInHierarchyChanged(this, !wasActive);
        }

        internal void SetSceneRecursive(int sceneHandle)
        {
            _sceneHandle = sceneHandle;
            foreach (Transform child in _transform._children)
                child._gameObject.SetSceneRecursive(sceneHandle);
        }

        internal void AttachComponent(Component component)
        {
            component._gameObject = this;
            if (component is Transform t)
            {
                if (_transform != null)
                {
                    t.TakeOverFrom(_transform);
                    _components[_components.IndexOf(_transform)] = t;
                }
                else
                    _components.Insert(0, t);
                _transform = t;
            }
            else
                _components.Add(component);
        }

        internal void DetachComponent(Component component) => _components.Remove(component);

        // --- components ---

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType) && _transform != null)
            {
                if (componentType.IsInstanceOfType(_transform))
                    return _transform;
            }
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type requiredType in new[] { required.m_Type0, required.m_Type1, required.m_Type2 })
                    if (requiredType != null && GetComponent(requiredType) == null)
                        AddComponent(requiredType);
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            Lifecycle.ComponentAdded(component);
            return component;
        }

        /// <summary>
        /// T is not checked here, so any type simply finds a match or nothing; Unity throws an
        /// ArgumentException when T is neither a Component nor an interface.
        /// </summary>
        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t && !c._destroyed)
                    return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
                if (type.IsInstanceOfType(c) && !c._destroyed)
                    return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            GetComponents(result);
            return result.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in _components)
                if (c is T t && !c._destroyed)
                    results.Add(t);
        }

        public Component[] GetComponents(Type type)
        {
            var result = new List<Component>();
            GetComponents(type, result);
            return result.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            foreach (Component c in _components)
                if (type.IsInstanceOfType(c) && !c._destroyed)
                    results.Add(c);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return default;
            T own = GetComponent<T>();
            if (own != null)
                return own;
            foreach (Transform child in _transform._children)
            {
                T found = child._gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                    return found;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return null;
            Component own = GetComponent(type);
            if (own != null)
                return own;
            foreach (Transform child in _transform._children)
            {
                Component found = child._gameObject.GetComponentInChildren(type, includeInactive);
                if (found != null)
                    return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            GetComponentsInChildren(includeInactive, result);
            return result.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }

        private void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            foreach (Component c in _components)
                if (c is T t && !c._destroyed)
                    results.Add(t);
            foreach (Transform child in _transform._children)
                child._gameObject.CollectInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._gameObject.activeInHierarchy)
                    continue;
                T found = t._gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._gameObject.activeInHierarchy)
                    continue;
                Component found = t._gameObject.GetComponent(type);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static GameObject Find(string name) => ObjectRegistry.FindGameObject(name);
    }
}
