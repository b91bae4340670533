// Stands in for the loader's (BepInEx) configuration: a .cfg file of [Section] Key = value lines and typed entries bound to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && equals > 0) read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            // An existing file keeps its text until Save, so values not bound yet are not lost.
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntryBase bound) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (Exception) { Console.Out.WriteLine($"[Warning:BepInEx] {Path.GetFileName(ConfigFilePath)}: [{section}] {key} = {text} cannot be read as {typeof(T).Name}; using the default"); }
            }
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file but never passed to Bind is
        /// dropped on Save, while BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    if (entry.Description.Description != "") text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name).AppendLine("# Default value: " + Text(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.AppendLine($"{entry.Key} = {Text(entry.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Text(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        private static object Parse(string text, Type type) => type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public abstract class ConfigEntryBase
    {
        internal readonly string Section, Key;
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        internal ConfigEntryBase(string section, string key, Type type, object defaultValue, ConfigDescription description)
        { Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description) : base(section, key, typeof(T), defaultValue, description) { Value = defaultValue; }
        /// <summary>
        /// Setting Value only clamps and stores it in this stub. BepInEx also raises SettingChanged
        /// and, while SaveOnConfigSet is on, writes the file, so here a change reaches disk only
        /// through an explicit Save.
        /// </summary>
        public T Value { get => current; set => current = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); }
        public override object BoxedValue => current;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        /// <summary>The comment line Save writes above the entry.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("The maximum is below the minimum");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Text(MinValue)} to {ConfigFile.Text(MaxValue)}";
    }
}
