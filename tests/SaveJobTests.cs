using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J36-J39, driven through the start: saving, quitting, loading, dying and looting the tombstone.
    public class SaveJobTests
    {
        private const string Key = CyviLioPlugin.PluginGUID + ".";
        private readonly StringWriter output = new StringWriter();
        private Actions actions;

        private Player Player => actions.World.Player;

        private string Run(params string[] lines)
        {
            if (actions == null) actions = new Actions(World.Start(null), output);
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines) actions.Run(line);
            return output.ToString().Substring(start);
        }

        private ItemDrop.ItemData Item(string prefab)
        {
            return Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == prefab);
        }

        private static void At(ItemDrop.ItemData item, int x, int y, bool worn)
        {
            Assert.Equal((x, y, worn), (item.m_gridPos.x, item.m_gridPos.y, item.m_equipped));
        }

        // Every item with its cell, worn state and (with marks) the plug-in's marks, as a line each.
        private string Layout(bool marks = true)
        {
            return string.Join("\n", Player.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
                .Select(i => i.m_dropPrefab.name + " " + i.m_gridPos + " " + i.m_equipped + (marks ? " " + string.Join(";", i.m_customData.OrderBy(p => p.Key)) : "")));
        }

        private static readonly string[] TwoSetsUtilitiesAndCapes =
        {
            "give HelmetLeather", "give HelmetBronze", "give ArmorLeatherChest", "give ArmorBronzeChest", "give ArmorLeatherLegs", "give ArmorBronzeLegs",
            "use HelmetLeather", "use HelmetBronze", "use ArmorLeatherChest", "use ArmorBronzeChest", "use ArmorLeatherLegs", "use ArmorBronzeLegs",
            "give BeltStrength", "give BeltWanderer", "give RingSwift", "use BeltStrength", "use BeltWanderer", "use RingSwift", "use BeltWanderer",
            "give CapeWolf", "give CapeLinen", "use CapeWolf", "use CapeLinen", "open", "close",
        };

        // J36: both armour sets, the worn and the taken-off utilities and the active cape come back in
        // the same slots and states after a save and a log-in.
        [Fact]
        public void SlotsWornStatesAndActiveCapeComeBackAfterSaveAndLoad()
        {
            Run(TwoSetsUtilitiesAndCapes);
            At(Item("HelmetBronze"), 1, 9, true);
            At(Item("BeltWanderer"), 7, 9, false);
            At(Item("CapeLinen"), 6, 10, true);
            string before = Layout();
            Run("save", "load", "open");
            Assert.Equal(before, Layout());
            Run("quit");
        }

        // J37: on quitting, the unworn items of the added rows are saved in the game's own four rows,
        // so the game started without the plug-ins loads them all; the quitting player had them put
        // back in their slots.
        [Fact]
        public void QuittingSavesTheAddedRowsInTheGamesOwnRows()
        {
            Run("give CookedMeat 3", "give Coins 50", "give HelmetLeather", "give Club", "open", "close");
            var slotted = Player.GetInventory().GetAllItems().ToDictionary(i => i, i => i.m_gridPos);
            Assert.All(slotted.Values, p => Assert.True(p.y >= 9));
            Assert.Contains("started without the plug-ins", Run("restart vanilla"));
            Assert.All(slotted, p => Assert.Equal(p.Value, p.Key.m_gridPos));
            Assert.Equal(4, Player.GetInventory().GetHeight());
            Assert.Equal(new[] { "Club", "Coins", "CookedMeat", "HelmetLeather" }, Player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
            Assert.All(Player.GetInventory().GetAllItems(), i => Assert.True(i.m_gridPos.y < 4 && i.m_customData.ContainsKey(Key + "save.relocated")));
            Run("quit");
        }

        // J37, no room: with the game's rows full, an item of the added rows stays in its slot for the
        // save, and the game without the plug-ins cannot load it.
        [Fact]
        public void AnItemWithoutRoomInTheGamesRowsStaysInItsSlot()
        {
            Run("give CookedMeat 3", "give Coins 50", "open", "close");
            Run(Enumerable.Repeat("give Club", 31).ToArray());
            Run("restart vanilla");
            Assert.True(Item("CookedMeat").m_gridPos.y < 4);
            Assert.DoesNotContain(Player.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "Coins");
            Run("quit");
        }

        // J38: logging in with items in the added rows drops none of them; the worn belt and cape are
        // worn again, and their effects start without a message on the screen.
        [Fact]
        public void LoadingKeepsTheAddedRowsAndWearsAgainWithoutStartupMessages()
        {
            Run("frames 200", "give BeltStrength", "use BeltStrength", "give CapeWolf", "use CapeWolf", "give CookedMeat 3", "give Coins 50", "open", "close");
            Assert.Contains("$se_beltstrength_start | $se_capewolf_start", Run("show"));
            string before = Layout(marks: false);
            string shown = Run("restart", "show");
            Assert.Equal(before, Layout(marks: false));
            At(Item("BeltStrength"), 6, 9, true);
            At(Item("CapeWolf"), 5, 10, true);
            Assert.Contains("messages: \n", shown.Replace("\r", ""));
            Run("quit");
        }

        // J39: dying puts the worn and slotted gear in the tombstone with its slot and worn marks;
        // looting it puts each piece back in its slot, worn again.
        [Fact]
        public void DeathAndLootingPutGearBackInItsSlotsWorn()
        {
            Run("give HelmetLeather", "give ArmorLeatherChest", "give ArmorBronzeChest", "use HelmetLeather", "use ArmorLeatherChest",
                "give BeltStrength", "give RingSwift", "use BeltStrength", "give CapeWolf", "give CapeLinen", "use CapeLinen", "give CookedMeat 3", "open", "close");
            string before = Layout();
            ItemDrop.ItemData chest = Item("ArmorLeatherChest");
            Run("die");
            Assert.Empty(Player.GetInventory().GetAllItems());
            Assert.Equal(("1", "2", "1"), (chest.m_customData[Key + "deathreturn"], chest.m_customData[Key + "deathreturn.slot"], chest.m_customData[Key + "deathreturn.equipped"]));
            Assert.Contains("looted the tombstone", Run("loot", "open"));
            Assert.Equal(before, Layout());
            At(Item("CapeLinen"), 6, 10, true);
            At(Item("ArmorBronzeChest"), 3, 9, false);
            Run("quit");
        }

        // What the code marked for the tombstone is gone once the gear is back: a piece the player takes
        // off afterwards stays off.
        [Fact]
        public void TombstoneMarksAreClearedOnceRestored()
        {
            Run("give HelmetLeather", "use HelmetLeather", "give BeltStrength", "use BeltStrength", "die", "loot", "open");
            Assert.DoesNotContain(Player.GetInventory().GetAllItems().SelectMany(i => i.m_customData.Keys), k => k.StartsWith(Key + "deathreturn"));
            Run("use HelmetLeather", "use BeltStrength", "close", "open");
            At(Item("HelmetLeather"), 0, 9, false);
            At(Item("BeltStrength"), 6, 9, false);
            Run("quit");
        }

        // A character saved by the game without the plug-ins loads with them and sorts as J3: worn
        // armour and belt into their slots, still worn, the rest into the panels of their kinds.
        [Fact]
        public void ASaveWithoutThePlugInLoadsWithItAndSorts()
        {
            Run("restart vanilla", "give CookedMeat 3", "give HelmetLeather", "use HelmetLeather", "give BeltStrength", "use BeltStrength", "give Coins 20");
            At(Item("HelmetLeather"), 1, 0, true);
            Run("restart", "open");
            At(Item("HelmetLeather"), 0, 9, true);
            At(Item("BeltStrength"), 6, 9, true);
            At(Item("CookedMeat"), 7, 10, false);
            At(Item("Coins"), 7, 13, false);
            Run("quit");
        }
    }
}
