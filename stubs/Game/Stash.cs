// Stand-in for the game (Tableflip): the stash, a slotted item list saved with the game; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tableflip
{
    /// <summary>
    /// A stash with SlotCount local slots; an item in local slot n has slotIndex 20 + n. The list
    /// exists from Awake; OnInventoryInit (run in Start) loads the game's saved stash into it and
    /// FlushStashSave writes it back. Every ordinary stash shares that one saved stash.
    /// </summary>
    public class Stash : InteractableSceneObject
    {
        public const int SlotCount = 40;

        private static List<ItemSaveData> savedStash = new List<ItemSaveData>();

        private List<Item> items;

        private void Awake()
        {
            items = new List<Item>();
        }

        private void Start()
        {
            OnInventoryInit();
        }

        public List<Item> GetItems()
        {
            return items;
        }

        public override void Interact(Character interactor = null)
        {
            if (PlayerUI.InstanceExists() && PlayerUI.Instance.InventoryUI != null)
                PlayerUI.Instance.InventoryUI.OpenStash(this);
        }

        /// <summary>Whether the item fits at the local slot (-1: any free slot).</summary>
        public bool CanFitItem(Item item, out int fitAmount, int localSlot, bool wholeStack)
        {
            int slot = localSlot < 0 ? FirstFreeSlot() : localSlot;
            bool fits = items != null && item != null && slot >= 0 && slot < SlotCount && ItemAt(slot) == null;
            fitAmount = fits ? item.stackSize : 0;
            return fits;
        }

        /// <summary>Puts the item at the local slot (-1: the first free one).</summary>
        public void OnItemMovedToStash(Item item, int localSlot)
        {
            int slot = localSlot < 0 ? FirstFreeSlot() : localSlot;
            if (items == null || item == null || slot < 0)
                return;
            item.slotIndex = Item.StashSlotOffset + slot;
            if (!items.Contains(item))
                items.Add(item);
        }

        public void OnItemMovedFromStash(Item item)
        {
            if (items != null)
                items.Remove(item);
        }

        public Item ItemAt(int localSlot)
        {
            return items != null ? items.Find(i => i != null && i.slotIndex == Item.StashSlotOffset + localSlot) : null;
        }

        private int FirstFreeSlot()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (ItemAt(slot) == null)
                    return slot;
            }
            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void FlushStashSave()
        {
            if (items == null)
                return;
            savedStash = new List<ItemSaveData>();
            foreach (Item item in items)
            {
                ItemSaveData save = new ItemSaveData();
                item.FillInstance(save);
                savedStash.Add(save);
            }
            GameStandIn.Post("Stash", "game stash saved with " + items.Count + " item(s)", false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnInventoryInit()
        {
            items = new List<Item>();
            if (!FateDB.InstanceExists())
                return;
            foreach (ItemSaveData save in savedStash)
            {
                ItemData data = FateDB.Instance.AllItems.Find(d => d != null && d.displayName == save.baseName);
                if (data == null)
                    continue;
                Item item = new Item(data);
                item.ApplyInstance(save);
                items.Add(item);
            }
        }
    }
}
