// Stand-in for the BepInEx mod loader (namespace BepInEx.Configuration): a setting's identity
// (section + key), its description with acceptable values and tags, and the acceptable-value
// rules (range, list) that clamp what a setting may hold.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>A setting's place in its file: [Section] and Key.</summary>
    public sealed class ConfigDefinition
    {
        internal ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("Section must not be empty.", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Key must not be empty.", nameof(key));
            if (section.IndexOfAny(new[] { '[', ']', '\n', '\r' }) >= 0) throw new ArgumentException("Section holds a forbidden character.", nameof(section));
            if (key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0) throw new ArgumentException("Key holds a forbidden character.", nameof(key));
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }
    }

    /// <summary>What a setting means, which values it accepts and free tags for other tools.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            DescriptionText = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        internal string DescriptionText { get; }
        internal AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>A rule for the values a setting may hold.</summary>
    public abstract class AcceptableValueBase
    {
        internal AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        internal Type ValueType { get; }

        /// <summary>The nearest acceptable value to <paramref name="value"/>.</summary>
        internal abstract object Clamp(object value);

        /// <summary>One comment line describing the rule, for the file.</summary>
        internal abstract string ToDescriptionString();
    }

    /// <summary>Values between a minimum and a maximum, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal T MinValue { get; }
        internal T MaxValue { get; }

        internal override object Clamp(object value)
        {
            if (!(value is T v)) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            return v;
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigValueText.ToText(MinValue, typeof(T)) +
                   " to " + ConfigValueText.ToText(MaxValue, typeof(T));
        }
    }

    /// <summary>Values from a fixed list; anything else becomes the list's first value.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        internal T[] AcceptableValues { get; }

        internal override object Clamp(object value)
        {
            if (value is T v && AcceptableValues.Any(x => x.Equals(v))) return v;
            return AcceptableValues[0];
        }

        internal override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => ConfigValueText.ToText(x, typeof(T))));
        }
    }
}
