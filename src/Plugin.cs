/*
 * Registers the mod's tabs, items, recipes and research with the game, and patches icon loading
 * and the recipe picker. Awake reads the config, applies the Harmony patches and registers tabs,
 * dust items, gold and silver items and the enrichment recipes, all inside one ProtoRegistry load
 * scope. Once the game's data load ends, Register runs once: it adapts recipes, builds the
 * research chain (which also measures the tech tree's rows), badges the icons, and then hands
 * those row positions to the precious, recycling and catalysis generators. The alts and recipes
 * lists are filled together in Awake and are afterwards read by the same index, so their orders
 * must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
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
    [BepInPlugin(Guid, "BUG_OreEnrichment", "1.2.1")]
    [BepInDependency(CommonAPI.CommonAPIPlugin.GUID)]
    [BepInDependency("me.xiaoye97.plugin.Dyson.LDBTool", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(GenesisGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [CommonAPISubmoduleDependency(nameof(ProtoRegistry), nameof(TabSystem))]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Prefix of every tab id registered here and the Harmony instance id, so UnpatchSelf
        /// removes only these patches.
        /// </summary>
        public const string Guid = "bug.dsp.oreenrichment";
        /// <summary>
        /// Icon paths starting with this prefix are served by LoadIcon instead of the game's
        /// resources.
        /// </summary>
        public const string IconRoot = "BUGOreEnrichment/";
        public const string GenesisGuid = "org.LoShin.GenesisBook";
        /// <summary>
        /// The four research levels take ids TechBase to TechBase + 3; NewTech throws if one is
        /// already in use.
        /// </summary>
        public const int TechBase = 1971;
        internal static ManualLogSource Log;

        /// <summary>
        /// Recipe descriptions from Tables.All; entry i belongs to recipes[i], because Awake adds
        /// them in the same order.
        /// </summary>
        static List<Alt> alts;
        static readonly List<RecipeProto> recipes = new List<RecipeProto>();
        /// <summary>
        /// Guards Register, which the game can call on every load.
        /// </summary>
        static bool techsBuilt;
        static Harmony patcher;
        /// <summary>
        /// Tab ids stay 0 while their module is disabled; FilterTab and TabLayout.Own skip zeros.
        /// </summary>
        static int enrichTab;
        static int preciousTab;
        static int preciousTab2;
        static int recycleTab;
        /// <summary>
        /// Tech-tree origin, column spacing and top row computed by Layout in BuildTechs; the later
        /// generators place their techs from them, so BuildTechs must run first.
        /// </summary>
        static float rowX;
        static float rowDx;
        static float rowY;
        static readonly string[] PreciousItemDescs = {
            "Left at the anode when copper is refined electrolytically. Leached, it gives gold and silver dust.",
            "Gold recovered from anode slime. Goes into circuit boards, processors and power buildings, or is smelted into ingots.",
            "Silver recovered from anode slime. Goes into coils and power buildings, or is smelted into ingots.",
            "Smelted gold. Doubles the products of electronics recipes, and with gold dust triples them.",
            "Smelted silver. Doubles the products of coil and chip recipes, and saves material in power buildings."
        };
        static bool enablePrecious = true;
        static bool enableCatalysis = true;
        static bool enableRecycling = true;
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Empty when catalysis is off, so loops over it do nothing.
        /// </summary>
        static int[] catalysisTabs = new int[0];

        /// <summary>
        /// Private picker and tab members reached by reflection; any of them is null when the game
        /// lacks it, and FilterTab then returns without touching the picker.
        /// </summary>
        static readonly FieldInfo pickerCurrentTypeField = AccessTools.Field(typeof(UIRecipePicker), "currentType");
        static readonly FieldInfo pickerProtoArrayField = AccessTools.Field(typeof(UIRecipePicker), "protoArray");
        static readonly MethodInfo pickerOnTypeClickMethod = AccessTools.Method(typeof(UIRecipePicker), "OnTypeButtonClick");
        static readonly FieldInfo tabButtonIndexField = AccessTools.Field(typeof(UITabButton), "tabIndex");
        /// <summary>
        /// One entry per research level; TechDescs and GateItems use the same index, and the length
        /// sets how many techs BuildTechs makes.
        /// </summary>
        static readonly string[] TechNames = { "Ore Crushing", "Ore Enrichment I", "Ore Enrichment II", "Ore Enrichment III" };
        static readonly string[] TechDescs = {
            "Crush ores into dust in an assembler, or wash them with water in a chemical plant: three dust from two ore.",
            "Smelt dust with a simple additive such as hydrogen or coal dust: one and a half times the products of the ore.",
            "Smelt dust with stronger additives such as sulfuric acid or graphite: twice the products of the ore.",
            "Smelt dust with a rare-vein additive such as fire ice or unipolar magnets: three times the products of the ore."
        };
        /// <summary>
        /// For level i, TechUnlocking(GateItems[i]) gives the tech that becomes that level's
        /// implicit prerequisite.
        /// </summary>
        static readonly int[] GateItems = { 2306, 1120, 1116, 2104 };
        /// <summary>
        /// Recipe ids joined with every alt id in Register to make the set handed to
        /// Catalysis.Generate.
        /// </summary>
        static readonly HashSet<int> normals = new HashSet<int>();
        /// <summary>
        /// Starting fallback only; Layout overwrites it with the tree's most common row spacing
        /// before any generator reads it.
        /// </summary>
        internal static float RowGap = 4f;

        void Awake()
        {
            Log = Logger;
            // The alternative table set is chosen when that plugin is present; the same flag
            // decides which ores get dust items.
            bool genesis = Chainloader.PluginInfos.ContainsKey(GenesisGuid);
            alts = Tables.All(genesis);

            patcher = new Harmony(Guid);
            patcher.PatchAll(typeof(Plugin));
            patcher.PatchAll(typeof(Catalysis));
            patcher.PatchAll(typeof(TabLayout));
            // A lambda rather than a fixed array, so it reads the tab ids assigned later in this
            // method and whenever the picker lays out.
            TabLayout.Own = () => new[] { enrichTab, preciousTab, preciousTab2, recycleTab }
                .Concat(catalysisTabs).Where(t => t > 0);   // zero when a module is disabled
            // Config values are read once here, which is why each setting only applies after a
            // restart.
            Lang.Current = Config.Bind("General", "Language", Language.English,
                "Language of the mod's own texts: English, Chinese or Turkish "
                + "(applies after restarting the game). Item and building names follow the game's language.").Value;
            enablePrecious = Config.Bind("Modules", "EnablePrecious", true,
                "Enable gold and silver refining, electronics and construction recipes. "
                + "Changing this affects saves that use them; applies after restart.").Value;
            enableCatalysis = Config.Bind("Modules", "EnableCatalysis", true,
                "Enable catalysed copies of recipes (3 batches + 1 catalyst -> 4 batches). "
                + "Changing this affects saves that use them; applies after restart.").Value;
            enableRecycling = Config.Bind("Modules", "EnableRecycling", true,
                "Enable Dark Fog drop recycling recipes and techs. "
                + "Changing this affects saves that use them; applies after restart.").Value;

            // All tabs, items and recipes are registered inside this scope so ProtoRegistry ties
            // them to this mod.
            using (ProtoRegistry.StartModLoad(Guid))
            {
                enrichTab = TabSystem.RegisterTab(Guid + ":tab", new TabData(Lang.T("Enrichment"), IconRoot + "tab"));
                // With the module off its tabs are not registered at all; Register() skips generating to them.
                catalysisTabs = enableCatalysis ? new[] {
                    TabSystem.RegisterTab(Guid + ":cat1", new TabData(Lang.T("Catalysis"), IconRoot + "tab-cat")),
                    TabSystem.RegisterTab(Guid + ":cat2", new TabData(Lang.T("Catalysis II"), IconRoot + "tab-cat")) }
                    : new int[0];
                // Dust items first, so recipes can refer to them by id.
                int col = 0;
                for (int i = 0; i < Tables.Ores.Length; i++)
                {
                    if (!Tables.Exists(i, genesis)) continue;
                    // col counts only the ores that exist, so dust icons sit in adjacent columns
                    // without gaps, while Tables.Dust(i) keeps the id tied to the ore index.
                    col++;
                    var item = ProtoRegistry.RegisterItem(Tables.Dust(i),
                        Tables.OreNames[i] + " Dust",
                        Lang.F(Tables.Rare(i)
                            ? "Crushed {0}: 1 per ore from crushing, 3 per 2 ore from washing. Smelted with an additive it gives 1.5 or 2 times what the ore gives in its normal recipe (Ore Enrichment I and II)."
                            : "Crushed {0} ore: 1 per ore from crushing, 3 per 2 ore from washing. Smelted with an additive it gives 1.5, 2 or 3 times what the ore gives in its normal recipe (Ore Enrichment I to III).",
                            Lang.T(Tables.OreNames[i])),
                        IconRoot + Tables.Icons[i], ProtoRegistry.GetGridIndex(enrichTab, col, 1), 100, EItemType.Material);
                    // The display name is overwritten again in BuildTechs once the game's data has
                    // loaded.
                    item.name = Lang.F("{0} Dust", Lang.T(Tables.OreNames[i]));
                    item.Productive = true;
                }
                // New items first, so recipes can refer to them by id.
                if (enablePrecious)
                {
                    preciousTab = TabSystem.RegisterTab(Guid + ":precious", new TabData("Au-Ag", IconRoot + "tab-precious"));
                    preciousTab2 = TabSystem.RegisterTab(Guid + ":precious2", new TabData("Au-Ag II", IconRoot + "tab-precious"));
                    for (int i = 0; i < Precious.Items.Length; i++)
                    {
                        // Item i sits in column i + 1, row 1, of the first gold and silver tab.
                        var it = ProtoRegistry.RegisterItem(Precious.Items[i],
                            Precious.ItemNames[i], Lang.T(PreciousItemDescs[i]),
                            IconRoot + Precious.ItemIcons[i],
                            ProtoRegistry.GetGridIndex(preciousTab, i + 1, 1), 100, EItemType.Material);
                        it.name = Lang.T(Precious.ItemNames[i]);
                        it.Productive = true;
                    }
                }
                if (enableRecycling) recycleTab = TabSystem.RegisterTab(Guid + ":recycle", new TabData(Lang.T("Recycling"), IconRoot + "tab-recycle"));
                foreach (var a in alts)
                {
                    // Grid position comes from each alt's own column and row on the main tab; rows
                    // and columns are not computed here.
                    var r = ProtoRegistry.RegisterRecipe(a.Id, (ERecipeType)a.Type,
                        a.Time, a.In, a.InN, a.Out, a.OutN, "", 0,
                        ProtoRegistry.GetGridIndex(enrichTab, a.Col, a.Row), a.Name, "");
                    r.Handcraft = a.Handcraft;
                    r.Explicit = true;           // keep our shape; only the building type may change
                    // Appended in the order of alts; SetIcons and BuildTechs rely on recipes[i]
                    // matching alts[i].
                    recipes.Add(r);
                }
            }
        }

        void OnDestroy()
        {
            patcher?.UnpatchSelf(); // remove only our patches when the mod is disabled at runtime
            patcher = null;
        }

        // Icons come from the assembly's embedded resources and are cached by name.
        internal static Sprite Icon(string name)
        {
            // A missing resource is cached as null too, so the lookup is not repeated and callers
            // get null each time.
            if (icons.TryGetValue(name, out var cached)) return cached;
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(name + ".png"))
            {
                if (stream != null)
                {
                    // The whole stream is read into one buffer sized to its length; LoadImage
                    // decodes the PNG and resizes the 2x2 placeholder texture.
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.LoadImage(bytes);
                    cached = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            // Stores and returns the sprite, or null when no resource of that name exists.
            return icons[name] = cached;
        }

        // A product's picture with a badge drawn over it; the plain picture when either is missing.
        internal static Sprite Badged(Sprite icon, string badge)
        {
            // The badge is a name looked up through Icon; a missing badge or picture returns the
            // plain icon unchanged.
            var over = Icon(badge);
            if (icon == null || icon.texture == null || over == null || over.texture == null) return icon;
            // Read through a render texture to be size- and format-agnostic.
            var rt = RenderTexture.GetTemporary(80, 80, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            var r = icon.rect;
            // A sprite covering its whole texture is copied as is; a sprite cut from an atlas is
            // copied by scale and offset, for example a rect at x 80, width 80, on a 160-wide
            // texture gives scale 0.5 and offset 0.5.
            if (r.width <= 0 || r.height <= 0 || r.width >= icon.texture.width && r.height >= icon.texture.height) Graphics.Blit(icon.texture, rt);
            else Graphics.Blit(icon.texture, rt, new Vector2(r.width / icon.texture.width, r.height / icon.texture.height),
                new Vector2(r.x / icon.texture.width, r.y / icon.texture.height));
            // ReadPixels reads from the active render texture; the previous one is restored right
            // after so other rendering is not disturbed.
            RenderTexture.active = rt;
            var tex = new Texture2D(80, 80, TextureFormat.RGBA32, true);
            tex.ReadPixels(new Rect(0, 0, 80, 80), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var pixels = tex.GetPixels32();
            var stamp = over.texture.GetPixels32();
            // The badge must have the same pixel count as the 80x80 copy, 6400 pixels; otherwise
            // the copy is destroyed and the plain icon is returned.
            if (stamp.Length != pixels.Length) { UnityEngine.Object.Destroy(tex); return icon; }
            for (int i = 0; i < pixels.Length; i++)
            {
                // Alpha blend per channel: with badge alpha 128, badge red 255 and picture red 0,
                // red becomes (255·128 + 0·127) / 255 = 128; alpha keeps the larger of the two.
                int a = stamp[i].a;
                if (a == 0) continue;
                pixels[i] = new Color32((byte)((stamp[i].r * a + pixels[i].r * (255 - a)) / 255),
                                        (byte)((stamp[i].g * a + pixels[i].g * (255 - a)) / 255),
                                        (byte)((stamp[i].b * a + pixels[i].b * (255 - a)) / 255), (byte)Math.Max(a, pixels[i].a));
            }
            tex.SetPixels32(pixels);
            // Builds mipmaps and marks the texture no longer readable, so its pixels cannot be
            // read back later.
            tex.Apply(true, true);
            return Sprite.Create(tex, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f));
        }

        static void SetIcons()
        {
            // Enrichment recipes show their product with the level's badge, washing recipes with the wash badge.
            for (int i = 0; i < recipes.Count; i++)
            {
                // alts[i] and recipes[i] describe the same recipe because Awake added them in one
                // loop.
                var a = alts[i];
                // Levels 1 to 3 get "badge-1" to "badge-3"; level-0 recipes with more than one
                // input are washing and get the wash badge, and single-input crushing gets none.
                string badge = a.Tech > 0 ? "badge-" + a.Tech
                    : a.In.Length > 1 ? "badge-wash" : null;  // crushing and washing are told apart at a glance
                if (badge == null || a.Out == null || a.Out.Length == 0) continue;
                int outId = a.Out[0];
                // The product's sprite is passed as a delegate rather than read here, and the
                // lambda captures outId, a fresh local in each iteration.
                Catalysis.Mark(recipes[i], () => LDB.items.Select(outId)?.iconSprite, badge);
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Resources), nameof(Resources.Load), new[] { typeof(string), typeof(Type) })]
        static bool LoadIcon(string path, ref UnityEngine.Object __result)
        {
            // Returning true lets the game's Resources.Load run for every other path.
            if (path == null || !path.StartsWith(IconRoot)) return true;
            string name = path.Substring(IconRoot.Length);
            // "cat/<id>" and "pv/<n>" map to sprites made by Catalysis and Precious, for example
            // "BUGOreEnrichment/cat/42" to Catalysis.IconFor(42); a suffix that is not a number
            // falls through to the embedded resource of that name.
            __result = name.StartsWith("cat/") && int.TryParse(name.Substring(4), out int item)
                ? Catalysis.IconFor(item)
                : name.StartsWith("pv/") && int.TryParse(name.Substring(3), out int pv)
                    ? Precious.IconFor(pv)
                    : Icon(name);
            // Returning false skips the original Resources.Load, so __result, possibly null, is
            // what the caller receives.
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIRecipePicker), "_OnOpen"), HarmonyAfter(CommonAPIPlugin.GUID)]
        static void FilterTab(UIRecipePicker __instance)
        {
            try
            {
                if (pickerCurrentTypeField == null || pickerProtoArrayField == null
                    || pickerOnTypeClickMethod == null || tabButtonIndexField == null) return;
                // The tab the player asked for; the picker is moved back to it, or to tab 1, at
                // the end.
                int requested = (int)pickerCurrentTypeField.GetValue(__instance);
                var buildable = new Dictionary<int, bool>();
                // Our tabs only count when their modules are loaded; missing tabs never show.
                if (enrichTab > 0) buildable[enrichTab] = false;
                if (preciousTab > 0) buildable[preciousTab] = false;
                if (preciousTab2 > 0) buildable[preciousTab2] = false;
                if (recycleTab > 0) buildable[recycleTab] = false;
                foreach (var c in catalysisTabs) if (c > 0) buildable[c] = false;
                var args = new object[1];
                // Each of our tabs is opened in turn so the picker fills protoArray for it; a tab
                // counts as buildable when at least one shown proto is non-null.
                foreach (int tab in new List<int>(buildable.Keys))
                {
                    args[0] = tab;
                    pickerOnTypeClickMethod.Invoke(__instance, args);
                    if (pickerProtoArrayField.GetValue(__instance) is RecipeProto[] shown)
                        foreach (var proto in shown) if (proto != null) { buildable[tab] = true; break; }
                }
                // The final click matters because the probing loop left the picker on the last tab
                // probed; a requested tab of ours that came out empty falls back to tab 1.
                args[0] = buildable.TryGetValue(requested, out bool ok) && !ok ? 1 : requested;
                pickerOnTypeClickMethod.Invoke(__instance, args);
                var buttons = __instance.pickerTrans.GetComponentsInChildren<UITabButton>(true);
                var hidden = new HashSet<int>();
                foreach (var kv in buildable) if (!kv.Value) hidden.Add(kv.Key);
                foreach (var button in buttons)
                {
                    int buttonTab = (int)tabButtonIndexField.GetValue(button);
                    // Our tabs are shown or hidden by the probe; other mods' tabs keep their
                    // state, and the inactive ones join the hidden set so the layout skips them.
                    if (buildable.TryGetValue(buttonTab, out bool show)) button.gameObject.SetActive(show);
                    else if (!button.gameObject.activeSelf) hidden.Add(buttonTab);  // tabs other mods add
                }
                foreach (var button in buttons)   // everything visible slides together
                {
                    // Slot numbering comes from TabLayout.Slot; slot 2, for example, puts the
                    // button at x 86 (70·2 − 54).
                    int slot = TabLayout.Slot((int)tabButtonIndexField.GetValue(button), hidden);
                    ((RectTransform)button.transform).anchoredPosition = new Vector2(70f * slot - 54f, -75f);
                }
            }
            catch (Exception e) { Log.LogWarning("Tab filter skipped: " + e.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        [HarmonyAfter("me.xiaoye97.plugin.Dyson.LDBTool", CommonAPIPlugin.GUID, GenesisGuid,
            "bug.dsp.deliveryitemchain", "bug.dsp.dronecoverage")]
        static void Register()
        {
            // Each piece below reads LDB as it stands after load, so running them twice would
            // append duplicate techs and recipes.
            if (techsBuilt) return;          // loads can run this more than once
            techsBuilt = true;
            // Each piece is independent of the others: a failure in one must not stop the rest.
            try { Adapt(); }
            catch (Exception e) { Log.LogError("Recipes keep the vanilla ratios: " + e); }
            try { BuildTechs(); }
            catch (Exception e) { Log.LogError("Research not added, the recipes cannot be unlocked: " + e); }
            try { SetIcons(); }
            catch (Exception e) { Log.LogWarning("Recipe icons keep the product's picture: " + e.Message); }
            if (enablePrecious)
            {
                // The gold and silver techs go two row gaps from the top row that BuildTechs
                // found, and are handed the first two research ids.
                try { Precious.Generate(preciousTab, preciousTab2, enrichTab, rowX, rowDx, rowY - 2 * RowGap, TechBase, TechBase + 1); }
                catch (Exception e) { Log.LogError("Gold and silver recipes not added: " + e); }
            }
            if (enableRecycling)
            {
                try
                {
                    // Recycling techs start in the column after the gold and silver techs, or at
                    // rowX when that module is off; the level techs go one row gap further.
                    Recycling.Generate(new Vector2(rowX + (enablePrecious ? Precious.TechNames.Length : 0) * rowDx,
                        rowY - 2 * RowGap), TechBase);
                    Recycling.GenerateLevels(recycleTab, rowX, rowDx, rowY - 3 * RowGap, RowGap);
                }
                catch (Exception e) { Log.LogError("Dark Fog recycling recipes not added: " + e); }
            }
            if (enableCatalysis)
            {
                try
                {
                    // Copied so that adding the alt ids leaves normals itself unchanged.
                    var originals = new HashSet<int>(normals);
                    foreach (var a in alts) originals.Add(a.Id);
                    Catalysis.Generate(originals, catalysisTabs, rowX, rowDx, rowY - RowGap);
                }
                catch (Exception e) { Log.LogError("Catalysed recipes not added: " + e); }
            }
            // Runs last so that every module's recipes already exist in LDB.
            try { Precious.RefreshItemRecipes(); }
            catch (Exception e) { Log.LogWarning("Item tooltips do not list the new recipes: " + e.Message); }
        }

        // The vanilla recipe with the output and the source item as inputs; null if there isn't one.
        public static RecipeProto PickNormal(IEnumerable<RecipeProto> candidates, ICollection<int> mine, int output, int source, bool allowShared)
        {
            // Lower scores win: 0 is a single-input recipe with one product, 1 adds by-products, 2
            // shares inputs, 3 has both; equal scores go to the lower id.
            RecipeProto best = null;
            int bestScore = int.MaxValue;
            foreach (var r in candidates)
            {
                // Recipes in mine are excluded, so the mod's own recipes are never picked as the
                // normal one.
                if (r == null || mine != null && mine.Contains(r.ID)) continue;
                if (r.Items == null || r.ItemCounts == null || r.Results == null || r.ResultCounts == null) continue;
                if (r.Items.Length == 0 || r.Items.Length != r.ItemCounts.Length) continue;   // corrupted protos from other mods
                if (r.Results.Length == 0 || r.Results.Length != r.ResultCounts.Length) continue;
                // The output must be the first product, while the source may be any input.
                if (r.Results[0] != output || Array.IndexOf(r.Items, source) < 0) continue;
                bool shared = r.Items.Length > 1;
                // With allowShared false, only recipes whose single input is the source qualify.
                if (shared && !allowShared) continue;
                bool by = r.Results.Length > 1;
                int s = (shared ? 2 : 0) + (by ? 1 : 0);
                if (s < bestScore || s == bestScore && r.ID < best.ID) { best = r; bestScore = s; }
            }
            return best;   // null is a legitimate result: some pipelines have no vanilla equivalent
        }

        // The original's inputs plus the other inputs of the normal recipe, times the batches.
        public static void MergeInputs(int[] baseIn, int[] baseInN, int[] normIn, int[] normInN, int mainIdx, int batches, out int[] outIn, out int[] outInN)
        {
            // The base arrays are copied into lists, so the caller's arrays are not changed.
            var ins = new List<int>(baseIn);
            var cnts = new List<int>(baseInN);
            for (int i = 0; i < normIn.Length && i < normInN.Length; i++)
            {
                // mainIdx is the normal recipe's main input, which the original already replaces.
                if (i == mainIdx) continue;
                // Each other input is scaled by batches and summed into an existing entry, for
                // example normal inputs [A, B] with counts [1, 2], mainIdx 0 and batches 3 add B ×
                // 6, or add 6 to B's count if B is already an input.
                int it = normIn[i], n = batches * normInN[i];
                int at = ins.IndexOf(it);
                if (at >= 0) cnts[at] += n; else { ins.Add(it); cnts.Add(n); }
            }
            outIn = ins.ToArray();
            outInN = cnts.ToArray();
        }

        // Scales each enriched recipe to the ore's normal recipe; a recipe whose ore has
        // no normal recipe is hidden, and the visible ones are renumbered per product.
        private static void Adapt()
        {
            var ours = new HashSet<int>();
            foreach (var a in alts) ours.Add(a.Id);
            var changed = 0; var hidden = 0;
            for (var i = 0; i < alts.Count; i++)
            {
                var a = alts[i];
                if (a.Tech == 0) continue;
                // A dust input maps back to its ore through Tables.OreOf, so the normal recipe is
                // searched by ore id; any other input is used as it stands.
                var dustOf = Tables.OreOf(a.In[0]);
                var ore = dustOf >= 0 ? Tables.Ores[dustOf] : a.In[0];
                RecipeProto found = PickNormal(LDB.recipes.dataArray, ours, a.Out[0], ore, true);
                var r0 = recipes[i];
                // A recipe with no normal counterpart gets grid index 0 and row 0. Every later
                // step skips row 0, so it is never placed, numbered or unlocked.
                if (found == null) { r0.GridIndex = 0; a.Row = 0; hidden++; continue; }
                // Time scales with the output factor, so products per second stay equal to the
                // normal recipe. For example, with factors 2 and 3 and a normal recipe of 1 ore to
                // 1 ingot in 60, the result is 2 dust to 3 ingots in 180.
                var main = Array.IndexOf(found.Items, ore);
                var inN = Tables.TierIn[a.Tech - 1] * found.ItemCounts[main];
                var outN = Tables.TierOut[a.Tech - 1] * found.ResultCounts[0];
                var time = found.TimeSpend * Tables.TierOut[a.Tech - 1];
                if (inN != a.InN[0] || outN != a.OutN[0] || time != a.Time) changed++;
                normals.Add(found.ID);
                // What the same count of ore would yield in the normal recipe. Recipe descriptions
                // compare against it.
                a.Normal = Tables.TierIn[a.Tech - 1] * found.ResultCounts[0];
                // The alt and the registered proto are written together so the descriptions and
                // layout built later read the same numbers.
                a.Time = r0.TimeSpend = time;
                r0.ItemCounts[0] = a.InN[0] = inN;
                r0.ResultCounts[0] = a.OutN[0] = outN;
                // The normal recipe's other inputs join, scaled by the batches the main count stands for.
                if (found.Items.Length > 1)
                {
                    MergeInputs(a.In, a.InN, found.Items, found.ItemCounts, main, Tables.TierIn[a.Tech - 1], out var mergedIn, out var mergedInN);
                    r0.Items = a.In = mergedIn;
                    r0.ItemCounts = a.InN = mergedInN;
                }
            }
            // Enriched rows 3 to 5 count columns from 1, the rare rows 6 to 8 from Tables.RareCol.
            var slot = new Dictionary<int, int>();
            var next = new[] { 1, Tables.RareCol };
            for (var i = 0; i < alts.Count; i++)
            {
                var a = alts[i];
                if (a.Tech == 0 || a.Row == 0) continue;
                // Columns are handed out in first-seen order, one per product, so every tier of
                // one product shares a column and differs only by row.
                if (!slot.TryGetValue(a.Out[0], out var c)) slot[a.Out[0]] = c = next[a.Row >= 6 ? 1 : 0]++;
                a.Col = c;
                recipes[i].GridIndex = ProtoRegistry.GetGridIndex(enrichTab, c, a.Row);
            }
            if (changed + hidden > 0) Log.LogInfo(changed + " recipes follow a changed normal recipe, " + hidden + " hidden: their product has no normal recipe here");
        }

        // Research: each level requires the previous one and the tech that unlocks its gate item.
        static void BuildTechs()
        {
            // Fail before patching when another mod holds any of our recipe ids.
            foreach (var r in recipes)
                if (LDB.recipes.Select(r.ID) != r)
                    throw new InvalidOperationException("recipe " + r.ID + " was not added (id taken?)");
            // rowX, rowDx and rowY are set only here and read by the generators in Register.
            Layout(LDB.techs.dataArray, out float x0, out float dx, out float y0);
            rowX = x0;
            rowDx = dx;
            rowY = y0;
            var techs = new TechProto[TechNames.Length];
            for (int i = 0; i < techs.Length; i++)
            {
                var ids = new List<int>();
                // Level i unlocks the alts of tech i that have a grid row; row-0 alts are not
                // unlocked by these techs.
                foreach (var a in alts) if (a.Tech == i && a.Row > 0) ids.Add(a.Id);
                techs[i] = NewTech(TechBase + i, Lang.T(TechNames[i]), Lang.T(TechDescs[i]),
                    IconRoot + (i == 0 ? Tables.Icons[0] : "tab"), i == 0 ? 0 : techs[i - 1].ID,
                    TechUnlocking(GateItems[i]), i + 1, ids.ToArray(), new Vector2(x0 + i * dx, y0));
            }
            // Appended and preloaded before any recipe's preTech points at these protos.
            Insert(techs);
            // Dust names in the language the player chose.
            for (int i = 0; i < Tables.Ores.Length; i++)
            {
                // Names are set again now that LDB is loaded so they follow the chosen language;
                // ores with no dust item select null and are skipped.
                var d = LDB.items.Select(Tables.Dust(i));
                if (d != null) d.name = Lang.F("{0} Dust", Lang.T(Tables.OreNames[i]));
            }
            if (enablePrecious)
                for (int i = 0; i < Precious.Items.Length; i++)
                {
                    var it = LDB.items.Select(Precious.Items[i]);
                    if (it != null) it.name = Lang.T(Precious.ItemNames[i]);
                }
            // Recipes move to another mod's building type when some assembler makes that type; the rest stay.
            var assembled = new HashSet<int>();
            foreach (var it in LDB.items.dataArray)
                if (it?.prefabDesc != null && it.prefabDesc.isAssembler) assembled.Add((int)it.prefabDesc.assemblerRecipeType);
            int moved = 0;
            for (int i = 0; i < recipes.Count; i++)
            {
                var r = recipes[i];
                // A recipe switches to its alternative type only when a building for that type
                // exists; otherwise it keeps the type it was registered with.
                if (alts[i].GbType != 0 && assembled.Contains(alts[i].GbType)) { r.Type = (ERecipeType)alts[i].GbType; moved++; }
                r.preTech = techs[alts[i].Tech];
                // Enrichment recipes take the product's name plus their tier; crushing and washing
                // are named from the ore, using Ore when set and otherwise Col − 1, because dust
                // columns start at 1.
                if (alts[i].Tech > 0) r.name = LDB.items.Select(r.Results[0])?.name + " (" + Lang.T(alts[i].Tier) + ")";
                else {
                    int o = alts[i].Ore >= 0 ? alts[i].Ore : alts[i].Col - 1;
                    if (o >= 0 && o < Tables.OreNames.Length)
                        r.name = Lang.F(alts[i].In.Length == 1 ? "{0} Ore Crushing" : "{0} Ore Washing", Lang.T(Tables.OreNames[o]));
                }
                // Item names missing from LDB show as "#" followed by the id.
                r.description = Tables.Describe(alts[i], id => LDB.items.Select(id)?.name ?? "#" + id);
            }
            Log.LogInfo(moved + " recipes moved to other mods' building types; added " + recipes.Count + " recipes and "
                + techs.Length + " techs (ids " + techs[0].ID + "-" + techs[techs.Length - 1].ID + ") at x " + x0 + " y " + y0);
        }

        // A published tech that unlocks the given recipes, after the previous level and the gate tech.
        internal static TechProto NewTech(int id, string name, string desc, string icon, int after, int gate, int cubes, int[] unlocks, Vector2 position)
        {
            // Fails rather than overwrite a tech another mod already added.
            if (LDB.techs.Exist(id)) throw new InvalidOperationException("tech id " + id + " is taken by another mod");
            // One matrix kind per level, 10 points each.
            var costs = new int[cubes];
            var costPoints = new int[cubes];
            // Takes the first cubes matrix ids in TechProto.matrixIds order, so cubes must be
            // between 1 and that array's length.
            for (int i = 0; i < cubes; i++) { costs[i] = TechProto.matrixIds[i]; costPoints[i] = 10; }
            // Hash cost doubles with each matrix kind: 1 kind 36000, 2 kinds 72000, 3 kinds
            // 144000, 4 kinds 288000.
            long total = 36000L << (cubes - 1);          // doubled for each further matrix kind
            bool lab = true;

            // A gate tech paid with other items than matrices lends its costs instead.
            var g = gate > 0 ? LDB.techs.Select(gate) : null;
            // Only a gate with well-formed, non-empty costs, a positive hash and at least one
            // non-matrix cost item lends its costs; clones keep the gate's arrays unshared.
            if (g?.Items != null && g.Items.Length != 0 && g.ItemPoints != null && g.ItemPoints.Length == g.Items.Length
                && g.HashNeeded > 0 && !OnlyMatrices(g.Items))
            { costs = (int[])g.Items.Clone(); costPoints = (int[])g.ItemPoints.Clone(); total = g.HashNeeded; lab = g.IsLabTech; }

            var proto = new TechProto();
            proto.ID = id;
            proto.Name = name;
            proto.Desc = desc;
            proto.Conclusion = "";
            proto.Published = true;
            proto.IsLabTech = lab;
            proto.IconPath = icon;
            proto.IconTag = "";
            // PreTechs holds the previous level; the gate goes into PreTechsImplicit instead.
            proto.PreTechs = after == 0 ? new int[0] : new[] { after };
            proto.PreTechsImplicit = gate > 0 ? new[] { gate } : new int[0];
            // Every array is set to an empty one rather than left null, so code reading a tech
            // proto finds no nulls.
            proto.PreItem = new int[0];
            proto.Items = costs;
            proto.ItemPoints = costPoints;
            proto.HashNeeded = total;
            proto.UnlockRecipes = unlocks;
            proto.UnlockFunctions = new int[0];
            proto.UnlockValues = new double[0];
            proto.AddItems = new int[0];
            proto.AddItemCounts = new int[0];
            proto.PropertyOverrideItems = new int[0];
            proto.PropertyItemCounts = new int[0];
            proto.PropertyOverrideItemArray = new IDCNT[0];
            proto.Position = position;
            return proto;
        }

        // Proto sets keep a dataArray and an ID index; both must know of new entries.
        internal static int Append<T>(ProtoSet<T> set, IList<T> add) where T : Proto
        {
            // Keeps the old array because Init allocates a new dataArray of the combined size.
            var old = set.dataArray;
            set.Init(old.Length + add.Count);   // replaces the dataArray
            Array.Copy(old, set.dataArray, old.Length);
            for (int i = 0; i < add.Count; i++) set.dataArray[old.Length + i] = add[i];
            var indices = new Dictionary<int, int>();
            // Rebuilds the ID-to-position index for every entry; with duplicate ids the later
            // entry wins.
            for (int i = 0; i < set.dataArray.Length; i++) indices[set.dataArray[i].ID] = i;
            AccessTools.Field(typeof(ProtoSet<T>), "dataIndices").SetValue(set, indices);
            // Checked by selecting the first added proto back through the rebuilt index.
            if (add.Count > 0 && set.Select(add[0].ID) != add[0])
                throw new InvalidOperationException("proto index not rebuilt");
            // Returns the position of the first added entry.
            return old.Length;
        }

        // True when every cost item is a matrix.
        static bool OnlyMatrices(int[] items)
        {
            // False as soon as one of the gate's cost items is not a matrix, and true for an
            // empty list.
            foreach (int id in items)
                if (Array.IndexOf(TechProto.matrixIds, id) < 0) return false;  // a different item kind
            return true;
        }

        internal static void Insert(params TechProto[] techs)
        {
            // Every tech is appended before any Preload runs, and every Preload finishes before
            // the first Preload2.
            Append(LDB.techs, techs);
            // Preload resolves Items against the matrix protos: it must run once LDB work has ended.
            foreach (var t in techs) t.Preload();
            foreach (var t in techs) t.Preload2();
        }

        // The deepest tech among those unlocking the items; ties go to the higher id.
        internal static int TechUnlockingLatest(IEnumerable<int> items)
        {
            var cache = new Dictionary<int, int>();
            int Depth(TechProto t)   // a tech being visited counts as 0, so cycles end
            {
                if (t == null) return 0;
                if (cache.TryGetValue(t.ID, out int hit)) return hit;
                // Marked 0 before recursing, so a prerequisite cycle meets this entry and stops.
                cache[t.ID] = 0;
                int depth = 0;
                foreach (var pre in new[] { t.PreTechs, t.PreTechsImplicit })
                    if (pre != null) foreach (int p in pre) depth = Math.Max(depth, Depth(LDB.techs.Select(p)) + 1);
                return cache[t.ID] = depth;
            }
            int best = 0, bestDepth = -1;
            foreach (int item in items)
            {
                int tech = TechUnlocking(item);
                if (tech <= 0) continue;
                int depth = Depth(LDB.techs.Select(tech));
                // A deeper tech wins; an equal depth goes to the higher tech id. Items that no
                // tech unlocks are skipped, and 0 is returned when none are unlocked.
                if (depth > bestDepth || depth == bestDepth && tech > best) { bestDepth = depth; best = tech; }
            }
            return best;
        }

        internal static int TechUnlocking(int item)   // first tech that makes a recipe with this output available
        {
            // Any recipe listing the item among its products counts, not only as the first
            // product.
            var recipeIds = new HashSet<int>();
            foreach (var r in LDB.recipes.dataArray)
                if (r?.Results != null && Array.IndexOf(r.Results, item) >= 0) recipeIds.Add(r.ID);
            // Scans techs in dataArray order and returns the first one unlocking any such recipe,
            // so the answer depends on table order; 0 means none.
            foreach (var tech in LDB.techs.dataArray)
                if (tech?.UnlockRecipes != null)
                    foreach (int id in tech.UnlockRecipes)
                        if (recipeIds.Contains(id)) return tech.ID;
            return 0;
        }

        // Tree placement: x0 is the most common row start, dx and the row gap the most common spacing,
        // and y0 sits one row above the topmost tech.
        public static void Layout(TechProto[] techs, out float x0, out float dx, out float y0)
        {
            float minY = float.MaxValue;
            var rowXs = new Dictionary<float, float>();   // first tech on each row (its slot 1)
            var ys = new SortedSet<float>();
            var xs = new SortedSet<float>();
            foreach (var t in techs)
                if (t?.page == 0 && t.Published)
                {
                    Vector2 p = t.Position;
                    minY = Math.Min(minY, p.y);
                    ys.Add(p.y);
                    xs.Add(p.x);
                    // Keeps the smallest x on each row as that row's start.
                    rowXs[p.y] = rowXs.TryGetValue(p.y, out float best) ? Math.Min(best, p.x) : p.x;
                }
            dx = CommonGap(xs, 4f);
            // Sets the shared RowGap as a side effect, so it changes for every later user.
            float gap = RowGap = CommonGap(ys, 4f);
            x0 = Mode(rowXs.Values, 0f);
            // With no techs counted, minY stays at MaxValue and y0 is 0 minus the gap.
            y0 = (minY == float.MaxValue ? 0 : minY) - gap;
        }

        static float CommonGap(SortedSet<float> values, float fallback)
        {
            var gaps = new List<float>();
            float prev = float.NaN;
            foreach (float v in values)
            {
                // The values arrive sorted; steps of 0.5 or less are ignored, for example x values
                // 1, 5, 9, 10 give gaps 4, 4, 1 and a result of 4.
                if (!float.IsNaN(prev) && v - prev > 0.5f) gaps.Add(v - prev);
                prev = v;
            }
            return Mode(gaps, fallback);
        }

        static float Mode(IEnumerable<float> values, float fallback)   // most common, ties broken smallest
        {
            var counts = new Dictionary<float, int>();
            // The fallback is returned only for an empty input, since any value's first count
            // already beats bestN 0.
            float best = fallback;
            int bestN = 0;
            foreach (float v in values)
            {
                counts[v] = counts.TryGetValue(v, out int n) ? n + 1 : 1;
                // Counts accumulate as values arrive, so a value can lead and then be overtaken;
                // equal counts go to the smaller value.
                if (counts[v] > bestN || counts[v] == bestN && v < best) { bestN = counts[v]; best = v; }
            }
            return best;
        }
    }
}
