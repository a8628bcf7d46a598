/*
 * Stand-in for CommonAPI and LDBTool, the plug-ins through which mods add tabs, items and recipes.
 * ProtoRegistry builds the protos inside a mod's load scope and hands them to LDBTool, which adds
 * them to LDB when the game has read its own data; TabSystem hands out tab numbers after the
 * game's own tabs 1 and 2 and keeps each tab's name and icon for the game's windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace CommonAPI
{
    [BepInPlugin(GUID, "CommonAPI", "1.6.0")]
    public class CommonAPIPlugin : BaseUnityPlugin
    {
        public const string GUID = "dsp.common-api.CommonAPI";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public string[] Modules { get; }
        public CommonAPISubmoduleDependency(params string[] modules) { Modules = modules; }
    }

    public static class ProtoRegistry
    {
        static string loading;

        sealed class Scope : IDisposable { public void Dispose() => loading = null; }

        /// <summary>Opens the load scope of one mod; items and recipes may be registered only inside it.</summary>
        public static IDisposable StartModLoad(string modGuid)
        {
            loading = modGuid;
            return new Scope();
        }

        public static int GetGridIndex(int tab, int x, int y) => tab * 1000 + y * 100 + x;

        static void CheckScope()
        {
            if (loading == null) throw new InvalidOperationException("register protos inside ProtoRegistry.StartModLoad");
        }

        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex, int stackSize, EItemType type)
        {
            CheckScope();
            var item = new ItemProto { ID = id, Name = name, Description = description, IconPath = iconPath, GridIndex = gridIndex, StackSize = stackSize, Type = type };
            xiaoye97.LDBTool.PreAddProto(item);
            return item;
        }

        public static RecipeProto RegisterRecipe(int id, ERecipeType type, int time, int[] input, int[] inCounts, int[] output, int[] outCounts,
            string description, int techID, int gridIndex, string name, string iconPath)
        {
            CheckScope();
            var recipe = new RecipeProto
            {
                ID = id, Type = type, TimeSpend = time, Items = input, ItemCounts = inCounts, Results = output, ResultCounts = outCounts,
                Description = description, GridIndex = gridIndex, Name = name, IconPath = iconPath
            };
            xiaoye97.LDBTool.PreAddProto(recipe);
            return recipe;
        }
    }
}

namespace CommonAPI.Systems
{
    public class TabData
    {
        public string tabName, tabIconPath;
        public TabData(string tabName, string tabIconPath) { this.tabName = tabName; this.tabIconPath = tabIconPath; }
    }

    public static class TabSystem
    {
        /// <summary>The game's own tabs: 1 components, 2 buildings.</summary>
        public const int GameTabs = 2;
        static readonly List<(string Id, TabData Data)> tabs = new List<(string, TabData)>();

        public static int RegisterTab(string tabId, TabData tab)
        {
            int at = tabs.FindIndex(t => t.Id == tabId);
            if (at >= 0) return GameTabs + 1 + at;
            tabs.Add((tabId, tab));
            return GameTabs + tabs.Count;
        }

        /// <summary>Every registered tab with its number, for the windows that show tab buttons.</summary>
        public static IEnumerable<(int Index, TabData Data)> GetAllTabs() => tabs.Select((t, i) => (GameTabs + 1 + i, t.Data));
    }
}

namespace xiaoye97
{
    /// <summary>Adds the protos that mods registered to LDB once the game has read its own data.</summary>
    [BepInPlugin("me.xiaoye97.plugin.Dyson.LDBTool", "LDBTool", "3.0.1")]
    public class LDBTool : BaseUnityPlugin
    {
        static readonly List<Proto> pending = new List<Proto>();
        static readonly ManualLogSource log = new ManualLogSource("LDBTool");

        public static void PreAddProto(Proto proto) => pending.Add(proto);

        void Awake() => VFPreload.DataRead += AddAll;

        static void AddAll()
        {
            Add(LDB.items, pending.OfType<ItemProto>());
            Add(LDB.recipes, pending.OfType<RecipeProto>());
            Add(LDB.techs, pending.OfType<TechProto>());
        }

        // A proto whose id the game already uses is not added.
        static void Add<T>(ProtoSet<T> set, IEnumerable<T> protos) where T : Proto
        {
            var add = new List<T>();
            foreach (var p in protos)
                if (set.Exist(p.ID) || add.Any(a => a.ID == p.ID)) log.LogWarning(typeof(T).Name + " id " + p.ID + " is taken; not added");
                else add.Add(p);
            LDB.Fill(set, set.dataArray.Concat(add));
        }
    }
}
