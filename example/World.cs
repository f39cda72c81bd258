// The start's scene: the loader's part (config folder, the plug-ins on one GameObject) and the game's
// part (the local player, the inventory screen, the HUD, the item database), built as the hosts would.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyviLio.Example
{
    /// <summary>
    /// Holds what Start builds: the loader's config folder and object, plus the game's player,
    /// inventory screen, chest and item database. The action reader and tests reach the scene
    /// through these. Leave destroys the game part and spares Loader.
    /// </summary>
    public sealed class World
    {
        /// <summary>
        /// This is the folder where the plug-ins' .cfg files end up, because Start copies it into
        /// Paths.ConfigPath before any plug-in is constructed.
        /// </summary>
        public string ConfigPath { get; private set; }
        public GameObject Loader { get; private set; }
        public Player Player { get; private set; }
        public InventoryGui Gui { get; private set; }
        public Container Chest { get; private set; }
        public ObjectDB Db { get; private set; }

        // Item prefabs: name, shown name, type, max stack, and for food/drink the food value.
        private static readonly (string Prefab, string Name, ItemDrop.ItemData.ItemType Type, int Stack, float Food, bool Drink, bool Quest)[] Items =
        {
            ("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1, 0f, false, false),
            ("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet, 1, 0f, false, false),
            ("HelmetIron", "$item_helmet_iron", ItemDrop.ItemData.ItemType.Helmet, 1, 0f, false, false),
            ("ArmorLeatherChest", "$item_chest_leather", ItemDrop.ItemData.ItemType.Chest, 1, 0f, false, false),
            ("ArmorBronzeChest", "$item_chest_bronze", ItemDrop.ItemData.ItemType.Chest, 1, 0f, false, false),
            ("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 1, 0f, false, false),
            ("ArmorBronzeLegs", "$item_legs_bronze", ItemDrop.ItemData.ItemType.Legs, 1, 0f, false, false),
            ("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 1, 0f, false, false),
            ("CapeWolf", "$item_cape_wolf", ItemDrop.ItemData.ItemType.Shoulder, 1, 0f, false, false),
            ("CapeLinen", "$item_cape_linen", ItemDrop.ItemData.ItemType.Shoulder, 1, 0f, false, false),
            ("BeltStrength", "$item_belt_strength", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("BeltWanderer", "$item_belt_wanderer", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("RingSwift", "$item_ring_swift", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("BeltIron", "$item_belt_iron", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("RingBone", "$item_ring_bone", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("AmuletAmber", "$item_amulet_amber", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("AmuletJade", "$item_amulet_jade", ItemDrop.ItemData.ItemType.Utility, 1, 0f, false, false),
            ("CookedMeat", "$item_cookedmeat", ItemDrop.ItemData.ItemType.Consumable, 20, 30f, false, false),
            ("CookedFish", "$item_cookedfish", ItemDrop.ItemData.ItemType.Consumable, 20, 40f, false, false),
            ("Bread", "$item_bread", ItemDrop.ItemData.ItemType.Consumable, 10, 25f, false, false),
            ("Honey", "$item_honey", ItemDrop.ItemData.ItemType.Consumable, 50, 8f, false, false),
            ("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 7f, false, false),
            ("Blueberries", "$item_blueberries", ItemDrop.ItemData.ItemType.Consumable, 50, 8f, false, false),
            ("MeadHealthMinor", "$item_mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, 10, 0f, true, false),
            ("MeadStaminaMinor", "$item_mead_stamina_minor", ItemDrop.ItemData.ItemType.Consumable, 10, 0f, true, false),
            ("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 100, 0f, false, false),
            ("ArrowFlint", "$item_arrow_flint", ItemDrop.ItemData.ItemType.Ammo, 100, 0f, false, false),
            ("Resin", "$item_resin", ItemDrop.ItemData.ItemType.Misc, 50, 0f, false, false),
            ("Feathers", "$item_feathers", ItemDrop.ItemData.ItemType.Misc, 50, 0f, false, false),
            ("CryptKey", "$item_cryptkey", ItemDrop.ItemData.ItemType.Misc, 1, 0f, false, true),
            ("Coins", "$item_coins", ItemDrop.ItemData.ItemType.Misc, 999, 0f, false, false),
            ("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f, false, false),
        };

        // Weapons that can hang at the hip (one-handed, by skill), and a light item whose model holds a light.
        private static readonly (string Prefab, string Name, Skills.SkillType Skill)[] HipItems =
        {
            ("SwordIron", "$item_sword_iron", Skills.SkillType.Swords),
            ("KnifeFlint", "$item_knife_flint", Skills.SkillType.Knives),
            ("AxeBronze", "$item_axe_bronze", Skills.SkillType.Axes),
            ("LanmelinLight", "$item_lanmelin_light", Skills.SkillType.None),
        };

        // Worn stats of some utilities: armour, weight, eitr regen, set name, equip and set status effects.
        private static readonly (string Prefab, float Armor, float Weight, float Eitr, string Set, string Effect, string SetEffect)[] UtilityStats =
        {
            ("BeltStrength", 10f, 2f, 0.1f, "$set_belt", "SE_Strength", "SE_BeltSet"),
            ("BeltWanderer", 10f, 3f, 0.2f, "$set_belt", "SE_Wanderer", "SE_BeltSet"),
        };

        // Loads the plug-ins with their configs in configPath (a fresh folder when null), then builds
        // the game's scene and spawns the local player: the profile's character when one is given.
        // Without plugins the game starts as it is, with no plug-in loaded.
        public static World Start(string configPath, PlayerProfile profile = null, bool plugins = true)
        {
            EngineLoop.Reset();
            var world = new World();
            // With no path given, a new uniquely named temp subfolder prefixed "cyvilio-config" is
            // created, so a run without an argument starts from an empty config folder.
            world.ConfigPath = configPath ?? Directory.CreateTempSubdirectory("cyvilio-config").FullName;
            // A caller-given folder may not exist yet. CreateDirectory makes it and does nothing
            // when it is already there.
            Directory.CreateDirectory(world.ConfigPath);
            // This must come before LoadPlugins. BaseUnityPlugin's constructor combines
            // Paths.ConfigPath with the GUID, so setting it later would leave the files in the
            // temp folder the Paths getter makes for itself.
            Paths.ConfigPath = world.ConfigPath;
            // The loader object is made before the game's scene and is the one root Leave skips,
            // so the plug-ins outlive a leave.
            world.Loader = new GameObject("BepInEx_Manager");
            // LoadPlugins clears PluginInfos, then adds each [BepInPlugin] type of the two
            // assemblies to Loader, dependencies first. Without plug-ins, clearing the list drops
            // whatever an earlier Start registered.
            if (plugins) Chainloader.LoadPlugins(world.Loader, typeof(CyviLioPlugin).Assembly, typeof(ConfigurationManager.ConfigurationManager).Assembly);
            else Chainloader.PluginInfos.Clear();
            // A caller with no profile gets a fresh PlayerProfile, which becomes the spawned
            // player's profile and the one Load later respawns from.
            world.BuildGame(profile ?? new PlayerProfile());
            EngineLoop.RunFrame();
            return world;
        }

        /// <summary>
        /// Builds the scene in a fixed order: input and event system, Game, the item database with
        /// its prefabs and recipes, the screens, the chest, and last the player. The player
        /// therefore loads its profile after the items, screens and chest exist.
        /// </summary>
        private void BuildGame(PlayerProfile profile)
        {
            new GameObject("ZInput").AddComponent<ZInput>();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var game = new GameObject("Game").AddComponent<Game>();

            var db = new GameObject("ObjectDB");
            var scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
            // Db must be set before the loop, because AddPrefab adds every prefab to Db.m_items.
            Db = db.AddComponent<ObjectDB>();
            foreach (var spec in Items)
            {
                // Each row's values are written onto the prefab's shared item data. Weight
                // defaults to 1 and is overwritten only for prefabs listed in UtilityStats.
                var shared = AddPrefab(scene, spec.Prefab, spec.Name, spec.Type).m_itemData.m_shared;
                shared.m_maxStackSize = spec.Stack;
                shared.m_food = spec.Food;
                shared.m_isDrink = spec.Drink;
                shared.m_questItem = spec.Quest;
                shared.m_weight = 1f;
                // Rows are matched by prefab name. BeltStrength gets armour 10, weight 2, eitr
                // 0.1; BeltWanderer gets armour 10, weight 3, eitr 0.2. Both get set name
                // $set_belt and the same SE_BeltSet object, since Effect returns one object per
                // name.
                foreach (var stats in UtilityStats)
                {
                    if (stats.Prefab != spec.Prefab) continue;
                    shared.m_armor = stats.Armor;
                    shared.m_weight = stats.Weight;
                    shared.m_eitrRegenModifier = stats.Eitr;
                    shared.m_setName = stats.Set;
                    shared.m_equipStatusEffect = Effect(stats.Effect);
                    shared.m_setStatusEffect = Effect(stats.SetEffect);
                }
            }
            AddHipItems(scene);
            // Four recipes, each needing 2 Resin. All four names and Resin are in Items, so these
            // Prefab lookups find a prefab.
            foreach (string made in new[] { "HelmetBronze", "ArmorBronzeChest", "BeltStrength", "ArrowWood" })
            {
                var recipe = new Recipe();
                recipe.m_item = Prefab(made).GetComponent<ItemDrop>();
                recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab("Resin").GetComponent<ItemDrop>(), m_amount = 2 } };
                Db.m_recipes.Add(recipe);
            }

            // Worn, the strength belt and the wolf cape give a status effect that greets the player.
            Prefab("CapeWolf").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = Effect("SE_CapeWolf");
            // Both items have an equip effect by now: BeltStrength's SE_Strength from UtilityStats
            // and the cape's set just above. The messages become "$se_beltstrength_start" and
            // "$se_capewolf_start".
            foreach (string worn in new[] { "BeltStrength", "CapeWolf" })
                Prefab(worn).GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect.m_startMessage = "$se_" + worn.ToLowerInvariant() + "_start";

            BuildInventoryGui();
            BuildHud();
            new GameObject("Minimap").AddComponent<Minimap>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Console").AddComponent<Console>();
            // The chest is an empty Container named "Chest"; nothing is put in it here.
            Chest = new GameObject("Chest").AddComponent<Container>();
            Chest.m_name = "Chest";

            Player = SpawnPlayer(profile);
            // m_playerPrefab points at the live player object; Load repoints it after each
            // respawn.
            game.m_playerPrefab = Player.gameObject;
        }

        /// <summary>
        /// Weapons with a real skill become one-handed weapons. The SkillType.None entry becomes a
        /// Misc item whose "attach" model holds a point light of intensity 3 and range 10. Every
        /// hip item gets the "attach" child under its prefab.
        /// </summary>
        private void AddHipItems(ZNetScene scene)
        {
            foreach (var spec in HipItems)
            {
                ItemDrop drop = AddPrefab(scene, spec.Prefab, spec.Name, spec.Skill == Skills.SkillType.None ? ItemDrop.ItemData.ItemType.Misc : ItemDrop.ItemData.ItemType.OneHandedWeapon);
                drop.m_itemData.m_shared.m_skillType = spec.Skill;
                var model = new GameObject("attach");
                model.transform.SetParent(drop.transform, false);
                if (spec.Skill == Skills.SkillType.None)
                {
                    var light = new GameObject("Point light");
                    light.transform.SetParent(model.transform, false);
                    Light l = light.AddComponent<Light>();
                    l.intensity = 3f;
                    l.range = 10f;
                }
            }
        }

        // An item prefab (inactive, as the game keeps them) with its shown name, type and an icon named after it,
        // in the item database and the scene's prefabs.
        private ItemDrop AddPrefab(ZNetScene scene, string name, string shownName, ItemDrop.ItemData.ItemType type)
        {
            // The object is deactivated before ItemDrop is added. Unity defers Awake on an
            // inactive object, so the template's component does not wake as a live item.
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = shownName;
            drop.m_itemData.m_shared.m_itemType = type;
            // The 64x64 texture and its sprite both carry the prefab's name, so an icon can be
            // matched to its item by name. The sprite covers the whole texture, with its pivot at
            // the bottom-left.
            Sprite icon = Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), Vector2.zero);
            icon.name = name;
            drop.m_itemData.m_shared.m_icons = new[] { icon };
            // The template's drop prefab is its own object. NewItem sets the same on each new
            // item.
            drop.m_itemData.m_dropPrefab = prefab;
            // The prefab goes into both lists, but Prefab and NewItem search only Db.m_items.
            Db.m_items.Add(prefab);
            scene.m_prefabs.Add(prefab);
            return drop;
        }

        // The game's spawn: a new player object, the profile's saved data loaded into it, then spawned.
        private static Player SpawnPlayer(PlayerProfile profile)
        {
            // The hierarchy is Player > Visual, and Visual holds attach_utility, BackTool_attach
            // and BackOneHanded_attach. Only the two back transforms are stored on VisEquipment;
            // attach_utility is kept only as a named child.
            var playerObject = new GameObject("Player");
            var visual = new GameObject("Visual");
            visual.transform.SetParent(playerObject.transform, false);
            new GameObject("attach_utility").transform.SetParent(visual.transform, false);
            var vis = playerObject.AddComponent<VisEquipment>();
            vis.m_visual = visual;
            vis.m_backTool = new GameObject("BackTool_attach").transform;
            vis.m_backTool.SetParent(visual.transform, false);
            vis.m_backMelee = new GameObject("BackOneHanded_attach").transform;
            vis.m_backMelee.SetParent(visual.transform, false);
            // Player is added after VisEquipment has its visual and back transforms filled in.
            Player player = playerObject.AddComponent<Player>();
            player.m_playerProfile = profile;
            // The profile is assigned first, then its saved data is loaded, and only then is the
            // player spawned. This is the same order the game uses.
            profile.LoadPlayerData(player);
            player.OnSpawned();
            return player;
        }

        // Logs out and back in: the player object goes, a new one is spawned from what was last saved.
        public void Load()
        {
            // The profile must be read before the object is destroyed. DestroyImmediate removes
            // the old player at once, so two "Player" objects never exist together.
            PlayerProfile profile = Player.m_playerProfile;
            Object.DestroyImmediate(Player.gameObject);
            Player = SpawnPlayer(profile);
            // Game.instance is repointed to the new object, as BuildGame did, so it no longer
            // refers to the destroyed one.
            Game.instance.m_playerPrefab = Player.gameObject;
        }

        private void BuildInventoryGui()
        {
            var guiObject = new GameObject("InventoryGui");
            guiObject.AddComponent<RectTransform>();
            guiObject.AddComponent<Canvas>();
            // The root fills a 1920x1080 canvas. The panels below are placed by offset from its
            // centre.
            var root = Child(guiObject.transform, "root", 0f, 0f, 1920f, 1080f);
            var player = Child(root, "Player", 0f, -110f, 600f, 340f);
            Child(player, "Bkg", 0f, 0f, 600f, 340f).gameObject.AddComponent<Image>();
            var playerGrid = Grid(player, "PlayerGrid");
            var pvp = Child(player, "PVP", -20f, -10f, 40f, 30f);
            // The PVP toggle is anchored and pivoted at the player panel's top-right corner and
            // sits 20 left and 10 below it.
            pvp.anchorMin = pvp.anchorMax = pvp.pivot = new Vector2(1f, 1f);
            pvp.gameObject.AddComponent<Image>();
            // The chest window sits left of the player's, clear of the panels the plug-in lays out above it.
            var container = Child(root, "Container", -650f, 250f, 600f, 240f);
            Child(container, "Bkg", 0f, 0f, 600f, 240f).gameObject.AddComponent<Image>();
            var containerGrid = Grid(container, "ContainerGrid");
            var crafting = Child(root, "Crafting", -700f, 0f, 500f, 600f);
            var info = Child(root, "InfoPanel", 600f, 300f, 400f, 200f);
            var skills = Child(root, "Skills", 600f, 20f, 300f, 200f);
            var trophies = Child(root, "Trophies", 600f, -260f, 300f, 200f);
            var texts = Child(root, "Texts", -700f, 420f, 300f, 120f);
            var achievements = Child(root, "Achievements", 0f, -420f, 300f, 160f);
            // The split dialog carries its slider and starts hidden.
            var split = Child(root, "SplitDialog", 0f, 0f, 300f, 120f).gameObject.AddComponent<SplitDialog>();
            split.m_splitSlider = Child(split.transform, "Slider", 0f, 0f, 200f, 20f).gameObject.AddComponent<Slider>();
            split.gameObject.SetActive(false);

            Gui = guiObject.AddComponent<InventoryGui>();
            Gui.m_inventoryRoot = root;
            Gui.m_player = player;
            Gui.m_container = container;
            Gui.m_crafting = crafting;
            Gui.m_infoPanel = info;
            Gui.m_skillsDialog = skills;
            Gui.m_trophiesPanel = trophies;
            Gui.m_textsDialog = texts;
            Gui.m_achievementsPanel = achievements;
            Gui.m_playerGrid = playerGrid;
            Gui.m_containerGrid = containerGrid;
            Gui.m_splitDialog = split;
            Gui.m_pvp = pvp.gameObject.AddComponent<Toggle>();
            // The UI groups are the two grids' handlers, player first, then chest.
            Gui.m_uiGroups = new[] { playerGrid.m_uiGroup, containerGrid.m_uiGroup };
            // The root is hidden so the inventory starts closed.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes a 560x280 grid. Its Root child is anchored and pivoted at the top-left, so
        /// positions inside Root count from that corner.
        /// </summary>
        private static InventoryGrid Grid(Transform parent, string name)
        {
            var rect = Child(parent, name, 0f, 0f, 560f, 280f);
            var grid = rect.gameObject.AddComponent<InventoryGrid>();
            grid.m_gridRoot = Child(rect, "Root", 0f, 0f, 560f, 280f);
            grid.m_gridRoot.anchorMin = grid.m_gridRoot.anchorMax = grid.m_gridRoot.pivot = new Vector2(0f, 1f);
            grid.m_uiGroup = rect.gameObject.AddComponent<UIGroupHandler>();
            return grid;
        }

        /// <summary>
        /// The HUD's root object is hudroot, and the hotkey bar sits at (-600, 480) from its
        /// centre.
        /// </summary>
        private void BuildHud()
        {
            var hud = new GameObject("Hud").AddComponent<Hud>();
            hud.gameObject.AddComponent<RectTransform>();
            hud.gameObject.AddComponent<Canvas>();
            var hudroot = Child(hud.transform, "hudroot", 0f, 0f, 1920f, 1080f);
            hud.m_rootObject = hudroot.gameObject;
            Child(hudroot, "HotKeyBar", -600f, 480f, 600f, 80f).gameObject.AddComponent<HotkeyBar>();
        }

        // One status effect object per name, as the game's database holds them.
        private readonly Dictionary<string, StatusEffect> effects = new Dictionary<string, StatusEffect>();

        /// <summary>
        /// Creates the effect on the first request for a name and returns that same object
        /// afterwards. Both belts' "SE_BeltSet" is therefore one object, and a change made through
        /// either is seen by both.
        /// </summary>
        private StatusEffect Effect(string name)
        {
            if (!effects.TryGetValue(name, out StatusEffect effect))
            {
                effect = new StatusEffect { name = name };
                effects[name] = effect;
            }
            return effect;
        }

        /// <summary>
        /// With worldPositionStays false, the new rect keeps local values. The position is then
        /// read against the default centre anchors and the size as plain width and height.
        /// </summary>
        private static RectTransform Child(Transform parent, string name, float x, float y, float w, float h)
        {
            var rect = new GameObject(name).AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        // Leaving the game: its scene goes (each object's OnDestroy runs); the loader and its plug-ins stay.
        public void Leave()
        {
            // FindObjectsOfTypeAll also returns inactive objects, so the inactive item prefabs are
            // destroyed along with the rest. Only root objects other than Loader are taken, and
            // destroying a root also destroys its children. ToArray takes the list before anything
            // is destroyed.
            foreach (GameObject root in Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>().Where(g => g.transform.parent == null && g != Loader).ToArray())
                Object.DestroyImmediate(root);
        }

        public GameObject Prefab(string name)
        {
            // Matches the exact object name and returns the first match, or null when no prefab
            // has that name.
            return Db.m_items.Find(p => p.name == name);
        }

        // A new item of the prefab, as the game makes one.
        public ItemDrop.ItemData NewItem(string prefab, int amount)
        {
            // An unknown prefab name gives null instead of an item.
            GameObject source = Prefab(prefab);
            if (source == null) return null;
            ItemDrop.ItemData item = source.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = source;
            // The stack is kept between 1 and the prefab's max stack. For example, 0 Bread gives
            // 1, 5 Bread stays 5, and 150 ArrowWood gives 100.
            item.m_stack = Mathf.Clamp(amount, 1, item.m_shared.m_maxStackSize);
            return item;
        }

        public IEnumerable<string> PrefabNames()
        {
            // Yields only the names in Items, not the hip items, and does so lazily as the caller
            // enumerates.
            foreach (var spec in Items) yield return spec.Prefab;
        }
    }
}
