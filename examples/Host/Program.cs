// The start: plays BepInEx and the game around the plugin, with the stand-ins in stubs/.
// Usage: dotnet run --project examples/Host -- [SCENE] [--config DIR] [--saves DIR] [--slot N|none]
// then one player action a line on standard input (see README.md).
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Tableflip;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments, the scene is Town_Grove, config is read from BepInEx/config,
            // saves go to saves, and slot 1 is used.
            string scene = "Town_Grove", config = Path.Combine("BepInEx", "config"), saves = "saves", slot = "1";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config") config = args[++i];
                else if (args[i] == "--saves") saves = args[++i];
                else if (args[i] == "--slot") slot = args[++i];
                else scene = args[i];
            }
            Paths.ConfigPath = config;
            StandIn.PersistentDataPath = saves;
            Directory.CreateDirectory(saves);
            // "none" gives slot id 0; any other text must parse as an unsigned integer, so "--slot
            // 3" gives 3.
            GameStandIn.SaveSlotId = slot == "none" ? 0u : uint.Parse(slot, CultureInfo.InvariantCulture);
            GameStandIn.Boot();
            Chainloader.LoadPlugins(typeof(GarreRel.FatePermanentStorage.PermanentStoragePlugin).Assembly);
            Chainloader.LoadPlugins(typeof(GameStandIn).Assembly);
            Frames(1);
            SceneManager.LoadScene(scene);
            Frames(10);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped silently; every other line,
                // quit included, is echoed with "> " in front.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") break;
                // A failing action prints "! " and its message, and the loop goes on with the next
                // line.
                try { Act(line); }
                catch (Exception e) { Console.WriteLine("! " + e.Message); }
            }
            // Reached on quit or at the end of input.
            StandIn.Quit();
            return 0;
        }

        private static void Act(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest is everything after the first word, so "give Iron Sword 3" gives rest "Iron
            // Sword 3".
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                // frames, scene, status and unknown words return early, so no extra frame runs
                // after them.
                case "frames": Frames(int.Parse(rest)); return;
                case "goto": Player.PlayerChar.TeleportToPosition(Vec(rest)); break;
                case "interact": GameStandIn.Use(); break;
                case "key": StandIn.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest)); break;
                case "aim":
                    Vector3 spot = Vec(rest);
                    // The point keeps the player's own height, and its screen position becomes the
                    // mouse position.
                    StandIn.MousePosition = Camera.main.WorldToScreenPoint(new Vector3(spot.x, Player.PlayerChar.transform.position.y, spot.z));
                    break;
                case "click": StandIn.PressMouse(rest == "right" ? 1 : 0); break;
                case "answer": GameStandIn.Answer(rest == "yes"); break;
                case "give": GameStandIn.Give(ItemName(words, out int count), count); break;
                case "gold": GameStandIn.SetGold(int.Parse(rest)); break;
                case "pet": GameStandIn.AddPet(Vec(rest)); break;
                case "stash":
                    // The name starts at the third word and a trailing number is the slot, -1 when
                    // absent: "stash put Gem 4" gives Gem and 4.
                    string item = ItemName(words, out int slot, 2, -1);
                    if (words[1] == "put") GameStandIn.StashPut(item, slot);
                    else if (words[1] == "move") GameStandIn.StashMove(item, slot);
                    else GameStandIn.StashTake(item);
                    break;
                case "close": GameStandIn.CloseTabs(); break;
                case "scene": SceneManager.LoadScene(rest); Frames(10); return;
                case "kill": GameStandIn.KillMimic(); break;
                case "pickup": GameStandIn.PickUp(); break;
                case "save": GameStandIn.Save(); break;
                case "destroy": UnityEngine.Object.Destroy(GameObject.Find(rest)); break;
                // With no argument it lists the entries. A quoted value sets the label before the
                // first quote to the text between the first quote and the closing one, so menu
                // Storage Keeper name "Old Ben" sets "Old Ben". Otherwise the last word is the
                // value and the words between are the label.
                case "menu":
                    if (words.Length == 1) foreach (string entry in FateModMenu.ModMenu.Instance.List()) Console.WriteLine("[Menu] " + entry);
                    else if (rest.EndsWith("\"") && rest.IndexOf('"') < rest.Length - 1)
                        FateModMenu.ModMenu.Instance.Set(rest.Substring(0, rest.IndexOf('"')).Trim(), rest.Substring(rest.IndexOf('"') + 1, rest.Length - rest.IndexOf('"') - 2));
                    else FateModMenu.ModMenu.Instance.Set(string.Join(" ", words, 1, words.Length - 2), words[words.Length - 1]);
                    break;
                case "rebind": FateRebind.RebindPlugin.Instance.Rebind("garrerel.fate.permanentstorage.rotatechest", (KeyCode)Enum.Parse(typeof(KeyCode), rest)); break;
                case "config":
                    ConfigFile file = Chainloader.Plugins.Find(p => p.Info.GUID == GarreRel.FatePermanentStorage.PermanentStoragePlugin.Guid).Config;
                    // The section is the second word with underscores read as spaces, the key is
                    // the third, and the remaining words are joined as the value.
                    file[words[1].Replace('_', ' '), words[2]].SetSerializedValue(string.Join(" ", words, 3, words.Length - 3));
                    break;
                case "status": Console.WriteLine(GameStandIn.Status() + "\nclipboard: " + GUIUtility.systemCopyBuffer); return;
                default: Console.WriteLine("! unknown action"); return;
            }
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

        private static Vector3 Vec(string text)
        {
            string[] parts = text.Split(',');
            float Part(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            // Two parts give x and z with y at 0, so "3,4" gives (3, 0, 4); three parts give x, y,
            // z.
            return parts.Length == 2 ? new Vector3(Part(0), 0f, Part(1)) : new Vector3(Part(0), Part(1), Part(2));
        }

        private static string ItemName(string[] words, out int number, int from = 1, int none = 1)
        {
            int last = words.Length;
            number = none;
            // A trailing number is taken only when a name word would remain: "give Potion 5" gives
            // Potion and 5, but "give 5" gives the name "5" and count 1.
            if (last - 1 > from && int.TryParse(words[last - 1], out int parsed)) { number = parsed; last--; }
            return string.Join(" ", words, from, last - from);
        }
    }
}
