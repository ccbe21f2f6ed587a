// Stand-in for Unity navigation (UnityEngine.AI, Unity.AI.Navigation): the "NavMesh" is the top faces of collider boxes; no path finding.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry
    {
        RenderMeshes = 0,
        PhysicsColliders = 1
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public class NavMeshAgent : Behaviour
    {
        public int agentTypeID { get; set; }
    }

    // A walkable face: a parallelogram around center spanned by +-axisA and +-axisB.
    internal struct NavMeshFace
    {
        public Vector3 center;
        public Vector3 axisA;
        public Vector3 axisB;

        public Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 d = point - center;
            return center + axisA * Along(d, axisA) + axisB * Along(d, axisB);
        }

        private static float Along(Vector3 d, Vector3 axis)
        {
            float sqr = axis.sqrMagnitude;
            return sqr > 0f ? Mathf.Clamp(Vector3.Dot(d, axis) / sqr, -1f, 1f) : 0f;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal const int WalkableLayer = 9;
        private const float MaxSlope = 45f;

        // Baked surfaces and the faces gathered at their last BuildNavMesh, matched by reference.
        private static readonly List<KeyValuePair<Unity.AI.Navigation.NavMeshSurface, List<NavMeshFace>>> baked = new List<KeyValuePair<Unity.AI.Navigation.NavMeshSurface, List<NavMeshFace>>>();

        internal static void SetData(Unity.AI.Navigation.NavMeshSurface surface, List<NavMeshFace> faces)
        {
            baked.RemoveAll(pair => ReferenceEquals(pair.Key, surface));
            if (faces != null) baked.Add(new KeyValuePair<Unity.AI.Navigation.NavMeshSurface, List<NavMeshFace>>(surface, faces));
        }

        // The top face of a collider's box, or false when it is steeper than an agent can walk.
        internal static bool TryTopFace(Collider collider, out NavMeshFace face)
        {
            collider.TopFace(out face.center, out face.axisA, out face.axisB);
            Vector3 normal = Vector3.Cross(face.axisA, face.axisB).normalized;
            return Math.Abs(normal.y) >= Mathf.Cos(MaxSlope * Mathf.Deg2Rad);
        }

        // Faces of surfaces that are still alive and enabled, plus the top of every live collider on the "Player Walkable" layer.
        private static List<NavMeshFace> CurrentFaces()
        {
            List<NavMeshFace> faces = new List<NavMeshFace>();
            baked.RemoveAll(pair => pair.Key == null);
            foreach (KeyValuePair<Unity.AI.Navigation.NavMeshSurface, List<NavMeshFace>> pair in baked)
            {
                if (pair.Key.enabled && pair.Key.gameObject.activeInHierarchy) faces.AddRange(pair.Value);
            }
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!Physics.IsLive(collider) || collider.isTrigger || collider.gameObject.layer != WalkableLayer) continue;
                if (TryTopFace(collider, out NavMeshFace face)) faces.Add(face);
            }
            return faces;
        }

        /// <summary>
        /// The areaMask argument is ignored and every face counts, unlike Unity, which samples only
        /// polygons whose area is in the mask; the faces here are the colliders' box tops, not a
        /// baked mesh.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            bool found = false;
            foreach (NavMeshFace face in CurrentFaces())
            {
                Vector3 point = face.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance > maxDistance || (found && distance >= hit.distance)) continue;
                hit = new NavMeshHit { position = point, distance = distance };
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Any id, known or not, gets the same radius 0.5 and height 2 here, whereas Unity returns
        /// the settings configured for that agent type.
        /// </summary>
        public static NavMeshBuildSettings GetSettingsByID(int agentTypeID)
        {
            return new NavMeshBuildSettings { agentTypeID = agentTypeID, agentRadius = 0.5f, agentHeight = 2f };
        }

        // Two triangles per walkable face.
        public static NavMeshTriangulation CalculateTriangulation()
        {
            // Every areas entry stays 0 in this stub, whereas Unity fills it with each triangle's
            // area index.
            List<NavMeshFace> faces = CurrentFaces();
            Vector3[] vertices = new Vector3[faces.Count * 4];
            int[] indices = new int[faces.Count * 6];
            int[] areas = new int[faces.Count * 2];
            for (int i = 0; i < faces.Count; i++)
            {
                NavMeshFace f = faces[i];
                vertices[i * 4] = f.center - f.axisA - f.axisB;
                vertices[i * 4 + 1] = f.center + f.axisA - f.axisB;
                vertices[i * 4 + 2] = f.center + f.axisA + f.axisB;
                vertices[i * 4 + 3] = f.center - f.axisA + f.axisB;
                int[] quad = { 0, 1, 2, 0, 2, 3 };
                for (int k = 0; k < 6; k++) indices[i * 6 + k] = i * 4 + quad[k];
            }
            return new NavMeshTriangulation { vertices = vertices, indices = indices, areas = areas };
        }
    }
}

namespace Unity.AI.Navigation
{
    public enum CollectObjects
    {
        All = 0,
        Volume = 1,
        Children = 2,
        MarkedWithModifier = 3
    }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
        public LayerMask layerMask { get; set; } = ~0;

        // Snapshots the top faces of the live, solid colliders (of this hierarchy for Children, else of the loaded scenes) on layerMask.
        public void BuildNavMesh()
        {
            // useGeometry, agentTypeID and the Volume and MarkedWithModifier choices are ignored
            // here. Colliders are always read, and any setting but Children takes the whole scene.
            // Unity's NavMeshSurface honours all of these settings.
            Collider[] colliders = collectObjects == CollectObjects.Children ? GetComponentsInChildren<Collider>() : UnityEngine.Object.FindObjectsOfType<Collider>();
            List<NavMeshFace> faces = new List<NavMeshFace>();
            foreach (Collider collider in colliders)
            {
                if (!Physics.IsLive(collider) || collider.isTrigger || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (NavMesh.TryTopFace(collider, out NavMeshFace face)) faces.Add(face);
            }
            NavMesh.SetData(this, faces);
        }
    }
}
