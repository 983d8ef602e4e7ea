// Stand-in for BepInEx's config entries (ConfigDefinition, ConfigDescription, AcceptableValueRange, ConfigEntryBase, ConfigEntry<T>, SettingChangedEventArgs).
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>An entry's identity: section and key, compared exactly.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub accepts any section and key, null included, whereas BepInEx's ConfigDefinition
        /// throws on null and on characters its file format can't hold.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty in this stub, whereas BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>Limits an entry's values; every value set goes through Clamp.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line Save writes above the entry.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted in this stub, whereas BepInEx's range throws unless
            // minValue is strictly below maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must not be below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>One bound setting of a ConfigFile, its type known only at run time.</summary>
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Nothing is checked in this stub; BepInEx throws on a null file, and when the acceptable
        /// values' type does not fit the setting's type.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Throws when the text doesn't parse as the entry's type; the value then stays as it was.</summary>
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        /// <summary>
        /// Unlike BepInEx, this entry has no SettingChanged event of its own, and a change is
        /// reported only through ConfigFile.OnSettingChanged.
        /// </summary>
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        /// <summary>Clamped to the description's AcceptableValues; a change raises the file's SettingChanged.</summary>
        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
