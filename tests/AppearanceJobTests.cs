using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J19-J25, driven through the start: the pointer on the appearance panel, then what the screen and the character show.
    public class AppearanceJobTests
    {
        private World world;

        // In the start's screen the panel's default place lies over the inventory window's header, which takes the
        // pointer first; each session moves the panel aside.
        private const string Aside = "set [Appearance Panel] Position X = -600";

        private string Run(params string[] lines)
        {
            if (world == null)
            {
                world = World.Start(null);
                lines = new[] { Aside }.Concat(lines).ToArray();
            }
            var output = new StringWriter();
            var actions = new Actions(world, output);
            foreach (string line in lines) actions.Run(line);
            return output.ToString();
        }

        private static string Line(string shown, string start)
        {
            return shown.Split('\n').Last(l => l.StartsWith(start)).TrimEnd('\r');
        }

        private static (float X, float Y) At(string shown, string element)
        {
            Match m = Regex.Matches(Line(shown, "screen: "), Regex.Escape(element) + @" \(([-\d.]+),([-\d.]+)\)").Last();
            return (float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        private static float Number(string line, string pattern)
        {
            return float.Parse(Regex.Match(line, pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // The start run as its own program (a launch of the game) on the config folder, with the player's actions.
        private static string Launch(string config, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(typeof(World).Assembly.Location);
            start.ArgumentList.Add(config);
            using Process program = Process.Start(start);
            foreach (string line in lines) program.StandardInput.WriteLine(line);
            program.StandardInput.Close();
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            return output;
        }

        // A waist preset's data as the waist plug-in's config file holds it.
        private static string Preset(string config, int n)
        {
            string file = File.ReadAllText(Directory.GetFiles(config, "*.waistappearance.cfg").Single());
            return Regex.Match(file, "^Preset " + n + @" Data = (.*?)\r?$", RegexOptions.Multiline).Groups[1].Value;
        }

        // How the printout shows a hip item placed by a preset's "prefab|scale|x|y|z|rx|ry|rz" entry.
        private static string HipLine(string preset, string prefab)
        {
            float[] v = preset.Split(';').First(e => e.StartsWith(prefab + "|")).Split('|').Skip(1)
                .Select(t => (float)System.Math.Round(float.Parse(t, System.Globalization.CultureInfo.InvariantCulture), 2) + 0f).ToArray();
            string F(int i) => v[i].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            return "  " + prefab + " on BackTool_attach at (" + F(1) + "," + F(2) + "," + F(3) + ") cm, rotation (" + F(4) + "," + F(5) + "," + F(6) + "), scale " + F(0);
        }

        // The looks the panel's list offers: the icons drawn below "Select Appearance".
        private static string[] Listed(string shown)
        {
            string screen = Line(shown, "screen: ");
            return Regex.Matches(screen.Substring(screen.IndexOf("Select Appearance")), @", ([A-Za-z]\w+) \(").Select(m => m.Groups[1].Value)
                .Where(n => n != "UnityWhite").ToArray();
        }

        // J19: the panel opens with the inventory; its tabs answer the pointer, its header drags it.
        [Fact]
        public void ThePanelOpensWithTheInventoryAndItsTabsAndHeaderAnswerThePointer()
        {
            string shown = Run("give HelmetLeather", "give ArmorLeatherLegs", "open", "guiclick Legs", "show");
            Assert.Equal(new[] { "ArmorLeatherLegs" }, Listed(shown));
            var before = At(shown, "Appearance");
            shown = Run("guidrag Appearance 100 -40", "show");
            Assert.Equal(before.X + 100f, At(shown, "Appearance").X, 1);
            Assert.Equal(before.Y - 40f, At(shown, "Appearance").Y, 1);
            Assert.DoesNotContain("screen: ", Run("close", "show"));
            Run("quit");
        }

        // J20: a chosen look shows on the worn chest (and the preview's clone), Hidden shows none, and the choice survives save and load.
        [Fact]
        public void AChosenLookShowsOnTheWornPieceAndSurvivesALogIn()
        {
            Run("give ArmorLeatherChest", "give ArmorBronzeChest", "use ArmorLeatherChest", "open", "guiclick Chest", "guiclick ArmorBronzeChest");
            string shown = Run("show");
            Assert.Contains("chest ArmorBronzeChest,", Line(shown, "character: "));
            Assert.Contains("chest ArmorBronzeChest,", Line(shown, "  Character "));
            Assert.Contains("chest -,", Line(Run("guiclick Hidden", "show"), "character: "));
            Assert.Contains("chest ArmorLeatherChest,", Line(Run("guiclick Normal", "show"), "character: "));
            Run("guiclick ArmorBronzeChest", "save", "load");
            Assert.Contains("chest ArmorBronzeChest,", Line(Run("show"), "character: "));
            Run("quit");
        }

        // J21: pieces once held stay among the known looks after they have left the inventory (into the tombstone).
        [Fact]
        public void ALookOnceHeldStaysKnownAfterTheItemIsGone()
        {
            string shown = Run("give HelmetLeather", "give HelmetBronze", "frames 2", "die", "open", "guiclick Head", "show");
            Assert.Empty(world.Player.GetInventory().GetAllItems());
            Assert.Equal(new[] { "HelmetBronze", "HelmetLeather" }, Listed(shown).OrderBy(n => n));
            Run("quit");
        }

        // J22: hip items chosen on the Waist tab hang at the hip as the waist plug-in's config places them; chosen again,
        // they go. Which preset's values SwordIron holds depends on whether this is the process's first launch.
        [Fact]
        public void ChosenHipItemsHangAtTheHipAsConfiguredAndGoWhenChosenAgain()
        {
            string shown = Run("give SwordIron", "give KnifeFlint", "open", "guiclick Waist", "guiclick SwordIron", "guiclick KnifeFlint", "show");
            Assert.Contains(Line(shown, "  SwordIron on "), new[] { 1, 2, 3 }.Select(n => HipLine(Preset(world.ConfigPath, n), "SwordIron")));
            Assert.Contains("  KnifeFlint on BackTool_attach", shown);
            Assert.Contains("2/8", Line(shown, "screen: "));
            shown = Run("guiclick SwordIron", "show");
            Assert.DoesNotContain("SwordIron on", shown);
            Assert.Contains("1/8", Line(shown, "screen: "));
            Run("quit");
        }

        // J23: items worn in the extra utility slots are shown on the character and go when taken off.
        [Fact]
        public void ItemsInTheExtraUtilitySlotsAreShownUntilTakenOff()
        {
            Run("give BeltWanderer", "give RingSwift", "use BeltWanderer", "use RingSwift", "frames 2");
            string shown = Run("show");
            Assert.Contains("utility BeltWanderer,", Line(shown, "character: "));
            Assert.Contains("  RingSwift on ", shown);
            shown = Run("use RingSwift", "frames 2", "show");
            Assert.DoesNotContain("RingSwift on", shown);
            Assert.Contains("utility BeltWanderer,", Line(shown, "character: "));
            Run("quit");
        }

        // J24: the preview's clone, camera and light exist while the panel is shown; the wheel zooms, a right-drag turns the model.
        [Fact]
        public void ThePreviewZoomsWithTheWheelAndTurnsWithARightDrag()
        {
            string shown = Run("open", "show");
            Assert.Contains("renders CyviLio_AppearancePreview 290x544, fov 26", Line(shown, "camera "));
            Assert.Contains("  Light ", shown);
            float distance = Number(Line(shown, "  Character "), @"Character ([\d.]+) away");
            float yaw = Number(Line(shown, "  Character "), @"yaw ([-\d.]+)");
            shown = Run("guiwheel CyviLio_AppearancePreview 1", "guirightdrag CyviLio_AppearancePreview 50 0", "show");
            Assert.True(Number(Line(shown, "  Character "), @"Character ([\d.]+) away") < distance);
            Assert.Equal(yaw - 40f, Number(Line(shown, "  Character "), @"yaw ([-\d.]+)"), 1);
            Assert.EndsWith("(off)", Line(Run("close", "frames 2", "show"), "camera "));
            Run("quit");
        }

        // J25: the light item at the hip gets the light plug-in's brightness, range and shadow shares of its own values.
        [Fact]
        public void TheAppearanceLightTakesTheConfiguredShareOfItsOwnBrightness()
        {
            string shown = Run("give LanmelinLight", "open", "guiclick Waist", "guiclick LanmelinLight", "show");
            Assert.Equal("    light intensity 1.98, range 7.76, shadow 0.75", Line(shown, "    light "));
            shown = Run("set [見た目ライト] BrightnessPercent = 50", "guiclick LanmelinLight", "guiclick LanmelinLight", "show");
            Assert.Equal("    light intensity 1.5, range 7.76, shadow 0.75", Line(shown, "    light "));
            Run("quit");
        }

        // J26: the waist presets' Load and Save buttons in the settings window load and store the hip settings; the preset
        // loaded last is the startup preset, applied once when the game is next launched (each launch its own process).
        [Fact]
        public void WaistPresetsLoadAndSaveAndTheLastLoadedStartsTheNextLaunch()
        {
            string config = Directory.CreateTempSubdirectory("cyvilio-config").FullName;
            string[] hang = { Aside, "give SwordIron", "open", "guiclick Waist", "guiclick SwordIron", "close", "show" };
            string first = Launch(config, hang.Concat(new[] { "key F1", "click at 210 998", "click at 218 902", "frames 2", "show",
                "set [腰武器設定] Scale v231 - SwordIron = 1.5", "click at 134 926", "click at 218 878", "frames 2", "show",
                "click at 218 926", "frames 2", "show", "key F1" }).ToArray());
            string[] swords = first.Split('\n').Where(l => l.StartsWith("  SwordIron on ")).Select(l => l.TrimEnd('\r')).ToArray();
            string saved = Preset(config, 1);
            Assert.StartsWith("SwordIron|1.5|", saved.Split(';').Single(e => e.StartsWith("SwordIron|")));
            Assert.Equal(new[] { 3, 2, 3, 1 }.Select(n => HipLine(n == 1 ? saved : Preset(config, n), "SwordIron")), swords);
            Assert.Equal(HipLine(saved, "SwordIron"), Line(Launch(config, hang), "  SwordIron on "));
        }

        // Each tab offers only the looks of its own slot.
        [Fact]
        public void EachTabOffersOnlyTheLooksOfItsSlot()
        {
            Run("give HelmetLeather", "give ArmorLeatherChest", "give ArmorLeatherLegs", "give CapeWolf", "give SwordIron", "give BeltStrength",
                "give Club", "give CookedMeat", "open");
            Assert.Equal(new[] { "HelmetLeather" }, Listed(Run("guiclick Head", "show")));
            Assert.Equal(new[] { "ArmorLeatherChest" }, Listed(Run("guiclick Chest", "show")));
            Assert.Equal(new[] { "ArmorLeatherLegs" }, Listed(Run("guiclick Legs", "show")));
            Assert.Equal(new[] { "CapeWolf" }, Listed(Run("guiclick Cape", "show")));
            Assert.Equal(new[] { "BeltStrength", "SwordIron" }, Listed(Run("guiclick Waist", "show")).OrderBy(n => n));
            Run("quit");
        }

        // Saved looks whose items the game no longer has are skipped on load, not thrown on.
        [Fact]
        public void SavedLooksOfItemsTheGameNoLongerHasAreSkipped()
        {
            Run("give ArmorBronzeChest", "give SwordIron", "give KnifeFlint", "open", "guiclick Chest", "guiclick ArmorBronzeChest",
                "guiclick Waist", "guiclick SwordIron", "guiclick KnifeFlint", "close", "save");
            foreach (string gone in new[] { "ArmorBronzeChest", "SwordIron" })
            {
                world.Db.m_items.Remove(world.Prefab(gone));
                ZNetScene.instance.m_prefabs.RemoveAll(p => p.name == gone);
            }
            string shown = Run("load", "open", "guiclick Waist", "show");
            Assert.Equal(new[] { "KnifeFlint" }, Listed(shown));
            Assert.Contains("1/8", Line(shown, "screen: "));
            Assert.Contains("  KnifeFlint on BackTool_attach", shown);
            Assert.DoesNotContain("SwordIron on", shown);
            Run("quit");
        }
    }
}
