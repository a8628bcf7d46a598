/*
 * Checks the static helpers on Catalysis with small inline data: scaling a recipe while adding one
 * input, finding which items a recipe set keeps producing, ordering and staging catalysts, walking
 * a produces-map, and copying item icons onto recipes. Each test reads only its own locals, so the
 * tests share no state.
 */
using System.Collections.Generic;
using System.Linq;
using OreEnrichment;
using Xunit;

namespace OreEnrichment.Tests.Rules
{
    public class CatalysisTests
    {
        [Fact]
        public void Scale()
        {
            int[] items = { 1001, 1002 }, counts = { 2, 1 }, results = { 1, 3 };
            // With these counts, each existing input is tripled and the added item 1120 is
            // appended at a count of 1. Each result is multiplied by four, so 2 becomes 6, 1
            // becomes 3, and the results 1 and 3 become 4 and 12.
            Catalysis.Scale(items, counts, results, 1120, out var i2, out var c2, out var r2);
            Assert.Equal(new[] { 1001, 1002, 1120 }, i2);
            Assert.Equal(new[] { 6, 3, 1 }, c2);
            Assert.Equal(new[] { 4, 12 }, r2);
            // The source arrays must come back unchanged, so Scale builds new arrays rather than
            // writing into the ones passed in.
            Assert.Equal(new[] { 2, 1 }, counts); Assert.Equal(new[] { 1, 3 }, results);
        }

        static KeyValuePair<int[], int[]> P(int[] i, int[] o) => new(i, o);

        [Fact]
        public void SelfSustaining()
        {
            const int X = 1, Y = 2, Z = 3, Q = 4, R = 5, W = 6;
            // A: X→Y, B: Y→X, C: Z→X from the comment; D: Z→Q and E: Q→R fall on the second pass.
            var made = Catalysis.SelfSustaining(new[]
            {
                P(new[] { X }, new[] { Y }), P(new[] { Y }, new[] { X }), P(new[] { Z }, new[] { X }),
                P(new[] { Z }, new[] { Q }), P(new[] { Q }, new[] { R }),
                P(null, new[] { W }), P(new int[0], new[] { W }), P(new[] { X }, null),
            });
            // Only the X and Y recipes feed each other. Z is never made, so the Z, Q and R recipes
            // drop out. The pairs with null or empty inputs or null outputs add nothing, which
            // keeps W out.
            Assert.Equal(new[] { X, Y }, made.OrderBy(x => x));
        }

        /// <summary>
        /// The given stage comes first, then the lower stages counting down, then the higher ones
        /// counting up, so stage 2 gives 2, 1, 0, 3, 4.
        /// </summary>
        [Theory]
        [InlineData(2, new[] { 2, 1, 0, 3, 4 })]
        [InlineData(0, new[] { 0, 1, 2, 3, 4 })]
        [InlineData(4, new[] { 4, 3, 2, 1, 0 })]
        public void CatalystOrder(int stage, int[] expected) => Assert.Equal(expected, Catalysis.CatalystOrder(stage));

        [Fact]
        public void Reaches()
        {
            var makes = new Dictionary<int, HashSet<int>> { [1] = new() { 2 }, [2] = new() { 3, 1 }, [3] = new() { 1 } };
            Assert.False(Catalysis.Reaches(makes, new[] { 1 }, new[] { 4 }));   // the cycle ends
            Assert.True(Catalysis.Reaches(makes, new[] { 1 }, new[] { 3 }));
            Assert.True(Catalysis.Reaches(makes, new[] { 5 }, new[] { 5 }));    // a start item is a target
            Assert.False(Catalysis.Reaches(makes, new[] { 5 }, new[] { 1 }));
        }

        /// <summary>
        /// Depth is placed on stages 0 to 4 against the deepest depth, and out-of-range values
        /// clamp. With 19 as the deepest, 3 is still stage 0 and 4 is stage 1, while both 19 and 40
        /// land on 4.
        /// </summary>
        [Theory]
        [InlineData(3, 19, 0)]
        [InlineData(4, 19, 1)]
        [InlineData(19, 19, 4)]
        [InlineData(-5, 19, 0)]
        [InlineData(40, 19, 4)]
        public void Stage(int depth, int deepest, int expected) => Assert.Equal(expected, Catalysis.Stage(depth, deepest));

        [Fact]
        public void FillMissingRecipeIcons()
        {
            var recipeIdx = new uint[10];
            var itemIdx = new uint[10];
            var signalIdx = new uint[20010];
            itemIdx[5] = 57; itemIdx[6] = 58; itemIdx[7] = 0; itemIdx[8] = 59;
            recipeIdx[3] = 7; signalIdx[20002] = 99;
            var all = new[]
            {
                null,
                new RecipeProto { ID = 1, Results = new[] { 5 } },
                new RecipeProto { ID = 2, Results = new[] { 6 } },   // signal slot taken
                new RecipeProto { ID = 3, Results = new[] { 8 } },   // has an icon
                new RecipeProto { ID = 4, Results = new[] { 7 } },   // product without a slot
                new RecipeProto { ID = 5, Results = new[] { 50 } },  // product out of range
                new RecipeProto { ID = 6 },
                new RecipeProto { ID = 10, Results = new[] { 5 } },  // id out of range
                new RecipeProto { ID = 0, Results = new[] { 5 } },
            };
            // Only recipes 1 and 2 are counted. Recipe 2 gets its icon, but its signal slot 20002
            // keeps 99. Id 0, an id past the array, empty results, a product past the item array
            // and a product with icon 0 are all passed over.
            Assert.Equal(2, Catalysis.FillMissingRecipeIcons(recipeIdx, itemIdx, signalIdx, all, out bool changed));
            Assert.True(changed);
            Assert.Equal(new uint[] { 0, 57, 58, 7, 0, 0, 0, 0, 0, 0 }, recipeIdx);
            Assert.Equal((57u, 99u, 0u), (signalIdx[20001], signalIdx[20002], signalIdx[20003]));

            var fresh = new uint[10];
            // Without a signal array the recipe icon is still filled but changed stays false, so
            // changed reports signal-slot writes only.
            Assert.Equal(1, Catalysis.FillMissingRecipeIcons(fresh, itemIdx, null, new[] { all[1] }, out changed));
            Assert.False(changed); Assert.Equal(57u, fresh[1]);
            Assert.Equal(0, Catalysis.FillMissingRecipeIcons(null, itemIdx, signalIdx, all, out _));
            Assert.Equal(0, Catalysis.FillMissingRecipeIcons(fresh, null, signalIdx, all, out _));
            Assert.Equal(0, Catalysis.FillMissingRecipeIcons(fresh, itemIdx, signalIdx, null, out _));
        }
    }
}
