/*
 * Adds two Harmony prefixes for dropping items. The first handles InventoryGui.OnDropOutside: it
 * skips vanilla when the recycle panel accepts the drop, or when the mouse is over the appearance
 * panel, in which case it also resets the drag item. The second handles Humanoid.DropItem for the
 * local player. It fills in a missing drop prefab from a cache or a ZNetScene scan and blocks the
 * drop if none is found. When the recycle slot is hovered, it selects the item for recycling
 * instead of dropping it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    static class LanmelinRecycleDropOutsidePatch
    {
        static bool Prefix(InventoryGui __instance, bool __runOriginal)
        {
            // If an earlier prefix already cancelled the original, this one stays out of the way.
            if (!__runOriginal || __instance == null || Player.m_localPlayer == null) return true;
            if (LanmelinRecycleUI.TryAcceptOutsideDrop(__instance))
            {
                return false;
            }
            if (LanmelinAppearanceUI.IsMouseOverPanel())
            {
                // Calls the private SetupDragItem with a null item and inventory and amount 1,
                // then skips the original so nothing is dropped into the world.
                try { AccessTools.Method(typeof(InventoryGui), "SetupDragItem")?.Invoke(__instance, new object[] { null, null, 1 }); } catch { }
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
    static class LanmelinRecycleDropItemPatch
    {
        // Drop prefabs keyed by exact shared item name; a later registration for the same name
        // overwrites the earlier one.
        private static readonly Dictionary<string, GameObject> KnownRecycleDropPrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        internal static void RememberDropPrefab(ItemDrop.ItemData item, GameObject prefab)
        {
            if (item == null || item.m_shared == null || prefab == null) return;
            string name = item.m_shared.m_name ?? string.Empty;
            // Items with an empty shared name are not cached.
            if (name.Length > 0) KnownRecycleDropPrefabs[name] = prefab;
        }

        // Tries the cache first, then scans ZNetScene prefabs for the same shared data reference
        // or an equal shared name. A prefab found by the scan is cached for the next drop.
        private static void EnsureDropPrefab(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return;

            // Merged/custom item data may have an empty m_dropPrefab even though
            // the item itself is valid. Vanilla DropItem would prefab.name-crash.
            if (item.m_dropPrefab != null) return;

            try
            {
                string itemName = item.m_shared.m_name ?? string.Empty;
                if (itemName.Length > 0 && KnownRecycleDropPrefabs.TryGetValue(itemName, out var cachedPrefab) && cachedPrefab != null)
                {
                    item.m_dropPrefab = cachedPrefab;
                    return;
                }
            }
            catch { }

            if (ZNetScene.instance == null) return;

            try
            {
                var prefabs = ZNetScene.instance.m_prefabs;
                if (prefabs == null) return;

                for (int i = 0; i < prefabs.Count; i++)
                {
                    var prefab = prefabs[i];
                    if (prefab == null) continue;
                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                    // ItemData.Clone keeps the same ItemDrop.ItemData.m_shared
                    // reference, so correlating by shared data is as reliable as
                    // a vanilla pickup lookup.
                    if (ReferenceEquals(drop.m_itemData.m_shared, item.m_shared) ||
                        string.Equals(drop.m_itemData.m_shared.m_name, item.m_shared.m_name, StringComparison.Ordinal))
                    {
                        item.m_dropPrefab = prefab;
                        RememberDropPrefab(item, prefab);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                CyviLioPlugin.Log("Drop prefab resolve failed: " + ex.Message);
            }
        }

        static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            Player local = Player.m_localPlayer;
            // Drops by any humanoid other than the local player go straight to vanilla.
            if (__instance != local || inventory == null || item == null || local == null) return true;

            // This runs for every local drop, not only recycle drops. If no prefab is found, the
            // original is skipped and the drop reports failure.
            EnsureDropPrefab(item);
            if (item.m_dropPrefab == null)
            {
                __result = false;
                string shared = item.m_shared != null ? item.m_shared.m_name : "<null>";
                CyviLioPlugin.Log("Drop prevented: ItemData has no m_dropPrefab. Shared=" + shared);
                return false;
            }

            // The drop becomes a recycle selection only when the recycle slot is hovered, the item
            // comes from the player's own inventory, and it is not equipped. Otherwise the vanilla
            // drop proceeds.
            if (!LanmelinRecycleUI.IsRecycleSlotHovered()) return true;
            if (!ReferenceEquals(inventory, PlayerInventoryAccess.Get(local))) return true;
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(local, item)) return true;
            LanmelinRecycleController.Select(item);
            __result = false;
            return false;
        }
    }
}
