// Stands in for UnityEngine.ScriptableObject: a data object made by CreateInstance, with Awake and OnEnable on creation.
using System;
using UnityStubs;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        [NotCloned] internal bool _enableCalled;

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.ScriptableObjectCreated(instance);
            return instance;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }
}
