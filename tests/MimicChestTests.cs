/*
 * Kills Mimics through host commands and checks when a Mimic Chest drops and what picking it up
 * shows and adds to the inventory. It also checks that a destroyed storage manager is recreated
 * during play, with the tick counted once per frame.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GarreRel.FatePermanentStorage.Tests
{
    public class MimicChestTests
    {
        [Fact]
        public void AMimicDyingInADungeonDropsTheRegisteredMimicChestForThePlayer()
        {
            using var host = new HostRun();
            // Setting the drop chance to 100 makes the single dungeon kill expected to drop.
            string output = host.Run("Town_Grove", "config Mimic MimicChestDropChance 100", "scene Dungeon_Crypt", "kill mimic", "pickup", "status");
            Assert.Contains("Registered Mimic Chest item.", output);
            ChestRoom.InOrder(output, "> kill mimic", "Mimic corpse attached to the dropped Mimic Chest.", "Mimic dropped a Mimic Chest on its corpse.",
                "> pickup", "[Tooltip] Mimic Chest: Take this Mimic Chest to the Storage Keeper in the Permanent Storage Room.",
                "inventory: Mimic Chest", "icons: mimicchest 4x4");
        }

        [Fact]
        public void TheDropNeedsADungeonAndItsChanceAndComesOncePerMimic()
        {
            using var host = new HostRun();
            // The kills come in this order: one in town with no dungeon, two in the dungeon at
            // 100%, then one at 0% after moving. Only the first dungeon kill may drop, so the
            // output holds a single drop message, and the second pickup finds nothing.
            string output = host.Run("Town_Grove", "config Mimic MimicChestDropChance 100", "kill mimic",
                "scene Dungeon_Crypt", "kill mimic", "kill mimic", "config Mimic MimicChestDropChance 0", "goto 10,0,10", "kill mimic", "pickup", "pickup");
            ChestRoom.InOrder(output, "> kill mimic", "Mimic death hook ran without an active dungeon level; no Mimic Chest was dropped.",
                "> scene Dungeon_Crypt", "Mimic dropped a Mimic Chest on its corpse.", "> goto 10,0,10", "Mimic Chest drop roll failed at 0% chance.",
                "> pickup", "[Tooltip] Mimic Chest", "> pickup", "! nothing to pick up");
            Assert.Single(Regex.Matches(output, "Mimic dropped a Mimic Chest"));
        }

        [Fact]
        public void PlayerUpdateRecreatesAMissingManagerAndTheTickRunsOncePerFrame()
        {
            using var host = new HostRun();
            string output = host.Run("Town_Grove", "destroy FATE_PermanentStorageManager", "frames 200", "frames 100");
            ChestRoom.InOrder(output, "> destroy", "Storage manager destroyed.", "Runtime storage manager created during gameplay.",
                "Storage entrance placed in RealmOfGood");
            // Two tick drivers, one tick a frame: the 300th tick comes after 300 frames, not 150.
            Assert.DoesNotContain("Plugin tick alive", HostRun.After(output, "frames 200"));
            // With one tick per frame, the 300th tick falls in the frames 100 slice, after 300
            // frames in total. Two drivers would have reached it inside frames 200.
            Assert.Contains("Plugin tick alive. scene=Town_Grove player=True room=False inside=False tick=300.", HostRun.After(output, "frames 100"));
        }
    }
}
