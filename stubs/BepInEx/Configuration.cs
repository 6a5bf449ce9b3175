// Stand-in for BepInEx.Configuration: an in-memory config file whose entries are bound with
// descriptions and acceptable values, clamp what is set and raise SettingChanged.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx's ConfigDefinition rejects a section or key containing characters such as '=' or
        /// '[' by throwing. This stub accepts any string.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() ^ (Key ?? "").GetHashCode() * 31;
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        protected T ClampValue<T>(T value)
        {
            var range = Description.AcceptableValues;
            return range != null ? (T)range.Clamp(value) : value;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, defaultValue, description)
        {
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                // Only the entry's own event is raised here. BepInEx also raises the ConfigFile's
                // SettingChanged and, when saving on set is on, writes the file. The stub has no
                // file event and saves nothing.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A config file kept in memory (no path): entries by definition.</summary>
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
            {
                if (existing is ConfigEntry<T> typed) return typed;
                throw new ArgumentException("The setting " + definition + " is already bound with a different type.");
            }
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            entries[definition] = entry;
            return entry;
        }
    }
}
