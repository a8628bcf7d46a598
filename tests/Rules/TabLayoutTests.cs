using OreEnrichment;
using Xunit;

namespace OreEnrichment.Tests.Rules
{
    public class TabLayoutTests
    {
        [Theory]
        [InlineData(5, 3)]   // tabs 2 and 4 hidden below it
        [InlineData(4, 3)]   // a hidden tab does not count itself
        [InlineData(1, 1)]
        public void Slot(int index, int slot) => Assert.Equal(slot, TabLayout.Slot(index, new[] { 2, 4 }));
    }
}
