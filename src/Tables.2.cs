/*
 * Defines the recipes this mod adds as plain Alt records, along with the text that describes them.
 * All builds crushing and washing recipes that turn six ores into their dusts. It then builds
 * three enrichment tiers per product from the Products table, deriving ids, rows, columns, counts
 * and times from the tier arrays. Describe turns one Alt into a description, using its Normal
 * amount to state the gain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OreEnrichment
{
    // A recipe this mod adds: crushing, washing or enrichment.
    public sealed class Alt
    {
        public int Id, Type, Time, Row, Col;
        public int Tech, GbType, Normal; // Tech 0: available from the start
        /// <summary>
        /// In and InN, and Out and OutN, are parallel: the count at index i belongs to the item at
        /// index i. In[0] is the main input that Describe reads.
        /// </summary>
        public int[] In, InN, Out, OutN;
        public string Name, Tier, Badge;
        // Also made by hand.
        public bool Handcraft;
    }

    public static class Tables
    {
        // RecipeType.
        public const int Smelt = 1, Chemical = 2, Refine = 3, Assemble = 4, Particle = 5;
        public const int Water = 1000, Hydrogen = 1120, Acid = 1116, Oil = 1114, Graphite = 1109,
                         FireIce = 1011, Organic = 1117, Unipolar = 1016, Fractal = 1013,
                         Kimberlite = 1012, Grating = 1014, Spiniform = 1015;
        public const int Iron = 0, Copper = 1, Stone = 2, Coal = 3, Silicon = 4, Titanium = 5;
        /// <summary>
        /// Dusts are 9451 to 9456, crushing starts at 9501, washing at 9511, and enrichment at
        /// 9521, with three ids per product.
        /// </summary>
        public const int DustBase = 9451, CrushBase = 9501, WashBase = 9511, EnrichBase = 9521;
        public const int GbFurnace = 11, GbPlasmaFurnace = 13, GbPolymer = 16;
        // Washing gives this many times the dust of crushing.
        public const double WashGain = 1.5;
        /// <summary>
        /// Ore is an index from 0 to 5 into Ores, not an item id: Dust(Coal) is 9454.
        /// </summary>
        public static int Dust(int ore) => DustBase + ore;
        // Inputs cheap enough that a tier-I recipe takes two of them: hydrogen, water and the dusts.
        public static bool Plentiful(int item) => item == Hydrogen || item == Water
            || (item >= DustBase && item < DustBase + 6);

        /// <summary>
        /// Tech 0 marks crushing and washing, and the input count tells them apart: one input means
        /// crushing. For enrichment, gain is the product per batch divided by Normal; tier II gives
        /// 8 / 4 = 2 with crushed dust and 2 * 1.5 = 3 with washed dust.
        /// </summary>
        public static string Describe(Alt a, Func<int, string> name)
        {
            var c = CultureInfo.InvariantCulture;
            if (a.Tech == 0)
                return Lang.T(a.In.Length == 1
                    ? "1 ore gives 1 dust.\nSmelted with an additive, dust gives 1.5, 2 or 3 times what the ore gives in its normal recipe (Ore Enrichment I to III).\nWashing instead of crushing gives 1.5 times as much dust."
                    : "2 ore and 1 water give 3 dust: 1.5 times the dust of crushing.\nThis multiplies with Ore Enrichment: washed dust ends up as 2.25, 3 or 4.5 times what the ore gives in its normal recipe.");
            var normal = a.Normal;
            var gain = (double)a.OutN[0] / normal;
            var fromDust = a.In[0] >= DustBase && a.In[0] < DustBase + Ores.Length;
            var text = new StringBuilder();
            text.Append(Lang.F(fromDust
                    ? "{0} {1} from {2} {3}. The normal recipe makes {4} from the same ore."
                    : "{0} {1} from {2} {3}. The normal recipe makes {4} from the same amount.",
                a.OutN[0], name(a.Out[0]), a.InN[0], name(a.In[0]), normal));
            if (fromDust)
                text.Append("\n").Append(Lang.F("Per ore: x{0} with crushed dust, x{1} with washed dust.",
                    gain.ToString("0.##", c), (gain * WashGain).ToString("0.##", c)));
            // Additives start at index 1. The first is phrased per batch and later ones as well,
            // and only the last closes the sentence with the extra yield, for example 12 - 4 = 8
            // at tier III.
            for (var i = 1; i < a.In.Length; i++)
                text.Append("\n").Append(Lang.F(i == 1 ? "{0} {1} per batch" : "{0} {1} as well", a.InN[i], name(a.In[i])))
                    .Append(i == a.In.Length - 1 ? Lang.F(": the batch gives {0} more than without.", a.OutN[0] - normal) : ",");
            return text.ToString();
        }

        public static List<Alt> All()
        {
            var a = new List<Alt>();
            // Crushing and washing of each ore into its dust.
            for (var i = 0; i < Ores.Length; i++)
            {
                a.Add(new Alt { Id = CrushBase + i, Type = Assemble, Time = 30, Row = 1, Col = i + 1,
                    Tech = 0, Handcraft = true,
                    Name = OreNames[i] + " Ore Crushing",
                    In = new[] { Ores[i] }, InN = new[] { 1 },
                    Out = new[] { Dust(i) }, OutN = new[] { 1 } });
                // Washing gives 3 dust from 2 ore, which is 1.5 dust per ore against crushing's 1,
                // the factor WashGain.
                a.Add(new Alt { Id = WashBase + i, Type = Chemical, Time = 90, Row = 2, Col = i + 1,
                    Tech = 0,
                    Name = OreNames[i] + " Ore Washing",
                    In = new[] { Ores[i], Water }, InN = new[] { 2, 1 },
                    Out = new[] { Dust(i) }, OutN = new[] { 3 } });
            }
            // Makes one recipe per product and tier, with Id 9521 + r * 3 + t, row 3 + t and
            // column r + 1. Steel at tier I (r 8, t 0) gets id 9545, takes 3 * 4 = 12 of item 1101
            // in 180 * 6 = 1080 time, and gives 6 steel.
            for (var r = 0; r < Products.Length; r++) for (var t = 0; t < TierIn.Length; t++)
            {
                var p = Products[r][0];
                var extra = Products[r][t + 1];
                var inputs = new List<int> { p[1] };
                var counts = new List<int> { p[2] * TierIn[t] };
                foreach (var x in extra)
                {
                    inputs.Add(x);
                    counts.Add(t == 0 && Plentiful(x) ? 2 : 1);
                }

                a.Add(new Alt { Id = EnrichBase + r * TierIn.Length + t, Type = Products[r][4][t],
                    GbType = Products[r][5][t],
                    Time = p[3] * TierOut[t], Row = 3 + t, Col = r + 1,
                    Tech = t + 1,
                    Name = ProductNames[r] + " (" + TierNames[t] + ")", Tier = TierNames[t],
                    Normal = TierIn[t],
                    In = inputs.ToArray(), InN = counts.ToArray(),
                    Out = new[] { p[0] }, OutN = new[] { TierOut[t] } });
            }
            return a;
        }

        public static readonly int[] Ores = { 1001, 1002, 1005, 1006, 1003, 1004 };
        public static readonly string[] OreNames = { "Iron", "Copper", "Stone", "Coal", "Silicon", "Titanium" };
        // Icon file names of the dusts.
        public static readonly string[] Icons = { "iron-dust", "copper-dust", "stone-dust", "coal-dust", "silicon-dust", "titanium-dust" };
        // Per tier: batches of the main input, and the product a batch gives.
        public static readonly int[] TierIn = { 4, 4, 4 };
        /// <summary>
        /// With TierIn 4 at every tier, the yield per batch rises from 6 to 8 to 12, which is 1.5,
        /// 2 and 3 times Normal.
        /// </summary>
        public static readonly int[] TierOut = { 6, 8, 12 };
        public static readonly string[] TierNames = { "Enriched I", "Enriched II", "Enriched III" };
        static readonly string[] ProductNames = { "Iron Ingot", "Magnet", "Copper Ingot", "Stone Brick", "Glass", "Energetic Graphite", "High-Purity Silicon", "Titanium Ingot", "Steel" };
        // Per product: { result, main input, its count per batch, time }, the additives of
        // tiers I to III, the recipe type of each tier, and the GB type of each tier.
        static readonly int[][][] Products =
        {
            new[] { new[] { 1101, Dust(Iron), 1, 60 }, new[] { 1120 }, new[] { 1120, Dust(Stone) }, new[] { 1011 }, new[] { 1, 1, 1 }, new[] { 0, GbFurnace, GbPlasmaFurnace } },
            new[] { new[] { 1102, Dust(Iron), 1, 90 }, new[] { Dust(Coal) }, new[] { 1120 }, new[] { 1016 }, new[] { 1, 1, 5 }, new[] { 0, GbFurnace, 0 } },
            new[] { new[] { 1104, Dust(Copper), 1, 60 }, new[] { 1116 }, new[] { 1116, Dust(Iron) }, new[] { 1117 }, new[] { 2, 2, 2 }, new[] { 0, 0, GbPolymer } },
            new[] { new[] { 1108, Dust(Stone), 1, 60 }, new[] { Dust(Coal) }, new[] { 1000 }, new[] { 1116 }, new[] { 1, 4, 2 }, new[] { 0, 0, 0 } },
            new[] { new[] { 1110, Dust(Stone), 2, 120 }, new[] { Dust(Silicon) }, new[] { 1116 }, new[] { 1013 }, new[] { 1, 2, 1 }, new[] { 0, 0, GbFurnace } },
            new[] { new[] { 1109, Dust(Coal), 2, 120 }, new[] { 1120 }, new[] { 1114 }, new[] { 1011 }, new[] { 1, 3, 2 }, new[] { 0, 0, GbPolymer } },
            new[] { new[] { 1105, Dust(Silicon), 2, 120 }, new[] { Dust(Coal) }, new[] { 1109 }, new[] { 1120, 1014 }, new[] { 1, 1, 2 }, new[] { GbFurnace, GbFurnace, 0 } },
            new[] { new[] { 1106, Dust(Titanium), 2, 120 }, new[] { 1116 }, new[] { 1116, Dust(Coal) }, new[] { 1120, 1015 }, new[] { 2, 2, 1 }, new[] { 0, 0, GbPlasmaFurnace } },
            new[] { new[] { 1103, 1101, 3, 180 }, new[] { Dust(Coal) }, new[] { 1109 }, new[] { 1012 }, new[] { 1, 1, 1 }, new[] { 0, GbFurnace, GbPlasmaFurnace } },
        };
    }
}
