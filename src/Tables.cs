/*
 * Builds the crushing, washing and enriched smelting recipes as Alt records from fixed tables, and
 * writes each recipe's description text. All first gives every existing ore one crushing and one
 * washing recipe that turn it into its dust. It then crosses each product row with the three
 * tiers, using OreOf and Exists to drop recipes whose dust comes from an ore that is absent
 * without genesis. Describe later reads the Alt fields that All filled in (Tech, In, InN, OutN,
 * Normal) to build the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OreEnrichment
{
    public static class Tables
    {
        public const int Smelt = 1, Chemical = 2, Refine = 3, Assemble = 4, Particle = 5;

        public const int Water = 1000, Hydrogen = 1120, Acid = 1116, Oil = 1114;
        public const int Graphite = 1109, FireIce = 1011, Organic = 1117, Unipolar = 1016, Fractal = 1013;
        public const int Kimberlite = 1012, Grating = 1014, Spiniform = 1015;

        // Ore indices into Ores.
        public const int Iron = 0, Copper = 1, Stone = 2, Coal = 3, Silicon = 4, Titanium = 5;
        public const int Aluminium = 6, Niobium = 7, KimberliteOre = 8, FractalOre = 9, FireIceOre = 10;
        public const int SpiniformOre = 11, UnipolarOre = 12;

        public const int DustBase = 9451, CrushBase = 9501, WashBase = 9511, EnrichBase = 9521;
        public const int BaseOres = 6;

        /// <summary>
        /// Item ids of the ores, in the order of the ore index constants; OreNames and Icons follow
        /// the same order, so the three arrays stay parallel.
        /// </summary>
        public static readonly int[] Ores = {1001, 1002, 1005, 1006, 1003, 1004,
            6202, 6201, 1012, 1013, 1011, 1015, 1016};
        public static readonly string[] OreNames = {"Iron", "Copper", "Stone", "Coal", "Silicon",
            "Titanium", "Aluminium", "Niobium", "Kimberlite", "Fractal Silicon",
            "Fire Ice", "Spiniform", "Unipolar Magnet"};
        public static readonly string[] Icons = {"iron-dust", "copper-dust", "stone-dust",
            "coal-dust", "silicon-dust", "titanium-dust", "aluminium-dust", "niobium-dust",
            "kimberlite-dust", "fractal-dust", "fire-ice-dust", "spiniform-dust", "unipolar-dust"};
        public static int Dust(int ore)
        {
            // Base ores 0 to 5 take DustBase plus the index, and later ores continue from
            // MoreDustBase, e.g. ore 8 gives 9462 + 2 = 9464.
            return ore < BaseOres ? DustBase + ore : MoreDustBase + ore - BaseOres;
        }
        public static bool Rare(int ore) { return ore >= 8; }
        /// <summary>
        /// Base and rare ores always exist; indices 6 and 7 exist only with genesis.
        /// </summary>
        public static bool Exists(int ore, bool genesis) { return genesis || ore < BaseOres || Rare(ore); }

        /// <summary>
        /// Per tier, how many dust the normal recipe's amount counts as; it is stored as Alt.Normal
        /// and Describe divides by it.
        /// </summary>
        public static readonly int[] TierIn = {4, 4, 4};
        public const int GenesisOnly = 2, RareCol = 8;

        public const int NaOH = 7020, HCl = 7014;
        /// <summary>
        /// Output count per tier; against the 4 of TierIn this gives 1.5, 2 and 3 times the normal
        /// yield.
        /// </summary>
        public static readonly int[] TierOut = {6, 8, 12};
        public static readonly string[] TierNames = {"Enriched I", "Enriched II", "Enriched III"};
        public const int GbFurnace = 11, GbPlasmaFurnace = 13, GbPolymer = 16, GbPrecision = 9;
        /// <summary>
        /// Washing turns 2 ore into 3 dust where crushing turns 1 into 1; Describe multiplies the
        /// per-ore rate by this factor.
        /// </summary>
        public const double WashGain = 1.5;
        static readonly string[] ProductNames = {"Iron Ingot", "Magnet", "Copper Ingot",
            "Stone Brick", "Glass", "Energetic Graphite", "High-Purity Silicon",
            "Titanium Ingot", "Steel", "Aluminium Ingot", "Niobium Ingot", "Diamond",
            "Crystal Silicon", "Graphene", "Carbon Nanotube", "Particle Container"};
        // Per product: {output, main input, main input count, time}, the additives of the
        // three tiers, the factory types of the three tiers and their Gb machine types.
        static readonly int[][][] Products = {
            new [] { new [] {1101, Dust(Iron), 1, 60}, new [] {Hydrogen}, new [] {Hydrogen, Dust(Stone)}, new [] {FireIce}, new [] {Smelt, Smelt, Smelt}, new [] {0, GbFurnace, GbPlasmaFurnace} },
            new [] { new [] {1102, Dust(Iron), 1, 90}, new [] {Dust(Coal)}, new [] {Hydrogen}, new [] {Unipolar}, new [] {Smelt, Smelt, Particle}, new [] {0, GbFurnace, 0} },
            new [] { new [] {1104, Dust(Copper), 1, 60}, new [] {Acid}, new [] {Acid, Dust(Iron)}, new [] {Organic}, new [] {Chemical, Chemical, Chemical}, new [] {0, 0, GbPolymer} },
            new [] { new [] {1108, Dust(Stone), 1, 60}, new [] {Dust(Coal)}, new [] {Water}, new [] {Acid}, new [] {Smelt, Assemble, Chemical}, new [] {0, 0, 0} },
            new [] { new [] {1110, Dust(Stone), 2, 120}, new [] {Dust(Silicon)}, new [] {Acid}, new [] {Fractal}, new [] {Smelt, Chemical, Smelt}, new [] {0, 0, GbFurnace} },
            new [] { new [] {1109, Dust(Coal), 2, 120}, new [] {Hydrogen}, new [] {Oil}, new [] {FireIce}, new [] {Smelt, Refine, Chemical}, new [] {0, 0, GbPolymer} },
            new [] { new [] {1105, Dust(Silicon), 2, 120}, new [] {Dust(Coal)}, new [] {Graphite}, new [] {Hydrogen, Grating}, new [] {Smelt, Smelt, Chemical}, new [] {GbFurnace, GbFurnace, 0} },
            new [] { new [] {1106, Dust(Titanium), 2, 120}, new [] {Acid}, new [] {Acid, Dust(Coal)}, new [] {Hydrogen, Spiniform}, new [] {Chemical, Chemical, Smelt}, new [] {0, 0, GbPlasmaFurnace} },
            new [] { new [] {1103, 1101, 3, 180}, new [] {Dust(Coal)}, new [] {Graphite}, new [] {Kimberlite}, new [] {Smelt, Smelt, Smelt}, new [] {0, GbFurnace, GbPlasmaFurnace} },
            new [] { new [] {6203, Dust(Aluminium), 1, 60}, new [] {Dust(Coal)}, new [] {NaOH}, new [] {Acid}, new [] {Smelt, Chemical, Chemical}, new [] {0, 0, 0} },
            new [] { new [] {7705, Dust(Niobium), 1, 60}, new [] {Hydrogen}, new [] {HCl}, new [] {Acid}, new [] {Smelt, Chemical, Chemical}, new [] {GbPlasmaFurnace, 0, 0} },
            new [] { new [] {1112, Dust(KimberliteOre), 1, 45}, new [] {Hydrogen}, new [] {Graphite}, null, new [] {Smelt, Smelt, 0}, new [] {GbFurnace, GbFurnace, 0} },
            new [] { new [] {1113, Dust(FractalOre), 1, 45}, new [] {Dust(Silicon)}, new [] {Hydrogen}, null, new [] {Smelt, Smelt, 0}, new [] {GbFurnace, GbFurnace, 0} },
            new [] { new [] {1123, Dust(FireIceOre), 1, 60}, new [] {Water}, new [] {Acid}, null, new [] {Chemical, Chemical, 0}, new [] {0, 0, 0} },
            new [] { new [] {1124, Dust(SpiniformOre), 1, 120}, new [] {Hydrogen}, new [] {Acid}, null, new [] {Chemical, Chemical, 0}, new [] {0, 0, 0} },
            new [] { new [] {1206, Dust(UnipolarOre), 6, 120}, new [] {Dust(Iron)}, new [] {Graphite}, null, new [] {Assemble, Assemble, 0}, new [] {GbPrecision, GbPrecision, 0} },
        };
        public const int MoreDustBase = 9462, MoreCrushBase = 9548, MoreWashBase = 9555, MoreEnrichBase = 9562;

        /// <summary>
        /// Items needed two per batch at tier I: hydrogen, water and the dusts of the six base ores
        /// (9451 to 9456).
        /// </summary>
        public static bool Plentiful(int item) { return item == Hydrogen || item == Water || item >= DustBase && item < DustBase + BaseOres; }
        /// <summary>
        /// Crushing and washing recipes (Tech 0) get a fixed text chosen by input count and rarity;
        /// rare ores list only two tiers because their product rows have no tier III additive.
        /// </summary>
        public static string Describe(Alt a, Func<int, string> name)
        {
            var inv = CultureInfo.InvariantCulture;
            if (a.Tech == 0)
            {
                // Falls back to the column when Ore is negative; column c equals the ore index
                // plus one only while no ore before it was skipped.
                var ore = a.Ore >= 0 ? a.Ore : a.Col - 1;
                return Lang.T(a.In.Length == 1 && Rare(ore)
                    ? "1 ore gives 1 dust.\nSmelted with an additive, dust gives 1.5 or 2 times what the ore gives in its normal recipe (Ore Enrichment I and II).\nWashing instead of crushing gives 1.5 times as much dust."
                    : a.In.Length == 1
                        ? "1 ore gives 1 dust.\nSmelted with an additive, dust gives 1.5, 2 or 3 times what the ore gives in its normal recipe (Ore Enrichment I to III).\nWashing instead of crushing gives 1.5 times as much dust."
                        : Rare(ore)
                            ? "2 ore and 1 water give 3 dust: 1.5 times the dust of crushing.\nThis multiplies with Ore Enrichment: washed dust ends up as 2.25 or 3 times what the ore gives in its normal recipe."
                            : "2 ore and 1 water give 3 dust: 1.5 times the dust of crushing.\nThis multiplies with Ore Enrichment: washed dust ends up as 2.25, 3 or 4.5 times what the ore gives in its normal recipe.");
            }
            int normal = a.Normal;
            // For enriched recipes OutN / Normal gives the yield ratio, e.g. tier II is 8 / 4 = 2,
            // and 2 × 1.5 = 3 with washed dust.
            double perOre = (double)a.OutN[0] / normal;
            // Steel's main input is an ingot, not dust, so OreOf gives -1 and the per-ore line is
            // left out.
            bool standard = OreOf(a.In[0]) >= 0;
            var sb = new StringBuilder();
            sb.Append(Lang.F(standard
                ? "{0} {1} from {2} {3}. The normal recipe makes {4} from the same ore."
                : "{0} {1} from {2} {3}. The normal recipe makes {4} from the same amount.",
                a.OutN[0], name(a.Out[0]), a.InN[0], name(a.In[0]), normal));
            if (standard)
                sb.Append("\n").Append(Lang.F("Per ore: x{0} with crushed dust, x{1} with washed dust.",
                    perOre.ToString("0.##", inv), (perOre * WashGain).ToString("0.##", inv)));
            // Additives start at index 1: the first reads "per batch", later ones "as well", and
            // the last ends with the extra output, e.g. 6 - 4 = 2 at tier I.
            for (int i = 1; i < a.In.Length; i++)
                sb.Append("\n").Append(Lang.F(i == 1 ? "{0} {1} per batch" : "{0} {1} as well",
                    a.InN[i], name(a.In[i]))).Append(i == a.In.Length - 1
                    ? Lang.F(": the batch gives {0} more than without.", a.OutN[0] - normal)
                    : ",");
            return sb.ToString();
        }
        public static int OreOf(int item)
        {
            // Linear search that compares each ore's dust id, returning -1 for any item that is
            // not a dust.
            for (int t = 0; t < Ores.Length; t++) if (Dust(t) == item) return t;
            return -1;
        }

        // The crushing and washing recipes of every ore that exists, then the
        // enriched recipes of every product in three tiers.
        public static List<Alt> All(bool genesis = true)
        {
            var extra = new List<Alt>();
            // Counts only existing ores, so the columns stay contiguous when genesis ores are
            // skipped.
            int c = 0;
            for (int ore = 0; ore < Ores.Length; ore++)
            {
                if (!Exists(ore, genesis)) continue;
                c++;
                // Crushing turns 1 ore into 1 dust in an assembler in row 1; washing, below it in
                // row 2, takes 2 ore and 1 water for 3 dust.
                extra.Add(new Alt {Id = ore < BaseOres ? CrushBase + ore : MoreCrushBase + ore - BaseOres, Type = Assemble, Time = 30,
                    Row = 1, Col = c, Ore = ore, Tech = 0, Handcraft = true,
                    Name = OreNames[ore] + " Ore Crushing",
                    In = new[] {Ores[ore]}, InN = new[] {1}, Out = new[] {Dust(ore)}, OutN = new[] {1}});
                extra.Add(new Alt {Id = ore < BaseOres ? WashBase + ore : MoreWashBase + ore - BaseOres, Type = Chemical, Time = 90,
                    Row = 2, Col = c, Ore = ore, Tech = 0, Name = OreNames[ore] + " Ore Washing",
                    In = new[] {Ores[ore], Water}, InN = new[] {2, 1},
                    Out = new[] {Dust(ore)}, OutN = new[] {3}});
            }
            for (int p = 0; p < Products.Length; p++)
            {
                for (int tech = 0; tech < TierIn.Length; tech++)
                {
                    var main = Products[p][0];
                    var add = Products[p][tech + 1];
                    int mainOre = OreOf(main[1]);
                    // A null additive means the product has no such tier; products of absent ores
                    // are skipped, while non-dust inputs (mainOre -1) are always kept.
                    if (add == null || mainOre >= 0 && !Exists(mainOre, genesis)) continue;
                    bool rare = mainOre >= 0 && Rare(mainOre);
                    // The main input count is scaled by TierIn, e.g. Glass needs 2 dust × 4 = 8 at
                    // every tier.
                    var inputs = new List<int> {main[1]}; var normal = new List<int> {main[2] * TierIn[tech]};
                    // Plentiful additives need 2 per batch, but only at tier I; every other
                    // additive needs 1.
                    foreach (int t in add) { inputs.Add(t); normal.Add(tech == 0 && Plentiful(t) ? 2 : 1); }
                    // Ids run three per product, e.g. product 10 at tier II gets 9562 + 3 + 1 =
                    // 9566. Rare products go to rows 6 to 8, starting at column RareCol (product
                    // 11 lands in column 8); all others go to rows 3 to 5 at column p + 1. Time
                    // scales with output, e.g. 60 × 6 = 360 at tier I.
                    extra.Add(new Alt {Id = p < 9 ? EnrichBase + p * 3 + tech : MoreEnrichBase + (p - 9) * 3 + tech,
                        Type = Products[p][4][tech], GbType = Products[p][5][tech],
                        Time = main[3] * TierOut[tech], Row = (rare ? 6 : 3) + tech,
                        Col = rare ? RareCol + p - 11 : p + 1, Tech = tech + 1,
                        Name = ProductNames[p] + " (" + TierNames[tech] + ")", Tier = TierNames[tech],
                        Normal = TierIn[tech],
                        In = inputs.ToArray(), InN = normal.ToArray(),
                        Out = new[] {main[0]}, OutN = new[] {TierOut[tech]}});
                }
            }
            // Crushing and washing recipes come first, then the enriched ones in product order
            // and, within each product, in tier order.
            return extra;
        }
    }
}
