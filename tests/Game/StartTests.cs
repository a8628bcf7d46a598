/*
 * Checks what the plug-in adds during the shared load (tabs, dust items, recipes, techs, item
 * recipe lists and Harmony patches), mostly by reading the LDB tables and the plug-in's log lines.
 * The settings file and an extended data set are tested by running the host in a child process,
 * each in a fresh folder, and reading what it prints. The last test removes the plug-in's patches
 * and puts them back in a finally block, so tests that run after it still find them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace OreEnrichment.Tests.Game
{
    /// <summary>The load-time jobs, through the plug-in as the host joins it.</summary>
    [Collection("game")]
    public class StartTests
    {
        readonly LoadedGame game;
        public StartTests(LoadedGame game) { this.game = game; }

        static RecipeProto Recipe(int id) => LDB.recipes.Select(id);

        [Fact]
        public void Awake_RegistersTabsDustRecipesAndPatches()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey(Plugin.Guid));
            // The tabs must be registered with TabSystem in exactly this order.
            Assert.Equal(new[] { "Enrichment", "Catalysis", "Catalysis II", "Au-Ag", "Au-Ag II", "Recycling" },
                TabSystem.GetAllTabs().Select(t => t.Data.tabName));
            // Tables.Dust maps each ore index to a dust item id. Only ids that exist as items
            // count, and with the shipped data 11 of them do.
            var dusts = Enumerable.Range(0, Tables.Ores.Length).Select(Tables.Dust).Where(LDB.items.Exist).ToArray();
            Assert.Equal(11, dusts.Length);
            Assert.Equal("Iron Dust", LDB.items.Select(9451).name);
            Assert.Equal(new[] { 1001 }, Recipe(9501).Items);
            // Recipe 9501 takes the ore alone; recipe 9511 takes a second input, item 1000.
            Assert.Equal(new[] { 1001, 1000 }, Recipe(9511).Items);
            Assert.Equal(3301, Recipe(9521).GridIndex);
            // Counts the methods patched under the plug-in's id. Adding or removing a patch
            // changes this 8.
            var owned = Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
            Assert.Equal(8, owned);
        }

        [Fact]
        public void Settings_AreWrittenAndReadFromTheConfigFile()
        {
            // The settings file was written into the fixture's folder during the load, holding the
            // default values checked here.
            var cfg = File.ReadAllText(Path.Combine(game.Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
            foreach (var entry in new[] { "Language = English", "EnablePrecious = true", "EnableCatalysis = true", "EnableRecycling = true" })
                Assert.Contains(entry, cfg);

            var (zh, exit) = LoadedGame.RunHost("[General]\nLanguage = Chinese\n[Modules]\nEnablePrecious = false\n");
            Assert.Equal(0, exit);
            Assert.Contains("tab 3 富集 (BUGOreEnrichment/tab)", zh);
            Assert.Contains("item 9451 铁粉 grid 3101 Material", zh);
            Assert.Contains("tech 1972 矿物富集 I at", zh);
            // With EnablePrecious off, there must be no Au-Ag text, no item 9457 and no tech 1980,
            // while tech 1975 still appears.
            Assert.DoesNotContain("Au-Ag", zh);
            Assert.DoesNotContain("item 9457", zh);
            Assert.DoesNotContain("tech 1980", zh);
            Assert.Contains("tech 1975 催化 I", zh);

            var (tr, exit2) = LoadedGame.RunHost("[General]\nLanguage = Turkish\n[Modules]\nEnableCatalysis = false\nEnableRecycling = false\n");
            Assert.Equal(0, exit2);
            Assert.Contains("tab 3 Zenginleştirme", tr);
            Assert.Contains("tab 4 Au-Ag", tr);
            // With Catalysis and Recycling off, none of these texts or ids may appear in the
            // output.
            Assert.DoesNotContain("Kataliz", tr);
            Assert.DoesNotContain("tech 1975", tr);
            Assert.DoesNotContain("recipe 10", tr);
            Assert.DoesNotContain("tech 1984", tr);
            Assert.DoesNotContain("recipe 9656", tr);
        }

        [Fact]
        public void Adapt_FollowsTheNormalRecipes()
        {
            // Glass: 2 stone give 1 glass in 120 ticks (recipe 8), so tier I takes 4 x 2 dust for 6 x 1 glass in 6 x 120.
            var glass = LDB.recipes.dataArray.Single(r => r.ID < 1000 && r.Results[0] == 1110 && r.Items.SequenceEqual(new[] { 1005 }));
            var g1 = Recipe(9533);
            Assert.Equal(4 * glass.ItemCounts[0], g1.ItemCounts[0]);
            Assert.Equal(6 * glass.ResultCounts[0], g1.ResultCounts[0]);
            // With glass's 2 stone, that is 8 dust for 6 glass in 720 ticks.
            Assert.Equal(6 * glass.TimeSpend, g1.TimeSpend);
            // The unipolar particle container takes copper ingots besides: 4 batches of them join.
            var pc = Recipe(9580);
            Assert.Equal(new[] { Tables.Dust(Tables.UnipolarOre), Tables.Dust(Tables.Iron), 1104 }, pc.Items);
            Assert.Equal(new[] { 40, 2, 8 }, pc.ItemCounts);
            // Enriched columns count from 1, the rare rows from RareCol.
            Assert.Equal(3309, Recipe(9545).GridIndex);
            Assert.Equal(3608, Recipe(9568).GridIndex);
            // Ten recipes follow a normal recipe that differs from the default, and with the
            // shipped data none are hidden.
            Assert.Contains("10 recipes follow a changed normal recipe, 0 hidden: their product has no normal recipe here", game.Lines("BUG_OreEnrichment"));
        }

        [Fact]
        public void Research_AddsTheFourLevelsAboveTheTree()
        {
            var techs = Enumerable.Range(Plugin.TechBase, 4).Select(LDB.techs.Select).ToArray();
            Assert.Equal(new[] { "Ore Crushing", "Ore Enrichment I", "Ore Enrichment II", "Ore Enrichment III" }, techs.Select(t => t.name));
            // The four levels sit 4 apart on one row, at x = 1, 5, 9 and 13 with y = −7.
            Assert.Equal(new[] { 1f, 5f, 9f, 13f }, techs.Select(t => t.Position.x));
            Assert.All(techs, t => Assert.Equal(-7f, t.Position.y));
            // Each level requires the one before it. The first has no prerequisite, and
            // FirstOrDefault gives 0 for its empty list.
            Assert.Equal(new[] { 0, 1971, 1972, 1973 }, techs.Select(t => t.PreTechs.FirstOrDefault()));
            // Each level's single implicit prerequisite is the tech that unlocks item 2306, 1120,
            // 1116 or 2104, in that order.
            Assert.Equal(new[] { Plugin.TechUnlocking(2306), Plugin.TechUnlocking(1120), Plugin.TechUnlocking(1116), Plugin.TechUnlocking(2104) },
                techs.Select(t => t.PreTechsImplicit.Single()));
            Assert.Contains(9501, techs[0].UnlockRecipes);
            Assert.Contains(9521, techs[1].UnlockRecipes);
            Assert.Same(techs[1], Recipe(9521).preTech);
            Assert.Equal("Iron Ingot (Enriched I)", Recipe(9521).name);
            Assert.Equal("Iron Ore Washing", Recipe(9511).name);
            Assert.StartsWith("6 Iron Ingot from 4 Iron Dust. The normal recipe makes 4 from the same ore.", Recipe(9521).description);
        }

        [Fact]
        public void Register_EveryModuleLogsItsSummaryWithoutError()
        {
            var lines = game.Lines("BUG_OreEnrichment");
            // In BepInEx, LogLevel is a set of flags with Fatal = 1, Error = 2 and Warning = 4, so
            // this rejects only Fatal and Error lines (or None); warnings pass.
            Assert.DoesNotContain(game.Log, l => l.Level <= LogLevel.Error);
            // The ids 1971 to 1974 are TechBase and the three levels above it, matching the 4
            // techs in this summary line.
            Assert.Contains(lines, l => l.StartsWith("0 recipes moved to other mods' building types; added 59 recipes and 4 techs (ids 1971-1974)"));
            Assert.Contains(lines, l => l.StartsWith("Gold and silver: 81 recipes"));
            Assert.Contains(lines, l => l.StartsWith("Dark Fog recycling: 34 recipes and techs in 12 groups"));
            Assert.Contains(lines, l => l.StartsWith("Catalysed copies: 66 of 66 recipes"));
        }

        [Fact]
        public void Precious_AddsTheChainVariantsAndLinkedRecipes()
        {
            Assert.Equal(new[] { 9457, 1104 }, Recipe(Precious.ChainBase).Results);
            Assert.Equal(Plugin.TechBase, LDB.techs.Select(Precious.TechBase).PreTechs.Single());
            Assert.Equal(Precious.TechBase, LDB.techs.Select(Precious.TechBase + 1).PreTechs.Single());
            // A fourth Precious tech would exist only if the data held fluids.
            Assert.False(LDB.techs.Exist(Precious.TechBase + 3));   // no fluids in the shipped data
            Assert.Equal("Circuit Board (Ingot)", Recipe(9624).name);
            // Recipes with ids between RuleBase and 9000 are the linked ones, and each must take a
            // gold or silver ingot.
            var linked = LDB.recipes.dataArray.Where(r => r.ID > Precious.RuleBase && r.ID < 9000).ToArray();
            Assert.NotEmpty(linked);
            Assert.All(linked, r => Assert.Contains(r.Items, i => i == Precious.GoldIngot || i == Precious.SilverIngot));
        }

        [Fact]
        public void Recycling_AddsItsTechAndOneRecipeAndTechPerStep()
        {
            var root = LDB.techs.Select(Recycling.TechId);
            // The root tech unlocks nothing itself. Each step gets its own recipe and its own
            // level tech, and the levels chain from the root one after another.
            Assert.Empty(root.UnlockRecipes);
            var first = Recipe(Recycling.Base);
            Assert.Equal(new[] { 5201 }, first.Items);
            Assert.Equal(8101, first.GridIndex);
            var tech = LDB.techs.Select(Recycling.LevelTechBase);
            Assert.Equal(new[] { Recycling.Base }, tech.UnlockRecipes);
            Assert.Equal(new[] { Recycling.TechId }, tech.PreTechs);
            Assert.Equal(new[] { Recycling.LevelTechBase }, LDB.techs.Select(Recycling.LevelTechBase + 1).PreTechs);
        }

        [Fact]
        public void Catalysis_CopiesRecipesOnItsTabsWithStageTechs()
        {
            var copy = Recipe(Catalysis.IdBase + 11);
            var source = Recipe(11);
            // The copy's id is IdBase plus the source's id. It has one input more than the source
            // and four times the source's first result count.
            Assert.Equal(source.Items.Length + 1, copy.Items.Length);
            Assert.Equal(source.ResultCounts[0] * 4, copy.ResultCounts[0]);
            // GridIndex / 1000 gives the tab, so the copy lands on tab 4.
            Assert.Equal(4, copy.GridIndex / 1000);
            // Five stage techs start at Catalysis.TechBase, and one of them unlocks the copy.
            var stages = Enumerable.Range(Catalysis.TechBase, 5).Select(LDB.techs.Select).ToArray();
            Assert.All(stages, t => Assert.NotNull(t));
            Assert.Contains(copy.ID, stages.SelectMany(t => t.UnlockRecipes));
            Assert.False(LDB.recipes.Exist(Catalysis.IdBase + 1));   // normal recipes that Adapt follows are not copied
        }

        [Fact]
        public void ItemRecipeLists_ListTheNewRecipes()
        {
            // Item 1101 lists the normal recipe 1 first, then its three enriched levels in id
            // order.
            Assert.Equal(new[] { 1, 9521, 9522, 9523 }, LDB.items.Select(1101).recipes.Select(r => r.ID));
            Assert.Contains(LDB.items.Select(1202).recipes, r => r.ID == 9620);
        }

        [Fact]
        public void GenesisBook_GivesEveryOreItsDustAndUsesItsBuildingTypes()
        {
            // The shipped data is read with comments skipped. It gains an ore and ingot pair, a
            // furnace building of assembler type 11 and a smelting recipe 190, and goes into a
            // temporary file. The host then runs with the extra mod's id marked as installed.
            var data = JsonNode.Parse(File.ReadAllText(GameHost.DefaultData), documentOptions: new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip });
            var items = data["items"].AsArray();
            items.Add(JsonNode.Parse("{\"ID\":6202,\"Name\":\"Aluminium Ore\",\"GridIndex\":1801,\"Type\":\"Resource\",\"IconPath\":\"a\"}"));
            items.Add(JsonNode.Parse("{\"ID\":6203,\"Name\":\"Aluminium Ingot\",\"GridIndex\":1802,\"Type\":\"Material\",\"IconPath\":\"b\"}"));
            items.Add(JsonNode.Parse("{\"ID\":2399,\"Name\":\"Furnace\",\"GridIndex\":2801,\"Type\":\"Production\",\"CanBuild\":true,\"IconPath\":\"c\",\"prefabDesc\":{\"isAssembler\":true,\"assemblerRecipeType\":11}}"));
            data["recipes"].AsArray().Add(JsonNode.Parse("{\"ID\":190,\"Name\":\"Aluminium Ingot\",\"Type\":\"Smelt\",\"TimeSpend\":60,\"Items\":[6202],\"ItemCounts\":[2],\"Results\":[6203],\"ResultCounts\":[1],\"GridIndex\":1802}"));
            var file = Path.Combine(Directory.CreateTempSubdirectory("data").FullName, "genesis.json");
            File.WriteAllText(file, data.ToJsonString());

            var (output, exit) = LoadedGame.RunHost(null, "--installed", Plugin.GenesisGuid, "--data", file);
            Assert.Equal(0, exit);
            // Every ore index must get its dust item in the output, not just the 11 found in the
            // shipped data.
            Assert.All(Enumerable.Range(0, Tables.Ores.Length), ore => Assert.Contains("item " + Tables.Dust(ore) + " ", output));
            // Niobium's product has no normal recipe here: its three levels are hidden; aluminium's follow recipe 190.
            Assert.Contains("3 hidden: their product has no normal recipe here", output);
            Assert.Matches(@"recipe 9565 [^\n]* grid 0: 4x9463", output);
            Assert.Contains("recipe 9562 Aluminium Ingot (Enriched I) grid 3310: 8x9462", output);
            // Iron ingot II has its furnace type 11 and a furnace exists.
            Assert.Matches(@"recipe 9522 [^\n]*; 11; tech 1973", output);
            Assert.Contains("recipes moved to other mods' building types", output);
        }

        [Fact]
        public void OnDestroy_RemovesOnlyThisPluginsPatches()
        {
            // A second Harmony id patches RefreshIcons with an empty postfix, to show that the
            // plug-in's cleanup leaves other owners' patches in place.
            var other = new Harmony("test.other");
            var target = AccessTools.Method(typeof(UIRecipePicker), nameof(UIRecipePicker.RefreshIcons));
            other.Patch(target, postfix: new HarmonyMethod(typeof(StartTests), nameof(Nothing)));
            var plugin = (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
            try
            {
                // Destroy removes the plug-in component, and the stub sends its OnDestroy at once,
                // so the patches are gone before the next line.
                UnityEngine.Object.Destroy(plugin);
                var owners = Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).ToList();
                Assert.DoesNotContain(Plugin.Guid, owners);
                Assert.Contains("test.other", owners);
            }
            finally
            {
                // Puts the plug-in's patches back for the other tests.
                other.UnpatchSelf();
                var again = new Harmony(Plugin.Guid);
                // Patches the three classes again under the plug-in's id, one class at a time, so
                // tests that run after this one still find the patches.
                foreach (var type in new[] { typeof(Plugin), typeof(Catalysis), typeof(TabLayout) }) again.PatchAll(type);
            }
        }

        /// <summary>
        /// This postfix does nothing; it exists only so that a second owner holds a patch.
        /// </summary>
        static void Nothing() { }
    }
}
