/*
 * Builds a storage room under one root object. The room is a square of Cells by Cells tiles with a
 * floor grid and a one-tile border, a ring of themed wall pieces, a ceiling strip around the room
 * and a themed door. It also adds invisible colliders, lights, an exit trigger, a stash proxy, a
 * navigation surface and chest anchors. Build fills shared static state (origin, tile width, door
 * cell, style lists, root objects) that the rebuild, editing and BakeNavMesh methods read
 * afterwards, so Build has to run first. InitStyles gathers wall and floor styles from the game's
 * dungeon templates; a wall style change rebuilds the walls, then the ceiling measured from their
 * new top, then the door. Wall and ceiling edits are stored through WallLayout and CeilingOffsets
 * and reapplied on each rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;
using BepInEx.Logging;
using Tableflip;

namespace GarreRel.FatePermanentStorage
{
    /// <summary>
    /// All room state lives in static fields, so the class describes one room at a time: a second
    /// Build replaces the roots, origin, tile width and style lists that the editing and rebuild
    /// methods read.
    /// </summary>
    internal static class RoomBuilder
    {
        /// <summary>
        /// Room side length in tiles. Floor and wall loops run from -1 to Cells to add a one-tile
        /// border; with the fallback tile width of 2 the room is 12 units square and the border
        /// grid is 8 by 8 cells.
        /// </summary>
        public const int Cells = 6;
        /// <summary>
        /// Ceiling grid margin in cells around the room: the ceiling grid spans -6 to 11 on each
        /// axis (18 by 18 cells), and InsertCeilingTileAt rejects points outside it.
        /// </summary>
        public const int CeilingTilePadding = 6;

        /// <summary>
        /// Also used for the collider and fallback wall height and as the wall top WallTop falls
        /// back to when no wall renderer exists; WallPlacementHeight is half of it above the
        /// origin.
        /// </summary>
        private const float CeilingHeight = 3.2f; // wall height
        /// <summary>
        /// Outward push for ceiling cells directly beside a room edge; see
        /// DefaultCeilingEdgeOffset.
        /// </summary>
        private const float RoofEdgeOffset = 1.5429688f;
        /// <summary>
        /// With the fallback tile width 2 this lies in cell 1, which Build stores as wallDoorCell
        /// and both wall builders leave open.
        /// </summary>
        private const float ExitDoorLocalX = 3f; // local X of the door (and the door opening), shared with the walls and colliders
        private const float ExitDoorLocalZ = -1.5f; // local Z of the themed door, outside the south wall

        /// <summary>
        /// Replaces the themed door at the south opening with the best-scoring door prop for the
        /// current wall style; it reads wallOrigin and roomRoot, so Build must have set them, and
        /// RebuildWalls calls it last.
        /// </summary>
        private static void FillDoorway()
        {
            Tableflip.PropData door = FindDoorProp(CurrentWallTemplate(), WallStyleName);
            if (doorwayRoot != null) UnityEngine.Object.Destroy(doorwayRoot); // style rebuilds start from a clean entrance
            // The old doorway is already gone here, so when no prop qualifies the room keeps only
            // the open gap.
            if (door == null || door.modelPrefab == null)
            {
                PermanentStoragePlugin.Log.LogWarning("No themed NSDoor/EWDoor prop was found for '" + WallStyleName + "'; leaving the exit opening visible without a door model.");
                return;
            }

            // Uses wallOrigin without wallShift, so the door keeps its fixed local spot even when
            // AlignWallsToRoom moves the wall ring.
            Vector3 position = wallOrigin + new Vector3(ExitDoorLocalX, 0f, ExitDoorLocalZ);
            Quaternion rotation = Quaternion.Euler(0f, door.baseRotation + 180f, 0f); // model faces inward, back into the room
            doorwayRoot = new GameObject("FATE_StorageRoomThemedDoor");
            // worldPositionStays keeps the world pose; before Build sets roomRoot the door has no
            // parent.
            doorwayRoot.transform.SetParent(roomRoot != null ? roomRoot.transform : null, true);
            doorwayRoot.transform.SetPositionAndRotation(position, rotation);
            GameObject model = UnityEngine.Object.Instantiate(door.modelPrefab, position, rotation, doorwayRoot.transform);
            // Negative variation counts as none, and the model is only ever enlarged by half the
            // variation: 0.4 gives a factor of 1.2.
            float scaleVariation = Mathf.Max(0f, door.scaleVariation);
            if (scaleVariation > 0f) model.transform.localScale *= 1f + scaleVariation * 0.5f;
            StorageDoorAudio.TryCacheFromAsset(door.modelPrefab);
            PermanentStoragePlugin.Log.LogInfo("Doorway: themed door prop '" + door.propName + "' / '" + door.modelPrefab.name + "' for wall theme '" + WallStyleName + "' placed at " + position + ".");
        }

        /// <summary>
        /// Returns the highest-scoring prop that can stand at an NSDoor or EWDoor location, or null
        /// when no searched template has one.
        /// </summary>
        private static Tableflip.PropData FindDoorProp(Tableflip.TemplateData preferred, string wallTheme) // themes differ in props too, so search every available template
        {
            // Search order: the preferred template, the floor template, then every database
            // template, each added once; order decides ties, since only a strictly higher score
            // replaces the current best.
            List<Tableflip.TemplateData> templates = new List<Tableflip.TemplateData>();
            if (preferred != null) templates.Add(preferred);
            if (floorTemplate != null && !templates.Contains(floorTemplate)) templates.Add(floorTemplate);
            // Any exception while reaching the database is swallowed, so the search still covers
            // the first two templates.
            try
            {
                Tableflip.FateDB db = SingletonBehaviour<Tableflip.FateDB>.InstanceExists() ? SingletonBehaviour<Tableflip.FateDB>.Instance : null;
                Tableflip.TemplateData[] all = db != null ? db.allTemplates : null;
                if (all != null) foreach (Tableflip.TemplateData template in all) if (template != null && !templates.Contains(template)) templates.Add(template);
            }
            catch { }

            Tableflip.PropData best = null; int bestScore = int.MinValue; string bestTemplate = "";
            foreach (Tableflip.TemplateData template in templates)
            {
                if (template.props == null) continue;
                foreach (Tableflip.PropData prop in template.props)
                {
                    if (prop == null || prop.modelPrefab == null || prop.locations == null) continue;
                    bool north = prop.locations.Contains(Tableflip.PropLocation.NSDoor);
                    bool east = prop.locations.Contains(Tableflip.PropLocation.EWDoor);
                    if (!north && !east) continue;
                    // Inactive children are searched too, so a Door component on a disabled child
                    // still earns the bonus.
                    bool hasDoorComponent = prop.modelPrefab.GetComponentInChildren<Deftly.Door>(true) != null;
                    // Worked score: an NSDoor prop with a Door component from the preferred
                    // template and a theme score of 7 gets 100 + 60 + 7 + 30 = 197; an EWDoor prop
                    // without the component or a theme match gets 70.
                    int score = (north ? 100 : 70) + (hasDoorComponent ? 60 : 0) + ThemeScore(template.templateName, wallTheme, prop);
                    if (template == preferred) score += 30;
                    // The 1000 penalty keeps stair props behind every other door prop, though one
                    // can still be returned when it is the only candidate.
                    if (prop.isStairsUp || prop.isStairsDown) score -= 1000;
                    if (score > bestScore) { best = prop; bestScore = score; bestTemplate = template.templateName; }
                }
            }
            if (best != null) PermanentStoragePlugin.Log.LogInfo("Selected themed door from template '" + bestTemplate + "' (score=" + bestScore + ").");
            return best;
        }

        /// <summary>
        /// Measures how well a prop's name, prefab name and texture path match the words of the
        /// template name and wall theme; 0 when the template name is empty or the prop has no
        /// prefab.
        /// </summary>
        private static int ThemeScore(string templateName, string wallTheme, Tableflip.PropData prop)
        {
            if (string.IsNullOrEmpty(templateName) || prop == null || prop.modelPrefab == null) return 0;
            // A null texturePath concatenates as an empty string, so it only removes a source of
            // matches.
            string haystack = (prop.propName + " " + prop.modelPrefab.name + " " + prop.texturePath).ToLowerInvariant();
            string[] generic = { "dungeon", "template", "theme", "door", "prop", "fate", "the", "and", "realms", "ekbatan", "tiletextures", "triad0", "png" };
            // Tokens come from both strings, so a word in both the template name and the theme
            // (style names start with the template name) is counted twice.
            string[] tokens = (templateName + " " + wallTheme).ToLowerInvariant().Split(new char[] { ' ', '_', '-', '.', '/', '\\', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            int score = 0;
            foreach (string token in tokens)
            {
                // Skips one-letter tokens, pure numbers and the listed generic words, which would
                // match almost any prop.
                if (token.Length < 2 || int.TryParse(token, out _) || Array.IndexOf(generic, token) >= 0) continue;
                // Substring match weighted by length: a token "stone" found in the haystack adds 5
                // + 2 = 7, and "ash" adds 3 + 1 = 4.
                if (haystack.Contains(token)) score += token.Length + (token.Length >= 4 ? 2 : 1);
            }
            return score;
        }

        /// <summary>
        /// Order matters: the walls are rebuilt first, the ceiling is then fitted to their measured
        /// top, and the door comes last for the new theme.
        /// </summary>
        private static void RebuildWalls()
        {
            // With the fallback shell there is no wallsRoot, so a style change leaves the wooden
            // walls as they are.
            if (wallsRoot == null) return;
            // Old pieces are switched off first: Destroy waits for the frame's end, and the new
            // set's alignment and wall top measure active pieces only.
            for (int i = wallsRoot.transform.childCount - 1; i >= 0; i--) { GameObject old = wallsRoot.transform.GetChild(i).gameObject; old.SetActive(false); UnityEngine.Object.Destroy(old); }
            // Re-places the ring, realigns it and reapplies the saved layout edits of the new
            // style key.
            FillWalls();
            BuildCeilingSurround(); // ceiling strip matched to the new wall height/floor offset
            FillDoorway(); // door prop for the newly selected theme
        }

        /// <summary>
        /// Rebuilds the ceiling tiles around the room at the top of the current walls; it stores
        /// the chosen prefab, height and lift in static fields that CreateCeilingTile and
        /// InsertCeilingTileAt reuse afterwards.
        /// </summary>
        private static void BuildCeilingSurround()
        {
            // The marker list is emptied before the old tiles go; CeilingMarkers would in any case
            // prune entries Unity has destroyed.
            ceilingMarkers.Clear();
            // Created once and reused across rebuilds; placed at wallOrigin without wallShift
            // because tile positions are computed in world space.
            if (roofRoot == null)
            {
                roofRoot = new GameObject("CeilingSurround");
                roofRoot.transform.SetParent(roomRoot != null ? roomRoot.transform : null, true);
                roofRoot.transform.position = wallOrigin;
                roofRoot.transform.rotation = Quaternion.identity;
            }
            for (int i = roofRoot.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(roofRoot.transform.GetChild(i).gameObject);
            // Ceiling prefab from the current wall style's template, otherwise from the Build
            // template; with neither there is no ceiling at all.
            GameObject ceiling = FindCeilingPrefab(styles.Count > 0 ? styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)].Template : null);
            if (ceiling == null) ceiling = FindCeilingPrefab(floorTemplate);
            if (ceiling == null)
            {
                PermanentStoragePlugin.Log.LogWarning("No ceiling prefab was found; the room has no ceiling surround.");
                return;
            }
            // Saved ceiling edits must be loaded before the removed, added, offset and scale
            // lookups below.
            CeilingOffsets.EnsureLoaded();
            float wallTop = WallTop();
            // The probe goes in cell (-3, -3) at wall-top height only to measure how far the
            // prefab's mesh sits from its pivot: wall top 3.4 and probe bottom 3.1 give a delta of
            // 0.3, raising every tile so its bottom rests on the walls.
            Vector3 probePosition = wallOrigin + wallShift + new Vector3(-2.5f * wallTile, wallTop, -2.5f * wallTile);
            GameObject probe = UnityEngine.Object.Instantiate(ceiling, probePosition, Quaternion.identity, roofRoot.transform);
            float delta = 0f;
            Renderer probeRenderer = probe.GetComponentInChildren<Renderer>();
            if (probeRenderer != null) delta = wallTop - probeRenderer.bounds.min.y; // lower bottom edge onto top of walls
            UnityEngine.Object.Destroy(probe);
            // Kept for later single-tile inserts, which must match this rebuild's prefab and
            // height.
            ceilingPrefab = ceiling;
            ceilingTop = wallTop;
            ceilingDelta = delta;
            int tiles = 0, customTiles = 0;
            // 324 cells in all; the 288 outside the room are placed by default and the 36 room
            // cells only when marked as added.
            for (int ix = -CeilingTilePadding; ix < Cells + CeilingTilePadding; ix++) for (int iz = -CeilingTilePadding; iz < Cells + CeilingTilePadding; iz++)
            {
                bool defaultCell = IsDefaultCeilingCell(ix, iz);
                // Removal is checked first, so a cell flagged both removed and added stays empty.
                if (CeilingOffsets.IsRemoved(ix, iz)) continue;
                if (!defaultCell && !CeilingOffsets.IsAdded(ix, iz)) continue;
                if (CreateCeilingTile(ix, iz) == null) continue;
                tiles++;
                // Counts tiles that differ from the default layout, for the log line only.
                if (HasCustomCeilingOffset(ix, iz) || CeilingOffsets.TryGetScale(ix, iz, out _) || !defaultCell) customTiles++;
            }
            PermanentStoragePlugin.Log.LogInfo("Ceiling surround: '" + ceiling.name + "' " + tiles + " grid tile(s) at wall-top height "
                + wallTop.ToString("0.00") + (customTiles > 0 ? ", " + customTiles + " with baked/editor offsets" : "") + ".");
        }

        /// <summary>
        /// True outside the room footprint: by default the ceiling covers the border and margin,
        /// not the room's own cells.
        /// </summary>
        private static bool IsDefaultCeilingCell(int x, int z)
        {
            return x < 0 || x >= Cells || z < 0 || z >= Cells;
        }

        /// <summary>
        /// Spawns one ceiling tile for grid cell (x, z) and records it; returns null before any
        /// ceiling has been built.
        /// </summary>
        private static CeilingTileMarker CreateCeilingTile(int x, int z)
        {
            if (ceilingPrefab == null || roofRoot == null) return null;
            // Cell centre from the same (index + 0.5) * tile formula as the walls, shifted like
            // them: with tile 2 and no shift, cell (-1, 2) centres at x -1, z 5, then moves to x
            // about -2.54 by the edge offset.
            Vector3 basePosition = wallOrigin + wallShift + new Vector3((x + 0.5f) * wallTile, ceilingTop, (z + 0.5f) * wallTile)
                + Vector3.up * ceilingDelta + DefaultCeilingEdgeOffset(x, z); // all four edge cells are extended too
            // The saved edit is applied on top, while BaseWorldPosition below keeps the position
            // without it, so an editor can measure offsets from the default.
            Vector3 adjustment = SavedCeilingAdjustment(x, z);
            GameObject tile = UnityEngine.Object.Instantiate(ceilingPrefab, basePosition + adjustment, Quaternion.identity, roofRoot.transform);
            CeilingTileMarker marker = tile.AddComponent<CeilingTileMarker>();
            marker.GridX = x;
            marker.GridZ = z;
            marker.BaseWorldPosition = basePosition;
            // BaseLocalScale is the prefab's own scale; a saved scale multiplies it per axis
            // rather than replacing it.
            marker.BaseLocalScale = tile.transform.localScale;
            Vector3 scale;
            if (CeilingOffsets.TryGetScale(x, z, out scale)) tile.transform.localScale = Vector3.Scale(marker.BaseLocalScale, scale);
            ceilingMarkers.Add(marker);
            return marker;
        }

        /// <summary>
        /// Only the ring of cells touching the room (index -1 or Cells) moves; farther cells get
        /// zero. Cell (-1, 3) moves by -RoofEdgeOffset on x, corner (-1, -1) moves on both axes by
        /// the smaller corner amount, and (-1, -2) is neither a corner nor beside the room on z, so
        /// it stays put.
        /// </summary>
        internal static Vector3 DefaultCeilingEdgeOffset(int x, int z)
        {
            bool outsideX = x == -1 || x == Cells, outsideZ = z == -1 || z == Cells;
            bool corner = outsideX && outsideZ;
            float amount = corner ? 0.7714844f : RoofEdgeOffset;
            // Corners belong to both single-axis strips. Without this, a square
            // corner tile only reaches half the corner and leaves a permanent gap.
            bool pushX = outsideX && (corner || (z >= 0 && z < Cells));
            bool pushZ = outsideZ && (corner || (x >= 0 && x < Cells));
            float xOffset = pushX ? (x < 0 ? -amount : amount) : 0f;
            float zOffset = pushZ ? (z < 0 ? -amount : amount) : 0f;
            return new Vector3(xOffset, 0f, zOffset);
        }

        /// <summary>
        /// Saved offset for a cell, zero when none; offsets flagged as legacy go through
        /// CeilingOffsets' normalization first.
        /// </summary>
        private static Vector3 SavedCeilingAdjustment(int x, int z)
        {
            Vector3 saved;
            if (!CeilingOffsets.TryGet(x, z, out saved)) return Vector3.zero;
            return CeilingOffsets.IsLegacyOffset(x, z) ? CeilingOffsets.NormalizeLegacyOffset(x, z, saved) : saved;
        }

        private static bool HasCustomCeilingOffset(int x, int z)
        {
            // The threshold is on the squared length, so offsets shorter than 0.01 units count as
            // default.
            return SavedCeilingAdjustment(x, z).sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Adds a ceiling tile at the grid cell under a world point and persists it, or returns the
        /// tile already there; null when no ceiling exists, the point is off the grid, or a default
        /// cell was never removed.
        /// </summary>
        public static CeilingTileMarker InsertCeilingTileAt(Vector3 worldPosition)
        {
            if (ceilingPrefab == null || roofRoot == null || wallTile <= 0f) return null;
            // Inverse of the cell-centre formula: with origin and shift 0 and tile 2, x 5.2 gives
            // 5.2 / 2 - 0.5 = 2.1, rounded to cell 2.
            int x = Mathf.RoundToInt((worldPosition.x - wallOrigin.x - wallShift.x) / wallTile - 0.5f);
            int z = Mathf.RoundToInt((worldPosition.z - wallOrigin.z - wallShift.z) / wallTile - 0.5f);
            if (x < -CeilingTilePadding || x >= Cells + CeilingTilePadding || z < -CeilingTilePadding || z >= Cells + CeilingTilePadding) return null;
            // CeilingMarkers prunes destroyed tiles, so a deleted tile no longer blocks its cell.
            foreach (CeilingTileMarker marker in CeilingMarkers())
                if (marker.GridX == x && marker.GridZ == z) return marker;
            // Default cells are restored by lifting their removed flag; room cells are turned on
            // by setting the added flag.
            if (IsDefaultCeilingCell(x, z))
            {
                if (!CeilingOffsets.IsRemoved(x, z)) return null;
                CeilingOffsets.SetRemoved(x, z, false);
            }
            else CeilingOffsets.SetAdded(x, z, true);
            // Old offsets and scale for the cell are dropped, so the new tile appears in its
            // default place.
            CeilingOffsets.Clear(x, z);
            CeilingTileMarker inserted = CreateCeilingTile(x, z);
            CeilingOffsets.SaveUser();
            return inserted;
        }

        /// <summary>
        /// Deletes a tile and persists it as removed (default cells) or no longer added (room
        /// cells), dropping its offsets so a later insert starts clean.
        /// </summary>
        public static void DeleteCeilingTile(CeilingTileMarker marker)
        {
            if (marker == null) return;
            int x = marker.GridX, z = marker.GridZ;
            if (IsDefaultCeilingCell(x, z)) CeilingOffsets.SetRemoved(x, z, true);
            else CeilingOffsets.SetAdded(x, z, false);
            CeilingOffsets.Clear(x, z);
            ceilingMarkers.Remove(marker);
            UnityEngine.Object.Destroy(marker.gameObject);
            CeilingOffsets.SaveUser();
        }

        /// <summary>
        /// Highest renderer top among active wall pieces; without a walls root or any renderer, as
        /// with the fallback shell, it is origin height plus CeilingHeight.
        /// </summary>
        private static float WallTop()
        {
            float top = wallOrigin.y + CeilingHeight;
            if (wallsRoot == null) return top;
            bool any = false;
            foreach (Renderer r in wallsRoot.GetComponentsInChildren<Renderer>())
            {
                if (r == null || r is TrailRenderer || r is LineRenderer) continue;
                // The first renderer replaces the default, so walls lower than the default height
                // still report their real top.
                if (!any) { top = r.bounds.max.y; any = true; }
                else top = Mathf.Max(top, r.bounds.max.y);
            }
            return top;
        }

        // ------------------------------------------------------------------
        // Room construction
        // ------------------------------------------------------------------

        public static BuiltRoom Build(Vector3 origin, int interactableLayer, StorageRoomManager manager)
        {
            // Sets the shared state in the order the helpers need: style lists and tile width,
            // then floor, walls, ceiling and door, then colliders, lights, exit trigger, stash
            // proxy, navigation surface and chest anchors. The navmesh is not baked here;
            // BakeNavMesh has to be called afterwards.
            BuiltRoom room = new BuiltRoom();

            GameObject root = new GameObject("FATE_PermanentStorageRoom");
            root.transform.position = origin;
            root.transform.rotation = Quaternion.identity;
            room.Root = root;
            // Stored for FillDoorway and BuildCeilingSurround, which parent their objects to it.
            roomRoot = root;

            // A missing template doesn't stop the build: InitStyles may still find styles
            // elsewhere, but without a template the walls use the wooden fallback shell.
            TemplateData template = FindGroveTemplate();
            if (template == null)
                PermanentStoragePlugin.Log.LogWarning("No Grove dungeon template was found; the storage room will use a simple fallback shell.");
            else PermanentStoragePlugin.Log.LogInfo("Building storage room from dungeon template '" + template.templateName + "'.");

            // Wall and floor styles; the room follows the chosen template's tile width.
            InitStyles(template);
            // Tile width falls back to 2 when no template is found or its width is 0.1 or less.
            float tile = template != null && template.tileWidth > 0.1f ? template.tileWidth : 2f;
            float width = Cells * tile;
            wallOrigin = origin;
            wallTile = tile;
            // The edge cell containing the door's local X: tile 2 gives floor(3 / 2) = 1, tile 4
            // gives 0, and tile 0.5 gives 6, clamped to 5.
            wallDoorCell = Mathf.Clamp(Mathf.FloorToInt(ExitDoorLocalX / tile), 0, Cells - 1); // edge cell that faces the exit door
            floorTemplate = template;

            floorRoot = new GameObject("Floor");
            floorRoot.transform.SetParent(root.transform, true);
            floorRoot.transform.position = origin;
            floorRoot.transform.rotation = Quaternion.identity;
            // BuildFloor reads floorRoot, wallOrigin, wallTile and the style lists, all set above.
            BuildFloor();

            // Invisible safety collider under the floor and its one-tile border.
            float pit = width + tile * 2f;
            // Covers the room and its one-tile border: width 12 and tile 2 give a 16 by 16 box
            // whose top is at floor level.
            CreateBox(root.transform, "FloorSafetyCollider", origin + new Vector3(width * 0.5f, -0.15f, width * 0.5f),
                new Vector3(pit, 0.3f, pit), null, true);
            wallOrigin = origin;
            wallTile = tile;

            // Walls from the selected template's wall set, with the simple
            // wooden shell as the fallback.
            if (template != null && styles.Count > 0)
            {
                // wallsRoot must exist before FillWalls, which returns early without it.
                GameObject walls = new GameObject("Walls");
                walls.transform.SetParent(root.transform, true);
                walls.transform.position = origin;
                walls.transform.rotation = Quaternion.identity;
                wallsRoot = walls;
                FillWalls();
            }
            else { wallsRoot = null; BuildFallbackWalls(root.transform, origin, width); }
            // Runs after the walls because the ceiling height comes from their measured top.
            BuildCeilingSurround();
            FillDoorway();

            // Collision (invisible): north/west/east plus the south wall with
            // the door opening.
            float half = width * 0.5f;
            // Colliders sit just outside the room square, 0.3 thick, so their inner faces lie on
            // the room edges at 0 and width.
            float wallCenterY = CeilingHeight * 0.5f;
            CreateBox(root.transform, "NorthCollider", origin + new Vector3(half, wallCenterY, width + 0.15f), new Vector3(width, CeilingHeight, 0.3f), null, true);
            BuildSouthColliderWithDoorway(root.transform, origin, width, wallCenterY);
            CreateBox(root.transform, "WestCollider", origin + new Vector3(-0.15f, wallCenterY, half), new Vector3(0.3f, CeilingHeight, width), null, true);
            CreateBox(root.transform, "EastCollider", origin + new Vector3(width + 0.15f, wallCenterY, half), new Vector3(0.3f, CeilingHeight, width), null, true);
            // Lights
            AddLight(root.transform, origin + new Vector3(2.5f, 2.7f, 2.5f), 9f, 1.5f); // corner fill so the far ends of long shelves stay readable
            AddLight(root.transform, origin + new Vector3(width - 2.5f, 2.7f, 2.5f), 9f, 1.5f);
            AddLight(root.transform, origin + new Vector3(2.5f, 2.7f, width - 2.5f), 9f, 1.5f);
            AddLight(root.transform, origin + new Vector3(width - 2.5f, 2.7f, width - 2.5f), 9f, 1.5f);
            // Four corner lights 2.5 units in from the walls, four fill lights on the centre lines
            // at a quarter and three quarters of the width, and a brighter one in the middle.
            AddLight(root.transform, origin + new Vector3(width * 0.25f, 2.7f, width * 0.5f), 10f, 1.5f);
            AddLight(root.transform, origin + new Vector3(width * 0.75f, 2.7f, width * 0.5f), 10f, 1.5f);
            AddLight(root.transform, origin + new Vector3(width * 0.5f, 2.7f, width * 0.25f), 10f, 1.5f);
            AddLight(root.transform, origin + new Vector3(width * 0.5f, 2.7f, width * 0.75f), 10f, 1.5f);
            AddLight(root.transform, origin + new Vector3(width * 0.5f, 2.8f, width * 0.5f), 14f, 1.8f); // center key light

            // Exit door trigger at the south wall opening.
            Vector3 exitPos = origin + new Vector3(ExitDoorLocalX, 1.1f, -0.95f);
            // The trigger box sits at the door's X, just south of the wall line at local z -0.95,
            // 1.8 wide and 2.2 high.
            GameObject door = new GameObject("FATE_StorageRoomExit");
            door.transform.SetParent(root.transform, true);
            door.transform.position = exitPos;
            door.transform.rotation = Quaternion.identity;
            BoxCollider trigger = door.AddComponent<BoxCollider>();
            trigger.size = new Vector3(1.8f, 2.2f, 0.7f);
            trigger.center = Vector3.zero;
            // Only the trigger object gets the given layer; StorageExitDoor is handed the manager.
            door.layer = interactableLayer;
            StorageExitDoor exit = door.AddComponent<StorageExitDoor>();
            exit.Init(manager);
            room.ExitDoor = door;

            // Player spawn just inside the entrance.
            room.Spawn = origin + new Vector3(ExitDoorLocalX, 0.15f, 1.5f);

            // Proxy game object only supplies FATE with a Stash signature on
            // first open. The player never uses vanilla stash slots afterward.
            GameObject proxyGo = new GameObject("FATE_StorageStashProxy");
            // worldPositionStays false keeps the proxy at the root's local origin.
            proxyGo.transform.SetParent(root.transform, false);
            proxyGo.transform.localPosition = Vector3.zero;
            proxyGo.AddComponent<StorageStashProxy>();
            room.Proxy = proxyGo.AddComponent<Tableflip.Stash>();
            // Deactivated only after the Stash component is added, so the object carries its
            // components but stays inactive.
            proxyGo.SetActive(false);

            // Navigation surface; baked separately by BakeNavMesh.
            NavMeshSurface surface = root.AddComponent<NavMeshSurface>();
            // Collects physics colliders from the room's children on every layer, so the invisible
            // colliders and the safety floor shape the walkable area.
            surface.collectObjects = Unity.AI.Navigation.CollectObjects.Children;
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            surface.layerMask = ~0;
            room.Surface = surface;

            // Chest anchors: a row along the back of the room, 4 m apart,
            // facing the exit door.
            int rings = Mathf.FloorToInt((width * 0.5f - 1.5f) / 4f); // 4 m block footprint leaves corridors
            // Worked count: width 12 gives floor((6 - 1.5) / 4) = 1, so anchors at x 2, 6 and 10;
            // the cap of 5 allows at most 11 anchors.
            rings = Mathf.Min(rings, 5);
            for (int ring = -rings; ring <= rings; ring++)
            {
                // Row at z = width - 6, which is 6 for a 12-wide room, yawed 180 degrees to face
                // the south wall with the exit.
                AddAnchor(room, tile, width * 0.5f + ring * 4f, width - 6f, 180f); // looking from the exit door
            }

            return room;
        }

        private static void AddAnchor(BuiltRoom built, float tile, float localX, float localZ, float yaw)
        {
            built.Chests.Add(new ChestAnchor
            {
                LocalPosition = new Vector3(localX, 0f, localZ),
                LocalRotation = Quaternion.Euler(0f, yaw, 0f)
            });
        }

        private static GameObject FindFloorPrefab(TemplateData template)
        {
            if (template == null) return null;
            // Prefer a CARVED floor, then any floor, then the floor dictionary.
            if (template.floorPrefabs != null)
            {
                foreach (TemplateData.FloorSet set in template.floorPrefabs) if (set.floorPrefab != null && set.floorType == CellTypes.CARVED) return set.floorPrefab;
                foreach (TemplateData.FloorSet set in template.floorPrefabs) if (set.floorPrefab != null) return set.floorPrefab;
            }
            Dictionary<bool, GameObject> byRotation;
            GameObject prefab;
            if (template.floorDictionary != null && template.floorDictionary.TryGetValue(CellTypes.CARVED, out byRotation)
                && byRotation != null && byRotation.TryGetValue(false, out prefab) && prefab != null) return prefab;
            return null;
        }

        /// <summary>
        /// First non-null tile prefab in list order; null when the template or its ceiling list is
        /// missing.
        /// </summary>
        private static GameObject FindCeilingPrefab(TemplateData template)
        {
            if (template == null || template.ceilingTiles == null) return null;
            foreach (TileData tile in template.ceilingTiles) if (tile != null && tile.tilePrefab != null) return tile.tilePrefab;
            return null;
        }

        /// <summary>
        /// Wall prefabs for one piece type in one wall set, or null. An out-of-range set index
        /// falls back to set 0, but the type's enum value is used directly as its list position, so
        /// the wall-type list order has to match WallTypes.
        /// </summary>
        private static List<GameObject> GetWalls(TemplateData template, int setIndex, WallTypes type)
        {
            if (template == null || template.wallSets == null || template.wallSets.Count == 0) return null;
            if (setIndex < 0 || setIndex >= template.wallSets.Count) setIndex = 0;
            WallSet set = template.wallSets[setIndex];
            if (set == null || set.wallTypes == null) return null;
            int index = (int)type;
            if (index < 0 || index >= set.wallTypes.Count) return null;
            WallData data = set.wallTypes[index];
            return data == null ? null : data.walls;
        }

        /// <summary>
        /// Builds the procedural wall ring in the border cells, aligns it, falls back to edge walls
        /// when nothing was placed, and then applies saved layout edits.
        /// </summary>
        private static void FillWalls()
        {
            if (wallsRoot == null) return;
            wallMarkers.Clear();
            placedThisFill = 0;

            // Only the 28 border cells (8 by 8 minus the 36 room cells) get pieces, up to four
            // quadrant pieces each.
            for (int ix = -1; ix <= Cells; ix++) for (int iz = -1; iz <= Cells; iz++)
            {
                if (IsRoomCell(ix, iz)) continue;
                Vector3 cell = wallOrigin + new Vector3((ix + 0.5f) * wallTile, 0f, (iz + 0.5f) * wallTile);
                // Quadrant layout on the block-level grid (y toward -z):
                // height 0 inside the room, 1 outside.
                int cx = ix;
                // Row index that grows toward -z: iz -1 (south border) becomes 0 and iz 6 (north
                // border) becomes -7; Height converts back with the same formula.
                int cy = -(iz + 1);
                PlaceQuadrant(cell, cx, cy, Quadrant.NW);
                PlaceQuadrant(cell, cx, cy, Quadrant.NE);
                PlaceQuadrant(cell, cx, cy, Quadrant.SW);
                PlaceQuadrant(cell, cx, cy, Quadrant.SE);
            }
            AlignWallsToRoom();
            // In this case AlignWallsToRoom has found no renderers and left wallShift at zero, so
            // the edge walls stay unshifted.
            if (placedThisFill == 0)
            {
                // The room's own perimeter is always available as a fallback.
                PermanentStoragePlugin.Log.LogWarning("The procedural wall ring placed nothing; using the edge construction instead.");
                BuildEdgeWalls();
                PermanentStoragePlugin.Log.LogInfo("Edge walls: " + placedThisFill + " piece(s) placed.");
            }
            // Runs after alignment so saved poses override the aligned ones and each marker's base
            // pose is its aligned position.
            ApplyWallLayout();
            PermanentStoragePlugin.Log.LogInfo("Wall ring: " + placedThisFill + " piece(s) placed with set \"" + WallStyleName + "\".");
        }

        // Piece pivots aren't guaranteed to equal tile centres, so the finished
        // ring is nudged by its measured inner faces - the walls end up on the
        // room rectangle wherever each template happens to be authored.
        private static void AlignWallsToRoom()
        {
            // Reset first so an early return leaves no stale shift for the ceiling.
            wallShift = Vector3.zero;
            if (wallsRoot == null) return;
            float width = Cells * wallTile;
            float cx = wallOrigin.x + width * 0.5f, cz = wallOrigin.z + width * 0.5f;
            // Start at the infinities so the first piece on each side sets the bound.
            float innerMinX = float.NegativeInfinity, innerMaxX = float.PositiveInfinity;
            float innerMinZ = float.NegativeInfinity, innerMaxZ = float.PositiveInfinity;
            bool found = false;
            foreach (Renderer rend in wallsRoot.GetComponentsInChildren<Renderer>())
            {
                if (rend == null || rend is TrailRenderer || rend is LineRenderer) continue;
                Bounds b = rend.bounds;
                Vector3 c = b.center;
                // Pieces on the low side of the centre give that wall line's
                // inner face from their max edge, the others from their min edge.
                if (c.x < cx) innerMinX = Mathf.Max(innerMinX, b.max.x); else innerMaxX = Mathf.Min(innerMaxX, b.min.x);
                if (c.z < cz) innerMinZ = Mathf.Max(innerMinZ, b.max.z); else innerMaxZ = Mathf.Min(innerMaxZ, b.min.z);
                found = true;
            }
            if (!found) return;
            // The inner faces must span at least half the room, otherwise the
            // measurement is unreliable and alignment is skipped.
            float targetMinX = wallOrigin.x + WallInset, targetMaxX = wallOrigin.x + width - WallInset;
            float targetMinZ = wallOrigin.z + WallInset, targetMaxZ = wallOrigin.z + width - WallInset;
            if (innerMaxX - innerMinX < width * 0.5f || innerMaxZ - innerMinZ < width * 0.5f)
            {
                PermanentStoragePlugin.Log.LogWarning("Wall bounds did not span the room; skipping automatic alignment to avoid pulling the wall ring into the centre.");
                return;
            }
            // The shift is the mean of the two sides' errors: inner faces at 0.0 and 11.0 against
            // targets 0.6 and 11.4 give (0.6 + 0.4) / 2 = 0.5.
            float shiftX = ((targetMinX - innerMinX) + (targetMaxX - innerMaxX)) * 0.5f;
            float shiftZ = ((targetMinZ - innerMinZ) + (targetMaxZ - innerMaxZ)) * 0.5f;
            wallShift = new Vector3(shiftX, 0f, shiftZ); // ceiling surround reuses these shifts instead of re-measuring renderer bounds
            // Moving the root moves every piece; the ceiling and InsertCeilingTileAt add the same
            // wallShift.
            wallsRoot.transform.position += wallShift;
            PermanentStoragePlugin.Log.LogInfo("Walls aligned to the room: inner x " + (innerMinX + shiftX).ToString("0.00") + ".." + (innerMaxX + shiftX).ToString("0.00")
                + ", inner z " + (innerMinZ + shiftZ).ToString("0.00") + ".." + (innerMaxZ + shiftZ).ToString("0.00") + " (target " + targetMinX.ToString("0.00") + ".." + targetMaxX.ToString("0.00") + ").");
        }

        /// <summary>
        /// Fallback walls placed inside the outer room cells; corner cells get pieces for both
        /// their edges, and ids start with "edge:" so their layout entries differ from ring pieces.
        /// </summary>
        private static void BuildEdgeWalls()
        {
            for (int ix = 0; ix < Cells; ix++) for (int iz = 0; iz < Cells; iz++)
            {
                Vector3 c = wallOrigin + new Vector3((ix + 0.5f) * wallTile, 0f, (iz + 0.5f) * wallTile);
                if (iz == Cells - 1) // north edge
                { PlaceWallAt(c, WallTypes.WALL_NW, "edge:" + ix + ":" + iz + ":NW"); PlaceWallAt(c, WallTypes.WALL_NE, "edge:" + ix + ":" + iz + ":NE"); }
                // Only the south row leaves out the door cell; the other edges are closed.
                if (iz == 0 && ix != wallDoorCell) // south edge except the door cell
                { PlaceWallAt(c, WallTypes.WALL_SW, "edge:" + ix + ":" + iz + ":SW"); PlaceWallAt(c, WallTypes.WALL_SE, "edge:" + ix + ":" + iz + ":SE"); }
                if (ix == 0) // west edge
                { PlaceWallAt(c, WallTypes.WALL_NW_V, "edge:" + ix + ":" + iz + ":NWV"); PlaceWallAt(c, WallTypes.WALL_SW_V, "edge:" + ix + ":" + iz + ":SWV"); }
                if (ix == Cells - 1) // east edge
                { PlaceWallAt(c, WallTypes.WALL_NE_V, "edge:" + ix + ":" + iz + ":NEV"); PlaceWallAt(c, WallTypes.WALL_SE_V, "edge:" + ix + ":" + iz + ":SEV"); }
            }
        }

        private static bool IsRoomCell(int x, int z) { return x >= 0 && x < Cells && z >= 0 && z < Cells; }

        // Room cells are height 0; everything outside the room is 1.
        private static int Height(int cellX, int cellY)
        {
            // Maps a row index from FillWalls' grid, which grows toward -z, back to a room z
            // index.
            bool occupied = IsRoomCell(cellX, -(cellY + 1));
            return occupied ? 0 : 1;
        }

        /// <summary>
        /// Chooses and places the wall piece for one quadrant of a border cell from the heights of
        /// its side and diagonal neighbours.
        /// </summary>
        private static void PlaceQuadrant(Vector3 cell, int cellX, int cellY, Quadrant quadrant)
        {
            // Keep the door opening free of the pieces that would close it.
            if (cellX == wallDoorCell && cellY == 0 && (quadrant == Quadrant.NW || quadrant == Quadrant.NE)) return;
            int self = Height(cellX, cellY);
            // North is cellY - 1, one row toward +z; south is one row toward -z.
            int north = Height(cellX, cellY - 1);
            int south = Height(cellX, cellY + 1);
            int west = Height(cellX - 1, cellY);
            int east = Height(cellX + 1, cellY);
            WallTypes type;
            switch (quadrant)
            {
                // Worked example, cell ix 2, iz -1 (row 0): self 1, north is room cell (2, 0) so
                // 0, west 1, diagonal room cell (1, 0) so 0; NW gets a lower side A and a level
                // side B, giving Horizontal, WALL_NW. SW has all neighbours at 1, giving Solid,
                // WALL_SW_SW_RIGHT.
                case Quadrant.NW: type = Classify(self, north, west, Height(cellX - 1, cellY - 1), quadrant); break;
                case Quadrant.NE: type = Classify(self, north, east, Height(cellX + 1, cellY - 1), quadrant); break;
                case Quadrant.SW: type = Classify(self, south, west, Height(cellX - 1, cellY + 1), quadrant); break;
                default: type = Classify(self, south, east, Height(cellX + 1, cellY + 1), quadrant); break;
            }
            if (type == WallTypes.NONE) return;
            PlaceWallAt(cell, type, "ring:" + cellX + ":" + cellY + ":" + quadrant);
        }

        // Determine the two side relationships, then whether the diagonal is
        // also lower, and let the quadrant select which corner/edge piece is needed.
        private static WallTypes Classify(int self, int sideA, int sideB, int diagonal, Quadrant quadrant)
        {
            // In FillWalls self is always 1 and neighbours are 0 or 1, so "has" means the
            // neighbour is a room cell and every combination reaches one of the returns below.
            // Corner cell (-1, -1), NE quadrant: both sides 1 and diagonal room cell (0, 0) at 0,
            // giving InnerCorner.
            bool hasA = sideA < self, hasB = sideB < self;
            bool sameA = sideA == self, sameB = sideB == self;
            bool hasDiagonal = diagonal < self, sameDiagonal = diagonal == self;
            // Check order matters: both sides lower is tested before the level cases, and
            // CornerJoin before Corner.
            if (hasA && hasB && sameDiagonal) return CornerJoin(quadrant);
            if (hasA && hasB) return Corner(quadrant);
            if (sameA && sameB && hasDiagonal) return InnerCorner(quadrant);
            if (sameA && sameB && sameDiagonal) return Solid(quadrant);
            if (hasA && sameB) return Horizontal(quadrant);
            if (sameA && hasB) return Vertical(quadrant);
            return WallTypes.NONE;
        }

        /// <summary>
        /// Chosen when only side A, the north or south neighbour, is lower.
        /// </summary>
        private static WallTypes Horizontal(Quadrant quadrant)
        {
            switch (quadrant) { case Quadrant.NW: return WallTypes.WALL_NW; case Quadrant.NE: return WallTypes.WALL_NE; case Quadrant.SW: return WallTypes.WALL_SW; default: return WallTypes.WALL_SE; }
        }

        /// <summary>
        /// Chosen when only side B, the west or east neighbour, is lower.
        /// </summary>
        private static WallTypes Vertical(Quadrant quadrant)
        {
            switch (quadrant) { case Quadrant.NW: return WallTypes.WALL_NW_V; case Quadrant.NE: return WallTypes.WALL_NE_V; case Quadrant.SW: return WallTypes.WALL_SW_V; default: return WallTypes.WALL_SE_V; }
        }

        /// <summary>
        /// Both sides lower and the diagonal not level (lower, in the ring).
        /// </summary>
        private static WallTypes Corner(Quadrant quadrant)
        {
            switch (quadrant) { case Quadrant.NW: return WallTypes.WALL_NW_WEST; case Quadrant.NE: return WallTypes.WALL_NE_EAST; case Quadrant.SW: return WallTypes.WALL_SW_WEST; default: return WallTypes.WALL_SE_EAST; }
        }

        /// <summary>
        /// Both sides lower while the diagonal is level with the cell.
        /// </summary>
        private static WallTypes CornerJoin(Quadrant quadrant)
        {
            switch (quadrant) { case Quadrant.NW: return WallTypes.WALL_NW_NW_FLAT; case Quadrant.NE: return WallTypes.WALL_NE_NE_FLAT; case Quadrant.SW: return WallTypes.WALL_SW_SW_FLAT; default: return WallTypes.WALL_SE_SE_FLAT; }
        }

        /// <summary>
        /// Both sides level and only the diagonal lower.
        /// </summary>
        private static WallTypes InnerCorner(Quadrant quadrant)
        {
            switch (quadrant) { case Quadrant.NW: return WallTypes.WALL_NW_INVERT_NW; case Quadrant.NE: return WallTypes.WALL_NE_INVERT_NE; case Quadrant.SW: return WallTypes.WALL_SW_INVERT_SW; default: return WallTypes.WALL_SE_INVERT_SE; }
        }

        /// <summary>
        /// All three neighbours level with the cell.
        /// </summary>
        private static WallTypes Solid(Quadrant quadrant)
        {
            switch (quadrant) { case Quadrant.NW: return WallTypes.WALL_NW_NW_RIGHT; case Quadrant.NE: return WallTypes.WALL_NE_NE_RIGHT; case Quadrant.SW: return WallTypes.WALL_SW_SW_RIGHT; default: return WallTypes.WALL_SE_SE_RIGHT; }
        }

        /// <summary>
        /// Instantiates the current style's prefab for a piece type at a cell and registers its
        /// marker; false when the style lacks that type, which leaves a gap.
        /// </summary>
        private static bool PlaceWallAt(Vector3 cell, WallTypes type, string id)
        {
            if (styles.Count == 0 || wallsRoot == null) return false;
            WallStyle style = styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)];
            List<GameObject> candidates = GetWalls(style.Template, style.Set, type);
            if (candidates == null || candidates.Count == 0) return false;
            // Variant picks among a type's prefabs modulo their count; InitStyles always sets 0,
            // so the first prefab is used.
            GameObject source = candidates[style.Variant % candidates.Count];
            if (source == null) return false;
            // The prefab's own position is added to the cell centre as an offset, keeping authored
            // pivot offsets.
            GameObject piece = UnityEngine.Object.Instantiate(source, cell + source.transform.position, Quaternion.identity, wallsRoot.transform);
            WallTileMarker marker = piece.GetComponent<WallTileMarker>();
            if (marker == null) marker = piece.AddComponent<WallTileMarker>();
            marker.Id = id;
            marker.StyleKey = WallLayoutStyleKey;
            marker.Type = (int)type;
            // Added false marks a generated piece; DeleteWall passes this flag on when it saves a
            // removal.
            marker.Added = false;
            marker.SourcePrefab = source;
            marker.BaseWorldPosition = piece.transform.position;
            marker.BaseWorldRotation = piece.transform.rotation;
            wallMarkers.Add(marker);
            placedThisFill++;
            return true;
        }

        /// <summary>
        /// Applies saved wall edits for the current style key: moves or removes generated pieces,
        /// then spawns saved added pieces that aren't already present.
        /// </summary>
        private static void ApplyWallLayout()
        {
            WallLayout.EnsureLoaded();
            string styleKey = WallLayoutStyleKey;
            HashSet<string> present = new HashSet<string>();
            // Runs backwards because ApplyWallLayoutToMarker may remove the current marker from
            // the list.
            for (int i = wallMarkers.Count - 1; i >= 0; i--)
            {
                WallTileMarker marker = wallMarkers[i];
                if (marker == null) { wallMarkers.RemoveAt(i); continue; }
                marker.BaseWorldPosition = marker.transform.position;
                marker.BaseWorldRotation = marker.transform.rotation;
                present.Add(marker.Id);
                ApplyWallLayoutToMarker(marker);
            }
            // present holds the ids already in the scene, so each added entry is spawned at most
            // once per fill.
            foreach (WallLayoutEntry entry in WallLayout.ForStyle(styleKey))
            {
                if (entry == null || !entry.added || entry.removed || present.Contains(entry.id)) continue;
                if (SpawnAddedWall(entry) != null) present.Add(entry.id);
            }
        }

        private static void ApplyWallLayoutToMarker(WallTileMarker marker)
        {
            if (marker == null) return;
            WallLayoutEntry entry = WallLayout.Get(marker.StyleKey, marker.Id);
            // A reset entry keeps the generated pose.
            if (entry == null || entry.reset) return;
            if (entry.removed)
            {
                wallMarkers.Remove(marker);
                marker.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(marker.gameObject);
                return;
            }
            // Saved poses are absolute, relative to wallOrigin and without wallShift, so they hold
            // even if the alignment later changes.
            marker.transform.position = wallOrigin + new Vector3(entry.x, entry.y, entry.z);
            marker.transform.rotation = Quaternion.Euler(entry.rx, entry.ry, entry.rz);
        }

        /// <summary>
        /// Respawns a saved added piece from the current style's prefab for its type; the style key
        /// comes from the entry.
        /// </summary>
        private static WallTileMarker SpawnAddedWall(WallLayoutEntry entry)
        {
            if (entry == null || wallsRoot == null || styles.Count == 0) return null;
            WallStyle style = styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)];
            List<GameObject> candidates = GetWalls(style.Template, style.Set, (WallTypes)entry.type);
            if (candidates == null || candidates.Count == 0) return null;
            GameObject source = candidates[style.Variant % candidates.Count];
            if (source == null) return null;
            // No prefab offset is added here, unlike PlaceWallAt, since the saved position is the
            // piece's final one.
            Vector3 position = wallOrigin + new Vector3(entry.x, entry.y, entry.z);
            Quaternion rotation = Quaternion.Euler(entry.rx, entry.ry, entry.rz);
            GameObject piece = UnityEngine.Object.Instantiate(source, position, rotation, wallsRoot.transform);
            WallTileMarker marker = piece.GetComponent<WallTileMarker>();
            if (marker == null) marker = piece.AddComponent<WallTileMarker>();
            marker.Id = entry.id;
            marker.StyleKey = entry.style;
            marker.Type = entry.type;
            marker.Added = true;
            marker.SourcePrefab = source;
            marker.BaseWorldPosition = position;
            marker.BaseWorldRotation = rotation;
            wallMarkers.Add(marker);
            return marker;
        }

        /// <summary>
        /// Clones an existing piece's prefab at a new position with its rotation and scale, and
        /// saves it at once as an added piece; null without a source prefab or wall root.
        /// </summary>
        public static WallTileMarker InsertWallAt(WallTileMarker source, Vector3 position)
        {
            if (source == null || source.SourcePrefab == null || wallsRoot == null) return null;
            GameObject piece = UnityEngine.Object.Instantiate(source.SourcePrefab, position, source.transform.rotation, wallsRoot.transform);
            // Preserve the source marker's scale.
            piece.transform.localScale = source.transform.localScale;
            WallTileMarker marker = piece.GetComponent<WallTileMarker>();
            if (marker == null) marker = piece.AddComponent<WallTileMarker>();
            // A fresh id per insert ("added:" and 32 hex digits), so copies never share layout
            // entries.
            marker.Id = "added:" + Guid.NewGuid().ToString("N");
            marker.StyleKey = WallLayoutStyleKey;
            marker.Type = source.Type;
            marker.Added = true;
            marker.SourcePrefab = source.SourcePrefab;
            marker.BaseWorldPosition = piece.transform.position;
            marker.BaseWorldRotation = piece.transform.rotation;
            wallMarkers.Add(marker);
            WallLayout.SaveMarker(marker, true, false);
            WallLayout.SaveUser();
            return marker;
        }

        /// <summary>
        /// Starting from -1: when -1 isn't among the enum values, IndexOf returns -1 and the
        /// forward scan begins at index 0.
        /// </summary>
        public static int FirstWallType() { return CycleWallType(-1, 1); }

        // Cycles over the wall types that resolve to a prefab in the current style.
        public static int CycleWallType(int current, int direction)
        {
            // Returns -1 when there are no styles or no type has a usable prefab.
            if (styles.Count == 0) return -1;
            WallTypes[] pool = (WallTypes[])Enum.GetValues(typeof(WallTypes));
            if (pool == null || pool.Length == 0) return -1;
            int start = Array.IndexOf(pool, (WallTypes)current);
            for (int attempt = 0; attempt < pool.Length; attempt++)
            {
                // Steps forward or back with wraparound; adding Length - 1 is one step back, so
                // from index 0 with, say, 30 values it lands on 29. Each value is tried at most
                // once.
                start = (start + (direction >= 0 ? 1 : pool.Length - 1)) % pool.Length;
                if (pool[start] == WallTypes.NONE) continue;
                WallStyle style = styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)];
                List<GameObject> candidates = GetWalls(style.Template, style.Set, pool[start]);
                if (candidates != null && candidates.Count > 0 && candidates[style.Variant % candidates.Count] != null)
                    return (int)pool[start];
            }
            return -1;
        }

        public static string WallTypeName(int type)
        {
            if (!Enum.IsDefined(typeof(WallTypes), type)) return "none";
            return ((WallTypes)type).ToString();
        }

        /// <summary>
        /// Places a new piece of the given type in the current style and saves it at once as added;
        /// null for undefined types, NONE, or a type the style lacks.
        /// </summary>
        public static WallTileMarker InsertWallTypeAt(int type, Vector3 position, Quaternion rotation)
        {
            if (wallsRoot == null || styles.Count == 0 || !Enum.IsDefined(typeof(WallTypes), type) || type == (int)WallTypes.NONE) return null;
            WallStyle style = styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)];
            List<GameObject> candidates = GetWalls(style.Template, style.Set, (WallTypes)type);
            if (candidates == null || candidates.Count == 0) return null;
            GameObject source = candidates[style.Variant % candidates.Count];
            if (source == null) return null;
            // Like PlaceWallAt, adds the prefab's own position to the target, unrotated, even
            // though a rotation is given.
            GameObject piece = UnityEngine.Object.Instantiate(source, position + source.transform.position, rotation, wallsRoot.transform);
            WallTileMarker marker = piece.GetComponent<WallTileMarker>();
            if (marker == null) marker = piece.AddComponent<WallTileMarker>();
            marker.Id = "added:" + Guid.NewGuid().ToString("N");
            marker.StyleKey = WallLayoutStyleKey;
            marker.Type = type;
            marker.Added = true;
            marker.SourcePrefab = source;
            marker.BaseWorldPosition = piece.transform.position;
            marker.BaseWorldRotation = piece.transform.rotation;
            wallMarkers.Add(marker);
            WallLayout.SaveMarker(marker, true, false);
            WallLayout.SaveUser();
            return marker;
        }

        /// <summary>
        /// Saves the removal together with the marker's Added flag, then destroys the piece.
        /// </summary>
        public static void DeleteWall(WallTileMarker marker)
        {
            if (marker == null) return;
            WallLayout.SaveMarker(marker, marker.Added, true);
            WallLayout.SaveUser();
            wallMarkers.Remove(marker);
            // Deactivated first so WallTop and alignment stop counting it before Destroy runs at
            // frame end.
            marker.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(marker.gameObject);
        }

        /// <summary>
        /// Builds its boxes from wallTile, so Build must set the tile width before calling it.
        /// </summary>
        private static void BuildFallbackWalls(Transform root, Vector3 origin, float width)
        {
            // Without a template, keep one continuous perimeter with the door
            // opening so the storage room remains enterable.
            float half = width * 0.5f;
            float centerY = CeilingHeight * 0.5f;
            Material wood = WoodMaterial();
            CreateBox(root, "FallbackNorth", origin + new Vector3(half, centerY, width + 0.2f), new Vector3(width, CeilingHeight, 0.4f), wood, true);
            CreateBox(root, "FallbackWest", origin + new Vector3(-0.2f, centerY, half), new Vector3(0.4f, CeilingHeight, width), wood, true);
            CreateBox(root, "FallbackEast", origin + new Vector3(width + 0.2f, centerY, half), new Vector3(0.4f, CeilingHeight, width), wood, true);

            // The opening is one tile wide, centred on the door: tile 2 gives left 2 and right 4,
            // so the south wall becomes a 2-wide box centred at x 1 and an 8-wide box centred at x
            // 8 in a 12-wide room.
            float openingWidth = Mathf.Min(wallTile, width);
            float left = Mathf.Clamp(ExitDoorLocalX - openingWidth * 0.5f, 0f, width);
            float right = Mathf.Clamp(ExitDoorLocalX + openingWidth * 0.5f, 0f, width);
            // A segment under 0.01 wide is left out.
            if (left > 0.01f) CreateBox(root, "FallbackSouthLeft", origin + new Vector3(left * 0.5f, centerY, -0.2f), new Vector3(left, CeilingHeight, 0.4f), wood, true);
            if (right < width - 0.01f) CreateBox(root, "FallbackSouthRight", origin + new Vector3((right + width) * 0.5f, centerY, -0.2f), new Vector3(width - right, CeilingHeight, 0.4f), wood, true);
        }

        /// <summary>
        /// Splits the invisible south collider around the door opening, using the same opening as
        /// the fallback walls but 0.3 thick.
        /// </summary>
        private static void BuildSouthColliderWithDoorway(Transform parent, Vector3 origin, float width, float centerY)
        {
            float openingWidth = Mathf.Min(wallTile, width);
            float left = Mathf.Clamp(ExitDoorLocalX - openingWidth * 0.5f, 0f, width);
            float right = Mathf.Clamp(ExitDoorLocalX + openingWidth * 0.5f, 0f, width);
            if (left > 0.01f) CreateBox(parent, "SouthColliderLeft", origin + new Vector3(left * 0.5f, centerY, -0.15f), new Vector3(left, CeilingHeight, 0.3f), null, true);
            if (right < width - 0.01f) CreateBox(parent, "SouthColliderRight", origin + new Vector3((right + width) * 0.5f, centerY, -0.15f), new Vector3(width - right, CeilingHeight, 0.3f), null, true);
        }

        /// <summary>
        /// Warm point light with soft shadows, parented with its world position kept.
        /// </summary>
        private static void AddLight(Transform parent, Vector3 position, float range, float intensity)
        {
            GameObject go = new GameObject("StorageLight");
            go.transform.SetParent(parent, true);
            go.transform.position = position;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = range;
            light.intensity = intensity;
            light.color = new Color(1.0f, 0.92f, 0.78f);
            light.shadows = LightShadows.Soft;
        }

        /// <summary>
        /// A unit cube scaled to the given size; without a material its renderer is disabled, so it
        /// acts as an invisible collider, and with collider false its collider is destroyed.
        /// </summary>
        private static GameObject CreateBox(Transform parent, string name, Vector3 position, Vector3 scale, Material material, bool collider)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(parent, true);
            go.transform.position = position;
            go.transform.localScale = scale;
            Collider col = go.GetComponent<Collider>();
            if (!collider && col != null) UnityEngine.Object.Destroy(col);
            Renderer rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                if (material != null) rend.sharedMaterial = material;
                else rend.enabled = false;
            }
            return go;
        }

        /// <summary>
        /// Created on first use and cached in a static field, so every fallback floor shares one
        /// material.
        /// </summary>
        private static Material CreamMaterial()
        {
            if (cream == null) cream = NewMaterial(new Color(0.82f, 0.76f, 0.63f, 1f));
            return cream;
        }

        /// <summary>
        /// Same lazy cache, for the fallback walls.
        /// </summary>
        private static Material WoodMaterial()
        {
            if (wood == null) wood = NewMaterial(new Color(0.45f, 0.29f, 0.15f, 1f));
            return wood;
        }

        /// <summary>
        /// Falls back from Standard to Diffuse and returns null when neither shader is found;
        /// CreateBox then hides the box.
        /// </summary>
        private static Material NewMaterial(Color color)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            Material mat = shader != null ? new Material(shader) : null;
            if (mat != null && mat.HasProperty("_Color")) mat.color = color;
            return mat;
        }

        /// <summary>
        /// Accepts the nearest navmesh point within the distance only if it lies no more than 1
        /// unit above the spawn, so higher surfaces are rejected; hit is reset on failure.
        /// </summary>
        private static bool TrySampleRoomSpawn(BuiltRoom room, Vector3 floorSpawn, float distance, out NavMeshHit hit)
        {
            if (NavMesh.SamplePosition(floorSpawn, out hit, distance, NavMesh.AllAreas) && hit.position.y <= floorSpawn.y + 1f) return true;
            hit = default;
            return false;
        }

        /// <summary>
        /// Bakes the room's navigation surface for the player's agent type and moves room.Spawn
        /// onto the nearest walkable point; any exception is logged and the spawn stays as it was.
        /// </summary>
        public static void BakeNavMesh(BuiltRoom room)
        {
            if (room == null || room.Surface == null) return;
            try
            {
                // Pushes moved transforms to physics so the bake sees the colliders where they are
                // now.
                Physics.SyncTransforms();
                UnityEngine.AI.NavMeshAgent agent = Tableflip.Player.PlayerChar != null ? Tableflip.Player.PlayerChar.GetComponentInChildren<UnityEngine.AI.NavMeshAgent>(true) : null;
                // Agent type 0 when no player agent is found.
                int agentType = agent != null ? agent.agentTypeID : 0;
                room.Surface.agentTypeID = agentType;
                NavMeshBuildSettings settings = NavMesh.GetSettingsByID(agentType);
                PermanentStoragePlugin.Log.LogInfo("Baking room NavMesh with agentTypeID=" + agentType + " (player agent=" + (agent != null) + ", height=" + settings.agentHeight + ", radius=" + settings.agentRadius + ").");
                Vector3 floorSpawn = room.Spawn;
                room.Surface.BuildNavMesh();
                // CalculateTriangulation covers all loaded navmesh data, not only this room, so
                // the logged counts and bounds can include other areas.
                NavMeshTriangulation triangulation = NavMesh.CalculateTriangulation();
                Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
                foreach (Vector3 v in triangulation.vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
                PermanentStoragePlugin.Log.LogInfo("Room NavMesh baked triangles=" + (triangulation.indices.Length / 3) + " vertices=" + triangulation.vertices.Length + " bounds=" + min + ".." + max + ".");

                if (TrySampleRoomSpawn(room, floorSpawn, 3f, out NavMeshHit validSpawn))
                {
                    room.Spawn = validSpawn.position;
                    PermanentStoragePlugin.Log.LogInfo("Room NavMesh walkable at spawn: " + room.Spawn + ".");
                }
                else
                {
                    // Rebuild once more and retry with a slightly larger radius.
                    Physics.SyncTransforms();
                    // A second bake and a 4-unit search before giving up.
                    room.Surface.BuildNavMesh();
                    if (TrySampleRoomSpawn(room, floorSpawn, 4f, out NavMeshHit retrySpawn))
                    {
                        room.Spawn = retrySpawn.position;
                        PermanentStoragePlugin.Log.LogInfo("Room NavMesh became walkable after a second bake: " + room.Spawn + ".");
                    }
                    else
                    {
                        // On failure the spawn keeps its unsnapped position.
                        room.Spawn = floorSpawn;
                        PermanentStoragePlugin.Log.LogWarning("Storage room navmesh has no walkable point at the spawn; movement may not work.");
                    }
                }
            }
            catch (Exception e) { PermanentStoragePlugin.Log.LogWarning("Could not build the storage room navmesh: " + e.Message); }
        }

        /// <summary>
        /// The eight straight pieces a wall set must supply to count as a complete style in
        /// InitStyles.
        /// </summary>
        private static readonly WallTypes[] QuadrantTypes =
        {
            WallTypes.WALL_NW, WallTypes.WALL_NE, WallTypes.WALL_SW, WallTypes.WALL_SE,
            WallTypes.WALL_NW_V, WallTypes.WALL_NE_V, WallTypes.WALL_SW_V, WallTypes.WALL_SE_V
        };

        private enum Quadrant { NW, NE, SW, SE }

        /// <summary>
        /// Wall styles in discovery order; wallStyleIndex is clamped into this list on every read.
        /// </summary>
        private static readonly List<WallStyle> styles = new List<WallStyle>();
        private static readonly List<FloorStyle> floorStyles = new List<FloorStyle>();
        /// <summary>
        /// Tile width from Build; 2 until then.
        /// </summary>
        private static float wallTile = 2f;
        /// <summary>
        /// Both marker lists can hold destroyed objects; CeilingMarkers and WallMarkers prune them
        /// while iterating.
        /// </summary>
        private static readonly List<CeilingTileMarker> ceilingMarkers = new List<CeilingTileMarker>();
        private static readonly List<WallTileMarker> wallMarkers = new List<WallTileMarker>();

        public static int CeilingTileCount { get { return ceilingMarkers.Count; } }
        public static int WallTileCount { get { return wallMarkers.Count; } }
        public static Vector3 WallOrigin { get { return wallOrigin; } }
        /// <summary>
        /// Middle of the default wall height: origin y + 1.6.
        /// </summary>
        public static float WallPlacementHeight { get { return wallOrigin.y + CeilingHeight * 0.5f; } }
        /// <summary>
        /// The height ceiling tiles are placed at, lift included.
        /// </summary>
        public static float CeilingPlacementHeight { get { return ceilingTop + ceilingDelta; } }
        /// <summary>
        /// Iterates backwards so RemoveAt doesn't skip entries, yielding the newest tile first;
        /// pruning only reaches as far as the caller enumerates.
        /// </summary>
        public static IEnumerable<CeilingTileMarker> CeilingMarkers()
        {
            for (int i = ceilingMarkers.Count - 1; i >= 0; i--)
            {
                if (ceilingMarkers[i] == null) ceilingMarkers.RemoveAt(i);
                else yield return ceilingMarkers[i];
            }
        }
        public static IEnumerable<WallTileMarker> WallMarkers()
        {
            for (int i = wallMarkers.Count - 1; i >= 0; i--)
            {
                if (wallMarkers[i] == null) wallMarkers.RemoveAt(i);
                else yield return wallMarkers[i];
            }
        }
        /// <summary>
        /// Key for saved wall edits, made of template name, set, variant and style name, so each
        /// style keeps its own layout; "fallback" when no styles exist.
        /// </summary>
        internal static string WallLayoutStyleKey
        {
            get
            {
                if (styles.Count == 0) return "fallback";
                WallStyle s = styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)];
                string template = s.Template != null ? s.Template.templateName : "unknown";
                return template + "|set=" + s.Set + "|variant=" + s.Variant + "|" + s.Name;
            }
        }
        /// <summary>
        /// Returns the most recently added live marker, since WallMarkers runs backwards.
        /// </summary>
        public static WallTileMarker FirstWallMarker()
        {
            foreach (WallTileMarker marker in WallMarkers()) return marker;
            return null;
        }

        public static int WallStyleCount { get { return styles.Count; } }
        public static int WallStyleIndex { get { return wallStyleIndex; } }
        public static int FloorStyleCount { get { return floorStyles.Count; } }
        public static int FloorStyleIndex { get { return floorStyleIndex; } }
        public static string FloorStyleName { get { return floorStyles.Count == 0 ? "none" : floorStyles[Mathf.Clamp(floorStyleIndex, 0, floorStyles.Count - 1)].Name; } }
        public static string WallStyleName { get { return styles.Count == 0 ? "none" : styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)].Name; } }

        public static TemplateData FindGroveTemplate() // prefer a Grove template; fall back to any template carrying wall sets
        {
            // Null when the database isn't up or has no template list.
            if (!SingletonBehaviour<FateDB>.InstanceExists()) return null;
            TemplateData[] all = SingletonBehaviour<FateDB>.Instance.allTemplates;
            if (all == null) return null;

            TemplateData firstGroveTemplate = null;
            foreach (TemplateData template in all)
            {
                if (template == null || template.wallSets == null || template.wallSets.Count == 0) continue;
                // Grove-realm templates only in this pass; one whose name contains "grove" is
                // returned at once, otherwise the first Grove template with walls is kept.
                if (template.realmId != RealmData.RealmId.GROVE) continue;
                if (!string.IsNullOrEmpty(template.templateName)
                    && template.templateName.IndexOf("grove", StringComparison.OrdinalIgnoreCase) >= 0)
                    return template;
                if (firstGroveTemplate == null)
                    firstGroveTemplate = template;
            }

            if (firstGroveTemplate != null)
                return firstGroveTemplate;

            // Last resort: the first template of any realm that has wall sets.
            foreach (TemplateData template in all)
                if (template != null && template.wallSets != null && template.wallSets.Count > 0)
                    return template;

            return null;
        }

        // Collect distinct wall styles and floor styles from every template
        // whose tile width matches the preferred one, preferred first.
        public static void InitStyles(TemplateData preferred)
        {
            // Both lists are cleared up front, so with no database the room gets no styles and
            // falls back to the wooden shell and the template floor lookup.
            styles.Clear();
            floorStyles.Clear();
            if (!SingletonBehaviour<FateDB>.InstanceExists())
            {
                wallStyleIndex = floorStyleIndex = 0;
                return;
            }
            TemplateData[] all = SingletonBehaviour<FateDB>.Instance.allTemplates;
            if (all == null) { wallStyleIndex = floorStyleIndex = 0; return; }

            // Templates match when their tile width is within 0.05 of this or unset (0.1 or less):
            // with 2, a width of 2.04 is taken and 2.1 is not.
            float preferredTile = preferred != null && preferred.tileWidth > 0.1f ? preferred.tileWidth : 2f;

            // Wall candidates: templates with wall sets; floor candidates: any template.
            List<TemplateData> candidates = new List<TemplateData>();
            // The preferred template goes first regardless of width, so its styles get the lowest
            // indices.
            if (preferred != null) candidates.Add(preferred);
            foreach (TemplateData template in all)
                if (template != null && template != preferred && template.wallSets != null && template.wallSets.Count > 0
                    && (template.tileWidth <= 0.1f || Mathf.Abs(template.tileWidth - preferredTile) <= 0.05f))
                    candidates.Add(template);

            // Floor candidates need no wall sets.
            List<TemplateData> floorCandidates = new List<TemplateData>();
            if (preferred != null) floorCandidates.Add(preferred);
            foreach (TemplateData template in all)
                if (template != null && template != preferred
                    && (template.tileWidth <= 0.1f || Mathf.Abs(template.tileWidth - preferredTile) <= 0.05f))
                    floorCandidates.Add(template);

            // Styles are deduplicated by their first WALL_NW prefab, so sets sharing that prefab
            // appear once.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (TemplateData template in candidates)
            {
                if (template.wallSets == null) continue;
                for (int setIndex = 0; setIndex < template.wallSets.Count; setIndex++)
                {
                    WallSet set = template.wallSets[setIndex];
                    if (set == null) continue;
                    // Only the eight straight types are checked; corner types the set lacks are
                    // skipped by PlaceWallAt.
                    bool complete = true;
                    foreach (WallTypes type in QuadrantTypes)
                    {
                        List<GameObject> candidatesForType = GetWalls(template, setIndex, type);
                        if (candidatesForType == null || candidatesForType.Count == 0 || candidatesForType[0] == null)
                        { complete = false; break; }
                    }
                    if (!complete) continue;
                    // Indexing is safe here: completeness guarantees a non-null first WALL_NW
                    // prefab.
                    if (!seen.Add(GetWalls(template, setIndex, WallTypes.WALL_NW)[0])) continue;
                    // Names read "Template - texture", or "Template 2" for an untextured second
                    // set.
                    string name = string.IsNullOrEmpty(template.templateName) ? "Dungeon walls" : template.templateName;
                    if (!string.IsNullOrEmpty(set.texture)) name += " - " + set.texture;
                    else if (template.wallSets.Count > 1) name += " " + (setIndex + 1);
                    styles.Add(new WallStyle { Template = template, Set = setIndex, Variant = 0, Name = name });
                }
            }
            if (styles.Count == 0)
                PermanentStoragePlugin.Log.LogWarning("No complete dungeon wall set was found; the room falls back to the wooden shell walls.");

            // Floor styles, deduped by their material lists.
            HashSet<string> seenFloors = new HashSet<string>();
            foreach (TemplateData template in floorCandidates)
            {
                // First pass: one style per distinct floor material list, applied on the
                // template's own floor prefab or, failing that, the preferred template's.
                if (template == null || template.floorMaterials == null || template.floorMaterials.Count == 0) continue;
                GameObject mainPrefab = FindRoomFloorPrefab(template) ?? FindRoomFloorPrefab(preferred);
                if (mainPrefab == null) continue;
                // Two templates with the same materials in the same order give one style.
                string key = FloorMaterialKey(template.floorMaterials);
                if (!seenFloors.Add(key)) continue;
                string floorName = string.IsNullOrEmpty(template.templateName) ? "Dungeon" : template.templateName;
                floorStyles.Add(new FloorStyle { Template = template, Prefab = mainPrefab, Name = floorName + " floor" });
            }
            // Second pass, only when no template yielded a style above: one style per distinct
            // floor prefab, named with its cell type when not CARVED and with its number when a
            // template has several.
            if (floorStyles.Count == 0)
            {
                // No per-template floor materials: list the floor prefabs themselves.
                HashSet<GameObject> seenFloorPrefabs = new HashSet<GameObject>();
                foreach (TemplateData template in floorCandidates)
                {
                    if (template.floorPrefabs == null) continue;
                    for (int f = 0; f < template.floorPrefabs.Count; f++)
                    {
                        TemplateData.FloorSet set = template.floorPrefabs[f];
                        if (set.floorPrefab == null || !seenFloorPrefabs.Add(set.floorPrefab)) continue;
                        string floorName = string.IsNullOrEmpty(template.templateName) ? "Dungeon" : template.templateName;
                        floorName += " floor";
                        if (set.floorType != CellTypes.CARVED) floorName += " (" + set.floorType + ")";
                        if (template.floorPrefabs.Count > 1) floorName += " " + (f + 1);
                        floorStyles.Add(new FloorStyle { Template = template, Prefab = set.floorPrefab, Name = floorName });
                    }
                }
            }
            // Last resort: the preferred template's floor prefab alone.
            if (floorStyles.Count == 0)
            {
                GameObject fallback = FindRoomFloorPrefab(preferred);
                if (fallback != null)
                {
                    string templateName = preferred != null && !string.IsNullOrEmpty(preferred.templateName) ? preferred.templateName : "Dungeon";
                    floorStyles.Add(new FloorStyle { Template = preferred, Prefab = fallback, Name = templateName + " floor" });
                }
            }

            // Saved choices are clamped to the lists just built; an unset config object means 0.
            wallStyleIndex = ClampStyle(PermanentStoragePlugin.WallStyle != null ? PermanentStoragePlugin.WallStyle.Value : 0);
            floorStyleIndex = ClampFloor(PermanentStoragePlugin.FloorStyle != null ? PermanentStoragePlugin.FloorStyle.Value : 0);
            List<string> names = new List<string>();
            foreach (WallStyle style in styles) names.Add(style.Name);
            PermanentStoragePlugin.Log.LogInfo("Storage room wall sets: " + styles.Count + " (" + string.Join(", ", names.ToArray()) + "); using \"" + WallStyleName + "\".");
            List<string> floorNames = new List<string>();
            foreach (FloorStyle floor in floorStyles) floorNames.Add(floor.Name);
            PermanentStoragePlugin.Log.LogInfo("Storage room floor sets: " + floorStyles.Count + " (" + string.Join(", ", floorNames.ToArray()) + "); using \"" + FloorStyleName + "\".");
        }
        /// <summary>
        /// 0 for an empty list, otherwise clamped: index 7 with 3 styles gives 2.
        /// </summary>
        private static int ClampStyle(int index)
        {
            if (styles.Count == 0) return 0;
            if (index < 0) index = 0;
            if (index >= styles.Count) index = styles.Count - 1;
            return index;
        }

        private static int ClampFloor(int index)
        {
            if (floorStyles.Count == 0) return 0;
            if (index < 0) index = 0;
            if (index >= floorStyles.Count) index = floorStyles.Count - 1;
            return index;
        }

        /// <summary>
        /// Applies a wall style and returns the clamped index actually used; the config value is
        /// not written here.
        /// </summary>
        public static int SetWallStyle(int index)
        {
            if (styles.Count == 0) return 0;
            int clipped = ClampStyle(index);
            bool changed = clipped != wallStyleIndex;
            wallStyleIndex = clipped;
            if (changed)
            {
                PermanentStoragePlugin.Log.LogInfo("Storage room wall style set to \"" + WallStyleName + "\" (" + wallStyleIndex + "/" + (styles.Count - 1) + ").");
                // Reached only when the clamped index differs, so repeated calls with the same
                // value rebuild nothing.
                RebuildWalls();
                // Without floor styles the floor follows the wall template, so
                // rebuild it with the new set.
                if (floorStyles.Count == 0) BuildFloor();
            }
            return clipped;
        }

        /// <summary>
        /// Same as SetWallStyle for floors: clamps, rebuilds the floor only on change, returns the
        /// index used.
        /// </summary>
        public static int SetFloorStyle(int index)
        {
            if (floorStyles.Count == 0) return 0;
            int clipped = ClampFloor(index);
            bool changed = clipped != floorStyleIndex;
            floorStyleIndex = clipped;
            if (changed)
            {
                PermanentStoragePlugin.Log.LogInfo("Storage room floor style set to \"" + FloorStyleName + "\" (" + floorStyleIndex + "/" + (floorStyles.Count - 1) + ").");
                BuildFloor();
            }
            return clipped;
        }

        // Applies changed wall/floor style config values to the room.
        public static void SyncStyleFromConfig()
        {
            // Compares clamped values, so an out-of-range config that clamps to the current style
            // triggers no rebuild.
            if (styles.Count > 0 && PermanentStoragePlugin.WallStyle != null
                && ClampStyle(PermanentStoragePlugin.WallStyle.Value) != wallStyleIndex)
                SetWallStyle(PermanentStoragePlugin.WallStyle.Value);
            if (floorStyles.Count > 0 && PermanentStoragePlugin.FloorStyle != null
                && ClampFloor(PermanentStoragePlugin.FloorStyle.Value) != floorStyleIndex)
                SetFloorStyle(PermanentStoragePlugin.FloorStyle.Value);
        }

        // Template of the current wall style, or the floor template when there are no styles.
        private static TemplateData CurrentWallTemplate()
        {
            if (styles.Count > 0) return styles[Mathf.Clamp(wallStyleIndex, 0, styles.Count - 1)].Template;
            return floorTemplate;
        }

        // Floor prefab for a template. Base pools prefer CARVED;
        // otherwise the floor dictionary is used.
        private static GameObject FindRoomFloorPrefab(TemplateData template)
        {
            // Lookup order: the template's newFloorPrefab, a CARVED floor set, then the CARVED
            // entry of the floor dictionary keyed false.
            if (template == null) return null;
            if (template.newFloorPrefab != null) return template.newFloorPrefab;
            if (template.floorPrefabs != null)
            {
                foreach (TemplateData.FloorSet set in template.floorPrefabs)
                    if (set.floorType == CellTypes.CARVED && set.floorPrefab != null) return set.floorPrefab;
            }
            // The dictionary is built on demand; if that throws, the failure is logged and, with
            // the dictionary still missing, null is returned.
            if (template.floorDictionary == null)
            {
                try
                {
                    template.UpdateFloorDictionary();
                }
                catch (Exception e)
                {
                    PermanentStoragePlugin.Log.LogWarning("Could not build the selected theme floor dictionary: " + e.Message);
                }
            }
            Dictionary<bool, GameObject> byRotation;
            GameObject prefab;
            if (template.floorDictionary != null
                && template.floorDictionary.TryGetValue(CellTypes.CARVED, out byRotation)
                && byRotation != null
                && byRotation.TryGetValue(false, out prefab)
                && prefab != null)
                return prefab;
            return null;
        }

        /// <summary>
        /// Rebuilds the floor under floorRoot for the current floor style, or from the wall
        /// template when there are no floor styles; does nothing before Build creates floorRoot.
        /// </summary>
        private static void BuildFloor()
        {
            if (floorRoot == null) return;
            // Destroy waits for the frame's end, so old tiles briefly coexist with the new ones.
            for (int i = floorRoot.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(floorRoot.transform.GetChild(i).gameObject);

            FloorStyle floor = floorStyles.Count > 0
                ? floorStyles[Mathf.Clamp(floorStyleIndex, 0, floorStyles.Count - 1)]
                : new FloorStyle();
            // Without floor styles the floor follows the current wall style's template, then
            // Build's template.
            GameObject prefab = floorStyles.Count > 0 ? floor.Prefab
                                                      : (FindRoomFloorPrefab(CurrentWallTemplate()) ?? FindRoomFloorPrefab(floorTemplate));

            // Floor grid covering the room plus a one-tile border.
            for (int floorX = -1; floorX <= Cells; floorX++)
            {
                for (int floorY = -1; floorY <= Cells; floorY++)
                {
                    // With no prefab no tiles are placed; the fallback box below covers the area
                    // instead.
                    if (prefab == null) continue;
                    Vector3 cellPosition = wallOrigin + new Vector3((floorX + 0.5f) * wallTile, 0f, (floorY + 0.5f) * wallTile);
                    GameObject tile = UnityEngine.Object.Instantiate(prefab, cellPosition, Quaternion.identity, floorRoot.transform);
                    // Floor materials are applied only for floor styles; otherwise the prefab
                    // keeps its own.
                    if (floorStyles.Count > 0) ApplyFloorMaterials(floor.Template, tile);
                }
            }

            if (prefab == null)
            {
                float width = Cells * wallTile;
                // Cream box matching the safety collider's size and position, but without its own
                // collider.
                CreateBox(floorRoot.transform, "FallbackFloor",
                    wallOrigin + new Vector3(width * 0.5f, -0.15f, width * 0.5f),
                    new Vector3(width + wallTile * 2f, 0.3f, width + wallTile * 2f),
                    CreamMaterial(), false);
            }
        }

        // Identity of a floor material list, used to dedupe floor styles.
        private static string FloorMaterialKey(List<Material> materials)
        {
            // Instance IDs joined in order, "0" for a null slot.
            List<string> ids = new List<string>();
            foreach (Material m in materials) ids.Add(m != null ? m.GetInstanceID().ToString() : "0");
            return string.Join(",", ids.ToArray());
        }

        /// <summary>
        /// Replaces every MeshRenderer's materials, inactive children included, with the template's
        /// list; does nothing without materials.
        /// </summary>
        private static void ApplyFloorMaterials(TemplateData template, GameObject tile)
        {
            if (template == null || template.floorMaterials == null || template.floorMaterials.Count == 0 || tile == null) return;
            MeshRenderer[] renderers = tile.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null) renderers[i].SetMaterials(template.floorMaterials);
        }

        /// <summary>
        /// Parent of the themed wall pieces; null means the wooden fallback shell is in use.
        /// </summary>
        private static GameObject wallsRoot;
        /// <summary>
        /// The themed door, destroyed and recreated by each FillDoorway.
        /// </summary>
        private static GameObject doorwayRoot;
        /// <summary>
        /// The room origin from Build; grid positions and saved wall poses are relative to it.
        /// </summary>
        private static Vector3 wallOrigin;
        /// <summary>
        /// Border column left open for the exit; Build derives it from ExitDoorLocalX.
        /// </summary>
        private static int wallDoorCell;
        /// <summary>
        /// Indices into styles and floorStyles; readers clamp them before use.
        /// </summary>
        private static int wallStyleIndex;
        private static int floorStyleIndex;

        private static GameObject floorRoot;
        /// <summary>
        /// Ceiling parent, created by the first BuildCeilingSurround and reused.
        /// </summary>
        private static GameObject roofRoot;
        /// <summary>
        /// Set together with ceilingTop and ceilingDelta by BuildCeilingSurround; CreateCeilingTile
        /// does nothing until it is set.
        /// </summary>
        private static GameObject ceilingPrefab;
        private static float ceilingTop;
        private static float ceilingDelta;
        private static GameObject roomRoot;
        /// <summary>
        /// Set by AlignWallsToRoom; the ceiling grid adds it to stay lined up with the wall ring.
        /// </summary>
        private static Vector3 wallShift;

        /// <summary>
        /// How far the aligned inner wall faces sit inside the room square.
        /// </summary>
        private const float WallInset = 0.6f;
        /// <summary>
        /// Template chosen by Build; the backup for door, ceiling and floor lookups.
        /// </summary>
        private static Tableflip.TemplateData floorTemplate;
        /// <summary>
        /// Pieces placed by the current FillWalls; zero triggers the edge-wall fallback.
        /// </summary>
        private static int placedThisFill;
        private static Material cream, wood;
    }
}
