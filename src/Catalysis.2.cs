/*
 * Builds catalysed copies of existing recipes and the staged techs that unlock them, then gives
 * those copies badged icons in the game's lists. Generate reads the tech tree to find each
 * recipe's research depth and maps that depth to one of five stages through Stage. For each
 * candidate it picks a catalyst, builds the copy's amounts with Scale, and rejects loops through
 * Reaches, then appends the copies and techs to the game's data. Mark records each copy's picture
 * and badge so the IconSet.Create patches can replace the plain picture with a badged one once the
 * atlas exists. The picker and replicator refresh patches then lay badge images over the grid
 * cells of every marked recipe shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace OreEnrichment
{
    public static class Catalysis
    {
        // Recipe ids are IdBase + the id of the original.
        public const int IdBase = 10000;
        // Only originals up to this id get copies.
        public const int MaxSourceId = 1999;
        // Tech ids 1975..1979.
        public const int TechBase = 1975;
        // A copy takes three batches of the inputs and one catalyst, and gives four batches
        // of the products.
        public const int Batches = 3;
        /// <summary>
        /// With Batches 3 and Gain 4, a copy yields four thirds of the products per input. For
        /// example, an original taking 2 ore for 1 ingot becomes 6 ore plus one catalyst for 4
        /// ingots.
        /// </summary>
        public const int Gain = 4;
        // 14 columns by 7 rows per tab.
        public const int CellsPerTab = 98;

        // Inputs, then the catalyst every copy carries.
        public static void Scale(int[] items, int[] counts, int[] resultCounts, int catalyst,
            out int[] items2, out int[] counts2, out int[] resultCounts2)
        {
            // Items and counts get one extra slot at the end for the catalyst; counts is read with
            // the items' indices, so it must be at least as long. Example: items {a, b}, counts
            // {1, 2}, results {1} and catalyst c give items {a, b, c}, counts {3, 6, 1} and
            // results {4}.
            items2 = new int[items.Length + 1];
            counts2 = new int[items.Length + 1];
            for (var i = 0; i < items.Length; i++)
            {
                items2[i] = items[i];
                counts2[i] = counts[i] * Batches;
            }
            items2[items.Length] = catalyst;
            counts2[items.Length] = 1;
            resultCounts2 = new int[resultCounts.Length];
            for (var i = 0; i < resultCounts.Length; i++) resultCounts2[i] = resultCounts[i] * Gain;
        }

        // Do the given items lead, through what they are used to make, to one of the targets?
        public static bool Reaches(Dictionary<int, HashSet<int>> makes, IEnumerable<int> from, ICollection<int> targets)
        {
            // Depth-first walk over the makes graph, starting from every item in from. Seen skips
            // items already reached, so cycles in the graph end the walk instead of repeating.
            // Start items are tested too, so a result that is also an input returns true at once;
            // items without an entry in makes are dead ends, and an empty from returns false.
            var seen = new HashSet<int>();
            var stack = new Stack<int>(from);
            while (stack.Count > 0)
            {
                var id = stack.Pop();
                if (!seen.Add(id)) continue;
                if (targets.Contains(id)) return true;
                if (makes.TryGetValue(id, out var next))
                    foreach (var n in next) stack.Push(n);
            }
            return false;
        }

        /// <summary>
        /// One catalyst per stage, in stage order. Stage returns indices into this array and
        /// Generate makes one tech per entry, so its length sets the stage count; TechNames is read
        /// with the same index and needs at least as many entries.
        /// </summary>
        public static readonly int[] Catalysts = { 1114, 1120, 1123, 1124, 1127 };
        static readonly string[] TechNames =
        {
            "Catalysis I", "Catalysis II", "Catalysis III", "Catalysis IV", "Catalysis V"
        };

        // Which copy belongs to which original, and which badge it carries.
        static readonly Dictionary<int, RecipeProto> sources = new Dictionary<int, RecipeProto>();
        static readonly Dictionary<int, Sprite> icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Badge name per copy's recipe id, filled by Mark. DrawBadges uses it both to decide which
        /// shown recipes get a badge and to choose the picture.
        /// </summary>
        static readonly Dictionary<int, string> badgeOf = new Dictionary<int, string>();

        // The original's picture, or its first product's, cached per original.
        internal static Sprite IconFor(int sourceId)
        {
            if (icons.TryGetValue(sourceId, out var icon)) return icon;
            sources.TryGetValue(sourceId, out var s);
            // The result is stored in icons even when null, so each original is looked up only
            // once.
            return icons[sourceId] = s?.iconSprite ?? LDB.items.Select(s != null ? s.Results[0] : 0)?.iconSprite;
        }

        // Plain pictures while the atlas is built, badged ones afterwards.
        static readonly List<KeyValuePair<RecipeProto, Func<Sprite>>> marked = new List<KeyValuePair<RecipeProto, Func<Sprite>>>();
        static readonly Dictionary<int, Sprite> badged = new Dictionary<int, Sprite>();
        /// <summary>
        /// Registers a copy for both icon swaps. The picture is passed as a function so it is
        /// resolved when the atlas patches run, not when marking; the badge name is kept by recipe
        /// id.
        /// </summary>
        internal static void Mark(RecipeProto r, Func<Sprite> picture, string badge)
        {
            badgeOf[r.ID] = badge;
            marked.Add(new KeyValuePair<RecipeProto, Func<Sprite>>(r, picture));
        }
        /// <summary>
        /// Writes each marked recipe's private _iconSprite field through Harmony's Traverse. With
        /// withBadge, the badged sprite is made once per recipe id and kept in badged, so later
        /// atlas builds reuse it; a null picture is written as null without a badge.
        /// </summary>
        static void SetSprites(bool withBadge)
        {
            foreach (var m in marked)
            {
                var r = m.Key;
                var icon = m.Value();
                if (withBadge && icon != null)
                {
                    if (!badged.TryGetValue(r.ID, out var b)) badged[r.ID] = b = Plugin.Badged(icon, badgeOf[r.ID]);
                    icon = b;
                }
                Traverse.Create(r).Field("_iconSprite").SetValue(icon);
            }
        }
        /// <summary>
        /// Prefix and postfix on the same IconSet.Create call: the copies carry plain pictures
        /// during the call and badged ones after it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(IconSet), "Create")]
        static void BeforeAtlas() => SetSprites(false);
        [HarmonyPostfix, HarmonyPatch(typeof(IconSet), "Create")]
        static void AfterAtlas()
        {
            // A failure while badging is logged and does not stop the atlas setup. Copies handled
            // before the failure keep their badged sprite; the rest keep the plain one set by the
            // prefix.
            try { SetSprites(true); }
            catch (Exception e) { Plugin.Log.LogWarning("Badged recipes keep plain pictures: " + e.Message); }
        }

        // Badge images per grid, reused between refreshes.
        static readonly Dictionary<RectTransform, List<Image>> overlays = new Dictionary<RectTransform, List<Image>>();
        /// <summary>
        /// Puts a badge in the top-left corner of each shown cell whose recipe is in badgeOf.
        /// Images are pooled per grid, new ones are made only when the pool runs out, and leftovers
        /// are hidden rather than destroyed. The cell comes from the GridIndex digits: for 2207,
        /// col = 7 - 1 = 6 and row = 2 - 1 = 1, so the badge sits at (279, -49), with 46 units per
        /// cell and a 3-unit inset.
        /// </summary>
        static void DrawBadges(RectTransform grid, RecipeProto[] shown)
        {
            if (grid == null || shown == null) return;
            if (!overlays.TryGetValue(grid, out var pool)) overlays[grid] = pool = new List<Image>();
            var n = 0;
            foreach (var p in shown)
            {
                if (p == null || !badgeOf.TryGetValue(p.ID, out var sprite)) continue;
                if (n == pool.Count)
                {
                    var o = new GameObject("catalysis-badge", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
                    o.transform.SetParent(grid, false);
                    // Pivot and anchors sit at the top-left corner, so anchoredPosition counts
                    // from the grid's top-left and a negative y moves down.
                    var r = o.rectTransform; r.pivot = r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
                    o.rectTransform.sizeDelta = new Vector2(40f, 40f);
                    // Clicks still go to the icons.
                    o.raycastTarget = false;
                    pool.Add(o);
                }
                var col = (p.GridIndex % 100) - 1;
                var row = (p.GridIndex % 1000 / 100) - 1;
                pool[n].sprite = Plugin.Icon(sprite);
                pool[n].rectTransform.anchoredPosition = new Vector2(col * 46 + 3, -row * 46 - 3);
                pool[n].gameObject.SetActive(true);
                n++;
            }
            for (var i = n; i < pool.Count; i++) pool[i].gameObject.SetActive(false);
        }
        /// <summary>
        /// In the picker the badges are parented straight to its icon image. protoArray is the
        /// picker's private array of shown recipes, which Harmony injects by its field name.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(UIRecipePicker), "RefreshIcons")]
        static void PickerBadges(UIRecipePicker __instance, RecipeProto[] ___protoArray)
            => DrawBadges(__instance.iconImage?.rectTransform, ___protoArray);
        /// <summary>
        /// In the replicator the badges go on the layer from Above, not on the background itself,
        /// so they sit after the icons among siblings.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(UIReplicatorWindow), "RefreshRecipeIcons")]
        static void ReplicatorBadges(UIReplicatorWindow __instance, RecipeProto[] ___recipeProtoArray)
            => DrawBadges(Above(__instance.recipeBg?.rectTransform, __instance.recipeIcons?.transform), ___recipeProtoArray);

        // A panel placed right after the icons, over the same area as the grid, so the
        // badges are drawn in front of them.
        static readonly Dictionary<RectTransform, RectTransform> layers = new Dictionary<RectTransform, RectTransform>();
        /// <summary>
        /// Keeps one layer per background and makes a new one when Unity reports the old one
        /// destroyed. Without icons or an icons parent it returns the background itself. On every
        /// refresh it moves the layer to just after the icons, because later siblings are drawn on
        /// top, and copies the background's layout again.
        /// </summary>
        static RectTransform Above(RectTransform bg, Transform icons)
        {
            if (bg == null || icons == null || icons.parent == null) return bg;
            if (!layers.TryGetValue(bg, out var layer) || layer == null)
            {
                layer = new GameObject("catalysis-badges", typeof(RectTransform)).transform as RectTransform;
                layer.SetParent(icons.parent, false);
                layers[bg] = layer;
            }
            layer.SetSiblingIndex(icons.GetSiblingIndex() + 1);
            layer.localScale = Vector3.one;
            layer.localRotation = Quaternion.identity;
            if (bg.parent == layer.parent)
            {
                layer.anchorMin = bg.anchorMin; layer.anchorMax = bg.anchorMax;
                layer.pivot = bg.pivot; layer.sizeDelta = bg.sizeDelta;
                layer.anchoredPosition = bg.anchoredPosition;
            }
            // Under another parent the panel is placed at the grid's world position.
            else
            {
                layer.anchorMin = layer.anchorMax = new Vector2(0.5f, 0.5f);
                layer.pivot = bg.pivot;
                layer.sizeDelta = bg.rect.size;
                layer.position = bg.position;
            }
            // Only the local z is reset to 0; x and y keep the placement above.
            var q = layer.localPosition; layer.localPosition = new Vector3(q.x, q.y, 0f);
            return layer;
        }

        /// <summary>
        /// Splits depths 0 to deepest evenly into as many stages as there are catalysts, then
        /// clamps the result. With five catalysts and deepest 9: depth 0 gives 0, depth 4 gives 20
        /// / 10 = 2, and depth 9 gives 45 / 10 = 4.
        /// </summary>
        public static int Stage(int depth, int deepest)
            => Math.Max(0, Math.Min(Catalysts.Length - 1, depth * Catalysts.Length / (deepest + 1)));

        // Makes the catalysed copies and the techs that unlock them by stage, and adds both
        // to the game.
        internal static void Generate(HashSet<int> skip, int[] tabs, float x0, float dx, float y)
        {
            // Research depth of each tech, by the chain of prerequisites.
            var techDepth = new Dictionary<int, int>();
            // Memoised recursion: a tech's depth is one more than its deepest prerequisite,
            // explicit or implicit, or 0 if it has none. A null tech counts as 0.
            int Depth(TechProto t)
            {
                if (t == null) return 0;
                if (techDepth.TryGetValue(t.ID, out var d)) return d;
                techDepth[t.ID] = 0; // a cycle in the save's own techs must not recurse forever
                return techDepth[t.ID] = new[] { t.PreTechs, t.PreTechsImplicit }
                    .Where(a => a != null).SelectMany(a => a)
                    .Select(i => Depth(LDB.techs.Select(i)) + 1).DefaultIfEmpty(0).Max();
            }
            // Depth of each recipe's earliest unlocking tech, kept apart from the techs' depths.
            var recipeDepth = new Dictionary<int, int>();
            var deepest = 0;
            foreach (var tech in LDB.techs.dataArray)
            {
                // Only page 0 techs that unlock recipes count, both for deepest and for recipe
                // depths. A recipe unlocked by several such techs takes the smallest depth.
                if (tech?.UnlockRecipes == null || tech.UnlockRecipes.Length == 0 || tech.page != 0) continue;
                var d = Depth(tech);
                deepest = Math.Max(deepest, d);
                foreach (var id in tech.UnlockRecipes)
                    recipeDepth[id] = recipeDepth.TryGetValue(id, out var u) ? Math.Min(u, d) : d;
            }

            // What each item is used to make.
            var makes = new Dictionary<int, HashSet<int>>();
            // Adds an edge from one input item to every result item; the set merges duplicates.
            void Edge(int from, int[] to)
            {
                if (!makes.TryGetValue(from, out var s)) makes[from] = s = new HashSet<int>();
                foreach (var t in to) s.Add(t);
            }
            foreach (var r in LDB.recipes.dataArray)
                if (r?.Items != null && r.Results != null)
                    foreach (var i in r.Items) Edge(i, r.Results);

            var candidates = new List<RecipeProto>();
            foreach (var r in LDB.recipes.dataArray)
            {
                // Items + Results + 1 must fit in 7 slots, the extra one being the catalyst that
                // Scale appends. A GridIndex below 1101, the first cell of the first tab in the
                // tab * 1000 + row * 100 + col scheme, excludes recipes with no place in the
                // lists.
                if (r == null || skip.Contains(r.ID) || r.ID > MaxSourceId || r.GridIndex < 1101
                    || r.NonProductive || !r.productive || r.Items == null || r.Items.Length == 0
                    || r.Results == null || r.Results.Length == 0 || r.Items.Length + r.Results.Length + 1 > 7
                    || r.Type == ERecipeType.Fractionate || r.Type == ERecipeType.Exchange
                    || r.Type == ERecipeType.PhotonStore || r.Type == ERecipeType.None) continue;
                // Recipes with buildable or unknown results get no copy.
                bool ore = false; foreach (var o in r.Results) { var i = LDB.items.Select(o); ore |= i == null || i.CanBuild; }
                if (!ore) candidates.Add(r);
            }
            // In the game's own list order: by tab and cell.
            candidates.Sort((a, b) => a.GridIndex != b.GridIndex ? a.GridIndex.CompareTo(b.GridIndex) : a.ID.CompareTo(b.ID));

            // Copy ids per stage, read later when the techs are made. Batch holds the copies in
            // placement order, and that order decides their cells; the four counters only feed the
            // log line.
            var assigned = new List<int>[Catalysts.Length];
            for (var i = 0; i < assigned.Length; i++) assigned[i] = new List<int>();
            var batch = new List<RecipeProto>();
            var made = 0;
            var loops = 0;
            var noCatalyst = 0;
            var noRoom = 0;

            foreach (var r in candidates)
            {
                // A recipe not unlocked by any counted tech takes depth 0 and so lands in stage 0.
                var s = Stage(recipeDepth.TryGetValue(r.ID, out var t) ? t : 0, deepest);
                var cat = 0;
                // The stage's catalyst, or an earlier one, that the recipe neither uses nor makes.
                for (var s2 = s; s2 >= 0 && cat == 0; s2--)
                {
                    var c = LDB.items.Select(Catalysts[s2]);
                    // A catalyst must exist, have a grid place, and be neither an input nor a
                    // result. The search walks down from the recipe's stage, so stage 0 recipes
                    // can only use the first catalyst.
                    if (c != null && c.GridIndex > 0 && Array.IndexOf(r.Items, c.ID) < 0 && Array.IndexOf(r.Results, c.ID) < 0)
                        cat = c.ID;
                }
                if (cat == 0) { noCatalyst++; continue; }
                Scale(r.Items, r.ItemCounts, r.ResultCounts, cat,
                    out var items, out var counts, out var resultCounts);
                // A copy whose products lead back to its own inputs would close a loop.
                if (Reaches(makes, r.Results, items)) { loops++; continue; }

                var name = LDB.items.Select(r.Results[0])?.name ?? "";
                var cat2 = LDB.items.Select(cat).name;
                // An id already in use, or every cell of the given tabs filled, counts as no room.
                // With two tabs, only the first 196 accepted copies fit.
                if (LDB.recipes.Exist(IdBase + r.ID)) { noRoom++; continue; }
                if (batch.Count >= tabs.Length * CellsPerTab) { noRoom++; continue; }
                // TimeSpend is four times the original's. Cells fill row by row, 14 per row and 98
                // per tab: the 21st copy (batch.Count 20) gets tabs[0] * 1000 + 2 * 100 + 7, which
                // is row 2, column 7.
                var r2 = new RecipeProto
                {
                    ID = IdBase + r.ID,
                    Name = (string.IsNullOrEmpty(r.name) ? name : r.name) + Lang.T(" (Catalysed)"),
                    Description = Lang.F("{0} {1} from three batches of the inputs and 1 {2}. The normal recipe makes {3} from the same inputs.\nRuns in the same building as the normal recipe.",
                        resultCounts[0], name, cat2, r.ResultCounts[0] * Batches),
                    Type = r.Type, Handcraft = false, Explicit = true,
                    TimeSpend = r.TimeSpend * 4,
                    Items = items, ItemCounts = counts,
                    Results = (int[])r.Results.Clone(), ResultCounts = resultCounts,
                    GridIndex = tabs[batch.Count / CellsPerTab] * 1000
                                + (batch.Count % CellsPerTab / 14 + 1) * 100 + batch.Count % 14 + 1,
                    IconPath = "BUGOreEnrichment/cat/" + r.ID, // a handle, unique per copy
                    IconTag = "",
                    NonProductive = false,
                };
                // Sources lets IconFor find the original. The catalyst gains edges to this copy's
                // results, so later candidates that lead back to it are caught by Reaches. The
                // copy is filed under its depth stage s, even when its catalyst came from an
                // earlier stage.
                sources[r.ID] = r;
                batch.Add(r2);
                Edge(cat, r.Results);
                assigned[s].Add(r2.ID);
                made++;
            }
            // Each stage's tech has the previous stage's tech as prerequisite (the first has
            // none), unlocks that stage's copies, and is placed at x0 + i * dx on row y.
            var techs = new TechProto[Catalysts.Length];
            for (var i = 0; i < techs.Length; i++)
            {
                var c = LDB.items.Select(Catalysts[i])?.name ?? "a catalyst";
                techs[i] = Plugin.NewTech(TechBase + i, Lang.T(TechNames[i]),
                    Lang.F("Catalysed copies of recipes: three batches of the inputs and one catalyst give four batches of the products, in the same building. This stage covers recipes of its research level and uses {0} where the recipe does not already contain it.", c),
                    "BUGOreEnrichment/tab-cat", i == 0 ? 0 : techs[i - 1].ID, Plugin.TechUnlocking(Catalysts[i]), i + 1, assigned[i].ToArray(),
                    new Vector2(x0 + i * dx, y));
            }
            // Append returns the first index given to the batch, and each copy is preloaded with
            // its own index in order. RecipeProto.InitRecipeItems runs once, after all copies are
            // preloaded.
            var baseId = Plugin.Append(LDB.recipes, batch);
            Plugin.Insert(techs);
            var missing = 0;
            for (var i = 0; i < batch.Count; i++)
            {
                batch[i].Preload(baseId + i);
                if (batch[i].iconSprite == null) missing++;
            }
            RecipeProto.InitRecipeItems();
            foreach (var r2 in batch)
            {
                // Source is a fresh local in each iteration, so every closure keeps its own
                // original's id.
                var source = r2.ID - IdBase;
                Mark(r2, () => IconFor(source), "badge-cat");
            }
            // The per-stage counts are read at fixed indices 0 to 4, which matches the five
            // catalysts.
            Plugin.Log.LogInfo("Catalysed copies: " + made + " of " + candidates.Count
                + " recipes (" + loops + " would close a loop, " + noCatalyst + " have no free catalyst, "
                + noRoom + " no free id or cell); per stage "
                + assigned[0].Count + "/" + assigned[1].Count + "/" + assigned[2].Count
                + "/" + assigned[3].Count + "/" + assigned[4].Count + "; " + missing + " copies without icon");
        }
    }
}
