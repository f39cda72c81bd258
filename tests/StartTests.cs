using System.IO;
using System.Linq;
using CyviLio.Example;
using UnityEngine;
using Xunit;

namespace CyviLio.Tests
{
    public class StartTests
    {
        // J1, J2: the start on a fresh config folder, then opening the inventory, leaves the inventory
        // enlarged by the reserved rows and the plug-in's panels built in the inventory screen.
        [Fact]
        public void OpeningTheInventoryBuildsThePanelsOfTheEnlargedInventory()
        {
            World world = World.Start(null);
            var actions = new Actions(world, TextWriter.Null);
            actions.Run("open");

            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(14, world.Player.GetInventory().GetHeight());
            Transform layout = world.Gui.m_inventoryRoot.Find("LanmelinEquipmentLayoutRoot");
            Assert.NotNull(layout);
            var panels = Enumerable.Range(0, layout.childCount).Select(i => layout.GetChild(i).name).OrderBy(n => n);
            Assert.Equal(new[] { "LanmelinAmmoPanel", "LanmelinCapePanel", "LanmelinCoinPanel", "LanmelinEquipmentPanel", "LanmelinFoodPanel",
                "LanmelinMeadPanel", "LanmelinMiscPanel", "LanmelinSpecialPanel", "LanmelinUtilityPanel" }, panels);
            actions.Run("quit");
        }
    }
}
