// Stand-in for the BepInEx mod loader (namespace BepInEx.Bootstrap): the list of loaded plug-ins and
// the loading step the start calls: every [BepInPlugin] class of an assembly added as a component of
// one GameObject, dependencies first, then by GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Adds the assemblies' plug-ins to <paramref name="manager"/> in load order and lists them.</summary>
        public static void LoadPlugins(GameObject manager, params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
                .OrderBy(t => t.GetCustomAttribute<BepInPlugin>().GUID, StringComparer.Ordinal)
                .ToList();
            while (pending.Count > 0)
            {
                Type next = pending.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => PluginInfos.ContainsKey(d.DependencyGUID) || pending.All(p => p.GetCustomAttribute<BepInPlugin>().GUID != d.DependencyGUID)))
                    ?? pending[0];
                pending.Remove(next);
                string guid = next.GetCustomAttribute<BepInPlugin>().GUID;
                PluginInfos[guid] = new PluginInfo { Instance = (BaseUnityPlugin)manager.AddComponent(next) };
            }
        }
    }
}
