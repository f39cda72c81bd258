using System.IO;
using System.Linq;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J35, driven through the start: a left click on an item, then Delete or Backspace with the inventory open.
    // The start's recipes: HelmetBronze, ArmorBronzeChest, BeltStrength and ArrowWood each take 2 Resin.
    public class RecycleJobTests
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

        private int Count(string prefab)
        {
            return world.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        }

        // J35: an item with a recipe gives back its materials, one without is deleted, a worn one is refused.
        [Fact]
        public void DeleteRecyclesOrDeletesTheClickedItem()
        {
            Run("give HelmetBronze", "give ArmorLeatherChest", "use ArmorLeatherChest", "give Club", "open", "mousedown 0 9", "key Delete", "mouseup 0 9");
            Assert.Equal(0, Count("HelmetBronze"));
            Assert.Equal(2, Count("Resin"));

            Run("mousedown 4 12", "key Backspace", "mouseup 4 12");
            Assert.Equal(0, Count("Club"));

            Run("mousedown 2 9", "key Delete", "mouseup 2 9");
            Assert.Equal(1, Count("ArmorLeatherChest"));
            Assert.Equal(2, Count("Resin"));
            Run("quit");
        }

        // A return rate of 0 gives nothing back and the item goes; a rate above 0 gives each item of a stack
        // its share, rounded down, and at least 1.
        [Fact]
        public void TheReturnRateSharesTheMaterialsPerItem()
        {
            Run("set [Recycle] Return Rate = 0", "give HelmetBronze", "open", "mousedown 0 9", "key Delete", "mouseup 0 9");
            Assert.Equal(0, Count("HelmetBronze"));
            Assert.Equal(0, Count("Resin"));

            Run("set [Recycle] Return Rate = 50", "give ArrowWood 30", "mousedown 1 12", "key Delete", "mouseup 1 12");
            Assert.Equal(0, Count("ArrowWood"));
            Assert.Equal(30, Count("Resin"));

            Run("set [Recycle] Return Rate = 10", "give ArrowWood 3", "mousedown 1 12", "key Delete", "mouseup 1 12");
            Assert.Equal(31, Count("Resin"));
            Run("quit");
        }

        // 100 arrows give 200 Resin, four full stacks; with one cell freed in a full inventory they don't
        // fit, so nothing is taken, and the refused arrows don't stay the target of the next Delete: three
        // clubs clicked go, and then the arrows come back as four stacks.
        [Fact]
        public void NothingIsRemovedWhenTheMaterialsDoNotFit()
        {
            Run("give ArrowWood 100");
            Run(Enumerable.Repeat("give Club", 111).ToArray());
            Run("open", "mousedown 1 12", "key Delete", "mouseup 1 12");
            Assert.Equal(100, Count("ArrowWood"));
            Assert.Equal(111, Count("Club"));
            Assert.Equal(0, Count("Resin"));

            Run(Enumerable.Range(0, 3).SelectMany(x => new[] { "click " + x + " 0", "key Delete" }).ToArray());
            Run("mousedown 1 12", "key Delete", "mouseup 1 12");
            Assert.Equal(0, Count("ArrowWood"));
            Assert.Equal(new[] { 50, 50, 50, 50 }, world.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "Resin").Select(i => i.m_stack));
            Run("quit");
        }
    }
}
