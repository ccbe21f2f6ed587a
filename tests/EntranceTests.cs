/*
 * Checks the storage entrance through HostRun runs: where each town puts it by default or by a
 * configured ManualPosition or Offset, and that other scenes get none. It also covers walking in
 * and back out, resuming inside after a game save, and keeping the room's stash proxy apart from
 * the game's stash. Output is split per command with HostRun.After, where an index picks a later
 * use of the same command.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class EntranceTests
    {
        private const string Placed = "Storage entrance placed in ";

        // Each storage town by its rule (the Grove's known spot is in StartTests), none elsewhere.
        [Fact]
        public void EachStorageTownGetsItsEntranceByTheRulesAndOtherScenesNone()
        {
            using var host = new HostRun();
            host.WriteConfig("[Entrance]\nManualPosition = 401.5,1,283\n\n[Entrance Ekbatan]\nOffset = 1,0,2\n");
            string output = host.Run("Town_Prometheus", "goto 50,1,55", "key F9", "scene Town_Druantia", "scene Town_Typhon",
                "scene Town_Ekbatan", "scene Town_Grove", "config Entrance_TyphonMidhaul ManualPosition 20,-5", "scene Town_Typhon",
                "scene Town_Elysium", "scene Dungeon_Crypt");
            // Prometheus's entrance lands at z 57.25, and its exit spot sits 1.5 short of it at
            // 55.75.
            Assert.Contains(Placed + "Prometheus at (50.00, 1.05, 57.25)", output);
            Assert.Contains("house=P_House_01, exit returns to (50.00, 1.05, 55.75)", output);
            string near = HostRun.After(output, "key F9");
            foreach (string part in new[] { "'FATE_StorageEntrance'", "'FATE_StorageTag'", "'StorageEntranceLight'", "'StorageEntranceBeacon'", "'StorageEntranceDiamond'", "'_MiniMapIcon'" })
                Assert.Contains(part, near);
            Assert.Contains(Placed + "DruantiaProvincial at (4.60, 2.05, -2.30)", HostRun.After(output, "scene Town_Druantia"));
            Assert.Contains(Placed + "TyphonMidhaul at (29.30, 0.05, -2.30)", HostRun.After(output, "scene Town_Typhon"));
            // For Ekbatan, the baked spot set on the ground, (-12.30, 4.05, -24.00), plus Offset
            // 1,0,2 gives (-11.30, 4.05, -22.00).
            Assert.Contains("Using the baked Ekbatan entrance spot (-12.3, -24.0) dropped onto the ground at -12.30, 4.05, -24.00", output);
            Assert.Contains(Placed + "Ekbatan at (-11.30, 4.05, -22.00)", output);
            // The plain [Entrance] ManualPosition 401.5,1,283 places the Grove's entrance, but at
            // y 0.05 rather than 1. The two-number 20,-5 given to Typhon later likewise gets y
            // 0.05.
            Assert.Contains(Placed + "RealmOfGood at (401.50, 0.05, 283.00)", output);
            Assert.Contains(Placed + "TyphonMidhaul at (20.00, 0.05, -5.00)", HostRun.After(output, "scene Town_Typhon", 1));
            // Six entrances: Prometheus, Druantia, Typhon, Ekbatan, the Grove and Typhon again.
            // Elysium and the dungeon add none.
            Assert.Equal(6, Regex.Matches(output, "Storage entrance labelled 'Storage Room'").Count);
            Assert.Equal(6, Regex.Matches(output, "Storage entrance minimap marker added").Count);
            Assert.Contains("Permanent storage is not available in this town; current realm is Elysium", HostRun.After(output, "scene Town_Elysium"));
            Assert.DoesNotContain(Placed, HostRun.After(output, "scene Town_Elysium") + HostRun.After(output, "scene Dungeon_Crypt"));
        }

        // Rules: an unparsable ManualPosition falls back to the automatic spot, where the Offset
        // moves the entrance and its exit spot; a ManualPosition wins over an Offset.
        [Fact]
        public void UnparsableManualPositionFallsBackToTheOffsetSpotAndManualWinsOverOffset()
        {
            using var host = new HostRun();
            host.WriteConfig("[Entrance Prometheus]\nManualPosition = 12;5\nOffset = 3,0,0\n\n[Entrance DruantiaProvincial]\nManualPosition = 4,-10\nOffset = 5,0,5\n");
            string output = host.Run("Town_Prometheus", "scene Town_Druantia");
            // 12;5 does not parse, so Prometheus takes its automatic spot (50, 1.05, 57.25), moved
            // by Offset 3,0,0 to x 53 with its exit. Druantia's 4,-10 parses and wins, and its
            // Offset is neither applied nor mentioned.
            Assert.Contains(Placed + "Prometheus at (53.00, 1.05, 57.25)", output);
            Assert.Contains("exit returns to (53.00, 1.05, 55.75)", output);
            string druantia = HostRun.After(output, "scene Town_Druantia");
            Assert.Contains(Placed + "DruantiaProvincial at (4.00, 2.05, -10.00)", druantia);
            Assert.DoesNotContain("Offset", druantia);
        }

        // In through the entrance, out through the exit door (in Typhon, whose name is read from the town).
        [Fact]
        public void EntranceLeadsIntoTheRoomAndTheExitDoorBackToTown()
        {
            using var host = new HostRun();
            // The player enters from (29.3, 0.05, -3.8), 1.5 in front of the entrance on z, and
            // arrives at (4003, 300, 4001.5). Leaving by the door puts them back at that same town
            // spot.
            string output = host.Run("Town_Typhon", "goto 29.3,0.05,-3.8", "interact", "status", "goto 4003,300,3999.8", "interact", "status");
            string enter = HostRun.After(output, "interact");
            Assert.Contains("Storage room ready.", enter);
            Assert.Contains("[Use] Storage Room", enter);
            Assert.Contains("[Audio] SFX_Door_Grove_Open", enter);
            Assert.Contains("[Location] Permanent Storage Room", enter);
            Assert.Contains("position=4003.00,300.00,4001.50", HostRun.After(output, "status"));
            string leave = HostRun.After(output, "interact", 1);
            Assert.Contains("[Use] Leave Storage Room", leave);
            Assert.Contains("Left the storage room and returned to (29.30, 0.05, -3.80)", leave);
            Assert.Contains("[Audio] SFX_Door_Grove_Open", leave);
            Assert.Contains("[Location] Typhon Midhaul", leave);
            Assert.Contains("position=29.30,0.05,-3.80", HostRun.After(output, "status", 1));
        }

        // A player whose game save left them inside the room resumes inside it at the next
        // start; a pet there is moved out.
        [Fact]
        public void PlayerSavedInsideTheRoomResumesInsideAtTheNextStartAndPetsAreMovedOut()
        {
            using var host = new HostRun();
            // Both runs use one host, so the second start loads the save the first run made inside
            // the room.
            host.Run("Town_Grove", "goto 395.6,0,278.3", "interact", "save");
            string output = host.Run("Town_Grove", "pet 4010,300,4010", "frames 60", "status", "goto 4003,300,3999.8", "interact");
            // This is the text before the first command of the second run, so these lines come
            // from loading alone.
            string setup = output.Substring(0, output.IndexOf("> pet", StringComparison.Ordinal));
            Assert.Contains("Storage room ready.", setup);
            Assert.Contains("Player loaded inside the storage room; resuming inside it, exit returns to (395.60, 0.05, 278.30)", setup);
            Assert.Contains("[Location] Permanent Storage Room", setup);
            // The pet put inside at (4010, 300, 4010) is moved within 60 frames to the spot the
            // exit returns to.
            Assert.Contains("Moved pet Pet 1 out of the storage room to (395.60, 0.05, 278.30)", HostRun.After(output, "frames 60"));
            Assert.Contains("position=4003.00,300.00,4001.50", HostRun.After(output, "status"));
            Assert.Contains("returned to (395.60, 0.05, 278.30)", HostRun.After(output, "interact"));
        }

        // The proxy stash neither loads the game's stash nor saves it; a vanilla stash does both.
        [Fact]
        public void StashPrefixesSkipTheGamesSaveAndInitOnTheProxyOnly()
        {
            using var host = new HostRun();
            host.WriteSave("{\"version\":4,\"slotKey\":\"1\",\"records\":[{\"id\":\"storage_chest_01\",\"unlocked\":true,\"unlockMethod\":\"mimic-placed\",\"customName\":\"\",\"itemsJson\":[],\"placed\":true,\"localX\":12,\"localY\":0.02,\"localZ\":12,\"rotationY\":0}]}");
            string output = host.Run("Town_Grove", "give Iron Sword", "goto 384,0,278.5", "interact", "stash put Iron Sword", "close",
                "scene Town_Grove", "goto 384,0,278.5", "interact", "close", "goto 395.6,0,278.3", "interact", "goto 4012,300,4010.5", "interact",
                "frames 2", "status", "save");
            // On close, the game stash is saved with the sword. After the Grove reloads, the
            // second interact finds the sword at slot 0 in P_Stash.
            Assert.Contains("[Stash] game stash saved with 1 item(s)", HostRun.After(output, "close"));
            Assert.Contains("[Stash] opened P_Stash: Iron Sword@0", HostRun.After(output, "interact", 1));
            // The proxy opens empty although the game stash holds the sword. Saving writes one
            // game stash line that still counts 1 item, so the proxy neither loads nor overwrites
            // it.
            Assert.Contains("stash: FATE_StorageStashProxy: empty", HostRun.After(output, "status"));
            string save = HostRun.After(output, "save");
            Assert.Single(Regex.Matches(save, "game stash saved"));
            Assert.Contains("game stash saved with 1 item(s)", save);
        }
    }
}
