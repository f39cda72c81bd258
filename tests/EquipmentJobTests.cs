using System.IO;
using System.Linq;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J5-J8 (armour sets, utility slots, stacked stats, capes) driven through the start's actions.
    public class EquipmentJobTests
    {
        private static readonly string[] Utilities = { "BeltStrength", "BeltWanderer", "RingSwift", "BeltIron", "RingBone", "AmuletAmber", "AmuletJade" };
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
            return world.Player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == prefab);
        }

        private void At(string prefab, int x, int y, bool worn)
        {
            ItemDrop.ItemData item = Item(prefab);
            Assert.Equal((prefab, x, y, worn), (prefab, item.m_gridPos.x, item.m_gridPos.y, item.m_equipped));
        }

        // J5: the second piece of a kind is worn from the other slot of its pair; the first stays, unworn.
        [Fact]
        public void TheSecondPieceOfAKindIsWornAndTheFirstKeepsItsSlot()
        {
            string shown = Run("give HelmetLeather", "use HelmetLeather", "give HelmetBronze", "use HelmetBronze",
                "give ArmorLeatherChest", "use ArmorLeatherChest", "give ArmorBronzeChest", "use ArmorBronzeChest",
                "give ArmorLeatherLegs", "use ArmorLeatherLegs", "give ArmorBronzeLegs", "use ArmorBronzeLegs", "show");
            At("HelmetLeather", 0, 9, false);
            At("HelmetBronze", 1, 9, true);
            At("ArmorLeatherChest", 2, 9, false);
            At("ArmorBronzeChest", 3, 9, true);
            At("ArmorLeatherLegs", 4, 9, false);
            At("ArmorBronzeLegs", 5, 9, true);
            Assert.Contains("worn: helmet $item_helmet_bronze, chest $item_chest_bronze, leg $item_legs_bronze,", shown);
            Run("quit");
        }

        // J6: six utilities are worn from the slots, a seventh from its cell as overflow; one taken off
        // stays in its slot until another utility takes the slot.
        [Fact]
        public void SixUtilitiesAreWornFromTheSlotsAndASeventhAsOverflow()
        {
            Run("open");
            Run(Utilities.Select(u => "give " + u).Concat(Utilities.Select(u => "use " + u)).ToArray());
            string shown = Run("show");
            Assert.Contains("worn utilities: $item_amulet_jade (0,0) overflow, $item_belt_strength (6,9), $item_belt_wanderer (7,9), $item_ring_swift (0,10), "
                + "$item_belt_iron (1,10), $item_ring_bone (2,10), $item_amulet_amber (3,10)\n", shown.Replace("\r", ""));
            Assert.True(Item("AmuletJade").m_customData.ContainsKey(CyviLioPlugin.PluginGUID + ".released"));

            Run("use RingSwift");
            At("RingSwift", 0, 10, false);
            Run("use AmuletJade");
            At("AmuletJade", 0, 0, false);
            Run("use AmuletJade");
            At("AmuletJade", 0, 10, true);
            At("RingSwift", 0, 0, false);
            Assert.Equal("2", Item("AmuletJade").m_customData[CyviLioPlugin.PluginGUID + ".utility.slot"]);
            Run("quit");
        }

        // J7: both worn utilities count once each in armour, weight, eitr regen, set count and effects.
        [Fact]
        public void TwoWornUtilitiesBothCountInThePlayersFigures()
        {
            string shown = Run("give BeltStrength", "use BeltStrength", "give BeltWanderer", "use BeltWanderer", "show");
            Assert.Contains("armour 20, weight 5, eitr regen 0.3, sets: $set_belt 2, effects: ", shown);
            string effects = shown.Split('\n').Single(l => l.StartsWith("armour ")).Split("effects: ")[1].Trim();
            Assert.Equal(new[] { "SE_BeltSet", "SE_Strength", "SE_Wanderer" }, effects.Split(", ").OrderBy(e => e));
            Assert.Contains("armour 10, weight 3, eitr regen 0.2, sets: $set_belt 1, effects: SE_Wanderer\n", Run("use BeltStrength", "show").Replace("\r", ""));
            Run("quit");
        }

        // J8: two capes fill both cape slots; using the other one swaps the worn cape and the active index.
        [Fact]
        public void UsingTheOtherCapeSwapsWhichIsWorn()
        {
            Run("give CapeWolf", "give CapeLinen", "use CapeWolf");
            At("CapeWolf", 5, 10, true);
            At("CapeLinen", 6, 10, false);
            Assert.Equal("0", world.Player.m_customData[CyviLioPlugin.PluginGUID + ".cape.active"]);
            string shown = Run("use CapeLinen", "show");
            At("CapeWolf", 5, 10, false);
            At("CapeLinen", 6, 10, true);
            Assert.Contains("shoulder $item_cape_linen,", shown);
            Assert.Contains("cape.active=1", shown);
            Run("quit");
        }

        // Equipping or picking up other kinds (weapon, cape, ammo, mead) puts none of them in an armour
        // or utility slot, and a utility dragged onto a free helmet slot stays where it was.
        [Fact]
        public void ItemsOfOtherKindsNeverEnterArmourOrUtilitySlots()
        {
            Run("give Club", "give CapeWolf", "give ArrowWood 20", "pickup CapeLinen", "pickup MeadHealthMinor", "give BeltStrength",
                "use Club", "use CapeWolf", "use ArrowWood", "open", "mousedown 6 9", "mouseup 1 9");
            foreach (ItemDrop.ItemData item in world.Player.GetInventory().GetAllItems())
            {
                int index = item.m_gridPos.y < 9 ? -1 : (item.m_gridPos.y - 9) * 8 + item.m_gridPos.x;
                if (index >= 0 && index < 6) Assert.Contains(item.m_shared.m_itemType, new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest, ItemDrop.ItemData.ItemType.Legs });
                if (index >= 6 && index < 13) Assert.Equal(ItemDrop.ItemData.ItemType.Utility, item.m_shared.m_itemType);
            }
            At("BeltStrength", 6, 9, false);
            Assert.Equal(6, world.Player.GetInventory().GetAllItems().Count);
            Run("quit");
        }

        // The game taking off everything leaves each armour, utility and cape in its slot, unworn.
        [Fact]
        public void UnequippingEverythingLeavesTheSlotsFilled()
        {
            Run("give HelmetLeather", "use HelmetLeather", "give HelmetBronze", "use HelmetBronze", "give BeltStrength", "use BeltStrength",
                "give BeltWanderer", "use BeltWanderer", "give CapeWolf", "use CapeWolf", "unequipall", "open");
            At("HelmetLeather", 0, 9, false);
            At("HelmetBronze", 1, 9, false);
            At("BeltStrength", 6, 9, false);
            At("BeltWanderer", 7, 9, false);
            At("CapeWolf", 5, 10, false);
            Assert.Equal("1", Item("BeltWanderer").m_customData[CyviLioPlugin.PluginGUID + ".utility.slot"]);
            Assert.Contains("worn: helmet -, chest -, leg -, shoulder -, utility -, trinket -", Run("show"));
            Run("quit");
        }
    }
}
