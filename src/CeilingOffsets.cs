/*
 * The player's ceiling overrides, per cell of the ceiling grid (x and z from -CeilingTilePadding
 * to Cells + CeilingTilePadding - 1): a default outer cell that was removed, an inner cell that
 * was added, and a position offset and a scale for a cell. They live in the user layout file that
 * WallLayout reads and writes. Nothing in the plugin sets an offset or a scale; they come from the
 * file, and Clear drops them when a tile is inserted or deleted again.
 */
using System;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    [Serializable]
    public sealed class CeilingCell
    {
        public int x;
        public int z;
        public bool removed;
        public bool added;
        // Position offset added to the tile's base position; zero is none.
        public float ox;
        public float oy;
        public float oz;
        // Per-axis scale multiplier; (1, 1, 1) is none.
        public float sx = 1f;
        public float sy = 1f;
        public float sz = 1f;
        /// <summary>The offset is in the older form, see CeilingOffsets.NormalizeLegacyOffset.</summary>
        public bool legacy;
    }

    internal static class CeilingOffsets
    {
        public static void EnsureLoaded()
        {
            WallLayout.EnsureLoaded();
        }

        /// <summary>A default cell the player deleted.</summary>
        public static bool IsRemoved(int x, int z)
        {
            CeilingCell cell = Find(x, z);
            return cell != null && cell.removed;
        }

        /// <summary>A non-default cell the player added.</summary>
        public static bool IsAdded(int x, int z)
        {
            CeilingCell cell = Find(x, z);
            return cell != null && cell.added;
        }

        /// <summary>The cell's saved position offset; false when it has none.</summary>
        public static bool TryGet(int x, int z, out Vector3 offset)
        {
            CeilingCell cell = Find(x, z);
            offset = cell != null ? new Vector3(cell.ox, cell.oy, cell.oz) : Vector3.zero;
            return offset != Vector3.zero;
        }

        /// <summary>The cell's saved per-axis scale multiplier; false when it has none.</summary>
        public static bool TryGetScale(int x, int z, out Vector3 scale)
        {
            CeilingCell cell = Find(x, z);
            scale = cell != null ? new Vector3(cell.sx, cell.sy, cell.sz) : Vector3.one;
            return scale != Vector3.one;
        }

        public static bool IsLegacyOffset(int x, int z)
        {
            CeilingCell cell = Find(x, z);
            return cell != null && cell.legacy;
        }

        /// <summary>
        /// An offset in the older form was measured from the plain cell centre, before the edge cells
        /// of the surround were pushed outwards (RoomBuilder.DefaultCeilingEdgeOffset). The base
        /// position holds that push now, so it is taken off the saved offset.
        /// </summary>
        public static Vector3 NormalizeLegacyOffset(int x, int z, Vector3 saved)
        {
            return saved - RoomBuilder.DefaultCeilingEdgeOffset(x, z);
        }

        public static void SetRemoved(int x, int z, bool value)
        {
            CeilingCell cell = Cell(x, z);
            cell.removed = value;
            DropIfEmpty(cell);
        }

        public static void SetAdded(int x, int z, bool value)
        {
            CeilingCell cell = Cell(x, z);
            cell.added = value;
            DropIfEmpty(cell);
        }

        /// <summary>Drops the cell's offset and scale, so a tile put back starts at its base pose.</summary>
        public static void Clear(int x, int z)
        {
            CeilingCell cell = Find(x, z);
            if (cell == null) return;
            cell.ox = cell.oy = cell.oz = 0f;
            cell.sx = cell.sy = cell.sz = 1f;
            cell.legacy = false;
            DropIfEmpty(cell);
        }

        public static void SaveUser()
        {
            WallLayout.SaveUser();
        }

        private static CeilingCell Find(int x, int z)
        {
            return WallLayout.Data.ceiling.Find(cell => cell != null && cell.x == x && cell.z == z);
        }

        private static CeilingCell Cell(int x, int z)
        {
            CeilingCell cell = Find(x, z);
            if (cell == null)
            {
                cell = new CeilingCell { x = x, z = z };
                WallLayout.Data.ceiling.Add(cell);
            }
            return cell;
        }

        // A cell that overrides nothing is left out of the file.
        private static void DropIfEmpty(CeilingCell cell)
        {
            if (!cell.removed && !cell.added && cell.ox == 0f && cell.oy == 0f && cell.oz == 0f
                && cell.sx == 1f && cell.sy == 1f && cell.sz == 1f)
                WallLayout.Data.ceiling.Remove(cell);
        }
    }
}
