/*
 * Stand-in for the game's windows that the plug-in patches: the recipe picker, the replicator
 * (hand-craft) window and the loot filter, each with a tab button per tab (the game's tabs 1 and 2
 * and the tabs CommonAPI registered). They fill their grids from LDB and the research state; no
 * pixels are drawn. The methods the plug-in patches are not inlined, so the patches hold wherever
 * they are called from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CommonAPI.Systems;
using UnityEngine;
using UnityEngine.UI;

public class UITabButton : MonoBehaviour
{
    public int tabIndex;
    public string tabName;

    /// <summary>A button for every tab, the game's and the registered ones, under parent, each placed by at(tab).</summary>
    public static List<UITabButton> CreateAll(Transform parent, Func<int, Vector2> at)
    {
        var tabs = new List<(int, string)> { (1, "Components"), (2, "Buildings") };
        tabs.AddRange(TabSystem.GetAllTabs().Select(t => (t.Index, t.Data.tabName)));
        var buttons = new List<UITabButton>();
        foreach (var (index, name) in tabs)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(UITabButton));
            go.transform.SetParent(parent, false);
            var b = go.GetComponent<UITabButton>();
            b.tabIndex = index;
            b.tabName = name;
            ((RectTransform)go.transform).anchoredPosition = at(index);
            buttons.Add(b);
        }
        return buttons;
    }
}

public class UIButton : MonoBehaviour { }

static class UIGrid
{
    public const int Columns = 14, Rows = 8;

    public static RectTransform Child(Transform parent, string name, params Type[] more)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(more).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    // Cell (row - 1) * 14 + column - 1 of the grid for each recipe on the tab; recipes off the grid are left out.
    public static void Fill(RecipeProto[] cells, int tab, Func<RecipeProto, bool> shows)
    {
        Array.Clear(cells, 0, cells.Length);
        foreach (var r in LDB.recipes.dataArray)
        {
            if (r == null || r.GridIndex / 1000 != tab || !shows(r)) continue;
            int row = r.GridIndex % 1000 / 100, col = r.GridIndex % 100;
            if (row >= 1 && row <= Rows && col >= 1 && col <= Columns) cells[(row - 1) * Columns + col - 1] = r;
        }
    }
}

/// <summary>The picker a building opens to choose its recipe: the unlocked recipes of one tab that its building type runs.</summary>
public class UIRecipePicker : MonoBehaviour
{
    public RectTransform pickerTrans;
    public Image iconImage;
    public ERecipeType filter;
    int currentType = 1;
    RecipeProto[] protoArray = new RecipeProto[UIGrid.Columns * UIGrid.Rows];
    /// <summary>The recipe id drawn in each cell, 0 for an empty one.</summary>
    public int[] cellRecipes = new int[UIGrid.Columns * UIGrid.Rows];

    public static UIRecipePicker Create()
    {
        var picker = new GameObject("Recipe Picker", typeof(RectTransform), typeof(UIRecipePicker)).GetComponent<UIRecipePicker>();
        picker.pickerTrans = UIGrid.Child(picker.transform, "picker");
        picker.pickerTrans.sizeDelta = new Vector2(UIGrid.Columns * 46, UIGrid.Rows * 46 + 100);
        picker.iconImage = UIGrid.Child(picker.pickerTrans, "icons", typeof(Image)).GetComponent<Image>();
        picker.iconImage.rectTransform.sizeDelta = new Vector2(UIGrid.Columns * 46, UIGrid.Rows * 46);
        UITabButton.CreateAll(picker.pickerTrans, tab => new Vector2(70f * tab - 54f, -75f));
        return picker;
    }

    public int CurrentType => currentType;
    /// <summary>A click on the button of the given tab.</summary>
    public void ClickTab(int tab) => OnTypeButtonClick(tab);

    public void Popup(ERecipeType filter)
    {
        this.filter = filter;
        gameObject.SetActive(true);
        _OnOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() => OnTypeButtonClick(currentType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTypeButtonClick(int type)
    {
        currentType = type;
        UIGrid.Fill(protoArray, type, r => GameMain.history.RecipeUnlocked(r.ID) && (filter == ERecipeType.None || r.Type == filter));
        RefreshIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshIcons()
    {
        for (int i = 0; i < protoArray.Length; i++) cellRecipes[i] = protoArray[i]?.ID ?? 0;
    }
}

/// <summary>The hand-craft window: the unlocked hand-made recipes of one tab.</summary>
public class UIReplicatorWindow : MonoBehaviour
{
    public Image recipeBg, recipeIcons;
    int currentType = 1;
    RecipeProto[] recipeProtoArray = new RecipeProto[UIGrid.Columns * UIGrid.Rows];
    public int[] cellRecipes = new int[UIGrid.Columns * UIGrid.Rows];

    public static UIReplicatorWindow Create()
    {
        var window = new GameObject("Replicator Window", typeof(RectTransform), typeof(UIReplicatorWindow)).GetComponent<UIReplicatorWindow>();
        var tabs = UIGrid.Child(window.transform, "tabs");
        UITabButton.CreateAll(tabs, tab => new Vector2(70f * tab - 95f, 50f));
        var group = UIGrid.Child(window.transform, "recipe-group");
        group.sizeDelta = new Vector2(UIGrid.Columns * 46, UIGrid.Rows * 46);
        window.recipeBg = UIGrid.Child(group, "recipe-bg", typeof(Image)).GetComponent<Image>();
        window.recipeBg.rectTransform.anchorMin = Vector2.zero;
        window.recipeBg.rectTransform.anchorMax = new Vector2(1f, 1f);
        window.recipeBg.rectTransform.sizeDelta = Vector2.zero;
        window.recipeIcons = UIGrid.Child(group, "recipe-icons", typeof(Image)).GetComponent<Image>();
        UIGrid.Child(group, "recipe-selection");
        return window;
    }

    public int CurrentType => currentType;
    /// <summary>A click on the button of the given tab.</summary>
    public void ClickTab(int tab) => OnTypeButtonClick(tab);

    public void Open()
    {
        gameObject.SetActive(true);
        _OnOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen() => OnTypeButtonClick(currentType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTypeButtonClick(int type)
    {
        currentType = type;
        UIGrid.Fill(recipeProtoArray, type, r => r.Handcraft && GameMain.history.RecipeUnlocked(r.ID));
        RefreshRecipeIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshRecipeIcons()
    {
        for (int i = 0; i < recipeProtoArray.Length; i++) cellRecipes[i] = recipeProtoArray[i]?.ID ?? 0;
    }
}

/// <summary>The Dark Fog loot filter: the items of one tab, or only the drops.</summary>
public class UILootFilter : MonoBehaviour
{
    public RectTransform filterTrans;
    public UIButton typeButton3;
    public int currentType = 1;
    bool showDropOnly;
    public List<ItemProto> shownItems = new List<ItemProto>();

    public static UILootFilter Create()
    {
        var filter = new GameObject("Loot Filter", typeof(RectTransform), typeof(UILootFilter)).GetComponent<UILootFilter>();
        filter.filterTrans = UIGrid.Child(filter.transform, "filter");
        UITabButton.CreateAll(filter.filterTrans, tab => new Vector2(70f * tab - 54f, -72f));
        filter.typeButton3 = UIGrid.Child(filter.filterTrans, "type-button-3", typeof(UIButton)).GetComponent<UIButton>();
        return filter;
    }

    public void Open(bool dropOnly)
    {
        showDropOnly = dropOnly;
        gameObject.SetActive(true);
        RefreshWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshWindow()
    {
        shownItems = LDB.items.dataArray.Where(i => i != null && i.GridIndex >= 1101
            && (showDropOnly ? i.Type == EItemType.DarkFog : i.GridIndex / 1000 == currentType)).ToList();
    }
}
