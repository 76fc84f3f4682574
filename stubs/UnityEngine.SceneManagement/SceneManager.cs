// Stands in for UnityEngine.SceneManagement: scenes the start registers (UnityStubs.PlayerHost.RegisterScene) are
// loaded and unloaded by the player loop at the start of the next frame, raising their events.
using UnityEngine.Events;
using UnityStubs;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal readonly int _handle;

        internal Scene(int handle)
        {
            _handle = handle;
        }

        public int buildIndex => SceneRegistry.Info(_handle)?.BuildIndex ?? -1;

        public string name => SceneRegistry.Info(_handle)?.Name;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        internal static void RaiseSceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => SceneRegistry.QueueLoad(sceneBuildIndex, mode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) =>
            SceneRegistry.QueueLoad(sceneBuildIndex, mode);

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => SceneRegistry.QueueUnload(sceneBuildIndex);
    }
}
