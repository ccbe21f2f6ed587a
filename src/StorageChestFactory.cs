/*
 * Builds the in-world props for the storage room and keeps a few lazily created materials, a font
 * and a sprite in static fields that every object it makes shares. A chest is a copy of a chest
 * prefab from the FateDB container list, with its container, tooltip, physics and collider
 * components removed. The copy is snapped so its lowest renderer sits on the requested height,
 * then given a nameplate, a box collider and a StorageChest whose Init runs before activation. The
 * placement preview uses the same builder but gets only a shared translucent tint. The entrance
 * copies a scene EnterDungeon or EnterPortal (or the FateDB portal prefab), strips its interaction
 * and effects, keeps one root collider, hides every renderer and attaches StorageRoomDoor, falling
 * back to a cube, as the chest does, when no template can be copied; AddEntranceExtras separately
 * adds a light beacon and a minimap icon.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Tableflip;
using Cleverous.VaultInventory;

namespace GarreRel.FatePermanentStorage
{
    // Builds the two in-world objects that are specific to this plugin.
    //
    //   * Chest: a copy of the game's own container art with every piece of vault/loot behaviour stripped
    //     off, so it is plainly a prop rather than a container.
    //   * Entrance: a copy of the game's dungeon entrance with its object interaction stripped off and
    //     [StorageRoomDoor] attached. Where no template can be copied, a primitive fallback is used.
    public static class StorageChestFactory
    {
        // Tinted see-through materials for the placement preview, one for a valid and one for an invalid spot.
        private static Material ghostValid;
        private static Material ghostInvalid;
        /// <summary>
        /// The nameplate font and the two plate materials are built on first use and then shared by
        /// every nameplate; the font comes once from the TextMesh Pro default settings.
        /// </summary>
        private static TMP_FontAsset nameplateFont;
        private static Material nameplateBanner;
        private static Material nameplateGold;

        // Small chest mark drawn on the entrance's minimap icon.
        private static Sprite markerSprite;
        /// <summary>
        /// The beacon and fallback-wood materials are likewise built once and shared. Unity's null
        /// check also reports destroyed objects, so a getter rebuilds its material if the cached
        /// one has been destroyed.
        /// </summary>
        private static Material beaconMaterial;
        private static Material fallbackWood;

        /// <summary>Create one owned chest. StorageChest.Init remains the single place that applies its data,
        /// target kind, stock, and optional game-item attachment.</summary>
        public static StorageChest Create(StorageRoomManager manager, StorageChestRecord record, Vector3 position, Quaternion rotation,
                                          int layer, Transform parent)
        {
            // The model is built first so that the nameplate, which measures the visible
            // renderers, is placed from the model alone and before the collider exists. The object
            // name carries record.id, so each owned chest is distinct in the hierarchy.
            GameObject go = BuildChestVisual("FATE_StorageChest_" + record.id, position, rotation, layer, parent);
            AddNameplate(go, StorageChest.ChestName(record));
            // One box collider: 1.1 high with its center 0.55 up, so it spans from the pivot (0.55
            // - 0.55 = 0) to 1.1 above it, matching the floor snap done in BuildChestVisual.
            AddBox(go, new Vector3(1.2f, 1.1f, 0.9f), new Vector3(0f, 0.55f, 0f));

            // When the visual came from the game prefab the object is still inactive here, so Init
            // hands over the manager and record before any Awake or OnEnable the component has
            // runs on activation. The fallback cube is already active.
            StorageChest chest = go.AddComponent<StorageChest>();
            chest.Init(manager, record);
            // Activation comes last, after every component and its data are in place.
            go.SetActive(true);
            return chest;
        }


        /// <summary>A non-interactive version of the chest used while a placement is in progress.
        /// It keeps the scale/bounds of the object that will be placed.</summary>
        public static GameObject CreatePlacementPreview(Transform parent, Vector3 position, int layer)
        {
            // Same builder as a real chest but without a nameplate, box collider or StorageChest,
            // so nothing on the preview interacts. The stripped prefab copy has no colliders, and
            // the fallback cube's collider is destroyed.
            GameObject preview = BuildChestVisual("FATE_StorageChestPreview", position, Quaternion.identity, layer, parent);
            // Starts tinted as valid; later changes of spot retint it through SetPreviewValid.
            SetPreviewValid(preview, true);
            preview.SetActive(true);
            return preview;
        }

        /// <summary>Tint the placement preview green when the spot is valid and red when it is not.</summary>
        public static void SetPreviewValid(GameObject preview, bool valid)
        {
            // A null or destroyed preview is ignored, so it can be retinted without checking
            // first.
            if (preview == null)
                return;
            Material ghost = GhostMaterial(valid);
            // With neither shader available there is no ghost, and the preview keeps the materials
            // it was built with.
            if (ghost == null)
                return;
            // Every renderer, inactive children included, gets the one cached tint in place of its
            // copied materials. Switching between valid and invalid only swaps a shared reference
            // and allocates nothing after the first call for each state.
            foreach (Renderer renderer in preview.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                    renderer.sharedMaterial = ghost;
            }
        }

        /// <summary>
        /// Returns the cached material for the requested state and builds it on first use. The two
        /// states are cached separately, so each is created at most once while it stays alive.
        /// </summary>
        private static Material GhostMaterial(bool valid)
        {
            if (valid && ghostValid != null)
                return ghostValid;
            if (!valid && ghostInvalid != null)
                return ghostInvalid;

            // Standard is tried first because of the blend setup below; Sprites/Default is the
            // fallback and receives only the tint.
            Shader shader = Shader.Find("Standard");
            if (shader == null)
                shader = Shader.Find("Sprites/Default");
            if (shader == null)
                return null;

            Material tinted = new Material(shader);
            // Both tints use alpha 0.48 so the scene shows through; only the hue differs, green
            // for valid and red for invalid.
            if (tinted.HasProperty("_Color"))
                tinted.color = valid ? new Color(0.28f, 1f, 0.45f, 0.48f) : new Color(1f, 0.32f, 0.26f, 0.48f);
            // The blend setup applies only when the Standard shader was found; the Sprites
            // fallback keeps just the colour.
            if (shader.name == "Standard")
            {
                // A conventional alpha-blended ghost: no depth write; draws late so the placement halo
                // stays visible over the real castle tiles/furniture.
                tinted.SetFloat("_Mode", 3f);
                // The mode value, blend factors, depth write and the three keywords are set as one
                // group. Only _ALPHABLEND_ON stays enabled, so the shader uses its alpha-blend
                // variant rather than the cutout or premultiplied one.
                tinted.SetInt("_SrcBlend", 5);
                tinted.SetInt("_DstBlend", 10);
                tinted.SetInt("_ZWrite", 0);
                tinted.DisableKeyword("_ALPHATEST_ON");
                tinted.EnableKeyword("_ALPHABLEND_ON");
                tinted.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                tinted.renderQueue = 3000;
            }
            // Stored by state, so the next call for the same state returns this instance.
            if (valid)
                ghostValid = tinted;
            else
                ghostInvalid = tinted;
            return tinted;
        }


        // A floating TextMeshPro label above the object, backed by a gold frame and a dark banner.
        internal static TextMeshPro AddNameplate(GameObject target, string text)
        {
            // Do not use null-propagation; GameObject is an Unity object subject to a destroyed/null check.
            if (target == null)
                return null;

            // The font is looked up once from the TextMesh Pro settings and then reused. If none
            // is configured, the label keeps whatever font the component gets by default.
            if (nameplateFont == null)
                nameplateFont = TMP_Settings.defaultFontAsset;

            GameObject labelObject = new GameObject("StorageChestNameplate");
            // Parented with its world pose kept; the world position is then set directly from the
            // measured bounds.
            labelObject.transform.SetParent(target.transform, true);

            Bounds bounds = default(Bounds);
            bool haveBounds = false;
            // Measures the union of the active, solid renderers under target so the label can
            // float just above the model's top.
            foreach (Renderer renderer in target.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers on objects switched off themselves are skipped; a model whose root is
                // not yet activated still counts.
                if (renderer == null || !renderer.gameObject.activeSelf)
                    continue;
                // Trails, lines and particles would stretch the bounds; only the solid model counts.
                if (renderer is TrailRenderer || renderer is LineRenderer ||
                    renderer.GetType().Name == "ParticleSystemRenderer")
                    continue;
                // The first accepted renderer seeds the bounds. Starting from default(Bounds)
                // would stretch the box to include the world origin.
                if (!haveBounds)
                {
                    bounds = renderer.bounds;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // Centered over the model and 0.32 above its highest point: a model centered at x 3, z
            // 5 with its top at y 1.0 puts the label at (3, 1.32, 5). Without bounds, the label
            // sits 1.35 above the target's pivot.
            Vector3 labelPosition = haveBounds
                ? new Vector3(bounds.center.x, bounds.max.y + 0.32f, bounds.center.z)
                : target.transform.position + Vector3.up * 1.35f;
            labelObject.transform.position = labelPosition;

            TextMeshPro text3d = labelObject.AddComponent<TextMeshPro>();
            text3d.text = text;
            text3d.alignment = TextAlignmentOptions.Center;
            // With no wrapping and overflow allowed, a long name runs past the 3.2 x 0.42 rect
            // instead of breaking onto a second line or being cut.
            text3d.fontSize = 2.5f;
            text3d.fontStyle = FontStyles.Bold;
            if (nameplateFont != null)
                text3d.font = nameplateFont;
            text3d.textWrappingMode = TextWrappingModes.NoWrap;
            text3d.overflowMode = TextOverflowModes.Overflow;
            text3d.color = new Color(1f, 0.91f, 0.68f, 1f);
            // The outline is written through the font material, so it is set only when a font and
            // its material exist.
            if (text3d.font != null && text3d.fontMaterial != null)
            {
                text3d.outlineColor = new Color(0.12f, 0.075f, 0.035f, 1f);
                text3d.outlineWidth = 0.18f;
            }
            text3d.rectTransform.sizeDelta = new Vector2(3.2f, 0.42f);

            // The text draws with the highest sorting order (20), over the banner (19) and the
            // frame (18). None of the three casts or receives shadows.
            MeshRenderer renderer3d = text3d.GetComponent<MeshRenderer>();
            if (renderer3d != null)
            {
                renderer3d.sortingOrder = 20;
                renderer3d.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer3d.receiveShadows = false;
            }

            // Frame and banner are cubes placed in the label's local space. The frame at z 0.065
            // sits behind the banner at z 0.02, and at 2.4 x 0.56 against 2.25 x 0.42 it shows a
            // gold border of 0.075 at each side and 0.07 above and below.
            GameObject goldPlate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            goldPlate.name = "StorageChestNameplateFrame";
            // Destroy is deferred, so the cube's collider still exists during this call but is
            // gone after the current frame.
            UnityEngine.Object.Destroy(goldPlate.GetComponent<Collider>());
            goldPlate.transform.SetParent(labelObject.transform, false);
            goldPlate.transform.localPosition = new Vector3(0f, 0f, 0.065f);
            goldPlate.transform.localRotation = Quaternion.identity;
            goldPlate.transform.localScale = new Vector3(2.4f, 0.56f, 0.035f);
            Renderer goldRenderer = goldPlate.GetComponent<Renderer>();
            if (goldRenderer != null)
            {
                // Comes from a cached getter, so every nameplate frame shares one material
                // instance, as every banner does.
                goldRenderer.sharedMaterial = NameplateGoldMaterial();
                goldRenderer.sortingOrder = 18;
                goldRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                goldRenderer.receiveShadows = false;
            }

            GameObject darkPlate = GameObject.CreatePrimitive(PrimitiveType.Cube);
            darkPlate.name = "StorageChestNameplateBanner";
            UnityEngine.Object.Destroy(darkPlate.GetComponent<Collider>());
            darkPlate.transform.SetParent(labelObject.transform, false);
            darkPlate.transform.localPosition = new Vector3(0f, 0f, 0.02f);
            darkPlate.transform.localRotation = Quaternion.identity;
            darkPlate.transform.localScale = new Vector3(2.25f, 0.42f, 0.035f);
            Renderer darkRenderer = darkPlate.GetComponent<Renderer>();
            if (darkRenderer != null)
            {
                darkRenderer.sharedMaterial = NameplateBannerMaterial();
                darkRenderer.sortingOrder = 19;
                darkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                darkRenderer.receiveShadows = false;
            }

            // The nameplate component is added last, after the text and both plates exist as
            // children. The text component is returned; the result is null only when target is
            // null.
            labelObject.AddComponent<StorageChestNameplate>();
            return text3d;
        }

        /// <summary>
        /// Built once with the first shader found, trying Unlit/Color, then Sprites/Default, then
        /// Standard. With none found it stays null and the next call tries again.
        /// </summary>
        private static Material NameplateGoldMaterial()
        {
            if (nameplateGold != null)
                return nameplateGold;
            Shader unlit = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ??
                          Shader.Find("Standard");
            if (unlit != null)
            {
                nameplateGold = new Material(unlit);
                if (nameplateGold.HasProperty("_Color"))
                    nameplateGold.color = new Color(0.57f, 0.36f, 0.12f, 1f);
            }
            return nameplateGold;
        }

        /// <summary>
        /// Same lazy pattern as the gold material but near-black brown with alpha 0.94; whether
        /// that alpha shows depends on which shader was found.
        /// </summary>
        private static Material NameplateBannerMaterial()
        {
            if (nameplateBanner != null)
                return nameplateBanner;
            Shader unlit = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ??
                           Shader.Find("Standard");
            if (unlit != null)
            {
                nameplateBanner = new Material(unlit);
                if (nameplateBanner.HasProperty("_Color"))
                    nameplateBanner.color = new Color(0.09f, 0.055f, 0.028f, 0.94f);
            }
            return nameplateBanner;
        }

        /// <summary>Create the way out of the storage room. It is taken from the game's own dungeon entrance
        /// (the same object that leaves the castle and returns from the demon's safe room). If that cannot be
        /// found or copied, a small primitive fallback remains, mirroring the chest fallback.</summary>
        public static StorageRoomDoor CreateEntrance(StorageRoomManager manager, Vector3 position, Quaternion rotation,
                                                     int fallbackLayer, Transform parent)
        {
            // Declared outside the try so the catch can destroy a partly built copy.
            GameObject body = null;
            try
            {
                GameObject template = FindEntranceTemplate();
                if (template != null)
                {
                    // The copy is renamed and deactivated before stripping. Deactivation keeps it
                    // from running Start or Update while it is cut down, and the new root name
                    // contains none of the words the name-based strip removes.
                    body = UnityEngine.Object.Instantiate(template);
                    body.name = "FATE_StorageEntrance";
                    body.SetActive(false);
                    StripEntranceComponents(body);
                    // Parented with the world pose kept, then moved to the requested position and
                    // rotation. The layer is set on the root only.
                    body.transform.SetParent(parent, true);
                    body.transform.position = position;
                    body.transform.rotation = rotation;
                    body.layer = fallbackLayer;

                    // Disable every collider copied onto the children and keep one collider on the root,
                    // adding a plain box when the root has none.
                    foreach (Collider collider in body.GetComponentsInChildren<Collider>(true))
                    {
                        // Child colliders are switched off, so the root, where the door component
                        // is added, holds the only active collider.
                        if (collider != null && collider.gameObject != body)
                            collider.enabled = false;
                    }
                    Collider existing = body.GetComponent<Collider>();
                    // A root without a collider gets a box sized by AddEntranceCollider. An
                    // existing root collider is re-enabled in case the template had it switched
                    // off.
                    if (existing == null)
                        AddEntranceCollider(body);
                    else
                        existing.enabled = true;

                    PermanentStoragePlugin.Log.LogInfo("Using the game's " + template.name + " as the storage entrance template on layer " + body.layer + ".");
                }
            }
            catch (Exception ex)
            {
                // Any failure while copying or stripping drops the copy entirely and falls through
                // to the primitive below.
                PermanentStoragePlugin.Log.LogError("Could not copy the game's dungeon entrance: " + ex);
                if (body != null)
                    UnityEngine.Object.DestroyImmediate(body);
                body = null;
            }

            // Fallback: a 1.4 x 1.2 x 1 cube raised by half its height (0.6) so its bottom rests
            // at position. As a primitive it keeps its own BoxCollider for the door.
            if (body == null)
            {
                body = GameObject.CreatePrimitive(PrimitiveType.Cube);
                body.name = "FATE_StorageEntrance";
                body.transform.localScale = new Vector3(1.4f, 1.2f, 1f);
                body.layer = fallbackLayer;
                body.transform.SetParent(parent, true);
                body.transform.position = position + Vector3.up * 0.6f;
                body.transform.rotation = rotation;
                Renderer renderer = body.GetComponent<Renderer>();
                if (renderer != null)
                    renderer.sharedMaterial = FallbackWood();
            }

            // The entrance body stays as a collider only; its renderers and canvases are switched off.
            HideEntranceVisuals(body);

            // The door is added once the body is hidden and has its collider, and it is
            // initialised with the manager before activation. On the copied path the body stays
            // inactive until the next line.
            StorageRoomDoor door = body.AddComponent<StorageRoomDoor>();
            door.Init(manager);
            body.SetActive(true);
            LabelEntrance(body);
            AddEntranceExtras(body);
            return door;
        }

        private static GameObject FindEntranceTemplate()
        {
            // Remembers the first inactive candidate across both searches, so an inactive
            // EnterDungeon is preferred over an inactive EnterPortal.
            GameObject firstInactive = null;

            // Prefer an active EnterDungeon, then an active EnterPortal, then any inactive one.
            foreach (EnterDungeon candidate in UnityEngine.Object.FindObjectsOfType<EnterDungeon>(true))
            {
                if (candidate == null)
                    continue;
                if (candidate.gameObject.activeInHierarchy)
                    return candidate.gameObject;
                if (firstInactive == null)
                    firstInactive = candidate.gameObject;
            }
            // An active EnterPortal still wins over an inactive EnterDungeon. With only an
            // inactive dungeon entrance and an active portal in the scene, the first loop just
            // records the dungeon entrance and this loop returns the portal.
            foreach (EnterPortal candidate in UnityEngine.Object.FindObjectsOfType<EnterPortal>(true))
            {
                if (candidate == null)
                    continue;
                if (candidate.gameObject.activeInHierarchy)
                    return candidate.gameObject;
                if (firstInactive == null)
                    firstInactive = candidate.gameObject;
            }
            if (firstInactive != null)
                return firstInactive;

            // The last resort is the FateDB portal prefab, checked for the singleton first. A null
            // result sends CreateEntrance to its fallback cube.
            if (SingletonBehaviour<FateDB>.InstanceExists() && SingletonBehaviour<FateDB>.Instance.portalPrefab != null)
                return SingletonBehaviour<FateDB>.Instance.portalPrefab;
            return null;
        }

        private static void StripEntranceComponents(GameObject go)
        {
            // No tooltip and no interaction.
            foreach (InteractableTooltipBase tooltip in go.GetComponentsInChildren<InteractableTooltipBase>(true))
                UnityEngine.Object.DestroyImmediate(tooltip);
            // DestroyImmediate is used throughout, so later searches in this method and in
            // CreateEntrance no longer find the removed pieces.
            foreach (InteractableSceneObject sceneObject in go.GetComponentsInChildren<InteractableSceneObject>(true))
                UnityEngine.Object.DestroyImmediate(sceneObject);

            // Remove the portal's particles, lights, trails and effect meshes.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Whole effect objects are destroyed together with their children. The null check
                // skips entries whose object was already destroyed along with an earlier parent in
                // the same array.
                if (ps != null)
                    UnityEngine.Object.DestroyImmediate(ps.gameObject);
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                if (light != null)
                    UnityEngine.Object.DestroyImmediate(light.gameObject);
            }
            foreach (TrailRenderer trail in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                // Trails and lines lose only the component; their GameObject and anything else on
                // it stay.
                if (trail != null)
                    UnityEngine.Object.DestroyImmediate(trail);
            }
            foreach (LineRenderer line in go.GetComponentsInChildren<LineRenderer>(true))
            {
                if (line != null)
                    UnityEngine.Object.DestroyImmediate(line);
            }
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                    continue;
                string name = renderer.gameObject.name;
                // Remaining renderers are judged by object name, ignoring case. A name containing
                // glow, portal, flash, beam, swirl or effect, ending in _fx, or equal to fx loses
                // its whole object: PortalSwirl_02 and Rim_FX go, while Base stays.
                if (name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("portal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("flash", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("swirl", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("effect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.EndsWith("_fx", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("fx", StringComparison.OrdinalIgnoreCase))
                {
                    UnityEngine.Object.DestroyImmediate(renderer.gameObject);
                }
            }
        }

        // Rewrites every text component on the entrance to "Storage Room"; when none can be
        // rewritten, a tag of our own is added instead.
        private static void LabelEntrance(GameObject go)
        {
            int relabelled = 0;
            foreach (Component component in go.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component is Transform)
                    continue;
                Type type = component.GetType();
                string typeName = type.Name;
                bool isText = typeName.IndexOf("TextMesh", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              typeName.StartsWith("TMP_", StringComparison.OrdinalIgnoreCase) ||
                              String.Equals(typeName, "Text", StringComparison.Ordinal);
                if (!isText)
                    continue;
                PropertyInfo textProperty = type.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (textProperty == null || !textProperty.CanWrite || textProperty.PropertyType != typeof(string))
                    continue;
                try
                {
                    textProperty.SetValue(component, "Storage Room", null);
                    relabelled++;
                }
                catch
                {
                }
            }

            if (relabelled == 0)
                AddOwnTag(go);

            PermanentStoragePlugin.Log.LogInfo("Storage entrance labelled 'Storage Room' (" + (relabelled > 0 ? relabelled + " existing tag(s)" : "new tag") + ").");
        }

        // A dynamic font and a TextMesh that only our own StorageChestNameplate turns camera-facing, so
        // the result reads the same as the game's tags without depending on any of them.
        private static void AddOwnTag(GameObject go)
        {
            // Prefer a copy of one of the game's own name plates.
            if (CloneGameTag(go))
                return;

            try
            {
                Font font = Font.CreateDynamicFontFromOSFont(new string[] { "Arial", "Segoe UI", "Tahoma" }, 48);
                if (font == null)
                    return;

                GameObject tag = new GameObject("FATE_StorageTag");
                tag.transform.SetParent(go.transform, false);
                tag.transform.localPosition = new Vector3(0f, 2.1f, 0f);
                tag.transform.localRotation = Quaternion.identity;

                TextMesh text = tag.AddComponent<TextMesh>();
                text.font = font;
                text.text = "Storage Room";
                text.fontSize = 48;
                text.characterSize = 0.12f;
                text.anchor = TextAnchor.MiddleCenter;
                text.alignment = TextAlignment.Center;
                text.color = new Color(1f, 0.93f, 0.76f);

                tag.AddComponent<StorageChestNameplate>();

                MeshRenderer renderer = tag.GetComponent<MeshRenderer>();
                if (renderer != null)
                    renderer.sharedMaterial = font.material;
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not add a name tag to the storage entrance: " + ex.Message);
            }
        }

        // Copy one of the game's own name plates rather than drawing our own.
        private static bool CloneGameTag(GameObject go)
        {
            GameObject label = null;
            foreach (EnterDungeon site in UnityEngine.Object.FindObjectsOfType<EnterDungeon>(true))
            {
                if (site == null)
                    continue;
                label = FindTextBlock(site.gameObject);
                if (label != null)
                    break;
            }
            if (label == null)
            {
                foreach (EnterPortal site in UnityEngine.Object.FindObjectsOfType<EnterPortal>(true))
                {
                    if (site == null)
                        continue;
                    label = FindTextBlock(site.gameObject);
                    if (label != null)
                        break;
                }
            }
            if (label == null)
            {
                foreach (TextMesh candidate in UnityEngine.Object.FindObjectsOfType<TextMesh>(true))
                {
                    if (candidate == null)
                        continue;
                    Transform parent = candidate.transform.parent;
                    if (parent == null)
                        continue;
                    string lower = parent.gameObject.name.ToLowerInvariant();
                    if (lower.Contains("sign") || lower.Contains("plate") ||
                        lower.Contains("banner") || lower.Contains("label"))
                    {
                        label = parent.gameObject;
                        break;
                    }
                }
            }
            if (label == null)
                return false;

            try
            {
                GameObject tag = UnityEngine.Object.Instantiate(label, go.transform, false);
                tag.name = "FATE_StorageTag";
                if (tag.transform.parent != null)
                    tag.transform.SetParent(go.transform, false);
                tag.transform.position = go.transform.position + Vector3.up * 2.2f;
                tag.transform.rotation = label.transform.rotation;
                SetTagText(tag, "Storage Room");
                PermanentStoragePlugin.Log.LogInfo("Copied the game's name plate '" + label.name + "' for the storage entrance.");
                return true;
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not copy a name plate: " + ex.Message);
                return false;
            }
        }

        // The first text component below root, returned as its plate (its parent when that is not root).
        private static GameObject FindTextBlock(GameObject root)
        {
            foreach (Component component in root.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component is Transform)
                    continue;
                string typeName = component.GetType().Name;
                if (typeName.IndexOf("TextMesh", StringComparison.OrdinalIgnoreCase) < 0 &&
                    !typeName.StartsWith("TMP_", StringComparison.OrdinalIgnoreCase))
                    continue;
                Transform plate = component.transform;
                if (plate.parent != null && plate.parent != root.transform)
                    plate = plate.parent;
                return plate.gameObject;
            }
            return null;
        }

        // Sets every writable string "text" property found on the tag's components.
        private static void SetTagText(GameObject tag, string value)
        {
            foreach (Component component in tag.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component is Transform)
                    continue;
                PropertyInfo textProperty = component.GetType().GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                if (textProperty == null || !textProperty.CanWrite || textProperty.PropertyType != typeof(string))
                    continue;
                try
                {
                    textProperty.SetValue(component, value, null);
                }
                catch
                {
                }
            }
        }

        private static void HideEntranceVisuals(GameObject go)
        {
            // Renderers and canvases are disabled, not destroyed, so the entrance keeps its
            // hierarchy and collider but draws nothing. Anything added to the body afterwards,
            // such as the beacon, is not affected.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                    renderer.enabled = false;
            }
            foreach (Canvas canvas in go.GetComponentsInChildren<Canvas>(true))
            {
                if (canvas != null)
                    canvas.enabled = false;
            }
        }

        private static void AddEntranceCollider(GameObject go)
        {
            BoxCollider box = go.AddComponent<BoxCollider>();

            bool haveBounds = false;
            Bounds bounds = new Bounds();
            // The copy is still inactive, so inactive objects are searched too; renderers on
            // objects switched off themselves are left out.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // Trails, lines and particles are left out of the collider's bounds.
                if (!renderer.gameObject.activeSelf || renderer is TrailRenderer || renderer is LineRenderer ||
                    renderer.GetType().Name == "ParticleSystemRenderer")
                    continue;
                if (!haveBounds)
                {
                    bounds = renderer.bounds;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // Bounds with a squared size of 0.01 or less count as empty. Otherwise the box is
            // centered on the bounds, converted into the root's local space, and each size is
            // clamped: width and depth to 1..4, height to 1.5..4. For example, a measured size of
            // (0.5, 3, 6) becomes (1, 3, 4).
            if (haveBounds && bounds.size.sqrMagnitude > 0.01f)
            {
                box.center = go.transform.InverseTransformPoint(bounds.center);
                box.size = new Vector3(
                    Mathf.Clamp(bounds.size.x, 1f, 4f),
                    Mathf.Clamp(bounds.size.y, 1.5f, 4f),
                    Mathf.Clamp(bounds.size.z, 1f, 4f));
            }
            else
            {
                // The default walk-in box is 1.5 x 1.8 x 1.2 with its center 0.9 up, so it spans
                // from the pivot to 1.8 above it.
                box.center = new Vector3(0f, 0.9f, 0f);
                box.size = new Vector3(1.5f, 1.8f, 1.2f);
            }
        }

        /// <summary>Adds a light beacon and a minimap marker to the entrance. Existing MiniMapIconUI
        /// components with a SpriteRenderer get our chest mark; those without one are removed. When no icon
        /// remains, a new marker is added on the minimap layer.</summary>
        public static void AddEntranceExtras(GameObject go)
        {
            // Beacon and minimap work sit in separate try blocks, so a failure in one is logged as
            // a warning and the other is still attempted.
            try
            {
                AddWorldBeacon(go);
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not add the storage entrance beacon: " + ex.Message);
            }

            try
            {
                bool placed = false;
                // Icons copied from the template are reused. Those with a SpriteRenderer on the
                // same object get the chest mark, a white tint and scale 3.8, the same scale a new
                // marker uses; those without one are removed with a deferred Destroy.
                foreach (MiniMapIconUI icon in go.GetComponentsInChildren<MiniMapIconUI>(true))
                {
                    if (icon == null)
                        continue;
                    SpriteRenderer renderer = icon.GetComponent<SpriteRenderer>();
                    if (renderer == null)
                    {
                        UnityEngine.Object.Destroy(icon);
                        continue;
                    }
                    renderer.sprite = MarkerSprite();
                    renderer.color = Color.white;
                    renderer.transform.localScale = Vector3.one * 3.8f;
                    placed = true;
                }
                // A new marker is added only when no copied icon took the mark.
                if (!placed)
                    AddMinimapMarker(go);
            }
            catch (Exception ex)
            {
                PermanentStoragePlugin.Log.LogWarning("Could not add the storage entrance minimap marker: " + ex.Message);
            }
        }

        // A point light, a thin glowing post and a rotated cube above the entrance.
        private static void AddWorldBeacon(GameObject go)
        {
            // All three parts are children placed in the entrance's local space, so they move with
            // it. The light at 2.2 sits just below the diamond at 2.6.
            GameObject lightObject = new GameObject("StorageEntranceLight");
            lightObject.transform.SetParent(go.transform, false);
            lightObject.transform.localPosition = new Vector3(0f, 2.2f, 0f);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            // A small warm light with range 4.5 and no shadows.
            light.range = 4.5f;
            light.intensity = 0.85f;
            light.color = new Color(1f, 0.8f, 0.35f);
            light.shadows = LightShadows.None;

            GameObject post = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            post.name = "StorageEntranceBeacon";
            Collider postCollider = post.GetComponent<Collider>();
            // Colliders on the decoration are removed after the current frame, so only the
            // entrance's own collider remains.
            if (postCollider != null)
                UnityEngine.Object.Destroy(postCollider);
            post.transform.SetParent(go.transform, false);
            // Unity's cylinder primitive is 2 units tall, so scale 3 on y makes the post 6 long.
            // Centered at y 3, it runs from the entrance pivot to 6 above it, before any parent
            // scale, and is only 0.09 wide.
            post.transform.localPosition = new Vector3(0f, 3f, 0f);
            post.transform.localScale = new Vector3(0.09f, 3f, 0.09f);
            Renderer postRenderer = post.GetComponent<Renderer>();
            if (postRenderer != null)
            {
                postRenderer.sharedMaterial = BeaconMaterial();
                postRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                postRenderer.receiveShadows = false;
            }

            GameObject diamond = GameObject.CreatePrimitive(PrimitiveType.Cube);
            diamond.name = "StorageEntranceDiamond";
            Collider diamondCollider = diamond.GetComponent<Collider>();
            if (diamondCollider != null)
                UnityEngine.Object.Destroy(diamondCollider);
            diamond.transform.SetParent(go.transform, false);
            diamond.transform.localPosition = new Vector3(0f, 2.6f, 0f);
            diamond.transform.localScale = new Vector3(0.35f, 0.35f, 0.35f);
            // Set as a world rotation rather than a local one, so the diamond's tilt ignores the
            // entrance's rotation at this moment.
            diamond.transform.rotation = Quaternion.Euler(45f, 45f, 45f);
            Renderer diamondRenderer = diamond.GetComponent<Renderer>();
            if (diamondRenderer != null)
            {
                diamondRenderer.sharedMaterial = BeaconMaterial();
                diamondRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                diamondRenderer.receiveShadows = false;
            }
        }

        private static void AddMinimapMarker(GameObject go)
        {
            // Needs a layer named Minimap. NameToLayer returns -1 when it is missing, and the
            // marker is then skipped with a warning.
            int layer = LayerMask.NameToLayer("Minimap");
            if (layer < 0)
            {
                PermanentStoragePlugin.Log.LogWarning("Minimap layer is missing; no minimap marker can be added.");
                return;
            }

            // Built like the reused icons, a SpriteRenderer with the chest mark at scale 3.8 plus
            // a MiniMapIconUI, placed here 1.8 above the pivot on the Minimap layer.
            GameObject marker = new GameObject("_MiniMapIcon");
            marker.layer = layer;
            marker.transform.SetParent(go.transform, false);
            marker.transform.localPosition = new Vector3(0f, 1.8f, 0f);
            marker.transform.localScale = Vector3.one * 3.8f;
            // Unity applies the z turn first, so the 45 degrees spins the sprite within its own
            // plane, and the 90 degrees about x then lays it flat in the horizontal plane.
            marker.transform.rotation = Quaternion.Euler(90f, 0f, 45f);
            SpriteRenderer renderer = marker.AddComponent<SpriteRenderer>();
            renderer.sprite = MarkerSprite();
            renderer.sortingOrder = 10;
            marker.AddComponent<MiniMapIconUI>();

            PermanentStoragePlugin.Log.LogInfo("Storage entrance minimap marker added on layer " + layer + ".");
        }

        // A small 32x32 pixel chest: outlined wooden lid and body with gold bands and a gold lock plate.
        private static Sprite MarkerSprite()
        {
            // Built once and cached; every icon shares the same sprite and texture.
            if (markerSprite != null)
                return markerSprite;

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.name = "storage_chest_marker";
            // Point filtering keeps the 32 x 32 pixel art sharp when it is scaled up by 3.8.
            texture.filterMode = FilterMode.Point;

            Color32 transparent = new Color32(0, 0, 0, 0);
            Color32 outline = new Color32(34, 21, 6, 255);
            Color32 wood = new Color32(158, 104, 48, 255);
            Color32 darkWood = new Color32(104, 63, 26, 255);
            Color32 gold = new Color32(255, 201, 74, 255);
            Color32 darkGold = new Color32(168, 116, 24, 255);

            // Every pixel is first cleared to transparent, so any area the shapes do not cover
            // stays see-through.
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                    texture.SetPixel(x, y, transparent);
            }

            // Feet, lid and chest body.
            FillRect(texture, 6, 5, 9, 7, outline);
            // Rectangles are inclusive at both ends, and y counts up from the bottom of the
            // texture, so feet at rows 5 to 7 sit at the bottom. For example, (6, 5, 9, 7) fills 4
            // x 3 = 12 pixels. Later fills paint over earlier ones.
            FillRect(texture, 22, 5, 25, 7, outline);
            // Each part is drawn as an outline rectangle and then refilled one pixel smaller on
            // every side, leaving a 1-pixel border. The upper block 4..27 x 17..27 becomes wood at
            // 5..26 x 18..26 with a gold band across rows 20 and 21.
            FillRect(texture, 4, 17, 27, 27, outline);
            FillRect(texture, 5, 18, 26, 26, wood);
            FillRect(texture, 5, 20, 26, 21, gold);

            // The lower block shares row 17 with the upper block's outline, so a single dark line
            // separates them. It is filled with dark wood and then crossed by two 2-pixel gold
            // straps, x 8-9 and x 22-23, that run from row 10 up to row 26 through both blocks.
            FillRect(texture, 4, 9, 27, 17, outline);
            FillRect(texture, 5, 10, 26, 16, darkWood);
            FillRect(texture, 8, 10, 9, 26, gold);
            FillRect(texture, 22, 10, 23, 26, gold);

            // Lock plate.
            FillRect(texture, 14, 13, 17, 16, gold);
            // The gold plate is 4 x 4 at x 14..17 and rows 13..16, with a 2 x 2 dark-gold patch at
            // its lower middle.
            FillRect(texture, 15, 13, 16, 14, darkGold);

            // Uploads the pixels without generating mipmaps and leaves the texture readable.
            texture.Apply(false, false);
            // With the pivot at the center and 32 pixels per unit, the sprite is one world unit
            // across before the 3.8 scale.
            markerSprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 32f);
            markerSprite.name = "storage_chest_marker";
            return markerSprite;
        }

        private static void FillRect(Texture2D tex, int xMin, int yMin, int xMax, int yMax, Color32 color)
        {
            for (int y = yMin; y <= yMax; y++)
            {
                for (int x = xMin; x <= xMax; x++)
                {
                    // Pixels outside the texture are skipped, so a rectangle may overhang an edge.
                    // A range whose minimum is above its maximum draws nothing.
                    if (x >= 0 && y >= 0 && x < tex.width && y < tex.height)
                        tex.SetPixel(x, y, color);
                }
            }
        }

        private static Material BeaconMaterial()
        {
            // Built once and shared by the post and diamond of every beacon, using Standard or
            // else Diffuse. Where the shader has _EmissionColor, emission is switched on with its
            // keyword and an orange colour, so the beacon glows regardless of scene lighting.
            if (beaconMaterial != null)
                return beaconMaterial;
            Shader shader = Shader.Find("Standard");
            if (shader == null)
                shader = Shader.Find("Diffuse");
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

        // ----- shared visual construction ------------------------------------

        private static GameObject BuildChestVisual(string name, Vector3 position, Quaternion rotation, int layer, Transform parent)
        {
            // Prefers a stripped copy of the game's chest prefab. The copy is deactivated before
            // StripContainer, so it takes no part in play while it is cut down.
            GameObject template = FindChestPrefab();
            GameObject body;
            if (template != null)
            {
                body = UnityEngine.Object.Instantiate(template);
                body.SetActive(false);
                StripContainer(body);
            }
            else
            {
                // A cube makes it obvious that the game prefab was not available.
                body = GameObject.CreatePrimitive(PrimitiveType.Cube);
                body.name = "StorageChestFallback";
                body.transform.localScale = new Vector3(1.1f, 1f, 0.8f);
                Renderer fallbackRenderer = body.GetComponent<Renderer>();
                if (fallbackRenderer != null)
                    fallbackRenderer.sharedMaterial = FallbackWood();
                // The cube's collider is removed after this frame, so this builder never leaves a
                // collider behind; real chests get theirs from AddBox.
                Collider placeholderCollider = body.GetComponent<Collider>();
                if (placeholderCollider != null)
                    UnityEngine.Object.Destroy(placeholderCollider);
            }

            body.name = name;
            // The parent keeps the world pose, then the exact position, rotation and layer are
            // applied. The layer is set on the root only.
            body.transform.SetParent(parent, true);
            body.transform.position = position;
            body.transform.rotation = rotation;
            body.layer = layer;

            Renderer first = null;
            Bounds bounds = new Bounds();
            // The prefab copy is still inactive, so inactive objects are searched too; renderers on
            // objects switched off themselves (such as hidden text) are left out.
            foreach (Renderer renderer in body.GetComponentsInChildren<Renderer>(true))
            {
                // Effect renderers are left out, so the model's own bottom sits on the floor.
                if (!renderer.gameObject.activeSelf || renderer is TrailRenderer || renderer is LineRenderer ||
                    renderer.GetType().Name == "ParticleSystemRenderer")
                    continue;
                if (first == null)
                {
                    first = renderer;
                    bounds = renderer.bounds;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // Snaps the model's lowest point onto position.y, with drop as the gap between them. A
            // bottom at -0.2 with position.y 0 gives drop 0.2 and raises the body by 0.2; a bottom
            // at 0.3 gives -0.3 and lowers it. With no renderer collected, the body stays at
            // position.
            if (first != null)
            {
                float drop = position.y - bounds.min.y;
                body.transform.position += Vector3.up * drop;
            }

            return body;
        }

        private static void AddBox(GameObject go, Vector3 size, Vector3 center)
        {
            // Size and center are in the object's local space, so the box scales and turns with
            // the chest.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
        }

        // Containers are `GameObject[] containerPrefabs` on the DB singleton, assigned by Unity's
        // serializer. The small chest is preferred; any other chest is the fallback.
        private static GameObject FindChestPrefab()
        {
            // Returns null when the FateDB singleton does not exist yet or has no container array;
            // BuildChestVisual then uses its fallback cube.
            if (!SingletonBehaviour<FateDB>.InstanceExists())
                return null;
            GameObject[] prefabs = SingletonBehaviour<FateDB>.Instance.containerPrefabs;
            if (prefabs == null)
                return null;

            GameObject fallback = null;
            foreach (GameObject candidate in prefabs)
            {
                if (candidate == null)
                    continue;
                // Names are lower-cased, so matching ignores case. A name containing chestsmall is
                // returned at once; otherwise the first name containing chest is kept. With
                // ChestLarge then ChestSmall the second is returned, and with only ChestLarge and
                // Barrel the first.
                string lower = candidate.name.ToLowerInvariant();
                if (lower.Contains("chestsmall"))
                    return candidate;
                if (fallback == null && lower.Contains("chest"))
                    fallback = candidate;
            }
            return fallback;
        }

        // The object from FateDB is shared by every container of that kind, so the instance is cleaned up
        // rather than the asset. Everything that could make this a usable container is removed.
        private static void StripContainer(GameObject instance)
        {
            // DestroyImmediate means later loops, the caller's bounds scan and AddNameplate no
            // longer find the removed parts. The null checks skip entries already destroyed along
            // with a parent.
            foreach (InteractableTooltipBase tooltip in instance.GetComponentsInChildren<InteractableTooltipBase>(true))
            {
                if (tooltip != null)
                    UnityEngine.Object.DestroyImmediate(tooltip);
            }
            // Tooltip canvases go with their whole GameObject, taking their children with them.
            foreach (InteractableTooltipCanvas canvas in instance.GetComponentsInChildren<InteractableTooltipCanvas>(true))
            {
                if (canvas != null)
                    UnityEngine.Object.DestroyImmediate(canvas.gameObject);
            }

            foreach (ContainerInteractable interactable in instance.GetComponentsInChildren<ContainerInteractable>(true))
            {
                if (interactable != null)
                    UnityEngine.Object.DestroyImmediate(interactable);
            }
            foreach (ContainerDestroyable destroyable in instance.GetComponentsInChildren<ContainerDestroyable>(true))
            {
                if (destroyable != null)
                    UnityEngine.Object.DestroyImmediate(destroyable);
            }
            foreach (Stash stash in instance.GetComponentsInChildren<Stash>(true))
            {
                if (stash != null)
                    UnityEngine.Object.DestroyImmediate(stash);
            }

            // No physics on the prop.
            foreach (Rigidbody body in instance.GetComponentsInChildren<Rigidbody>(true))
            {
                // With no Rigidbody left, physics never moves the prop.
                if (body != null)
                    UnityEngine.Object.DestroyImmediate(body);
            }

            // Only the box added afterwards is meant to collide; copied colliders are removed.
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
            {
                // With every copied collider gone, a chest's only collider is the box Create adds;
                // the placement preview, which gets no box, has none.
                if (collider != null)
                    UnityEngine.Object.DestroyImmediate(collider);
            }

            // Any text baked into the prop is hidden.
            foreach (TMP_Text tmp in instance.GetComponentsInChildren<TMP_Text>(true))
            {
                // Text objects are deactivated, not destroyed. Because AddNameplate and the floor
                // snap both skip inactive renderers, they take no part in sizing or placement.
                if (tmp != null)
                    tmp.gameObject.SetActive(false);
            }
        }

        private static Material FallbackWood()
        {
            // A brown material built once and shared by the fallback chest cube and the fallback
            // entrance cube, using Standard or else Diffuse. It stays null if neither shader is
            // found, and the next call tries again.
            if (fallbackWood != null)
                return fallbackWood;
            Shader shader = Shader.Find("Standard");
            if (shader == null)
                shader = Shader.Find("Diffuse");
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
