/*
 * Builds and serves a list of NPC-shaped prefabs that the storage keeper can take on, each with a
 * display name. EnsureModels gathers candidates in a fixed order: NPCs in loaded scenes, NPC
 * assets not in a scene, the default healer, the listed extra models, then the party member and
 * merchant prefabs from FateDB. Add accepts only prefabs that have a renderer, are not keepers,
 * fit the size limit and have a name not already listed. Callers use indices into the resulting
 * list, which are clamped on read. Name lookups compare names through NormalizedName, so spelling
 * variations in punctuation and case still match. The list is rebuilt when a cached prefab has
 * been destroyed, and an empty result is retried at most every 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Deftly;
using Tableflip;
using UnityEngine;

namespace GarreRel.FatePermanentStorage
{
    internal static class StorageKeeperOptions
    {
        public const string DefaultModelName = "DreyaTheHealer";
        /// <summary>
        /// prefabs and names are parallel lists; the same index identifies a model and its label,
        /// and Add is the only place that appends to them.
        /// </summary>
        private static readonly List<GameObject> prefabs=new List<GameObject>();
        private static readonly List<string> names=new List<string>();
        /// <summary>
        /// Set only when a build produced at least one model, so an empty build allows another scan
        /// after the interval.
        /// </summary>
        private static bool built;
        private static bool loggedModels;
        private static bool healerLookupDone;
        private static bool extrasAdded;
        private static float nextModelScan;
        /// <summary>
        /// Lazily built lookup from normalized GameObject name to object; cleared on each rebuild
        /// so newly loaded assets are picked up.
        /// </summary>
        private static Dictionary<string,GameObject> resourceObjects;
        private const float ModelScanInterval=15.0f;
        private struct ExtraModel { public string Asset; public string Label; public ExtraModel(string asset,string label){Asset=asset;Label=label;} }
        private static readonly ExtraModel[] ExtraModels=new ExtraModel[]
        {
            // Curated roster; names are normalized and matched against the
            // live Resources objects when each model is loaded.
            new ExtraModel("DreyatheHealer","Dreya the Healer"),
            new ExtraModel("AsiyatheHealer","Asiya the Healer"),
            new ExtraModel("JintheSeer","Jinth the Seer"),
            new ExtraModel("KiratheJeweler","Kira the Jeweler"),
            new ExtraModel("HikkotheSalesman","Hikko the Salesman"),
            new ExtraModel("SakinathePriestess","Sakina the Priestess"),
            new ExtraModel("MadameYaga","Madame Yaga"),
            new ExtraModel("AmiliatheCunning","Amilia the Cunning"),
            new ExtraModel("Berova","Berova"),
            new ExtraModel("Calliope","Calliope"),
            new ExtraModel("Ariadne","Ariadne"),
            new ExtraModel("Selene","Selene"),
            new ExtraModel("Antheia","Antheia"),
            new ExtraModel("Hecate","Hecate"),
            new ExtraModel("Iris","Iris"),
            new ExtraModel("Helene","Helene"),
            new ExtraModel("Mandisa","Mandisa"),
            new ExtraModel("Sharifa","Sharifa"),
            new ExtraModel("Shezequa","Shezequa"),
            new ExtraModel("Shantag","Shantag"),
            new ExtraModel("Akilah","Akilah"),
            new ExtraModel("Alethe","Alethe"),
            new ExtraModel("NatarktheEnchanter","Natark the Enchanter"),
            new ExtraModel("CrythostheEnchanter","Crythos the Enchanter"),
            new ExtraModel("EquintartheSage","Equintar the Sage"),
            new ExtraModel("ShaztheIdentifier","Shaz the Identifier")
        };

        public static int Count { get { return prefabs.Count; } }
        /// <summary>
        /// Returns 0 on an empty list, so callers storing an index never get a negative value.
        /// </summary>
        public static int Clamp(int index) { if (prefabs.Count==0) return 0; return Mathf.Clamp(index,0,prefabs.Count-1); }
        public static string Name(int index) { if (prefabs.Count==0) return "none"; return names[Mathf.Clamp(index,0,names.Count-1)]; }
        public static int IndexOf(string name) { return FindIndex(name); }
        /// <summary>
        /// Returns -1 for blank names or no match; the comparison is on normalized forms, so "Dreya
        /// the Healer" matches "DreyatheHealer".
        /// </summary>
        private static int FindIndex(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return -1;
            string wanted=NormalizedName(name);
            for (int i=0;i<names.Count;i++) if (NormalizedName(names[i])==wanted) return i;
            return -1;
        }
        public static int Resolve(string name,int fallback)
        {
            // An unknown name uses the clamped fallback; for example, with 5 models, Resolve("x",
            // 9) returns 4.
            int index=IndexOf(name); return index<0?Clamp(fallback):index;
        }
        public static GameObject Prefab(int index)
        {
            if (prefabs.Count==0) return null;
            // Clamps out-of-range indices to the nearest end instead of failing.
            GameObject prefab=prefabs[Mathf.Clamp(index,0,prefabs.Count-1)];
            if (prefab==null)
            {
                // The cached model was destroyed; rebuild the list and pick
                // the same index again.
                built=false;
                // Clearing built and the scan time forces EnsureModels to rebuild immediately
                // rather than waiting out the interval.
                nextModelScan=0.0f;
                EnsureModels();
                if (prefabs.Count==0) return null;
                prefab=prefabs[Mathf.Clamp(index,0,prefabs.Count-1)];
            }
            return prefab;
        }

        public static void EnsureModels()
        {
            if (built) return;
            // Rescan at most once per ModelScanInterval seconds.
            if (Time.unscaledTime<nextModelScan) return;
            // The next-scan time is set before the build, so even a build that throws is
            // throttled.
            nextModelScan=Time.unscaledTime+ModelScanInterval;
            prefabs.Clear();
            names.Clear();
            healerLookupDone=false; extrasAdded=false; // the cleared lists no longer hold them
            resourceObjects=null; // objects may have been loaded or replaced since the last build
            try
            {
                // Scene NPCs are added first; because Add drops later entries with the same name,
                // a live scene NPC wins over an asset of the same name.
                AddSceneNpcs();
                // Then add NPC prefabs that are not part of any loaded scene.
                foreach (NPC npc in Resources.FindObjectsOfTypeAll<NPC>())
                {
                    // This pass takes only objects without a valid scene, that is, loaded prefab
                    // assets, the complement of AddSceneNpcs.
                    if (npc==null || npc.gameObject==null || npc.gameObject.scene.IsValid()) continue;
                    if (npc.GetComponentInParent<StorageKeeper>()!=null) continue;
                    Add(npc.gameObject,NpcLabel(npc));
                }
                AddHealerFallback();
                AddExtraModels();
                // FateDB contributions are skipped when no instance exists yet, for example before
                // the database is loaded.
                if (FateDB.InstanceExists())
                {
                    FateDB db=FateDB.Instance;
                    Add(db.partyMemberPrefab,"Party Member");
                    if (db.merchantPrefabs!=null)
                        foreach (FateDB.TravelingMerchantsPerRealm realm in db.merchantPrefabs)
                            if (realm!=null) Add(realm.merchantPrefab,realm.merchantPrefab!=null?realm.merchantPrefab.name:null);
                }
            }
            catch (Exception ex) { PermanentStoragePlugin.Log.LogWarning("Could not build the Storage Keeper model list: "+ex.Message); }
            built=prefabs.Count>0;
            if (built && !loggedModels)
            {
                loggedModels=true;
                PermanentStoragePlugin.Log.LogInfo("Storage Keeper models: "+prefabs.Count+" ("+string.Join(", ",names.ToArray())+").");
            }
        }
        private static void AddSceneNpcs()
        {
            try
            {
                // Add NPCs that belong to a loaded scene.
                foreach (NPC npc in Resources.FindObjectsOfTypeAll<NPC>())
                {
                    if (npc==null || npc.gameObject==null || !npc.gameObject.scene.IsValid()) continue;
                    if (npc.GetComponentInParent<StorageKeeper>()!=null) continue;
                    Add(npc.gameObject,NpcLabel(npc));
                }
            }
            catch (Exception ex) { PermanentStoragePlugin.Log.LogWarning("Could not add scene NPC models to the Keeper list: "+ex.Message); }
        }
        private static void AddHealerFallback()
        {
            // If a loaded NPC already provided the default model, the Resources lookup is skipped.
            if (FindIndex(DefaultModelName)>=0) { healerLookupDone=true; return; }
            if (healerLookupDone) return;
            // No loaded NPC provided the healer; load her prefab from Resources.
            try
            {
                GameObject prefab=LoadNpcAsset("DreyatheHealer");
                if (prefab!=null && prefab.GetComponentInChildren<Renderer>(true)!=null)
                {
                    Add(prefab,"Dreya the Healer");
                    healerLookupDone=FindIndex(DefaultModelName)>=0;
                }
            }
            catch (Exception ex) { PermanentStoragePlugin.Log.LogWarning("Could not load the Dreya the Healer model: "+ex.Message); }
        }
        private static void AddExtraModels()
        {
            if (extrasAdded) return;
            bool allAdded=true;
            foreach (ExtraModel extra in ExtraModels)
            {
                // Labels already in the list are skipped. An extra model that still cannot be
                // loaded leaves extrasAdded false.
                if (FindIndex(extra.Label)>=0) continue;
                GameObject prefab=LoadNpcAsset(extra.Asset);
                if (prefab!=null && prefab.GetComponentInChildren<Renderer>(true)!=null) Add(prefab,extra.Label);
                if (FindIndex(extra.Label)<0) allAdded=false;
            }
            if (allAdded) extrasAdded=true;
        }

        /// <summary>
        /// Tries four Resources paths in order (NPC_ prefix, bare name, and both under NPCs/),
        /// accepting only results with a renderer. It then falls back to the normalized index of
        /// all loaded GameObjects.
        /// </summary>
        private static GameObject LoadNpcAsset(string asset)
        {
            string[] candidates=new string[]{"NPC_"+asset,asset,"NPCs/NPC_"+asset,"NPCs/"+asset};
            foreach (string candidate in candidates)
            {
                try
                {
                    GameObject go=Resources.Load<GameObject>(candidate);
                    if (go!=null && go.GetComponentInChildren<Renderer>(true)!=null) return go;
                }
                catch (Exception) { }
            }
            try
            {
                EnsureResourceObjectIndex();
                string wanted=NormalizedName(asset);
                GameObject exact;
                // First an exact normalized match, then any key containing the wanted text; which
                // partial match is returned depends on dictionary enumeration order.
                if (resourceObjects.TryGetValue(wanted,out exact))
                    if (exact!=null && exact.GetComponentInChildren<Renderer>(true)!=null) return exact;
                foreach (KeyValuePair<string,GameObject> pair in resourceObjects)
                {
                    if (!(pair.Key.StartsWith(wanted,StringComparison.Ordinal)||pair.Key.Contains(wanted))) continue;
                    if (pair.Value!=null && pair.Value.GetComponentInChildren<Renderer>(true)!=null) return pair.Value;
                }
            }
            catch (Exception) { }
            return null;
        }
        private static void EnsureResourceObjectIndex()
        {
            if (resourceObjects!=null) return;
            // Keys are normalized names, so several objects can map to one key; only the first one
            // seen is kept.
            Dictionary<string,GameObject> index=new Dictionary<string,GameObject>(StringComparer.Ordinal);
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go==null) continue;
                string key=NormalizedName(go.name);
                if (key.Length==0) continue;
                // Resource paths may duplicate a short name; keep the first stable entry.
                if (!index.ContainsKey(key)) index.Add(key,go);
            }
            resourceObjects=index;
        }
        private static string NormalizedName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            StringBuilder sb=new StringBuilder(name.Length);
            // Keeps only letters and digits in lowercase, then drops a leading "npc" and then a
            // leading "p". For example, "NPC_DreyatheHealer" becomes "npcdreyathehealer" and then
            // "dreyathehealer", the same key as DefaultModelName.
            foreach (char ch in name) if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            string key=sb.ToString();
            if (key.StartsWith("npc",StringComparison.Ordinal)) key=key.Substring(3);
            if (key.StartsWith("p",StringComparison.Ordinal)) key=key.Substring(1);
            return key;
        }
        private static void Add(GameObject prefab,string label)
        {
            if (prefab==null) return;
            // Never offer a storage keeper as an NPC shape.
            if (prefab.GetComponentInParent<StorageKeeper>()!=null) return;
            string cleanName=CleanName(label,prefab.name);
            // Also rejects by name, covering keeper objects whose component is not in the parent
            // chain.
            if (cleanName.IndexOf("StorageKeeper",StringComparison.OrdinalIgnoreCase)>=0) return;
            // Require that the prefab has drawable geometry and is NPC-scale,
            // without assuming any particular shared component is present.
            if (prefab.GetComponentInChildren<Renderer>(true)==null) return;
            // Drops objects whose combined render bounds have a diagonal over 6 units; a 1×2×1 box
            // gives about 2.45 and passes.
            if (RendererSize(prefab)>6.0f) return; // exclude props/scene pieces
            // Duplicates are detected on the cleaned display name, ignoring case, not on the
            // prefab itself.
            foreach (string known in names) if (string.Equals(known,cleanName,StringComparison.OrdinalIgnoreCase)) return;
            prefabs.Add(prefab);
            names.Add(cleanName);
        }
        private static string NpcLabel(NPC npc)
        {
            if (npc!=null)
            {
                NpcVoiceLines voice=npc.GetComponent<NpcVoiceLines>();
                // An NPC whose voice lines are set to the healer is always labelled "Dreya the
                // Healer", whatever its CharacterName is.
                if (voice!=null && voice.thisNpc==NpcGreetings.Healer) return "Dreya the Healer";
            }
            string label=npc!=null?npc.CharacterName:null;
            // Falls back to the GameObject name when CharacterName is blank.
            if (string.IsNullOrWhiteSpace(label)&&npc!=null&&npc.gameObject!=null) label=npc.gameObject.name;
            return label;
        }
        private static string CleanName(string label,string fallback)
        {
            string text=string.IsNullOrWhiteSpace(label)?fallback:label;
            if (string.IsNullOrWhiteSpace(text)) text="NPC";
            // For example, "Calliope(Clone)" becomes "Calliope", and a label that is empty after
            // trimming becomes "NPC".
            text=text.Replace("(Clone)",string.Empty).Trim();
            return text.Length==0?"NPC":text;
        }
        private static float RendererSize(GameObject go)
        {
            // Includes inactive children. The result is the length of the diagonal of the bounds
            // that enclose all renderers, and 0 when there are none.
            Renderer[] renderers=go.GetComponentsInChildren<Renderer>(true);
            if (renderers==null||renderers.Length==0) return 0.0f;
            Bounds bounds=renderers[0].bounds;
            for (int i=1;i<renderers.Length;i++) bounds.Encapsulate(renderers[i].bounds);
            return bounds.size.magnitude;
        }
    }
}
