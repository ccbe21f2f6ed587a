/*
 * Stores data on a wall object: an id, a style key, a type, an added flag, a source prefab and a
 * base world pose.
 */
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    public sealed class WallTileMarker : MonoBehaviour
    {
        public string Id;
        public string StyleKey;
        public int Type;
        public bool Added;
        public GameObject SourcePrefab;
        public Vector3 BaseWorldPosition;
        public Quaternion BaseWorldRotation;
    }
}
