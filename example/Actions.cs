// The player's actions the start takes, and the `show` printout of what the screen holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CyviLio.Example
{
    /// <summary>
    /// Turns one text line at a time into the player's input or a game call, then runs engine
    /// frames so the game reacts before the next line. Each action also writes what happened to the
    /// writer. The world can be swapped by restart, and the quit flag and mouse-pressed flag carry
    /// over between lines.
    /// </summary>
    public sealed class Actions
    {
        /// <summary>
        /// Not readonly because Restart replaces it with a new world; code outside should read the
        /// World property again after a restart.
        /// </summary>
        private World world;
        private readonly TextWriter output;
        /// <summary>
        /// Set by the quit action; from then on Run returns false at once, because the world has
        /// been left and its loader destroyed.
        /// </summary>
        private bool quit;
        /// <summary>
        /// Whether the last Mouse call pressed the left button; Move reads it to turn a pointer
        /// move into a drag event.
        /// </summary>
        private bool pressed;

        public Actions(World world, TextWriter output)
        {
            this.world = world;
            this.output = output;
        }

        // Runs one action line; false once the player quit.
        public bool Run(string line)
        {
            // After quit nothing may touch the world again, so every later line is refused.
            if (quit) return false;
            // Null separators split on any whitespace, and RemoveEmptyEntries drops the gaps, so
            // "key   A" gives the two words "key" and "A"; a null line is treated as empty.
            string[] words = (line ?? "").Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word starts with # are skipped, and the run goes
            // on.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            string arg = words.Length > 1 ? words[1] : null;
            // The optional third word is the count for give and pickup: "give Wood 5" gives 5,
            // while "give Wood" or "give Wood x" gives 1.
            int count = words.Length > 2 && int.TryParse(words[2], out int n) ? n : 1;
            switch (words[0].ToLowerInvariant())
            {
                case "frames":
                    // A missing or unparsable count runs one frame; a zero or negative count runs
                    // none, since the loop in Frames never starts.
                    Frames(arg != null && int.TryParse(arg, out int frames) ? frames : 1);
                    break;
                // The key is down for one frame and up for the next, so code that polls keys sees
                // both a press and a release; an unknown name becomes KeyCode.None.
                case "key":
                    Input.SetKey(Key(arg), true);
                    Frames(1);
                    Input.SetKey(Key(arg), false);
                    Frames(1);
                    break;
                // Hold and release split a press across lines, so other actions can run while the
                // key stays down.
                case "hold":
                    Input.SetKey(Key(arg), true);
                    Frames(1);
                    break;
                case "release":
                    Input.SetKey(Key(arg), false);
                    Frames(1);
                    break;
                case "button":
                    Button(arg);
                    break;
                case "give":
                    Give(arg, count);
                    break;
                case "use":
                    Use(arg);
                    break;
                case "pickup":
                    Pickup(arg, count);
                    break;
                case "click":
                    // Nothing is pressed when Point could not place the pointer; otherwise each
                    // Mouse call runs its own frame, so a click spans two frames.
                    if (Point(words)) { Mouse(true); Mouse(false); }
                    break;
                case "mousedown":
                    if (Point(words)) Mouse(true);
                    break;
                case "mouseup":
                    if (Point(words)) Mouse(false);
                    break;
                case "move":
                    Move(words);
                    break;
                case "chest":
                    // After this, Point with "chest" reads world.Chest's grid and the container
                    // grid.
                    if (InventoryGui.instance != null) InventoryGui.instance.Show(world.Chest);
                    Frames(1);
                    break;
                case "language":
                    Localization.instance.SetLanguage(arg);
                    Frames(1);
                    break;
                case "mods":
                    // Loads each listed assembly by name, so the avatar action can find their
                    // types among the loaded assemblies.
                    foreach (string mod in AvatarMods) Assembly.Load(mod);
                    Frames(1);
                    break;
                case "avatar":
                    Avatar(arg);
                    break;
                case "set":
                    // Substring(3) cuts off the word "set" and keeps the rest of the line whole,
                    // spaces included, because a section, key or value may contain spaces.
                    Set(line.Trim().Substring(3).Trim());
                    break;
                case "save":
                    world.Player.Save();
                    break;
                case "load":
                    world.Load();
                    Frames(1);
                    break;
                case "open":
                    // Open and close both work through the Inventory button and press it only when
                    // needed, so each does nothing if the screen is already in that state.
                    if (!InventoryGui.IsVisible()) Button("Inventory");
                    break;
                case "close":
                    if (InventoryGui.IsVisible()) Button("Inventory");
                    break;
                case "show":
                    Show();
                    break;
                case "guiclick":
                    // The words after the verb name an IMGUI element, with no trailing numbers;
                    // the down event and the up event each run a frame, and one more frame
                    // follows.
                    if (PointAt(words, 0, out Vector2 at)) { Gui(EventType.MouseDown, 0, at, Vector2.zero); Gui(EventType.MouseUp, 0, at, Vector2.zero); }
                    Frames(1);
                    break;
                case "guidrag":
                case "guirightdrag":
                    // The last two words are dx and dy: "guidrag Craft Button 10 -5" drags "Craft
                    // Button" by (10,-5) with button 0, and guirightdrag uses button 1.
                    if (PointAt(words, 2, out at)) Drag(words[0].ToLowerInvariant() == "guidrag" ? 0 : 1, at, Number(words, 2), Number(words, 1));
                    Frames(1);
                    break;
                case "guiwheel":
                    // The last word is the vertical scroll delta, carried as the event's delta.
                    if (PointAt(words, 1, out at)) Gui(EventType.ScrollWheel, 0, at, new Vector2(0f, Number(words, 1)));
                    Frames(1);
                    break;
                case "unequipall":
                    world.Player.UnequipAllItems();
                    Frames(1);
                    break;
                case "restart":
                    // Only "restart vanilla" starts without the plug-ins; any other word, or none,
                    // starts with them.
                    Restart(arg == "vanilla");
                    break;
                case "die":
                    Die();
                    break;
                case "loot":
                    Loot();
                    break;
                case "quit":
                    // The game is shut down first, then the world is left and its loader
                    // destroyed; returning false here ends the run before the final return.
                    quit = true;
                    if (Game.instance != null) Game.instance.Shutdown();
                    world.Leave();
                    UnityEngine.Object.DestroyImmediate(world.Loader);
                    return false;
                case "padhold":
                    ZInput.SetButton(arg, true);
                    Frames(1);
                    break;
                case "padrelease":
                    ZInput.SetButton(arg, false);
                    Frames(1);
                    break;
                case "padtap":
                    // Press and release both happen before the one frame runs, unlike Button,
                    // which gives the press and the release a frame each.
                    ZInput.SetButton(arg, true);
                    ZInput.SetButton(arg, false);
                    Frames(1);
                    break;
                default:
                    // An unknown verb is only reported, and true is still returned, so the run
                    // goes on.
                    output.WriteLine("unknown action: " + line.Trim());
                    break;
            }
            return true;
        }

        /// <summary>
        /// Each step runs one engine frame synchronously; the actions rely on this so the game has
        /// reacted before the next line runs.
        /// </summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineLoop.RunFrame();
        }

        private static KeyCode Key(string name)
        {
            // Matching ignores case; null or unknown names give KeyCode.None, which presses
            // nothing meaningful.
            return Enum.TryParse(name, true, out KeyCode key) ? key : KeyCode.None;
        }

        // A named game button (as the game's input maps keys and pad buttons) pressed for one frame.
        private static void Button(string name)
        {
            // The press gets one frame and the release another, so the game's input sees the
            // button go down and then up.
            ZInput.SetButton(name, true);
            Frames(1);
            ZInput.SetButton(name, false);
            Frames(1);
        }

        private void Give(string prefab, int amount)
        {
            // NewItem gives null for an unknown prefab name; the amount comes from the optional
            // count word.
            ItemDrop.ItemData item = world.NewItem(prefab, amount);
            if (item == null)
            {
                output.WriteLine("no such item: " + prefab);
                return;
            }
            // AddItem returns false when the inventory has no room; in either case a frame still
            // runs afterwards.
            bool added = world.Player.GetInventory().AddItem(item);
            output.WriteLine(added ? "given " + prefab + " x" + item.m_stack : "inventory full: " + prefab);
            Frames(1);
        }

        // The player uses (equips, unequips, eats) the first item of that prefab in the inventory.
        private void Use(string prefab)
        {
            // Matches on the drop prefab's name, not the display name in m_shared, so items
            // without a drop prefab can never be used this way.
            ItemDrop.ItemData item = world.Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (item == null)
            {
                output.WriteLine("not in the inventory: " + prefab);
                return;
            }
            world.Player.UseItem(null, item, false);
            Frames(1);
        }

        // An item lying on the ground beside the player is picked up.
        private void Pickup(string prefab, int amount)
        {
            ItemDrop.ItemData item = world.NewItem(prefab, amount);
            if (item == null)
            {
                output.WriteLine("no such item: " + prefab);
                return;
            }
            // The new item is dropped at the player's own position and handed straight to Pickup,
            // so the game's pickup rules decide the result rather than the distance to the item.
            ItemDrop drop = ItemDrop.DropItem(item, item.m_stack, world.Player.transform.position, Quaternion.identity);
            output.WriteLine(world.Player.Pickup(drop.gameObject) ? "picked up " + prefab : "could not pick up " + prefab);
            Frames(1);
        }

        // The pointer moved over the cell (x,y) of the player grid, or of the chest's grid after "chest".
        private bool Point(string[] words)
        {
            // The words "at", "on" and "by" mean a screen point, a named element or an offset; any
            // other word is read as a grid cell.
            if (words.Length > 1 && (words[1] == "at" || words[1] == "on" || words[1] == "by")) return PointAt(words);
            bool chest = words.Length > 1 && words[1] == "chest";
            // With "chest" the coordinates move one word to the right: "click chest 2 1" and
            // "click 2 1" both read x "2" and y "1".
            string x = words.Length > (chest ? 2 : 1) ? words[chest ? 2 : 1] : null;
            string y = words.Length > (chest ? 3 : 2) ? words[chest ? 3 : 2] : null;
            Inventory inventory = chest ? world.Chest.GetInventory() : world.Player.GetInventory();
            // TryParse fails on a missing word, so a short line also lands here; the cell must lie
            // within the inventory's width and height.
            if (!int.TryParse(x, out int cx) || !int.TryParse(y, out int cy) || cx < 0 || cy < 0 || cx >= inventory.GetWidth() || cy >= inventory.GetHeight())
            {
                output.WriteLine("no such cell: " + x + " " + y);
                return false;
            }
            Transform gridRoot = (chest ? world.Gui.m_containerGrid : world.Gui.m_playerGrid).m_gridRoot;
            // The cells are children of the grid root, laid out row by row: with width 8, cell
            // (2,1) is child 10.
            int index = cy * inventory.GetWidth() + cx;
            // The grid can hold fewer children than the inventory has cells; such a cell cannot be
            // pointed at.
            if (index >= gridRoot.childCount)
            {
                output.WriteLine("the cell is not shown: " + x + " " + y);
                return false;
            }
            var corners = new Vector3[4];
            ((RectTransform)gridRoot.GetChild(index)).GetWorldCorners(corners);
            // The midpoint of the bottom-left corner [0] and the top-right corner [2] is the
            // cell's centre, used as the pointer position.
            Input.mousePosition = (corners[0] + corners[2]) * 0.5f;
            return true;
        }

        // A setting changed as the user would edit it: "[Section] Key = Value", in any plug-in's config.
        private void Set(string setting)
        {
            // Group 1 is the section inside the brackets, group 2 the key with the spaces around
            // it trimmed, and group 3 the value, which may be empty: "[General] Size = 3" gives
            // General, Size and 3.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(setting, @"^\[(.+?)\]\s*(.+?)\s*=\s*(.*)$");
            var id = (m.Groups[1].Value, m.Groups[2].Value);
            // Every loaded plug-in's config is searched for the (section, key) pair, and the first
            // plug-in that has it wins.
            var entry = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => p.Instance.Config.entries.TryGetValue(id, out var e) ? e : null).FirstOrDefault(e => e != null);
            if (!m.Success || entry == null)
            {
                output.WriteLine("no such setting: " + setting);
                return;
            }
            // The value goes in as text, the way a user types it; reading it back with
            // GetTextValue prints the value as it was stored after conversion.
            entry.SetTextValue(m.Groups[3].Value);
            output.WriteLine("[" + id.Item1 + "] " + id.Item2 + " = " + entry.GetTextValue());
            Frames(1);
        }

        // The optional avatar mods the plug-in looks for, as the loader would find them among its plug-ins.
        private static readonly string[] AvatarMods = { "EnhancedValheimVRM", "LokiValkyr" };

        // The player takes the avatar of a loaded avatar mod: "vrm" or "valkyr".
        private void Avatar(string kind)
        {
            // Only "vrm" and "valkyr" map to a component type name; any other word gives null and
            // is reported.
            string type = kind == "vrm" ? "EnhancedValheimVRM.VrmController" : kind == "valkyr" ? "LokiValkyr.ValkyrArmor" : null;
            // Every assembly loaded in the domain is searched, so the mod must already be loaded,
            // for example by the mods action.
            Type component = type != null ? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(type)).FirstOrDefault(t => t != null) : null;
            if (component == null)
            {
                output.WriteLine("no such avatar mod loaded: " + kind);
                return;
            }
            world.Player.gameObject.AddComponent(component);
            Frames(1);
        }

        // The left mouse button pressed or released where the pointer is, for one frame.
        private void Mouse(bool down)
        {
            // Both Input and ZInput are set, so code reading either of them sees the button; the
            // queued GUI event carries the pointer in GUI coordinates, with y flipped.
            Input.SetMouseButton(0, down);
            ZInput.SetMouseButton(0, down);
            // Remembered so a later Move sends a drag instead of a plain move.
            pressed = down;
            EngineLoop.QueueGuiEvent(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, mousePosition = Gui(Input.mousePosition) });
            Frames(1);
        }

        private void Show()
        {
            Player player = world.Player;
            Inventory inventory = player.GetInventory();
            // The header line shows the grid size and whether the inventory screen is open.
            output.WriteLine("inventory " + inventory.GetWidth() + "x" + inventory.GetHeight() + (InventoryGui.IsVisible() ? " (open)" : " (closed)"));
            // Items are listed row by row, and by column within each row.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                output.WriteLine("  " + Describe(item));
            output.WriteLine("equipped: " + string.Join(", ", inventory.GetAllItems().Where(i => i.m_equipped).Select(i => i.m_shared.m_name)));
            if (world.Gui.IsContainerOpen())
                output.WriteLine("chest: " + string.Join(", ", world.Chest.GetInventory().GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(Describe)));
            ShowWorn(player, inventory);
            ShowPanels(inventory);
            ShowTitles();
            ShowBars();
            ShowLooks(player);
            ShowGamepad();
            ShowLayout();
            // Shows at most the last five HUD messages: with 3 messages it skips none, and with 8
            // it skips the first 3.
            output.WriteLine("messages: " + string.Join(" | ", MessageHud.instance != null ? MessageHud.instance.m_messages.Skip(Math.Max(0, MessageHud.instance.m_messages.Count - 5)) : Enumerable.Empty<string>()));
        }

        private static string Describe(ItemDrop.ItemData item)
        {
            // Custom data keys lose the plug-in's GUID prefix and its dot so the printout stays
            // short; keys from elsewhere are shown whole.
            return "(" + item.m_gridPos.x + "," + item.m_gridPos.y + ") " + item.m_shared.m_name + " x" + item.m_stack + (item.m_equipped ? " [equipped]" : "")
                + (item.m_customData.Count > 0 ? " {" + string.Join(";", item.m_customData.Select(k => k.Key.Replace(CyviLioPlugin.PluginGUID + ".", "") + "=" + k.Value)) + "}" : "");
        }

        // Every panel the plug-in built in the inventory screen, with the grid cells it shows.
        private void ShowPanels(Inventory inventory)
        {
            Transform root = world.Gui.m_inventoryRoot;
            // Only direct children of the inventory root whose names start with "Lanmelin" count
            // as the plug-in's layouts; each child of a layout is a panel.
            foreach (Transform layout in Children(root).Where(t => t.name.StartsWith("Lanmelin")))
            {
                output.WriteLine(layout.name + (layout.gameObject.activeInHierarchy ? "" : " (hidden)"));
                foreach (Transform panel in Children(layout))
                {
                    RectTransform rect = panel as RectTransform;
                    string where = rect != null ? " at (" + F(rect.anchoredPosition.x) + "," + F(rect.anchoredPosition.y) + ") scale " + F(rect.localScale.x) : "";
                    output.WriteLine("  " + panel.name + (panel.gameObject.activeSelf ? "" : " (hidden)") + where);
                    // CellsIn is lazy, so it runs twice here: once to test for any cell and once
                    // to print them.
                    if (rect != null && panel.gameObject.activeInHierarchy && CellsIn(rect, inventory).Any())
                        output.WriteLine("    slots: " + string.Join(", ", CellsIn(rect, inventory)));
                }
            }
        }

        // The player grid's cells whose centre lies inside the panel on screen, with their items.
        private IEnumerable<string> CellsIn(RectTransform panel, Inventory inventory)
        {
            // After this call corners[0] is the panel's bottom-left corner and corners[2] its
            // top-right, in world space.
            var corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            Transform gridRoot = world.Gui.m_playerGrid.m_gridRoot;
            int width = inventory.GetWidth();
            int index = 0;
            foreach (Transform cell in Children(gridRoot))
            {
                // The index counts every child, hidden ones too, so it stays tied to the grid
                // position even when a hidden cell is skipped.
                int i = index++;
                if (!cell.gameObject.activeSelf) continue;
                Vector3 p = cell.position;
                if (p.x < corners[0].x || p.x > corners[2].x || p.y < corners[0].y || p.y > corners[2].y) continue;
                // Row-major position: with width 8, child 13 is cell (5,1).
                ItemDrop.ItemData item = inventory.GetItemAt(i % width, i / width);
                yield return "(" + (i % width) + "," + (i / width) + ")" + (item != null ? " " + item.m_shared.m_name + " x" + item.m_stack + (item.m_equipped ? " [equipped]" : "") : " -");
            }
        }

        // Every quick bar on the HUD with its position, scale and the items it shows, slot by slot (from 1):
        // icon, amount and key label, "*" on the selected slot, [equipped] on the worn item; then the foods eaten.
        private void ShowBars()
        {
            // FindObjectsOfTypeAll includes inactive bars; sorting by name keeps the printout in a
            // stable order.
            foreach (HotkeyBar bar in Resources.FindObjectsOfTypeAll(typeof(HotkeyBar)).Cast<HotkeyBar>().OrderBy(b => b.name))
            {
                var rect = (RectTransform)bar.transform;
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                // The bar's height is taken as the width of one slot.
                float slot = corners[1].y - corners[0].y;
                var slots = new SortedDictionary<int, List<string>>();
                foreach (Transform e in Children(bar.transform).Where(e => e.gameObject.activeSelf))
                {
                    var c = new Vector3[4];
                    ((RectTransform)e).GetWorldCorners(c);
                    // The slot is the element centre's distance from the bar's left edge divided
                    // by the slot size: with a height of 70 and a centre 175 px in, floor(2.5)
                    // gives 2, printed as slot 3.
                    int index = Mathf.FloorToInt(((c[0].x + c[2].x) * 0.5f - corners[0].x) / slot);
                    if (!slots.TryGetValue(index, out List<string> shown)) slots[index] = shown = new List<string>();
                    var parts = Shown(e).ToList();
                    // A slot is selected when it holds the plug-in's cursor element or a shown
                    // part named "selected"; its "*" goes first in the list.
                    bool selected = e.name == "LanmelinQuickBarCursor" || parts.Any(t => t.name == "selected");
                    if (selected) shown.Insert(0, "*");
                    // Each shown part gives its sprite's name, its non-empty text, and
                    // "[equipped]" when a part is named "equiped".
                    shown.AddRange(parts.Select(t => t.GetComponent<UnityEngine.UI.Image>()).Where(i => i != null && i.sprite != null).Select(i => i.sprite.name)
                        .Concat(parts.Select(t => t.GetComponent<UnityEngine.UI.Text>()).Where(t => t != null && t.text.Length > 0).Select(t => t.text))
                        .Concat(parts.Where(t => t.name == "equiped").Select(t => "[equipped]")));
                }
                // Slots holding only "*" are dropped, duplicates are removed, and "* " is joined
                // up so the star touches the first entry: slot key 2 holding "*", "Axe" and "1"
                // prints "3 *Axe 1".
                var items = slots.Where(p => p.Value.Any(v => v != "*")).Select(p => (p.Key + 1) + " " + string.Join(" ", p.Value.Distinct()).Replace("* ", "*"));
                output.WriteLine("bar " + bar.name + (bar.gameObject.activeInHierarchy ? "" : " (hidden)") + " at (" + F(rect.anchoredPosition.x) + "," + F(rect.anchoredPosition.y)
                    + ") scale " + F(rect.localScale.x) + ": " + string.Join(", ", items));
            }
            output.WriteLine("foods eaten: " + string.Join(", ", world.Player.GetFoods()));
        }

        // The object and those below it that are shown.
        private static IEnumerable<Transform> Shown(Transform t)
        {
            // Depth-first: the object, then each active child's shown subtree; an inactive child
            // hides everything below it.
            return new[] { t }.Concat(Children(t).Where(c => c.gameObject.activeSelf).SelectMany(Shown));
        }

        // What the player wears as the game sees it: the equipment fields, each worn utility, the
        // equipment figures, and the plug-in's keys in the player's data.
        private void ShowWorn(Player player, Inventory inventory)
        {
            // Reads a private Humanoid field by reflection; Substring(2, length - 6) strips "m_"
            // and "Item", so "m_helmetItem" (12 characters) becomes "helmet".
            string Field(string name)
            {
                var item = typeof(Humanoid).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player) as ItemDrop.ItemData;
                return name.Substring(2, name.Length - 6).ToLowerInvariant() + " " + (item != null ? item.m_shared.m_name : "-");
            }
            output.WriteLine("worn: " + string.Join(", ", new[] { "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem", "m_utilityItem", "m_trinketItem" }.Select(Field)));
            // Equipped utilities whose custom data has this key are marked "overflow".
            string released = CyviLioPlugin.PluginGUID + ".released";
            var utilities = inventory.GetAllItems().Where(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && i.m_equipped).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x);
            output.WriteLine("worn utilities: " + string.Join(", ", utilities.Select(i => i.m_shared.m_name + " (" + i.m_gridPos.x + "," + i.m_gridPos.y + ")" + (i.m_customData.ContainsKey(released) ? " overflow" : ""))));
            // Set names come from the equipped items, each named once, and GetSetCount gives how
            // many pieces of each set are worn.
            var sets = inventory.GetAllItems().Where(i => i.m_equipped && i.m_shared.m_setName.Length > 0).Select(i => i.m_shared.m_setName).Distinct();
            // The status effects are reached through the character's private SEMan field and that
            // object's private list.
            var seman = typeof(Character).GetField("m_seman", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
            var effects = (List<StatusEffect>)typeof(SEMan).GetField("m_statusEffects", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(seman);
            output.WriteLine("armour " + F(player.GetBodyArmor()) + ", weight " + F(player.GetEquipmentWeight()) + ", eitr regen " + F(player.GetEquipmentEitrRegenModifier())
                + ", sets: " + string.Join(", ", sets.Select(set => set + " " + player.GetSetCount(set))) + ", effects: " + string.Join(", ", effects.Select(e => e.name)));
            output.WriteLine("player data: " + string.Join(", ", player.m_customData.Where(k => k.Key.StartsWith(CyviLioPlugin.PluginGUID)).Select(k => k.Key.Replace(CyviLioPlugin.PluginGUID + ".", "") + "=" + k.Value)));
        }

        private static readonly string[] PadButtons = { "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY", "JoyLTrigger", "JoyRTrigger",
            "JoyLBumper", "JoyRBumper", "JoyDPadLeft", "JoyDPadRight", "JoyDPadUp", "JoyDPadDown", "JoyMap", "JoyUse", "JoyHotbarUse" };

        // The gamepad as the game reads it, the map, and with the inventory open on a gamepad the selected cell.
        private void ShowGamepad()
        {
            // DefaultIfEmpty prints "-" when no listed pad button is held.
            output.WriteLine("pad (as the game reads it): held " + string.Join(" ", PadButtons.Where(ZInput.GetButton).DefaultIfEmpty("-"))
                + "; left stick (" + F(ZInput.GetJoyLeftStickX()) + "," + F(ZInput.GetJoyLeftStickY()) + "); right stick ("
                + F(ZInput.GetJoyRightStickX()) + "," + F(ZInput.GetJoyRightStickY()) + ")");
            if (Minimap.instance != null)
                output.WriteLine("map: " + typeof(Minimap).GetField("m_mode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Minimap.instance));
            // The selected cell is reported only while the inventory is open and the gamepad is
            // active.
            if (!InventoryGui.IsVisible() || !ZInput.IsGamepadActive()) return;
            var group = typeof(InventoryGui).GetField("m_activeGroup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world.Gui) as UIGroupHandler;
            // The grid whose UI group is the active group is the one holding the selection; with
            // no active group neither grid matches.
            InventoryGrid grid = new[] { world.Gui.m_playerGrid, world.Gui.m_containerGrid }.FirstOrDefault(g => group != null && g.m_uiGroup == group);
            if (grid == null)
            {
                output.WriteLine("selected: none of the game's grids");
                return;
            }
            var pos = (Vector2i)typeof(InventoryGrid).GetField("m_selected", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grid);
            Inventory inventory = grid.GetInventory();
            // Uses the same row-major index as Point to find the cell's child.
            int index = pos.y * inventory.GetWidth() + pos.x;
            Transform cell = index < grid.m_gridRoot.childCount ? grid.m_gridRoot.GetChild(index) : null;
            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
            // For the player grid, the plug-in panel that holds the cell is named when one is
            // found, otherwise the grid's name.
            output.WriteLine("selected: " + (cell != null && grid == world.Gui.m_playerGrid ? PanelOf(cell) ?? grid.name : grid.name) + " (" + pos.x + "," + pos.y + ")"
                + (item != null ? " " + item.m_shared.m_name : " -") + (cell != null && Outlined(cell) ? ", outlined" : ""));
        }

        // The plug-in's panel whose rectangle holds the cell on screen.
        private string PanelOf(Transform cell)
        {
            var corners = new Vector3[4];
            foreach (Transform layout in Children(world.Gui.m_inventoryRoot).Where(t => t.name.StartsWith("Lanmelin")))
                foreach (RectTransform panel in Children(layout).OfType<RectTransform>())
                {
                    panel.GetWorldCorners(corners);
                    Vector3 p = cell.position;
                    // The first active panel whose rectangle holds the cell's position wins; null
                    // is returned when none does.
                    if (panel.gameObject.activeInHierarchy && p.x >= corners[0].x && p.x <= corners[2].x && p.y >= corners[0].y && p.y <= corners[2].y) return panel.name;
                }
            return null;
        }

        // The last repaint drew thin strips above, below, left and right of the cell's centre: a frame around it.
        private static bool Outlined(Transform cell)
        {
            // Flips the cell's y to match the drawn rectangles, whose origin is at the top left.
            var c = new Vector2(cell.position.x, Screen.height - cell.position.y);
            List<Rect> drawn = GUI.drawnTextures;
            // h looks for horizontal strips at most 3 px tall that cross the centre's x; v looks
            // for vertical strips at most 3 px wide that cross its y.
            bool h(Func<Rect, bool> side) => drawn.Any(r => r.height <= 3f && r.xMin <= c.x && r.xMax >= c.x && side(r));
            bool v(Func<Rect, bool> side) => drawn.Any(r => r.width <= 3f && r.yMin <= c.y && r.yMax >= c.y && side(r));
            // All four sides are needed, each closer than 70 px: a strip above, below, left and
            // right of the centre.
            return h(r => r.y < c.y && c.y - r.y < 70f) && h(r => r.y > c.y && r.y - c.y < 70f) && v(r => r.x < c.x && c.x - r.x < 70f) && v(r => r.x > c.x && r.x - c.x < 70f);
        }

        // The on-screen (IMGUI) element last drawn with that text or icon, named by the words before the trailing numbers.
        private bool PointAt(string[] words, int numbers, out Vector2 at)
        {
            // The name is the words between the verb and the trailing numbers: "guidrag Craft
            // Button 10 5" with 2 numbers takes 2 words after the verb, giving "Craft Button".
            string name = string.Join(" ", words.Skip(1).Take(words.Length - 1 - numbers));
            // Matching ignores case, and the last matching draw wins when the same label was drawn
            // more than once.
            var found = GUI.drawn.LastOrDefault(d => string.Equals(d.Key, name, StringComparison.OrdinalIgnoreCase));
            at = found.Value.center;
            // Also refuses a line too short to hold both a name and its numbers.
            if (found.Key == null || words.Length < 2 + numbers) output.WriteLine("nothing on the screen named: " + name);
            return found.Key != null && words.Length >= 2 + numbers;
        }

        private static float Number(string[] words, int fromEnd)
        {
            // With fromEnd 1 it reads the last word; the invariant culture makes "1.5" parse in
            // any locale, and text that does not parse counts as 0.
            return float.TryParse(words[words.Length - fromEnd], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
        }

        // One pointer event for the on-screen panels, with the pointer at that point (GUI pixels, origin top-left), for one frame.
        private static void Gui(EventType type, int button, Vector2 at, Vector2 delta)
        {
            // Keeps Input.mousePosition, whose origin is bottom-left, in step with the GUI point.
            Input.mousePosition = new Vector3(at.x, Screen.height - at.y, 0f);
            EngineLoop.QueueGuiEvent(new Event { type = type, button = button, mousePosition = at, delta = delta });
            Frames(1);
        }

        // A button pressed on the point, the pointer moved by (dx, dy) pixels (y down), the button released.
        private static void Drag(int button, Vector2 at, float dx, float dy)
        {
            // One drag event carries the whole move, so the drag runs three frames in all.
            Vector2 to = at + new Vector2(dx, dy);
            Gui(EventType.MouseDown, button, at, Vector2.zero);
            Gui(EventType.MouseDrag, button, to, to - at);
            Gui(EventType.MouseUp, button, to, Vector2.zero);
        }

        // What the character visibly wears, the models hung on it with their place on their socket, its lights,
        // each camera that renders into a texture with what it sees, and the elements on the screen's panels.
        private void ShowLooks(Player player)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();
            string Worn(VisEquipment on, string field)
            {
                // A hash field may hold an int, which is resolved to a prefab through ObjectDB, or
                // a string; an empty or unknown value prints "-".
                object hash = typeof(VisEquipment).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(on);
                GameObject prefab = hash is int h ? ObjectDB.instance.GetItemPrefab(h) : null;
                return prefab != null ? prefab.name : hash is string name && name.Length > 0 ? name : "-";
            }
            string Wears(VisEquipment on) => "helmet " + Worn(on, "m_helmetItemHash") + ", chest " + Worn(on, "m_chestItemHash") + ", legs " + Worn(on, "m_legItemHash")
                + ", cape " + Worn(on, "m_shoulderItemHash") + ", utility " + Worn(on, "m_utilityItemHash") + ", trinket " + Worn(on, "m_trinketItem");
            output.WriteLine("character: " + Wears(vis));
            // Any descendant whose name is a known prefab counts as a model hung on the character.
            foreach (Transform model in player.GetComponentsInChildren<Transform>(true).Where(t => t.parent != null && world.Prefab(t.name) != null))
            {
                Transform socket = model;
                while (socket.parent != null && socket.parent != vis.m_visual.transform && socket.parent != player.transform) socket = socket.parent;
                // The offset is expressed along the model's own axes and scaled from metres to cm;
                // rotation and scale are given relative to the socket.
                output.WriteLine("  " + model.name + " on " + (socket != model ? socket.name : "the character") + " at " + V(Quaternion.Inverse(model.rotation) * (model.position - socket.position) * 100f) + " cm, rotation "
                    + V(Euler(Quaternion.Inverse(socket.rotation) * model.rotation)) + ", scale " + F(model.lossyScale.x / socket.lossyScale.x));
                foreach (Light light in model.GetComponentsInChildren<Light>(true))
                    output.WriteLine("    light intensity " + F(light.intensity) + ", range " + F(light.range) + ", shadow " + F(light.shadowStrength));
            }
            // Only cameras that render into a texture are listed, inactive ones included.
            foreach (Camera camera in Resources.FindObjectsOfTypeAll(typeof(Camera)).Cast<Camera>().Where(c => c.targetTexture != null))
            {
                Transform holder = camera.transform.parent;
                output.WriteLine("camera " + camera.name + (holder != null ? " in " + holder.name + " at " + V(holder.position) : "") + ": renders " + camera.targetTexture.name
                    + " " + camera.targetTexture.width + "x" + camera.targetTexture.height + ", fov " + F(camera.fieldOfView) + (camera.enabled ? "" : " (off)"));
                // The objects shown are the camera's siblings under its parent, with their
                // distance from the camera.
                foreach (Transform seen in holder != null ? Children(holder).Where(t => t != camera.transform) : Enumerable.Empty<Transform>())
                    output.WriteLine("  " + seen.name + " " + F(Length(seen.position - camera.transform.position)) + " away, yaw " + F(Euler(seen.rotation).y)
                        + (seen.GetComponent<Light>() != null ? ", light " + F(seen.GetComponent<Light>().intensity) : "")
                        + (seen.GetComponent<VisEquipment>() != null ? ", wears " + Wears(seen.GetComponent<VisEquipment>()) : ""));
            }
            // Runs of the same key are collapsed: an entry is kept when it is the first or its key
            // differs from the one before it.
            var shown = GUI.drawn.Where((d, i) => i == 0 || d.Key != GUI.drawn[i - 1].Key).Select(d => d.Key + " (" + F(d.Value.center.x) + "," + F(d.Value.center.y) + ")");
            if (shown.Any()) output.WriteLine("screen: " + string.Join(", ", shown));
        }

        // Degrees about X, Y and Z, as the engine applies them (Z, then X, then Y).
        private static Vector3 Euler(Quaternion q)
        {
            // The rotated unit axes are what the angles are read from.
            Vector3 right = q * new Vector3(1f, 0f, 0f), up = q * new Vector3(0f, 1f, 0f), forward = q * new Vector3(0f, 0f, 1f);
            // x comes from -forward.y, clamped so rounding just past ±1 gives no NaN; y is
            // atan2(forward.x, forward.z) and z is atan2(right.y, up.y). For the identity rotation
            // all three are 0.
            double x = Math.Asin(Math.Clamp(-forward.y, -1f, 1f)), y = Math.Atan2(forward.x, forward.z), z = Math.Atan2(right.y, up.y);
            return new Vector3((float)(x * 180.0 / Math.PI), (float)(y * 180.0 / Math.PI), (float)(z * 180.0 / Math.PI));
        }

        private static float Length(Vector3 v)
        {
            return (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        }

        private static string V(Vector3 v)
        {
            // Rounding to two places and adding 0f turns -0 into 0, so a tiny negative value
            // prints as "0" rather than "-0".
            return "(" + F((float)Math.Round(v.x, 2) + 0f) + "," + F((float)Math.Round(v.y, 2) + 0f) + "," + F((float)Math.Round(v.z, 2) + 0f) + ")";
        }

        // The world the actions play in; a restart starts a new one.
        public World World => world;

        // The player quits (the game saves the character) and starts the game again, with the plug-ins
        // or without them, then logs the same character in.
        private void Restart(bool vanilla)
        {
            // The profile is taken before the shutdown so the same character logs in to the new
            // world.
            PlayerProfile profile = world.Player.m_playerProfile;
            if (Game.instance != null) Game.instance.Shutdown();
            UnityEngine.Object.DestroyImmediate(world.Loader);
            // The new world keeps the old config path; the last argument says whether the plug-ins
            // load.
            world = World.Start(world.ConfigPath, profile, !vanilla);
            output.WriteLine(vanilla ? "started without the plug-ins" : "started with the plug-ins");
        }

        // The player dies: the game builds the tombstone with the inventory, saves the character and
        // respawns it.
        private void Die()
        {
            // The order matters: the tombstone is built from the inventory first, then the
            // character is saved, and only then loaded again.
            world.Player.CreateTombStone();
            world.Player.Save();
            world.Load();
            output.WriteLine("died; a tombstone stands where the player fell");
            Frames(1);
        }

        // The player takes everything from the tombstone, as the game moves a whole inventory: each item
        // to its own cell when it can, the rest wherever they fit.
        private void Loot()
        {
            // Takes the first Container named "Tombstone", inactive ones included.
            Container tombstone = Resources.FindObjectsOfTypeAll(typeof(Container)).Cast<Container>().FirstOrDefault(c => c.m_name == "Tombstone");
            if (tombstone == null)
            {
                output.WriteLine("no tombstone");
                return;
            }
            Inventory grave = tombstone.GetInventory();
            Inventory inventory = world.Player.GetInventory();
            // First pass: each item goes to its own grid position when it fits there, and the
            // items that did not fit are collected.
            var left = grave.GetAllItems().Where(item => !inventory.AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, true)).ToList();
            // The tombstone is emptied; leftovers go back into it only when the second pass finds
            // no room for them in the inventory.
            grave.GetAllItems().Clear();
            foreach (ItemDrop.ItemData item in left)
            {
                if (!inventory.AddItem(item)) grave.GetAllItems().Add(item);
            }
            output.WriteLine("looted the tombstone" + (grave.NrOfItems() > 0 ? ", " + grave.NrOfItems() + " item(s) left in it" : ""));
            // The tombstone is destroyed only once it is empty.
            if (grave.NrOfItems() == 0) UnityEngine.Object.Destroy(tombstone.gameObject);
            Frames(1);
        }

        private static IEnumerable<Transform> Children(Transform t)
        {
            // Yields only direct children, lazily, in sibling order.
            for (int i = 0; i < t.childCount; i++) yield return t.GetChild(i);
        }

        // The pointer moved to a point, a header or a cell (with the left button held, a drag).
        private void Move(string[] words)
        {
            // The position before the move is kept to work out the drag delta.
            Vector3 from = Input.mousePosition;
            if (!Point(words)) return;
            // The delta is in GUI pixels with y flipped: a move from (100,100) to (130,80) on
            // screen gives (30,20).
            if (pressed) EngineLoop.QueueGuiEvent(new Event { type = EventType.MouseDrag, mousePosition = Gui(Input.mousePosition), delta = Gui(Input.mousePosition) - Gui(from) });
            Frames(1);
        }

        // The pointer put on a screen point (pixels, origin bottom-left), moved by an offset, or put on the
        // header of a named element (8 px below the middle of its top edge).
        private bool PointAt(string[] words)
        {
            // "on" takes the rest of the words as a name and uses the first active RectTransform
            // with exactly that name.
            if (words[1] == "on")
            {
                string name = string.Join(" ", words.Skip(2));
                RectTransform rect = Resources.FindObjectsOfTypeAll(typeof(RectTransform)).Cast<RectTransform>().FirstOrDefault(r => r.name == name && r.gameObject.activeInHierarchy);
                if (rect == null)
                {
                    output.WriteLine("nothing shown named " + name);
                    return false;
                }
                var corners = new Vector3[4];
                rect.GetWorldCorners(corners);
                // Corners [1] and [2] are the top-left and top-right corners, so this is the
                // middle of the top edge, 8 px lower.
                Input.mousePosition = new Vector3((corners[1].x + corners[2].x) * 0.5f, corners[1].y - 8f, 0f);
                return true;
            }
            // "at x y" sets the point directly, and "by dx dy" adds the numbers to the current
            // pointer position.
            if (words.Length < 4 || !float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                output.WriteLine("no such point: " + string.Join(" ", words.Skip(1)));
                return false;
            }
            Input.mousePosition = words[1] == "by" ? Input.mousePosition + new Vector3(x, y, 0f) : new Vector3(x, y, 0f);
            return true;
        }

        // A screen point in GUI pixels (origin top-left), as the GUI's events carry it.
        private static Vector2 Gui(Vector3 screen)
        {
            // Only y changes: GUI y = screen height - screen y.
            return new Vector2(screen.x, Screen.height - screen.y);
        }

        // Where the game's windows, the chest and the quick bars lie (anchored position) and how large they are,
        // the tooltip's screen point, the backgrounds in the inventory screen, PvP, the carry weight limit, and
        // the settings window's labels and buttons (with the screen point of each) while it is open.
        private void ShowLayout()
        {
            InventoryGui gui = world.Gui;
            // Windows that are null or inactive are skipped, while every quick bar is listed,
            // hidden ones included.
            var windows = new (string Name, Transform Rect)[] { ("window inventory", gui.m_player), ("window info", gui.m_infoPanel), ("window skills", gui.m_skillsDialog),
                ("window trophies", gui.m_trophiesPanel), ("window stats", gui.m_textsDialog), ("window achievements", gui.m_achievementsPanel), ("window crafting", gui.m_crafting), ("window chest", gui.m_container) };
            var shown = windows.Where(w => w.Rect != null && w.Rect.gameObject.activeInHierarchy).Select(w => (w.Name, w.Rect))
                .Concat(Resources.FindObjectsOfTypeAll(typeof(HotkeyBar)).Cast<HotkeyBar>().OrderBy(b => b.name).Select(b => ("quick bar " + b.name, b.transform)))
                .Concat(Resources.FindObjectsOfTypeAll(typeof(RectTransform)).Cast<RectTransform>().Where(r => r.name == "Tooltip" && r.gameObject.activeInHierarchy).Select(r => ("tooltip on screen", (Transform)r)));
            foreach (var (name, t) in shown)
            {
                RectTransform rect = t as RectTransform;
                // The tooltip reports its world position, which is its screen point; other
                // RectTransforms report their anchored position, and other transforms their local
                // position.
                Vector3 at = name.StartsWith("tooltip") ? t.position : rect != null ? (Vector3)rect.anchoredPosition : t.localPosition;
                output.WriteLine(name + " at (" + F(at.x) + "," + F(at.y) + ") scale " + F(t.localScale.x));
            }
            // Descendants named "Bkg…", inactive ones included, count only when their parent is
            // active; each is named by its parent.
            var backgrounds = world.Gui.m_inventoryRoot.GetComponentsInChildren<Transform>(true).Where(b => b.name.StartsWith("Bkg") && b.parent.gameObject.activeInHierarchy);
            output.WriteLine("backgrounds: " + string.Join(", ", backgrounds.Select(b => b.parent.name + (b.name == "Bkg" ? "" : " " + b.name) + (b.gameObject.activeSelf ? "" : " (hidden)"))));
            output.WriteLine("pvp " + (world.Player.IsPVPEnabled() ? "on" : "off") + ", max carry weight " + F(world.Player.GetMaxCarryWeight()));
            if (GUILayout.LaidOut.Count > 0)
                output.WriteLine("settings window: " + string.Join(", ", GUILayout.LaidOut.Select(c => System.Text.RegularExpressions.Regex.Replace(c.Key, @"\[\s+", "[") + (c.Key.StartsWith("[") ? " at (" + F(c.Value.center.x) + "," + F(Screen.height - c.Value.center.y) + ")" : ""))));
        }

        // The title each of the plug-in's panels shows, in the order the panels are listed.
        private void ShowTitles()
        {
            // Titles are read from the "Title/Text" child of each panel in active plug-in layouts;
            // panels without one are skipped.
            var titles = Children(world.Gui.m_inventoryRoot).Where(t => t.name.StartsWith("Lanmelin") && t.gameObject.activeInHierarchy).SelectMany(Children)
                .Select(panel => panel.Find("Title/Text")?.GetComponent<UnityEngine.UI.Text>()).Where(text => text != null).Select(text => text.text).ToList();
            if (titles.Count > 0) output.WriteLine("panel titles: " + string.Join(", ", titles));
        }

        private static string F(float value)
        {
            // At most two decimals and a dot separator in every locale: 1.5 prints as "1.5" and 2
            // as "2".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
