// Stand-in for Unity (UnityEngine Application, Time, Input, KeyCode, Screen, GUIUtility, Camera, Debug): not the engine; values come from StandIn.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>StandIn.PersistentDataPath, created if missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = StandIn.PersistentDataPath;
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    /// <summary>The frame clock: StandIn.RunFrame advances it by a fixed 1/60 s.</summary>
    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>
        /// Fixed at 1/60 however much time passes, unlike Unity, where deltaTime is the measured
        /// frame time scaled by Time.timeScale.
        /// </summary>
        public static float deltaTime
        {
            get { return 1f / 60f; }
        }

        public static float unscaledDeltaTime
        {
            get { return 1f / 60f; }
        }

        internal static void Advance()
        {
            frameCount++;
            time += deltaTime;
            unscaledTime += unscaledDeltaTime;
        }
    }

    /// <summary>Legacy input: what StandIn.PressKey / PressMouse / MousePosition set for the frame.</summary>
    public static class Input
    {
        public static Vector3 mousePosition
        {
            get { return StandIn.MousePosition; }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return StandIn.KeyDown(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return StandIn.MouseDown(button);
        }

    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the current window or display size.
        /// </summary>
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard, kept in memory.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    /// <summary>Unity's log: written to standard error.</summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine("[Unity] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.Error.WriteLine("[Unity warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("[Unity error] " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine("[Unity exception] " + exception);
        }
    }

    /// <summary>A pinhole camera: vertical fieldOfView over a Screen.width x Screen.height screen.</summary>
    public class Camera : Behaviour
    {
        private static Camera cachedMain;

        public float fieldOfView { get; set; } = 60f;

        public float aspect
        {
            get { return (float)Screen.width / Screen.height; }
        }

        /// <summary>The first enabled Camera on an active scene object tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                if (cachedMain != null && cachedMain.enabled && cachedMain.gameObject.IsLive && cachedMain.CompareTag("MainCamera")) return cachedMain;
                cachedMain = null;
                foreach (GameObject go in StandIn.AllGameObjects())
                {
                    if (go.tag != "MainCamera" || !go.IsLive) continue;
                    Camera camera = go.GetComponent<Camera>();
                    if (camera == null || !camera.enabled) continue;
                    cachedMain = camera;
                    break;
                }
                return cachedMain;
            }
        }

        /// <summary>
        /// The ray starts at the camera position, not on the near clip plane as in Unity.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            float x = (position.x / Screen.width * 2f - 1f) * tan * aspect;
            float y = (position.y / Screen.height * 2f - 1f) * tan;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        /// <summary>Pixels, with z = depth along the camera's forward axis.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
            float depth = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            float x = (local.x / (depth * tan * aspect) + 1f) * 0.5f * Screen.width;
            float y = (local.y / (depth * tan) + 1f) * 0.5f * Screen.height;
            return new Vector3(x, y, local.z);
        }
    }
}
