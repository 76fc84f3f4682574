// The player loop's part for scripts: Awake/OnEnable when an object comes alive, Start, Update, LateUpdate,
// OnDisable, and the deferred Destroy with OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Message = UnityStubs.MessageSet.Message;

namespace UnityStubs
{
    internal static class Lifecycle
    {
        // Scripts on scene objects in the order they were added.
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static bool s_behavioursHaveDestroyed;

        // While a scene is built or a hierarchy cloned, Awake/OnEnable wait until the whole is in place.
        private static int s_suspendDepth;
        private static readonly List<MonoBehaviour> s_pending = new List<MonoBehaviour>();

        private static readonly List<UnityEngine.Object> s_destroyQueue = new List<UnityEngine.Object>();
        private static readonly List<(UnityEngine.Object target, float time)> s_delayedDestroys =
            new List<(UnityEngine.Object, float)>();

        private static readonly Dictionary<Type, int> s_executionOrders = new Dictionary<Type, int>();

        private static int ExecutionOrder(Type type)
        {
            if (!s_executionOrders.TryGetValue(type, out int order))
            {
                var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
                order = attribute?.order ?? 0;
                s_executionOrders[type] = order;
            }
            return order;
        }

        private static MessageSet Messages(Behaviour b) => b._messages ??= new MessageSet(b);

        private static bool IsAsset(GameObject go) => go._sceneHandle == SceneRegistry.AssetHandle;

        public static void Suspend() => s_suspendDepth++;

        public static void Resume()
        {
            if (--s_suspendDepth > 0)
                return;
            while (s_pending.Count > 0)
            {
                MonoBehaviour[] pending = s_pending.OrderBy(b => ExecutionOrder(b.GetType())).ToArray();
                s_pending.Clear();
                foreach (MonoBehaviour b in pending)
                    if (!b._destroyed && b._gameObject.activeInHierarchy)
                        Activate(b);
            }
        }

        public static void ComponentAdded(Component component)
        {
            if (!(component is MonoBehaviour b) || IsAsset(component._gameObject))
                return;
            // Scripts run in DefaultExecutionOrder order, then in the order they were added.
            int order = ExecutionOrder(b.GetType());
            int at = s_behaviours.Count;
            while (at > 0 && ExecutionOrder(s_behaviours[at - 1].GetType()) > order)
                at--;
            s_behaviours.Insert(at, b);
            if (s_suspendDepth > 0)
                s_pending.Add(b);
            else if (b._gameObject.activeInHierarchy)
                Activate(b);
        }

        // Awake once, then OnEnable if the script is enabled and still alive.
        private static void Activate(MonoBehaviour b)
        {
            if (!b._awoken)
            {
                b._awoken = true;
                Messages(b).Send(Message.Awake);
            }
            if (b._enabled && !b._enableCalled && !b._destroyed && b._gameObject.activeInHierarchy)
            {
                b._enableCalled = true;
                Messages(b).Send(Message.OnEnable);
            }
        }

        private static void Deactivate(MonoBehaviour b)
        {
            if (!b._enableCalled)
                return;
            b._enableCalled = false;
            Messages(b).Send(Message.OnDisable);
        }

        public static void OnActiveInHierarchyChanged(GameObject go, bool nowActive)
        {
            if (IsAsset(go))
                return;
            var affected = new List<GameObject>();
            Collect(go, affected);
            foreach (GameObject node in affected)
            {
                foreach (Component c in node._components.ToArray())
                {
                    if (!(c is MonoBehaviour b) || b._destroyed)
                        continue;
                    if (nowActive)
                    {
                        if (s_suspendDepth > 0)
                            s_pending.Add(b);
                        else if (node.activeInHierarchy)
                            Activate(b);
                    }
                    else
                    {
                        Deactivate(b);
                        b.StopAllCoroutines();
                    }
                }
            }
        }

        // The node and those below it whose activeInHierarchy follows from it.
        private static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go._transform._children.ToArray())
                if (child._gameObject._activeSelf)
                    Collect(child._gameObject, into);
        }

        public static void OnEnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour b) || b._gameObject == null || IsAsset(b._gameObject) || b._destroyed)
                return;
            if (!b._gameObject.activeInHierarchy)
                return;
            if (b._enabled)
            {
                if (s_suspendDepth > 0)
                    s_pending.Add(b);
                else
                    Activate(b);
            }
            else
                Deactivate(b);
        }

        public static void ScriptableObjectCreated(ScriptableObject so)
        {
            var messages = new MessageSet(so);
            messages.Send(Message.Awake);
            so._enableCalled = true;
            messages.Send(Message.OnEnable);
        }

        // --- the frame ---

        private static MonoBehaviour[] Snapshot() => s_behaviours.ToArray();

        public static void RunStart()
        {
            foreach (MonoBehaviour b in Snapshot())
            {
                if (b._started || !b._enableCalled || !b.isActiveAndEnabled)
                    continue;
                b._started = true;
                Messages(b).Send(Message.Start);
            }
        }

        public static void RunUpdate() => RunPerFrame(Message.Update);

        public static void RunLateUpdate() => RunPerFrame(Message.LateUpdate);

        private static void RunPerFrame(Message message)
        {
            foreach (MonoBehaviour b in Snapshot())
            {
                if (!b._started || !b._enableCalled || !b.isActiveAndEnabled)
                    continue;
                MessageSet messages = Messages(b);
                if (messages.Has(message))
                    messages.Send(message);
            }
        }

        // --- Destroy ---

        public static void ScheduleDestroy(UnityEngine.Object target, float delay)
        {
            if (delay > 0f)
                s_delayedDestroys.Add((target, Time.time + delay));
            else if (!s_destroyQueue.Contains(target))
                s_destroyQueue.Add(target);
        }

        // At the end of the frame: the objects Destroy was called on go, with OnDisable and OnDestroy.
        public static void RunDestroys()
        {
            for (int i = s_delayedDestroys.Count - 1; i >= 0; i--)
            {
                if (s_delayedDestroys[i].time <= Time.time)
                {
                    s_destroyQueue.Add(s_delayedDestroys[i].target);
                    s_delayedDestroys.RemoveAt(i);
                }
            }
            while (s_destroyQueue.Count > 0)
            {
                UnityEngine.Object[] queue = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (UnityEngine.Object o in queue)
                    if (!o._destroyed)
                        DestroyNow(o);
            }
            if (s_behavioursHaveDestroyed)
            {
                s_behaviours.RemoveAll(b => b._destroyed);
                s_behavioursHaveDestroyed = false;
            }
        }

        public static void DestroyNow(UnityEngine.Object target)
        {
            switch (target)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                // No RequireComponent check happens here; Unity refuses to destroy a component
                // that another component on the same GameObject requires, and logs an error.
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    if (so._enableCalled)
                    {
                        so._enableCalled = false;
                        var messages = new MessageSet(so);
                        messages.Send(Message.OnDisable);
                        messages.Send(Message.OnDestroy);
                    }
                    so._destroyed = true;
                    break;
                default:
                    target._destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour b)
            {
                Deactivate(b);
                if (b._awoken)
                    Messages(b).Send(Message.OnDestroy);
                b.StopAllCoroutines();
                s_behavioursHaveDestroyed = true;
            }
            c._destroyed = true;
            c._gameObject?.DetachComponent(c);
        }

        private static void DestroyGameObject(GameObject go)
        {
            var nodes = new List<GameObject>();
            CollectAll(go, nodes);
            foreach (GameObject node in nodes)
                foreach (Component c in node._components.ToArray())
                    if (c is MonoBehaviour b)
                        Deactivate(b);
            foreach (GameObject node in nodes)
            {
                foreach (Component c in node._components.ToArray())
                {
                    if (c is MonoBehaviour b && b._awoken && !b._destroyed)
                        Messages(b).Send(Message.OnDestroy);
                }
            }
            foreach (GameObject node in nodes)
            {
                foreach (Component c in node._components)
                {
                    if (c is MonoBehaviour b)
                    {
                        b.StopAllCoroutines();
                        s_behavioursHaveDestroyed = true;
                    }
                    c._destroyed = true;
                }
                node._destroyed = true;
                ObjectRegistry.RemoveGameObject(node);
            }
            go._transform?.DetachFromParent();
        }

        private static void CollectAll(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go._transform._children.ToArray())
                CollectAll(child._gameObject, into);
        }
    }
}
