// Stand-in for the game's player and its profile (game assembly): only what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    // Equipment modifiers: value i is the sum of field i over the worn items' shared data.
    private static FieldInfo[] s_equipmentModifierSourceFields = new FieldInfo[]
    {
        typeof(ItemDrop.ItemData.SharedData).GetField("m_eitrRegenModifier")
    };

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PlayerProfile m_playerProfile;

    private float[] m_equipmentModifierValues = new float[1];
    private readonly Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly List<string> m_foods = new List<string>();
    private int m_modelIndex;
    private bool m_pvp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_visEquipment = GetComponent<VisEquipment>();
        if (m_playerProfile == null)
        {
            m_playerProfile = new PlayerProfile();
        }
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    private void Update()
    {
        UpdateEquipment(Time.unscaledDeltaTime);
        UpdateModifiers();
        for (int i = 1; i <= 8; i++)
        {
            if (ZInput.GetButtonDown("Hotbar" + i))
            {
                UseItem(null, m_inventory.GetItemAt(i - 1, 0), false);
            }
        }
    }

    // The foods eaten, by name.
    public List<string> GetFoods()
    {
        return m_foods;
    }

    // Entering the world: equips what was worn and learns the recipes it can make.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_localPlayer = this;
        EquipInventoryItems();
        UpdateKnownRecipesList();
    }

    public bool TryGetUniqueKeyValue(string key, out string value)
    {
        return m_uniques.TryGetValue(key, out value);
    }

    public void AddUniqueKeyValue(string key, string value)
    {
        m_uniques[key] = value;
    }

    public int GetPlayerModel()
    {
        return m_modelIndex;
    }

    // Sets the number of rows of the inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        FieldInfo height = typeof(Inventory).GetField("m_height", BindingFlags.Instance | BindingFlags.NonPublic);
        height.SetValue(m_inventory, rows);
        AddUniqueKeyValue("invrows", rows.ToString());
    }

    // Wears the items of the inventory marked as equipped when it was loaded.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().FindAll(i => i.m_equipped))
        {
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipDeathDropItems()
    {
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            UnequipItem(item, false);
        }
    }

    // Death: a tombstone takes the inventory, and what was worn comes off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() > 0)
        {
            GameObject tombstone = new GameObject("Player_tombstone");
            tombstone.transform.position = transform.position;
            Container container = tombstone.AddComponent<Container>();
            container.m_name = "Tombstone";
            container.GetInventory().MoveInventoryToGrave(m_inventory);
        }
        UnequipDeathDropItems();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentEitrRegenModifier()
    {
        float sum = 0f;
        foreach (ItemDrop.ItemData item in EquippedItems())
        {
            sum += item.m_shared.m_eitrRegenModifier;
        }
        return sum;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor()
    {
        float armor = 0f;
        ItemDrop.ItemData[] worn = { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem };
        foreach (ItemDrop.ItemData item in worn)
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        ItemDrop.ItemData[] worn = { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem };
        foreach (ItemDrop.ItemData item in worn)
        {
            if (item != null)
            {
                mods.Apply(item.m_shared.m_damageModifiers);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateModifiers()
    {
        for (int i = 0; i < m_equipmentModifierValues.Length; i++)
        {
            m_equipmentModifierValues[i] = 0f;
            foreach (ItemDrop.ItemData item in EquippedItems())
            {
                m_equipmentModifierValues[i] += (float)s_equipmentModifierSourceFields[i].GetValue(item.m_shared);
            }
        }
    }

    // Whether the inventory holds the resources of the recipe.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
            {
                continue;
            }
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int have = 0;
            foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            {
                if (item.m_shared.m_name == name)
                {
                    have += item.m_stack;
                }
            }
            if (have < requirement.GetAmount(qualityLevel) * amount)
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null)
        {
            return;
        }
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe != null && recipe.m_item != null && HaveRequirementItems(recipe, true, 1, 1))
            {
                m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    public bool IsPVPEnabled()
    {
        return m_pvp;
    }

    /// <summary>
    /// Always 300 in this stub. The game's own player starts from its base carry weight and adds
    /// what its active status effects give.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight()
    {
        return 300f;
    }

    // Writes the inventory, the custom data and the unique keys into the profile.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_playerProfile == null)
        {
            return;
        }
        PlayerProfile.SavedPlayer saved = new PlayerProfile.SavedPlayer();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            saved.m_items.Add(item.Clone());
        }
        saved.m_customData = new Dictionary<string, string>(m_customData);
        saved.m_uniques = new Dictionary<string, string>(m_uniques);
        m_playerProfile.m_savedPlayer = saved;
    }

    // Reads back what Save wrote: each item made anew from the item database by its prefab's name
    // and put at its saved cell of the inventory as it is; an item outside the grid is lost.
    internal void Load(PlayerProfile.SavedPlayer saved)
    {
        m_inventory.GetAllItems().Clear();
        m_customData = new Dictionary<string, string>(saved.m_customData);
        m_uniques.Clear();
        foreach (KeyValuePair<string, string> pair in saved.m_uniques)
        {
            m_uniques[pair.Key] = pair.Value;
        }
        foreach (ItemDrop.ItemData savedItem in saved.m_items)
        {
            ItemDrop.ItemData item = savedItem.Clone();
            GameObject prefab = ObjectDB.instance != null && !ReferenceEquals(savedItem.m_dropPrefab, null) ? ObjectDB.instance.GetItemPrefab(savedItem.m_dropPrefab.name.GetStableHashCode()) : null;
            if (prefab != null)
            {
                item.m_dropPrefab = prefab;
                item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            }
            m_inventory.AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false);
        }
    }
}

// The saved character: what Player.Save wrote, loaded back into a player.
public class PlayerProfile
{
    internal SavedPlayer m_savedPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        if (player == null || m_savedPlayer == null)
        {
            return;
        }
        player.m_playerProfile = this;
        player.Load(m_savedPlayer);
    }

    internal class SavedPlayer
    {
        public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    }
}
