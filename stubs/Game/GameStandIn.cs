// Stand-in for the game (Tableflip): boots the stand-in game and plays the player's actions for the host; not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using I2.Loc;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Tableflip
{
    /// <summary>
    /// The host's handle on the game: Boot once, then one call per player action and Report after
    /// every frame. Displays post their changes here; Report prints them to Output, one line each.
    /// </summary>
    public static class GameStandIn
    {
        /// <summary>The save slot's uniqueId; 0 means no save slot.</summary>
        public static uint SaveSlotId = 1;
        public static TextWriter Output = Console.Out;

        private static readonly List<string> pending = new List<string>();
        private static string lastHint = "";
        private static bool booted;
        private static bool saveLoaded;

        public static void Boot()
        {
            if (booted)
                return;
            booted = true;

            GameObject dbObject = new GameObject("FateDB");
            UnityEngine.Object.DontDestroyOnLoad(dbObject);
            FateDB db = dbObject.AddComponent<FateDB>();
            GameContent.Populate(db);
            // Every item the game ships has its name in the text table; items added later have none.
            foreach (ItemData item in db.AllItems)
            {
                if (item != null)
                    LocalizationManager.Terms["Items/" + item.displayName] = item.displayName;
            }
            GameContent.RegisterScenes();

            GameObject ui = new GameObject("GameUI");
            UnityEngine.Object.DontDestroyOnLoad(ui);
            ui.AddComponent<EventSystem>();
            ui.AddComponent<PromptUI>();
            ui.AddComponent<PlayerUI>().InventoryUI = ui.AddComponent<InventoryUI>();
            ui.AddComponent<PlayerStatus>();
            ui.AddComponent<AudioManager>();
            ui.AddComponent<SystemOverlay>();
            ui.AddComponent<InputHintUI>();
            ui.AddComponent<TooltipUI>();

            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.rotation = Quaternion.LookRotation(-Player.CameraOffset, Vector3.up);
            UnityEngine.Object.DontDestroyOnLoad(cameraObject);
            Camera camera = cameraObject.AddComponent<Camera>();

            GameObject playerObject = new GameObject("Player");
            UnityEngine.Object.DontDestroyOnLoad(playerObject);
            Player player = playerObject.AddComponent<Player>();
            player.CharacterName = "Player";
            player.followCamera = camera;
            GameObject agent = new GameObject("NavMeshAgent");
            agent.transform.SetParent(playerObject.transform, false);
            agent.AddComponent<NavMeshAgent>();

            SaveData.CurrentSaveSlot = SaveSlotId == 0 ? null : new SaveData.SaveSlot { uniqueId = SaveSlotId };
            SceneManager.sceneLoaded += OnSceneLoaded;
            AudioSource.ClipPlayedAtPoint += (clip, position, volume) => Post("Audio", clip.name, false);
        }

        /// <summary>
        /// The player starts each scene at the town's first spawn point (the origin elsewhere); the
        /// first scene loaded starts where the slot's game save left the player, if it was saved there.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Town town = Town.InstanceExists() ? Town.Instance : null;
            bool hasSpawn = town != null && town.possibleSpawnPoints != null && town.possibleSpawnPoints.Length > 0;
            Vector3 start = hasSpawn ? town.possibleSpawnPoints[0].position : Vector3.zero;
            if (!saveLoaded && SaveData.TryLoadPlayer(scene.name, out Vector3 saved))
                start = saved;
            saveLoaded = true;
            Player.PlayerChar.TeleportToPosition(start);
            if (PlayerUI.InstanceExists())
                PlayerUI.Instance.SetLocationText(town != null ? town.TownName : scene.name, null);
        }

        /// <summary>
        /// Queues a display line. With replace, a line of the same tag still waiting is replaced,
        /// so a display changed twice in a frame prints what it shows at the end.
        /// </summary>
        internal static void Post(string tag, string text, bool replace)
        {
            string head = "[" + tag + "] ";
            string line = head + (text ?? "").Replace("\r", "").Replace("\n\n", " / ").Replace("\n", " / ");
            int index = replace ? pending.FindIndex(l => l.StartsWith(head, StringComparison.Ordinal)) : -1;
            if (index >= 0)
                pending[index] = line;
            else
                pending.Add(line);
        }

        /// <summary>Prints the display changes since the last call.</summary>
        public static void Report()
        {
            string hint = InputHintUI.InstanceExists() ? InputHintUI.Instance.Text ?? "" : "";
            if (hint != lastHint)
            {
                lastHint = hint;
                Post("Hint", hint.Length > 0 ? hint : "(none)", true);
            }
            foreach (string line in pending)
                Output.WriteLine(line);
            pending.Clear();
        }

        /// <summary>
        /// Uses the interactable in range (distance to its collider's box, or to its position when
        /// it has none) with the highest InteractionPriority, the nearest first among equals.
        /// </summary>
        public static void Use()
        {
            Player player = Player.PlayerChar;
            Vector3 from = player.transform.position;
            InteractableSceneObject best = null;
            float bestDistance = 0f;
            foreach (InteractableSceneObject candidate in UnityEngine.Object.FindObjectsOfType<InteractableSceneObject>())
            {
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy)
                    continue;
                Collider collider = candidate.GetComponent<Collider>();
                Vector3 to = collider != null && collider.enabled ? collider.bounds.ClosestPoint(from) : candidate.transform.position;
                float distance = Vector3.Distance(from, to);
                if (distance > candidate.InteractRange)
                    continue;
                if (best == null || candidate.InteractionPriority > best.InteractionPriority
                    || (candidate.InteractionPriority == best.InteractionPriority && distance < bestDistance))
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            if (best == null)
                throw new InvalidOperationException("nothing to use in range");
            Post("Use", string.IsNullOrEmpty(best.InteractableName) ? best.name : best.InteractableName, false);
            best.Interact(player);
        }

        /// <summary>Answers the open prompt; the click also lands on the UI in the next frame.</summary>
        public static void Answer(bool yes)
        {
            StandIn.PressMouse(0, true);
            PromptUI.Instance.Answer(yes);
        }

        /// <summary>Adds n new items of the definition named itemName and shows the last one's tooltip.</summary>
        public static void Give(string itemName, int n)
        {
            ItemData data = FateDB.Instance.AllItems.Find(d => d != null
                && (Same(d.displayName, itemName) || Same(d.name, itemName)));
            if (data == null)
                throw new InvalidOperationException("no item named " + itemName);
            Item item = null;
            for (int i = 0; i < n; i++)
            {
                item = new Item(data);
                Player.PlayerChar.inventory.Add(item);
            }
            ShowItemTooltip(item);
        }

        public static void SetGold(int gold)
        {
            PlayerStatus.Instance.gold = gold;
        }

        /// <summary>A pet that follows the player from scene to scene.</summary>
        public static void AddPet(Vector3 position)
        {
            Player player = Player.PlayerChar;
            GameObject go = new GameObject("Pet");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Character pet = go.AddComponent<Character>();
            pet.CharacterName = "Pet " + (player.pets.Count + 1);
            pet.SetPositionProper(position);
            player.pets.Add(pet);
        }

        /// <summary>Moves an inventory item into the open stash at a local slot (-1: first free).</summary>
        public static void StashPut(string itemName, int slot)
        {
            Item item = Player.PlayerChar.inventory.Find(i => Named(i, itemName));
            if (item == null)
                throw new InvalidOperationException("no " + itemName + " in the inventory");
            PlayerUI.Instance.InventoryUI.PutInStash(item, slot);
        }

        public static void StashTake(string itemName)
        {
            PlayerUI.Instance.InventoryUI.TakeFromStash(StashItem(itemName));
        }

        public static void StashMove(string itemName, int slot)
        {
            PlayerUI.Instance.InventoryUI.MoveInStash(StashItem(itemName), slot);
        }

        public static void CloseTabs()
        {
            PlayerUI.Instance.CloseTabs();
        }

        /// <summary>
        /// Kills the nearest Mimic within 3 m, spawning one beside the player when there is none;
        /// a Mimic already dead there dies again (its Die runs a second time).
        /// </summary>
        public static void KillMimic()
        {
            Vector3 at = Player.PlayerChar.transform.position;
            Monster mimic = null;
            foreach (Monster monster in UnityEngine.Object.FindObjectsOfType<Monster>())
            {
                if (monster.IsMimic() && Vector3.Distance(at, monster.transform.position) <= 3f
                    && (mimic == null || Vector3.Distance(at, monster.transform.position) < Vector3.Distance(at, mimic.transform.position)))
                    mimic = monster;
            }
            if (mimic == null)
                mimic = SpawnMimic(at + new Vector3(1.5f, 0f, 0f));
            mimic.Die();
        }

        private static Monster SpawnMimic(Vector3 position)
        {
            MonsterData data = null;
            foreach (MonsterData candidate in FateDB.Instance.allMonsters ?? new MonsterData[0])
            {
                if (candidate != null && candidate.family == Family.Mimic)
                    data = candidate;
            }
            if (data == null)
                throw new InvalidOperationException("the game has no Mimic");
            GameObject go = new GameObject("Monster_Mimic");
            go.transform.position = position;
            if (data.modelPrefab != null)
                UnityEngine.Object.Instantiate(data.modelPrefab, go.transform, false);
            Monster mimic = go.AddComponent<Monster>();
            mimic.data = data;
            mimic.CharacterName = "Mimic";
            return mimic;
        }

        /// <summary>Takes the nearest dropped item into the inventory and shows its tooltip.</summary>
        public static void PickUp()
        {
            Vector3 at = Player.PlayerChar.transform.position;
            DroppedItem nearest = null;
            foreach (DroppedItem dropped in UnityEngine.Object.FindObjectsOfType<DroppedItem>())
            {
                if (dropped.item != null
                    && (nearest == null || Vector3.Distance(at, dropped.transform.position) < Vector3.Distance(at, nearest.transform.position)))
                    nearest = dropped;
            }
            if (nearest == null)
                throw new InvalidOperationException("nothing to pick up");
            Item item = nearest.item;
            nearest.item = null;
            Player.PlayerChar.inventory.Add(item);
            UnityEngine.Object.Destroy(nearest.gameObject);
            ShowItemTooltip(item);
        }

        /// <summary>A game save: the pre-save tasks, then the stashes.</summary>
        public static void Save()
        {
            SaveData.SaveGame();
        }

        public static string Status()
        {
            Player player = Player.PlayerChar;
            Vector3 p = player.transform.position;
            List<string> items = new List<string>();
            foreach (Item item in player.inventory)
                items.Add(item.ItemDisplayName);
            InventoryUI inventory = PlayerUI.Instance.InventoryUI;
            return "scene=" + SceneManager.GetActiveScene().name
                + " position=" + string.Format(CultureInfo.InvariantCulture, "{0:0.00},{1:0.00},{2:0.00}", p.x, p.y, p.z)
                + " gold=" + PlayerStatus.Instance.gold
                + " pets=" + player.pets.Count
                + "\ninventory: " + (items.Count > 0 ? string.Join(", ", items) : "empty")
                + "\nstash: " + (inventory.openStash != null ? inventory.Describe(inventory.openStash) : "closed")
                + "\nprompt: " + (PromptUI.Instance.isOpen ? PromptUI.Instance.text.Replace("\n", " ") : "none")
                + "\nlocation: " + PlayerUI.Instance.locationText
                + "\nnameplates: " + Nameplates(p)
                + "\nicons: " + string.Join(", ", player.inventory.ConvertAll(Icon));
        }

        /// <summary>The world-space texts on show (nameplates, labels), nearest first.</summary>
        private static string Nameplates(Vector3 from)
        {
            List<TMPro.TextMeshPro> texts = new List<TMPro.TextMeshPro>(UnityEngine.Object.FindObjectsOfType<TMPro.TextMeshPro>());
            texts.Sort((a, b) => Vector3.Distance(from, a.transform.position).CompareTo(Vector3.Distance(from, b.transform.position)));
            return string.Join(", ", texts.ConvertAll(text => text.text));
        }

        /// <summary>The icon the inventory shows for an item: the FateDB.spriteStash sprite named by its iconName, with its size.</summary>
        private static string Icon(Item item)
        {
            foreach (Sprite sprite in FateDB.Instance.spriteStash ?? new Sprite[0])
            {
                if (sprite != null && item.data != null && sprite.name == item.data.iconName)
                    return sprite.name + " " + sprite.rect.width + "x" + sprite.rect.height;
            }
            return "none";
        }

        private static void ShowItemTooltip(Item item)
        {
            TooltipUI[] tooltips = UnityEngine.Object.FindObjectsOfType<TooltipUI>(true);
            if (item != null && tooltips.Length > 0)
                tooltips[0].ShowTooltip(item, false, Player.PlayerChar);
        }

        private static Item StashItem(string itemName)
        {
            Item item = PlayerUI.Instance.InventoryUI.OpenItems().GetItems().Find(i => Named(i, itemName));
            if (item == null)
                throw new InvalidOperationException("no " + itemName + " in the stash");
            return item;
        }

        private static bool Named(Item item, string itemName)
        {
            return item != null && (Same(item.itemBaseName, itemName) || Same(item.ItemDisplayName, itemName));
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
