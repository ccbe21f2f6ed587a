/*
 * Plain data holders for a built storage room: its root object, spawn point, exit door, navmesh
 * surface, proxy stash and chest placements.
 */
using Tableflip;
using Unity.AI.Navigation;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using I2.Loc;

namespace GarreRel.FatePermanentStorage
{
    internal sealed class ChestAnchor
    {
        /// <summary>
        /// Stored in local space, meaning relative to a parent transform rather than in world
        /// coordinates.
        /// </summary>
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
    }

    internal sealed class BuiltRoom
    {
        public GameObject Root;
        public Vector3 Spawn;
        public GameObject ExitDoor;
        public NavMeshSurface Surface;
        public Stash Proxy;
        public List<ChestAnchor> Chests = new List<ChestAnchor>();
    }
}
