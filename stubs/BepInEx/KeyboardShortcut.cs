// Stand-in for the BepInEx mod loader (namespace BepInEx.Configuration): a hotkey setting value,
// one main key plus modifier keys. Two shortcuts are equal when their main key and their set of
// modifiers are; in the .cfg file a shortcut reads "Main + Modifier + Modifier" ("None" if empty).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        // Main key first, then the modifiers (no None, no repeats); null for the empty shortcut.
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None)
            {
                allKeys = null;
                return;
            }
            var keys = new List<KeyCode> { mainKey };
            if (modifiers != null)
            {
                foreach (KeyCode modifier in modifiers)
                {
                    if (modifier != KeyCode.None && !keys.Contains(modifier))
                        keys.Add(modifier);
                }
            }
            allKeys = keys.ToArray();
        }

        public KeyCode MainKey
        {
            get { return allKeys != null && allKeys.Length > 0 ? allKeys[0] : KeyCode.None; }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return allKeys != null ? allKeys.Skip(1).ToArray() : new KeyCode[0]; }
        }

        public override bool Equals(object obj)
        {
            if (!(obj is KeyboardShortcut other)) return false;
            if (MainKey != other.MainKey) return false;
            var mine = new HashSet<KeyCode>(Modifiers);
            return mine.SetEquals(other.Modifiers);
        }

        public override int GetHashCode()
        {
            int hash = (int)MainKey;
            foreach (KeyCode modifier in Modifiers)
                hash ^= ((int)modifier * 397);
            return hash;
        }

        public override string ToString()
        {
            return Serialize();
        }

        internal string Serialize()
        {
            if (MainKey == KeyCode.None) return KeyCode.None.ToString();
            return string.Join(" + ", allKeys.Select(k => k.ToString()));
        }

        internal static bool TryDeserialize(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default(KeyboardShortcut);
            if (string.IsNullOrWhiteSpace(text)) return true;
            var keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                string name = part.Trim();
                if (name.Length == 0) return false;
                if (!Enum.TryParse(name, true, out KeyCode key)) return false;
                keys.Add(key);
            }
            shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }
    }
}
