/*
 * Spawns the Storage Keeper character for a storage room. Create asks BuildVisual for an inactive
 * body. That body is a clone of a configured model or of a scene NPC or party-member template,
 * stripped by Disarm of behaviour, physics, colliders and overhead UI, or else a primitive robed
 * figure. BuildVisual places, parents and layers it. Create then adds one solid box collider and
 * the StorageKeeper component, activates the object, lowers it with DropToFloor so its rendered
 * feet meet the requested height, and attaches a nameplate. The three cached materials are shared
 * by every fallback figure built during the session.
 */
using System;
using Cleverous.VaultInventory;
using HarmonyLib;
using Tableflip;
using TMPro;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    /// <summary>
    /// Builds the Storage Keeper: a disarmed copy of a character model (or a procedural robed figure)
    /// with a solid collider and a nameplate.
    /// </summary>
    internal static class StorageKeeperFactory
    {
        /// <summary>
        /// Materials for the fallback figure, created lazily by SetMaterial on first use and then
        /// reused; robe serves both the robe and the hood.
        /// </summary>
        private static Material robe;
        private static Material trim;
        private static Material skin;

        /// <summary>
        /// Returns the initialised keeper, treating position.y as the floor height. A blank or
        /// whitespace displayName gives the nameplate text "Storage Keeper", otherwise the trimmed
        /// name is shown, while Init still receives the untrimmed value.
        /// </summary>
        public static StorageKeeper Create(StorageRoomManager manager, Vector3 position, Quaternion rotation, int layer, Transform parent, string displayName, int modelIndex)
        {
            GameObject go = BuildVisual(position, rotation, layer, parent, modelIndex);
            go.name = "FATE_StorageKeeper";
            // The only collider on the Keeper, since cloned and primitive parts lose theirs. The
            // 1.2 by 2.2 by 1.2 box is centred 1.1 up, so it spans from the root's origin to 2.2
            // above it.
            BoxCollider root = go.AddComponent<BoxCollider>();
            root.isTrigger = false;
            root.center = new Vector3(0f, 1.1f, 0f);
            root.size = new Vector3(1.2f, 2.2f, 1.2f);

            // AddComponent on an inactive object defers the component's activation callbacks, so
            // Init has set the manager and name before they run on SetActive(true).
            StorageKeeper keeper = go.AddComponent<StorageKeeper>();
            keeper.Init(manager, displayName);
            // Activation must come before the drop, because DropToFloor skips renderers that are
            // not active in the hierarchy.
            go.SetActive(true);
            // Sit the Keeper's feet on the floor by measuring the visual itself.
            DropToFloor(go, position.y);
            keeper.Nameplate = StorageChestFactory.AddNameplate(go, string.IsNullOrWhiteSpace(displayName) ? "Storage Keeper" : displayName.Trim());
            PermanentStoragePlugin.Log.LogInfo("Storage Keeper created at " + go.transform.position + " using model " + modelIndex + " (" + StorageKeeperOptions.Name(modelIndex) + ").");
            return keeper;
        }

        /// <summary>
        /// Always returns an inactive object. The world pose is assigned after SetParent, so the
        /// result does not depend on the parent's own transform. Only the root's layer is set here;
        /// child objects keep the layers they were cloned or created with.
        /// </summary>
        private static GameObject BuildVisual(Vector3 position, Quaternion rotation, int layer, Transform parent, int modelIndex)
        {
            // A chosen model wins; with no options at all a character from the scene is used, and
            // finally the procedural robe.
            GameObject template = StorageKeeperOptions.Prefab(modelIndex);
            // The scene search runs only when no options exist at all; when options exist but
            // Prefab returns null for this index, the procedural robe is used instead.
            if (template == null && StorageKeeperOptions.Count == 0)
            {
                template = FindTemplate();
            }
            if (template != null)
            {
                PermanentStoragePlugin.Log.LogInfo("Storage Keeper visual source: " + template.name + " for option " + modelIndex + ".");
            }
            GameObject visual = null;
            if (template != null)
            {
                try
                {
                    // The clone is deactivated straight away so its copied scripts are not left
                    // running while Disarm strips it.
                    visual = UnityEngine.Object.Instantiate(template);
                    visual.SetActive(false);
                    Disarm(visual);
                }
                catch (Exception ex)
                {
                    // Anything thrown while cloning or disarming discards the partial clone at
                    // once and falls through to the robe, so Create always receives a body.
                    PermanentStoragePlugin.Log.LogWarning("Could not clone a visual for the Storage Keeper: " + ex.Message);
                    if (visual != null) UnityEngine.Object.DestroyImmediate(visual);
                    visual = null;
                }
            }
            if (visual == null)
            {
                visual = BuildFallbackVisual();
                visual.SetActive(false);
            }
            visual.transform.SetParent(parent, true);
            visual.transform.position = position;
            visual.transform.rotation = rotation;
            visual.layer = layer;
            return visual;
        }

        /// <summary>
        /// Returns the scene object or template itself; BuildVisual clones it, so the source
        /// character is left as it was.
        /// </summary>
        private static GameObject FindTemplate()
        {
            // An active NPC that really has a skinned character model of ordinary size.
            foreach (NPC npc in UnityEngine.Object.FindObjectsOfType<NPC>(true))
            {
                // FindObjectsOfType(true) also returns inactive objects, and this check throws
                // those out again.
                if (npc == null || npc.gameObject == null || !npc.gameObject.activeInHierarchy) continue;
                // Skips objects named like a Keeper, including roots Create names
                // FATE_StorageKeeper, so a Keeper is not used as the template for another.
                if (npc.gameObject.name.IndexOf("StorageKeeper", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (npc.GetComponentInChildren<SkinnedMeshRenderer>(true) == null) continue;
                // Rejects oversized characters by bounding-box diagonal; for example, bounds of 1
                // by 2 by 1 give about 2.45 and pass, well under 6.
                if (RendererSize(npc.gameObject) > 6f) continue;
                return npc.gameObject;
            }
            // A Party Member template is a complete character too.
            if (FateDB.InstanceExists())
            {
                GameObject member = FateDB.Instance.partyMemberPrefab;
                // Unlike the NPC search, any renderer is enough here, not necessarily a skinned
                // one.
                if (member != null && member.GetComponentInChildren<Renderer>(true) != null) return member;
            }
            return null;
        }

        /// <summary>
        /// Length of the diagonal of the world-space box enclosing every renderer, inactive ones
        /// included, or 0 when there are none; the result reflects the object's current scale.
        /// </summary>
        private static float RendererSize(GameObject go)
        {
            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return 0f;
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds.size.magnitude;
        }

        /// <summary>
        /// Reduces the clone to a still visual: behaviours and navigation agents are disabled but
        /// kept, while rigidbodies, colliders, text labels and interactables are destroyed. Destroy
        /// takes effect at the end of the frame, so those components still exist when this method
        /// returns.
        /// </summary>
        private static void Disarm(GameObject go)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb != null) mb.enabled = false;
            }
            foreach (UnityEngine.AI.NavMeshAgent agent in go.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
            {
                if (agent != null) agent.enabled = false;
            }
            foreach (Animator animator in go.GetComponentsInChildren<Animator>(true))
            {
                // Animators are not MonoBehaviours and stay enabled, so the model keeps animating;
                // turning off root motion stops its clips from moving the Keeper off its spot.
                if (animator != null) animator.applyRootMotion = false;
            }
            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body != null) UnityEngine.Object.Destroy(body);
            }
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                // Every part, direct child or not — a mesh's collider may live on a child transform.
                if (col != null) UnityEngine.Object.Destroy(col);
            }
            foreach (Canvas canvas in go.GetComponentsInChildren<Canvas>(true))
            {
                // World-space UI canvases would render over the model: the root's canvas is disabled,
                // every canvas below the root is destroyed.
                if (canvas == null) continue;
                if (canvas.gameObject == go) canvas.enabled = false; else UnityEngine.Object.Destroy(canvas.gameObject);
            }
            foreach (TMP_Text label in go.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label != null) UnityEngine.Object.Destroy(label);
            }
            foreach (InteractableSceneObject interactable in go.GetComponentsInChildren<InteractableSceneObject>(true))
            {
                if (interactable != null) UnityEngine.Object.Destroy(interactable);
            }
            // Whole child objects whose names contain any of these words in any letter case are
            // hidden rather than destroyed; for example, a child named QuestMarker matches both
            // "quest" and "marker".
            foreach (Transform part in go.GetComponentsInChildren<Transform>(true))
            {
                if (part == null || part == go.transform) continue;
                string nameLower = part.name.ToLowerInvariant();
                if (nameLower.Contains("quest") || nameLower.Contains("marker") || nameLower.Contains("minimap") || nameLower.Contains("healthbar") || nameLower.Contains("nameplate"))
                {
                    part.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Moves the root so the lowest point of its active renderers sits on the floor. Trails, lines
        /// and particles are ignored, and a far-off measurement leaves the root where it is.
        /// </summary>
        private static void DropToFloor(GameObject go, float floorY)
        {
            Renderer lowest = null;
            Bounds bounds = default(Bounds);
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.gameObject.activeInHierarchy) continue;
                if (renderer is TrailRenderer || renderer is LineRenderer) continue;
                if (renderer.GetType().Name == "ParticleSystemRenderer") continue;
                if (lowest == null) { lowest = renderer; bounds = renderer.bounds; continue; }
                bounds.Encapsulate(renderer.bounds);
            }
            // With nothing measured, or a box under 0.1 units across (squared size at most 0.01),
            // the position is left alone.
            if (lowest == null || bounds.size.sqrMagnitude <= 0.01f) return;
            // Example: floorY 0 with the lowest rendered point at 0.35 gives a drop of -0.35 and
            // moves the root down; feet measured at -7 would need +7 and are left in place by the
            // check below.
            float drop = floorY - bounds.min.y;
            // Never fly a character far from where he is meant to stand because of a bad measurement.
            if (Mathf.Abs(drop) >= 6f) return;
            go.transform.position = go.transform.position + Vector3.up * drop;
        }

        private static GameObject BuildFallbackVisual()
        {
            // Built active; BuildVisual deactivates it. A default capsule is 2 units tall, so
            // scaling it to 0.95 at height 0.95 spans 0 to 1.9, putting the hem at the root's
            // origin and the head at 1.92 on top.
            GameObject root = new GameObject("StorageKeeperFallback");
            // Every part below is visual-only and has its collider removed; the root's collider is
            // added by Create.
            GameObject robePart = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            robePart.name = "Robe";
            UnityEngine.Object.Destroy(robePart.GetComponent<Collider>());
            robePart.transform.SetParent(root.transform, false);
            robePart.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            robePart.transform.localScale = new Vector3(0.62f, 0.95f, 0.62f);
            SetMaterial(robePart, ref robe, new Color(0.17f, 0.20f, 0.32f, 1f));

            GameObject head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            head.name = "Head";
            UnityEngine.Object.Destroy(head.GetComponent<Collider>());
            head.transform.SetParent(root.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.92f, 0f);
            head.transform.localScale = Vector3.one * 0.42f;
            SetMaterial(head, ref skin, new Color(0.72f, 0.56f, 0.42f, 1f));

            GameObject hood = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            hood.name = "Hood";
            UnityEngine.Object.Destroy(hood.GetComponent<Collider>());
            hood.transform.SetParent(root.transform, false);
            hood.transform.localPosition = new Vector3(0f, 2.02f, -0.02f);
            hood.transform.localScale = new Vector3(0.56f, 0.5f, 0.56f);
            // Shares the robe material, so hood and robe always match.
            SetMaterial(hood, ref robe, new Color(0.17f, 0.20f, 0.32f, 1f));

            GameObject belt = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            belt.name = "Belt";
            UnityEngine.Object.Destroy(belt.GetComponent<Collider>());
            belt.transform.SetParent(root.transform, false);
            belt.transform.localPosition = new Vector3(0f, 1.02f, 0f);
            belt.transform.localScale = new Vector3(0.66f, 0.05f, 0.66f);
            SetMaterial(belt, ref trim, new Color(0.86f, 0.67f, 0.24f, 1f));
            return root;
        }

        /// <summary>
        /// When neither the Standard nor the Diffuse shader is found, the cache stays null and
        /// every later call tries again.
        /// </summary>
        private static void SetMaterial(GameObject go, ref Material cache, Color color)
        {
            if (cache == null)
            {
                Shader shader = Shader.Find("Standard");
                if (shader == null) shader = Shader.Find("Diffuse");
                if (shader != null)
                {
                    cache = new Material(shader);
                    // The colour is applied only when the material is first made, so a cached
                    // material keeps the colour of its first caller.
                    if (cache.HasProperty("_Color")) cache.color = color;
                }
            }
            Renderer renderer = go.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = cache;
        }
    }
}
