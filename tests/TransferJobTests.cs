using System.IO;
using System.Linq;
using CyviLio.Example;
using UnityEngine;
using Xunit;

namespace CyviLio.Tests
{
    // J12-J15, driven through the start: the pointer over the player's and the chest's cells, Ctrl and Shift held.
    public class TransferJobTests : StartSession
    {
        private const string Key = CyviLioPlugin.PluginGUID + ".";
        private Inventory Mine => world.Player.GetInventory();
        private Inventory Chest => world.Chest.GetInventory();

        private static ItemDrop.ItemData In(Inventory inventory, string prefab)
        {
            return inventory.GetAllItems().SingleOrDefault(i => i.m_dropPrefab.name == prefab);
        }

        private static void At(ItemDrop.ItemData item, int x, int y)
        {
            Assert.Equal((x, y), (item.m_gridPos.x, item.m_gridPos.y));
        }

        private static ItemDrop.ItemData Worn(Humanoid player, string field)
        {
            return (ItemDrop.ItemData)typeof(Humanoid).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(player);
        }

        // Every item of the prefab the player, the chest and the ground hold.
        private int Count(string prefab)
        {
            var ground = Resources.FindObjectsOfTypeAll(typeof(ItemDrop)).Cast<ItemDrop>().Where(d => d.gameObject.activeInHierarchy && d.m_itemData.m_dropPrefab != null);
            return Mine.GetAllItems().Concat(Chest.GetAllItems()).Concat(ground.Select(d => d.m_itemData))
                .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }

        private const string FullFoodPanel = "give Bread|give Honey|give Raspberry|give CookedFish|give CookedMeat|give Blueberries";

        // J12: a food dropped on a full food panel's slot takes it and the occupant goes to the food's cell;
        // a food is refused by a helmet slot; a food taken out of its slot loses its slot marker.
        [Fact]
        public void DraggingBetweenTheGridAndTheSlots()
        {
            Run(FullFoodPanel.Split('|'));
            Run("open");
            At(In(Mine, "Blueberries"), 5, 0);
            Run("mousedown 5 0", "mouseup 7 10");
            At(In(Mine, "Blueberries"), 7, 10);
            Assert.Equal("0", In(Mine, "Blueberries").m_customData[Key + "food.slot"]);
            At(In(Mine, "Bread"), 5, 0);
            Assert.False(In(Mine, "Bread").m_customData.ContainsKey(Key + "food.slot"));

            Run("mousedown 5 0", "mouseup 0 9", "click 5 0");
            At(In(Mine, "Bread"), 5, 0);
            Assert.Null(Mine.GetItemAt(0, 9));

            Run("mousedown 7 10", "mouseup 2 2");
            At(In(Mine, "Blueberries"), 2, 2);
            Assert.False(In(Mine, "Blueberries").m_customData.ContainsKey(Key + "food.slot"));
            Run("quit");
        }

        // J12: a helmet dropped on the slot of the worn one is put on, the worn one comes off to its cell.
        [Fact]
        public void DroppingArmourOnItsWornSlotEquipsIt()
        {
            Run("give HelmetLeather", "use HelmetLeather", "give HelmetBronze", "open", "mousedown 1 9", "mouseup 3 3");
            At(In(Mine, "HelmetBronze"), 3, 3);
            Run("mousedown 3 3", "mouseup 0 9");
            At(In(Mine, "HelmetBronze"), 0, 9);
            At(In(Mine, "HelmetLeather"), 3, 3);
            Assert.Same(In(Mine, "HelmetBronze"), Worn(world.Player, "m_helmetItem"));
            Assert.True(In(Mine, "HelmetBronze").m_equipped);
            Assert.False(In(Mine, "HelmetLeather").m_equipped);
            Run("quit");
        }

        // J13: arrows go from their slot into the chest, back into another ammo slot, then a split part
        // of them from the chest onto the first slot.
        [Fact]
        public void StacksMoveBetweenTheChestAndTheSlots()
        {
            Run("give ArrowWood 20", "chest", "mousedown 1 12", "mouseup chest 0 0", "click chest 0 0");
            Assert.Equal(20, In(Chest, "ArrowWood").m_stack);
            Assert.Empty(In(Chest, "ArrowWood").m_customData);
            Assert.Null(In(Mine, "ArrowWood"));

            Run("mousedown chest 0 0", "mouseup 2 12");
            Assert.Null(In(Chest, "ArrowWood"));
            At(In(Mine, "ArrowWood"), 2, 12);
            Assert.Equal("1", In(Mine, "ArrowWood").m_customData[Key + "ammo.slot"]);

            Run("mousedown 2 12", "mouseup chest 0 0", "click chest 0 0", "hold LeftShift", "click chest 0 0", "release LeftShift", "button JoyButtonA", "click 1 12");
            Assert.Equal(10, In(Chest, "ArrowWood").m_stack);
            At(In(Mine, "ArrowWood"), 1, 12);
            Assert.Equal(10, In(Mine, "ArrowWood").m_stack);
            Assert.Equal("0", In(Mine, "ArrowWood").m_customData[Key + "ammo.slot"]);
            Run("quit");
        }

        // J13: a split part of chest arrows dropped on the worn arrows' slot takes it; the worn arrows go to the
        // chest taken off, with no slot marker.
        [Fact]
        public void WornArrowsSwappedIntoTheChestComeOff()
        {
            Run("give ArrowWood 20", "use ArrowWood", "give ArrowFlint 20", "chest", "mousedown 2 12", "mouseup chest 0 0", "click chest 0 0",
                "hold LeftShift", "click chest 0 0", "release LeftShift", "button JoyButtonA", "click 1 12");
            Assert.Equal(10, In(Mine, "ArrowFlint").m_stack);
            Assert.Null(Worn(world.Player, "m_ammoItem"));
            Assert.False(In(Chest, "ArrowWood").m_equipped);
            Assert.Empty(In(Chest, "ArrowWood").m_customData);
            Run("quit");
        }

        // J14: Ctrl-click sorts chest items into their panels unworn; a slot item goes to the open chest,
        // or to the ground with none open.
        [Fact]
        public void CtrlClickTransfersBetweenChestSlotsAndGround()
        {
            Run("give HelmetLeather", "give ArrowWood 20", "chest", "mousedown 0 9", "mouseup chest 0 0", "click chest 0 0",
                "mousedown 1 12", "mouseup chest 1 0", "click chest 1 0");
            Assert.Equal(2, Chest.NrOfItems());
            Run("hold LeftControl", "click chest 0 0", "click chest 1 0", "release LeftControl");
            At(In(Mine, "HelmetLeather"), 0, 9);
            At(In(Mine, "ArrowWood"), 1, 12);
            Assert.False(In(Mine, "HelmetLeather").m_equipped);
            Assert.Null(Worn(world.Player, "m_helmetItem"));

            Run("hold LeftControl", "click 1 12", "release LeftControl");
            Assert.Equal(20, In(Chest, "ArrowWood").m_stack);
            Assert.Null(In(Mine, "ArrowWood"));

            Run("close", "open", "hold LeftControl", "click 0 9", "release LeftControl");
            Assert.Null(In(Mine, "HelmetLeather"));
            Assert.Null(In(Chest, "HelmetLeather"));
            Assert.Equal(1, Count("HelmetLeather"));
            Run("quit");
        }

        // J15: Shift-click on a slot stack opens the split dialog; confirmed, half of it goes where it is dropped.
        [Fact]
        public void ShiftClickSplitsASlotStack()
        {
            Run("give ArrowWood 20", "open", "hold LeftShift", "click 1 12", "release LeftShift");
            Assert.True(world.Gui.m_splitDialog.IsActive);
            Run("button JoyButtonA", "click 3 3");
            Assert.Equal(10, Mine.GetItemAt(1, 12).m_stack);
            Assert.Equal(10, Mine.GetItemAt(3, 3).m_stack);
            Assert.False(Mine.GetItemAt(3, 3).m_customData.ContainsKey(Key + "ammo.slot"));
            Run("quit");
        }

        // With the food panel full, a food Ctrl-clicked out of the chest goes to the normal grid; a worn
        // helmet dragged into the chest comes off.
        [Fact]
        public void FullPanelsAndWornItemsFollowTheGuards()
        {
            Run(FullFoodPanel.Split('|'));
            Run("give HelmetLeather", "use HelmetLeather", "chest", "mousedown 5 0", "mouseup chest 0 0", "click chest 0 0",
                "hold LeftControl", "click chest 0 0", "release LeftControl");
            At(In(Mine, "Blueberries"), 0, 0);
            Assert.Equal(5, Mine.GetAllItems().Count(i => i.m_customData.ContainsKey(Key + "food.slot")));

            Run("mousedown 0 9", "mouseup chest 1 0", "click chest 1 0");
            Assert.NotNull(In(Chest, "HelmetLeather"));
            Assert.False(In(Chest, "HelmetLeather").m_equipped);
            Assert.Null(Worn(world.Player, "m_helmetItem"));
            Run("quit");
        }

        // The split part of a slot stack put in the chest leaves the slot marker behind, so it can be taken
        // back to a normal cell like any chest item.
        [Fact]
        public void ASplitPartInTheChestCarriesNoSlotMarker()
        {
            Run("give CookedMeat 6", "chest", "hold LeftShift", "click 7 10", "release LeftShift", "button JoyButtonA", "click chest 1 0");
            Assert.Equal(3, In(Chest, "CookedMeat").m_stack);
            Assert.Equal(3, Mine.GetItemAt(7, 10).m_stack);
            Assert.Empty(In(Chest, "CookedMeat").m_customData);
            Run("mousedown chest 1 0", "mouseup 3 3", "click 3 3");
            Assert.Equal(0, Chest.NrOfItems());
            Assert.Equal(3, Mine.GetItemAt(3, 3).m_stack);
            Run("quit");
        }

        // Nothing is lost or made by any of these moves (the first a refused drop, then a press on the occupied slot):
        // the arrows and the helmet add up after each one.
        [Fact]
        public void NoMoveLosesOrDuplicatesItems()
        {
            Run("give ArrowWood 30", "give HelmetLeather", "use HelmetLeather", "chest");
            string[][] moves =
            {
                new[] { "mousedown 1 12", "mouseup 0 9", "mousedown 0 9", "mouseup 0 9" },
                new[] { "mousedown 1 12", "mouseup chest 0 0", "click chest 0 0" },
                new[] { "hold LeftShift", "click chest 0 0", "release LeftShift", "button JoyButtonA", "click 2 12" },
                new[] { "hold LeftShift", "click 2 12", "release LeftShift", "button JoyButtonA", "click chest 1 0" },
                new[] { "mousedown chest 1 0", "mouseup 2 12" },
                new[] { "hold LeftControl", "click chest 0 0", "release LeftControl" },
                new[] { "hold LeftShift", "click 1 12", "release LeftShift", "button JoyButtonA", "click 4 4" },
                new[] { "mousedown 0 9", "mouseup chest 3 1", "click chest 3 1" },
                new[] { "hold LeftControl", "click chest 3 1", "click 4 4", "release LeftControl" },
                new[] { "close", "hold LeftControl", "open", "click 2 12", "release LeftControl" },
            };
            foreach (string[] move in moves)
            {
                Run(move);
                Assert.Equal(30, Count("ArrowWood"));
                Assert.Equal(1, Count("HelmetLeather"));
            }
            Run("quit");
        }
    }
}
