/*
 * Stand-in for Unity's scene manager (UnityEngine.SceneManagement): the active scene, the
 * sceneLoaded event, and the load that the game stand-in calls.
 */
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        private static Scene _activeScene;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return _activeScene;
        }

        /// <summary>
        /// Makes the scene active and raises sceneLoaded at once.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            _activeScene = new Scene { name = sceneName };
            sceneLoaded?.Invoke(_activeScene, LoadSceneMode.Single);
        }
    }
}
