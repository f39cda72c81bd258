using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    // Traducao dinamica do ConfigurationManager ao trocar de idioma (sem reiniciar).
    [HarmonyPatch(typeof(Localization), "SetLanguage", new[] { typeof(string) })]
    internal static class LanmelinLocalizationSetLanguagePatch
    {
        private static void Postfix() // idioma mudou -- recarrega a traducao do ConfigurationManager
        {
            try { CyviLioPlugin.RefreshConfigManagerLocalizationNow(); } catch { }
        }
    }
}
