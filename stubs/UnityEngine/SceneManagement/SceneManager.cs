// Stand-in for the Unity engine's scene manager: loading a scene makes it the active scene and
// raises sceneLoaded.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        public string name;

        /// <summary>False for an object outside every scene, as a prefab asset is.</summary>
        public bool IsValid() { return name != null; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The scene Instantiate puts its copies in; the last one loaded.</summary>
        internal static Scene ActiveScene = new Scene { name = "" };

        internal static void ResetState() { sceneLoaded = null; ActiveScene = new Scene { name = "" }; }

        public static void LoadScene(string sceneName)
        {
            ActiveScene = new Scene { name = sceneName };
            if (sceneLoaded != null) sceneLoaded(ActiveScene, LoadSceneMode.Single);
        }
    }
}
