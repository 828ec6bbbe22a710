// Stands in for the loader's settings: ConfigFile (the .cfg file written and read back), ConfigEntry, definitions, descriptions, acceptable values and converters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are stored as given, with no checks. BepInEx rejects a null section or
        /// key, and characters such as =, [, ], quotes, tabs and newlines, by throwing.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string here. BepInEx throws
            // ArgumentNullException instead.
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The "# Acceptable ..." comment line of the config file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override bool IsValid(object value) => Equals(Clamp(value), value);
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("no acceptable values");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        {
            ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue;
            Description = desc ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !type.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException($"{def}: acceptable values are {Description.AcceptableValues.ValueType.Name}, the setting is {type.Name}");
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        /// <summary>Parses the text with the setting's own type; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            object v;
            try { v = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored ({e.Message}): {value}");
                return;
            }
            BoxedValue = v;
        }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal abstract void RaiseChanged(object sender);

        /// <summary>The entry as written in the file: comments, then "Key = value".</summary>
        internal void WriteDescription(StringBuilder s)
        {
            if (Description.Description.Length > 0) s.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            s.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            s.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // For an enum marked [Flags], BepInEx also writes a comment line saying that several
            // values can be set at once, separated by commas. This stub writes only the list of
            // names.
            if (Description.AcceptableValues != null) s.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum) s.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc)
        {
            value = (T)Clamp(defaultValue);
        }

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                var v = (T)Clamp(value);
                if (Equals(this.value, v)) return;
                this.value = v;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override void RaiseChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    /// <summary>One plug-in's settings, kept in a .cfg file: written on each Bind and change, read back when made.</summary>
    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Log = new Logging.ManualLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet; kept and written back.</summary>
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        readonly object io = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public int Count => entries.Count;
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out var e) ? (ConfigEntry<T>)e : null;
            return entry != null;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>The entry for the definition, made once; a value the file already holds for it is taken over.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"{definition}: no converter for {typeof(T).Name}");
            lock (io)
            {
                // When the definition is already bound, the existing entry is cast to the
                // requested type and returned. The new default and description are ignored. If the
                // type differs, the cast throws InvalidCastException.
                if (entries.TryGetValue(definition, out var had)) return (ConfigEntry<T>)had;
                var e = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                entries[definition] = e;
                if (orphans.TryGetValue(definition, out var text)) { orphans.Remove(definition); SetQuietly(e, text); }
            }
            if (SaveOnConfigSet) Save();
            return (ConfigEntry<T>)entries[definition];
        }

        /// <summary>Set while Bind takes over a value read from the file: that is no change.</summary>
        bool quiet;
        void SetQuietly(ConfigEntryBase e, string text)
        {
            quiet = true;
            try { e.SetSerializedValue(text); }
            finally { quiet = false; }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (quiet) return;
            if (SaveOnConfigSet) Save();
            entry.RaiseChanged(sender);
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
        }

        /// <summary>Reads the file again: bound entries take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            var bound = new List<(ConfigEntryBase e, string text)>();
            lock (io)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    // Each line is handled in one pass. Blank lines and lines starting with # are
                    // skipped, and [name] starts a section. For other lines, the key is the text
                    // before the first '=' and the value is the text after it. So a line "Distance
                    // = 60" under "[Piece draw distance]" is read as key "Distance" with value
                    // "60" in that section.
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var e)) bound.Add((e, text));
                    else orphans[def] = text;
                }
            }
            // Bound entries are set only after the lock is released. Each value set may call Save,
            // which takes the same lock.
            foreach (var (e, text) in bound) e.SetSerializedValue(text);
        }

        /// <summary>Writes every bound entry with its comments, and every orphaned value, by section and key.</summary>
        public void Save()
        {
            lock (io)
            {
                var s = new StringBuilder();
                if (owner != null) s.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
                var all = entries.Keys.Concat(orphans.Keys)
                    .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
                string section = null;
                foreach (var d in all)
                {
                    if (d.Section != section) { section = d.Section; s.Append('[').Append(section).Append("]\n\n"); }
                    if (entries.TryGetValue(d, out var e)) { e.WriteDescription(s); s.Append(d.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n"); }
                    else s.Append(d.Key).Append(" = ").Append(orphans[d]).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, s.ToString());
            }
        }
    }
}
