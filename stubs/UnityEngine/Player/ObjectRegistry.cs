// The stand-in's record of live objects: instance ids for JsonUtility, GameObjects for the Find calls and scenes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityStubs
{
    internal static class ObjectRegistry
    {
        private static readonly object s_lock = new object();
        private static readonly Dictionary<int, WeakReference<UnityEngine.Object>> s_byId =
            new Dictionary<int, WeakReference<UnityEngine.Object>>();
        private static int s_registrationsSincePrune;

        // GameObjects in creation order, assets (prefabs of the catalogue) included; destroyed ones are taken out.
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();

        public static void Register(UnityEngine.Object o)
        {
            lock (s_lock)
            {
                s_byId[o.GetInstanceID()] = new WeakReference<UnityEngine.Object>(o);
                if (++s_registrationsSincePrune > 50000)
                {
                    s_registrationsSincePrune = 0;
                    var dead = new List<int>();
                    foreach (var pair in s_byId)
                        if (!pair.Value.TryGetTarget(out _))
                            dead.Add(pair.Key);
                    foreach (int id in dead)
                        s_byId.Remove(id);
                }
            }
        }

        public static UnityEngine.Object FindById(int instanceId)
        {
            lock (s_lock)
            {
                if (s_byId.TryGetValue(instanceId, out var reference) && reference.TryGetTarget(out var o) && !o._destroyed)
                    return o;
                return null;
            }
        }

        public static void AddGameObject(GameObject go)
        {
            lock (s_lock)
                s_gameObjects.Add(go);
        }

        public static void RemoveGameObject(GameObject go)
        {
            lock (s_lock)
                s_gameObjects.Remove(go);
        }

        public static GameObject[] SnapshotGameObjects()
        {
            lock (s_lock)
                return s_gameObjects.ToArray();
        }

        private static bool InLoadedScene(GameObject go) => !go._destroyed && SceneRegistry.IsLoaded(go._sceneHandle);

        public static IEnumerable<UnityEngine.Object> FindObjects(Type type, bool includeInactive)
        {
            bool wantGameObjects = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in SnapshotGameObjects())
            {
                if (!InLoadedScene(go) || (!includeInactive && !go.activeInHierarchy))
                    continue;
                if (wantGameObjects)
                    yield return go;
                foreach (Component c in go._components.ToArray())
                    if (type.IsInstanceOfType(c) && !c._destroyed)
                        yield return c;
            }
        }

        /// <summary>
        /// Only a whole-name match is found, so a path such as "Parent/Child", which Unity's
        /// GameObject.Find follows down the hierarchy, finds nothing here unless some object
        /// carries that exact name.
        /// </summary>
        public static GameObject FindGameObject(string name)
        {
            foreach (GameObject go in SnapshotGameObjects())
                if (InLoadedScene(go) && go.activeInHierarchy && go.name == name)
                    return go;
            return null;
        }

        public static List<GameObject> RootsOfScene(int sceneHandle)
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in SnapshotGameObjects())
                if (!go._destroyed && go._sceneHandle == sceneHandle && go._transform != null && go._transform._parent == null)
                    roots.Add(go);
            return roots;
        }

        public static int RootIndex(GameObject go) => RootsOfScene(go._sceneHandle).IndexOf(go);
    }
}
