// Stand-in for the game (Tableflip): the save slot, the game save's pre-save tasks and the player's
// saved scene and position; not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Tableflip
{
    public class SaveData
    {
        public class SaveSlot
        {
            public uint uniqueId;
        }

        private static readonly List<Action<FateSaveData>> preSaveTasks = new List<Action<FateSaveData>>();

        /// <summary>The character save in play; null when there is none.</summary>
        public static SaveSlot CurrentSaveSlot;

        public static void AddPreSaveMainThreadTask(Action<FateSaveData> task)
        {
            preSaveTasks.Add(task);
        }

        public static void RemovePreSaveMainThreadTask(Action<FateSaveData> task)
        {
            preSaveTasks.Remove(task);
        }

        /// <summary>
        /// A game save: the pre-save tasks run, then every stash writes its save, then the slot's
        /// player file keeps the scene and the player's position.
        /// </summary>
        internal static void SaveGame()
        {
            FateSaveData data = new FateSaveData();
            foreach (Action<FateSaveData> task in preSaveTasks.ToArray())
                task(data);
            foreach (Stash stash in UnityEngine.Object.FindObjectsOfType<Stash>(true))
                stash.FlushStashSave();
            if (CurrentSaveSlot == null)
                return;
            Vector3 p = Player.PlayerChar.transform.position;
            File.WriteAllText(PlayerFile(), "# Stand-in for the game's save: the player's scene and position.\n"
                + SceneManager.GetActiveScene().name + "\n" + string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", p.x, p.y, p.z) + "\n");
        }

        /// <summary>The player's saved position, when the slot's player file was saved in this scene.</summary>
        internal static bool TryLoadPlayer(string scene, out Vector3 position)
        {
            position = Vector3.zero;
            string file = CurrentSaveSlot != null ? PlayerFile() : null;
            if (file == null || !File.Exists(file))
                return false;
            string[] lines = File.ReadAllLines(file);
            if (lines.Length < 3 || lines[1] != scene)
                return false;
            string[] parts = lines[2].Split(',');
            position = new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture));
            return true;
        }

        private static string PlayerFile()
        {
            return Path.Combine(Application.persistentDataPath, "GameSave_" + CurrentSaveSlot.uniqueId + ".txt");
        }
    }

    public class FateSaveData
    {
    }
}
