/*
 * Empty hooks: Init accepts a config file, Tick does nothing.
 */
using BepInEx.Configuration;

namespace DSPRecipeSlots
{
    internal static class DevChannel
    {
        internal static void Init(ConfigFile config) { }

        internal static void Tick() { }
    }
}
