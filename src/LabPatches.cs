/*
 * Extends the research lab's global matrix id list with configured extra items and adapts lab
 * behaviour to the longer list. ExtendMatrices runs once after loading and sizes matrixPoints to
 * match. RemapMatrixPoints then refills matrixPoints from the current tech on each research tick
 * and after history import. Harmony postfixes keep each lab's needs, matrixServed and
 * matrixIncServed as long as the id list, pick inputs for recipes with more than six ingredients,
 * and map produced matrices to their lane. Prefixes block research until every required lane is
 * stocked, and take over lab-to-lab matrix pushing when there are more than six lanes.
 */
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
        /// Reads the comma-separated LabExtraMatrixIds setting and appends new ids after the
        /// existing ones, so the original lanes keep their indices; both LabComponent and TechProto
        /// end up referencing the same extended array.
        /// </summary>
        internal static void ExtendMatrices()
        {
            string raw = Plugin.LabExtraMatrixIds.Value;
            if (string.IsNullOrWhiteSpace(raw)) return;
            var wanted = new List<int>();
            foreach (string part in raw.Split(','))
            {
                // Entries that do not parse, or are zero or negative, are dropped silently; "7000,
                // x, -3" yields only 7000.
                if (int.TryParse(part.Trim(), out int parsed) && parsed > 0) wanted.Add(parsed);
            }
            if (wanted.Count == 0) return;
            int[] ids = LabComponent.matrixIds;
            if (ids == null || ids.Length == 0) return;
            var added = new List<int>();
            foreach (int id in wanted)
            {
                // Ids already in the list or already queued are skipped, so a repeated id in the
                // setting adds only one lane.
                if (Array.IndexOf(ids, id) >= 0 || added.Contains(id)) continue;
                // An id unknown to LDB only produces a warning and is still added.
                if (LDB.items.Select(id) == null)
                    Plugin.Log.LogWarning("[lab] extra matrix item " + id + " not in LDB yet (will be registered later?)");
                added.Add(id);
            }
            if (added.Count == 0) return;
            // Example: six existing ids plus two new ones give len 8, with the new ids in lanes 6
            // and 7.
            int len = ids.Length + added.Count;
            var extended = new int[len];
            Array.Copy(ids, extended, ids.Length);
            for (int u = 0; u < added.Count; u++) extended[ids.Length + u] = added[u];
            LabComponent.matrixIds = extended;
            // Both static fields get the same array instance, so later reads from either see the
            // extended list.
            TechProto.matrixIds = extended;
            int[] oldPoints = LabComponent.matrixPoints;
            var points = new int[len];
            // Existing point values keep their lanes; the added lanes start at zero until
            // RemapMatrixPoints fills them.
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
            // With six or fewer lanes this method leaves matrixPoints untouched.
            if (ids == null || points == null || ids.Length <= 6) return;
            // Clearing first means lanes the current tech does not use read zero; a techId of zero
            // or below leaves every lane at zero.
            Array.Clear(points, 0, points.Length);
            if (techId <= 0) return;
            TechProto tech = LDB.techs.Select(techId);
            if (tech == null || tech.Items == null) return;
            for (int k = 0; k < tech.Items.Length; k++)
            {
                // Each tech item goes to the lane where it sits in the id list, and items absent
                // from the list are ignored; ItemPoints is read at the same index as Items.
                int lane = Array.IndexOf(ids, tech.Items[k]);
                if (lane >= 0 && lane < points.Length) points[lane] = tech.ItemPoints[k];
            }
        }

        /// <summary>
        /// Priority.Last orders this postfix after other postfixes on the same method, once loading
        /// work has ended.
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
            /// With no history loaded, techId 0 is passed, which clears all points.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix() { try { var h = GameMain.history; LabPatches.RemapMatrixPoints(h != null ? h.currentTech : 0); } catch (Exception e) { Plugin.Log.LogError("[lab] remap tick: " + e); } }
        }

        [HarmonyPatch(typeof(GameHistoryData), "Import")]
        internal static class LabMatrixRemapImportPatch
        {
            /// <summary>
            /// Rebuilds the points for the current tech stored in the imported history.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(GameHistoryData __instance) { try { LabPatches.RemapMatrixPoints(__instance != null ? __instance.currentTech : 0); } catch (Exception e) { Plugin.Log.LogError("[lab] remap import: " + e); } }
        }

        /// <summary>
        /// Sizes an assembling lab's needs to its recipe's input count, with six as the floor: a
        /// recipe with 4 inputs gets 6 slots and one with 9 gets 9; labs in research mode are
        /// skipped, and nothing changes while the needs loop is disabled.
        /// </summary>
        [HarmonyPatch(typeof(LabComponent), "SetFunction")]
        internal static class LabNeedsResizePatch
        {
            [HarmonyPostfix]
            private static void Postfix(ref LabComponent __instance)
            {
                try
                {
                    if (__instance.researchMode) return;
                    if (!NeedsUtil.Enabled()) return;
                    RecipeExecuteData d = __instance.recipeExecuteData;
                    if (d == null || d.requires == null) return;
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
                    // Runs after the original has filled needs and overwrites every lane.
                    int[] ids = LabComponent.matrixIds;
                    int[] served = __instance.matrixServed;
                    int[] inc = __instance.matrixIncServed;
                    if (ids == null || served == null) return;
                    int lanes = ids.Length;
                    if (__instance.needs == null || __instance.needs.Length != lanes) __instance.needs = new int[lanes];
                    // served is repointed to the grown array so the loop below reads it; values
                    // are kept up to the shorter length.
                    if (served.Length != lanes) { var grown = new int[lanes]; Array.Copy(served, grown, Math.Min(served.Length, lanes)); __instance.matrixServed = grown; served = grown; }
                    if (inc == null || inc.Length != lanes) { var grown = new int[lanes]; if (inc != null) Array.Copy(inc, grown, Math.Min(inc.Length, lanes)); __instance.matrixIncServed = grown; }
                    int[] needs = __instance.needs;
                    // A lane requests its matrix id while its served count is under 36000, and
                    // requests nothing (0) once it reaches that.
                    for (int i = 0; i < lanes; i++) needs[i] = served[i] < 36000 ? ids[i] : 0;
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
                int[] req = d.requires;
                int[] needs = __instance.needs;
                int[] served = __instance.served;
                if (req == null || needs == null || served == null) return;
                int nreq = req.Length;
                if (nreq <= 6) return;
                // Per-input stock cap: 6 for recipes with timeSpend above 1200*4500; otherwise 3
                // per rounded 10000 of speedOverride, plus 3. For example, speedOverride 10000
                // gives 15001/10000 = 1 and a cap of 6, while 20000 gives a cap of 9.
                int cap = d.timeSpend > 1200 * 4500L ? 6 : 3 * ((__instance.speedOverride + 5001) / 10000) + 3;
                int needsLen = needs.Length;
                int filled = 0;
                // When needs can hold every input, each slot maps straight to its input and the
                // surplus slots are zeroed.
                if (needsLen >= nreq)
                {
                    for (int i = 0; i < nreq; i++)
                        needs[i] = (i < served.Length && served[i] < cap) ? req[i] : 0;
                    for (int i = nreq; i < needsLen; i++) needs[i] = 0;
                    return;
                }
                // Otherwise the scan starts at gameTick mod nreq and wraps, taking inputs below
                // the cap until needs is full; with nreq 8, six slots and tick 13, the scan order
                // is 5,6,7,0,1,2,3,4.
                int shift = (int)(GameMain.gameTick % nreq);
                // Keeps the start index non-negative before it is used.
                if (shift < 0) shift += nreq;
                for (int step = 0; step < nreq && filled < needsLen; step++)
                {
                    int idx = shift + step;
                    if (idx >= nreq) idx -= nreq;
                    if (idx < served.Length && served[idx] < cap)
                        needs[filled++] = req[idx];
                }
                while (filled < needsLen)
                {
                    needs[filled] = 0;   // no more eligible — clear rest
                    filled++;
                }
            }
        }

        // Maps a produced matrix to its lane in the extended matrix id list.
        [HarmonyPatch(typeof(LabComponent), "InternalUpdateAssemble")]
        internal static class LabInternalUpdateAssemblePatch
        {
            /// <summary>
            /// Result values reaching this bound are replaced by zero.
            /// </summary>
            private const int ShaderStateLen = 10;

            [HarmonyPostfix]
            private static void Postfix(ref LabComponent __instance, ref uint __result)
            {
                try
                {
                    // A zero result from the original is left unchanged.
                    if (__result == 0U) return;
                    RecipeExecuteData d = __instance.recipeExecuteData;
                    if (d == null || d.products == null || d.products.Length == 0) return;
                    int lane = Array.IndexOf(LabComponent.matrixIds, d.products[0]);
                    // The result becomes lane plus one for the product's lane in the extended
                    // list, so a product in lane 6 yields 7, while lane 9 or later gives 10 or
                    // more and is zeroed below; a product not in the list keeps the original
                    // result, under the same bound.
                    if (lane >= 0) __result = (uint)(lane + 1);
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
            /// <summary>
            /// Returning false skips the original and reports a result of 0 with replicating off;
            /// returning true lets the original run.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(ref LabComponent __instance, ref uint __result)
            {
                try
                {
                    int[] served = __instance.matrixServed;
                    int[] points = LabComponent.matrixPoints;
                    if (served == null || points == null) return true;
                    // Only lanes present in both arrays are checked, and lanes with zero points
                    // never block.
                    int lanes = Math.Min(served.Length, points.Length);
                    for (int i = 0; i < lanes; i++)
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
            /// <summary>
            /// Returns true to let the vanilla push run and false to skip it.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(ref LabComponent __instance, LabComponent[] labPool)
            {
                try
                {
                    int[] served = __instance.matrixServed;
                    // With six or fewer lanes, or a next lab id out of range, the vanilla push
                    // runs unchanged.
                    if (served == null || served.Length <= 6) return true;
                    int nextId = __instance.nextLabId; if (nextId <= 0 || nextId >= labPool.Length) return true;
                    LabComponent next = labPool[nextId];
                    if (next.id == 0 || next.id != nextId) { __instance.nextLabId = 0; return false; }   // stale chain
                    // From here on the vanilla push is always skipped, even when nothing moves.
                    if (next.needs == null) return false;
                    // Labs on different recipes or techs exchange nothing.
                    if (__instance.recipeId != next.recipeId || __instance.techId != next.techId) return false;
                    int[] nextServed = next.matrixServed; int[] incServed = __instance.matrixIncServed; int[] nextIncServed = next.matrixIncServed;
                    int[] ids = LabComponent.matrixIds;
                    if (nextServed == null || incServed == null || nextIncServed == null || ids == null) return false;
                    // Lanes are bounded by the length of every array indexed in the loop.
                    int lanes = Math.Min(Math.Min(served.Length, nextServed.Length), Math.Min(ids.Length, next.needs.Length));
                    // Both served arrays are locked, this lab's first, while counts and inc points
                    // move.
                    lock (served) lock (nextServed)
                    {
                        for (int j = 0; j < lanes; j++)
                        {
                            // A lane is pushed only when the next lab is requesting that matrix
                            // and this lab holds at least 7200.
                            if (next.needs[j] == ids[j] && served[j] >= 7200)
                            {
                                // The amount is the excess above 7200, rounded down to a multiple
                                // of 3600 and capped at 36000; served 20000 gives 12800/3600 = 3,
                                // so 10800 is pushed and 9200 stays.
                                int push = (served[j] - 7200) / 3600 * 3600;
                                if (push > 36000) push = 36000;
                                // served[j] is at least 7200 here, so SplitInc never divides by zero.
                                int pushInc = SplitInc(ref served[j], ref incServed[j], push);
                                nextIncServed[j] += pushInc;
                                nextServed[j] += push;
                            }
                        }
                    }
                    return false;   // skip vanilla for a matching push
                }
                catch (Exception e) { Plugin.Log.LogError("[lab] UpdateOutputToNext patch: " + e); return true; }
            }

            /// <summary>
            /// Takes p of n items carrying m inc points and returns their points, charging any
            /// remainder that exceeds what stays behind; n=10, m=29, p=4 gives share 2, rest 9, n 6
            /// and rest 3, so 11 points move and m becomes 18.
            /// </summary>
            private static int SplitInc(ref int n, ref int m, int p)
            {
                int share = m / n;
                int rest = m - share * n;
                n = n - p;
                rest -= n;
                share = rest > 0 ? share * p + rest : share * p;
                m = m - share;
                return share;
            }
        }
    }
}
