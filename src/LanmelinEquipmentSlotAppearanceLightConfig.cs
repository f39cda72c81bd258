/*
 * Registers three percentage settings with the BepInEx config and scales every Light under a given
 * object from that light's first-seen values. Awake binds the settings into static fields. Apply
 * reads those fields and stores each light's original intensity, range and shadow strength on an
 * AppearanceLightOriginalValues component. ConfigurationManagerAttributes only carries display
 * hints for the settings GUI. A changed setting reaches a light only when Apply runs for it again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace CyviLio;

/// <summary>
/// 見た目ライトの各設定値をConfigurationManagerへ登録し、ライトへ適用するプラグイン。
///
/// 設定は元の値に対する割合（%）で持ち、BrightnessPercent / RangePercent は
/// 既定値66 / 77.6（元の値の66% / 77.6%）、ShadowStrengthPercent は既定値75から始まる。
/// </summary>
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public sealed class LanmelinEquipmentSlotAppearanceLightConfig : BaseUnityPlugin
{
    public const string PluginGUID = "com.brinolix.equipmentslots.appearance-light-config";
    public const string PluginName = "Brinolix's Equipment Slot -Light 見た目";
    public const string PluginVersion = "1.0.8";

    /// <summary>
    /// Static so Apply needs no plugin instance; they stay null until Awake binds them, which is
    /// why Apply falls back to the defaults.
    /// </summary>
    internal static ConfigEntry<float> BrightnessPercent;
    internal static ConfigEntry<float> RangePercent;
    internal static ConfigEntry<float> ShadowStrengthPercent;

    private void Awake()
    {
        // Bind returns any value already saved, so the 66 applies only to a fresh config;
        // AcceptableValueRange keeps the setting between 0 and 200.
        BrightnessPercent = Config.Bind("見た目ライト", "BrightnessPercent", 66f,
            new ConfigDescription("見た目ライトの明るさ（元の値に対する割合）。",
                new AcceptableValueRange<float>(0f, 200f),
                new ConfigurationManagerAttributes
                {
                    Category = "見た目ライト",
                    DispName = "明るさ (%)",
                    DefaultValue = 66f,
                }));

        RangePercent = Config.Bind("見た目ライト", "RangePercent", 77.6f,
            new ConfigDescription("見た目ライトの照射範囲（元の値に対する割合）。",
                new AcceptableValueRange<float>(0f, 200f),
                new ConfigurationManagerAttributes
                {
                    Category = "見た目ライト",
                    DispName = "照射範囲 (%)",
                    DefaultValue = 77.6f,
                }));

        // Capped at 100 rather than 200, so the result never exceeds the light's original shadow
        // strength.
        ShadowStrengthPercent = Config.Bind("見た目ライト", "ShadowStrengthPercent", 75f,
            new ConfigDescription("見た目ライトの影の強さ。",
                new AcceptableValueRange<float>(0f, 100f),
                new ConfigurationManagerAttributes
                {
                    Category = "見た目ライト",
                    DispName = "影の強さ (%)",
                    DefaultValue = 75f,
                }));
    }

    /// <summary>
    /// インスタンスの全てのUnity Lightコンポーネントに、元の値から割り出した値を適用する。
    /// </summary>
    internal static void Apply(GameObject instance)
    {
        if (instance == null)
        {
            return;
        }

        // Passing true includes lights on inactive children, so they are already scaled when
        // enabled.
        foreach (Light l in instance.GetComponentsInChildren<Light>(true))
        {
            if (l == null)
            {
                continue;
            }

            AppearanceLightOriginalValues originalValues = l.GetComponent<AppearanceLightOriginalValues>();
            if (originalValues == null)
            {
                // Added on the first Apply for this light; later calls find and reuse it.
                originalValues = l.gameObject.AddComponent<AppearanceLightOriginalValues>();
            }
            // Capture only records on its first call, so repeated Apply calls scale from the
            // originals instead of compounding: original intensity 3 at 66% gives 1.98, then a
            // later 50% gives 1.5, not 0.99.
            originalValues.Capture(l);

            // Each fallback equals the bound default, so results match whether or not Awake has
            // run.
            l.intensity = originalValues.Intensity * (BrightnessPercent != null ? BrightnessPercent.Value : 66f) / 100f;
            l.range = originalValues.Range * (RangePercent != null ? RangePercent.Value : 77.6f) / 100f;
            l.shadowStrength = originalValues.ShadowStrength * (ShadowStrengthPercent != null ? ShadowStrengthPercent.Value : 75f) / 100f;
        }
    }
}

/// <summary>
/// ライトの元の明るさ・範囲・影の強さを退避しておくコンポーネント。
/// 割合での設定を掛け合わせる起点となる。
/// </summary>
internal sealed class AppearanceLightOriginalValues : MonoBehaviour
{
    internal float Intensity;
    internal float Range;
    internal float ShadowStrength;
    /// <summary>
    /// A separate flag is used because zero is a valid original value and cannot mark "not yet
    /// captured".
    /// </summary>
    private bool captured;

    internal void Capture(Light light)
    {
        // Once captured, later changes made to the light by Apply are never recorded as originals.
        if (captured || light == null)
        {
            return;
        }

        Intensity = light.intensity;
        Range = light.range;
        ShadowStrength = light.shadowStrength;
        captured = true;
    }
}

/// <summary>
/// バインド時にConfigurationManagerへ設定の表示方法を渡すための属性クラス。
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// 設定を表示しない場合にfalseにする。
    /// </summary>
    public bool? Browsable;

    /// <summary>
    /// 設定のカテゴリ名
    /// </summary>
    public string Category;

    /// <summary>
    /// 設定のデフォルト値
    /// </summary>
    public object DefaultValue;

    /// <summary>
    /// デフォルトにするボタンが邪魔な場合にtrueにする。デフォルト値：false
    /// </summary>
    public bool? HideDefaultButton;

    /// <summary>
    /// 設定名が邪魔な場合にtrueにする。デフォルト値：false
    /// </summary>
    public bool? HideSettingName;

    /// <summary>
    /// 設定の説明文
    /// </summary>
    public string Description;

    /// <summary>
    /// GUIに表示する設定名
    /// </summary>
    public string DispName;

    /// <summary>
    /// カテゴリ内の表示順
    /// </summary>
    public int? Order;

    /// <summary>
    /// GUIから値を変更させない場合にtrueにする。
    /// </summary>
    public bool? ReadOnly;
    public bool? IsAdvanced;

    /// <summary>
    /// 範囲付きの値を百分率で表示する場合にtrueにする。
    /// </summary>
    public bool? ShowRangeAsPercent;
    /// <summary>
    /// The bindings above leave these converters null.
    /// </summary>
    public Func<object, string> ObjToStr;
    public Func<string, object> StrToObj;

    /// <summary>
    /// 設定を独自のGUIで描画するために使用する。
    /// </summary>
    public Action<ConfigEntryBase> CustomDrawer;
}
