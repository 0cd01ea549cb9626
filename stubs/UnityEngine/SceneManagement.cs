// Stand-in for Unity's UnityEngine.SceneManagement: scenes by name, loaded through the host's scene table (StandIn.SceneBuilder).
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        readonly string sceneName;

        internal Scene(string name) { sceneName = name; }

        public string name => sceneName;
        /// <summary>
        /// The path is always built from the name under Assets/Scenes in this stub. Unity gives the
        /// scene asset's real path, which can be in any folder.
        /// </summary>
        public string path => sceneName == null ? "" : $"Assets/Scenes/{sceneName}.unity";
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() { var n = sceneName; return n == null ? new GameObject[0] : StandIn.AllRootObjects().Where(g => g.sceneName == n).ToArray(); }
        public void GetRootGameObjects(System.Collections.Generic.List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public override string ToString() => sceneName;
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene(StandIn.ActiveSceneName);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => StandIn.LoadScene(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => StandIn.LoadSceneAsync(sceneName, mode);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => StandIn.UnloadSceneAsync(sceneName);

        internal static void RaiseLoaded(string name, LoadSceneMode mode) => sceneLoaded?.Invoke(new Scene(name), mode);
    }
}
