// Stand-in for Unity (UnityEngine.Object): not the engine; Unity null, deferred Destroy, Instantiate by reflection, object finds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;

        private int instanceId;
        private string objectName;
        internal bool destroyed;

        public Object()
        {
            InitObject();
        }

        internal void InitObject()
        {
            instanceId = ++nextInstanceId;
            destroyed = false;
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName()
        {
            return objectName ?? "";
        }

        internal virtual void SetName(string value)
        {
            objectName = value;
        }

        public int GetInstanceID()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (other != null && o == null) return false;
            return this == o;
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null);
            bool bNull = ReferenceEquals(b, null);
            if (aNull && bNull) return true;
            if (bNull) return a.destroyed;
            if (aNull) return b.destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.destroyed;
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            StandIn.QueueDestroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            StandIn.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.DestroyHierarchy();
                return;
            }
            Component component = obj as Component;
            if (component != null)
            {
                if (component is Transform)
                {
                    Debug.LogError("Can't destroy Transform component of '" + component.name + "'. Destroy the game object instead.");
                    return;
                }
                component.gameObject.DestroyComponent(component);
                return;
            }
            obj.destroyed = true;
            ScriptableObject.Forget(obj as ScriptableObject);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component) go = ((Component)target).gameObject;
            if (go == null) return;
            Transform root = go.transform.root;
            if (!root.gameObject.scene.IsValid()) return;
            root.gameObject.ownScene = SceneManager.DontDestroyOnLoadScene;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneObject(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)CloneObject(original, parent, instantiateInWorldSpace, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)CloneObject(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneObject(original, parent, false, true, position, rotation);
        }

        private static Object CloneObject(Object original, Transform parent, bool worldStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject;
            Component sourceComponent = original as Component;
            if (sourceComponent != null) sourceGo = sourceComponent.gameObject;
            if (sourceGo != null)
            {
                Dictionary<Object, Object> map = new Dictionary<Object, Object>();
                GameObject clone = sourceGo.CloneHierarchy(map);
                clone.name = sourceGo.name + "(Clone)";
                Transform src = sourceGo.transform;
                Transform dst = clone.transform;
                Vector3 localScale = dst.localScale;
                if (setPose)
                {
                    dst.localPosition = position;
                    dst.localRotation = rotation;
                }
                else if (parent == null || worldStays)
                {
                    dst.localPosition = src.position;
                    dst.localRotation = src.rotation;
                    if (worldStays) dst.localScale = src.lossyScale;
                }
                if (parent != null)
                {
                    dst.SetParentNoSync(parent, setPose || worldStays);
                    if (setPose) dst.localScale = localScale;
                }
                else
                {
                    clone.ownScene = SceneManager.GetActiveScene();
                }
                clone.SyncSubtree();
                return sourceComponent != null ? map[sourceComponent] : clone;
            }
            ScriptableObject so = original as ScriptableObject;
            if (so != null)
            {
                ScriptableObject copy = (ScriptableObject)RuntimeHelpers.GetUninitializedObject(original.GetType());
                copy.InitObject();
                CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                ScriptableObject.Register(copy);
                return copy;
            }
            Object other = (Object)original.MemberwiseClone();
            other.InitObject();
            other.name = original.name + "(Clone)";
            return other;
        }

        /// <summary>Copies every instance field except the engine's own bookkeeping, remapping engine references found in <paramref name="map"/>.</summary>
        internal static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject)) continue;
                // Every instance field is copied, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields and leaves the others at the
                // values the new instance starts with.
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsLiteral) continue;
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            Object engineObject = value as Object;
            if (engineObject != null)
            {
                Object mapped;
                if (map != null && map.TryGetValue(engineObject, out mapped)) return mapped;
                return value;
            }
            // Delegate fields come out null in the clone, and the other fields keep whatever this
            // method returns.
            if (value is Delegate) return null;
            Array array = value as Array;
            if (array != null)
            {
                // Array.Clone is a shallow copy, so only engine objects found in the map are
                // swapped. An element that is an instance of a plain serializable class stays
                // shared between the original and the clone. Unity's Instantiate gives the clone
                // its own copies of serialized class instances.
                Array copy = (Array)array.Clone();
                if (map != null && copy.Rank == 1 && !copy.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                }
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                bool remap = !type.GetGenericArguments()[0].IsValueType;
                foreach (object item in (IList)value) list.Add(remap ? CopyValue(item, map) : item);
                return list;
            }
            // Any other reference value is shared with the original rather than copied, including
            // a serializable class instance or a collection that is not a List. Unity instead
            // deep-copies serialized class instances through its serializer.
            return value;
        }

        // ---- Finds ----

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return ToArray<T>(StandIn.FindSceneObjects(typeof(T), false));
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return ToArray<T>(StandIn.FindSceneObjects(typeof(T), includeInactive));
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return StandIn.FindSceneObjects(type, false).ToArray();
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return StandIn.FindSceneObjects(type, includeInactive).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            List<Object> found = StandIn.FindSceneObjects(typeof(T), false);
            return found.Count > 0 ? (T)found[0] : null;
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            List<Object> found = StandIn.FindSceneObjects(typeof(T), includeInactive);
            return found.Count > 0 ? (T)found[0] : null;
        }

        internal static T[] ToArray<T>(List<Object> list)
        {
            T[] result = new T[list.Count];
            for (int i = 0; i < list.Count; i++) result[i] = (T)(object)list[i];
            return result;
        }
    }

    /// <summary>AddComponent adds these component types first (a RectTransform replaces the Transform).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        /// <summary>
        /// Only the single-type constructor exists in this stub. Unity's RequireComponent also has
        /// constructors taking two or three types, stored in m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }
}
