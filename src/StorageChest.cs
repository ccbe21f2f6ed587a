/*
 * An interactable storage chest that is bound to a manager and a saved record through Init, which
 * must run before interaction does more than log. RefreshVisual turns the record's unlocked flag
 * and name into the interaction label, the nameplate text and a gold lock cube. Interact hands the
 * chest to the manager, either to reposition it, to show an unlock prompt or to open storage. The
 * gold material is cached in a static field shared by every chest, and a separate nameplate
 * component turns to face the main camera each frame.
 */
using Cleverous.VaultInventory;
using Tableflip;
using TMPro;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    public sealed class StorageChest : InteractableSceneObject
    {
        /// <summary>
        /// Stays null until Init runs, and while it is null Interact only logs.
        /// </summary>
        private StorageRoomManager manager;
        private GameObject lockVisual;
        /// <summary>
        /// Created lazily by GoldMaterial and reused by every chest's lock.
        /// </summary>
        private static Material gold;

        public StorageChestRecord Record { get; private set; }

        /// <summary>
        /// Sets the interaction range and priority, then builds the visuals from the record at
        /// once.
        /// </summary>
        public void Init(StorageRoomManager owner, StorageChestRecord record)
        {
            manager = owner;
            Record = record;
            InteractRange = 2.4f;
            InteractionPriority = 3;
            RefreshVisual();
        }

        public void RefreshVisual()
        {
            // A missing record counts as locked.
            var unlocked = Record != null && Record.unlocked;
            var displayName = ChestName(Record);
            InteractableName = unlocked ? displayName : displayName + " (Locked)";
            // The true argument includes inactive children, and only the first child named
            // StorageChestNameplate gets the text.
            TextMeshPro[] labels = GetComponentsInChildren<TextMeshPro>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] != null && labels[i].gameObject.name == "StorageChestNameplate")
                {
                    labels[i].text = displayName;
                    break;
                }
            }

            if (unlocked)
            {
                if (lockVisual != null)
                {
                    Destroy(lockVisual);
                    lockVisual = null;
                }
            }
            else if (lockVisual == null)
            {
                lockVisual = CreateLock();
            }
        }

        internal static string ChestName(StorageChestRecord record)
        {
            // A custom name of only whitespace falls back to the default name, and other custom
            // names are trimmed.
            if (record != null && !string.IsNullOrWhiteSpace(record.customName))
            {
                return record.customName.Trim();
            }

            return DefaultChestName(record);
        }

        internal static string DefaultChestName(StorageChestRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.id))
            {
                return "Storage Chest";
            }

            // Parses the text after the last underscore: "chest_3" gives "Chest 3", "7" gives
            // "Chest 7", and "chest_" keeps the whole id, which fails parsing and gives "Storage
            // Chest".
            var index = record.id.LastIndexOf('_');
            var suffix = index >= 0 && index + 1 < record.id.Length ? record.id.Substring(index + 1) : record.id;
            return int.TryParse(suffix, out var number) ? "Chest " + number : "Storage Chest";
        }

        private GameObject CreateLock()
        {
            var lockObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            lockObject.name = "Locked";
            // The primitive's collider is removed so the lock is only visual.
            var collider = lockObject.GetComponent<Collider>();
            if (collider != null) Destroy(collider);
            // The false argument makes the position and scale below relative to the chest.
            lockObject.transform.SetParent(transform, false);
            lockObject.transform.localPosition = new Vector3(0f, 0.62f, 0.52f);
            lockObject.transform.localScale = new Vector3(0.28f, 0.38f, 0.1f);
            var renderer = lockObject.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = GoldMaterial();
            return lockObject;
        }

        public override void Interact(Character interactor = null)
        {
            // Repositioning takes precedence, so when the manager accepts it, neither the unlock
            // prompt nor storage opens.
            if (manager != null && manager.TryBeginChestReposition(this))
            {
                return;
            }

            PermanentStoragePlugin.Log.LogInfo("Storage chest interaction selected: " + ChestName(Record) + ".");
            if (Record == null || manager == null) return;
            if (!Record.unlocked)
            {
                manager.ShowUnlockPrompt(this);
                return;
            }
            manager.OpenStorage(this);
        }

        private static Material GoldMaterial()
        {
            if (gold != null) return gold;
            var shader = Shader.Find("Standard");
            // If neither shader exists, gold stays null and null is returned, so the next call
            // tries again.
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader != null)
            {
                gold = new Material(shader);
                if (gold.HasProperty("_Color")) gold.color = new Color(0.91f, 0.74f, 0.28f, 1f);
                if (gold.HasProperty("_EmissionColor"))
                {
                    gold.EnableKeyword("_EMISSION");
                    gold.SetColor("_EmissionColor", new Color(0.25f, 0.18f, 0.03f));
                }
            }
            return gold;
        }
    }

    internal sealed class StorageChestNameplate : MonoBehaviour
    {
        private void LateUpdate()
        {
            if (Camera.main == null)
            {
                return;
            }

            var toCamera = Camera.main.transform.position - transform.position;
            // The guard avoids calling LookRotation with a near-zero vector when the camera sits
            // on the nameplate.
            if (toCamera.sqrMagnitude > 0.0001f)
            {
                // Pointing forward away from the camera keeps the text readable instead of
                // mirrored.
                transform.rotation = Quaternion.LookRotation(-toCamera, Vector3.up);
            }
        }
    }
}
