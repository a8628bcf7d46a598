/*
 * Tests Precious. Rule derives one gold and/or silver variant from a number, a product and that
 * product's inputs, and Variants returns a fixed table of them. Make rewrites a recipe's arrays
 * for a given variant, using its batch counts, extras and product. Amount turns units into a count
 * of the extra item.
 */
using System.Linq;
using OreEnrichment;
using Xunit;

namespace OreEnrichment.Tests.Rules
{
    public class PreciousTests
    {
        [Fact]
        public void RuleRefuses()
        {
            Assert.Null(Precious.Rule(0, 2001, new[] { 1301 }, false));
            // In these tests, 0 and 2000 are refused as the first argument while 1 to 1999 are
            // accepted. The variant id comes out as 7000 plus that argument: 1 gives 7001 and 1999
            // gives 8999.
            Assert.Null(Precious.Rule(2000, 2001, new[] { 1301 }, false));
            Assert.Null(Precious.Rule(50, 1301, new[] { 1301 }, false));   // core part
            Assert.Null(Precious.Rule(50, 9460, new[] { 1301 }, false));   // chain item
            Assert.Null(Precious.Rule(50, 2001, new[] { 1101, 1102 }, false));
            Assert.Null(Precious.Rule(50, 2001, null, false));
            // 6 inputs + 1 result + 1 extra = 8 icons.
            Assert.Null(Precious.Rule(50, 2001, new[] { 1301, 1, 2, 3, 4, 5 }, false));
            // The trailing argument also counts toward the icon limit; at 2 it already rules out
            // five inputs.
            Assert.Null(Precious.Rule(50, 2001, new[] { 1301, 1, 2, 3, 4 }, false, 2));
        }

        [Fact]
        public void RuleMetals()
        {
            var au = Precious.Rule(1999, 2001, new[] { 1101, 1301 }, false);
            // 1301 brings gold: 4 batches in, 8 out, 6 per unit and tech 1. The extra 9460 has
            // count 0 here, and Make sets its real count through Amount.
            Assert.Equal((8999, 2001, 4, 8, 6, 1, "badge-au2", " (Gold)"), (au.Id, au.Product, au.BatchesIn, au.BatchesOut, au.Per, au.Tech, au.Badge, au.Suffix));
            Assert.Equal(new[] { 9460 }, au.Extra); Assert.Equal(new[] { 0 }, au.ExtraN);

            var ag = Precious.Rule(1, 2002, new[] { 1202 }, true);
            Assert.Equal((7001, 2, 3, 10, 2, "badge-ag2", " (Silver)"), (ag.Id, ag.BatchesIn, ag.BatchesOut, ag.Per, ag.Tech, ag.Badge, ag.Suffix));
            Assert.Equal(new[] { 9461 }, ag.Extra);

            var both = Precious.Rule(5, 2003, new[] { 1202, 1301 }, false);
            // With both parts, the badge and suffix name both metals, and the extras list gold
            // before silver.
            Assert.Equal((10, "badge-auag", " (Gold and Silver)"), (both.BatchesOut, both.Badge, both.Suffix));
            Assert.Equal(new[] { 9460, 9461 }, both.Extra); Assert.Equal(new[] { 0, 0 }, both.ExtraN);
            var building = Precious.Rule(5, 2003, new[] { 1202, 1301 }, true);
            // The true flag changes the numbers to 2 batches in, 4 out and 10 per unit.
            Assert.Equal((2, 4, 10), (building.BatchesIn, building.BatchesOut, building.Per));

            // 5 inputs + 1 result leave room for one extra: silver is dropped.
            var full = Precious.Rule(5, 2003, new[] { 1202, 1301, 1, 2, 3 }, false);
            Assert.Equal(new[] { 9460 }, full.Extra);
            Assert.Equal((8, "badge-au2"), (full.BatchesOut, full.Badge));
        }

        [Fact]
        public void Variants()
        {
            var v = Precious.Variants();
            // There are 36 variants with consecutive ids from 9620. The last six, from index 30
            // on, are the fluid ones.
            Assert.Equal(Enumerable.Range(9620, 36), v.Select(x => x.Id));
            // First part 1202 uses silver, second 1301 gold.
            Assert.Equal(new[] { "badge-ag1", "badge-ag2", "badge-ag3", "badge-au1" }, v.Take(4).Select(x => x.Badge));
            Assert.Equal(new[] { 6, 8, 12 }, v.Take(3).Select(x => x.BatchesOut));
            Assert.Equal(new[] { 2, 3, 4 }, v.Take(3).Select(x => x.Row));
            Assert.Equal(new[] { 9459, 9461 }, v[2].Extra);
            Assert.Equal(new[] { 9458 }, v[3].Extra);
            Assert.Equal((1303, 4, 2), (v[9].Product, v[9].Col, v[9].Row));
            var fluid = v.Skip(30).ToList();
            Assert.All(fluid, f => Assert.Equal((4, 10, 1, 6, 3, "badge-fluid", 2), (f.BatchesIn, f.BatchesOut, f.Tab, f.Row, f.Tech, f.Badge, f.ExtraN[0])));
            Assert.Equal((1103, 1101, 0, 1), (fluid[0].Product, fluid[0].Ore, fluid[0].Dust, fluid[0].Type));
            Assert.Equal((1108, 1005, 9453, 4, 6, 6206), (fluid[5].Product, fluid[5].Ore, fluid[5].Dust, fluid[5].Type, fluid[5].Col, fluid[5].Extra[0]));
        }

        [Fact]
        public void MakeFluidSwapsOreForDust()
        {
            var v = Precious.Variants().Single(x => x.Product == 1104);
            int[] results = { 1104 };
            // The ore 1002 is replaced by 9452 at 1 × 4 batches. The extra 7002 is appended at its
            // ExtraN of 2, the single result is scaled to 10, and the results come back in a new
            // array.
            Assert.True(Precious.Make(v, new[] { 1002 }, new[] { 1 }, results, new[] { 1 }, out var i2, out var c2, out var r2, out var rc2));
            Assert.Equal(new[] { 9452, 7002 }, i2);
            Assert.Equal(new[] { 4, 2 }, c2);
            Assert.Equal(new[] { 1104 }, r2); Assert.NotSame(results, r2);
            Assert.Equal(new[] { 10 }, rc2);
        }

        [Fact]
        public void MakeWithAmount()
        {
            var v = Precious.Rule(50, 2001, new[] { 1301, 1101 }, false);
            // 2 A and 1 B at 4 batches: 12 units, 2 gold at 6 per.
            Assert.True(Precious.Make(v, new[] { 1301, 1101 }, new[] { 2, 1 }, new[] { 2001, 1120 }, new[] { 1, 2 }, out var i2, out var c2, out _, out var rc2));
            Assert.Equal(new[] { 1301, 1101, 9460 }, i2);
            Assert.Equal(new[] { 8, 4, 2 }, c2);
            // 2 and 1 at 4 batches are 12 units. Amount(12, 6) gives the 2 of 9460, and the
            // results are multiplied by the 8 out-batches.
            Assert.Equal(new[] { 8, 16 }, rc2);
        }

        [Fact]
        public void MakeRefuses()
        {
            var v = Precious.Rule(50, 2001, new[] { 1301 }, false);
            // A recipe that already uses 9460 is refused, and the out arrays are then null. The
            // same happens when the recipe already yields 9460 or its result is not the variant's
            // product.
            Assert.False(Precious.Make(v, new[] { 1301, 9460 }, new[] { 1, 1 }, new[] { 2001 }, new[] { 1 }, out var i2, out _, out _, out _));
            Assert.Null(i2);
            Assert.False(Precious.Make(v, new[] { 1301 }, new[] { 1 }, new[] { 2001, 9460 }, new[] { 1, 1 }, out _, out _, out _, out _));
            Assert.False(Precious.Make(v, new[] { 1301 }, new[] { 1 }, new[] { 2002 }, new[] { 1 }, out _, out _, out _, out _));
        }

        /// <summary>
        /// The cases fit rounding units ÷ per to the nearest whole number, with 1.5 rounding up and
        /// 1 as the least value: 8/6 gives 1, 9/6 gives 2, 20/6 gives 3 and 0 gives 1.
        /// </summary>
        [Theory]
        [InlineData(8, 6, 1)]
        [InlineData(9, 6, 2)]
        [InlineData(20, 6, 3)]
        [InlineData(0, 6, 1)]
        public void Amount(int units, int per, int expected) => Assert.Equal(expected, Precious.Amount(units, per));
    }
}
