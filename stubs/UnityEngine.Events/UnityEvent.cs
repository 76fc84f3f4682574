// Stands in for UnityEngine.Events: UnityAction delegates and UnityEvents whose listeners are really invoked, in the
// order they were added. Events set up in the editor (persistent calls) do not exist here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] private List<Delegate> _listeners = new List<Delegate>();

        private protected List<Delegate> Listeners => _listeners ??= new List<Delegate>();

        private protected void Add(Delegate listener)
        {
            if (listener != null)
                Listeners.Add(listener);
        }

        // Removes every registration of the same target and method, as Unity does.
        private protected void Remove(Delegate listener)
        {
            if (listener != null)
                Listeners.RemoveAll(d => d.Target == listener.Target && d.Method == listener.Method);
        }

        // A listener added or removed while the event runs takes effect from the next Invoke.
        private protected Delegate[] Snapshot() => _listeners == null || _listeners.Count == 0 ? Array.Empty<Delegate>() : _listeners.ToArray();

        public void RemoveAllListeners() => _listeners?.Clear();

        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction<T0>)d)(arg0);
        }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);

        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (Delegate d in Snapshot())
                ((UnityAction<T0, T1>)d)(arg0, arg1);
        }
    }
}
