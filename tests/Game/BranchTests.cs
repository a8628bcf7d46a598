/*
 * Checks three helpers that the research and recipe jobs rest on, using the tech tree that the
 * shared fixture loaded. NewTech lends a gate tech's costs to a new tech, Append grows a proto
 * set, and TechUnlocking finds the tech that unlocks an item.
 */
using System;
using System.Linq;
using Xunit;

namespace OreEnrichment.Tests.Game
{
    /// <summary>The branches the research jobs rest on, on the loaded game's tech tree.</summary>
    [Collection("game")]
    public class BranchTests
    {
        /// <summary>
        /// The loaded game is not kept here; the tests reach it through LDB, which the shared
        /// fixture has filled.
        /// </summary>
        public BranchTests(LoadedGame game) { }

        [Fact]
        public void NewTech_LendsTheCostsOfAGatePaidWithItems()
        {
            var items = LDB.techs.Select(1121);   // paid with coils and circuit boards
            var lent = Plugin.NewTech(1990, "a", "", "", 0, items.ID, 2, new int[0], default);
            Assert.Equal(items.Items, lent.Items);
            Assert.NotSame(items.Items, lent.Items);
            Assert.Equal(items.HashNeeded, lent.HashNeeded);

            var matrices = Plugin.NewTech(1990, "b", "", "", 0, 1123, 2, new int[0], default);   // paid with matrices
            Assert.Equal(new[] { 6001, 6002 }, matrices.Items);
            Assert.Equal(new[] { 10, 10 }, matrices.ItemPoints);
            Assert.Equal(72000, matrices.HashNeeded);
            Assert.Equal(new[] { 1123 }, matrices.PreTechsImplicit);

            // With a gate of 0 there is no tech to take costs from, and the test expects an
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Plugin.NewTech(1971, "c", "", "", 0, 0, 1, new int[0], default));
        }

        [Fact]
        public void Append_ReturnsTheFirstAddedIndexAndRebuildsTheIndex()
        {
            var set = new ProtoSet<RecipeProto>();
            set.Init(2);
            set.dataArray[0] = new RecipeProto { ID = 5 };
            set.dataArray[1] = new RecipeProto { ID = 6 };
            set.OnAfterDeserialize();
            var added = new[] { new RecipeProto { ID = 7 }, new RecipeProto { ID = 5 } };
            // The returned index is the set's old length: with 2 entries before, the first added
            // one lands at 2.
            Assert.Equal(2, Plugin.Append(set, added));
            Assert.Equal(4, set.dataArray.Length);
            Assert.Same(added[0], set.Select(7));
            Assert.Same(added[1], set.Select(5));   // a repeated id: the later entry wins
            Assert.Same(set.dataArray[1], set.Select(6));
        }

        [Fact]
        public void TechUnlocking_FindsTheFirstTechAndTheDeepest()
        {
            Assert.Equal(1123, Plugin.TechUnlocking(1120));   // hydrogen is a by-product of plasma refining
            Assert.Equal(0, Plugin.TechUnlocking(1001));      // raw ore
            // The deepest unlocking tech wins: 1604, which comes from one of the other items,
            // beats hydrogen's 1123. Raw ore gives 0 and changes nothing, so a list of only raw
            // ore gives 0.
            Assert.Equal(1604, Plugin.TechUnlockingLatest(new[] { 1120, 2104, 1001 }));
            Assert.Equal(1123, Plugin.TechUnlockingLatest(new[] { 1001, 1120 }));
            Assert.Equal(0, Plugin.TechUnlockingLatest(new[] { 1001 }));
        }
    }
}
