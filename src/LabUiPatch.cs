/*
 * Makes the lab window show more than six matrix slots. Ensure, run before the window's _OnInit,
 * clones extra slot objects and keeps the full arrays for each window in Cache. Around each
 * _OnUpdate, Trim hands the window arrays cut to its own matrix count, and a finalizer restores
 * the full arrays. Arrange then lays out and blanks the slots, and CenterGrid scales them to fit
 * the free area.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DSPRecipeSlots
{
    // Widens the lab window's matrix slot arrays to at least nine entries, or to
    // the matrix id count if larger, cloning the first slot for each extra one.
    // During _OnUpdate the arrays are trimmed to the window's own matrix count
    // and restored afterwards; the slots are then laid out as a 3-column grid.
    internal static class LabUiPatch
    {
        /// <summary>
        /// Minimum slot count, filling the 3-by-3 grid.
        /// </summary>
        private const int SlotCount = 9;
        /// <summary>
        /// Full slot arrays for each window; this code only adds entries and never removes them.
        /// </summary>
        private static readonly Dictionary<UILabWindow, Full> Cache = new();

        /// <summary>
        /// Parallel arrays indexed by slot; Incs holds three images per slot, at i*3 to i*3+2.
        /// </summary>
        private sealed class Full
        {
            public UIButton[] Buttons; public Image[] Icons; public Image[] Percents; public Text[] Counts; public Image[] Locks; public Image[] Incs;
        }

        [HarmonyPatch(typeof(UILabWindow), "_OnInit")]
        internal static class OnInitPatch
        {
            [HarmonyPrefix]
            private static void Prefix(UILabWindow __instance) { try { Ensure(__instance); } catch (Exception e) { Log(e); } }
        }

        [HarmonyPatch(typeof(UILabWindow), "_OnUpdate")]
        internal static class OnUpdatePatch
        {
            /// <summary>
            /// Trimming before the original update limits it to the slots the window's own data
            /// covers.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(UILabWindow __instance) { try { Trim(__instance); } catch (Exception e) { Log(e); } }

            /// <summary>
            /// Harmony runs finalizers even when the original throws, so the full arrays are put
            /// back in every case.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(UILabWindow __instance) { try { Restore(__instance); } catch (Exception e) { Log(e); } }

            /// <summary>
            /// Arrange works from the cached full arrays, not the window's trimmed ones.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(UILabWindow __instance) { try { Arrange(__instance); } catch (Exception e) { Log(e); } }
        }

        private static void Ensure(UILabWindow w)
        {
            // Windows without item buttons are left alone and get no cache entry.
            if (w.itemButtons == null || w.itemButtons.Length == 0) return;
            int[] ids = LabComponent.matrixIds;
            // A missing matrix id list counts as six.
            int matrixCount = ids != null ? ids.Length : 6;
            int want = Math.Max(SlotCount, matrixCount);
            // Arrays already cached at the wanted size are reused, so repeated _OnInit calls clone
            // nothing more.
            if (Cache.TryGetValue(w, out Full f) && f != null && f.Buttons != null && f.Buttons.Length >= want) return;
            int oldCount = w.itemButtons.Length;
            // The count is never lower than the window's existing slot count; with 6 original
            // buttons and 8 matrix ids, n is 9.
            int n = Math.Max(want, oldCount);
            var buttons = new UIButton[n];
            var icons = new Image[n];
            var percents = new Image[n];
            var counts = new Text[n];
            var locks = new Image[n];
            // Three inc images per slot.
            var incs = new Image[n * 3];
            for (int i = 0; i < oldCount; i++)
            {
                buttons[i] = w.itemButtons[i];
                icons[i] = Get(w.itemIcons, i);
                percents[i] = Get(w.itemPercents, i);
                counts[i] = w.itemCountTexts != null && i < w.itemCountTexts.Length ? w.itemCountTexts[i] : null;
                locks[i] = Get(w.itemLocks, i);
                for (int k = 0; k < 3; k++) if (w.itemIncs != null && i * 3 + k < w.itemIncs.Length) incs[i * 3 + k] = w.itemIncs[i * 3 + k];
            }
            // New slots are clones of the first button under the same parent; their icon, fill,
            // count, lock and inc images are found by child path, and a missing child leaves null.
            if (oldCount > 0 && w.itemButtons[0] != null) {
                var parent = w.itemButtons[0].transform.parent;
                var tmpl = w.itemButtons[0].gameObject;
                for (int i = oldCount; i < n; i++) {
                    var g = UnityEngine.Object.Instantiate(tmpl, parent);
                    g.name = "circle-ext-" + i;
                    buttons[i] = g.GetComponent<UIButton>();
                    var t = g.transform;
                    icons[i] = ChildImage(t, "icon");
                    percents[i] = ChildImage(t, "fg");
                    counts[i] = ChildText(t, "cnt-text");
                    locks[i] = ChildImage(t, "locked");
                    for (int k = 0; k < 3; k++) incs[i * 3 + k] = ChildImage(t, "icon/inc-" + (k + 1));
                }
            }
            f = new Full { Buttons = buttons, Icons = icons, Percents = percents, Counts = counts, Locks = locks, Incs = incs };
            Cache[w] = f;
            // The full arrays are installed on the window straight away.
            Apply(w, f);
            Plugin.Log.LogInfo("[lab-ui] matrix slots ready: " + oldCount + " -> " + n + " (matrixIds=" + matrixCount + ")");
        }

        private static void Apply(UILabWindow w, Full f)
        {
            w.itemButtons = f.Buttons;
            w.itemIcons = f.Icons;
            w.itemPercents = f.Percents;
            w.itemCountTexts = f.Counts;
            w.itemLocks = f.Locks;
            w.itemIncs = f.Incs;
        }

        /// <summary>
        /// Looked up once via ??= and reused; if AccessTools finds no field, that array is left out
        /// of the bound.
        /// </summary>
        private static FieldInfo _protosField, _recipesField;

        // The number of slots the window itself knows about: the shorter of its
        // matrixProtos and matrixRecipes arrays, falling back to the matrix id count.
        private static int VanillaBound(UILabWindow w, Full f)
        {
            _protosField ??= AccessTools.Field(typeof(UILabWindow), "matrixProtos");
            _recipesField ??= AccessTools.Field(typeof(UILabWindow), "matrixRecipes");
            int m = 0;
            if (_protosField != null && _protosField.GetValue(w) is ItemProto[] p1) m = p1.Length;
            // When both arrays are present, the shorter length wins.
            if (_recipesField != null && _recipesField.GetValue(w) is RecipeProto[] r1) m = m == 0 ? r1.Length : Math.Min(m, r1.Length);
            if (m <= 0) { int[] ids = LabComponent.matrixIds; m = ids != null ? ids.Length : 6; }
            // Never more than the cached slot count.
            return Math.Min(m, f.Buttons.Length);
        }

        private static void Trim(UILabWindow w)
        {
            if (!Cache.TryGetValue(w, out Full f) || f == null) return;
            int n = VanillaBound(w, f);
            // When the window covers every cached slot, the full arrays are installed instead of
            // copies.
            if (n >= f.Buttons.Length) { Apply(w, f); return; }
            var buttons = new UIButton[n];
            var icons = new Image[n];
            var percents = new Image[n];
            var counts = new Text[n];
            var locks = new Image[n];
            var incs = new Image[n * 3];
            // The copies hold the first n slots in order, as the same objects found in the full
            // arrays.
            Array.Copy(f.Buttons, buttons, n);
            Array.Copy(f.Icons, icons, n);
            Array.Copy(f.Percents, percents, n);
            Array.Copy(f.Counts, counts, n);
            Array.Copy(f.Locks, locks, n);
            Array.Copy(f.Incs, incs, n * 3);
            w.itemButtons = buttons;
            w.itemIcons = icons;
            w.itemPercents = percents;
            w.itemCountTexts = counts;
            w.itemLocks = locks;
            w.itemIncs = incs;
        }

        /// <summary>
        /// Puts the full cached arrays back on the window after _OnUpdate.
        /// </summary>
        private static void Restore(UILabWindow w) { if (Cache.TryGetValue(w, out Full f) && f != null) Apply(w, f); }

        // Hides the decorative lines, activates every slot, places it on a 3-column
        // grid and blanks the slots beyond the matrix id count, then centers the grid.
        private static void Arrange(UILabWindow w)
        {
            if (!Cache.TryGetValue(w, out Full f) || f == null) return;
            if (w.windowTrans == null) return;
            int[] ids = LabComponent.matrixIds;
            int n = ids != null ? ids.Length : 6;
            var lines = w.transform.Find("matrix-group/matrix/lines");
            if (lines != null && lines.gameObject.activeSelf) lines.gameObject.SetActive(false);
            for (int i = 0; i < f.Buttons.Length; i++)
            {
                var b = f.Buttons[i];
                if (b == null) continue;
                var o = b.gameObject;
                if (!o.activeSelf) o.SetActive(true);
                if (b.transform is RectTransform rt)
                {
                    // Initial grid position with 96-unit spacing around the centre: slot 0 at
                    // (-96, 96), slot 4 at (0, 0), slot 8 at (96, -96); CenterGrid then moves and
                    // scales the slots.
                    rt.anchoredPosition = new Vector2((i % 3 - 1) * 96, (1 - i / 3) * 96);
                    if (rt.localScale != Vector3.one) rt.localScale = Vector3.one;
                }
                // Slots past the matrix id count show empty and locked, cannot be clicked, and
                // carry no tooltip item.
                if (i >= n)
                {
                    if (f.Icons[i] != null) { f.Icons[i].sprite = null; f.Icons[i].enabled = false; }
                    if (f.Percents[i] != null) f.Percents[i].fillAmount = 0f;
                    if (f.Counts[i] != null) f.Counts[i].text = "";
                    if (f.Locks[i] != null) f.Locks[i].enabled = true;
                    for (int k = 0; k < 3; k++) if (f.Incs[i * 3 + k] != null) f.Incs[i * 3 + k].enabled = false;
                    if (b.button != null) b.button.interactable = false;
                    b.tips.itemId = 0;
                }
            }
            CenterGrid(w, f);
        }

        // Fits a 3-column square grid into the window's free area left of the
        // sibling panels, with cells between 46 and 96 units, and moves and
        // scales each slot onto it.
        private static void CenterGrid(UILabWindow w, Full f)
        {
            var t = w.transform.Find("matrix-group/matrix") as RectTransform;
            if (t == null || f.Buttons == null || f.Buttons.Length == 0) return;
            if (t.localScale != Vector3.one) t.localScale = Vector3.one;
            var root = w.windowTrans;
            var reg = root.rect;
            // The 18-unit left margin, like the later top, bottom and right margins, is a fixed
            // offset in window space.
            float rightEdge = reg.xMax, leftEdge = reg.xMin + 18f;
            // The leftmost edge of any visible sibling that starts in the right
            // part of the window bounds the grid on the right.
            var corners = new Vector3[4];
            for (int i = 0; i < t.parent.childCount; i++)
            {
                if (t.parent.GetChild(i) is not RectTransform g || g == t || !g.gameObject.activeInHierarchy) continue;
                if (g.name == "lines") continue;
                g.GetWorldCorners(corners);
                var bl = root.InverseTransformPoint(corners[0]);
                var tr = root.InverseTransformPoint(corners[2]);
                // Siblings less than one unit wide or tall are ignored.
                if (tr.x - bl.x < 1f || tr.y - bl.y < 1f) continue;
                // Siblings that start in the left 35% of the window do not limit the grid.
                if (bl.x <= reg.xMin + reg.width * .35f) continue;
                rightEdge = Mathf.Min(rightEdge, bl.x);
            }
            float right = Mathf.Min(rightEdge - 16f, reg.xMax - 18f);
            // If the space left is narrower than 60 units, the sibling limit is dropped and the
            // grid uses the window's right margin.
            if (right < leftEdge + 60f) right = reg.xMax - 18f;
            float top = reg.yMax - 56f, bottom = reg.yMin + 14f;
            float availW = Mathf.Max(60f, right - leftEdge);
            float availH = Mathf.Max(60f, top - bottom);
            // Cell size is a third of the smaller free side, clamped to 46..96; a free area of 240
            // by 300 gives 80, so each slot scales by 80/96, about 0.83.
            float step = Mathf.Clamp(Mathf.Min(availW / 3f, availH / 3f), 46f, 96f);
            float gridW = step * 3f, gridH = step * 3f;
            // The grid is centred in the free area; cy is its top edge, since y grows upward.
            float cx = leftEdge + (availW - gridW) * .5f;
            float cy = top - (availH - gridH) * .5f;
            float sc = step / 96f;
            var scl = new Vector3(sc, sc, 1f);
            for (int i = 0; i < f.Buttons.Length; i++)
            {
                var b = f.Buttons[i];
                if (b == null) continue;
                if (b.transform is not RectTransform r) continue;
                int col = i % 3, row = i / 3;
                var slot = new Vector3(cx + (col + .5f) * step, cy - (row + .5f) * step, 0f);
                var wp = root.TransformPoint(slot);
                // Position and scale are written only when they change noticeably, so unchanged
                // slots are not rewritten every frame.
                if ((r.position - wp).sqrMagnitude > .25f) r.position = wp;
                var ls = r.localScale - scl;
                if (ls.sqrMagnitude > 1e-6f) r.localScale = scl;
            }
        }

        private static Image Get(Image[] arr, int i) { return arr == null || i >= arr.Length ? null : arr[i]; }

        private static Image ChildImage(Transform t, string path) { var c = t.Find(path); return c != null ? c.GetComponent<Image>() : null; }

        private static Text ChildText(Transform t, string path) { var c = t.Find(path); return c != null ? c.GetComponent<Text>() : null; }

        /// <summary>
        /// Only the first UI exception is logged; later ones are swallowed so that a per-frame
        /// error does not flood the log.
        /// </summary>
        private static bool _err;
        private static void Log(Exception ex) {
            if (_err) return;
            _err = true;
            Plugin.Log.LogError("[lab-ui] " + ex);
        }
    }
}
