using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class LayoutTests
    {
        [Fact]
        public void RoomWithoutLayoutFileHasTheDefaultRingAndCeilingInTheChosenWallSet()
        {
            var host = new HostRun();
            host.WriteConfig("[Walls]\nStyle = 1\n");
            string output = host.Run("Town_Grove", MenuTests.Entrance, "interact", "key F9");
            Assert.Contains("No room layout file at", output);
            Assert.Contains("Wall ring: 110 piece(s) placed with set \"Stone Crypt - CryptBrick\".", output);
            Assert.Contains("Ceiling surround: 'Ceiling_Crypt' 288 grid tile(s) at wall-top height 303.20.", output);
            string nearby = HostRun.After(output, "key F9");
            Assert.Contains("'Wall_Crypt_", nearby);
            Assert.DoesNotContain("'Wall_Grove_", nearby);
            Assert.False(File.Exists(Path.Combine(host.ConfigFolder, "garrerel.fate.permanentstorage.layout.json")));
        }

        /// <summary>
        /// Nothing in the program calls RoomBuilder's layout methods, so this test boots the world in
        /// its own process as the host does (once per process: keep all in-process work here), calls
        /// them, rebuilds the room, and then lets a host process build the room from the written file.
        /// </summary>
        [Fact]
        public void LayoutCallsAreSavedAndRebuiltForTheirWallStyleOnly()
        {
            var host = new HostRun();
            string file = Path.Combine(host.ConfigFolder, "garrerel.fate.permanentstorage.layout.json");
            Paths.ConfigPath = host.ConfigFolder;
            StandIn.PersistentDataPath = host.SaveFolder;
            GameStandIn.Output = TextWriter.Null;
            GameStandIn.Boot();
            Chainloader.LoadPlugins(typeof(PermanentStoragePlugin).Assembly);
            Chainloader.LoadPlugins(typeof(GameStandIn).Assembly);
            Frames(1);
            EnterRoom();
            WallTileMarker[] ring = Object.FindObjectsOfType<WallTileMarker>();
            Assert.Equal(110, ring.Length);
            Assert.False(File.Exists(file));

            Vector3 centre = RoomBuilder.WallOrigin + new Vector3(12f, 0f, 12f);
            WallTileMarker typed = RoomBuilder.InsertWallTypeAt(RoomBuilder.FirstWallType(), centre, Quaternion.identity);
            WallTileMarker copied = RoomBuilder.InsertWallAt(ring[0], centre + new Vector3(4f, 0f, 0f));
            var added = new[] { (typed.Id, typed.transform.position), (copied.Id, copied.transform.position) };
            string deleted = ring[1].Id;
            RoomBuilder.DeleteWall(ring[1]);
            Assert.NotNull(RoomBuilder.InsertCeilingTileAt(RoomBuilder.WallOrigin + new Vector3(10f, 0f, 10f)));
            RoomBuilder.DeleteCeilingTile(Object.FindObjectsOfType<CeilingTileMarker>().Single(m => m.GridX == -1 && m.GridZ == -1));
            string json = File.ReadAllText(file);
            foreach (string id in new[] { typed.Id, copied.Id, deleted })
                Assert.Contains("\"" + id + "\"", json);

            Player.PlayerChar.TeleportToPosition(new Vector3(4001f, 300f, 3999.5f));
            GameStandIn.Use();
            Frames(5);
            EnterRoom();
            WallTileMarker[] rebuilt = Object.FindObjectsOfType<WallTileMarker>();
            Assert.Equal(111, rebuilt.Length);
            foreach (var (id, position) in added)
                Assert.True(Vector3.Distance(position, rebuilt.Single(m => m.Id == id).transform.position) < 0.01f, id);
            Assert.DoesNotContain(rebuilt, m => m.Id == deleted);
            CeilingTileMarker[] ceiling = Object.FindObjectsOfType<CeilingTileMarker>();
            Assert.Equal(288, ceiling.Length);
            Assert.Contains(ceiling, m => m.GridX == 2 && m.GridZ == 2);
            Assert.DoesNotContain(ceiling, m => m.GridX == -1 && m.GridZ == -1);

            RoomBuilder.SetWallStyle(1);
            Frames(1);
            WallTileMarker[] crypt = Object.FindObjectsOfType<WallTileMarker>();
            Assert.Equal(110, crypt.Length);
            Assert.All(crypt, m => Assert.StartsWith("Wall_Crypt_", m.name));
            Assert.Contains(crypt, m => m.Id == deleted);

            // A new process reads the file and builds the same room.
            string output = host.Run("Town_Grove", MenuTests.Entrance, "interact", "goto 4012,300,4012", "key F9");
            Assert.Contains(": 3 wall and 2 ceiling override(s).", output);
            Assert.Contains("288 grid tile(s) at wall-top height 303.20, 1 with baked/editor offsets.", output);
            Assert.Contains("Nearby (F9) 0.0 m: 'Wall_Grove_", output);
        }

        /// <summary>Loads the Grove as the host does and uses the storage entrance.</summary>
        private static void EnterRoom()
        {
            SceneManager.LoadScene("Town_Grove");
            Frames(10);
            Player.PlayerChar.TeleportToPosition(new Vector3(395.6f, 0.05f, 279.8f));
            GameStandIn.Use();
            Frames(1);
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                StandIn.RunFrame();
                GameStandIn.Report();
            }
        }
    }
}
