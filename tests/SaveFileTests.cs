/*
 * Seeds storage save files and numbered backups in the run's save folder, runs the host, and
 * checks the printed messages against the files left behind. The tests cover which slot's file is
 * written, how many backup generations are kept, recovery from an unreadable file, refusal of an
 * empty save, migration of version-1 files, a run with no slot, and a record with a blank id.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class SaveFileTests
    {
        private static string SavePath(HostRun host, string suffix)
        {
            // suffix is appended after .json, so "" gives the slot-1 file and ".bak.2" gives its
            // second backup.
            return Path.Combine(host.SaveFolder, "FatePermanentStorage_1.json" + suffix);
        }

        [Fact]
        public void TheSaveSlotsFileIsWrittenOnTheGamesPreSave()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.SlotFile("7", ChestRoom.Chest("storage_chest_01", 12, 12)), "7");
            // --slot 7 selects the slot, so both loading and the save action use
            // FatePermanentStorage_7.json.
            string output = host.Run("Town_Grove --slot 7", ChestRoom.Then("save"));
            Assert.Contains("Loaded storage room data for save 7 with 1 chest record(s).", output);
            Assert.Contains("Saved 1 storage chest record(s) to " + Path.Combine(host.SaveFolder, "FatePermanentStorage_7.json"), HostRun.After(output, "save"));
            // The file is rewritten as version 4 and keeps slotKey 7.
            Assert.Contains("{\"version\":4,\"slotKey\":\"7\",\"records\":[{\"id\":\"storage_chest_01\"", host.SaveFile("7"));
            // No slot-1 file appears, so the default slot was not written.
            Assert.False(File.Exists(SavePath(host, "")));
        }

        [Fact]
        public void EverySaveKeepsFourOlderGenerations()
        {
            using var host = new HostRun();
            host.WriteSave(ChestRoom.File(ChestRoom.Chest("storage_chest_01", 12, 12)));
            host.Run("Town_Grove", ChestRoom.Then(ChestRoom.ToChest, "interact", "give Health Potion 4",
                "stash put Health Potion", "stash put Health Potion", "stash put Health Potion", "stash put Health Potion"));
            foreach (string backup in new[] { ".bak", ".bak.2", ".bak.3", ".bak.4" })
                Assert.True(File.Exists(SavePath(host, backup)), backup);
            // The missing .bak.5 shows that rotation stops at four backups.
            Assert.False(File.Exists(SavePath(host, ".bak.5")));
            // The oldest backup is an older generation: fewer potions than the file.
            int Potions(string text) => Regex.Matches(text, "Health Potion").Count;
            Assert.Equal(4, Potions(host.SaveFile()));
            // Having fewer potions than the current four shows .bak.4 holds an earlier state, not
            // a copy of the latest save.
            Assert.True(Potions(File.ReadAllText(SavePath(host, ".bak.4"))) < 4);
        }

        [Fact]
        public void LoadingRecoversTheRichestReadableGenerationOfTheSlot()
        {
            using var host = new HostRun();
            string one = ChestRoom.Chest("storage_chest_01", 10, 12), two = ChestRoom.Chest("storage_chest_02", 14, 12);
            host.WriteSave("{not json");
            File.WriteAllText(SavePath(host, ".bak"), ChestRoom.File(one));
            // .bak.2 has the most chests, three, but belongs to slot 9. Among the slot-1
            // candidates, .bak holds one chest and .bak.3 holds two, so the two-chest generation
            // is the one recovered.
            File.WriteAllText(SavePath(host, ".bak.2"), ChestRoom.SlotFile("9", one, two, ChestRoom.Chest("storage_chest_03", 18, 12)));
            File.WriteAllText(SavePath(host, ".bak.3"), ChestRoom.File(one, two));
            string output = host.Run("Town_Grove", ChestRoom.Then());
            ChestRoom.InOrder(output, "Could not read storage save candidate", "Recovered 2 storage chest record(s) from a prior save generation.",
                "Placed 2 player-placed storage chest(s) in the room.");
            // storage_chest_03 exists only in the slot-9 backup, so its absence confirms that file
            // was not used.
            Assert.DoesNotContain("storage_chest_03", host.SaveFile());
        }

        [Fact]
        public void AnEmptySaveNeverReplacesSavedChests()
        {
            using var host = new HostRun();
            // Unplaced legacy chests holding nothing are dropped, which leaves nothing to save.
            host.WriteSave("{\"version\":1,\"slotKey\":\"1\",\"chests\":[{\"id\":\"storage_chest_01\",\"items\":[]},{\"id\":\"storage_chest_02\",\"items\":[]}]}");
            string output = host.Run("Town_Grove", ChestRoom.Then());
            // Both records were read and then dropped. The save that would leave zero records is
            // refused, so the file keeps both.
            Assert.Contains("Rejected an empty storage save to protect 2 existing chest record(s).", output);
            string saved = host.SaveFile();
            Assert.Contains("storage_chest_01", saved);
            Assert.Contains("storage_chest_02", saved);
        }

        [Fact]
        public void AnOlderJsonUtilityFileIsReadItsLegacyChestsMigratedAndRotationsNormalisedOnce()
        {
            using var host = new HostRun();
            // Three legacy chests: 01 unplaced with a potion, 02 unplaced and empty, and 05 placed
            // at (3, 13) with rotation 180.
            host.WriteSave("{\"version\":1,\"slotKey\":\"1\",\"chests\":["
                + "{\"id\":\"storage_chest_01\",\"items\":[{\"baseName\":\"Health Potion\",\"slotIndex\":20,\"stackSize\":2}],\"placed\":false},"
                + "{\"id\":\"storage_chest_02\",\"items\":[],\"placed\":false},"
                + "{\"id\":\"storage_chest_05\",\"unlocked\":true,\"unlockMethod\":\"gold\",\"items\":[],\"placed\":true,\"localX\":3,\"localY\":0.02,\"localZ\":13,\"rotationY\":180}]}");
            string first = host.Run("Town_Grove", ChestRoom.Then());
            ChestRoom.InOrder(first, "Loaded storage room data for save 1 with 3 chest record(s).",
                "Removed the old centre-facing rotation from placed storage chests.",
                "Migrated legacy storage chest storage_chest_01 with 1 item(s)", "Placed 2 player-placed storage chest(s) in the room.");
            // The empty, unplaced 02 is not migrated, so only 01 and 05 are placed.
            Assert.DoesNotContain("Migrated legacy storage chest storage_chest_02", first);
            string saved = host.SaveFile();
            // The migrated chest is marked unlocked with method legacy and keeps its Health
            // Potion.
            Assert.Matches("storage_chest_01\",\"unlocked\":true,\"unlockMethod\":\"legacy\"[^}]*Health Potion", saved);
            // A chest at (3, 13) faced the room's centre, about 96.3 degrees round from 180.
            Assert.Contains("\"localZ\":13,\"rotationY\":83.6", saved);

            string second = host.Run("Town_Grove", ChestRoom.Then());
            // The second run reads the normalised file and does not turn the rotation again, so
            // 83.6 stays.
            Assert.DoesNotContain("Removed the old centre-facing rotation", second);
            Assert.Contains("Placed 2 player-placed storage chest(s) in the room.", second);
            Assert.Contains("\"localZ\":13,\"rotationY\":83.6", host.SaveFile());
        }

        [Fact]
        public void WithoutASaveSlotNothingIsWrittenAndPlacingKeepsTheMimicChest()
        {
            using var host = new HostRun();
            // --slot none runs with no save slot. The keeper answer starts placement, and the
            // click tries to place the Mimic Chest.
            string output = host.Run("Town_Grove --slot none", ChestRoom.Then("give Mimic Chest", ChestRoom.ToKeeper, "interact", "answer yes",
                "aim 4012,4012", "click left", "save", "status"));
            ChestRoom.InOrder(output, "> click left", "Skipping chest save because no unique character save slot is active.",
                "The chest could not be saved. Your Mimic body was not used.", "> save", "Skipping chest save", "inventory: Mimic Chest");
            // Not even a backup or an empty file is created.
            Assert.Empty(Directory.GetFiles(host.SaveFolder));
        }

        [Fact]
        public void ARecordWithABlankIdBeforeStorageChest01KeepsBothChestsWithTheirItems()
        {
            using var host = new HostRun();
            // The first record has an empty id and comes before storage_chest_01. It is expected
            // to become storage_chest_02 with its Iron Sword, while 01 keeps its Health Potion.
            host.WriteSave(ChestRoom.File(
                ChestRoom.Chest("", 8, 12, true, ChestRoom.Item("Iron Sword", 20)),
                ChestRoom.Chest("storage_chest_01", 16, 12, true, ChestRoom.Item("Health Potion", 20))));
            string first = host.Run("Town_Grove", ChestRoom.Then());
            // No record is dropped as a duplicate, even though the blank id comes first.
            Assert.DoesNotContain("Dropping duplicate storage chest record", first);
            Assert.Contains("Placed 2 player-placed storage chest(s) in the room.", first);
            string saved = host.SaveFile();
            Assert.Matches("storage_chest_02[^}]*Iron Sword", saved);
            Assert.Matches("storage_chest_01[^}]*Health Potion", saved);
            // The next visit finds the same two chests, not a third copy of the renumbered one.
            Assert.Contains("Placed 2 player-placed storage chest(s) in the room.", host.Run("Town_Grove", ChestRoom.Then()));
        }
    }
}
