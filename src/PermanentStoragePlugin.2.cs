/*
 * Plugin entry point. Awake binds every setting to static config entries that other code reads,
 * creates a persistent manager object, registers the Mimic Chest item, and then installs each
 * Harmony patch on its own. Update ticks the manager every frame, alongside the Player.Update
 * postfix that calls the same PluginTick. Item registration and each patch sit in separate try
 * blocks, so one failure is logged and the rest still load.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using Tableflip;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace GarreRel.FatePermanentStorage
{
    [BepInPlugin(Guid, "FATE Permanent Storage", "0.7.33")]
    public sealed class PermanentStoragePlugin : BaseUnityPlugin
    {
        public const string Guid = "garrerel.fate.permanentstorage";
        /// <summary>
        /// Assigned at the start of Awake and kept static so patch classes and the manager can log
        /// through it. It is null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<int> GoldUnlockCost;
        internal static ConfigEntry<int> MimicChestDropChance;
        internal static ConfigEntry<string> EntrancePosition;
        internal static ConfigEntry<string> EntranceOffset;
        internal static ConfigEntry<int> WallStyle;
        internal static ConfigEntry<int> FloorStyle;
        internal static ConfigEntry<string> KeeperName;
        internal static ConfigEntry<int> KeeperModel;
        internal static ConfigEntry<string> KeeperModelName;
        /// <summary>
        /// Set once in Awake and read by Update each frame.
        /// </summary>
        internal static StorageRoomManager Manager;
        /// <summary>
        /// Per-instance flag so that a failing tick logs one error instead of one per frame; after
        /// that, tick exceptions are swallowed silently.
        /// </summary>
        private bool tickErrorReported;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            GoldUnlockCost = Config.Bind("Storage", "GoldUnlockCost", 10000,
                "Gold required to unlock one storage position. Set to 0 for free gold unlocks.");
            MimicChestDropChance = Config.Bind("Mimic", "MimicChestDropChance", 35,
                "Percent chance for a Mimic's ordinary death loot to also include one Mimic Chest. 0 disables the drop.");
            EntrancePosition = Config.Bind("Entrance", "ManualPosition", "",
                "Optional exact entrance position as 'x,y,z'; empty places it automatically beside the house behind the fishing dock. Stand where the entrance should be, press F10 to write Player XYZ to the log, and copy those numbers here.");
            EntranceOffset = Config.Bind("Entrance", "Offset", "0,0,0",
                "Offset added to the automatic entrance position as 'x,y,z'. Use this to nudge the entrance without setting an exact position.");
            WallStyle = Config.Bind("Walls", "Style", 0,
                "Wall tile set for the inside of the storage room, as a 0-based index into every complete dungeon wall set the game ships. Cycle it live with the 'Storage room wall set' slider in FATE Mod Menu, or change this number and the room picks it up within a second.");
            FloorStyle = Config.Bind("Floors", "Style", 0,
                "Floor texture set for the inside of the storage room, as a 0-based index into every dungeon floor material the game ships. Cycle it live with the 'Storage room floor set' slider in FATE Mod Menu, or change this number and the room picks it up within a second. The floor is independent of the wall set.");
            KeeperName = Config.Bind("Storage Keeper", "Name", "Storage Keeper",
                "Name shown above the Storage Keeper and in the interaction prompt. Edit it live with the 'Storage Keeper name' text box in FATE Mod Menu.");
            KeeperModel = Config.Bind("Storage Keeper", "Model", 0,
                "NPC model used by the Storage Keeper, as a 0-based index into the town, merchant, party and curated character models. Cycle it live with the 'Storage Keeper model' slider in FATE Mod Menu.");
            KeeperModelName = Config.Bind("Storage Keeper", "ModelName", "DreyaTheHealer",
                "Preferred Storage Keeper model by character name. The default is Dreya the Healer. An empty value falls back to the Model index above. Changing the model slider writes this name so the choice survives scene reloads and model-list changes.");
            // DontDestroyOnLoad keeps this object and its StorageRoomManager component alive
            // across scene loads, so Manager stays valid after a scene change.
            GameObject manager = new GameObject("FATE_PermanentStorageManager");
            Manager = manager.AddComponent<StorageRoomManager>();
            DontDestroyOnLoad(manager);
            Log.LogInfo("FATE Permanent Storage 0.7.33 manager created: " + (Manager != null) + ".");
            try
            {
                // Registration errors are caught so that the Harmony patches below are still
                // applied when the item cannot be registered.
                MimicChestItem.EnsureRegistered();
            }
            catch (Exception ex)
            {
                Log.LogError("Mimic Chest item registration failed: " + ex);
            }

            // A single Harmony instance, keyed by the plugin GUID, applies every patch below.
            harmony = new Harmony(Guid);
            // PatchAll with one type applies only that class's HarmonyPatch attributes.
            // TryPatchAll catches errors per type, so a broken target for one patch leaves the
            // others installed.
            TryPatchAll(typeof(MimicDeathPatch));
            TryPatchAll(typeof(FateDbItemsPatch));
            TryPatchAll(typeof(MimicItemPrefabPatch));
            TryPatchAll(typeof(MimicItemNamePatch));
            TryPatchAll(typeof(MimicChestTooltipPatch));
            TryPatchAll(typeof(StoragePlayerUpdatePatch));
            // The stash hooks are applied by hand, looking each method up by name, because
            // StashProxyPatches carries no HarmonyPatch attributes. The third argument names the
            // prefix method to install.
            PatchStash("FlushStashSave", "Skip", "SkipFlush");
            PatchStash("OnInventoryInit", "Skip", "SkipInit");
            Log.LogInfo("FATE Permanent Storage 0.7.33 ready. The entrance is at the open spot beside the fishing dock; F10 logs your XYZ.");
        }

        private void Update()
        {
            // Guards against a missing manager, so Update does nothing instead of throwing every
            // frame.
            if (Manager == null)
            {
                return;
            }
            try
            {
                Manager.PluginTick();
            }
            catch (Exception ex)
            {
                if (!tickErrorReported)
                {
                    tickErrorReported = true;
                    Log.LogError("Permanent storage tick failed: " + ex);
                }
            }
        }

        private void TryPatchAll(Type patchType)
        {
            try
            {
                harmony.PatchAll(patchType);
            }
            catch (Exception ex)
            {
                Log.LogError("Harmony patch " + patchType.Name + " failed: " + ex);
            }
        }

        private void PatchStash(string methodName, string prefixName, string prefixMethod)
        {
            try
            {
                // AccessTools.Method also finds non-public methods and returns null when the name
                // is absent. That null case is handled just below instead of ending in an
                // exception.
                MethodInfo target = AccessTools.Method(typeof(Stash), methodName);
                if (target == null)
                {
                    Logger.LogWarning("Stash." + methodName + " is missing; the storage proxy may affect the vanilla stash.");
                    return;
                }
                // Whenever the prefix returns false, the original Stash method is skipped;
                // StashProxyPatches.Skip decides when that happens.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(StashProxyPatches), prefixMethod));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, as a warning, and the rest of Awake still
                // goes on.
                Logger.LogWarning("Could not patch Stash." + methodName + ": " + ex.Message);
            }
        }
    }
}
