// Stand-in for the BepInEx mod loader (namespace BepInEx.Configuration): one bound setting of a
// config file. It keeps its value clamped to its acceptable values, raises SettingChanged when
// the value changes and has its file saved.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>A bound setting, whatever its value type.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription(string.Empty);
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType +
                                            " but the setting is of type " + settingType);
            DefaultValue = ClampValue(defaultValue);
        }

        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        internal Type SettingType { get; }
        internal object DefaultValue { get; }

        /// <summary>The value, boxed; setting it clamps it and raises the change like Value does.</summary>
        internal abstract object BoxedValue { get; set; }

        internal object ClampValue(object value)
        {
            if (Description.AcceptableValues != null)
                return Description.AcceptableValues.Clamp(value);
            return value;
        }

        /// <summary>Reads the value from its text in the file; text that does not parse keeps the current value.</summary>
        internal void SetTextValue(string text)
        {
            object parsed;
            if (ConfigValueText.TryParse(text, SettingType, out parsed))
                BoxedValue = parsed;
        }

        internal string GetTextValue()
        {
            return ConfigValueText.ToText(BoxedValue, SettingType);
        }

        internal abstract void RaiseSettingChanged();
    }

    /// <summary>A bound setting holding a <typeparamref name="T"/>.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = (T)DefaultValue;
        }

        /// <summary>Raised after the value changed (sender: this entry).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return typedValue; }
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, clamped))
                    return;
                typedValue = clamped;
                ConfigFile.OnEntryChanged(this);
            }
        }

        internal override object BoxedValue
        {
            get { return typedValue; }
            set { Value = (T)value; }
        }

        internal override void RaiseSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
