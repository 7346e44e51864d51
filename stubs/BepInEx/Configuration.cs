// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry, ConfigDescription, acceptable values): not
// BepInEx's code, and kept in memory. Setting a value clamps it to its acceptable values and raises SettingChanged
// when it changes.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] { get { return entries[section + "/" + key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!entries.TryGetValue(section + "/" + key, out ConfigEntryBase entry))
            {
                entry = new ConfigEntry<T>(defaultValue, configDescription);
                entries.Add(section + "/" + key, entry);
            }
            return (ConfigEntry<T>)entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDescription description)
        {
            Description = description ?? new ConfigDescription("");
        }

        public event EventHandler SettingChanged;

        public ConfigDescription Description { get; }

        public abstract Type SettingType { get; }

        public abstract object BoxedValue { get; set; }

        public void SetSerializedValue(string value)
        {
            // A text that cannot be converted throws here, for example FormatException for "abc"
            // on an int setting; BepInEx catches the failure, logs a warning and keeps the old
            // value.
            BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }

        protected void OnSettingChanged()
        {
            if (SettingChanged != null) { SettingChanged(this, EventArgs.Empty); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (EqualityComparer<T>.Default.Equals(this.value, clamped)) { return; }
                this.value = clamped;
                OnSettingChanged();
            }
        }

        public override Type SettingType { get { return typeof(T); } }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text and the tags are dropped in this stub; BepInEx keeps them as
        /// Description and Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>A value outside the list becomes the first in it.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return Array.IndexOf(acceptableValues, (T)value) >= 0 ? value : acceptableValues[0];
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        /// <summary>
        /// There is no check that minValue is at most maxValue, unlike BepInEx, which throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0) { return minValue; }
            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }
}
