// Stand-in for Unity (UnityEngine.GameObject): not the engine; hierarchy, components, activation and the lifecycle messages they cause.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformComponent;
        internal Scene ownScene;
        private bool activeSelfValue = true;
        private string tagValue = "Untagged";
        private int layerValue;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transformComponent = new Transform();
            transformComponent.owner = this;
            components.Add(transformComponent);
            ownScene = SceneManager.GetActiveScene();
            StandIn.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public Transform transform
        {
            get { return transformComponent; }
        }

        public int layer
        {
            get { return layerValue; }
            // Any int is stored as the layer here, while Unity accepts only 0 to 31 and reports an
            // error for any other value.
            set { layerValue = value; }
        }

        public string tag
        {
            get { return tagValue; }
            // Any string is kept as the tag here, while Unity throws when the tag is not defined
            // in the project's tag list.
            set { tagValue = value ?? "Untagged"; }
        }

        public bool CompareTag(string tag)
        {
            return tagValue == tag;
        }

        public Scene scene
        {
            get { return transformComponent.root.gameObject.ownScene; }
        }

        public bool activeSelf
        {
            get { return activeSelfValue; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformComponent; t != null; t = t.parentTransform)
                {
                    if (!t.owner.activeSelfValue) return false;
                }
                return true;
            }
        }

        /// <summary>Active in a loaded scene, so it receives messages (assets never do).</summary>
        internal bool IsLive
        {
            get { return !destroyed && activeInHierarchy && scene.IsValid(); }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            activeSelfValue = value;
            SyncSubtree();
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transformComponent;
            if (type == typeof(RectTransform))
            {
                if (!(transformComponent is RectTransform)) ReplaceTransform(new RectTransform());
                return transformComponent;
            }
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                Type required = require.m_Type0;
                if (required != null && GetComponent(required) == null) AddComponent(required);
            }
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (type.IsAbstract || ctor == null) throw new ArgumentException("Cannot add component of type " + type.FullName);
            // Made first and owned, then constructed, so a constructor may already use gameObject and transform.
            Component component = (Component)RuntimeHelpers.GetUninitializedObject(type);
            component.owner = this;
            components.Add(component);
            try
            {
                ctor.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                components.Remove(component);
                throw e.InnerException ?? e;
            }
            SyncComponent(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T) return (T)(object)c;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component c in components)
            {
                if (c is T) result.Add((T)(object)c);
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found, true);
            return found.Count > 0 ? (T)(object)found[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<Component> found = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, found, false);
            T[] result = new T[found.Count];
            for (int i = 0; i < found.Count; i++) result[i] = (T)(object)found[i];
            return result;
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformComponent; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.owner.activeInHierarchy) continue;
                T found = t.owner.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        private bool CollectInChildren(Type type, bool includeInactive, List<Component> found, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (Component c in components)
            {
                if (!type.IsInstanceOfType(c)) continue;
                found.Add(c);
                if (firstOnly) return true;
            }
            foreach (Transform child in transformComponent.children)
            {
                if (!includeInactive && !child.owner.activeSelfValue) continue;
                if (child.owner.CollectInChildren(type, includeInactive, found, firstOnly) && firstOnly) return true;
            }
            return found.Count > 0;
        }

        // ---- Statics ----

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string[] path = name.Trim('/').Split('/');
            foreach (GameObject go in StandIn.AllGameObjects())
            {
                if (!go.activeInHierarchy || !go.scene.IsValid() || go.name != path[path.Length - 1]) continue;
                Transform t = go.transformComponent;
                int i = path.Length - 2;
                while (i >= 0 && t.parentTransform != null && t.parentTransform.name == path[i])
                {
                    t = t.parentTransform;
                    i--;
                }
                if (i < 0 && (!name.StartsWith("/") || t.parentTransform == null)) return go;
            }
            return null;
        }

        /// <summary>A named, active object with a MeshFilter, a MeshRenderer and the matching collider (Cylinder: CapsuleCollider).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            bool tall = type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder;
            Mesh mesh = new Mesh();
            mesh.name = type.ToString();
            // The mesh here holds only a name and bounds, with no vertices, and every primitive
            // other than Capsule and Cylinder gets 1 by 1 by 1 bounds. In Unity, primitives use
            // the built-in meshes, and a Plane is 10 units wide and flat.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, tall ? 2f : 1f, 1f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    // Every type other than Sphere, Capsule and Cylinder gets a BoxCollider here,
                    // while Unity gives Plane and Quad primitives a MeshCollider.
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        // ---- Engine internals ----

        /// <summary>Runs the messages that the current state calls for on this object and every descendant.</summary>
        internal void SyncSubtree()
        {
            List<GameObject> all = new List<GameObject>();
            CollectSubtree(all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components.ToArray()) go.SyncComponent(c);
            }
        }

        internal void SyncComponent(Component c)
        {
            if (c.destroyed || destroyed) return;
            if (IsLive)
            {
                if (!c.awoken)
                {
                    c.awoken = true;
                    StandIn.Send(c, "Awake");
                    if (c.destroyed || !IsLive) return;
                }
                bool wanted = c.MessagesEnabled;
                if (wanted && !c.enabledState)
                {
                    c.enabledState = true;
                    StandIn.Send(c, "OnEnable");
                }
                else if (!wanted && c.enabledState)
                {
                    c.enabledState = false;
                    StandIn.Send(c, "OnDisable");
                }
            }
            else
            {
                if (c.enabledState)
                {
                    c.enabledState = false;
                    StandIn.Send(c, "OnDisable");
                }
                MonoBehaviour behaviour = c as MonoBehaviour;
                if (behaviour != null) behaviour.StopAllCoroutines();
            }
        }

        internal void CollectSubtree(List<GameObject> all)
        {
            all.Add(this);
            foreach (Transform child in transformComponent.children) child.owner.CollectSubtree(all);
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            List<GameObject> all = new List<GameObject>();
            CollectSubtree(all);
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (!c.enabledState) continue;
                    c.enabledState = false;
                    StandIn.Send(c, "OnDisable");
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (c.awoken && !c.destroyed) StandIn.Send(c, "OnDestroy");
                }
            }
            Transform parent = transformComponent.parentTransform;
            if (parent != null)
            {
                parent.children.Remove(transformComponent);
                transformComponent.parentTransform = null;
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.components)
                {
                    c.destroyed = true;
                    MonoBehaviour behaviour = c as MonoBehaviour;
                    if (behaviour != null) behaviour.StopAllCoroutines();
                }
                go.destroyed = true;
                StandIn.Unregister(go);
            }
        }

        internal void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c.enabledState)
            {
                c.enabledState = false;
                StandIn.Send(c, "OnDisable");
            }
            if (c.awoken) StandIn.Send(c, "OnDestroy");
            components.Remove(c);
            c.destroyed = true;
            MonoBehaviour behaviour = c as MonoBehaviour;
            if (behaviour != null) behaviour.StopAllCoroutines();
        }

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = transformComponent;
            replacement.owner = this;
            replacement.localPositionValue = old.localPositionValue;
            replacement.localRotationValue = old.localRotationValue;
            replacement.localScaleValue = old.localScaleValue;
            replacement.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
            {
                List<Transform> siblings = old.parentTransform.children;
                siblings[siblings.IndexOf(old)] = replacement;
            }
            replacement.children.AddRange(old.children);
            foreach (Transform child in replacement.children) child.parentTransform = replacement;
            old.children.Clear();
            old.parentTransform = null;
            components[components.IndexOf(old)] = replacement;
            transformComponent = replacement;
            old.destroyed = true;
        }

        /// <summary>Copies this hierarchy without running any message; <paramref name="map"/> gets original to copy for objects and components.</summary>
        internal GameObject CloneHierarchy(Dictionary<Object, Object> map)
        {
            List<KeyValuePair<GameObject, GameObject>> pairs = new List<KeyValuePair<GameObject, GameObject>>();
            GameObject root = CloneShell(null, map, pairs);
            foreach (KeyValuePair<GameObject, GameObject> pair in pairs)
            {
                foreach (Component source in pair.Key.components)
                {
                    if (source is Transform) continue;
                    Component copy = (Component)RuntimeHelpers.GetUninitializedObject(source.GetType());
                    copy.InitObject();
                    copy.owner = pair.Value;
                    pair.Value.components.Add(copy);
                    map[source] = copy;
                }
            }
            foreach (KeyValuePair<GameObject, GameObject> pair in pairs)
            {
                foreach (Component source in pair.Key.components)
                {
                    if (source is Transform) continue;
                    Component copy = (Component)map[source];
                    CopyFields(source, copy, map);
                    Behaviour behaviour = source as Behaviour;
                    if (behaviour != null) ((Behaviour)copy).enabledValue = behaviour.enabledValue;
                }
            }
            return root;
        }

        private GameObject CloneShell(Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<GameObject, GameObject>> pairs)
        {
            GameObject copy = new GameObject(name);
            copy.activeSelfValue = activeSelfValue;
            copy.layerValue = layerValue;
            copy.tagValue = tagValue;
            Transform source = transformComponent;
            if (source is RectTransform)
            {
                copy.ReplaceTransform(new RectTransform());
                CopyFields(source, copy.transformComponent, map);
            }
            Transform target = copy.transformComponent;
            target.localPositionValue = source.localPositionValue;
            target.localRotationValue = source.localRotationValue;
            target.localScaleValue = source.localScaleValue;
            if (parent != null)
            {
                target.parentTransform = parent;
                parent.children.Add(target);
            }
            map[this] = copy;
            map[source] = target;
            pairs.Add(new KeyValuePair<GameObject, GameObject>(this, copy));
            foreach (Transform child in source.children) child.owner.CloneShell(target, map, pairs);
            return copy;
        }
    }
}
