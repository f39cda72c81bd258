/*
 * Scales every Light under a given object by user-configured percentages of that light's
 * first-seen values. Awake binds three BepInEx config entries. Apply walks the object's lights and
 * attaches an AppearanceLightOriginalValues component to each light to remember its intensity,
 * range and shadow strength. It then recomputes each property from those stored values, so calling
 * Apply again does not compound the scaling. ConfigurationManagerAttributes travels as a
 * ConfigDescription tag to carry display hints for a configuration manager UI.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static UnityEngine.UI.ContentSizeFitter;

namespace CyviLio
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class LanmelinEquipmentSlotAppearanceLightConfig : BaseUnityPlugin
    {
        public const string PluginGUID = "com.brinolix.equipmentslots.appearance-light-config";
        public const string PluginName = "Brinolix's Equipment Slot -Light 見た目";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// These stay null until Awake runs; Apply then falls back to the same numbers used as
        /// defaults here.
        /// </summary>
        internal static ConfigEntry<float> BrightnessPercent;
        internal static ConfigEntry<float> RangePercent;
        internal static ConfigEntry<float> ShadowStrengthPercent;
        private void Awake()
        {
            BrightnessPercent = Config.Bind(
                "見た目ライト",
                nameof(BrightnessPercent),
                66f,
                new ConfigDescription(
                    "見た目ライトの明るさ（元の値に対する割合）。",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes
                    {
                        Category = "見た目ライト",
                        DispName = "明るさ (%)",
                        DefaultValue = 66f
                    }));

            RangePercent = Config.Bind(
                "見た目ライト",
                nameof(RangePercent),
                77.6f,
                new ConfigDescription(
                    "見た目ライトの照射範囲（元の値に対する割合）。",
                    new AcceptableValueRange<float>(0f, 200f),
                    new ConfigurationManagerAttributes
                    {
                        Category = "見た目ライト",
                        DispName = "照射範囲 (%)",
                        DefaultValue = 77.6f
                    }));

            // Unlike the other two settings, the accepted range stops at 100, so the result can be
            // at most the captured strength.
            ShadowStrengthPercent = Config.Bind(
                "見た目ライト",
                nameof(ShadowStrengthPercent),
                75f,
                new ConfigDescription(
                    "見た目ライトの影の強さ。",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes
                    {
                        Category = "見た目ライト",
                        DispName = "影の強さ (%)",
                        DefaultValue = 75f
                    }));
        }

        /// <summary>
        /// Safe to repeat on the same instance, for example after a setting changes, because every
        /// value is derived from the captured originals rather than from the light's current state.
        /// </summary>
        internal static void Apply(GameObject instance)
        {
            if (instance == null) return;

            // Passing true also collects lights on inactive children, so they are scaled before
            // they are ever shown.
            Light[] lights = instance.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < lights.Length; i++)
            {
                Light light = lights[i];
                if (light == null) continue;

                AppearanceLightOriginalValues captured = light.GetComponent<AppearanceLightOriginalValues>();
                if (captured == null)
                    captured = light.gameObject.AddComponent<AppearanceLightOriginalValues>();

                // Capture does nothing after its first success, so the stored originals are never
                // overwritten with already scaled values.
                captured.Capture(light);

                // For example, a captured intensity of 3 at 66% gives 3 * 66 / 100 = 1.98, and a
                // range of 10 at 77.6% gives 7.76.
                light.intensity = captured.Intensity * (BrightnessPercent != null ? BrightnessPercent.Value : 66f) / 100f;
                light.range = captured.Range * (RangePercent != null ? RangePercent.Value : 77.6f) / 100f;
                light.shadowStrength = captured.ShadowStrength * (ShadowStrengthPercent != null ? ShadowStrengthPercent.Value : 75f) / 100f;
            }
        }
    }

    internal sealed class AppearanceLightOriginalValues : MonoBehaviour
    {
        internal float Intensity;
        internal float Range;
        internal float ShadowStrength;

        private bool captured;

        /// <summary>
        /// The first call with a non-null light fixes the values; a null light leaves the flag
        /// unset so a later call can still capture.
        /// </summary>
        internal void Capture(Light light)
        {
            if (captured || light == null) return;
            Intensity = light.intensity;
            Range = light.range;
            ShadowStrength = light.shadowStrength;
            captured = true;
        }
    }

    /// <summary>
    /// Configuration managers read these fields by name; any field left null here keeps that
    /// manager's default behaviour.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string Category;
        public object DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public string DispName;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? ShowRangeAsPercent;
        public Func<object, string> ObjToStr;
        public Func<string, object> StrToObj;
        public Action<BepInEx.Configuration.ConfigEntryBase> CustomDrawer;
    }
}
