// The Unity messages (Awake, Start, Update …) a script class declares, found once per class and bound per instance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UnityStubs
{
    internal sealed class MessageSet
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<Type, MethodInfo[]> s_methodsByType = new Dictionary<Type, MethodInfo[]>();

        public enum Message
        {
            Awake,
            OnEnable,
            Start,
            Update,
            LateUpdate,
            OnDisable,
            OnDestroy,
            Count
        }

        private static readonly string[] s_names = { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "OnDisable", "OnDestroy" };

        private readonly object _target;
        private readonly MethodInfo[] _methods;
        private readonly Delegate[] _bound = new Delegate[(int)Message.Count];

        public MessageSet(object target)
        {
            _target = target;
            _methods = MethodsOf(target.GetType());
        }

        public bool Has(Message message) => _methods[(int)message] != null;

        private static MethodInfo[] MethodsOf(Type type)
        {
            lock (s_methodsByType)
            {
                if (s_methodsByType.TryGetValue(type, out MethodInfo[] found))
                    return found;
                var methods = new MethodInfo[(int)Message.Count];
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(Flags))
                    {
                        int index = Array.IndexOf(s_names, m.Name);
                        if (index < 0 || methods[index] != null || m.GetParameters().Length != 0 || m.IsGenericMethodDefinition)
                            continue;
                        if (m.ReturnType != typeof(void) && !(index == (int)Message.Start && m.ReturnType == typeof(IEnumerator)))
                            continue;
                        // An override is found on the class that declares it; its base declaration is the same message.
                        methods[index] = m;
                    }
                }
                s_methodsByType[type] = methods;
                return methods;
            }
        }

        // Calls the message if the class has it; an exception is logged, as Unity does, and the loop goes on.
        public void Send(Message message)
        {
            MethodInfo method = _methods[(int)message];
            if (method == null)
                return;
            try
            {
                Delegate bound = _bound[(int)message];
                if (bound == null)
                {
                    bound = method.ReturnType == typeof(void)
                        ? Delegate.CreateDelegate(typeof(Action), _target, method)
                        : Delegate.CreateDelegate(typeof(Func<IEnumerator>), _target, method);
                    _bound[(int)message] = bound;
                }
                if (bound is Action action)
                    action();
                else
                {
                    IEnumerator routine = ((Func<IEnumerator>)bound)();
                    if (routine != null && _target is MonoBehaviour behaviour)
                        behaviour.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
