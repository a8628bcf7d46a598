/*
 * Checks that Lang.T translates a key for the current language and falls back to the key itself
 * when that language lacks it. It also checks that Lang.F formats numbers with a dot whatever the
 * thread culture, and that a translated template may reorder its placeholders. Both tests change
 * static state and restore English and the culture in finally, so later tests are not affected.
 */
using System.Globalization;
using OreEnrichment;
using Xunit;

namespace OreEnrichment.Tests.Rules
{
    public class LangTests
    {
        [Fact]
        public void T()
        {
            try
            {
                Assert.Equal("Iron", Lang.T("Iron"));
                Lang.Current = Language.Chinese;
                Assert.Equal(("铁", "Gold"), (Lang.T("Iron"), Lang.T("Gold")));
                Lang.Current = Language.Turkish;
                Assert.Equal(("Demir", "Gold"), (Lang.T("Iron"), Lang.T("Gold")));
            }
            finally { Lang.Current = Language.English; }
        }

        [Fact]
        public void F()
        {
            var culture = CultureInfo.CurrentCulture;
            try
            {
                var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                comma.NumberFormat.NumberDecimalSeparator = ",";
                CultureInfo.CurrentCulture = comma;
                // A comma-decimal culture is in force here, yet 1.5 still prints with a dot.
                Assert.Equal("1.5 and 2", Lang.F("{0} and {1}", 1.5, 2));
                Lang.Current = Language.Chinese;
                Assert.Equal("2 份铁矿产出 3 份铁粉。同样的矿石用普通配方只得 2 份。",
                    Lang.F("{0} {1} from {2} {3}. The normal recipe makes {4} from the same ore.", 3, "铁粉", 2, "铁矿", 2));
                Lang.Current = Language.Turkish;
                Assert.Equal("Cevher başına: öğütülmüş tozla x1.5, yıkanmış tozla x2.25.", Lang.F("Per ore: x{0} with crushed dust, x{1} with washed dust.", 1.5, 2.25));
            }
            finally { Lang.Current = Language.English; CultureInfo.CurrentCulture = culture; }
        }
    }
}
