using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J9-J11, driven through the start: the HUD's quick bars, their keyboard hotkeys and the gamepad.
    public class QuickBarJobTests
    {
        private World world;

        private string Run(params string[] lines)
        {
            if (world == null) world = World.Start(null);
            var output = new StringWriter();
            var actions = new Actions(world, output);
            foreach (string line in lines) actions.Run(line);
            return output.ToString();
        }

        private ItemDrop.ItemData Item(string prefab)
        {
            return world.Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);
        }

        // What `show` lists on the bar.
        private static string Bar(string shown, string name)
        {
            return Regex.Match(shown, "^bar " + name + " at .*?: (.*)$", RegexOptions.Multiline).Groups[1].Value;
        }

        // The items every quick bar starts with, sorted into their slots; a sixth food stays in the first row.
        private static readonly string[] Stocked =
        {
            "give CookedMeat 5", "give Bread", "give Honey", "give Raspberry", "give CookedFish", "give Blueberries",
            "give MeadHealthMinor 3", "give ArrowWood 20", "give CapeWolf", "open", "close",
        };

        // J9: each bar shows the items of its slots, at the configured position and scale; the game's bar
        // keeps the first row's item.
        [Fact]
        public void TheQuickBarsShowTheItemsOfTheirSlots()
        {
            string shown = Run(Stocked.Concat(new[] { "set [Hotbar - Ammo] Position X = 300", "set [Hotbar - Ammo] Scale = 1.2", "show" }).ToArray());
            Assert.Equal("1 CapeWolf Alt+B", Bar(shown, "LanmelinCapeHotBar"));
            Assert.Equal("1 MeadHealthMinor 3 Alt+Y", Bar(shown, "LanmelinMeadHotBar"));
            Assert.Equal("1 CookedMeat 5 Alt+H, 2 Bread Alt+J, 3 Honey Alt+K, 4 Raspberry Alt+L, 5 CookedFish Alt+Semicolon", Bar(shown, "LanmelinFoodHotBar"));
            Assert.Equal("1 Blueberries", Bar(shown, "HotKeyBar"));
            Assert.Contains("bar LanmelinAmmoHotBar at (300,-120) scale 1.2: 1 ArrowWood 20 Alt+LeftBracket", shown);
            Run("quit");
        }

        // J10: the default hotkeys eat, drink, equip the ammo and wear the cape of slot 1.
        [Fact]
        public void TheDefaultHotkeysUseSlotOne()
        {
            Run(Stocked.Concat(new[] { "hold LeftAlt", "key H", "key Y", "key LeftBracket", "key B", "release LeftAlt" }).ToArray());
            Assert.Equal(4, Item("CookedMeat").m_stack);
            Assert.Equal(new[] { "$item_cookedmeat" }, world.Player.GetFoods());
            Assert.Equal(2, Item("MeadHealthMinor").m_stack);
            Assert.True(Item("ArrowWood").m_equipped);
            Assert.True(Item("CapeWolf").m_equipped);
            Run("quit");
        }

        // J11: the hotbar buttons step from the game's bar through the cape, ammo, mead and food bars;
        // the use button uses the selected item.
        [Fact]
        public void TheGamepadStepsThroughTheBarsAndUsesTheSelection()
        {
            Run(Stocked);
            foreach (string bar in new[] { "LanmelinCapeHotBar", "LanmelinAmmoHotBar", "LanmelinMeadHotBar", "LanmelinFoodHotBar" })
            {
                string shown = Run("button JoyHotbarRight", "show");
                Assert.Equal(new[] { bar }, Regex.Matches(shown, @"^bar (\w+) .*: .*\*", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
            }
            Run("button JoyHotbarUse");
            Assert.Equal(4, Item("CookedMeat").m_stack);
            Run("quit");
        }

        // A key moved in the config works at once and the old one no longer does; an empty slot's key
        // changes nothing.
        [Fact]
        public void AChangedKeyTakesEffectAndAnEmptySlotsKeyDoesNothing()
        {
            Run("give CookedMeat 5", "open", "close", "set [Hotkeys - Food] Food 1 = G + LeftAlt", "hold LeftAlt", "key H", "key J", "key N");
            Assert.Equal(5, Item("CookedMeat").m_stack);
            Assert.Empty(world.Player.GetFoods());
            Run("key G");
            Assert.Equal(4, Item("CookedMeat").m_stack);
            Run("quit");
        }

        // No hotkey acts while the inventory is open, the chat has the focus or the console is open;
        // the game's own hotbar keys still work.
        [Fact]
        public void HotkeysWaitForTheInventoryChatAndConsoleButTheGamesHotbarKeysWork()
        {
            Run("give CookedMeat 5", "open", "hold LeftAlt", "key H", "release LeftAlt", "close");
            Run("key Return", "hold LeftAlt", "key H", "release LeftAlt", "key Return");
            Run("key F5", "hold LeftAlt", "key H", "release LeftAlt", "key F5");
            Assert.Equal(5, Item("CookedMeat").m_stack);
            Run("give Club", "button Hotbar1");
            Assert.True(Item("Club").m_equipped);
            Run("hold LeftAlt", "key H");
            Assert.Equal(4, Item("CookedMeat").m_stack);
            Run("quit");
        }
    }
}
