using System;
using System.Reflection;
using System.IO;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
using Tableflip;

namespace GarreRel.FatePermanentStorage
{
    internal static class MimicChestItem
    {
        public const string ItemName = "Mimic Chest";
        public const string RefId = "MimicChest";
        public const string IconName = "mimicchest";

        /// <summary>
        /// A ConditionalWeakTable needs a reference-type value, so this shared marker is stored for
        /// every entry. Only the presence of a key matters.
        /// </summary>
        private static readonly object DropRolledMarker = new object();
        /// <summary>
        /// Keyed weakly by Monster, so an entry does not keep a dead monster alive. A monster found
        /// here has already had its single drop roll.
        /// </summary>
        private static readonly ConditionalWeakTable<Monster, object> DropRolled =
            new ConditionalWeakTable<Monster, object>();

        /// <summary>
        /// EnsureRegistered returns early only when this is true and Data is non-null.
        /// </summary>
        private static bool registered;
        /// <summary>
        /// Cached so BuildIcon runs at most once, even if the sprite stash is replaced later.
        /// </summary>
        private static Sprite icon;
        /// <summary>
        /// Cached result of EnsureWorldDropPrefab, returned directly by GetWorldDropPrefab.
        /// </summary>
        private static GameObject worldDropPrefab;

        /// <summary>
        /// Stays null until registration finds or creates the item. RollDrop checks it after
        /// calling EnsureRegistered.
        /// </summary>
        public static ItemData Data { get; private set; }

        public static void ShowPlacementMessage(string message)
        {
            // Null or blank messages show nothing at all.
            if (string.IsNullOrWhiteSpace(message))
                return;
            try
            {
                // Inactive objects are included in the search, and only the first tooltip panel
                // found is used. Any failure is logged as a warning and never thrown to the
                // caller.
                TooltipUI[] tooltips = UnityEngine.Object.FindObjectsOfType<TooltipUI>(true);
                if (tooltips != null && tooltips.Length > 0 && tooltips[0] != null)
                    tooltips[0].ShowTooltip("Chest Placement", message);
            }
            catch (Exception err)
            {
                PermanentStoragePlugin.Log?.LogWarning("Could not show the chest placement message in the item tooltip panel: " + err.Message);
            }
        }

        /// <summary>
        /// Idempotent, and called both before every AllItems read and from RollDrop. When the
        /// database or its item array does not exist yet, it returns without setting registered, so
        /// a later call retries.
        /// </summary>
        public static void EnsureRegistered()
        {
            if (registered && Data != null)
                return;
            if (!FateDB.InstanceExists())
                return;

            FateDB db = FateDB.Instance;
            // Field refs give read and write access to private fields, so the array can be
            // replaced in place on the database instance.
            AccessTools.FieldRef<FateDB, ItemData[]> allItemsRef =
                AccessTools.FieldRefAccess<FateDB, ItemData[]>("allItems");
            AccessTools.FieldRef<FateDB, int> indexRef =
                AccessTools.FieldRefAccess<FateDB, int>("allItemsGameVersionIndex");

            ItemData[] items = allItemsRef(db);
            if (items == null)
                return;

            // A match by display name is reused instead of appending a duplicate. This path does
            // not ensure the icon or prefab; GetWorldDropPrefab builds the prefab lazily when
            // asked.
            foreach (ItemData existing in items)
            {
                if (existing != null && existing.displayName == ItemName)
                {
                    Data = existing;
                    registered = true;
                    return;
                }
            }

            // Cloning a template keeps every field not set below at the template's value. A blank
            // ItemData is created only when FindTemplate returns null.
            ItemData template = FindTemplate(items);
            ItemData item = template != null
                ? UnityEngine.Object.Instantiate(template)
                : ScriptableObject.CreateInstance<ItemData>();

            item.name = "Item_MimicChest";
            item.displayName = ItemName;
            item.refId = RefId;
            item.description = "A strange chest recovered from a Mimic. Bring it to your storage room to unlock an additional storage chest.";
            item.itemType = ItemType.QuestItem;
            item.heroType = HeroType.generic;
            item.rarity = 1;
            item.fishingRarity = 0;
            item.minimumDepth = 0;
            item.maximumDepth = 0;
            item.value = 0;
            item.merchantMinimum = 0;
            item.merchantMaximum = 0;
            item.itemTarget = ItemTarget.Self;
            item.takeable = true;
            item.autoPickup = false;
            item.forcePickupHold = false;
            item.usable = false;
            item.destructible = false;
            item.uses = -9999;
            item.sockets = 0;
            item.reserved = false;
            item.identified = true;
            item.notPurchasable = true;
            item.notSellable = true;
            item.artifact = false;
            item.expansion = false;
            item.collision = false;
            item.hasShadow = true;
            item.preCalcSize = new Vector2Int(2, 2);
            item.iconPath = "icons/mimicchest.png:0";

            // The field is looked up by reflection. If ItemData has no such field, the assignment
            // is skipped and only iconPath carries the icon reference.
            FieldInfo iconField = AccessTools.Field(typeof(ItemData), "iconName");
            if (iconField != null)
                iconField.SetValue(item, IconName);

            // The sprite and prefab are put into the database before the item joins the array.
            EnsureIconSprite(db);
            EnsureWorldDropPrefab(db);

            // The array is replaced by a copy with the new item appended at the end, never resized
            // in place.
            List<ItemData> extended = new List<ItemData>(items);
            extended.Add(item);
            allItemsRef(db) = extended.ToArray();
            // The private index paired with the item array is set to -1 whenever the array is
            // replaced.
            indexRef(db) = -1;
            Data = item;
            registered = true;
            PermanentStoragePlugin.Log.LogInfo("Registered Mimic Chest item.");
        }

        /// <summary>
        /// Picks a template in priority order: the first ChestKey item, else the first QuestItem
        /// with an icon path, else the first item of any type with an icon path, else null. For
        /// example, [null, a weapon with an icon, a quest item with an icon] has no ChestKey, so
        /// the quest item is returned.
        /// </summary>
        private static ItemData FindTemplate(ItemData[] items)
        {
            ItemData fallback = null;
            foreach (ItemData candidate in items)
            {
                if (candidate == null)
                    continue;
                if (candidate.itemType == ItemType.ChestKey)
                    return candidate;
                if (fallback == null && candidate.itemType == ItemType.QuestItem && !string.IsNullOrEmpty(candidate.iconPath))
                    fallback = candidate;
            }
            if (fallback != null)
                return fallback;
            foreach (ItemData candidate in items)
            {
                if (candidate != null && !string.IsNullOrEmpty(candidate.iconPath))
                    return candidate;
            }
            return null;
        }

        private static void EnsureIconSprite(FateDB db)
        {
            // Sprites are matched by name, so a second call after an earlier append returns
            // without adding a duplicate.
            if (db.spriteStash != null)
            {
                foreach (Sprite existing in db.spriteStash)
                {
                    if (existing != null && existing.name == IconName)
                        return;
                }
            }
            if (icon == null)
                icon = BuildIcon();

            // The stash is rebuilt as a new array with the icon appended last.
            List<Sprite> stash = new List<Sprite>();
            if (db.spriteStash != null)
                stash.AddRange(db.spriteStash);
            stash.Add(icon);
            db.spriteStash = stash.ToArray();
        }

        /// <summary>
        /// Tries the embedded PNG first. It falls through to drawn pixel art if the resource is
        /// missing, if LoadImage returns false, or if anything throws.
        /// </summary>
        private static Sprite BuildIcon()
        {
            // Preferred icon: chest pixel art shipped as an embedded resource.
            const string resourceName = "GarreRel.FatePermanentStorage.Assets.mimicchest.png";
            Assembly assembly = Assembly.GetExecutingAssembly();
            try
            {
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // The buffer is sized from the stream length and filled with a single Read
                        // call.
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);
                        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                        // image's own dimensions. Its sprite then uses 256 pixels per world unit.
                        Texture2D loaded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        if (loaded.LoadImage(bytes, false))
                        {
                            loaded.name = IconName;
                            Sprite loadedSprite = Sprite.Create(
                                loaded,
                                new Rect(0f, 0f, loaded.width, loaded.height),
                                new Vector2(0.5f, 0.5f),
                                256f);
                            loadedSprite.name = IconName;
                            return loadedSprite;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                PermanentStoragePlugin.Log?.LogWarning("Could not load the embedded Mimic Chest icon: " + err.Message);
            }

            // Fallback: simple 32x32 chest pixel art used only if the embedded
            // resource fails to load.
            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = IconName;
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 wood = new Color32(112, 70, 34, 255);
            Color32 darkWood = new Color32(148, 96, 48, 255);
            Color32 outline = new Color32(48, 31, 18, 255);
            Color32 gold = new Color32(232, 190, 72, 255);

            // Every pixel is set transparent first, so only the shapes drawn below are visible.
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                    texture.SetPixel(x, y, clear);
            }

            // Texture coordinates start at the bottom-left. The body spans x 5 to 26 and y 8 to 23
            // with a one-pixel outline.
            for (int y = 8; y < 24; y++)
            {
                for (int x = 5; x < 27; x++)
                {
                    bool border = x == 5 || x == 26 || y == 8 || y == 23;
                    texture.SetPixel(x, y, border ? outline : wood);
                }
            }
            // The lid, rows 22 to 26, overwrites the body's top two rows, including its outline.
            // Row 26 becomes the lid's outline.
            for (int y = 22; y < 27; y++)
            {
                for (int x = 6; x < 26; x++)
                    texture.SetPixel(x, y, y == 26 ? outline : darkWood);
            }
            // Gold trim: a band on row 18, a strap down column 16, and a lock block at x 14 to 18
            // and y 13 to 16. The lock gets one outline pixel at (16, 15).
            for (int x = 8; x < 24; x++)
                texture.SetPixel(x, 18, gold);
            for (int y = 12; y < 22; y++)
                texture.SetPixel(16, y, gold);
            for (int y = 13; y < 17; y++)
            {
                for (int x = 14; x < 19; x++)
                    texture.SetPixel(x, y, gold);
            }
            texture.SetPixel(16, 15, outline);

            // SetPixel changes only reach the texture once Apply is called. No mipmaps are built
            // and the texture stays readable. Using size as pixels-per-unit makes the 32-pixel
            // sprite one world unit wide.
            texture.Apply(false, false);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            sprite.name = IconName;
            return sprite;
        }

        private static GameObject EnsureWorldDropPrefab(FateDB db)
        {
            if (db.itemPrefabs != null)
            {
                foreach (GameObject existing in db.itemPrefabs)
                {
                    // The name test strips "P_", trims and lowercases. "P_Mimic Chest" becomes
                    // "mimic chest", which equals the lowercased ItemName, so a prefab created
                    // below is found again on the next call.
                    if (existing != null && existing.name.Replace("P_", "").Trim().ToLowerInvariant() == ItemName.ToLowerInvariant())
                    {
                        // Components are re-ensured on a found prefab as well, and both helpers
                        // skip work that is already done.
                        EnsureDropTracking(existing);
                        EnsureMimicCorpse(existing);
                        worldDropPrefab = existing;
                        return existing;
                    }
                }
            }

            // The new root starts empty apart from the tracking component and corpse clone. It is
            // appended to the database's prefab array, which is rebuilt as a new array.
            GameObject root = new GameObject("P_Mimic Chest");
            root.transform.position = new Vector3(9000f, -9000f, 9000f);
            EnsureDropTracking(root);
            EnsureMimicCorpse(root);

            List<GameObject> prefabs = new List<GameObject>();
            if (db.itemPrefabs != null)
                prefabs.AddRange(db.itemPrefabs);
            prefabs.Add(root);
            db.itemPrefabs = prefabs.ToArray();
            worldDropPrefab = root;
            return root;
        }

        private static void EnsureDropTracking(GameObject root)
        {
            // At most one MimicChestDropVisual is ever added per object.
            if (root == null || root.GetComponent<MimicChestDropVisual>() != null)
                return;
            root.AddComponent<MimicChestDropVisual>();
        }

        private static void EnsureMimicCorpse(GameObject root)
        {
            if (root == null)
                return;
            MimicChestDropVisual visual = root.GetComponent<MimicChestDropVisual>();
            if (visual == null)
                return;
            // An existing child named MimicCorpse is reused, so repeated calls never clone the
            // Mimic model twice.
            Transform existing = root.transform.Find("MimicCorpse");
            if (existing != null)
            {
                visual.SetStandInCorpse(existing);
                return;
            }

            GameObject mimic = FindMimicPrefab();
            if (mimic == null)
            {
                PermanentStoragePlugin.Log.LogWarning("No Mimic model was found for the Mimic Chest drop visual.");
                return;
            }

            GameObject body;
            try
            {
                body = UnityEngine.Object.Instantiate(mimic, root.transform, false);
            }
            catch (Exception err)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not clone the Mimic model for the chest drop: " + err.Message);
                return;
            }

            body.name = "MimicCorpse";
            body.SetActive(false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            DisarmMimicVisual(body);
            body.SetActive(true);
            visual.SetStandInCorpse(body.transform);
            PermanentStoragePlugin.Log.LogInfo("Mimic Chest drop now carries a Mimic corpse visual.");
        }

        /// <summary>
        /// Searches in order: database monsters of the Mimic family that have a model prefab, then
        /// any loaded GameObject named "Monster_Mimic" or "P_Mimic", then a Resources load. The
        /// Resources load yields null when nothing is found.
        /// </summary>
        private static GameObject FindMimicPrefab()
        {
            if (FateDB.InstanceExists())
            {
                FateDB db = FateDB.Instance;
                if (db.allMonsters != null)
                {
                    foreach (MonsterData monsterData in db.allMonsters)
                    {
                        if (monsterData != null && monsterData.family == Family.Mimic && monsterData.modelPrefab != null)
                            return monsterData.modelPrefab;
                    }
                }
            }
            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            foreach (GameObject gameObject in all)
            {
                if (gameObject == null)
                    continue;
                if (gameObject.name == "Monster_Mimic" || gameObject.name == "P_Mimic")
                    return gameObject;
            }
            return Resources.Load<GameObject>("Monster_Mimic");
        }

        private static void DisarmMimicVisual(GameObject body)
        {
            // Strip behaviour and physics from the clone, keep only its renderers.
            foreach (MonoBehaviour behaviour in body.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                    behaviour.enabled = false;
            }
            foreach (NavMeshAgent agent in body.GetComponentsInChildren<NavMeshAgent>(true))
            {
                if (agent != null)
                    agent.enabled = false;
            }
            foreach (Animator animator in body.GetComponentsInChildren<Animator>(true))
            {
                if (animator != null)
                    animator.applyRootMotion = false;
            }
            foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
            {
                if (collider != null)
                    UnityEngine.Object.Destroy(collider);
            }
            foreach (Rigidbody rigidbody in body.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rigidbody != null)
                    UnityEngine.Object.Destroy(rigidbody);
            }
            foreach (Canvas canvas in body.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas != null)
                    UnityEngine.Object.Destroy(canvas.gameObject);
            }
            Renderer[] renderers = body.GetComponentsInChildren<Renderer>(true);
            // Renderers are re-enabled last, so the corpse stays visible even if the source model
            // had them off.
            foreach (Renderer renderer in renderers)
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
        }

        /// <summary>
        /// Builds the prefab on first use if registration took the reuse path. Returns null when
        /// the database does not exist.
        /// </summary>
        internal static GameObject GetWorldDropPrefab()
        {
            if (worldDropPrefab != null)
                return worldDropPrefab;
            if (!FateDB.InstanceExists())
                return null;
            return EnsureWorldDropPrefab(FateDB.Instance);
        }

        public static bool HasOne()
        {
            Player player = Player.PlayerChar;
            if (player == null || player.inventory == null)
                return false;

            foreach (Item item in player.inventory)
            {
                if (item == null)
                    continue;
                // An item matches by refId or by base name, the same test ConsumeOne and the
                // patches use.
                if (item.refId == RefId || item.itemBaseName == ItemName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes only the first matching item, so each call uses up one chest. Returns false when
        /// none is held.
        /// </summary>
        public static bool ConsumeOne()
        {
            Player player = Player.PlayerChar;
            if (player == null || player.inventory == null)
                return false;

            Item target = null;
            foreach (Item item in player.inventory)
            {
                if (item == null)
                    continue;
                if (item.refId == RefId || item.itemBaseName == ItemName)
                {
                    target = item;
                    break;
                }
            }
            if (target == null)
                return false;
            player.RemoveItemFromInventory(target, RemoveItemReason.Consumed, true);
            return true;
        }

        public static bool RollDrop(Monster monster)
        {
            // The name check is an extra condition on top of IsMimic(). Monsters restored as
            // already dead never roll.
            if (monster == null || monster.loadedAsDead || !monster.IsMimic())
                return false;
            if (monster.name.IndexOf("mimic", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            if (DropRolled.TryGetValue(monster, out _))
                return false;
            // The marker is recorded before the level and chance checks. A Mimic whose roll fails,
            // or that dies with no active level, is never rolled again.
            DropRolled.Add(monster, DropRolledMarker);

            if (LevelGenerator.currentInstance == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Mimic death hook ran without an active dungeon level; no Mimic Chest was dropped.");
                return false;
            }
            int percent = PermanentStoragePlugin.MimicChestDropChance.Value;
            // The roll is a float from 0 to 100. With a 25% setting, a roll of 12.3 drops the
            // chest and a roll of 40.0 does not. Zero or negative settings never drop.
            if (percent <= 0 || Random.Range(0f, 100f) >= percent)
            {
                PermanentStoragePlugin.Log.LogInfo("Mimic Chest drop roll failed at " + percent + "% chance.");
                return false;
            }

            EnsureRegistered();
            if (Data == null)
            {
                PermanentStoragePlugin.Log.LogWarning("Mimic died but the Mimic Chest item was not registered.");
                return false;
            }

            try
            {
                DroppedItem dropped = new Item(Data).Drop(monster.transform.position, true);
                if (dropped == null)
                {
                    PermanentStoragePlugin.Log.LogWarning("Mimic Chest drop roll succeeded, but the game did not create a dropped item object.");
                    return false;
                }

                MimicChestDropVisual visual = dropped.GetComponentInChildren<MimicChestDropVisual>(true);
                if (visual != null)
                    visual.AttachCorpse(monster.transform);
                else
                    PermanentStoragePlugin.Log.LogWarning("The Mimic Chest dropped without its corpse indicator prefab; the item is still lootable.");
                PermanentStoragePlugin.Log.LogInfo("Mimic dropped a Mimic Chest on its corpse.");
                return true;
            }
            catch (Exception err)
            {
                PermanentStoragePlugin.Log.LogError("Mimic Chest drop failed after a successful roll: " + err);
                return false;
            }
        }
    }
}
