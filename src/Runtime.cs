/*
 * Finds and plays a door-opening sound, and defines the storage keeper figure that players
 * interact with. StorageDoorAudio keeps one AudioClip in a static field. That clip is either taken
 * from a Door component on a supplied prefab or found by reflection among live Door components in
 * scenes whose name contains "Dungeon". Each lookup or playback failure is logged rather than
 * thrown. StorageKeeper is an interactable that shows a trimmed display name on an optional
 * TextMeshPro nameplate. It hands interaction to the StorageRoomManager it was given in Init, so
 * Init must run before Interact does anything.
 */
using System;
using BepInEx;
using Cleverous.VaultInventory;
using HarmonyLib;
using TMPro;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;
using Deftly;
using UnityEngine.Rendering;

namespace GarreRel.FatePermanentStorage
{
    internal static class StorageDoorAudio
    {
        /// <summary>
        /// Shared cache for every caller; once set, it is only replaced by a successful
        /// TryCacheFromAsset.
        /// </summary>
        private static AudioClip openClip;
        /// <summary>
        /// Makes the "no sound found" warning in Play appear once per process instead of on every
        /// call.
        /// </summary>
        private static bool lookupLogged;

        /// <summary>
        /// Runs the scene search again on every call until a clip is cached, so early calls made
        /// before a dungeon scene loads can still succeed later.
        /// </summary>
        public static bool TryCache()
        {
            if (openClip != null) return true;
            openClip = FindDungeonDoorOpenSound();
            return openClip != null;
        }

        /// <summary>
        /// A null prefab only reports whether a clip is already cached. A prefab whose Door has a
        /// clip replaces any cached clip, including inactive children.
        /// </summary>
        public static bool TryCacheFromAsset(GameObject prefab)
        {
            if (prefab == null) return openClip != null;
            try
            {
                Door door = prefab.GetComponentInChildren<Door>(true);
                if (door == null || door.OpenSound == null) return false;
                openClip = door.OpenSound;
                PermanentStoragePlugin.Log.LogInfo("Using the themed room door OpenSound '" + openClip.name + "'.");
                return true;
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not read the themed door sound: " + ex.Message);
                return false;
            }
        }

        public static void Play(Vector3 position)
        {
            try
            {
                // Play goes through TryCache, so the first play may trigger the reflection scan of
                // all Door objects.
                TryCache();
                if (openClip != null) AudioSource.PlayClipAtPoint(openClip, position, 1f);
                else if (!lookupLogged)
                {
                    lookupLogged = true;
                    PermanentStoragePlugin.Log.LogWarning("Could not find the dungeon door OpenSound asset; no portal sound was played.");
                }
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not play the dungeon door sound: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the Door type and its OpenSound field (public or not) by name, then returns the
        /// first assigned clip on a Door that sits in a dungeon scene.
        /// </summary>
        private static AudioClip FindDungeonDoorOpenSound()
        {
            Type t = FindType("Deftly.Door");
            if (t == null) return null;
            System.Reflection.FieldInfo field = t.GetField("OpenSound",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Public);
            if (field == null) return null;
            UnityEngine.Object[] objects = Resources.FindObjectsOfTypeAll(t);
            int seen=0;
            foreach (UnityEngine.Object o in objects)
            {
                Component c = o as Component;
                // Objects with an invalid scene are prefab assets rather than placed instances, so
                // only doors in loaded scenes are considered.
                if (c==null||!c.gameObject.scene.IsValid()) continue;
                if (c.gameObject.scene.name.IndexOf("Dungeon",StringComparison.OrdinalIgnoreCase) < 0) continue;
                seen++;
                AudioClip clip = field.GetValue(o) as AudioClip;
                if (clip!=null)
                {
                    PermanentStoragePlugin.Log.LogInfo("Using the active dungeon door OpenSound '"+clip.name+"'.");
                    return clip;
                }
            }
            if (seen>0)
            {
                string scene=SceneManager.GetActiveScene().name;
                // Logs the empty-clip warning once per active scene name, so repeated retries from
                // TryCache do not flood the log.
                if (lastEmptyDoorScene!=scene)
                {
                    lastEmptyDoorScene=scene;
                    PermanentStoragePlugin.Log.LogWarning("Found "+seen+" dungeon door(s), but none had an OpenSound clip assigned.");
                }
            }
            return null;
        }
        private static string lastEmptyDoorScene;

        /// <summary>
        /// Exceptions from assemblies that cannot be queried are swallowed, and the first assembly
        /// that defines the name wins.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { Type type = assembly.GetType(fullName,false); if (type!=null) return type; } catch {}
            }
            return null;
        }
    }

    public sealed class StorageKeeper : InteractableSceneObject
    {
        private StorageRoomManager manager;
        public TextMeshPro Nameplate;

        public void Init(StorageRoomManager owner, string displayName)
        {
            manager = owner;
            SetName(displayName);
            InteractRange = 3.0f;
            InteractionPriority = 6;
        }

        public void SetName(string displayName)
        {
            // A blank name falls back to "Storage Keeper". The nameplate width is 0.18 per
            // character plus 0.6, with a minimum of 3.2. For example, 14 characters give 3.12,
            // which is raised to 3.2, while 20 characters give 4.2. The height stays 0.42.
            string cleanName = string.IsNullOrWhiteSpace(displayName) ? "Storage Keeper" : displayName.Trim();
            InteractableName = cleanName;
            if (Nameplate == null) return;
            Nameplate.text = cleanName;
            RectTransform rect = Nameplate.rectTransform;
            if (rect != null) rect.sizeDelta = new Vector2(Mathf.Max(3.2f, cleanName.Length * 0.18f + 0.6f), 0.42f);
        }

        public override void Interact(Character interactor = null)
        {
            // The interacting character is ignored, and nothing happens before Init has set the
            // manager.
            if (manager != null) manager.TalkToKeeper();
        }
    }
}
