// The scenes of the build as the start registers them, the loaded ones, and the loads and unloads in waiting.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStubs
{
    internal static class SceneRegistry
    {
        // GameObjects that belong to no scene: the prefabs of the asset catalogue.
        public const int AssetHandle = -1;
        public const int DontDestroyOnLoadHandle = -2;

        internal sealed class SceneInfo
        {
            public int Handle;
            public int BuildIndex;
            public string Name;
            public bool Loaded;
        }

        private static readonly Dictionary<int, (string name, Action create)> s_buildScenes =
            new Dictionary<int, (string, Action)>();

        private static readonly List<SceneInfo> s_loaded = new List<SceneInfo>();
        private static readonly SceneInfo s_dontDestroyOnLoad =
            new SceneInfo { Handle = DontDestroyOnLoadHandle, BuildIndex = -1, Name = "DontDestroyOnLoad", Loaded = true };
        private static int s_nextHandle = 1;
        private static int s_activeHandle;
        private static int s_loadingHandle;

        static SceneRegistry()
        {
            // Until the first scene loads, objects go to an untitled scene, as in an empty player.
            var untitled = new SceneInfo { Handle = s_nextHandle++, BuildIndex = -1, Name = "", Loaded = true };
            s_loaded.Add(untitled);
            s_activeHandle = untitled.Handle;
        }

        public static int ActiveHandle => s_activeHandle;

        public static int SceneForNewObjects => s_loadingHandle != 0 ? s_loadingHandle : s_activeHandle;

        public static SceneInfo Info(int handle)
        {
            if (handle == DontDestroyOnLoadHandle)
                return s_dontDestroyOnLoad;
            foreach (SceneInfo s in s_loaded)
                if (s.Handle == handle)
                    return s;
            return null;
        }

        // Objects of a scene being built count as loaded, so the scene's Awake calls find one another.
        public static bool IsLoaded(int handle) => handle != AssetHandle && Info(handle) != null;

        public static void Register(int buildIndex, string name, Action create) => s_buildScenes[buildIndex] = (name, create);

        /// <summary>
        /// The whole load runs in one step at the next FrameQueue.RunDue, so the operation
        /// completes then, where Unity can spread an async scene load over several frames.
        /// </summary>
        public static AsyncOperation QueueLoad(int buildIndex, LoadSceneMode mode)
        {
            if (!s_buildScenes.ContainsKey(buildIndex))
            {
                Debug.LogError($"Scene with build index: {buildIndex} couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var operation = new AsyncOperation();
            FrameQueue.Enqueue(() =>
            {
                LoadNow(buildIndex, mode);
                operation.Complete();
            });
            return operation;
        }

        public static AsyncOperation QueueUnload(int buildIndex)
        {
            SceneInfo scene = s_loaded.Find(s => s.BuildIndex == buildIndex);
            // Unity refuses to unload a scene that is not loaded, or the last one, and gives no operation.
            if (scene == null || s_loaded.Count < 2)
                return null;
            var operation = new AsyncOperation();
            FrameQueue.Enqueue(() =>
            {
                if (s_loaded.Contains(scene))
                    Unload(scene);
                operation.Complete();
            });
            return operation;
        }

        public static void LoadNow(int buildIndex, LoadSceneMode mode)
        {
            if (!s_buildScenes.TryGetValue(buildIndex, out var build))
            {
                Debug.LogError($"Scene with build index: {buildIndex} couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (mode == LoadSceneMode.Single)
                foreach (SceneInfo old in s_loaded.ToArray())
                    Unload(old);

            var scene = new SceneInfo { Handle = s_nextHandle++, BuildIndex = buildIndex, Name = build.name };
            s_loaded.Add(scene);
            if (mode == LoadSceneMode.Single || s_activeHandle == 0)
                s_activeHandle = scene.Handle;

            int outerLoading = s_loadingHandle;
            s_loadingHandle = scene.Handle;
            Lifecycle.Suspend();
            try
            {
                build.create?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_loadingHandle = outerLoading;
                Lifecycle.Resume();
            }
            scene.Loaded = true;
            SceneManager.RaiseSceneLoaded(new Scene(scene.Handle), mode);
        }

        private static void Unload(SceneInfo scene)
        {
            foreach (GameObject root in ObjectRegistry.RootsOfScene(scene.Handle))
                if (!root._destroyed)
                    Lifecycle.DestroyNow(root);
            scene.Loaded = false;
            s_loaded.Remove(scene);
            if (s_activeHandle == scene.Handle)
                s_activeHandle = s_loaded.Count > 0 ? s_loaded[0].Handle : 0;
            SceneManager.RaiseSceneUnloaded(new Scene(scene.Handle));
        }
    }

    // Work the player loop carries out at the start of the next frame: scene loads, asset loads, completions.
    internal static class FrameQueue
    {
        private static readonly object s_lock = new object();
        private static List<Action> s_queue = new List<Action>();

        public static void Enqueue(Action action)
        {
            lock (s_lock)
                s_queue.Add(action);
        }

        public static void RunDue()
        {
            List<Action> due;
            lock (s_lock)
            {
                due = s_queue;
                s_queue = new List<Action>();
            }
            foreach (Action action in due)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
