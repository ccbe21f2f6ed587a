// Stand-in for the game (Tableflip): the UI singletons, audio and gold; nothing is drawn, each keeps what it shows and posts it to GameStandIn.Report.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Tableflip
{
    /// <summary>One modal prompt at a time; a new prompt replaces the open one.</summary>
    public class PromptUI : SingletonBehaviour<PromptUI>
    {
        internal string text;
        internal bool isOpen;
        private Action<bool> onAnswer;
        private bool twoButtons;

        public void ShowPromptRaw(string text, Action<bool> onAnswer, bool twoButtons, string yesLabel, string noLabel)
        {
            this.text = text;
            this.onAnswer = onAnswer;
            this.twoButtons = twoButtons;
            isOpen = true;
            string buttons = twoButtons && noLabel != null ? yesLabel + "/" + noLabel : yesLabel;
            GameStandIn.Post("Prompt", text + " [" + buttons + "]", true);
        }

        /// <summary>Closes the prompt, then calls back (a one-button prompt always answers yes).</summary>
        internal void Answer(bool yes)
        {
            if (!isOpen)
                throw new InvalidOperationException("no prompt is open");
            Action<bool> callback = onAnswer;
            isOpen = false;
            onAnswer = null;
            if (callback != null)
                callback(twoButtons ? yes : true);
        }
    }

    public class TooltipUI : MonoBehaviour
    {
        public void ShowTooltip(string title, string body)
        {
            GameStandIn.Post("Tooltip", title + ": " + body, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowTooltip(Item targetItem, bool compare, Character owner)
        {
            if (targetItem != null)
                ShowTooltip(targetItem.ItemDisplayName, targetItem.data != null ? targetItem.data.description : "");
        }
    }

    public class InputHintUI : SingletonBehaviour<InputHintUI>
    {
        private TMP_Text inputHintText;

        internal string Text
        {
            get { return inputHintText != null ? inputHintText.text : null; }
        }

        protected override void Awake()
        {
            base.Awake();
            GameObject line = new GameObject("InputHintText");
            line.transform.SetParent(transform, false);
            inputHintText = line.AddComponent<TextMeshProUGUI>();
        }
    }

    /// <summary>Fades happen at once: the callbacks run straight away.</summary>
    public class SystemOverlay : SingletonBehaviour<SystemOverlay>
    {
        public void FadeToBlack(Action onBlack, float duration)
        {
            GameStandIn.Post("Overlay", "fade to black", false);
            if (onBlack != null)
                onBlack();
        }

        public void FadeToClear(Action onDone, bool instant, float duration)
        {
            GameStandIn.Post("Overlay", "fade to clear", false);
            if (onDone != null)
                onDone();
        }
    }

    public class PlayerUI : SingletonBehaviour<PlayerUI>
    {
        public Action onClosedTabs;
        public InventoryUI InventoryUI;
        internal string locationText;

        public void SetLocationText(string text, string subtitle)
        {
            locationText = text;
            GameStandIn.Post("Location", text, true);
        }

        /// <summary>Closes the inventory tabs: an open stash is saved and closed, then onClosedTabs runs.</summary>
        internal void CloseTabs()
        {
            Stash stash = InventoryUI != null ? InventoryUI.openStash : null;
            if (stash != null)
            {
                InventoryUI.openStash = null;
                GameStandIn.Post("Stash", "closed " + InventoryUI.Describe(stash), false);
                stash.FlushStashSave();
            }
            if (onClosedTabs != null)
                onClosedTabs();
        }
    }

    /// <summary>The inventory window with a stash tab; the player's stash actions go through here.</summary>
    public class InventoryUI : MonoBehaviour
    {
        public Action<Item, int> onAddItemToStash;
        public Action<Item, int> onItemMovedInStash;
        public Action<Item> onRemoveItemFromStash;
        internal Stash openStash;

        internal void OpenStash(Stash stash)
        {
            openStash = stash;
            GameStandIn.Post("Stash", "opened " + Describe(stash), false);
        }

        internal void PutInStash(Item item, int localSlot)
        {
            Stash stash = OpenItems();
            int fitAmount;
            if (!stash.CanFitItem(item, out fitAmount, localSlot, true))
                throw new InvalidOperationException("no room in the stash for " + item.itemBaseName);
            Player.PlayerChar.inventory.Remove(item);
            stash.OnItemMovedToStash(item, localSlot);
            if (onAddItemToStash != null)
                onAddItemToStash(item, item.slotIndex - Item.StashSlotOffset);
            GameStandIn.Post("Stash", Describe(stash), false);
        }

        internal void TakeFromStash(Item item)
        {
            Stash stash = OpenItems();
            stash.OnItemMovedFromStash(item);
            item.slotIndex = -1;
            Player.PlayerChar.inventory.Add(item);
            if (onRemoveItemFromStash != null)
                onRemoveItemFromStash(item);
            GameStandIn.Post("Stash", Describe(stash), false);
        }

        internal void MoveInStash(Item item, int localSlot)
        {
            Stash stash = OpenItems();
            Item there = stash.ItemAt(localSlot);
            if (localSlot < 0 || localSlot >= Stash.SlotCount || (there != null && there != item))
                throw new InvalidOperationException("stash slot " + localSlot + " is not free");
            item.slotIndex = Item.StashSlotOffset + localSlot;
            if (onItemMovedInStash != null)
                onItemMovedInStash(item, localSlot);
            GameStandIn.Post("Stash", Describe(stash), false);
        }

        /// <summary>The open stash, when its item list exists.</summary>
        internal Stash OpenItems()
        {
            if (openStash == null || openStash.GetItems() == null)
                throw new InvalidOperationException("no stash is open");
            return openStash;
        }

        /// <summary>"name: item@slot, ..." in slot order.</summary>
        internal string Describe(Stash stash)
        {
            string name = string.IsNullOrEmpty(stash.InteractableName) ? stash.name : stash.InteractableName;
            List<Item> items = stash.GetItems() != null ? new List<Item>(stash.GetItems()) : new List<Item>();
            items.Sort((a, b) => a.slotIndex.CompareTo(b.slotIndex));
            List<string> parts = new List<string>();
            foreach (Item item in items)
                parts.Add(item.ItemDisplayName + "@" + (item.slotIndex - Item.StashSlotOffset));
            return name + ": " + (parts.Count > 0 ? string.Join(", ", parts) : "empty");
        }
    }

    public static class AudioData
    {
        public enum AudioClipName
        {
            None,
            LV_CavernBasic_AMB_LOOP,
            SFX_LOOT_UNLOCK_01
        }
    }

    public class AudioManager : SingletonBehaviour<AudioManager>
    {
        public void PlayMusic(AudioData.AudioClipName clip, bool fade)
        {
            GameStandIn.Post("Audio", clip.ToString(), false);
        }

        public void PlayAudioClip(AudioData.AudioClipName clip, bool oneShot)
        {
            GameStandIn.Post("Audio", clip.ToString(), false);
        }
    }

    public class PlayerStatus : SingletonBehaviour<PlayerStatus>
    {
        public int gold;

        public bool CanAfford(int amount)
        {
            return gold >= amount;
        }

        public void RemoveGold(uint amount)
        {
            gold = (int)Math.Max(0L, gold - (long)amount);
        }
    }
}
