/*
 * Hooks game methods through Harmony. A postfix on Player.Update runs the storage manager after
 * every player update. The stash prefixes let vanilla Stash methods run only on stashes that have
 * no StorageStashProxy component.
 */
using Tableflip;
using HarmonyLib;

namespace GarreRel.FatePermanentStorage
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class StoragePlayerUpdatePatch
    {
        /// <summary>
        /// Set by the first caught exception, so the log gets one error rather than one per frame.
        /// Later failures are swallowed silently.
        /// </summary>
        private static bool errorReported;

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
            catch (System.Exception ex)
            {
                if (!errorReported)
                {
                    errorReported = true;
                    PermanentStoragePlugin.Log.LogError("Permanent storage Player.Update driver failed: " + ex);
                }
            }
        }
    }

    internal static class StashProxyPatches
    {
        public static bool Skip(Stash __instance)
        {
            // As a Harmony prefix, returning true lets the original method run. The original is
            // therefore skipped only for a non-null stash that carries the proxy component.
            return __instance == null || __instance.GetComponent<StorageStashProxy>() == null;
        }

        public static bool SkipFlush(Stash __instance)
        {
            return Skip(__instance);
        }

        public static bool SkipInit(Stash __instance)
        {
            return Skip(__instance);
        }
    }
}
