/*
 * Loads the plugin through the test host and checks the effects of each setting. Defaults turn
 * every patch on, patches off leave the game's six-slot behaviour, and verbose mode writes the
 * needs and insert diagnostics to the log.
 */
using System.Linq;
using DSPRecipeSlots;
using UnityEngine;
using Xunit;

namespace DSPRecipeSlots.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void AwakeBindsTheSettingsAppliesEveryPatchAndLogs()
        {
            // Defaults when no config text is given: patches and the needs loop on, verbose off.
            Assert.True(Plugin.EnablePatches.Value && Plugin.EnableNeedsLoop.Value && !Plugin.Verbose.Value);
            Assert.Equal("", Plugin.LabExtraMatrixIds.Value);
            Assert.Contains("PatchAll ok, patched=23", BootLog);
            Assert.Contains("DSP-RecipeSlots 1.2.0 loaded", BootLog);
            Assert.True(Application.runInBackground);
            Assert.Contains("EnableNeedsLoop = True", System.IO.File.ReadAllText("BepInEx/config/" + Plugin.GUID + ".cfg"));
            var factory = new PlanetFactory(4);
            int aid = factory.AddAssembler();
            factory.factorySystem.assemblerPool[aid].SetRecipe(1, Recipe(8, 1201));
            // With patches on, an eight-input recipe gets one needs slot per input.
            Assert.Equal(8, factory.factorySystem.assemblerPool[aid].needs.Length);
        }

        [Fact]
        public void WithPatchesOffTheGameKeepsItsOwnBehaviour()
        {
            string log = Load("[Core]\nEnablePatches = false\n");
            Assert.Contains("EnablePatches=false", log);
            Assert.Empty(Plugin.Harmony.GetPatchedMethods());
            var factory = new PlanetFactory(4);
            int aid = factory.AddAssembler();
            ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[aid];
            a.SetRecipe(1, Recipe(8, 1201));
            // Without patches the game keeps six needs slots, so the seventh input 1107 is
            // refused.
            Assert.Equal(6, a.needs.Length);
            Assert.Equal(0, factory.InsertInto(a.entityId, 0, 1107, 1, 0, out _));
        }

        [Fact]
        public void VerboseLogsTheNeedsAndInsertDiagnostics()
        {
            Load("[Debug]\nVerbose = true\n");
            var factory = new PlanetFactory(4);
            int aid = factory.AddAssembler();
            string log = Logged(() =>
            {
                ref AssemblerComponent a = ref factory.factorySystem.assemblerPool[aid];
                a.SetRecipe(1, Recipe(8, 1201));
                a.UpdateNeeds();
                factory.InsertInto(a.entityId, 0, 1107, 1, 0, out _);
                // The packed id (top byte 2 plus pool index) goes through the uint overload, which
                // logs separately from the entity-id overload.
                factory.InsertInto(2u << 24 | (uint)aid, 0, 1108, 1, 0, out _);
            });
            Assert.Contains("[needs] recipe=1 reqLen=8", log);
            Assert.Contains("[insert-int]", log);
            Assert.Contains("[insert-uint]", log);
        }
    }
}
