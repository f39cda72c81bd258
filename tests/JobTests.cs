using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J1-J4, driven through the start as a player would: its actions, then what the screen shows.
    public class JobTests : StartSession
    {
        private ItemDrop.ItemData Item(string prefab, int nth = 0)
        {
            return world.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).ElementAt(nth);
        }

        private static void At(ItemDrop.ItemData item, int x, int y)
        {
            Assert.Equal((x, y), (item.m_gridPos.x, item.m_gridPos.y));
        }

        // J1: a player spawned with items in the normal rows gets the five reserved rows below the
        // nine base rows; the items keep their cells.
        [Fact]
        public void SpawnedPlayerHasTheReservedRowsAndKeepsItsItems()
        {
            Run("give Club", "give Resin 5", "save", "load");
            Assert.Equal(14, world.Player.GetInventory().GetHeight());
            At(Item("Club"), 0, 0);
            At(Item("Resin"), 1, 0);
            Run("quit");
        }

        // J2: opening the inventory builds the nine panels, each showing its share of the reserved cells.
        [Fact]
        public void OpeningTheInventoryShowsEachPanelWithItsSlots()
        {
            string shown = Run("open", "show");
            var slots = Regex.Matches(shown, @"^  (Lanmelin\w+Panel) at .*\n    slots: (.*)$", RegexOptions.Multiline)
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Split(", ").Length);
            Assert.Equal(new (string, int)[] { ("LanmelinAmmoPanel", 3), ("LanmelinCapePanel", 2), ("LanmelinCoinPanel", 1),
                ("LanmelinEquipmentPanel", 6), ("LanmelinFoodPanel", 5), ("LanmelinMeadPanel", 5), ("LanmelinMiscPanel", 5),
                ("LanmelinSpecialPanel", 6), ("LanmelinUtilityPanel", 6) }, slots.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)));
            Assert.Contains("inventory 8x14 (open)", shown);
            Run("close");
            Assert.Contains("LanmelinEquipmentPanel (hidden)", Run("show"));
            Run("quit");
        }

        // J3: on the next refresh each kind moves into the first slot of its panel.
        [Fact]
        public void ItemsMoveIntoTheSlotsOfTheirKind()
        {
            Run("give ArmorLeatherChest", "use ArmorLeatherChest", "give CookedMeat 5", "give MeadHealthMinor 2", "give ArrowWood 20",
                "give Coins 40", "give CryptKey", "give Resin 10", "open");
            At(Item("ArmorLeatherChest"), 2, 9);
            Assert.True(Item("ArmorLeatherChest").m_equipped);
            At(Item("CookedMeat"), 7, 10);
            At(Item("MeadHealthMinor"), 4, 11);
            At(Item("ArrowWood"), 1, 12);
            At(Item("Resin"), 4, 12);
            At(Item("CryptKey"), 1, 13);
            At(Item("Coins"), 7, 13);
            Run("quit");
        }

        // J4: items picked up from the ground go straight into free matching slots, unworn; with the
        // slots full, the next one goes to the normal grid.
        [Fact]
        public void PickedUpItemsGoStraightIntoFreeSlots()
        {
            Run("pickup HelmetLeather", "pickup BeltStrength", "pickup CapeWolf", "pickup HelmetBronze", "pickup HelmetIron");
            At(Item("HelmetLeather"), 0, 9);
            At(Item("HelmetBronze"), 1, 9);
            At(Item("BeltStrength"), 6, 9);
            At(Item("CapeWolf"), 5, 10);
            At(Item("HelmetIron"), 0, 0);
            Assert.DoesNotContain(world.Player.GetInventory().GetAllItems(), i => i.m_equipped);
            Run("quit");
        }

        // Once a panel is full, a further item of its kind stays where it is, refresh after refresh.
        [Fact]
        public void AnItemWithoutAFreeSlotIsNeverMoved()
        {
            Run("give Resin 50", "give Feathers 50", "give Resin 50", "give Feathers 50", "give Resin 50", "give Club", "open");
            Assert.All(new[] { Item("Resin"), Item("Feathers"), Item("Resin", 1), Item("Feathers", 1), Item("Resin", 2) }, i => Assert.True(i.m_gridPos.y >= 12));
            At(Item("Club"), 5, 0);
            Run("close", "open");
            At(Item("Club"), 5, 0);
            Run("quit");
        }

        // An item the player takes out of its slot into the normal grid is not sorted back.
        [Fact]
        public void AnItemTakenOutOfItsSlotIsNotSortedBack()
        {
            Run("give CookedMeat 5", "open", "mousedown 7 10", "mouseup 3 2", "close", "open");
            At(Item("CookedMeat"), 3, 2);
            Assert.True(Item("CookedMeat").m_customData.ContainsKey(CyviLioPlugin.PluginGUID + ".released"));
            Run("quit");
        }
    }
}
