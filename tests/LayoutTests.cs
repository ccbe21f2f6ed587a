/*
 * Writes a hand-made layout file into the config folder and runs the Grove room twice in one
 * HostRun, first with that file and then with a non-JSON one. Each run compares the F9 listings at
 * the removed corner and at the spot of the added piece.
 */
using System.IO;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class LayoutTests
    {
        private const string Style = "Grove Halls|set=0|variant=0|Grove Halls - GroveStone";
        private const string Removed = "'Wall_Grove_WALL_NE_INVERT_NE(Clone)' at (3998.00, 300.00, 3998.00)";
        private const string Added = "'Wall_Grove_WALL_NW(Clone)' at (4012.00, 300.00, 4012.00)";
        private const string Ceiling = "'Ceiling_Grove(Clone)' at (3997.23, 303.30, 3997.23)";

        // The layout file as a player writes it by hand (one default wall piece removed, one
        // added, one ceiling cell removed) is applied on the room build; a file that is not JSON is
        // reported and the room keeps its default layout.
        [Fact]
        public void LayoutFileIsAppliedOnTheRoomBuildAndABrokenOneLeavesTheDefault()
        {
            using var host = new HostRun();
            string file = host.LayoutPath;
            // Three overrides: ring piece ring:-1:0:NE removed, a type-1 piece added at room-local
            // (12, 12), and ceiling cell (-1, -1) removed. This is what the "2 wall and 1 ceiling"
            // count checks.
            File.WriteAllText(file, "{\"walls\":[{\"id\":\"ring:-1:0:NE\",\"style\":\"" + Style + "\",\"removed\":true},"
                + "{\"id\":\"added:1\",\"style\":\"" + Style + "\",\"type\":1,\"added\":true,\"x\":12,\"z\":12}],"
                + "\"ceiling\":[{\"x\":-1,\"z\":-1,\"removed\":true}]}");
            string[] actions = { MenuTests.Entrance, "interact", "goto 3998,300,3998", "key F9", "goto 4012,300,4012", "key F9" };
            string output = host.Run("Town_Grove", actions);
            Assert.Contains(": 2 wall and 1 ceiling override(s).", output);
            // The 288 default ceiling tiles, less the one removed cell, give 287.
            Assert.Contains("'Ceiling_Grove' 287 grid tile(s)", output);
            string corner = HostRun.After(output, "key F9");
            Assert.DoesNotContain(Removed, corner);
            Assert.DoesNotContain(Ceiling, corner);
            // The player stands at world (4012, 300, 4012), which is room-local (12, 12), so the
            // added piece reads 0.0 m away.
            Assert.Contains("Nearby (F9) 0.0 m: " + Added, HostRun.After(output, "key F9", 1));

            // The second run reuses the same folder, so only the content of the layout file
            // differs between the runs.
            File.WriteAllText(file, "walls: none");
            string broken = host.Run("Town_Grove", actions);
            Assert.Contains("Could not read the room layout file " + file + "; the room uses its default layout.", broken);
            Assert.Contains("'Ceiling_Grove' 288 grid tile(s)", broken);
            corner = HostRun.After(broken, "key F9");
            Assert.Contains(Removed, corner);
            Assert.Contains(Ceiling, corner);
            Assert.DoesNotContain(Added, HostRun.After(broken, "key F9", 1));
        }
    }
}
