/*
 * Runs the whole storage room as one long-lived component. It places an entrance object in each
 * supported trading town, builds a room far off the playable map, and teleports the player in and
 * out. Inside the room it handles the keeper dialogue, freeform chest placement and moving, and
 * opening a saved chest through a single stash proxy in the stock inventory UI. Scene loads start
 * a setup coroutine, and a generation counter cancels stale ones. Chest records live in one file
 * per save slot; they are loaded lazily by EnsureRecords and written after each change, before
 * game saves and on cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Cleverous.VaultInventory;
using TMPro;
using Tableflip;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GarreRel.FatePermanentStorage
{
    /// <summary>
    /// Only one instance is expected: Awake overwrites Instance, and other code reaches the manager
    /// through Instance or PermanentStoragePlugin.Manager.
    /// </summary>
    public sealed class StorageRoomManager : MonoBehaviour
    {
        public const int LegacyChestCount = 11;
        private const int ChestCells = 7;
        /// <summary>
        /// Caps the number of placed chests in one room, and SetChestMenuName also uses it as the
        /// maximum length of a custom chest name.
        /// </summary>
        private const int MaxPlacedChests = 24;
        /// <summary>
        /// Edge length of the square room in room-local units; chest coordinates and the
        /// centre-facing legacy yaw are measured against it, so the room centre is (12, 12).
        /// </summary>
        public const float RoomSize = 24f;
        private const float RoomY = 300f;
        /// <summary>
        /// The room is built at world (4000, 300, 4000). InRoomBounds hard-codes a box around this
        /// origin with a 1.5 unit margin, so changing RoomXZ, RoomY or RoomSize means changing that
        /// box too.
        /// </summary>
        private const float RoomXZ = 4000f;
        private static readonly Vector3 GroveEntranceSpot = new Vector3(395.6f, 0f, 279.8f);

        // Storage towns: the Grove plus the other trading towns.
        private static readonly RealmData.RealmId[] SupportedRealms = new RealmData.RealmId[]
        {
            RealmData.RealmId.RealmOfGood,
            RealmData.RealmId.DruantiaProvincial,
            RealmData.RealmId.TyphonMidhaul,
            RealmData.RealmId.Ekbatan,
            RealmData.RealmId.Prometheus
        };

        public static StorageRoomManager Instance { get; private set; }

        /// <summary>
        /// Chest records for the current save slot; null until EnsureRecords loads it, and set back
        /// to null by CleanupRoom after a final save.
        /// </summary>
        private StorageRoomFile file;
        private BuiltRoom room;
        private GameObject doorGo;
        /// <summary>
        /// Chest whose contents are currently loaded into the room's stash proxy; non-null blocks a
        /// second open, and SnapshotOpenChest writes the proxy back into this chest's record.
        /// </summary>
        private StorageChest openChest;
        /// <summary>
        /// Where the next exit sends the player. EnterRoom sets it to the player's town position or
        /// to an explicit spot, and ResumeInsideRoom sets it to the entrance return spot.
        /// </summary>
        private Vector3 returnPosition;
        /// <summary>
        /// Fixed exit spot computed beside the entrance when the door is placed; used as a fallback
        /// whenever returnPosition is missing or lies inside the room.
        /// </summary>
        private Vector3 entranceReturn;
        private RealmData.RealmId townRealm = RealmData.RealmId.Invalid;
        private Vector3 dockSpot;
        private bool inside;
        /// <summary>
        /// True only while a teleport into or out of the room is running; EnterRoom, ExitRoom and
        /// the per-tick resume check refuse to start another one meanwhile.
        /// </summary>
        private bool transitioning;
        /// <summary>
        /// Each setup coroutine captures the value it was started with and stops as soon as this
        /// counter has moved on, so only the newest scene's setup finishes.
        /// </summary>
        private int setupGeneration;
        /// <summary>
        /// Tracks whether OnPreSave is registered with the game's pre-save hook, so it is added
        /// once and removed exactly once.
        /// </summary>
        private bool preSaveHooked;
        /// <summary>
        /// Zero doubles as "not looked up yet": several callers search again while it is 0, so a
        /// town whose real interaction layer is Default is searched each time.
        /// </summary>
        private int interactableLayer;
        /// <summary>
        /// Stashes deactivated while a storage chest is open; ShowHiddenStashes re-enables exactly
        /// these and empties the list.
        /// </summary>
        private readonly List<GameObject> hiddenStashes = new List<GameObject>();
        /// <summary>
        /// Saved items that could not be put into the proxy when a chest opened, either because
        /// their definition was not found or because they did not fit; SnapshotOpenChest appends
        /// them back to the record.
        /// </summary>
        private readonly List<ItemSaveData> overflow = new List<ItemSaveData>();

        public bool HasEntrance { get { return doorGo != null; } }
        public bool HasRoom { get { return room != null; } }
        public bool IsInsideRoom { get { return inside; } }
        public bool IsRepositionMode { get { return repositionMode; } }
        public bool IsMovingChest { get { return movingChest != null; } }

        /// Where exiting the room returns the player (last placement). Zero vector if none this session.
        public Vector3 EntranceReturnPosition { get { return entranceReturn; } }

        /// Live player position for the gate display (zero when no player is loaded).
        public Vector3 PlayerPosition
        {
            // Reads the live player position each call rather than caching it, so the value
            // follows the player during teleports.
            get { return Player.PlayerChar != null ? Player.PlayerChar.transform.position : Vector3.zero; }
        }

        public Vector3 EntrancePosition { get { return doorGo != null ? doorGo.transform.position : Vector3.zero; } }
        public Vector3 DockPosition { get { return dockSpot; } }
        public string EntranceHouseName { get { return houseName; } }
        private string houseName = "none";

        /// Diagnostic: entrance object and its world position, for the Location log.
        public string EntranceText
        {
            get { return doorGo != null ? doorGo.name + " @ " + doorGo.transform.position.ToString() : "none"; }
        }

        private static bool IsSupportedRealm(RealmData.RealmId realm)
        {
            // Linear lookup over the five supported realms; Invalid and any other realm give
            // false.
            return Array.IndexOf(SupportedRealms, realm) >= 0;
        }

        /// <summary>
        /// Picks the realm that decides whether a town gets an entrance and which config entries
        /// apply. A supported Town.RealmId wins; otherwise the scene name maps to a realm;
        /// otherwise the unsupported Town realm is still returned so callers can log it, and
        /// Invalid only when no town exists.
        /// </summary>
        private static RealmData.RealmId ResolveTownRealm()
        {
            if (Town.InstanceExists())
            {
                RealmData.RealmId r = Town.Instance.RealmId;
                if (IsSupportedRealm(r)) return r;
            }
            // Fallbacks for moments when Town.Instance lags the scene (e.g. save load).
            string s = SceneManager.GetActiveScene().name;
            switch (s)
            {
                case "Town_Grove": return RealmData.RealmId.RealmOfGood;
                case "Town_Druantia": return RealmData.RealmId.DruantiaProvincial;
                case "Town_Typhon": return RealmData.RealmId.TyphonMidhaul;
                case "Town_Ekbatan": return RealmData.RealmId.Ekbatan;
                case "Town_Prometheus": return RealmData.RealmId.Prometheus;
            }
            if (Town.InstanceExists())
                return Town.Instance.RealmId;
            return RealmData.RealmId.Invalid;
        }

        /// Preferred entrance spots measured on the actual ground in each town. Used when
        /// no manual position is configured for the realm.
        private static bool TryBakedSpot(RealmData.RealmId realm, out float x, out float z)
        {
            // Realms missing here, including RealmOfGood which has its own GroveEntranceSpot,
            // return false and keep the automatic dock or house placement.
            switch (realm)
            {
                case RealmData.RealmId.DruantiaProvincial: x = 4.6f; z = -2.3f; return true;
                case RealmData.RealmId.TyphonMidhaul: x = 29.3f; z = -2.3f; return true;
                case RealmData.RealmId.Ekbatan: x = -12.3f; z = -24f; return true;
                default: x = 0f; z = 0f; return false;
            }
        }

        /// X/Z-only ManualPosition: drop onto the NavMesh nearest the horizontal spot, else
        /// a downward ground ray, else keep whatever height the caller fell back on.
        private static Vector3 SnapToGround(float x, float z, Vector3 near, out bool snapped)
        {
            // Starting the probe 40 units above the caller's fallback height lets a NavMesh sample
            // within 80 units find ground both above and below the estimate.
            Vector3 probe = new Vector3(x, near.y + 40f, z);
            NavMeshHit hit;
            if (NavMesh.SamplePosition(probe, out hit, 80f, NavMesh.AllAreas))
            {
                snapped = true;
                Vector3 p = hit.position;
                // The NavMesh point is refined by a short physics ray, and the 0.05 lift keeps the
                // entrance from sinking into the floor.
                p.y = GroundHeight(p, p.y) + 0.05f;
                return p;
            }
            RaycastHit ground;
            // With no NavMesh nearby, a 200 unit downward ray from the probe against every layer,
            // ignoring triggers, takes the first solid surface as ground.
            if (Physics.Raycast(probe, Vector3.down, out ground, 200f, ~0, QueryTriggerInteraction.Ignore))
            {
                snapped = true;
                return ground.point + Vector3.up * 0.05f;
            }
            // Neither test hit: the caller's height is kept and snapped reports false so the
            // caller can warn that the entrance may float.
            snapped = false;
            return new Vector3(x, near.y, z);
        }

        /// Parses a manual entrance position: "x,y,z" sets a full (pinned) position, and
        /// plain "x,z" sets a horizontal spot whose height is snapped to the ground.
        private static bool TryParseEntrance(string text, out Vector3 position, out bool hasY)
        {
            position = Vector3.zero;
            hasY = true;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Three comma-separated numbers are tried first, so "1,2,3" is always a pinned
            // position and never a horizontal spot.
            if (TryParseVector(text, out position))
            {
                hasY = true;
                return true;
            }
            // Numbers are parsed with the invariant culture, so the comma only separates values;
            // for example " 12.5 , -3 " gives position (12.5, 0, -3) with hasY false, while "12,5"
            // is read as x = 12 and z = 5.
            string[] parts = text.Split(',');
            float x;
            float z;
            if (parts.Length == 2 &&
                float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                position = new Vector3(x, 0f, z);
                hasY = false;
                return true;
            }
            // On failure hasY is left true and position zero; callers only read them when the
            // method returns true.
            return false;
        }

        /// Reads the ManualPosition and Offset settings for the given realm.
        private static void ReadRealmEntrance(RealmData.RealmId realm,
            out bool hasManual, out Vector3 manual, out bool manualHasY, out bool hasOffset, out Vector3 offset)
        {
            // Every out value gets a default first, so a realm with no config entry reads as no
            // manual position and no offset.
            hasManual = false;
            hasOffset = false;
            manualHasY = true;
            manual = Vector3.zero;
            offset = Vector3.zero;
            string mText = null;
            string oText = null;
            // The Grove uses the General EntrancePosition and EntranceOffset entries; every other
            // realm uses its own Entrance section keyed by the realm enum name.
            if (realm == RealmData.RealmId.RealmOfGood)
            {
                if (PermanentStoragePlugin.EntrancePosition != null) mText = PermanentStoragePlugin.EntrancePosition.Value;
                if (PermanentStoragePlugin.EntranceOffset != null) oText = PermanentStoragePlugin.EntranceOffset.Value;
            }
            else
            {
                ConfigEntry<string> mEntry = PermanentStoragePlugin.RealmEntrance(realm.ToString(), "ManualPosition");
                ConfigEntry<string> oEntry = PermanentStoragePlugin.RealmEntrance(realm.ToString(), "Offset");
                if (mEntry != null) mText = mEntry.Value;
                if (oEntry != null) oText = oEntry.Value;
            }
            // The manual text may be "x,y,z" or "x,z", while the offset has to be a full
            // three-value vector.
            hasManual = TryParseEntrance(mText, out manual, out manualHasY);
            hasOffset = TryParseVector(oText, out offset);
        }

        /// <summary>
        /// Lets gameplay code create the manager on demand if the plugin has not created one yet;
        /// Awake on the new component then registers the instance and hooks scene loads.
        /// </summary>
        public static void EnsureRuntime()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("FATE_PermanentStorageManager_Runtime");
            go.AddComponent<StorageRoomManager>();
            PermanentStoragePlugin.Log.LogInfo("Runtime storage manager created during gameplay.");
        }
        private void Awake()
        {
            Instance = this;
            PermanentStoragePlugin.Manager = this;
            // The manager survives scene changes so it can tear down the old room and build a new
            // entrance on every sceneLoaded callback.
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;
            PermanentStoragePlugin.Log.LogInfo("Storage manager awake. Scene=" + SceneManager.GetActiveScene().name + ".");
        }

        /// <summary>
        /// When the component is created inside an already loaded town, no sceneLoaded event
        /// arrives for that scene, so setup is started here instead.
        /// </summary>
        private void Start()
        {
            PermanentStoragePlugin.Log.LogInfo("Storage manager start. Scene=" + SceneManager.GetActiveScene().name + " town=" + Town.InstanceExists() + " player=" + (Player.PlayerChar != null) + ".");
            if (Town.InstanceExists())
            {
                int generation = ++setupGeneration;
                StartCoroutine(SetupTownWhenReady(generation));
            }
        }

        private int tickCount;
        private bool townReported;

        private StorageKeeper keeper;
        private GameObject placementPreview;
        private bool placingChest;
        private bool repositionMode;
        private StorageChest movingChest;
        private Vector3 movingChestPosition;
        private Quaternion movingChestRotation;
        private bool movingChestActive;
        private Vector3 placementLocal;
        private float placementRotation;
        private float placementLift;
        private string placementHint = "";
        private bool placementValid;
        private float placementHintUntil;
        private TMP_Text gameHintText;
        private string gameHintTextValue;
        private float nextGameHintLookup;
        private int lastTickFrame = -1;

        /// <summary>
        /// Per-frame driver, called from outside. Periodic work runs on tick multiples (30, 60,
        /// 300), so its timing follows the frame rate instead of wall time; placement input runs
        /// every tick.
        /// </summary>
        public void PluginTick()
        {
            // The tick may be driven from more than one place; run it once per frame.
            if (lastTickFrame == Time.frameCount)
                return;
            lastTickFrame = Time.frameCount;
            ++tickCount;
            // Every 300th tick the keeper model registration is re-checked, in case the menu it
            // belongs to was rebuilt.
            if (tickCount % 300 == 0)
                WallStyleMenu.EnsureKeeperModelRegistered();
            Scene activeScene = SceneManager.GetActiveScene();
            // Door audio is cached while a dungeon scene is active, checked on every 30th tick.
            if (tickCount % 30 == 0 && activeScene.IsValid() && activeScene.name.IndexOf("Dungeon", StringComparison.OrdinalIgnoreCase) >= 0)
                StorageDoorAudio.TryCache();
            // The first tick in any "Town_" scene logs a diagnostic line once; townReported is
            // reset by OnSceneLoaded so each new town reports again.
            if (!townReported && activeScene.IsValid() && activeScene.name.StartsWith("Town_", StringComparison.OrdinalIgnoreCase))
            {
                townReported = true;
                if (interactableLayer == 0)
                {
                    try { interactableLayer = FindInteractableLayer(); }
                    catch (Exception e)
                    {
                        PermanentStoragePlugin.Log.LogWarning("Could not determine the interaction layer; using Default. " + e.Message);
                        interactableLayer = 0;
                    }
                }
                PermanentStoragePlugin.Log.LogInfo("Plugin tick detected town scene '" + activeScene.name + "'. Player=" + (Player.PlayerChar != null) + " town=" + Town.InstanceExists() + " layer=" + interactableLayer + ".");
            }
            if (tickCount % 300 == 0)
                PermanentStoragePlugin.Log.LogInfo("Plugin tick alive. scene=" + (activeScene.IsValid() ? activeScene.name : "invalid") + " player=" + (Player.PlayerChar != null) + " room=" + (room != null) + " inside=" + inside + " tick=" + tickCount + ".");

            // A Style value changed in the config restyles a live room/chest.
            if (tickCount % 30 == 0)
                RoomBuilder.SyncStyleFromConfig();

            // Keep pets out of the storage room, checked about once per second.
            if (inside && tickCount % 30 == 0)
                KeepPetsOut();

            // Placement runs every tick so mouse tracking, rotation and clicks are not missed
            // between the periodic checks.
            UpdateChestPlacement();
            UpdateChestHintUI();

            // If the player is back inside the room's bounds while not marked inside,
            // rebuild the room and resume inside it, exactly like a save/reload does.
            if (tickCount % 60 == 0 && !inside && !transitioning && Player.PlayerChar != null
                && InRoomBounds(Player.PlayerChar.transform.position))
            {
                // Checked every 60th tick, and never while inside or during a teleport, so a
                // resumed entry cannot start twice.
                ResumeInsideRoom();
            }

            // F10: pin the entrance where the player is standing and save it to the config.
            if (KeyState.Pressed(KeyCode.F10, "f10Key")) PinEntranceHere();
            // F9: log every nearby scene object (name + position) for picking placement spots.
            if (KeyState.Pressed(KeyCode.F9, "f9Key")) LogNearbyObjects();
        }

        /// The entrance position config entry for the active realm: the General key for
        /// the Grove, otherwise the realm's own Entrance section (e.g. Entrance "Ekbatan").
        private static ConfigEntry<string> EntranceEntry(RealmData.RealmId realm)
        {
            // The Grove shares the General EntrancePosition entry; other realms get the
            // ManualPosition key in their own Entrance section, which may be null if that entry is
            // not bound.
            if (realm == RealmData.RealmId.RealmOfGood)
                return PermanentStoragePlugin.EntrancePosition;
            return PermanentStoragePlugin.RealmEntrance(realm.ToString(), "ManualPosition");
        }

        /// <summary>
        /// F10 handler. It writes the player's full x,y,z into the realm's ManualPosition entry,
        /// saves the config file, copies the text to the clipboard and rebuilds the entrance at
        /// once.
        /// </summary>
        private void PinEntranceHere()
        {
            Player player = Player.PlayerChar;
            if (player == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Location (F10): no player is loaded, so nothing was pinned.");
                return;
            }
            Vector3 pos = player.transform.position;
            // Pinning from inside the storage room would overwrite the real outdoor spot.
            if (inside || InRoomBounds(pos))
            {
                PermanentStoragePlugin.Log.LogInfo("Location (F10): player=(" + Fmt(pos) + ") is inside the storage room; the entrance was not moved.");
                ShowStatus("You are inside the storage room. Step into the town and press F10 again.");
                return;
            }
            // townRealm is kept from the last storage town's setup, so the current scene's realm is
            // resolved before the config entry is chosen.
            townRealm = ResolveTownRealm();
            ConfigEntry<string> entry = EntranceEntry(townRealm);
            if (entry == null || !IsSupportedRealm(townRealm))
            {
                PermanentStoragePlugin.Log.LogWarning("Location (F10): scene '" + SceneManager.GetActiveScene().name + "' has no storage entrance setting to write; nothing was pinned.");
                ShowStatus("This scene has no storage entrance setting to pin.");
                return;
            }
            // The position is written with up to three decimals in the invariant culture, as
            // "x,y,z", so TryParseEntrance reads it back as a pinned position that keeps its
            // height; for example (395.61234, 0.5, 279.8) becomes "395.612,0.5,279.8".
            string text = pos.x.ToString("0.###", CultureInfo.InvariantCulture) + "," + pos.y.ToString("0.###", CultureInfo.InvariantCulture) + "," + pos.z.ToString("0.###", CultureInfo.InvariantCulture);
            entry.Value = text;
            // The config save and the clipboard copy can each fail on their own without stopping
            // the entrance rebuild.
            try { entry.ConfigFile.Save(); }
            catch (Exception e) { PermanentStoragePlugin.Log.LogWarning("Could not save the pinned entrance position to the config: " + e.Message); }
            try { GUIUtility.systemCopyBuffer = text; } catch (Exception) { }

            // CreateVillageDoor places the entrance on interactableLayer, so a missing layer is
            // looked up before rebuilding.
            if (interactableLayer <= 0) interactableLayer = FindInteractableLayer();
            CreateVillageDoor();
            PermanentStoragePlugin.Log.LogInfo("Location (F10): pinned the " + townRealm + " entrance to player=(" + Fmt(pos) + "); the config now reads Entrance " + townRealm + " ManualPosition = " + text + " (saved to disk and copied to the clipboard).");
            LogLocation("F10 after pinning");
            ShowStatus("Entrance pinned here in " + townRealm + ": " + text);
        }

        /// Pickup log: every object near the player, sorted by distance, to pick
        /// placement spots for new realms.
        private void LogNearbyObjects()
        {
            // F9 handler: scans every Transform in the scene, keeps those within 20 units that are
            // neither the player nor under the player, sorts them nearest first and logs at most
            // 40.
            Player player = Player.PlayerChar;
            if (player == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Nearby (F9): no player is loaded.");
                return;
            }
            Vector3 here = player.transform.position;
            Transform playerTransform = player.transform;
            List<(float dist, string name, Vector3 pos)> found = new List<(float, string, Vector3)>();
            Transform[] all = GameObject.FindObjectsOfType<Transform>();
            foreach (Transform t in all)
            {
                if (t == null || t == playerTransform) continue;
                // IsChildOf is wrapped because a Transform found by the scan can be destroyed
                // before it is tested; such entries are skipped.
                try { if (t.IsChildOf(playerTransform)) continue; }
                catch (Exception) { continue; }
                float d = Vector3.Distance(t.position, here);
                if (d > 20f) continue;
                string n = t.name;
                if (string.IsNullOrWhiteSpace(n)) continue;
                found.Add((d, n, t.position));
            }
            found.Sort((a, b) => a.dist.CompareTo(b.dist));
            PermanentStoragePlugin.Log.LogInfo("Nearby objects (F9) within 20 m of (" + Fmt(here) + ") in scene '" + SceneManager.GetActiveScene().name + ", world " + townRealm + ", " + found.Count + " found:");
            int logged = 0;
            foreach (var f in found)
            {
                if (logged++ >= 40) break;
                PermanentStoragePlugin.Log.LogInfo("Nearby (F9) " + f.dist.ToString("0.0") + " m: '" + f.name + "' at (" + Fmt(f.pos) + ")");
            }
            ShowStatus("Logged " + Math.Min(logged, 40) + " nearby objects to the log. F10 pins the entrance where you stand.");
        }

        /// <summary>
        /// Shows a titled message in the first TooltipUI found, inactive panels included; when none
        /// exists nothing is shown and nothing is logged.
        /// </summary>
        private void ShowStatus(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Status message: reuse the game's own item tooltip panel.
            try
            {
                TooltipUI[] tooltips = GameObject.FindObjectsOfType<TooltipUI>(true);
                if (tooltips != null && tooltips.Length > 0 && tooltips[0] != null)
                    tooltips[0].ShowTooltip("Storage Entrance", message);
            }
            catch (Exception e)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not show the storage entrance message in the item tooltip panel: " + e.Message);
            }
        }

        private void LogLocation(string source)
        {
            Player player = Player.PlayerChar;
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;
            PermanentStoragePlugin.Log.LogInfo("Location (" + source + "): player=(" + Fmt(pos)
                + "), entrance=" + (doorGo != null ? "(" + Fmt(doorGo.transform.position) + ")" : "none")
                + ", dock=(" + Fmt(dockSpot) + "), house=" + houseName + ", scene=" + SceneManager.GetActiveScene().name + ".");
        }

        /// <summary>
        /// Uses the current culture's decimal sign and two decimals; it is only used for log and
        /// status text, never for config values.
        /// </summary>
        private static string Fmt(Vector3 v)
        {
            return v.x.ToString("0.00") + ", " + v.y.ToString("0.00") + ", " + v.z.ToString("0.00");
        }

        /// <summary>
        /// Teardown on destruction: unhooks scene loads and the pre-save task, then CleanupRoom
        /// snapshots any open chest and saves before the instance reference is cleared.
        /// </summary>
        private void OnDestroy()
        {
            PermanentStoragePlugin.Log.LogInfo("Storage manager destroyed. Scene=" + SceneManager.GetActiveScene().name + ".");
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (preSaveHooked)
            {
                Tableflip.SaveData.RemovePreSaveMainThreadTask(OnPreSave);
                preSaveHooked = false;
            }
            CleanupRoom();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Writes the open chest back into its record and saves the file, so contents changed since
        /// the last stash event are kept on quit.
        /// </summary>
        private void OnApplicationQuit()
        {
            SnapshotOpenChest();
            SaveNow();
        }

        /// <summary>
        /// Every scene load bumps the generation, so any setup coroutine still waiting for the
        /// previous scene stops at its next check.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            PermanentStoragePlugin.Log.LogInfo("Scene loaded: '" + scene.name + "' (" + mode + ").");
            townReported = false;
            int generation = ++setupGeneration;
            StartCoroutine(SetupTownWhenReady(generation));
        }

        /// <summary>
        /// Setup order matters: wait for town and player, resolve the realm, find the interaction
        /// layer, optionally wait for the dock, build the entrance, and then resume inside the room
        /// if the save put the player there.
        /// </summary>
        private IEnumerator SetupTownWhenReady(int generation)
        {
            PermanentStoragePlugin.Log.LogInfo("Setup coroutine started for scene '" + SceneManager.GetActiveScene().name + "' generation " + generation + ".");
            // A room that already exists in a town is kept, skipping cleanup and the rebuild.
            if (Town.InstanceExists() && room != null && room.Root != null)
                yield break;
            CleanupRoom();

            int attempts = 0;
            // Waits up to 600 frames for both the Town instance and the player, checking each
            // frame whether a newer scene load has replaced this run.
            while ((!Town.InstanceExists() || Player.PlayerChar == null) && attempts < 600)
            {
                if (generation != setupGeneration) yield break;
                yield return null;
                ++attempts;
            }
            if (generation != setupGeneration) yield break;
            // After the wait the check runs again, so a timeout logs a warning and builds nothing.
            if (!Town.InstanceExists() || Player.PlayerChar == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Permanent storage setup timed out waiting for the town and player.");
                yield break;
            }

            // Only storage towns get an entrance.
            townRealm = ResolveTownRealm();
            if (!IsSupportedRealm(townRealm))
            {
                PermanentStoragePlugin.Log.LogInfo("Permanent storage is not available in this town; current realm is " + townRealm + " (scene '" + SceneManager.GetActiveScene().name + "').");
                yield break;
            }
            PermanentStoragePlugin.Log.LogInfo("Storage town detected: " + townRealm + " ('" + SceneManager.GetActiveScene().name + "'). Creating the permanent storage entrance.");

            try { interactableLayer = FindInteractableLayer(); }
            catch (Exception e)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not determine the interaction layer; using Default. " + e.Message);
                interactableLayer = 0;
            }
            PermanentStoragePlugin.Log.LogInfo("Storage entrance interaction layer: " + interactableLayer + ".");

            // With a manual override the dock is not needed; without one, give the
            // fishing dock a few seconds to spawn before falling back to the place beside
            // the player.
            bool hasManual;
            Vector3 manual;
            bool manualHasY;
            bool hasOffset;
            Vector3 offset;
            ReadRealmEntrance(townRealm, out hasManual, out manual, out manualHasY, out hasOffset, out offset);
            // Without a manual position the entrance is placed relative to the fishing dock, so up
            // to 300 frames are spent waiting for a dock object or fishing spot to appear.
            if (!hasManual)
            {
                for (int i = 0; i < 300 && !HasDockCandidate(); i++)
                    yield return null;
            }
            // A failure while building the entrance is logged, and ResumeInsideRoom still runs so
            // a player saved inside the room is not left stranded.
            try { CreateVillageDoor(); }
            catch (Exception e) { PermanentStoragePlugin.Log.LogError("Could not create the storage entrance: " + e); }
            ResumeInsideRoom();
        }

        /// <summary>
        /// Builds a plain gold cube 2.5 units in front of the player as the entrance, with its exit
        /// spot at the cube's ground point; it sets doorGo, entranceReturn and returnPosition the
        /// same way CreateVillageDoor does.
        /// </summary>
        private void CreateFallbackEntrance()
        {
            try
            {
                Player player = Player.PlayerChar;
                if (player == null) { PermanentStoragePlugin.Log.LogError("No player is available for the fallback storage entrance."); return; }

                Vector3 spot = player.transform.position + player.transform.forward * 2.5f;
                // GroundHeight casts down from 1.5 above the player's height, so the cube lands on
                // the local floor and is then raised 0.6 to sit on it.
                spot.y = GroundHeight(spot, player.transform.position.y);
                GameObject entrance = GameObject.CreatePrimitive(PrimitiveType.Cube);
                entrance.name = "FATE_StorageEntrance_Fallback";
                entrance.layer = interactableLayer >= 0 ? interactableLayer : 0;
                entrance.transform.position = spot + Vector3.up * 0.6f;
                entrance.transform.localScale = new Vector3(1.4f, 1.2f, 1.0f);
                Renderer renderer = entrance.GetComponent<Renderer>();
                if (renderer != null) renderer.sharedMaterial = GoldMaterial();
                entrance.AddComponent<StorageRoomDoor>().Init(this);
                doorGo = entrance;
                entranceReturn = spot;
                returnPosition = spot;
                StorageChestFactory.AddEntranceExtras(entrance);
                PermanentStoragePlugin.Log.LogWarning("Using the guaranteed fallback storage entrance at the player spawn: " + entrance.transform.position + " layer " + entrance.layer + ".");
            }
            catch (Exception e) { PermanentStoragePlugin.Log.LogError("Could not create the fallback storage entrance: " + e); }
        }


        /// <summary>
        /// Makes file match the active save slot and clean. On a slot change it first snapshots the
        /// open chest and saves the old slot's file, so items are never written under the wrong
        /// slot.
        /// </summary>
        private void EnsureRecords()
        {
            string key = StoragePersistence.SlotKey();
            if (file == null || file.slotKey != key)
            {
                if (file != null)
                {
                    SnapshotOpenChest();
                    SaveNow();
                }
                file = StoragePersistence.Load(key);
                EnsurePreSaveHook();
                PermanentStoragePlugin.Log.LogInfo("Loaded storage room data for save " + key + " with " + (file.chests != null ? file.chests.Count : 0) + " chest record(s).");
            }
            // Records are rebuilt into a new list: null records are dropped, null item lists
            // become empty, blank ids get the next free number, and for repeated ids only the
            // first record is kept.
            if (file.chests == null) file.chests = new List<StorageChestRecord>();
            // Ensure records are valid and ids unique
            HashSet<string> ids = new HashSet<string>();
            List<StorageChestRecord> valid = new List<StorageChestRecord>();
            foreach (StorageChestRecord c in file.chests)
            {
                if (c == null) continue;
                if (c.items == null) c.items = new List<ItemSaveData>();
                if (string.IsNullOrEmpty(c.id))
                {
                    // Records without an id get a fresh one before registration.
                    c.id = NextChestId(file.chests);
                }
                if (!ids.Add(c.id))
                {
                    PermanentStoragePlugin.Log.LogWarning("Dropping duplicate storage chest record " + c.id + ".");
                    continue;
                }
                valid.Add(c);
            }
            file.chests = valid;
            // Runs after every EnsureRecords call, but returns at once once the file version is 3
            // or higher.
            NormalizeChestRotations();
        }

        /// Save data may be loaded after the save hook already exists. Register lazily
        /// so an open chest is snapshotted before every game save.
        private void EnsurePreSaveHook()
        {
            // The flag makes repeated EnsureRecords calls register the pre-save task only once; a
            // failed registration leaves the flag false so a later slot load tries again.
            if (preSaveHooked) return;
            try
            {
                Tableflip.SaveData.AddPreSaveMainThreadTask(OnPreSave);
                preSaveHooked = true;
                PermanentStoragePlugin.Log.LogInfo("Registered the storage snapshot with the game's pre-save hook.");
            }
            catch (Exception e)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not register the storage pre-save hook: " + e.Message);
            }
        }

        /// Older saves stored a centre-facing rotation; subtract that bias once, then stamp
        /// the file version so reloads do not repeat it.
        private void NormalizeChestRotations()
        {
            // Only placed chests in files older than version 3 are rotated. For example, a chest
            // at local (3, 0, 13) with rotationY 180 has a centre bias of about 96.3 degrees and
            // ends up near 83.7.
            if (file == null || file.version >= 3) return;
            bool changed = false;
            foreach (StorageChestRecord chest in file.chests)
            {
                if (chest == null || !chest.placed) continue;
                float bias = LegacyCenterFacingYaw(new Vector3(chest.localX, 0f, chest.localZ));
                chest.rotationY = Mathf.Repeat(chest.rotationY - bias, 360f);
                changed = true;
            }
            // The version is stamped even when no chest changed, so the correction never runs
            // twice; the file is only written when a rotation changed.
            file.version = 3;
            if (changed)
            {
                SaveNow();
                PermanentStoragePlugin.Log.LogInfo("Removed the old centre-facing rotation from placed storage chests.");
            }
        }

        /// <summary>
        /// Returns one more than the highest numeric suffix after the last underscore, as two
        /// digits; for example "storage_chest_07" and "storage_chest_12" give "storage_chest_13".
        /// Ids without a numeric suffix count as 0.
        /// </summary>
        private string NextChestId(List<StorageChestRecord> records)
        {
            int highest = 0;
            foreach (StorageChestRecord record in records)
            {
                if (record == null || record.id == null) continue;
                int index = record.id.LastIndexOf('_');
                int number;
                if (index >= 0 && int.TryParse(record.id.Substring(index + 1), out number) && number > highest)
                    highest = number;
            }
            return "storage_chest_" + (highest + 1).ToString("00");
        }

        /// <summary>
        /// Turns records that were never placed into placed chests. Needs both the file and the
        /// built room, since legacy positions come from room.Chests, and runs before
        /// SpawnPlacedChests so migrated chests spawn on the same build.
        /// </summary>
        private void MigrateLegacyChests()
        {
            if (file == null || room == null) return;
            bool changed = false;
            List<StorageChestRecord> retained = new List<StorageChestRecord>();
            foreach (StorageChestRecord record in file.chests)
            {
                // Dropping a null record also marks the file changed, so the cleaned list is
                // saved.
                if (record == null) { changed = true; continue; }
                if (record.placed) { retained.Add(record); continue; }

                // Old fixed chests are intentionally not vanished or re-created: their
                // saved inventory becomes a normal placed chest at the old coordinates.
                // Chests with nothing inside do not consume one of the 24 room slots.
                if (record.items != null && record.items.Count > 0)
                {
                    Vector3 local;
                    float yaw;
                    LegacyChestPosition(record, out local, out yaw);
                    record.placed = true;
                    record.unlocked = true;
                    record.unlockMethod = "legacy";
                    record.localX = local.x;
                    record.localY = local.y;
                    record.localZ = local.z;
                    record.rotationY = yaw;
                    retained.Add(record);
                    PermanentStoragePlugin.Log.LogInfo("Migrated legacy storage chest " + record.id + " with " + record.items.Count + " item(s) to room-local " + local + ".");
                }
                // Unplaced records are always removed from the list; only those with items come
                // back, as placed records. For example, 11 legacy records of which 3 hold items
                // leave 3 placed chests.
                changed = true;
            }
            file.chests = retained;
            // Migrated yaws come from the room's anchors, not the old centre-facing value, so the
            // version is stamped to keep NormalizeChestRotations from adjusting them again.
            file.version = 3;
            if (changed) SaveNow();
        }

        /// <summary>
        /// Maps a legacy id's 1-based suffix to a room anchor index; for example "storage_chest_03"
        /// uses room.Chests[2]. An id without a positive numeric suffix uses index 0.
        /// </summary>
        private void LegacyChestPosition(StorageChestRecord record, out Vector3 local, out float yaw)
        {
            int number = 0;
            int suffix = record.id.LastIndexOf('_');
            int parsed;
            if (suffix >= 0 && int.TryParse(record.id.Substring(suffix + 1), out parsed) && parsed > 0)
                number = parsed - 1;

            if (number >= 0 && number < room.Chests.Count)
            {
                ChestAnchor anchor = room.Chests[number];
                local = anchor.LocalPosition;
                yaw = anchor.LocalRotation.eulerAngles.y;
                return;
            }

            // Keep extra legacy chests from stacking if the original room layout changes.
            int extra = Mathf.Max(0, number - room.Chests.Count);
            local = new Vector3(3f + (extra % 5) * 4.2f, 0f, 13f - (extra / 5) * 3.2f);
            yaw = 180f;
        }

        private void SpawnPlacedChests()
        {
            if (room == null || room.Root == null || file == null) return;
            int count = 0;
            foreach (StorageChestRecord record in file.chests)
            {
                // Unplaced records are skipped here; after MigrateLegacyChests none should remain.
                if (record == null || !record.placed) continue;
                if (!SpawnChest(record)) continue;
                count++;
                // Menu prefills show the chest's real title (custom name or legacy
                // "Storage Chest N").
                WallStyleMenu.RegisterChestName(record);
            }
            PermanentStoragePlugin.Log.LogInfo("Placed " + count + " player-placed storage chest(s) in the room.");
        }

        /// <summary>
        /// Turns a record's room-local position and yaw into world space under the room root and
        /// creates the chest object there as a child of the root.
        /// </summary>
        private bool SpawnChest(StorageChestRecord record)
        {
            if (room == null || room.Root == null || record == null) return false;
            Vector3 local = new Vector3(record.localX, record.localY, record.localZ);
            // Positions within 0.5 of a wall or outside the 24-unit square are rejected and
            // logged; the record stays in the file but gets no chest object.
            if (local.x < 0.5f || local.z < 0.5f || local.x > RoomSize - 0.5f || local.z > RoomSize - 0.5f)
            {
                PermanentStoragePlugin.Log.LogWarning("Storage chest " + record.id + " has an invalid position " + local + "; it was not placed.");
                return false;
            }
            Vector3 world = room.Root.transform.TransformPoint(local);
            Quaternion rotation = room.Root.transform.rotation * Quaternion.Euler(0f, record.rotationY, 0f);
            StorageChestFactory.Create(this, record, world, rotation, interactableLayer, room.Root.transform);
            return true;
        }

        /// <summary>
        /// Counts only placed, non-null records; this count is what MaxPlacedChests is checked
        /// against.
        /// </summary>
        private int PlacedChestCount()
        {
            int count = 0;
            if (file != null && file.chests != null)
                foreach (StorageChestRecord record in file.chests)
                    if (record != null && record.placed) count++;
            return count;
        }

        /// Custom chest names, keyed by the persistent chest id. Falls back to the
        /// default chest name when no custom name is set.
        internal static string GetChestMenuName(string chestId)
        {
            StorageRoomManager m = Instance;
            if (m != null)
            {
                m.EnsureRecords();
                StorageChestRecord record = m.file.chests.Find(chest => chest != null && chest.id == chestId);
                if (record != null && !string.IsNullOrWhiteSpace(record.customName))
                    return record.customName.Trim();
            }
            // With no manager or no custom name, the default name is built from a temporary record
            // holding only the id.
            return StorageChest.DefaultChestName(new StorageChestRecord { id = chestId ?? string.Empty });
        }

        /// <summary>
        /// Only placed records can be renamed; unknown ids and calls with no manager are ignored.
        /// </summary>
        internal static void SetChestMenuName(string chestId, string value)
        {
            StorageRoomManager m = Instance;
            if (m == null || string.IsNullOrEmpty(chestId)) return;
            m.EnsureRecords();
            StorageChestRecord record = m.file.chests.Find(chest => chest != null && chest.id == chestId && chest.placed);
            if (record == null) return;
            string clean = (value ?? string.Empty).Trim();
            // The name is cut to 24 characters and trimmed again, so a 30-character name keeps its
            // first 24 characters minus any trailing spaces.
            if (clean.Length > MaxPlacedChests) clean = clean.Substring(0, MaxPlacedChests).Trim();
            record.customName = clean;
            // Restyle a live chest in the open room; other worlds pick it up on next entry.
            if (m.room != null && m.room.Root != null)
                foreach (StorageChest chest in m.room.Root.GetComponentsInChildren<StorageChest>(true))
                    if (chest != null && chest.Record == record) { chest.RefreshVisual(); break; }
            m.SaveNow();
        }

        /// <summary>
        /// Puts the keeper at room-local (6.2, 0.02, 2.4), facing the room's rotation. Name and
        /// model come from config on every call, so callers that want a new look update the
        /// settings first and then call this again.
        /// </summary>
        private void CreateKeeper()
        {
            if (room == null || room.Root == null) return;
            StorageKeeperOptions.EnsureModels();
            WallStyleMenu.EnsureKeeperModelRegistered();
            Vector3 localPosition = new Vector3(6.2f, 0.02f, 2.4f);
            Vector3 position = room.Root.transform.TransformPoint(localPosition);
            try
            {
                // A missing or blank KeeperName setting falls back to "Storage Keeper", the same
                // rule KeeperDisplayName uses for dialogue.
                string name = PermanentStoragePlugin.KeeperName != null && !string.IsNullOrWhiteSpace(PermanentStoragePlugin.KeeperName.Value)
                    ? PermanentStoragePlugin.KeeperName.Value.Trim() : "Storage Keeper";
                int model = StorageKeeperOptions.Resolve(
                    PermanentStoragePlugin.KeeperModelName != null ? PermanentStoragePlugin.KeeperModelName.Value : null,
                    PermanentStoragePlugin.KeeperModel != null ? PermanentStoragePlugin.KeeperModel.Value : 0);
                keeper = StorageKeeperFactory.Create(this, position, room.Root.transform.rotation, interactableLayer, room.Root.transform, name, model);
            }
            catch (Exception e)
            {
                keeper = null;
                PermanentStoragePlugin.Log.LogError("Could not create the Storage Keeper: " + e);
            }
        }

        /// The player can rename the Keeper; keep the live speaker's nameplate in sync.
        public void ApplyKeeperName(string displayName)
        {
            // With no live keeper one is built instead; CreateKeeper reads the name from
            // KeeperName, not from displayName.
            if (keeper == null) { CreateKeeper(); return; }
            keeper.SetName(displayName);
        }

        /// The player changed the Keeper's outfit: rebuild the live Keeper in the new model
        /// immediately.
        public void ApplyKeeperModel(int modelIndex)
        {
            if (room == null || room.Root == null) return;
            if (keeper != null) { UnityEngine.Object.Destroy(keeper.gameObject); keeper = null; }
            CreateKeeper();
        }

        private string KeeperDisplayName()
        {
            if (PermanentStoragePlugin.KeeperName == null || string.IsNullOrWhiteSpace(PermanentStoragePlugin.KeeperName.Value))
                return "Storage Keeper";
            return PermanentStoragePlugin.KeeperName.Value.Trim();
        }

        /// <summary>
        /// Takes the layer of the first InteractableSceneObject in the scene, so entrances and
        /// chests match the game's own interactables; otherwise the layer named "Interactable", and
        /// otherwise 0.
        /// </summary>
        private int FindInteractableLayer()
        {
            foreach (InteractableSceneObject candidate in GameObject.FindObjectsOfType<InteractableSceneObject>())
            {
                if (candidate != null) return candidate.gameObject.layer;
            }
            int named = LayerMask.NameToLayer("Interactable");
            return named >= 0 ? named : 0;
        }

        /// <summary>
        /// Chooses the entrance position and its exit spot. A manual position overrides everything;
        /// otherwise a known Grove spot or a measured realm spot overrides the dock-based guess;
        /// the offset applies only without a manual position. Any previous entrance object is
        /// destroyed first.
        /// </summary>
        private void CreateVillageDoor()
        {
            RoomBuilder.InitStyles(RoomBuilder.FindGroveTemplate());
            WallStyleMenu.EnsureRegistered();
            if (doorGo != null) { UnityEngine.Object.Destroy(doorGo); doorGo = null; }

            Vector3 dock;
            Transform house;
            Vector3 doorPos;
            Vector3 outDir;

            // The dock only anchors the automatic guess; without one the player's position stands
            // in for it.
            if (!TryFindDock(out dock))
            {
                Player fallback = Player.PlayerChar;
                if (fallback == null)
                {
                    PermanentStoragePlugin.Log.LogWarning("No fishing dock or player is available; the storage entrance was skipped.");
                    return;
                }
                dock = fallback.transform.position;
                PermanentStoragePlugin.Log.LogWarning("No fishing dock was found; placing the storage entrance beside the player instead.");
            }

            // The house used is simply the P_House_ object whose bounds centre is nearest the
            // dock.
            house = FindHouseBehindDock(dock);
            if (house != null)
            {
                Bounds bounds = GetBounds(house);
                // outDir points horizontally from the house centre toward the dock. When the dock
                // sits almost at the centre, under 0.1 units, the house's forward axis is used
                // instead.
                outDir = dock - bounds.center;
                outDir.y = 0f;
                if (outDir.sqrMagnitude < 0.01f)
                {
                    outDir = house.forward;
                    outDir.y = 0f;
                }
                outDir.Normalize();

                // Door is placed
                doorPos = bounds.ClosestPoint(dock) + outDir * 1.75f;
                float height = GroundHeight(doorPos, bounds.min.y);
                doorPos.y = height + 0.05f;
                returnPosition = doorPos + outDir * 1.5f;
                returnPosition.y = height + 0.05f;
                PermanentStoragePlugin.Log.LogInfo("Storage room entrance attached to the nearest house behind the fishing dock: " + house.name + ".");
            }
            else
            {
                Town townFallback = Town.Instance;
                Vector3 spawn = townFallback != null && townFallback.possibleSpawnPoints != null && townFallback.possibleSpawnPoints.Length > 0
                    ? townFallback.possibleSpawnPoints[0].position : Player.PlayerChar.transform.position;
                outDir = Vector3.forward;
                doorPos = spawn + new Vector3(2.0f, 0.05f, 2.0f);
                returnPosition = spawn;
                PermanentStoragePlugin.Log.LogWarning("Could not identify the house behind the fishing dock; the storage entrance was placed near the town spawn.");
            }

            dockSpot = dock;
            houseName = house != null ? house.name : "none";
            // Manual position and offset settings for this realm.
            bool hasManual;
            Vector3 manual;
            bool manualHasY;
            bool hasOffset;
            Vector3 offset;
            ReadRealmEntrance(townRealm, out hasManual, out manual, out manualHasY, out hasOffset, out offset);

            // Grove default: a known ground spot beside the dock, used only when no manual
            // position is configured.
            if (!hasManual && townRealm == RealmData.RealmId.RealmOfGood)
            {
                NavMeshHit groundHit;
                // The known spot is used only if the NavMesh is within 2 units of it; otherwise
                // the house-based position stays.
                if (NavMesh.SamplePosition(GroveEntranceSpot, out groundHit, 2f, NavMesh.AllAreas))
                {
                    doorPos = groundHit.position;
                    float groundHeight = GroundHeight(doorPos, doorPos.y);
                    doorPos.y = groundHeight + 0.05f;
                    // The exit spot sits 1.5 units outward from the door and is snapped to the
                    // NavMesh when possible, but keeps the door's height.
                    Vector3 spot = doorPos + outDir * 1.5f;
                    NavMeshHit spotHit;
                    if (NavMesh.SamplePosition(spot, out spotHit, 2f, NavMesh.AllAreas))
                        spot = spotHit.position;
                    returnPosition = spot;
                    returnPosition.y = doorPos.y;
                    PermanentStoragePlugin.Log.LogInfo("Using the known Grove entrance spot beside the dock: " + Fmt(doorPos) + ".");
                }
                else
                {
                    PermanentStoragePlugin.Log.LogWarning("The known Grove entrance spot is not on the town NavMesh; keeping the house-based spot at " + Fmt(doorPos) + ".");
                }
            }
            // Realms default to a measured ground spot, used when no manual
            // Entrance <Realm> ManualPosition is configured.
            else if (!hasManual)
            {
                float bakedX;
                float bakedZ;
                if (TryBakedSpot(townRealm, out bakedX, out bakedZ))
                {
                    bool bakedSnap;
                    // The house or spawn based doorPos only supplies the starting height for
                    // SnapToGround; x and z come from the measured spot.
                    doorPos = SnapToGround(bakedX, bakedZ, doorPos, out bakedSnap);
                    returnPosition = doorPos + outDir * 1.5f;
                    NavMeshHit spotHit;
                    if (NavMesh.SamplePosition(returnPosition, out spotHit, 2f, NavMesh.AllAreas))
                        returnPosition = spotHit.position;
                    returnPosition.y = doorPos.y;
                    PermanentStoragePlugin.Log.LogInfo("Using the baked " + townRealm + " entrance spot (" + bakedX.ToString("0.0", CultureInfo.InvariantCulture) + ", " + bakedZ.ToString("0.0", CultureInfo.InvariantCulture) + ") dropped onto the ground at " + Fmt(doorPos) + (bakedSnap ? "." : " (no ground found; kept the estimate)."));
                }
                else
                {
                    PermanentStoragePlugin.Log.LogInfo("No baked entrance spot for " + townRealm + "; using the automatic placement at " + Fmt(doorPos) + ". Set 'Entrance " + townRealm + "' ManualPosition in the config to move it.");
                }
            }
            if (hasManual)
            {
                // A pinned x,y,z keeps its x and z, and its height is only refined by a short ray
                // within a few units; an x,z-only spot is dropped onto the ground from scratch.
                if (manualHasY)
                {
                    doorPos = manual;
                    float height = GroundHeight(doorPos, doorPos.y);
                    doorPos.y = height + 0.05f;
                }
                else
                {
                    bool snapped;
                    doorPos = SnapToGround(manual.x, manual.z, doorPos, out snapped);
                    if (!snapped)
                        PermanentStoragePlugin.Log.LogWarning("No ground was found under the " + townRealm + " ManualPosition " + Fmt(manual) + "; the entrance may float.");
                }
                returnPosition = doorPos + outDir * 1.5f;
                NavMeshHit spotHit;
                if (NavMesh.SamplePosition(returnPosition, out spotHit, 2f, NavMesh.AllAreas))
                    returnPosition = spotHit.position;
                returnPosition.y = doorPos.y;
                PermanentStoragePlugin.Log.LogInfo("Using the " + townRealm + " Entrance ManualPosition " + Fmt(manual) + " (at " + Fmt(doorPos) + ").");
            }
            else if (hasOffset)
            {
                // The offset moves the door and the exit spot by the same amount, so their
                // relative placement is unchanged.
                doorPos += offset;
                returnPosition += offset;
                PermanentStoragePlugin.Log.LogInfo("The " + townRealm + " Entrance Offset " + Fmt(offset) + " applied; entrance at " + Fmt(doorPos) + ".");
            }

            // The door faces outDir, away from the house; its exit spot is kept as entranceReturn
            // for exits that have no valid return position.
            doorGo = StorageChestFactory.CreateEntrance(this, doorPos, Quaternion.LookRotation(outDir, Vector3.up), interactableLayer, null).gameObject;
            entranceReturn = returnPosition;
            PermanentStoragePlugin.Log.LogInfo("Storage entrance placed in " + townRealm + " at (" + Fmt(doorPos) + ") on layer " + (doorGo != null ? doorGo.layer.ToString() : "none") + "); dock=(" + Fmt(dock) + "), house=" + houseName + ", exit returns to (" + Fmt(entranceReturn) + ").");
        }

        /// <summary>
        /// Needs exactly three comma-separated invariant-culture numbers; anything else returns
        /// false with value left at zero.
        /// </summary>
        private static bool TryParseVector(string text, out Vector3 value)
        {
            value = Vector3.zero;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string[] parts = text.Split(',');
            if (parts.Length != 3) return false;
            float x; float y; float z;
            if (!float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            value = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Readiness check for the dock wait; it skips the name-substring search that TryFindDock
        /// falls back on.
        /// </summary>
        private static bool HasDockCandidate()
        {
            if (GameObject.Find("P_FishingDock_01") != null) return true;
            return UnityEngine.Object.FindObjectsOfType<FishingSpotInteractable>().Length > 0;
        }

        /// <summary>
        /// Looks for the named dock first, then any object whose name contains "FishingDock"
        /// (ignoring case), then the first fishing spot.
        /// </summary>
        private static bool TryFindDock(out Vector3 position)
        {
            GameObject named = GameObject.Find("P_FishingDock_01");
            if (named == null)
            {
                foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
                {
                    if (transform != null && transform.name.IndexOf("FishingDock", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        named = transform.gameObject;
                        break;
                    }
                }
            }
            if (named != null) { position = named.transform.position; return true; }

            FishingSpotInteractable[] spots = UnityEngine.Object.FindObjectsOfType<FishingSpotInteractable>();
            if (spots != null && spots.Length > 0 && spots[0] != null) { position = spots[0].transform.position; return true; }
            position = Vector3.zero;
            return false;
        }

        private Transform FindHouseBehindDock(Vector3 dockPosition)
        {
            Transform best = null;
            float bestDistance = float.MaxValue;
            Transform[] transforms = UnityEngine.Object.FindObjectsOfType<Transform>();
            foreach (Transform candidate in transforms)
            {
                if (candidate == null) continue;
                if (!candidate.name.StartsWith("P_House_", StringComparison.OrdinalIgnoreCase)) continue;
                // Compares squared distances, which keeps the same order as real distances without
                // a square root.
                float distance = (GetBounds(candidate).center - dockPosition).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }

        /// <summary>
        /// Union of all child renderer bounds; an object without renderers counts as a 4-unit cube
        /// around its position.
        /// </summary>
        private static Bounds GetBounds(Transform target)
        {
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return new Bounds(target.position, Vector3.one * 4.0f);
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        /// <summary>
        /// Casts 6 units down from 1.5 above the fallback height on the walkable and Default
        /// layers, so only ground between fallback + 1.5 and fallback - 4.5 is found; a miss
        /// returns the fallback unchanged.
        /// </summary>
        private static float GroundHeight(Vector3 position, float fallback)
        {
            int mask = LayerMask.GetMask("Player Walkable", "Default");
            // If neither layer name exists the mask is 0, which would hit nothing, so every layer
            // is used instead.
            if (mask == 0) mask = ~0;
            RaycastHit hit;
            if (Physics.Raycast(new Vector3(position.x, fallback + 1.5f, position.z), Vector3.down, out hit, 6.0f, mask))
                return hit.point.y;
            return fallback;
        }

        private static Material doorMaterial;
        private static Material goldMaterial;

        private static Material DoorMaterial(Transform house)
        {
            if (house != null)
            {
                Renderer renderer = house.GetComponentInChildren<Renderer>();
                if (renderer != null && renderer.sharedMaterial != null) return renderer.sharedMaterial;
            }
            if (doorMaterial == null) doorMaterial = NewMaterial(new Color(0.38f, 0.23f, 0.12f, 1.0f));
            return doorMaterial;
        }

        private static Material GoldMaterial()
        {
            // Created once and cached in a static field, so every fallback entrance shares one
            // material.
            if (goldMaterial == null) goldMaterial = NewMaterial(new Color(0.91f, 0.74f, 0.28f, 1.0f));
            return goldMaterial;
        }

        /// <summary>
        /// Tries the Standard shader and then Diffuse; if neither is found it returns null and
        /// callers keep the renderer's own material.
        /// </summary>
        private static Material NewMaterial(Color color)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            Material material = shader != null ? new Material(shader) : null;
            if (material != null && material.HasProperty("_Color")) material.color = color;
            return material;
        }
        public void EnterRoom()
        {
            // A plain entry records the player's current town position as the way back.
            EnterRoom(default(Vector3), false);
        }

        /// Enter the storage room. If returnTo is given, exiting returns the player
        /// directly to that position.
        public void EnterRoom(Vector3 returnTo, bool useReturnTo)
        {
            // Builds the room on first use. The return position is updated before the transition
            // check, so a call made mid-teleport still changes where the player will come back to.
            if (inside) return;
            PermanentStoragePlugin.Log.LogInfo("EnterRoom called. Scene=" + SceneManager.GetActiveScene().name + ".");
            if (Player.PlayerChar == null)
            {
                PermanentStoragePlugin.Log.LogWarning("EnterRoom was called before the player character exists.");
                return;
            }
            if (room == null) BuildRoom();
            if (room == null)
            {
                PermanentStoragePlugin.Log.LogError("The storage room could not be built.");
                return;
            }

            // Update the exit return position whenever the player is still in the town.
            returnPosition = useReturnTo ? returnTo : Player.PlayerChar.transform.position;
            if (transitioning) return;
            transitioning = true;
            EnterRoomNow();
        }

        /// Room teleports are deliberately immediate.
        private void EnterRoomNow()
        {
            // The player is moved first and inside is set after, so per-tick checks during the
            // move still see the player as outside.
            TeleportPlayerOnly(room.Spawn);
            inside = true;
            ApplyRoomAmbience();
            KeepPetsOut();
            transitioning = false;
            PermanentStoragePlugin.Log.LogInfo("Entered the storage room at " + room.Spawn + ".");
        }

        /// Exit the storage room and return to the town spot that opened it.
        public void ExitRoom()
        {
            // A player standing in the room box while inside is false, such as after a failed
            // resume, can still leave; a call from outside the box does nothing.
            if (!inside)
            {
                // A player already standing inside the physical room should still be able
                // to leave; ordinary people outside the room remain ignored.
                if (Player.PlayerChar == null || !InRoomBounds(Player.PlayerChar.transform.position)) return;
            }
            if (Player.PlayerChar == null) return;
            if (transitioning) return;

            ExitRoomNow(ResolveExitPosition());
        }

        private void ExitRoomNow(Vector3 destination)
        {
            // Placement is ended first so a chest picked up for moving goes back to its original
            // spot before the player leaves.
            EndChestPlacement();
            repositionMode = false; HideChestHintUI();
            transitioning = true;
            Teleport(destination);
            inside = false;
            RestoreTownAmbience();
            transitioning = false;
            PermanentStoragePlugin.Log.LogInfo("Left the storage room and returned to " + destination + ".");
        }

        /// <summary>
        /// Falls back to a spot outside the room when returnPosition is zero (nothing recorded) or
        /// inside the room box.
        /// </summary>
        private Vector3 ResolveExitPosition()
        {
            Vector3 destination = returnPosition;
            if (InRoomBounds(destination) || destination.sqrMagnitude < 0.01f)
                destination = OutsideRoomDoor();
            return destination;
        }

        /// <summary>
        /// Fallback order: the entrance's exit spot, a point 2 units in front of the entrance, the
        /// first town spawn, and finally the player's own position.
        /// </summary>
        private Vector3 OutsideRoomDoor()
        {
            if (doorGo != null && HasEntrance && !InRoomBounds(entranceReturn)) return entranceReturn;
            if (doorGo != null && HasEntrance) return doorGo.transform.position + doorGo.transform.forward * 2.0f;
            Vector3 spawn = TownSpawn();
            if (!InRoomBounds(spawn)) return spawn;
            return Player.PlayerChar.transform.position;
        }

        // Storage room cage bounds: inside the box at (4000,300,4000) with room to spare.
        private static bool InRoomBounds(Vector3 position)
        {
            // Box from 3998.5 to 4025.5 on x and z and 298 to 312 on height, which is the 24-unit
            // room at (4000, 300, 4000) with 1.5 units to spare on each side.
            return position.x >= 3998.5f && position.x <= 4025.5f &&
                   position.z >= 3998.5f && position.z <= 4025.5f &&
                   position.y >= 298.0f && position.y <= 312.0f;
        }

        /// If the player is found inside the room's bounds while not marked inside (e.g.
        /// after loading a save made there), rebuild the room and resume inside it.
        private void ResumeInsideRoom()
        {
            // Needs the player already inside the room box and the manager not yet marked inside;
            // this covers a save made in the room and later reloaded.
            if (inside || Player.PlayerChar == null) return;
            if (!InRoomBounds(Player.PlayerChar.transform.position)) return;
            // If the room cannot be rebuilt, the player is sent to the entrance exit or the town
            // spawn instead of being left in empty space.
            if (room == null || room.Root == null) BuildRoom();
            if (room == null || room.Root == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Player was inside the storage room but it could not be rebuilt; moving them to the village entrance.");
                Teleport(doorGo != null && HasEntrance ? entranceReturn : TownSpawn());
                return;
            }
            // The exit is set to the entrance's own exit spot, since no town position was recorded
            // for this visit.
            returnPosition = doorGo != null && HasEntrance ? entranceReturn : TownSpawn();
            inside = true;
            ApplyRoomAmbience();
            TeleportPlayerOnly(room.Spawn);
            KeepPetsOut();
            PermanentStoragePlugin.Log.LogWarning("Player loaded inside the storage room; resuming inside it, exit returns to " + returnPosition + ".");
        }

        /// <summary>
        /// Any pet found in the room box is moved to PetWaitingSpot; if that spot is itself in the
        /// box the pet is left where it is.
        /// </summary>
        private void KeepPetsOut()
        {
            Player player = Player.PlayerChar;
            if (player == null) return;
            int petCount = player.GetPetCount();
            for (int i = 0; i < petCount; ++i)
            {
                Character pet = player.GetPet(i);
                if (pet == null || pet.transform == null || !InRoomBounds(pet.transform.position)) continue;
                Vector3 outside = PetWaitingSpot();
                if (InRoomBounds(outside)) continue;
                pet.SetPositionProper(outside);
                PermanentStoragePlugin.Log.LogInfo("Moved pet " + pet.CharacterName + " out of the storage room to " + outside + ".");
            }
        }

        /// <summary>
        /// Prefers the player's recorded return position, then the entrance exit spot, then the
        /// town spawn, skipping zero vectors and spots inside the room.
        /// </summary>
        private Vector3 PetWaitingSpot()
        {
            if (!InRoomBounds(returnPosition) && returnPosition.sqrMagnitude > 0.01f)
                return returnPosition;
            if (!InRoomBounds(entranceReturn) && entranceReturn.sqrMagnitude > 0.01f)
                return entranceReturn;
            return TownSpawn();
        }

        /// <summary>
        /// First spawn point of the current town; with no town or spawn points it falls back to the
        /// player's position, or zero when there is no player.
        /// </summary>
        private static Vector3 TownSpawn()
        {
            Town town = Town.InstanceExists() ? Town.Instance : null;
            if (town != null && town.possibleSpawnPoints != null && town.possibleSpawnPoints.Length > 0)
                return town.possibleSpawnPoints[0].position;
            return Player.PlayerChar != null ? Player.PlayerChar.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Build order: layer, records, geometry, legacy migration, chest spawning, keeper, then
        /// NavMesh bake. Migration needs the built anchors, and the bake comes after chests and
        /// keeper so they are part of the geometry.
        /// </summary>
        private void BuildRoom()
        {
            try
            {
                if (interactableLayer == 0)
                {
                    try { interactableLayer = FindInteractableLayer(); } catch (Exception e) { PermanentStoragePlugin.Log.LogWarning("Could not find an interaction layer; using Default. " + e.Message); }
                }

                Vector3 origin = new Vector3(RoomXZ, RoomY, RoomXZ);
                EnsureRecords();
                PermanentStoragePlugin.Log.LogInfo("Building 3-cell dungeon room from existing Grove assets at " + origin + ".");
                room = RoomBuilder.Build(origin, interactableLayer, this);
                MigrateLegacyChests();
                SpawnPlacedChests();
                CreateKeeper();
                // Bake the room NavMesh once the geometry exists; a failed bake leaves the
                // room usable without it.
                try { RoomBuilder.BakeNavMesh(room); }
                catch (Exception bakeFailure)
                {
                    PermanentStoragePlugin.Log.LogWarning("Room NavMesh bake failed; using the room without a baked NavMesh. " + bakeFailure.Message);
                }
                PermanentStoragePlugin.Log.LogInfo("Storage room ready. Spawn=" + room.Spawn + ".");
            }
            catch (Exception e)
            {
                PermanentStoragePlugin.Log.LogError("Could not build the test room: " + e);
                // Any failure before the NavMesh bake throws away the partly built room, so later
                // calls see room as null and can try again.
                if (room != null && room.Root != null) Destroy(room.Root);
                room = null;
            }
        }

        public void TalkToKeeper()
        {
            // Works only inside the room with records loaded; during placement or reposition mode
            // it repeats the current instructions instead of opening the menu.
            if (!inside || file == null) return;
            if (placingChest) { SetPlacementHint("Left-click to place or move the chest, or right-click/Esc to cancel."); return; }
            if (repositionMode) { SetPlacementHint("Reposition mode is active. Interact with a chest to move it, or press Esc to finish."); return; }

            bool haveMimic = MimicChestItem.HasOne();
            int placed = PlacedChestCount();
            // Placing needs a Mimic body and a free slot; moving needs at least one placed chest.
            // For example, a full room of 24 with a body in hand can only reposition, and the
            // keeper says the room is full.
            bool canPlace = haveMimic && placed < MaxPlacedChests;
            bool canMove = placed > 0;
            string keeper = KeeperDisplayName().ToUpperInvariant();

            if (!canPlace && !canMove)
            {
                string reason = placed >= MaxPlacedChests ? "This room has no more space for chests." :
                    "Bring me the body of a Mimic. They sometimes leave one behind when they fall.\n\nI will turn it into a storage chest for this room, free of charge.";
                ShowInfo(keeper + "\n\n" + reason);
            }
            else if (!PromptUI.InstanceExists())
            {
                // If the prompt UI is missing, the choice menus are skipped silently; the
                // info-only case above still needs the prompt UI to show anything.
                return;
            }
            else if (canPlace && canMove)
            {
                PromptUI.Instance.ShowPromptRaw(
                    keeper + "\n\nThat Mimic body will make a fine chest. Place a new one, or move a chest you already placed?\n\nIt costs nothing; the body is the cost.",
                    place => { if (place) BeginChestPlacement(); else BeginChestReposition(); },
                    true, "Place chest", "Reposition");
            }
            else if (canPlace)
            {
                PromptUI.Instance.ShowPromptRaw(
                    keeper + "\n\nThat Mimic body will make a fine chest. Place it wherever you like in this room.\n\nIt costs nothing; the body is the cost.",
                    place => { if (place) BeginChestPlacement(); }, true, "Place chest", "Not now");
            }
            else
            {
                string detail = haveMimic
                    ? "This room is full, but I can help you move a chest you already placed."
                    : "Bring me the body of a Mimic for a new chest, or I can help you move one you already placed.";
                PromptUI.Instance.ShowPromptRaw(keeper + "\n\n" + detail,
                    move => { if (move) BeginChestReposition(); },
                    true, "Reposition", "Not now");
            }
        }

        /// <summary>
        /// Starts placing a new chest at the player's position, clamped into the placeable area,
        /// with no rotation; any reposition mode is ended.
        /// </summary>
        public void BeginChestPlacement()
        {
            if (placingChest || !inside || room == null || room.Root == null) return;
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

            repositionMode = false;

            Player player = Player.PlayerChar;
            Vector3 start = player != null ? player.transform.position : room.Spawn;
            placementLocal = room.Root.transform.InverseTransformPoint(start);
            // The placeable area is x 1.6 to 22.4 and z 2.6 to 22.4; the same limits are used by
            // the per-frame update and by IsPlacementValid.
            placementLocal.x = Mathf.Clamp(placementLocal.x, 1.6f, 22.4f);
            placementLocal.z = Mathf.Clamp(placementLocal.z, 2.6f, 22.4f);
            placementLocal.y = 0.02f;
            placementRotation = 0f;
            ChestRotationInput.EnsureRegistered();
            Vector3 previewPosition = room.Root.transform.TransformPoint(placementLocal);
            placementPreview = StorageChestFactory.CreatePlacementPreview(room.Root.transform, previewPosition, 0);
            // The preview's own height above its floor point is remembered and added back each
            // frame, so the preview keeps that lift while it moves.
            placementLift = placementPreview != null ? placementPreview.transform.position.y - previewPosition.y : 0f;
            // Starts as invalid until the first update has checked the spacing rules.
            placementValid = false;
            placingChest = true;
            SetPlacementHint("Left-click to place the chest. R rotates it 90 degrees (rebindable in FATE Rebind). Right-click or Esc cancels.");
            PermanentStoragePlugin.Log.LogInfo("Chest placement started at room-local " + placementLocal + ".");
        }

        /// <summary>
        /// Turns on reposition mode, where interacting with a chest calls TryBeginChestReposition;
        /// an ongoing new-chest placement is cancelled first.
        /// </summary>
        public void BeginChestReposition()
        {
            if (!inside || room == null || room.Root == null) return;
            if (placingChest) CancelChestPlacement("Chest placement cancelled.");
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
        /// Picks up a chest: its world pose and active state are kept for restoring on cancel, the
        /// real chest is hidden, and a preview takes its place.
        /// </summary>
        public bool TryBeginChestReposition(StorageChest chest)
        {
            if (!repositionMode || placingChest || chest == null || chest.Record == null || room == null || room.Root == null) return false;
            movingChest = chest;
            movingChestPosition = chest.transform.position;
            movingChestRotation = chest.transform.rotation;
            movingChestActive = chest.gameObject.activeSelf;
            chest.gameObject.SetActive(false);
            placementLocal = new Vector3(chest.Record.localX, chest.Record.localY, chest.Record.localZ);
            placementRotation = Mathf.Repeat(chest.Record.rotationY, 360f);
            ChestRotationInput.EnsureRegistered();
            Vector3 previewPosition = room.Root.transform.TransformPoint(placementLocal);
            placementPreview = StorageChestFactory.CreatePlacementPreview(room.Root.transform, previewPosition, 0);
            placementLift = placementPreview != null ? placementPreview.transform.position.y - previewPosition.y : 0f;
            if (placementPreview != null)
                placementPreview.transform.rotation = room.Root.transform.rotation * Quaternion.Euler(0f, placementRotation, 0f);
            // The chest's own record is ignored in the spacing check, so a chest is never too
            // close to itself.
            placementValid = IsPlacementValid(placementLocal, chest.Record);
            placingChest = true;
            SetPlacementHint("Move the chest with the mouse. Left-click to place it, R rotates, Esc cancels.");
            PermanentStoragePlugin.Log.LogInfo("Repositioning " + chest.Record.id + ".");
            return true;
        }

        /// <summary>
        /// Writes the new pose into the record, moves the real chest, and saves. movingChest is
        /// cleared before EndChestPlacement so the chest is not put back at its old spot.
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
            chest.transform.SetPositionAndRotation(room.Root.transform.TransformPoint(placementLocal), room.Root.transform.rotation * Quaternion.Euler(0f, placementRotation, 0f));
            movingChest = null;
            chest.gameObject.SetActive(movingChestActive);
            SaveNow();
            EndChestPlacement();
            SetPlacementHint("Chest moved. Interact with another chest to move it, or press Esc to finish.");
            PermanentStoragePlugin.Log.LogInfo("Moved " + record.id + " to room-local " + placementLocal + ".");
        }

        public void ExitChestRepositionMode()
        {
            if (movingChest != null) CancelChestPlacement("Chest move cancelled.");
            repositionMode = false;
            SetPlacementHint("Reposition mode finished.");
            PermanentStoragePlugin.Log.LogInfo("Chest reposition mode finished.");
        }

        /// <summary>
        /// Per-tick placement step: follows the mouse on the room floor plane, handles rotation,
        /// refreshes validity and the preview, then acts on clicks. While only reposition mode is
        /// active, it just listens for right-click or Esc.
        /// </summary>
        private void UpdateChestPlacement()
        {
            if (repositionMode && !placingChest)
            {
                // Leaving the room or losing it ends reposition mode at once, whatever the input.
                if (!inside || room == null || room.Root == null) { repositionMode = false; HideChestHintUI(); return; }
                if (InputBlocker.Blocked) return;
                if (GetMouseButtonDown(1) || UnityEngine.Input.GetKeyDown(KeyCode.Escape)) ExitChestRepositionMode();
                return;
            }

            if (!placingChest) return;
            if (!inside || room == null || room.Root == null || Player.PlayerChar == null)
            {
                CancelChestPlacement("Chest placement cancelled.");
                return;
            }
            // A new placement is cancelled if the Mimic body is no longer held; moving an existing
            // chest needs no body.
            if (movingChest == null && !MimicChestItem.HasOne()) { CancelChestPlacement("You no longer have a Mimic body, so placement was cancelled."); return; }
            if (InputBlocker.Blocked) return;

            Camera camera = Camera.main;
            if (camera == null) return;
            Ray ray = camera.ScreenPointToRay(GetMousePosition());
            // The plane runs at the room root's height, so the hit point is on the room floor
            // however high the camera is.
            Plane floor = new Plane(Vector3.up, new Vector3(0f, room.Root.transform.position.y, 0f));
            float hit;
            if (floor.Raycast(ray, out hit))
            {
                Vector3 world = ray.GetPoint(hit);
                Vector3 local = room.Root.transform.InverseTransformPoint(world);
                local.x = Mathf.Clamp(local.x, 1.6f, 22.4f);
                local.z = Mathf.Clamp(local.z, 2.6f, 22.4f);
                local.y = 0.02f;
                placementLocal = local;
            }

            if (ChestRotationInput.WasPressedThisFrame())
            {
                // R steps through 0, 90, 180 and 270 degrees; Repeat wraps 360 back to 0.
                placementRotation = Mathf.Repeat(placementRotation + 90f, 360f);
                SetPlacementHint("Chest rotated. Left-click to place it, or press R again for the next 90 degrees.");
            }

            placementValid = IsPlacementValid(placementLocal, movingChest != null ? movingChest.Record : null);
            if (placementPreview != null)
            {
                Vector3 previewPosition = room.Root.transform.TransformPoint(placementLocal);
                previewPosition.y += placementLift;
                placementPreview.transform.position = previewPosition;
                placementPreview.transform.rotation = room.Root.transform.rotation * Quaternion.Euler(0f, placementRotation, 0f);
                StorageChestFactory.SetPreviewValid(placementPreview, placementValid);
            }

            // A left-click on an invalid spot only shows a hint; the preview stays so the player
            // can try again.
            if (GetMouseButtonDown(0))
            {
                if (placementValid)
                {
                    if (movingChest != null) CommitChestReposition();
                    else PlaceChestNow();
                }
                else SetPlacementHint("Too close to the Keeper or another chest. Move the preview and click again.");
            }

            // Cancel is checked after the click, so a frame that places the chest has already
            // ended placement and the cancel then does nothing.
            if (GetMouseButtonDown(1) || UnityEngine.Input.GetKeyDown(KeyCode.Escape)) CancelChestPlacement(movingChest != null ? "Chest move cancelled." : "Chest placement cancelled.");
        }

        /// <summary>
        /// Valid spots lie inside the placeable area, at least 2.4 units from the keeper (5.76
        /// squared) and at least 2 units (4 squared) from every other placed chest, measured only
        /// on x and z.
        /// </summary>
        private bool IsPlacementValid(Vector3 local, StorageChestRecord ignore = null)
        {
            if (local.x < 1.6f || local.z < 2.6f || local.x > 22.4f || local.z > 22.4f) return false;
            if (keeper != null)
            {
                Vector3 keeperLocal = room.Root.transform.InverseTransformPoint(keeper.transform.position);
                float dx = local.x - keeperLocal.x;
                float dz = local.z - keeperLocal.z;
                if (dx * dx + dz * dz < 5.76f) return false;
            }
            if (file == null || file.chests == null) return true;
            foreach (StorageChestRecord record in file.chests)
            {
                if (record == null || !record.placed || record == ignore) continue;
                float dx = local.x - record.localX;
                float dz = local.z - record.localZ;
                if (dx * dx + dz * dz < 4f) return false;
            }
            return true;
        }

        /// Legacy chest orientations were previously stored as an absolute yaw facing the room's centre; removing
        /// that small inward bias makes moved chests face straight "out" from their own cell.
        private static float LegacyCenterFacingYaw(Vector3 local)
        {
            // Yaw of the direction from a chest toward the room centre (12, 12); for example local
            // (3, 0, 13) gives atan2(9, -1) of about 96.3 degrees, and a chest at the exact centre
            // gives 180.
            Vector3 directionToCenter = new Vector3(RoomSize / 2f - local.x, 0f, RoomSize / 2f - local.z);
            if (directionToCenter.sqrMagnitude < 0.01f) return 180f;
            return Mathf.Atan2(directionToCenter.x, directionToCenter.z) * Mathf.Rad2Deg;
        }

        // Freeform placement: the chest is built and saved before the Mimic body is consumed.
        private void PlaceChestNow()
        {
            // Each step is undone if the next one fails: the record is added, then spawned, then
            // saved, and only then is the Mimic body consumed, so a failure never costs the body.
            if (!placingChest || file == null || room == null) return;
            StorageChestRecord record = new StorageChestRecord();
            // Ids are numbered past the highest existing suffix, so removed chests do not free
            // their numbers.
            record.id = NextChestId(file.chests);
            record.unlocked = true;
            record.unlockMethod = "mimic-placed";
            record.placed = true;
            record.localX = placementLocal.x;
            record.localY = placementLocal.y;
            record.localZ = placementLocal.z;
            record.rotationY = Mathf.Repeat(placementRotation, 360f);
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
            // If consuming fails after a successful save, the chest and record are removed and the
            // file is saved again so the removed chest does not come back.
            if (!MimicChestItem.ConsumeOne())
            {
                RemoveSpawnedChest(record);
                file.chests.Remove(record);
                SaveNow();
                CancelChestPlacement("The Mimic body could not be consumed; no chest was placed.");
                return;
            }
            // Let the chest-name menu slot show the Storage UI title immediately.
            WallStyleMenu.RegisterChestName(record);
            EndChestPlacement();
            SetPlacementHint("Chest placed. Bring another Mimic body for more storage.");
            PermanentStoragePlugin.Log.LogInfo("Placed " + record.id + " at room-local " + placementLocal + " using one Mimic body.");
        }

        /// <summary>
        /// Finds the live chest object through its record reference, inactive ones included, and
        /// destroys the first match.
        /// </summary>
        private void RemoveSpawnedChest(StorageChestRecord record)
        {
            if (room == null || room.Root == null || record == null) return;
            foreach (StorageChest chest in room.Root.GetComponentsInChildren<StorageChest>(true))
            {
                if (chest != null && chest.Record == record) { Destroy(chest.gameObject); break; }
            }
        }

        /// <summary>
        /// Clears placement state; a chest that was picked up for moving and not committed goes
        /// back to its original pose and active state.
        /// </summary>
        private void EndChestPlacement()
        {
            placingChest = false;
            if (placementPreview != null) { Destroy(placementPreview); placementPreview = null; }
            if (movingChest != null)
            {
                movingChest.transform.SetPositionAndRotation(movingChestPosition, movingChestRotation);
                movingChest.gameObject.SetActive(movingChestActive);
                movingChest = null;
            }
        }

        private void CancelChestPlacement(string message)
        {
            // Does nothing when no placement is running, so repeated cancel paths show no extra
            // messages.
            if (!placingChest) return;
            EndChestPlacement();
            SetPlacementHint(message);
            PermanentStoragePlugin.Log.LogInfo(message);
        }

        private void SetPlacementHint(string message)
        {
            placementHint = message;
            // A hint stays current for 4 seconds of game time.
            placementHintUntil = Time.time + 4f;
            MimicChestItem.ShowPlacementMessage(message);
        }

        /// <summary>
        /// Picks the hint text: placement controls while placing, then a recent hint, then the
        /// reposition reminder; outside the room or with nothing to show the hint is cleared.
        /// </summary>
        private void UpdateChestHintUI()
        {
            if (!inside)
            {
                HideChestHintUI();
                return;
            }

            string text;
            if (placingChest)
            {
                string action = placementValid
                    ? (movingChest != null ? "Left Click Move Here" : "Left Click Place")
                    : "Move to a clear spot";
                text = action + "   R Rotate   Right Click / Esc Cancel";
            }
            else if (!string.IsNullOrEmpty(placementHint) && Time.time <= placementHintUntil)
            {
                text = placementHint;
            }
            else if (repositionMode)
            {
                text = "Reposition mode   Interact with a chest to move it   Esc Finish";
            }
            else
            {
                HideChestHintUI();
                return;
            }

            SetChestHintUI(text);
        }

        private void SetChestHintUI(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                HideChestHintUI();
                return;
            }

            // Look up the native hint's body text at most every two seconds until it exists.
            // Writing it directly preserves the game's own font and placement.
            if (gameHintText == null && Time.unscaledTime >= nextGameHintLookup)
            {
                nextGameHintLookup = Time.unscaledTime + 2f;
                try
                {
                    if (InputHintUI.InstanceExists())
                    {
                        // The game's hint text field is private, so it is read through reflection;
                        // if the field is missing or the lookup throws, nothing is written and the
                        // lookup is tried again two seconds later.
                        FieldInfo field = typeof(InputHintUI).GetField("inputHintText", BindingFlags.Instance | BindingFlags.NonPublic);
                        gameHintText = field != null ? field.GetValue(InputHintUI.Instance) as TMP_Text : null;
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
                // The written text is remembered so HideChestHintUI can tell its own text from the
                // game's.
                gameHintTextValue = text;
            }
        }

        private void HideChestHintUI()
        {
            // Only erase the native hint while it still contains our last storage message, so
            // a foreign interaction hint is never touched.
            if (gameHintText != null && !string.IsNullOrEmpty(gameHintTextValue) && gameHintText.text == gameHintTextValue)
                gameHintText.text = string.Empty;
            gameHintTextValue = null;
        }

        /// <summary>
        /// Reads the mouse position from the new input system through reflection when it is
        /// present, then from the legacy Input class, and finally falls back to the screen centre.
        /// </summary>
        private static Vector3 GetMousePosition()
        {
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object currentMouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                PropertyInfo positionProperty = currentMouse != null ? currentMouse.GetType().GetProperty("position") : null;
                object position = positionProperty != null ? positionProperty.GetValue(currentMouse) : null;
                if (position != null)
                {
                    float x = (float)position.GetType().GetProperty("x").GetValue(position);
                    float y = (float)position.GetType().GetProperty("y").GetValue(position);
                    return new Vector3(x, y, 0f);
                }
            }
            catch {}
            try { return Input.mousePosition; }
            catch {}
            return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>
        /// Same reflection path as GetMousePosition; button 0 is left, 1 is right and any other
        /// value is middle. With neither input system available it returns false.
        /// </summary>
        private static bool GetMouseButtonDown(int button)
        {
            try
            {
                Type mouseType = FindInputType("UnityEngine.InputSystem.Mouse", "Unity.InputSystem");
                PropertyInfo currentProperty = mouseType != null ? mouseType.GetProperty("current", BindingFlags.Public | BindingFlags.Static) : null;
                object currentMouse = currentProperty != null ? currentProperty.GetValue(null) : null;
                if (currentMouse != null)
                {
                    string buttonName = button == 1 ? "rightButton" : button == 0 ? "leftButton" : "middleButton";
                    PropertyInfo buttonProperty = currentMouse.GetType().GetProperty(buttonName);
                    object buttonControl = buttonProperty != null ? buttonProperty.GetValue(currentMouse) : null;
                    PropertyInfo pressedProperty = buttonControl != null ? buttonControl.GetType().GetProperty("wasPressedThisFrame") : null;
                    return pressedProperty != null && (bool)pressedProperty.GetValue(buttonControl);
                }
            }
            catch {}
            try { return Input.GetMouseButtonDown(button); }
            catch { return false; }
        }

        /// <summary>
        /// Tries the assembly-qualified name first, then searches every loaded assembly, skipping
        /// any that throws.
        /// </summary>
        private static Type FindInputType(string fullName, string assemblyName)
        {
            Type type = Type.GetType(fullName + ", " + assemblyName);
            if (type != null) return type;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { type = assembly.GetType(fullName); } catch { type = null; }
                if (type != null) return type;
            }
            return null;
        }

        /// <summary>
        /// Uses the game's full teleport, then also sets the transform directly and resets rotation
        /// to identity.
        /// </summary>
        private void Teleport(Vector3 position)
        {
            Player player = Player.PlayerChar;
            if (player == null) return;
            player.TeleportToPosition(position);
            Transform playerTransform = player.transform;
            if (playerTransform != null)
            {
                playerTransform.position = position;
                playerTransform.rotation = Quaternion.identity;
            }
        }

        /// Teleport only the player, without the full scene teleport.
        private void TeleportPlayerOnly(Vector3 position)
        {
            // Moves the player with SetPositionProper instead of the full teleport; used for
            // entering and resuming inside the room.
            Player player = Player.PlayerChar;
            if (player == null) return;
            player.SetPositionProper(position);
            Transform playerTransform = player.transform;
            if (playerTransform != null)
            {
                playerTransform.position = position;
                playerTransform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Runs mid behind a 0.25 second fade to black and back when the overlay exists, and
        /// straight away otherwise.
        /// </summary>
        private void Transition(Action mid)
        {
            if (SystemOverlay.InstanceExists())
                SystemOverlay.Instance.FadeToBlack(() => { mid(); SystemOverlay.Instance.FadeToClear(null, false, 0.25f); }, 0.25f);
            else mid();
        }

        private void ApplyRoomAmbience()
        {
            if (AudioManager.InstanceExists())
            {
                // Cavern ambience inside the storage room.
                AudioManager.Instance.PlayMusic(AudioData.AudioClipName.LV_CavernBasic_AMB_LOOP, true);
            }
            if (PlayerUI.InstanceExists())
            {
                PlayerUI.Instance.SetLocationText("Permanent Storage Room", null);
            }
        }

        private void RestoreTownAmbience()
        {
            if (AudioManager.InstanceExists())
            {
                AudioManager.Instance.PlayMusic(AudioData.AudioClipName.LV_CavernBasic_AMB_LOOP, true);
            }
            if (PlayerUI.InstanceExists())
            {
                // Falls back to a fixed town name when no Town instance exists.
                string name = Town.InstanceExists() ? Town.Instance.TownName : "The Town of Grove";
                PlayerUI.Instance.SetLocationText(name, null);
            }
        }
        /// <summary>
        /// Works only for a locked chest and needs the prompt UI. "Yes" spends one Mimic body, "No"
        /// leads to a gold purchase.
        /// </summary>
        public void ShowUnlockPrompt(StorageChest chest)
        {
            if (chest == null || chest.Record == null || chest.Record.unlocked) return;
            if (!PromptUI.InstanceExists()) return;

            int cost = PermanentStoragePlugin.GoldUnlockCost.Value;
            // A negative configured cost counts as free, which also keeps the later cast to an
            // unsigned amount valid.
            if (cost < 0) cost = 0;
            PromptUI.Instance.ShowPromptRaw(
                "STORAGE CHEST - LOCKED\n\nYes: use 1 Mimic Chest to unlock this position.\nNo: purchase it for " + cost.ToString("N0") + " gold instead.",
                useMimic =>
                {
                    if (useMimic)
                    {
                        // Checks for a body before consuming it so the player gets a reason
                        // instead of a silent failure.
                        if (!MimicChestItem.HasOne())
                        {
                            ShowInfo("You do not have a Mimic Chest.\n\nKill Mimics in dungeons for a chance to find one, or pay gold instead.");
                            return;
                        }
                        if (MimicChestItem.ConsumeOne()) UnlockChest(chest, "mimic");
                        else ShowInfo("The Mimic Chest could not be consumed.");
                    }
                    else PromptForGold(chest, cost);
                }, true, "Yes", "No");
        }

        private void PromptForGold(StorageChest chest, int cost)
        {
            PromptUI.Instance.ShowPromptRaw("Purchase this storage position for " + cost.ToString("N0") + " gold?\n\nYes purchases it. No cancels.", buy =>
            {
                if (!buy) return;
                // Affordability is checked when the player confirms, not when the prompt opens, so
                // gold spent in between is taken into account.
                if (!PlayerStatus.InstanceExists() || !PlayerStatus.Instance.CanAfford(cost))
                {
                    ShowInfo("You do not have enough gold.");
                    return;
                }
                PlayerStatus.Instance.RemoveGold((uint)cost);
                UnlockChest(chest, "gold");
            }, true, "Yes", "No");
        }

        private void ShowInfo(string body)
        {
            if (PromptUI.InstanceExists()) PromptUI.Instance.ShowPromptRaw(body, null, false, "OK", null);
        }

        private void UnlockChest(StorageChest chest, string method)
        {
            // Repeated confirmations are ignored once the chest is unlocked, so gold or a body is
            // never recorded twice.
            if (chest == null || chest.Record == null || chest.Record.unlocked) return;
            chest.Record.unlocked = true;
            chest.Record.unlockMethod = method;
            chest.RefreshVisual();
            SaveNow();
            if (AudioManager.InstanceExists()) AudioManager.Instance.PlayAudioClip(AudioData.AudioClipName.SFX_LOOT_UNLOCK_01, true);
            PermanentStoragePlugin.Log.LogInfo("Unlocked " + chest.Record.id + " using " + method + ".");
        }
        /// Open one saved chest through the room's stash proxy in the stock inventory UI.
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
        /// Activates the proxy and waits up to 120 frames for its item list; if it never appears
        /// the proxy is turned off again and the chest stays closed.
        /// </summary>
        private IEnumerator OpenStorageRoutine(StorageChest chest)
        {
            Stash proxy = room.Proxy;
            proxy.gameObject.SetActive(true);
            // Stash.Awake allocates the item list on the following frame.
            for (int frame = 0; frame < 120 && proxy.GetItems() == null; frame++) yield return null;
            if (proxy.GetItems() == null)
            {
                proxy.gameObject.SetActive(false);
                PermanentStoragePlugin.Log.LogWarning("The storage proxy did not initialize; the chest could not open.");
                yield break;
            }

            // Defensive against a previously stranded proxy state.
            ClearProxy(proxy);
            // Overflow is emptied before seeding so leftovers from an earlier chest cannot end up
            // in this chest's record.
            overflow.Clear();
            SeedProxy(proxy, chest.Record);
            // Other active stashes are turned off before the proxy's interact call and come back
            // in OnStorageClosed or CleanupRoom.
            HideOtherStashes(proxy);
            openChest = chest;
            proxy.Interact(null);
            if (PlayerUI.InstanceExists())
            {
                PlayerUI ui = PlayerUI.Instance;
                // The close handler is added here and removed in DetachStorageEvents; together with
                // the three stash events it saves every change while the chest is open.
                ui.onClosedTabs += OnStorageClosed;
                InventoryUI inventoryUi = ui.InventoryUI;
                if (inventoryUi != null)
                {
                    inventoryUi.onAddItemToStash += OnStashChanged;
                    inventoryUi.onItemMovedInStash += OnStashMoved;
                    inventoryUi.onRemoveItemFromStash += OnStashRemovedFromProxy;
                }
            }
            PermanentStoragePlugin.Log.LogInfo("Storage chest " + chest.Record.id + " opened in the stock inventory UI with " + proxy.GetItems().Count + " item(s).");
        }

        /// <summary>
        /// Moves out every item still in the proxy, iterating over a copy because the live list
        /// shrinks while it is emptied.
        /// </summary>
        private void ClearProxy(Stash proxy)
        {
            List<Item> stale = proxy.GetItems();
            if (stale == null) return;
            foreach (Item item in stale.ToArray()) proxy.OnItemMovedFromStash(item);
        }

        /// <summary>
        /// Rebuilds each saved item from the item definition whose display name matches its base
        /// name, then applies its saved instance data.
        /// </summary>
        private void SeedProxy(Stash proxy, StorageChestRecord record)
        {
            if (record == null || record.items == null) return;
            ItemSaveData[] saved = record.items.ToArray();
            for (int i = 0; i < saved.Length; i++)
            {
                ItemSaveData save = saved[i];
                if (save == null) continue;
                ItemData data = FateDB.Instance.AllItems.Find(a => a != null && a.displayName == save.baseName);
                if (data == null)
                {
                    PermanentStoragePlugin.Log.LogWarning("Stored item definition missing: " + save.baseName + "; keeping it in the save.");
                    overflow.Add(save);
                    continue;
                }

                Item item = new Item(data);
                item.ApplyInstance(save);
                // Saved slot indexes from 20 up map to the proxy's local slots.
                int localSlot = save.slotIndex >= 20 ? save.slotIndex - 20 : -1;
                int fitAmount;
                if (proxy.CanFitItem(item, out fitAmount, localSlot, true)) proxy.OnItemMovedToStash(item, localSlot);
                else overflow.Add(save);
            }
        }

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
        /// The item is also removed from the proxy's own list before the snapshot, so the saved
        /// contents no longer include it.
        /// </summary>
        private void OnStashRemovedFromProxy(Item item)
        {
            if (room != null && room.Proxy != null) room.Proxy.OnItemMovedFromStash(item);
            SnapshotOpenChest();
            SaveNow();
        }

        /// <summary>
        /// Events are detached first so the final snapshot and save cannot trigger the handlers
        /// again; the proxy is then turned off and the chest marked closed.
        /// </summary>
        private void OnStorageClosed()
        {
            string closedId = openChest != null && openChest.Record != null ? openChest.Record.id : "unknown";
            DetachStorageEvents();
            SnapshotOpenChest();
            SaveNow();
            ShowHiddenStashes();
            if (room != null && room.Proxy != null) room.Proxy.gameObject.SetActive(false);
            openChest = null;
            PermanentStoragePlugin.Log.LogInfo("Storage chest " + closedId + " closed and saved.");
        }

        private void DetachStorageEvents()
        {
            if (PlayerUI.InstanceExists())
            {
                PlayerUI.Instance.onClosedTabs -= OnStorageClosed;
                InventoryUI inventoryUi = PlayerUI.Instance.InventoryUI;
                if (inventoryUi != null)
                {
                    inventoryUi.onAddItemToStash -= OnStashChanged;
                    inventoryUi.onItemMovedInStash -= OnStashMoved;
                    inventoryUi.onRemoveItemFromStash -= OnStashRemovedFromProxy;
                }
            }
        }

        /// <summary>
        /// Rebuilds the open chest's item list from the live proxy contents plus the overflow
        /// items, replacing the record's list; it needs the proxy, so it has to run before the room
        /// is destroyed.
        /// </summary>
        private void SnapshotOpenChest()
        {
            if (openChest == null || openChest.Record == null || room == null || room.Proxy == null) return;
            List<Item> live = room.Proxy.GetItems();
            if (live == null) return;
            List<ItemSaveData> saved = new List<ItemSaveData>();
            foreach (Item item in live)
            {
                if (item == null) continue;
                ItemSaveData data = new ItemSaveData();
                item.FillInstance(data);
                saved.Add(data);
            }
            // Items that could not be loaded into the proxy stay in the record.
            saved.AddRange(overflow);
            openChest.Record.items = saved;
        }

        private void HideOtherStashes(Stash proxy)
        {
            hiddenStashes.Clear();
            // Searches inactive objects too, but only stashes active at this moment are hidden and
            // recorded, so stashes that were already off stay off when they are shown again.
            Stash[] stashes = UnityEngine.Object.FindObjectsOfType<Stash>(true);
            foreach (Stash stash in stashes)
            {
                if (stash == null || stash == proxy) continue;
                if (!stash.gameObject.activeSelf) continue;
                hiddenStashes.Add(stash.gameObject);
                stash.gameObject.SetActive(false);
            }
        }

        private void ShowHiddenStashes()
        {
            foreach (GameObject stash in hiddenStashes) if (stash != null) stash.SetActive(true);
            hiddenStashes.Clear();
        }

        /// <summary>
        /// Called through the game's pre-save hook, so the open chest's contents and the storage
        /// file are written as part of every game save.
        /// </summary>
        private void OnPreSave(FateSaveData saveData) { SnapshotOpenChest(); SaveNow(); }

        /// <summary>
        /// Returns false when no file is loaded or the write fails; PlaceChestNow relies on this
        /// result to roll back.
        /// </summary>
        private bool SaveNow() { return file != null && StoragePersistence.Save(file); }

        /// <summary>
        /// Teardown order matters: placement is ended, events detached and the open chest
        /// snapshotted while the proxy still exists; then stashes are restored, the room and
        /// entrance destroyed, the file saved and dropped, and the pre-save task removed.
        /// </summary>
        private void CleanupRoom()
        {
            EndChestPlacement();
            repositionMode = false; HideChestHintUI();
            keeper = null;
            DetachStorageEvents();
            SnapshotOpenChest();
            openChest = null;
            ShowHiddenStashes();
            if (room != null && room.Root != null) Destroy(room.Root);
            room = null;
            if (doorGo != null) { Destroy(doorGo); doorGo = null; }
            inside = false;
            if (file != null)
            {
                SaveNow();
                file = null;
            }
            if (preSaveHooked)
            {
                Tableflip.SaveData.RemovePreSaveMainThreadTask(OnPreSave);
                preSaveHooked = false;
            }
        }
    }
}
