// Stand-in for the game's small shared types (game assembly and its utilities assembly): only what the plug-in uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the small shared game types, cut down to what the plug-in touches. Most of the interface
/// and system classes keep a static instance that Awake sets and OnDestroy clears. Their visibility
/// checks read public flags in place of real interface state. Lookups scan plain lists, and string
/// hashes come from GetStableHashCode.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public static Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.x == b.x && a.y == b.y;
    }

    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !(a == b);
    }

    public bool Equals(Vector2i other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i other && this == other;
    }

    public override int GetHashCode()
    {
        return x * 7919 + y;
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value on every run and machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
            {
                for (int i = 0; i < str.Length; i++)
                {
                    hash ^= str[i];
                    hash *= 16777619u;
                }
            }
            return (int)hash;
        }
    }
}

public class Console : MonoBehaviour
{
    private static Console s_instance;

    public bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }

    // F5 opens and closes the console.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            m_visible = !m_visible;
        }
    }
}

public class Chat : MonoBehaviour
{
    public bool m_hasFocus;

    public static Chat instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    // Return gives the chat's input field the focus, and sends (takes the focus away) again.
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return))
        {
            m_hasFocus = !m_hasFocus;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasFocus()
    {
        return m_hasFocus;
    }
}

public class Menu : MonoBehaviour
{
    private static Menu s_instance;

    public bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }
}

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;

    public bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }
}

public class StoreGui : MonoBehaviour
{
    private static StoreGui s_instance;

    public bool m_visible;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return s_instance != null && s_instance.m_visible;
    }
}

public class GameCamera : MonoBehaviour
{
    private static GameCamera s_instance;

    public bool m_freeFly;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static bool InFreeFly()
    {
        return s_instance != null && s_instance.m_freeFly;
    }
}

public class Game : MonoBehaviour
{
    public static bool m_noMap;

    public GameObject m_playerPrefab;

    public static Game instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Saves the local player into its profile, then leaves the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            player.Save();
        }
    }
}

public enum GlobalKeys
{
    None = 0
}

public class ZoneSystem : MonoBehaviour
{
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.Contains(key);
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null && prefab.name == name)
            {
                return prefab;
            }
        }
        return null;
    }
}

public class ZNetView : MonoBehaviour
{
    private static bool m_forceDisableInit;
}

public class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public static ObjectDB instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject prefab in m_items)
        {
            if (prefab != null && prefab.name.GetStableHashCode() == hash)
            {
                return prefab;
            }
        }
        return null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
        {
            return null;
        }
        foreach (Recipe recipe in m_recipes)
        {
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return recipe;
            }
        }
        return null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel)
        {
            if (qualityLevel <= 1)
            {
                return m_amount;
            }
            return (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_startMessage = "";

    public int NameHash()
    {
        return name.GetStableHashCode();
    }
}

// The character's active status effects; one that starts shows its start message to the character.
public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null)
        {
            return null;
        }
        foreach (StatusEffect effect in m_statusEffects)
        {
            if (effect.NameHash() == statusEffect.NameHash())
            {
                return effect;
            }
        }
        m_statusEffects.Add(statusEffect);
        if (m_character != null && !string.IsNullOrEmpty(statusEffect.m_startMessage))
        {
            m_character.Message(statusEffect.m_startMessage);
        }
        return statusEffect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        return m_statusEffects.RemoveAll(effect => effect.NameHash() == nameHash) > 0;
    }
}

public class HitData
{
    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Chop,
        Pickaxe,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        // Each pair replaces the modifier of its damage type.
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null)
            {
                return;
            }
            foreach (DamageModPair pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
            }
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        Crossbows,
        Pickaxes
    }
}

public class Localization
{
    private string m_language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
    }

    // Tokens start with '$'; without a translation table the token reads as itself without it.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return text.StartsWith("$", StringComparison.Ordinal) ? text.Substring(1) : text;
    }
}

public class Utils
{
    /// <summary>
    /// Empty in this stub, so renderers stay in the LOD group, unlike the game, which removes the
    /// object's renderers from it.
    /// </summary>
    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject go)
    {
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;

    private Inventory m_inventory;

    private void Awake()
    {
        GetInventory();
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null)
        {
            m_inventory = new Inventory(m_name, null, m_width, m_height);
        }
        return m_inventory;
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    private MapMode m_mode = MapMode.Small;

    public static Minimap instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsOpen()
    {
        return instance != null && instance.m_mode == MapMode.Large;
    }

    private static bool InTextInput()
    {
        // Always false in this stub, so the map button also toggles the map while text is being
        // typed, unlike the game.
        return false;
    }

    public void SetMapMode(MapMode mode)
    {
        if (Game.m_noMap)
        {
            mode = MapMode.None;
        }
        m_mode = mode;
    }

    // The map button toggles between the small and the large map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Player.m_localPlayer == null || InTextInput())
        {
            return;
        }
        if (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap"))
        {
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public List<string> m_messages = new List<string>();

    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(string text)
    {
        m_messages.Add(text);
    }
}
