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
        private readonly int buildIndexValue;

        internal Scene(int handle, string name, int buildIndex)
        {
            handleValue = handle;
            nameValue = name;
            buildIndexValue = buildIndex;
        }

        public int handle
        {
            get { return handleValue; }
        }

        public string name
        {
            get { return nameValue; }
        }

        public int buildIndex
        {
            get { return handleValue == 0 ? -1 : buildIndexValue; }
        }

        public bool isLoaded
        {
            get { return handleValue != 0 && (handleValue == SceneManager.GetActiveScene().handleValue || handleValue == SceneManager.DontDestroyOnLoadScene.handleValue); }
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
        internal static readonly Scene DontDestroyOnLoadScene = new Scene(-1, "DontDestroyOnLoad", -1);
        private static Scene activeScene = new Scene(1, "Boot", 0);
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
            int buildIndex;
            Action build;
            if (!StandIn.TryGetScene(sceneName, out build, out buildIndex))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered (StandIn.RegisterScene).");
                return;
            }
            StandIn.UnloadScene(activeScene);
            activeScene = new Scene(++lastHandle, sceneName, buildIndex);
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
