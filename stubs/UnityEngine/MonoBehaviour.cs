// Stands in for UnityEngine.MonoBehaviour and its coroutines (iterators stepped by the player loop).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityStubs;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal readonly IEnumerator _routine;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal Func<bool> _waitUntil;
        internal int _resumeFrame;
        internal bool _finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
            _stack.Push(routine);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NotCloned] internal List<Coroutine> _coroutines;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (_gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            (_coroutines ??= new List<Coroutine>()).Add(coroutine);
            Coroutines.Start(coroutine);
            return coroutine;
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (_coroutines == null || routine == null)
                return;
            foreach (Coroutine c in _coroutines.ToArray())
                if (c._routine == routine)
                    Coroutines.Stop(c);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine._owner == this)
                Coroutines.Stop(routine);
        }

        public void StopAllCoroutines()
        {
            if (_coroutines == null)
                return;
            foreach (Coroutine c in _coroutines.ToArray())
                Coroutines.Stop(c);
        }
    }
}
