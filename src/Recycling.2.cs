/*
 * Builds Dark Fog recycling recipes and techs at load time. Costs prices every item from the
 * game's recipes by repeated relaxation. Groups collects ammunition families and fixed item
 * catalogues into groups laid out in rows of three slots. Plan cuts each group into up to three
 * levels and sizes drop inputs and item outputs from those prices. GenerateLevels runs these steps
 * in order, walks the plan giving each level consecutive recipe and tech ids, chains each level's
 * tech to the previous level of the same group, and appends what is kept to the game databases;
 * Generate inserts the root tech that first levels require.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;

namespace OreEnrichment
{
    public static class Recycling
    {
        /// <summary>
        /// First recipe id; level n of the plan gets recipe Base + n and tech LevelTechBase + n.
        /// </summary>
        public const int Base = 9656;
        /// <summary>
        /// Upper bound on plan levels that can receive a recipe; later levels are left out and
        /// counted in the log.
        /// </summary>
        public const int Count = 44;
        /// <summary>
        /// AmmoGroups puts items with the same Key in one family and reads Grid as a row (the
        /// hundreds) and a column (the rest).
        /// </summary>
        public class Ammo { public int Id, Grid, Key; }
        /// <summary>
        /// Parallel arrays: InN[i] is the count of In[i] and OutN[i] the count of Out[i]; Type is
        /// the game recipe type, passed on to the generated recipe.
        /// </summary>
        public class Recipe { public int[] In, InN, Out, OutN; public int Type; }
        /// <summary>
        /// Main items are spread over the levels, and Bonus items only fill the last level. Arrange
        /// sets Row and Slot, and First is the displayed number of the group's first level when a
        /// catalogue is split into several groups.
        /// </summary>
        public class Group { public string Name; public int Source, Row, Slot, First = 1; public List<int> Main = new List<int>(); public List<int> Bonus = new List<int>(); }
        /// <summary>
        /// Shown continues numbering across split sets: a second set with First 4 shows its level 2
        /// as 5.
        /// </summary>
        public class Level { public Group Group; public int Number, InN, Hardest, Type; public int[] Out, OutN; public int Shown { get { return Group.First + Number - 1; } } }

        /// <summary>
        /// TechId is the root tech, level techs take ids upward from LevelTechBase, and no group
        /// gets more than MaxLevels levels.
        /// </summary>
        public const int TechId = 1984, LevelTechBase = 1850, MaxLevels = 3;
        /// <summary>
        /// Drop item used as input by the n-th ammo family, in the order AmmoGroups sorts them; the
        /// array's length caps the number of families.
        /// </summary>
        public static readonly int[] AmmoSources = { 5201, 5202, 5203, 5204, 5206, 5205 };
        /// <summary>
        /// Value of one drop in price units; Plan divides by it to size a level's input count and
        /// uses 20 for an unlisted source.
        /// </summary>
        public static readonly Dictionary<int, double> DropWorth = new Dictionary<int, double>
            { {5201, 20}, {5202, 25}, {5203, 30}, {5204, 40}, {5205, 60}, {5206, 3} };
        /// <summary>
        /// Costs starts from these prices and never changes them: the drops plus one extra item.
        /// </summary>
        public static readonly Dictionary<int, double> FixedCosts = DropWorth.Concat(new[] { new KeyValuePair<int, double>(1208, 8) }).ToDictionary(p => p.Key, p => p.Value);
        /// <summary>
        /// Catalogue item lists; Groups drops ids that are absent from the item list and sorts the
        /// rest by cost.
        /// </summary>
        public static readonly int[] Dyson = { 1501, 1125, 1502, 1503, 2311, 2312 };
        public static readonly int[] Units = { 5101, 5102, 5103, 5111, 5112 };
        public static readonly int[] Power = { 2206, 2213, 2211, 2208, 2210, 6261, 6221 };
        public static readonly int[] Buildings = { 2318, 2319, 3006 };

        /// <summary>
        /// Folds ammo and bomb types into one family key. A nonzero ammo type is its own key, a
        /// bomb type b with no ammo type becomes 100 + b (bomb type 2 gives 102), and neither gives
        /// 0, which AmmoGroups ignores.
        /// </summary>
        public static int Key(int ammoType, int bombType)
        {
            if (ammoType == 0) return bombType == 0 ? 0 : 100 + bombType;
            return ammoType;
        }

        public static Dictionary<int, double> Costs(
            IList<Recipe> recipes, IDictionary<int, double> fixedCosts, Dictionary<int, int> types)
        {
            /* Every item costs as much as its cheapest recipe; a recipe is worth what it costs to
               make, split between what it yields. Inputs no recipe makes cost 1; passes repeat
               until no price drops, at most 200 times. */
            var costs = new Dictionary<int, double>(fixedCosts);
            // Items that some recipe makes; only inputs outside this set, and without a fixed
            // price, get the default price of 1.
            var outputs = new HashSet<int>(recipes.SelectMany(r => r.Out));
            foreach (var recipe in recipes)
                foreach (var id in recipe.In)
                    if (!outputs.Contains(id) && !costs.ContainsKey(id)) costs[id] = 1;
            // A pass can only lower or add prices; the cap of 200 bounds the work if prices keep
            // dropping around a cycle.
            for (int pass = 0, changed = 1; pass < 200 && changed > 0; pass++)
            {
                changed = 0;
                foreach (var recipe in recipes)
                {
                    // A recipe with no inputs, or with any unpriced input, is skipped for this
                    // pass and may be priced on a later one.
                    double inputs = 0; var priced = recipe.In.Length > 0;
                    for (int i = 0; i < recipe.In.Length && priced; i++)
                    {
                        if (costs.TryGetValue(recipe.In[i], out var c)) inputs += c * recipe.InN[i];
                        else priced = false;
                    }
                    // Every output gets the same price: input cost over total output count. Inputs
                    // 2×A and 1×B at price 1 cost 3, and outputs of 1 and 2 make 3, so each output
                    // costs 1.
                    int made = recipe.OutN.Sum();
                    if (!priced || made <= 0) continue;
                    double each = inputs / made;
                    foreach (var id in recipe.Out)
                    {
                        // Fixed prices stay as given even when a recipe would make the item
                        // cheaper.
                        if (fixedCosts.ContainsKey(id)) continue;
                        // A new price must beat the old one by more than 1e-9, so rounding noise
                        // cannot keep passes running; the winning recipe's type is stored for the
                        // caller.
                        if (!costs.TryGetValue(id, out var old) || each < old - 1e-9)
                        { costs[id] = each; types[id] = recipe.Type; changed++; }
                    }
                }
            }
            return costs;
        }

        /// <summary>
        /// Turns ammunition items into one group per family key. Families are ordered by their
        /// lowest grid index, at most as many are kept as AmmoSources has entries, and the n-th
        /// family is paired with the n-th source.
        /// </summary>
        public static List<Group> AmmoGroups(IEnumerable<Ammo> ammo)
        {
            var groups = new List<Group>();
            foreach (var family in ammo.Where(a => a.Key != 0 && a.Grid > 0)
                                       .GroupBy(a => a.Key).OrderBy(g => g.Min(a => a.Grid)).Take(AmmoSources.Length))
            {
                // A family with no entry in AmmoNames gets a null name, and GenerateLevels then
                // labels it by its first main item.
                var g = new Group { Name = AmmoNames.TryGetValue(family.Key, out var n) ? n : null, Source = AmmoSources[groups.Count] };
                var rungs = family.OrderBy(a => a.Grid).ToList();
                // In grid order, rungs go to Main while each is in the same grid row as the
                // previous one and at most one column further on. From the first break onward
                // every rung goes to Bonus, so grids 1301, 1302, 1303 and 1305 give three main
                // items and one bonus.
                for (int i = 0; i < rungs.Count; i++)
                    (g.Bonus.Count > 0 || (i > 0 && (rungs[i].Grid / 100 != rungs[i - 1].Grid / 100
                                                     || rungs[i].Grid % 100 > rungs[i - 1].Grid % 100 + 1))
                        ? g.Bonus : g.Main).Add(rungs[i].Id);
                groups.Add(g);
            }
            return groups;
        }

        public static List<Group> Split(string name, IList<int> items, int[] sources)
        {
            /* Splits the items, in their given order, into ceil(items / 6) sets of near-equal
               size; each set's level numbering continues where the previous one stopped. */
            var groups = new List<Group>();
            // sets is ceil(n / 6), so no set holds more than six items; zero items give no sets.
            int n = items.Count, sets = (n + 7 - 2) / 6, first = 1, taken = 0;
            for (int s = 0; s < sets; s++)
            {
                // The first n % sets sets take one item more, so 13 items make sets of 5, 4 and 4.
                int m = n / sets + (s < n % sets ? 1 : 0);
                // Each set uses the source at its own index, or the last listed source once there
                // are more sets than sources.
                groups.Add(new Group
                {
                    Name = name, Source = sources[Math.Min(s, sources.Length - 1)], First = first,
                    Main = items.Skip(taken).Take(m).ToList(),
                });
                taken += m;
                // Plan gives a set at most MaxLevels levels, so sets of 5 and 4 number their
                // levels 1–3 and 4–6.
                first += Math.Min(MaxLevels, m);
            }
            return groups;
        }

        /// <summary>
        /// Numbers the display rows. Each argument list starts a new row and wraps to another after
        /// every three groups, and Slot is the group's position 0–2 in its row; lists of 4 and 2
        /// groups fill rows 1, 2 and 3.
        /// </summary>
        public static List<Group> Arrange(params List<Group>[] rows)
        {
            var all = new List<Group>(); int shown = 0;
            foreach (var sets in rows)
                for (int i = 0; i < sets.Count; i++)
                {
                    if (i % 3 == 0) shown++;
                    sets[i].Row = shown; sets[i].Slot = i % 3; all.Add(sets[i]);
                }
            return all;
        }

        public static List<Level> Plan(IEnumerable<Group> groups, Func<int, double> cost, Func<int, int> type)
        {
            /* Each group goes over up to three levels with its items split evenly; extras join
               the last level while it holds fewer than six. A level takes enough drops to pay
               for its dearest item, and each item comes out at about its share of what those
               drops are worth. */
            var plan = new List<Level>();
            foreach (var g in groups)
            {
                // A group with no main items gets no levels, and its bonus items go with it.
                int n = g.Main.Count, k = Math.Min(MaxLevels, n);
                for (int i = 0, rung = 1; rung <= k; rung++)
                {
                    // end is ceil(n·rung/k), so five items split 2, 2, 1 and every level gets at
                    // least one item.
                    int end = (n * rung + k - 1) / k;
                    var set = g.Main.Skip(i).Take(end - i).ToList();
                    i = end;
                    // Bonus items join only while the last level holds fewer than six; any further
                    // bonus items are left out.
                    if (rung == k) foreach (var id in g.Bonus) if (set.Count + 1 < 7) set.Add(id);
                    double worth = DropWorth.TryGetValue(g.Source, out var w) ? w : 20;
                    var most = set.Max(cost);
                    // drops is the smallest count whose worth covers the set size times the
                    // dearest item. With worth 20 and costs 10 and 40, drops = ceil(2·40/20) = 4;
                    // the 1e-9 keeps an exact quotient from rounding up.
                    int drops = Math.Max(1, (int)Math.Ceiling(set.Count * most / worth - 1e-9));
                    // share is each item's part of the drops' worth (40 in that example). Each
                    // output count is share over the item's cost, rounded and at least 1, which
                    // gives 4 and 1.
                    double share = drops * worth / set.Count;
                    // The first item at the top cost decides the level's type, and GenerateLevels
                    // uses it for the badge, the tech icon and the unlocking tech.
                    int hardest = set.First(x => cost(x) == most);
                    plan.Add(new Level
                    {
                        Group = g, Number = rung, InN = drops, Out = set.ToArray(), Hardest = hardest,
                        Type = type(hardest),
                        OutN = set.Select(x => Math.Max(1, (int)Math.Round(share / cost(x)))).ToArray()
                    });
                }
            }
            return plan;
        }

        /// <summary>
        /// Builds all display groups from the priced items. Ammunition families fill the first row,
        /// followed by matrices with Dyson parts, fuel rods with combat units, and power facilities
        /// with advanced buildings, each catalogue cheapest first.
        /// </summary>
        public static List<Group> Groups(IList<ItemProto> items, Func<int, double> cost)
        {
            Func<IEnumerable<int>, List<int>> cheapest = ids => ids.OrderBy(cost).ToList();
            Func<int[], List<int>> ordered = ids => cheapest(ids.Where(id => items.Any(i => i.ID == id)));
            // The drop items 5201 to 5206 are kept out of the ammunition families.
            var ammo = AmmoGroups(items.Where(i => (i.Type == EItemType.Product || i.Type == EItemType.Component)
                                                   && (i.ID < 5201 || i.ID > 5206))
                .Select(i => new Ammo { Id = i.ID, Grid = i.GridIndex, Key = Key((int)i.AmmoType, (int)i.BombType) }));
            var matrices = Split("Matrices", cheapest(items.Where(i => i.Type == EItemType.Matrix).Select(i => i.ID)), new[] { 5201, 5204 });
            // Any product with a positive heat value joins this catalogue.
            var fuel = Split("Fuel Rods", cheapest(items.Where(i => i.Type == EItemType.Product && i.HeatValue > 0).Select(i => i.ID)), new[] { 5206, 5205 });
            var sphere = Split("Dyson Sphere", ordered(Dyson), new[] { 5203 });
            var units = Split("Combat Units", ordered(Units), new[] { 5202 });
            var power = Split("Power Facilities", ordered(Power), new[] { 5205, 5204 });
            var extra = Split("Advanced Buildings", ordered(Buildings), new[] { 5203 });
            return Arrange(ammo, matrices.Concat(sphere).ToList(), fuel.Concat(units).ToList(), power.Concat(extra).ToList());
        }

        /// <summary>
        /// Roman numerals up to ten and digits above; 0 gives an empty string.
        /// </summary>
        static string Number(int n) { return n < Roman.Length ? Roman[n] : n.ToString(); }
        static readonly Dictionary<int, string> AmmoNames = new Dictionary<int, string>
            { {1, "Magazines"}, {3, "Shells"}, {4, "Plasma Capsules"}, {5, "Missiles"}, {6, "Jamming Capsules"}, {102, "Explosive Units"} };
        static readonly string[] Roman = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
        /// <summary>
        /// Recipes with ids in these ranges are left out of pricing and of the release map.
        /// </summary>
        static bool Mine(int id) { return (id > 7000 && id < 9000) || (id >= 9501 && id <= 9699) || (id > 10000 && id < 12000); }

        internal static void GenerateLevels(int tab, float x0, float dx, float y0, float dy)
        {
            /* Prices every item from its recipes, groups the priced items into catalogues and
               adds one recipe and one tech per level; ids taken, levels past Count, groups whose
               earlier set was left out and loops are left out. */
            var recipes = LDB.recipes.dataArray.Where(x => x?.Items != null && x.Results != null && x.ItemCounts != null && x.ResultCounts != null && !Mine(x.ID))
                .Select(x => new Recipe { In = x.Items, InN = x.ItemCounts, Out = x.Results, OutN = x.ResultCounts, Type = (int)x.Type }).ToList();
            var types = new Dictionary<int, int>();
            var costs = Costs(recipes, FixedCosts, types);
            // Items that no recipe or fixed price reaches cost infinity, which keeps them out of
            // the plan.
            Func<int, double> cost = id => costs.TryGetValue(id, out var v) ? v : double.PositiveInfinity;
            // Recipe types 0, 6, 7 and 8, and items with no stored type, fall back to type 4.
            Func<int, int> type = id => types.TryGetValue(id, out var v) && v != 0 && v != 6 && v != 7 && v != 8 ? v : 4;
            var plan = Plan(Groups(LDB.items.dataArray.Where(i => i != null && i.GridIndex > 0 && !double.IsInfinity(cost(i.ID))).ToList(), cost), cost, type);
            /* What each item is made into, for the loop check. */
            var releases = new Dictionary<int, HashSet<int>>();
            // Maps every recipe input to everything made from it; Catalysis.Reaches receives this
            // map together with a level's outputs and its source.
            foreach (var recipe in recipes)
                foreach (var catalyst in recipe.In)
                {
                    var set = releases.TryGetValue(catalyst, out var found) ? found : releases[catalyst] = new HashSet<int>();
                    foreach (var released in recipe.Out) set.Add(released);
                }
            var order = new List<RecipeProto>(); var techs = new List<TechProto>();
            var first = new Dictionary<string, int>(); // group: tech of its latest level
            var skipped = new HashSet<Group>(); int left = 0;
            // Order matters here: a continuation set comes right after the set it continues, so
            // that set's last tech is already stored in first when the continuation is reached.
            for (int n = 0; n < plan.Count; n++)
            {
                var p  = plan[n];
                // Key for a chain of techs: the group name, which all sets of one split catalogue
                // share, or the first main item for an unnamed ammo family.
                var as_group      = p.Group.Name == null ? "#" + p.Group.Main[0] : p.Group.Name;
                var id        = Base + n;
                var techid    = LevelTechBase + n;
                var source    = LDB.items.Select(p.Group.Source);
                // A failed check leaves out this level and, through skipped, every later level of
                // its group. Removing the key also makes later sets of the same catalogue fail the
                // next check.
                if (n >= Count || skipped.Contains(p.Group) || source == null || LDB.recipes.Exist(id) || LDB.techs.Exist(techid) || Catalysis.Reaches(releases, p.Out, new[] { p.Group.Source }))
                { skipped.Add(p.Group); first.Remove(as_group); left++; continue; }
                // A continuation set whose earlier set has no stored tech is left out entirely.
                if (p.Number == 1 && p.Group.First > 1 && !first.ContainsKey(as_group))
                { skipped.Add(p.Group); left++; continue; }
                var what      = p.Group.Name != null ? Lang.T(p.Group.Name) : LDB.items.Select(p.Group.Main[0]).name;
                // place runs from 1 to 9 across a row: slot times three plus the level number.
                var place     = p.Group.Slot * MaxLevels + p.Number;
                // Time is 60 × (level + 1), so 120 for level 1. The last argument packs tab, row
                // and place into one number: tab 3, row 2 and place 5 give 3205.
                var recipe    = Precious.New(id, Lang.F("{0} Recycling: {1} {2}", source.name, what, Number(p.Shown)),
                    p.Type, 60 * (p.Number + 1), new[] { p.Group.Source }, new[] { p.InN }, p.Out, p.OutN,
                    tab * 1000 + p.Group.Row * 100 + place);
                recipe.Description = Lang.T("Turns Dark Fog drops into finished items worth about as much as the drops; the harder the item, the more drops it takes.");
                Precious.Mark(recipe, p.Hardest, "badge-recycle");
                order.Add(recipe);
                // The first level of a catalogue requires the root tech; every other level,
                // including the first level of a continuation set, requires the group's latest
                // tech.
                var pre       = p.Number == 1 && p.Group.First == 1 ? TechId : first[as_group];
                var result    = LDB.items.Select(p.Hardest);
                techs.Add(Plugin.NewTech(techid, Lang.F("Dark Fog Recycling: {0} {1}", what, Number(p.Shown)),
                    Lang.F("Turns {0} into {1}, in the building that makes them; each recipe is worth about as much as its drops.", source.name, what),
                    string.IsNullOrEmpty(result?.IconPath) ? "BUGOreEnrichment/tab-recycle" : result.IconPath,
                    pre, Plugin.TechUnlocking(p.Hardest), Math.Min(6, p.Number + 1),
                    new[] { id }, new Vector2(x0 + (place - 1) * dx, y0 - (p.Group.Row - 1) * dy)));
                // Stored after the tech is built, so the next level of this group chains to it.
                first[as_group] = techid;
            }
            // Nothing is appended when every level was left out.
            if (order.Count == 0) return;
            // Recipes are appended as one block, and each is then preloaded with start + n,
            // counting up from the value Append returns.
            var start = Plugin.Append(LDB.recipes, order); Plugin.Insert(techs.ToArray());
            for (int n = 0; n < order.Count; n++) order[n].Preload(start + n);
            // The log lists the first Count planned levels, whether or not they were added, as
            // drops, source, outputs and type.
            Plugin.Log.LogInfo("Dark Fog recycling: " + order.Count + " recipes and techs in "
                + plan.Select(p => p.Group).Distinct().Count() + " groups; " + left + " left out (ids taken, past "
                + Count + " or a loop); " + string.Join(", ", plan.Take(Count).Select(p => p.InN + "x" + p.Group.Source + "->" + string.Join("+", p.Out.Select((o, k) => p.OutN[k] + "x" + o).ToArray()) + "@" + p.Type).ToArray()));
        }

        /// <summary>
        /// Inserts the root tech that every group's first level requires. It passes after in two
        /// argument positions and an empty array where level techs pass their recipe id.
        /// </summary>
        internal static void Generate(Vector2 position, int after)
        {
            Plugin.Insert(Plugin.NewTech(TechId, Lang.T("Dark Fog Recycling"),
                Lang.T("Opens the research that turns Dark Fog drops into ammunition, matrices, fuel rods, Dyson sphere parts, combat units and buildings."),
                "BUGOreEnrichment/tab-recycle",
                after, after, 2, new int[] { }, position));
        }
    }

    public enum Language { English, Chinese, Turkish }
}
