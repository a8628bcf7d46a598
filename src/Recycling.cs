/*
 * Builds a recycling research branch in which each tech step unlocks one recipe that turns a
 * single kind of Dark Fog drop into a set of finished items. Costs derives a per-unit cost for
 * every item from the loaded recipes. Groups sorts ammunition, matrices, fuel rods and the fixed
 * item lists into groups and places them on a tech grid. Plan turns each group into up to three
 * priced steps. GenerateLevels then makes one recipe and one tech per step, chaining each step's
 * tech after the one before it, and registers them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace OreEnrichment;

public static class Recycling
{
    /// <summary>
    /// Each planned step's place n in the plan fixes its recipe id (Base + n) and tech id
    /// (LevelTechBase + n). Steps from Count onward are dropped.
    /// </summary>
    public const int Base = 9656;
    public const int Count = 44;
    public const int TechId = 1984;
    public const int LevelTechBase = 1850;
    /// <summary>
    /// Each group slot on the grid has this many columns, one per step.
    /// </summary>
    public const int MaxLevels = 3;

    // The drops the ammo groups are made from, one per group in order.
    public static readonly int[] AmmoSources = { 5201, 5202, 5203, 5204, 5206, 5205 };

    // What one of each drop is worth, in the same units as the item costs.
    public static readonly Dictionary<int, double> DropWorth = new()
    {
        [5201] = 20, [5202] = 25, [5203] = 30, [5204] = 40, [5205] = 60,
        [5206] = 3,
    };

    // Costs taken as given rather than worked out from recipes.
    public static readonly Dictionary<int, double> FixedCosts = DropWorth.Concat(new[]
    {
        new KeyValuePair<int, double>(1208, 8),
    }).ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// Groups keeps only the ids that exist among the passed items and orders them by cost.
    /// </summary>
    public static readonly int[] Dyson = { 1501, 1125, 1502, 1503, 2311, 2312 };
    public static readonly int[] Units = { 5101, 5102, 5103, 5111, 5112 };
    public static readonly int[] Power =
        { 2206, 2213, 2211, 2208, 2210, 6261, 6221 };
    public static readonly int[] Buildings = { 2318, 2319, 3006 };

    /// <summary>
    /// Keyed by Key values; a group whose key is missing here gets a null Name.
    /// </summary>
    private static readonly Dictionary<int, string> AmmoNames = new()
    {
        [1] = "Magazines", [3] = "Shells", [4] = "Plasma Capsules", [5] = "Missiles",
        [6] = "Jamming Capsules", [102] = "Explosive Units",
    };

    public class Ammo { public int Id; public int Grid; public int Key; }

    // A group turns one kind of drop into a set of items over up to three steps.
    // Row is the tech tree row, Slot the place within it; First is the number its first step shows.
    public class Group
    {
        public string Name;
        public int Source;
        /// <summary>
        /// The step number shown for step one, so a group split over several rows keeps counting
        /// on.
        /// </summary>
        public int Row, Slot, First = 1;
        public List<int> Main = new();      // spread over the steps
        public List<int> Bonus = new();     // added to the last step
    }

    public class Level
    {
        public Group Group;
        public int Number;
        /// <summary>
        /// For example, a second row with First 4 shows its step 2 as 5.
        /// </summary>
        public int Shown => Group.First + Number - 1;   // for the eye only; the ids stay where they are
        /// <summary>
        /// Type is the recipe type of the Hardest output.
        /// </summary>
        public int InN, Hardest, Type;
        public int[] Out, OutN;
    }

    public class Recipe
    {
        public int[] In, InN, Out, OutN;
        public int Type;
    }

    /// <summary>
    /// A nonzero ammo type wins. Otherwise a bomb type b gives 100 + b, so ammo 0 with bomb 2 gives
    /// 102, and 0 with 0 gives 0.
    /// </summary>
    public static int Key(int ammoType, int bombType) =>
        ammoType == 0 ? (bombType == 0 ? 0 : 100 + bombType) : ammoType;

    // Each item's cost per unit: inputs no recipe makes count as one, and the cheapest recipe wins.
    public static Dictionary<int, double> Costs(IList<Recipe> recipes, IDictionary<int, double> fixedCosts, Dictionary<int, int> types)
    {
        var costs = new Dictionary<int, double>(fixedCosts);
        // Used to find raw inputs, which no recipe makes.
        var made = new HashSet<int>(recipes.SelectMany(r => r.Out));
        foreach (var r in recipes)
            foreach (var i in r.In)
                if (!made.Contains(i) && !costs.ContainsKey(i)) costs[i] = 1;
        // Relaxes costs until no output gets cheaper, for at most 200 passes, so a chain of
        // recipes settles over several passes in any order.
        for (int pass = 0, changed = 1; pass < 200 && changed > 0; pass++)
        {
            changed = 0;
            foreach (var r in recipes)
            {
                var total = 0.0;
                // A recipe with no inputs never gives a cost.
                var known = r.In.Length != 0;
                for (var i = 0; i < r.In.Length && known; i++)
                {
                    if (costs.TryGetValue(r.In[i], out var c)) total += c * r.InN[i];
                    else known = false;
                }
                var count = r.OutN.Sum();
                // A recipe is skipped until every input has a cost.
                if (!known || count <= 0) continue;
                // Every output gets the same per-unit cost. For example, 2 inputs at 1 plus 1
                // input at 1 give a total of 3; over 2 outputs that is 1.5 each.
                var each = total / count;
                foreach (var o in r.Out)
                {
                    // Fixed costs are never overwritten, even by a cheaper recipe.
                    if (fixedCosts.ContainsKey(o)) continue;
                    // The 1e-9 margin keeps equal-cost recipes from counting as changes, so the
                    // loop can stop.
                    if (!costs.TryGetValue(o, out var old) || each < old - 1e-9)
                    {
                        costs[o] = each;
                        // types records the recipe type of whichever recipe last gave an item its
                        // lowest cost.
                        types[o] = r.Type;
                        changed++;
                    }
                }
            }
        }
        return costs;
    }

    // One group per kind of ammo, in the order they first show in the grid.
    public static List<Group> AmmoGroups(IEnumerable<Ammo> ammo)
    {
        var list = new List<Group>();
        // Groups are ordered by their lowest grid index, and those past the sixth are dropped,
        // since there are only six sources.
        foreach (var kind in ammo.Where(a => a.Key != 0 && a.Grid > 0).GroupBy(a => a.Key)
                     .OrderBy(g => g.Min(a => a.Grid)).Take(AmmoSources.Length))
        {
            // Sources are given by position, so the first group gets 5201, the second 5202, and so
            // on.
            var g = new Group { Name = AmmoNames.TryGetValue(kind.Key, out var n) ? n : null, Source = AmmoSources[list.Count] };
            var items = kind.OrderBy(a => a.Grid).ToList();
            // A new grid row, or a column that skips one, starts the bonus items. For example,
            // 1301, 1302, 1304 put 1304 in Bonus, and every later item follows it.
            for (var i = 0; i < items.Count; i++)
                // From the first gap in gridIndex on, the items are bonus items.
                (g.Bonus.Count > 0 || i > 0 && (items[i].Grid / 100 != items[i - 1].Grid / 100 || items[i].Grid % 100 > items[i - 1].Grid % 100 + 1) ? g.Bonus : g.Main).Add(items[i].Id);
            list.Add(g);
        }
        return list;
    }

    // Spreads the items evenly over groups of at most six; each group's steps are numbered on from the last.
    public static List<Group> Split(string name, IList<int> items, int[] sources)
    {
        var list = new List<Group>();
        var total = items.Count;
        // The number of groups is the item count divided by six, rounded up. An empty list gives
        // no groups.
        var rows = (total + 5) / 6;
        var first = 1;
        var k = 0;
        for (var r = 0; r < rows; r++)
        {
            // The first total % rows groups take one extra item. For example, 13 items give groups
            // of 5, 4 and 4.
            var size = total / rows + (r < total % rows ? 1 : 0);
            // Once sources run out, the last one is reused.
            var g = new Group { Name = name, Source = sources[Math.Min(r, sources.Length - 1)], First = first };
            g.Main.AddRange(items.Skip(k).Take(size));
            k += size;
            // Plan makes at most three steps per group, so numbering advances by at most three.
            first += Math.Min(MaxLevels, size);
            list.Add(g);
        }
        return list;
    }

    // Three groups to a row; each list starts a new row.
    public static List<Group> Arrange(params List<Group>[] rows)
    {
        var list = new List<Group>();
        var row = 0;
        foreach (var r in rows)
        {
            for (var i = 0; i < r.Count; i++)
            {
                // i restarts at 0 for each list, so each list begins a new row. Rows count from 1
                // and slots run 0 to 2.
                if (i % 3 == 0) row++;
                r[i].Row = row; r[i].Slot = i % 3;
                list.Add(r[i]);
            }
        }
        return list;
    }

    // Each step takes as many drops as its dearest output is worth times the number of outputs,
    // and gives of each output about its share of that.
    public static List<Level> Plan(IEnumerable<Group> groups, System.Func<int, double> cost, System.Func<int, int> type)
    {
        // An unusable cost (zero, negative, NaN or infinite) is worth 1, so it cannot break the
        // division below.
        double worth(int id)
        {
            var c = cost(id);
            return c > 0 && !double.IsNaN(c) && !double.IsInfinity(c) ? c : 1;
        }
        var list = new List<Level>();
        foreach (var g in groups)
        {
            var count = g.Main.Count;
            var steps = Math.Min(MaxLevels, count);
            var taken = 0;
            for (var s = 1; s <= steps; s++)
            {
                // Each step takes the items up to ceil(count * s / steps). For example, 5 items
                // give cuts at 2, 4 and 5, so steps of 2, 2 and 1.
                var upTo = (count * s + steps - 1) / steps;
                var outs = g.Main.Skip(taken).Take(upTo - taken).ToList();
                taken = upTo;
                // Bonus items join the last step only while it has fewer than six outputs. A group
                // with no Main items gets no steps at all.
                if (s == steps)
                    foreach (var b in g.Bonus)
                        if (outs.Count + 1 < 7) outs.Add(b);
                if (outs.Count == 0) continue;
                // An unknown or non-positive drop worth is taken as 20.
                var drop = DropWorth.TryGetValue(g.Source, out var d) && d > 0 ? d : 20;
                var most = outs.Max(i => worth(i));
                // The drop count is rounded up, with at least 1. The 1e-9 keeps an exact ratio
                // from being pushed up by one.
                var inN = (int)Math.Min(int.MaxValue, Math.Max(1, Math.Ceiling(outs.Count * most / drop - 1e-9)));
                // For example, a drop worth 20 with outputs worth 10 and 30 gives inN = ceil(2 *
                // 30 / 20) = 3 and a share of 30 each. That yields 3 and 1 of the two outputs.
                var share = inN * drop / outs.Count;
                var hardest = outs.First(i => worth(i) == most);
                list.Add(new Level
                {
                    Group = g, Number = s, InN = inN, Out = outs.ToArray(), Hardest = hardest, Type = type(hardest),
                    OutN = outs.Select(i => (int)Math.Min(int.MaxValue, Math.Max(1, Math.Round(share / worth(i))))).ToArray(),
                });
            }
        }
        return list;
    }

    public static List<Group> Groups(IList<ItemProto> items, System.Func<int, double> cost)
    {
        // A stable sort, so items with equal cost keep their input order.
        List<int> cheapest(IEnumerable<int> ids) => ids.OrderBy(cost).ToList();
        List<int> present(int[] ids) => cheapest(ids.Where(id => items.Any(i => i.ID == id)));
        // The drop items 5201 to 5206 are kept out of the ammo groups.
        var ammo = AmmoGroups(items
            .Where(i => (i.Type == EItemType.Product || i.Type == EItemType.Component) && (i.ID < 5201 || i.ID > 5206))
            .Select(i => new Ammo { Id = i.ID, Grid = i.GridIndex, Key = Key((int)i.AmmoType, (int)i.BombType) }));
        var matrices = Split("Matrices", cheapest(items.Where(i => i.Type == EItemType.Matrix).Select(i => i.ID)), new[] { 5201, 5204 });
        var fuel = Split("Fuel Rods", cheapest(items.Where(i => i.Type == EItemType.Product && i.HeatValue > 0).Select(i => i.ID)), new[] { 5206, 5205 });
        var dyson = Split("Dyson Sphere", present(Dyson), new[] { 5203 });
        var units = Split("Combat Units", present(Units), new[] { 5202 });
        var power = Split("Power Facilities", present(Power), new[] { 5205, 5204 });
        var buildings = Split("Advanced Buildings", present(Buildings), new[] { 5203 });
        // Ammo fills the first rows; matrices with Dyson parts, fuel with units, and power with
        // buildings each start new rows.
        return Arrange(ammo, matrices.Concat(dyson).ToList(), fuel.Concat(units).ToList(), power.Concat(buildings).ToList());
    }

    // A recipe is non-productive if any of its outputs is a building or comes from a non-productive recipe.
    public static bool HasNonProductiveOutput(int[] outputs, System.Func<int, bool> isBuilding,
        System.Func<int, bool> hasNonProductiveRecipe) =>
        outputs != null && outputs.Any(o => isBuilding(o) || hasNonProductiveRecipe(o));

    // Recipe ids in these ranges are left out.
    private static bool Mine(int id) =>
        id is > Precious.RuleBase and < 9000 or >= Tables.CrushBase and <= 9699 or > Catalysis.IdBase and < 12000;

    // One recipe per planned step, each in the building the step was made in.
    internal static void GenerateLevels(int tab, float x0, float dx, float y0, float dy)
    {
        // Recipes with a missing array, or with an id that Mine matches, are left out of the cost
        // model.
        var costed = LDB.recipes.dataArray.Where(x => x?.Items is { } && x.Results is { } && x.ItemCounts is { } && x.ResultCounts is { } && !Mine(x.ID))
            .Select(x => new Recipe { In = x.Items, InN = x.ItemCounts, Out = x.Results, OutN = x.ResultCounts, Type = (int)x.Type }).ToList();
        var types = new Dictionary<int, int>();
        var costs = Costs(costed, FixedCosts, types);
        // An item with no derivable cost is infinite, which keeps it out of Groups.
        double cost(int id) => costs.TryGetValue(id, out var c) ? c : double.PositiveInfinity;
        // A missing type, or type 0, 6, 7 or 8, falls back to 4.
        int type(int id) => types.TryGetValue(id, out var t) && t is not (0 or 6 or 7 or 8) ? t : 4;
        var levels = Plan(
            Groups(LDB.items.dataArray.Where(i => i is { GridIndex: > 0 } && !double.IsInfinity(cost(i.ID))).ToList(), cost),
            cost, type);

        // Maps each input to every output of the recipes that consume it. This graph is passed to
        // Catalysis.Reaches.
        var makes = new Dictionary<int, HashSet<int>>();
        foreach (var p in costed)
            foreach (var i in p.In)
            {
                if (!makes.TryGetValue(i, out var h)) makes[i] = h = new HashSet<int>();
                foreach (var o in p.Out) h.Add(o);
            }
        // Outputs of non-productive recipes, which mark the new recipes that make them as
        // non-productive too.
        var nonProductive = new HashSet<int>();
        foreach (var x in LDB.recipes.dataArray)
            if (x is { NonProductive: true, Results: { } r } && !Mine(x.ID))
                foreach (var o in r) nonProductive.Add(o);

        var recipes = new List<RecipeProto>();
        var techs = new List<TechProto>();
        var prev = new Dictionary<string, int>(); // tech id of each group's latest step, so the next opens only with it
        // Once one step of a group is left out, its later steps are left out as well.
        var skip = new HashSet<Group>();
        var left = 0;
        for (var n = 0; n < levels.Count; n++)
        {
            var p = levels[n];
            var group = p.Group.Name ?? "#" + p.Group.Main[0];
            var id = Base + n;
            var tech = LevelTechBase + n;
            var source = LDB.items.Select(p.Group.Source);
            // A step is dropped past the cap, when its source item is missing, when its id or tech
            // id is already taken, or when Catalysis.Reaches holds for its outputs and source.
            if (n >= Count || skip.Contains(p.Group) || source is null
                || LDB.recipes.Exist(id) || LDB.techs.Exist(tech)
                || Catalysis.Reaches(makes, p.Out, new[] { p.Group.Source }))
            {
                // Removing the name from prev also blocks later rows of the same split group,
                // which would chain from it.
                skip.Add(p.Group); prev.Remove(group); left++;
                continue;
            }
            // A later row of a split group opens only after the previous row's last step.
            if (p.Number == 1 && p.Group.First > 1 && !prev.ContainsKey(group)) { skip.Add(p.Group); left++; continue; }
            if (p.Group.Row > 7) Plugin.Log.LogWarning($"Dark Fog recycling group {group} placed past row 7 (row {p.Group.Row})");
            var name = p.Group.Name != null ? Lang.T(p.Group.Name) : LDB.items.Select(p.Group.Main[0]).name;
            // For example, slot 1, step 2 gives column 5. With tab 3 and row 2 the recipe's grid
            // index is 3205.
            var col = p.Group.Slot * MaxLevels + p.Number;
            var r = Precious.New(id, Lang.F("{0} Recycling: {1} {2}", source.name, name, Number(p.Shown)), p.Type,
                60 * (p.Number + 1), new[] { p.Group.Source }, new[] { p.InN }, p.Out, p.OutN,
                tab * 1000 + p.Group.Row * 100 + col);
            // The recipe is non-productive if any output can be built or is made by a
            // non-productive recipe.
            r.NonProductive = HasNonProductiveOutput(p.Out, o => LDB.items.Select(o)?.CanBuild == true, nonProductive.Contains);
            r.Description = Lang.T("Turns Dark Fog drops into finished items worth about as much as the drops; the harder the item, the more drops it takes.");
            Precious.Mark(r, p.Hardest, "badge-recycle");
            recipes.Add(r);
            // Step one of a group's first row opens after the main tech; every other step after the one before it.
            var after = p.Number == 1 && p.Group.First == 1 ? TechId : prev[group];
            var hardest = LDB.items.Select(p.Hardest);
            // Uses the latest tech unlocking any output, or else the tech unlocking the hardest
            // output.
            var reach = Plugin.TechUnlockingLatest(p.Out);
            techs.Add(Plugin.NewTech(tech, Lang.F("Dark Fog Recycling: {0} {1}", name, Number(p.Shown)),
                Lang.F("Turns {0} into {1}, in the building that makes them; each recipe is worth about as much as its drops.", source.name, name),
                string.IsNullOrEmpty(hardest?.IconPath) ? Plugin.IconRoot + "tab-recycle" : hardest.IconPath,
                after, reach > 0 ? reach : Plugin.TechUnlocking(p.Hardest), Math.Min(MaxLevels * 2, p.Number + 1), new[] { id },
                new Vector2(x0 + (col - 1) * dx, y0 - (p.Group.Row - 1) * dy)));
            // Set only after the step is kept, so the next step chains to a tech that exists.
            prev[group] = tech;
        }
        if (recipes.Count == 0) return;
        // The recipes must be appended before Preload, which gets each recipe's index counted on
        // from the first appended one.
        var first = Plugin.Append(LDB.recipes, recipes);
        Plugin.Insert(techs.ToArray());
        for (var i = 0; i < recipes.Count; i++) recipes[i].Preload(first + i);
        // The summary lists the first Count planned steps, kept or not, as drops x source ->
        // counts x outputs @ type.
        Plugin.Log.LogInfo($"Dark Fog recycling: {recipes.Count} recipes and techs in {levels.Select(p => p.Group).Distinct().Count()} groups; {left} left out (ids taken, past {Count} or a loop); " +
            string.Join(", ", levels.Take(Count).Select(p => $"{p.InN}x{p.Group.Source}->{string.Join("+", p.Out.Select((o, k) => $"{p.OutN[k]}x{o}").ToArray())}@{p.Type}").ToArray()));
    }

    // The tech that opens the recycling research.
    internal static void Generate(Vector2 position, int after) => Plugin.Insert(Plugin.NewTech(TechId,
        Lang.T("Dark Fog Recycling"),
        Lang.T("Opens the research that turns Dark Fog drops into ammunition, matrices, fuel rods, Dyson sphere parts, combat units and buildings."),
        Plugin.IconRoot + "tab-recycle", after, after, 2, new int[0], position));

    /// <summary>
    /// Steps 1 to 10 show as Roman numerals and larger ones as digits; 0 gives an empty string.
    /// </summary>
    private static string Number(int n) => n < Roman.Length ? Roman[n] : n.ToString();
    private static readonly string[] Roman = { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };
}
