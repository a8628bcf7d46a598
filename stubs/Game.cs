/*
 * Stand-in for the game's own data types: the item, recipe and tech protos, the proto sets in LDB,
 * the research state in GameMain.history, the data load in VFPreload and the icon atlas in
 * IconSet. The load reads the game's items, recipes and techs from a JSON data file
 * (stubs/data/game.json), adds the protos that plug-ins registered, preloads every proto and then
 * raises the load-end event that plug-ins patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

public enum ERecipeType { None = 0, Smelt = 1, Chemical = 2, Refine = 3, Assemble = 4, Particle = 5, Exchange = 6, PhotonStore = 7, Fractionate = 8 }
public enum EItemType { Unknown = 0, Resource = 1, Material = 2, Component = 3, Product = 4, Logistics = 5, Production = 6, Decoration = 7, Turret = 8, Defense = 9, DarkFog = 10, Matrix = 11 }
public enum EAmmoType { None = 0, Bullet = 1, Laser = 2, Cannon = 3, Plasma = 4, Missile = 5, EMCapsule = 6 }
public enum EBombType { None = 0, Liquid = 1, ExplosiveUnit = 2, Blackhole = 3 }

public struct IDCNT { public int id, count; }

public class PrefabDesc
{
    public bool isAssembler;
    public ERecipeType assemblerRecipeType;
}

public class Proto
{
    public int ID;
    public string Name;
    /// <summary>The display name, set from Name by Preload.</summary>
    [JsonIgnore] public string name;
    public string IconPath = "";
    [JsonIgnore] internal Sprite _iconSprite;
    [JsonIgnore] public Sprite iconSprite => _iconSprite;

    protected void LoadIcon() => _iconSprite = string.IsNullOrEmpty(IconPath) ? null : Resources.Load<Sprite>(IconPath);
}

public class ItemProto : Proto
{
    public string Description = "";
    [JsonIgnore] public string description;
    public int GridIndex, StackSize = 100;
    public EItemType Type;
    public bool IsFluid, CanBuild, Productive;
    public long HeatValue;
    public EAmmoType AmmoType;
    public EBombType BombType;
    public PrefabDesc prefabDesc;
    [JsonIgnore] public int index;
    /// <summary>The recipes that make this item, filled by FindRecipes.</summary>
    [JsonIgnore] public List<RecipeProto> recipes;

    public void Preload(int index)
    {
        this.index = index;
        name = Name;
        description = Description;
        LoadIcon();
    }

    void FindRecipes()
    {
        recipes = LDB.recipes.dataArray.Where(r => r?.Results != null && Array.IndexOf(r.Results, ID) >= 0).ToList();
    }
}

public class RecipeProto : Proto
{
    public string Description = "";
    [JsonIgnore] public string description;
    public ERecipeType Type;
    public bool Handcraft, Explicit, NonProductive;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public string IconTag = "";
    [JsonIgnore] public int index;
    /// <summary>The tech that unlocks this recipe; set by that tech's Preload2 unless already set.</summary>
    [JsonIgnore] public TechProto preTech;

    // A recipe with no picture of its own shows its first product's.
    public void Preload(int index)
    {
        this.index = index;
        name = Name;
        description = Description;
        LoadIcon();
        if (string.IsNullOrEmpty(IconPath) && Results?.Length > 0) _iconSprite = LDB.items.Select(Results[0])?.iconSprite;
    }

    // Every item looks up again the recipes that make it.
    public static void InitRecipeItems()
    {
        var find = typeof(ItemProto).GetMethod("FindRecipes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        foreach (var item in LDB.items.dataArray) if (item != null) find.Invoke(item, null);
    }
}

public class TechProto : Proto
{
    /// <summary>The matrices research is paid with, from the first to the last.</summary>
    public static readonly int[] matrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };

    public string Desc = "", Conclusion = "", IconTag = "";
    [JsonIgnore] public string description;
    public bool Published, IsLabTech;
    public int page;
    public int[] PreTechs = new int[0], PreTechsImplicit = new int[0], PreItem = new int[0];
    public int[] Items = new int[0], ItemPoints = new int[0];
    public long HashNeeded;
    public int[] UnlockRecipes = new int[0], UnlockFunctions = new int[0];
    public double[] UnlockValues = new double[0];
    public int[] AddItems = new int[0], AddItemCounts = new int[0];
    public int[] PropertyOverrideItems = new int[0], PropertyItemCounts = new int[0];
    public IDCNT[] PropertyOverrideItemArray = new IDCNT[0];
    public Vector2 Position;
    [JsonIgnore] public ItemProto[] itemArray;
    [JsonIgnore] public TechProto[] preTechArray, postTechArray = new TechProto[0];
    [JsonIgnore] public RecipeProto[] unlockRecipeArray;

    // Resolves the costs and prerequisites; a cost item or prerequisite that is not in LDB fails the load.
    public void Preload()
    {
        name = Name;
        description = Desc;
        LoadIcon();
        itemArray = Items.Select(id => LDB.items.Select(id) ?? throw new InvalidOperationException("tech " + ID + " costs unknown item " + id)).ToArray();
        preTechArray = PreTechs.Select(id => LDB.techs.Select(id) ?? throw new InvalidOperationException("tech " + ID + " follows unknown tech " + id)).ToArray();
    }

    // Links this tech after its prerequisites and to the recipes it unlocks.
    public void Preload2()
    {
        foreach (var pre in preTechArray) pre.postTechArray = pre.postTechArray.Append(this).ToArray();
        unlockRecipeArray = UnlockRecipes.Select(id => LDB.recipes.Select(id)).Where(r => r != null).ToArray();
        foreach (var r in unlockRecipeArray) if (r.preTech == null) r.preTech = this;
    }
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    Dictionary<int, int> dataIndices = new Dictionary<int, int>();

    public void Init(int length)
    {
        dataArray = new T[length];
        dataIndices = new Dictionary<int, int>();
    }

    // Builds the index by id after dataArray was filled; a later entry wins over an earlier one.
    public void OnAfterDeserialize()
    {
        dataIndices = new Dictionary<int, int>();
        for (int i = 0; i < dataArray.Length; i++) if (dataArray[i] != null) dataIndices[dataArray[i].ID] = i;
    }

    public T Select(int id) => dataIndices.TryGetValue(id, out int at) && at < dataArray.Length ? dataArray[at] : null;
    public bool Exist(int id) => dataIndices.ContainsKey(id);
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();

    class Data { public ItemProto[] items; public RecipeProto[] recipes; public TechProto[] techs; }

    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        Converters = { new JsonStringEnumConverter() }
    };

    // Reads the game's own protos from the data file, replacing whatever LDB held.
    public static void ReadData(string path)
    {
        var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json);
        Fill(items, data.items);
        Fill(recipes, data.recipes);
        Fill(techs, data.techs);
    }

    internal static void Fill<T>(ProtoSet<T> set, IEnumerable<T> protos) where T : Proto
    {
        var all = (protos ?? Enumerable.Empty<T>()).ToArray();
        set.Init(all.Length);
        Array.Copy(all, set.dataArray, all.Length);
        set.OnAfterDeserialize();
    }
}

/// <summary>
/// Research state of a game started after the load: the recipes no tech unlocks are open from the
/// start, and researching a tech opens the recipes it unlocks.
/// </summary>
public class GameHistoryData
{
    readonly HashSet<int> unlocked = new HashSet<int>();
    public readonly HashSet<int> techResearched = new HashSet<int>();

    public bool RecipeUnlocked(int recipeId) => unlocked.Contains(recipeId);

    public void Init()
    {
        unlocked.Clear();
        techResearched.Clear();
        var byTech = new HashSet<int>(LDB.techs.dataArray.Where(t => t?.UnlockRecipes != null).SelectMany(t => t.UnlockRecipes));
        foreach (var r in LDB.recipes.dataArray) if (r != null && !byTech.Contains(r.ID)) unlocked.Add(r.ID);
    }

    public void UnlockTech(int techId)
    {
        var tech = LDB.techs.Select(techId);
        if (tech == null || !techResearched.Add(techId)) return;
        foreach (int id in tech.UnlockRecipes) unlocked.Add(id);
    }
}

public static class GameMain
{
    public static GameHistoryData history = new GameHistoryData();
}

/// <summary>
/// The game's data load. Load reads the data file into LDB, lets the proto tools add what plug-ins
/// registered (DataRead), preloads every proto and ends with InvokeOnLoadWorkEnded.
/// </summary>
public class VFPreload
{
    /// <summary>Raised once the game's own protos are in LDB; the proto tools add theirs here.</summary>
    public static event Action DataRead;

    public static void Load(string dataFile)
    {
        LDB.ReadData(dataFile);
        DataRead?.Invoke();
        for (int i = 0; i < LDB.items.dataArray.Length; i++) LDB.items.dataArray[i].Preload(i);
        for (int i = 0; i < LDB.recipes.dataArray.Length; i++) LDB.recipes.dataArray[i].Preload(i);
        foreach (var t in LDB.techs.dataArray) t.Preload();
        foreach (var t in LDB.techs.dataArray) t.Preload2();
        RecipeProto.InitRecipeItems();
        InvokeOnLoadWorkEnded();
    }

    /// <summary>Raised when the load has ended.</summary>
    public static event Action OnLoadWorkEnded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InvokeOnLoadWorkEnded() => OnLoadWorkEnded?.Invoke();
}

/// <summary>A GPU buffer: SetData keeps a copy of what was uploaded.</summary>
public class ComputeBuffer
{
    public Array data;
    public void SetData(Array values) { data = (Array)values.Clone(); }
}

/// <summary>
/// The icon atlas: one slot for each item and recipe that has a sprite, up to the atlas's capacity,
/// written into the index arrays (a recipe's signal at its id + 20000), then uploaded. The stand-in's
/// atlas is smaller than the game's, so that the shipped data overflows it the way a long list of
/// mods overflows the game's.
/// </summary>
public class IconSet
{
    public const int MaxId = 12000, SignalOffset = 20000;
    public int capacity = 400;
    public bool loaded;
    public uint[] itemIconIndex, recipeIconIndex, signalIconIndex;
    public ComputeBuffer itemIconIndexBuffer = new ComputeBuffer(), recipeIconIndexBuffer = new ComputeBuffer(), signalIconIndexBuffer = new ComputeBuffer();
    /// <summary>The sprite drawn in each slot; slot 0 is empty.</summary>
    public readonly List<Sprite> slots = new List<Sprite> { null };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Create()
    {
        itemIconIndex = new uint[MaxId];
        recipeIconIndex = new uint[MaxId];
        signalIconIndex = new uint[SignalOffset + MaxId];
        slots.RemoveRange(1, slots.Count - 1);
        foreach (var item in LDB.items.dataArray)
            if (item?.iconSprite != null && item.ID < MaxId && Take(item.iconSprite, out uint slot))
                itemIconIndex[item.ID] = signalIconIndex[item.ID] = slot;
        foreach (var recipe in LDB.recipes.dataArray)
            if (recipe?.iconSprite != null && recipe.ID < MaxId && Take(recipe.iconSprite, out uint slot))
                recipeIconIndex[recipe.ID] = signalIconIndex[recipe.ID + SignalOffset] = slot;
        loaded = true;
        itemIconIndexBuffer.SetData(itemIconIndex);
        recipeIconIndexBuffer.SetData(recipeIconIndex);
        signalIconIndexBuffer.SetData(signalIconIndex);
    }

    bool Take(Sprite sprite, out uint slot)
    {
        slot = 0;
        if (slots.Count > capacity) return false;
        slot = (uint)slots.Count;
        slots.Add(sprite);
        return true;
    }
}
