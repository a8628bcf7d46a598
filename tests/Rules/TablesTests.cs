/*
 * Tests for the recipe tables built by Tables.All, checked with and without the genesis flag. Each
 * test builds the full list, then checks counts, id uniqueness, grid rows and columns, and chosen
 * recipes' inputs and outputs. Other tests check the English text from Tables.Describe and the
 * round trip between Tables.Dust and Tables.OreOf.
 */
using System.Linq;
using OreEnrichment;
using Xunit;

namespace OreEnrichment.Tests.Rules
{
    public class TablesTests
    {
        /// <summary>
        /// Names an item as "#" plus its id, so Describe output can be matched exactly. For
        /// example, 1101 gives "#1101".
        /// </summary>
        static string N(int id) => "#" + id;

        [Fact]
        public void AllWithGenesis()
        {
            var all = Tables.All(true);
            // 13 ores crushed and washed; products 0-10 in three tiers, rare 11-15 in two.
            Assert.Equal(26, all.Count(a => a.Tech == 0));
            Assert.Equal(43, all.Count(a => a.Tech > 0));
            // Ids must be unique: if any repeat, the distinct count falls below the total.
            Assert.Equal(all.Count, all.Select(a => a.Id).Distinct().Count());
            var crush = all.Where(a => a.Row == 1).ToList();
            Assert.Equal(new[] { 9501, 9502, 9503, 9504, 9505, 9506, 9548, 9549, 9550, 9551, 9552, 9553, 9554 }, crush.Select(a => a.Id));
            // Crushing fills row 1 with one column per ore, in ore order.
            Assert.Equal(Enumerable.Range(1, 13), crush.Select(a => a.Col));
            // Washing ids come in two blocks, 9511-9516 and then 9555-9561, in the same ore order
            // as crushing.
            Assert.Equal(Enumerable.Range(9511, 6).Concat(Enumerable.Range(9555, 7)), all.Where(a => a.Row == 2).Select(a => a.Id));
            var wash = all.Single(a => a.Id == 9511);
            Assert.Equal(new[] { 1001, 1000 }, wash.In); Assert.Equal(new[] { 2, 1 }, wash.InN); Assert.Equal(new[] { 3 }, wash.OutN);

            // Glass tier I: 2 stone dust x 4; silicon dust is plentiful, so 2 at tier I.
            var glass = all.Single(a => a.Id == 9533);
            Assert.Equal((3, 5, 1, 720, 1, 4), (glass.Row, glass.Col, glass.Tech, glass.Time, glass.Type, glass.Normal));
            Assert.Equal(new[] { 9453, 9455 }, glass.In); Assert.Equal(new[] { 8, 2 }, glass.InN);
            Assert.Equal(new[] { 1110 }, glass.Out); Assert.Equal(new[] { 6 }, glass.OutN);
            // Aluminium (product 9) tier II: first of the later id block, hence 9562 + 1.
            var al = all.Single(a => a.Id == 9563);
            Assert.Equal((4, 10), (al.Row, al.Col)); Assert.Equal(new[] { 9462, Tables.NaOH }, al.In); Assert.Equal(new[] { 4, 1 }, al.InN);
            // Rare products: rows 6-7 from column 8; no tier III.
            var rare = all.Where(a => a.Tech > 0 && Tables.OreOf(a.In[0]) >= 8).ToList();
            Assert.Equal(10, rare.Count);
            Assert.All(rare, a => Assert.Equal(a.Tech + 5, a.Row));
            Assert.Equal(new[] { 8, 8, 9, 9, 10, 10, 11, 11, 12, 12 }, rare.Select(a => a.Col));
            var last = all.Last();
            Assert.Equal((9581, 7, 12, 9), (last.Id, last.Row, last.Col, last.GbType));
            Assert.Equal(new[] { 9468, 1109 }, last.In); Assert.Equal(new[] { 24, 1 }, last.InN);
        }

        [Fact]
        public void AllWithoutGenesis()
        {
            var all = Tables.All(false);
            Assert.Equal(22, all.Count(a => a.Tech == 0));
            Assert.Equal(37, all.Count(a => a.Tech > 0));
            // With the flag off, ores 6 and 7 are gone, along with every recipe that uses their
            // dusts (9462, 9463) or makes outputs 6203 or 7705.
            Assert.DoesNotContain(all, a => a.Ore == 6 || a.Ore == 7 || a.In.Contains(9462) || a.In.Contains(9463) || a.Out[0] == 6203 || a.Out[0] == 7705);
            // Columns close up over the two absent ores; rare ores and their products stay.
            var crush = all.Where(a => a.Row == 1).ToList();
            Assert.Equal(Enumerable.Range(1, 11), crush.Select(a => a.Col));
            // The seventh crushing recipe is ore 8, moved from column 9 to column 7.
            Assert.Equal((8, 9550, 7), (crush[6].Ore, crush[6].Id, crush[6].Col));
            // All ten rare recipes remain in rows 6 and 7.
            Assert.Equal(10, all.Count(a => a.Row >= 6));
        }

        [Fact]
        public void DescribeCrushingAndWashing()
        {
            // Builds a bare Tech 0 Alt. One input makes it a crushing recipe and two make it
            // washing.
            string d(int ore, int inputs) => Tables.Describe(new Alt { Tech = 0, Ore = ore, In = new int[inputs] }, N);
            Assert.StartsWith("1 ore gives 1 dust.\nSmelted with an additive, dust gives 1.5, 2 or 3 times", d(0, 1));
            // A rare ore loses the third factor, 3.
            Assert.StartsWith("1 ore gives 1 dust.\nSmelted with an additive, dust gives 1.5 or 2 times", d(8, 1));
            // Washing scales each crushed factor by 1.5: 1.5 gives 2.25, 2 gives 3, and 3 gives
            // 4.5.
            Assert.EndsWith("washed dust ends up as 2.25, 3 or 4.5 times what the ore gives in its normal recipe.", d(5, 2));
            Assert.EndsWith("washed dust ends up as 2.25 or 3 times what the ore gives in its normal recipe.", d(12, 2));
            // Ore unset falls back to column - 1: column 9 is ore 8, rare.
            Assert.Equal(d(8, 2), Tables.Describe(new Alt { Tech = 0, Col = 9, In = new int[2] }, N));
        }

        [Fact]
        public void DescribeEnriched()
        {
            var all = Tables.All();
            // Worked example: 8 out against a normal 4 gives x2 with crushed dust and x3 (2 × 1.5)
            // with washed dust. The extra input line states the gain, 8 − 4 = 4.
            Assert.Equal("8 #1101 from 4 #9451. The normal recipe makes 4 from the same ore.\nPer ore: x2 with crushed dust, x3 with washed dust."
                + "\n1 #1120 per batch,\n1 #9453 as well: the batch gives 4 more than without.",
                Tables.Describe(all.Single(a => a.Id == 9522), N));
            // 6 against 4 gives x1.5 with crushed dust and x2.25 with washed dust. The gain is 6 −
            // 4 = 2.
            Assert.Equal("6 #1110 from 8 #9453. The normal recipe makes 4 from the same ore.\nPer ore: x1.5 with crushed dust, x2.25 with washed dust."
                + "\n2 #9455 per batch: the batch gives 2 more than without.", Tables.Describe(all.Single(a => a.Id == 9533), N));
            // Steel's input is an ingot: no per-ore line, "same amount".
            Assert.Equal("8 #1103 from 12 #1101. The normal recipe makes 4 from the same amount.\n1 #1109 per batch: the batch gives 4 more than without.",
                Tables.Describe(all.Single(a => a.Id == 9546), N));
        }

        [Fact]
        public void DustOreOfRoundTrip()
        {
            // Every ore index must map to a dust and back to the same ore.
            for (int ore = 0; ore < Tables.Ores.Length; ore++) Assert.Equal(ore, Tables.OreOf(Tables.Dust(ore)));
            // Dust ids run from 9451 for ores 0-5, then jump to 9462 for ore 6.
            Assert.Equal(new[] { 9451, 9456, 9462, 9468 }, new[] { 0, 5, 6, 12 }.Select(Tables.Dust));
            // 9457-9461 are the gold and silver items.
            foreach (int id in new[] { 9450, 9457, 9458, 9459, 9460, 9461, 9469, 1001 }) Assert.Equal(-1, Tables.OreOf(id));
        }
    }
}
