// Stand-in for Unity (the engine's player loop): not the engine; the host drives frames, scenes, prefabs, resources and input through this class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>What the host calls to run the stand-in engine.</summary>
    public static class StandIn
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static int deadGameObjects;
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> methods = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly string[] FrameMessages = { "Start", "Update", "LateUpdate" };

        private static HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        private static HashSet<int> pendingButtons = new HashSet<int>();
        private static bool pendingOverUI;
        private static HashSet<KeyCode> frameKeys = new HashSet<KeyCode>();
        private static HashSet<int> frameButtons = new HashSet<int>();
        private static bool frameOverUI;

        /// <summary>Returned by Application.persistentDataPath (created when read).</summary>
        public static string PersistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-standin-persistent");

        /// <summary>Input.mousePosition, in screen pixels; kept until changed.</summary>
        public static Vector3 MousePosition { get; set; } = new Vector3(960f, 540f, 0f);

        // ---- Host API ----

        /// <summary>Input.GetKeyDown(key) is true during the next RunFrame only.</summary>
        public static void PressKey(KeyCode key)
        {
            pendingKeys.Add(key);
        }

        /// <summary>Input.GetMouseButtonDown(button) is true during the next RunFrame only; with overUI, EventSystem.IsPointerOverGameObject() too.</summary>
        public static void PressMouse(int button, bool overUI = false)
        {
            pendingButtons.Add(button);
            if (overUI) pendingOverUI = true;
        }

        /// <summary>One frame: Start (once) and Update, coroutines, LateUpdate, the Destroy queue, then the clock moves on by Time.deltaTime.</summary>
        public static void RunFrame()
        {
            frameKeys = pendingKeys;
            frameButtons = pendingButtons;
            frameOverUI = pendingOverUI;
            pendingKeys = new HashSet<KeyCode>();
            pendingButtons = new HashSet<int>();
            pendingOverUI = false;

            List<Component> ticked = new List<Component>();
            foreach (GameObject go in AllGameObjects())
            {
                if (!go.IsLive) continue;
                foreach (Component c in go.components)
                {
                    if (HasFrameMessages(c.GetType())) ticked.Add(c);
                }
            }
            foreach (Component c in ticked)
            {
                if (!Ticking(c) || c.started) continue;
                c.started = true;
                Send(c, "Start");
            }
            foreach (Component c in ticked)
            {
                if (Ticking(c) && c.started) Send(c, "Update");
            }
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.IsLive) co.Stop();
                else if (co.Ready) co.Step();
            }
            coroutines.RemoveAll(co => co.done);
            foreach (Component c in ticked)
            {
                if (Ticking(c) && c.started) Send(c, "LateUpdate");
            }
            RunDestroyQueue();
            Time.Advance();

            frameKeys.Clear();
            frameButtons.Clear();
            frameOverUI = false;
        }

        /// <summary>A scene for SceneManager.LoadScene(name); build creates its objects (new GameObject lands in it).</summary>
        public static void RegisterScene(string name, Action build)
        {
            scenes[name] = build;
        }

        /// <summary>An asset root: no valid scene, never ticked, no Awake/OnEnable (its Instantiate'd copies get them); children parented under it are assets too.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject go = new GameObject(name);
            go.ownScene = default(Scene);
            return go;
        }

        /// <summary>Makes <paramref name="asset"/> what Resources.Load(path) returns.</summary>
        public static void RegisterResource(string path, Object asset)
        {
            Resources.Registered[path] = asset;
        }

        /// <summary>OnApplicationQuit on every live behaviour, then every scene object destroyed (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            foreach (GameObject go in AllGameObjects())
            {
                if (!go.IsLive) continue;
                foreach (Component c in go.components.ToArray())
                {
                    if (c.enabledState && !c.destroyed) Send(c, "OnApplicationQuit");
                }
            }
            foreach (GameObject go in AllGameObjects())
            {
                if (!go.destroyed && go.transform.parent == null && go.scene.IsValid()) Object.DestroyNow(go);
            }
            coroutines.Clear();
            destroyQueue.Clear();
        }

        // ---- Engine internals ----

        internal static void Register(GameObject go)
        {
            gameObjects.Add(go);
        }

        internal static void Unregister(GameObject go)
        {
            deadGameObjects++;
        }

        /// <summary>A snapshot of every GameObject not destroyed, scene objects and assets, in creation order.</summary>
        internal static List<GameObject> AllGameObjects()
        {
            if (deadGameObjects > 0)
            {
                gameObjects.RemoveAll(go => go.destroyed);
                deadGameObjects = 0;
            }
            return new List<GameObject>(gameObjects);
        }

        internal static List<Object> FindSceneObjects(Type type, bool includeInactive)
        {
            return Find(type, true, includeInactive);
        }

        internal static List<Object> FindAllObjects(Type type)
        {
            return Find(type, false, true);
        }

        private static List<Object> Find(Type type, bool sceneOnly, bool includeInactive)
        {
            List<Object> result = new List<Object>();
            bool wantObjects = type.IsAssignableFrom(typeof(GameObject));
            foreach (GameObject go in AllGameObjects())
            {
                if (sceneOnly && !go.scene.IsValid()) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (wantObjects) result.Add(go);
                foreach (Component c in go.components)
                {
                    if (type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            foreach (ScriptableObject so in ScriptableObject.All)
            {
                if (!so.destroyed && type.IsInstanceOfType(so)) result.Add(so);
            }
            return result;
        }

        internal static void AddCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            destroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        private static void RunDestroyQueue()
        {
            for (int round = 0; round < 100; round++)
            {
                List<Object> due = new List<Object>();
                for (int i = destroyQueue.Count - 1; i >= 0; i--)
                {
                    if (destroyQueue[i].Value > Time.time) continue;
                    due.Insert(0, destroyQueue[i].Key);
                    destroyQueue.RemoveAt(i);
                }
                if (due.Count == 0) return;
                foreach (Object obj in due) Object.DestroyNow(obj);
            }
        }

        internal static bool TryGetScene(string name, out Action build)
        {
            build = null;
            return name != null && scenes.TryGetValue(name, out build);
        }

        /// <summary>Destroys every scene object that is not DontDestroyOnLoad.</summary>
        internal static void UnloadScene(Scene scene)
        {
            // The scene argument is not read. Every root in a valid scene other than
            // DontDestroyOnLoad is destroyed, as when a Single load in Unity closes all open
            // scenes.
            foreach (GameObject go in AllGameObjects())
            {
                if (go.destroyed || go.transform.parent != null) continue;
                Scene own = go.ownScene;
                if (own.IsValid() && own != SceneManager.DontDestroyOnLoadScene) Object.DestroyNow(go);
            }
        }

        private static bool Ticking(Component c)
        {
            return !c.destroyed && c.enabledState && c.owner.IsLive;
        }

        private static bool HasFrameMessages(Type type)
        {
            foreach (string message in FrameMessages)
            {
                if (FindMethod(type, message) != null) return true;
            }
            return false;
        }

        /// <summary>Calls the message method if the component's class (or a base) declares it, any access; errors are logged as Unity does.</summary>
        internal static void Send(Component c, string message)
        {
            MethodInfo method = FindMethod(c.GetType(), message);
            if (method == null) return;
            try
            {
                IEnumerator routine = method.Invoke(c, null) as IEnumerator;
                MonoBehaviour behaviour = c as MonoBehaviour;
                if (routine != null && behaviour != null && !c.destroyed) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>The most derived instance method of that name without parameters, any access.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            Dictionary<string, MethodInfo> table;
            if (!methods.TryGetValue(type, out table))
            {
                table = new Dictionary<string, MethodInfo>();
                methods[type] = table;
            }
            MethodInfo found;
            if (table.TryGetValue(name, out found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            table[name] = found;
            return found;
        }

        internal static bool KeyDown(KeyCode key)
        {
            return frameKeys.Contains(key);
        }

        internal static bool MouseDown(int button)
        {
            return frameButtons.Contains(button);
        }

        internal static bool PointerOverUI
        {
            get { return frameOverUI; }
        }
    }
}
