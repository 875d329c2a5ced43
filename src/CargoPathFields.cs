/*
 * Gives typed by-reference access to CargoPath's non-public int fields bufferLength and updateLen
 * through Harmony field refs.
 */
using HarmonyLib;

namespace DSPRecipeSlots
{
    internal static class CargoPathFields
    {
        internal static readonly AccessTools.FieldRef<CargoPath, int> BufLen = AccessTools.FieldRefAccess<CargoPath, int>("bufferLength");
        internal static readonly AccessTools.FieldRef<CargoPath, int> UpdLen = AccessTools.FieldRefAccess<CargoPath, int>("updateLen");
    }
}
