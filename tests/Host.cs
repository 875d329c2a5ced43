using System;
using System.IO;
using DSPRecipeSlots;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSPRecipeSlots.Tests
{
    /// <summary>
    /// Loads the plugin as BepInEx does before each test, with the given config file text, so the game
    /// methods a test calls are compiled after the patches are applied, as in the host.
    /// </summary>
    public abstract class HostTest
    {
        protected readonly string BootLog;

        protected HostTest(string config = "") { BootLog = Load(config); }

        /// <summary>Undoes the previous load, resets the game's static state, then loads; returns the log.</summary>
        protected static string Load(string config)
        {
            Plugin.Harmony?.UnpatchAll(Plugin.GUID);
            LabComponent.matrixIds = TechProto.matrixIds = new[] { 6001, 6002, 6003, 6004, 6005, 6006 };
            LabComponent.matrixPoints = new int[6];
            GameMain.gameTick = 0;
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/" + Plugin.GUID + ".cfg", config);
            return Logged(() => new GameObject("BepInEx_Manager").AddComponent<Plugin>());
        }

        protected static string Logged(Action act)
        {
            TextWriter stdout = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { act(); } finally { Console.SetOut(stdout); }
            return log.ToString();
        }

        protected static RecipeExecuteData Recipe(int inputs, params int[] products)
        {
            var requires = new int[inputs];
            var counts = new int[inputs];
            for (int i = 0; i < inputs; i++) { requires[i] = 1101 + i; counts[i] = 1; }
            return new RecipeExecuteData { requires = requires, requireCounts = counts, products = products, timeSpend = 60 };
        }
    }
}
