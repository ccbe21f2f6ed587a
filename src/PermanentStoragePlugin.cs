/*
 * Sets up the storage mod at startup. It binds the settings, creates a manager object that
 * survives scene loads, registers the Mimic Chest item and applies the Harmony patches. Two places
 * drive the manager's PluginTick: the plugin's own Update and a postfix on Player.Update. Each
 * wraps the call so that only its first exception is logged. The stash prefixes skip the game's
 * own save and init logic on any Stash that carries a StorageStashProxy, while ordinary stashes
 * run as usual. Per-town entrance settings are bound on first request and then cached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Fate.Data;
using HarmonyLib;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarreRel.FatePermanentStorage
{
    /// <summary>
    /// The plugin id is the Guid constant, which also names the Harmony instance created in Awake.
    /// </summary>
    [BepInPlugin(Guid, "FATE Permanent Storage", "0.8.7")]
    public sealed class PermanentStoragePlugin : BaseUnityPlugin
    {
        public const string Guid = "garrerel.fate.permanentstorage";
        /// <summary>
        /// These are static so that patch classes and the manager can read the logger and the
        /// settings without holding a reference to the plugin.
        /// </summary>
        internal static ManualLogSource Log;
        internal static PermanentStoragePlugin Instance;
        internal static ConfigEntry<int> GoldUnlockCost;
        internal static ConfigEntry<int> MimicChestDropChance;
        internal static ConfigEntry<string> EntrancePosition;
        internal static ConfigEntry<string> EntranceOffset;
        internal static ConfigEntry<int> WallStyle;
        internal static ConfigEntry<int> FloorStyle;
        internal static ConfigEntry<string> KeeperName;
        internal static ConfigEntry<int> KeeperModel;
        internal static ConfigEntry<string> KeeperModelName;
        internal static StorageRoomManager Manager;
        /// <summary>
        /// Set after the first failing tick, so an error that repeats every frame is logged once
        /// instead of flooding the log.
        /// </summary>
        private bool tickErrorReported;
        private Harmony harmony;

        /// <summary>
        /// Settings are bound first, so every entry already exists before the manager component is
        /// added and before any patch is applied.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            GoldUnlockCost = Config.Bind(
                "Storage",
                "GoldUnlockCost",
                10000,
                "Gold required to unlock one storage position. Set to 0 for free gold unlocks.");
            MimicChestDropChance = Config.Bind(
                "Mimic",
                "MimicChestDropChance",
                35,
                "Percent chance for a Mimic's ordinary death loot to also include one Mimic Chest. 0 disables the drop.");
            // An empty default means automatic placement. The per-town entries returned by
            // RealmEntrance are separate settings under their own sections.
            EntrancePosition = Config.Bind(
                "Entrance",
                "ManualPosition",
                "",
                "Optional exact entrance position as 'x,y,z'; empty places it automatically beside the house behind the fishing dock. Stand where the entrance should be and press F10: it writes the position here, saves the config and moves the entrance to that spot.");
            EntranceOffset = Config.Bind(
                "Entrance",
                "Offset",
                "0,0,0",
                "Offset added to the automatic entrance position as 'x,y,z'. Use this to nudge the entrance without setting an exact position.");
            WallStyle = Config.Bind(
                "Walls",
                "Style",
                0,
                "Wall tile set for the inside of the storage room, as a 0-based index into every complete dungeon wall set the game ships. Cycle it live with the 'Storage room wall set' slider in FATE Mod Menu, or change this number and the room picks it up within a second.");
            FloorStyle = Config.Bind(
                "Floors",
                "Style",
                0,
                "Floor texture set for the inside of the storage room, as a 0-based index into every dungeon floor material the game ships. Cycle it live with the 'Storage room floor set' slider in FATE Mod Menu, or change this number and the room picks it up within a second. The floor is independent of the wall set.");
            KeeperName = Config.Bind(
                "Storage Keeper",
                "Name",
                "Storage Keeper",
                "Name shown above the Storage Keeper and in the interaction prompt. Edit it live with the 'Storage Keeper name' text box in FATE Mod Menu.");
            KeeperModel = Config.Bind(
                "Storage Keeper",
                "Model",
                0,
                "NPC model used by the Storage Keeper, as a 0-based index into the town, merchant, party and curated character models. Cycle it live with the 'Storage Keeper model' slider in FATE Mod Menu.");
            KeeperModelName = Config.Bind(
                "Storage Keeper",
                "ModelName",
                "DreyaTheHealer",
                "Preferred Storage Keeper model by character name. The default is Dreya the Healer. An empty value falls back to the Model index above. Changing the model slider writes this name so the choice survives scene reloads and model-list changes.");

            // DontDestroyOnLoad keeps the manager alive across scene changes. Without it, the
            // manager would be destroyed on the first scene load and Update would stop ticking.
            GameObject manager = new GameObject("FATE_PermanentStorageManager");
            Manager = manager.AddComponent<StorageRoomManager>();
            DontDestroyOnLoad(manager);

            Log.LogInfo($"FATE Permanent Storage 0.8.7 manager created: {Manager != null}.");

            // Registration is isolated so that an exception here is logged and the Harmony patches
            // below are still applied.
            try
            {
                MimicChestItem.EnsureRegistered();
            }
            catch (Exception exception)
            {
                Log.LogError("Mimic Chest item registration failed: " + exception);
            }

            // Each patch class goes through TryPatchAll separately, so one target that cannot be
            // patched does not keep the others from being applied.
            harmony = new Harmony(Guid);
            TryPatchAll(typeof(MimicDeathPatch));
            TryPatchAll(typeof(FateDbItemsPatch));
            TryPatchAll(typeof(MimicItemPrefabPatch));
            TryPatchAll(typeof(MimicItemNamePatch));
            TryPatchAll(typeof(MimicChestTooltipPatch));
            TryPatchAll(typeof(StoragePlayerUpdatePatch));
            // The Stash methods are resolved by name at runtime. A missing method only produces a
            // warning and leaves that method unpatched.
            PatchStash("FlushStashSave", "Skip", "SkipFlush");
            PatchStash("OnInventoryInit", "Skip", "SkipInit");
            Log.LogInfo("FATE Permanent Storage 0.8.7 ready. The entrance appears in the Grove, Druantia, Typhon, Ekbatan and Prometheus; F10 pins the entrance where you stand, F9 logs the objects around you.");
        }

        private void Update()
        {
            // Unity's overloaded null check is also true for a destroyed component, so a manager
            // destroyed elsewhere stops the ticking here.
            if (Manager == null)
            {
                return;
            }
            try
            {
                Manager.PluginTick();
            }
            catch (Exception exception)
            {
                if (!tickErrorReported)
                {
                    tickErrorReported = true;
                    Log.LogError("Permanent storage tick failed: " + exception);
                }
            }
        }

        // Per-town position bindings, created on first use.
        private static readonly Dictionary<string, ConfigEntry<string>> realmEntrances =
            new Dictionary<string, ConfigEntry<string>>();

        /// <summary>
        /// Builds a cache key from the realm and key. For example, ("Typhon", "Offset") becomes
        /// "Typhon|Offset" and binds key Offset under section "Entrance Typhon". Before Awake has
        /// set Instance it returns null without caching anything, so a later call can still bind.
        /// Both keys default to an empty string.
        /// </summary>
        internal static ConfigEntry<string> RealmEntrance(string realmName, string key)
        {
            string bindingKey = realmName + "|" + key;
            if (realmEntrances.TryGetValue(bindingKey, out ConfigEntry<string> entry))
            {
                return entry;
            }
            if (Instance == null)
            {
                return null;
            }
            // Only a key exactly equal to "Offset" gets the offset description. Every other key
            // gets the position text.
            string description = key == "Offset"
                ? "Offset added to this town's automatic entrance position as 'x,y,z'. Use this to nudge the entrance without setting an exact position."
                : "Optional exact entrance position in this town as 'x,z' or 'x,y,z'; empty uses the baked spot for this town, then the fishing dock and the house behind it. Two numbers are enough: the height is dropped onto the ground automatically. Stand where the entrance should be and press F10: it writes the position here, saves the config and moves the entrance to that spot. F9 logs the names of the objects around you.";
            entry = Instance.Config.Bind("Entrance " + realmName, key, "", description);
            realmEntrances[bindingKey] = entry;
            return entry;
        }

        /// <summary>
        /// Wraps PatchAll for one patch class so that its exception is logged by class name and
        /// startup continues.
        /// </summary>
        private void TryPatchAll(Type patchType)
        {
            try
            {
                harmony.PatchAll(patchType);
            }
            catch (Exception exception)
            {
                Log.LogError("Harmony patch " + patchType.Name + " failed: " + exception);
            }
        }

        /// <summary>
        /// Installs the given StashProxyPatches method as a prefix on the named Stash method. The
        /// method is looked up by name so that a missing one is reported instead of throwing.
        /// </summary>
        private void PatchStash(string methodName, string prefixName, string prefixMethod)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Stash), methodName, null, null);
                if (method == null)
                {
                    Logger.LogWarning("Stash." + methodName + " is missing; the storage proxy may affect the vanilla stash.");
                    return;
                }
                harmony.Patch(
                    method,
                    prefix: new HarmonyMethod(typeof(StashProxyPatches), prefixMethod));
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not patch Stash." + methodName + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Runs after every Player.Update. It makes sure the runtime exists before ticking, which gives
    /// a second tick driver that does not depend on the plugin's own Update.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class StoragePlayerUpdatePatch
    {
        /// <summary>
        /// Kept separate from the plugin's flag, so each tick driver logs its own first failure
        /// once.
        /// </summary>
        private static bool errorReported;

        /// <summary>
        /// EnsureRuntime is called before Instance is read so that the null check below sees
        /// whatever the call created.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                StorageRoomManager.EnsureRuntime();
                if (StorageRoomManager.Instance != null)
                {
                    StorageRoomManager.Instance.PluginTick();
                }
            }
            catch (Exception exception)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    PermanentStoragePlugin.Log.LogError("Permanent storage Player.Update driver failed: " + exception);
                }
            }
        }
    }

    internal static class StashProxyPatches
    {
        /// <summary>
        /// As a Harmony prefix, returning false skips the original method. It returns true, letting
        /// the game's code run, for a null instance or for any stash without a StorageStashProxy
        /// component.
        /// </summary>
        public static bool Skip(Stash __instance)
        {
            return __instance == null || __instance.GetComponent<StorageStashProxy>() == null;
        }

        /// <summary>
        /// SkipFlush and SkipInit exist as distinct names that PatchStash looks up by string. Both
        /// simply defer to Skip.
        /// </summary>
        public static bool SkipFlush(Stash __instance)
        {
            return Skip(__instance);
        }

        public static bool SkipInit(Stash __instance)
        {
            return Skip(__instance);
        }
    }

    /// <summary>
    /// Stores a chest placement as local position and rotation values.
    /// </summary>
    internal sealed class ChestAnchor
    {
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
    }

    /// <summary>
    /// Groups the objects and data of one built room: its root, spawn point, exit door, navigation
    /// surface, stash proxy and chest anchors. Chests is initialised here, so a new instance never
    /// has a null list.
    /// </summary>
    internal sealed class BuiltRoom
    {
        public GameObject Root;
        public Vector3 Spawn;
        public GameObject ExitDoor;
        public Unity.AI.Navigation.NavMeshSurface Surface;
        public Stash Proxy;
        public List<ChestAnchor> Chests = new List<ChestAnchor>();
    }
}
