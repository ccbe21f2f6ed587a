// Stand-in for the game (Tableflip, Deftly): not the game; its world types (dungeon templates, realms, town, NPCs, scene markers) with only what the plugin reads.
using System.Collections.Generic;
using UnityEngine;

namespace Deftly
{
    public class Door : MonoBehaviour
    {
        public AudioClip OpenSound;
    }
}

namespace Tableflip
{
    public enum WallTypes
    {
        NONE = 0,
        WALL_NW, WALL_NE, WALL_SW, WALL_SE,
        WALL_NW_V, WALL_NE_V, WALL_SW_V, WALL_SE_V,
        WALL_NW_WEST, WALL_NE_EAST, WALL_SW_WEST, WALL_SE_EAST,
        WALL_NW_NW_FLAT, WALL_NE_NE_FLAT, WALL_SW_SW_FLAT, WALL_SE_SE_FLAT,
        WALL_NW_INVERT_NW, WALL_NE_INVERT_NE, WALL_SW_INVERT_SW, WALL_SE_INVERT_SE,
        WALL_NW_NW_RIGHT, WALL_NE_NE_RIGHT, WALL_SW_SW_RIGHT, WALL_SE_SE_RIGHT
    }

    public enum CellTypes { EMPTY, CARVED }

    public enum PropLocation { FLOOR, NSDoor, EWDoor }

    public enum Family { None, Mimic }

    public enum NpcGreetings { None, Healer }

    public static class RealmData
    {
        public enum RealmId { Invalid, RealmOfGood, DruantiaProvincial, TyphonMidhaul, Ekbatan, Prometheus, GROVE, Elysium }
    }

    // A dungeon theme: wall sets, floors, ceiling tiles and props on a grid of tileWidth.
    public class TemplateData
    {
        public struct FloorSet
        {
            public GameObject floorPrefab;
            public CellTypes floorType;
        }

        public string templateName;
        public float tileWidth;
        public RealmData.RealmId realmId;
        public List<WallSet> wallSets = new List<WallSet>();
        public List<FloorSet> floorPrefabs = new List<FloorSet>();
        public Dictionary<CellTypes, Dictionary<bool, GameObject>> floorDictionary;
        public GameObject newFloorPrefab;
        public List<Material> floorMaterials = new List<Material>();
        public TileData[] ceilingTiles;
        public PropData[] props;

        // Floor prefab by cell type, then by rotated flag; the first floor set of a type wins.
        public void UpdateFloorDictionary()
        {
            floorDictionary = new Dictionary<CellTypes, Dictionary<bool, GameObject>>();
            foreach (FloorSet set in floorPrefabs)
            {
                if (floorDictionary.ContainsKey(set.floorType)) continue;
                floorDictionary[set.floorType] = new Dictionary<bool, GameObject> { { false, set.floorPrefab }, { true, set.floorPrefab } };
            }
        }
    }

    // One wall look: a WallData per WallTypes value, indexed by (int)WallTypes.
    public class WallSet
    {
        public string texture;
        public List<WallData> wallTypes = new List<WallData>();
    }

    public class WallData
    {
        public List<GameObject> walls = new List<GameObject>();
    }

    public class TileData
    {
        public GameObject tilePrefab;
    }

    public class PropData
    {
        public string propName;
        public string texturePath;
        public GameObject modelPrefab;
        public float baseRotation;
        public float scaleVariation;
        public List<PropLocation> locations = new List<PropLocation>();
        public bool isStairsUp;
        public bool isStairsDown;
    }

    public class MonsterData
    {
        public Family family;
        public GameObject modelPrefab;
    }

    // The loaded town: its realm, its display name and where players appear.
    public class Town : SingletonBehaviour<Town>
    {
        public RealmData.RealmId RealmId;
        public string TownName;
        public Transform[] possibleSpawnPoints;
    }

    // Present only while a dungeon level is loaded.
    public class LevelGenerator : MonoBehaviour
    {
        public static LevelGenerator currentInstance;

        private void Awake()
        {
            currentInstance = this;
        }

        private void OnDestroy()
        {
            if (currentInstance == this) currentInstance = null;
        }
    }

    public class NPC : Character
    {
    }

    public class NpcVoiceLines : MonoBehaviour
    {
        public NpcGreetings thisNpc;
    }

    // Scene markers and container parts; the plugin only finds, clones or strips them.
    public class EnterDungeon : MonoBehaviour
    {
    }

    public class EnterPortal : MonoBehaviour
    {
    }

    public class FishingSpotInteractable : MonoBehaviour
    {
    }

    public class ContainerInteractable : MonoBehaviour
    {
    }

    public class ContainerDestroyable : MonoBehaviour
    {
    }

    public class InteractableTooltipBase : MonoBehaviour
    {
    }

    public class InteractableTooltipCanvas : MonoBehaviour
    {
    }

    public class MiniMapIconUI : MonoBehaviour
    {
    }
}
