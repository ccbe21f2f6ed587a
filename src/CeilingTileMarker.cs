/*
 * Holds a tile's grid cell and its base world position and scale.
 */
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    public sealed class CeilingTileMarker : MonoBehaviour
    {
        public int GridX;
        public int GridZ;
        public Vector3 BaseWorldPosition;
        public Vector3 BaseLocalScale;
    }
}
