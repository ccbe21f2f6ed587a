/*
 * One override of the player's wall layout: a wall piece of one wall style, by piece id, that was
 * added or removed, with its pose relative to the room's wall origin. Stored in the user layout
 * file that WallLayout reads and writes.
 */
using System;

namespace GarreRel.FatePermanentStorage
{
    [Serializable]
    public sealed class WallLayoutEntry
    {
        /// <summary>Piece id: "ring:x:y:Q" or "edge:..." for a default piece, "added:guid" for an inserted one.</summary>
        public string id = "";
        /// <summary>RoomBuilder.WallLayoutStyleKey of the wall style the piece belongs to.</summary>
        public string style = "";
        /// <summary>The piece's WallTypes value.</summary>
        public int type;
        /// <summary>A piece the player inserted; RoomBuilder spawns it again on every build of this style.</summary>
        public bool added;
        /// <summary>A piece the player deleted; it is left out of every build of this style.</summary>
        public bool removed;
        /// <summary>Back to default: RoomBuilder ignores the entry.</summary>
        public bool reset;
        // Position relative to RoomBuilder.WallOrigin.
        public float x;
        public float y;
        public float z;
        // Rotation as Euler angles in degrees.
        public float rx;
        public float ry;
        public float rz;
    }
}
