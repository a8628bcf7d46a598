/*
 * Tests Recycling. Costs prices items from recipes, AmmoGroups sorts ammunition into named groups
 * with main and bonus lists, and Split and Arrange cut item lists into groups and give them rows
 * and slots. Plan turns a source drop into steps that yield a group's items. Costs fills a
 * caller's type map beside its result, and Plan takes its cost and type lookups as functions, so
 * each test supplies its own.
 */
using System.Collections.Generic;
using System.Linq;
using OreEnrichment;
using Xunit;
using R = OreEnrichment.Recycling;

namespace OreEnrichment.Tests.Rules
{
    public class RecyclingTests
    {
        static R.Recipe Rec(int[] i, int[] n, int[] o, int[] on, int type = 0) => new R.Recipe { In = i, InN = n, Out = o, OutN = on, Type = type };

        [Fact]
        public void Costs()
        {
            var recipes = new List<R.Recipe>
            {
                Rec(new[] { 11 }, new[] { 2 }, new[] { 13 }, new[] { 1 }, 5),         // settles last
                Rec(new[] { 10, 2 }, new[] { 1, 1 }, new[] { 11, 12 }, new[] { 1, 1 }, 2),
                Rec(new[] { 1 }, new[] { 1 }, new[] { 10 }, new[] { 1 }, 4),          // cheaper, not replaced by the next
                Rec(new[] { 1 }, new[] { 3 }, new[] { 10 }, new[] { 1 }, 1),
                Rec(new[] { 2 }, new[] { 1 }, new[] { 10 }, new[] { 1 }, 6),          // as cheap: not a change
                Rec(new[] { 1 }, new[] { 1 }, new[] { 5201 }, new[] { 1 }, 3),        // fixed at 20
                Rec(new int[0], new int[0], new[] { 99 }, new[] { 1 }),
                Rec(new[] { 50 }, new[] { 1 }, new[] { 51 }, new[] { 1 }),            // a loop with no raw input
                Rec(new[] { 51 }, new[] { 1 }, new[] { 50 }, new[] { 1 }),
            };
            var types = new Dictionary<int, int>();
            // Items 1 and 2 come from no recipe and cost 1. 10 costs 1 from a single 1. Inputs 10
            // + 2, worth 2, give outputs 11 and 12 a cost of 1 each, and 2 × 11 gives 13 a cost of
            // 2. 5201 keeps its fixed 20, while 99 and the 50–51 loop get no price.
            var costs = R.Costs(recipes, new Dictionary<int, double> { [5201] = 20 }, types);
            Assert.Equal(new Dictionary<int, double> { [1] = 1, [2] = 1, [10] = 1, [11] = 1, [12] = 1, [13] = 2, [5201] = 20 }, costs);
            // 10 keeps type 4 because the dearer type 1 and the equally cheap type 6 do not
            // replace it. Raw and fixed items get no entry.
            Assert.Equal(new Dictionary<int, int> { [10] = 4, [11] = 2, [12] = 2, [13] = 5 }, types);
        }

        static R.Ammo A(int id, int grid, int key) => new R.Ammo { Id = id, Grid = grid, Key = key };

        [Fact]
        public void AmmoGroups()
        {
            var g = R.AmmoGroups(new[]
            {
                A(1305, 1305, 1), A(1301, 1301, 1), A(1304, 1304, 1), A(1302, 1302, 1),
                A(1501, 1501, 102), A(1401, 1401, 102),
                A(1202, 1202, 3), A(1201, 1201, 3),
                A(1101, 1101, 7), A(1100, 0, 4), A(1000, 1000, 0),
                A(1601, 1601, 4), A(1701, 1701, 5), A(1801, 1801, 6),
            });
            // Six groups come back, the first with no name, and 5206 goes to Plasma Capsules while
            // 5205 goes to Missiles.
            Assert.Equal(new[] { null, "Shells", "Magazines", "Explosive Units", "Plasma Capsules", "Missiles" }, g.Select(x => x.Name));
            Assert.Equal(new[] { 5201, 5202, 5203, 5204, 5206, 5205 }, g.Select(x => x.Source));
            Assert.Equal(new[] { 1201, 1202 }, g[1].Main); Assert.Empty(g[1].Bonus);
            // The gap after 1302 starts the bonus; 1305 follows 1304 there.
            Assert.Equal(new[] { 1301, 1302 }, g[2].Main); Assert.Equal(new[] { 1304, 1305 }, g[2].Bonus);
            // A new row starts the bonus too.
            Assert.Equal(new[] { 1401 }, g[3].Main); Assert.Equal(new[] { 1501 }, g[3].Bonus);
            // 1100 has key 4 like 1601 but a grid of 0, and it is not among the Plasma Capsules
            // main items.
            Assert.Equal(new[] { 1601 }, g[4].Main);
        }

        [Fact]
        public void SplitAndArrange()
        {
            var items = Enumerable.Range(1, 13).ToList();
            var s = R.Split("M", items, new[] { 5201, 5204 });
            Assert.Equal(new[] { 5, 4, 4 }, s.Select(x => x.Main.Count));
            Assert.Equal(new[] { 1, 4, 7 }, s.Select(x => x.First));
            // Thirteen items form groups of 5, 4 and 4. The first group takes the first source and
            // the others take the last.
            Assert.Equal(new[] { 5201, 5204, 5204 }, s.Select(x => x.Source));
            Assert.Equal(new[] { 10, 11, 12, 13 }, s[2].Main);
            Assert.All(s, x => Assert.Equal("M", x.Name));
            Assert.Empty(R.Split("M", new int[0], new[] { 5201 }));

            var a = new List<R.Group> { new(), new(), new(), new() };
            var b = new List<R.Group> { new(), new() };
            var all = R.Arrange(a, b);
            Assert.Equal(a.Concat(b), all);
            Assert.Equal(new[] { 1, 1, 1, 2, 3, 3 }, all.Select(x => x.Row));
            // A row holds up to three groups, and the second list starts a fresh row. Four groups
            // fill row 1 and one slot of row 2, so b begins at row 3.
            Assert.Equal(new[] { 0, 1, 2, 0, 0, 1 }, all.Select(x => x.Slot));
        }

        [Fact]
        public void Plan()
        {
            var g = new R.Group { Source = 5201, Main = { 1, 2, 3, 4, 5 }, Bonus = { 6, 7, 8, 9, 10, 11 } };
            var unknown = new R.Group { Source = 9999, Main = { 20 } };
            var empty = new R.Group { Source = 5201, Bonus = { 1 } };
            var cost = new Dictionary<int, double> { [1] = 10, [2] = 30, [3] = 10, [4] = -5, [5] = double.NaN, [20] = 40 };
            var p = R.Plan(new[] { g, unknown, empty }, id => cost.TryGetValue(id, out var c) ? c : 5, id => id * 10);
            // Three steps come from g and one from unknown. The group with no main items yields no
            // step.
            Assert.Equal(4, p.Count);
            // Cuts at 2, 4 and 5; the last step takes bonus items up to 6 outputs.
            Assert.Equal(new[] { 1, 2 }, p[0].Out);
            Assert.Equal(new[] { 3, 4 }, p[1].Out);
            Assert.Equal(new[] { 5, 6, 7, 8, 9, 10 }, p[2].Out);
            Assert.Equal(new[] { 1, 2, 3 }, p.Take(3).Select(l => l.Number));
            // Worth 20 against 10 and 30: 3 drops, a share of 30 each.
            Assert.Equal((3, 2, 20), (p[0].InN, p[0].Hardest, p[0].Type)); Assert.Equal(new[] { 3, 1 }, p[0].OutN);
            // A ratio of exactly 1 gives 1 drop; cost -5 counts as 1.
            Assert.Equal((1, 3), (p[1].InN, p[1].Hardest)); Assert.Equal(new[] { 1, 10 }, p[1].OutN);
            // 6 outputs at 5 (NaN counts as 1): ceil(1.5) = 2 drops, share 40/6.
            Assert.Equal((2, 6), (p[2].InN, p[2].Hardest)); Assert.Equal(new[] { 7, 1, 1, 1, 1, 1 }, p[2].OutN);
            // An unknown drop is worth 20.
            Assert.Same(unknown, p[3].Group);
            // Item 20 at cost 40 needs 1 × 40 ÷ 20 = 2 drops.
            Assert.Equal(2, p[3].InN); Assert.Equal(new[] { 1 }, p[3].OutN);
        }

        [Theory]
        [InlineData(3, 2, 3)]
        [InlineData(0, 2, 102)]
        [InlineData(0, 0, 0)]
        public void Key(int ammo, int bomb, int expected) => Assert.Equal(expected, R.Key(ammo, bomb));
    }
}
