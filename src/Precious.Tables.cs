using System.Collections.Generic;
using HarmonyLib;

namespace OreEnrichment
{
    public static partial class Precious
    {
        // The items the metal chain adds
        public static readonly int[] Items = { 9457, 9458, 9459, 9460, 9461 };
        /// <summary>
        /// Names and icons follow the order of Items.
        /// </summary>
        public static readonly string[] ItemNames = { "Anode Slime", "Gold Dust", "Silver Dust", "Gold Ingot", "Silver Ingot" };
        public static readonly string[] ItemIcons = { "anode-slime", "gold-dust", "silver-dust", "gold-ingot", "silver-ingot" };

        // The four techs: the chain itself, electronics, construction and fluids.
        public static readonly string[] TechNames = { "Precious Metal Recovery", "Gold and Silver Electronics", "Gold and Silver Construction", "Fluid Chemistry" };

        // The core parts and the ingot their hand-made variants use.
        static readonly int[,] Components =
        {
            { 1202, SilverIngot }, { 1301, GoldIngot }, { 1302, SilverIngot },
            { 1303, GoldIngot   }, { 1205, SilverIngot }, { 1404, GoldIngot },
            { 1305, GoldIngot   }, { 7803, GoldIngot  }, { 7805, GoldIngot  },
            { 7806, GoldIngot   }
        };

        // Output batches of the dust, ingot and combined variants.
        public static readonly int[] ComponentOut = { 6, 8, 12 };

        // Inputs that make a recipe a gold or a silver one.
        public static readonly int[] GoldParts = { 1301, 1302, 1303, 1305, 1402, 1404, 7803, 7805, 7806, 5201, 5202 };
        public static readonly int[] SilverParts = { 1202, 1203, 1204, 1205, 1206, 1401, 1403 };
        // The item whose icon a recipe shows, and the normal recipe a
        // variant copies.
        static readonly Dictionary<int, int> plain = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by the new recipe's id; IconFor falls back to the copied recipe's icon.
        /// </summary>
        static readonly Dictionary<int, RecipeProto> copied = new Dictionary<int, RecipeProto>();
        /// <summary>
        /// Indexed like TechNames; Generate pairs them by position.
        /// </summary>
        static readonly string[] TechDescs = { "Refine copper electrolytically: the anode slime it leaves holds gold and silver. Leach the slime with sulfuric acid and smelt the dust into ingots.",
                                              "Gold and silver in electronic parts and in everything made with them: parts give up to three times the products, other components twice.",
                                              "Gold contacts and silver wiring in buildings, turrets and factories: two batches of the normal materials and a few ingots give three buildings.",
                                              "GenesisBook fluids: nitric acid and hydrochloric acid for gold and silver, oxygen, ammonia, lye and carbon dioxide in dust smelting, and seawater washing that also gives salt." };
    }
}
