// Stand-in for the BepInEx mod loader (namespace BepInEx.Configuration): how setting values are
// written to and read from the .cfg file text, by type (bool, int, float with the invariant
// culture, string with escapes, KeyboardShortcut, enums).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class ConfigValueText
    {
        internal static bool CanConvert(Type type)
        {
            // Only these six kinds of type are accepted in this stub, so binding a double, long or
            // Unity Vector3 or Color throws here; BepInEx's own type converter handles those types
            // as well.
            return type == typeof(string) || type == typeof(bool) || type == typeof(int) ||
                   type == typeof(float) || type == typeof(KeyboardShortcut) || type.IsEnum;
        }

        internal static string ToText(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? string.Empty);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            throw new ArgumentException("Type " + type + " is not supported by the config system.");
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text ?? string.Empty;
            if (type == typeof(string))
            {
                value = Unescape(text);
                return true;
            }
            if (type == typeof(bool))
            {
                if (!bool.TryParse(text.Trim(), out bool b)) return false;
                value = b;
                return true;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return false;
                value = i;
                return true;
            }
            if (type == typeof(float))
            {
                if (!float.TryParse(text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float f)) return false;
                value = f;
                return true;
            }
            if (type == typeof(KeyboardShortcut))
            {
                if (!KeyboardShortcut.TryDeserialize(text, out KeyboardShortcut k)) return false;
                value = k;
                return true;
            }
            if (type.IsEnum)
            {
                if (!Enum.TryParse(type, text.Trim(), true, out object e)) return false;
                value = e;
                return true;
            }
            return false;
        }

        // One line per value: backslash, line breaks and tabs are written as escapes.
        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
