/*
 * Lays out the tab buttons of the loot filter and the replicator window: the mod's own tabs that
 * have nothing to show are hidden and the other buttons slide together. Moved here from the
 * older Recycling.2.cs, which stays out of the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace OreEnrichment
{
    /// <summary>
    /// Hides the plug-in's own tabs (the ones Own yields) when they have nothing to show in the
    /// loot filter or the replicator window, and closes the gap they leave. Each Harmony postfix
    /// runs after the window's own refresh and works out a hidden set. Arrange then deactivates
    /// those buttons and moves every button to the slot that Slot gives it. The loot filter's set
    /// is worked out once and kept, while the replicator's is worked out again on every open
    /// because research changes which recipes are unlocked.
    /// </summary>
    public static class TabLayout
    {
        static HashSet<int> itemless;
        /// <summary>
        /// Subtracts the number of hidden tabs below index, so tab 5 with tabs 3 and 4 hidden lands
        /// in slot 3.
        /// </summary>
        public static int Slot(int index, ICollection<int> hidden) { return index - hidden.Count(h => h < index); }

        static void Arrange(IEnumerable<UITabButton> buttons, HashSet<int> hidden, Func<int, Vector2> at)
        {
            foreach (var b in buttons)
            {
                // Buttons are only deactivated here; the replicator patch turns the shown ones
                // back on.
                if (hidden.Contains(b.tabIndex)) b.gameObject.SetActive(false);
                ((RectTransform)b.transform).anchoredPosition = at(Slot(b.tabIndex, hidden));
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UILootFilter), "RefreshWindow"), HarmonyAfter(Plugin.GenesisGuid, "aaa.bug.dsp.gbcompat")]
        static void LootFilter(UILootFilter __instance)
        {
            try
            {
                // In the drops-only view the tab layout is left unchanged.
                if (Traverse.Create(__instance).Field<bool>("showDropOnly").Value) return;
                var buttons = __instance.filterTrans.GetComponentsInChildren<UITabButton>(true);
                if (buttons.Length == 0) return;
                if (itemless == null)
                {
                    // A grid index is tab * 1000 + row * 100 + column, so 1101 is the first cell
                    // of tab 1 and dividing by 1000 gives the tab.
                    var used = new HashSet<int>(LDB.items.dataArray.Where(i => i != null && i.GridIndex >= 1101).Select(i => i.GridIndex / 1000));
                    itemless = new HashSet<int>(Own.Invoke().Where(t => !used.Contains(t)));
                }
                Arrange(buttons, itemless, slot => new Vector2(slot * 70 - 54, -72));
                // This is the last visible slot, or 2 when no button is visible; with tabs 1 to 5
                // and tab 3 hidden it is 4, which puts type button 3 at 5 * 70 - 54 = 296.
                int shown = buttons.Where(b => !itemless.Contains(b.tabIndex)).Select(b => Slot(b.tabIndex, itemless)).DefaultIfEmpty(2).Max();
                __instance.typeButton3.transform.localPosition = new Vector3(
                    (shown + 1) * 70 - 54, -40, 0);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Item filter tabs left as they are: " + e.Message); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIReplicatorWindow), "_OnOpen"), HarmonyAfter(CommonAPI.CommonAPIPlugin.GUID)]
        static void Replicator(UIReplicatorWindow __instance)
        {
            try
            {
                var buttons = __instance.GetComponentsInChildren<UITabButton>(true);
                if (buttons.Length == 0) return;
                var history = GameMain.history;
                var open = new HashSet<int>(LDB.recipes.dataArray
                    .Where(r => r != null && r.GridIndex >= 1101 && history.RecipeUnlocked(r.ID))
                    .Select(r => r.GridIndex / 1000));
                var hidden = new HashSet<int>(Own.Invoke().Where(t => !open.Contains(t)));
                // Turns back on the tabs that an earlier open hid and that now have an unlocked
                // recipe.
                foreach (var b in buttons) if (!hidden.Contains(b.tabIndex)) b.gameObject.SetActive(true);
                Arrange(buttons, hidden, slot => new Vector2(70 * slot - 95, 50));
                var traverse = Traverse.Create(__instance);
                // If the open tab was just hidden, switching to tab 1 refills the grid with a tab
                // that is shown.
                if (hidden.Contains(traverse.Field<int>("currentType").Value))
                    AccessTools.Method(typeof(UIReplicatorWindow), "OnTypeButtonClick").Invoke(__instance, new object[] { 1 });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Replicator tabs left as they are: " + e.Message); }
        }

        /// <summary>
        /// By default it yields no tabs, so nothing is hidden until it is set.
        /// </summary>
        internal static Func<IEnumerable<int>> Own = () => new int[0];
    }
}
