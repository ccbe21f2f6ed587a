/*
 * Checks the plugin's key handling by scripting one host run per test and reading back what it
 * printed and wrote. Each test sends its whole action list to a fresh HostRun, then cuts the
 * output into per-action slices with HostRun.After, whose nth argument picks among repeated
 * actions. One test also reads the config file and one the save file the run left behind.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class KeyTests
    {
        // F10 pins the entrance at the player; refused inside the room, outside a storage town and in a dungeon after one.
        [Fact]
        public void F10PinsTheEntranceWhereThePlayerStandsOnlyInAStorageTown()
        {
            using var host = new HostRun();
            // F10 is pressed four times, so nth 0 to 3 below are, in order: the pin in Typhon, the
            // press inside the room, the press in Elysium, and the press in the dungeon entered
            // from Typhon.
            string output = host.Run("Town_Typhon", "goto 25,0,-10", "key F10", "status", "goto 25,0,-11.5", "interact", "key F10",
                "scene Town_Elysium", "key F10", "scene Town_Typhon", "scene Dungeon_Crypt", "goto 5,0,5", "key F10");
            string pin = HostRun.After(output, "key F10");
            Assert.Contains("Storage entrance placed in TyphonMidhaul at (25.00, 0.05, -10.00)", pin);
            Assert.Contains("[Tooltip] Storage Entrance: Entrance pinned here in TyphonMidhaul: 25,0,-10", pin);
            // The status line shows the pinned coordinates also reached the clipboard, in the same
            // 25,0,-10 form that is written to the config.
            Assert.Contains("clipboard: 25,0,-10", HostRun.After(output, "status"));
            // Interacting from 1.5 m south of the new pin enters the room, so the pin is in use
            // within the same session.
            Assert.Contains("[Location] Permanent Storage Room", HostRun.After(output, "interact"));
            Assert.Contains("[Tooltip] Storage Entrance: You are inside the storage room. Step into the town and press F10 again.", HostRun.After(output, "key F10", 1));
            Assert.Contains("[Tooltip] Storage Entrance: This scene has no storage entrance setting to pin.", HostRun.After(output, "key F10", 2));
            string dungeon = HostRun.After(output, "key F10", 3);
            Assert.Contains("scene 'Dungeon_Crypt' has no storage entrance setting to write; nothing was pinned.", dungeon);
            Assert.DoesNotContain("Storage entrance placed", dungeon);
            // [^\[]* cannot cross the next section header, so the match stays inside [Entrance
            // TyphonMidhaul]; the trailing \n requires the value to end right after -10.
            Assert.Matches(@"\[Entrance TyphonMidhaul\][^\[]*ManualPosition = 25,0,-10\n", host.ConfigFile);
        }

        // F9 logs at most 40 objects within 20 m, nearest first (the room holds more).
        [Fact]
        public void F9LogsTheNearest40ObjectsWithin20Metres()
        {
            using var host = new HostRun();
            string output = HostRun.After(host.Run("Town_Grove", "goto 395.6,0,278.3", "interact", "key F9"), "key F9");
            // found is the total within 20 m, and it must exceed 40 for the cap to be tested at
            // all.
            int found = int.Parse(Regex.Match(output, @"Nearby objects \(F9\) within 20 m of \(4003.00, 300.00, 4001.50\).* (\d+) found:").Groups[1].Value);
            Assert.True(found > 40, output);
            MatchCollection lines = Regex.Matches(output, @"Nearby \(F9\) ([\d.]+) m: '");
            Assert.Equal(40, lines.Count);
            float last = 0f;
            foreach (Match line in lines)
            {
                float distance = float.Parse(line.Groups[1].Value, CultureInfo.InvariantCulture);
                // Each distance must be at least the previous one and at most 20, so order and
                // radius are checked together: 1.2, 1.2, 3.4 passes, while 3.4 followed by 2.0
                // fails.
                Assert.InRange(distance, last, 20f);
                last = distance;
            }
            Assert.Contains("Logged 40 nearby objects", output);
        }

        // Placement keys: the answering click places nothing, R turns 90 degrees, a rebound key replaces R.
        [Fact]
        public void RotateKeyTurnsThePreviewAndTheAnsweringClickPlacesNothing()
        {
            using var host = new HostRun();
            // R is pressed once while bound and then rebound to T. The second R must do nothing,
            // and the two T presses keep turning, so three 90-degree turns give the 270 that is
            // saved.
            string output = host.Run("Town_Grove", "give Mimic Chest", "goto 395.6,0,278.3", "interact", "goto 4005,300,4002", "interact",
                "aim 4012,4012", "answer yes", "key R", "rebind T", "key R", "key T", "key T", "click left");
            string answer = HostRun.After(output, "answer yes");
            Assert.Contains("Chest placement started", answer);
            Assert.DoesNotContain("Placed storage_chest", answer);
            Assert.Contains("[Hint] Left Click Place   R Rotate   Right Click / Esc Cancel", HostRun.After(output, "key R"));
            Assert.DoesNotContain("Chest rotated", HostRun.After(output, "key R", 1));
            Assert.Contains("Placed storage_chest_01 at room-local (12.00, 0.02, 12.00)", HostRun.After(output, "click left"));
            Assert.Contains("\"rotationY\":270", host.SaveFile());
        }
    }
}
