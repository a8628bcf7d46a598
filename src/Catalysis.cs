/*
 * Builds boosted copies of existing recipes and wires them into research, icon atlases and recipe
 * pickers. Generate ranks techs by prerequisite depth, filters candidate recipes, picks a catalyst
 * per stage, scales counts with Scale, lays the copies out on tab grids, then appends them with
 * five chained stage techs. Generate also calls Mark for every copy, which records a picture
 * callback and a badge name. The IconSet.Create patches use those records to put plain sprites in
 * place before the atlas is built and badged sprites after it, and to fill empty recipe atlas
 * slots. The picker and replicator patches read the same records to overlay badge images on the
 * cells of marked recipes.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace OreEnrichment
{
    public static class Catalysis
    {
        /// <summary>
        /// Copies take the id IdBase plus the source id, so source 1001 becomes 11001. Generate
        /// also uses this offset to recover the source id when it marks each copy.
        /// </summary>
        public const int IdBase = 10000;
        /// <summary>
        /// Sources with larger ids are never copied.
        /// </summary>
        public const int MaxSourceId = 1999;
        /// <summary>
        /// Stage techs take consecutive ids starting here, one per catalyst.
        /// </summary>
        public const int TechBase = 1975;
        /// <summary>
        /// Input counts are multiplied by Batches, while outputs and craft time are multiplied by
        /// Batches + 1.
        /// </summary>
        public const int Batches = 3;
        public const int Gain = 4;
        /// <summary>
        /// Each tab holds 98 copies, laid out as 7 rows of 14 columns by the grid-index arithmetic
        /// in Generate.
        /// </summary>
        public const int CellsPerTab = 98;

        /// <summary>
        /// Catalyst item ids, one per research stage. Index i is stage i's preferred catalyst, and
        /// it is also passed to Plugin.TechUnlocking for tech i.
        /// </summary>
        public static readonly int[] Catalysts = { 1114, 1120, 1123, 1124, 1127 };

        /// <summary>
        /// Display names of the stage techs, indexed like Catalysts and passed through Lang.T.
        /// </summary>
        static readonly string[] TechNames = { "Catalysis I", "Catalysis II", "Catalysis III", "Catalysis IV", "Catalysis V" };

        /// <summary>
        /// Fills new arrays and leaves the inputs untouched; counts must be at least as long as
        /// items. For items {1001}, counts {2} and results {1}, the output is items2 {1001,
        /// catalyst}, counts2 {6, 1} and resultCounts2 {4}.
        /// </summary>
        public static void Scale(int[] items, int[] counts, int[] resultCounts, int catalyst, out int[] items2, out int[] counts2, out int[] resultCounts2)
        {
            items2 = new int[items.Length + 1];
            counts2 = new int[items.Length + 1];
            for (int i = 0; i < items.Length; i++)
            {
                items2[i] = items[i];
                counts2[i] = counts[i] * Batches;
            }
            items2[items.Length] = catalyst;
            counts2[items.Length] = 1;
            resultCounts2 = new int[resultCounts.Length];
            for (int i = 0; i < resultCounts.Length; i++)
                resultCounts2[i] = resultCounts[i] * (Batches + 1);
        }

        // Fixed point: only recipes whose every input is made by another kept recipe stay;
        // the result is everything the kept recipes make.
        // Input pairs are [items, results]; pairs without items or results are skipped.
        public static HashSet<int> SelfSustaining(IEnumerable<KeyValuePair<int[], int[]>> recipes)
        {
            var pool = new List<KeyValuePair<int[], int[]>>();
            foreach (var r in recipes)
                if (r.Key != null && r.Key.Length > 0 && r.Value != null)
                    pool.Add(r);
            HashSet<int> made;
            int n;
            // Each pass rebuilds made from the surviving pool and removes every recipe that needs
            // something outside it. A removal can shrink made, so passes repeat until one removes
            // nothing. For A: X→Y, B: Y→X and C: Z→X, the first pass gives {X,Y} and drops C; the
            // second removes nothing, so the result is {X,Y}.
            do
            {
                made = new HashSet<int>();
                foreach (var r in pool)
                    foreach (int o in r.Value)
                        made.Add(o);
                n = pool.Count;
                pool.RemoveAll(r => Array.Exists(r.Key, i => !made.Contains(i)));
            } while (pool.Count != n);
            return made;
        }

        /// <summary>
        /// Yields stage down to 0, then stage+1 up to the last index. For stage 2 the order is 2,
        /// 1, 0, 3, 4, and for a stage within 0..4 each index appears once.
        /// </summary>
        public static IEnumerable<int> CatalystOrder(int stage)
        {
            for (int i = stage; i >= 0; i--) yield return i;
            for (int i = stage + 1; i < Catalysts.Length; i++) yield return i;
        }

        /// <summary>
        /// Depth-first search from the start items that returns true as soon as any reachable item
        /// is in targets, including a start item itself. The seen set ends cycles, and items absent
        /// from makes are dead ends.
        /// </summary>
        public static bool Reaches(Dictionary<int, HashSet<int>> makes, IEnumerable<int> from, ICollection<int> targets)
        {
            var seen = new HashSet<int>();
            var pending = new Stack<int>(from);
            while (pending.Count > 0)
            {
                int item = pending.Pop();
                if (!seen.Add(item)) continue;
                if (targets.Contains(item)) return true;
                HashSet<int> outputs;
                if (makes.TryGetValue(item, out outputs))
                    foreach (int output in outputs) pending.Push(output);
            }
            return false;
        }

        /// <summary>
        /// Splits 0..deepest into five equal bands, clamped to 0..4. With deepest 19, depth 3 gives
        /// 15/20 = 0, depth 4 gives 1, and depth 19 gives 95/20 = 4.
        /// </summary>
        public static int Stage(int depth, int deepest)
        {
            return Math.Max(0, Math.Min(Catalysts.Length - 1, depth * Catalysts.Length / (deepest + 1)));
        }

        /// <summary>
        /// Source recipe by source id, filled by Generate and read by IconFor.
        /// </summary>
        static readonly Dictionary<int, RecipeProto> sources = new Dictionary<int, RecipeProto>();
        /// <summary>
        /// Resolved pictures by source id. A null result is cached too, so each id is resolved only
        /// once.
        /// </summary>
        static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Badge name by recipe id for every marked recipe; DrawBadges overlays only the recipes
        /// listed here.
        /// </summary>
        static readonly Dictionary<int, string> badgeOf = new Dictionary<int, string>();
        /// <summary>
        /// Marked recipes in order of first marking, each with a callback that yields its base
        /// picture. Mark keeps at most one entry per recipe id.
        /// </summary>
        static readonly List<KeyValuePair<RecipeProto, Func<Sprite>>> marked = new List<KeyValuePair<RecipeProto, Func<Sprite>>>();
        /// <summary>
        /// Composited badge sprites by recipe id, built once and reused on later atlas rebuilds.
        /// </summary>
        static readonly Dictionary<int, Sprite> badged = new Dictionary<int, Sprite>();

        /// <summary>
        /// Prefers the stored source recipe's own sprite and otherwise uses its first product's
        /// sprite, then caches the result.
        /// </summary>
        internal static Sprite IconFor(int sourceId)
        {
            Sprite cached;
            if (icons.TryGetValue(sourceId, out cached)) return cached;
            RecipeProto source;
            sources.TryGetValue(sourceId, out source);
            return icons[sourceId] = (source != null ? source.iconSprite : null) ?? LDB.items.Select(source != null ? source.Results[0] : 0)?.iconSprite;
        }

        /// <summary>
        /// Marking an id again replaces its badge and its list entry in place, so SetSprites never
        /// handles a recipe twice and list order is preserved.
        /// </summary>
        internal static void Mark(RecipeProto r, Func<Sprite> picture, string badge)
        {
            if (r == null) return;
            bool already = badgeOf.ContainsKey(r.ID);
            badgeOf[r.ID] = badge;
            var entry = new KeyValuePair<RecipeProto, Func<Sprite>>(r, picture);
            if (already)
                for (int i = 0; i < marked.Count; i++)
                    if (marked[i].Key.ID == r.ID) { marked[i] = entry; return; }
            marked.Add(entry);
        }

        /// <summary>
        /// Writes each marked recipe's picture, plain or badged, into the recipe. A null picture is
        /// written as null in both modes.
        /// </summary>
        static void SetSprites(bool withBadge)
        {
            foreach (var e in marked)
            {
                RecipeProto r = e.Key;
                Sprite sprite = e.Value();
                if (withBadge && sprite != null)
                {
                    Sprite composite;
                    if (!badged.TryGetValue(r.ID, out composite))
                        badged[r.ID] = composite = Plugin.Badged(sprite, badgeOf[r.ID]);
                    sprite = composite;
                }
                // The private _iconSprite field is set by name through Harmony's Traverse.
                Traverse.Create(r).Field("_iconSprite").SetValue(sprite);
            }
        }

        // Recipes without an atlas slot get the slot of their first product.
        internal static int FillMissingRecipeIcons(uint[] recipeIdx, uint[] itemIdx, uint[] signalIdx, RecipeProto[] allRecipes, out bool signalChanged)
        {
            // A null recipe index, item index or recipe array returns 0 and changes nothing, while
            // a null signal index only skips the signal step.
            signalChanged = false;
            if (recipeIdx == null || itemIdx == null || allRecipes == null) return 0;
            int filled = 0;
            for (int i = 0; i < allRecipes.Length; i++)
            {
                RecipeProto recipe = allRecipes[i];
                if (recipe == null || recipe.ID <= 0 || recipe.ID >= recipeIdx.Length) continue;
                // A nonzero slot means the recipe already has an icon, and 0 marks an empty slot
                // throughout.
                if (recipeIdx[recipe.ID] != 0u || recipe.Results == null || recipe.Results.Length == 0) continue;

                int itemId = recipe.Results[0];
                if (itemId <= 0 || itemId >= itemIdx.Length) continue;

                uint fallback = itemIdx[itemId];
                // When the product has no slot either, the recipe stays empty and is not counted.
                if (fallback == 0u) continue;

                recipeIdx[recipe.ID] = fallback;
                filled++;

                // The recipe's signal slot sits at its id + 20000.
                int signalIndex = recipe.ID + 20000;
                // Only an empty signal slot is filled. For example, recipe 11001 whose product
                // sits in item slot 57 gets recipeIdx[11001] = 57 and signalIdx[31001] = 57.
                if (signalIdx != null && signalIndex >= 0 && signalIndex < signalIdx.Length && signalIdx[signalIndex] == 0u)
                {
                    signalIdx[signalIndex] = fallback;
                    signalChanged = true;
                }
            }
            return filled;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(IconSet), "Create")]
        static void BeforeAtlas() { SetSprites(false); }

        /// <summary>
        /// Fills recipe atlas slots, then switches the pictures to badged ones. Separate try blocks
        /// let badges still apply when the fallback fails, and neither failure propagates out of
        /// IconSet.Create.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(IconSet), "Create")]
        static void AfterAtlas(IconSet __instance)
        {
            try
            {
                if (__instance != null && __instance.loaded)
                {
                    int filled = FillMissingRecipeIcons(__instance.recipeIconIndex, __instance.itemIconIndex, __instance.signalIconIndex,
                        LDB.recipes?.dataArray, out bool signalChanged);
                    if (filled > 0)
                    {
                        // The index arrays were changed in place, so SetData copies them to the
                        // buffers; the signal buffer is only uploaded when a signal slot changed.
                        __instance.recipeIconIndexBuffer?.SetData(__instance.recipeIconIndex);
                        if (signalChanged) __instance.signalIconIndexBuffer?.SetData(__instance.signalIconIndex);
                        Plugin.Log?.LogInfo("Assigned product fallback atlas icons for " + filled + " overflowed recipe(s).");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Recipe icon atlas fallback failed: " + e.Message);
            }

            try { SetSprites(true); }
            catch (Exception e) { Plugin.Log?.LogWarning("Badged recipes keep plain pictures: " + e.Message); }
        }

        /// <summary>
        /// A 40×40 overlay pinned at its top-left to the grid's top-left, so anchoredPosition is
        /// measured from the grid corner. raycastTarget is off so clicks pass through to the cell
        /// beneath.
        /// </summary>
        static Image NewBadgeImage(RectTransform grid)
        {
            Image image = new GameObject("catalysis-badge", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            image.transform.SetParent(grid, false);
            image.rectTransform.pivot = image.rectTransform.anchorMin = image.rectTransform.anchorMax = new Vector2(0f, 1f);
            image.rectTransform.sizeDelta = new Vector2(40f, 40f);
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Badge images pooled per grid and reused across refreshes.
        /// </summary>
        static readonly Dictionary<RectTransform, List<Image>> overlays = new Dictionary<RectTransform, List<Image>>();
        /// <summary>
        /// Overlay layer per replicator background, created by Above.
        /// </summary>
        static readonly Dictionary<RectTransform, RectTransform> layers = new Dictionary<RectTransform, RectTransform>();

        /// <summary>
        /// Shows one pooled image for each badged recipe in shown and hides the rest, so new
        /// objects appear only when a refresh needs more badges than any refresh before it.
        /// </summary>
        static void DrawBadges(RectTransform grid, RecipeProto[] shown)
        {
            if (grid == null || shown == null) return;
            List<Image> images;
            if (!overlays.TryGetValue(grid, out images))
            {
                // When a new grid appears, entries whose RectTransform was destroyed are dropped,
                // because Unity's overloaded == treats destroyed objects as null.
                var dead = new List<RectTransform>();
                foreach (var key in overlays.Keys) if (key == null) dead.Add(key);
                foreach (var key in dead) overlays.Remove(key);
                overlays[grid] = images = new List<Image>();
            }
            int used = 0;
            foreach (RecipeProto r in shown)
            {
                string badge;
                if (r == null || !badgeOf.TryGetValue(r.ID, out badge)) continue;
                if (used == images.Count) images.Add(NewBadgeImage(grid));
                else if (images[used] == null) images[used] = NewBadgeImage(grid);
                // GridIndex is read as tab*1000 + row*100 + column, with 1-based row and column.
                // For 2307 the row is 2 and the column is 6, so the badge sits at (6*46+3,
                // -2*46-3) = (279, -95).
                int column = r.GridIndex % 100 - 1, row = r.GridIndex % 1000 / 100 - 1;
                images[used].sprite = Plugin.Icon(badge);
                images[used].rectTransform.anchoredPosition = new Vector2(column * 46 + 3, -row * 46 - 3);
                if (!images[used].gameObject.activeSelf) images[used].gameObject.SetActive(true);
                used++;
            }
            for (int i = used; i < images.Count; i++)
                if (images[i] != null && images[i].gameObject.activeSelf) images[i].gameObject.SetActive(false);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIRecipePicker), "RefreshIcons")]
        static void PickerBadges(UIRecipePicker __instance, RecipeProto[] ___protoArray)
        {
            // Draws over the picker's icon image using its private protoArray.
            DrawBadges(__instance.iconImage?.rectTransform, ___protoArray);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIReplicatorWindow), "RefreshRecipeIcons")]
        static void ReplicatorBadges(UIReplicatorWindow __instance, RecipeProto[] ___recipeProtoArray)
        {
            // Draws into a layer placed just after the recipe icons, so the badges render over
            // them rather than under them.
            DrawBadges(Above(__instance.recipeBg?.rectTransform, __instance.recipeIcons?.transform), ___recipeProtoArray);
        }

        /// <summary>
        /// Returns a layer covering bg and ordered right after icons in their parent. The layer is
        /// created once per bg and realigned on every call, and bg itself is returned when any
        /// piece is missing.
        /// </summary>
        static RectTransform Above(RectTransform bg, Transform icons)
        {
            if (bg == null || icons == null || icons.parent == null) return bg;
            RectTransform row;
            if (!layers.TryGetValue(bg, out row) || row == null)
            {
                row = new GameObject("catalysis-badges", typeof(RectTransform)).transform as RectTransform;
                row.SetParent(icons.parent, false);
                layers[bg] = row;
            }
            // Later siblings draw on top in Unity UI, so this keeps the layer above the icons even
            // after siblings are reordered.
            row.SetSiblingIndex(icons.GetSiblingIndex() + 1);
            row.localScale = Vector3.one;
            row.localRotation = Quaternion.identity;
            // With a shared parent, copying bg's anchors, pivot, size and position reproduces its
            // rectangle. Otherwise the layer gets centred anchors, bg's rect size and bg's world
            // position.
            if (bg.parent == row.parent)
            {
                row.anchorMin = bg.anchorMin;
                row.anchorMax = bg.anchorMax;
                row.pivot = bg.pivot;
                row.sizeDelta = bg.sizeDelta;
                row.anchoredPosition = bg.anchoredPosition;
            }
            else
            {
                row.anchorMin = row.anchorMax = new Vector2(0.5f, 0.5f);
                row.pivot = bg.pivot;
                row.sizeDelta = bg.rect.size;
                row.position = bg.position;
            }
            Vector3 p = row.localPosition;
            // Z is reset so the layer stays in the canvas plane after a world-position copy.
            row.localPosition = new Vector3(p.x, p.y, 0f);
            return row;
        }

        /// <summary>
        /// skip lists source ids never to copy, and tabs lists the tab numbers that receive copies,
        /// 98 per tab. x0, dx and y place the stage techs in a row.
        /// </summary>
        internal static void Generate(HashSet<int> skip, int[] tabs, float x0, float dx, float y)
        {
            var techDepth = new Dictionary<int, int>();
            // Longest prerequisite chain, memoized by tech id. Storing 0 before recursing stops
            // cycles. A tech with no prerequisites has depth 0; one whose deepest prerequisite has
            // depth 2 has depth 3.
            int Depth(TechProto tech)
            {
                if (tech == null) return 0;
                int depth;
                if (techDepth.TryGetValue(tech.ID, out depth)) return depth;
                techDepth[tech.ID] = 0;
                int d = 0;
                foreach (var list in new[] { tech.PreTechs, tech.PreTechsImplicit })
                    if (list != null)
                        foreach (int p in list) d = Math.Max(d, Depth(LDB.techs.Select(p)) + 1);
                return techDepth[tech.ID] = d;
            }

            var earliest = new Dictionary<int, int>();
            int deepest = 0;
            foreach (TechProto t in LDB.techs.dataArray)
            {
                // Only page-0 techs that unlock recipes count, and the largest depth among them
                // sets the band width in Stage.
                if (t?.UnlockRecipes == null || t.UnlockRecipes.Length == 0 || t.page != 0) continue;
                int depth = Depth(t);
                deepest = Math.Max(deepest, depth);
                foreach (int id in t.UnlockRecipes)
                {
                    int known;
                    // A recipe unlocked by several techs keeps the shallowest depth.
                    earliest[id] = earliest.TryGetValue(id, out known) ? Math.Min(known, depth) : depth;
                }
            }

            var allowed = SelfSustaining(LDB.recipes.dataArray.Where(r => r?.Items != null).Select(r => new KeyValuePair<int[], int[]>(r.Items, r.Results)));

            var chosen = new List<RecipeProto>();
            foreach (RecipeProto r in LDB.recipes.dataArray)
            {
                if (r == null || skip.Contains(r.ID) || r.ID > MaxSourceId) continue;
                // Candidates need a grid index of at least 1101, inputs, outputs and room for the
                // catalyst, which means inputs plus outputs plus one may be at most Precious.MaxIcons.
                if (r.GridIndex < 1101 || r.Items == null || r.Items.Length == 0 || r.Results == null || r.Results.Length == 0
                    || r.Items.Length + r.Results.Length + 1 > Precious.MaxIcons || r.Type == ERecipeType.Fractionate || r.Type == ERecipeType.Exchange || r.Type == ERecipeType.PhotonStore || r.Type == ERecipeType.None)
                    continue;
                // Any product without an item entry rules the recipe out; buildable is set when
                // any product can be built.
                bool buildable = false, missing = false;
                foreach (int product in r.Results)
                {
                    ItemProto item = LDB.items.Select(product);
                    missing |= item == null;
                    buildable |= item != null && item.CanBuild;
                }
                if (missing) continue;
                int row = r.GridIndex % 1000 / 100;
                // A buildable recipe is skipped when a recipe exists at Precious.RuleBase + id, for
                // example 8001 for source 1001.
                if (buildable && LDB.recipes.Exist(Precious.RuleBase + r.ID)) continue;
                // Buildable recipes also need at least two inputs, a row of 1 to 8 and a nonzero
                // column.
                if (buildable && (r.Items.Length < 2 || row < 1 || row > 8 || r.GridIndex % 100 == 0)) continue;
                chosen.Add(r);
            }
            // Sorting by grid index and then by id keeps the order of cell assignment fixed from
            // run to run.
            chosen.Sort((a, b) => a.GridIndex != b.GridIndex ? a.GridIndex.CompareTo(b.GridIndex) : a.ID.CompareTo(b.ID));

            var made = new List<RecipeProto>();
            var byStage = new List<int>[Catalysts.Length];
            for (int i = 0; i < byStage.Length; i++) byStage[i] = new List<int>();
            int generated = 0, selfSupported = 0, noCatalyst = 0, noCell = 0;
            foreach (RecipeProto source in chosen)
            {
                // A recipe that no tech unlocks gets depth 0 and therefore stage 0.
                int stage = Stage(earliest.TryGetValue(source.ID, out int depth) ? depth : 0, deepest);
                int catalyst = 0;
                // Prefer the stage's own catalyst, then earlier ones, then later ones.
                foreach (int at in CatalystOrder(stage))
                {
                    ItemProto item = LDB.items.Select(Catalysts[at]);
                    // A catalyst must have a grid cell and must not be one of the recipe's inputs
                    // or products.
                    if (item?.GridIndex > 0 && Array.IndexOf(source.Items, item.ID) < 0 && Array.IndexOf(source.Results, item.ID) < 0)
                    {
                        catalyst = item.ID;
                        // An earlier catalyst keeps the stage, while a later one moves the copy to
                        // that later catalyst's tech.
                        stage = Math.Max(stage, at);
                        break;
                    }
                }
                if (catalyst == 0) { noCatalyst++; continue; }
                int[] items, counts, gained;
                Scale(source.Items, source.ItemCounts, source.ResultCounts, catalyst, out items, out counts, out gained);
                // Copies whose inputs, catalyst included, can all come from self-sustaining
                // production are not made.
                if (Array.TrueForAll(items, allowed.Contains)) { selfSupported++; continue; }
                // A taken id and full tabs both count toward noCell.
                if (LDB.recipes.Exist(IdBase + source.ID)) { noCell++; continue; }
                if (generated >= tabs.Length * CellsPerTab) { noCell++; continue; }

                // product is empty text when the first product has no item entry.
                string product = LDB.items.Select(source.Results[0])?.name ?? "", cat = LDB.items.Select(catalyst).name;
                string name = string.IsNullOrEmpty(source.name) ? product : source.name;
                // Copies fill the tabs in order, 14 per row across 7 rows, so copy number 99 lands
                // in tabs[1], row 1, column 2. Time and outputs both grow fourfold, so output per
                // second is unchanged while inputs per second drop to three quarters, plus the
                // catalyst.
                var copy = new RecipeProto
                {
                    ID = IdBase + source.ID,
                    Name = name + Lang.T(" (Catalysed)"),
                    Description = Lang.F("{0} {1} from three batches of the inputs and 1 {2}. The normal recipe makes {3} from the same inputs.\nRuns in the same building as the normal recipe.", gained[0], product, cat, source.ResultCounts[0] * Batches),
                    Type = source.Type, Handcraft = false, Explicit = true,
                    TimeSpend = source.TimeSpend * (Batches + 1),
                    Items = items, ItemCounts = counts, Results = (int[])source.Results.Clone(), ResultCounts = gained,
                    GridIndex = tabs[generated / CellsPerTab] * 1000 + (generated % CellsPerTab / 14 + 1) * 100 + generated % 14 + 1,
                    IconPath = Plugin.IconRoot + "cat/" + source.ID,
                    IconTag = "", NonProductive = source.NonProductive
                };
                // Kept so IconFor can take the copy's picture from its source.
                sources[source.ID] = source;
                made.Add(copy);
                // Uses the stage after any raise caused by the catalyst choice.
                byStage[stage].Add(copy.ID);
                generated++;
            }

            var stages = new TechProto[Catalysts.Length];
            for (int i = 0; i < stages.Length; i++)
            {
                string cat = LDB.items.Select(Catalysts[i])?.name ?? "a catalyst";
                // Each stage tech requires the previous one (0 for the first), gets its unlock
                // condition from its catalyst and unlocks the copies gathered for its stage.
                stages[i] = Plugin.NewTech(TechBase + i,
                    Lang.T(TechNames[i]),
                    Lang.F("Catalysed copies of recipes: three batches of the inputs and one catalyst give four batches of the products, in the same building. This stage covers recipes of its research level and uses {0} where the recipe does not already contain it.", cat),
                    Plugin.IconRoot + "tab-cat", i == 0 ? 0 : stages[i - 1].ID, Plugin.TechUnlocking(Catalysts[i]),
                    i + 1, byStage[i].ToArray(), new Vector2(x0 + i * dx, y));
            }
            // Copies are appended first, and Preload then receives firstId plus each copy's
            // offset.
            int firstId = Plugin.Append(LDB.recipes, made);
            Plugin.Insert(stages);
            int noIcon = 0;
            for (int i = 0; i < made.Count; i++)
            {
                made[i].Preload(firstId + i);
                if (made[i].iconSprite == null) noIcon++;
            }
            RecipeProto.InitRecipeItems();
            foreach (RecipeProto r in made)
            {
                // Each closure captures its own source id and resolves the picture only when
                // SetSprites calls it.
                int source = r.ID - IdBase;
                Mark(r, () => IconFor(source), "badge-cat");
            }
            Plugin.Log.LogInfo("Catalysed copies: " + generated + " of " + chosen.Count + " recipes (" + selfSupported + " could run on their own products, " + noCatalyst + " have no free catalyst, " + noCell + " no free id or cell); per stage " + byStage[0].Count + "/" + byStage[1].Count + "/" + byStage[2].Count + "/" + byStage[3].Count + "/" + byStage[4].Count + "; " + noIcon + " copies without icon");
        }
    }
}
