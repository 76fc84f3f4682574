/*
 * Generic pool of inactive copies of one prefab under a fixed parent. Init, or GetNewPool, creates
 * a first batch. Get moves an object from the free queue into the in-use set and adds another
 * batch of the same size when the queue is empty. Return runs the object's Restart and queues it
 * again. Dispose hands every pooled object to Object.Destroy and drops both collections, so the
 * pool must be initialised again before reuse.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UI.InterfacesStorage;

namespace UI.HelpersStorage
{
    public class MinimapObjectsPool<T> : IDisposable where T : MonoBehaviour, IMinimapPool
    {
        bool _created = false;
        int _count = 0;
        T _prefab = null;
        Transform _parent = null;

        public bool IsCreated => _created;
        
        Queue<T> _free = null;
        HashSet<T> _inUse = null;

        public static MinimapObjectsPool<T> GetNewPool(T prefab, int count, Transform parent)
        {
            var pool = new MinimapObjectsPool<T>();
            pool.Init(prefab, count, parent);
            return pool;
        }

        public void Init(T prefab, int count, Transform parent)
        {
            _free = new Queue<T>();
            _inUse = new HashSet<T>();

            _count = count;
            _prefab = prefab;
            _parent = parent;

            _created = true;

            // Instances start deactivated, and Get leaves activation to the caller.
            for (int i = 0; i < count; ++i)
            {
                T obj = UnityEngine.Object.Instantiate(_prefab, _parent);
                obj.gameObject.SetActive(false);
                _free.Enqueue(obj);
            }
        }

        public void Dispose()
        {
            if (_created)
            {
                while (_free.Count > 0)
                {
                    UnityEngine.Object.Destroy(_free.Dequeue());
                }

                var inUseEnumerator = _inUse.GetEnumerator();
                while (inUseEnumerator.MoveNext())
                {
                    UnityEngine.Object.Destroy(inUseEnumerator.Current);
                }

                _free.Clear();
                _inUse.Clear();

                _free = null;
                _inUse = null;
            }
        }

        public T Get()
        {
            if (_free.Count == 0)
            {
                // With a count of 0 this adds nothing, and the Dequeue below throws on the empty
                // queue.
                for (int i = 0; i < _count; ++i)
                {
                   T obj = UnityEngine.Object.Instantiate(_prefab, _parent);
                    obj.gameObject.SetActive(false);
                    _free.Enqueue(obj);
                }
            }

            T objToReturn = _free.Dequeue();
            _inUse.Add(objToReturn);

            return objToReturn;
        }

        public void Return(T go)
        {
            _inUse.Remove(go);

            // Restart runs before requeueing so the next Get receives a reset object; the object
            // is not deactivated here.
            go.Restart();
            _free.Enqueue(go);
        }
    }
}
