/*
 * Manages a separate storage room built at a fixed world position far from the town, the Grove
 * entrance that leads to it, and the per-save chest records whose items are shown through the
 * game's own stash UI. Each scene load starts a setup coroutine, guarded by a generation counter,
 * that waits for the town and player, creates the entrance only when the realm id is 0, and
 * resumes the player inside the room if they loaded there. The room, its chests and the keeper are
 * built when the player first enters or is found inside it. PluginTick runs once per frame and
 * polls chest placement input, pet eviction and recovery at fixed tick intervals. Chest contents
 * move from a record into one shared proxy stash when opened, and back into the record and to disk
 * on every stash event, on close, before a game save and on quit.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using Cleverous.VaultInventory;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace GarreRel.FatePermanentStorage
{
    /// <summary>
    /// Owns the per-save storage room.  The room is built lazily the first time
    /// the player uses the Grove entrance, and it stays available while the save
    /// remains in the Grove.
    /// </summary>
    public sealed class StorageRoomManager : MonoBehaviour
    {
        public const int LegacyChestCount = 11;
        private const int ChestCells = 7;
        /// <summary>
        /// Upper limit on records with placed set; TalkToKeeper and BeginChestPlacement both refuse
        /// to place a new chest once PlacedChestCount reaches it.
        /// </summary>
        private const int MaxPlacedChests = 24;
        /// <summary>
        /// Room-local extent on x and z. Placement clamps and validity checks keep chests 1.6 units
        /// inside the edges, or 2.6 on the low z side, and SpawnChest rejects anything within 0.5
        /// of an edge.
        /// </summary>
        public const float RoomSize = 24f;
        /// <summary>
        /// RoomY and RoomXZ form the anchor passed to RoomBuilder.Build, and InRoomBounds tests
        /// against the same constants, so changing them moves the room and the detection box
        /// together.
        /// </summary>
        private const float RoomY = 300f;
        private const float RoomXZ = 4000f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        public static StorageRoomManager Instance { get; private set; }

        /// <summary>
        /// Records for the current save slot. Null until EnsureRecords loads them; CleanupRoom
        /// saves and nulls it so the next EnsureRecords reloads from disk.
        /// </summary>
        private StorageRoomFile file;
        /// <summary>
        /// Built room. Null until BuildRoom succeeds, and reset to null when a build throws or on
        /// cleanup.
        /// </summary>
        private BuiltRoom room;
        private GameObject doorGo;
        /// <summary>
        /// At most one chest is open at a time; OpenStorage refuses while this is set, and every
        /// snapshot writes into this chest's record.
        /// </summary>
        private StorageChest openChest;
        /// <summary>
        /// Where ExitRoom sends the player. EnterRoom fills it from the caller or from the player's
        /// position, and ResumeInsideRoom fills it from the entrance.
        /// </summary>
        private Vector3 returnPosition;
        private string houseName = "none";
        private Vector3 dockSpot;
        /// <summary>
        /// Walk-out point in front of the village entrance, used as the exit target when
        /// returnPosition is unusable.
        /// </summary>
        private Vector3 entranceReturn;
        /// <summary>
        /// Other stash objects switched off while the proxy is open, so only the proxy answers the
        /// inventory UI. ShowHiddenStashes switches them back on.
        /// </summary>
        private readonly List<GameObject> hiddenStashes = new List<GameObject>();
        /// <summary>
        /// Saved items that could not be loaded into the proxy. They are appended to every
        /// snapshot, so they stay in the record even though they are not shown.
        /// </summary>
        private readonly List<ItemSaveData> overflow = new List<ItemSaveData>();
        private bool inside;
        private bool transitioning;
        /// <summary>
        /// Incremented each time a setup coroutine starts. A coroutine that finds a different value
        /// has been superseded by a newer scene load and stops.
        /// </summary>
        private int setupGeneration;
        private bool preSaveHooked;
        private int interactableLayer;
        /// <summary>
        /// Counts distinct frames in which PluginTick ran. The modulo tests in PluginTick use it as
        /// their clock.
        /// </summary>
        private int tickCount;
        private bool groveReported;
        private int lastTickFrame = -1;
        private StorageKeeper keeper;
        /// <summary>
        /// Ghost chest that follows the mouse while placingChest is true; destroyed by
        /// EndChestPlacement.
        /// </summary>
        private GameObject placementPreview;
        private bool placingChest;
        private bool repositionMode;
        /// <summary>
        /// Chest being repositioned. While set, placement edits this chest rather than creating a
        /// new one, and no Mimic body is required.
        /// </summary>
        private StorageChest movingChest;
        /// <summary>
        /// Original world transform and active state of movingChest, restored by EndChestPlacement
        /// when a move is cancelled.
        /// </summary>
        private Vector3 movingChestPosition;
        private Quaternion movingChestRotation;
        private bool movingChestActive;
        /// <summary>
        /// Room-local target of the current placement, with y pinned to 0.02.
        /// </summary>
        private Vector3 placementLocal;
        private float placementRotation;
        /// <summary>
        /// Height difference between where the preview factory put the preview and the requested
        /// point. It is re-added every frame so the moving preview keeps that height.
        /// </summary>
        private float placementLift;
        private bool placementValid;
        private string placementHint = "";
        /// <summary>
        /// Time.time deadline for the last message, 4 seconds after SetPlacementHint.
        /// </summary>
        private float placementHintUntil;
		/// <summary>
		/// Game hint text found by reflection on InputHintUI. A failed lookup is retried at most
		/// every 2 unscaled seconds.
		/// </summary>
		private TMPro.TMP_Text gameHintText;
        private string gameHintTextValue;
        private float nextGameHintLookup;
        /// <summary>
        /// Fixed world point beside the dock, sampled onto the NavMesh when no manual entrance
        /// position is configured.
        /// </summary>
        private static readonly Vector3 GroveEntranceSpot = new Vector3(32.7f, 0.5f, 9.5f);

        // -------- state --------
        public bool HasEntrance { get { return doorGo != null; } }
        public bool HasRoom { get { return room != null; } }
        public bool IsInsideRoom { get { return inside; } }
        public bool IsRepositionMode { get { return repositionMode; } }
        public bool IsMovingChest { get { return movingChest != null; } }
        public Vector3 EntranceReturnPosition { get { return entranceReturn; } }

        /// <summary>
        /// Returns Vector3.zero when there is no player, so callers cannot tell the origin from a
        /// missing player.
        /// </summary>
        public Vector3 PlayerPosition
        {
            get
            {
                return Player.PlayerChar != null
                    ? Player.PlayerChar.transform.position : Vector3.zero;
            }
        }
        public Vector3 EntrancePosition
        {
            get { return doorGo != null ? doorGo.transform.position : Vector3.zero; }
        }
        public Vector3 DockPosition { get { return dockSpot; } }
        public string EntranceHouseName { get { return houseName; } }
        public string EntranceText
        {
            get
            {
                return doorGo != null
                    ? (doorGo.name + " @ " + doorGo.transform.position.ToString())
                    : "none";
            }
        }

        /// <summary>
        /// Creates the manager object only when no instance exists. AddComponent runs Awake at
        /// once, which registers the instance and the scene hook.
        /// </summary>
        public static void EnsureRuntime()
        {
            if (Instance != null)
            {
                return;
            }

            GameObject go = new GameObject("FATE_PermanentStorageManager_Runtime");
            go.AddComponent<StorageRoomManager>();

            PermanentStoragePlugin.Log.LogInfo(
                "Runtime storage manager created during gameplay.");
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the manager, its loaded records and its sceneLoaded subscription
        /// alive across scene changes.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            PermanentStoragePlugin.Manager = this;
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;
            PermanentStoragePlugin.Log.LogInfo(
                "Storage manager awake. Scene=" + SceneManager.GetActiveScene().name + ".");
        }

        /// <summary>
        /// If the manager is created after the town scene has already loaded, sceneLoaded will not
        /// fire for that scene. Starting setup here keeps the player from waiting for the next
        /// load.
        /// </summary>
        private void Start()
        {
            PermanentStoragePlugin.Log.LogInfo(
                "Storage manager start. Scene=" + SceneManager.GetActiveScene().name +
                " town=" + SingletonBehaviour<Town>.InstanceExists() +
                " player=" + (Player.PlayerChar != null) + ".");
            if (SingletonBehaviour<Town>.InstanceExists())
            {
                StartCoroutine(SetupTownWhenReady(++setupGeneration));
            }
        }

        /// <summary>Driven from the plugin's Update path.</summary>
        public void PluginTick()
        {
            // A second call in the same frame returns here, so the cadences count frames rather
            // than calls.
            if (lastTickFrame == Time.frameCount) { return; }
            lastTickFrame = Time.frameCount;
            ++tickCount;

            int tick = tickCount;
            if (tick % 300 == 0)
            {
                WallStyleMenu.EnsureKeeperModelRegistered();
            }

            Scene activeForTick = SceneManager.GetActiveScene();

            if (tick % 30 == 0 && activeForTick.IsValid()
                && activeForTick.name.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                StorageDoorAudio.TryCache();
            }

            // groveReported is cleared in OnSceneLoaded, so this block runs once per Grove scene
            // load.
            if (!groveReported && activeForTick.IsValid() &&
                activeForTick.name.IndexOf("Grove", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                groveReported = true;
                // Never let a layer probe abort the Grove logging.
                if (interactableLayer == 0)
                {
                    try
                    {
                        interactableLayer = FindInteractableLayer();
                    }
                    catch (Exception ex)
                    {
                        PermanentStoragePlugin.Log.LogWarning(
                            "Could not determine the interaction layer; using Default. " + ex.Message);
                        interactableLayer = 0;
                    }
                }
                PermanentStoragePlugin.Log.LogInfo(
                    "Plugin tick detected Grove scene '" + activeForTick.name + "'. Player=" +
                    (Player.PlayerChar != null) + " town=" +
                    SingletonBehaviour<Town>.InstanceExists() + " layer=" +
                    interactableLayer + ".");
            }

            if (tick % 300 == 0)
            {
                PermanentStoragePlugin.Log.LogInfo(
                    "Plugin tick alive. scene=" + (activeForTick.IsValid() ? activeForTick.name : "invalid") +
                    " player=" + (Player.PlayerChar != null) +
                    " room=" + (room != null) + " inside=" + inside +
                    " tick=" + tick + ".");
            }

            if (tick % 30 == 0)
            {
                RoomBuilder.SyncStyleFromConfig();
            }

            if (inside && tick % 30 == 0)
            {
                KeepPetsOut();
            }

            // Runs every tick rather than on a cadence, because it reads this frame's mouse and
            // key presses, which would otherwise be lost.
            UpdateChestPlacement();

            // Recovery needs no per-frame scene walk: bounds are pure math,
            // so poll only at a low cadence.
            if (tick % 60 == 0 && !inside && !transitioning
                && Player.PlayerChar != null
                && InRoomBounds(Player.PlayerChar.transform.position))
            {
                ResumeInsideRoom();
            }

            if (KeyState.Pressed(KeyCode.F10, "f10Key"))
            {
                LogLocation("F10");
            }
        }

        /// <summary>
        /// Writes the player, entrance and dock positions, the house name and the scene to the log;
        /// bound to F10 in PluginTick.
        /// </summary>
        private void LogLocation(string source)
        {
            Player player = Player.PlayerChar;
            Vector3 playerPosition = player != null ? player.transform.position : Vector3.zero;
            PermanentStoragePlugin.Log.LogInfo(
                "Location (" + source + "): player=(" + Fmt(playerPosition) +
                "), entrance=" + (doorGo != null ? "(" + Fmt(doorGo.transform.position) + ")" : "none") +
                ", dock=(" + Fmt(dockSpot) + "), house=" + houseName +
                ", scene=" + SceneManager.GetActiveScene().name + ".");
        }

        private static string Fmt(Vector3 v)
        {
            return v.x.ToString("0.00") + ", " + v.y.ToString("0.00") + ", " + v.z.ToString("0.00");
        }

        /// <summary>
        /// Removes the pre-save hook before CleanupRoom, which also snapshots, saves and tears down
        /// the room and entrance.
        /// </summary>
        private void OnDestroy()
        {
            PermanentStoragePlugin.Log.LogInfo(
                "Storage manager destroyed. Scene=" + SceneManager.GetActiveScene().name + ".");

            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (preSaveHooked)
            {
                SaveData.RemovePreSaveMainThreadTask(OnPreSave);
                preSaveHooked = false;
            }
            CleanupRoom();
            if (Instance == this) { Instance = null; }
        }

        /// <summary>
        /// Snapshots first so the contents of an open proxy reach the chest record before the file
        /// is written.
        /// </summary>
        private void OnApplicationQuit()
        {
            SnapshotOpenChest();
            SaveNow();
        }

        /// <summary>
        /// Incrementing the generation makes any older setup coroutine still waiting for the town
        /// stop at its next check.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            PermanentStoragePlugin.Log.LogInfo(
                "Scene loaded: '" + scene.name + "' (" + mode + ").");

            groveReported = false;
            StartCoroutine(SetupTownWhenReady(++setupGeneration));
        }

        /// <summary>
        /// Waits for the town and player, then builds the entrance for the Grove only. The room
        /// itself is not built here; ResumeInsideRoom builds it only if the player loaded inside
        /// the room box.
        /// </summary>
        private IEnumerator SetupTownWhenReady(int generation)
        {
            PermanentStoragePlugin.Log.LogInfo(
                "Setup coroutine started for scene '" + SceneManager.GetActiveScene().name +
                "' generation " + generation + ".");

            // If a room already exists for this save after entering Grove.
            if (SingletonBehaviour<Town>.InstanceExists() && room != null && room.Root != null) { yield break; }
            // Destroys the room and entrance left from the previous scene, and saves and releases
            // the file, before new objects are created.
            CleanupRoom();

            // Waits at most 600 frames, and stops early if a newer setup has started.
            int attempts = 0;
            while (generation == setupGeneration &&
                   (!SingletonBehaviour<Town>.InstanceExists() || Player.PlayerChar == null) &&
                   attempts++ < 600)
            {
                yield return null;
            }

            // A newer scene load took over while this one was waiting.
            if (generation != setupGeneration) { yield break; }

            if (!SingletonBehaviour<Town>.InstanceExists() || Player.PlayerChar == null)
            {
                PermanentStoragePlugin.Log.LogWarning(
                    "Permanent storage setup timed out waiting for the town and player.");
                yield break;
            }

            // Realm id 0 is the only town treated as the Grove here; any other realm gets no
            // entrance.
            if (Town.Instance.RealmId != 0)
            {
                PermanentStoragePlugin.Log.LogInfo(
                    "Permanent storage is only created in the Grove; current town is " +
                    Town.Instance.RealmId + ".");
                yield break;
            }

            PermanentStoragePlugin.Log.LogInfo(
                "Grove town detected. Creating the permanent storage entrance by the fishing dock.");
            // The layer is chosen before the entrance and any room objects are created, because
            // those objects are given this layer.
            try
            {
                interactableLayer = FindInteractableLayer();
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning(
                    "Could not determine the interaction layer; using Default. " + ex.Message);
                interactableLayer = 0;
            }
            PermanentStoragePlugin.Log.LogInfo(
                "Storage entrance interaction layer: " + interactableLayer + ".");

            // The village anchor is owned by other code; wait briefly for the
            // fishing dock to exist, but never stop the entrance from being
            // created when it never appears.
            for (int i = 0; i < 300 && !HasDockCandidate(); i++)
            {
                yield return null;
            }
            try
            {
                // A failed entrance is logged but does not stop the resume check below.
                CreateVillageDoor();
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogError(
                    "Could not create the storage entrance: " + ex);
            }

            // A player who reloads into the scene inside the room should keep it.
            ResumeInsideRoom();
        }

        private void CreateFallbackEntrance()
        {
            try
            {
                Player player = Player.PlayerChar;
                if (player == null)
                {
                    PermanentStoragePlugin.Log.LogError("No player is available for the fallback storage entrance.");
                    return;
                }

                Vector3 fallbackPosition = player.transform.position + player.transform.forward * 2.5f;
                fallbackPosition.y = GroundHeight(fallbackPosition, player.transform.position.y);

                GameObject door = GameObject.CreatePrimitive(PrimitiveType.Cube);
                door.name = "FATE_StorageEntrance_Fallback";
                door.layer = interactableLayer >= 0 ? interactableLayer : 0;
                door.transform.position = fallbackPosition + Vector3.up * 0.6f;
                door.transform.localScale = new Vector3(1.4f, 1.2f, 1f);

                Renderer renderer = door.GetComponent<Renderer>();
                if (renderer != null)
                {
                    renderer.sharedMaterial = GoldMaterial();
                }

                door.AddComponent<StorageRoomDoor>().Init(this);

                doorGo = door;
                entranceReturn = fallbackPosition;
                returnPosition = fallbackPosition;
                StorageChestFactory.AddEntranceExtras(door);
                PermanentStoragePlugin.Log.LogWarning(
                    "Using the guaranteed fallback storage entrance at the player spawn: " +
                    door.transform.position + " layer " + door.layer + ".");
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogError(
                    "Could not create the fallback storage entrance: " + ex);
            }
        }

        // -------- persistence --------
        private void EnsureRecords()
        {
            string key = StoragePersistence.SlotKey();
            if (file == null || file.slotKey != key)
            {
                // Writes the previous slot's data, including an open chest's live contents, before
                // it is replaced by the new slot's file.
                if (file != null) { SnapshotOpenChest(); SaveNow(); }
                file = StoragePersistence.Load(key);
                // The pre-save hook is registered once the first file exists; before that,
                // OnPreSave would have nothing to save.
                EnsurePreSaveHook();
                PermanentStoragePlugin.Log.LogInfo(
                    "Loaded storage room data for save " + key + " with " +
                    (file.chests != null ? file.chests.Count : 0) + " chest record(s).");
            }
            if (file.chests == null)
            {
                file.chests = new List<StorageChestRecord>();
            }

            HashSet<string> ids = new HashSet<string>();
            List<StorageChestRecord> clean = new List<StorageChestRecord>();
            foreach (StorageChestRecord record in file.chests)
            {
                if (record == null) { continue; }
                if (record.items == null) { record.items = new List<ItemSaveData>(); }
                // NextChestId scans the whole raw list, so the new id is higher than any numeric
                // suffix already in use, even in records not yet checked.
                if (string.IsNullOrEmpty(record.id)) { record.id = NextChestId(file.chests); }
                if (!ids.Add(record.id))
                {
                    PermanentStoragePlugin.Log.LogWarning("Dropping duplicate storage chest record " + record.id + ".");
                    continue;
                }
                clean.Add(record);
            }
            file.chests = clean;
            NormalizeChestRotations();
        }

        private void EnsurePreSaveHook()
        {
            if (preSaveHooked) { return; }
            try
            {
                SaveData.AddPreSaveMainThreadTask(OnPreSave);
                preSaveHooked = true;
                PermanentStoragePlugin.Log.LogInfo("Registered the storage snapshot with the game's pre-save hook.");
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not register the storage pre-save hook: " + ex.Message);
            }
        }

        /// <summary>
        /// Only for files whose version is below 3. It subtracts the yaw that pointed each placed
        /// chest toward the room centre, leaving only the player's own rotation. A chest at local
        /// (2, 0, 12) has a centre direction of (10, 0), a legacy yaw of 90, so a stored 90 becomes
        /// 0.
        /// </summary>
        private void NormalizeChestRotations()
        {
            if (file == null || file.version >= 3) { return; }

            bool changedRecord = false;
            foreach (StorageChestRecord record in file.chests)
            {
                if (record == null || !record.placed) { continue; }
                float legacyYaw = LegacyCenterFacingYaw(new Vector3(record.localX, 0f, record.localZ));
                record.rotationY = Mathf.Repeat(record.rotationY - legacyYaw, 360f);
                changedRecord = true;
            }

            // The version is raised even when no record changed, but the file is written only when
            // one did.
            file.version = 3;
            if (changedRecord)
            {
                SaveNow();
                PermanentStoragePlugin.Log.LogInfo("Removed the old centre-facing rotation from placed storage chests.");
            }
        }

        /// <summary>
        /// Takes the highest integer after the last underscore of any id and adds one, formatted
        /// with at least two digits. Ids storage_chest_07 and storage_chest_12 give
        /// storage_chest_13, an empty list gives storage_chest_01, and ids with no numeric suffix
        /// are ignored.
        /// </summary>
        private string NextChestId(List<StorageChestRecord> records)
        {
            int number = 0;
            foreach (StorageChestRecord record in records)
            {
                if (record == null || record.id == null) { continue; }
                int separator = record.id.LastIndexOf('_');
                int value;
                if (separator >= 0 && int.TryParse(record.id.Substring(separator + 1), out value) && value > number)
                {
                    number = value;
                }
            }
            return "storage_chest_" + (number + 1).ToString("00");
        }

        /// <summary>
        /// Needs both file and room, because legacy positions come from the room's chest anchors.
        /// Placed records are kept as they are, unplaced records that hold items become placed and
        /// unlocked at their legacy spot, and unplaced empty records and null records are removed
        /// from the list.
        /// </summary>
        private void MigrateLegacyChests()
        {
            if (file == null || room == null) { return; }

            bool changed = false;
            List<StorageChestRecord> placedChests = new List<StorageChestRecord>();
            foreach (StorageChestRecord record in file.chests)
            {
                if (record == null) { changed = true; continue; }
                if (record.placed)
                {
                    placedChests.Add(record);
                    continue;
                }

                if (record.items != null && record.items.Count > 0)
                {
                    Vector3 legacyPosition;
                    float legacyYaw;
                    LegacyChestPosition(record, out legacyPosition, out legacyYaw);

                    record.placed = true;
                    record.unlocked = true;
                    record.unlockMethod = "legacy";
                    record.localX = legacyPosition.x;
                    record.localY = legacyPosition.y;
                    record.localZ = legacyPosition.z;
                    record.rotationY = legacyYaw;
                    placedChests.Add(record);
                    PermanentStoragePlugin.Log.LogInfo(
                        "Migrated legacy storage chest " + record.id + " with " + record.items.Count +
                        " item(s) to room-local " + legacyPosition + ".");
                }
                // Reached for every unplaced record, so an empty one is never added to
                // placedChests and is dropped when the list is replaced.
                changed = true;
            }

            file.chests = placedChests;
            file.version = 3;
            if (changed) { SaveNow(); }
        }

        /// <summary>
        /// Takes the anchor index from the id's numeric suffix minus one, defaulting to 0. An index
        /// inside room.Chests uses that anchor's local position and yaw. Higher indexes go on a
        /// grid of five columns, 4.2 apart starting at x 3, with rows 3.2 apart starting at z 13,
        /// facing 180. With 11 anchors, an id ending in _14 gives index 13 and extra 2, so local
        /// (11.4, 0, 13).
        /// </summary>
        private void LegacyChestPosition(StorageChestRecord record, out Vector3 local, out float yaw)
        {
            int index = 0;
            int separator = record.id.LastIndexOf('_');
            int value;
            if (separator >= 0 && int.TryParse(record.id.Substring(separator + 1), out value) && value > 0)
            {
                index = value - 1;
            }

            if (index >= 0 && index < room.Chests.Count)
            {
                ChestAnchor anchor = room.Chests[index];
                local = anchor.LocalPosition;
                yaw = anchor.LocalRotation.eulerAngles.y;
                return;
            }

            int extra = Mathf.Max(0, index - room.Chests.Count);
            local = new Vector3(3f + (extra % 5) * 4.2f, 0f, 13f - (extra / 5) * 3.2f);
            yaw = 180f;
        }

        /// <summary>
        /// Only placed records are spawned. Each spawned chest's name is also registered with the
        /// wall style menu so menus can show it.
        /// </summary>
        private void SpawnPlacedChests()
        {
            if (room == null || room.Root == null || file == null) { return; }

            int spawned = 0;
            foreach (StorageChestRecord record in file.chests)
            {
                if (record == null || !record.placed) { continue; }
                if (SpawnChest(record))
                {
                    ++spawned;
                    WallStyleMenu.RegisterChestName(record);
                }
            }
            PermanentStoragePlugin.Log.LogInfo("Placed " + spawned + " player-placed storage chest(s) in the room.");
        }

        /// <summary>
        /// Converts the record's room-local position and yaw through the room root, so chests
        /// follow wherever the room root is, and creates the chest under that root with the
        /// interaction layer.
        /// </summary>
        private bool SpawnChest(StorageChestRecord record)
        {
            if (room == null || room.Root == null || record == null) { return false; }

            Vector3 local = new Vector3(record.localX, record.localY, record.localZ);
            // Rejects positions within 0.5 of any room edge. The record stays in the file, so it
            // is not lost, but it is not shown. For example, localX 0.3 is refused.
            if (local.x < 0.5f || local.z < 0.5f || local.x > RoomSize - 0.5f || local.z > RoomSize - 0.5f)
            {
                PermanentStoragePlugin.Log.LogWarning(
                    "Storage chest " + record.id + " has an invalid position " + local +
                    "; it was not placed.");
                return false;
            }

            Vector3 world = room.Root.transform.TransformPoint(local);
            Quaternion rotation = room.Root.transform.rotation * Quaternion.Euler(0f, record.rotationY, 0f);
            StorageChestFactory.Create(this, record, world, rotation, interactableLayer, room.Root.transform);
            return true;
        }

        /// <summary>
        /// Counts only placed records; null and unplaced records are skipped.
        /// </summary>
        private int PlacedChestCount()
        {
            int count = 0;
            if (file != null && file.chests != null)
            {
                foreach (StorageChestRecord record in file.chests)
                {
                    if (record != null && record.placed)
                    {
                        ++count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Static so menu code can call it without a manager reference. It may load the file
        /// through EnsureRecords, and it falls back to the default chest name when there is no
        /// manager, no matching record or only a blank custom name.
        /// </summary>
        internal static string GetChestMenuName(string chestId)
        {
            StorageRoomManager inst = Instance;
            if (inst != null)
            {
                inst.EnsureRecords();
                StorageChestRecord record = inst.file.chests.Find(delegate(StorageChestRecord chest)
                {
                    return chest != null && chest.id == chestId;
                });
                if (record != null && !string.IsNullOrWhiteSpace(record.customName))
                {
                    return record.customName.Trim();
                }
            }
            return StorageChest.DefaultChestName(new StorageChestRecord { id = chestId ?? string.Empty });
        }

        /// <summary>
        /// Only placed records can be renamed. The value is trimmed, the visual of the matching
        /// live chest is refreshed, and the file is saved at once.
        /// </summary>
        internal static void SetChestMenuName(string chestId, string value)
        {
            StorageRoomManager inst = Instance;
            if (inst == null || string.IsNullOrEmpty(chestId)) { return; }
            inst.EnsureRecords();
            StorageChestRecord record = inst.file.chests.Find(delegate(StorageChestRecord chest)
            {
                return chest != null && chest.id == chestId && chest.placed;
            });
            if (record == null) { return; }

            string name = (value ?? string.Empty).Trim();
            if (name.Length > MaxPlacedChests)
            {
                name = name.Substring(0, MaxPlacedChests).Trim();
            }
            record.customName = name;
            if (inst.room != null && inst.room.Root != null)
            {
                // Includes inactive children, so a chest hidden while it is being repositioned
                // still gets its visual refreshed.
                StorageChest[] instances = inst.room.Root.GetComponentsInChildren<StorageChest>(true);
                for (int i = 0; i < instances.Length; ++i)
                {
                    if (instances[i] != null && instances[i].Record == record)
                    {
                        instances[i].RefreshVisual();
                        break;
                    }
                }
            }
            inst.SaveNow();
        }

        /// <summary>
        /// Places the keeper at room-local (6.2, 0.02, 2.4), with the configured name or a default,
        /// and the model resolved from the name and index settings. If creation throws, keeper
        /// stays null and IsPlacementValid skips the keeper distance check.
        /// </summary>
        private void CreateKeeper()
        {
            if (room == null || room.Root == null) { return; }

            StorageKeeperOptions.EnsureModels();
            WallStyleMenu.EnsureKeeperModelRegistered();
            Vector3 local = new Vector3(6.2f, 0.02f, 2.4f);
            Vector3 world = room.Root.transform.TransformPoint(local);
            try
            {
                string name = PermanentStoragePlugin.KeeperName != null &&
                              !string.IsNullOrWhiteSpace(PermanentStoragePlugin.KeeperName.Value)
                    ? PermanentStoragePlugin.KeeperName.Value.Trim()
                    : "Storage Keeper";
                int modelIndex = StorageKeeperOptions.Resolve(
                    PermanentStoragePlugin.KeeperModelName != null ? PermanentStoragePlugin.KeeperModelName.Value : null,
                    PermanentStoragePlugin.KeeperModel != null ? PermanentStoragePlugin.KeeperModel.Value : 0);
                keeper = StorageKeeperFactory.Create(this, world, room.Root.transform.rotation,
                    interactableLayer, room.Root.transform, name, modelIndex);
            }
            catch (Exception ex)
            {
                keeper = null;
                PermanentStoragePlugin.Log.LogError("Could not create the Storage Keeper: " + ex);
            }
        }

        /// <summary>
        /// With no keeper yet, CreateKeeper is called; it reads the name from configuration, not
        /// from displayName.
        /// </summary>
        public void ApplyKeeperName(string displayName)
        {
            if (keeper == null)
            {
                CreateKeeper();
                return;
            }
            keeper.SetName(displayName);
        }

        /// <summary>
        /// The model is fixed when the keeper is created, so changing it destroys the keeper and
        /// builds a new one.
        /// </summary>
        public void ApplyKeeperModel(int modelIndex)
        {
            if (room == null || room.Root == null) { return; }
            if (keeper != null)
            {
                UnityEngine.Object.Destroy(keeper.gameObject);
                keeper = null;
            }
            CreateKeeper();
        }

        private string KeeperDisplayName()
        {
            if (PermanentStoragePlugin.KeeperName == null ||
                string.IsNullOrWhiteSpace(PermanentStoragePlugin.KeeperName.Value))
            {
                return "Storage Keeper";
            }
            return PermanentStoragePlugin.KeeperName.Value.Trim();
        }

        // -------- entrance --------
        private int FindInteractableLayer()
        {
            InteractableSceneObject[] objects = UnityEngine.Object.FindObjectsOfType<InteractableSceneObject>();
            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] != null)
                {
                    // Match the game's existing interactables.
                    return objects[i].gameObject.layer;
                }
            }
            int named = LayerMask.NameToLayer("Interactable");
            return named >= 0 ? named : 0;
        }

        /// <summary>
        /// Picks the door position in stages. A dock is found, or the player's position is used;
        /// the door then goes 1.75 beyond the nearest house's bounds toward the dock, or near the
        /// town spawn when no house exists. Unless a manual position is configured, the known Grove
        /// spot overrides this when it lies on the NavMesh; a manual position overrides everything.
        /// The offset applies only without a manual position, and the door faces awayDirection.
        /// </summary>
        private void CreateVillageDoor()
        {
            RoomBuilder.InitStyles(RoomBuilder.FindGroveTemplate());
            WallStyleMenu.EnsureRegistered();

            // Removes any earlier entrance so only one exists after a rebuild.
            if (doorGo != null)
            {
                UnityEngine.Object.Destroy(doorGo);
                doorGo = null;
            }

            Vector3 dockPosition;
            if (!TryFindDock(out dockPosition))
            {
                Player fallbackPlayer = Player.PlayerChar;
                if (fallbackPlayer == null)
                {
                    PermanentStoragePlugin.Log.LogWarning(
                        "No fishing dock or player is available; the storage entrance was skipped.");
                    return;
                }
                dockPosition = fallbackPlayer.transform.position;
                PermanentStoragePlugin.Log.LogWarning(
                    "No fishing dock was found; placing the storage entrance beside the player instead.");
            }

            Transform house = FindHouseBehindDock(dockPosition);
            Vector3 doorPosition;
            Vector3 awayDirection;
            if (house != null)
            {
                Bounds houseBounds = GetBounds(house);
                // Horizontal direction from the house centre toward the dock. With the house
                // centred at (0, 0, 0) and the dock at (10, 0, 0), it is (1, 0, 0), and the door
                // stands 1.75 past the bounds edge facing the dock.
                awayDirection = dockPosition - houseBounds.center;
                awayDirection.y = 0f;
                // When the dock is horizontally at the house centre, the direction would be near
                // zero, so the house's forward is used instead.
                if (awayDirection.sqrMagnitude < 0.01f)
                {
                    awayDirection = house.forward;
                    awayDirection.y = 0f;
                }
                awayDirection.Normalize();
                doorPosition = houseBounds.ClosestPoint(dockPosition) + awayDirection * 1.75f;
                float houseGround = GroundHeight(doorPosition, houseBounds.min.y);
                doorPosition.y = houseGround + 0.05f;
                // The exit point is 1.5 further along the same direction, on the ground under the
                // door.
                returnPosition = doorPosition + awayDirection * 1.5f;
                returnPosition.y = houseGround + 0.05f;
                PermanentStoragePlugin.Log.LogInfo("Storage room entrance attached to the nearest house behind the fishing dock: " + house.name + ".");
            }
            else
            {
                Town town = Town.Instance;
                Vector3 spawn = town != null && town.possibleSpawnPoints != null && town.possibleSpawnPoints.Length > 0
                    ? town.possibleSpawnPoints[0].position
                    : Player.PlayerChar.transform.position;
                // Without a house the door faces +z, and that direction is also used to offset the
                // return point in the later stages.
                awayDirection = Vector3.forward;
                doorPosition = spawn + new Vector3(2f, 0.05f, 2f);
                returnPosition = spawn;
                PermanentStoragePlugin.Log.LogWarning("Could not identify the house behind the fishing dock; the storage entrance was placed near the town spawn.");
            }

            dockSpot = dockPosition;
            houseName = house != null ? house.name : "none";

            Vector3 manualPosition = Vector3.zero;
            bool manualPositionEnabled =
                PermanentStoragePlugin.EntrancePosition != null
                && TryParseVector(PermanentStoragePlugin.EntrancePosition.Value, out manualPosition);
            if (!manualPositionEnabled)
            {
                NavMeshHit snapHit;
                // Accepts the known spot only if the NavMesh has a point within 2 units of it. The
                // return point is snapped the same way but keeps the door's height.
                if (NavMesh.SamplePosition(GroveEntranceSpot, out snapHit, 2f, NavMesh.AllAreas))
                {
                    doorPosition = snapHit.position;
                    float groveSpotGround = GroundHeight(doorPosition, doorPosition.y);
                    doorPosition.y = groveSpotGround + 0.05f;
                    Vector3 groveSpotReturn = doorPosition + awayDirection * 1.5f;
                    NavMeshHit returnSnap;
                    if (NavMesh.SamplePosition(groveSpotReturn, out returnSnap, 2f, NavMesh.AllAreas))
                    {
                        groveSpotReturn = returnSnap.position;
                    }
                    returnPosition = groveSpotReturn;
                    returnPosition.y = doorPosition.y;
                    PermanentStoragePlugin.Log.LogInfo(
                        "Using the known Grove entrance spot beside the dock: " + Fmt(doorPosition) + ".");
                }
                else
                {
                    PermanentStoragePlugin.Log.LogWarning(
                        "The known Grove entrance spot is not on the town NavMesh; keeping the " +
                        "house-based spot at " + Fmt(doorPosition) + ".");
                }
            }

            // A manual position replaces every earlier choice; only its height is re-grounded.
            if (manualPositionEnabled)
            {
                doorPosition = manualPosition;
                float livesGround = GroundHeight(doorPosition, doorPosition.y);
                doorPosition.y = livesGround + 0.05f;
                returnPosition = doorPosition + awayDirection * 1.5f;
                returnPosition.y = doorPosition.y;
                PermanentStoragePlugin.Log.LogInfo(
                    "Using Entrance.ManualPosition " + Fmt(manualPosition) +
                    " (snapped to " + Fmt(doorPosition) + ").");
            }
            else
            {
                Vector3 offset;
                // The offset shifts the door and the return point together, so the exit stays in
                // front of the door.
                if (PermanentStoragePlugin.EntranceOffset != null &&
                    TryParseVector(PermanentStoragePlugin.EntranceOffset.Value, out offset))
                {
                    doorPosition += offset;
                    returnPosition += offset;
                    PermanentStoragePlugin.Log.LogInfo("Entrance.Offset " + Fmt(offset) + " applied; entrance at " + Fmt(doorPosition) + ".");
                }
            }

            doorGo = StorageChestFactory.CreateEntrance(this, doorPosition,
                Quaternion.LookRotation(awayDirection, Vector3.up),
                interactableLayer, null).gameObject;
            entranceReturn = returnPosition;
            PermanentStoragePlugin.Log.LogInfo("Storage entrance placed at (" + Fmt(doorPosition) + ") on layer " + (doorGo != null ? doorGo.layer.ToString() : "none") + "); dock=(" + Fmt(dockPosition) + "), house=" + houseName + ", exit returns to (" + Fmt(entranceReturn) + ").");
        }

        /// <summary>
        /// Expects exactly three comma-separated floats parsed with the invariant culture. "1.5, 0,
        /// -2" gives (1.5, 0, -2), while "1,5,0,2" has four parts and fails, leaving value at zero.
        /// </summary>
        private static bool TryParseVector(string text, out Vector3 value)
        {
            value = Vector3.zero;
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            string[] parts = text.Split(',');
            if (parts.Length != 3) { return false; }
            float x, y, z;
            if (!float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                || !float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            value = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Used only to end the setup wait early. It looks for the dock by its exact name or for
        /// any fishing spot.
        /// </summary>
        private static bool HasDockCandidate()
        {
            if (GameObject.Find("P_FishingDock_01") != null) { return true; }
            return UnityEngine.Object.FindObjectsOfType<FishingSpotInteractable>().Length > 0;
        }

        /// <summary>
        /// Search order: the exact dock name, then the first transform whose name contains
        /// FishingDock in any case, then the first fishing spot found. The full transform scan runs
        /// only when the exact name is missing.
        /// </summary>
        private static bool TryFindDock(out Vector3 position)
        {
            GameObject dock = GameObject.Find("P_FishingDock_01");
            if (dock == null)
            {
                Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>();
                for (int i = 0; i < transforms.Length; ++i)
                {
                    Transform tr = transforms[i];
                    if (tr != null && tr.name.IndexOf("FishingDock", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        dock = tr.gameObject;
                        break;
                    }
                }
            }
            if (dock != null) { position = dock.transform.position; return true; }

            FishingSpotInteractable[] spots = UnityEngine.Object.FindObjectsOfType<FishingSpotInteractable>();
            if (spots != null && spots.Length > 0 && spots[0] != null)
            {
                position = spots[0].transform.position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Chooses the P_House_ object whose renderer bounds centre has the smallest squared
        /// distance to the dock; returns null when no such object exists.
        /// </summary>
        private Transform FindHouseBehindDock(Vector3 dockPosition)
        {
            Transform best = null;
            float bestDistance = float.MaxValue;
            Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>();
            for (int i = 0; i < transforms.Length; ++i)
            {
                Transform tr = transforms[i];
                if (tr == null) { continue; }
                if (!tr.name.StartsWith("P_House_", StringComparison.OrdinalIgnoreCase)) { continue; }
                float distance = (GetBounds(tr).center - dockPosition).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = tr;
                }
            }
            return best;
        }

        /// <summary>
        /// Union of all child renderer bounds. An object with no renderers gets a 4-unit cube
        /// around its position, so callers always get usable bounds.
        /// </summary>
        private static Bounds GetBounds(Transform target)
        {
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return new Bounds(target.position, Vector3.one * 4f);
            }

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Casts down from 1.5 above the fallback height for 6 units, so only ground between
        /// fallback plus 1.5 and fallback minus 4.5 is found; otherwise the fallback is returned.
        /// If neither named layer exists the mask is 0, and all layers are tested.
        /// </summary>
        private static float GroundHeight(Vector3 position, float fallback)
        {
            int mask = LayerMask.GetMask("Player Walkable", "Default");
            if (mask == 0) { mask = ~0; }
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(position.x, fallback + 1.5f, position.z), Vector3.down, out hit, 6f, mask))
            {
                return hit.point.y;
            }
            return fallback;
        }

        private static Material DoorMaterial(Transform house)
        {
            if (house != null)
            {
                Renderer donor = house.GetComponentInChildren<Renderer>();
                if (donor != null && donor.sharedMaterial != null)
                {
                    return donor.sharedMaterial;
                }
            }

            if (doorMaterial == null)
            {
                doorMaterial = NewMaterial(new Color(0.38f, 0.23f, 0.12f, 1f));
            }
            return doorMaterial;
        }

        private static Material GoldMaterial()
        {
            if (goldMaterial == null)
            {
                goldMaterial = NewMaterial(new Color(0.91f, 0.74f, 0.28f, 1f));
            }
            return goldMaterial;
        }

        /// <summary>
        /// Tries the Standard shader, then Diffuse, and returns null if neither is found. The
        /// colour is set only when the shader has a _Color property.
        /// </summary>
        private static Material NewMaterial(Color color)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) { shader = Shader.Find("Diffuse"); }
            Material material = shader != null ? new Material(shader) : null;
            if (material != null && material.HasProperty("_Color"))
            {
                material.color = color;
            }
            return material;
        }

        private static Material doorMaterial;
        private static Material goldMaterial;

        // -------- enter / exit --------
        public void EnterRoom()
        {
            EnterRoom(default(Vector3), false);
        }

        /// <summary>The in-scene storage door returns to the player's own
        /// position; the village entrance keeps its planned return point.</summary>
        public void EnterRoom(Vector3 returnTo, bool useReturnTo)
        {
            // EnterRoom must no-op while the player is already inside.
            if (inside) { return; }

            PermanentStoragePlugin.Log.LogInfo(
                "EnterRoom called. Scene=" + SceneManager.GetActiveScene().name + ".");

            if (Player.PlayerChar == null)
            {
                PermanentStoragePlugin.Log.LogWarning("EnterRoom was called before the player character exists.");
                return;
            }

            if (room == null) { BuildRoom(); }
            if (room == null)
            {
                PermanentStoragePlugin.Log.LogError("The storage room could not be built.");
                return;
            }

            // The return point is recorded before the transitioning check below.
            returnPosition = useReturnTo ? returnTo : Player.PlayerChar.transform.position;
            if (transitioning) { return; }
            transitioning = true;
            EnterRoomNow();
        }

        /// <summary>
        /// inside is set straight after the teleport, so the recovery poll in PluginTick does not
        /// treat the player as stranded, and the pet eviction runs against the new state.
        /// </summary>
        private void EnterRoomNow()
        {
            TeleportPlayerOnly(room.Spawn);
            inside = true;
            ApplyRoomAmbience();
            KeepPetsOut();
            transitioning = false;
            PermanentStoragePlugin.Log.LogInfo("Entered the storage room at " + room.Spawn + ".");
        }

        /// <summary>
        /// Exits when either the inside flag is set or the player is physically within the room
        /// box.
        /// </summary>
        public void ExitRoom()
        {
            // Also reachable when the player stands in the room without the
            // inside flag set, so they can always get back out.
            if (!inside && !(Player.PlayerChar != null &&
                             InRoomBounds(Player.PlayerChar.transform.position)))
            {
                return;
            }

            if (Player.PlayerChar == null)
            {
                return;
            }

            if (transitioning) { return; }
            ExitRoomNow(ResolveExitPosition());
        }

        /// <summary>
        /// Ends any placement first, which puts a chest being moved back where it was, and clears
        /// reposition mode and the hint before the player leaves.
        /// </summary>
        private void ExitRoomNow(Vector3 destination)
        {
            EndChestPlacement();
            repositionMode = false;
            HideChestHintUI();
            transitioning = true;
            Teleport(destination);
            inside = false;
            RestoreTownAmbience();
            transitioning = false;
            PermanentStoragePlugin.Log.LogInfo("Left the storage room and returned to " + destination + ".");
        }

        /// <summary>
        /// Uses the recorded return point unless it lies inside the room or is about zero, which is
        /// the default when nothing was recorded; in those cases the spot outside the entrance is
        /// used.
        /// </summary>
        private Vector3 ResolveExitPosition()
        {
            Vector3 destination = returnPosition;
            if (InRoomBounds(destination) || destination.sqrMagnitude < 0.01f)
            {
                destination = OutsideRoomDoor();
            }
            return destination;
        }

        /// <summary>
        /// Preference order: the entrance's return point if it is outside the room, then 2 units in
        /// front of the door, then the town spawn, and finally the player's own position when even
        /// the spawn is inside the room.
        /// </summary>
        private Vector3 OutsideRoomDoor()
        {
            if (doorGo != null && HasEntrance && !InRoomBounds(entranceReturn))
            {
                return entranceReturn;
            }
            if (doorGo != null && HasEntrance)
            {
                return doorGo.transform.position + doorGo.transform.forward * 2f;
            }

            Vector3 spawn = TownSpawn();
            return !InRoomBounds(spawn) ? spawn : Player.PlayerChar.transform.position;
        }

        /// <summary>
        /// The box has a 1.5 margin on x and z, 2 units below the floor and 12 above. With the
        /// current constants, x and z run from 3998.5 to 4025.5 and y from 298 to 312.
        /// </summary>
        private static bool InRoomBounds(Vector3 position)
        {
            // The built room is 24 units centered at x/z 4012.
            return position.x >= RoomXZ - 1.5f &&
                   position.x <= RoomXZ + RoomSize + 1.5f &&
                   position.z >= RoomXZ - 1.5f &&
                   position.z <= RoomXZ + RoomSize + 1.5f &&
                   position.y >= RoomY - 2f && position.y <= RoomY + 12f;
        }

        /// <summary>After the game reloads the saved Grove scene, the player can
        /// be restored inside the built room. Rebuild its scene-local runtime
        /// parts when needed and resume using the remembered Grove spawn.</summary>
        private void ResumeInsideRoom()
        {
            if (inside || Player.PlayerChar == null) { return; }
            if (!InRoomBounds(Player.PlayerChar.transform.position)) { return; }

            if (room == null || room.Root == null)
            {
                BuildRoom();
            }
            if (room == null || room.Root == null)
            {
                PermanentStoragePlugin.Log.LogWarning(
                    "Player was inside the storage room but it could not be rebuilt; moving them to the village entrance.");
                // With no room to resume into, the player is moved out, to the entrance return
                // point or to the town spawn.
                Teleport(doorGo != null && HasEntrance ? entranceReturn : TownSpawn());
                return;
            }

            // The place the player stood before entering is not known after a reload, so the exit
            // is set to the entrance's return point.
            returnPosition = doorGo != null && HasEntrance ? entranceReturn : TownSpawn();
            inside = true;
            ApplyRoomAmbience();
            TeleportPlayerOnly(room.Spawn);
            KeepPetsOut();
            PermanentStoragePlugin.Log.LogWarning(
                "Player loaded inside the storage room; resuming inside it, exit returns to " +
                returnPosition + ".");
        }

        /// <summary>
        /// Moves each pet standing inside the room box to the waiting spot. A pet is left where it
        /// is when the waiting spot is itself inside the room.
        /// </summary>
        private void KeepPetsOut()
        {
            Player player = Player.PlayerChar;
            if (player == null) { return; }

            int count = player.GetPetCount();
            for (int i = 0; i < count; i++)
            {
                Character pet = player.GetPet(i);
                if (pet == null || pet.transform == null) { continue; }

                Vector3 position = pet.transform.position;
                if (!InRoomBounds(position)) { continue; }

                Vector3 waiting = PetWaitingSpot();
                if (!InRoomBounds(waiting))
                {
                    pet.SetPositionProper(waiting);
                    PermanentStoragePlugin.Log.LogInfo(
                        "Moved pet " + pet.CharacterName + " out of the storage room to " + waiting + ".");
                }
            }
        }

        /// <summary>
        /// Prefers the player's return point, then the entrance return point, skipping either if it
        /// lies in the room or is about zero, and otherwise uses the town spawn.
        /// </summary>
        private Vector3 PetWaitingSpot()
        {
            if (!InRoomBounds(returnPosition) && returnPosition.sqrMagnitude > 0.01f)
            {
                return returnPosition;
            }
            if (!InRoomBounds(entranceReturn) && entranceReturn.sqrMagnitude > 0.01f)
            {
                return entranceReturn;
            }
            return TownSpawn();
        }

        private static Vector3 TownSpawn()
        {
            Town town = SingletonBehaviour<Town>.InstanceExists() ? Town.Instance : null;
            if (town != null && town.possibleSpawnPoints != null && town.possibleSpawnPoints.Length > 0)
            {
                return town.possibleSpawnPoints[0].position;
            }

            return Player.PlayerChar != null ? Player.PlayerChar.transform.position : Vector3.zero;
        }

        // -------- room construction --------
        private void BuildRoom()
        {
            try
            {
                if (interactableLayer == 0)
                {
                    try { interactableLayer = FindInteractableLayer(); }
                    catch (Exception ex)
                    {
                        PermanentStoragePlugin.Log.LogWarning(
                            "Could not find an interaction layer; using Default. " + ex.Message);
                    }
                }

                Vector3 anchor = new Vector3(RoomXZ, RoomY, RoomXZ);
                EnsureRecords();
                PermanentStoragePlugin.Log.LogInfo(
                    "Building 3-cell dungeon room from existing Grove assets at " + anchor + ".");
                room = RoomBuilder.Build(anchor, interactableLayer, this);
                MigrateLegacyChests();
                SpawnPlacedChests();
                CreateKeeper();
                // NavMesh after every wall, chest and the keeper exist.
                try
                {
                    // A failed bake is only a warning; the room is kept without a baked NavMesh.
                    RoomBuilder.BakeNavMesh(room);
                }
                catch (Exception bakeEx)
                {
                    PermanentStoragePlugin.Log.LogWarning(
                        "Room NavMesh bake failed; using the room without a baked NavMesh. " + bakeEx.Message);
                }
                PermanentStoragePlugin.Log.LogInfo("Storage room ready. Spawn=" + room.Spawn + ".");
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogError("Could not build the test room: " + ex);
                if (room != null && room.Root != null) { UnityEngine.Object.Destroy(room.Root); }
                room = null;
            }
        }

        /// <summary>
        /// While placement or reposition is active, only a hint is shown. Otherwise, placing needs
        /// a Mimic body and fewer than MaxPlacedChests placed chests, and moving needs at least one
        /// placed chest. Both possible gives a two-choice prompt, one possible gives a yes/no
        /// prompt, and neither gives an info box.
        /// </summary>
        public void TalkToKeeper()
        {
            if (!inside || file == null) { return; }

            if (placingChest)
            {
                SetPlacementHint("Left-click to place or move the chest, or right-click/Esc to cancel.");
                return;
            }

            if (repositionMode)
            {
                SetPlacementHint("Reposition mode is active. Interact with a chest to move it, or press Esc to finish.");
                return;
            }

            bool hasOne = MimicChestItem.HasOne();
            int placedCount = PlacedChestCount();
            bool canPlace = hasOne && placedCount < MaxPlacedChests;
            bool canMove = placedCount > 0;
            string keeper = KeeperDisplayName().ToUpperInvariant();

            if (!canPlace && !canMove)
            {
                // The message depends on why placement failed: a full room gets the capacity
                // message, otherwise the player is asked to bring a Mimic body.
                string reason = placedCount >= MaxPlacedChests
                    ? "This room has no more space for chests."
                    : "Bring me the body of a Mimic. They sometimes leave one behind when they fall.\n\n" +
                      "I will turn it into a storage chest for this room, free of charge.";
                ShowInfo(keeper + "\n\n" + reason);
                return;
            }

            // Without the prompt UI, no choice can be offered, so nothing happens.
            if (!SingletonBehaviour<PromptUI>.InstanceExists()) { return; }

            if (canPlace && canMove)
            {
                SingletonBehaviour<PromptUI>.Instance.ShowPromptRaw(
                    keeper + "\n\nThat Mimic body will make a fine chest. " +
                    "Place a new one, or move a chest you already placed?\n\n" +
                    "It costs nothing; the body is the cost.",
                    delegate(bool place)
                    {
                        if (place) { BeginChestPlacement(); }
                        else { BeginChestReposition(); }
                    },
                    true, "Place chest", "Reposition");
            }
            else if (canPlace)
            {
                SingletonBehaviour<PromptUI>.Instance.ShowPromptRaw(
                    keeper + "\n\nThat Mimic body will make a fine chest. " +
                    "Place it wherever you like in this room.\n\n" +
                    "It costs nothing; the body is the cost.",
                    delegate(bool place)
                    {
                        if (place) { BeginChestPlacement(); }
                    },
                    true, "Place chest", "Not now");
            }
            else
            {
                string body = hasOne
                    ? "This room is full, but I can help you move a chest you already placed."
                    : "Bring me the body of a Mimic for a new chest, or I can help you move one you already placed.";
                SingletonBehaviour<PromptUI>.Instance.ShowPromptRaw(
                    keeper + "\n\n" + body,
                    delegate(bool move)
                    {
                        if (move) { BeginChestReposition(); }
                    },
                    true, "Reposition", "Not now");
            }
        }

        /// <summary>
        /// Starts a new placement at the player's position clamped into the allowed area. A local
        /// point (0.5, y, 30) becomes (1.6, 0.02, 22.4). placementValid stays false until the first
        /// UpdateChestPlacement recomputes it.
        /// </summary>
        public void BeginChestPlacement()
        {
            if (placingChest || !inside || room == null || room.Root == null) { return; }
            if (!MimicChestItem.HasOne())
            {
                ShowInfo("You need a Mimic body to place a chest.\n\nKill Mimics in dungeons for a chance to find one.");
                return;
            }
            if (PlacedChestCount() >= MaxPlacedChests)
            {
                ShowInfo("This room has no more space for chests.");
                return;
            }

            // Leaving reposition mode here keeps its separate input handling in
            // UpdateChestPlacement from running during a new placement.
            repositionMode = false;
            Player player = Player.PlayerChar;
            Vector3 playerWorld = player != null ? player.transform.position : room.Spawn;
            placementLocal = room.Root.transform.InverseTransformPoint(playerWorld);
            placementLocal.x = Mathf.Clamp(placementLocal.x, 1.6f, RoomSize - 1.6f);
            placementLocal.z = Mathf.Clamp(placementLocal.z, 2.6f, RoomSize - 1.6f);
            placementLocal.y = 0.02f;
            placementRotation = 0f;
            ChestRotationInput.EnsureRegistered();

            Vector3 previewWorld = room.Root.transform.TransformPoint(placementLocal);
            placementPreview = StorageChestFactory.CreatePlacementPreview(room.Root.transform, previewWorld, 0);
            // Records how far above the requested point the factory placed the preview, so later
            // moves keep that height.
            placementLift = placementPreview != null
                ? placementPreview.transform.position.y - previewWorld.y
                : 0f;
            placementValid = false;
            placingChest = true;
            SetPlacementHint("Left-click to place the chest. R rotates it 90 degrees (rebindable in FATE Rebind). Right-click or Esc cancels.");
            PermanentStoragePlugin.Log.LogInfo("Chest placement started at room-local " + placementLocal + ".");
        }

        /// <summary>
        /// Cancels an active new placement first, then waits for the player to interact with a
        /// chest, which calls TryBeginChestReposition.
        /// </summary>
        public void BeginChestReposition()
        {
            if (!inside || room == null || room.Root == null) { return; }

            if (placingChest) { CancelChestPlacement("Chest placement cancelled."); }
            if (PlacedChestCount() == 0)
            {
                ShowInfo("There are no placed chests to move.");
                return;
            }

            repositionMode = true;
            SetPlacementHint("Reposition mode: interact with a chest to pick it up. R rotates, Esc finishes.");
            PermanentStoragePlugin.Log.LogInfo("Chest reposition mode started.");
        }

        /// <summary>
        /// Only accepted in reposition mode with no placement running. The chest's transform and
        /// active state are saved for a cancel, and the chest is hidden. The move starts from its
        /// stored record position, and validity ignores the chest's own record so it does not
        /// collide with itself.
        /// </summary>
        public bool TryBeginChestReposition(StorageChest chest)
        {
            if (!repositionMode || placingChest || chest == null || chest.Record == null ||
                room == null || room.Root == null)
            {
                return false;
            }

            movingChest = chest;
            movingChestPosition = chest.transform.position;
            movingChestRotation = chest.transform.rotation;
            movingChestActive = chest.gameObject.activeSelf;
            chest.gameObject.SetActive(false);
            placementLocal = new Vector3(chest.Record.localX, chest.Record.localY, chest.Record.localZ);
            placementRotation = Mathf.Repeat(chest.Record.rotationY, 360f);
            ChestRotationInput.EnsureRegistered();

            Vector3 world = room.Root.transform.TransformPoint(placementLocal);
            placementPreview = StorageChestFactory.CreatePlacementPreview(room.Root.transform, world, 0);
            placementLift = placementPreview != null
                ? placementPreview.transform.position.y - world.y
                : 0f;
            if (placementPreview != null)
            {
                placementPreview.transform.rotation = room.Root.transform.rotation *
                    Quaternion.Euler(0f, placementRotation, 0f);
            }
            placementValid = IsPlacementValid(placementLocal, chest.Record);
            placingChest = true;
            SetPlacementHint("Move the chest with the mouse. Left-click to place it, R rotates, Esc cancels.");
            PermanentStoragePlugin.Log.LogInfo("Repositioning " + chest.Record.id + ".");
            return true;
        }

        /// <summary>
        /// Writes the new position and yaw into the record and moves the live chest to match, then
        /// saves. Reposition mode stays on so another chest can be picked.
        /// </summary>
        private void CommitChestReposition()
        {
            StorageChest chest = movingChest;
            if (chest == null || chest.Record == null || room == null || room.Root == null)
            {
                CancelChestPlacement("Chest move cancelled.");
                return;
            }

            StorageChestRecord record = chest.Record;
            record.localX = placementLocal.x;
            record.localY = placementLocal.y;
            record.localZ = placementLocal.z;
            record.rotationY = Mathf.Repeat(placementRotation, 360f);
            chest.transform.SetPositionAndRotation(
                room.Root.transform.TransformPoint(placementLocal),
                room.Root.transform.rotation * Quaternion.Euler(0f, placementRotation, 0f));
            // Cleared before EndChestPlacement, because EndChestPlacement restores any movingChest
            // to its saved transform and would undo the move.
            movingChest = null;
            chest.gameObject.SetActive(movingChestActive);
            SaveNow();
            EndChestPlacement();
            SetPlacementHint("Chest moved. Interact with another chest to move it, or press Esc to finish.");
            PermanentStoragePlugin.Log.LogInfo("Moved " + record.id + " to room-local " + placementLocal + ".");
        }

        /// <summary>
        /// Cancels a move in progress, which restores that chest, then leaves reposition mode.
        /// </summary>
        public void ExitChestRepositionMode()
        {
            if (movingChest != null) { CancelChestPlacement("Chest move cancelled."); }
            repositionMode = false;
            SetPlacementHint("Reposition mode finished.");
            PermanentStoragePlugin.Log.LogInfo("Chest reposition mode finished.");
        }

        /// <summary>
        /// Handles two states. While waiting in reposition mode it ends the mode if the player left
        /// the room, or on right click or Esc. While placing, it checks the cancel conditions,
        /// projects the mouse onto the floor plane, clamps the point, applies rotation, updates the
        /// preview and validity, and acts on clicks.
        /// </summary>
        private void UpdateChestPlacement()
        {
            if (repositionMode && !placingChest)
            {
                if (!inside || room == null || room.Root == null)
                {
                    repositionMode = false;
                    HideChestHintUI();
                }
                else if (!InputBlocker.Blocked &&
                         (GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape)))
                {
                    ExitChestRepositionMode();
                }
                return;
            }

            if (!placingChest) { return; }
            if (!inside || room == null || room.Root == null || Player.PlayerChar == null)
            {
                CancelChestPlacement("Chest placement cancelled.");
                return;
            }
            // A new chest needs a Mimic body in every frame of placement; moving an existing chest
            // does not.
            if (movingChest == null && !MimicChestItem.HasOne())
            {
                CancelChestPlacement("You no longer have a Mimic body, so placement was cancelled.");
                return;
            }

            // Keep clicks on the pause UI from becoming room taps.
            if (InputBlocker.Blocked)
            {
                return;
            }

            Camera camera = Camera.main;
            if (camera == null) { return; }

            Vector3 mouse = GetMousePosition();
            Ray ray = camera.ScreenPointToRay(mouse);
            // Horizontal world plane at the room root's height. Without a floor hit, the previous
            // placement point is kept.
            Plane floor = new Plane(Vector3.up, new Vector3(0f, room.Root.transform.position.y, 0f));
            float hitDistance;
            if (floor.Raycast(ray, out hitDistance))
            {
                Vector3 world = ray.GetPoint(hitDistance);
                Vector3 local = room.Root.transform.InverseTransformPoint(world);
                local.x = Mathf.Clamp(local.x, 1.6f, RoomSize - 1.6f);
                local.z = Mathf.Clamp(local.z, 2.6f, RoomSize - 1.6f);
                local.y = 0.02f;
                placementLocal = local;
            }

            if (ChestRotationInput.WasPressedThisFrame())
            {
                // Steps in 90 degree turns and wraps, so 270 becomes 0.
                placementRotation = Mathf.Repeat(placementRotation + 90f, 360f);
                SetPlacementHint("Chest rotated. Left-click to place it, or press R again for the next 90 degrees.");
            }

            placementValid = IsPlacementValid(
                placementLocal,
                movingChest != null ? movingChest.Record : null);
            if (placementPreview != null)
            {
                Vector3 world = room.Root.transform.TransformPoint(placementLocal);
                world.y += placementLift;
                placementPreview.transform.position = world;
                placementPreview.transform.rotation = room.Root.transform.rotation *
                    Quaternion.Euler(0f, placementRotation, 0f);
                StorageChestFactory.SetPreviewValid(placementPreview, placementValid);
            }

            // A click on an invalid spot only shows a hint; placement continues.
            if (GetMouseButtonDown(0))
            {
                if (placementValid)
                {
                    if (movingChest != null) { CommitChestReposition(); }
                    else { PlaceChestNow(); }
                }
                else
                {
                    SetPlacementHint("Too close to the Keeper or another chest. Move the preview and click again.");
                }
            }
            // After a successful left click placingChest is already false, so CancelChestPlacement
            // returns at once and does not overwrite the success message.
            if (GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
            {
                CancelChestPlacement(movingChest != null ? "Chest move cancelled." : "Chest placement cancelled.");
            }
        }

        /// <summary>
        /// Applies the same edge limits as the clamps, keeps 2.4 units on x and z from the keeper,
        /// and keeps 2 units from every other placed chest. A candidate at (6.5, 6) beside a chest
        /// at (5, 5) has a squared distance of 3.25, below 4, so it is invalid.
        /// </summary>
        private bool IsPlacementValid(Vector3 local, StorageChestRecord ignore = null)
        {
            if (local.x < 1.6f || local.z < 2.6f || local.x > RoomSize - 1.6f || local.z > RoomSize - 1.6f)
            {
                return false;
            }

            if (keeper != null)
            {
                Vector3 keeperLocal = room.Root.transform.InverseTransformPoint(keeper.transform.position);
                float xz = (local.x - keeperLocal.x) * (local.x - keeperLocal.x) +
                           (local.z - keeperLocal.z) * (local.z - keeperLocal.z);
                if (xz < 2.4f * 2.4f) { return false; }
            }

            if (file != null && file.chests != null)
            {
                foreach (StorageChestRecord record in file.chests)
                {
                    if (record == null || !record.placed || record == ignore) { continue; }
                    float dx = local.x - record.localX;
                    float dz = local.z - record.localZ;
                    if (dx * dx + dz * dz < 2f * 2f) { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Yaw from a point toward the room centre (12, 0, 12), with 0 along +z because Atan2 takes
        /// x first. A point at the centre itself returns 180.
        /// </summary>
        private static float LegacyCenterFacingYaw(Vector3 local)
        {
            Vector3 center = new Vector3(RoomSize * 0.5f, 0f, RoomSize * 0.5f);
            Vector3 direction = center - local;
            if (direction.sqrMagnitude < 0.01f) { return 180f; }
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Steps run in order: add the record, spawn the chest, save, then consume the Mimic body.
        /// Each failure undoes the earlier steps, and the body is consumed only after the chest
        /// exists and is saved, so a failed build or save never uses it.
        /// </summary>
        private void PlaceChestNow()
        {
            if (!placingChest || file == null || room == null) { return; }

            StorageChestRecord record = new StorageChestRecord
            {
                id = NextChestId(file.chests),
                unlocked = true,
                unlockMethod = "mimic-placed",
                placed = true,
                localX = placementLocal.x,
                localY = placementLocal.y,
                localZ = placementLocal.z,
                rotationY = Mathf.Repeat(placementRotation, 360f)
            };

            file.chests.Add(record);
            if (!SpawnChest(record))
            {
                file.chests.Remove(record);
                CancelChestPlacement("The chest could not be built. Your Mimic body was not used.");
                SaveNow();
                return;
            }

            if (!SaveNow())
            {
                RemoveSpawnedChest(record);
                file.chests.Remove(record);
                CancelChestPlacement("The chest could not be saved. Your Mimic body was not used.");
                return;
            }

            // If consuming fails after the save, the chest is removed and the file is saved again
            // without it.
            if (!MimicChestItem.ConsumeOne())
            {
                RemoveSpawnedChest(record);
                file.chests.Remove(record);
                SaveNow();
                CancelChestPlacement("The Mimic body could not be consumed; no chest was placed.");
                return;
            }

            WallStyleMenu.RegisterChestName(record);
            EndChestPlacement();
            SetPlacementHint("Chest placed. Bring another Mimic body for more storage.");
            PermanentStoragePlugin.Log.LogInfo("Placed " + record.id + " at room-local " + placementLocal + " using one Mimic body.");
        }

        /// <summary>
        /// Destroys the first live chest bound to this record; Unity removes the object at the end
        /// of the frame.
        /// </summary>
        private void RemoveSpawnedChest(StorageChestRecord record)
        {
            if (room == null || room.Root == null || record == null) { return; }
            StorageChest[] chests = room.Root.GetComponentsInChildren<StorageChest>(true);
            for (int i = 0; i < chests.Length; ++i)
            {
                if (chests[i] != null && chests[i].Record == record)
                {
                    UnityEngine.Object.Destroy(chests[i].gameObject);
                    return;
                }
            }
        }

        /// <summary>
        /// This is also the cancel path. A chest still in movingChest is returned to its saved
        /// transform and active state, which is why CommitChestReposition clears movingChest before
        /// calling this.
        /// </summary>
        private void EndChestPlacement()
        {
            placingChest = false;
            if (placementPreview != null)
            {
                UnityEngine.Object.Destroy(placementPreview);
                placementPreview = null;
            }
            if (movingChest != null)
            {
                movingChest.transform.SetPositionAndRotation(movingChestPosition, movingChestRotation);
                movingChest.gameObject.SetActive(movingChestActive);
                movingChest = null;
            }
        }

        /// <summary>
        /// Does nothing when no placement is running, so callers may call it whenever they need to.
        /// </summary>
        private void CancelChestPlacement(string message)
        {
            if (!placingChest) { return; }
            EndChestPlacement();
            SetPlacementHint(message);
            PermanentStoragePlugin.Log.LogInfo(message);
        }

        /// <summary>
        /// Stores the message for 4 seconds and also passes it to the Mimic item's message display.
        /// </summary>
        private void SetPlacementHint(string message)
        {
            placementHint = message;
            placementHintUntil = Time.time + 4f;
            MimicChestItem.ShowPlacementMessage(message);
        }

        private void UpdateChestHintUI()
        {
            if (!inside)
            {
                HideChestHintUI();
                return;
            }

            string hint;
            if (placingChest)
            {
                hint = placementValid
                    ? ((movingChest != null ? "Left Click Move Here" : "Left Click Place") + "   R Rotate   Right Click / Esc Cancel")
                    : "Move to a clear spot   R Rotate   Right Click / Esc Cancel";
            }
            else if (!string.IsNullOrEmpty(placementHint) && Time.time <= placementHintUntil)
            {
                hint = placementHint;
            }
            else if (repositionMode)
            {
                hint = "Reposition mode   Interact with a chest to move it   Esc Finish";
            }
            else
            {
                HideChestHintUI();
                return;
            }
            SetChestHintUI(hint);
        }

        private void SetChestHintUI(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                HideChestHintUI();
                return;
            }

            if (gameHintText == null && Time.unscaledTime >= nextGameHintLookup)
            {
                nextGameHintLookup = Time.unscaledTime + 2f;
                try
                {
                    if (SingletonBehaviour<InputHintUI>.InstanceExists())
                    {
                        FieldInfo field = typeof(InputHintUI).GetField(
                            "inputHintText",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        gameHintText = field != null
                            ? field.GetValue(SingletonBehaviour<InputHintUI>.Instance) as TMPro.TMP_Text
                            : null;
                    }
                }
                catch (Exception)
                {
                    gameHintText = null;
                }
            }

            if (gameHintText != null)
            {
                gameHintText.text = text;
                gameHintTextValue = text;
            }
        }

        /// <summary>
        /// Clears the game's hint text only if it still shows the text set here, so hints the game
        /// set later are left alone.
        /// </summary>
        private void HideChestHintUI()
        {
            if (gameHintText != null && !string.IsNullOrEmpty(gameHintTextValue) &&
                gameHintText.text == gameHintTextValue)
            {
                gameHintText.text = string.Empty;
            }
            gameHintTextValue = null;
        }

        // Use the active New Input System mouse whenever present.
        private static Vector3 GetMousePosition()
        {
            // Reads the mouse through reflection, so there is no compile-time reference to the
            // input package. Falls back to the legacy Input, and finally to the screen centre if
            // both throw.
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object mouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                PropertyInfo positionProperty = mouse != null ? mouse.GetType().GetProperty("position") : null;
                object position = positionProperty != null ? positionProperty.GetValue(mouse) : null;
                if (position != null)
                {
                    float x = (float)position.GetType().GetProperty("x").GetValue(position);
                    float y = (float)position.GetType().GetProperty("y").GetValue(position);
                    return new Vector3(x, y, 0f);
                }
            }
            catch { }

            try { return Input.mousePosition; } catch { }
            return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>
        /// Button 0 maps to leftButton, 1 to rightButton and anything else to middleButton. When a
        /// new input system mouse exists, its wasPressedThisFrame is the only answer and the legacy
        /// Input is not checked.
        /// </summary>
        private static bool GetMouseButtonDown(int button)
        {
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object mouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                if (mouse != null)
                {
                    string name = button == 1 ? "rightButton" : (button == 0 ? "leftButton" : "middleButton");
                    PropertyInfo buttonProperty = mouse.GetType().GetProperty(name);
                    object controlValue = buttonProperty != null ? buttonProperty.GetValue(mouse) : null;
                    PropertyInfo edgeProperty = controlValue != null ? controlValue.GetType().GetProperty("wasPressedThisFrame") : null;
                    return edgeProperty != null && (bool)edgeProperty.GetValue(controlValue);
                }
            }
            catch { }

            try { return Input.GetMouseButtonDown(button); }
            catch { return false; }
        }

        /// <summary>
        /// Tries the assembly-qualified name first, then searches every loaded assembly. Assemblies
        /// that throw during lookup are skipped.
        /// </summary>
        private static Type FindInputType(string fullName, string assemblyName)
        {
            Type found = Type.GetType(fullName + ", " + assemblyName);
            if (found != null) { return found; }
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try { found = assemblies[i].GetType(fullName, false); }
                catch { found = null; }
                if (found != null) { return found; }
            }
            return null;
        }

        /// <summary>
        /// Uses the game's teleport. TeleportPlayerOnly uses SetPositionProper instead; both also
        /// force the transform position and reset rotation to identity.
        /// </summary>
        private void Teleport(Vector3 position)
        {
            Player player = Player.PlayerChar;
            if (player == null) { return; }

            player.TeleportToPosition(position);
            // The game's teleport can finish a frame later; also move the
            // transform directly in this frame.
            Transform playerTransform = player.transform;
            if (playerTransform != null)
            {
                playerTransform.position = position;
                playerTransform.rotation = Quaternion.identity;
            }
        }

        private void TeleportPlayerOnly(Vector3 position)
        {
            Player player = Player.PlayerChar;
            if (player == null) { return; }

            player.SetPositionProper(position);
            Transform playerTransform = player.transform;
            if (playerTransform != null)
            {
                playerTransform.position = position;
                playerTransform.rotation = Quaternion.identity;
            }
        }

        private void Transition(Action mid)
        {
            if (SingletonBehaviour<SystemOverlay>.InstanceExists())
            {
                SingletonBehaviour<SystemOverlay>.Instance.FadeToBlack(new Action(delegate
                {
                    mid();
                    SingletonBehaviour<SystemOverlay>.Instance.FadeToClear(null, false, 0.25f);
                }), 0.25f);
            }
            else
            {
                mid();
            }
        }

        /// <summary>
        /// Switches the music and sets the on-screen location text to the room's name.
        /// </summary>
        private void ApplyRoomAmbience()
        {
            if (SingletonBehaviour<AudioManager>.InstanceExists())
            {
                SingletonBehaviour<AudioManager>.Instance.PlayMusic((AudioData.AudioClipName)195, true);
            }

            if (SingletonBehaviour<PlayerUI>.InstanceExists())
            {
                SimpleSingletonBehaviour<PlayerUI>.Instance.SetLocationText("Permanent Storage Room", null);
            }
        }

        /// <summary>
        /// Puts back the town's name, or a fixed Grove name when no town exists.
        /// </summary>
        private void RestoreTownAmbience()
        {
            if (SingletonBehaviour<AudioManager>.InstanceExists())
            {
                SingletonBehaviour<AudioManager>.Instance.PlayMusic((AudioData.AudioClipName)195, true);
            }

            if (SingletonBehaviour<PlayerUI>.InstanceExists())
            {
                string townName = SingletonBehaviour<Town>.InstanceExists()
                    ? Town.Instance.TownName
                    : "The Town of Grove";
                SimpleSingletonBehaviour<PlayerUI>.Instance.SetLocationText(townName, null);
            }
        }

        // -------- chest unlock / storage --------
        public void ShowUnlockPrompt(StorageChest chest)
        {
            if (chest == null || chest.Record == null || chest.Record.unlocked) { return; }
            if (!SingletonBehaviour<PromptUI>.InstanceExists()) { return; }

            int goldCost = PermanentStoragePlugin.GoldUnlockCost.Value;
            if (goldCost < 0) { goldCost = 0; }

            SingletonBehaviour<PromptUI>.Instance.ShowPromptRaw(
                "STORAGE CHEST - LOCKED\n\n" +
                "Yes: use 1 Mimic Chest to unlock this position.\n" +
                "No: purchase it for " + goldCost.ToString("N0") + " gold instead.",
                delegate(bool useMimic)
                {
                    if (useMimic)
                    {
                        if (!MimicChestItem.HasOne())
                        {
                            ShowInfo("You do not have a Mimic Chest.\n\nKill Mimics in dungeons for a chance to find one, or pay gold instead.");
                            return;
                        }
                        if (MimicChestItem.ConsumeOne())
                        {
                            UnlockChest(chest, "mimic");
                        }
                        else
                        {
                            ShowInfo("The Mimic Chest could not be consumed.");
                        }
                    }
                    else
                    {
                        PromptForGold(chest, goldCost);
                    }
                },
                true, "Yes", "No");
        }

        /// <summary>
        /// Checks that the player can afford the cost before removing gold. goldCost arrives from
        /// ShowUnlockPrompt already clamped to 0 or more, so the uint cast keeps its value.
        /// </summary>
        private void PromptForGold(StorageChest chest, int goldCost)
        {
            SingletonBehaviour<PromptUI>.Instance.ShowPromptRaw(
                "Purchase this storage position for " + goldCost.ToString("N0") + " gold?\n\nYes purchases it. No cancels.",
                delegate(bool buy)
                {
                    if (!buy) { return; }
                    if (!SingletonBehaviour<PlayerStatus>.InstanceExists() ||
                        !SingletonBehaviour<PlayerStatus>.Instance.CanAfford(goldCost))
                    {
                        ShowInfo("You do not have enough gold.");
                        return;
                    }
                    SingletonBehaviour<PlayerStatus>.Instance.RemoveGold((uint)goldCost);
                    UnlockChest(chest, "gold");
                },
                true, "Yes", "No");
        }

        /// <summary>
        /// Shows an info box with a single OK button and no callback; nothing is shown without the
        /// prompt UI.
        /// </summary>
        private void ShowInfo(string body)
        {
            if (SingletonBehaviour<PromptUI>.InstanceExists())
            {
                SingletonBehaviour<PromptUI>.Instance.ShowPromptRaw(body, null, false, "OK", null);
            }
        }

        /// <summary>
        /// Returns early for a chest that is already unlocked, so a second confirmation cannot
        /// unlock it twice. It saves at once after marking the record.
        /// </summary>
        private void UnlockChest(StorageChest chest, string method)
        {
            if (chest == null || chest.Record == null || chest.Record.unlocked) { return; }

            chest.Record.unlocked = true;
            chest.Record.unlockMethod = method;
            chest.RefreshVisual();
            SaveNow();
            if (SingletonBehaviour<AudioManager>.InstanceExists())
            {
                SingletonBehaviour<AudioManager>.Instance.PlayAudioClip(AudioData.AudioClipName.Sfx_LandscapeChange, true);
            }
            PermanentStoragePlugin.Log.LogInfo("Unlocked " + chest.Record.id + " using " + method + ".");
        }

        /// <summary>
        /// Refuses when another chest is open or the room has no proxy stash; otherwise the opening
        /// runs as a coroutine because the proxy may need frames to initialize.
        /// </summary>
        public void OpenStorage(StorageChest chest)
        {
            if (chest == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Storage chest open was requested with no chest reference.");
                return;
            }
            if (openChest != null)
            {
                PermanentStoragePlugin.Log.LogWarning("Ignoring storage chest open while " + openChest.Record.id + " is already open.");
                return;
            }
            if (room == null || room.Proxy == null)
            {
                PermanentStoragePlugin.Log.LogError("Storage chest " + chest.Record.id + " has no room stash proxy.");
                return;
            }

            PermanentStoragePlugin.Log.LogInfo("Opening storage chest " + chest.Record.id + ".");
            StartCoroutine(OpenStorageRoutine(chest));
        }

        /// <summary>
        /// Activates the shared proxy, waits up to 120 frames for its item list, empties it, and
        /// loads this chest's items. It then hides other stashes, opens the stock UI, and
        /// subscribes to stash events so every change is saved to this chest's record.
        /// </summary>
        private IEnumerator OpenStorageRoutine(StorageChest chest)
        {
            Stash proxy = room.Proxy;
            proxy.gameObject.SetActive(true);

            // The proxy's items list stays null until the stash has finished
            // initializing; wait for it before touching its contents.
            for (int attempt = 0; attempt < 120 && proxy.GetItems() == null; ++attempt)
            {
                yield return null;
            }

            if (proxy.GetItems() == null)
            {
                proxy.gameObject.SetActive(false);
                PermanentStoragePlugin.Log.LogWarning("The storage proxy did not initialize; the chest could not open.");
                yield break;
            }

            ClearProxy(proxy);
            overflow.Clear();
            SeedProxy(proxy, chest.Record);
            HideOtherStashes(proxy);
            // Set before the UI opens, so the first stash event already snapshots into this
            // chest's record.
            openChest = chest;

            proxy.Interact(null);

            if (SingletonBehaviour<PlayerUI>.InstanceExists())
            {
                PlayerUI ui = SimpleSingletonBehaviour<PlayerUI>.Instance;
                // The closed-tabs callback triggers OnStorageClosed, which detaches every handler
                // added here.
                ui.onClosedTabs = (Action)Delegate.Combine(ui.onClosedTabs, new Action(OnStorageClosed));
                InventoryUI inventory = ui.InventoryUI;
                if (inventory != null)
                {
                    inventory.onAddItemToStash += new Action<Item, int>(OnStashChanged);
                    inventory.onItemMovedInStash += new Action<Item, int>(OnStashMoved);
                    inventory.onRemoveItemFromStash += new Action<Item>(OnStashRemovedFromProxy);
                }
            }

            PermanentStoragePlugin.Log.LogInfo(
                "Storage chest " + chest.Record.id + " opened in the stock inventory UI with " +
                proxy.GetItems().Count + " item(s).");
        }

        // Use the game's supported removal path so both its item cell and UI slot
        // are actually released.
        private void ClearProxy(Stash proxy)
        {
            List<Item> current = proxy.GetItems();
            if (current == null) { return; }

            Item[] copy = current.ToArray();
            for (int i = 0; i < copy.Length; ++i)
            {
                proxy.OnItemMovedFromStash(copy[i]);
            }
        }

        /// <summary>
        /// Matches each saved entry to an item definition by display name. Entries with no match,
        /// or that do not fit, go to overflow rather than being dropped. Saved slot indexes at or
        /// above the inventory slot count map to proxy slots, so AMOUNT_OF_INVENTORY_SLOTS + 2
        /// becomes proxy slot 2; lower indexes become -1, leaving the slot to the stash.
        /// </summary>
        private void SeedProxy(Stash proxy, StorageChestRecord record)
        {
            if (record == null || record.items == null) { return; }
            ItemSaveData[] saved = record.items.ToArray();
            for (int index = 0; index < saved.Length; ++index)
            {
                ItemSaveData entry = saved[index];
                if (entry == null) { continue; }

                ItemData data = SingletonBehaviour<FateDB>.Instance.AllItems.Find(delegate(ItemData value)
                {
                    return value != null && value.displayName == entry.baseName;
                });
                if (data == null)
                {
                    PermanentStoragePlugin.Log.LogWarning("Stored item definition missing: " + entry.baseName + "; keeping it in the save.");
                    overflow.Add(entry);
                    continue;
                }

                Item item = new Item(data);
                item.ApplyInstance(entry);
                int proxySlot = entry.slotIndex >= Item.AMOUNT_OF_INVENTORY_SLOTS ?
                                entry.slotIndex - Item.AMOUNT_OF_INVENTORY_SLOTS : -1;
                int actualSlot = 0;
                if (proxy.CanFitItem(item, ref actualSlot, proxySlot, true))
                {
                    proxy.OnItemMovedToStash(item, proxySlot);
                }
                else
                {
                    overflow.Add(entry);
                }
            }
        }

        /// <summary>
        /// Every add and every move in the stash rewrites the chest record and the file at once.
        /// </summary>
        private void OnStashChanged(Item item, int slot)
        {
            SnapshotOpenChest();
            SaveNow();
        }

        private void OnStashMoved(Item item, int slot)
        {
            SnapshotOpenChest();
            SaveNow();
        }

        /// <summary>
        /// The removal is forwarded to the proxy before the snapshot, so the taken item is not
        /// written back into the record.
        /// </summary>
        private void OnStashRemovedFromProxy(Item item)
        {
            if (room != null && room.Proxy != null)
            {
                room.Proxy.OnItemMovedFromStash(item);
            }
            SnapshotOpenChest();
            SaveNow();
        }

        /// <summary>
        /// Handlers are detached first so that no stash event during cleanup snapshots again. The
        /// contents are then saved, and openChest is cleared only after the proxy is turned off.
        /// </summary>
        private void OnStorageClosed()
        {
            string id = openChest != null && openChest.Record != null ? openChest.Record.id : "unknown";
            DetachStorageEvents();
            SnapshotOpenChest();
            SaveNow();
            ShowHiddenStashes();
            if (room != null && room.Proxy != null) { room.Proxy.gameObject.SetActive(false); }
            openChest = null;
            PermanentStoragePlugin.Log.LogInfo("Storage chest " + id + " closed and saved.");
        }

        /// <summary>
        /// Removing a delegate built from the same method and target detaches it; if it was never
        /// attached, nothing changes, so this can run on every cleanup.
        /// </summary>
        private void DetachStorageEvents()
        {
            if (SingletonBehaviour<PlayerUI>.InstanceExists())
            {
                SimpleSingletonBehaviour<PlayerUI>.Instance.onClosedTabs -= new Action(OnStorageClosed);
                InventoryUI inventory = SimpleSingletonBehaviour<PlayerUI>.Instance.InventoryUI;
                if (inventory != null)
                {
                    inventory.onAddItemToStash -= new Action<Item, int>(OnStashChanged);
                    inventory.onItemMovedInStash -= new Action<Item, int>(OnStashMoved);
                    inventory.onRemoveItemFromStash -= new Action<Item>(OnStashRemovedFromProxy);
                }
            }
        }

        /// <summary>
        /// Replaces the record's items with a fresh list of the proxy's current items plus
        /// overflow. It does nothing unless a chest is open and the proxy's list exists.
        /// </summary>
        private void SnapshotOpenChest()
        {
            if (openChest == null || openChest.Record == null || room == null || room.Proxy == null) { return; }
            List<Item> current = room.Proxy.GetItems();
            if (current == null) { return; }

            List<ItemSaveData> saved = new List<ItemSaveData>();
            foreach (Item item in current)
            {
                if (item == null) { continue; }
                ItemSaveData data = new ItemSaveData();
                item.FillInstance(data);
                saved.Add(data);
            }
            saved.AddRange(overflow);
            openChest.Record.items = saved;
        }

        /// <summary>
        /// Searches inactive stashes too but hides only active ones, so restoring does not switch
        /// on stashes that were already off.
        /// </summary>
        private void HideOtherStashes(Stash proxy)
        {
            hiddenStashes.Clear();
            Stash[] stashes = UnityEngine.Object.FindObjectsOfType<Stash>(true);
            for (int i = 0; i < stashes.Length; i++)
            {
                Stash stash = stashes[i];
                if (stash == null || stash == proxy) { continue; }
                if (stash.gameObject.activeSelf)
                {
                    hiddenStashes.Add(stash.gameObject);
                    stash.gameObject.SetActive(false);
                }
            }
        }

        private void ShowHiddenStashes()
        {
            foreach (GameObject stash in hiddenStashes)
            {
                if (stash != null) { stash.SetActive(true); }
            }
            hiddenStashes.Clear();
        }

        /// <summary>
        /// Registered with the game's pre-save hook, so a game save also writes the storage file,
        /// including an open chest's live contents.
        /// </summary>
        private void OnPreSave(FateSaveData saveData)
        {
            SnapshotOpenChest();
            SaveNow();
        }

        /// <summary>
        /// Returns false with no loaded file or when the write fails; PlaceChestNow uses the result
        /// to roll back a new chest.
        /// </summary>
        private bool SaveNow()
        {
            return file != null && StoragePersistence.Save(file);
        }

        /// <summary>
        /// Tears down in order. Placement and hint UI end, the stash handlers are detached, an open
        /// chest is snapshotted before openChest is cleared, hidden stashes come back, the room and
        /// door are destroyed, and the file is saved and released before the pre-save hook is
        /// removed.
        /// </summary>
        private void CleanupRoom()
        {
            EndChestPlacement();
            repositionMode = false;
            HideChestHintUI();
            keeper = null;
            DetachStorageEvents();
            SnapshotOpenChest();
            openChest = null;
            ShowHiddenStashes();

            if (room != null && room.Root != null)
            {
                UnityEngine.Object.Destroy(room.Root);
            }
            room = null;

            if (doorGo != null)
            {
                UnityEngine.Object.Destroy(doorGo);
                doorGo = null;
            }

            inside = false;
            if (file != null)
            {
                SaveNow();
                file = null;
            }
            if (preSaveHooked)
            {
                SaveData.RemovePreSaveMainThreadTask(OnPreSave);
                preSaveHooked = false;
            }
        }
    }
}
