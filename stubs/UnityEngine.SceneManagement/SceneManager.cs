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

        public int handle => _handle;

        public int buildIndex => SceneRegistry.Info(_handle)?.BuildIndex ?? -1;

        public string name => SceneRegistry.Info(_handle)?.Name;

        public bool isLoaded => SceneRegistry.Info(_handle)?.Loaded ?? false;

        public bool IsValid() => SceneRegistry.Info(_handle) != null;

        public GameObject[] GetRootGameObjects() => ObjectRegistry.RootsOfScene(_handle).ToArray();

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;

        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;

        public override bool Equals(object other) => other is Scene s && s._handle == _handle;

        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        internal static void RaiseSceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

        public static Scene GetActiveScene() => new Scene(SceneRegistry.ActiveHandle);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => SceneRegistry.QueueLoad(sceneBuildIndex, mode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) =>
            SceneRegistry.QueueLoad(sceneBuildIndex, mode);

        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => SceneRegistry.QueueUnload(sceneBuildIndex);
    }
}
