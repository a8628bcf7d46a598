/*
 * Tests what the player sees after the shared load. This covers the icons served under the
 * plug-in's path, the icon atlas and its overflow, the tab buttons of the recipe picker, the loot
 * filter and the replicator, the badges laid over marked recipe cells, and how a badge is blended
 * onto an icon. All the tests share one loaded game and its windows. So the picker tests click the
 * tab they need before reading it, and the test that resets the research history restores it in a
 * finally block.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace OreEnrichment.Tests.Game
{
    /// <summary>Icons, the atlas and the game's windows, as the host opens them after the load.</summary>
    [Collection("game")]
    public class ScreenTests
    {
        readonly LoadedGame game;
        public ScreenTests(LoadedGame game) { this.game = game; }

        /// <summary>
        /// Reads a texture the way an unreadable one must be read. It blits the texture into a
        /// temporary render texture, then copies that back with ReadPixels into a fresh, readable
        /// texture. This works even after Apply has made the source unreadable, as the badged
        /// sprites are.
        /// </summary>
        static Color32[] Pixels(Texture2D texture)
        {
            var rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, rt);
            var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
            // ReadPixels copies from RenderTexture.active, so the temporary texture must be active
            // during the call. It is cleared right after, so later reads do not pick it up.
            RenderTexture.active = rt;
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            RenderTexture.active = null;
            return copy.GetPixels32();
        }

        /// <summary>
        /// Builds a one-colour sprite that covers its whole texture, with the pivot in the middle.
        /// </summary>
        static Sprite Solid(int width, int height, Color32 color)
        {
            var t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.SetPixels32(Enumerable.Repeat(color, width * height).ToArray());
            return Sprite.Create(t, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        }

        [Fact]
        public void LoadIcon_ServesThePluginsPathsAndLeavesTheRest()
        {
            var tab = Resources.Load<Sprite>(Plugin.IconRoot + "tab");
            Assert.Equal(80, tab.texture.width);
            Assert.All(tab.texture.GetPixels32(), p => Assert.Equal(0, p.a));   // the embedded placeholder
            Assert.Null(Resources.Load<Sprite>(Plugin.IconRoot + "no-such-icon"));
            // The plug-in's cat/ and pv/ paths give back the very sprite object already on the
            // game's recipe or item, not a copy.
            Assert.Same(LDB.recipes.Select(11).iconSprite, Resources.Load<Sprite>(Plugin.IconRoot + "cat/11"));
            Assert.Same(LDB.items.Select(1301).iconSprite, Resources.Load<Sprite>(Plugin.IconRoot + "pv/9624"));
            // A path outside the plug-in's root falls through to Resources.Load. That gives an
            // opaque grey sprite, and its alpha of 255 tells it apart from the plug-in's
            // transparent placeholder.
            var art = Resources.Load<Sprite>("Icons/ItemRecipe/anything");
            Assert.Equal(255, art.texture.GetPixels32()[0].a);   // the game's own art
        }

        [Fact]
        public void Atlas_HoldsPlainPicturesThenBadgedOnes()
        {
            var atlas = game.Host.Atlas;
            var plain = LDB.items.Select(1101).iconSprite;
            var recipe = LDB.recipes.Select(9521);
            // The atlas slot of recipe 9521 holds item 1101's plain sprite, while the recipe
            // itself carries a separate badged sprite of the same 80-pixel size.
            Assert.Same(plain, atlas.slots[(int)atlas.recipeIconIndex[9521]]);
            Assert.NotSame(plain, recipe.iconSprite);
            Assert.Equal(80, recipe.iconSprite.texture.width);
            // The pixels are compared through Pixels because the badged texture is unreadable. A
            // fully transparent badge blended over the icon leaves every pixel unchanged.
            Assert.Equal(Pixels(plain.texture), Pixels(recipe.iconSprite.texture));   // the placeholder badge is blank
        }

        [Fact]
        public void Atlas_GivesOverflowedRecipesTheirProductsSlot()
        {
            var atlas = game.Host.Atlas;
            var last = LDB.recipes.dataArray.Last();
            // More slots than capacity means the atlas overflowed. The last recipe stands for the
            // overflowed ones: both its recipe index and its signal index (its id plus
            // SignalOffset) must point at its first product's item slot, which must not be 0.
            Assert.True(atlas.slots.Count > atlas.capacity);
            uint product = atlas.itemIconIndex[last.Results[0]];
            Assert.NotEqual(0u, product);
            Assert.Equal(product, atlas.recipeIconIndex[last.ID]);
            Assert.Equal(product, atlas.signalIconIndex[last.ID + IconSet.SignalOffset]);
            // The buffers' data must equal the index arrays, so the buffers were refreshed after
            // the overflowed recipes were given their product slots.
            Assert.Equal(atlas.recipeIconIndex, (uint[])atlas.recipeIconIndexBuffer.data);
            Assert.Equal(atlas.signalIconIndex, (uint[])atlas.signalIconIndexBuffer.data);
        }

        [Fact]
        public void Picker_HidesEmptyTabsAndSlidesTheRestTogether()
        {
            var picker = game.Host.Picker;
            picker.ClickTab(8);
            picker.Popup(ERecipeType.Refine);
            Assert.Equal(1, picker.CurrentType);   // the asked tab has nothing to refine
            var buttons = picker.pickerTrans.GetComponentsInChildren<UITabButton>(true);
            // Only tabs 1 to 4 stay active, at x = 16 + 70·k (16, 86, 156, 226), so the hidden
            // tabs leave no gaps.
            Assert.Equal(new[] { 1, 2, 3, 4 }, buttons.Where(b => b.gameObject.activeSelf).Select(b => b.tabIndex));
            Assert.Equal(new[] { 16f, 86f, 156f, 226f }, buttons.Where(b => b.gameObject.activeSelf).Select(b => ((RectTransform)b.transform).anchoredPosition.x));
            // Tab 3 has recipes to refine, so the popup keeps it instead of falling back to tab 1.
            picker.ClickTab(3);
            picker.Popup(ERecipeType.Refine);
            Assert.Equal(3, picker.CurrentType);
        }

        [Fact]
        public void Badges_AreDrawnOverMarkedCellsFromAPool()
        {
            var picker = game.Host.Picker;
            picker.Popup(ERecipeType.None);
            // Collects every badge image under the icon area by name, inactive ones included, so
            // its count measures the pool rather than what is shown.
            Image[] All() => picker.iconImage.GetComponentsInChildren<Image>(true).Where(i => i.name == "catalysis-badge").ToArray();
            picker.ClickTab(3);
            var shown = GameHost.Badges(picker);
            Assert.Equal(48, shown.Length);   // 59 recipes, the 11 crushing ones without a badge
            // One badge is found by its anchored position (3, −95), and it must use the exact
            // sprite object that Plugin.Icon returns for badge-1.
            var iron = shown.Single(b => b.rectTransform.anchoredPosition.x == 3f && b.rectTransform.anchoredPosition.y == -95f);
            Assert.Same(Plugin.Icon("badge-1"), iron.sprite);
            int pool = All().Length;   // opening probed every tab, the Catalysis tab's 66 badges among them
            Assert.Equal(66, pool);
            picker.ClickTab(6);
            Assert.Equal(63, GameHost.Badges(picker).Length);
            picker.ClickTab(3);
            // After switching to tab 6 (63 badges) and back, the pool still holds 66 images, so
            // images are reused rather than added. The same 48 show again.
            Assert.Equal(pool, All().Length);
            Assert.Equal(48, GameHost.Badges(picker).Length);

            var replicator = game.Host.Replicator;
            replicator.Open();
            replicator.ClickTab(6);
            Assert.NotEmpty(GameHost.Badges(replicator));
            var layer = GameHost.Badges(replicator)[0].transform.parent;
            // The badge layer must sit right after the recipe icons among its siblings. The UI
            // draws later siblings on top, so the badges cover the icons.
            Assert.Equal(replicator.recipeIcons.transform.GetSiblingIndex() + 1, layer.GetSiblingIndex());
        }

        [Fact]
        public void LootFilterAndReplicator_HideTheEmptyTabs()
        {
            var filter = game.Host.LootFilter;
            filter.Open(false);
            var buttons = filter.filterTrans.GetComponentsInChildren<UITabButton>(true);
            // Tab 6 slides into the fourth place at 226 (16 + 70·3), and typeButton3 follows one
            // step later at 296 (226 + 70).
            Assert.Equal(new[] { 1, 2, 3, 6 }, buttons.Where(b => b.gameObject.activeSelf).Select(b => b.tabIndex));
            Assert.Equal(226f, ((RectTransform)buttons.Single(b => b.tabIndex == 6).transform).anchoredPosition.x);
            Assert.Equal(296f, filter.typeButton3.transform.localPosition.x);

            var replicator = game.Host.Replicator;
            try
            {
                // This wipes the research of the shared game. The finally block unlocks every tech
                // again so later tests see the full tree.
                GameMain.history.Init();   // a new game: nothing researched
                replicator.ClickTab(3);
                replicator.Open();
                // With nothing researched, tab 3 is hidden, so the replicator falls back to tab 1
                // and only tabs 1 and 2 stay active. GetComponentsInChildren(false) skips the
                // inactive buttons.
                Assert.Equal(1, replicator.CurrentType);
                Assert.Equal(new[] { 1, 2 }, replicator.GetComponentsInChildren<UITabButton>(false).Select(b => b.tabIndex));
                // Researching TechBase alone is enough for tab 3 to appear on the next Open.
                GameMain.history.UnlockTech(Plugin.TechBase);
                replicator.Open();
                Assert.Equal(new[] { 1, 2, 3 }, replicator.GetComponentsInChildren<UITabButton>(false).Select(b => b.tabIndex));
            }
            finally
            {
                foreach (var t in LDB.techs.dataArray) GameMain.history.UnlockTech(t.ID);
            }
        }

        [Fact]
        public void Badged_BlendsTheBadgeOverTheIconsPicture()
        {
            // Reaches into the plug-in's private static icon cache by reflection to plant test
            // badges under names of its own.
            var cache = (Dictionary<string, Sprite>)AccessTools.Field(typeof(Plugin), "icons").GetValue(null);
            cache["test-half-red"] = Solid(80, 80, new Color32(255, 0, 0, 128));
            cache["test-small"] = Solid(40, 40, new Color32(255, 0, 0, 255));
            var black = Solid(80, 80, new Color32(0, 0, 0, 255));

            var blended = Plugin.Badged(black, "test-half-red");
            // Half-transparent red over opaque black gives red 255·128/255 = 128, green and blue
            // 0, and the result stays opaque.
            Assert.All(Pixels(blended.texture), p => Assert.Equal(new Color32(128, 0, 0, 255), p));
            Assert.Throws<UnityException>(() => blended.texture.GetPixels32());   // made unreadable
            // A badge of another size (40 against the icon's 80) and a name with no badge both
            // give back the icon itself, unchanged.
            Assert.Same(black, Plugin.Badged(black, "test-small"));
            Assert.Same(black, Plugin.Badged(black, "no-such-badge"));

            // A sprite cut from the right half of an atlas: only that half is copied.
            var atlas = new Texture2D(160, 80, TextureFormat.RGBA32, false);
            // Pixel i lies in column i % 160, so the left 80 columns are black and the right 80
            // are blue.
            atlas.SetPixels32(Enumerable.Range(0, 160 * 80).Select(i => i % 160 < 80 ? new Color32(0, 0, 0, 255) : new Color32(0, 0, 255, 255)).ToArray());
            var cut = Sprite.Create(atlas, new Rect(80, 0, 80, 80), new Vector2(0.5f, 0.5f));
            // Only the blue half is copied under the badge: red becomes 128, and blue becomes
            // 255·(1 − 128/255) = 127. Any black from the left half would fail the check.
            Assert.All(Pixels(Plugin.Badged(cut, "test-half-red").texture), p => Assert.Equal(new Color32(128, 0, 127, 255), p));
        }
    }
}
