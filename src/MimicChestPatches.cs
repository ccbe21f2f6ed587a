/*
 * Harmony patches and a component that connect the Mimic Chest to the game. They replace its
 * tooltip text, trigger the drop roll after a monster dies, and register the item before the
 * database's item list is read. They also route the item's world prefab to the custom drop prefab,
 * and fill in a display name when the game returns none. MimicChestDropVisual on that prefab holds
 * the corpse shown with a dropped chest.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Tableflip;

namespace GarreRel.FatePermanentStorage
{
    [HarmonyPatch(typeof(TooltipUI), nameof(TooltipUI.ShowTooltip), new Type[] { typeof(Item), typeof(bool), typeof(Character) })]
    internal static class MimicChestTooltipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TooltipUI __instance, Item targetItem)
        {
            // After the game fills the tooltip, chest items get their text overwritten with
            // placement instructions. Other items are left untouched.
            if (targetItem == null || (targetItem.refId != MimicChestItem.RefId && targetItem.itemBaseName != MimicChestItem.ItemName))
                return;
            __instance.ShowTooltip(MimicChestItem.ItemName,
                "Take this Mimic Chest to the Storage Keeper in the Permanent Storage Room." +
                "\n\nTalk to the Keeper and choose Place chest, then left-click to place it. R rotates it; right-click or Esc cancels. The Mimic Chest is consumed when placement succeeds.");
        }
    }
    internal sealed class MimicChestDropVisual : MonoBehaviour
    {
        private Transform corpse;
        private Transform standInCorpse;

        public void SetStandInCorpse(Transform body)
        {
            standInCorpse = body;
            if (body != null)
                corpse = body;
        }

        public void AttachCorpse(Transform body)
        {
            if (body == null)
                return;

            if (standInCorpse != null)
            {
                Destroy(standInCorpse.gameObject);
                standInCorpse = null;
            }
            corpse = body;
            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                    collider.enabled = false;
            }
            foreach (UnityEngine.AI.NavMeshAgent agent in body.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
            {
                if (agent != null)
                    agent.enabled = false;
            }
            foreach (Canvas canvas in body.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas != null)
                    canvas.enabled = false;
            }

            body.SetParent(transform, false);
            body.localPosition = Vector3.zero;
            body.localRotation = Quaternion.identity;
            PermanentStoragePlugin.Log.LogInfo("Mimic corpse attached to the dropped Mimic Chest.");
        }
    }

    [HarmonyPatch(typeof(Monster), nameof(Monster.Die))]
    internal static class MimicDeathPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Monster __instance)
        {
            // Errors are logged and never propagate into the game's Die call.
            try
            {
                MimicChestItem.RollDrop(__instance);
            }
            catch (Exception err)
            {
                PermanentStoragePlugin.Log.LogError("Mimic death hook failed: " + err);
            }
        }
    }

    [HarmonyPatch(typeof(FateDB), nameof(FateDB.AllItems), MethodType.Getter)]
    internal static class FateDbItemsPatch
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            // Runs before every AllItems read; after the first success it returns immediately.
            MimicChestItem.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.GetItemPrefab))]
    internal static class MimicItemPrefabPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Item __instance, ref GameObject __result)
        {
            // Returning true runs the original method, both for other items and when no chest
            // prefab can be built.
            if (__instance == null || (__instance.refId != MimicChestItem.RefId && __instance.itemBaseName != MimicChestItem.ItemName))
                return true;
            GameObject prefab = MimicChestItem.GetWorldDropPrefab();
            if (prefab != null)
            {
                __result = prefab;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Item), nameof(Item.ItemDisplayName), MethodType.Getter)]
    internal static class MimicItemNamePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Item __instance, ref string __result)
        {
            // Only replaces a null or empty name, and only for items whose base name is the
            // chest's.
            if (__instance != null && __instance.itemBaseName == MimicChestItem.ItemName && string.IsNullOrEmpty(__result))
                __result = MimicChestItem.ItemName;
        }
    }
}
