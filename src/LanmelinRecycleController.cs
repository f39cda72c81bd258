/*
 * Holds the item chosen for recycling and works out what materials it gives back. Select stores
 * the item and calls BuildPreview. BuildPreview finds a recipe through ObjectDB, falling back to a
 * name and prefab scan, and scales each ingredient by stack, quality and the configured return
 * rate. Execute and RecycleOrDelete check equip state and inventory membership, preflight the
 * returns with CanFitReturns on a scratch inventory, then remove the item and add cloned
 * materials. DeleteSelected removes the item with nothing returned. Each successful path refreshes
 * the slot and quick bar UI and clears Selected and Preview.
 */
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
    /// <summary>
    /// One returned material: the item prefab to clone and how many to give.
    /// </summary>
    internal sealed class LanmelinRecycleMaterial
    {
        internal ItemDrop Material;
        internal int Amount;
    }

    internal sealed class LanmelinRecycleEntry
    {
        internal string Name;
        internal int Amount;
        internal System.Collections.Generic.List<LanmelinRecycleMaterial> Returns = new System.Collections.Generic.List<LanmelinRecycleMaterial>();
        /// <summary>
        /// The inventory item this preview was computed for.
        /// </summary>
        internal ItemDrop.ItemData Source;
    }

    internal static class LanmelinRecycleController
    {
        /// <summary>
        /// Shared static selection state, also read by the recycle panel visuals to decide what to
        /// draw.
        /// </summary>
        internal static ItemDrop.ItemData Selected;
        internal static LanmelinRecycleEntry Preview;

        /// <summary>
        /// A null item clears the selection. Otherwise any pending UI confirmation is cleared, and
        /// Preview becomes null when the item has no recipe or yields nothing.
        /// </summary>
        internal static void Select(ItemDrop.ItemData item)
        {
            if (item == null) { Clear(); return; }
            Selected = item;
            LanmelinRecycleUI.ClearConfirmation();
            Preview = BuildPreview(item);
        }

        internal static void Clear()
        {
            Selected = null;
            Preview = null;
            LanmelinRecycleUI.ClearConfirmation();
        }

        /// <summary>
        /// Tries ObjectDB.GetRecipe first and swallows its exceptions. The fallback scan returns
        /// the first recipe in list order whose output matches, or null if none does.
        /// </summary>
        private static Recipe FindRecipe(ItemDrop.ItemData item)
        {
            if (item == null || ObjectDB.instance == null) return null;
            try
            {
                var recipe = ObjectDB.instance.GetRecipe(item);
                if (recipe != null) return recipe;
            }
            catch { }

            // Fallback for items whose runtime stack/variant is not a recipe key:
            // match the output item prefab name and readable shared name.
            string itemPrefab = ItemUtility.PrefabName(item);
            string itemName = item.m_shared != null ? item.m_shared.m_name : string.Empty;
            try
            {
                var recipes = ObjectDB.instance.m_recipes;
                if (recipes == null) return null;
                for (int i = 0; i < recipes.Count; i++)
                {
                    var recipe = recipes[i] as Recipe;
                    if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null) continue;

                    var outputData = recipe.m_item.m_itemData;
                    string outputName = outputData.m_shared != null ? outputData.m_shared.m_name : string.Empty;
                    string outputPrefab = recipe.m_item.name != null ? recipe.m_item.name.Replace("(Clone)", "").Trim() : string.Empty;

                    // The shared name must match exactly. The prefab name is compared ignoring
                    // case, after "(Clone)" is removed from the recipe output name.
                    if (!string.IsNullOrEmpty(itemName) && itemName.Equals(outputName, System.StringComparison.Ordinal))
                        return recipe;
                    if (!string.IsNullOrEmpty(itemPrefab) && itemPrefab.Equals(outputPrefab, System.StringComparison.OrdinalIgnoreCase))
                        return recipe;
                }
            }
            catch (System.Exception ex)
            {
                CyviLioPlugin.Log("Recycle recipe lookup failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is no recipe, the recipe has no resources, or no ingredient
        /// works out to a positive amount.
        /// </summary>
        internal static LanmelinRecycleEntry BuildPreview(ItemDrop.ItemData item)
        {
            if (item == null || ObjectDB.instance == null) return null;
            var recipe = FindRecipe(item);
            if (recipe == null || recipe.m_resources == null || recipe.m_resources.Length == 0) return null;
            var entry = new LanmelinRecycleEntry
            {
                Name = item.m_shared != null ? item.m_shared.m_name : ItemUtility.PrefabName(item),
                Amount = item.m_stack,
                Source = item
            };
            // Quality is floored at 1 so an item reporting quality 0 still uses first-level
            // ingredient amounts.
            int q = Mathf.Max(1, item.m_quality);
            // The config value is a percentage clamped to 0..1, so 150 behaves like 100 and a
            // negative value like 0.
            float rate = Mathf.Clamp01(CyviLioPlugin.RecycleReturnRate.Value / 100f);
            foreach (var req in recipe.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null) continue;
                // Returns are ingredient amount times stack times rate, divided by how many items
                // one craft produces, rounded down. For example, 6 per craft, stack 2, rate 0.5
                // and recipe amount 1 gives 6. A recipe amount of 0 gives nothing.
                int ret = recipe.m_amount > 0 ? Mathf.FloorToInt(req.GetAmount(q) * item.m_stack * rate / recipe.m_amount) : 0;
                // A positive rate on a nonzero ingredient always returns at least one. For
                // example, 3 per craft of 5, stack 1, rate 0.5 floors to 0 and is raised to 1.
                if (rate > 0f && ret <= 0 && req.GetAmount(q) > 0) ret = 1;
                if (ret > 0) entry.Returns.Add(new LanmelinRecycleMaterial { Material = req.m_resItem, Amount = ret });
            }
            return entry.Returns.Count > 0 ? entry : null;
        }

        /// <summary>
        /// Clones the material's item data with the wanted stack. When the ItemDrop has no game
        /// object, it finds the prefab in ZNetScene by exact shared name. The prefab is registered
        /// with the drop patch so a later DropItem of this clone can still spawn it.
        /// </summary>
        private static ItemDrop.ItemData CloneReturnItem(LanmelinRecycleMaterial req, int amount)
        {
            if (req == null || req.Material == null || req.Material.m_itemData == null || amount <= 0) return null;
            var clone = req.Material.m_itemData.Clone();
            clone.m_stack = amount;

            GameObject dropPrefab = req.Material.gameObject;
            if (dropPrefab == null && ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
            {
                // Some merged/custom item ItemData objects do not retain a usable scene object.
                // Resolve the same item prefab once so the normal vanilla dropping path can spawn it.
                string itemName = req.Material.m_itemData.m_shared != null ? req.Material.m_itemData.m_shared.m_name : string.Empty;
                for (int p = 0; p < ZNetScene.instance.m_prefabs.Count; p++)
                {
                    var prefab = ZNetScene.instance.m_prefabs[p];
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                        string.Equals(drop.m_itemData.m_shared.m_name, itemName, System.StringComparison.Ordinal))
                    {
                        dropPrefab = prefab;
                        break;
                    }
                }
            }
            clone.m_dropPrefab = dropPrefab;
            LanmelinRecycleDropItemPatch.RememberDropPrefab(clone, dropPrefab);
            return clone;
        }

        internal static bool CanFitReturns(Inventory inventory, ItemDrop.ItemData source, System.Collections.Generic.List<LanmelinRecycleMaterial> returns)
        {
            if (inventory == null || source == null || returns == null) return false;
            // Preflight returns against a temp copy without the source item.  This ensures all-or-nothing.
            var temp = new Inventory("BrinolixRecyclePreflight", null, InventoryFieldAccess.GetWidth(inventory), InventoryFieldAccess.GetHeight(inventory));
            foreach (var item in inventory.GetAllItems())
            {
                // The source is left out because it is removed before the returns are added, so
                // its slot counts as free.
                if (item == source) continue;
                var copy = item.Clone();
                var pos = copy.m_gridPos;
                // In-bounds items keep their grid position; others take the first free slot. Any
                // item that cannot be placed fails the whole check.
                if (pos.x >= 0 && pos.y >= 0 && pos.x < InventoryFieldAccess.GetWidth(inventory) && pos.y < InventoryFieldAccess.GetHeight(inventory))
                {
                    if (!temp.AddItem(copy, pos)) return false;
                }
                else if (!temp.AddItem(copy)) return false;
            }
            foreach (var req in returns)
            {
                if (req?.Material == null || req.Amount <= 0) continue;
                var mat = CloneReturnItem(req, req.Amount);
                // A material that cannot be cloned or does not fit fails the check, so nothing is
                // removed when any return would be lost.
                if (mat == null || !temp.AddItem(mat)) return false;
            }
            return true;
        }

        internal static bool Execute(Player player)
        {
            if (player == null || Selected == null) return false;
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, Selected)) return false;
            var inv = PlayerInventoryAccess.Get(player);
            // A selection no longer in the inventory clears Selected and Preview directly, without
            // the confirmation reset that Clear does.
            if (inv == null || !inv.ContainsItem(Selected)) { Selected = null; Preview = null; return false; }
            // The preview is rebuilt here so the current stack size and return rate are used, not
            // the values from selection time.
            Preview = BuildPreview(Selected);
            if (Preview == null) return false;
            if (!CanFitReturns(inv, Selected, Preview.Returns)) return false;
            if (!inv.RemoveItem(Selected)) return false;
            foreach (var ret in Preview.Returns)
            {
                var mat = CloneReturnItem(ret, ret.Amount);
                if (mat == null) continue;
                // Falls back to dropping the material just above the player if the real add still
                // fails after the preflight.
                if (!inv.AddItem(mat)) ItemDrop.DropItem(mat, mat.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
            }
            EquipmentSlotsGridUI.RefreshSlotElements(InventoryGui.instance, player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            Selected = null; Preview = null;
            return true;
        }
        /// <summary>
        /// An item that yields materials is checked for fit and then run through Execute. An item
        /// that yields nothing is deleted outright, and a failed fit check leaves the selection
        /// untouched.
        /// </summary>
        internal static bool RecycleOrDelete(ItemDrop.ItemData item, Player player)
        {
            if (player == null || item == null || EquipmentSlotsGridUI.IsCurrentlyEquipped(player, item)) return false;
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null || !inv.ContainsItem(item)) return false;
            var p = BuildPreview(item);
            if (p != null && p.Returns != null && p.Returns.Count > 0)
            {
                if (!CanFitReturns(inv, item, p.Returns)) return false;
                Selected = item; Preview = p;
                return Execute(player);
            }
            Selected = item; Preview = null;
            return DeleteSelected(player);
        }

        /// <summary>
        /// Removes the whole selected item and returns no materials. A selection that has left the
        /// inventory is cleared through Clear, so the confirmation is reset as well.
        /// </summary>
        internal static bool DeleteSelected(Player player)
        {
            if (player == null || Selected == null) return false;
            if (EquipmentSlotsGridUI.IsCurrentlyEquipped(player, Selected)) return false;
            var inv = PlayerInventoryAccess.Get(player);
            if (inv == null || !inv.ContainsItem(Selected)) { Clear(); return false; }
            if (!inv.RemoveItem(Selected)) return false;
            EquipmentSlotsGridUI.RefreshSlotElements(InventoryGui.instance, player);
            LanmelinQuickBarUI.RefreshCustomBars(player);
            Selected = null; Preview = null;
            return true;
        }
    }
}
