// Stand-in for the game (Tableflip): not the game's scenes; bare towns and one dungeon built in code when loaded.
using UnityEngine;

namespace Tableflip
{
    /// <summary>
    /// Every town is laid out around its fishing dock: walkable ground 200 x 200 with its top at the
    /// dock's height, the house P_House_01 12 behind the dock (+z), the spawn point, the dungeon
    /// entrance and a stash. The docks are placed so that the ground also covers the Grove's known
    /// entrance spot (395.6, 279.8) and the baked Druantia (4.6, -2.3), Typhon (29.3, -2.3) and
    /// Ekbatan (-12.3, -24) spots.
    /// </summary>
    public static partial class GameContent
    {
        private const float GroundSize = 200f;

        public static void RegisterScenes()
        {
            RegisterTown("Town_Grove", RealmData.RealmId.RealmOfGood, "The Town of Grove", new Vector3(392f, 0f, 276f));
            RegisterTown("Town_Druantia", RealmData.RealmId.DruantiaProvincial, "Druantia", new Vector3(-10f, 2f, -20f));
            RegisterTown("Town_Typhon", RealmData.RealmId.TyphonMidhaul, "Typhon Midhaul", new Vector3(10f, 0f, -20f));
            RegisterTown("Town_Ekbatan", RealmData.RealmId.Ekbatan, "Ekbatan", new Vector3(-30f, 4f, -40f));
            RegisterTown("Town_Prometheus", RealmData.RealmId.Prometheus, "Prometheus", new Vector3(50f, 1f, 50f));
            RegisterTown("Town_Elysium", RealmData.RealmId.Elysium, "Elysium", Vector3.zero);
            StandIn.RegisterScene("Dungeon_Crypt", BuildDungeon);
        }

        private static void RegisterTown(string scene, RealmData.RealmId realm, string townName, Vector3 dock)
        {
            StandIn.RegisterScene(scene, () => BuildTown(realm, townName, dock));
        }

        private static void BuildTown(RealmData.RealmId realm, string townName, Vector3 dock)
        {
            Ground(dock);
            Place("P_FishingDock_01", dock).AddComponent<FishingSpotInteractable>();
            Model(Place("P_House_01", dock + new Vector3(0f, 0f, 12f)).transform, new Vector3(6f, 4f, 6f), new Vector3(0f, 2f, 0f), true);
            Transform spawn = Place("SpawnPoint_01", dock + new Vector3(-15f, 0f, -10f)).transform;
            GameObject entrance = Place("P_DungeonEntrance", dock + new Vector3(20f, 0f, -15f));
            Model(entrance.transform, new Vector3(3f, 3f, 1f), new Vector3(0f, 1.5f, 0f), true);
            entrance.AddComponent<EnterDungeon>();
            GameObject stash = Place("P_Stash", dock + new Vector3(-8f, 0f, 4f));
            stash.layer = LayerMask.NameToLayer("Interactable");
            Model(stash.transform, new Vector3(1.4f, 1f, 0.9f), new Vector3(0f, 0.5f, 0f), true);
            stash.AddComponent<Stash>();
            Town town = Place("Town", dock).AddComponent<Town>();
            town.RealmId = realm;
            town.TownName = townName;
            town.possibleSpawnPoints = new Transform[] { spawn };
        }

        // A dungeon level: the LevelGenerator, ground and a door whose OpenSound the plugin can borrow.
        private static void BuildDungeon()
        {
            Ground(Vector3.zero);
            Place("LevelGenerator", Vector3.zero).AddComponent<LevelGenerator>();
            Place("P_Door_Crypt_01", new Vector3(0f, 0f, 10f)).AddComponent<Deftly.Door>().OpenSound = Clip("SFX_DungeonDoor_Open");
        }

        // Walkable ground ("Player Walkable" layer), its top face at top.y.
        private static void Ground(Vector3 top)
        {
            GameObject ground = Place("Ground", top);
            ground.layer = LayerMask.NameToLayer("Player Walkable");
            BoxCollider box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(GroundSize, 1f, GroundSize);
            box.center = new Vector3(0f, -0.5f, 0f);
        }

        private static GameObject Place(string name, Vector3 position)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            return go;
        }
    }
}
