using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J40-J42, driven through the start: the display language, the settings window open over the panels,
    // the avatar mods; then what the screen (and the log) shows.
    public class CompatibilityJobTests : StartSession, IDisposable
    {
        // The game's language outlives a session, as the game keeps it; the next test starts in English.
        public void Dispose()
        {
            Localization.instance.SetLanguage("English");
        }

        // The click on the settings window's button with this label.
        private static string Button(string shown, string label)
        {
            Match m = Regex.Match(shown, @"\[" + Regex.Escape(label) + @"\] at \((-?[\d.]+),(-?[\d.]+)\)");
            Assert.True(m.Success, label + " not in:\n" + shown);
            return "click at " + m.Groups[1].Value + " " + m.Groups[2].Value;
        }

        // The settings listed under a category button of the settings window.
        private static string Listed(string shown, string category)
        {
            return Regex.Match(shown, @"\[" + Regex.Escape(category) + @"\] at \([^)]*\), ([^\[]*)").Groups[1].Value;
        }

        private static decimal X(string shown, string panel)
        {
            return decimal.Parse(Regex.Matches(shown, "^  " + panel + @" at \((-?[\d.]+),", RegexOptions.Multiline).Last().Groups[1].Value, CultureInfo.InvariantCulture);
        }

        // J40: each display language renames the settings in the settings window and the panels' titles;
        // on Auto, a change of the game's language renames them again.
        [Fact]
        public void DisplayLanguageRenamesSettingsAndPanelTitles()
        {
            Run("open", "frames 2");
            Run(Button(Run("key F1", "show"), "Brinolix's Equipment Slots"), "key F1");
            foreach (var (language, category, scale) in new[] { ("日本語", "装備", "サイズ"), ("English", "Equipment", "Scale"),
                ("Deutsch", "Ausrüstung", "Skalierung"), ("Français", "Équipement", "Échelle"), ("한국어", "장비", "크기") })
            {
                string titles = Regex.Match(Run("set [UI] Display Language = " + language, "show"), "^panel titles: (.*)$", RegexOptions.Multiline).Groups[1].Value;
                Assert.EndsWith(", " + category, titles);
                string shown = Run("key F1", "show");
                Assert.Contains(scale, Listed(Run(Button(shown, category), "show"), category).Split(", "));
                Run("key F1");
            }
            Run("set [UI] Display Language = 自動", "language German");
            Assert.Contains("panel titles: Met, Essen,", Run("show"));
            Assert.Contains("[Ausrüstung]", Run("key F1", "show"));
            Run("quit");
        }

        // On Auto, a game language the plug-in has no text for reads as English; a chosen language stays
        // whatever the game's.
        [Fact]
        public void UnknownGameLanguageFallsBackToEnglishAndAChosenLanguageStays()
        {
            Run("open", "language German", "language Swedish");
            Assert.Contains("panel titles: Mead, Food,", Run("show"));
            Assert.Contains("[Equipment]", Run(Button(Run("key F1", "show"), "Brinolix's Equipment Slots"), "show"));
            Run("key F1", "set [UI] Display Language = 日本語", "language French");
            Assert.Contains("panel titles: ミード, 食べ物,", Run("show"));
            Run("quit");
        }

        // J41: while the settings window is open, the panels keep their layout and take no drag under the
        // window; once it closes, both apply again.
        [Fact]
        public void PanelsTakeNoInputWhileTheSettingsWindowIsOpen()
        {
            Run("open", "frames 2", "key F1", "set [Equipment Panel] Position X = -200");
            Assert.Equal(-298m, X(Run("frames 2", "show"), "LanmelinEquipmentPanel"));
            decimal x = X(Run("key F1", "frames 2", "show"), "LanmelinEquipmentPanel");
            Assert.NotEqual(-298m, x);
            string[] drag = { "mousedown on LanmelinEquipmentPanel", "move by 10 -5", "mouseup by 0 0", "show" };
            Assert.Equal(x, X(Run(new[] { "key F1" }.Concat(drag).ToArray()), "LanmelinEquipmentPanel"));
            Assert.Equal(x + 10, X(Run(new[] { "key F1" }.Concat(drag).ToArray()), "LanmelinEquipmentPanel"));
            Run("quit");
        }

        // J42: without the avatar mods, the plug-in's wait for the Valkyr mod ends with its message and the
        // visuals stay on the character; with them loaded, it patches the Valkyr armour's Apply method, the
        // utility visuals follow the Valkyr body, and on a VRM avatar the hip item follows its hips while the
        // utility visuals go.
        [Fact]
        public void VisualsFollowTheAvatarModsWhenLoaded()
        {
            TextWriter console = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try
            {
                Run("set [Debug] Debug Log = true", "set [Appearance Panel] Position X = -600", "give SwordIron", "give BeltWanderer", "give RingSwift",
                    "use BeltWanderer", "use RingSwift", "open", "guiclick Waist", "guiclick SwordIron", "close", "frames 610");
                Assert.Contains("LokiValkyr.ValkyrArmor.Apply was not found", log.ToString());
                string shown = Run("avatar vrm", "show");
                Assert.Contains("no such avatar mod loaded: vrm", shown);
                Assert.Contains("  RingSwift on ", shown);
                Assert.Contains("  SwordIron on BackTool_attach", shown);
                Assert.DoesNotContain("ValkyrBody", shown);
                Run("restart", "mods", "frames 2");
                Assert.Contains("installed postfix on LokiValkyr.ValkyrArmor.Apply", log.ToString());
                Assert.Contains("  RingSwift on ValkyrBody", Run("avatar valkyr", "show"));
                shown = Run("load", "avatar vrm", "frames 20", "show");
                Assert.Contains("  SwordIron on VRM", shown);
                Assert.DoesNotContain("RingSwift on", shown);
            }
            finally
            {
                System.Console.SetOut(console);
            }
            Run("quit");
        }
    }
}
