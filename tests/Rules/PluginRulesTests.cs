/*
 * Covers three static helpers on Plugin. Layout reads tech positions into a column origin, a
 * column step, a starting y and the static RowGap. PickNormal chooses a plain ore-to-product
 * recipe from a list. MergeInputs folds scaled extra inputs into a base input list. Because Layout
 * writes RowGap, its test saves and restores that field.
 */
using System.Collections.Generic;
using OreEnrichment;
using UnityEngine;
using Xunit;

namespace OreEnrichment.Tests.Rules
{
    public class PluginRulesTests
    {
        static TechProto T(float x, float y, bool published = true, int page = 0) => new TechProto { Published = published, page = page, Position = new Vector2(x, y) };

        [Fact]
        public void Layout()
        {
            float saved = Plugin.RowGap;
            try
            {
                // Row starts 1, 6.5, 6.5, 10.5; x steps 0.5 (ignored), 4, 4; y steps 3, 3, 4.
                Plugin.Layout(new[]
                {
                    T(1, -3), T(1.5f, -3), T(2, -3), T(2.5f, -3), T(6.5f, -7), T(6.5f, -10), T(10.5f, -10), T(10.5f, -13),
                    null, T(-20, -40, published: false), T(-30, -50, page: 1),
                }, out float x0, out float dx, out float y0);
                // Null, unpublished and page 1 techs are left out. The y0 of -16 sits one row gap
                // of 3 below the lowest tech, at -13.
                Assert.Equal((6.5f, 4f, -16f, 3f), (x0, dx, y0, Plugin.RowGap));

                Plugin.Layout(new TechProto[0], out x0, out dx, out y0);
                Assert.Equal((0f, 4f, -4f, 4f), (x0, dx, y0, Plugin.RowGap));
            }
            finally { Plugin.RowGap = saved; }
        }

        /// <summary>
        /// Item counts default to zeros of the inputs' length, and result counts stay null when
        /// results are null.
        /// </summary>
        static RecipeProto R(int id, int[] items, int[] results, int[] counts = null) => new RecipeProto
        { ID = id, Items = items, ItemCounts = counts ?? new int[items.Length], Results = results, ResultCounts = results == null ? null : new int[results.Length] };

        [Fact]
        public void PickNormal()
        {
            var shared = R(10, new[] { 1001, 1120 }, new[] { 1101 });
            var by = R(11, new[] { 1001 }, new[] { 1101, 1102 });
            var single = R(12, new[] { 1001 }, new[] { 1101 });
            var list = new List<RecipeProto>
            {
                null, R(5, new[] { 1001 }, new[] { 1101 }, new int[0]), R(6, new[] { 1001 }, null),
                R(7, new[] { 1001 }, new[] { 1102, 1101 }), R(9, new[] { 1001 }, new[] { 1101 }),
                shared, by, R(13, new[] { 1001 }, new[] { 1101 }), single,
            };
            var mine = new HashSet<int> { 9 };
            // Recipe 5 has a count array shorter than its inputs, 6 has no results, 7 lists 1101
            // second and 9 is in mine. Of the equal recipes 12 and 13, 12 wins although 13 comes
            // first.
            Assert.Same(single, Plugin.PickNormal(list, mine, 1101, 1001, true));
            // A recipe with a byproduct is preferred to one needing the extra input 1120, which is
            // taken only when the last flag is true.
            Assert.Same(by, Plugin.PickNormal(new[] { shared, by }, mine, 1101, 1001, true));
            Assert.Same(shared, Plugin.PickNormal(new[] { shared }, null, 1101, 1001, true));
            Assert.Null(Plugin.PickNormal(new[] { shared }, null, 1101, 1001, false));
            Assert.Null(Plugin.PickNormal(list, mine, 1101, 1006, true));
        }

        [Fact]
        public void MergeInputs()
        {
            int[] baseIn = { 9451, 1120 }, baseInN = { 4, 2 };
            Plugin.MergeInputs(baseIn, baseInN, new[] { 1001, 1120, 1006 }, new[] { 1, 2, 3 }, 0, 3, out var outIn, out var outInN);
            Assert.Equal(new[] { 9451, 1120, 1006 }, outIn);
            // 1001 is left out. 1120, already in the base, rises to 2 + 2 × 3 = 8, and 1006 is
            // appended at 3 × 3 = 9.
            Assert.Equal(new[] { 4, 8, 9 }, outInN);
            Assert.Equal(new[] { 9451, 1120 }, baseIn); Assert.Equal(new[] { 4, 2 }, baseInN);
        }
    }
}
