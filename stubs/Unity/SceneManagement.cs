// Stand-in for Unity (UnityEngine.SceneManagement): not the engine; scenes are builder delegates given to StandIn.RegisterScene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handleValue;
        private readonly string nameValue;

        internal Scene(int handle, string name)
        {
            handleValue = handle;
            nameValue = name;
        }

        public int handle
        {
            get { return handleValue; }
        }

        public string name
        {
            get { return nameValue; }
        }

        public bool IsValid()
        {
            return handleValue != 0;
        }

        public bool Equals(Scene other)
        {
            return handleValue == other.handleValue;
        }

        public override bool Equals(object other)
        {
            return other is Scene && Equals((Scene)other);
        }

        public override int GetHashCode()
        {
            return handleValue;
        }

        public static bool operator ==(Scene a, Scene b)
        {
            return a.handleValue == b.handleValue;
        }

        public static bool operator !=(Scene a, Scene b)
        {
            return a.handleValue != b.handleValue;
        }
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad");
        /// <summary>
        /// Before any LoadScene, the active scene here is a fixed Boot scene with handle 1. In
        /// Unity it is the scene the player started with.
        /// </summary>
        private static Scene activeScene = new Scene(1, "Boot");
        private static int lastHandle = 1;

        /// <summary>Raised after each LoadScene, once the scene is built.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return activeScene;
        }

        /// <summary>At once: destroys every scene object that is not DontDestroyOnLoad, makes the scene active, builds it, raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            Action build;
            if (!StandIn.TryGetScene(sceneName, out build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered (StandIn.RegisterScene).");
                return;
            }
            // Unlike Unity, which finishes LoadScene in a later frame, this unloads and builds
            // within the call.
            StandIn.UnloadScene(activeScene);
            activeScene = new Scene(++lastHandle, sceneName);
            if (build != null) build();
            if (sceneLoaded == null) return;
            foreach (Action<Scene, LoadSceneMode> handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    handler(activeScene, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
