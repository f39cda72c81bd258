using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviLio.Tests
{
    public class LoaderTests
    {
        // J43: the loader adds the three plug-ins; each starts, the main one binds its config and
        // applies every patch class of the assembly, and its OnDestroy removes them again.
        [Fact]
        public void PluginsStartApplyEveryPatchClassAndUnpatchOnDestroy()
        {
            EngineLoop.Reset();
            Paths.ConfigPath = Directory.CreateTempSubdirectory("cyvilio-test").FullName;
            Assembly assembly = typeof(CyviLioPlugin).Assembly;
            var host = new GameObject("Loader");
            BepInEx.Bootstrap.Chainloader.LoadPlugins(host, assembly);
            EngineLoop.RunFrame();

            string cfg = Path.Combine(Paths.ConfigPath, CyviLioPlugin.PluginGUID + ".cfg");
            Assert.Contains("Preset 1 Data", File.ReadAllText(cfg));
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, LanmelinWaistAppearanceConfigPlugin.PluginGUID + ".cfg")));
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, LanmelinEquipmentSlotAppearanceLightConfig.PluginGUID + ".cfg")));

            var expected = assembly.GetTypes()
                .Where(t => t.GetCustomAttributes<HarmonyPatch>(false).Any())
                .Select(t => t.FullName).OrderBy(n => n).ToList();
            Assert.NotEmpty(expected);
            Assert.Equal(expected, PatchClasses());

            UnityEngine.Object.DestroyImmediate(host);
            Assert.Empty(PatchClasses());
        }

        private static System.Collections.Generic.List<string> PatchClasses()
        {
            return Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(p => p.owner == CyviLioPlugin.PluginGUID)
                .Select(p => p.PatchMethod.DeclaringType.FullName)
                .Distinct().OrderBy(n => n).ToList();
        }
    }
}
