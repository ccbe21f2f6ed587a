/*
 * Drives the in-game config menu and live config edits against a built storage room, then checks
 * the printed slices, the F9 listings and the files left behind. The style tests compare F9
 * listings taken before and after slider moves, normalised by Nearby so that ties at the cut-off
 * distance cannot make them differ. The keeper and chest tests check each name and model both on
 * screen and in the written config or save.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Standing point used to reach the Grove entrance before interact; LayoutTests shares it.
        /// </summary>
        internal const string Entrance = "goto 395.6,0.05,279.8";

        private static string[] Lines(string text, string part)
        {
            // Keeps each whole line that contains part, splitting the text on \n only.
            return text.Split('\n').Where(line => line.Contains(part)).ToArray();
        }

        /// <summary>The F9 lines in name order, less those at the farthest distance (a tie there is cut at random).</summary>
        private static string[] Nearby(string text)
        {
            string[] lines = Lines(text, "Nearby (F9) ");
            // F9 lines come nearest first, so the last one holds the largest distance, and
            // everything before " m: " is its prefix.
            string farthest = lines[lines.Length - 1].Split(" m: ")[0];
            // Dropping every line with that prefix removes the cut-off distance entirely. If three
            // objects share 19.8 m and only two fit in the 40, which two appear can vary, so none
            // of them is compared. Ordinal sorting then lets Assert.Equal compare two listings.
            return lines.Where(line => !line.StartsWith(farthest)).OrderBy(line => line, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void WallAndFloorSlidersRestyleTheLiveRoomAndGoBackAsBefore()
        {
            using var host = new HostRun();
            // A piece of wall set 0 raised by 1 lifts its wall top; the old set's pieces, destroyed
            // only at the frame's end, must not lift the new set's ceiling.
            File.WriteAllText(host.LayoutPath, "{\"walls\":[{\"id\":\"added:1\","
                + "\"style\":\"Grove Halls|set=0|variant=0|Grove Halls - GroveStone\",\"type\":1,\"added\":true,\"x\":12,\"y\":1,\"z\":12}]}");
            // F9 is read four times: Grove walls first, Crypt walls after set 1, Grove again after
            // set 0, and a Crypt floor with Grove walls after floor set 1. The final wall set 1 is
            // the second action of that kind.
            string output = host.Run("Town_Grove", Entrance, "interact", "key F9",
                "menu Storage room wall set 1", "key F9",
                "menu Storage room wall set 0", "key F9",
                "menu Storage room floor set 1", "key F9",
                "menu Storage room wall set 1");
            string[] first = Nearby(HostRun.After(output, "key F9"));
            string crypt = HostRun.After(output, "key F9", 1);
            Assert.Contains("'Wall_Crypt_", crypt);
            Assert.DoesNotContain("'Wall_Grove_", crypt);
            Assert.Contains("'P_Door_Crypt(Clone)'", crypt);
            // nth 0 is the first switch to set 1, made right after the room with the raised set-0
            // piece was built.
            Assert.Contains("'Ceiling_Crypt' 288 grid tile(s) at wall-top height 303.20.", HostRun.After(output, "menu Storage room wall set 1"));
            Assert.Contains("'Wall_Grove_", string.Join("\n", first));
            // Going back to set 0 must rebuild exactly the first listing, with the same names and
            // distances.
            Assert.Equal(first, Nearby(HostRun.After(output, "key F9", 2)));
            string floor = HostRun.After(output, "key F9", 3);
            Assert.Contains("'Floor_Crypt(Clone)'", floor);
            Assert.DoesNotContain("'Floor_Grove(Clone)'", floor);
            Assert.Contains("'Wall_Grove_", floor);
            // [^\[]* keeps the match inside the [Walls] section, and \nStyle anchors the key at
            // the start of a line.
            Assert.Matches(new Regex(@"\[Walls\][^\[]*\nStyle = 1"), host.ConfigFile);
            Assert.Matches(new Regex(@"\[Floors\][^\[]*\nStyle = 1"), host.ConfigFile);
        }

        [Fact]
        public void StyleChangedInTheConfigWhileRunningRestylesTheRoomWithin30Ticks()
        {
            using var host = new HostRun();
            // Each config edit is followed by 29 frames. The restyle message is accepted in the
            // edit's own slice or in the frames slice after it, so it must appear before the next
            // action.
            string output = host.Run("Town_Grove", Entrance, "interact",
                "config Walls Style 1", "frames 29", "config Floors Style 1", "frames 29", "key F9");
            Assert.Contains("Wall ring: 110 piece(s) placed with set \"Stone Crypt - CryptBrick\"",
                HostRun.After(output, "config Walls Style 1") + HostRun.After(output, "frames 29"));
            Assert.Contains("Storage room floor style set to \"Stone Crypt floor\"",
                HostRun.After(output, "config Floors Style 1") + HostRun.After(output, "frames 29", 1));
            string nearby = HostRun.After(output, "key F9");
            Assert.Contains("'Wall_Crypt_", nearby);
            Assert.Contains("'Floor_Crypt(Clone)'", nearby);
            Assert.DoesNotContain("'Wall_Grove_", nearby);
            Assert.DoesNotContain("'Floor_Grove", nearby);
        }

        [Fact]
        public void KeeperNameBoxRenamesTheKeeperAndTheModelSliderRebuildsIt()
        {
            using var host = new HostRun();
            host.WriteConfig("[Storage Keeper]\nModel = 1\nModelName = Traveling Merchant\n");
            // The first menu and model-0 actions come before the room exists, so they are nth 0 of
            // their kind. The interact builds the room and the keeper, and the later menu, model 0
            // and interact are nth 1.
            string output = host.Run("Town_Grove", "frames 300", "menu", "menu Storage Keeper model 0", Entrance, "interact", "menu",
                "menu Storage Keeper name Bram", "status",
                "menu Storage Keeper model 0", "key F9",
                "goto 4006.2,300,4001", "interact");
            // Before the room is built the model list is empty: no slider, and the saved model stays.
            Assert.DoesNotContain("Storage Keeper model", HostRun.After(output, "menu"));
            // Model 1 here shows that the earlier model-0 command, sent while there was no model
            // list, left the saved choice alone.
            Assert.Contains("Storage Keeper created at (4006.20, 300.02, 4002.40) using model 1 (Traveling Merchant).", HostRun.After(output, "interact"));
            Assert.Contains("[Menu] Storage Keeper model: 1 (Traveling Merchant) [0..1]", HostRun.After(output, "menu", 1));
            Assert.Contains("nameplates: Bram\n", HostRun.After(output, "status"));
            Assert.Contains("Storage Keeper created at (4006.20, 300.02, 4002.40) using model 0 (Dreya the Healer).",
                HostRun.After(output, "menu Storage Keeper model 0", 1));
            // Exactly one keeper object after the rebuild means the model change replaced the old
            // keeper rather than adding a second one.
            Assert.Single(Lines(HostRun.After(output, "key F9"), "'FATE_StorageKeeper'"));
            Assert.Contains("[Use] Bram\n", HostRun.After(output, "interact", 1));
            string config = host.ConfigFile;
            Assert.Contains("Name = Bram\n", config);
            Assert.Contains("Model = 0\n", config);
            Assert.Contains("ModelName = Dreya the Healer\n", config);
        }

        [Fact]
        public void ChestNameBoxRenamesTheChestTrimmedAndCutAndAnEmptyNameGivesTheDefault()
        {
            using var host = new HostRun();
            host.WriteSave("{\"version\":3,\"slotKey\":\"1\",\"records\":[{\"id\":\"storage_chest_01\",\"unlocked\":true,\"customName\":\"Vault\","
                + "\"itemsJson\":[],\"placed\":true,\"localX\":8,\"localY\":0,\"localZ\":6,\"rotationY\":0}]}");
            // An empty name shows the default Chest 1. A padded, overlong name is then stored as
            // "Spare armour and weapon", with the leading spaces gone and the tail from the double
            // space onward cut.
            string output = host.Run("Town_Grove", Entrance, "interact", "menu",
                "menu Storage chest name (storage_chest_01) \"\"", "status",
                "menu Storage chest name (storage_chest_01) \"  Spare armour and weapon  extra\"", "status", "menu");
            Assert.Contains("[Menu] Storage chest name (storage_chest_01): \"Vault\"", HostRun.After(output, "menu"));
            Assert.Contains("nameplates: Storage Keeper, Chest 1", HostRun.After(output, "status"));
            // The rename writes the save by itself, with no separate save action.
            Assert.Contains("Saved 1 storage chest record(s)", HostRun.After(output, "menu Storage chest name (storage_chest_01) \"  Spare armour and weapon  extra\""));
            // The trailing \n shows that nothing follows the shortened name on the nameplate line.
            Assert.Contains("nameplates: Storage Keeper, Spare armour and weapon\n", HostRun.After(output, "status", 1));
            Assert.Contains("[Menu] Storage chest name (storage_chest_01): \"Spare armour and weapon\"", HostRun.After(output, "menu", 1));
            Assert.Contains("\"customName\":\"Spare armour and weapon\"", host.SaveFile());
        }
    }
}
