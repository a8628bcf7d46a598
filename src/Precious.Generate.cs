/*
 * Builds every gold and silver recipe and tech in one pass: the fixed chain, the hand-made and
 * fluid variants, and linked variants of other recipes in the table that take gold or silver
 * parts. A map from each input item to the items made from it is seeded from every existing recipe
 * and grows with each new one, so the loop check sees the recipes made earlier in the pass. Cells
 * come from per-group column counters or from a fixed list of free cells. The new recipes are
 * appended, the techs inserted, and each recipe is then preloaded with its slot, in the order of
 * made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OreEnrichment
{
    public static partial class Precious
    {
        // Adds the chain, the hand-made variants and the linked recipes with
        // their techs. Returns the ids of all recipes this mod uses, for the
        // board's enumeration to pass them by.
        internal static HashSet<int> Generate(int preciousTab, int moreTab, int enrichTab, float x0, float dx, float y, int afterCrushing, int afterEnrichment)
        {
            bool Exists(int item) { return LDB.items.Select(item) != null; }

            var mine = new HashSet<int>();
            var made = new List<RecipeProto>();
            var chain = Chain();
            var variants = Variants();
            // Reserved before anything is made, so Normal never picks a chain or variant id as the
            // recipe to copy.
            foreach (Alt alt in chain) mine.Add(alt.Id);
            foreach (Variant v in variants) mine.Add(v.Id);

            // Which items every recipe makes out of which, so that a new
            // recipe that would close a loop can be left out.
            var unlocks = new List<int>[TechNames.Length];
            // One list per tech, indexed like TechNames and the Tech field of Alt and Variant.
            for (int i = 0; i < unlocks.Length; i++) unlocks[i] = new List<int>();
            var makes = new Dictionary<int, HashSet<int>>();

            // A recipe's back-links, so that finding the recipes an item is made in finds it.
            void Link(int[] from, int[] to)
            {
                foreach (int f in from)
                {
                    if (!makes.TryGetValue(f, out HashSet<int> products)) makes[f] = products = new HashSet<int>();
                    foreach (int p in to) products.Add(p);
                }
            }

            // Null entries and recipes without items or results add no links.
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
                if (recipe?.Items != null && recipe.Results != null) Link(recipe.Items, recipe.Results);

            int missing = 0, taken = 0, loops = 0, noRoom = 0;

            // Column of each recipe within its group, in the order they come.
            var cols = new Dictionary<string, Dictionary<int, int>>();
            int Column(string group, int key)
            {
                if (!cols.TryGetValue(group, out Dictionary<int, int> c)) cols[group] = c = new Dictionary<int, int>();
                // The count is read before the insert, so a group's first key gets column 1 and
                // its second gets 2; a key seen before keeps its column.
                return c.TryGetValue(key, out int col) ? col : c[key] = c.Count + 1;
            }

            // Makes a variant out of its normal recipe and places it in the
            // cell the grid gives; false, and counted, where that fails.
            bool MakeVariant(Variant v, RecipeProto normal, Func<int> grid)
            {
                // The grid is called only after these three checks pass, so a candidate dropped
                // here takes no cell from the linked list.
                if (normal == null || !Make(v, normal.Items, normal.ItemCounts, normal.Results, normal.ResultCounts, out int[] items, out int[] counts, out int[] results, out int[] resultCounts)) { missing++; return false; }
                if (LDB.recipes.Exist(v.Id)) { taken++; return false; }
                // Runs against makes before this recipe's own links are added below.
                if (Catalysis.Reaches(makes, results, items)) { loops++; return false; }
                int cell = grid();
                if (cell == 0) { noRoom++; return false; }
                string name = LDB.items.Select(v.Product).name;
                // Type 0 keeps the normal type; time scales with the output batches, e.g. 60 with
                // BatchesOut 8 gives 480.
                var r = New(v.Id, name + Lang.T(v.Suffix), v.Type != 0 ? v.Type : (int)normal.Type, normal.TimeSpend * v.BatchesOut, items, counts, results, resultCounts, cell);
                r.NonProductive = normal.NonProductive;
                r.Handcraft = r.Type == normal.Type && normal.Handcraft;
                // A fluid extra, or one with no item, clears handcrafting.
                foreach (int extra in v.Extra) r.Handcraft &= !(LDB.items.Select(extra)?.IsFluid ?? true);
                int extraUnits = 0;
                var parts = new List<string>();
                for (int i = 0; i < v.Extra.Length; i++)
                {
                    // Make appends extras after the normal inputs and refuses one already among
                    // them, so this finds the extra's own entry.
                    int at = Array.IndexOf(items, v.Extra[i]);
                    extraUnits += counts[at];
                    parts.Add(counts[at] + " " + LDB.items.Select(v.Extra[i]).name);
                }
                // Example: normal counts {2,2} making 1, BatchesIn 4, BatchesOut 8, Per 6: inputs
                // total 16, Amount gives 3 ingots, 8 made against 4, so each extra unit gives (8 -
                // 4) / 3 = 1.33 more.
                r.Description = Lang.F("{0} {1} from {2} batches of the normal inputs and {3}. The normal recipe makes {4} from the same inputs.", resultCounts[0], name, v.BatchesIn, string.Join(Lang.T(" and "), parts.ToArray()), normal.ResultCounts[0] * v.BatchesIn)
                    + "\n" + Lang.F("Each extra unit gives {0} more {1}.", ((double)(resultCounts[0] - normal.ResultCounts[0] * v.BatchesIn) / extraUnits).ToString("0.##", CultureInfo.InvariantCulture), name);
                // Linked only once made, so later candidates' loop checks see it.
                Link(items, results);
                // Read by IconFor when the product item has no icon.
                copied[r.ID] = normal;
                Mark(r, v.Product, v.Badge);
                made.Add(r);
                unlocks[v.Tech].Add(r.ID);
                return true;
            }

            foreach (Alt a in chain)
            {
                // Every input and output must exist in the item table.
                bool ok = true; foreach (int item in a.In) ok &= Exists(item); foreach (int item in a.Out) ok &= Exists(item);
                if (!ok) { missing++; continue; }
                if (LDB.recipes.Exist(a.Id)) { taken++; continue; }
                bool enrichmentTab = OnEnrichmentTab(a);
                int col = Column(enrichmentTab ? "wash" : "chain", a.Id);
                // Washing ids are 9607 + ore index, so 9608 - 9601 - 6 gives ore 1.
                string name = enrichmentTab ? Lang.F("{0} Ore Seawater Washing", Lang.T(Tables.OreNames[a.Id - ChainBase - 6])) : Lang.T(a.Name);
                // Grid index is tab * 1000 + row * 100 + column; tab 3, row 1, second in its group
                // gives 3102. The Col field is not read; Column numbers by order.
                var r = New(a.Id, name, a.Type, a.Time, a.In, a.InN, a.Out, a.OutN, (enrichmentTab ? enrichTab : preciousTab) * 1000 + a.Row * 100 + col);
                r.Description = Lang.T(Describe(a.Id));
                // Only single-input smelting can be handcrafted, and only while recipe 3 exists
                // and is itself handcraftable.
                r.Handcraft = a.Type == Tables.Smelt && a.In.Length == 1 && LDB.recipes.Select(3) != null && LDB.recipes.Select(3).Handcraft;
                Link(a.In, a.Out);
                if (a.Badge != null) Mark(r, a.Out[0], a.Badge);
                made.Add(r); unlocks[a.Tech].Add(r.ID);
            }
            foreach (Variant v in variants)
            {
                bool ok = Exists(v.Product); foreach (int extra in v.Extra) ok &= Exists(extra);
                // A null normal is counted as missing by MakeVariant.
                RecipeProto normal = ok ? Normal(v, mine) : null;
                int tab = v.Tab == 1 ? enrichTab : preciousTab;
                // Rows 2 to 4 share one group per tab, keyed by product, so a part's dust, ingot
                // and combined variants share a column.
                MakeVariant(v, normal, () => tab * 1000 + v.Row * 100 + Column(v.Tab + ":" + (v.Row >= 2 && v.Row <= 4 ? 2 : v.Row), v.Product));
            }

            // The free cells for the linked recipes: rows 5 to 7 of the
            // precious tab, then the other tab, fourteen columns each.
            var cells = new List<int>();
            // Three rows here and seven below, fourteen columns each: 140 cells.
            for (int row = 5; row <= 7; row++) for (int col = 1; col <= 14; col++) cells.Add(preciousTab * 1000 + row * 100 + col);
            for (int row = 1; row <= 7; row++) for (int col = 1; col <= 14; col++) cells.Add(moreTab * 1000 + row * 100 + col);
            var candidates = new List<KeyValuePair<RecipeProto, Variant>>();
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                // The mod's own ids and recipes with no place on a tab are passed by.
                if (recipe?.Items == null || recipe.Results == null || recipe.Results.Length == 0 || recipe.GridIndex < 1101 || mine.Contains(recipe.ID)) continue;
                // The row digit must be 1 to 8 and the column nonzero: 1205 passes, 1200 does not.
                if (recipe.GridIndex % 1000 / 100 < 1 || recipe.GridIndex % 1000 / 100 > 8 || recipe.GridIndex % 100 == 0) continue;
                if (recipe.Type == ERecipeType.Fractionate || recipe.Type == ERecipeType.Exchange || recipe.Type == ERecipeType.PhotonStore || recipe.Type == ERecipeType.None) continue;
                var item = LDB.items.Select(recipe.Results[0]);
                if (item == null) continue;
                // Rule gives null for core parts, the chain's items, recipes without gold or
                // silver parts, or recipes with too many icons.
                var rule = Rule(recipe.ID, item.ID, recipe.Items, item.CanBuild, recipe.Results.Length);
                // Only the first extra is checked here; MakeVariant checks the rest.
                if (rule != null && Exists(rule.Extra[0])) candidates.Add(new KeyValuePair<RecipeProto, Variant>(recipe, rule));
            }
            // Electronics (tech 1) fill cells before buildings (tech 2), then by grid index and
            // id, so cells go out in a fixed order.
            candidates.Sort((a, b) => a.Value.Tech != b.Value.Tech ? a.Value.Tech.CompareTo(b.Value.Tech) : a.Key.GridIndex != b.Key.GridIndex ? a.Key.GridIndex.CompareTo(b.Key.GridIndex) : a.Key.ID.CompareTo(b.Key.ID));
            int next = 0;
            int linked = 0;
            // Hands out cells in order; once all 140 are taken it returns 0, counted as no room.
            foreach (KeyValuePair<RecipeProto, Variant> c in candidates) if (MakeVariant(c.Value, c.Key, () => next < cells.Count ? cells[next++] : 0)) linked++;

            // The tech each of the four techs also needs.
            int[] gates =
            {
                Plugin.TechUnlocking(Tables.Acid),
                Plugin.TechUnlocking(1303),
                Plugin.TechUnlocking(1303),
                Gate(Nitric, HCl, Ammonia, Oxygen)
            };
            var techs = new List<TechProto>();
            for (int i = 0; i < TechNames.Length; i++)
            {
                // A tech with no recipes is left out, and the next tech links to the one before
                // it.
                if (unlocks[i].Count == 0) continue;
                // Tech 3 follows the enrichment tech; the others the latest one made before them,
                // else the crushing tech: 1982 follows 1981, or 1980 when 1981 has no recipes.
                int prev = i == 3 ? afterEnrichment : techs.Count > 0 ? techs[techs.Count - 1].ID : afterCrushing;
                // Tech i gets id TechBase + i and sits at x0 + i * dx, e.g. tech 2 at x0 + 2 * dx.
                TechProto tech = Plugin.NewTech(TechBase + i, Lang.T(TechNames[i]), Lang.T(TechDescs[i]), Plugin.IconRoot + (i == 3 ? "tab" : "tab-precious"), prev, gates[i], i + 2, unlocks[i].ToArray(), new Vector2(x0 + i * dx, y));
                techs.Add(tech);
            }
            // Append returns the first slot; each made recipe is preloaded with firstId plus its
            // position in made, so that order must not change in between.
            int firstId = Plugin.Append(LDB.recipes, made);
            Plugin.Insert(techs.ToArray());
            for (int i = 0; i < made.Count; i++) made[i].Preload(firstId + i);

            // Recipes left without an icon are reported.
            var noPicture = new List<string>();
            // Checked after preloading, which is where the sprites are set.
            foreach (RecipeProto r in made) if (r.iconSprite == null) noPicture.Add(r.ID + " " + r.Name);
            if (noPicture.Count > 0) Plugin.Log.LogWarning("Gold and silver recipes without a picture: " + string.Join(", ", noPicture.ToArray()));

            Plugin.Log.LogInfo("Gold and silver: " + made.Count + " recipes (" + linked + " of " + candidates.Count + " recipes with electronic parts) and " + techs.Count + " techs; " + missing + " left out (no such item or normal recipe here), " + taken + " ids taken, " + loops + " would close a loop, " + noRoom + " no free cell");
            // Adds the linked ids, RuleBase plus the copied id, to the chain and variant ids.
            foreach (RecipeProto r in made) mine.Add(r.ID);
            return mine;
        }

        // The latest of the techs that unlock the given items.
        static int Gate(params int[] items)
        {
            // Zero until a tech is found; returned as zero when none of the items has one.
            int pick = 0;
            foreach (int item in items)
            {
                int tech = Plugin.TechUnlocking(item);
                TechProto p = tech > 0 ? LDB.techs.Select(tech) : null;
                // Keeps the tech placed furthest right; on a tie the earlier item stays.
                if (p != null && (pick == 0 || p.Position.x > LDB.techs.Select(pick).Position.x)) pick = tech;
            }
            return pick;
        }

        // The chain's own notes.
        static string Describe(int id)
        {
            // Offsets 0 to 5 are the chain's own steps; every washing, from offset 6 on, shares
            // the default note.
            switch (id - ChainBase)
            {
                case 0: return "Copper dust refined in sulfuric acid gives as much copper as smelting, and anode slime besides.";
                case 1: return "Sulfuric acid dissolves the copper left in the slime; gold and silver stay behind as dust.";
                case 2: return "Gold dust smelted into ingots.";
                case 3: return "Silver dust smelted into ingots.";
                case 4: return "Nitric acid parts silver from gold: more of both from the same slime than sulfuric acid gives.";
                case 5: return "Gold dust refined by electrolysis in hydrochloric acid: three ingots from two dust.";
                default: return "Washing with seawater gives as much dust as washing with water, and salt besides.";
            }
        }

        // The normal recipe a variant copies: the lowest id that makes the
        // product, among the single-ore recipes for the fluid variants.
        static RecipeProto Normal(Variant v, HashSet<int> mine)
        {
            RecipeProto pick = null;
            foreach (RecipeProto r in LDB.recipes.dataArray)
                if (r?.Results != null && r.Items != null && r.Results.Length > 0 && r.Results[0] == v.Product && !mine.Contains(r.ID) && r.ID < Catalysis.IdBase && (r.ID < Tables.CrushBase || r.ID >= 9701) && (v.Ore != 0 ? r.Items.Length == 1 && r.Items[0] == v.Ore : r.GridIndex >= 1101) && (pick == null || r.ID < pick.ID)) pick = r;
            return pick;
        }

        // A recipe's icon: that of its item, else that of the normal recipe
        // it copies.
        internal static Sprite IconFor(int recipeId)
        {
            // Null when the recipe has no entry in plain or its item is gone; the copied recipe's
            // icon is then tried.
            Sprite icon = plain.TryGetValue(recipeId, out int item) ? LDB.items.Select(item)?.iconSprite : null;
            if (icon == null && copied.TryGetValue(recipeId, out RecipeProto normal)) icon = normal.iconSprite;
            return icon;
        }

        // A bare recipe with the given items and place.
        internal static RecipeProto New(int id, string name, int type, int time, int[] items, int[] counts, int[] results, int[] resultCounts, int grid)
        {
            // Starts with no description, no icon and no handcrafting; callers fill these in.
            var r = new RecipeProto { ID = id, Name = name, Description = "", Type = (ERecipeType)type, Handcraft = false, Explicit = true, TimeSpend = time, Items = items, ItemCounts = counts, Results = results, ResultCounts = resultCounts, GridIndex = grid, IconPath = "", IconTag = "" };
            r.NonProductive = false;
            return r;
        }

        // Gives a recipe the icon of an item and a badge.
        internal static void Mark(RecipeProto r, int item, string badge)
        {
            // Recorded before Catalysis.Mark, whose lambda calls IconFor and reads this entry.
            plain[r.ID] = item;
            r.IconPath = Plugin.IconRoot + "pv/" + r.ID;
            Catalysis.Mark(r, () => IconFor(r.ID), badge);
        }

        // Makes every item look up its recipes again.
        internal static void RefreshItemRecipes()
        {
            MethodInfo find = AccessTools.Method(typeof(ItemProto), "FindRecipes");
            // The cached list is cleared before FindRecipes, reached by reflection, so the rebuilt
            // list takes in the new recipes.
            foreach (ItemProto item in LDB.items.dataArray) if (item != null) { item.recipes = null; find.Invoke(item, null); }
        }
    }
}
