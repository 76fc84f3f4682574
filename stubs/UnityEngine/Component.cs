// Stands in for UnityEngine.Component and UnityEngine.Behaviour: a part of a GameObject, and one that can be enabled.
using System;
using System.Collections.Generic;
using UnityStubs;

namespace UnityEngine
{
    public class Component : Object
    {
        [NotCloned] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject?._transform;

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public void GetComponents<T>(List<T> results) => _gameObject.GetComponents(results);

        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);

        public void GetComponents(Type type, List<Component> results) => _gameObject.GetComponents(type, results);

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Type type) => _gameObject.GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            _gameObject.GetComponentInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) =>
            _gameObject.GetComponentsInChildren(includeInactive, results);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Type type) => _gameObject.GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive) =>
            _gameObject.GetComponentInParent(type, includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        // Lifecycle state kept by the player loop.
        [NotCloned] internal bool _awoken;
        [NotCloned] internal bool _started;
        [NotCloned] internal bool _enableCalled;
        [NotCloned] internal MessageSet _messages;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                Lifecycle.OnEnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && !_destroyed && _gameObject != null && _gameObject.activeInHierarchy;
    }
}
