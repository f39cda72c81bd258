using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CyviLio
{
#if false // repeated in another built file (see README)
    internal enum LanmelinAppearanceSlot { Helmet, Chest, Legs, Cape, Other }
#endif

    internal static class LanmelinAppearanceController
    {
        internal const string AppearanceKey = "com.brinolix.equipmentslots.appearance";
        internal const string KnownKey = "com.brinolix.equipmentslots.appearance.known";
        internal const string WaistAppearanceKey = "com.brinolix.equipmentslots.waist_appearance.v223";
        internal const string OtherEquipAppearanceSyncKey = "com.brinolix.equipmentslots.appearance.other_equipped_sync_v76";

        private static readonly LanmelinAppearanceEntry[] Slots =
        {
            new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry(),
            new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry(),
            new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry(),
            new LanmelinAppearanceEntry(), new LanmelinAppearanceEntry()
        };
        private const int WaistEntryCount = 8;
        private static Player LastPlayer;
        private static bool Loaded;
        private static int OtherFocusChannel;
        private static int OtherSelectedVariant;
        private const int OtherUtilityStart = 4;
        private const int OtherUtilityCount = 6;
        private const int OtherTrinketIndex = 10;
        private static readonly LanmelinAppearanceEntry[] WaistEntries = Enumerable.Range(0, WaistEntryCount).Select(_ => new LanmelinAppearanceEntry()).ToArray();
        private static string OtherSelectedPrefab = string.Empty;
        private static readonly Dictionary<string, bool> OtherVisualEligibilityCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> OtherPrefabResolutionCache = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, bool> HipWeaponPrefabCache = new Dictionary<string, bool>(StringComparer.Ordinal);
        private sealed class KnownSlotCacheEntry { internal Player Player; internal int Stamp; internal List<LanmelinAppearanceEntry> Items; }
        private static readonly Dictionary<LanmelinAppearanceSlot, KnownSlotCacheEntry> KnownSlotCache = new Dictionary<LanmelinAppearanceSlot, KnownSlotCacheEntry>();
        // Explicit non-cosmetic prefab exceptions. All weapon-looking additions must pass ItemData
        // classification before they may occupy a shared utility appearance entry.
        private static readonly HashSet<string> RegisteredOtherAppearancePrefabs = new HashSet<string>(StringComparer.Ordinal)
        {
            "BeltStrength",
            "LanmelinLight"
        };
        private static string LastBeltNativeDiagnosticSignature = string.Empty;
        private static bool IsRegisteredOtherAppearancePrefab(string prefab) => !string.IsNullOrEmpty(prefab) && RegisteredOtherAppearancePrefabs.Contains(prefab);

        internal static bool IsRegisteredOtherAppearancePrefabForVisual(string prefab) =>
            IsRegisteredOtherAppearancePrefab(prefab) || IsHipWeaponPrefab(prefab);

        internal static bool IsHipWeaponItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            try
            {
                string prefab = string.Empty;
                try { prefab = ItemUtility.PrefabName(item) ?? string.Empty; } catch { }
                string joined = prefab + " " + (item.m_shared.m_name ?? string.Empty);
                string n = joined.ToLowerInvariant();

                // Explicit non-candidates.
                if (n.Contains("lantern") || n.Contains("recovery")) return false;

                // Tools are excluded unless they are club-like weapons.
                string type = item.m_shared.m_itemType.ToString();
                string skill = item.m_shared.m_skillType.ToString();
                bool tool = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool ||
                            type.IndexOf("Tool", StringComparison.OrdinalIgnoreCase) >= 0;
                bool club = skill.IndexOf("Club", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            skill.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            skill.IndexOf("Mace", StringComparison.OrdinalIgnoreCase) >= 0;
                if (tool && !club) return false;
                if (n.Contains("hammer") && !club) return false;

                bool crossbow = type.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                skill.IndexOf("Crossbow", StringComparison.OrdinalIgnoreCase) >= 0;
                bool bladeWeapon = skill.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Knive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Axe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Club", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Mace", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0;
                bool knifeWeapon = skill.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   skill.IndexOf("Knive", StringComparison.OrdinalIgnoreCase) >= 0;
                bool knifeType = type.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 type.IndexOf("Knive", StringComparison.OrdinalIgnoreCase) >= 0;
                bool oneHanded = type.IndexOf("OneHanded", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 type.IndexOf("OneHand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 knifeType || knifeWeapon ||
                                 item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
                bool dualNamed = (n.Contains("dual") || n.Contains("twin") || n.Contains("skoll") || n.Contains("hati") || n.Contains("nidhogg") || n.Contains("niedhogg")) &&
                                 (skill.IndexOf("Sword", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  skill.IndexOf("Knife", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  skill.IndexOf("Knive", StringComparison.OrdinalIgnoreCase) >= 0);
                bool clubWeapon = club;
                return crossbow || (bladeWeapon && (oneHanded || clubWeapon || dualNamed));
            }
            catch { return false; }
        }

        internal static bool IsHipWeaponPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return false;

            if (HipWeaponPrefabCache.TryGetValue(prefab, out bool cached)) return cached;

            bool eligible = false;
            try
            {
                GameObject source = ZNetScene.instance.GetPrefab(prefab);
                ItemDrop drop = source != null ? source.GetComponent<ItemDrop>() : null;
                eligible = drop != null && IsHipWeaponItem(drop.m_itemData);
            }
            catch { }

            HipWeaponPrefabCache[prefab] = eligible;
            return eligible;
        }

        internal static void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || PlayerInventoryAccess.Get(player) == null) return;
            if (player != LastPlayer)
            {
                LastPlayer = player;
                Loaded = false;
                OtherSelectedPrefab = string.Empty;
                OtherSelectedVariant = 0;
                OtherFocusChannel = 0;
            }
            if (!Loaded)
            {
                Load(player);
                Loaded = true;
                Apply(player);
            }
            TrackKnown(player);
        }

        internal static LanmelinAppearanceEntry GetSlot(LanmelinAppearanceSlot slot) => slot == LanmelinAppearanceSlot.Other ? GetOtherFocused() : Slots[(int)slot];
        internal static LanmelinAppearanceEntry GetOtherUtility(int index) => WaistEntries[Mathf.Clamp(index, 0, WaistEntryCount - 1)];
        internal static LanmelinAppearanceEntry GetOtherUtility() => GetOtherUtility(0);
        internal static LanmelinAppearanceEntry GetOtherTrinket() => WaistEntries[WaistEntryCount - 1];
        internal static LanmelinAppearanceEntry GetWaistEntry(int index) => WaistEntries[Mathf.Clamp(index, 0, WaistEntryCount - 1)];
        internal static int WaistCount => WaistEntryCount;
        internal static int OtherChannel => OtherFocusChannel;
        internal static string SelectedOtherPrefab => OtherSelectedPrefab;
        internal static int SelectedOtherVariant => OtherSelectedVariant;
        internal static ItemDrop.ItemData GetSelectedOtherItem() =>
            string.IsNullOrEmpty(OtherSelectedPrefab) ? null : GetItemData(OtherSelectedPrefab, OtherSelectedVariant);
        internal static LanmelinAppearanceEntry GetOtherFocused() => GetWaistEntry(OtherFocusChannel);
        internal static void SetOtherFocus(int index) => OtherFocusChannel = Mathf.Clamp(index, 0, WaistEntryCount - 1);
        internal static void SetOther(Player player, ItemDrop.ItemData item, int variant) => ToggleOther(player, item, variant);
        internal static void SelectOtherAppearance(Player player, string prefab, int variant)
        {
            if (player == null || string.IsNullOrEmpty(prefab)) return;
            ItemDrop.ItemData item = GetItemData(prefab, variant);
            if (item == null || !IsOtherAppearanceVisual(item)) return;
            int normalizedVariant = Mathf.Max(0, variant);
            OtherSelectedPrefab = prefab;
            OtherSelectedVariant = normalizedVariant;
            int existingChannel = FindOtherChannel(prefab, normalizedVariant);
            if (existingChannel >= 0) OtherFocusChannel = existingChannel;
            else
            {
                int free = FindFreeOtherUtilityChannel();
                OtherFocusChannel = free >= 0 ? free : 0;
            }
        }
        internal static bool HasSelectedOtherAppearance() => !string.IsNullOrEmpty(OtherSelectedPrefab);
        private static int FindOtherChannel(string prefab, int variant)
        {
            if (string.IsNullOrEmpty(prefab)) return -1;
            int firstMatching = -1;
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry == null || string.IsNullOrEmpty(entry.Prefab) || !string.Equals(entry.Prefab, prefab, StringComparison.Ordinal)) continue;
                if (entry.Variant == variant) return i;
                if (firstMatching < 0) firstMatching = i;
            }
            return firstMatching;
        }

        private static int FindFreeOtherUtilityChannel()
        {
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                if (WaistEntries[i] == null || string.IsNullOrEmpty(WaistEntries[i].Prefab)) return i;
            }
            return -1;
        }

        internal static bool IsBeltStrengthPrefab(string prefab) => string.Equals(prefab, "BeltStrength", StringComparison.Ordinal);

        internal static bool IsBeltStrengthAppearanceHidden()
        {
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry != null && IsBeltStrengthPrefab(entry.Prefab) && entry.Hidden) return true;
            }
            return false;
        }

        internal static bool HasBeltStrengthAppearanceEntry()
        {
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry != null && IsBeltStrengthPrefab(entry.Prefab)) return true;
            }
            return false;
        }

        internal static bool HasVisibleNonBeltWaistAppearance()
        {
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry != null &&
                    !entry.Hidden &&
                    !string.IsNullOrEmpty(entry.Prefab) &&
                    !IsBeltStrengthPrefab(entry.Prefab) &&
                    IsRegisteredOtherAppearancePrefabForVisual(entry.Prefab)) return true;
            }
            return false;
        }

        internal static bool HasVisibleBeltStrengthAppearance()
        {
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry != null && IsBeltStrengthPrefab(entry.Prefab) && !entry.Hidden) return true;
            }
            return false;
        }

        internal static bool HasEquippedCustomBeltStrength(Player player)
        {
            if (player == null) return false;
            PlayerSlots state = SlotState.Get(player);
            if (state == null || state.Utilities == null) return false;
            for (int i = 0; i < state.Utilities.Length; i++)
            {
                ItemDrop.ItemData item = state.Utilities[i] != null ? state.Utilities[i].Item : null;
                if (item == null || !item.m_equipped) continue;
                string prefab = string.Empty;
                try { prefab = ItemUtility.PrefabName(item) ?? string.Empty; } catch { }
                if (IsBeltStrengthPrefab(prefab)) return true;
            }
            return false;
        }

        internal static bool ShouldRenderBeltStrengthInNativeUtility(Player player)
        {
            if (player == null || !HasVisibleBeltStrengthAppearance()) return false;
            ItemDrop.ItemData current = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            if (current == null) return true;
            if (current.m_shared == null) return false;
            string prefab = string.Empty;
            try { prefab = ItemUtility.PrefabName(current) ?? string.Empty; } catch { }
            return IsBeltStrengthPrefab(prefab);
        }

        private static int NormalizeBeltStrengthEntries(int variant, bool hidden, bool createIfMissing)
        {
            int canonical = -1;
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry == null || !IsBeltStrengthPrefab(entry.Prefab)) continue;
                if (canonical < 0) canonical = i;
                else
                {
                    entry.Prefab = string.Empty;
                    entry.Variant = 0;
                    entry.Hidden = false;
                }
            }
            if (canonical < 0 && createIfMissing)
            {
                canonical = FindFreeOtherUtilityChannel();
                if (canonical >= 0)
                {
                    WaistEntries[canonical].Prefab = "BeltStrength";
                    WaistEntries[canonical].Variant = Mathf.Max(0, variant);
                }
            }
            if (canonical >= 0)
            {
                WaistEntries[canonical].Hidden = hidden;
                OtherFocusChannel = canonical;
            }
            return canonical;
        }

        private static bool SetSelectedOtherVisibility(Player player, bool visible)
        {
            if (player == null || string.IsNullOrEmpty(OtherSelectedPrefab)) return false;
            int channel;
            if (IsBeltStrengthPrefab(OtherSelectedPrefab))
            {
                channel = NormalizeBeltStrengthEntries(Mathf.Max(0, OtherSelectedVariant), !visible, true);
                if (channel < 0) return false;
                OtherSelectedVariant = WaistEntries[channel].Variant;
            }
            else
            {
                channel = FindOtherChannel(OtherSelectedPrefab, Mathf.Max(0, OtherSelectedVariant));
                if (channel < 0) channel = FindFreeOtherUtilityChannel();
                if (channel < 0) return false;
                LanmelinAppearanceEntry entry = WaistEntries[channel];
                entry.Prefab = OtherSelectedPrefab;
                entry.Variant = Mathf.Max(0, OtherSelectedVariant);
                entry.Hidden = !visible;
                OtherFocusChannel = channel;
            }
            Save(player);
            Apply(player);
            LanmelinAppearancePreview.Invalidate();
            return true;
        }

        internal static void ToggleOther(Player player, ItemDrop.ItemData item, int variant)
        {
            if (player == null || item == null || item.m_shared == null) return;
            string prefab = ResolveRegisteredOtherPrefab(item);
            ToggleOtherPrefab(player, prefab, variant);
        }

        internal static void ToggleOtherPrefab(Player player, string prefab, int variant)
        {
            if (player == null || string.IsNullOrEmpty(prefab)) return;
            if (!IsRegisteredOtherAppearancePrefab(prefab) && !IsHipWeaponPrefab(prefab)) return;
            int normalizedVariant = Mathf.Max(0, variant);
            OtherSelectedPrefab = prefab;
            OtherSelectedVariant = normalizedVariant;

            if (IsBeltStrengthPrefab(prefab))
            {
                bool hidden = IsBeltStrengthAppearanceHidden();
                int canonical = NormalizeBeltStrengthEntries(normalizedVariant, hidden, false);
                if (canonical >= 0 && !hidden)
                {
                    for (int i = 0; i < WaistEntries.Length; i++)
                    {
                        LanmelinAppearanceEntry entry = WaistEntries[i];
                        if (entry == null || !IsBeltStrengthPrefab(entry.Prefab)) continue;
                        entry.Prefab = string.Empty;
                        entry.Variant = 0;
                        entry.Hidden = false;
                    }
                    OtherFocusChannel = canonical;
                }
                else
                {
                    canonical = NormalizeBeltStrengthEntries(normalizedVariant, false, true);
                    if (canonical < 0) return;
                    OtherSelectedVariant = WaistEntries[canonical].Variant;
                }
                Save(player);
                Apply(player);
                LanmelinAppearancePreview.Invalidate();
                return;
            }

            int alreadyEquipped = -1;
            for (int idx = 0; idx < WaistEntries.Length; idx++)
            {
                LanmelinAppearanceEntry existing = WaistEntries[idx];
                if (existing != null && string.Equals(existing.Prefab, prefab, StringComparison.Ordinal)) { alreadyEquipped = idx; break; }
            }
            if (alreadyEquipped >= 0)
            {
                for (int i = 0; i < WaistEntries.Length; i++)
                {
                    LanmelinAppearanceEntry entry = WaistEntries[i];
                    if (entry != null && string.Equals(entry.Prefab, prefab, StringComparison.Ordinal))
                    {
                        entry.Prefab = string.Empty;
                        entry.Variant = 0;
                        entry.Hidden = false;
                    }
                }
                OtherFocusChannel = alreadyEquipped;
                OtherSelectedPrefab = string.Empty;
                OtherSelectedVariant = 0;
            }
            else
            {
                int free = FindFreeOtherUtilityChannel();
                if (free < 0) return;
                WaistEntries[free].Prefab = prefab;
                WaistEntries[free].Variant = normalizedVariant;
                WaistEntries[free].Hidden = false;
                OtherFocusChannel = free;
            }
            Save(player);
            Apply(player);
            LanmelinAppearancePreview.Invalidate();
        }

        internal static void ClearOther(Player player)
        {
            if (player == null) return;
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                WaistEntries[i].Prefab = string.Empty;
                WaistEntries[i].Variant = 0;
                WaistEntries[i].Hidden = false;
            }
            OtherSelectedPrefab = string.Empty;
            OtherSelectedVariant = 0;
            Save(player);
            Apply(player);
        }

        internal static void SetOtherNormal(Player player) => SetSelectedOtherVisibility(player, true);
        internal static void SetOtherHidden(Player player, bool hidden) => SetSelectedOtherVisibility(player, !hidden);

        private static bool SyncOtherUtilityDefaults(Player player) => false;

        internal static void SetSlot(Player player, LanmelinAppearanceSlot slot, string prefab, int variant, bool hidden)
        {
            if (player == null) return;
            LanmelinAppearanceEntry entry = Slots[(int)slot];
            entry.Prefab = prefab ?? string.Empty;
            entry.Variant = Mathf.Max(0, variant);
            entry.Hidden = hidden;
            Save(player);
            Apply(player);
        }
        internal static void ClearSlot(Player player, LanmelinAppearanceSlot slot) => SetSlot(player, slot, string.Empty, 0, false);
        internal static void PrepareSave(Player player)
        {
            if (player == null) return;
            try
            {
                if (player != LastPlayer || !Loaded)
                {
                    LastPlayer = player;
                    Load(player);
                    Loaded = true;
                }
                Save(player);
            }
            catch { }
        }

        /// <summary>
        /// Load after the local Player has settled.
        /// </summary>
        internal static void ReloadAfterSpawn(Player player)
        {
            if (player == null) return;
            player.StartCoroutine(ReloadAfterSpawnRoutine(player));
        }

        private static IEnumerator ReloadAfterSpawnRoutine(Player player)
        {
            yield return null;
            if (player == null || player != Player.m_localPlayer) yield break;
            yield return null;
            if (player == null || player != Player.m_localPlayer) yield break;
            LastPlayer = player;
            Loaded = false;
            bool customDataExisted = player.m_customData != null && player.m_customData.ContainsKey(OtherEquipAppearanceSyncKey);
            Load(player);
            if (!customDataExisted)
            {
                if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
                player.m_customData[OtherEquipAppearanceSyncKey] = "1";
            }
            Loaded = true;
            Apply(player);
            LanmelinAppearancePreview.Invalidate();
        }

        internal static List<LanmelinAppearanceEntry> GetKnownForSlot(Player player, LanmelinAppearanceSlot slot)
        {
            if (player == null) return new List<LanmelinAppearanceEntry>();
            int stamp = BuildKnownSlotStamp(player);
            KnownSlotCacheEntry cached;
            if (KnownSlotCache.TryGetValue(slot, out cached) &&
                ReferenceEquals(cached.Player, player) &&
                cached.Stamp == stamp &&
                cached.Items != null)
            {
                return cached.Items;
            }

            List<LanmelinAppearanceEntry> result = BuildKnownForSlot(player, slot);
            KnownSlotCache[slot] = new KnownSlotCacheEntry { Player = player, Stamp = stamp, Items = result };
            return result;
        }

        private static int BuildKnownSlotStamp(Player player)
        {
            unchecked
            {
                int h = 17;
                // KnownKey is written from TrackKnown in Update and captures inventory/utility discovery.
                string known;
                if (player.m_customData != null && player.m_customData.TryGetValue(KnownKey, out known))
                    h = (h * 31) + (known != null ? known.GetHashCode() : 0);
                Inventory inventory = PlayerInventoryAccess.Get(player);
                if (inventory != null)
                {
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (item != null) { h = (h * 31) + (ItemUtility.PrefabName(item) ?? string.Empty).GetHashCode(); h = (h * 31) + item.m_variant; }
                }
                PlayerSlots state = SlotState.Get(player);
                if (state != null && state.Utilities != null)
                {
                    for (int i = 0; i < state.Utilities.Length; i++) { ItemDrop.ItemData item = state.Utilities[i] != null ? state.Utilities[i].Item : null; h = (h * 31) + i; if (item != null) { h = (h * 31) + (ItemUtility.PrefabName(item) ?? string.Empty).GetHashCode(); h = (h * 31) + item.m_variant; } }
                }
                string[] fields = { "m_utilityItem", "m_trinketItem", "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem" };
                for (int i = 0; i < fields.Length; i++)
                {
                    ItemDrop.ItemData item = ValheimAccess.GetEquipmentItem(player, fields[i]);
                    h = (h * 31) + fields[i].GetHashCode();
                    if (item != null) { h = (h * 31) + (ItemUtility.PrefabName(item) ?? string.Empty).GetHashCode(); h = (h * 31) + item.m_variant; }
                }
                return h;
            }
        }

        private static List<LanmelinAppearanceEntry> BuildKnownForSlot(Player player, LanmelinAppearanceSlot slot)
        {
            List<LanmelinAppearanceEntry> result = new List<LanmelinAppearanceEntry>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<string> keys = GetKnownKeys(player);
            for (int i = 0; i < keys.Count; i++)
            {
                string[] parts = keys[i].Split('|');
                if (parts.Length < 2) continue;
                if (!int.TryParse(parts[1], out int variant)) variant = 0;
                ItemDrop.ItemData item = GetItemData(parts[0], variant);
                if (item == null || !MatchesSlot(item, slot)) continue;
                seen.Add(parts[0] + "|" + variant);
            }
            if (player != null)
            {
                Inventory inventory = PlayerInventoryAccess.Get(player);
                if (inventory != null)
                    foreach (ItemDrop.ItemData item in inventory.GetAllItems()) AddAppearanceCandidate(seen, item, slot);
                PlayerSlots state = SlotState.Get(player);
                if (state != null)
                    for (int i = 0; i < state.Utilities.Length; i++) AddAppearanceCandidate(seen, state.Utilities[i] != null ? state.Utilities[i].Item : null, slot);
                AddAppearanceCandidate(seen, ValheimAccess.GetEquipmentItem(player, "m_utilityItem"), slot);
                AddAppearanceCandidate(seen, ValheimAccess.GetEquipmentItem(player, "m_trinketItem"), slot);
                AddAppearanceCandidate(seen, ValheimAccess.GetEquipmentItem(player, "m_helmetItem"), slot);
                AddAppearanceCandidate(seen, ValheimAccess.GetEquipmentItem(player, "m_chestItem"), slot);
                AddAppearanceCandidate(seen, ValheimAccess.GetEquipmentItem(player, "m_legItem"), slot);
                AddAppearanceCandidate(seen, ValheimAccess.GetEquipmentItem(player, "m_shoulderItem"), slot);
            }
            foreach (string key in seen)
            {
                string[] parts = key.Split('|');
                if (parts.Length < 2) continue;
                if (!int.TryParse(parts[1], out int variant)) variant = 0;
                ItemDrop.ItemData item = GetItemData(parts[0], variant);
                if (item != null && MatchesSlot(item, slot)) result.Add(new LanmelinAppearanceEntry { Prefab = parts[0], Variant = variant, Hidden = false });
            }
            return result;
        }

        internal static ItemDrop.ItemData GetItemData(string prefab, int variant)
        {
            if (string.IsNullOrEmpty(prefab) || ZNetScene.instance == null) return null;
            GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
            ItemDrop drop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            int max = item.m_shared != null && item.m_shared.m_icons != null ? Mathf.Max(0, item.m_shared.m_icons.Length - 1) : 0;
            item.m_variant = Mathf.Clamp(variant, 0, max);
            item.m_equipped = false;
            return item;
        }

        internal static bool MatchesSlot(ItemDrop.ItemData item, LanmelinAppearanceSlot slot)
        {
            if (item == null || item.m_shared == null) return false;
            if (slot == LanmelinAppearanceSlot.Cape) return ItemUtility.IsCape(item);
            EquipmentSlotsGridUI.EquipmentKind kind = EquipmentSlotsGridUI.GetEquipmentKind(item);
            if (slot == LanmelinAppearanceSlot.Head) return kind == EquipmentSlotsGridUI.EquipmentKind.Helmet;
            if (slot == LanmelinAppearanceSlot.Chest) return kind == EquipmentSlotsGridUI.EquipmentKind.Chest;
            if (slot == LanmelinAppearanceSlot.Legs) return kind == EquipmentSlotsGridUI.EquipmentKind.Legs;
            return slot == LanmelinAppearanceSlot.Other && IsOtherAppearanceVisual(item);
        }

        private static string ResolveRegisteredOtherPrefab(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return string.Empty;
            string sharedName = item.m_shared.m_name ?? string.Empty;
            if (OtherPrefabResolutionCache.TryGetValue(sharedName, out string cachedPrefab)) return cachedPrefab;
            string prefab = string.Empty;
            try { prefab = ItemUtility.PrefabName(item); } catch { }
            if (IsRegisteredOtherAppearancePrefab(prefab))
            {
                OtherPrefabResolutionCache[sharedName] = prefab;
                return prefab;
            }

            if (!string.IsNullOrEmpty(prefab) && IsHipWeaponPrefab(prefab))
            {
                OtherPrefabResolutionCache[sharedName] = prefab;
                return prefab;
            }

            try
            {
                if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                {
                    foreach (GameObject candidatePrefab in ObjectDB.instance.m_items)
                    {
                        ItemDrop candidateDrop = candidatePrefab != null ? candidatePrefab.GetComponent<ItemDrop>() : null;
                        if (candidateDrop == null || candidateDrop.m_itemData == null || candidateDrop.m_itemData.m_shared == null) continue;
                        if (!IsHipWeaponItem(candidateDrop.m_itemData)) continue;
                        if (ReferenceEquals(candidateDrop.m_itemData.m_shared, item.m_shared) ||
                            string.Equals(candidateDrop.m_itemData.m_shared.m_name, item.m_shared.m_name, StringComparison.Ordinal))
                        {
                            OtherPrefabResolutionCache[sharedName] = candidatePrefab.name;
                            return candidatePrefab.name;
                        }
                    }
                }
            }
            catch { }

            try
            {
                foreach (string candidatePrefabName in RegisteredOtherAppearancePrefabs)
                {
                    if (ZNetScene.instance == null) break;
                    GameObject candidatePrefab = ZNetScene.instance.GetPrefab(candidatePrefabName);
                    ItemDrop candidateDrop = candidatePrefab != null ? candidatePrefab.GetComponent<ItemDrop>() : null;
                    if (candidateDrop == null || candidateDrop.m_itemData == null || candidateDrop.m_itemData.m_shared == null) continue;
                    if (ReferenceEquals(candidateDrop.m_itemData.m_shared, item.m_shared) ||
                        string.Equals(candidateDrop.m_itemData.m_shared.m_name, item.m_shared.m_name, StringComparison.Ordinal))
                    {
                        OtherPrefabResolutionCache[sharedName] = candidatePrefabName;
                        return candidatePrefabName;
                    }
                }
            }
            catch { }
            OtherPrefabResolutionCache[sharedName] = string.Empty;
            return string.Empty;
        }

        internal static bool IsOtherAppearanceVisual(ItemDrop.ItemData item) => !string.IsNullOrEmpty(ResolveRegisteredOtherPrefab(item));
        private static void TrackKnown(Player player)
        {
            HashSet<string> known = new HashSet<string>(GetKnownKeys(player), StringComparer.Ordinal);
            Inventory inventory = PlayerInventoryAccess.Get(player);
            if (inventory != null)
                foreach (ItemDrop.ItemData item in inventory.GetAllItems()) AddKnownIfValid(known, item);
            AddKnownIfValid(known, ValheimAccess.GetEquipmentItem(player, "m_helmetItem"));
            AddKnownIfValid(known, ValheimAccess.GetEquipmentItem(player, "m_chestItem"));
            AddKnownIfValid(known, ValheimAccess.GetEquipmentItem(player, "m_legItem"));
            AddKnownIfValid(known, ValheimAccess.GetEquipmentItem(player, "m_shoulderItem"));
            PlayerSlots state = SlotState.Get(player);
            if (state != null)
                for (int i = 0; i < state.Utilities.Length; i++) AddKnownIfValid(known, state.Utilities[i] != null ? state.Utilities[i].Item : null);
            AddKnownIfValid(known, ValheimAccess.GetEquipmentItem(player, "m_utilityItem"));
            AddKnownIfValid(known, ValheimAccess.GetEquipmentItem(player, "m_trinketItem"));
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            player.m_customData[KnownKey] = string.Join(";", known.OrderBy(x => x, StringComparer.Ordinal));
        }

        private static void AddKnownIfValid(HashSet<string> known, ItemDrop.ItemData item)
        {
            if (item == null) return;
            string prefab = ItemUtility.PrefabName(item);
            if (string.IsNullOrEmpty(prefab)) return;
            for (int i = 0; i < Slots.Length; i++)
            {
                if (MatchesSlot(item, (LanmelinAppearanceSlot)i))
                {
                    known.Add(prefab + "|" + Mathf.Max(0, item.m_variant));
                    return;
                }
            }
        }

        private static void AddKnownIfValid(HashSet<string> seen, ItemDrop.ItemData item, List<string> keys)
        {
            if (item == null || item.m_shared == null) return;
            string prefab = ItemUtility.PrefabName(item);
            if (string.IsNullOrEmpty(prefab)) return;
            for (int i = 0; i < Slots.Length; i++)
            {
                if (MatchesSlot(item, (LanmelinAppearanceSlot)i))
                {
                    string key = prefab + "|" + Mathf.Max(0, item.m_variant);
                    if (!keys.Contains(key)) keys.Add(key);
                    seen.Add(key);
                    return;
                }
            }
        }

        private static void AddAppearanceCandidate(HashSet<string> candidates, ItemDrop.ItemData item, LanmelinAppearanceSlot slot)
        {
            if (item == null || item.m_shared == null || !MatchesSlot(item, slot)) return;
            string prefab = slot == LanmelinAppearanceSlot.Other ? ResolveRegisteredOtherPrefab(item) : ItemUtility.PrefabName(item);
            if (string.IsNullOrEmpty(prefab)) return;
            candidates.Add(prefab + "|" + Mathf.Max(0, item.m_variant));
        }

        private static List<string> GetKnownKeys(Player player)
        {
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(KnownKey, out string text) || string.IsNullOrEmpty(text)) return new List<string>();
            return text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static void Load(Player player)
        {
            for (int i = 0; i < Slots.Length; i++) { Slots[i].Prefab = string.Empty; Slots[i].Variant = 0; Slots[i].Hidden = false; }
            for (int i = 0; i < WaistEntries.Length; i++) { WaistEntries[i].Prefab = string.Empty; WaistEntries[i].Variant = 0; WaistEntries[i].Hidden = false; }
            if (player.m_customData == null) { OtherFocusChannel = 0; return; }
            bool migratedBeltStrength = false;
            if (player.m_customData.TryGetValue(AppearanceKey, out string text) && !string.IsNullOrEmpty(text))
                foreach (string entry in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split('|');
                    if (parts.Length < 4 || !int.TryParse(parts[0], out int slot) || slot < 0 || slot >= Slots.Length) continue;
                    int.TryParse(parts[2], out int variant);
                    bool.TryParse(parts[3], out bool hidden);
                    string loadedPrefab = parts[1] ?? string.Empty;
                    if (slot >= 4)
                    {
                        if ((string.Equals(loadedPrefab, "BeltStrength", StringComparison.Ordinal) ||
                             string.Equals(loadedPrefab, "LanmelinLight", StringComparison.Ordinal) ||
                             IsHipWeaponPrefab(loadedPrefab)) &&
                            !string.IsNullOrEmpty(loadedPrefab))
                        {
                            int free = FindFreeOtherUtilityChannel();
                            if (free >= 0)
                            {
                                WaistEntries[free].Prefab = loadedPrefab;
                                WaistEntries[free].Variant = variant;
                                WaistEntries[free].Hidden = hidden;
                            }
                            migratedBeltStrength = true;
                        }
                        continue;
                    }
                    Slots[slot].Prefab = loadedPrefab;
                    Slots[slot].Variant = variant;
                    Slots[slot].Hidden = hidden;
                }
            if (player.m_customData.TryGetValue(WaistAppearanceKey, out string waistText) && !string.IsNullOrEmpty(waistText))
            {
                for (int i = 0; i < WaistEntries.Length; i++) { WaistEntries[i].Prefab = string.Empty; WaistEntries[i].Variant = 0; WaistEntries[i].Hidden = false; }
                foreach (string entry in waistText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = entry.Split('|');
                    if (parts.Length < 4 || !int.TryParse(parts[0], out int channel) || channel < 0 || channel >= WaistEntries.Length) continue;
                    int.TryParse(parts[2], out int variant);
                    bool.TryParse(parts[3], out bool hidden);
                    string waistCandidate = parts[1] ?? string.Empty;
                    ItemDrop.ItemData item = GetItemData(waistCandidate, variant);
                    if (item == null || !(IsRegisteredOtherAppearancePrefab(waistCandidate) || IsHipWeaponItem(item))) continue;
                    WaistEntries[channel].Prefab = waistCandidate;
                    WaistEntries[channel].Variant = variant;
                    WaistEntries[channel].Hidden = hidden;
                }
            }
            NormalizeLoadedBeltStrengthEntries();
            OtherFocusChannel = 0;
            if (migratedBeltStrength) Save(player);
        }

        private static void NormalizeLoadedBeltStrengthEntries()
        {
            int canonical = -1;
            int variant = 0;
            bool hidden = false;
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry == null || !IsBeltStrengthPrefab(entry.Prefab)) continue;
                if (canonical < 0) { canonical = i; variant = entry.Variant; }
                hidden |= entry.Hidden;
            }
            if (canonical < 0) return;
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                if (i == canonical) continue;
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry == null || !IsBeltStrengthPrefab(entry.Prefab)) continue;
                entry.Prefab = string.Empty;
                entry.Variant = 0;
                entry.Hidden = false;
            }
            WaistEntries[canonical].Variant = variant;
            WaistEntries[canonical].Hidden = hidden;
        }

        private static void Save(Player player)
        {
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            List<string> values = new List<string>();
            for (int i = 0; i < Slots.Length; i++)
            {
                LanmelinAppearanceEntry entry = Slots[i];
                if (i >= 4) continue;
                if (!string.IsNullOrEmpty(entry.Prefab) || entry.Hidden)
                    values.Add(i + "|" + (entry.Prefab ?? string.Empty) + "|" + entry.Variant + "|" + entry.Hidden);
            }
            if (values.Count == 0) player.m_customData.Remove(AppearanceKey);
            else player.m_customData[AppearanceKey] = string.Join(";", values);
            List<string> waistValues = new List<string>();
            for (int i = 0; i < WaistEntries.Length; i++)
            {
                LanmelinAppearanceEntry entry = WaistEntries[i];
                if (entry == null) continue;
                if (!string.IsNullOrEmpty(entry.Prefab) || entry.Hidden)
                    waistValues.Add(i + "|" + (entry.Prefab ?? string.Empty) + "|" + entry.Variant + "|" + entry.Hidden);
            }
            if (waistValues.Count == 0) player.m_customData.Remove(WaistAppearanceKey);
            else player.m_customData[WaistAppearanceKey] = string.Join(";", waistValues);
        }

        internal static void Apply(Player player)
        {
            if (player == null) return;
            try
            {
                FieldInfo visField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
                VisEquipment vis = visField != null ? visField.GetValue(player) as VisEquipment : null;
                if (vis == null) return;
                // Root equipment data first. These are the already-equipped player's real gear.
                ItemDrop.ItemData helmet = ValheimAccess.GetEquipmentItem(player, "m_helmetItem");
                ItemDrop.ItemData chest = ValheimAccess.GetEquipmentItem(player, "m_chestItem");
                ItemDrop.ItemData legs = ValheimAccess.GetEquipmentItem(player, "m_legItem");
                ItemDrop.ItemData shoulder = ValheimAccess.GetEquipmentItem(player, "m_shoulderItem");
                ItemDrop.ItemData trinket = ValheimAccess.GetEquipmentItem(player, "m_trinketItem");
                ItemDrop.ItemData utility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
                InvokeLiveVisMethod(vis, "SetHelmetItem", helmet != null ? ItemUtility.PrefabName(helmet) : string.Empty);
                InvokeLiveVisMethod(vis, "SetChestItem", chest != null ? ItemUtility.PrefabName(chest) : string.Empty);
                InvokeLiveVisMethod(vis, "SetLegItem", legs != null ? ItemUtility.PrefabName(legs) : string.Empty);
                InvokeLiveVisMethod(vis, "SetShoulderItem", shoulder != null ? ItemUtility.PrefabName(shoulder) : string.Empty, shoulder != null ? Mathf.Max(0, shoulder.m_variant) : 0, 1);
                InvokeLiveVisMethod(vis, "SetTrinketItem", trinket != null ? ItemUtility.PrefabName(trinket) : string.Empty);
                InvokeLiveVisMethod(vis, "SetUtilityItem", utility != null && utility.m_shared != null ? ItemUtility.PrefabName(utility) ?? string.Empty : string.Empty);
                ApplyBeltStrengthVisualToNativeChannel(player, vis);
                LanmelinOtherUtilityVisuals.Refresh(player, vis);
            }
            catch { }
        }

        private static bool BeltVisualChannelApplying;

        internal static void ApplyBeltStrengthVisualToNativeChannel(Player player, VisEquipment vis)
        {
            if (BeltVisualChannelApplying || player == null || player != Player.m_localPlayer || vis == null) return;
            if (LanmelinOtherUtilityVisuals.IsDisplayedVrmPlayer(player))
            {
                return;
            }
            if (CyviLioPlugin.ShowAppearancePanel == null || !CyviLioPlugin.ShowAppearancePanel.Value) return;

            ItemDrop.ItemData actualUtility = ValheimAccess.GetEquipmentItem(player, "m_utilityItem");
            string actualUtilityPrefab = actualUtility != null && actualUtility.m_shared != null ? ItemUtility.PrefabName(actualUtility) ?? string.Empty : string.Empty;
            if (actualUtility != null && !IsBeltStrengthPrefab(actualUtilityPrefab)) return;

            bool hasBeltEntry = HasBeltStrengthAppearanceEntry();
            bool visibleBelt = HasVisibleBeltStrengthAppearance();
            bool hiddenBelt = IsBeltStrengthAppearanceHidden();
            bool visibleOtherWaist = HasVisibleNonBeltWaistAppearance();
            bool beltEquipped = HasEquippedCustomBeltStrength(player);
            if (!hasBeltEntry && !visibleOtherWaist && !beltEquipped) return;

            int requestedHash;
            if (hasBeltEntry) requestedHash = visibleBelt ? "BeltStrength".GetStableHashCode() : 0;
            else if (visibleOtherWaist) requestedHash = 0;
            else requestedHash = beltEquipped ? "BeltStrength".GetStableHashCode() : 0;
            BeltVisualChannelApplying = true;
            bool invoked = false;
            try
            {
                MethodInfo setUtility = AccessTools.Method(typeof(VisEquipment), "SetUtilityItem", new Type[] { typeof(int) });
                if (setUtility == null)
                {
                    CyviLioPlugin.Log("BeltStrength diagnostic: SetUtilityItem(int) method not found.");
                }
                else
                {
                    setUtility.Invoke(vis, new object[] { requestedHash });
                    invoked = true;
                }
            }
            catch (TargetInvocationException exception)
            {
                Exception inner = exception.InnerException ?? exception;
                CyviLioPlugin.Log("BeltStrength diagnostic: SetUtilityItem(int) failed: " + inner.GetType().Name + ": " + inner.Message);
            }
            catch (Exception exception)
            {
                CyviLioPlugin.Log("BeltStrength diagnostic: SetUtilityItem(int) failed: " + exception.GetType().Name + ": " + exception.Message);
            }
            finally { BeltVisualChannelApplying = false; }

            string visual = "<null>";
            int rendererCount = 0;
            int enabledRendererCount = 0;
            try
            {
                FieldInfo utilityField = AccessTools.Field(typeof(VisEquipment), "m_utilityItem");
                Transform root = utilityField != null ? utilityField.GetValue(vis) as Transform : null;
                if (root != null)
                {
                    visual = root.name + "|active=" + root.gameObject.activeInHierarchy;
                    Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
                    rendererCount = renderers.Length;
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        if (renderers[i] != null && renderers[i].enabled && renderers[i].gameObject.activeInHierarchy)
                            enabledRendererCount++;
                    }
                }
            }
            catch (Exception exception) { visual = "<read-error:" + exception.GetType().Name + ">"; }

            string signature = "requestedHash=" + requestedHash + "|actualUtility=" + actualUtilityPrefab +
                "|hasBeltEntry=" + hasBeltEntry + "|appearanceVisible=" + visibleBelt +
                "|explicitHidden=" + hiddenBelt + "|otherWaistVisible=" + visibleOtherWaist +
                "|customBeltEquipped=" + beltEquipped + "|invoked=" + invoked + "|visual=" + visual +
                "|renderers=" + rendererCount + "|enabledRenderers=" + enabledRendererCount;
            if (!string.Equals(signature, LastBeltNativeDiagnosticSignature, StringComparison.Ordinal))
            {
                LastBeltNativeDiagnosticSignature = signature;
                CyviLioPlugin.Log("BeltStrength native visual diagnostic: " + signature);
            }
        }

        internal static bool HasNativeBeltStrengthVisual(VisEquipment vis)
        {
            if (vis == null) return false;
            try
            {
                FieldInfo utilityField = AccessTools.Field(typeof(VisEquipment), "m_utilityItem");
                Transform root = utilityField != null ? utilityField.GetValue(vis) as Transform : null;
                if (root == null) return false;
                Transform[] nodes = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < nodes.Length; i++)
                {
                    Transform node = nodes[i];
                    if (node == null || node.name.IndexOf("BeltStrength", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Renderer[] renderers = node.GetComponentsInChildren<Renderer>(true);
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        Renderer renderer = renderers[j];
                        if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private static void InvokeLiveVisMethod(VisEquipment vis, string methodName, params object[] supplied)
        {
            if (vis == null || string.IsNullOrEmpty(methodName)) return;
            try
            {
                MethodInfo[] methods = vis.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method.Name != methodName) continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length != supplied.Length) continue;
                    object[] converted = new object[supplied.Length];
                    bool ok = true;
                    for (int p = 0; p < parameters.Length; p++)
                    {
                        Type type = parameters[p].ParameterType;
                        object value = supplied[p];
                        if (type == typeof(string))
                        {
                            if (value is string) converted[p] = value;
                            else if (value is int) { int hash = (int)value; converted[p] = hash == 0 ? string.Empty : hash.ToString(); }
                            else { ok = false; break; }
                        }
                        else if (type == typeof(int))
                        {
                            if (value is int) converted[p] = (int)value;
                            else if (value is string) { string text = value as string; converted[p] = string.IsNullOrEmpty(text) ? 0 : text.GetStableHashCode(); }
                            else { ok = false; break; }
                        }
                        else { ok = false; break; }
                    }
                    if (ok) { method.Invoke(vis, converted); return; }
                }
            }
            catch { }
        }

        internal static void ApplySimple(LanmelinAppearanceSlot slot, ref int itemHash)
        {
            if (Player.m_localPlayer == null) return;
            LanmelinAppearanceEntry entry = Slots[(int)slot];
            if (entry == null) return;
            if (string.IsNullOrEmpty(entry.Prefab) && !entry.Hidden) return;
            itemHash = entry.Hidden ? 0 : entry.Prefab.GetStableHashCode();
        }
        internal static void ApplyCape(ref int itemHash, ref int variant)
        {
            if (Player.m_localPlayer == null) return;
            LanmelinAppearanceEntry entry = Slots[3];
            if (entry == null) return;
            if (string.IsNullOrEmpty(entry.Prefab) && !entry.Hidden) return;
            itemHash = entry.Hidden ? 0 : entry.Prefab.GetStableHashCode();
            variant = entry.Hidden ? 0 : entry.Variant;
        }

        internal static void ApplyOtherUtility(ref int itemHash)
        {
            if (CyviLioPlugin.ShowAppearancePanel == null || !CyviLioPlugin.ShowAppearancePanel.Value) return;
            int canonicalBeltHash = "BeltStrength".GetStableHashCode();
            if (itemHash == canonicalBeltHash)
            {
                if (IsBeltStrengthAppearanceHidden() || (!HasVisibleBeltStrengthAppearance() && HasVisibleNonBeltWaistAppearance())) itemHash = 0;
                return;
            }

            if (itemHash == 0 && ShouldRenderBeltStrengthInNativeUtility(Player.m_localPlayer))
                itemHash = canonicalBeltHash;
        }

        internal static void ApplyOtherTrinket(ref string itemName)
        {
            if (IsBeltStrengthPrefab(itemName) && IsBeltStrengthAppearanceHidden()) itemName = string.Empty;
        }
    }
}
