using System;
using HarmonyLib;

namespace DSPRecipeSlots
{
    // Sizes the assembler's needs array to the recipe's input count (at least six), unless Core.EnableNeedsLoop is off.
    [HarmonyPatch(typeof(AssemblerComponent), "SetRecipe")]
    internal static class AssemblerNeedsResizePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref AssemblerComponent __instance)
        {
            try
            {
                if (!NeedsUtil.Enabled()) return;
                RecipeExecuteData r = __instance.recipeExecuteData;
                if (r == null || r.requires == null) return;
                // Never below six lanes, one per input beyond that. The array is replaced, and so
                // cleared, only when its length changes.
                int need = Math.Max(6, r.requires.Length);
                if (__instance.needs == null || __instance.needs.Length != need)
                    __instance.needs = new int[need];
            }
            catch (Exception e) { Plugin.Log.LogError("[m2] resize needs: " + e); }
        }
    }
}
