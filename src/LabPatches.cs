using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace DSPRecipeSlots
{
    // ---- Research lab and matrix extension -----------------------------------
    // Appends the configured extra matrix items to the lab's matrix id list and
    // keeps the per-lane matrix points, lab needs and lab-to-lab feeding in step
    // with the longer list.
    internal static class LabPatches
    {
        /// <summary>
        /// Parses the comma-separated extra ids, skipping blanks, non-numbers, zero, negatives and
        /// duplicates, and appends the rest after the existing ids. With six ids and "9001, 9001,
        /// x, -3" only 9001 is added, giving seven lanes.
        /// </summary>
        internal static void ExtendMatrices()
        {
            string raw = Plugin.LabExtraMatrixIds.Value;
            if (string.IsNullOrWhiteSpace(raw)) return;
            var wanted = new List<int>();
            foreach (string part in raw.Split(','))
            {
                if (int.TryParse(part.Trim(), out int parsed) && parsed > 0) wanted.Add(parsed);
            }
            if (wanted.Count == 0) return;
            int[] ids = LabComponent.matrixIds;
            if (ids == null || ids.Length == 0) return;
            var added = new List<int>();
            foreach (int id in wanted)
            {
                if (Array.IndexOf(ids, id) >= 0 || added.Contains(id)) continue;
                // An id missing from the item table is still appended; only a warning is logged.
                if (LDB.items.Select(id) == null)
                    Plugin.Log.LogWarning("[lab] extra matrix item " + id + " not in LDB yet (will be registered later?)");
                added.Add(id);
            }
            if (added.Count == 0) return;
            int len = ids.Length + added.Count;
            var extended = new int[len];
            Array.Copy(ids, extended, ids.Length);
            for (int u = 0; u < added.Count; u++) extended[ids.Length + u] = added[u];
            LabComponent.matrixIds = extended;
            // Both classes get the same array, so reads through either see one list.
            TechProto.matrixIds = extended;
            int[] oldPoints = LabComponent.matrixPoints;
            var points = new int[len];
            // Existing points keep their lanes; the appended lanes start at zero.
            if (oldPoints != null) Array.Copy(oldPoints, points, Math.Min(oldPoints.Length, len));
            LabComponent.matrixPoints = points;
            Plugin.Log.LogInfo("[lab] matrix extended: ids=[" + string.Join(",", extended) + "] pointsLen=" + len);
        }

        // Rebuilds matrixPoints for the current tech, one entry per lane of the
        // extended matrix id list. Only active once the list is longer than six.
        internal static void RemapMatrixPoints(int techId)
        {
            int[] ids = LabComponent.matrixIds;
            int[] points = LabComponent.matrixPoints;
            if (ids == null || points == null || ids.Length <= 6) return;
            // All lanes are cleared first, so lanes the current tech does not use stay at zero. No
            // tech (id zero or less) leaves every lane at zero.
            Array.Clear(points, 0, points.Length);
            if (techId <= 0) return;
            TechProto tech = LDB.techs.Select(techId);
            if (tech == null || tech.Items == null) return;
            for (int k = 0; k < tech.Items.Length; k++)
            {
                // Tech items not in the matrix list are ignored; ItemPoints is read at the same
                // index as Items.
                int lane = Array.IndexOf(ids, tech.Items[k]);
                if (lane >= 0 && lane < points.Length) points[lane] = tech.ItemPoints[k];
            }
        }

        /// <summary>
        /// Last priority lets other postfixes on this method run before the extra ids are checked
        /// against the item table.
        /// </summary>
        [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        [HarmonyPriority(Priority.Last)]
        internal static class LabInitPatch
        {
            [HarmonyPostfix]
            private static void Postfix() { try { LabPatches.ExtendMatrices(); } catch (Exception e) { Plugin.Log.LogError("[lab] ExtendMatrices failed: " + e); } }
        }

        // Re-read matrixPoints from the current tech while labs run research.
        [HarmonyPatch(typeof(FactorySystem), "GameTickLabResearchMode")]
        internal static class LabMatrixRemapTickPatch
        {
            /// <summary>
            /// Runs after each research tick, so the points rebuilt here take effect on the next
            /// tick.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix() { try { var h = GameMain.history; LabPatches.RemapMatrixPoints(h != null ? h.currentTech : 0); } catch (Exception e) { Plugin.Log.LogError("[lab] remap tick: " + e); } }
        }

        /// <summary>
        /// After a save loads, points are rebuilt for the loaded tech so the first research tick
        /// uses the extended lanes.
        /// </summary>
        [HarmonyPatch(typeof(GameHistoryData), "Import")]
        internal static class LabMatrixRemapImportPatch
        {
            [HarmonyPostfix]
            private static void Postfix(GameHistoryData __instance) { try { LabPatches.RemapMatrixPoints(__instance != null ? __instance.currentTech : 0); } catch (Exception e) { Plugin.Log.LogError("[lab] remap import: " + e); } }
        }

        [HarmonyPatch(typeof(LabComponent), "SetFunction")]
        internal static class LabNeedsResizePatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref LabComponent __instance)
            {
                try
                {
                    // Research labs are sized in UpdateNeedsResearch instead.
                    if (__instance.researchMode) return;
                    if (!NeedsUtil.Enabled()) return;
                    RecipeExecuteData d = __instance.recipeExecuteData;
                    if (d == null || d.requires == null) return;
                    // Never below six lanes, one per input beyond that; the array is replaced only
                    // when its length differs.
                    int need = Math.Max(6, d.requires.Length);
                    if (__instance.needs == null || __instance.needs.Length != need)
                        __instance.needs = new int[need];
                }
                catch (Exception e) { Plugin.Log.LogError("[m2] lab resize needs: " + e); }
            }
        }

        // Fills needs for every matrix lane, resizing needs, matrixServed and
        // matrixIncServed to the matrix id count first.
        [HarmonyPatch(typeof(LabComponent), "UpdateNeedsResearch")]
        internal static class LabUpdateNeedsResearchPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref LabComponent __instance)
            {
                try
                {
                    int[] m = LabComponent.matrixIds;
                    int[] served = __instance.matrixServed;
                    int[] inc = __instance.matrixIncServed;
                    if (m == null || served == null) return;
                    int sl = m.Length;
                    // needs, matrixServed and matrixIncServed are all brought to the matrix lane
                    // count; served counts and inc points keep their lanes when resized.
                    if (__instance.needs == null || __instance.needs.Length != sl) __instance.needs = new int[sl];
                    if (served.Length != sl) { var s = new int[sl]; Array.Copy(served, s, Math.Min(served.Length, sl)); __instance.matrixServed = s; served = s; }
                    if (inc == null || inc.Length != sl) { var i = new int[sl]; if (inc != null) Array.Copy(inc, i, Math.Min(inc.Length, sl)); __instance.matrixIncServed = i; }
                    int[] n2 = __instance.needs;
                    // A lane keeps asking for its matrix until 36000 is served there, then asks
                    // for nothing (0).
                    for (int i = 0; i < sl; i++) n2[i] = served[i] < 36000 ? m[i] : 0;
                }
                catch (Exception e) { Plugin.Log.LogError("[lab] UpdateNeedsResearch patch: " + e); }
            }
        }

        // For recipes with more than six inputs, refills needs so every input
        // lane gets a chance; when needs is shorter than requires, the starting
        // lane rotates with the game tick.
        [HarmonyPatch(typeof(LabComponent), "UpdateNeedsAssemble")]
        internal static class LabUpdateNeedsAssemblePatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref LabComponent __instance)
            {
                RecipeExecuteData d = __instance.recipeExecuteData;
                if (d == null) return;
                int[] need = d.requires;
                int[] have = __instance.needs;
                int[] served = __instance.served;
                if (need == null || have == null || served == null) return;
                int needLen = need.Length;
                // Recipes with six inputs or fewer keep the vanilla result.
                if (needLen <= 6) return;
                // Per-lane stock cap. Recipes with timeSpend over 5,400,000 use 6; otherwise 3 per
                // rounded 10000 of speedOverride plus 3: 0 gives 3, 10000 gives 6, 20000 gives 9.
                int cap = d.timeSpend > 1200 * 4500L ? 6 : 3 * ((__instance.speedOverride + 5001) / 10000) + 3;
                int havesLen = have.Length;
                int num = 0;
                // If needs is long enough for every input, each input lane asks in order while
                // under the cap, and slots past the inputs are zeroed.
                if (havesLen >= needLen)
                {
                    for (int i = 0; i < needLen; i++)
                        have[i] = (i < served.Length && served[i] < cap) ? need[i] : 0;
                    for (int i = needLen; i < havesLen; i++) have[i] = 0;
                    return;
                }
                // With too few needs slots, the scan starts at gameTick modulo the input count and
                // wraps, so later inputs are not always crowded out. With 8 inputs, 6 slots and
                // tick 13 the order is 5, 6, 7, 0, 1, 2, 3, 4.
                int na = (int)(GameMain.gameTick % needLen);
                // Keeps the start lane in range should the tick be negative.
                if (na < 0) na += needLen;
                for (int step = 0; step < needLen && num < havesLen; step++)
                {
                    int idx = na + step;
                    if (idx >= needLen) idx -= needLen;
                    // Inputs without a served entry count as full.
                    if (idx < served.Length && served[idx] < cap)
                        have[num++] = need[idx];
                }
                while (num < havesLen)
                {
                    have[num] = 0;   // no more eligible — clear rest
                    num++;
                }
            }
        }

        // Maps a produced matrix to its lane in the extended matrix id list.
        [HarmonyPatch(typeof(LabComponent), "InternalUpdateAssemble")]
        internal static class LabInternalUpdateAssemblePatch
        {
            private const int ShaderStateLen = 10;

            [HarmonyPostfix]
            private static void Postfix(ref LabComponent __instance, ref uint __result)
            {
                try
                {
                    // A zero result is left as it is.
                    if (__result == 0U) return;
                    RecipeExecuteData d = __instance.recipeExecuteData;
                    if (d == null || d.products == null || d.products.Length == 0) return;
                    // Only the first product decides the lane; a product not in the matrix list
                    // keeps the original result.
                    int lane = Array.IndexOf(LabComponent.matrixIds, d.products[0]);
                    if (lane >= 0) __result = (uint)(lane + 1);
                    // Results of 10 or more become 0, so lanes 9 and above report 0.
                    if (__result >= ShaderStateLen) __result = 0U;
                }
                catch (Exception e) { Plugin.Log.LogError("[lab] InternalUpdateAssemble patch: " + e); }
            }
        }

        // Research only proceeds once every lane with a point requirement is
        // served to that requirement.
        [HarmonyPatch(typeof(LabComponent), "InternalUpdateResearch")]
        internal static class LabInternalUpdateResearchPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ref LabComponent __instance, ref uint __result)
            {
                try
                {
                    int[] served = __instance.matrixServed;
                    int[] points = LabComponent.matrixPoints;
                    if (served == null || points == null) return true;
                    int sl = Math.Min(served.Length, points.Length);
                    // One short lane stops the lab: replicating is cleared, the result is 0 and
                    // the original is skipped. Only lanes present in both arrays are checked.
                    for (int i = 0; i < sl; i++)
                        if (points[i] > 0 && served[i] < points[i]) { __instance.replicating = false; __result = 0U; return false; }
                }
                catch (Exception e) { Plugin.Log.LogError("[lab] InternalUpdateResearch patch: " + e); }
                return true;
            }
        }

        // Pushes surplus matrices, with their share of the inc points, from this
        // lab to the next lab in the stack on every lane, replacing the vanilla
        // push when the matrix list has been extended.
        [HarmonyPatch(typeof(LabComponent), "UpdateOutputToNext")]
        internal static class LabUpdateOutputToNextPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ref LabComponent __instance, LabComponent[] labPool)
            {
                try
                {
                    int[] a = __instance.matrixServed;
                    // Six lanes or fewer, or no next lab in range, fall back to the vanilla push.
                    if (a == null || a.Length <= 6) return true;
                    int num = __instance.nextLabId; if (num <= 0 || num >= labPool.Length) return true;
                    LabComponent nx = labPool[num];
                    // A next lab whose id no longer matches its slot is unlinked, and nothing is
                    // pushed.
                    if (nx.id == 0 || nx.id != num) { __instance.nextLabId = 0; return false; }   // stale chain
                    if (nx.needs == null) return false;
                    // Labs with a different recipe or tech receive nothing, and the vanilla push
                    // is skipped too.
                    if (__instance.recipeId != nx.recipeId || __instance.techId != nx.techId) return false;
                    int[] b = nx.matrixServed; int[] ca = __instance.matrixIncServed; int[] cb = nx.matrixIncServed;
                    int[] m = LabComponent.matrixIds;
                    if (b == null || ca == null || cb == null || m == null) return false;
                    // Every array is walked only as far as the shortest of served, next served,
                    // matrix ids and next needs.
                    int n = Math.Min(Math.Min(a.Length, b.Length), Math.Min(m.Length, nx.needs.Length));
                    // Both served arrays are locked while a lane's counts move from one lab to the
                    // other.
                    lock (a) lock (b)
                    {
                        for (int j = 0; j < n; j++)
                        {
                            // A lane pushes only when the next lab asks for that matrix and this
                            // lab holds at least 7200.
                            if (nx.needs[j] == m[j] && a[j] >= 7200)
                            {
                                // Pushes whole multiples of 3600 above the 7200 kept, at most
                                // 36000. Holding 20000 pushes 10800 and keeps 9200; 7200 pushes 0.
                                int push = (a[j] - 7200) / 3600 * 3600;
                                if (push > 36000) push = 36000;
                                // a[j] is at least 7200 here, so SplitInc never divides by zero.
                                int pIn = SplitInc(ref a[j], ref ca[j], push);
                                cb[j] += pIn;
                                b[j] += push;
                            }
                        }
                    }
                    return false;   // skip vanilla for a matching push
                }
                catch (Exception e) { Plugin.Log.LogError("[lab] UpdateOutputToNext patch: " + e); return true; }
            }

            /// <summary>
            /// Takes p of n items carrying m inc points and returns the points that leave. Each
            /// item carries m / n; the remainder stays with the remaining items up to one each, and
            /// only the excess leaves. For n=10, m=29, p=4: 11 leave and 6 items keep 18.
            /// </summary>
            private static int SplitInc(ref int n, ref int m, int p)
            {
                int num = m / n;
                int num2 = m - num * n;
                n = n - p;
                num2 -= n;
                num = num2 > 0 ? num * p + num2 : num * p;
                m = m - num;
                return num;
            }
        }
    }
}
