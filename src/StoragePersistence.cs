/*
 * Loads and saves one JSON file per character save slot under the persistent data path, with up to
 * four rotated backups beside it. Load reads the main file and every backup through ReadCandidate
 * and keeps the one that parses with the most chest records. Save merges the incoming records with
 * the richest existing generation, so records known there are kept. It writes to a .tmp file,
 * re-reads and compares it, then rotates the backups and swaps the .tmp into place. On disk the
 * DataContract types are used, with each item stored as its own JsonUtility string; the
 * [Serializable] types are the in-memory form and the fallback layout ReadCandidate also accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Tableflip;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    [Serializable]
    public sealed class StorageChestRecord
    {
        /// <summary>
        /// The key Save uses to merge and verify records; an old record with an empty id is never
        /// carried over by the merge.
        /// </summary>
        public string id = "";
        public bool unlocked;
        public string unlockMethod = "";
        // The Keeper's custom name.
        public string customName = "";
        public List<ItemSaveData> items = new List<ItemSaveData>();
        // Where the chest was placed in the room.
        public bool placed;
        public float localX;
        public float localY;
        public float localZ;
        public float rotationY;
    }

    [Serializable]
    public sealed class StorageRoomFile
    {
        /// <summary>
        /// Holds whatever version the loaded file had, while ToJson always writes 4.
        /// </summary>
        public int version = 1;
        // The character this room belongs to. Comes from the save slot's uniqueId, so two saves that
        // happen to share a display name can never mix their storage rooms together.
        public string slotKey = "";
        public List<StorageChestRecord> chests = new List<StorageChestRecord>();
    }

    /// <summary>
    /// The layout ToJson writes. Its chest list is called records, unlike chests in
    /// StorageRoomFile, so a file in the other layout parses here with records null and
    /// ReadCandidate falls through to JsonUtility.
    /// </summary>
    [DataContract]
    public sealed class StorageRoomJson
    {
        [DataMember(Name = "version", Order = 0)] public int version;
        [DataMember(Name = "slotKey", Order = 1)] public string slotKey;
        [DataMember(Name = "records", Order = 2)] public StorageChestJson[] records;
    }

    [DataContract]
    public sealed class StorageChestJson
    {
        [DataMember(Name = "id", Order = 0)] public string id;
        [DataMember(Name = "unlocked", Order = 1)] public bool unlocked;
        [DataMember(Name = "unlockMethod", Order = 2)] public string unlockMethod;
        [DataMember(Name = "customName", Order = 3)] public string customName;
        /// <summary>
        /// Each entry is a complete JsonUtility document for one ItemSaveData, nested as an escaped
        /// string.
        /// </summary>
        [DataMember(Name = "itemsJson", Order = 4)] public string[] itemsJson;
        [DataMember(Name = "placed", Order = 5)] public bool placed;
        [DataMember(Name = "localX", Order = 6)] public float localX;
        [DataMember(Name = "localY", Order = 7)] public float localY;
        [DataMember(Name = "localZ", Order = 8)] public float localZ;
        [DataMember(Name = "rotationY", Order = 9)] public float rotationY;
    }

    internal static class StoragePersistence
    {
        /// <summary>
        /// For example, slot key 12345 gives the file FatePermanentStorage_12345.json.
        /// </summary>
        private const string FilePrefix = "FatePermanentStorage_";
        // How many prior save generations to keep (".bak" = newest prior, ".bak.2/.3/.4" older).
        private const int BackupGenerations = 4;

        /// <summary>Unique ID of the active character save, or "noslot" when there is none.</summary>
        public static string SlotKey()
        {
            try
            {
                // A zero uniqueId counts as no slot, and any exception while reading the current
                // slot is swallowed; both cases return "noslot".
                SaveData.SaveSlot slot = SaveData.CurrentSaveSlot;
                if (slot != null && slot.uniqueId != 0u) return slot.uniqueId.ToString();
            }
            catch (Exception) { }
            return "noslot";
        }

        private static string FilePath(string slotKey)
        {
            return Path.Combine(Application.persistentDataPath, FilePrefix + slotKey + ".json");
        }

        private static string BackupPath(string path, int generation)
        {
            // For example, generation 1 of X.json is X.json.bak and generation 3 is X.json.bak.3.
            return generation == 1 ? path + ".bak" : path + ".bak." + generation;
        }

        /// <summary>
        /// Parses a candidate save file; null when it does not exist, belongs to another character or
        /// is not a parseable storage file. The DataContract reader is tried first, UnityEngine.JsonUtility
        /// second.
        /// </summary>
        private static StorageRoomFile ReadCandidate(string path, string slotKey)
        {
            if (!File.Exists(path)) return null;
            try
            {
                string json = File.ReadAllText(path);
                StorageRoomJson dcFile = null;
                // A DataContract parse failure is not fatal; it only switches to the JsonUtility
                // reading below.
                try { dcFile = FromJson(json); } catch (Exception) { dcFile = null; }
                if (dcFile != null && dcFile.records != null)
                {
                    // A file with an empty slotKey is accepted and adopted by the current
                    // character, while a different non-empty key rejects the file.
                    if (!string.IsNullOrEmpty(dcFile.slotKey) && dcFile.slotKey != slotKey) return null;
                    StorageRoomFile converted = new StorageRoomFile { version = dcFile.version, slotKey = slotKey, chests = new List<StorageChestRecord>() };
                    foreach (StorageChestJson chest in dcFile.records)
                    {
                        if (chest == null) continue;
                        StorageChestRecord record = new StorageChestRecord { id = chest.id ?? "", unlocked = chest.unlocked, unlockMethod = chest.unlockMethod ?? "", customName = chest.customName ?? "", placed = chest.placed, localX = chest.localX, localY = chest.localY, localZ = chest.localZ, rotationY = chest.rotationY, items = new List<ItemSaveData>() };
                        if (chest.itemsJson != null)
                        {
                            foreach (string itemJson in chest.itemsJson)
                            {
                                // Item errors throw to the outer catch, so one bad item rejects
                                // the whole candidate instead of loading a chest with items
                                // missing, and Load can then prefer a backup.
                                if (string.IsNullOrEmpty(itemJson)) throw new InvalidDataException("A stored item record was empty.");
                                ItemSaveData itemData = JsonUtility.FromJson<ItemSaveData>(itemJson);
                                if (itemData == null) throw new InvalidDataException("A stored item record could not be decoded.");
                                record.items.Add(itemData);
                            }
                        }
                        converted.chests.Add(record);
                    }
                    return converted;
                }
                // Fallback for the StorageRoomFile layout, with the same slot check and with null
                // lists replaced by empty ones.
                StorageRoomFile file = JsonUtility.FromJson<StorageRoomFile>(json);
                if (file == null || (!string.IsNullOrEmpty(file.slotKey) && file.slotKey != slotKey)) return null;
                file.slotKey = slotKey;
                if (file.chests == null) file.chests = new List<StorageChestRecord>();
                foreach (StorageChestRecord chest in file.chests)
                {
                    if (chest != null && chest.items == null) chest.items = new List<ItemSaveData>();
                }
                return file;
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not read storage save candidate " + path + ": " + ex.Message);
                return null;
            }
        }

        public static StorageRoomFile Load(string slotKey)
        {
            string path = FilePath(slotKey);
            // Every generation is READ, not merely probed: a main file that exists but throws on
            // read must not stop the older generations from being considered.
            StorageRoomFile mainFile = ReadCandidate(path, slotKey);
            StorageRoomFile bestFile = mainFile;
            // -1 marks a missing or unreadable file, so an empty but valid main file (0) still
            // beats it. A backup must strictly exceed the best so far, so ties go to the main
            // file, then to the lower generation. Example: a main file with 0 chests and a .bak.2
            // with 3 returns the .bak.2 contents.
            int bestCount = mainFile != null && mainFile.chests != null ? mainFile.chests.Count : -1;
            for (int generation = 1; generation <= BackupGenerations; generation++)
            {
                StorageRoomFile candidate = ReadCandidate(BackupPath(path, generation), slotKey);
                int candidateCount = candidate != null && candidate.chests != null ? candidate.chests.Count : -1;
                if (candidateCount > bestCount)
                {
                    bestFile = candidate;
                    bestCount = candidateCount;
                }
            }
            // With nothing readable, a fresh empty file for this slot is returned, never null.
            if (bestFile == null) return new StorageRoomFile { slotKey = slotKey };
            if (!ReferenceEquals(bestFile, mainFile))
            {
                PermanentStoragePlugin.Log.LogWarning("Recovered " + bestCount + " storage chest record(s) from a prior save generation.");
            }
            return bestFile;
        }

        public static bool Save(StorageRoomFile file)
        {
            if (file == null) return false;
            if (string.IsNullOrEmpty(file.slotKey) || file.slotKey == "noslot")
            {
                // Better to keep the previous generation than to write an unowned file that could stale-load later.
                PermanentStoragePlugin.Log.LogWarning("Skipping chest save because no unique character save slot is active.");
                return false;
            }
            try
            {
                string path = FilePath(file.slotKey);
                // Never let an empty save replace a populated one: the richest of the main file and
                // its backups is the reference.
                StorageRoomFile existing = ReadCandidate(path, file.slotKey);
                // Uses the same -1 convention as Load; existingSource is used only in the log
                // message.
                int existingCount = existing != null && existing.chests != null ? existing.chests.Count : -1;
                string existingSource = path;
                for (int generation = 1; generation <= BackupGenerations; generation++)
                {
                    StorageRoomFile candidate = ReadCandidate(BackupPath(path, generation), file.slotKey);
                    int candidateCount = candidate != null && candidate.chests != null ? candidate.chests.Count : -1;
                    if (candidateCount > existingCount)
                    {
                        existing = candidate;
                        existingCount = candidateCount;
                        existingSource = BackupPath(path, generation);
                    }
                }
                if (existingCount > 0)
                {
                    if (file.chests == null || file.chests.Count == 0)
                    {
                        PermanentStoragePlugin.Log.LogWarning("Rejected an empty storage save to protect " + existingCount + " existing chest record(s). Recovery source: " + existingSource);
                        // The caller's object is changed in place, so after this call it holds the
                        // recovered records, and those are what get written.
                        file.chests = existing.chests;
                    }
                    else
                    {
                        // Old records that the current save does not know are kept, so the items in
                        // those chests survive.
                        foreach (StorageChestRecord oldRecord in existing.chests)
                        {
                            // Example: existing records A, B and C with incoming A and D give A,
                            // D, B, C; the merge only adds records and never removes any.
                            if (oldRecord != null && !string.IsNullOrEmpty(oldRecord.id) && !file.chests.Exists(current => current != null && current.id == oldRecord.id)) file.chests.Add(oldRecord);
                        }
                    }
                }
                // ToJson throws on a null chest or item, and the catch below turns that into false
                // before anything is written.
                string json = ToJson(file);
                string tmp = path + ".tmp";
                // Written without a byte order mark. The main file is untouched until verification
                // passes, and on failure the .tmp is left on disk.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                StorageRoomFile verified = ReadCandidate(tmp, file.slotKey);
                // The round trip goes through the same reader as Load, so a file that would not
                // load, or would load a different number of chests, is never promoted.
                if (verified == null || verified.chests.Count != file.chests.Count)
                {
                    PermanentStoragePlugin.Log.LogError("Storage save verification failed (expected " + (file.chests != null ? file.chests.Count : 0) + ", read " + (verified != null && verified.chests != null ? verified.chests.Count : -1) + " chest records); preserving the previous save.");
                    return false;
                }
                foreach (StorageChestRecord chest in file.chests)
                {
                    StorageChestRecord match = chest != null ? verified.chests.Find(saved => saved != null && saved.id == chest.id) : null;
                    if (match == null)
                    {
                        PermanentStoragePlugin.Log.LogError("Storage save verification found a missing chest id; preserving the previous save.");
                        return false;
                    }
                    int expectedItems = chest.items != null ? chest.items.Count : 0;
                    int actualItems = match.items != null ? match.items.Count : 0;
                    if (expectedItems != actualItems)
                    {
                        PermanentStoragePlugin.Log.LogError("Storage save verification found " + actualItems + " of " + expectedItems + " items in chest " + chest.id + "; preserving the previous save.");
                        return false;
                    }
                    for (int index = 0; index < expectedItems; index++)
                    {
                        // Items are compared position by position, and only by baseName.
                        if (chest.items[index] == null || match.items[index] == null || chest.items[index].baseName != match.items[index].baseName)
                        {
                            PermanentStoragePlugin.Log.LogError("Storage save verification found a damaged item record in chest " + chest.id + "; preserving the previous save.");
                            return false;
                        }
                    }
                }
                // Rotate the backups only when there is something to protect, and never copy an empty
                // main file into them.
                if (File.Exists(path))
                {
                    if (existingCount > 0)
                    {
                        // Copies run oldest first (.bak.3 to .bak.4, then .bak.2 to .bak.3, then
                        // .bak to .bak.2), so no backup is overwritten before it has been copied
                        // on; the previous .bak.4 is lost.
                        for (int generation = BackupGenerations; generation >= 2; generation--)
                        {
                            string olderBackup = BackupPath(path, generation - 1);
                            if (File.Exists(olderBackup)) File.Copy(olderBackup, BackupPath(path, generation), true);
                        }
                        // The main file becomes .bak only if it parses for this slot with at least
                        // one chest.
                        if (ReadCandidate(path, file.slotKey) != null && ReadCandidate(path, file.slotKey).chests.Count > 0) File.Copy(path, BackupPath(path, 1), true);
                    }
                    // Moves the verified .tmp over the main file; with a null backup name no extra
                    // copy is kept, and the .tmp name no longer exists afterwards.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    // First save for this slot: the .tmp simply becomes the main file.
                    File.Move(tmp, path);
                }
                PermanentStoragePlugin.Log.LogInfo("Saved " + (file.chests != null ? file.chests.Count : 0) + " storage chest record(s) to " + path + ".");
                return true;
            }
            catch (Exception ex)
            {
                // Any I/O or serialization failure ends as false, with the main file left as it
                // was unless the final Replace or Move itself was reached.
                PermanentStoragePlugin.Log.LogWarning("Could not write storage room save: " + ex.Message);
                return false;
            }
        }

        private static string ToJson(StorageRoomFile file)
        {
            // Always stamps version 4 and the in-memory slot key; an empty or null chest list
            // gives an empty records array.
            StorageRoomJson model = new StorageRoomJson
            {
                version = 4,
                slotKey = file.slotKey,
                records = new StorageChestJson[file.chests != null ? file.chests.Count : 0]
            };
            for (int index = 0; index < model.records.Length; index++)
            {
                StorageChestRecord chest = file.chests[index];
                if (chest == null) throw new InvalidDataException("A storage chest record was null.");
                List<ItemSaveData> items = chest.items ?? new List<ItemSaveData>();
                StorageChestJson record = new StorageChestJson
                {
                    id = chest.id ?? "",
                    unlocked = chest.unlocked,
                    unlockMethod = chest.unlockMethod ?? "",
                    customName = chest.customName ?? "",
                    itemsJson = new string[items.Count],
                    placed = chest.placed,
                    localX = chest.localX,
                    localY = chest.localY,
                    localZ = chest.localZ,
                    rotationY = chest.rotationY
                };
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    if (items[itemIndex] == null) throw new InvalidDataException("A stored item record was null.");
                    record.itemsJson[itemIndex] = JsonUtility.ToJson(items[itemIndex]);
                    if (string.IsNullOrEmpty(record.itemsJson[itemIndex])) throw new InvalidDataException("A stored item could not be serialized.");
                }
                model.records[index] = record;
            }
            // The serializer writes UTF-8 into the stream, which is decoded back into a string for
            // File.WriteAllText.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(StorageRoomJson));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, model);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Returns null when the root object is not a StorageRoomJson; malformed text throws, and
        /// ReadCandidate catches it.
        /// </summary>
        private static StorageRoomJson FromJson(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(StorageRoomJson));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return serializer.ReadObject(stream) as StorageRoomJson;
            }
        }
    }
}
