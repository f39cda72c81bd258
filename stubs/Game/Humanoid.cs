// Stand-in for the game's characters (game assembly): Character, Humanoid with its equipment slots, VisEquipment; only what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected GameObject m_visual;
    protected Animator m_animator;
    protected SEMan m_seman;

    public Character()
    {
        m_seman = new SEMan(this);
    }

    // A message on the local player's screen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(msg);
        }
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;

    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // Puts the item in the slot of its type, replacing what was there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable())
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                Unequip(m_helmetItem);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                Unequip(m_chestItem);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                Unequip(m_legItem);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                Unequip(m_shoulderItem);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                Unequip(m_utilityItem);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                Unequip(m_trinketItem);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                Unequip(m_ammoItem);
                m_ammoItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                Unequip(m_leftItem);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Unequip(m_rightItem);
                Unequip(m_leftItem);
                m_rightItem = item;
                break;
            default:
                Unequip(m_rightItem);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects)
        {
            TriggerEquipEffect(item);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects)
        {
            TriggerEquipEffect(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return false;
        }
        return m_helmetItem == item || m_chestItem == item || m_legItem == item || m_shoulderItem == item
            || m_utilityItem == item || m_trinketItem == item || m_ammoItem == item || m_leftItem == item || m_rightItem == item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            UnequipItem(item, false);
        }
    }

    // Wears the durability of equipped items that use it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment(float dt)
    {
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            if (item.m_shared.m_useDurability)
            {
                DrainEquipedItemDurability(item, dt);
            }
        }
    }

    private void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        // Durability falls by exactly dt per call in this stub, so one second of use costs one
        // point; the game scales the loss by the item's own drain rate.
        item.m_durability = Math.Max(0f, item.m_durability - dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            weight += item.m_shared.m_weight;
        }
        return weight;
    }

    // The equip and set effects of the worn items, as the status effects of the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect != null)
            {
                wanted.Add(item.m_shared.m_equipStatusEffect);
            }
            if (HaveSetEffect(item))
            {
                wanted.Add(item.m_shared.m_setStatusEffect);
            }
        }
        foreach (StatusEffect effect in m_equipmentStatusEffects)
        {
            if (!wanted.Contains(effect))
            {
                m_seman.RemoveStatusEffect(effect.NameHash());
            }
        }
        foreach (StatusEffect effect in wanted)
        {
            m_seman.AddStatusEffect(effect);
        }
        m_equipmentStatusEffects = wanted;
    }

    private bool HaveSetEffect(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(item.m_shared.m_setName)
            && GetSetCount(item.m_shared.m_setName) >= 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetSetCount(string setName)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            if (item.m_shared.m_setName == setName)
            {
                count++;
            }
        }
        return count;
    }

    // Shows the worn items on the visual equipment.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupVisEquipment(VisEquipment visEq, bool corpse)
    {
        if (visEq == null)
        {
            return;
        }
        visEq.SetHelmetItem(PrefabHash(m_helmetItem));
        visEq.SetChestItem(PrefabHash(m_chestItem));
        visEq.SetLegItem(PrefabHash(m_legItem));
        visEq.SetShoulderItem(PrefabHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
        visEq.SetUtilityItem(PrefabHash(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupEquipment()
    {
        UpdateEquipmentStatusEffects();
        SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>
    /// Empty in this stub, so equipping or unequipping shows nothing, unlike the game, which spawns
    /// the item's equip effects here.
    /// </summary>
    private void TriggerEquipEffect(ItemDrop.ItemData item)
    {
    }

    // Drops an amount of the item into the world in front of the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item))
        {
            return false;
        }
        amount = Math.Min(amount, item.m_stack);
        if (amount == item.m_stack)
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item, false);
            }
            inventory.RemoveItem(item);
        }
        else
        {
            item.m_stack -= amount;
        }
        ItemDrop.DropItem(item, amount, transform.position + Vector3.up, Quaternion.identity);
        return true;
    }

    // Unequips what is no longer in the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            if (!m_inventory.ContainsItem(item))
            {
                UnequipItem(item, false);
            }
        }
    }

    // Equips or unequips an equipable item; eats food or drinks a mead.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item, true);
            }
            else
            {
                EquipItem(item, true);
            }
            return;
        }
        if (item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f || item.m_shared.m_isDrink)
        {
            Player player = this as Player;
            if (player != null && !item.m_shared.m_isDrink)
            {
                player.GetFoods().Add(item.m_shared.m_name);
            }
            if (item.m_stack > 1)
            {
                item.m_stack--;
            }
            else
            {
                inventory.RemoveItem(item);
            }
        }
    }

    // Takes an item lying in the world into the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData;
        string name = item.m_shared.m_name;
        if (!m_inventory.AddItem(item))
        {
            return false;
        }
        Message(name);
        UnityEngine.Object.Destroy(go);
        return true;
    }

    protected List<ItemDrop.ItemData> EquippedItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        ItemDrop.ItemData[] slots = { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem };
        foreach (ItemDrop.ItemData item in slots)
        {
            if (item != null && !items.Contains(item))
            {
                items.Add(item);
            }
        }
        return items;
    }

    private void Unequip(ItemDrop.ItemData item)
    {
        if (item != null)
        {
            UnequipItem(item, false);
        }
    }

    private static int PrefabHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }
}

// What the character visibly wears: the hash of each worn item's prefab.
public class VisEquipment : MonoBehaviour
{
    public GameObject m_visual;
    public Transform m_backTool;
    public Transform m_backMelee;
    public LODGroup m_lodGroup;

    private int m_modelIndex;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;

    private int m_helmetItemHash;
    private int m_chestItemHash;
    private int m_legItemHash;
    private int m_shoulderItemHash;
    private int m_shoulderItemVariant;
    private string m_trinketItem = "";
    private int m_utilityItemHash;
    private int m_currentUtilityItemHash;
    private Transform m_utilityItem;
    private List<GameObject> m_utilityItemInstances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHelmetItem(int itemHash)
    {
        m_helmetItemHash = itemHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChestItem(int itemHash)
    {
        m_chestItemHash = itemHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLegItem(int itemHash)
    {
        m_legItemHash = itemHash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShoulderItem(int itemHash, int variant)
    {
        m_shoulderItemHash = itemHash;
        m_shoulderItemVariant = variant;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrinketItem(string name)
    {
        m_trinketItem = name ?? "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetUtilityItem(int itemHash)
    {
        m_utilityItemHash = itemHash;
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    // The item's model (its prefab's "attach" child, else an empty object) under the joint, named after the item.
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null || joint == null)
        {
            return null;
        }
        Transform attach = prefab.transform.Find("attach");
        GameObject instance = attach != null ? UnityEngine.Object.Instantiate(attach.gameObject, joint, false) : new GameObject(prefab.name);
        instance.name = prefab.name;
        instance.transform.SetParent(joint, false);
        return instance;
    }

    // The item's model on the back: at the one-handed socket for the right hand, else at the tool socket.
    private GameObject AttachBackItem(int hash, int variant, bool rightHand, int quality)
    {
        return AttachItem(hash, variant, rightHand ? m_backMelee : m_backTool, false, true);
    }

    private void LateUpdate()
    {
        UpdateEquipmentVisuals();
    }

    // Brings the shown utility item in line with the one set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        if (m_currentUtilityItemHash != m_utilityItemHash)
        {
            SetUtilityEquipped(m_utilityItemHash);
        }
    }

    // Replaces the utility item's instance with one of the item of that hash.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetUtilityEquipped(int hash)
    {
        if (m_utilityItemInstances != null)
        {
            foreach (GameObject instance in m_utilityItemInstances)
            {
                UnityEngine.Object.Destroy(instance);
            }
        }
        m_utilityItemInstances = null;
        m_utilityItem = null;
        m_currentUtilityItemHash = hash;
        if (hash == 0)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        // This stub makes an empty object named after the prefab, or "utility" when no prefab is
        // found. The game instead instantiates the item's model on the character.
        GameObject instanceObject = new GameObject(prefab != null ? prefab.name : "utility");
        instanceObject.transform.SetParent(transform, false);
        m_utilityItem = instanceObject.transform;
        m_utilityItemInstances = new List<GameObject> { instanceObject };
        UpdateLodgroup();
    }

    /// <summary>
    /// Empty in this stub, unlike the game, which refreshes the LOD group's renderers after the
    /// worn models change.
    /// </summary>
    private void UpdateLodgroup()
    {
    }
}
