// Stand-in for Unity's scene management: LoadScene destroys what is not kept and builds the named scene with the
// builder that the example registered, at the end of the frame, then raises sceneLoaded.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        internal static string pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        // the example registers how each scene is built
        public static void Register(string scene, Action build) => builders[scene] = build;

        public static void LoadScene(string sceneName) => pending = sceneName;

        internal static void Load()
        {
            string scene = pending;
            pending = null;
            Engine.LoadScene(builders[scene]);
            sceneLoaded?.Invoke(new Scene { name = scene }, LoadSceneMode.Single);
        }
    }
}
