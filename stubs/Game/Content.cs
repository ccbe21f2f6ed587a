// Stand-in for the game (Tableflip): not the game's content; the database content built in code from blank placeholder boxes (no art).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tableflip
{
    /// <summary>
    /// Fills FateDB with what the plugin reaches: two dungeon templates ("Grove Halls", realm GROVE,
    /// and "Stone Crypt") with complete wall sets, floors, ceilings and door props; a few items, one a
    /// ChestKey; the Mimic; two NPC prefabs (one the Healer); a small chest container.
    /// </summary>
    public static partial class GameContent
    {
        public const float TileWidth = 4f;
        private const float WallHeight = 3.2f;

        public static void Populate(FateDB db)
        {
            db.allTemplates = new TemplateData[]
            {
                Template("Grove Halls", "Grove", "GroveStone", RealmData.RealmId.GROVE, true),
                Template("Stone Crypt", "Crypt", "CryptBrick", RealmData.RealmId.Ekbatan, false)
            };
            List<GameObject> drops = new List<GameObject>();
            db.SetAllItems(new ItemData[]
            {
                Item("Chest Key", ItemType.ChestKey, 1, 1, drops),
                Item("Health Potion", ItemType.Consumable, 1, 1, drops),
                Item("Iron Sword", ItemType.Weapon, 1, 3, drops)
            });
            db.itemPrefabs = drops.ToArray();
            db.allMonsters = new MonsterData[] { Mimic() };
            db.containerPrefabs = new GameObject[] { Chest() };
            Npc("NPC_DreyatheHealer", "Dreya the Healer", true);
            FateDB.TravelingMerchantsPerRealm merchant = new FateDB.TravelingMerchantsPerRealm();
            merchant.merchantPrefab = Npc("Traveling Merchant", "Traveling Merchant", false);
            db.merchantPrefabs = new FateDB.TravelingMerchantsPerRealm[] { merchant };
        }

        // ---- dungeon templates ----

        private static TemplateData Template(string name, string key, string texture, RealmData.RealmId realm, bool newFloor)
        {
            TemplateData template = new TemplateData { templateName = name, tileWidth = TileWidth, realmId = realm };
            template.wallSets.Add(Walls(key, texture));
            GameObject floor = Box("Floor_" + key, new Vector3(TileWidth, 0.2f, TileWidth), new Vector3(0f, -0.1f, 0f), true);
            template.floorPrefabs.Add(new TemplateData.FloorSet { floorPrefab = floor, floorType = CellTypes.CARVED });
            if (newFloor) template.newFloorPrefab = floor;
            Material material = new Material(Shader.Find("Standard"));
            material.name = "Floor_" + key + "_Mat";
            template.floorMaterials.Add(material);
            GameObject ceiling = Box("Ceiling_" + key, new Vector3(TileWidth, 0.2f, TileWidth), Vector3.zero, false);
            template.ceilingTiles = new TileData[] { new TileData { tilePrefab = ceiling } };
            template.props = new PropData[] { DoorProp(key) };
            return template;
        }

        // One placeholder piece per WallTypes value (index = value), named "Wall_<key>_<type>".
        private static WallSet Walls(string key, string texture)
        {
            WallSet set = new WallSet { texture = texture };
            float piece = TileWidth * 0.5f;
            foreach (WallTypes type in Enum.GetValues(typeof(WallTypes)))
            {
                WallData data = new WallData();
                data.walls.Add(Box("Wall_" + key + "_" + type, new Vector3(piece, WallHeight, piece), QuadrantCentre(type), false));
                set.wallTypes.Add(data);
            }
            return set;
        }

        // A piece fills the quarter of its cell named after "WALL_": NW is -x/+z.
        private static Vector3 QuadrantCentre(WallTypes type)
        {
            string name = type.ToString();
            if (name.Length < 7) return new Vector3(0f, WallHeight * 0.5f, 0f);
            float quarter = TileWidth * 0.25f;
            float x = name[6] == 'W' ? -quarter : quarter;
            float z = name[5] == 'N' ? quarter : -quarter;
            return new Vector3(x, WallHeight * 0.5f, z);
        }

        private static PropData DoorProp(string key)
        {
            GameObject model = Box("P_Door_" + key, new Vector3(2f, 3f, 0.3f), new Vector3(0f, 1.5f, 0f), false);
            model.AddComponent<Deftly.Door>().OpenSound = Clip("SFX_Door_" + key + "_Open");
            PropData door = new PropData { propName = "Door_" + key, texturePath = "tiletextures/" + key.ToLowerInvariant() + ".png", modelPrefab = model };
            door.locations.Add(PropLocation.NSDoor);
            return door;
        }

        internal static AudioClip Clip(string name)
        {
            return AudioClip.Create(name, 44100, 1, 44100, false);
        }

        // ---- items, monsters, characters, containers ----

        // The definition and its world prefab "P_<name>".
        private static ItemData Item(string name, ItemType type, int width, int height, List<GameObject> drops)
        {
            ItemData item = ScriptableObject.CreateInstance<ItemData>();
            string id = name.Replace(" ", "");
            item.name = "Item_" + id;
            item.displayName = name;
            item.refId = id;
            item.itemType = type;
            item.heroType = HeroType.generic;
            item.takeable = true;
            item.identified = true;
            item.preCalcSize = new Vector2Int(width, height);
            item.iconPath = "icons/" + id.ToLowerInvariant() + ".png:0";
            item.iconName = id.ToLowerInvariant();
            drops.Add(Box("P_" + name, new Vector3(0.4f * width, 0.3f, 0.4f * height), new Vector3(0f, 0.15f, 0f), false));
            return item;
        }

        // The Mimic's model (MonsterData.modelPrefab) and its monster prefab, also at Resources "Monster_Mimic".
        private static MonsterData Mimic()
        {
            Vector3 size = new Vector3(1.2f, 1f, 0.9f), centre = new Vector3(0f, 0.5f, 0f);
            GameObject model = Box("Mimic_Model", size, centre, false);
            GameObject monster = StandIn.CreatePrefab("Monster_Mimic");
            Model(monster.transform, size, centre, false);
            MonsterData data = new MonsterData { family = Family.Mimic, modelPrefab = model };
            Monster mimic = monster.AddComponent<Monster>();
            mimic.CharacterName = "Mimic";
            mimic.data = data;
            StandIn.RegisterResource("Monster_Mimic", monster);
            return data;
        }

        private static GameObject Npc(string name, string characterName, bool healer)
        {
            GameObject prefab = Box(name, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f), false);
            prefab.AddComponent<NPC>().CharacterName = characterName;
            if (healer) prefab.AddComponent<NpcVoiceLines>().thisNpc = NpcGreetings.Healer;
            return prefab;
        }

        // A lootable, breakable small chest with a tooltip and its tooltip canvas.
        private static GameObject Chest()
        {
            GameObject prefab = Box("P_ChestSmall_01", new Vector3(1.1f, 0.9f, 0.8f), new Vector3(0f, 0.45f, 0f), false);
            prefab.AddComponent<ContainerInteractable>();
            prefab.AddComponent<ContainerDestroyable>();
            prefab.AddComponent<InteractableTooltipBase>();
            GameObject canvas = new GameObject("TooltipCanvas");
            canvas.transform.SetParent(prefab.transform, false);
            canvas.AddComponent<Canvas>();
            canvas.AddComponent<InteractableTooltipCanvas>();
            return prefab;
        }

        // ---- placeholder boxes ----

        // A prefab (asset) root named name holding one box model.
        private static GameObject Box(string name, Vector3 size, Vector3 centre, bool solid)
        {
            GameObject root = StandIn.CreatePrefab(name);
            Model(root.transform, size, centre, solid);
            return root;
        }

        // A child "Model": a renderer of the given size around centre, with a box collider when solid.
        private static GameObject Model(Transform parent, Vector3 size, Vector3 centre, bool solid)
        {
            GameObject model = new GameObject("Model");
            model.transform.SetParent(parent, false);
            model.transform.localPosition = centre;
            model.transform.localScale = size;
            model.AddComponent<MeshRenderer>();
            if (solid) model.AddComponent<BoxCollider>();
            return model;
        }
    }
}
