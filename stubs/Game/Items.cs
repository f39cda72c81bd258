// Stand-in for the game's items (game assembly): ItemDrop with its ItemData and SharedData, only what the plug-in uses.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps an item's data on a component and drops copies of it into the world. DropItem builds a
/// bare GameObject named after the drop prefab, where the game instantiates the prefab itself. It
/// gives that object a clone of the data, set to the new stack size and unequipped. Clone copies
/// the custom data but leaves the SharedData shared.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Puts a copy of the item with the given amount into the world.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = new GameObject(item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "ItemDrop");
        go.transform.position = position;
        go.transform.rotation = rotation;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        if (item != null)
        {
            drop.m_itemData = item.Clone();
            drop.m_itemData.m_stack = amount;
            drop.m_itemData.m_equipped = false;
        }
        return drop;
    }

    public class ItemData
    {
        public enum ItemType
        {
            None,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Trophy,
            TwoHandedWeapon,
            Misc,
            Consumable,
            Shoulder,
            Utility,
            Tool,
            Trinket
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        // A copy with its own custom data; the shared data stays shared, as between items of one kind.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        public float GetArmor()
        {
            return m_shared.m_armor;
        }

        public Sprite GetIcon()
        {
            if (m_shared.m_icons == null || m_shared.m_icons.Length == 0)
            {
                return null;
            }
            int index = m_variant >= 0 && m_variant < m_shared.m_icons.Length ? m_variant : 0;
            return m_shared.m_icons[index];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Ammo:
                case ItemType.Legs:
                case ItemType.TwoHandedWeapon:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride = ItemType.None;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_armor;
            public float m_eitrRegenModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public StatusEffect m_setStatusEffect;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public bool m_isDrink;
        }
    }
}
