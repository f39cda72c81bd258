// Stand-in for the configuration manager plug-in (another mod, found by the plug-in only through its GUID
// and the names it reads by reflection): F1 opens and closes its window, which lists every setting that
// carries a custom drawer and runs that drawer, so its buttons can be pressed. Each plug-in's settings sit under
// its name, a button that shows or hides them (all hidden at first). Its other settings follow by category (the
// category a setting's attributes name, else its section): each category a button that shows or hides the names
// of its settings (the attributes' display name, else the key). Values are not drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("aedenthorn.configurationmanager", "Configuration Manager", "1.0.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        private void Awake()
        {
            gameObject.AddComponent<Updater>();
        }
    }

    // The window: open or not, where it lies on screen (GUI pixels, origin top-left) and what it draws.
    public class Updater : MonoBehaviour
    {
        private const float WindowWidth = 420f;
        private Rect currentWindowRect = new Rect(0f, 0f, WindowWidth, Screen.height);
        private readonly HashSet<string> expanded = new HashSet<string>();

        public bool DisplayingWindow { get; set; }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1)) DisplayingWindow = !DisplayingWindow;
        }

        private void OnGUI()
        {
            if (!DisplayingWindow) return;
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(WindowWidth));
            foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos.OrderBy(p => p.Key, StringComparer.Ordinal).ToArray())
            {
                if (GUILayout.Button(plugin.Value.Instance.GetType().GetCustomAttribute<BepInPlugin>().Name, GUILayout.Width(WindowWidth)) && !expanded.Remove(plugin.Key))
                    expanded.Add(plugin.Key);
                if (!expanded.Contains(plugin.Key)) continue;
                foreach (ConfigEntryBase entry in plugin.Value.Instance.Config.entries.Values.ToArray())
                {
                    object attributes = Attributes(entry);
                    var drawer = attributes?.GetType().GetField("CustomDrawer").GetValue(attributes) as Action<ConfigEntryBase>;
                    if (drawer == null || Field(attributes, "Browsable") as bool? == false) continue;
                    GUILayout.Label(Field(attributes, "DispName") as string ?? entry.Definition.Key);
                    drawer(entry);
                }
                var others = plugin.Value.Instance.Config.entries.Values.Where(e => Field(Attributes(e), "CustomDrawer") == null && Field(Attributes(e), "Browsable") as bool? != false);
                foreach (IGrouping<string, ConfigEntryBase> category in others.GroupBy(e => Field(Attributes(e), "Category") as string ?? e.Definition.Section).ToArray())
                {
                    string key = plugin.Key + "/" + category.Key;
                    if (GUILayout.Button(category.Key, GUILayout.Width(WindowWidth)) && !expanded.Remove(key)) expanded.Add(key);
                    if (!expanded.Contains(key)) continue;
                    foreach (ConfigEntryBase entry in category) GUILayout.Label(Field(Attributes(entry), "DispName") as string ?? entry.Definition.Key);
                }
            }
            GUILayout.EndVertical();
        }

        // The tag a setting carries for this window: the one with a CustomDrawer field.
        private static object Attributes(ConfigEntryBase entry)
        {
            return entry.Description?.Tags?.FirstOrDefault(t => t != null && t.GetType().GetField("CustomDrawer") != null);
        }

        private static object Field(object attributes, string name)
        {
            return attributes?.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(attributes);
        }
    }
}
