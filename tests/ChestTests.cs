/*
 * Runs storage room scripts through HostRun, then checks the printed output and the save file.
 * Each test may seed a chest save, enters the Grove's room, and then talks to the Keeper, aims,
 * clicks, unlocks or uses the stash. ChestRoom builds the command prefix and the save JSON the
 * tests seed, and InOrder checks that expected lines come in sequence. The cases cover asking the
 * Keeper, placing and moving chests under the spacing rules, unlocking by Mimic Chest or gold, and
 * keeping stored items.
 */
using System;
using System.Linq;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    /// <summary>Script lines, save files and output checks shared by the chest, save file and Mimic Chest tests.</summary>
    internal static class ChestRoom
    {
        /// <summary>
        /// By ToChest, room-local is world minus 4000 on x and z, so this spot is room-local (6,
        /// 1), near the Keeper at (6.2, 2.4).
        /// </summary>
        public const string ToKeeper = "goto 4006,300,4001";
        // In reach of a chest placed at room-local (12, 12), the world spot (4012, 4012).
        public const string ToChest = "goto 4012,300,4010.5";

        /// <summary>Walks into the Grove's storage room, then the lines.</summary>
        public static string[] Then(params string[] lines)
        {
            return new[] { "goto 395.6,0.05,279.8", "interact" }.Concat(lines).ToArray();
        }

        /// <summary>
        /// Builds one save record with localY 0.02. For example, Chest("storage_chest_01", 12, 12)
        /// gives
        /// {"id":"storage_chest_01","unlocked":true,"itemsJson":[],"placed":true,"localX":12,"localY":0.02,"localZ":12},
        /// leaving out unlockMethod, customName and rotationY. To pass items, the caller must give
        /// unlocked too.
        /// </summary>
        public static string Chest(string id, int x, int z, bool unlocked = true, params string[] items)
        {
            return "{\"id\":\"" + id + "\",\"unlocked\":" + (unlocked ? "true" : "false") + ",\"itemsJson\":[" + string.Join(",", items)
                + "],\"placed\":true,\"localX\":" + x + ",\"localY\":0.02,\"localZ\":" + z + "}";
        }

        /// <summary>One stored item as the save file keeps it: its JsonUtility text in a JSON string.</summary>
        public static string Item(string name, int slot)
        {
            // Item("Health Potion", 22) gives the JSON string "{\"baseName\":\"Health
            // Potion\",\"slotIndex\":22,\"stackSize\":1}".
            return "\"{\\\"baseName\\\":\\\"" + name + "\\\",\\\"slotIndex\\\":" + slot + ",\\\"stackSize\\\":1}\"";
        }

        public static string File(params string[] records)
        {
            return SlotFile("1", records);
        }

        public static string SlotFile(string slot, params string[] records)
        {
            return "{\"version\":4,\"slotKey\":\"" + slot + "\",\"records\":[" + string.Join(",", records) + "]}";
        }

        /// <summary>
        /// Each part is looked for from just past the previous match, so the parts must come in
        /// this order without overlapping, with anything between them. A failure names the part and
        /// where the search started.
        /// </summary>
        public static void InOrder(string output, params string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                int found = output.IndexOf(part, at, StringComparison.Ordinal);
                Assert.True(found >= 0, "'" + part + "' not found after position " + at + " in:\n" + output);
                at = found + part.Length;
            }
        }
    }

    public class ChestTests
    {
        /// <summary>
        /// Fills the room with 24 chests on a 4-unit grid: x = 3 + 4*(i/4) gives six columns from 3
        /// to 23, and z = 6 + 4*(i%4) gives four rows from 6 to 18. So i = 5 is storage_chest_06 at
        /// (7, 10).
        /// </summary>
        private static string Full()
        {
            string[] records = new string[24];
            for (int i = 0; i < 24; i++)
                records[i] = ChestRoom.Chest("storage_chest_" + (i + 1).ToString("00"), 3 + 4 * (i / 4), 6 + 4 * (i % 4));
            return ChestRoom.File(records);
        }

        [Fact]
        public void KeeperExplainsWithoutAMimicChestAndOffersPlacingWithOne()
        {
            // answer yes takes a prompt's first choice and answer no the second, as [Place
            // chest/Reposition] and [Reposition/Not now] show below. Only the talk after the Mimic
            // Chest is given offers placing.
            using var host = new HostRun();
            string output = host.Run("Town_Grove", ChestRoom.Then(ChestRoom.ToKeeper, "interact", "answer yes", "give Mimic Chest", "interact"));
            ChestRoom.InOrder(output,
                "[Prompt] STORAGE KEEPER / Bring me the body of a Mimic. They sometimes leave one behind when they fall.", "[OK]",
                "> give Mimic Chest", "[Prompt] STORAGE KEEPER / That Mimic body will make a fine chest. Place it wherever you like", "[Place chest/Not now]");
        }

        [Fact]
        public void KeeperOffersRepositionWithChestsPlacedAndSaysAFullRoomIsFull()
        {
            using var host = new HostRun();
            host.WriteSave(Full());
            // With 24 chests placed, answer no picks Not now. Even while holding a Mimic Chest,
            // the Keeper gives the full-room answer.
            string output = host.Run("Town_Grove", ChestRoom.Then(ChestRoom.ToKeeper, "interact", "answer no", "give Mimic Chest", "interact"));
            ChestRoom.InOrder(output, "Placed 24 player-placed storage chest(s)",
                "Bring me the body of a Mimic for a new chest, or I can help you move one you already placed. [Reposition/Not now]",
                "> give Mimic Chest", "This room is full, but I can help you move a chest you already placed. [Reposition/Not now]");
        }

        [Fact]
        public void LeftClickOnAClearSpotPlacesTheChestAndOnlyThenUsesTheMimicChest()
        {
            using var host = new HostRun();
            // World (4012, 4012) is room-local (12, 12). The inventory is checked after the click,
            // since the body is spent only by placing.
            string output = host.Run("Town_Grove", ChestRoom.Then("give Mimic Chest", ChestRoom.ToKeeper, "interact", "answer yes", "aim 4012,4012", "click left", "status"));
            ChestRoom.InOrder(output, "Chest placement started", "[Hint] Move to a clear spot",
                "> aim 4012,4012", "[Hint] Left Click Place", "> click left",
                "Saved 1 storage chest record(s)", "Placed storage_chest_01 at room-local (12.00, 0.02, 12.00) using one Mimic body.",
                "inventory: empty");
            // [^}]* keeps the match inside one record, so mimic-placed and the position must
            // belong to storage_chest_01.
            Assert.Matches("storage_chest_01\",\"unlocked\":true,\"unlockMethod\":\"mimic-placed\"[^}]*\"placed\":true,\"localX\":12,\"localY\":0.02,\"localZ\":12", host.SaveFile());
        }

        [Fact]
        public void SpotsTooCloseToTheKeeperOrAChestOnlyHintAndRightClickOrEscCancels()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12)));
            // The Keeper stands at room-local (6.2, 2.4) and needs 2.4 of room; a chest needs 2.
            string output = host.Run("Town_Grove", ChestRoom.Then("give Mimic Chest", ChestRoom.ToKeeper, "interact", "answer yes",
                "aim 4006.2,4004.7", "click left", "aim 4006.2,4004.9", "aim 4013.9,4012", "click left", "aim 4014.1,4012", "click right",
                "interact", "answer yes", "key Escape", "status"));
            // In room-local terms, (6.2, 4.7) is 2.3 from the Keeper, under 2.4, so the click only
            // warns, while (6.2, 4.9) at 2.5 clears it. Likewise (13.9, 12) is 1.9 from the chest
            // at (12, 12), under 2, while (14.1, 12) at 2.1 clears it.
            ChestRoom.InOrder(output, "[Place chest/Reposition]",
                "> aim 4006.2,4004.7", "> click left", "[Tooltip] Chest Placement: Too close to the Keeper or another chest.",
                "> aim 4006.2,4004.9", "[Hint] Left Click Place",
                "> aim 4013.9,4012", "[Hint] Move to a clear spot", "> click left", "Too close to the Keeper or another chest.",
                "> aim 4014.1,4012", "[Hint] Left Click Place",
                "> click right", "Chest placement cancelled.",
                "> key Escape", "Chest placement cancelled.", "inventory: Mimic Chest");
            Assert.DoesNotContain("storage_chest_02", host.SaveFile());
        }

        [Fact]
        public void InRepositionModeUsingAChestPicksItUpAndAClickPlacesAndSavesIt()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12), ChestRoom.Chest("storage_chest_02", 18, 12)));
            // Holding a Mimic Chest with one chest placed gives [Place chest/Reposition], where
            // answer no picks Reposition. The new spot (12, 16) is about 7.2 from chest 02 at (18,
            // 12).
            string output = host.Run("Town_Grove", ChestRoom.Then("give Mimic Chest", ChestRoom.ToKeeper, "interact", "answer no",
                ChestRoom.ToChest, "interact", "aim 4012,4016", "click left", "key Escape"));
            ChestRoom.InOrder(output, "[Place chest/Reposition]", "Chest reposition mode started.",
                "Repositioning storage_chest_01.", "> click left", "Saved 2 storage chest record(s)",
                "Moved storage_chest_01 to room-local (12.00, 0.02, 16.00).", "> key Escape", "Chest reposition mode finished.");
            Assert.Contains("\"localX\":12,\"localY\":0.02,\"localZ\":16", host.SaveFile());
        }

        [Fact]
        public void EscWhileMovingPutsTheChestBackAndEscAgainEndsTheMode()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12), ChestRoom.Chest("storage_chest_02", 18, 12)));
            // (17, 13) is about 1.41 from chest 02 at (18, 12), under 2, so the click is refused.
            // The first Escape drops the move and the second ends the mode; interact then finds
            // chest 01 back at (12, 12).
            string output = host.Run("Town_Grove", ChestRoom.Then(ChestRoom.ToKeeper, "interact", "answer yes",
                ChestRoom.ToChest, "interact", "aim 4017,4013", "click left", "key Escape", "key Escape", "interact"));
            ChestRoom.InOrder(output, "[Reposition/Not now]", "Repositioning storage_chest_01.",
                "> aim 4017,4013", "[Hint] Move to a clear spot", "> click left", "Too close to the Keeper or another chest.",
                "> key Escape", "Chest move cancelled.", "> key Escape", "Chest reposition mode finished.",
                "> interact", "Opening storage chest storage_chest_01.");
            Assert.DoesNotContain("Moved storage_chest_01", output);
            Assert.Contains("\"localX\":12,\"localY\":0.02,\"localZ\":12", host.SaveFile());
        }

        [Fact]
        public void ALockedChestUnlocksForOneMimicChest()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12, false)));
            // Passing false saves the chest locked. A Mimic Chest unlock is saved as mimic, apart
            // from mimic-placed for a chest placed through the Keeper.
            string output = host.Run("Town_Grove", ChestRoom.Then("give Mimic Chest", ChestRoom.ToChest, "interact", "answer yes", "status"));
            ChestRoom.InOrder(output, "[Use] Chest 1 (Locked)", "[Prompt] STORAGE CHEST - LOCKED / Yes: use 1 Mimic Chest to unlock this position.",
                "> answer yes", "Saved 1 storage chest record(s)", "Unlocked storage_chest_01 using mimic.", "inventory: empty");
            Assert.Contains("\"id\":\"storage_chest_01\",\"unlocked\":true,\"unlockMethod\":\"mimic\"", host.SaveFile());
        }

        [Fact]
        public void GoldUnlockCostsTheConfiguredGoldAndRefusesLess()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12, false)));
            // answer yes first meets "You do not have a Mimic Chest."; answer no then reaches the
            // 250 gold offer, which 249 gold cannot pay. At exactly 250 the same path unlocks and
            // leaves gold=0.
            string output = host.Run("Town_Grove", ChestRoom.Then("config Storage GoldUnlockCost 250", "gold 249", ChestRoom.ToChest,
                "interact", "answer yes", "answer yes",
                "interact", "answer no", "answer yes", "answer yes",
                "gold 250", "interact", "answer no", "answer yes", "status"));
            ChestRoom.InOrder(output, "You do not have a Mimic Chest.",
                "[Prompt] Purchase this storage position for 250 gold?", "> answer yes", "You do not have enough gold.",
                "> gold 250", "Unlocked storage_chest_01 using gold.", "gold=0");
            Assert.Contains("\"unlocked\":true,\"unlockMethod\":\"gold\"", host.SaveFile());
        }

        [Fact]
        public void AnOpenChestShowsItsItemsSavesEachChangeAndClosingBringsBackTheOtherStashes()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12, true, ChestRoom.Item("Health Potion", 22))));
            // The town's stash stands at (384, 0, 280).
            string output = host.Run("Town_Grove", ChestRoom.Then(ChestRoom.ToChest, "interact", "give Iron Sword",
                "stash put Iron Sword 5", "stash move Health Potion 7", "stash take Health Potion",
                "goto 384,0,278.5", "interact", "close", "interact", "status"));
            // Slots differ by 20 between the save and the open chest: Health Potion saved at 22
            // shows as @2, and Iron Sword put at 5 is saved as slotIndex 25.
            Assert.Contains("[Stash] opened FATE_StorageStashProxy: Health Potion@2", output);
            foreach (string action in new[] { "stash put Iron Sword 5", "stash move Health Potion 7", "stash take Health Potion", "close" })
                Assert.Contains("Saved 1 storage chest record(s)", HostRun.After(output, action));
            // While the chest is open, the town stash at (384, 0, 280) cannot be used from 1.5
            // away. After close, the same interact reaches P_Stash.
            ChestRoom.InOrder(output, "> goto 384,0,278.5", "! nothing to use in range",
                "> close", "Storage chest storage_chest_01 closed and saved.", "[Use] P_Stash", "inventory: Health Potion");
            Assert.Contains("\"itemsJson\":[\"{\\\"baseName\\\":\\\"Iron Sword\\\",\\\"slotIndex\\\":25,\\\"stackSize\\\":1}\"]", host.SaveFile());
        }

        [Fact]
        public void AnItemWhoseDefinitionIsMissingStaysInTheSave()
        {
            using var host = new HostRun();
            // Lost Relic at slot 20 has no definition and is left out of the open chest, so Health
            // Potion at 21 shows as @1. After the potion is taken, the relic must still be written
            // back.
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12, true, ChestRoom.Item("Lost Relic", 20), ChestRoom.Item("Health Potion", 21))));
            string output = host.Run("Town_Grove", ChestRoom.Then(ChestRoom.ToChest, "interact", "stash take Health Potion", "close"));
            ChestRoom.InOrder(output, "Stored item definition missing: Lost Relic; keeping it in the save.",
                "[Stash] opened FATE_StorageStashProxy: Health Potion@1", "> close", "closed and saved");
            string saved = host.SaveFile();
            Assert.Contains("Lost Relic", saved);
            Assert.DoesNotContain("Health Potion", saved);
        }
    }
}
