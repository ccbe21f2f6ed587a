/*
 * The plugin's entries in the FATE Mod Menu: the wall set and floor set sliders, the Keeper name
 * text box, the Keeper model slider and one name box per placed chest. The menu is found at run
 * time, so it stays optional: without it every call does nothing. Every call is idempotent and
 * never throws, since they run while the entrance, the Keeper and the chests are built. Each
 * handler writes its config entry first and then applies it to the live room.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    internal static class WallStyleMenu
    {
        private const string MenuTypeName = "FateModMenu.ModMenu";
        private const string WallSetLabel = "Storage room wall set";
        private const string FloorSetLabel = "Storage room floor set";
        private const string KeeperNameLabel = "Storage Keeper name";
        private const string KeeperModelLabel = "Storage Keeper model";

        /// <summary>Highest slider value each slider was last registered with, by label.</summary>
        private static readonly Dictionary<string, int> sliderMax = new Dictionary<string, int>();
        private static Type menuType;
        private static bool failureLogged;

        /// <summary>
        /// Registers the wall set and floor set sliders and the Keeper name text box. A slider is
        /// registered again when its range changed or the menu lost it.
        /// </summary>
        public static void EnsureRegistered()
        {
            try
            {
                object menu = FindMenu();
                if (menu == null) return;
                Slider(menu, WallSetLabel, RoomBuilder.WallStyleCount - 1,
                    () => RoomBuilder.WallStyleIndex, () => RoomBuilder.WallStyleName, OnWallSet);
                Slider(menu, FloorSetLabel, RoomBuilder.FloorStyleCount - 1,
                    () => RoomBuilder.FloorStyleIndex, () => RoomBuilder.FloorStyleName, OnFloorSet);
                TextBox(menu, KeeperNameLabel,
                    () => PermanentStoragePlugin.KeeperName != null ? PermanentStoragePlugin.KeeperName.Value : string.Empty, OnKeeperName);
            }
            catch (Exception ex)
            {
                LogFailure(ex);
            }
        }

        /// <summary>
        /// Registers the Keeper model slider. Cheap when nothing changed; it registers again when
        /// the model list has grown (EnsureModels builds it lazily) or the menu was rebuilt. While
        /// the list is empty the slider stays unregistered, so it cannot write "none" as the model.
        /// </summary>
        public static void EnsureKeeperModelRegistered()
        {
            try
            {
                object menu = FindMenu();
                if (menu == null || StorageKeeperOptions.Count == 0) return;
                Slider(menu, KeeperModelLabel, StorageKeeperOptions.Count - 1,
                    CurrentKeeperModel, () => StorageKeeperOptions.Name(CurrentKeeperModel()), OnKeeperModel);
            }
            catch (Exception ex)
            {
                LogFailure(ex);
            }
        }

        /// <summary>
        /// Registers the name box of one chest, keyed by its id. It shows the chest's title (custom
        /// name or default) and renames the chest through SetChestMenuName.
        /// </summary>
        public static void RegisterChestName(StorageChestRecord record)
        {
            try
            {
                if (record == null || string.IsNullOrEmpty(record.id)) return;
                object menu = FindMenu();
                if (menu == null) return;
                string id = record.id;
                TextBox(menu, ChestNameLabel(id), () => StorageRoomManager.GetChestMenuName(id),
                    value => Apply("chest name", () => StorageRoomManager.SetChestMenuName(id, value)));
            }
            catch (Exception ex)
            {
                LogFailure(ex);
            }
        }

        /// <summary>The label of a chest's name box, e.g. "Storage chest name (storage_chest_01)".</summary>
        private static string ChestNameLabel(string chestId)
        {
            return "Storage chest name (" + chestId + ")";
        }

        private static void OnWallSet(int value)
        {
            // SetWallStyle clamps the index and returns the set it applied.
            Apply("wall set", () => PermanentStoragePlugin.WallStyle.Value = RoomBuilder.SetWallStyle(value));
        }

        private static void OnFloorSet(int value)
        {
            Apply("floor set", () => PermanentStoragePlugin.FloorStyle.Value = RoomBuilder.SetFloorStyle(value));
        }

        /// <summary>The config is written first: with no live Keeper, ApplyKeeperName builds one from the config.</summary>
        private static void OnKeeperName(string text)
        {
            Apply("Keeper name", () =>
            {
                PermanentStoragePlugin.KeeperName.Value = text ?? string.Empty;
                if (PermanentStoragePlugin.Manager != null) PermanentStoragePlugin.Manager.ApplyKeeperName(text);
            });
        }

        /// <summary>
        /// Writes ModelName with Model: CreateKeeper resolves ModelName first, so the index alone
        /// would not change the model.
        /// </summary>
        private static void OnKeeperModel(int value)
        {
            Apply("Keeper model", () =>
            {
                int index = StorageKeeperOptions.Clamp(value);
                PermanentStoragePlugin.KeeperModel.Value = index;
                PermanentStoragePlugin.KeeperModelName.Value = StorageKeeperOptions.Name(index);
                if (PermanentStoragePlugin.Manager != null) PermanentStoragePlugin.Manager.ApplyKeeperModel(index);
            });
        }

        private static int CurrentKeeperModel()
        {
            return StorageKeeperOptions.Resolve(
                PermanentStoragePlugin.KeeperModelName != null ? PermanentStoragePlugin.KeeperModelName.Value : null,
                PermanentStoragePlugin.KeeperModel != null ? PermanentStoragePlugin.KeeperModel.Value : 0);
        }

        // Menu handlers run inside the menu's own code, so a failure is logged here instead of thrown.
        private static void Apply(string what, Action change)
        {
            try
            {
                change();
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not apply the " + what + " from the mod menu: " + ex.Message);
            }
        }

        private static void Slider(object menu, string label, int max, Func<int> value, Func<string> valueText, Action<int> onChange)
        {
            max = Math.Max(0, max);
            int registered;
            if (sliderMax.TryGetValue(label, out registered) && registered == max && HasEntry(menu, label)) return;
            Call(menu, "AddSlider", label, 0, max, value, valueText, onChange);
            sliderMax[label] = max;
        }

        private static void TextBox(object menu, string label, Func<string> value, Action<string> onChange)
        {
            if (HasEntry(menu, label)) return;
            Call(menu, "AddTextBox", label, value, onChange);
        }

        private static bool HasEntry(object menu, string label)
        {
            return (bool)Call(menu, "HasEntry", label);
        }

        private static object Call(object menu, string method, params object[] arguments)
        {
            MethodInfo info = menu.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.Instance);
            if (info == null) throw new MissingMethodException(MenuTypeName, method);
            return info.Invoke(menu, arguments);
        }

        /// <summary>
        /// The loaded FATE Mod Menu (its static Instance), or null. The type is looked up over the
        /// loaded assemblies until it is found, then kept.
        /// </summary>
        private static object FindMenu()
        {
            if (menuType == null)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { menuType = assembly.GetType(MenuTypeName); } catch { menuType = null; }
                    if (menuType != null) break;
                }
                if (menuType == null) return null;
            }
            PropertyInfo instance = menuType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
            UnityEngine.Object menu = instance != null ? instance.GetValue(null) as UnityEngine.Object : null;
            // Unity's null check also turns a destroyed menu into null.
            if (menu == null) return null;
            return menu;
        }

        private static void LogFailure(Exception ex)
        {
            if (failureLogged) return;
            failureLogged = true;
            PermanentStoragePlugin.Log.LogWarning("Could not register the storage entries in FATE Mod Menu: " + ex.Message);
        }
    }
}
