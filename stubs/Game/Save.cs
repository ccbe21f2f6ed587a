// Stand-in for the game (Tableflip): the save slot and the game save's pre-save tasks; not the game's code.
using System;
using System.Collections.Generic;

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

        /// <summary>A game save: the pre-save tasks run, then every stash writes its save.</summary>
        internal static void SaveGame()
        {
            FateSaveData data = new FateSaveData();
            foreach (Action<FateSaveData> task in preSaveTasks.ToArray())
                task(data);
            foreach (Stash stash in UnityEngine.Object.FindObjectsOfType<Stash>(true))
                stash.FlushStashSave();
        }
    }

    public class FateSaveData
    {
    }
}
