// Stand-in for Unity (UnityEngine.ScriptableObject): not the engine; a data object that Resources.FindObjectsOfTypeAll finds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> All = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            // Only the constructor runs here. Unity's CreateInstance also sends Awake and
            // OnEnable.
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Register(instance);
            return instance;
        }

        internal static void Register(ScriptableObject instance)
        {
            All.Add(instance);
        }

        internal static void Forget(ScriptableObject instance)
        {
            if (!ReferenceEquals(instance, null)) All.Remove(instance);
        }
    }
}
