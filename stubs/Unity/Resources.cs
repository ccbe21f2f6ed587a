// Stand-in for Unity (UnityEngine.Resources): not the engine; assets come from StandIn.RegisterResource and StandIn.CreatePrefab.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The asset registered at <paramref name="path"/>, or a component of that type on a registered GameObject; null when missing.</summary>
        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type type)
        {
            Object asset;
            if (path == null || !Registered.TryGetValue(path, out asset) || asset == null) return null;
            if (type.IsInstanceOfType(asset)) return asset;
            GameObject go = asset as GameObject;
            if (go != null && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        /// <summary>Everything loaded: scene objects (inactive too), prefabs and their parts, ScriptableObjects.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return StandIn.FindAllObjects(type).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.ToArray<T>(StandIn.FindAllObjects(typeof(T)));
        }
    }
}
