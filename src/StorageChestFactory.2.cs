/*
 * Builds the world storage chest, its non-interactive placement preview and the storage-room
 * entrance as GameObjects, preferring copies of the game's own prefabs and falling back to plain
 * primitives when none is found. Copies are deactivated and stripped of the game's interaction,
 * container and physics components, then given their own colliders and a StorageChest or
 * StorageRoomDoor component before being switched on. Chest and preview share BuildChestVisual, so
 * both are dropped onto the requested surface the same way. Materials, the nameplate font and the
 * minimap sprite are created lazily on first use and then reused through static fields for every
 * later object.
 */
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    // Factory for the two interactables: the world storage chest (a copy of one
    // of the game's chest containers) and the entrance to the storage room (a copy
    // of the game's dungeon or portal entrance).
    public static class StorageChestFactory
    {
        /// <summary>
        /// Lazily filled caches: each is built by its own helper on first request and returned from
        /// then on, so every preview, nameplate, beacon and fallback object shares the same
        /// Material or Sprite instance.
        /// </summary>
        static Material ghostValid, ghostInvalid;
        /// <summary>
        /// Filled on the first nameplate from TMP_Settings.defaultFontAsset; stays null if TextMesh
        /// Pro has no default font, in which case labels keep whatever font the component starts
        /// with.
        /// </summary>
        static TMPro.TMP_FontAsset nameplateFont;
        static Material nameplateBanner, nameplateGold;
        static Sprite markerSprite;
        static Material beaconMaterial;
        static Material fallbackWood;

        /// <summary>
        /// Builds the chest visual, puts a nameplate above it, adds one box collider on the root
        /// and attaches StorageChest initialised with the manager and record before the object is
        /// switched on.
        /// </summary>
        public static StorageChest Create(StorageRoomManager manager, StorageChestRecord record,
            Vector3 position, Quaternion rotation, int layer, Transform parent)
        {
            // The GameObject name includes record.id, so each chest in the hierarchy can be told
            // apart by its record.
            GameObject go = BuildChestVisual("FATE_StorageChest_" + record.id, position, rotation, layer, parent);

            // Runs before the collider and StorageChest are added; the nameplate places itself
            // from the renderer bounds of the already grounded visual.
            AddNameplate(go, StorageChest.ChestName(record));

            // Make the whole chest the interaction target.
            AddBox(go, new Vector3(1.2f, 1.1f, 0.9f), new Vector3(0f, 0.55f, 0f));

            // In the prefab path the object is still inactive here, so Init runs before the chest
            // is shown. The box added just above is 1.2 x 1.1 x 0.9 with its centre 0.55 up, so it
            // spans root-local heights 0 to 1.1.
            StorageChest chest = go.AddComponent<StorageChest>();
            chest.Init(manager, record);
            go.SetActive(true);
            return chest;
        }

        // The same chest visual as a non-interactive placement preview (ghost).
        public static GameObject CreatePlacementPreview(Transform parent, Vector3 position, int layer)
        {
            // Uses the same builder as Create but adds no collider, nameplate or StorageChest, so
            // the preview is only something to look at.
            GameObject go = BuildChestVisual("FATE_StorageChestPreview", position, Quaternion.identity, layer, parent);
            SetPreviewValid(go, true);
            go.SetActive(true);
            return go;
        }

        // Tint a placement preview green (valid spot) or red (blocked).
        public static void SetPreviewValid(GameObject preview, bool valid)
        {
            // A destroyed or missing preview is ignored.
            if (preview == null) return;
            // If neither Standard nor Sprites/Default can be found, no ghost material exists and
            // the preview keeps its current materials.
            Material mat = GhostMaterial(valid);
            if (mat == null) return;
            // Includes inactive children and overwrites sharedMaterial on every renderer, so the
            // whole preview turns a single flat colour. Calling it again just swaps in the other
            // cached material.
            foreach (Renderer renderer in preview.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) renderer.sharedMaterial = mat;
        }

        /// <summary>
        /// Returns the cached material for the requested state, or builds it once. Valid is a
        /// translucent green and blocked a translucent red, both at alpha 0.48.
        /// </summary>
        static Material GhostMaterial(bool valid)
        {
            if (valid && ghostValid != null) return ghostValid;
            if (!valid && ghostInvalid != null) return ghostInvalid;
            // Shader.Find returns null when a shader is not included in the build, hence the
            // second choice and the null result.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            Material mat = new Material(shader);
            if (mat.HasProperty("_Color"))
                mat.color = valid ? new Color(0.28f, 1f, 0.45f, 0.48f) : new Color(1f, 0.32f, 0.26f, 0.48f);
            // Only the Standard shader needs these settings: alpha blending (source alpha, one
            // minus source alpha), no depth writes, the matching keywords and queue 3000, Unity's
            // Transparent queue. Without them the alpha in _Color would have no effect.
            if (shader.name == "Standard")
            {
                // Make the Standard shader render as a transparent ghost.
                mat.SetFloat("_Mode", 3f);
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.DisableKeyword("_ALPHATEST_ON");
                mat.EnableKeyword("_ALPHABLEND_ON");
                mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                mat.renderQueue = 3000;
            }
            // Stored under its state only after it is fully configured; a null result is never
            // cached, so a later call tries the shader lookup again.
            if (valid) ghostValid = mat; else ghostInvalid = mat;
            return mat;
        }

        /// <summary>
        /// Creates a label object holding a TextMeshPro, with a dark banner and a slightly larger
        /// gold frame cube behind it, all parented to target. Returns the text component, or null
        /// when target is null.
        /// </summary>
        internal static TMPro.TextMeshPro AddNameplate(GameObject target, string text)
        {
            if (target == null) return null;
            if (nameplateFont == null)
                nameplateFont = TMPro.TMP_Settings.defaultFontAsset;

            GameObject label = new GameObject("StorageChestNameplate");
            // worldPositionStays is true and the position is set afterwards in world space, so the
            // parent's scale and rotation do not shift where the label lands.
            label.transform.SetParent(target.transform, true);
            Bounds bounds = new Bounds();
            bool hasBounds = false;
            // The label is parented before this loop but has no renderer yet, so it does not
            // enlarge the bounds. Inactive objects, trails, lines and particle renderers are
            // skipped so effects do not push the label up.
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.gameObject.activeSelf) continue;
                if (renderer is TrailRenderer || renderer is LineRenderer ||
                    renderer.GetType().Name == "ParticleSystemRenderer") continue;
                if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // Example: renderers spanning y 0 to 1 around x 2, z 5 put the label at (2, 1.32, 5).
            // With no usable renderer it goes 1.35 above the target's pivot.
            Vector3 labelPosition = hasBounds
                ? new Vector3(bounds.center.x, bounds.max.y + 0.32f, bounds.center.z)
                : target.transform.position + Vector3.up * 1.35f;
            label.transform.position = labelPosition;

            TMPro.TextMeshPro tmp = label.AddComponent<TMPro.TextMeshPro>();
            tmp.text = text;
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.fontSize = 2.5f;
            tmp.fontStyle = TMPro.FontStyles.Bold;
            if (nameplateFont != null)
                tmp.font = nameplateFont;
            tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            tmp.overflowMode = TMPro.TextOverflowModes.Overflow;
            tmp.color = new Color(1f, 0.91f, 0.68f, 1f);
            // The outline is only set when a font and its material are present.
            if (tmp.font != null && tmp.fontMaterial != null)
            {
                tmp.outlineColor = new Color(0.12f, 0.075f, 0.035f, 1f);
                tmp.outlineWidth = 0.18f;
            }
            // NoWrap with Overflow lets names longer than this 3.2-unit rect spill past its edges
            // instead of wrapping or being cut.
            tmp.rectTransform.sizeDelta = new Vector2(3.2f, 0.42f);
            // Sorting orders 18, 19 and 20 stack the frame, banner and text from back to front,
            // matching their local z offsets of 0.065, 0.02 and 0.
            MeshRenderer textRenderer = tmp.GetComponent<MeshRenderer>();
            if (textRenderer != null)
            {
                textRenderer.sortingOrder = 20;
                textRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                textRenderer.receiveShadows = false;
            }

            GameObject goldFrame = GameObject.CreatePrimitive(PrimitiveType.Cube);
            goldFrame.name = "StorageChestNameplateFrame";
            // CreatePrimitive adds a collider, and it is removed so the nameplate cannot block
            // clicks or raycasts. Object.Destroy only takes effect at the end of the frame.
            Object.Destroy(goldFrame.GetComponent<Collider>());
            goldFrame.transform.SetParent(label.transform, false);
            goldFrame.transform.localPosition = new Vector3(0f, 0f, 0.065f);
            goldFrame.transform.localRotation = Quaternion.identity;
            // The frame is 0.15 wider and 0.14 taller than the 2.25 x 0.42 banner, leaving a gold
            // border of 0.075 at the sides and 0.07 at the top and bottom.
            goldFrame.transform.localScale = new Vector3(2.4f, 0.56f, 0.035f);
            Renderer goldRenderer = goldFrame.GetComponent<Renderer>();
            if (goldRenderer != null)
            {
                goldRenderer.sharedMaterial = NameplateGoldMaterial();
                goldRenderer.sortingOrder = 18;
                goldRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                goldRenderer.receiveShadows = false;
            }

            GameObject banner = GameObject.CreatePrimitive(PrimitiveType.Cube);
            banner.name = "StorageChestNameplateBanner";
            Object.Destroy(banner.GetComponent<Collider>());
            banner.transform.SetParent(label.transform, false);
            banner.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            banner.transform.localRotation = Quaternion.identity;
            banner.transform.localScale = new Vector3(2.25f, 0.42f, 0.035f);
            Renderer bannerRenderer = banner.GetComponent<Renderer>();
            if (bannerRenderer != null)
            {
                bannerRenderer.sharedMaterial = NameplateBannerMaterial();
                bannerRenderer.sortingOrder = 19;
                bannerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bannerRenderer.receiveShadows = false;
            }
            // Added last, once the text, frame and banner children exist.
            label.AddComponent<StorageChestNameplate>();

            return tmp;
        }

        /// <summary>
        /// Both nameplate materials try Unlit/Color first, then Sprites/Default, then Standard.
        /// They stay null if none is found, so the cubes keep their default material and the next
        /// call tries again.
        /// </summary>
        static Material NameplateGoldMaterial()
        {
            if (nameplateGold != null) return nameplateGold;
            Shader shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader != null)
            {
                nameplateGold = new Material(shader);
                if (nameplateGold.HasProperty("_Color"))
                    nameplateGold.color = new Color(0.57f, 0.36f, 0.12f, 1f);
            }
            return nameplateGold;
        }

        static Material NameplateBannerMaterial()
        {
            if (nameplateBanner != null) return nameplateBanner;
            Shader shader = Shader.Find("Unlit/Color");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Standard");
            if (shader != null)
            {
                nameplateBanner = new Material(shader);
                if (nameplateBanner.HasProperty("_Color"))
                    nameplateBanner.color = new Color(0.09f, 0.055f, 0.028f, 0.94f);
            }
            return nameplateBanner;
        }

        /// <summary>
        /// Tries to copy a game entrance as the template. On any exception the partial copy is
        /// destroyed and a brown cube is used instead. In both cases StorageRoomDoor and the beacon
        /// and minimap extras are added before the object is activated.
        /// </summary>
        public static StorageRoomDoor CreateEntrance(StorageRoomManager manager, Vector3 position, Quaternion rotation,
            int fallbackLayer, Transform parent)
        {
            GameObject go = null;
            try
            {
                // The returned object may be a live scene entrance; it is copied with Instantiate,
                // never moved.
                GameObject portalPrefab = FindEntranceTemplate();
                if (portalPrefab != null)
                {
                    go = Object.Instantiate(portalPrefab);
                    go.name = "FATE_StorageEntrance";
                    // Deactivated before stripping so the copy is never active while it still
                    // carries the original entrance's tooltip and interaction components.
                    go.SetActive(false);
                    StripEntranceComponents(go);
                    go.transform.SetParent(parent, true);
                    go.transform.position = position;
                    go.transform.rotation = rotation;
                    // Only the root's layer changes; children keep the layers copied from the
                    // template.
                    go.layer = fallbackLayer;

                    // Disable the copied child colliders; only the root collider is
                    // used for interaction.
                    foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                        if (c != null && c.gameObject != go) c.enabled = false;
                    // Child colliders were just disabled, so the root collider, whether reused or
                    // added sized to the visuals, is the only active one.
                    Collider interactionCollider = go.GetComponent<Collider>();
                    if (interactionCollider == null)
                        AddEntranceCollider(go);
                    else
                        interactionCollider.enabled = true;

                    PermanentStoragePlugin.Log.LogInfo("Using the game's " + portalPrefab.name +
                        " as the storage entrance template on layer " + go.layer + ".");
                }
            }
            catch (System.Exception ex)
            {
                PermanentStoragePlugin.Log.LogError("Could not copy the game's dungeon entrance: " + ex);
                // DestroyImmediate removes the half-built copy at once, so it cannot linger beside
                // the fallback cube that replaces it.
                if (go != null) Object.DestroyImmediate(go);
                go = null;
            }

            // Also reached when no template exists at all. The primitive cube keeps its own
            // BoxCollider as the interaction collider.
            if (go == null)
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "FATE_StorageEntrance";
                go.transform.localScale = new Vector3(1.4f, 1.2f, 1.0f);
                go.layer = fallbackLayer;
                go.transform.SetParent(parent, true);
                // The cube is 1.2 tall, and lifting it by half that height, 0.6, puts its bottom
                // face at the requested position.
                go.transform.position = position + Vector3.up * 0.6f;
                go.transform.rotation = rotation;
                Renderer renderer = go.GetComponent<Renderer>();
                if (renderer != null) renderer.sharedMaterial = FallbackWood();
            }

            // Door and extras are attached first and activation comes last, so the copied template
            // is complete before it is shown.
            StorageRoomDoor door = go.AddComponent<StorageRoomDoor>();
            door.Init(manager);

            // Give the entrance the dungeon-portal look: a minimap marker plus a
            // golden beacon pillar visible in the world.
            AddEntranceExtras(go);
            go.SetActive(true);
            return door;
        }

        // Prefer an active dungeon entrance, then an active portal, then any
        // inactive one, and finally the game database's portal prefab.
        static GameObject FindEntranceTemplate()
        {
            // Holds the first inactive entrance found, dungeon or portal. Because dungeons are
            // scanned first, an inactive dungeon wins over an inactive portal.
            GameObject dungeon = null;
            foreach (Tableflip.EnterDungeon door in Object.FindObjectsOfType<Tableflip.EnterDungeon>(true))
            {
                if (door == null) continue;
                if (door.gameObject.activeInHierarchy) return door.gameObject;
                // FindObjectsOfType is called with true, so inactive objects are listed too. The
                // first active one is returned at once.
                if (dungeon == null) dungeon = door.gameObject;
            }
            foreach (Tableflip.EnterPortal portal in Object.FindObjectsOfType<Tableflip.EnterPortal>(true))
            {
                if (portal == null) continue;
                if (portal.gameObject.activeInHierarchy) return portal.gameObject;
                if (dungeon == null) dungeon = portal.gameObject;
            }
            if (dungeon != null) return dungeon;
            // Used only when the scene has no dungeon or portal entrance at all, and only if the
            // database instance exists.
            if (Tableflip.FateDB.InstanceExists() && Tableflip.FateDB.Instance.portalPrefab != null)
                return Tableflip.FateDB.Instance.portalPrefab;
            return null;
        }

        // Remove the copied entrance's tooltips and scene interaction so it no
        // longer behaves like the original entrance.
        static void StripEntranceComponents(GameObject go)
        {
            // DestroyImmediate ensures the components are gone before the caller queries colliders
            // and adds the door.
            foreach (Tableflip.InteractableTooltipBase tooltip in go.GetComponentsInChildren<Tableflip.InteractableTooltipBase>(true))
                Object.DestroyImmediate(tooltip);
            foreach (Cleverous.VaultInventory.InteractableSceneObject scene in go.GetComponentsInChildren<Cleverous.VaultInventory.InteractableSceneObject>(true))
                Object.DestroyImmediate(scene);
        }

        // Give the entrance a box collider sized to the copied prefab's visuals,
        // or a default size when there are none.
        static void AddEntranceCollider(GameObject go)
        {
            // Added to the root, then sized from the combined world bounds of active mesh
            // renderers, skipping trails, lines and particles.
            BoxCollider box = go.AddComponent<BoxCollider>();
            bool hasBounds = false;
            Bounds bounds = new Bounds();
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.gameObject.activeSelf || renderer is TrailRenderer || renderer is LineRenderer ||
                    renderer.GetType().Name == "ParticleSystemRenderer") continue;
                if (!hasBounds) { bounds = renderer.bounds; hasBounds = true; }
                else bounds.Encapsulate(renderer.bounds);
            }
            // A bounds size of length 0.1 or less counts as empty. In that case a default 1.5 x
            // 1.8 x 1.2 box centred 0.9 up is used.
            if (hasBounds && bounds.size.sqrMagnitude > 0.01f)
            {
                // The centre is converted from world space to the root's local space. Each size
                // axis is taken from the world bounds and clamped, height to 1.5..4 and width and
                // depth to 1..4. Example: bounds 0.6 x 3 x 6 become 1 x 3 x 4.
                box.center = go.transform.InverseTransformPoint(bounds.center);
                box.size = new Vector3(
                    Mathf.Clamp(bounds.size.x, 1f, 4f),
                    Mathf.Clamp(bounds.size.y, 1.5f, 4f),
                    Mathf.Clamp(bounds.size.z, 1f, 4f));
            }
            else
            {
                box.center = new Vector3(0f, 0.9f, 0f);
                box.size = new Vector3(1.5f, 1.8f, 1.2f);
            }
        }

        // A world beacon plus a minimap icon: the copied entrance's own icon when
        // it has one, otherwise a new marker.
        public static void AddEntranceExtras(GameObject go)
        {
            // The beacon and the minimap marker are wrapped in separate try blocks, so a failure
            // in one only logs a warning and the other is still added.
            try { AddWorldBeacon(go); }
            catch (System.Exception ex) { PermanentStoragePlugin.Log.LogWarning("Could not add the storage entrance beacon: " + ex.Message); }
            try
            {
                // The first active MiniMapIconUI that carries a SpriteRenderer with a sprite is
                // reused and scaled to 3.8, the same scale a new marker gets. Only when there is
                // none is a new marker made.
                bool hasIcon = false;
                foreach (Tableflip.MiniMapIconUI icon in go.GetComponentsInChildren<Tableflip.MiniMapIconUI>(true))
                {
                    SpriteRenderer sr = icon != null ? icon.GetComponent<SpriteRenderer>() : null;
                    if (icon != null && icon.gameObject.activeSelf && sr != null && sr.sprite != null)
                    {
                        hasIcon = true;
                        // Enlarge the copied marker so it reads on the minimap.
                        icon.transform.localScale = Vector3.one * 3.8f;
                        break;
                    }
                }
                if (!hasIcon) AddMinimapMarker(go);
            }
            catch (System.Exception ex) { PermanentStoragePlugin.Log.LogWarning("Could not add the storage entrance minimap marker: " + ex.Message); }
        }

        /// <summary>
        /// Adds a point light, a thin pillar and a tilted cube as children. Their offsets and
        /// scales are local, so they grow or shrink with the entrance's own scale.
        /// </summary>
        static void AddWorldBeacon(GameObject go)
        {
            // A warm point light so the entrance stands out.
            GameObject lightGo = new GameObject("StorageEntranceLight");
            // The light sits 2.2 up, with a range of 7, intensity 1.4 and no shadows.
            lightGo.transform.SetParent(go.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 7f;
            light.intensity = 1.4f;
            light.color = new Color(1f, 0.8f, 0.35f);
            light.shadows = LightShadows.None;

            // Vertical light pillar.
            GameObject pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pillar.name = "StorageEntranceBeacon";
            Collider pillarCollider = pillar.GetComponent<Collider>();
            if (pillarCollider != null) Object.Destroy(pillarCollider);
            pillar.transform.SetParent(go.transform, false);
            pillar.transform.localPosition = new Vector3(0f, 3f, 0f);
            // Unity's cylinder primitive is 2 units tall, so a y scale of 3 with its centre 3 up
            // makes a 6-unit pillar rising from the base, 0.09 units across.
            pillar.transform.localScale = new Vector3(0.09f, 3f, 0.09f);
            Renderer pillarRenderer = pillar.GetComponent<Renderer>();
            if (pillarRenderer != null)
            {
                pillarRenderer.sharedMaterial = BeaconMaterial();
                pillarRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pillarRenderer.receiveShadows = false;
            }

            // Diamond that catches the eye.
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.name = "StorageEntranceDiamond";
            Collider markerCollider = marker.GetComponent<Collider>();
            if (markerCollider != null) Object.Destroy(markerCollider);
            marker.transform.SetParent(go.transform, false);
            marker.transform.localPosition = new Vector3(0f, 2.6f, 0f);
            marker.transform.localScale = new Vector3(0.35f, 0.35f, 0.35f);
            // Set in world space, so the cube stands on a corner as a diamond whatever the
            // entrance's rotation. Its collider is destroyed for the same reason as the pillar's.
            marker.transform.rotation = Quaternion.Euler(45f, 45f, 45f);
            Renderer markerRenderer = marker.GetComponent<Renderer>();
            if (markerRenderer != null)
            {
                markerRenderer.sharedMaterial = BeaconMaterial();
                markerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                markerRenderer.receiveShadows = false;
            }
        }

        // A minimap icon named "_MiniMapIcon" on the "Minimap" layer, with a
        // SpriteRenderer and a MiniMapIconUI.
        static void AddMinimapMarker(GameObject go)
        {
            int minimapLayer = LayerMask.NameToLayer("Minimap");
            // NameToLayer returns -1 for an unknown layer name, and then no marker is added.
            if (minimapLayer < 0)
            {
                PermanentStoragePlugin.Log.LogWarning("Minimap layer is missing; no minimap marker can be added.");
                return;
            }
            // Only this child is put on the Minimap layer; the rest of the entrance keeps its
            // layer.
            GameObject icon = new GameObject("_MiniMapIcon") { layer = minimapLayer };
            icon.transform.SetParent(go.transform, false);
            icon.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            icon.transform.localScale = Vector3.one * 3.8f;
            // The x rotation of 90 lays the sprite flat in the ground plane, and the z rotation of
            // 45 turns the box icon within that plane. The world rotation is set directly, so it
            // ignores the entrance's heading.
            icon.transform.rotation = Quaternion.Euler(90f, 0f, 45f);
            SpriteRenderer sr = icon.AddComponent<SpriteRenderer>();
            sr.sprite = MarkerSprite();
            sr.sortingOrder = 10;
            icon.AddComponent<Tableflip.MiniMapIconUI>();
            PermanentStoragePlugin.Log.LogInfo("Storage entrance minimap marker added on layer " + minimapLayer + ".");
        }

        // A crisp 32x32 gold box icon, readable on the minimap.
        static Sprite MarkerSprite()
        {
            // The sprite is built once and reused by every entrance marker.
            if (markerSprite != null) return markerSprite;
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.name = "storage_chest_marker";
            // Point filtering keeps the pixel art sharp when the icon is scaled up 3.8 times.
            tex.filterMode = FilterMode.Point;
            Color32 clear = new Color32(0, 0, 0, 0);
            Color32 outline = new Color32(34, 21, 6, 255);
            Color32 goldDark = new Color32(158, 104, 48, 255);
            Color32 ribbon = new Color32(104, 63, 26, 255);
            Color32 gold = new Color32(255, 201, 74, 255);
            Color32 gem = new Color32(168, 116, 24, 255);
            // Every pixel is cleared first so anything not painted below stays transparent.
            for (int py = 0; py < 32; py++)
                for (int px = 0; px < 32; px++)
                    tex.SetPixel(px, py, clear);
            // Feet.
            FillRect(tex, 6, 5, 9, 7, outline);
            FillRect(tex, 22, 5, 25, 7, outline);
            // Box body.
            FillRect(tex, 4, 17, 27, 27, outline);   // outline frame
            FillRect(tex, 5, 18, 26, 26, goldDark);  // face
            FillRect(tex, 5, 20, 26, 21, gold);      // hinge/edge highlight
            // Lid.
            FillRect(tex, 4, 9, 27, 17, outline);
            FillRect(tex, 5, 10, 26, 16, ribbon);
            // Bands + gem.
            FillRect(tex, 8, 10, 9, 26, gold);       // band verticals
            // The two vertical bands run from y 10 to 26 and are drawn after the lid and body, so
            // they cross both.
            FillRect(tex, 22, 10, 23, 26, gold);
            // A 4x4 block at x 14..17, y 13..16, with its lower-left 2x2 (x 15..16, y 13..14) then
            // recoloured darker.
            FillRect(tex, 14, 13, 17, 16, gold);     // gem
            FillRect(tex, 15, 13, 16, 14, gem);      // gem shadow corner
            // Uploads the pixels without generating mipmaps and leaves the texture readable.
            tex.Apply(false, false);
            // 32 pixels per unit makes the sprite one unit wide before scaling, with its pivot at
            // the centre.
            markerSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
            markerSprite.name = "storage_chest_marker";
            return markerSprite;
        }

        /// <summary>
        /// Both ranges are inclusive and pixels outside the texture are skipped. Example: (6, 5, 9,
        /// 7) fills x 6..9 by y 5..7, which is 12 pixels.
        /// </summary>
        static void FillRect(Texture2D tex, int xMin, int yMin, int xMax, int yMax, Color32 color)
        {
            for (int py = yMin; py <= yMax; py++)
                for (int px = xMin; px <= xMax; px++)
                    if (px >= 0 && py >= 0 && px < tex.width && py < tex.height)
                        tex.SetPixel(px, py, color);
        }

        /// <summary>
        /// A gold Standard or Diffuse material, with emission switched on when the shader has
        /// _EmissionColor. It is shared by the pillar and the diamond and stays null if neither
        /// shader exists.
        /// </summary>
        static Material BeaconMaterial()
        {
            if (beaconMaterial != null) return beaconMaterial;
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader != null)
            {
                beaconMaterial = new Material(shader);
                if (beaconMaterial.HasProperty("_Color"))
                    beaconMaterial.color = new Color(1f, 0.78f, 0.25f, 0.55f);
                if (beaconMaterial.HasProperty("_EmissionColor"))
                {
                    beaconMaterial.EnableKeyword("_EMISSION");
                    beaconMaterial.SetColor("_EmissionColor", new Color(1f, 0.65f, 0.12f));
                }
            }
            return beaconMaterial;
        }

        /// <summary>
        /// Copies the chosen container prefab or, failing that, builds a brown cube. It then names,
        /// parents, places and layers the result and raises or lowers it so its lowest visible
        /// point rests at position.y.
        /// </summary>
        static GameObject BuildChestVisual(string name, Vector3 position, Quaternion rotation, int layer, Transform parent)
        {
            GameObject prefab = FindChestPrefab();
            GameObject go;
            if (prefab != null)
            {
                go = Object.Instantiate(prefab);
                // Deactivated before stripping, so the game's container logic never runs on the
                // copy.
                go.SetActive(false);
                StripContainer(go);
            }
            else
            {
                // The fallback cube's collider is destroyed because Create adds its own box.
                // Object.Destroy only completes at the end of the frame.
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "StorageChestFallback";
                go.transform.localScale = new Vector3(1.1f, 1.0f, 0.8f);
                Renderer r = go.GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = FallbackWood();
                Collider c = go.GetComponent<Collider>();
                if (c != null) Object.Destroy(c);
            }

            go.name = name;
            go.transform.SetParent(parent, true);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.layer = layer;

            // Rest the chest directly on the generated surface instead of using the
            // prefab's possibly non-zero pivot as its clearance height.
            Renderer visual = null;
            Bounds bounds = new Bounds();
            // Uses the same renderer filter as the nameplate and entrance collider. Text hidden by
            // StripContainer is excluded because its object is no longer activeSelf.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.gameObject.activeSelf || renderer is TrailRenderer || renderer is LineRenderer ||
                    renderer.GetType().Name == "ParticleSystemRenderer") continue;
                if (visual == null) { visual = renderer; bounds = renderer.bounds; }
                else bounds.Encapsulate(renderer.bounds);
            }
            if (visual != null)
                go.transform.position += Vector3.up * (position.y - bounds.min.y);
            return go;
        }

        /// <summary>
        /// Adds a BoxCollider to the root with the given size and a centre in local space.
        /// </summary>
        static void AddBox(GameObject go, Vector3 size, Vector3 center)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
        }

        /// <summary>
        /// Returns the first container prefab whose lowercase name contains "chestsmall", otherwise
        /// the first containing "chest", otherwise null. Example: ChestLarge, ChestSmall_01 picks
        /// ChestSmall_01; without it, ChestLarge.
        /// </summary>
        static GameObject FindChestPrefab()
        {
            if (!Tableflip.FateDB.InstanceExists()) return null;
            GameObject[] prefabs = Tableflip.FateDB.Instance.containerPrefabs;
            if (prefabs == null) return null;

            GameObject fallback = null;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) continue;
                string lower = prefab.name.ToLowerInvariant();
                if (lower.Contains("chestsmall")) return prefab;
                if (fallback == null && lower.Contains("chest")) fallback = prefab;
            }
            return fallback;
        }

        // The container prefabs carry Stash/ContainerInteractable/ContainerDestroyable;
        // strip them so the chest is purely a visual.
        static void StripContainer(GameObject instance)
        {
            // DestroyImmediate is used throughout so each removal is done before BuildChestVisual
            // measures renderers and Create adds its own collider. For tooltip canvases the whole
            // canvas object is removed, not just the component.
            foreach (Tableflip.InteractableTooltipBase tooltip in instance.GetComponentsInChildren<Tableflip.InteractableTooltipBase>(true))
                if (tooltip != null) Object.DestroyImmediate(tooltip);
            foreach (Tableflip.InteractableTooltipCanvas canvas in instance.GetComponentsInChildren<Tableflip.InteractableTooltipCanvas>(true))
                if (canvas != null) Object.DestroyImmediate(canvas.gameObject);
            foreach (Tableflip.ContainerInteractable container in instance.GetComponentsInChildren<Tableflip.ContainerInteractable>(true))
                if (container != null) Object.DestroyImmediate(container);
            foreach (Tableflip.ContainerDestroyable destroyable in instance.GetComponentsInChildren<Tableflip.ContainerDestroyable>(true))
                if (destroyable != null) Object.DestroyImmediate(destroyable);
            foreach (Tableflip.Stash stash in instance.GetComponentsInChildren<Tableflip.Stash>(true))
                if (stash != null) Object.DestroyImmediate(stash);
            foreach (Rigidbody rb in instance.GetComponentsInChildren<Rigidbody>(true))
                if (rb != null) Object.DestroyImmediate(rb);
            // Remove the prefab's own colliders; callers add their own.
            foreach (Collider c in instance.GetComponentsInChildren<Collider>(true))
                if (c != null) Object.DestroyImmediate(c);
            // Text objects are deactivated rather than destroyed, which also takes them out of the
            // grounding and nameplate bounds, since both skip objects that are not activeSelf.
            foreach (TMPro.TMP_Text text in instance.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if (text != null) text.gameObject.SetActive(false);
        }

        /// <summary>
        /// A brown material for fallback cubes, built from Standard or Diffuse. It stays null when
        /// neither shader exists, in which case the cube keeps its default material.
        /// </summary>
        static Material FallbackWood()
        {
            if (fallbackWood != null) return fallbackWood;
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader != null)
            {
                fallbackWood = new Material(shader);
                if (fallbackWood.HasProperty("_Color"))
                    fallbackWood.color = new Color(0.42f, 0.26f, 0.13f, 1f);
            }
            return fallbackWood;
        }
    }
}
