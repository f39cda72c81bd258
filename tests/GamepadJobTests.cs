using System.IO;
using CyviLio.Example;
using Xunit;

namespace CyviLio.Tests
{
    // J16-J18, driven through the start with a gamepad: its buttons and sticks, then what the screen shows.
    public class GamepadJobTests : StartSession
    {
        // J16: the D-pad moves the selection by screen position from the grid into the panels above it,
        // from panel to panel, into the chest opened beside them and back; a selected panel slot is outlined.
        [Fact]
        public void TheDPadMovesTheSelectionAcrossGridPanelsAndChest()
        {
            Run("button JoyButtonY");
            Assert.Contains("selected: PlayerGrid (0,0) -\n", Run("show"));
            Assert.Contains("selected: LanmelinMeadPanel (4,11) -, outlined", Run("button JoyDPadUp", "show"));
            Assert.Contains("selected: LanmelinUtilityPanel (3,10) -, outlined", Run("button JoyDPadLeft", "show"));
            Assert.Contains("selected: LanmelinEquipmentPanel (4,9) -, outlined", Run("chest", "button JoyDPadLeft", "button JoyDPadLeft", "button JoyDPadLeft", "show"));
            Assert.Contains("selected: ContainerGrid (3,0) -\n", Run("button JoyDPadLeft", "show"));
            Assert.Contains("selected: ContainerGrid (2,0) -\n", Run("button JoyDPadLeft", "show"));
            Assert.Contains("selected: LanmelinEquipmentPanel (4,9) -, outlined", Run("button JoyDPadRight", "button JoyDPadRight", "show"));
            Assert.Contains("selected: PlayerGrid (0,0) -\n", Run("button JoyDPadDown", "button JoyDPadDown", "show"));
            Run("quit");
        }

        // J17: LT held and RT pressed give the appearance panel the focus: the game's grids go inactive,
        // it reads no pad button but the map and centred sticks; RT held and LT pressed give it all back.
        [Fact]
        public void TheTriggerChordTakesThePadFromTheGameUntilFocusLeaves()
        {
            string shown = Run("button JoyButtonY", "padhold JoyLTrigger", "padhold JoyRTrigger", "padhold JoyLStickLeft", "padhold JoyMap", "show");
            Assert.Contains("pad (as the game reads it): held JoyMap; left stick (0,0); right stick (0,0)", shown);
            Assert.Contains("map: Large", shown);
            Assert.Contains("selected: none of the game's grids", shown);
            Assert.Contains("inventory 8x14 (open)", Run("button JoyButtonB", "show"));
            shown = Run("padrelease JoyMap", "padrelease JoyLStickLeft", "padrelease JoyLTrigger", "padhold JoyLTrigger", "padhold JoyRStickUp", "show");
            Assert.Contains("pad (as the game reads it): held JoyLTrigger JoyRTrigger; left stick (0,0); right stick (0,1)", shown);
            Assert.Contains("selected: PlayerGrid (0,0) -", shown);
            Assert.Contains("inventory 8x14 (closed)", Run("button JoyButtonB", "show"));
            Run("quit");
        }

        // J18: a tap of the map button too quick for the game's own reading still opens the large map,
        // and the next closes it.
        [Fact]
        public void AMissedMapButtonStillTogglesTheMap()
        {
            Assert.Contains("map: Large", Run("padtap JoyMap", "show"));
            Assert.Contains("map: None", Run("padtap JoyMap", "show"));
            Run("quit");
        }

        // The pad goes back to the game as soon as the overlay loses its focus by another way: the
        // inventory closed with the keyboard, which the isolation never holds back.
        [Fact]
        public void ThePadIsHeldBackOnlyWhileTheOverlayHasFocus()
        {
            Run("padhold JoyButtonA");
            Assert.Contains("held JoyButtonA;", Run("show"));
            Run("button JoyButtonY", "padhold JoyLTrigger", "padhold JoyRTrigger");
            Assert.Contains("held -;", Run("show"));
            string shown = Run("close", "show");
            Assert.Contains("inventory 8x14 (closed)", shown);
            Assert.Contains("held JoyButtonA JoyLTrigger JoyRTrigger;", shown);
            Run("quit");
        }

        // The map recovery stays out of the game's way: a press the game handled is not toggled twice,
        // and with the inventory open a missed tap is left alone.
        [Fact]
        public void TheMapRecoveryActsOnlyOnPressesTheGameMissedOutsideTheInventory()
        {
            Assert.Contains("map: Large", Run("button JoyMap", "show"));
            Assert.Contains("map: Large", Run("button JoyButtonY", "padtap JoyMap", "show"));
            Run("quit");
        }
    }
}
