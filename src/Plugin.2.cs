/*
 * Adds ore dust items, enrichment recipes and four research techs to the game's prototype
 * databases, then has Catalysis, Precious and Recycling add further recipe sets. Awake installs
 * the Harmony patches and registers tabs, items and recipes through ProtoRegistry. The Register
 * postfix runs once after the game data has loaded: it measures the tech tree layout, builds and
 * inserts the techs, and passes the computed row position and gap to the other generators. Awake
 * adds one recipe per Alt in table order, so recipes[i] is built from alts[i], and SetIcons and
 * BuildTechs rely on that pairing. A resource-load patch supplies the mod's icons, and a
 * recipe-picker patch hides the mod's tabs while they show no recipes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;

namespace OreEnrichment
{
    [BepInPlugin(Guid, "AlvoTro", "1.1.0")]
    [BepInDependency("dsp.common-api.CommonAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency(nameof(ProtoRegistry), nameof(TabSystem))]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bug.dsp.oreenrichment";
        public const string IconRoot = "AlvoTro/";
        /// <summary>
        /// First tech id. BuildTechs uses TechBase to TechBase+3, Precious gets TechBase and
        /// TechBase+1, and Recycling also gets TechBase.
        /// </summary>
        public const int TechBase = 1971;
        internal static ManualLogSource Log;
        private static bool techsBuilt;
        private static int tabIndex;
        /// <summary>
        /// Tab indices handed out by TabSystem in Awake. FilterTab probes and hides these when they
        /// hold no recipes.
        /// </summary>
        private static int preciousTab, preciousTab2, recycleTab;
        /// <summary>
        /// Left x, column step and top y of the mod's tech rows. Layout fills them in BuildTechs,
        /// and the later generators in Register place their rows from them.
        /// </summary>
        private static float rowX, rowDx, rowY;
        /// <summary>
        /// Parallel to alts by index: entry i is the recipe registered from alts[i].
        /// </summary>
        private static readonly List<RecipeProto> recipes = new List<RecipeProto>();
        private static readonly List<Alt> alts = Tables.All();
        private static readonly string[] PreciousItemDescs =
        {
            "Left at the anode when copper is refined electrolytically. Leached, it gives gold and silver dust.",
            "Gold recovered from anode slime. Goes into circuit boards, processors and power buildings, or is smelted into ingots.",
            "Silver recovered from anode slime. Goes into coils and power buildings, or is smelted into ingots.",
            "Smelted gold. Doubles the products of electronics recipes, and with gold dust triples them.",
            "Smelted silver. Doubles the products of coil and chip recipes, and saves material in power buildings."
        };
        /// <summary>
        /// Sprite cache keyed by resource name without extension. A name with no embedded resource
        /// is cached as null, so it is looked up only once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Starts empty so the TabLayout.Own lambda and FilterTab can enumerate it before Awake
        /// assigns the two catalysis tabs.
        /// </summary>
        private static int[] catalysisTabs = new int[0];

        private static readonly string[] TechNames = { "Ore Crushing", "Ore Enrichment I", "Ore Enrichment II", "Ore Enrichment III" };
        private static readonly string[] TechDescs =
        {
            "Crush ores into dust in an assembler, or wash them with water in a chemical plant: three dust from two ore.",
            "Smelt dust with a simple additive such as hydrogen or coal dust: one and a half times the products of the ore.",
            "Smelt dust with stronger additives such as sulfuric acid or graphite: twice the products of the ore.",
            "Smelt dust with a rare-vein additive such as fire ice or unipolar magnets: three times the products of the ore."
        };
        /// <summary>
        /// One entry per tech in TechNames. Each tech gets as implicit prerequisite the first tech
        /// that unlocks a recipe producing this item, and may borrow that tech's research cost.
        /// </summary>
        private static readonly int[] GateItems = { 2306, 1120, 1116, 2104 };
        /// <summary>
        /// Recipe ids that Catalysis.Generate must skip, alongside every Alt id.
        /// </summary>
        private static readonly HashSet<int> normals = new HashSet<int>();
        /// <summary>
        /// Vertical distance between tech rows. It defaults to 4 and is overwritten by Layout
        /// before Register offsets the other generators' rows by multiples of it.
        /// </summary>
        internal static float RowGap = 4f;

        private void Awake()
        {
            Log = Logger;

            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin));
            harmony.PatchAll(typeof(Catalysis));
            harmony.PatchAll(typeof(TabLayout));
            // The lambda reads the fields when it is called, so it reports the tab indices
            // assigned below, not the values they hold now.
            TabLayout.Own = () => new[] { tabIndex, preciousTab, preciousTab2, recycleTab }.Concat(catalysisTabs);

            // Set before any registration so the Lang.T and Lang.F calls below produce names in
            // the configured language.
            Lang.Current = Config.Bind("General", "Language", Language.English,
                "Language of the mod's own texts: English, Chinese or Turkish (applies after restarting the game). Item and building names follow the game's language.").Value;

            using (ProtoRegistry.StartModLoad(Guid))
            {
                tabIndex = TabSystem.RegisterTab("bug.dsp.oreenrichment:tab", new TabData(Lang.T("Enrichment"), IconRoot + "tab"));
                catalysisTabs = new[]
                {
                    TabSystem.RegisterTab("bug.dsp.oreenrichment:cat1", new TabData(Lang.T("Catalysis"), IconRoot + "tab-cat")),
                    TabSystem.RegisterTab("bug.dsp.oreenrichment:cat2", new TabData(Lang.T("Catalysis II"), IconRoot + "tab-cat"))
                };
                // Dust n goes in the Enrichment tab, first row, column n+1. Productive lets
                // proliferator bonuses apply to it.
                for (var n = 0; n < Tables.Ores.Length; n++)
                    ProtoRegistry.RegisterItem(Tables.Dust(n), Lang.F("{0} Dust", Lang.T(Tables.OreNames[n])),
                        Lang.F("Crushed {0} ore: 1 per ore from crushing, 3 per 2 ore from washing. Smelted with an additive it gives 1.5, 2 or 3 times what the ore gives in its normal recipe (Ore Enrichment I to III).", Lang.T(Tables.OreNames[n])),
                        IconRoot + Tables.Icons[n], ProtoRegistry.GetGridIndex(tabIndex, n + 1, 1), 100, EItemType.Material).Productive = true;
                preciousTab = TabSystem.RegisterTab("bug.dsp.oreenrichment:precious", new TabData("Au-Ag", IconRoot + "tab-precious"));
                preciousTab2 = TabSystem.RegisterTab("bug.dsp.oreenrichment:precious2", new TabData("Au-Ag II", IconRoot + "tab-precious"));
                recycleTab = TabSystem.RegisterTab("bug.dsp.oreenrichment:recycle", new TabData(Lang.T("Recycling"), IconRoot + "tab-recycle"));
                for (var n = 0; n < Precious.Items.Length; n++)
                {
                    ProtoRegistry.RegisterItem(Precious.Items[n], Lang.T(Precious.ItemNames[n]), Lang.T(PreciousItemDescs[n]),
                        IconRoot + Precious.ItemIcons[n], ProtoRegistry.GetGridIndex(preciousTab, n + 1, 1), 100, EItemType.Material).Productive = true;
                }
                // An Alt with Tech 0 is a crushing recipe when it has a single input and a washing
                // recipe otherwise, and is named after the ore in column Col-1. Higher tiers keep
                // a.Name here, and BuildTechs renames them later.
                foreach (var a in alts)
                {
                    var r = ProtoRegistry.RegisterRecipe(a.Id, (ERecipeType)a.Type, a.Time,
                        a.In, a.InN, a.Out, a.OutN, "", 0, ProtoRegistry.GetGridIndex(tabIndex, a.Col, a.Row),
                        a.Tech > 0 ? a.Name
                            : Lang.F(a.In.Length == 1 ? "{0} Ore Crushing" : "{0} Ore Washing", Lang.T(Tables.OreNames[a.Col - 1])), "");
                    r.Handcraft = a.Handcraft;
                    // Explicit is set on every added recipe, whatever its tier.
                    r.Explicit = true;
                    recipes.Add(r);
                }
            }
        }

        /// <summary>
        /// Loads an embedded PNG named name + ".png" into a mipmapped RGBA32 texture and wraps it
        /// in a sprite pivoted at its centre. Returns null when no such resource exists.
        /// </summary>
        internal static Sprite Icon(string name)
        {
            if (icons.TryGetValue(name, out var icon)) return icon;
            using (var s = typeof(Plugin).Assembly.GetManifestResourceStream(name + ".png"))
            {
                if (s != null)
                {
                    var bytes = new byte[s.Length];
                    s.Read(bytes, 0, bytes.Length);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.LoadImage(bytes);
                    icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            return icons[name] = icon;
        }

        /// <summary>
        /// Returns a new 80x80 sprite: the icon scaled onto a render texture, with the badge image
        /// alpha-blended on top. Returns the original icon unchanged when either image is missing
        /// or the badge is not 80x80 pixels.
        /// </summary>
        internal static Sprite Badged(Sprite icon, string badge)
        {
            var mark = Icon(badge);
            if (icon == null || mark == null) return icon;
            const int N = 80;
            var rt = RenderTexture.GetTemporary(N, N, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved and restored around ReadPixels, because
            // ReadPixels copies from whatever target is active.
            var previous = RenderTexture.active;
            Graphics.Blit(icon.texture, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, true);
            tex.ReadPixels(new Rect(0, 0, N, N), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            var px = tex.GetPixels32();
            var stamp = mark.texture.GetPixels32();
            if (stamp.Length != px.Length) return icon;
            for (var i = 0; i < px.Length; i++)
            {
                // Pixels where the badge is fully transparent keep the icon's colour. Otherwise
                // the colour is a linear blend; for example a badge red of 255 at alpha 128 over
                // an icon red of 0 gives (255*128 + 0*127)/255 = 128. The result keeps the larger
                // of the two alphas.
                var a = stamp[i].a;
                if (a == 0) continue;
                px[i] = new Color32((byte)((stamp[i].r * a + px[i].r * (255 - a)) / 255),
                    (byte)((stamp[i].g * a + px[i].g * (255 - a)) / 255),
                    (byte)((stamp[i].b * a + px[i].b * (255 - a)) / 255),
                    (byte)Math.Max(a, px[i].a));
            }
            tex.SetPixels32(px);
            tex.Apply(true);
            return Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Tier recipes get "badge-&lt;tier&gt;" and washing recipes get "badge-wash" over their
        /// first product's icon. Crushing recipes keep the default icon. The sprite is written
        /// straight into the recipe's private _iconSprite field.
        /// </summary>
        private static void SetIcons()
        {
            for (var i = 0; i < recipes.Count; i++)
            {
                var a = alts[i];
                var badge = a.Tech > 0 ? "badge-" + a.Tech
                    : a.In.Length > 1 ? "badge-wash" : null;
                if (badge == null) continue;
                var item = LDB.items.Select(a.Out[0]);
                var icon = Badged(item?.iconSprite, badge);
                if (icon != null)
                    Traverse.Create(recipes[i]).Field("_iconSprite").SetValue(icon);
            }
        }

        /// <summary>
        /// Intercepts Resources.Load for paths under IconRoot and answers from the mod's own
        /// sprites. Returning false skips the game's loader, and any other path returns true and
        /// loads normally. "cat/&lt;n&gt;" goes to Catalysis.IconFor(n), "pv/&lt;n&gt;" goes to
        /// Precious.IconFor(n), and anything else is an embedded PNG. A "cat/" suffix that is not a
        /// number falls through to Icon.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Resources), nameof(Resources.Load), new[] { typeof(string), typeof(Type) })]
        private static bool LoadIcon(string path, ref UnityEngine.Object __result)
        {
            if (path == null || !path.StartsWith(IconRoot)) return true;
            var name = path.Substring(IconRoot.Length);
            __result = name.StartsWith("cat/") && int.TryParse(name.Substring(4), out var tab)
                ? Catalysis.IconFor(tab)
                : name.StartsWith("pv/") && int.TryParse(name.Substring(3), out var pv)
                    ? Precious.IconFor(pv) : (UnityEngine.Object)Icon(name);
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIRecipePicker), "_OnOpen")]
        [HarmonyAfter("dsp.common-api.CommonAPI")]
        private static void FilterTab(UIRecipePicker __instance)
        {
            try
            {
                // Each owned tab is selected in turn through the picker's own OnTypeButtonClick,
                // and the filled protoArray is checked for any non-null recipe. Afterwards the
                // previous tab is reselected, or tab 1 if the previous one was an owned tab found
                // empty.
                var t = Traverse.Create(__instance);
                var restore = t.Field<int>("currentType").Value;
                var probe = AccessTools.Method(typeof(UIRecipePicker), "OnTypeButtonClick");
                var has = new Dictionary<int, bool> { { tabIndex, false }, { preciousTab, false }, { preciousTab2, false }, { recycleTab, false } };
                foreach (var c in catalysisTabs) has[c] = false;
                foreach (var tab in new List<int>(has.Keys))
                {
                    probe.Invoke(__instance, new object[] { tab });
                    foreach (var r in t.Field<RecipeProto[]>("protoArray").Value) has[tab] |= r != null;
                }
                probe.Invoke(__instance, new object[] { has.TryGetValue(restore, out var ok) && !ok ? 1 : restore });
                foreach (var b in __instance.pickerTrans.GetComponentsInChildren<UITabButton>(true))
                {
                    var i = Traverse.Create(b).Field<int>("tabIndex").Value;
                    // Buttons are laid out 70 units apart. Each owned empty tab with a lower index
                    // shifts a button one slot left, so tab 12 after two hidden tabs lands at
                    // 70*10-54 = 646. Tabs not in the dictionary are moved but never hidden.
                    var before = 0; foreach (var e in has) if (!e.Value && e.Key < i) before++;
                    if (has.TryGetValue(i, out var show)) b.gameObject.SetActive(show);
                    ((RectTransform)b.transform).anchoredPosition = new Vector2(70 * (i - before) - 54, -75f);
                }
            }
            catch (Exception e) { Log.LogWarning("Tab filter skipped: " + e.Message); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        [HarmonyAfter("me.xiaoye97.plugin.Dyson.LDBTool", "dsp.common-api.CommonAPI", "org.LoShin.GenesisBook", "bug.dsp.deliveryitemchain", "bug.dsp.dronecoverage")]
        private static void Register()
        {
            // The flag is set before any work is done, so a second load event never adds the data
            // twice, even if a step failed the first time.
            if (techsBuilt) return;
            techsBuilt = true;
            // Each stage has its own try, so one failing stage does not stop the later ones.
            // BuildTechs must come first among the generators because it sets rowX, rowDx, rowY
            // and RowGap; if it fails before Layout, they keep their earlier values.
            try { Adapt(); }
            catch (Exception e) { Log.LogError("Recipes keep the vanilla ratios: " + e); }
            try { BuildTechs(); }
            catch (Exception e) { Log.LogError("Research not added, the recipes cannot be unlocked: " + e); }
            try { SetIcons(); }
            catch (Exception e) { Log.LogWarning("Recipe icons keep the product's picture: " + e.Message); }
            try { Precious.Generate(preciousTab, preciousTab2, tabIndex, rowX, rowDx, rowY - 2 * RowGap, TechBase, TechBase + 1); }
            catch (Exception e) { Log.LogError("Gold and silver recipes not added: " + e); }
            try
            {
                // Recycling techs start to the right of the Precious tech columns, on the same row
                // two gaps above the enrichment techs.
                Recycling.Generate(new Vector2(rowX + Precious.TechNames.Length * rowDx, rowY - 2 * RowGap), TechBase);
                Recycling.GenerateLevels(recycleTab, rowX, rowDx, rowY - 3 * RowGap, RowGap);
            }
            catch (Exception e) { Log.LogError("Dark Fog recycling recipes not added: " + e); }
            try
            {
                // Catalysis must not produce variants of the mod's own enrichment recipes or of
                // the ids listed in normals.
                var exclude = new HashSet<int>(normals);
                foreach (var a in alts) exclude.Add(a.Id);
                Catalysis.Generate(exclude, catalysisTabs, rowX, rowDx, rowY - RowGap);
            }
            catch (Exception e) { Log.LogError("Catalysed recipes not added: " + e); }
            try
            {
                // Runs last so the item tooltips can list recipes added by every stage above.
                Precious.RefreshItemRecipes();
            }
            catch (Exception e) { Log.LogWarning("Item tooltips do not list the new recipes: " + e.Message); }
        }

        private static void BuildTechs()
        {
            var techs = LDB.techs;
            // Throws when a registered recipe is not the one LDB returns for its id, which aborts
            // tech creation.
            foreach (var r in recipes)
                if (LDB.recipes.Select(r.ID) != r)
                    throw new InvalidOperationException("recipe " + r.ID + " was not added (id taken?)");
            float x0, dx, y0;
            Layout(techs.dataArray, out x0, out dx, out y0);
            rowX = x0; rowDx = dx; rowY = y0;

            var added = new TechProto[TechNames.Length];
            // Tech t unlocks the tier-t Alts with a positive Row, requires tech t-1 (tech 0 has no
            // explicit prerequisite), and by default costs the first t+1 matrix types. Tech 0 uses
            // the first ore's icon, and the others use the tab icon.
            for (var t = 0; t < added.Length; t++)
            {
                var rows = new List<int>();
                foreach (var a in alts)
                    if (a.Tech == t && a.Row > 0) rows.Add(a.Id);
                added[t] = NewTech(TechBase + t, Lang.T(TechNames[t]), Lang.T(TechDescs[t]),
                    IconRoot + (t == 0 ? Tables.Icons[0] : "tab"),
                    t == 0 ? 0 : added[t - 1].ID, TechUnlocking(GateItems[t]), t + 1, rows.ToArray(), new Vector2(x0 + t * dx, y0));
            }
            Insert(added);

            var movable = new HashSet<int>();
            // Only recipe types that some assembler-type building can actually craft count as
            // targets. An Alt whose GbType has no such building keeps its registered type.
            foreach (var p in LDB.items.dataArray)
                if (p?.prefabDesc != null && p.prefabDesc.isAssembler) movable.Add((int)p.prefabDesc.assemblerRecipeType);
            var moved = 0;
            for (var i = 0; i < recipes.Count; i++)
            {
                var r = recipes[i];
                if (alts[i].GbType != 0 && movable.Contains(alts[i].GbType))
                {
                    r.Type = (ERecipeType)alts[i].GbType;
                    moved++;
                }
                r.preTech = added[alts[i].Tech];
                // Tier recipes are renamed to "<product name> (<tier>)" using the product's
                // current localized name.
                if (alts[i].Tech > 0) r.name = LDB.items.Select(r.Results[0])?.name + " (" + Lang.T(alts[i].Tier) + ")";
                r.description = Tables.Describe(alts[i], new Func<int, string>(
                    id => LDB.items.Select(id)?.name ?? ("#" + id)));
            }
            Log.LogInfo(moved + " recipes moved to other mods' building types; added " + recipes.Count + " recipes and " + added.Length + " techs (ids " + added[0].ID + "-" + added[added.Length - 1].ID + ") at x " + x0 + " y " + y0);
        }

        /// <summary>
        /// Builds an unpublished-to-LDB TechProto. It throws if the id exists, so a clash stops the
        /// whole chain. cubes must be at least 1 and at most the number of matrix ids. Base work
        /// doubles per cube type: 1 gives 36000, 2 gives 72000 and 4 gives 288000, with 10 points
        /// per item.
        /// </summary>
        internal static TechProto NewTech(int id, string name, string desc, string icon,
            int after, int gate, int cubes, int[] unlocks, Vector2 position)
        {
            if (LDB.techs.Exist(id))
                throw new InvalidOperationException("tech id " + id + " is taken by another mod");
            var items = new int[cubes]; var prices = new int[cubes];
            long work = 36000L << (cubes - 1); bool spaceAge = true;
            for (var k = 0; k < cubes; k++) { items[k] = TechProto.matrixIds[k]; prices[k] = 10; }
            // The gate tech lends its research items, prices and work when they are not matrices only.
            {
                var donor = gate > 0 ? LDB.techs.Select(gate) : null;
                // The gate's cost is copied only when it is complete and well-formed and contains
                // at least one item that is not a matrix. A gate paid purely in matrices leaves
                // the matrix-based defaults in place.
                if (donor?.Items != null && donor.Items.Length > 0 && donor.ItemPoints != null
                    && donor.ItemPoints.Length == donor.Items.Length && donor.HashNeeded > 0
                    && !SameItems(donor.Items, items))
                {
                    items = (int[])donor.Items.Clone();
                    prices = (int[])donor.ItemPoints.Clone();
                    work = donor.HashNeeded;
                    spaceAge = donor.IsLabTech;
                }
            }
            var tp = new TechProto { ID = id, Name = name, Desc = desc, Conclusion = "", Published = true,
                IsLabTech = spaceAge, IconPath = icon, IconTag = "",
                PreTechs = after == 0 ? new int[0] : new[] { after },
                PreTechsImplicit = gate > 0 ? new[] { gate } : new int[0],
                PreItem = new int[0], Items = items, ItemPoints = prices, HashNeeded = work,
                UnlockRecipes = unlocks, UnlockFunctions = new int[0], UnlockValues = new double[0],
                AddItems = new int[0], AddItemCounts = new int[0],
                PropertyOverrideItems = new int[0], PropertyItemCounts = new int[0], PropertyOverrideItemArray = new IDCNT[0],
                Position = position };
            return tp;
        }

        /// <summary>
        /// Grows the set's array by add.Count, copies the old entries in front, and rebuilds the
        /// private id-to-index map from every entry, where a duplicate id resolves to the later
        /// one. Returns the old length, which is the index of the first added proto, and throws if
        /// lookup of the first new id does not find it.
        /// </summary>
        internal static int Append<T>(ProtoSet<T> set, IList<T> add) where T : Proto
        {
            var at = set.dataArray;
            set.Init(at.Length + add.Count);
            Array.Copy(at, set.dataArray, at.Length);
            for (var i = 0; i < add.Count; i++) set.dataArray[at.Length + i] = add[i];
            var indices = new Dictionary<int, int>();
            for (var i = 0; i < set.dataArray.Length; i++) indices[set.dataArray[i].ID] = i;
            Traverse.Create(set).Field("dataIndices").SetValue(indices);
            if (add.Count > 0 && set.Select(add[0].ID) != add[0])
                throw new InvalidOperationException("proto index not rebuilt");
            return at.Length;
        }

        private static bool SameItems(int[] theirs, int[] ours)
        {
            // True only when every id in theirs is a matrix id. ours is not consulted, and an
            // empty array counts as true.
            foreach (var id in theirs) if (Array.IndexOf(TechProto.matrixIds, id) < 0) return false;
            return true;
        }

        internal static void Insert(TechProto[] techs)
        {
            // Every Preload runs before any Preload2, so the second pass sees all new techs
            // already prepared.
            Append(LDB.techs, techs);
            foreach (var t in techs) t.Preload();
            foreach (var t in techs) t.Preload2();
        }

        // The first tech that unlocks a recipe producing the item, or 0.
        internal static int TechUnlocking(int item)
        {
            // Returns the first match in tech array order, not the cheapest or earliest in the
            // tree.
            var recipes = new HashSet<int>();
            foreach (var r in LDB.recipes.dataArray)
                if (r?.Results != null && Array.IndexOf(r.Results, item) >= 0)
                    recipes.Add(r.ID);
            foreach (var t in LDB.techs.dataArray)
                if (t?.UnlockRecipes != null)
                    foreach (var id in t.UnlockRecipes)
                        if (recipes.Contains(id)) return t.ID;
            return 0;
        }

        /// <summary>
        /// Derives placement from published techs on page 0. dx and RowGap are the most common
        /// spacing between distinct x and y values, and x0 is the most common leftmost x among the
        /// rows. y0 is one row gap above the topmost tech; for example, rows at y -4, 0 and 4 give
        /// RowGap 4 and y0 = -8. The method also overwrites the static RowGap.
        /// </summary>
        public static void Layout(TechProto[] techs, out float x0, out float dx, out float y0)
        {
            y0 = float.MaxValue;
            var lane = new Dictionary<float, float>();
            var dys = new SortedSet<float>();
            var xs = new SortedSet<float>();
            foreach (var t in techs)
                if (t?.page == 0 && t.Published)
                {
                    var p = t.Position; y0 = Math.Min(y0, p.y); dys.Add(p.y); xs.Add(p.x);
                    lane[p.y] = lane.TryGetValue(p.y, out var l) ? Math.Min(l, p.x) : p.x;
                }
            dx = CommonGap(xs, 4f); RowGap = CommonGap(dys, 4f); x0 = Mode(lane.Values, 0f);
            y0 = (y0 == float.MaxValue ? 0 : y0) - RowGap;
        }

        // The most common gap between one row or line and the next.
        private static float CommonGap(SortedSet<float> values, float fallback)
        {
            var gaps = new List<float>();
            var previous = float.NaN;
            foreach (var v in values)
            {
                // Gaps of 0.5 or less are ignored, so nearly equal coordinates do not produce a
                // tiny step.
                if (!float.IsNaN(previous) && v - previous > 0.5f) gaps.Add(v - previous);
                previous = v;
            }
            return Mode(gaps, fallback);
        }

        /// <summary>
        /// Returns the most frequent value, preferring the smaller one on a tie, or fallback when
        /// there are no values. For 2, 3, 3, 2 both values reach a count of 2, and the result is 2.
        /// </summary>
        private static float Mode(IEnumerable<float> values, float fallback)
        {
            var n = new Dictionary<float, int>();
            var best = fallback; var bestN = 0;
            foreach (var v in values)
            {
                n[v] = n.TryGetValue(v, out var c) ? c + 1 : 1;
                if (n[v] > bestN || (n[v] == bestN && v < best)) { bestN = n[v]; best = v; }
            }
            return best;
        }
    }
}
