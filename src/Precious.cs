using System;
using System.Collections.Generic;

namespace OreEnrichment
{
    /// <summary>
    /// Gold and silver from the anode slime that copper refining leaves behind.
    /// </summary>
    public static partial class Precious
    {
        // The five items
        public const int Slime = 9457, GoldDust = 9458, SilverDust = 9459, GoldIngot = 9460, SilverIngot = 9461;

        // Recipe ids of the chain and of the hand-made variants.
        public const int ChainBase = 9601, VariantBase = 9620;

        // Techs
        public const int TechBase = 1980;

        // Recipe ids produced by Rule(): 7000 + the recipe it copies.
        public const int RuleBase = 7000;

        /// <summary>
        /// Item ids of the fluids and the salt byproduct that the chain, the washings and the fluid
        /// variants use as extra inputs and outputs.
        /// </summary>
        public const int
            Oxygen = 7019,
            CO2 = 6206,
            HCl = 7014,
            Ammonia = 7002,
            NaOH = 7020,
            Seawater = 7018,
            Nitric = 7017,
            Salt = 7101;

        // Batches taken and units per extra ingot, for parts and for buildings.
        public const int ComponentIn = 4, ComponentPer = 6;
        public const int BuildingIn = 2, BuildingPer = 10;
        /// <summary>
        /// A recipe shows at most this many item icons, inputs and outputs together; Rule checks
        /// against it.
        /// </summary>
        public const int MaxIcons = 7;
        /// <summary>
        /// Fluid variants take four batches of the normal inputs and give ten.
        /// </summary>
        public const int FluidIn = 4, FluidOut = 10, FluidAmount = 2;

        // The gold and silver chain itself. Copper refined in sulfuric acid
        // gives as much copper as smelting and leaves the slime besides.
        public static List<Alt> Chain()
        {
            int copper = Tables.Dust(Tables.Copper);
            var chain = new List<Alt>
            {
                new Alt { Id = ChainBase, Type = Tables.Chemical, Time = 240, Row = 1, Col = 1, Name = "Electrolytic Copper Refining", In = new[] { copper, Tables.Acid }, InN = new[] { 4, 1 }, Out = new[] { Slime, 1104 }, OutN = new[] { 2, 4 } },
                new Alt { Id = 9602,        Type = Tables.Chemical, Time = 180, Row = 1, Col = 2, Name = "Anode Slime Leaching",     In = new[] { Slime, Tables.Acid }, InN = new[] { 2, 1 }, Out = new[] { GoldDust, SilverDust }, OutN = new[] { 1, 2 } },
                new Alt { Id = 9603,        Type = Tables.Smelt,    Time = 90,  Row = 1, Col = 3, Name = "Gold Smelting",             In = new[] { GoldDust },    InN = new[] { 1 },    Out = new[] { GoldIngot },       OutN = new[] { 1 } },
                new Alt { Id = 9604,        Type = Tables.Smelt,    Time = 90,  Row = 1, Col = 4, Name = "Silver Smelting",           In = new[] { SilverDust },  InN = new[] { 1 },    Out = new[] { SilverIngot },     OutN = new[] { 1 } },
                new Alt { Id = 9605,        Type = Tables.Chemical, Time = 180, Row = 1, Col = 5, Tech = 3, Name = "Nitric Acid Parting",      Badge = "badge-fluid", In = new[] { Slime, Nitric }, InN = new[] { 2, 1 }, Out = new[] { GoldDust, SilverDust }, OutN = new[] { 2, 3 } },
                new Alt { Id = 9606,        Type = Tables.Chemical, Time = 180, Row = 1, Col = 6, Tech = 3, Name = "Wohlwill Gold Refining",   Badge = "badge-fluid", In = new[] { GoldDust, HCl }, InN = new[] { 2, 1 },   Out = new[] { GoldIngot },     OutN = new[] { 3 } },
            };
            // Washing ids run up from 9607. With more than 13 ores they would reach VariantBase
            // 9620, and Describe and Generate take the ore index from the id.
            for (int i = 0; i < Tables.Ores.Length; i++)
                chain.Add(new Alt
                {
                    Id = 9607 + i, Type = Tables.Chemical, Time = 180, Row = 7, Col = i + 1, Tech = 3,
                    Name = Tables.OreNames[i] + " Ore Seawater Washing", Badge = "badge-sea",
                    In = new[] { Tables.Ores[i], Seawater }, InN = new[] { 4, 2 },
                    Out = new[] { Tables.Dust(i), Salt }, OutN = new[] { 6, 1 }
                });
            return chain;
        }

        // True for the seawater washings, which sit on the enrichment tab.
        public static bool OnEnrichmentTab(Alt a) { return a.Row == 7; }
        // True for the parts that have their own hand-made variants.
        public static bool IsCore(int product)
        {
            // Only column 0, the part, is compared; column 1 holds its ingot.
            for (int i = 0; i < Components.GetLength(0); i++) if (Components[i, 0] == product) return true;
            return false;
        }

        public static Variant Rule(int recipeId, int product, int[] items, bool building, int results = 1)
        {
            // Only ids 1 to 1999 are copied, so the copy's id, 7000 + id, stays between 7001 and
            // 8999. Core parts have their own variants, and the chain's own items never get one.
            if (recipeId < 1 || recipeId > Catalysis.MaxSourceId || items == null || IsCore(product) || Array.IndexOf(Items, product) >= 0) return null;
            bool au = false, ag = false;
            // A recipe counts as gold or silver when any input is listed in GoldParts or
            // SilverParts.
            foreach (int item in items) { au |= Array.IndexOf(GoldParts, item) >= 0; ag |= Array.IndexOf(SilverParts, item) >= 0; }
            if (!au && !ag) return null;
            // One more icon for the extra metal must fit on the recipe.
            if (items.Length + results + 1 > MaxIcons) return null;
            // Making both metals at once needs room for one icon for each.
            if (au && ag && items.Length + results + 2 > MaxIcons) ag = false;
            bool both = au && ag;
            // Gold comes first when both are added, and Make appends the extras in this order.
            // ExtraN stays zero, so Make works out each amount with Amount.
            int[] extra = both ? new[] { GoldIngot, SilverIngot } : new[] { au ? GoldIngot : SilverIngot };
            // The badge and the name suffix show which metals the recipe asks for.
            string badge = both ? "badge-auag" : au ? "badge-au2" : "badge-ag2";
            string suffix = both ? " (Gold and Silver)" : au ? " (Gold)" : " (Silver)";
            // Buildings take two batches and give three (four with both
            // metals); components take four and give eight (ten).
            return new Variant
            {
                Id = RuleBase + recipeId, Product = product,
                Extra = extra, ExtraN = new int[extra.Length],
                BatchesIn = building ? BuildingIn : ComponentIn,
                BatchesOut = building ? (both ? 4 : 3) : (both ? 10 : 8),
                Per = building ? BuildingPer : ComponentPer,
                Tech = building ? 2 : 1,
                Badge = badge, Suffix = suffix
            };
        }

        /// <summary>
        /// Any ingot other than gold maps to silver dust.
        /// </summary>
        static int DustOf(int ingot) { return ingot == GoldIngot ? GoldDust : SilverDust; }
        // The metal of an ingot, for the badges.
        static string Metal(int ingot) { return ingot == GoldIngot ? "au" : "ag"; }

        // The three hand-made variants of each core part (dust, ingot, both)
        // and the fluid variants of the ore recipes.
        public static List<Variant> Variants()
        {
            var variants = new List<Variant>();
            // Ids run on from 9620. With the ten parts listed, three variants each take 9620 to
            // 9649, and the six fluid variants take 9650 to 9655.
            int id = VariantBase;
            for (int i = 0; i < Components.GetLength(0); i++)
            {
                int part = Components[i, 0], ingot = Components[i, 1], dust = DustOf(ingot);
                // Order matches ComponentOut and the suffixes: from 4 batches, dust gives 6, ingot
                // 8 and both 12.
                int[][] extras = { new[] { dust }, new[] { ingot }, new[] { dust, ingot } };
                for (int j = 0; j < 3; j++)
                    variants.Add(new Variant
                    {
                        Id = id++, Product = part, BatchesIn = ComponentIn, BatchesOut = ComponentOut[j],
                        Extra = extras[j], ExtraN = new int[extras[j].Length], Per = ComponentPer,
                        Row = 2 + j, Col = i + 1, Tech = 1,
                        Badge = "badge-" + Metal(ingot) + (j + 1), Suffix = new[] { " (Dust)", " (Ingot)", " (Dust and Ingot)" }[j]
                    });
            }
            // Columns are product, ore, the dust that replaces the ore (0 keeps the ore), fluid,
            // and recipe type.
            int[][] fluids =
            {
                new[] { 1103, 1101,                         0,                            Oxygen,   Tables.Smelt },
                new[] { 1104, Tables.Ores[Tables.Copper],   Tables.Dust(Tables.Copper),   Ammonia,  Tables.Chemical },
                new[] { 1106, Tables.Ores[Tables.Titanium], Tables.Dust(Tables.Titanium), HCl,      Tables.Chemical },
                new[] { 1105, Tables.Ores[Tables.Silicon],  Tables.Dust(Tables.Silicon),  HCl,      Tables.Chemical },
                new[] { 1110, Tables.Ores[Tables.Stone],    Tables.Dust(Tables.Stone),    NaOH,     Tables.Smelt },
                new[] { 1108, Tables.Ores[Tables.Stone],    Tables.Dust(Tables.Stone),    CO2,      Tables.Assemble }
            };
            for (int i = 0; i < fluids.Length; i++)
                variants.Add(new Variant
                {
                    Id = id++, Product = fluids[i][0], Ore = fluids[i][1], Dust = fluids[i][2],
                    BatchesIn = FluidIn, BatchesOut = FluidOut,
                    Type = fluids[i][4],
                    Extra = new[] { fluids[i][3] }, ExtraN = new[] { FluidAmount },
                    Tab = 1, Row = 6, Col = i + 1, Tech = 3,
                    Badge = "badge-fluid", Suffix = " (Fluid)"
                });
            return variants;
        }

        // How many units of an extra input a recipe asks for, scaled from
        // the units of its other inputs.
        public static int Amount(int inputUnits, int per)
        {
            // Rounded to nearest, never below 1: 8 units at 6 per give (8 + 3) / 6 = 1, 20 units
            // give 3, and no units still give 1.
            return Math.Max(1, (inputUnits + per / 2) / per);
        }

        // The normal recipe scaled to the variant's batches, with ore worked
        // to dust and the extra inputs added; false where it does not fit.
        public static bool Make(Variant v, int[] items, int[] counts, int[] results, int[] resultCounts, out int[] items2, out int[] counts2, out int[] results2, out int[] resultCounts2)
        {
            resultCounts2 = null;
            items2 = counts2 = results2 = null;
            // Only recipes whose first result is the variant's product are copied.
            if (items == null || items.Length == 0 || results == null || results.Length == 0 || results[0] != v.Product) return false;
            var inputs = new List<int>();
            var amounts = new List<int>();
            int input = 0;
            for (int i = 0; i < items.Length; i++)
            {
                // Where the variant names an ore, that input is swapped for its dust at the same
                // count.
                int item = v.Dust != 0 && items[i] == v.Ore ? v.Dust : items[i];
                inputs.Add(item);
                amounts.Add(counts[i] * v.BatchesIn);
                // The scaled total feeds Amount: 2 A and 1 B at 4 batches give 12 units, which
                // asks for 2 extra at 6 per.
                input += counts[i] * v.BatchesIn;
            }
            for (int i = 0; i < v.Extra.Length; i++)
            {
                // An extra already among the inputs or results would list the same item twice, so
                // the variant is dropped.
                if (inputs.Contains(v.Extra[i]) || Array.IndexOf(results, v.Extra[i]) >= 0) return false;
                inputs.Add(v.Extra[i]);
                amounts.Add(v.ExtraN[i] > 0 ? v.ExtraN[i] : Amount(input, v.Per));
            }
            items2 = inputs.ToArray();
            counts2 = amounts.ToArray();
            // The result ids are copied so the new recipe does not share the normal recipe's
            // array.
            results2 = (int[])results.Clone();
            resultCounts2 = new int[resultCounts.Length];
            // Each result count is multiplied by BatchesOut, as the inputs were by BatchesIn.
            for (int i = 0; i < resultCounts.Length; i++) resultCounts2[i] = resultCounts[i] * v.BatchesOut;
            return true;
        }
    }
}
