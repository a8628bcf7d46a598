/*
 * Does the host's part and no more: loads the plug-ins as BepInEx does, runs the game's data load,
 * starts the research state, builds the icon atlas, opens the game's windows and describes what a
 * player sees. The game's own protos are noted when the data has been read, so that what the
 * plug-ins added can be told apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CommonAPI.Systems;
using UnityEngine;
using UnityEngine.UI;

public class GameHost
{
    public List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
    public readonly HashSet<int> GameItems = new HashSet<int>(), GameRecipes = new HashSet<int>(), GameTechs = new HashSet<int>();
    /// <summary>For each of the game's items, the game's recipes that make it.</summary>
    public readonly Dictionary<int, int[]> GameRecipeLists = new Dictionary<int, int[]>();
    public IconSet Atlas;
    public UIRecipePicker Picker;
    public UIReplicatorWindow Replicator;
    public UILootFilter LootFilter;

    public static string DefaultData => Path.Combine(AppContext.BaseDirectory, "data", "game.json");
    public static string DefaultPlugin => Path.Combine(AppContext.BaseDirectory, "OreEnrichment.dll");

    /// <summary>Loads the stand-in plug-ins, records the installed GUIDs, then loads the plug-in assembly.</summary>
    public void LoadPlugins(string pluginPath, IEnumerable<string> installed)
    {
        VFPreload.DataRead += NoteGameData;
        Chainloader.LoadPlugins(typeof(CommonAPI.CommonAPIPlugin).Assembly);
        foreach (var guid in installed) Chainloader.AddInstalled(guid);
        Plugins = Chainloader.LoadPlugins(pluginPath);
    }

    void NoteGameData()
    {
        VFPreload.DataRead -= NoteGameData;
        GameItems.UnionWith(LDB.items.dataArray.Select(i => i.ID));
        GameRecipes.UnionWith(LDB.recipes.dataArray.Select(r => r.ID));
        GameTechs.UnionWith(LDB.techs.dataArray.Select(t => t.ID));
        foreach (var item in LDB.items.dataArray)
            GameRecipeLists[item.ID] = LDB.recipes.dataArray.Where(r => r.Results.Contains(item.ID)).Select(r => r.ID).ToArray();
    }

    /// <summary>The game's load, then a game started with the given techs researched (null: all of them).</summary>
    public void LoadGame(string dataFile, ICollection<int> researched)
    {
        VFPreload.Load(dataFile);
        GameMain.history.Init();
        foreach (var tech in LDB.techs.dataArray)
            if (researched == null || researched.Contains(tech.ID)) GameMain.history.UnlockTech(tech.ID);
    }

    /// <summary>Builds the icon atlas and creates the windows.</summary>
    public void OpenWindows()
    {
        Atlas = new IconSet();
        Atlas.Create();
        Picker = UIRecipePicker.Create();
        Replicator = UIReplicatorWindow.Create();
        LootFilter = UILootFilter.Create();
    }

    /// <summary>Unity's quit: every plug-in's object is destroyed.</summary>
    public void Quit()
    {
        foreach (var p in Plugins) UnityEngine.Object.Destroy(p.gameObject);
    }

    // What a player sees.

    static string Pairs(int[] ids, int[] counts) =>
        ids == null ? "" : string.Join(" + ", ids.Select((id, k) => (counts != null && k < counts.Length ? counts[k] : 0) + "x" + id + " " + (LDB.items.Select(id)?.name ?? "?")));

    public static string Describe(ItemProto i) => $"item {i.ID} {i.name} grid {i.GridIndex} {i.Type}";

    public static string Describe(RecipeProto r) =>
        $"recipe {r.ID} {r.name} grid {r.GridIndex}: {Pairs(r.Items, r.ItemCounts)} -> {Pairs(r.Results, r.ResultCounts)}; {r.TimeSpend} ticks; {r.Type}"
        + (r.Handcraft ? "; hand-made" : "") + "; tech " + (r.preTech?.ID.ToString() ?? "none");

    public static string Describe(TechProto t) =>
        $"tech {t.ID} {t.name} at {t.Position}; after [{string.Join(", ", t.PreTechs)}] implicit [{string.Join(", ", t.PreTechsImplicit)}]; "
        + $"cost {Pairs(t.Items, t.ItemPoints)}, hash {t.HashNeeded}; unlocks [{string.Join(", ", t.UnlockRecipes)}]";

    public IEnumerable<string> Report()
    {
        foreach (var (index, data) in TabSystem.GetAllTabs()) yield return $"tab {index} {data.tabName} ({data.tabIconPath})";
        foreach (var i in LDB.items.dataArray.Where(i => !GameItems.Contains(i.ID))) yield return Describe(i);
        foreach (var r in LDB.recipes.dataArray.Where(r => !GameRecipes.Contains(r.ID))) yield return Describe(r);
        foreach (var t in LDB.techs.dataArray.Where(t => !GameTechs.Contains(t.ID))) yield return Describe(t);
        foreach (var i in LDB.items.dataArray)
        {
            var now = (i.recipes ?? new List<RecipeProto>()).Select(r => r.ID).ToArray();
            if (!GameRecipeLists.TryGetValue(i.ID, out var before) || !before.SequenceEqual(now))
                yield return $"recipes of {i.ID} {i.name}: [{string.Join(", ", now)}]";
        }
    }

    public static string Buttons(Component window) =>
        string.Join("; ", window.GetComponentsInChildren<UITabButton>(true).Select(b =>
            $"{b.tabIndex} {b.tabName} {(b.gameObject.activeSelf ? "shown" : "hidden")} at {((RectTransform)b.transform).anchoredPosition}"));

    public static Image[] Badges(Component window) =>
        window.GetComponentsInChildren<Image>(false).Where(i => i.name == "catalysis-badge").ToArray();

    // Grid cells of the badges drawn in a window, as row/column.
    static string BadgeLine(Component window)
    {
        var badges = Badges(window);
        return badges.Length + " badges" + (badges.Length == 0 ? "" : ": " + string.Join(" ", badges.Select(b =>
            $"r{(int)(-b.rectTransform.anchoredPosition.y - 3) / 46 + 1}c{(int)(b.rectTransform.anchoredPosition.x - 3) / 46 + 1}")));
    }

    // Clicks each shown tab button of a window in turn and says what that tab shows, then goes back to the first tab shown.
    static IEnumerable<string> Tabs(Component window, int current, Action<int> click, Func<int[]> cells)
    {
        foreach (var b in window.GetComponentsInChildren<UITabButton>(false))
        {
            click(b.tabIndex);
            yield return $"  tab {b.tabIndex}: {cells().Count(c => c != 0)} recipes, {BadgeLine(window)}";
        }
        click(current);
    }

    /// <summary>Opens each window once (the picker once for each recipe type), describes it, then visits its shown tabs.</summary>
    public IEnumerable<string> ShowWindows()
    {
        yield return "atlas: " + (Atlas.slots.Count - 1) + " slots; recipes without a slot: "
            + LDB.recipes.dataArray.Count(r => r.ID < IconSet.MaxId && Atlas.recipeIconIndex[r.ID] == 0);
        foreach (ERecipeType type in Enum.GetValues(typeof(ERecipeType)))
        {
            Picker.Popup(type);
            yield return $"recipe picker ({type}) on tab {Picker.CurrentType}: {Buttons(Picker)}";
            foreach (var line in Tabs(Picker, Picker.CurrentType, Picker.ClickTab, () => Picker.cellRecipes)) yield return line;
        }
        Replicator.Open();
        yield return $"replicator on tab {Replicator.CurrentType}: {Buttons(Replicator)}";
        foreach (var line in Tabs(Replicator, Replicator.CurrentType, Replicator.ClickTab, () => Replicator.cellRecipes)) yield return line;
        LootFilter.Open(false);
        yield return $"loot filter, {LootFilter.shownItems.Count} items: {Buttons(LootFilter)}; type button 3 at {LootFilter.typeButton3.transform.localPosition}";
    }
}
