// Stand-in for Unity (UnityEngine) physics: colliders as boxes, layers and Physics.Raycast against them; no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's raycast queries over boxes. LayerMask maps a fixed table of layer names to
    /// bit masks, and each collider type reduces its shape to a local box through LocalBox.
    /// Physics.Raycast gathers hits from every live collider whose layer bit is in the mask and
    /// whose trigger flag passes the query, then keeps the nearest. Nothing is simulated;
    /// transforms are read at query time.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    // Layers of the stand-in scenes: Default 0, the built-in 1-5, Interactable 8, Player Walkable 9, Minimap 10.
    public struct LayerMask
    {
        private static readonly string[] names = BuildNames();

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        private static string[] BuildNames()
        {
            string[] result = new string[32];
            result[0] = "Default";
            result[1] = "TransparentFX";
            result[2] = "Ignore Raycast";
            result[4] = "Water";
            result[5] = "UI";
            result[8] = "Interactable";
            result[9] = "Player Walkable";
            result[10] = "Minimap";
            return result;
        }

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i] != null && names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        /// <summary>
        /// Unity gives the transform of the hit collider's rigidbody when it has one, else the
        /// collider's own; this stub always gives the collider's transform.
        /// </summary>
        public Transform transform { get { return collider != null ? collider.transform : null; } }
        /// <summary>
        /// Only a Rigidbody on the collider's own GameObject is found here; Unity returns the
        /// collider's attached rigidbody, which may sit on a parent.
        /// </summary>
        public Rigidbody rigidbody { get { return collider != null ? collider.GetComponent<Rigidbody>() : null; } }
    }

    // Every collider is treated as a box in its own local space (LocalBox), placed by its Transform's full TRS.
    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool isTrigger { get; set; }

        // World-space axis-aligned box around the collider's local box.
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 center, out Vector3 size);
                return Geometry.WorldBounds(transform, center, size);
            }
        }

        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.one;
        }

        // Ray against the oriented box; false when the ray starts inside or misses within maxDistance.
        internal bool RaycastBox(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            LocalBox(out Vector3 center, out Vector3 size);
            Transform t = transform;
            Vector3 localOrigin = t.InverseTransformPoint(origin);
            // An affine map keeps the ray parameter, so t below is the world distance along a unit direction.
            Vector3 localDir = t.InverseTransformPoint(origin + direction) - localOrigin;
            Vector3 lo = center - size * 0.5f;
            Vector3 hi = center + size * 0.5f;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = localOrigin[axis];
                float d = localDir[axis];
                if (Math.Abs(d) < 1E-12f)
                {
                    if (o < lo[axis] || o > hi[axis]) return false;
                    continue;
                }
                float t1 = (lo[axis] - o) / d;
                float t2 = (hi[axis] - o) / d;
                float sign = -1f;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                    sign = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                    enterSign = sign;
                }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (enterAxis < 0 || enter < 0f || enter > maxDistance) return false;
            Vector3 localNormal = Vector3.zero;
            localNormal[enterAxis] = enterSign;
            hit.distance = enter;
            hit.point = origin + direction * enter;
            hit.normal = (t.rotation * localNormal).normalized;
            hit.collider = this;
            return true;
        }

        // The box's top face in world space (the face whose outward normal points most upward).
        internal void TopFace(out Vector3 faceCenter, out Vector3 axisA, out Vector3 axisB)
        {
            LocalBox(out Vector3 center, out Vector3 size);
            Transform t = transform;
            Vector3 c = t.TransformPoint(center);
            Vector3[] half = new Vector3[3];
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 offset = Vector3.zero;
                offset[axis] = size[axis] * 0.5f;
                half[axis] = t.TransformPoint(center + offset) - c;
            }
            int up = 0;
            float best = -1f;
            for (int axis = 0; axis < 3; axis++)
            {
                float m = half[axis].magnitude;
                float score = m > 0f ? Math.Abs(half[axis].y) / m : 0f;
                if (score > best)
                {
                    best = score;
                    up = axis;
                }
            }
            Vector3 upHalf = half[up].y >= 0f ? half[up] : -half[up];
            faceCenter = c + upHalf;
            axisA = half[(up + 1) % 3];
            axisB = half[(up + 2) % 3];
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = this.size;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        /// <summary>
        /// A sphere becomes the cube around it, so a ray passing near a cube corner hits here
        /// although it would miss the sphere in Unity; capsules are boxed the same way.
        /// </summary>
        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = Vector3.one * (radius * 2f);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = Vector3.one * (radius * 2f);
            size[direction] = Math.Max(height, radius * 2f);
        }
    }

    /// <summary>
    /// An empty type here: Unity's Rigidbody carries mass, velocity and forces and is moved by the
    /// physics simulation, none of which exists in this stub.
    /// </summary>
    public class Rigidbody : Component
    {
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool queriesHitTriggers { get; set; } = true;

        // Transforms are read directly, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return hits;
            bool hitTriggers = query == QueryTriggerInteraction.Collide || (query == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!IsLive(collider)) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                if (collider.RaycastBox(origin, dir, maxDistance, out RaycastHit hit)) hits.Add(hit);
            }
            return hits;
        }

        internal static bool IsLive(Collider collider)
        {
            return collider != null && collider.enabled && collider.gameObject.activeInHierarchy;
        }
    }

    internal static class Geometry
    {
        // World AABB of a local box placed by the transform's full TRS.
        internal static Bounds WorldBounds(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            Vector3 half = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                Vector3 world = t.TransformPoint(corner);
                min = Vector3.Min(min, world);
                max = Vector3.Max(max, world);
            }
            Bounds bounds = new Bounds();
            bounds.SetMinMax(min, max);
            return bounds;
        }
    }
}
