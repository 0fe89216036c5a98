// Stand-in for the Unity engine (UnityEngine.dll): UnityEngine.Events and UnityEngine.SceneManagement.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        /// <summary>
        /// This stub's Scene holds only a name; Unity's wraps an engine handle.
        /// </summary>
        readonly string sceneName;
        public Scene(string name) { sceneName = name; }
        public string name { get { return sceneName; } }
    }

    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
    }
}
