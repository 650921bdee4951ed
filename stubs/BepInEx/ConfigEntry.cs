// Stand-in for the BepInEx mod loader: one bound setting, its description and its acceptable
// values. A value read from the file or set in code is clamped to the acceptable values; a change
// raises SettingChanged and saves the file.
using System;
using System.ComponentModel;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public ConfigDescription Description { get; private set; }
        public abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
        }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T DefaultValue { get; private set; }
        public override Type SettingType { get { return typeof(T); } }
        internal override string DefaultText { get { return Write(DefaultValue); } }

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            DefaultValue = defaultValue;
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                EventHandler changed = SettingChanged;
                if (changed != null) changed(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        private T Clamp(T v)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        }

        public override string GetSerializedValue()
        {
            return Write(value);
        }

        /// <summary>A value that does not parse as T leaves the setting as it was.</summary>
        public override void SetSerializedValue(string text)
        {
            try
            {
                // Unlike BepInEx, where a parsed value goes through the Value setter, this stub
                // writes the field directly, so reading a value raises no SettingChanged and does
                // not save; parsing also uses TypeDescriptor rather than BepInEx's TOML converter.
                value = Clamp((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text));
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Warning:BepInEx] " + Section + "." + Key + ": cannot read \"" + text + "\" ("
                    + ex.Message + "); keeping " + GetSerializedValue());
            }
        }

        private static string Write(T v)
        {
            return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(v);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes empty here, while BepInEx throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // BepInEx throws when minValue is not below maxValue; this stub accepts any pair.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(MinValue)
                + " to " + TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(MaxValue);
        }
    }
}
