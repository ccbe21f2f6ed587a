// Stand-in for the game (Tableflip): item definitions, item instances, their save record and dropped items; not the game's code.
using System;
using System.Runtime.CompilerServices;
using I2.Loc;
using UnityEngine;

namespace Tableflip
{
    public enum ItemType
    {
        Weapon,
        Armor,
        Consumable,
        QuestItem,
        ChestKey
    }

    public enum HeroType
    {
        generic
    }

    public enum ItemTarget
    {
        Self
    }

    public enum RemoveItemReason
    {
        Consumed
    }

    /// <summary>One item definition. Its display name is also the key that saves refer to.</summary>
    public class ItemData : ScriptableObject
    {
        public string displayName;
        public string refId;
        public string description;
        public ItemType itemType;
        public HeroType heroType;
        public int rarity;
        public int fishingRarity;
        public int minimumDepth;
        public int maximumDepth;
        public int value;
        public int merchantMinimum;
        public int merchantMaximum;
        public int sockets;
        public int uses;
        public ItemTarget itemTarget;
        public bool takeable;
        public bool autoPickup;
        public bool forcePickupHold;
        public bool usable;
        public bool destructible;
        public bool reserved;
        public bool identified;
        public bool notPurchasable;
        public bool notSellable;
        public bool artifact;
        public bool expansion;
        public bool collision;
        public bool hasShadow;
        public Vector2Int preCalcSize;
        public string iconPath;
        // The sprite name looked up in FateDB.spriteStash; not public in the game.
        internal string iconName;
    }

    /// <summary>
    /// One item instance. Besides its definition it holds a slot (stash slots are 20 and up) and
    /// a stack size; FillInstance and ApplyInstance carry both through an ItemSaveData.
    /// </summary>
    public class Item
    {
        public const int StashSlotOffset = 20;

        public ItemData data;
        public string refId;
        public string itemBaseName;
        public int slotIndex = -1;
        public int stackSize = 1;

        public Item(ItemData itemData)
        {
            data = itemData;
            refId = itemData.refId;
            itemBaseName = itemData.displayName;
        }

        /// <summary>The localised name; empty when the localisation has no entry for the item.</summary>
        public string ItemDisplayName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return LocalizationManager.GetTranslation("Items/" + itemBaseName) ?? string.Empty; }
        }

        /// <summary>The world prefab "P_&lt;item name&gt;" from FateDB.itemPrefabs, or null.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject GetItemPrefab()
        {
            if (!FateDB.InstanceExists() || FateDB.Instance.itemPrefabs == null)
                return null;
            foreach (GameObject prefab in FateDB.Instance.itemPrefabs)
            {
                if (prefab != null && string.Equals(prefab.name, "P_" + itemBaseName, StringComparison.OrdinalIgnoreCase))
                    return prefab;
            }
            return null;
        }

        /// <summary>Puts a copy of the item's prefab (or a bare object) in the world with a DroppedItem on it.</summary>
        public DroppedItem Drop(Vector3 position, bool playSound)
        {
            GameObject prefab = GetItemPrefab();
            GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject("P_" + itemBaseName);
            go.name = "Dropped " + itemBaseName;
            go.transform.position = position;
            go.SetActive(true);
            DroppedItem dropped = go.AddComponent<DroppedItem>();
            dropped.item = this;
            return dropped;
        }

        public void FillInstance(ItemSaveData save)
        {
            save.baseName = itemBaseName;
            save.slotIndex = slotIndex;
            save.stackSize = stackSize;
        }

        public void ApplyInstance(ItemSaveData save)
        {
            slotIndex = save.slotIndex;
            stackSize = save.stackSize > 0 ? save.stackSize : 1;
        }
    }

    [Serializable]
    public class ItemSaveData
    {
        public string baseName;
        public int slotIndex;
        public int stackSize;
    }

    /// <summary>An item lying in the world; GameStandIn.PickUp takes it into the inventory.</summary>
    public class DroppedItem : MonoBehaviour
    {
        public Item item;
    }
}
