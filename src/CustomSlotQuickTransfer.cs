/*
 * Two Harmony patches on InventoryGui.OnSelectedItem mark, only for the length of that call, the
 * item being moved with the Move modifier out of a grid other than the player grid. The cape
 * variant sets its own mark, and only when ItemUtility.IsCape holds. Each prefix clears its flags
 * first and each postfix clears them again, so the mark does not outlast the click. While the
 * first patch's mark is set, the EquipItem prefix makes Humanoid.EquipItem return false for that
 * exact item instance, so the move stays a plain transfer.
 */
using HarmonyLib;

namespace CyviLio
{
    /// <summary>
    /// Verhindert, dass ein Item beim Verschieben aus einem fremden Grid direkt ausgerüstet wird.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class CustomSlotQuickTransferGuardPatch
    {
        /// <summary>
        /// Compared by reference, so only the clicked instance is matched; set only between this
        /// class's Prefix and Postfix.
        /// </summary>
        private static ItemDrop.ItemData SuppressedItem;
        private static bool SuppressEquip;

        internal static bool IsSuppressed(ItemDrop.ItemData item)
        {
            return SuppressEquip && SuppressedItem == item;
        }

        internal static bool IsQuickTransfer(ItemDrop.ItemData item)
        {
            return IsSuppressed(item);
        }

        private static void Prefix(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            // Reset first so no mark from an earlier call carries over into this one.
            SuppressEquip = false;
            SuppressedItem = null;

            InventoryGui gui = InventoryGui.instance;
            if (gui == null || grid == null || item == null)
            {
                return;
            }

            // Nur Verschieben aus Grids außerhalb des Spieler-Inventars unterdrücken.
            if (grid != gui.m_playerGrid && mod == InventoryGrid.Modifier.Move)
            {
                SuppressEquip = true;
                SuppressedItem = item;
            }
        }

        private static void Postfix()
        {
            // Clears the mark once the original has run, so EquipItem calls after this click are
            // not blocked.
            SuppressEquip = false;
            SuppressedItem = null;
        }
    }

    /// <summary>
    /// Priority 1000 is above Harmony's Priority.First value of 800, so this prefix is ordered
    /// ahead of prefixes that use Priority.First.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class CustomSlotQuickTransferEquipGuardPatch
    {
        // Muss vor Patches mit Priority.First laufen.
        [HarmonyPriority(1000)]
        private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
        {
            if (!CustomSlotQuickTransferGuardPatch.IsSuppressed(item))
            {
                return true;
            }

            // Returning false skips the original EquipItem, and __result = false tells the caller
            // that nothing was equipped.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Verschieben eines Capes aus einem fremden Grid: ohne Equip.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class CapeQuickTransferGuardPatch
    {
        private static bool SuppressEquip;
        private static ItemDrop.ItemData SuppressedItem;

        internal static bool IsSuppressed(ItemDrop.ItemData item)
        {
            return SuppressEquip && SuppressedItem == item;
        }

        private static void Prefix(InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            SuppressEquip = false;
            SuppressedItem = null;

            InventoryGui gui = InventoryGui.instance;
            // Same flow as the general guard, but non-capes are excluded here, so only a cape
            // moved out of a foreign grid is marked.
            if (gui == null || grid == null || item == null || !ItemUtility.IsCape(item))
            {
                return;
            }
            if (grid != gui.m_playerGrid && mod == InventoryGrid.Modifier.Move)
            {
                SuppressEquip = true;
                SuppressedItem = item;
            }
        }

        private static void Postfix()
        {
            SuppressEquip = false;
            SuppressedItem = null;
        }
    }
}
