/*
 * Acts as the BepInEx entry point of an equipment-slot UI plugin. Awake binds every setting to the
 * plugin's config file, runs one-way migrations keyed by stored format numbers, patches with
 * Harmony and starts language detection; after that, Unity's Update, LateUpdate and OnGUI
 * callbacks drive the static UI classes each frame. Panel layouts are kept as presets:
 * semicolon-separated, sorted Key=value strings whose keys are the names of the static float
 * entries ending in X, Y or Scale, plus HIP_ keys for hip-weapon transforms. CaptureLayout writes
 * these strings and RestoreLayout reads them back. Configuration Manager labels are kept as
 * Japanese source text and translated on demand into English, German, French or Korean. While that
 * window is open, per-frame panel updates are skipped and drawing is limited to repaint and layout
 * passes.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CyviLio
{
    /// <summary>
    /// BepInDependency makes BepInEx load the waist-appearance plugin before this one. Awake relies
    /// on that when BuildBuiltInPresetLayout asks it for the built-in hip-weapon coordinates, and
    /// Update calls its ApplyStartupPresetIfReady every frame.
    /// </summary>
    [BepInPlugin("com.brinolix.equipmentslots", "Brinolix's Equipment Slots", "1.0.5")]
    [BepInDependency(LanmelinWaistAppearanceConfigPlugin.PluginGUID)]
    public sealed class CyviLioPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These constants repeat the values in the BepInPlugin attribute. PluginGUID is also the
        /// id of the Harmony instance created in Awake, so the UnpatchSelf call in OnDestroy
        /// removes the patches registered under this id.
        /// </summary>
        public const string PluginGUID = "com.brinolix.equipmentslots";
        public const string PluginName = "Brinolix's Equipment Slots";
        public const string PluginVersion = "1.0.5";

        /// <summary>
        /// Assigned as the first statement of Awake. The Bind helpers, SavePreset, LoadPreset and
        /// the migrations reach the config file through Instance.Config, so none of them may run
        /// before Awake. Log checks it for null and stays silent until then.
        /// </summary>
        internal static CyviLioPlugin Instance;
        internal static Harmony Harmony;

        /// <summary>
        /// Panel placement entries. GetLayoutFields finds every static ConfigEntry&lt;float&gt;
        /// field whose name ends in X, Y or Scale, so the field name itself is the key in preset
        /// strings. Renaming a field stops stored presets from restoring it, and a new float field
        /// with such a suffix joins every captured preset automatically.
        /// </summary>
        internal static ConfigEntry<float> EquipmentX, EquipmentY, EquipmentScale;
        internal static ConfigEntry<bool> EquipmentMouseMove;
        internal static ConfigEntry<float> UtilityX, UtilityY, UtilityScale;
        internal static ConfigEntry<bool> UtilityMouseMove;
        internal static ConfigEntry<float> CapeX, CapeY, CapeScale;
        internal static ConfigEntry<bool> CapeMouseMove;
        /// <summary>
        /// Mouse Move toggles. Awake forces the equipment, utility and cape toggles back to true on
        /// every start; the others keep what the file holds.
        /// </summary>
        internal static ConfigEntry<bool> FoodMouseMove, MeadMouseMove, AmmoMouseMove, MiscMouseMove, SpecialMouseMove, CoinMouseMove;
        internal static ConfigEntry<bool> ShowAppearancePanel;
        internal static ConfigEntry<bool> AppearanceWithoutEquipment;
        internal static ConfigEntry<float> AppearanceX, AppearanceY, AppearanceScale, AppearancePreviewZoom;
        internal static ConfigEntry<string> AppearancePreviewModel;
        internal static ConfigEntry<bool> AppearanceMouseMove;
        internal static ConfigEntry<bool> ShowRecyclePanel;
        internal static ConfigEntry<float> RecycleX, RecycleY, RecycleScale;
        internal static ConfigEntry<bool> RecycleMouseMove;
        internal static ConfigEntry<int> RecycleReturnRate;
        internal static ConfigEntry<bool> RecycleRequireConfirmation;
        internal static ConfigEntry<float> TooltipX, TooltipY, TooltipScale;
        internal static ConfigEntry<float> FoodX, FoodY, FoodScale;
        internal static ConfigEntry<float> MeadX, MeadY, MeadScale;
        internal static ConfigEntry<float> MiscX, MiscY, MiscScale;
        internal static ConfigEntry<float> AmmoX, AmmoY, AmmoScale;
        internal static ConfigEntry<float> SpecialX, SpecialY, SpecialScale;
        internal static ConfigEntry<float> CoinX, CoinY, CoinScale;
        /// <summary>
        /// Hotkeys default to Left Alt plus a key. Awake rewrites a binding only while it still
        /// equals one of the listed older defaults, so bindings the user picked survive.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> CapeHotkey1, CapeHotkey2;
        internal static ConfigEntry<KeyboardShortcut> FoodHotkey1, FoodHotkey2, FoodHotkey3, FoodHotkey4, FoodHotkey5;
        internal static ConfigEntry<KeyboardShortcut> MeadHotkey1, MeadHotkey2, MeadHotkey3, MeadHotkey4, MeadHotkey5;
        internal static ConfigEntry<KeyboardShortcut> AmmoHotkey1, AmmoHotkey2, AmmoHotkey3;
        internal static ConfigEntry<bool> ShowDebugLog;
        internal static ConfigEntry<bool> PanelBackground;
        internal static ConfigEntry<bool> InfiniteCarryWeight;
        internal static ConfigEntry<bool> RestoreVanillaRowsOnce;
        internal static ConfigEntry<float> ContainerX, ContainerY;
        internal static ConfigEntry<bool> ContainerMouseMove;
        internal static ConfigEntry<float> ContainerScale;
        /// <summary>
        /// Position Initialized flags are hidden from Configuration Manager with Browsable set to
        /// false, and only the storage-panel flag is registered for translation.
        /// </summary>
        internal static ConfigEntry<bool> ContainerPositionInitialized;
        /// <summary>
        /// Format numbers are bound with a stored default of 0. A CoordinateFormatVersion equal to
        /// 2 is what triggers MigrateV40CoordinatesBackToCanonical in Awake.
        /// </summary>
        internal static ConfigEntry<int> CoordinateFormatVersion;
        internal static ConfigEntry<int> NativeWindowCoordinateFormatVersion;
        internal static ConfigEntry<int> TooltipCoordinateFormatVersion;
        internal static ConfigEntry<int> ContainerCoordinateFormatVersion;
        internal static ConfigEntry<float> InventoryX, InventoryY, InventoryScale;
        internal static ConfigEntry<bool> InventoryMouseMove;
        internal static ConfigEntry<bool> InventoryPositionInitialized;
        internal static ConfigEntry<float> InfoPanelX, InfoPanelY, InfoPanelScale;
        internal static ConfigEntry<bool> InfoPanelMouseMove;
        internal static ConfigEntry<bool> InfoPanelPositionInitialized;
        internal static ConfigEntry<float> SkillsX, SkillsY, SkillsScale;
        internal static ConfigEntry<bool> SkillsMouseMove;
        internal static ConfigEntry<bool> SkillsPositionInitialized;
        internal static ConfigEntry<float> TrophiesX, TrophiesY, TrophiesScale;
        internal static ConfigEntry<bool> TrophiesMouseMove;
        internal static ConfigEntry<bool> TrophiesPositionInitialized;
        internal static ConfigEntry<float> StatsX, StatsY, StatsScale;
        internal static ConfigEntry<bool> StatsMouseMove;
        internal static ConfigEntry<bool> StatsPositionInitialized;
        internal static ConfigEntry<float> AchievementsX, AchievementsY, AchievementsScale;
        internal static ConfigEntry<bool> AchievementsMouseMove;
        internal static ConfigEntry<bool> AchievementsPositionInitialized;
        internal static ConfigEntry<float> CraftingWindowX, CraftingWindowY, CraftingWindowScale;
        internal static ConfigEntry<bool> CraftingWindowMouseMove;
        internal static ConfigEntry<bool> CraftingWindowPositionInitialized;
        internal static bool ContainerResetRequested;
        internal static bool WritingContainerPosition;

        /// <summary>
        /// DisplayLanguage holds one of the display names 自動, 日本語, English, Deutsch, Français or
        /// 한국어, which RefreshLanguageCache maps to a language code. LayoutPresetControls stores an
        /// empty string and exists to host the preset buttons through its CustomDrawer.
        /// </summary>
        internal static ConfigEntry<string> DisplayLanguage, LayoutPresetControls;
        /// <summary>
        /// Preset strings in the Key=value;Key=value form read by RestoreLayout. They are hidden
        /// from Configuration Manager and change only through SavePreset and the Awake migrations.
        /// </summary>
        static ConfigEntry<string> LayoutPreset1, LayoutPreset2, LayoutPreset3;
        /// <summary>
        /// LayoutPresetFormat records which preset migrations have already run. Awake runs each
        /// step whose threshold is above the stored value and ends at 16. LayoutPresetSelected is
        /// the preset number shown with a check mark in the drawer, clamped to 1..3 at start.
        /// </summary>
        static ConfigEntry<int> LayoutPresetFormat, LayoutPresetSelected;
        internal static ConfigEntry<float> FoodHotbarX, FoodHotbarY, FoodHotbarScale;
        internal static ConfigEntry<float> MeadHotbarX, MeadHotbarY, MeadHotbarScale;
        internal static ConfigEntry<float> AmmoHotbarX, AmmoHotbarY, AmmoHotbarScale;
        internal static ConfigEntry<float> CapeHotbarX, CapeHotbarY, CapeHotbarScale;
        /// <summary>
        /// Entries registered for translation, plus their Japanese source category, name and
        /// description keyed by entry. ApplyConfigManagerLocalization always translates from these
        /// originals, so switching language several times never translates a label that is already
        /// translated.
        /// </summary>
        static readonly System.Collections.Generic.List<ConfigEntryBase> LocalizedConfigEntries = new System.Collections.Generic.List<ConfigEntryBase>();
        static readonly System.Collections.Generic.Dictionary<ConfigEntryBase, Tuple<string, string, string>> LocalizedConfigMetadata = new System.Collections.Generic.Dictionary<ConfigEntryBase, Tuple<string, string, string>>();
        /// <summary>
        /// Matched with ordinal EndsWith, so AppearanceScale counts as a layout field while
        /// AppearancePreviewZoom does not. RecycleX, RecycleY and RecycleScale count as well, even
        /// though those entries are hidden.
        /// </summary>
        static readonly string[] LayoutFieldSuffixes = new string[] { "X", "Y", "Scale" };
        /// <summary>
        /// Until LanguageCacheInitialized is set, GetLanguageCode resolves the language before
        /// returning this value, so the initial ja is never returned unchecked.
        /// </summary>
        static string CachedLanguage = "ja";
        static bool LanguageCacheInitialized;
        /// <summary>
        /// Plugin GUID and type name used to find Configuration Manager's updater object by
        /// reflection, without a compile-time reference to that plugin.
        /// </summary>
        const string ConfigurationManagerGUID = "aedenthorn.configurationmanager";
        const string ConfigurationManagerUpdaterTypeName = "ConfigurationManager.Updater";
        /// <summary>
        /// ConfigurationManagerOpenLatch keeps the last open state that was read successfully;
        /// IsConfigurationManagerOpen returns it when reflection fails. ConfigurationManagerWasOpen
        /// is the previous frame's state, used for edge detection. The type and instance fields
        /// cache the reflection lookups between frames.
        /// </summary>
        static bool ConfigurationManagerOpenLatch;
        static bool ConfigurationManagerWasOpen;
        static Type ConfigurationManagerUpdaterType;
        static UnityEngine.Object ConfigurationManagerUpdaterInstance;
        /// <summary>
        /// Built-in layouts as sorted Key=value pairs holding panel coordinates only;
        /// BuildBuiltInPresetLayout adds the HIP_ entries when building. Keys must match layout
        /// field names exactly, because RestoreLayout ignores keys with no matching field.
        /// </summary>
        const string BuiltInPreset1PanelData = "AchievementsScale=1;AchievementsX=-2.823547;AchievementsY=2.823471;AmmoHotbarScale=0.75;AmmoHotbarX=150;AmmoHotbarY=120;AmmoScale=0.75;AmmoX=-181;AmmoY=-778;AppearanceScale=0.85;AppearanceX=-144;AppearanceY=-8.47057;CapeHotbarScale=0.75;CapeHotbarX=45;CapeHotbarY=120;CapeScale=0.82;CapeX=644;CapeY=-309;CoinScale=0.8;CoinX=-139;CoinY=-654;ContainerScale=0.7042017;ContainerX=-932.1702;ContainerY=-144.9385;CraftingWindowScale=1;CraftingWindowX=-36.70575;CraftingWindowY=-186.3531;EquipmentScale=1;EquipmentX=352;EquipmentY=-688;FoodHotbarScale=0.8;FoodHotbarX=240;FoodHotbarY=950;FoodScale=0.82;FoodX=263;FoodY=-209;InfoPanelScale=0.9941176;InfoPanelX=-35.17603;InfoPanelY=-37.11768;InventoryScale=1;InventoryX=24;InventoryY=-19.76471;MeadHotbarScale=0.75;MeadHotbarX=240;MeadHotbarY=890;MeadScale=0.82;MeadX=-134;MeadY=-129;MiscScale=0.8;MiscX=151;MiscY=-779;RecycleScale=0.9;RecycleX=120;RecycleY=-220;SkillsScale=1;SkillsX=-32.88247;SkillsY=-11.1765;SpecialScale=0.75;SpecialX=256;SpecialY=-568;StatsScale=1;StatsX=-28.47052;StatsY=28.23533;TooltipScale=1;TooltipX=0;TooltipY=62;TrophiesScale=1;TrophiesX=-43.05888;TrophiesY=39.29412;UtilityScale=1;UtilityX=503;UtilityY=-456";
        const string BuiltInPreset2PanelData = "AchievementsScale=1;AchievementsX=-2.823547;AchievementsY=2.823471;AmmoHotbarScale=0.75;AmmoHotbarX=150;AmmoHotbarY=120;AmmoScale=0.75;AmmoX=-457;AmmoY=-536;AppearanceScale=0.9271429;AppearanceX=168;AppearanceY=-12.70587;CapeHotbarScale=0.75;CapeHotbarX=45;CapeHotbarY=120;CapeScale=0.82;CapeX=366;CapeY=-70;CoinScale=0.8;CoinX=-124;CoinY=-568;ContainerScale=0.7042017;ContainerX=-932.1702;ContainerY=-144.9385;CraftingWindowScale=1;CraftingWindowX=-36.70575;CraftingWindowY=-186.3531;EquipmentScale=1;EquipmentX=354;EquipmentY=-772;FoodHotbarScale=0.8;FoodHotbarX=240;FoodHotbarY=950;FoodScale=0.82;FoodX=269;FoodY=-130;InfoPanelScale=0.9941176;InfoPanelX=-35.17603;InfoPanelY=-37.11768;InventoryScale=1;InventoryX=24;InventoryY=-19.76471;MeadHotbarScale=0.75;MeadHotbarX=240;MeadHotbarY=890;MeadScale=0.82;MeadX=-130;MeadY=-209;MiscScale=0.8;MiscX=457;MiscY=-700;RecycleScale=0.9;RecycleX=120;RecycleY=-220;SkillsScale=1;SkillsX=-32.88247;SkillsY=-11.1765;SpecialScale=0.75;SpecialX=258;SpecialY=-646;StatsScale=1;StatsX=-28.47052;StatsY=28.23533;TooltipScale=1;TooltipX=-250;TooltipY=62;TrophiesScale=1;TrophiesX=-43.05888;TrophiesY=39.29412;UtilityScale=1;UtilityX=505;UtilityY=-539";
        const string BuiltInPreset3PanelData = "AchievementsScale=1;AchievementsX=-2.823547;AchievementsY=2.823471;AmmoHotbarScale=0.65;AmmoHotbarX=698;AmmoHotbarY=45;AmmoScale=0.65;AmmoX=-120;AmmoY=-698;AppearanceScale=1.079832;AppearanceX=-97.41195;AppearanceY=69.17667;CapeHotbarScale=0.65;CapeHotbarX=605;CapeHotbarY=45;CapeScale=0.7;CapeX=976;CapeY=-231;CoinScale=0.8;CoinX=46;CoinY=-626;ContainerScale=0.7042017;ContainerX=-932.1702;ContainerY=-144.9385;CraftingWindowScale=0.847479;CraftingWindowX=-26.8233;CraftingWindowY=-169.4119;EquipmentScale=0.75;EquipmentX=319;EquipmentY=-768;FoodHotbarScale=0.65;FoodHotbarX=1043;FoodHotbarY=45;FoodScale=0.7;FoodX=152;FoodY=-298;InfoPanelScale=0.6382353;InfoPanelX=-39.4112;InfoPanelY=-62.52948;InventoryScale=1;InventoryX=24;InventoryY=-19.76471;MeadHotbarScale=0.65;MeadHotbarX=828;MeadHotbarY=45;MeadScale=0.7;MeadX=-245;MeadY=-235;MiscScale=0.7;MiscX=350;MiscY=-774;RecycleScale=0.9;RecycleX=120;RecycleY=-220;SkillsScale=1;SkillsX=-32.88247;SkillsY=-11.1765;SpecialScale=0.7;SpecialX=400;SpecialY=-637;StatsScale=1;StatsX=-28.47052;StatsY=28.23533;TooltipScale=1;TooltipX=30;TooltipY=62;TrophiesScale=1;TrophiesX=-43.05888;TrophiesY=39.29412;UtilityScale=0.75;UtilityX=433;UtilityY=-536";
        /// <summary>
        /// Returns the layout entries sorted by field name, so AchievementsScale comes before
        /// AchievementsX. CaptureLayout writes them in this order. RestoreLayout and
        /// SyncConfigManagerDefaultsToPreset1 use the same set to decide which keys apply to live
        /// entries.
        /// </summary>
        static System.Reflection.FieldInfo[] GetLayoutFields()
        {
            return typeof(CyviLioPlugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(ConfigEntry<float>) && LayoutFieldSuffixes.Any(s => f.Name.EndsWith(s, StringComparison.Ordinal)))
                .OrderBy(f => f.Name)
                .ToArray();
        }
        /// <summary>
        /// All three builders go through BuildBuiltInPresetLayout with their own constant. Each
        /// rebuild therefore replaces the whole preset string, including any layout the user saved
        /// into that slot.
        /// </summary>
        static string BuildPreset1Layout()
        {
            return BuildBuiltInPresetLayout(BuiltInPreset1PanelData);
        }

        static string BuildPreset2Layout()
        {
            return BuildBuiltInPresetLayout(BuiltInPreset2PanelData);
        }

        static string BuildPreset3Layout(string existing)
        {
            return BuildBuiltInPresetLayout(BuiltInPreset3PanelData);
        }

        /// <summary>
        /// Turns built-in panel data into a full preset string in three steps: parse the pairs into
        /// a dictionary, add the hip-weapon transforms from the waist-appearance plugin, then join
        /// the pairs sorted by ordinal key. A HIP_ key already in the panel data is overwritten by
        /// the plugin's value, since both write the same dictionary slot.
        /// </summary>
        static string BuildBuiltInPresetLayout(string panelData)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(panelData))
            {
                foreach (string pair in panelData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A pair is kept only when both its key and its value are non-empty. "=5"
                    // (index 0), "Key=" (index at the last character) and "Key" (index -1) are all
                    // skipped. A repeated key keeps its last value.
                    int e = pair.IndexOf('=');
                    if (e > 0 && e < pair.Length - 1) values[pair.Substring(0, e)] = pair.Substring(e + 1);
                }
            }
            foreach (var weapon in DefaultHipWeaponCoordinates())
            {
                // Each value array is read as scale, X, Y, Z, then rotation X, Y and Z. An array
                // shorter than seven items is skipped whole rather than written in part.
                if (weapon.Value == null || weapon.Value.Length < 7) continue;
                // The weapon id is percent-escaped, so characters such as ';' and '=' cannot split
                // the pair. Underscore is not escaped, which is why RestoreLayout splits the part
                // name off at the last underscore. An id Knife yields the keys HIP_Knife_Scale
                // through HIP_Knife_RZ.
                string prefix = "HIP_" + Uri.EscapeDataString(weapon.Key) + "_";
                values[prefix + "Scale"] = weapon.Value[0];
                values[prefix + "X"] = weapon.Value[1];
                values[prefix + "Y"] = weapon.Value[2];
                values[prefix + "Z"] = weapon.Value[3];
                values[prefix + "RX"] = weapon.Value[4];
                values[prefix + "RY"] = weapon.Value[5];
                values[prefix + "RZ"] = weapon.Value[6];
            }
            // Ordinal ordering gives the same string for the same values under any culture, in the
            // same sorted form as the built-in constants.
            return string.Join(";", values.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value).ToArray());
        }

        static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string[]>> DefaultHipWeaponCoordinates()
        {
            return LanmelinWaistAppearanceConfigPlugin.BuiltInHipWeaponCoordinates();
        }

        /// <summary>
        /// Parses a preset string, replaces or adds each override key with its invariant-culture
        /// float text, and joins the result sorted. For example, "AmmoHotbarX=100;CoinX=5" with an
        /// override AmmoHotbarX of 150 becomes "AmmoHotbarX=150;CoinX=5". Keys not among the
        /// overrides keep their original text.
        /// </summary>
        static string ApplyPresetOverrides(string data, System.Collections.Generic.Dictionary<string, float> overrides)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(data))
            {
                foreach (string pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = pair.IndexOf('=');
                    if (i > 0 && i < pair.Length - 1) values[pair.Substring(0, i)] = pair.Substring(i + 1);
                }
            }
            foreach (var kv in overrides) values[kv.Key] = kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Join(";", values.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value).ToArray());
        }

        /// <summary>
        /// Same parse and join as ApplyPresetOverrides, but a default is written only when its key
        /// is absent. With a default RecycleX of 260, "RecycleX=120" stays at 120, while a string
        /// without RecycleX gains RecycleX=260.
        /// </summary>
        static string ApplyPresetDefaultsIfMissing(string data, System.Collections.Generic.Dictionary<string, float> defaults)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(data))
            {
                foreach (string pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int i = pair.IndexOf('=');
                    if (i > 0 && i < pair.Length - 1) values[pair.Substring(0, i)] = pair.Substring(i + 1);
                }
            }
            foreach (var kv in defaults)
                if (!values.ContainsKey(kv.Key))
                    values[kv.Key] = kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Join(";", values.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value).ToArray());
        }

        /// <summary>
        /// Snapshots the live layout into a preset string: every layout field as Name=value, then
        /// seven HIP_ entries per hip-weapon config. Floats are written with the invariant culture,
        /// so the decimal point matches the invariant parsing in RestoreLayout under any locale.
        /// </summary>
        static string CaptureLayout()
        {
            var values = new System.Collections.Generic.List<string>();
            foreach (var field in GetLayoutFields())
            {
                var entry = field.GetValue(null) as ConfigEntry<float>;
                if (entry != null) values.Add(field.Name + "=" + entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Null configs are skipped. Each weapon id is escaped the same way as in
            // BuildBuiltInPresetLayout, so RestoreLayout can split it off and unescape it.
            foreach (var kv in LanmelinOtherUtilityVisuals.HipWeaponConfigsForPreset())
            {
                LanmelinOtherUtilityVisuals.HipWeaponVisualConfig c = kv.Value;
                if (c == null) continue;
                string p = "HIP_" + Uri.EscapeDataString(kv.Key) + "_";
                values.Add(p + "Scale=" + c.Scale.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Add(p + "X=" + c.OffsetX.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Add(p + "Y=" + c.OffsetY.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Add(p + "Z=" + c.OffsetZ.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Add(p + "RX=" + c.RotationX.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Add(p + "RY=" + c.RotationY.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                values.Add(p + "RZ=" + c.RotationZ.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join(";", values);
        }

        /// <summary>
        /// Applies a preset string to the live entries in this order: parse the pairs, write the
        /// panel fields, write the hip-weapon configs, reload the UI. It returns false only for
        /// null or empty data, and true for any other string, even one in which no pair parses.
        /// </summary>
        static bool RestoreLayout(string data)
        {
            if (string.IsNullOrEmpty(data)) return false;
            var values = new System.Collections.Generic.Dictionary<string, float>(StringComparer.Ordinal);
            string[] pairs = data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                if (eq <= 0 || eq >= pairs[i].Length - 1) continue;
                string key = pairs[i].Substring(0, eq);
                float value;
                // Values are parsed with the invariant culture. A pair whose value is not a float
                // is dropped instead of stopping the restore.
                if (float.TryParse(pairs[i].Substring(eq + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) values[key] = value;
            }
            // Only keys that match a layout field name are written. Fields missing from the data
            // keep their current value, so an older preset without CapeHotbarX leaves that hotbar
            // where it is.
            foreach (var field in GetLayoutFields())
            {
                float value;
                if (!values.TryGetValue(field.Name, out value)) continue;
                var entry = field.GetValue(null) as ConfigEntry<float>;
                if (entry != null) entry.Value = value;
            }
            // The HIP_ keys are copied with ToArray before the loop. Example: HIP_My_Sword_RX
            // gives rest My_Sword_RX, and the last underscore splits it into id My_Sword and part
            // RX. Ids that contain underscores still work, because part names never contain one.
            foreach (var item in values.Where(kv => kv.Key.StartsWith("HIP_", StringComparison.Ordinal)).ToArray())
            {
                string rest = item.Key.Substring(4);
                int cut = rest.LastIndexOf('_');
                if (cut <= 0) continue;
                string safeId = null;
                // An id that fails to unescape skips only that one key.
                try { safeId = Uri.UnescapeDataString(rest.Substring(0, cut)); } catch { continue; }
                string part = rest.Substring(cut + 1);
                LanmelinOtherUtilityVisuals.HipWeaponVisualConfig c = LanmelinOtherUtilityVisuals.GetHipWeaponConfigForPreset(safeId);
                // When no config exists for the id, that key is skipped and the rest of the preset
                // still restores.
                if (c == null) continue;
                // Part names other than these seven fall through the switch and change nothing.
                switch (part)
                {
                    case "Scale": c.Scale.Value = item.Value; break;
                    case "X": c.OffsetX.Value = item.Value; break;
                    case "Y": c.OffsetY.Value = item.Value; break;
                    case "Z": c.OffsetZ.Value = item.Value; break;
                    case "RX": c.RotationX.Value = item.Value; break;
                    case "RY": c.RotationY.Value = item.Value; break;
                    case "RZ": c.RotationZ.Value = item.Value; break;
                }
            }
            // The reload calls come after every entry is written, so each UI class reads a
            // complete layout rather than a partly applied one.
            EquipmentSlotsGridUI.ReloadLayoutNow();
            EquipmentSlotsUI.ReloadLayoutNow();
            LanmelinQuickBarUI.ReloadLayoutNow();
            return true;
        }

        /// <summary>
        /// Stores the live layout into preset slot 1, 2 or 3 and saves the config file at once. Any
        /// other index changes no slot but still saves. Saving does not touch LayoutPresetSelected,
        /// so the check mark stays on the last loaded preset.
        /// </summary>
        static void SavePreset(int index)
        {
            string data = CaptureLayout();
            if (index == 1) LayoutPreset1.Value = data;
            else if (index == 2) LayoutPreset2.Value = data;
            else if (index == 3) LayoutPreset3.Value = data;
            Instance.Config.Save();
        }

        /// <summary>
        /// Index 2 reads slot 2 and index 1 reads slot 1; every other value falls through to slot
        /// 3. The selection change and the file save happen only when RestoreLayout succeeds, that
        /// is, when the slot held a non-empty string.
        /// </summary>
        static bool LoadPreset(int index)
        {
            string data = index == 2 ? LayoutPreset2.Value : index == 1 ? LayoutPreset1.Value : LayoutPreset3.Value;
            bool ok = RestoreLayout(data);
            if (ok) { LayoutPresetSelected.Value = index; Instance.Config.Save(); }
            return ok;
        }

        /// <summary>
        /// Marks the selected preset with a check mark. The other labels get three leading spaces
        /// so the names line up in the button column.
        /// </summary>
        static string PresetButtonText(int index)
        {
            string label = ConfigText("プリセット" + index.ToString(), "Preset " + index.ToString());
            return LayoutPresetSelected.Value == index ? "✓ " + label : "   " + label;
        }

        /// <summary>
        /// Custom drawer for the LayoutPresetControls entry, called by Configuration Manager while
        /// it draws that setting. The Load buttons call LoadPreset and the Save buttons call
        /// SavePreset. Labels go through ConfigText, so they follow the current display language.
        /// </summary>
        static void DrawPresetControls(ConfigEntryBase setting)
        {
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(150f));
            GUILayout.Label(ConfigText("読み込み", "Load"));
            if (GUILayout.Button(PresetButtonText(1), GUILayout.Width(130f))) LoadPreset(1);
            if (GUILayout.Button(PresetButtonText(2), GUILayout.Width(130f))) LoadPreset(2);
            if (GUILayout.Button(PresetButtonText(3), GUILayout.Width(130f))) LoadPreset(3);
            GUILayout.Space(4f);
            GUILayout.Label(ConfigText("保存", "Save"));
            if (GUILayout.Button(ConfigText("プリセット1", "Preset 1"), GUILayout.Width(130f))) SavePreset(1);
            if (GUILayout.Button(ConfigText("プリセット2", "Preset 2"), GUILayout.Width(130f))) SavePreset(2);
            if (GUILayout.Button(ConfigText("プリセット3", "Preset 3"), GUILayout.Width(130f))) SavePreset(3);
            GUILayout.EndVertical();
        }
        /// <summary>
        /// Binds every setting, migrates the values just loaded from the file, then starts patching
        /// and language work. Instance must be set before any Bind helper runs. All entries must
        /// exist before the migrations read them. The preset migrations run before the coordinate
        /// migration, which then also converts any preset they rebuilt.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Bound directly rather than through a helper, so it is not in LocalizedConfigEntries;
            // ApplyConfigManagerLocalization relabels it in a branch of its own. The
            // AcceptableValueList limits the choices to the six listed names.
            DisplayLanguage = Instance.Config.Bind("UI", "Display Language", "自動", new ConfigDescription("表示言語を選択します。自動ではValheimの言語に合わせます。", new AcceptableValueList<string>("自動", "日本語", "English", "Deutsch", "Français", "한국어"), new ConfigurationManagerAttributes { Category = "UI", DispName = "表示言語", DefaultValue = "自動" }));
            // A language change refreshes the cached code first, then rewrites all Configuration
            // Manager labels, which read that cache.
            DisplayLanguage.SettingChanged += delegate { RefreshLanguageCache(); ApplyConfigManagerLocalization(); };
            // Scale entries pass 0.4 and 1.5 and get an AcceptableValueRange; position entries
            // pass no limits and stay unbounded.
            EquipmentX = BindFloat("Equipment Panel", "Position X", 0f, "装備", "位置 X", "装備パネルのX位置。");
            EquipmentY = BindFloat("Equipment Panel", "Position Y", 0f, "装備", "位置 Y", "装備パネルのY位置。");
            EquipmentScale = BindFloat("Equipment Panel", "Scale", 1f, "装備", "サイズ", "装備パネルのサイズ。", 0.4f, 1.5f);
            EquipmentMouseMove = BindBool("Equipment Panel", "Mouse Move", true, "装備", "マウスで移動", "装備パネルをマウスでドラッグして移動できるようにします。");

            UtilityX = BindFloat("Utility Panel", "Position X", 0f, "ユーティリティ", "位置 X", "ユーティリティパネルのX位置。");
            UtilityY = BindFloat("Utility Panel", "Position Y", 0f, "ユーティリティ", "位置 Y", "ユーティリティパネルのY位置。");
            UtilityScale = BindFloat("Utility Panel", "Scale", 1f, "ユーティリティ", "サイズ", "ユーティリティパネルのサイズ。", 0.4f, 1.5f);
            UtilityMouseMove = BindBool("Utility Panel", "Mouse Move", true, "ユーティリティ", "マウスで移動", "ユーティリティパネルをマウスでドラッグして移動できるようにします。");

            CapeX = BindFloat("Cape Panel", "Position X", 0f, "マント", "位置 X", "マントパネルのX位置。");
            CapeY = BindFloat("Cape Panel", "Position Y", 0f, "マント", "位置 Y", "マントパネルのY位置。");
            CapeScale = BindFloat("Cape Panel", "Scale", 0.82f, "マント", "サイズ", "マントパネルのサイズ。", 0.4f, 1.5f);
            CapeMouseMove = BindBool("Cape Panel", "Mouse Move", true, "マント", "マウスで移動", "マントパネルをマウスでドラッグして移動できるようにします。");

            TooltipX = BindFloat("Inventory Tooltip", "Position X", 0f, "アイテム説明", "位置 X", "アイテム説明のX位置。");
            TooltipY = BindFloat("Inventory Tooltip", "Position Y", 62f, "アイテム説明", "位置 Y", "アイテム説明のY位置。");
            TooltipScale = BindFloat("Inventory Tooltip", "Scale", 1f, "アイテム説明", "サイズ", "アイテム説明の大きさ。1.0がバニラサイズです。", 0.4f, 1.5f);

            FoodX = BindFloat("Food Panel", "Position X", 0f, "食べ物", "位置 X", "食べ物パネルのX位置。");
            FoodY = BindFloat("Food Panel", "Position Y", 20f, "食べ物", "位置 Y", "食べ物パネルのY位置。");
            FoodScale = BindFloat("Food Panel", "Scale", 0.82f, "食べ物", "サイズ", "食べ物パネルのサイズ。", 0.4f, 1.5f);
            FoodMouseMove = BindBool("Food Panel", "Mouse Move", true, "食べ物", "マウスで移動", "食べ物パネルをマウスでドラッグして移動できるようにします。");

            MeadX = BindFloat("Mead Panel", "Position X", 190f, "蜂蜜酒", "位置 X", "蜂蜜酒パネルのX位置。");
            MeadY = BindFloat("Mead Panel", "Position Y", 0f, "蜂蜜酒", "位置 Y", "蜂蜜酒パネルのY位置。");
            MeadScale = BindFloat("Mead Panel", "Scale", 0.82f, "蜂蜜酒", "サイズ", "蜂蜜酒パネルのサイズ。", 0.4f, 1.5f);
            MeadMouseMove = BindBool("Mead Panel", "Mouse Move", true, "蜂蜜酒", "マウスで移動", "蜂蜜酒パネルをマウスでドラッグして移動できるようにします。");

            MiscX = BindFloat("Misc Panel", "Position X", 260f, "その他", "位置 X", "その他パネルのX位置。");
            MiscY = BindFloat("Misc Panel", "Position Y", 20f, "その他", "位置 Y", "その他パネルのY位置。");
            MiscScale = BindFloat("Misc Panel", "Scale", 0.75f, "その他", "サイズ", "その他パネルのサイズ。", 0.4f, 1.5f);
            MiscMouseMove = BindBool("Misc Panel", "Mouse Move", true, "その他", "マウスで移動", "その他パネルをマウスでドラッグして移動できるようにします。");

            AmmoX = BindFloat("Ammo Panel", "Position X", 150f, "矢弾", "位置 X", "矢弾パネルのX位置。");
            AmmoY = BindFloat("Ammo Panel", "Position Y", 20f, "矢弾", "位置 Y", "矢弾パネルのY位置。");
            AmmoScale = BindFloat("Ammo Panel", "Scale", 0.75f, "矢弾", "サイズ", "矢弾パネルのサイズ。", 0.4f, 1.5f);
            AmmoMouseMove = BindBool("Ammo Panel", "Mouse Move", true, "矢弾", "マウスで移動", "矢弾パネルをマウスでドラッグして移動できるようにします。");

            SpecialX = BindFloat("Special Panel", "Position X", 0f, "特殊", "位置 X", "鍵やライトなどの特殊アイテムパネルのX位置。");
            SpecialY = BindFloat("Special Panel", "Position Y", 20f, "特殊", "位置 Y", "鍵やライトなどの特殊アイテムパネルのY位置。");
            SpecialScale = BindFloat("Special Panel", "Scale", 0.72f, "特殊", "サイズ", "特殊アイテムパネルのサイズ。", 0.4f, 1.5f);
            SpecialMouseMove = BindBool("Special Panel", "Mouse Move", true, "特殊", "マウスで移動", "特殊アイテムパネルをマウスでドラッグして移動できるようにします。");

            CoinX = BindFloat("Coin Panel", "Position X", 430f, "コイン", "位置 X", "コインパネルのX位置。");
            CoinY = BindFloat("Coin Panel", "Position Y", 20f, "コイン", "位置 Y", "コインパネルのY位置。");
            CoinScale = BindFloat("Coin Panel", "Scale", 0.72f, "コイン", "サイズ", "コインパネルのサイズ。", 0.4f, 1.5f);
            CoinMouseMove = BindBool("Coin Panel", "Mouse Move", true, "コイン", "マウスで移動", "コインパネルをマウスでドラッグして移動できるようにします。");
            // These defaults must match the new-default arguments in the MigrateLegacyHotkey calls
            // below; otherwise a migrated binding and a fresh one would differ.
            CapeHotkey1 = BindHotkey("Hotkeys - Cape", "Cape 1", new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt), "ケープキー", "ケープ 1", "ケープスロット1を使用。");
            CapeHotkey2 = BindHotkey("Hotkeys - Cape", "Cape 2", new KeyboardShortcut(KeyCode.N, KeyCode.LeftAlt), "ケープキー", "ケープ 2", "ケープスロット2を使用。");

            FoodHotkey1 = BindHotkey("Hotkeys - Food", "Food 1", new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt), "食べ物キー", "食べ物 1", "食べ物スロット1を使用。");
            FoodHotkey2 = BindHotkey("Hotkeys - Food", "Food 2", new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt), "食べ物キー", "食べ物 2", "食べ物スロット2を使用。");
            FoodHotkey3 = BindHotkey("Hotkeys - Food", "Food 3", new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt), "食べ物キー", "食べ物 3", "食べ物スロット3を使用。");
            FoodHotkey4 = BindHotkey("Hotkeys - Food", "Food 4", new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt), "食べ物キー", "食べ物 4", "食べ物スロット4を使用。");
            FoodHotkey5 = BindHotkey("Hotkeys - Food", "Food 5", new KeyboardShortcut(KeyCode.Semicolon, KeyCode.LeftAlt), "食べ物キー", "食べ物 5", "食べ物スロット5を使用。");

            MeadHotkey1 = BindHotkey("Hotkeys - Mead", "Mead 1", new KeyboardShortcut(KeyCode.Y, KeyCode.LeftAlt), "ポーションキー", "ポーション 1", "ポーションスロット1を使用。");
            MeadHotkey2 = BindHotkey("Hotkeys - Mead", "Mead 2", new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt), "ポーションキー", "ポーション 2", "ポーションスロット2を使用。");
            MeadHotkey3 = BindHotkey("Hotkeys - Mead", "Mead 3", new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt), "ポーションキー", "ポーション 3", "ポーションスロット3を使用。");
            MeadHotkey4 = BindHotkey("Hotkeys - Mead", "Mead 4", new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt), "ポーションキー", "ポーション 4", "ポーションスロット4を使用。");
            MeadHotkey5 = BindHotkey("Hotkeys - Mead", "Mead 5", new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt), "ポーションキー", "ポーション 5", "ポーションスロット5を使用。");

            AmmoHotkey1 = BindHotkey("Hotkeys - Ammo", "Ammo 1", new KeyboardShortcut(KeyCode.LeftBracket, KeyCode.LeftAlt), "矢弾キー", "矢弾 1", "矢弾スロット1を使用。");
            AmmoHotkey2 = BindHotkey("Hotkeys - Ammo", "Ammo 2", new KeyboardShortcut(KeyCode.RightBracket, KeyCode.LeftAlt), "矢弾キー", "矢弾 2", "矢弾スロット2を使用。");
            AmmoHotkey3 = BindHotkey("Hotkeys - Ammo", "Ammo 3", new KeyboardShortcut(KeyCode.Backslash, KeyCode.LeftAlt), "矢弾キー", "矢弾 3", "矢弾スロット3を使用。");
            // Each call compares an entry only with its own legacy value, so a key shared between
            // entries does not interfere: Left Alt+B was an old food default and is now the cape
            // default. A cape entry holding Left Alt+Q becomes Left Alt+B; any other value is left
            // alone.
            MigrateLegacyHotkey(CapeHotkey1, new KeyboardShortcut(KeyCode.Q, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt));
            MigrateLegacyHotkey(CapeHotkey1, new KeyboardShortcut(KeyCode.F6, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt));
            MigrateLegacyHotkey(CapeHotkey2, new KeyboardShortcut(KeyCode.W, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.N, KeyCode.LeftAlt));
            MigrateLegacyHotkey(CapeHotkey2, new KeyboardShortcut(KeyCode.F7, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.N, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey1, new KeyboardShortcut(KeyCode.Z, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey1, new KeyboardShortcut(KeyCode.F8, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey2, new KeyboardShortcut(KeyCode.X, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey2, new KeyboardShortcut(KeyCode.F10, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.J, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey3, new KeyboardShortcut(KeyCode.C, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey3, new KeyboardShortcut(KeyCode.Insert, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey4, new KeyboardShortcut(KeyCode.V, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey4, new KeyboardShortcut(KeyCode.Delete, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey5, new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.Semicolon, KeyCode.LeftAlt));
            MigrateLegacyHotkey(FoodHotkey5, new KeyboardShortcut(KeyCode.BackQuote, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.Semicolon, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey1, new KeyboardShortcut(KeyCode.A, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.Y, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey1, new KeyboardShortcut(KeyCode.Minus, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.Y, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey2, new KeyboardShortcut(KeyCode.S, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey2, new KeyboardShortcut(KeyCode.Equals, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey3, new KeyboardShortcut(KeyCode.D, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey3, new KeyboardShortcut(KeyCode.LeftBracket, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.I, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey4, new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey4, new KeyboardShortcut(KeyCode.RightBracket, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.O, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey5, new KeyboardShortcut(KeyCode.G, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt));
            MigrateLegacyHotkey(MeadHotkey5, new KeyboardShortcut(KeyCode.Semicolon, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt));
            MigrateLegacyHotkey(AmmoHotkey1, new KeyboardShortcut(KeyCode.Alpha1, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.LeftBracket, KeyCode.LeftAlt));
            MigrateLegacyHotkey(AmmoHotkey1, new KeyboardShortcut(KeyCode.Quote, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.LeftBracket, KeyCode.LeftAlt));
            MigrateLegacyHotkey(AmmoHotkey2, new KeyboardShortcut(KeyCode.Alpha2, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.RightBracket, KeyCode.LeftAlt));
            MigrateLegacyHotkey(AmmoHotkey2, new KeyboardShortcut(KeyCode.Slash, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.RightBracket, KeyCode.LeftAlt));
            MigrateLegacyHotkey(AmmoHotkey3, new KeyboardShortcut(KeyCode.Alpha3, KeyCode.LeftAlt), new KeyboardShortcut(KeyCode.Backslash, KeyCode.LeftAlt));

            // Gameplay and background toggles are plain booleans registered for translation like
            // the panel entries.
            PanelBackground = BindBool("UI", "Panel Background", true, "UI", "MOD追加パネル背景", "MODが追加する装備スロットの背面・見出し背景・見た目/リサイクルパネルの背面を表示します。OFFではこれらのMOD追加背景を非表示にします。バニラのインベントリ/情報/クラフトウィンドウ自体の背景は対象外です。");
            InfiniteCarryWeight = BindBool("Gameplay", "Infinite Carry Weight", false, "所持重量", "重量制限解除", "所持重量の上限を解除します。ONにすると大量のアイテムを持っても重量超過になりません。OFFではValheim本来の重量計算を使用します。");
            ContainerX = BindFloat("Storage Panel", "Position X", 0f, "収納パネル", "位置 X", "収納パネルのX位置。自動設定後はこの座標を基準に固定します。");
            ContainerY = BindFloat("Storage Panel", "Position Y", 0f, "収納パネル", "位置 Y", "収納パネルのY位置。自動設定後はこの座標を基準に固定します。");
            ContainerMouseMove = BindBool("Storage Panel", "Mouse Move", true, "収納パネル", "マウスで移動", "収納パネルをマウスでドラッグして移動できるようにします。");
            ContainerScale = BindFloat("Storage Panel", "Scale", 1f, "収納パネル", "サイズ", "収納パネルの大きさ。1.0がバニラサイズです。", 0.4f, 1.5f);
            InventoryX = BindFloat("Inventory", "Position X", 0f, "インベントリ", "位置 X", "インベントリのX位置。");
            InventoryY = BindFloat("Inventory", "Position Y", 0f, "インベントリ", "位置 Y", "インベントリのY位置。");
            InventoryScale = BindFloat("Inventory", "Scale", 1f, "インベントリ", "サイズ", "インベントリの大きさ。1.0がバニラサイズです。", 0.4f, 1.5f);
            InventoryMouseMove = BindBool("Inventory", "Mouse Move", true, "インベントリ", "マウスで移動", "インベントリを上部からマウスでドラッグして移動できるようにします。");
            // Hidden flags bound through BindHiddenBool get no description and no translation
            // entry.
            InventoryPositionInitialized = BindHiddenBool("Inventory", "Position Initialized", false);
            InfoPanelX = BindFloat("Info Panel", "Position X", 0f, "情報パネル", "位置 X", "情報パネルのX位置。");
            InfoPanelY = BindFloat("Info Panel", "Position Y", 0f, "情報パネル", "位置 Y", "情報パネルのY位置。");
            InfoPanelScale = BindFloat("Info Panel", "Scale", 0.8f, "情報パネル", "サイズ", "情報パネルの大きさ。1.0がバニラサイズです。", 0.4f, 1.5f);
            InfoPanelMouseMove = BindBool("Info Panel", "Mouse Move", true, "情報パネル", "マウスで移動", "情報パネルを名前部分からマウスでドラッグして移動できるようにします。");
            InfoPanelPositionInitialized = BindHiddenBool("Info Panel", "Position Initialized", false);
            SkillsX = BindFloat("Info Menu - Skills", "Position X", 0f, "情報メニュー - スキル", "位置 X", "スキルメニューのX位置。");
            SkillsY = BindFloat("Info Menu - Skills", "Position Y", 0f, "情報メニュー - スキル", "位置 Y", "スキルメニューのY位置。");
            SkillsScale = BindFloat("Info Menu - Skills", "Scale", 1f, "情報メニュー - スキル", "サイズ", "スキルメニューの大きさ。", 0.4f, 1.5f);
            SkillsMouseMove = BindBool("Info Menu - Skills", "Mouse Move", true, "情報メニュー - スキル", "マウスで移動", "スキルウインドウ中央の領域をマウスでドラッグして移動できるようにします。");
            SkillsPositionInitialized = BindHiddenBool("Info Menu - Skills", "Position Initialized", false);
            TrophiesX = BindFloat("Info Menu - Trophies", "Position X", 0f, "情報メニュー - トロフィー", "位置 X", "トロフィーメニューのX位置。");
            TrophiesY = BindFloat("Info Menu - Trophies", "Position Y", 0f, "情報メニュー - トロフィー", "位置 Y", "トロフィーメニューのY位置。");
            TrophiesScale = BindFloat("Info Menu - Trophies", "Scale", 1f, "情報メニュー - トロフィー", "サイズ", "トロフィーメニューの大きさ。", 0.4f, 1.5f);
            TrophiesMouseMove = BindBool("Info Menu - Trophies", "Mouse Move", true, "情報メニュー - トロフィー", "マウスで移動", "トロフィーウインドウ中央の領域をマウスでドラッグして移動できるようにします。");
            TrophiesPositionInitialized = BindHiddenBool("Info Menu - Trophies", "Position Initialized", false);
            StatsX = BindFloat("Info Menu - Stats", "Position X", 0f, "情報メニュー - カラス / 情報", "位置 X", "カラスの情報（Texts）メニューのX位置。");
            StatsY = BindFloat("Info Menu - Stats", "Position Y", 0f, "情報メニュー - カラス / 情報", "位置 Y", "カラスの情報（Texts）メニューのY位置。");
            StatsScale = BindFloat("Info Menu - Stats", "Scale", 1f, "情報メニュー - カラス / 情報", "サイズ", "カラスの情報（Texts）メニューの大きさ。", 0.4f, 1.5f);
            StatsMouseMove = BindBool("Info Menu - Stats", "Mouse Move", true, "情報メニュー - カラス / 情報", "マウスで移動", "統計・カラスの情報ウインドウ中央の領域をマウスでドラッグして移動できるようにします。");
            StatsPositionInitialized = BindHiddenBool("Info Menu - Stats", "Position Initialized", false);
            AchievementsX = BindFloat("Info Menu - Achievements", "Position X", 0f, "情報メニュー - 実績", "位置 X", "実績メニューのX位置。");
            AchievementsY = BindFloat("Info Menu - Achievements", "Position Y", 0f, "情報メニュー - 実績", "位置 Y", "実績メニューのY位置。");
            AchievementsScale = BindFloat("Info Menu - Achievements", "Scale", 1f, "情報メニュー - 実績", "サイズ", "実績メニューの大きさ。", 0.4f, 1.5f);
            AchievementsMouseMove = BindBool("Info Menu - Achievements", "Mouse Move", true, "情報メニュー - 実績", "マウスで移動", "実績ウインドウ中央の領域をマウスでドラッグして移動できるようにします。");
            AchievementsPositionInitialized = BindHiddenBool("Info Menu - Achievements", "Position Initialized", false);
            CraftingWindowX = BindFloat("Crafting Window", "Position X", 0f, "クラフトウインドウ", "位置 X", "クラフトウインドウのX位置。");
            CraftingWindowY = BindFloat("Crafting Window", "Position Y", 0f, "クラフトウインドウ", "位置 Y", "クラフトウインドウのY位置。");
            CraftingWindowScale = BindFloat("Crafting Window", "Scale", 1f, "クラフトウインドウ", "サイズ", "クラフトウインドウの大きさ。1.0がバニラサイズです。", 0.4f, 1.5f);
            CraftingWindowMouseMove = BindBool("Crafting Window", "Mouse Move", true, "クラフトウインドウ", "マウスで移動", "クラフトウインドウを上部からマウスでドラッグして移動できるようにします。");
            CraftingWindowPositionInitialized = BindHiddenBool("Crafting Window", "Position Initialized", false);
            // Bound by hand, unlike the other Position Initialized flags, and registered in the
            // translation lists even though it is hidden.
            ContainerPositionInitialized = Instance.Config.Bind("Storage Panel", "Position Initialized", false, new ConfigDescription("収納パネルの初期位置が保存済みかどうか。", null, new ConfigurationManagerAttributes { Browsable = false }));
            LocalizedConfigEntries.Add(ContainerPositionInitialized);
            LocalizedConfigMetadata[ContainerPositionInitialized] = Tuple.Create("収納パネル", "位置初期化済み", "収納パネルの初期位置が保存済みかどうか。");
            // The last argument goes only into the Configuration Manager DefaultValue attribute;
            // the stored default is 0. A config file without these keys therefore reads 0 and does
            // not trigger the version-2 coordinate migration.
            CoordinateFormatVersion = BindHiddenInt("UI Coordinates", "Coordinate Format", 0, 3);
            NativeWindowCoordinateFormatVersion = BindHiddenInt("UI Coordinates", "Native Window Coordinate Format", 0, 2);
            TooltipCoordinateFormatVersion = BindHiddenInt("UI Coordinates", "Tooltip Coordinate Format", 0, 3);
            ContainerCoordinateFormatVersion = BindHiddenInt("UI Coordinates", "Container Coordinate Format", 0, 3);
            // The slots start empty; a fresh file is at format 0, so the migration steps below
            // fill all three.
            LayoutPreset1 = Instance.Config.Bind("Layout Presets", "Preset 1 Data", "", new ConfigDescription("レイアウトプリセット1の保存データ。", null, new ConfigurationManagerAttributes { Browsable = false }));
            LayoutPreset2 = Instance.Config.Bind("Layout Presets", "Preset 2 Data", "", new ConfigDescription("レイアウトプリセット2の保存データ。", null, new ConfigurationManagerAttributes { Browsable = false }));
            LayoutPreset3 = Instance.Config.Bind("Layout Presets", "Preset 3 Data", "", new ConfigDescription("レイアウトプリセット3の保存データ。", null, new ConfigurationManagerAttributes { Browsable = false }));
            LayoutPresetFormat = Instance.Config.Bind("Layout Presets", "Preset Format", 0, new ConfigDescription("レイアウトプリセットの内部形式番号。", null, new ConfigurationManagerAttributes { Browsable = false }));
            LayoutPresetSelected = Instance.Config.Bind("Layout Presets", "Selected Preset", 1, new ConfigDescription("現在選択中のレイアウトプリセット番号。", null, new ConfigurationManagerAttributes { Browsable = false }));
            // A missing or hand-edited selection outside 1..3 becomes 1, so PresetButtonText
            // always checks exactly one button.
            if (LayoutPresetSelected.Value < 1 || LayoutPresetSelected.Value > 3) LayoutPresetSelected.Value = 1;
            // The empty string value is never read. HideDefaultButton removes the reset button,
            // and CustomDrawer replaces the normal text box with DrawPresetControls.
            LayoutPresetControls = Instance.Config.Bind("Layout Presets", "Preset Controls", "", new ConfigDescription("現在の配置を保存したり、保存済みの配置へ切り替えます。", null, new ConfigurationManagerAttributes { Category = "レイアウトプリセット", DispName = "プリセット", HideDefaultButton = true, CustomDrawer = DrawPresetControls }));
            // Hotbar entries pass no min and max, so they have no range limit.
            FoodHotbarX = BindFloat("Hotbar - Food", "Position X", 40f, "食べ物クイックバー", "位置 X", "食べ物クイックバーの左上からのX位置。");
            FoodHotbarY = BindFloat("Hotbar - Food", "Position Y", 145f, "食べ物クイックバー", "位置 Y", "食べ物クイックバーの左上からのY位置。");
            FoodHotbarScale = BindFloat("Hotbar - Food", "Scale", 1f, "食べ物クイックバー", "サイズ", "食べ物クイックバーのサイズ。");
            MeadHotbarX = BindFloat("Hotbar - Mead", "Position X", 40f, "ミードクイックバー", "位置 X", "ミードクイックバーの左上からのX位置。");
            MeadHotbarY = BindFloat("Hotbar - Mead", "Position Y", 205f, "ミードクイックバー", "位置 Y", "ミードクイックバーの上端からのY位置。");
            MeadHotbarScale = BindFloat("Hotbar - Mead", "Scale", 1f, "ミードクイックバー", "サイズ", "ミードクイックバーのサイズ。");
            AmmoHotbarX = BindFloat("Hotbar - Ammo", "Position X", 180f, "矢弾クイックバー", "位置 X", "矢弾クイックバーの左上からのX位置。");
            AmmoHotbarY = BindFloat("Hotbar - Ammo", "Position Y", 85f, "矢弾クイックバー", "位置 Y", "矢弾クイックバーの左上からのY位置。");
            AmmoHotbarScale = BindFloat("Hotbar - Ammo", "Scale", 1f, "矢弾クイックバー", "サイズ", "矢弾クイックバーのサイズ。");
            CapeHotbarX = BindFloat("Hotbar - Cape", "Position X", 40f, "ケープクイックバー", "位置 X", "ケープクイックバーの左上からのX位置。");
            CapeHotbarY = BindFloat("Hotbar - Cape", "Position Y", 85f, "ケープクイックバー", "位置 Y", "ケープクイックバーの左上からのY位置。");
            CapeHotbarScale = BindFloat("Hotbar - Cape", "Scale", 1f, "ケープクイックバー", "サイズ", "ケープクイックバーのサイズ。");
            ShowDebugLog = BindBool("Debug", "Debug Log", false, "デバッグ", "デバッグログ", "診断ログを有効にします。");
            ShowAppearancePanel = BindBool("Appearance Panel", "Show", true, "見た目装備", "表示", "見た目装備パネルを表示します。");
            AppearanceWithoutEquipment = BindBool("Appearance Panel", "Show Without Equipment", true, "見た目装備", "未装備部位にも表示", "実際の頭・胴・脚・ケープを装備していなくても、選択した見た目だけを表示します。");
            AppearanceX = BindFloat("Appearance Panel", "Position X", -120f, "見た目装備", "位置 X", "画面中央を基準にした見た目装備パネルのX位置。");
            AppearanceY = BindFloat("Appearance Panel", "Position Y", -220f, "見た目装備", "位置 Y", "画面中央を基準にした見た目装備パネルのY位置。");
            AppearanceScale = BindFloat("Appearance Panel", "Scale", 1f, "見た目装備", "サイズ", "見た目装備パネルのサイズ。正方形の基準サイズに対する倍率。", 0.5f, 2f);
            AppearancePreviewZoom = BindFloat("Appearance Panel", "Preview Zoom", 1.2f, "見た目装備", "プレビュー初期ズーム", "外観プレビューを開いたときの初期ズーム倍率。ゲーム中は右スティック／マウスホイールで変更できます。", 0.5f, 3f);
            AppearancePreviewModel = Instance.Config.Bind("Appearance Panel", "Preview Model", "バニラ", new ConfigDescription("見た目装備プレビューに表示するモデルを切り替えます。腰装備の座標プリセットとは独立しています。", new AcceptableValueList<string>("バニラ", "VRM"), new ConfigurationManagerAttributes { Category = "見た目装備", DispName = "プレビュー方式", DefaultValue = "バニラ" }));
            // A stored ヴァルキリー, which is outside the acceptable list, is mapped to バニラ.
            if (string.Equals(AppearancePreviewModel.Value, "ヴァルキリー", StringComparison.Ordinal)) AppearancePreviewModel.Value = "バニラ";
            // Bound outside the helpers, so RegisterDynamicLocalizedConfig adds it to the
            // translation lists and labels it at once.
            RegisterDynamicLocalizedConfig(AppearancePreviewModel, "見た目装備", "プレビュー方式", "見た目装備プレビューに表示するモデルを切り替えます。腰装備の座標プリセットとは独立しています。");
            // Switching the preview model clears the current preview.
            AppearancePreviewModel.SettingChanged += delegate { LanmelinAppearancePreview.Clear(); };
            AppearanceMouseMove = BindBool("Appearance Panel", "Mouse Move", true, "見た目装備", "マウスで移動", "見た目装備パネルをマウスでドラッグして移動できるようにします。");
            // Recycle placement and toggles live in the hidden Internal section. RecycleX,
            // RecycleY and RecycleScale still count as layout fields and travel with presets.
            ShowRecyclePanel = Instance.Config.Bind("Internal", "Recycle Panel Enabled", false, new ConfigDescription("Internal", null, new ConfigurationManagerAttributes { Browsable = false }));
            RecycleX = Instance.Config.Bind("Internal", "Recycle X", 120f, new ConfigDescription("Internal", null, new ConfigurationManagerAttributes { Browsable = false }));
            RecycleY = Instance.Config.Bind("Internal", "Recycle Y", -220f, new ConfigDescription("Internal", null, new ConfigurationManagerAttributes { Browsable = false }));
            RecycleScale = Instance.Config.Bind("Internal", "Recycle Scale", 0.9f, new ConfigDescription("Internal", null, new ConfigurationManagerAttributes { Browsable = false }));
            RecycleMouseMove = Instance.Config.Bind("Internal", "Recycle Mouse Move", false, new ConfigDescription("Internal", null, new ConfigurationManagerAttributes { Browsable = false }));
            // The return rate is the one visible recycle setting. It is limited to 0..100 and
            // registered for translation by hand.
            RecycleReturnRate = Instance.Config.Bind("Recycle", "Return Rate", 100, new ConfigDescription("リサイクル時にレシピ素材の何%を返すか。", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { Category = "リサイクル", DispName = "返還率", DefaultValue = 100 }));
            LocalizedConfigEntries.Add(RecycleReturnRate);
            LocalizedConfigMetadata[RecycleReturnRate] = Tuple.Create("リサイクル", "返還率", "リサイクル時にレシピ素材の何%を返すか。");
            RecycleRequireConfirmation = Instance.Config.Bind("Internal", "Recycle Require Confirmation", false, new ConfigDescription("Internal", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Runs on every start: a false value read from the file for these three toggles is
            // overwritten with true.
            if (!EquipmentMouseMove.Value) EquipmentMouseMove.Value = true;
            if (!UtilityMouseMove.Value) UtilityMouseMove.Value = true;
            if (!CapeMouseMove.Value) CapeMouseMove.Value = true;
            // Computed before any migration step raises LayoutPresetFormat, so later checks can
            // still tell whether this start began below format 16.
            bool legacyPresetFormat = LayoutPresetFormat.Value < 16;
            if (legacyPresetFormat)
            {
                // Each fix applies only while the value still equals the older default: cape scale
                // 1 becomes 0.82, and hotbar scales of 0.72 become 1. Mathf.Approximately is used
                // because stored floats may not compare exactly.
                if (Mathf.Approximately(CapeScale.Value, 1f)) CapeScale.Value = 0.82f;
                if (Mathf.Approximately(FoodHotbarScale.Value, 0.72f)) FoodHotbarScale.Value = 1f;
                if (Mathf.Approximately(MeadHotbarScale.Value, 0.72f)) MeadHotbarScale.Value = 1f;
                if (Mathf.Approximately(AmmoHotbarScale.Value, 0.72f)) AmmoHotbarScale.Value = 1f;
                if (Mathf.Approximately(CapeHotbarScale.Value, 0.72f)) CapeHotbarScale.Value = 1f;
            }
            // Steps run in order, and each raises LayoutPresetFormat and saves. A file at format 0
            // goes through all of them: rebuilt at 9, patched at 11 and 13, rebuilt again at 15
            // (which discards the patches from 11 and 13), and filled with missing keys at 16.
            if (LayoutPresetFormat.Value < 9)
            {
                LayoutPreset1.Value = BuildPreset1Layout();
                LayoutPreset2.Value = BuildPreset2Layout();
                LayoutPreset3.Value = BuildPreset3Layout(LayoutPreset3.Value);
                LayoutPresetFormat.Value = 9;
                Instance.Config.Save();
            }
            // These overrides replace keys in slots 1 and 2 only; slot 3 is left as it is.
            if (LayoutPresetFormat.Value < 11)
            {
                LayoutPreset1.Value = ApplyPresetOverrides(LayoutPreset1.Value, new System.Collections.Generic.Dictionary<string, float>
                {
                    { "AmmoHotbarScale", 0.75f }, { "AmmoHotbarX", 150f }, { "AmmoHotbarY", 120f }
                });
                LayoutPreset2.Value = ApplyPresetOverrides(LayoutPreset2.Value, new System.Collections.Generic.Dictionary<string, float>
                {
                    { "CapeHotbarScale", 0.75f }, { "CapeHotbarX", 230f }, { "CapeHotbarY", 870f },
                    { "FoodHotbarScale", 0.8f }, { "FoodHotbarX", 500f }, { "FoodHotbarY", 1000f },
                    { "AmmoHotbarScale", 0.9f }, { "AmmoHotbarX", 230f }, { "AmmoHotbarY", 930f },
                    { "MeadHotbarScale", 0.8f }, { "MeadHotbarX", 230f }, { "MeadHotbarY", 1000f }
                });
                LayoutPresetFormat.Value = 11;
                Instance.Config.Save();
            }
            // Only slot 1 is patched at this step.
            if (LayoutPresetFormat.Value < 13)
            {
                LayoutPreset1.Value = ApplyPresetOverrides(LayoutPreset1.Value, new System.Collections.Generic.Dictionary<string, float>
                {
                    { "CapeScale", 0.82f }, { "CapeX", 260f }, { "CapeY", -379f },
                    { "AmmoScale", 0.75f }, { "AmmoX", 703f }, { "AmmoY", -473f },
                    { "UtilityScale", 1f }, { "UtilityX", 154f }, { "UtilityY", -109f },
                    { "MeadHotbarScale", 0.75f }, { "MeadHotbarX", 240f }, { "MeadHotbarY", 890f }
                });
                LayoutPresetFormat.Value = 13;
                Instance.Config.Save();
            }
            // Rebuilds all three slots from built-in data.
            if (LayoutPresetFormat.Value < 15)
            {
                LayoutPreset1.Value = BuildPreset1Layout();
                LayoutPreset2.Value = BuildPreset2Layout();
                LayoutPreset3.Value = BuildPreset3Layout(LayoutPreset3.Value);
                LayoutPresetFormat.Value = 15;
                // Applies slot 1 to the live entries, so a config passing this step also has its
                // panels moved to the preset 1 layout.
                RestoreLayout(LayoutPreset1.Value);
                Instance.Config.Save();
            }
            // Adds the appearance and recycle keys only where a slot lacks them. The built-in
            // constants already contain these keys, so only preset strings without them gain
            // values.
            if (LayoutPresetFormat.Value < 16)
            {
                var missedUi = new System.Collections.Generic.Dictionary<string, float>
                {
                    { "AppearanceX", 0f }, { "AppearanceY", -260f }, { "AppearanceScale", 1.2f },
                    { "RecycleX", 260f }, { "RecycleY", -260f }, { "RecycleScale", 0.9f }
                };
                LayoutPreset1.Value = ApplyPresetDefaultsIfMissing(LayoutPreset1.Value, missedUi);
                LayoutPreset2.Value = ApplyPresetDefaultsIfMissing(LayoutPreset2.Value, missedUi);
                LayoutPreset3.Value = ApplyPresetDefaultsIfMissing(LayoutPreset3.Value, missedUi);
                LayoutPresetFormat.Value = 16;
                Instance.Config.Save();
            }
            // Position corrections after the migrations. A legacy config with the appearance panel
            // at (0, -260) is first moved to (-120, -220) and then, because legacyPresetFormat is
            // true, to (-205, -220). A current-format config at (0, -260) stops at (-120, -220). A
            // recycle panel at (260, -260) moves to (120, -220).
            if (Mathf.Approximately(AppearanceX.Value, 0f) && Mathf.Approximately(AppearanceY.Value, -260f))
            { AppearanceX.Value = -120f; AppearanceY.Value = -220f; }
            if (Mathf.Approximately(RecycleX.Value, 260f) && Mathf.Approximately(RecycleY.Value, -260f))
            { RecycleX.Value = 120f; RecycleY.Value = -220f; }
            if (legacyPresetFormat && Mathf.Approximately(AppearanceX.Value, -120f) && Mathf.Approximately(AppearanceY.Value, -220f))
            { AppearanceX.Value = -205f; AppearanceY.Value = -220f; }
            // Runs only when CoordinateFormatVersion is 2 and then sets it to 3, so later starts
            // skip it.
            MigrateV40CoordinatesBackToCanonical();
            SyncConfigManagerDefaultsToPreset1();   // Preset 1 becomes the slider baseline
            // Patching starts only after every entry is bound and migrated.
            Harmony = new Harmony(PluginGUID);
            Harmony.PatchAll();
            StartCoroutine(LanmelinOtherUtilityVisuals.InstallValkyrApplyPostfixWhenAvailable(Harmony));
            // Labels are localized once now and twice more by RefreshLanguageAfterStartup.
            RefreshLanguageCache();
            ApplyConfigManagerLocalization();
            StartCoroutine(RefreshLanguageAfterStartup());
            Log("Brinolix's Equipment Slots started (build347).");
        }

        /// <summary>
        /// For nine panels, converts format-2 coordinates to the current scheme and flips the Y
        /// sign of the appearance and recycle positions. It then converts the three preset strings
        /// the same way and sets the version to 3. A failed save is swallowed, so the in-memory
        /// values are still converted for this session.
        /// </summary>
        static void MigrateV40CoordinatesBackToCanonical()
        {
            if (CoordinateFormatVersion == null || CoordinateFormatVersion.Value != 2) return;
            MigrateV40PairBack(EquipmentX, EquipmentY, -650f, -250f);
            MigrateV40PairBack(UtilityX, UtilityY, -650f, -20f);
            MigrateV40PairBack(CapeX, CapeY, -650f, 210f);
            MigrateV40PairBack(MiscX, MiscY, -450f, -260f);
            MigrateV40PairBack(AmmoX, AmmoY, 300f, -260f);
            MigrateV40PairBack(SpecialX, SpecialY, -250f, -130f);
            MigrateV40PairBack(CoinX, CoinY, 420f, -130f);
            MigrateV40PairBack(FoodX, FoodY, -250f, 150f);
            MigrateV40PairBack(MeadX, MeadY, 150f, 150f);
            AppearanceY.Value = -AppearanceY.Value;
            RecycleY.Value = -RecycleY.Value;
            LayoutPreset1.Value = MigratePresetV40Back(LayoutPreset1.Value);
            LayoutPreset2.Value = MigratePresetV40Back(LayoutPreset2.Value);
            LayoutPreset3.Value = MigratePresetV40Back(LayoutPreset3.Value);
            CoordinateFormatVersion.Value = 3;
            try { Instance.Config.Save(); } catch {}
        }

        /// <summary>
        /// Reverses one pair against the given origin: X is shifted by defaultX and Y is mirrored
        /// around defaultY. With EquipmentX at -600 and EquipmentY at -300 and an origin of (-650,
        /// -250), X becomes -600 - (-650) = 50 and Y becomes -250 - (-300) = 50. A null entry
        /// leaves both untouched.
        /// </summary>
        static void MigrateV40PairBack(ConfigEntry<float> x, ConfigEntry<float> y, float defaultX, float defaultY)
        {
            if (x == null || y == null) return;
            x.Value = x.Value - defaultX;
            y.Value = defaultY - y.Value;
        }

        /// <summary>
        /// Preset form of the same conversion. Every value is parsed again as a float, so the
        /// result is joined from invariant-culture numbers sorted by key, and any pair with an
        /// unparsable value is dropped from the output. Null or empty data is returned as it is.
        /// </summary>
        static string MigratePresetV40Back(string data)
        {
            if (string.IsNullOrEmpty(data)) return data;
            var values = new System.Collections.Generic.Dictionary<string, float>(StringComparer.Ordinal);
            foreach (string pair in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equal = pair.IndexOf('=');
                float value;
                // HIP_ values are floats too, so they pass through this parse and come back
                // unchanged.
                if (equal > 0 && equal < pair.Length - 1 && float.TryParse(pair.Substring(equal + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) values[pair.Substring(0, equal)] = value;
            }
            MigratePresetV40PairBack(values, "EquipmentX", "EquipmentY", -650f, -250f);
            MigratePresetV40PairBack(values, "UtilityX", "UtilityY", -650f, -20f);
            MigratePresetV40PairBack(values, "CapeX", "CapeY", -650f, 210f);
            MigratePresetV40PairBack(values, "MiscX", "MiscY", -450f, -260f);
            MigratePresetV40PairBack(values, "AmmoX", "AmmoY", 300f, -260f);
            MigratePresetV40PairBack(values, "SpecialX", "SpecialY", -250f, -130f);
            MigratePresetV40PairBack(values, "CoinX", "CoinY", 420f, -130f);
            MigratePresetV40PairBack(values, "FoodX", "FoodY", -250f, 150f);
            MigratePresetV40PairBack(values, "MeadX", "MeadY", 150f, 150f);
            // A key is negated only when present, so a preset without AppearanceY gains no entry.
            if (values.ContainsKey("AppearanceY")) values["AppearanceY"] = -values["AppearanceY"];
            if (values.ContainsKey("RecycleY")) values["RecycleY"] = -values["RecycleY"];
            return string.Join(";", values.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
        }

        /// <summary>
        /// Converts only when both keys are present, so a preset holding just EquipmentX keeps it
        /// unchanged rather than shifting a single axis.
        /// </summary>
        static void MigratePresetV40PairBack(System.Collections.Generic.Dictionary<string, float> values, string xName, string yName, float defaultX, float defaultY)
        {
            float x, y;
            if (!values.TryGetValue(xName, out x) || !values.TryGetValue(yName, out y)) return;
            values[xName] = x - defaultX;
            values[yName] = defaultY - y;
        }
        /// <summary>
        /// Copies preset 1 values into the DefaultValue of each layout entry's
        /// ConfigurationManagerAttributes, which Configuration Manager offers as the reset value.
        /// The entry's own bound default and the file contents are unchanged. Fields with no key in
        /// preset 1 keep the default they were bound with.
        /// </summary>
        static void SyncConfigManagerDefaultsToPreset1()
        {
            if (string.IsNullOrEmpty(LayoutPreset1.Value)) return;
            var p1 = new System.Collections.Generic.Dictionary<string, float>(StringComparer.Ordinal);
            string[] pairs = LayoutPreset1.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length; i++)
            {
                int eq = pairs[i].IndexOf('=');
                if (eq <= 0 || eq >= pairs[i].Length - 1) continue;
                float v;
                if (float.TryParse(pairs[i].Substring(eq + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) p1[pairs[i].Substring(0, eq)] = v;
            }
            foreach (var field in GetLayoutFields())
            {
                float v;
                if (!p1.TryGetValue(field.Name, out v)) continue;
                var entry = field.GetValue(null) as ConfigEntry<float>;
                // Entries without tags are skipped, and only the first
                // ConfigurationManagerAttributes found among the tags is updated.
                if (entry == null || entry.Description == null || entry.Description.Tags == null) continue;
                foreach (object tag in entry.Description.Tags)
                {
                    var att = tag as ConfigurationManagerAttributes;
                    if (att != null) { att.DefaultValue = v; break; }
                }
            }
        }


        /// <summary>
        /// Resolves CachedLanguage to ja, en, de, fr or ko. An explicit DisplayLanguage choice
        /// wins. With 自動, or before DisplayLanguage is bound, the game's language is read by
        /// reflection, then from PlayerPrefs, and otherwise defaults to en. Every path sets
        /// LanguageCacheInitialized.
        /// </summary>
        static void RefreshLanguageCache()
        {
            string configured = DisplayLanguage == null ? "自動" : DisplayLanguage.Value;
            if (configured == "日本語") { CachedLanguage = "ja"; LanguageCacheInitialized = true; return; }
            if (configured == "English") { CachedLanguage = "en"; LanguageCacheInitialized = true; return; }
            if (configured == "Deutsch") { CachedLanguage = "de"; LanguageCacheInitialized = true; return; }
            if (configured == "Français") { CachedLanguage = "fr"; LanguageCacheInitialized = true; return; }
            if (configured == "한국어") { CachedLanguage = "ko"; LanguageCacheInitialized = true; return; }
            string raw = null;
            try
            {
                // The game's Localization type is reached by reflection; any exception in this
                // block leaves raw null and falls through to PlayerPrefs.
                Type localization = AccessTools.TypeByName("Localization");
                if (localization != null)
                {
                    // The singleton is looked up as a static property first, and as a static field
                    // when no property exists.
                    object instance = localization.GetProperty("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null, null) ??
                        localization.GetField("instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)?.GetValue(null);
                    var method = localization.GetMethod("GetSelectedLanguage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (method != null && instance != null) raw = method.Invoke(instance, null) as string;
                    // GetLanguage is tried only when GetSelectedLanguage is missing or returned
                    // nothing.
                    if (string.IsNullOrEmpty(raw))
                    {
                        var getter = localization.GetMethod("GetLanguage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        if (getter != null && instance != null) raw = getter.Invoke(instance, null) as string;
                    }
                }
            }
            catch { }
            // The PlayerPrefs language key is the fallback when reflection produced nothing; an
            // exception here also leaves raw empty.
            if (string.IsNullOrEmpty(raw))
                try { raw = PlayerPrefs.GetString("language", null); } catch { }
            // Matching is a case-insensitive substring test against English, native and Japanese
            // spellings, in the order Japanese, German, French, Korean. A raw value of Japanese
            // gives ja; Swedish matches nothing and gives en.
            if (!string.IsNullOrEmpty(raw))
            {
                if (raw.IndexOf("Japanese", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("日本語", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "ja";
                else if (raw.IndexOf("German", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("Deutsch", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("ドイツ", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "de";
                else if (raw.IndexOf("French", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("Français", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("フランス", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "fr";
                else if (raw.IndexOf("Korean", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("한국어", StringComparison.OrdinalIgnoreCase) >= 0 || raw.IndexOf("韓国", StringComparison.OrdinalIgnoreCase) >= 0) CachedLanguage = "ko";
                else CachedLanguage = "en";
            }
            else CachedLanguage = "en";
            LanguageCacheInitialized = true;
        }

        /// <summary>
        /// Runs language detection again after 0.25 and then 1.0 seconds of real time, so the
        /// labels follow the game's language even if it could not be read yet during Awake.
        /// Realtime waits are unaffected by Time.timeScale.
        /// </summary>
        IEnumerator RefreshLanguageAfterStartup()
        {
            yield return new WaitForSecondsRealtime(0.25f);
            RefreshLanguageCache(); ApplyConfigManagerLocalization();
            yield return new WaitForSecondsRealtime(0.75f);
            RefreshLanguageCache(); ApplyConfigManagerLocalization();
        }
        /// <summary>
        /// Forces a fresh resolution and a full relabel; RefreshLanguageCache sets the flag again
        /// before returning.
        /// </summary>
        internal static void RefreshConfigManagerLocalizationNow() { LanguageCacheInitialized=false; RefreshLanguageCache(); ApplyConfigManagerLocalization(); }
        /// <summary>
        /// Adds an entry bound elsewhere to the translation lists without adding it twice, replaces
        /// its metadata if it was already present, and relabels all entries at once. A null entry
        /// is ignored.
        /// </summary>
        internal static void RegisterDynamicLocalizedConfig(ConfigEntryBase entry, string category, string name, string description)
        {
            if (entry == null) return;
            if (!LocalizedConfigEntries.Contains(entry)) LocalizedConfigEntries.Add(entry);
            LocalizedConfigMetadata[entry] = Tuple.Create(category, name, description);
            ApplyConfigManagerLocalization();
        }
        /// <summary>
        /// The first call, or any call after the flag is cleared, refreshes the cache before
        /// returning.
        /// </summary>
        internal static string GetLanguageCode()
        {
            if (!LanguageCacheInitialized) RefreshLanguageCache();
            return CachedLanguage;
        }
        internal static bool IsEnglish() { return GetLanguageCode() == "en"; }
        /// <summary>
        /// Picks the label for the current language. ja returns the Japanese text and en returns
        /// the second argument. For de, fr and ko, a few fixed strings are translated here and
        /// everything else falls back to the second argument. ApplyConfigManagerLocalization passes
        /// a Translate* result as that argument, so for those languages the translation comes from
        /// the Translate* methods.
        /// </summary>
        static string ConfigText(string ja, string en)
        {
            string l=GetLanguageCode();
            if(l=="ja")return ja;
            if(l=="en")return en;
            if(ja=="表示言語")return l=="de"?"Anzeigesprache":l=="fr"?"Langue d'affichage":"표시 언어";
            if(ja=="重量制限解除")return l=="de"?"Gewichtslimit aufheben":l=="fr"?"Supprimer la limite de poids":"무게 제한 해제";
            if(ja=="所持重量の上限を解除します。ONにすると大量のアイテムを持っても重量超過になりません。OFFではValheim本来の重量計算を使用します。")return l=="de"?"Hebt das Traglastlimit auf. Bei EIN tritt auch bei sehr vielen Gegenständen keine Überlastung auf. Bei AUS wird Valheims normale Gewichtsberechnung verwendet.":l=="fr"?"Supprime la limite de poids transportable. ACTIVÉ permet de porter de nombreux objets sans être encombré. DÉSACTIVÉ utilise le calcul de poids normal de Valheim.":"소지 무게 제한을 해제합니다. 켜면 많은 아이템을 가지고 있어도 과중량 상태가 되지 않습니다. 끄면 Valheim의 기본 무게 계산을 사용합니다.";
            if(ja=="読み込み")return l=="de"?"Laden":l=="fr"?"Charger":"불러오기";
            if(ja=="保存")return l=="de"?"Speichern":l=="fr"?"Enregistrer":"저장";
            if(ja=="表示言語を選択します。自動ではValheimの言語に合わせます。")return l=="de"?"Wähle die Anzeigesprache. Automatisch wird die Valheim-Sprache verwendet.":l=="fr"?"Choisit la langue d'affichage. En automatique, la langue de Valheim est utilisée.":"표시 언어를 선택합니다. 자동은 Valheim의 언어를 따릅니다.";
            if(ja=="現在の配置を保存したり、保存済みの配置へ切り替えます。")return l=="de"?"Speichere die aktuelle Anordnung oder wechsle zu einer gespeicherten Anordnung.":l=="fr"?"Enregistre la disposition actuelle ou passe à une disposition sauvegardée.":"현재 배치를 저장하거나 저장된 배치로 전환합니다.";
            // The exact text プリセット is matched before the StartsWith branch, whose Substring(5)
            // would otherwise leave an empty number.
            if(ja=="プリセット")return l=="de"?"Voreinstellungen":l=="fr"?"Préréglages":"프리셋";
            // プリセット is five characters long, so Substring(5) is the number. For プリセット2 this gives
            // Préréglage 2 in French, 프리셋 2 in Korean and Voreinstellung2 in German.
            if(ja.StartsWith("プリセット")){string n=ja.Substring(5);return l=="de"?"Voreinstellung"+n:l=="fr"?"Préréglage "+n:"프리셋 "+n;}
            return en;
        }

        /// <summary>
        /// Maps a Japanese category to German, French or Korean, and to English for any other
        /// language code. Unknown categories, including any added without a case here, come back in
        /// Japanese.
        /// </summary>
        static string TranslateCategory(string ja)
        {
            switch (ja)
            {
                case "装備": return GetLanguageCode()=="de"?"Ausrüstung":GetLanguageCode()=="fr"?"Équipement":GetLanguageCode()=="ko"?"장비":"Equipment";
                case "ユーティリティ": return GetLanguageCode()=="de"?"Utility":GetLanguageCode()=="fr"?"Utilitaires":GetLanguageCode()=="ko"?"유틸리티":"Utility";
                case "マント": return GetLanguageCode()=="de"?"Umhang":GetLanguageCode()=="fr"?"Cape":GetLanguageCode()=="ko"?"망토":"Cape";
                case "アイテム説明": return GetLanguageCode()=="de"?"Gegenstandsbeschreibung":GetLanguageCode()=="fr"?"Description":GetLanguageCode()=="ko"?"아이템 설명":"Item Tooltip";
                case "食べ物": return GetLanguageCode()=="de"?"Essen":GetLanguageCode()=="fr"?"Nourriture":GetLanguageCode()=="ko"?"음식":"Food";
                case "蜂蜜酒": return GetLanguageCode()=="de"?"Met":GetLanguageCode()=="fr"?"Hydromel":GetLanguageCode()=="ko"?"미드":"Mead";
                case "その他": return GetLanguageCode()=="de"?"Sonstiges":GetLanguageCode()=="fr"?"Divers":GetLanguageCode()=="ko"?"기타":"Misc";
                case "矢弾": return GetLanguageCode()=="de"?"Munition":GetLanguageCode()=="fr"?"Munitions":GetLanguageCode()=="ko"?"화살/탄약":"Ammo";
                case "特殊": return GetLanguageCode()=="de"?"Spezial":GetLanguageCode()=="fr"?"Spécial":GetLanguageCode()=="ko"?"특수":"Special";
                case "コイン": return GetLanguageCode()=="de"?"Münzen":GetLanguageCode()=="fr"?"Pièces":GetLanguageCode()=="ko"?"코인":"Coin";
                case "インベントリ": return GetLanguageCode()=="de"?"Inventar":GetLanguageCode()=="fr"?"Inventaire":GetLanguageCode()=="ko"?"인벤토리":"Inventory";
                case "情報パネル": return GetLanguageCode()=="de"?"Info-Panel":GetLanguageCode()=="fr"?"Panneau d'information":GetLanguageCode()=="ko"?"정보 패널":"Info Panel";
                case "情報メニュー - スキル": return GetLanguageCode()=="de"?"Info-Menü - Fähigkeiten":GetLanguageCode()=="fr"?"Menu d’information - Compétences":GetLanguageCode()=="ko"?"정보 메뉴 - 스킬":"Info Menu - Skills";
                case "情報メニュー - トロフィー": return GetLanguageCode()=="de"?"Info-Menü - Trophäen":GetLanguageCode()=="fr"?"Menu d’information - Trophées":GetLanguageCode()=="ko"?"정보 메뉴 - 트로피":"Info Menu - Trophies";
                case "情報メニュー - カラス / 情報": return GetLanguageCode()=="de"?"Info-Menü - Rabe / Informationen":GetLanguageCode()=="fr"?"Menu d’information - Corbeau / Infos":GetLanguageCode()=="ko"?"정보 메뉴 - 까마귀 / 정보":"Info Menu - Raven / Stats";
                case "情報メニュー - 実績": return GetLanguageCode()=="de"?"Info-Menü - Erfolge":GetLanguageCode()=="fr"?"Menu d’information - Succès":GetLanguageCode()=="ko"?"정보 메뉴 - 업적":"Info Menu - Achievements";
                case "リサイクル": return GetLanguageCode()=="de"?"Recycling":GetLanguageCode()=="fr"?"Recyclage":GetLanguageCode()=="ko"?"재활용":"Recycle";
                case "クラフトウインドウ": return GetLanguageCode()=="de"?"Crafting-Fenster":GetLanguageCode()=="fr"?"Fenêtre de fabrication":GetLanguageCode()=="ko"?"제작 창":"Crafting Window";
                case "ケープキー": return GetLanguageCode()=="de"?"Umhang-Tasten":GetLanguageCode()=="fr"?"Touches de cape":GetLanguageCode()=="ko"?"망토 단축키":"Cape Hotkeys";
                case "食べ物キー": return GetLanguageCode()=="de"?"Essen-Tasten":GetLanguageCode()=="fr"?"Touches de nourriture":GetLanguageCode()=="ko"?"음식 단축키":"Food Hotkeys";
                case "ポーションキー": return GetLanguageCode()=="de"?"Met-Tasten":GetLanguageCode()=="fr"?"Touches d'hydromel":GetLanguageCode()=="ko"?"미드 단축키":"Mead Hotkeys";
                case "矢弾キー": return GetLanguageCode()=="de"?"Munition-Tasten":GetLanguageCode()=="fr"?"Touches de munitions":GetLanguageCode()=="ko"?"탄약 단축키":"Ammo Hotkeys";
                case "UI": return "UI";
                case "所持重量": return GetLanguageCode()=="de"?"Traglast":GetLanguageCode()=="fr"?"Poids transportable":GetLanguageCode()=="ko"?"소지 무게":"Carry Weight";
                case "デバッグ": return GetLanguageCode()=="de"?"Debug":GetLanguageCode()=="fr"?"Débogage":GetLanguageCode()=="ko"?"디버그":"Debug";
                case "見た目装備": return GetLanguageCode()=="de"?"Ausrüstungsoptik":GetLanguageCode()=="fr"?"Apparence de l’équipement":GetLanguageCode()=="ko"?"장비 외형":"Equipment Appearance";
                case "レイアウトプリセット": return GetLanguageCode()=="de"?"Layout-Voreinstellungen":GetLanguageCode()=="fr"?"Préréglages de disposition":GetLanguageCode()=="ko"?"레이아웃 프리셋":"Layout Presets";
                case "見た目装備 - 腰武器": return GetLanguageCode()=="de"?"Aussehen - Hüftwaffen":GetLanguageCode()=="fr"?"Apparence - Armes à la taille":GetLanguageCode()=="ko"?"외형 - 허리 무기":"Appearance - Hip Weapons";
                case "収納パネル": return GetLanguageCode()=="de"?"Lagerpanel":GetLanguageCode()=="fr"?"Panneau de stockage":GetLanguageCode()=="ko"?"보관함 패널":"Storage Panel";
                case "食べ物クイックバー": return GetLanguageCode()=="de"?"Essen-Schnellleiste":GetLanguageCode()=="fr"?"Barre rapide nourriture":GetLanguageCode()=="ko"?"음식 퀵바":"Food Hotbar";
                case "ミードクイックバー": return GetLanguageCode()=="de"?"Met-Schnellleiste":GetLanguageCode()=="fr"?"Barre rapide hydromel":GetLanguageCode()=="ko"?"미드 퀵바":"Mead Hotbar";
                case "矢弾クイックバー": return GetLanguageCode()=="de"?"Munition-Schnellleiste":GetLanguageCode()=="fr"?"Barre rapide munitions":GetLanguageCode()=="ko"?"탄약 퀵바":"Ammo Hotbar";
                case "ケープクイックバー": return GetLanguageCode()=="de"?"Umhang-Schnellleiste":GetLanguageCode()=="fr"?"Barre rapide cape":GetLanguageCode()=="ko"?"망토 퀵바":"Cape Hotbar";
            }
            return ja;
        }
        /// <summary>
        /// Translates a Japanese setting name. A name ending in " - " plus one of the seven
        /// hip-weapon suffixes keeps its prefix and swaps the suffix, so Sword - 回転 X (度) becomes
        /// Sword - Rotation X (degrees) in English. Exact names, prefix forms and numbered hotkey
        /// names follow; anything else is returned unchanged.
        /// </summary>
        static string TranslateName(string ja)
        {
            string l=GetLanguageCode(); string[] s={"サイズ","位置 X (cm)","位置 Y (cm)","位置 Z (cm)","回転 X (度)","回転 Y (度)","回転 Z (度)"}; string[] d={"Scale","Position X (cm)","Position Y (cm)","Position Z (cm)","Rotation X (degrees)","Rotation Y (degrees)","Rotation Z (degrees)"}; string[] de={"Größe","Position X (cm)","Position Y (cm)","Position Z (cm)","Drehung X (Grad)","Drehung Y (Grad)","Drehung Z (Grad)"}; string[] fr={"Taille","Position X (cm)","Position Y (cm)","Position Z (cm)","Rotation X (degrés)","Rotation Y (degrés)","Rotation Z (degrés)"}; string[] ko={"크기","위치 X (cm)","위치 Y (cm)","위치 Z (cm)","회전 X (도)","회전 Y (도)","회전 Z (도)"};
            for(int i=0;i<s.Length;i++){ string suffix=" - "+s[i]; if(ja.EndsWith(suffix,StringComparison.Ordinal)) return ja.Substring(0,ja.Length-suffix.Length)+" - "+(l=="de"?de[i]:l=="fr"?fr[i]:l=="ko"?ko[i]:d[i]); }
            if(ja=="位置 X") return l=="de"?"Position X":l=="fr"?"Position X":l=="ko"?"위치 X":"Position X";
            if(ja=="位置 Y") return l=="de"?"Position Y":l=="fr"?"Position Y":l=="ko"?"위치 Y":"Position Y";
            if(ja=="サイズ") return l=="de"?"Skalierung":l=="fr"?"Échelle":l=="ko"?"크기":"Scale";
            if(ja=="マウスで移動") return l=="de"?"Mit Maus verschieben":l=="fr"?"Déplacer avec la souris":l=="ko"?"마우스로 이동":"Mouse Move";
            if(ja=="MOD追加パネル背景") return l=="de"?"Zusätzliche Mod-Panelhintergründe":l=="fr"?"Arrière-plans des panneaux ajoutés par le mod":l=="ko"?"모드 추가 패널 배경":"Mod-added Panel Backgrounds";
            if(ja=="位置初期化済み") return l=="de"?"Position initialisiert":l=="fr"?"Position initialisée":l=="ko"?"위치 초기화됨":"Position Initialized";
            if(ja.StartsWith("サイズ - ")) return (l=="de"?"Größe - ":l=="fr"?"Taille - ":l=="ko"?"크기 - ":"Scale - ")+ja.Substring("サイズ - ".Length);
            if(ja.StartsWith("位置 X (cm) - ")) return (l=="de"?"Position X (cm) - ":l=="fr"?"Position X (cm) - ":l=="ko"?"위치 X (cm) - ":"Position X (cm) - ")+ja.Substring("位置 X (cm) - ".Length);
            if(ja.StartsWith("位置 Y (cm) - ")) return (l=="de"?"Position Y (cm) - ":l=="fr"?"Position Y (cm) - ":l=="ko"?"위치 Y (cm) - ":"Position Y (cm) - ")+ja.Substring("位置 Y (cm) - ".Length);
            if(ja.StartsWith("位置 Z (cm) - ")) return (l=="de"?"Position Z (cm) - ":l=="fr"?"Position Z (cm) - ":l=="ko"?"위치 Z (cm) - ":"Position Z (cm) - ")+ja.Substring("位置 Z (cm) - ".Length);
            if(ja.StartsWith("回転 X (度) - ")) return (l=="de"?"Drehung X (Grad) - ":l=="fr"?"Rotation X (degrés) - ":l=="ko"?"회전 X (도) - ":"Rotation X (degrees) - ")+ja.Substring("回転 X (度) - ".Length);
            if(ja.StartsWith("回転 Y (度) - ")) return (l=="de"?"Drehung Y (Grad) - ":l=="fr"?"Rotation Y (degrés) - ":l=="ko"?"회전 Y (도) - ":"Rotation Y (degrees) - ")+ja.Substring("回転 Y (度) - ".Length);
            if(ja.StartsWith("回転 Z (度) - ")) return (l=="de"?"Drehung Z (Grad) - ":l=="fr"?"Rotation Z (degrés) - ":l=="ko"?"회전 Z (도) - ":"Rotation Z (degrees) - ")+ja.Substring("回転 Z (度) - ".Length);
            if(ja=="デバッグログ") return l=="de"?"Debug-Protokoll":l=="fr"?"Journal de débogage":l=="ko"?"디버그 로그":"Debug Log";
            if(ja=="重量制限解除") return l=="de"?"Gewichtslimit aufheben":l=="fr"?"Supprimer la limite de poids":l=="ko"?"무게 제한 해제":"Remove Carry Weight Limit";
            if(ja=="表示") return l=="de"?"Anzeigen":l=="fr"?"Afficher":l=="ko"?"표시":"Show";
            if(ja=="未装備部位にも表示") return l=="de"?"Auch an nicht ausgerüsteten Körperteilen anzeigen":l=="fr"?"Afficher aussi sur les emplacements non équipés":l=="ko"?"장착하지 않은 부위에도 표시":"Show on Unequipped Slots";
            if(ja=="プレビュー初期ズーム") return l=="de"?"Vorschau-Startzoom":l=="fr"?"Zoom initial de l’aperçu":l=="ko"?"미리보기 초기 확대":"Preview Initial Zoom";
            // Prefix lengths include the space: ケープ and 食べ物 plus a space are four characters,
            // ポーション plus a space is six, and 矢弾 plus a space is three. So ケープ 1 becomes Cape 1 and
            // ポーション 3 becomes Mead 3 in English.
            if(ja.StartsWith("ケープ ")) return (l=="de"?"Umhang ":l=="fr"?"Cape ":l=="ko"?"망토 ":"Cape ")+ja.Substring(4);
            if(ja.StartsWith("食べ物 ")) return (l=="de"?"Essen ":l=="fr"?"Nourriture ":l=="ko"?"음식 ":"Food ")+ja.Substring(4);
            if(ja.StartsWith("ポーション ")) return (l=="de"?"Met ":l=="fr"?"Hydromel ":l=="ko"?"미드 ":"Mead ")+ja.Substring(6);
            if(ja.StartsWith("矢弾 ")) return (l=="de"?"Munition ":l=="fr"?"Munitions ":l=="ko"?"탄약 ":"Ammo ")+ja.Substring(3);
            return ja;
        }
        /// <summary>
        /// English goes to TranslateDescriptionEnglish. German, French and Korean use a dictionary
        /// built on each call with the values for the current language; numbered hotkey
        /// descriptions are handled by prefix after the lookup.
        /// </summary>
        static string TranslateDescription(string ja)
        {
            string l=GetLanguageCode(); if(l=="en")return TranslateDescriptionEnglish(ja);
            // The first block uses Add, which throws on a repeated key, while the later block
            // assigns through the indexer and overwrites. A new key that duplicates an existing
            // one must therefore use the indexer form.
            var map=new System.Collections.Generic.Dictionary<string,string>(StringComparer.Ordinal);
            map.Add("スキルウインドウ中央の領域をマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Fertigkeitenfenster durch Ziehen im mittleren Bereich zu verschieben.":l=="fr"?"Permet de déplacer la fenêtre des compétences en la faisant glisser depuis sa zone centrale.":"스킬 창 중앙 영역을 마우스로 드래그하여 이동할 수 있습니다.");
            map.Add("トロフィーウインドウ中央の領域をマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Trophäenfenster durch Ziehen im mittleren Bereich zu verschieben.":l=="fr"?"Permet de déplacer la fenêtre des trophées en la faisant glisser depuis sa zone centrale.":"트로피 창 중앙 영역을 마우스로 드래그하여 이동할 수 있습니다.");
            map.Add("統計・カラスの情報ウインドウ中央の領域をマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Statistik-/Raben-Informationsfenster durch Ziehen im mittleren Bereich zu verschieben.":l=="fr"?"Permet de déplacer la fenêtre des statistiques/informations du corbeau en la faisant glisser depuis sa zone centrale.":"통계/까마귀 정보 창 중앙 영역을 마우스로 드래그하여 이동할 수 있습니다.");
            map.Add("実績ウインドウ中央の領域をマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Erfolgsfenster durch Ziehen im mittleren Bereich zu verschieben.":l=="fr"?"Permet de déplacer la fenêtre des succès en la faisant glisser depuis sa zone centrale.":"업적 창 중앙 영역을 마우스로 드래그하여 이동할 수 있습니다.");
            map.Add("見た目装備パネルを表示します。",l=="de"?"Zeigt das Panel für Ausrüstungsoptik an.":l=="fr"?"Affiche le panneau d’apparence de l’équipement.":"장비 외형 패널을 표시합니다.");
            map.Add("実際の頭・胴・脚・ケープを装備していなくても、選択した見た目だけを表示します。",l=="de"?"Zeigt die ausgewählte Optik auch dann an, wenn Kopf-, Brust-, Bein- oder Umhangausrüstung nicht getragen wird.":l=="fr"?"Affiche l’apparence choisie même si aucun casque, torse, pantalon ou cape n’est équipé.":"머리, 몸통, 다리, 망토 장비를 실제로 착용하지 않아도 선택한 외형만 표시합니다.");
            map.Add("画面中央を基準にした見た目装備パネルのX位置。",l=="de"?"X-Position des Ausrüstungsoptik-Panels relativ zur Bildschirmmitte.":l=="fr"?"Position X du panneau d’apparence par rapport au centre de l’écran.":"화면 중앙 기준 장비 외형 패널의 X 위치입니다.");
            map.Add("画面中央を基準にした見た目装備パネルのY位置。",l=="de"?"Y-Position des Ausrüstungsoptik-Panels relativ zur Bildschirmmitte.":l=="fr"?"Position Y du panneau d’apparence par rapport au centre de l’écran.":"화면 중앙 기준 장비 외형 패널의 Y 위치입니다.");
            map.Add("見た目装備パネルのサイズ。正方形の基準サイズに対する倍率。",l=="de"?"Größe des Ausrüstungsoptik-Panels als Faktor der quadratischen Basisgröße.":l=="fr"?"Taille du panneau d’apparence, en facteur de sa taille carrée de référence.":"정사각형 기준 크기에 대한 장비 외형 패널 배율입니다.");
            map.Add("外観プレビューを開いたときの初期ズーム倍率。ゲーム中は右スティック／マウスホイールで変更できます。",l=="de"?"Anfänglicher Zoom beim Öffnen der Vorschau. Im Spiel mit rechtem Stick oder Mausrad änderbar.":l=="fr"?"Zoom initial à l’ouverture de l’aperçu. Modifiable en jeu avec le stick droit ou la molette.":"미리보기를 열 때의 초기 확대 배율입니다. 게임 중 오른쪽 스틱이나 마우스 휠로 변경할 수 있습니다.");
            map.Add("見た目装備パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Ausrüstungsoptik-Panel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau d’apparence avec la souris.":"마우스로 장비 외형 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("腰に表示するこの武器の見た目サイズ倍率。",l=="de"?"Skalierungsfaktor für die Darstellung dieser Waffe an der Hüfte.":l=="fr"?"Facteur d’échelle visuelle de cette arme affichée à la taille.":"허리에 표시되는 무기의 외형 크기 배율입니다.");
            map.Add("腰の取り付け基準点からのローカル位置オフセット（cm）。",l=="de"?"Lokaler Positionsversatz in cm relativ zum Befestigungspunkt an der Hüfte.":l=="fr"?"Décalage de position local en cm depuis le point d’attache à la taille.":"허리 부착 기준점에서의 로컬 위치 오프셋(cm)입니다.");
            map.Add("腰に表示する武器のローカル回転X（度）。",l=="de"?"Lokale X-Drehung der an der Hüfte angezeigten Waffe in Grad.":l=="fr"?"Rotation locale X de l’arme affichée à la taille, en degrés.":"허리에 표시되는 무기의 로컬 X 회전(도)입니다.");
            map.Add("腰に表示する武器のローカル回転Y（度）。",l=="de"?"Lokale Y-Drehung der an der Hüfte angezeigten Waffe in Grad.":l=="fr"?"Rotation locale Y de l’arme affichée à la taille, en degrés.":"허리에 표시되는 무기의 로컬 Y 회전(도)입니다.");
            map.Add("腰に表示する武器のローカル回転Z（度）。",l=="de"?"Lokale Z-Drehung der an der Hüfte angezeigten Waffe in Grad.":l=="fr"?"Rotation locale Z de l’arme affichée à la taille, en degrés.":"허리에 표시되는 무기의 로컬 Z 회전(도)입니다.");
            map.Add("収納パネルのX位置。自動設定後はこの座標を基準に固定します。",l=="de"?"X-Position des Lagerpanels. Nach der Initialisierung bleibt diese Position erhalten.":l=="fr"?"Position X du panneau de stockage. Après l'initialisation, cette position reste fixe.":"보관함 패널의 X 위치입니다. 초기화 후 이 위치를 기준으로 고정됩니다.");
            map.Add("収納パネルのY位置。自動設定後はこの座標を基準に固定します。",l=="de"?"Y-Position des Lagerpanels. Nach der Initialisierung bleibt diese Position erhalten.":l=="fr"?"Position Y du panneau de stockage. Après l'initialisation, cette position reste fixe.":"보관함 패널의 Y 위치입니다. 초기화 후 이 위치를 기준으로 고정됩니다.");
            map.Add("収納パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Lagerpanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau de stockage avec la souris.":"마우스로 보관함 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("収納パネルの初期位置が保存済みかどうか。",l=="de"?"Gibt an, ob die Startposition des Lagerpanels gespeichert wurde.":l=="fr"?"Indique si la position initiale du panneau de stockage a été enregistrée.":"보관함 패널의 초기 위치가 저장되었는지 여부입니다.");
            map.Add("装備パネルのX位置。",l=="de"?"X-Position des Ausrüstungspanels.":l=="fr"?"Position X du panneau d'équipement.":"장비 패널의 X 위치입니다.");
            map.Add("装備パネルのY位置。",l=="de"?"Y-Position des Ausrüstungspanels.":l=="fr"?"Position Y du panneau d'équipement.":"장비 패널의 Y 위치입니다.");
            map.Add("装備パネルのサイズ。",l=="de"?"Skalierung des Ausrüstungspanels.":l=="fr"?"Échelle du panneau d'équipement.":"장비 패널의 크기입니다.");
            map.Add("装備パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Ausrüstungspanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau d'équipement avec la souris.":"마우스로 장비 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("ユーティリティパネルのX位置。",l=="de"?"X-Position des Utility-Panels.":l=="fr"?"Position X du panneau utilitaire.":"유틸리티 패널의 X 위치입니다.");
            map.Add("ユーティリティパネルのY位置。",l=="de"?"Y-Position des Utility-Panels.":l=="fr"?"Position Y du panneau utilitaire.":"유틸리티 패널의 Y 위치입니다.");
            map.Add("ユーティリティパネルのサイズ。",l=="de"?"Skalierung des Utility-Panels.":l=="fr"?"Échelle du panneau utilitaire.":"유틸리티 패널의 크기입니다.");
            map.Add("ユーティリティパネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Utility-Panel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau utilitaire avec la souris.":"마우스로 유틸리티 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("マントパネルのX位置。",l=="de"?"X-Position des Umhangpanels.":l=="fr"?"Position X du panneau de cape.":"망토 패널의 X 위치입니다.");
            map.Add("マントパネルのY位置。",l=="de"?"Y-Position des Umhangpanels.":l=="fr"?"Position Y du panneau de cape.":"망토 패널의 Y 위치입니다.");
            map.Add("マントパネルのサイズ。",l=="de"?"Skalierung des Umhangpanels.":l=="fr"?"Échelle du panneau de cape.":"망토 패널의 크기입니다.");
            map.Add("マントパネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Umhangpanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau de cape avec la souris.":"마우스로 망토 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("アイテム説明のX位置。",l=="de"?"X-Position der Gegenstandsbeschreibung.":l=="fr"?"Position X de l'infobulle.":"아이템 설명의 X 위치입니다.");
            map.Add("アイテム説明のY位置。",l=="de"?"Y-Position der Gegenstandsbeschreibung.":l=="fr"?"Position Y de l'infobulle.":"아이템 설명의 Y 위치입니다.");
            map.Add("食べ物パネルのX位置。",l=="de"?"X-Position des Essenspanels.":l=="fr"?"Position X du panneau de nourriture.":"음식 패널의 X 위치입니다.");
            map.Add("食べ物パネルのY位置。",l=="de"?"Y-Position des Essenspanels.":l=="fr"?"Position Y du panneau de nourriture.":"음식 패널의 Y 위치입니다.");
            map.Add("食べ物パネルのサイズ。",l=="de"?"Skalierung des Essenspanels.":l=="fr"?"Échelle du panneau de nourriture.":"음식 패널의 크기입니다.");
            map.Add("食べ物パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Essenspanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau de nourriture avec la souris.":"마우스로 음식 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("蜂蜜酒パネルのX位置。",l=="de"?"X-Position des Metpanels.":l=="fr"?"Position X du panneau d'hydromel.":"미드 패널의 X 위치입니다.");
            map.Add("蜂蜜酒パネルのY位置。",l=="de"?"Y-Position des Metpanels.":l=="fr"?"Position Y du panneau d'hydromel.":"미드 패널의 Y 위치입니다.");
            map.Add("蜂蜜酒パネルのサイズ。",l=="de"?"Skalierung des Metpanels.":l=="fr"?"Échelle du panneau d'hydromel.":"미드 패널의 크기입니다.");
            map.Add("蜂蜜酒パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Metpanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau d'hydromel avec la souris.":"마우스로 미드 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("その他パネルのX位置。",l=="de"?"X-Position des Sonstiges-Panels.":l=="fr"?"Position X du panneau divers.":"기타 패널의 X 위치입니다.");
            map.Add("その他パネルのY位置。",l=="de"?"Y-Position des Sonstiges-Panels.":l=="fr"?"Position Y du panneau divers.":"기타 패널의 Y 위치입니다.");
            map.Add("その他パネルのサイズ。",l=="de"?"Skalierung des Sonstiges-Panels.":l=="fr"?"Échelle du panneau divers.":"기타 패널의 크기입니다.");
            map.Add("その他パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Sonstiges-Panel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau divers avec la souris.":"마우스로 기타 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("矢弾パネルのX位置。",l=="de"?"X-Position des Munitionspanels.":l=="fr"?"Position X du panneau de munitions.":"탄약 패널의 X 위치입니다.");
            map.Add("矢弾パネルのY位置。",l=="de"?"Y-Position des Munitionspanels.":l=="fr"?"Position Y du panneau de munitions.":"탄약 패널의 Y 위치입니다.");
            map.Add("矢弾パネルのサイズ。",l=="de"?"Skalierung des Munitionspanels.":l=="fr"?"Échelle du panneau de munitions.":"탄약 패널의 크기입니다.");
            map.Add("矢弾パネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Munitionspanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau de munitions avec la souris.":"마우스로 탄약 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("鍵やライトなどの特殊アイテムパネルのX位置。",l=="de"?"X-Position des Panels für Spezialgegenstände wie Schlüssel und Lichter.":l=="fr"?"Position X du panneau des objets spéciaux comme les clés et les lumières.":"열쇠나 조명 등의 특수 아이템 패널 X 위치입니다.");
            map.Add("鍵やライトなどの特殊アイテムパネルのY位置。",l=="de"?"Y-Position des Panels für Spezialgegenstände wie Schlüssel und Lichter.":l=="fr"?"Position Y du panneau des objets spéciaux comme les clés et les lumières.":"열쇠나 조명 등의 특수 아이템 패널 Y 위치입니다.");
            map.Add("特殊アイテムパネルのサイズ。",l=="de"?"Skalierung des Spezialgegenstände-Panels.":l=="fr"?"Échelle du panneau des objets spéciaux.":"특수 아이템 패널의 크기입니다.");
            map.Add("特殊アイテムパネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Spezialgegenstände-Panel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau des objets spéciaux avec la souris.":"마우스로 특수 아이템 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("コインパネルのX位置。",l=="de"?"X-Position des Münzpanels.":l=="fr"?"Position X du panneau de pièces.":"코인 패널의 X 위치입니다.");
            map.Add("コインパネルのY位置。",l=="de"?"Y-Position des Münzpanels.":l=="fr"?"Position Y du panneau de pièces.":"코인 패널의 Y 위치입니다.");
            map.Add("コインパネルのサイズ。",l=="de"?"Skalierung des Münzpanels.":l=="fr"?"Échelle du panneau de pièces.":"코인 패널의 크기입니다.");
            map.Add("コインパネルをマウスでドラッグして移動できるようにします。",l=="de"?"Erlaubt, das Münzpanel mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau de pièces avec la souris.":"마우스로 코인 패널을 드래그하여 이동할 수 있습니다.");
            map.Add("食べ物クイックバーの左上からのX位置。",l=="de"?"X-Position der Essen-Schnellleiste.":l=="fr"?"Position X de la barre rapide de nourriture.":"음식 퀵바의 왼쪽 위 기준 X 위치입니다.");
            map.Add("食べ物クイックバーの左上からのY位置。",l=="de"?"Y-Position der Essen-Schnellleiste.":l=="fr"?"Position Y de la barre rapide de nourriture.":"음식 퀵바의 왼쪽 위 기준 Y 위치입니다.");
            map.Add("食べ物クイックバーのサイズ。",l=="de"?"Skalierung der Essen-Schnellleiste.":l=="fr"?"Échelle de la barre rapide de nourriture.":"음식 퀵바의 크기입니다.");
            map.Add("ミードクイックバーの左上からのX位置。",l=="de"?"X-Position der Met-Schnellleiste.":l=="fr"?"Position X de la barre rapide d'hydromel.":"미드 퀵바의 왼쪽 위 기준 X 위치입니다.");
            map.Add("ミードクイックバーの上端からのY位置。",l=="de"?"Y-Position der Met-Schnellleiste.":l=="fr"?"Position Y depuis le haut de la barre rapide d'hydromel.":"미드 퀵바의 위쪽 기준 Y 위치입니다.");
            map.Add("ミードクイックバーのサイズ。",l=="de"?"Skalierung der Met-Schnellleiste.":l=="fr"?"Échelle de la barre rapide d'hydromel.":"미드 퀵바의 크기입니다.");
            map.Add("矢弾クイックバーの左上からのX位置。",l=="de"?"X-Position der Munitions-Schnellleiste.":l=="fr"?"Position X de la barre rapide de munitions.":"탄약 퀵바의 왼쪽 위 기준 X 위치입니다.");
            map.Add("矢弾クイックバーの左上からのY位置。",l=="de"?"Y-Position der Munitions-Schnellleiste.":l=="fr"?"Position Y de la barre rapide de munitions.":"탄약 퀵바의 왼쪽 위 기준 Y 위치입니다.");
            map.Add("矢弾クイックバーのサイズ。",l=="de"?"Skalierung der Munitions-Schnellleiste.":l=="fr"?"Échelle de la barre rapide de munitions.":"탄약 퀵바의 크기입니다.");
            map.Add("ケープクイックバーの左上からのX位置。",l=="de"?"X-Position der Umhang-Schnellleiste.":l=="fr"?"Position X de la barre rapide de cape.":"망토 퀵바의 왼쪽 위 기준 X 위치입니다.");
            map.Add("ケープクイックバーの左上からのY位置。",l=="de"?"Y-Position der Umhang-Schnellleiste.":l=="fr"?"Position Y de la barre rapide de cape.":"망토 퀵바의 왼쪽 위 기준 Y 위치입니다.");
            map.Add("ケープクイックバーのサイズ。",l=="de"?"Skalierung der Umhang-Schnellleiste.":l=="fr"?"Échelle de la barre rapide de cape.":"망토 퀵바의 크기입니다.");
            map.Add("現在の配置を保存したり、保存済みの配置へ切り替えます。",l=="de"?"Speichert die aktuelle Anordnung oder wechselt zu einer gespeicherten Anordnung.":l=="fr"?"Enregistre la disposition actuelle ou passe à une disposition sauvegardée.":"현재 배치를 저장하거나 저장된 배치로 전환합니다.");
            map.Add("MODが追加する装備スロットの背面・見出し背景・見た目/リサイクルパネルの背面を表示します。OFFではこれらのMOD追加背景を非表示にします。バニラのインベントリ/情報/クラフトウィンドウ自体の背景は対象外です。",l=="de"?"Zeigt die vom Mod hinzugefügten Hintergründe für Ausrüstungsslots, Überschriften sowie Aussehen- und Recycling-Panels. AUS blendet diese Mod-Hintergründe aus. Die originalen Hintergründe der Vanilla-Fenster bleiben unverändert.":l=="fr"?"Affiche les fonds ajoutés par le mod derrière les emplacements d’équipement, leurs en-têtes et les panneaux Apparence/Recyclage. DÉSACTIVÉ les masque. Les fonds originaux des fenêtres vanilla ne sont pas modifiés.":"모드가 추가한 장비 슬롯, 제목 표시줄, 외형/재활용 패널 배경을 표시합니다. 끄면 모드 추가 배경만 숨깁니다. 바닐라 창 자체의 배경은 변경하지 않습니다.");
            map.Add("所持重量の上限を解除します。ONにすると大量のアイテムを持っても重量超過になりません。OFFではValheim本来の重量計算を使用します。",l=="de"?"Hebt das Traglastlimit auf. Bei EIN tritt auch bei sehr vielen Gegenständen keine Überlastung auf. Bei AUS wird Valheims normale Gewichtsberechnung verwendet.":l=="fr"?"Supprime la limite de poids transportable. ACTIVÉ permet de porter de nombreux objets sans être encombré. DÉSACTIVÉ utilise le calcul de poids normal de Valheim.":"소지 무게 제한을 해제합니다. 켜면 많은 아이템을 가지고 있어도 과중량 상태가 되지 않습니다. 끄면 Valheim의 기본 무게 계산을 사용합니다.");
            map.Add("診断ログを有効にします。",l=="de"?"Aktiviert Diagnoseprotokolle.":l=="fr"?"Active les journaux de diagnostic.":"진단 로그를 활성화합니다.");
            map["インベントリのX位置。"]=l=="de"?"X-Position des Inventars.":l=="fr"?"Position X de l'inventaire.":l=="ko"?"인벤토리 X 위치입니다.":"Inventory X position.";
            map["インベントリのY位置。"]=l=="de"?"Y-Position des Inventars.":l=="fr"?"Position Y de l'inventaire.":l=="ko"?"인벤토리 Y 위치입니다.":"Inventory Y position.";
            map["インベントリを上部からマウスでドラッグして移動できるようにします。"]=l=="de"?"Erlaubt, das Inventar am oberen Bereich mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer l'inventaire en le faisant glisser depuis le haut avec la souris.":l=="ko"?"인벤토리 상단을 마우스로 드래그하여 이동할 수 있습니다.":"Allows the inventory to be moved by dragging from the top with the mouse.";
            map["情報パネルのX位置。"]=l=="de"?"X-Position des Info-Panels.":l=="fr"?"Position X du panneau d'information.":l=="ko"?"정보 패널 X 위치입니다.":"Info Panel X position.";
            map["情報パネルのY位置。"]=l=="de"?"Y-Position des Info-Panels.":l=="fr"?"Position Y du panneau d'information.":l=="ko"?"정보 패널 Y 위치입니다.":"Info Panel Y position.";
            map["情報パネルを上部からマウスでドラッグして移動できるようにします。"]=l=="de"?"Erlaubt, das Info-Panel am oberen Bereich mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer le panneau d'information en le faisant glisser depuis le haut avec la souris.":l=="ko"?"정보 패널 상단을 마우스로 드래그하여 이동할 수 있습니다.":"Allows the Info Panel to be moved by dragging from the top with the mouse.";
            map["クラフトウインドウのX位置。"]=l=="de"?"X-Position des Crafting-Fensters.":l=="fr"?"Position X de la fenêtre de fabrication.":l=="ko"?"제작 창 X 위치입니다.":"Crafting Window X position.";
            map["クラフトウインドウのY位置。"]=l=="de"?"Y-Position des Crafting-Fensters.":l=="fr"?"Position Y de la fenêtre de fabrication.":l=="ko"?"제작 창 Y 위치입니다.":"Crafting Window Y position.";
            map["クラフトウインドウを上部からマウスでドラッグして移動できるようにします。"]=l=="de"?"Erlaubt, das Crafting-Fenster am oberen Bereich mit der Maus zu verschieben.":l=="fr"?"Permet de déplacer la fenêtre de fabrication en la faisant glisser depuis le haut avec la souris.":l=="ko"?"제작 창 상단을 마우스로 드래그하여 이동할 수 있습니다.":"Allows the Crafting Window to be moved by dragging from the top with the mouse.";
            // Descriptions missing from the dictionary fall through to the slot-prefix forms and
            // otherwise come back in Japanese.
            string text; if(map.TryGetValue(ja,out text)) return text;
            if(ja.StartsWith("ケープスロット"))return(l=="de"?"Umhang-Slot ":l=="fr"?"Utiliser l'emplacement de cape ":"망토 슬롯 ")+ja.Substring(7).TrimEnd('。')+(l=="fr"?".":l=="de"?"":" 사용");
            if(ja.StartsWith("食べ物スロット"))return(l=="de"?"Essen-Slot ":l=="fr"?"Utiliser l'emplacement de nourriture ":"음식 슬롯 ")+ja.Substring(7).TrimEnd('。')+(l=="fr"?".":l=="de"?"":" 사용");
            if(ja.StartsWith("ポーションスロット"))return(l=="de"?"Met-Slot ":l=="fr"?"Utiliser l'emplacement d'hydromel ":"미드 슬롯 ")+ja.Substring(9).TrimEnd('。')+(l=="fr"?".":l=="de"?"":" 사용");
            if(ja.StartsWith("矢弾スロット"))return(l=="de"?"Munitions-Slot ":l=="fr"?"Utiliser l'emplacement de munitions ":"탄약 슬롯 ")+ja.Substring(6).TrimEnd('。')+(l=="fr"?".":l=="de"?"":" 사용");
            return ja;
        }

        /// <summary>
        /// Exact-match English table. Slot-description prefixes are handled last, and any other
        /// text is returned in Japanese.
        /// </summary>
        static string TranslateDescriptionEnglish(string ja)
        {
            if(ja=="見た目装備パネルを表示します。")return"Show the Appearance panel.";
            if(ja=="実際の頭・胴・脚・ケープを装備していなくても、選択した見た目だけを表示します。")return"Show the selected appearance even when the corresponding head, chest, legs, or cape item is not equipped.";
            if(ja=="画面中央を基準にした見た目装備パネルのX位置。")return"Appearance panel X position relative to the center of the screen.";
            if(ja=="画面中央を基準にした見た目装備パネルのY位置。")return"Appearance panel Y position relative to the center of the screen.";
            if(ja=="見た目装備パネルのサイズ。正方形の基準サイズに対する倍率。")return"Appearance panel size as a multiplier of its square base size.";
            if(ja=="外観プレビューを開いたときの初期ズーム倍率。ゲーム中は右スティック／マウスホイールで変更できます。")return"Initial zoom when opening the appearance preview. Can be adjusted in-game with the right stick or mouse wheel.";
            if(ja=="見た目装備パネルをマウスでドラッグして移動できるようにします。")return"Allows the Appearance panel to be moved by dragging with the mouse.";
            if(ja=="腰に表示するこの武器の見た目サイズ倍率。")return"Visual scale multiplier for this weapon when displayed at the hip.";
            if(ja=="腰の取り付け基準点からのローカル位置オフセット（cm）。")return"Local position offset in centimetres from the hip attachment anchor.";
            if(ja=="腰に表示する武器のローカル回転X（度）。")return"Local X rotation in degrees for the weapon displayed at the hip.";
            if(ja=="腰に表示する武器のローカル回転Y（度）。")return"Local Y rotation in degrees for the weapon displayed at the hip.";
            if(ja=="腰に表示する武器のローカル回転Z（度）。")return"Local Z rotation in degrees for the weapon displayed at the hip.";
            if(ja=="収納パネルのX位置。自動設定後はこの座標を基準に固定します。")return"Storage panel X position. The saved position is kept fixed after initialization.";
            if(ja=="収納パネルのY位置。自動設定後はこの座標を基準に固定します。")return"Storage panel Y position. The saved position is kept fixed after initialization.";
            if(ja=="収納パネルをマウスでドラッグして移動できるようにします。")return"Allows the storage panel to be moved by dragging with the mouse.";
            if(ja=="収納パネルの初期位置が保存済みかどうか。")return"Whether the storage panel's initial position has been saved.";
            if(ja=="装備パネルのX位置。")return"Equipment panel X position.";
            if(ja=="装備パネルのY位置。")return"Equipment panel Y position.";
            if(ja=="装備パネルのサイズ。")return"Equipment panel scale.";
            if(ja=="装備パネルをマウスでドラッグして移動できるようにします。")return"Allows the equipment panel to be moved by dragging with the mouse.";
            if(ja=="ユーティリティパネルのX位置。")return"Utility panel X position.";
            if(ja=="ユーティリティパネルのY位置。")return"Utility panel Y position.";
            if(ja=="ユーティリティパネルのサイズ。")return"Utility panel scale.";
            if(ja=="ユーティリティパネルをマウスでドラッグして移動できるようにします。")return"Allows the utility panel to be moved by dragging with the mouse.";
            if(ja=="マントパネルのX位置。")return"Cape panel X position.";
            if(ja=="マントパネルのY位置。")return"Cape panel Y position.";
            if(ja=="マントパネルのサイズ。")return"Cape panel scale.";
            if(ja=="マントパネルをマウスでドラッグして移動できるようにします。")return"Allows the cape panel to be moved by dragging with the mouse.";
            if(ja=="アイテム説明のX位置。")return"Item tooltip X position.";
            if(ja=="アイテム説明のY位置。")return"Item tooltip Y position.";
            if(ja=="食べ物パネルのX位置。")return"Food panel X position.";
            if(ja=="食べ物パネルのY位置。")return"Food panel Y position.";
            if(ja=="食べ物パネルのサイズ。")return"Food panel scale.";
            if(ja=="食べ物パネルをマウスでドラッグして移動できるようにします。")return"Allows the food panel to be moved by dragging with the mouse.";
            if(ja=="蜂蜜酒パネルのX位置。")return"Mead panel X position.";
            if(ja=="蜂蜜酒パネルのY位置。")return"Mead panel Y position.";
            if(ja=="蜂蜜酒パネルのサイズ。")return"Mead panel scale.";
            if(ja=="蜂蜜酒パネルをマウスでドラッグして移動できるようにします。")return"Allows the mead panel to be moved by dragging with the mouse.";
            if(ja=="その他パネルのX位置。")return"Misc panel X position.";
            if(ja=="その他パネルのY位置。")return"Misc panel Y position.";
            if(ja=="その他パネルのサイズ。")return"Misc panel scale.";
            if(ja=="その他パネルをマウスでドラッグして移動できるようにします。")return"Allows the misc panel to be moved by dragging with the mouse.";
            if(ja=="矢弾パネルのX位置。")return"Ammo panel X position.";
            if(ja=="矢弾パネルのY位置。")return"Ammo panel Y position.";
            if(ja=="インベントリのX位置。")return"Inventory X position.";
            if(ja=="インベントリのY位置。")return"Inventory Y position.";
            if(ja=="インベントリを上部からマウスでドラッグして移動できるようにします。")return"Allows the inventory to be moved by dragging from the top with the mouse.";
            if(ja=="情報パネルのX位置。")return"Info Panel X position.";
            if(ja=="情報パネルのY位置。")return"Info Panel Y position.";
            if(ja=="情報パネルを上部からマウスでドラッグして移動できるようにします。")return"Allows the Info Panel to be moved by dragging from the top with the mouse.";
            if(ja=="スキルウインドウ中央の領域をマウスでドラッグして移動できるようにします。")return"Allows the Skills window to be moved by dragging its central area with the mouse.";
            if(ja=="トロフィーウインドウ中央の領域をマウスでドラッグして移動できるようにします。")return"Allows the Trophies window to be moved by dragging its central area with the mouse.";
            if(ja=="統計・カラスの情報ウインドウ中央の領域をマウスでドラッグして移動できるようにします。")return"Allows the Statistics/Raven information window to be moved by dragging its central area with the mouse.";
            if(ja=="実績ウインドウ中央の領域をマウスでドラッグして移動できるようにします。")return"Allows the Achievements window to be moved by dragging its central area with the mouse.";
            if(ja=="クラフトウインドウのX位置。")return"Crafting Window X position.";
            if(ja=="クラフトウインドウのY位置。")return"Crafting Window Y position.";
            if(ja=="クラフトウインドウを上部からマウスでドラッグして移動できるようにします。")return"Allows the Crafting Window to be moved by dragging from the top with the mouse.";
            if(ja=="矢弾パネルのサイズ。")return"Ammo panel scale.";
            if(ja=="矢弾パネルをマウスでドラッグして移動できるようにします。")return"Allows the ammo panel to be moved by dragging with the mouse.";
            if(ja=="鍵やライトなどの特殊アイテムパネルのX位置。")return"Special-item panel X position.";
            if(ja=="鍵やライトなどの特殊アイテムパネルのY位置。")return"Special-item panel Y position.";
            if(ja=="特殊アイテムパネルのサイズ。")return"Special-item panel scale.";
            if(ja=="特殊アイテムパネルをマウスでドラッグして移動できるようにします。")return"Allows the special-item panel to be moved by dragging with the mouse.";
            if(ja=="コインパネルのX位置。")return"Coin panel X position.";
            if(ja=="コインパネルのY位置。")return"Coin panel Y position.";
            if(ja=="コインパネルのサイズ。")return"Coin panel scale.";
            if(ja=="コインパネルをマウスでドラッグして移動できるようにします。")return"Allows the coin panel to be moved by dragging with the mouse.";
            if(ja=="食べ物クイックバーの左上からのX位置。")return"Food hotbar X position.";
            if(ja=="食べ物クイックバーの左上からのY位置。")return"Food hotbar Y position.";
            if(ja=="食べ物クイックバーのサイズ。")return"Food hotbar scale.";
            if(ja=="ミードクイックバーの左上からのX位置。")return"Mead hotbar X position.";
            if(ja=="ミードクイックバーの上端からのY位置。")return"Mead hotbar Y position.";
            if(ja=="ミードクイックバーのサイズ。")return"Mead hotbar scale.";
            if(ja=="矢弾クイックバーの左上からのX位置。")return"Ammo hotbar X position.";
            if(ja=="矢弾クイックバーの左上からのY位置。")return"Ammo hotbar Y position.";
            if(ja=="矢弾クイックバーのサイズ。")return"Ammo hotbar scale.";
            if(ja=="ケープクイックバーの左上からのX位置。")return"Cape hotbar X position.";
            if(ja=="ケープクイックバーの左上からのY位置。")return"Cape hotbar Y position.";
            if(ja=="ケープクイックバーのサイズ。")return"Cape hotbar scale.";
            if(ja=="現在の配置を保存したり、保存済みの配置へ切り替えます。")return"Save the current layout or switch to a saved layout.";
            if(ja=="MODが追加する装備スロットの背面・見出し背景・見た目/リサイクルパネルの背面を表示します。OFFではこれらのMOD追加背景を非表示にします。バニラのインベントリ/情報/クラフトウィンドウ自体の背景は対象外です。")return"Show backgrounds added by this mod behind equipment slots, their headers, and Appearance/Recycle panels. OFF hides only these mod-added backgrounds; vanilla window backgrounds remain unchanged.";
            if(ja=="所持重量の上限を解除します。ONにすると大量のアイテムを持っても重量超過になりません。OFFではValheim本来の重量計算を使用します。")return"Removes the carry-weight limit. When enabled, you can carry large amounts of items without becoming encumbered. When disabled, Valheim's normal weight calculation is used.";
            if(ja=="診断ログを有効にします。")return"Enable diagnostic logging.";
            if(ja.StartsWith("ケープスロット"))return"Use cape slot "+ja.Substring(7).TrimEnd('。')+".";
            if(ja.StartsWith("食べ物スロット"))return"Use food slot "+ja.Substring(7).TrimEnd('。')+".";
            if(ja.StartsWith("ポーションスロット"))return"Use mead slot "+ja.Substring(9).TrimEnd('。')+".";
            if(ja.StartsWith("矢弾スロット"))return"Use ammo slot "+ja.Substring(6).TrimEnd('。')+".";
            return ja;
        }
        /// <summary>
        /// Writes the translated category, display name and description into each registered
        /// entry's ConfigurationManagerAttributes, then relabels DisplayLanguage and
        /// LayoutPresetControls separately because they are not in the list. In English, EquipmentX
        /// with source text (装備, 位置 X, 装備パネルのX位置。) shows Equipment, Position X and Equipment panel
        /// X position.
        /// </summary>
        static void ApplyConfigManagerLocalization()
        {
            // The list is copied with ToArray before iterating, so an entry added to
            // LocalizedConfigEntries during the pass cannot break the enumeration. Entries without
            // metadata or without tags are skipped.
            foreach(ConfigEntryBase e in System.Linq.Enumerable.ToArray(LocalizedConfigEntries)){ Tuple<string,string,string> meta; if(e==null||!LocalizedConfigMetadata.TryGetValue(e,out meta)) continue; if(e.Description==null||e.Description.Tags==null) continue; foreach(object tag in e.Description.Tags){ var attr=tag as ConfigurationManagerAttributes; if(attr!=null){ attr.Category=ConfigText(meta.Item1,TranslateCategory(meta.Item1)); attr.DispName=ConfigText(meta.Item2,TranslateName(meta.Item2)); attr.Description=ConfigText(meta.Item3,TranslateDescription(meta.Item3)); } } }
            // The language setting's category stays UI in every language.
            if(DisplayLanguage!=null&&DisplayLanguage.Description!=null&&DisplayLanguage.Description.Tags!=null) foreach(object tag in DisplayLanguage.Description.Tags){ var attr=tag as ConfigurationManagerAttributes; if(attr!=null){ attr.Category="UI"; attr.DispName=ConfigText("表示言語","Display Language"); attr.Description=ConfigText("表示言語を選択します。自動ではValheimの言語に合わせます。","Select the display language. Auto follows Valheim's language."); } }
            if(LayoutPresetControls!=null&&LayoutPresetControls.Description!=null&&LayoutPresetControls.Description.Tags!=null) foreach(object tag in LayoutPresetControls.Description.Tags){ var attr=tag as ConfigurationManagerAttributes; if(attr!=null){ attr.Category=ConfigText("レイアウトプリセット","Layout Presets"); attr.DispName=ConfigText("プリセット","Presets"); attr.Description=ConfigText("現在の配置を保存したり、保存済みの配置へ切り替えます。","Save the current layout or switch to a saved layout."); } }
        }
        /// <summary>
        /// Binds a float, attaches a ConfigurationManagerAttributes carrying the Japanese labels
        /// and the default, and registers the entry for translation.
        /// </summary>
        static ConfigEntry<float> BindFloat(string section, string key, float value, string category, string name, string description, float min = 0f, float max = 0f)
        {
            var attrs=new ConfigurationManagerAttributes { Category=category, DispName=name, DefaultValue=value, Description=description };
            // A range is attached only when max is greater than min: the defaults 0 and 0 give
            // none, while 0.4 and 1.5 clamp the value to that interval.
            AcceptableValueBase range=max>min ? new AcceptableValueRange<float>(min,max) : null;
            ConfigEntry<float> e=Instance.Config.Bind(section, key, value, new ConfigDescription(description, range, attrs));
            LocalizedConfigEntries.Add(e);
            LocalizedConfigMetadata[e]=Tuple.Create(category,name,description);
            return e;
        }
        static ConfigEntry<bool> BindBool(string section, string key, bool value, string category, string name, string description)
        {
            var attrs=new ConfigurationManagerAttributes { Category=category, DispName=name, DefaultValue=value, Description=description };
            ConfigEntry<bool> e=Instance.Config.Bind(section, key, value, new ConfigDescription(description, null, attrs));
            LocalizedConfigEntries.Add(e);
            LocalizedConfigMetadata[e]=Tuple.Create(category,name,description);
            return e;
        }
        /// <summary>
        /// Hidden entries get an empty description and are not registered for translation.
        /// </summary>
        static ConfigEntry<bool> BindHiddenBool(string section,string key,bool value)
        {
            var attrs=new ConfigurationManagerAttributes{Browsable=false,DefaultValue=value};
            return Instance.Config.Bind(section,key,value,new ConfigDescription("",null,attrs));
        }
        /// <summary>
        /// value is the default stored in the file; defaultValue goes only into the attribute. For
        /// CoordinateFormatVersion these are 0 and 3.
        /// </summary>
        static ConfigEntry<int> BindHiddenInt(string section,string key,int value,int defaultValue)
        {
            var attrs=new ConfigurationManagerAttributes{Browsable=false,DefaultValue=defaultValue};
            return Instance.Config.Bind(section,key,value,new ConfigDescription("",null,attrs));
        }
        /// <summary>
        /// Replaces the binding with newDefault only when it equals legacyDefault. A null entry, or
        /// a comparison that throws, leaves the binding as it is.
        /// </summary>
        static void MigrateLegacyHotkey(ConfigEntry<KeyboardShortcut> entry, KeyboardShortcut legacyDefault, KeyboardShortcut newDefault)
        {
            if (entry == null) return;
            try { if (entry.Value.Equals(legacyDefault)) entry.Value = newDefault; } catch { }
        }
        /// <summary>
        /// Same pattern as BindFloat and BindBool, applied to keyboard shortcuts: build the
        /// attribute, bind, register for translation.
        /// </summary>
        static ConfigEntry<KeyboardShortcut> BindHotkey(string section, string key, KeyboardShortcut value, string category, string name, string description)
        {
            var attrs = new ConfigurationManagerAttributes { Category = category, DispName = name, DefaultValue = value, Description = description };
            ConfigEntry<KeyboardShortcut> e=Instance.Config.Bind(section, key, value, new ConfigDescription(description, null, attrs));
            LocalizedConfigEntries.Add(e);
            LocalizedConfigMetadata[e]=Tuple.Create(category,name,description);
            return e;
        }
        /// <summary>
        /// Reports whether the mouse is over the Configuration Manager window by reading the
        /// updater's private currentWindowRect. It returns false when the window is closed and true
        /// when the rect cannot be read, so OnGUI then treats the pointer as over the window and
        /// skips panel input.
        /// </summary>
        internal static bool IsMouseOverConfigurationManagerWindow()
        {
            if (!IsConfigurationManagerOpen()) return false;
            try
            {
                object updater = ConfigurationManagerUpdaterInstance;
                if (updater == null) return true;
                System.Reflection.FieldInfo windowField = updater.GetType().GetField("currentWindowRect",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (windowField == null || windowField.FieldType != typeof(Rect)) return true;
                Rect imguiWindow = (Rect)windowField.GetValue(updater);
                Vector3 m = Input.mousePosition;
                // Input.mousePosition has its origin at the bottom left and IMGUI rects at the top
                // left, so Y is flipped: on a 1080-pixel-high screen, a mouse at y 1000 is at
                // IMGUI y 80.
                Vector2 imguiMouse = new Vector2(m.x, (float)Screen.height - m.y);
                return imguiWindow.Contains(imguiMouse);
            }
            catch { return true; }
        }
        /// <summary>
        /// Finds Configuration Manager through BepInEx's plugin list, caches its updater type and
        /// instance, and reads the DisplayingWindow property, or the _displayingWindow field if
        /// there is no property. A successful read updates the latch. When the plugin is absent or
        /// reflection fails, the last latched value is returned, and that value starts as false.
        /// </summary>
        internal static bool IsConfigurationManagerOpen()
        {
            try
            {
                BepInEx.PluginInfo info;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos != null &&
                    BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(ConfigurationManagerGUID, out info) &&
                    info != null && info.Instance != null)
                {
                    System.Reflection.Assembly assembly = info.Instance.GetType().Assembly;
                    // The cached type is looked up again when it is missing or came from a
                    // different assembly.
                    if (ConfigurationManagerUpdaterType == null || ConfigurationManagerUpdaterType.Assembly != assembly)
                        ConfigurationManagerUpdaterType = assembly.GetType(ConfigurationManagerUpdaterTypeName, false);
                    if (ConfigurationManagerUpdaterType != null)
                    {
                        // ConfigurationManagerUpdaterInstance is typed as UnityEngine.Object, so
                        // this null check also succeeds once the object has been destroyed, which
                        // forces a fresh search.
                        if (ConfigurationManagerUpdaterInstance == null || ConfigurationManagerUpdaterInstance.GetType() != ConfigurationManagerUpdaterType)
                        {
                            ConfigurationManagerUpdaterInstance = null;
                            // FindObjectsOfTypeAll also returns inactive objects; the first
                            // exact-type match is kept.
                            UnityEngine.Object[] updaters = Resources.FindObjectsOfTypeAll(ConfigurationManagerUpdaterType);
                            if (updaters != null)
                            {
                                for (int u = 0; u < updaters.Length; u++)
                                {
                                    if (updaters[u] != null && updaters[u].GetType() == ConfigurationManagerUpdaterType)
                                    { ConfigurationManagerUpdaterInstance = updaters[u]; break; }
                                }
                            }
                        }
                        object updater = ConfigurationManagerUpdaterInstance;
                        if (updater != null)
                        {
                            Type type = ConfigurationManagerUpdaterType;
                            System.Reflection.PropertyInfo openProperty = type.GetProperty("DisplayingWindow",
                                System.Reflection.BindingFlags.Instance |
                                System.Reflection.BindingFlags.NonPublic |
                                System.Reflection.BindingFlags.Public);
                            // The property is tried first; the private field is the second route.
                            if (openProperty != null && openProperty.PropertyType == typeof(bool) && openProperty.CanRead)
                                return ConfigurationManagerOpenLatch = (bool)openProperty.GetValue(updater, null);
                            System.Reflection.FieldInfo openField = type.GetField("_displayingWindow",
                                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            if (openField != null && openField.FieldType == typeof(bool))
                                return ConfigurationManagerOpenLatch = (bool)openField.GetValue(updater);
                        }
                    }
                }
            }
            catch { }
            return ConfigurationManagerOpenLatch;
        }
        /// <summary>
        /// Acts only on the closed-to-open edge, releasing any panel drag captured for external
        /// IMGUI and restoring native inventory focus once. Each step has its own try, so one
        /// failure does not skip the other. The state is stored on every call.
        /// </summary>
        static void ReleaseForConfigurationManagerBoundary(bool open)
        {
            if (open && !ConfigurationManagerWasOpen)
            { try { LanmelinOverlayPanelDragCapture.ReleaseForExternalIMGUI(); } catch {} try { LanmelinNativeInventoryFocusSuppressor.Restore(); } catch {} }
            ConfigurationManagerWasOpen = open;
        }
        /// <summary>
        /// Tears down the visuals and UI state. Each step has its own try, so one failure does not
        /// stop the rest, and the Harmony patches are removed last.
        /// </summary>
        void OnDestroy()
        {
            try { LanmelinAppearanceCanvasVisuals.Clear(); } catch {}
            try { LanmelinAppearancePreview.Clear(); } catch {}
            // Humanoid.m_visEquipment is read by reflection through AccessTools, and hip visuals
            // are cleared only when a local player with that component exists.
            try { if (Player.m_localPlayer != null) { System.Reflection.FieldInfo v=AccessTools.Field(typeof(Humanoid),"m_visEquipment"); VisEquipment vis=v!=null ? v.GetValue(Player.m_localPlayer) as VisEquipment : null; if (vis != null) LanmelinOtherUtilityVisuals.Clear(vis); } } catch {}
            try { LanmelinOverlayPanelBackground.Clear(); } catch {}
            try { LanmelinVanillaFocusCursor.Clear(); } catch {}
            try { LanmelinAppearancePanelFocusCursor.Clear(); } catch {}
            try { LanmelinNativeInventoryFocusSuppressor.Clear(); } catch {}
            try { LanmelinOverlayPanelDragCapture.Reset(); } catch {}
            try { LanmelinRecycleCanvasVisuals.Clear(); } catch {}
            try { Harmony?.UnpatchSelf(); } catch {}
        }
        /// <summary>
        /// Writes only when debug logging is enabled. The null checks turn calls made before Awake
        /// binds ShowDebugLog into no-ops.
        /// </summary>
        internal static void Log(string message)
        {
            if (Instance != null && ShowDebugLog != null && ShowDebugLog.Value)
                Instance.Logger.LogInfo("[Brinolix's Equipment Slots] " + message);
        }
        /// <summary>
        /// Per-frame driver. The open state is read once and used both for the boundary release and
        /// for the early return.
        /// </summary>
        private void Update()
        {
            bool configManagerOpen = IsConfigurationManagerOpen();
            // Called before the early return, so the closed-to-open edge is caught on the first
            // frame the window is open.
            ReleaseForConfigurationManagerBoundary(configManagerOpen);
            // The hip-weapon preset and config refreshes run whether or not the window is open;
            // their exceptions are swallowed so they cannot stop the frame.
            try { LanmelinWaistAppearanceConfigPlugin.ApplyStartupPresetIfReady(); } catch { }
            try { LanmelinOtherUtilityVisuals.RefreshHipConfigIfNeeded(); } catch { }
            if (configManagerOpen)
            {
                // While the Configuration Manager overlay is open, no native/custom panel input is
                // consumed. The panel backgrounds must still hide immediately for the background toggle.
                try { EquipmentSlotsGridUI.RefreshPanelBackgroundVisibility(); } catch { }
                try { LanmelinOverlayPanelBackground.RefreshVisibility(); } catch { }
                // The storage panel's configured layout is reapplied in this state only when it
                // owns the drag capture.
                if (LanmelinOverlayPanelDragCapture.Owner == LanmelinOverlayDragOwner.Container)
                {
                    try { EquipmentSlotsGridUI.ApplyConfiguredLayoutForExternalDrag(); } catch { }
                }
                return;
            }
            // With the window closed, each UI module updates in this order; the appearance
            // controller runs only when there is a local player.
            EquipmentSlotsGridUI.Update();
            LanmelinQuickBarUI.Update();
            LanmelinEquipmentContainerUI.Update();
            LanmelinNativeWindowMovement.Update();
            if (Player.m_localPlayer != null) LanmelinAppearanceController.Update();
            LanmelinAppearanceUI.Update();
            LanmelinAppearancePreview.Tick();
            LanmelinOverlayGamepad.UpdatePreviewZoom();
            LanmelinRecycleUI.Update();
            LanmelinRecycleUI.UpdateDeleteHotkey();
            // While the inventory is hidden, gamepad state, focus cursors, native focus
            // suppression and drag capture are reset, so none of them carries over to the next
            // time it opens.
            if (!InventoryGui.IsVisible())
            {
                LanmelinOverlayGamepad.Reset();
                LanmelinVanillaFocusCursor.Hide();
                LanmelinAppearancePanelFocusCursor.Hide();
                LanmelinNativeInventoryFocusSuppressor.Restore();
                LanmelinOverlayPanelDragCapture.Reset();
            }
        }
        /// <summary>
        /// LateUpdate runs after every Update of the frame, so these apply steps see the results of
        /// this frame's Update.
        /// </summary>
        private void LateUpdate()
        {
            EquipmentSlotsGridUI.LateUpdate();
            LanmelinNativeWindowMovement.LateApply();
            LanmelinEquipmentContainerUI.LateUpdate();
            LanmelinEquipmentInventoryBackgroundUI.Update();
        }
        /// <summary>
        /// With Configuration Manager open, panels draw on Repaint and Layout events, and input
        /// events reach the drag handlers only when the mouse is outside its window. With it
        /// closed, every module's OnGUI runs for every event.
        /// </summary>
        private void OnGUI()
        {
            if (IsConfigurationManagerOpen())
            {
                bool configManagerHovered = IsMouseOverConfigurationManagerWindow();

                Event drawEvent = Event.current;
                // Repaint and Layout are IMGUI's drawing passes, so the calls in this branch
                // receive no mouse or key events while the window is open.
                if (drawEvent != null &&
                    (drawEvent.type == EventType.Repaint || drawEvent.type == EventType.Layout))
                {
                    EquipmentSlotsGridUI.OnGUI();
                    LanmelinQuickBarUI.OnGUI();
                    LanmelinEquipmentContainerUI.OnGUI();
                    LanmelinNativeWindowMovement.OnGUI();
                    int oldDepth = GUI.depth;
                    // A GUI.depth of -1000 places the appearance and recycle panels in front of
                    // IMGUI drawn at higher depth; the previous depth is restored afterwards.
                    GUI.depth = -1000;
                    LanmelinAppearanceUI.OnGUI();
                    LanmelinRecycleUI.OnGUI();
                    GUI.depth = oldDepth;
                }

                // Returning here keeps mouse events over the Configuration Manager window away
                // from panel drags.
                if (configManagerHovered) return;

                if (drawEvent != null &&
                    drawEvent.type != EventType.Repaint && drawEvent.type != EventType.Layout)
                {
                    EquipmentSlotsGridUI.OnDragGUI();
                    // The container and native window OnGUI calls appear in both branches, but
                    // each branch handles different event types, so each still runs once per
                    // event.
                    LanmelinEquipmentContainerUI.OnGUI();
                    LanmelinNativeWindowMovement.OnGUI();
                    LanmelinAppearanceUI.OnDragGUI();
                    LanmelinRecycleUI.OnDragGUI();
                }
                return;
            }
            // Closed-window path: the same draw order and depth handling as the repaint branch,
            // applied to every event.
            EquipmentSlotsGridUI.OnGUI();
            LanmelinQuickBarUI.OnGUI();
            LanmelinEquipmentContainerUI.OnGUI();
            LanmelinNativeWindowMovement.OnGUI();
            int appearanceOldDepth = GUI.depth;
            GUI.depth = -1000;
            LanmelinAppearanceUI.OnGUI();
            LanmelinRecycleUI.OnGUI();
            GUI.depth = appearanceOldDepth;
        }
    }
}
