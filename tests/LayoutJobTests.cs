using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J27-J34, driven through the start: settings, pointer drags over headers, the settings window's
    // buttons, hovering a cell; then what the screen shows.
    public class LayoutJobTests : StartSession
    {
        // Quits and launches again with the same config folder.
        private void Relaunch()
        {
            string folder = world.ConfigPath;
            Run("quit");
            world = World.Start(folder);
        }

        // The last "NAME at (x,y) scale s" line of a printout.
        private static (decimal X, decimal Y, decimal Scale) Where(string shown, string name)
        {
            Match m = Regex.Matches(shown, "^ *" + Regex.Escape(name) + @"(?: \(hidden\))? at \((-?[\d.]+),(-?[\d.]+)\) scale ([\d.]+)", RegexOptions.Multiline).LastOrDefault();
            Assert.True(m != null, name + " not in:\n" + shown);
            return (N(m.Groups[1].Value), N(m.Groups[2].Value), N(m.Groups[3].Value));
        }

        // The screen point of the settings window's nth button with this label.
        private static string Button(string shown, string label, int nth = 0)
        {
            Match m = Regex.Matches(shown, @"\[(?:✓ )?" + Regex.Escape(label) + @"\] at \((-?[\d.]+),(-?[\d.]+)\)").ElementAt(nth);
            return "click at " + m.Groups[1].Value + " " + m.Groups[2].Value;
        }

        private static decimal N(string text)
        {
            return decimal.Parse(text, CultureInfo.InvariantCulture);
        }

        private string Setting(string section, string key)
        {
            string text = File.ReadAllText(Path.Combine(world.ConfigPath, CyviLioPlugin.PluginGUID + ".cfg"));
            string body = text.Substring(text.IndexOf("[" + section + "]"));
            return Regex.Match(body, "^" + Regex.Escape(key) + " = (.*)$", RegexOptions.Multiline).Groups[1].Value;
        }

        // J27: a panel's, a quick bar's and a game window's X, Y and Scale settings apply while the screen is open.
        [Fact]
        public void LayoutSettingsMoveAndScaleTheirPanelBarAndWindowLive()
        {
            string before = Run("open", "frames 30", "show");
            string after = Run("set [Equipment Panel] Position X = 100", "set [Equipment Panel] Scale = 1.2",
                "set [Hotbar - Food] Position X = 300", "set [Crafting Window] Position X = 50", "set [Crafting Window] Scale = 0.8", "show");
            Assert.Equal((-550m, Where(before, "LanmelinEquipmentPanel").Y, 1.2m), Where(after, "LanmelinEquipmentPanel"));
            Assert.Equal(300m, Where(after, "quick bar LanmelinFoodHotBar").X);
            Assert.Equal((50m, Where(before, "window crafting").Y, 0.8m), Where(after, "window crafting"));
            Run("quit");
        }

        // J28: the panel follows a drag on its header, and its new X and Y are in the config file.
        [Fact]
        public void DraggingAPanelHeaderWritesItsPositionToTheConfig()
        {
            var before = Where(Run("open", "show"), "LanmelinEquipmentPanel");
            var after = Where(Run("mousedown on LanmelinEquipmentPanel", "move by 10 -5", "move by 10 -5", "mouseup by 0 0", "show"), "LanmelinEquipmentPanel");
            Assert.Equal((before.X + 20m, before.Y - 10m), (after.X, after.Y));
            Assert.Equal(("372", "-678"), (Setting("Equipment Panel", "Position X"), Setting("Equipment Panel", "Position Y")));
            Run("quit");
        }

        // While a drag is on, the release that ends it over the PvP check box does not click it.
        [Fact]
        public void TheReleaseEndingADragClicksNothing()
        {
            Run("set [Inventory] Mouse Move = false", "open", "click on PVP");
            Assert.True(world.Player.IsPVPEnabled());
            var before = Where(Run("set [Inventory] Mouse Move = true", "show"), "window inventory");
            var after = Where(Run("mousedown on PVP", "move by 30 -20", "mouseup by 0 0", "show"), "window inventory");
            Assert.Equal((before.X + 30m, before.Y - 20m), (after.X, after.Y));
            Assert.True(world.Player.IsPVPEnabled());
            Run("quit");
        }

        // J29: a game window dragged by its header and scaled is placed so again on the next launch.
        [Fact]
        public void AGameWindowKeepsItsPlaceAndScaleAcrossLaunches()
        {
            var before = Where(Run("open", "frames 30", "show"), "window crafting");
            Run("mousedown on Crafting", "move by 50 -20", "mouseup by 0 0", "set [Crafting Window] Scale = 0.8");
            Relaunch();
            Assert.Equal((before.X + 50m, before.Y - 20m, 0.8m), Where(Run("open", "frames 30", "show"), "window crafting"));
            Run("quit");
        }

        // J30: the chest window is dragged by its header and scaled; opened again, it keeps both.
        [Fact]
        public void TheChestWindowIsDraggedScaledAndKeepsItsPlace()
        {
            var before = Where(Run("chest", "show"), "window chest");
            Run("mousedown on Container", "move by 40 -30", "mouseup by 0 0", "set [Storage Panel] Scale = 0.8", "close");
            Assert.Equal((before.X + 40m, before.Y - 30m, 0.8m), Where(Run("chest", "show"), "window chest"));
            Run("quit");
        }

        // J31: the item tooltip follows its offset and scale settings.
        [Fact]
        public void TheTooltipTakesItsOffsetAndScale()
        {
            var before = Where(Run("give Club", "open", "move 4 12", "show"), "tooltip on screen");
            var after = Where(Run("set [Inventory Tooltip] Position X = 100", "set [Inventory Tooltip] Scale = 1.2", "show"), "tooltip on screen");
            Assert.Equal((before.X + 100m, 1.2m), (after.X, after.Scale));
            Assert.DoesNotContain("tooltip", Run("move 1 0", "show"));
            Run("quit");
        }

        // J32: Preset 1 on a first launch; the settings window's Load buttons set every position, Save keeps the current ones.
        [Fact]
        public void PresetButtonsLoadAndSaveTheLayout()
        {
            string shown = Run("open", "show");
            Assert.Equal((-298m, 438m), (Where(shown, "LanmelinEquipmentPanel").X, Where(shown, "LanmelinEquipmentPanel").Y));
            shown = Run("key F1", "show");
            shown = Run(Button(shown, "Brinolix's Equipment Slots"), "show");
            Assert.Contains("[✓ Preset 1]", shown);
            shown = Run(Button(shown, "Preset 2"), "frames 2", "show");
            Assert.Equal((-296m, 522m), (Where(shown, "LanmelinEquipmentPanel").X, Where(shown, "LanmelinEquipmentPanel").Y));
            Assert.Equal("2", Setting("Layout Presets", "Selected Preset"));
            shown = Run("set [Equipment Panel] Position X = 0", Button(shown, "Preset 3", 1), Button(shown, "Preset 1"), "frames 2", "show");
            Assert.Equal(-298m, Where(shown, "LanmelinEquipmentPanel").X);
            Assert.Equal(-650m, Where(Run(Button(shown, "Preset 3"), "key F1", "show"), "LanmelinEquipmentPanel").X);
            Run("quit");
        }

        // J33: Panel Background off hides the plug-in's panel backgrounds, not the game's.
        [Fact]
        public void PanelBackgroundOffHidesOnlyTheAddedBackgrounds()
        {
            string shown = Run("chest", "set [UI] Panel Background = false", "show");
            string backgrounds = Regex.Match(shown, "^backgrounds: (.*)$", RegexOptions.Multiline).Groups[1].Value;
            Assert.Equal(9, Regex.Matches(backgrounds, @"Panel Bkg\(Clone\) \(hidden\)").Count);
            Assert.Contains("Player,", backgrounds);
            Assert.Contains("Container", backgrounds);
            Assert.DoesNotContain("Container (hidden)", backgrounds);
            Assert.DoesNotContain("(hidden)", Run("set [UI] Panel Background = true", "show").Split('\n').First(l => l.StartsWith("backgrounds")));
            Run("quit");
        }

        // J34: Infinite Carry Weight lifts the local player's limit; off, the game's limit is back.
        [Fact]
        public void InfiniteCarryWeightLiftsTheLimit()
        {
            Assert.Contains("max carry weight 300", Run("show"));
            Assert.Contains("max carry weight 999999", Run("set [Gameplay] Infinite Carry Weight = true", "show"));
            Assert.Contains("max carry weight 300", Run("set [Gameplay] Infinite Carry Weight = false", "show"));
            Run("quit");
        }

        // Scales set out of range are held to it for panels, game windows, the chest and the tooltip.
        [Fact]
        public void ScalesStayInTheirRange()
        {
            string shown = Run("give Club", "chest", "frames 30", "set [Equipment Panel] Scale = 3", "set [Crafting Window] Scale = 0.1",
                "set [Storage Panel] Scale = 0.1", "set [Inventory Tooltip] Scale = 5", "move 4 12", "show");
            Assert.Equal(1.5m, Where(shown, "LanmelinEquipmentPanel").Scale);
            Assert.Equal(0.4m, Where(shown, "window crafting").Scale);
            Assert.Equal(0.4m, Where(shown, "window chest").Scale);
            Assert.Equal(1.5m, Where(shown, "tooltip on screen").Scale);
            Run("quit");
        }

        // Awake turns panel coordinates saved in format 2 into the current form, and a Cape Scale of 1 saved
        // before preset format 16 into 0.82, once: the panel stays where the old values put it on the next
        // launch, and a Cape Scale of 1 chosen afterwards is kept.
        [Fact]
        public void OldCoordinatesAreMigratedOnce()
        {
            string folder = Directory.CreateTempSubdirectory("cyvilio-old").FullName;
            File.WriteAllText(Path.Combine(folder, CyviLioPlugin.PluginGUID + ".cfg"), "[Layout Presets]\nPreset Format = 15\n[UI Coordinates]\nCoordinate Format = 2\n"
                + "[Equipment Panel]\nPosition X = -300\nPosition Y = 100\n[Cape Panel]\nScale = 1\n");
            world = World.Start(folder);
            string shown = Run("open", "show");
            Assert.Equal((-300m, 100m), (Where(shown, "LanmelinEquipmentPanel").X, Where(shown, "LanmelinEquipmentPanel").Y));
            Assert.Equal(0.82m, Where(shown, "LanmelinCapePanel").Scale);
            Assert.Equal(("350", "-350", "3"), (Setting("Equipment Panel", "Position X"), Setting("Equipment Panel", "Position Y"), Setting("UI Coordinates", "Coordinate Format")));
            Run("set [Cape Panel] Scale = 1");
            Relaunch();
            shown = Run("open", "show");
            Assert.Equal((-300m, 100m), (Where(shown, "LanmelinEquipmentPanel").X, Where(shown, "LanmelinEquipmentPanel").Y));
            Assert.Equal(1m, Where(shown, "LanmelinCapePanel").Scale);
            Run("quit");
        }
    }
}
