/*
 * The player's room layout overrides, kept in one user layout file in the plugin's config folder
 * (garrerel.fate.permanentstorage.layout.json), as plain JsonUtility JSON. The file does not exist
 * until the first edit; a missing or unreadable file means no overrides and is logged once. The
 * file is read on the first EnsureLoaded and then held in memory. WallLayout keeps the wall pieces
 * by style key and piece id; CeilingOffsets keeps the ceiling cells in the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    [Serializable]
    public sealed class RoomLayoutFile
    {
        public int version = 1;
        public List<WallLayoutEntry> walls = new List<WallLayoutEntry>();
        public List<CeilingCell> ceiling = new List<CeilingCell>();
    }

    internal static class WallLayout
    {
        private static RoomLayoutFile data;
        private static string loadedPath;

        /// <summary>The layout in memory, loaded on first use.</summary>
        internal static RoomLayoutFile Data
        {
            get
            {
                EnsureLoaded();
                return data;
            }
        }

        /// <summary>The user layout file beside the plugin's .cfg (the save folder when no config folder is set).</summary>
        public static string FilePath
        {
            get
            {
                string folder = string.IsNullOrEmpty(Paths.ConfigPath) ? Application.persistentDataPath : Paths.ConfigPath;
                return Path.Combine(folder, PermanentStoragePlugin.Guid + ".layout.json");
            }
        }

        /// <summary>
        /// Reads the user layout file once. It is read again only when the config folder has moved,
        /// so the file that SaveUser writes is always the one that was read.
        /// </summary>
        public static void EnsureLoaded()
        {
            string path = FilePath;
            if (data != null && loadedPath == path) return;
            data = new RoomLayoutFile();
            loadedPath = path;
            try
            {
                if (!File.Exists(path))
                {
                    PermanentStoragePlugin.Log.LogInfo("No room layout file at " + path + "; the room uses its default layout.");
                    return;
                }
                RoomLayoutFile loaded = JsonUtility.FromJson<RoomLayoutFile>(File.ReadAllText(path));
                if (loaded == null) throw new InvalidDataException("The file holds no layout.");
                if (loaded.walls == null) loaded.walls = new List<WallLayoutEntry>();
                if (loaded.ceiling == null) loaded.ceiling = new List<CeilingCell>();
                data = loaded;
                PermanentStoragePlugin.Log.LogInfo("Loaded the room layout from " + path + ": " + data.walls.Count + " wall and " + data.ceiling.Count + " ceiling override(s).");
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not read the room layout file " + path + "; the room uses its default layout. " + ex.Message);
            }
        }

        /// <summary>The overrides of one wall style; entries may be null.</summary>
        public static IEnumerable<WallLayoutEntry> ForStyle(string styleKey)
        {
            EnsureLoaded();
            return data.walls.FindAll(entry => entry != null && entry.style == styleKey);
        }

        /// <summary>The override of one piece of a wall style, or null.</summary>
        public static WallLayoutEntry Get(string styleKey, string id)
        {
            EnsureLoaded();
            return data.walls.Find(entry => entry != null && entry.style == styleKey && entry.id == id);
        }

        /// <summary>
        /// Records the marker's current pose (position relative to RoomBuilder.WallOrigin, rotation
        /// as Euler angles) with its added and removed flags, replacing an earlier override of the
        /// same piece. SaveUser writes it to the file.
        /// </summary>
        public static void SaveMarker(WallTileMarker marker, bool added, bool removed)
        {
            if (marker == null) return;
            WallLayoutEntry entry = Get(marker.StyleKey, marker.Id);
            if (entry == null)
            {
                entry = new WallLayoutEntry { id = marker.Id, style = marker.StyleKey };
                data.walls.Add(entry);
            }
            Vector3 position = marker.transform.position - RoomBuilder.WallOrigin;
            Vector3 rotation = marker.transform.rotation.eulerAngles;
            entry.type = marker.Type;
            entry.added = added;
            entry.removed = removed;
            entry.reset = false;
            entry.x = position.x;
            entry.y = position.y;
            entry.z = position.z;
            entry.rx = rotation.x;
            entry.ry = rotation.y;
            entry.rz = rotation.z;
        }

        /// <summary>Writes the whole layout, walls and ceiling, to the user layout file.</summary>
        public static void SaveUser()
        {
            EnsureLoaded();
            string path = loadedPath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonUtility.ToJson(data, true), new UTF8Encoding(false));
                PermanentStoragePlugin.Log.LogInfo("Saved the room layout to " + path + ".");
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not write the room layout file " + path + ": " + ex.Message);
            }
        }
    }
}
