/*
 * Registers hidden config entries that hold three waist-weapon appearance presets, a
 * startup-preset selector and a custom-drawn control row, and moves preset data between those
 * entries and LanmelinOtherUtilityVisuals. Each preset is one string of rows
 * "escapedPrefab|v1|...|v7" joined by ';', built from the static coordinate table with per-preset
 * overrides. At Awake the stored presets are repaired: slot 2 gives every sword-family prefab one
 * shared transform, and slot 3 gives each weapon family the row of its reference prefab.
 * ApplyStartupPresetIfReady restores the selected slot once both plugin instances exist, and the
 * drawer's buttons capture or restore slots on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CyviLio
{
    /// <summary>
    /// BepInEx reads the metadata constants from this attribute. All preset state is static, so the
    /// static helpers called from other code can reach it without holding the instance.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class LanmelinWaistAppearanceConfigPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names this plugin's config file after the GUID, so changing it leaves saved
        /// presets behind in the old file.
        /// </summary>
        public const string PluginGUID = "com.brinolix.equipmentslots.waistappearance";
        public const string PluginName = "Brinolix's Equipment Slots - Waist Appearance";
        public const string PluginVersion = "1.0.5";

        /// <summary>
        /// Assigned in Awake and null until then. ApplyStartupPresetIfReady checks it before doing
        /// anything.
        /// </summary>
        internal static LanmelinWaistAppearanceConfigPlugin Instance;
        /// <summary>
        /// Stays true until a startup restore succeeds. Repeated calls therefore apply the preset
        /// at most once per process, but keep retrying after a failure.
        /// </summary>
        private static bool StartupPresetPending = true;
        /// <summary>
        /// Serialized preset strings for slots 1 to 3. They are bound in Awake and null before it,
        /// which is why ApplyStartupPresetIfReady guards each read against null.
        /// </summary>
        private static ConfigEntry<string> WaistPreset1;
        private static ConfigEntry<string> WaistPreset2;
        private static ConfigEntry<string> WaistPreset3;
        /// <summary>
        /// Holds only an empty string. It exists so the configuration manager has an entry on which
        /// to render DrawWaistPresetControls.
        /// </summary>
        private static ConfigEntry<string> WaistPresetControls;
        /// <summary>
        /// Slot restored at startup. AcceptableValueRange limits it to 1..3, and any value other
        /// than 2 or 3 reads slot 1.
        /// </summary>
        private static ConfigEntry<int> WaistActivePreset;
        /// <summary>
        /// Case-sensitive (ordinal) table from prefab name to seven numeric strings in
        /// invariant-culture form. It seeds all three default presets and fills in prefabs missing
        /// from stored presets. Every reader clones an array before storing it, so later edits
        /// never reach this shared table.
        /// </summary>
        internal static readonly Dictionary<string, string[]> BuiltInWaistWeaponCoordinates = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "AxeBlackMetal", new[] { "0.6647059", "-0.1", "0.02", "0", "-6.05042", "-7.814723", "22.52101" } },
            { "AxeBronze", new[] { "0.7285714", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-7.814723", "22.52101" } },
            { "AxeFlint", new[] { "0.6327731", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-16.89035", "22.52101" } },
            { "AxeGold", new[] { "0.712605", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-16.89035", "22.52101" } },
            { "AxeGold_BloodLightning", new[] { "0.7205883", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-16.89035", "22.52101" } },
            { "AxeGold_FrostFire", new[] { "0.7365546", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-16.89035", "22.52101" } },
            { "AxeJotunBane", new[] { "0.6647059", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-16.89035", "22.52101" } },
            { "AxeStone", new[] { "0.5369748", "-0.1", "0.02", "9.500713E-08", "-6.05042", "-16.89035", "22.52101" } },
            { "AxeWood", new[] { "0.6487395", "-0.1", "0.02", "9.500713E-08", "-6.05042", "6.89035", "22.52101" } },
            { "Club", new[] { "0.4331933", "-0.085", "1.739735E-07", "1.739735E-07", "-1.512604", "1.260502", "16.47059" } },
            { "CrossbowArbalest", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "CrossbowGold", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "CrossbowGold_BloodLightning", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "CrossbowGold_FrostFire", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "CrossbowRipperBlood", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "CrossbowRipperLightning", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "CrossbowRipperNature", new[] { "0.3802521", "-0.06", "-0.4", "0.6", "45", "-0.6621847", "0.8504202" } },
            { "FW_SwordBlackmetal", new[] { "0.6806723", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "KnifeBlackMetal", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeButcher", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeChitin", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeFlint", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeGold", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeGold_BloodLightning", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeGold_FrostFire", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeSilver", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "KnifeWood", new[] { "1", "0", "0", "-0.2", "0", "35", "0" } },
            { "MaceBronze", new[] { "0.6483193", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceEldner", new[] { "0.6323529", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceEldnerBlood", new[] { "0.6403361", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceEldnerLightning", new[] { "0.62479", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceEldnerNature", new[] { "0.6407564", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceGold", new[] { "0.6567227", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceGold_BloodLightning", new[] { "0.6407562", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceGold_FrostFire", new[] { "0.6886554", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceIron", new[] { "0.6907563", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceNeedle", new[] { "0.7205882", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceSilver", new[] { "0.7285714", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "MaceWood", new[] { "0.7844538", "0", "1.739735E-07", "0.02016804", "-13.61344", "-1.008405", "102.6891" } },
            { "LanmelinLight", new[] { "1.1", "0.001", "0.21", "-0.15", "-25.58824", "10.5", "42.17647" } },
            { "SledgeCheat", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeDemolisher", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeGold", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeGold_BloodLightning", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeGold_FrostFire", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeIron", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeStagbreaker", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "15.12603", "15.88234" } },
            { "SledgeWood", new[] { "0.5071428", "-0.04", "-0.4", "0.4", "37", "4.36975", "15.88234" } },
            { "SwordBronze", new[] { "0.8882353", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordCheat", new[] { "0.6567227", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordDyrnwyn", new[] { "0.5689076", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordGold", new[] { "0.6109244", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordGold_BloodLightning", new[] { "0.6247898", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordGold_FrostFire", new[] { "0.6487395", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordIron", new[] { "0.6567227", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordIronFire", new[] { "0.6647059", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordMistwalker", new[] { "0.6806723", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordNiedhogg", new[] { "0.6487395", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordNiedhoggBlood", new[] { "0.6806722", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordNiedhoggLightning", new[] { "0.6886554", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordNiedhoggNature", new[] { "0.7445378", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordSilver", new[] { "0.5096638", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "SwordWood", new[] { "0.920168", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" } },
            { "Torch", new[] { "0.6806723", "-0.085", "-0.503359", "-0.5320168", "-22.68907", "185.042", "15.12605" } }
        };

        /// <summary>
        /// Returns the same dictionary typed as a sequence of pairs; no copy is made.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string[]>> BuiltInHipWeaponCoordinates()
        {
            return BuiltInWaistWeaponCoordinates;
        }

        /// <summary>
        /// Parses with the invariant culture, so "-0.1" and "9.500713E-08" read the same under any
        /// system locale. For example, "-0.1" gives -0.1f, while "abc", "" or null give the
        /// fallback.
        /// </summary>
        internal static float ParseBuiltInCoordinate(string value, float fallback)
        {
            float parsed;
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Bind returns the value already saved in the file when the key exists, so the defaults
        /// passed here only matter for a fresh file. That is why the stored values are repaired
        /// right after binding.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Browsable=false keeps the raw data string out of the configuration manager's list.
            WaistPreset1 = Config.Bind("見た目腰プリセット", "Preset 1 Data", BuildDefaultWaistPreset(false), new ConfigDescription("プリセット1（バニラプレイヤー向け）の腰武器設定。", null, new ConfigurationManagerAttributes { Browsable = false }));
            WaistPreset2 = Config.Bind("見た目腰プリセット", "Preset 2 Data", BuildDefaultWaistPreset(true), new ConfigDescription("プリセット2（VRM向け）の腰武器設定。", null, new ConfigurationManagerAttributes { Browsable = false }));
            WaistActivePreset = Config.Bind("見た目腰プリセット", "起動時プリセット", 3, new ConfigDescription("起動時に適用する腰武器プリセット。1=バニラ、2=VRM、3=ヴァルキリー。", new AcceptableValueRange<int>(1, 3), new ConfigurationManagerAttributes { Category = "見た目腰プリセット", DispName = "起動時プリセット", DefaultValue = 3 }));
            // A saved empty string survives Bind, so slot 1 is refilled here with the vanilla
            // default.
            if (string.IsNullOrEmpty(WaistPreset1.Value)) WaistPreset1.Value = BuildDefaultWaistPreset(false);
            // Rewrites slot 2 on every launch. Sword-family rows take the stored SwordSilver
            // values, and table prefabs missing from the string are added.
            WaistPreset2.Value = NormalizeVrmSwordPreset(WaistPreset2.Value);
            WaistPreset3 = Config.Bind("見た目腰プリセット", "Preset 3 Data", BuildDefaultValkyrWaistPreset(), new ConfigDescription("プリセット3（ヴァルキリー向け）の腰武器設定。", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Each family in slot 3 is reset to its reference prefab and missing defaults are
            // added. A string with no parsable rows is replaced by the full default.
            WaistPreset3.Value = NormalizeValkyrWaistPreset(WaistPreset3.Value);
            // The entry holds no value, so HideDefaultButton removes the reset button.
            // CustomDrawer supplies the register/restore rows instead.
            WaistPresetControls = Config.Bind("見た目腰プリセット", "Preset Controls", string.Empty, new ConfigDescription("プリセット1はバニラ向け、2はVRM向け、3はヴァルキリー向けです。選択中の起動時プリセットは次回起動時にも適用されます。", null, new ConfigurationManagerAttributes { Category = "見た目腰プリセット", DispName = "プリセット登録 / 呼び出し", HideDefaultButton = true, CustomDrawer = DrawWaistPresetControls }));
            Logger.LogInfo("Brinolix's Equipment Slots - Waist Appearance configuration page registered.");
        }

        private static string BuildDefaultWaistPreset(bool vrm)
        {
            List<string> rows = new List<string>();
            Dictionary<string, string[]> values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string[]> pair in BuiltInWaistWeaponCoordinates)
            {
                if (pair.Value != null && pair.Value.Length >= 7)
                    values[pair.Key] = (string[])pair.Value.Clone();
            }

            if (vrm)
            {
                SetPresetTransform(values, "SwordSilver", "0.5096638", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975");
                SetPresetTransform(values, "Club", "0.3189076", "-0.112782", "1.98546658E-07", "-0.03", "-23.16674", "-27.16055", "51.26051");
                SetPresetTransform(values, "AxeWood", "0.4630252", "-0.095", "0.011", "0.105", "-13.6126022", "-20.64578", "51.26051");
                SetPresetTransform(values, "LanmelinLight", "0.7836133", "0.280751884", "0.1892585", "0.07037595", "5.79237366", "-62.7333031", "-147.518829");
                SetPresetTransform(values, "KnifeSkollAndHati", "1", "0", "0", "-0.2", "0", "35", "0");
                // Read after the overrides above, so swords copy the overridden SwordSilver
                // values. Cloning per key keeps each row an independent array.
                string[] swordDefinition = (string[])values["SwordSilver"].Clone();
                // ToArray snapshots the keys, because assigning into a Dictionary while
                // enumerating its Keys can throw.
                foreach (string prefab in values.Keys.Where(IsSwordFamilyPrefab).ToArray()) values[prefab] = (string[])swordDefinition.Clone();
            }

            foreach (KeyValuePair<string, string[]> pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
                rows.Add(Uri.EscapeDataString(pair.Key) + "|" + string.Join("|", pair.Value));
            return string.Join(";", rows);
        }

        /// <summary>
        /// Default for slot 3: copies the table, overrides nine reference prefabs, then makes each
        /// family share its reference row.
        /// </summary>
        private static string BuildDefaultValkyrWaistPreset()
        {
            Dictionary<string, string[]> values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string[]> pair in BuiltInWaistWeaponCoordinates)
            {
                if (pair.Value != null && pair.Value.Length >= 7)
                    values[pair.Key] = (string[])pair.Value.Clone();
            }
            // Overrides must come before NormalizeFamily, because each family copies whatever its
            // reference key holds at that moment.
            SetPresetTransform(values, "Club", "0.4331933", "-0.160187975", "1.739735E-07", "0.0375938974", "-15.0464392", "6.76691341", "16.47059");
            SetPresetTransform(values, "Torch", "0.6806723", "-0.085", "-0.428171039", "-0.7575807", "-22.68907", "185.042", "15.12605");
            SetPresetTransform(values, "LanmelinLight", "1.04285717", "-0.14937596", "0.075188145", "-0.0751877949", "-25.58824", "10.5", "42.17647");
            SetPresetTransform(values, "SwordSilver", "0.752521", "-0.06", "-0.0751879662", "0.140375942", "-12.7377262", "-6.02388954", "12.4900513");
            SetPresetTransform(values, "KnifeFlint", "0.8857143", "-0.199999988", "-0.07518795", "0.224812046", "-8.120298", "339.699219", "36.5413475");
            SetPresetTransform(values, "MaceBronze", "0.6483193", "-0.07518797", "0.075188145", "0.170543984", "-13.61344", "-1.008405", "102.6891");
            SetPresetTransform(values, "AxeFlint", "0.6327731", "-0.15", "-0.087", "0.185", "-14.1707211", "-8.77005", "22.52101");
            SetPresetTransform(values, "CrossbowArbalest", "0.3802521", "-0.06", "-0.26", "0.755188", "45", "-0.6621847", "-4.56311369");
            SetPresetTransform(values, "SledgeStagbreaker", "0.5071428", "-0.2655639", "-0.224812031", "0.475187957", "31.5864639", "19.18618", "53.7770844");
            // After this line, SwordBronze, SwordIron and FW_SwordBlackmetal all hold the
            // SwordSilver row set above ("0.752521", ...). Club, Torch and LanmelinLight match no
            // family and keep their own rows.
            NormalizeFamily(values, IsSwordFamilyPrefab, "SwordSilver");
            NormalizeFamily(values, p => p.StartsWith("Knife", StringComparison.Ordinal) || p.StartsWith("FW_Knife", StringComparison.Ordinal), "KnifeFlint");
            NormalizeFamily(values, p => p.StartsWith("Mace", StringComparison.Ordinal), "MaceBronze");
            NormalizeFamily(values, p => p.StartsWith("Axe", StringComparison.Ordinal), "AxeFlint");
            NormalizeFamily(values, p => p.StartsWith("Crossbow", StringComparison.Ordinal), "CrossbowArbalest");
            NormalizeFamily(values, p => p.StartsWith("Sledge", StringComparison.Ordinal), "SledgeStagbreaker");
            return SerializePreset(values);
        }

        /// <summary>
        /// Repairs stored slot-3 data. It falls back to the default when nothing parses, reapplies
        /// the family rule using the stored reference rows, then adds every default prefab the
        /// string lacks. Other stored rows are kept, including prefabs outside the table.
        /// </summary>
        private static string NormalizeValkyrWaistPreset(string existing)
        {
            Dictionary<string, string[]> current = ParseWaistPreset(existing);
            // A count of zero covers null, empty, and strings whose rows all have the wrong part
            // count.
            if (current.Count == 0) current = ParseWaistPreset(BuildDefaultValkyrWaistPreset());
            // Uses the stored reference rows, so an edited SwordSilver spreads to every sword. A
            // family whose reference key is missing is left unchanged.
            NormalizeFamily(current, IsSwordFamilyPrefab, "SwordSilver");
            NormalizeFamily(current, p => p.StartsWith("Knife", StringComparison.Ordinal) || p.StartsWith("FW_Knife", StringComparison.Ordinal), "KnifeFlint");
            NormalizeFamily(current, p => p.StartsWith("Mace", StringComparison.Ordinal), "MaceBronze");
            NormalizeFamily(current, p => p.StartsWith("Axe", StringComparison.Ordinal), "AxeFlint");
            NormalizeFamily(current, p => p.StartsWith("Crossbow", StringComparison.Ordinal), "CrossbowArbalest");
            NormalizeFamily(current, p => p.StartsWith("Sledge", StringComparison.Ordinal), "SledgeStagbreaker");
            Dictionary<string, string[]> valkyr = ParseWaistPreset(BuildDefaultValkyrWaistPreset());
            foreach (string required in new[] { "Club", "Torch", "LanmelinLight" })
                if (!current.ContainsKey(required) && valkyr.ContainsKey(required)) current[required] = (string[])valkyr[required].Clone();
            // Runs after normalizing, so prefabs added here take the default reference row, not
            // the stored one.
            foreach (KeyValuePair<string, string[]> pair in valkyr)
                if (!current.ContainsKey(pair.Key)) current[pair.Key] = (string[])pair.Value.Clone();
            return SerializePreset(current);
        }

        /// <summary>
        /// Replaces one prefab's row only when exactly seven values are given; any other count
        /// leaves the dictionary unchanged.
        /// </summary>
        private static void SetPresetTransform(Dictionary<string, string[]> values, string key, params string[] transform)
        {
            if (values != null && transform != null && transform.Length == 7) values[key] = (string[])transform.Clone();
        }

        /// <summary>
        /// Copies the reference row onto every key matching the predicate, the reference itself
        /// included. Does nothing when the reference is absent, null or shorter than seven values.
        /// Example: with "AxeFlint", AxeBronze and AxeWood both receive AxeFlint's values.
        /// </summary>
        private static void NormalizeFamily(Dictionary<string, string[]> values, Func<string, bool> predicate, string referenceKey)
        {
            if (values == null || predicate == null) return;
            string[] reference;
            if (!values.TryGetValue(referenceKey, out reference) || reference == null || reference.Length < 7) return;
            foreach (string prefab in values.Keys.Where(predicate).ToArray()) values[prefab] = (string[])reference.Clone();
        }

        /// <summary>
        /// Inverse of SerializePreset. Splits rows on ';', dropping empty ones, and parts on '|'.
        /// Rows without exactly eight parts are skipped, a duplicate key keeps the later row, and
        /// values stay as unchecked text. The result is never null.
        /// </summary>
        private static Dictionary<string, string[]> ParseWaistPreset(string data)
        {
            Dictionary<string, string[]> values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(data)) return values;
            foreach (string row in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = row.Split('|');
                if (parts.Length != 8) continue;
                // An exception while decoding or storing a row discards only that row.
                try { values[Uri.UnescapeDataString(parts[0])] = parts.Skip(1).Take(7).ToArray(); }
                catch { }
            }
            return values;
        }

        /// <summary>
        /// Joins "escapedKey|values" rows in ordinal key order, omitting null or short rows. An
        /// empty dictionary gives an empty string.
        /// </summary>
        private static string SerializePreset(Dictionary<string, string[]> values)
        {
            return string.Join(";", values.OrderBy(p => p.Key, StringComparer.Ordinal).Where(p => p.Value != null && p.Value.Length >= 7).Select(p => Uri.EscapeDataString(p.Key) + "|" + string.Join("|", p.Value)));
        }

        /// <summary>
        /// Repairs slot-2 data. It parses rows like ParseWaistPreset and takes the stored
        /// SwordSilver row, or the table's when that is missing or short. It copies that row onto
        /// every sword-family prefab in the table and adds any table prefab the string lacks;
        /// stored non-sword rows are kept unchanged.
        /// </summary>
        private static string NormalizeVrmSwordPreset(string existing)
        {
            Dictionary<string, string[]> values = new Dictionary<string, string[]>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(existing))
            {
                foreach (string row in existing.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = row.Split('|');
                    if (parts.Length != 8) continue;
                    try
                    {
                        string prefab = Uri.UnescapeDataString(parts[0]);
                        // Copies parts 1..7 into a fresh seven-element array.
                        string[] transform = new string[7];
                        Array.Copy(parts, 1, transform, 0, 7);
                        values[prefab] = transform;
                    }
                    catch { }
                }
            }
            string[] vrmSword;
            if (!values.TryGetValue("SwordSilver", out vrmSword) || vrmSword == null || vrmSword.Length < 7)
                vrmSword = BuiltInWaistWeaponCoordinates.ContainsKey("SwordSilver") ? (string[])BuiltInWaistWeaponCoordinates["SwordSilver"].Clone() : new[] { "1", "-0.06", "0", "-0.01", "-18.15126", "-10.08404", "4.36975" };
            else vrmSword = (string[])vrmSword.Clone();
            foreach (KeyValuePair<string, string[]> pair in BuiltInWaistWeaponCoordinates)
            {
                // Only table keys are visited, so sword-named rows present only in the stored
                // string keep their own values.
                if (IsSwordFamilyPrefab(pair.Key)) values[pair.Key] = (string[])vrmSword.Clone();
                else if (!values.ContainsKey(pair.Key)) values[pair.Key] = (string[])pair.Value.Clone();
            }
            List<string> rows = new List<string>();
            foreach (KeyValuePair<string, string[]> pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
                if (pair.Value != null && pair.Value.Length >= 7)
                    rows.Add(Uri.EscapeDataString(pair.Key) + "|" + string.Join("|", pair.Value));
            return string.Join(";", rows);
        }

        /// <summary>
        /// "SwordIron" and "FW_SwordBlackmetal" match; "swordiron" does not, because the comparison
        /// is ordinal and case-sensitive.
        /// </summary>
        private static bool IsSwordFamilyPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            return prefab.StartsWith("Sword", StringComparison.Ordinal) || prefab.StartsWith("FW_Sword", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns at once after a success. While the chosen data is empty, or
        /// RestoreWaistAppearancePreset returns false, the pending flag stays set so a later call
        /// tries again.
        /// </summary>
        internal static void ApplyStartupPresetIfReady()
        {
            if (!StartupPresetPending || Instance == null || CyviLioPlugin.Instance == null) return;
            // Selector 2 reads slot 2, 3 reads slot 3, and 1 or any other value reads slot 1. A
            // null entry reads as empty.
            string data = WaistActivePreset != null && WaistActivePreset.Value == 2 ? (WaistPreset2 != null ? WaistPreset2.Value : string.Empty) : WaistActivePreset != null && WaistActivePreset.Value == 3 ? (WaistPreset3 != null ? WaistPreset3.Value : string.Empty) : (WaistPreset1 != null ? WaistPreset1.Value : string.Empty);
            if (string.IsNullOrEmpty(data)) return;
            if (LanmelinOtherUtilityVisuals.RestoreWaistAppearancePreset(data))
            {
                StartupPresetPending = false;
                // Saves the config file once, after the first successful restore.
                if (Instance != null) Instance.Config.Save();
            }
        }

        /// <summary>
        /// Called by the configuration manager whenever it draws the entry. IMGUI layout groups
        /// must be closed within the same call, so EndVertical follows the three rows.
        /// </summary>
        private static void DrawWaistPresetControls(ConfigEntryBase setting)
        {
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(250f));
            GUILayout.Label("現在の腰見た目を登録し、あとから呼び出せます。");
            DrawWaistPresetRow(1);
            DrawWaistPresetRow(2);
            DrawWaistPresetRow(3);
            GUILayout.EndVertical();
        }

        private static void DrawWaistPresetRow(int index)
        {
            GUILayout.BeginHorizontal();
            // The check mark shows which slot is selected for restore at the next launch.
            GUILayout.Label((WaistActivePreset != null && WaistActivePreset.Value == index ? "✓ " : "   ") + "プリセット " + index, GUILayout.Width(85f));
            // GUILayout.Button returns true only on the frame of the click, so each press saves or
            // loads once.
            if (GUILayout.Button("登録 / 上書き", GUILayout.Width(90f))) SaveWaistPreset(index);
            if (GUILayout.Button("呼び出し", GUILayout.Width(70f))) LoadWaistPreset(index);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Overwrites the chosen slot with whatever CaptureWaistAppearancePreset returns, then
        /// saves the file. The startup selection is not changed, and an index outside 1..3 stores
        /// nothing but still saves.
        /// </summary>
        private static void SaveWaistPreset(int index)
        {
            string data = LanmelinOtherUtilityVisuals.CaptureWaistAppearancePreset();
            if (index == 1) WaistPreset1.Value = data;
            else if (index == 2) WaistPreset2.Value = data;
            else if (index == 3) WaistPreset3.Value = data;
            if (Instance != null) Instance.Config.Save();
        }

        /// <summary>
        /// An empty slot is ignored. The slot becomes the startup selection before the restore
        /// runs, so it stays selected even if RestoreWaistAppearancePreset returns false.
        /// Config.Save is called only on success.
        /// </summary>
        private static void LoadWaistPreset(int index)
        {
            string data = index == 1 ? WaistPreset1.Value : index == 2 ? WaistPreset2.Value : index == 3 ? WaistPreset3.Value : string.Empty;
            if (string.IsNullOrEmpty(data)) return;
            if (index >= 1 && index <= 3) WaistActivePreset.Value = index;
            if (LanmelinOtherUtilityVisuals.RestoreWaistAppearancePreset(data) && Instance != null) Instance.Config.Save();
        }
    }
}
