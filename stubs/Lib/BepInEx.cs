// A plain stand-in for the BepInEx mod loader's plugin, config and logging API, written for
// local runs and tests. It covers only the members the plugin and the host program use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the given text here, whereas BepInEx parses it into a version object.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    /// <summary>Folders the loader uses. The host may point them elsewhere before plugins start.</summary>
    public static class Paths
    {
        /// <summary>
        /// These default to a BepInEx folder under the working directory, and any code can set
        /// them, whereas in BepInEx the loader sets them from its install root and their setters
        /// are not public.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string CachePath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            if (info == null)
                throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object ConsoleLock = new object();
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName ?? "";

        public void LogInfo(object data) => Write("Info", source, data);
        public void LogWarning(object data) => Write("Warning", source, data);
        public void LogError(object data) => Write("Error", source, data);

        /// <summary>
        /// Each message goes straight to standard output here, with no log listeners, log file or
        /// level filter, all of which BepInEx has.
        /// </summary>
        internal static void Write(string level, string source, object data)
        {
            var line = "[" + level.PadRight(7) + ":" + source + "] " + (data == null ? "" : data.ToString());
            lock (ConsoleLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        /// <summary>
        /// Section and key are taken as given here, whereas BepInEx's ConfigDefinition rejects null
        /// names and names holding characters such as =, [ or ].
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing checks here that minValue lies below maxValue, whereas BepInEx throws an
        /// ArgumentException when it does not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            object parsed;
            if (ValueText.TryRead(value, SettingType, out parsed))
                BoxedValue = parsed;
            else
                ManualLogSource.Write("Warning", "Config", "Could not read '" + value + "' as " + SettingType.Name + " for ["
                    + Definition.Section + "] " + Definition.Key + ", keeping " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                var v = Clamp(value);
                lock (ConfigFile.Sync)
                {
                    if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                    this.value = v;
                }
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet && !ConfigFile.Loading) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public class ConfigFile
    {
        internal readonly object Sync = new object();
        internal bool Loading;
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any setting type is accepted here, whereas BepInEx throws for a type its converter
        /// cannot handle; here such a value is written with ToString and, on the next load, fails
        /// to read and keeps its default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            lock (Sync)
            {
                ConfigEntryBase old;
                if (entries.TryGetValue((section, key), out old)) return (ConfigEntry<T>)old;
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription ?? new ConfigDescription(""));
                entries[(section, key)] = entry;
                string raw;
                if (orphans.TryGetValue((section, key), out raw))
                {
                    orphans.Remove((section, key));
                    Loading = true;
                    try { entry.SetSerializedValue(raw); }
                    finally { Loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Writes bound entries and unbound loaded values, sections and keys in sorted order.</summary>
        public void Save()
        {
            lock (Sync)
            {
                var sb = new StringBuilder();
                var rows = entries.Select(e => (e.Key.Item1, e.Key.Item2, e.Value, (string)null))
                    .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, (ConfigEntryBase)null, o.Value)));
                foreach (var group in rows.GroupBy(r => r.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(group.Key).Append(']').AppendLine().AppendLine();
                    foreach (var (_, key, entry, raw) in group.OrderBy(r => r.Item2, StringComparer.Ordinal))
                    {
                        if (entry != null)
                        {
                            var text = entry.Description.Description;
                            if (text.Length > 0)
                                foreach (var d in text.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).AppendLine();
                            // No acceptable-value line is written for a range here, whereas
                            // BepInEx adds one after the default value.
                            sb.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
                            sb.Append("# Default value: ").Append(ValueText.Write(entry.DefaultValue, entry.SettingType)).AppendLine();
                        }
                        sb.Append(key).Append(" = ").Append(entry != null ? entry.GetSerializedValue() : raw).AppendLine().AppendLine();
                    }
                }
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var tmp = ConfigFilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                File.Move(tmp, ConfigFilePath, true);
            }
        }
    }

    /// <summary>Turns setting values into the text kept in the file and back.</summary>
    internal static class ValueText
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Only string, bool, int, float, enum and KeyboardShortcut values convert both ways here,
        /// whereas BepInEx's converter also covers types such as double, long and Unity vectors and
        /// colours.
        /// </summary>
        public static string Write(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(string)) return ((string)v).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t == typeof(int)) return ((int)v).ToString(Inv);
            if (t == typeof(float)) return ((float)v).ToString("R", Inv);
            return v.ToString();
        }

        public static bool TryRead(string s, Type t, out object v)
        {
            v = null;
            if (s == null) return false;
            s = s.Trim();
            if (t == typeof(string)) { v = Unescape(s); return true; }
            if (t == typeof(bool)) { bool b; if (!bool.TryParse(s, out b)) return false; v = b; return true; }
            if (t == typeof(int)) { int i; if (!int.TryParse(s, NumberStyles.Integer, Inv, out i)) return false; v = i; return true; }
            if (t == typeof(float)) { float f; if (!float.TryParse(s, NumberStyles.Float, Inv, out f)) return false; v = f; return true; }
            if (t.IsEnum)
            {
                object e;
                if (s.Length == 0 || !Enum.TryParse(t, s, true, out e)) return false;
                if (!t.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(t, e)) return false;
                v = e;
                return true;
            }
            if (t == typeof(KeyboardShortcut))
            {
                // Deserialize turns anything unreadable into Empty; only real blanks/"None" count as Empty here.
                var k = KeyboardShortcut.Deserialize(s);
                if (k.MainKey == KeyCode.None && s.Length > 0 && !s.Equals("None", StringComparison.OrdinalIgnoreCase)) return false;
                v = k;
                return true;
            }
            return false;
        }

        // Reverses Write: \n, \r and \\ become a line feed, carriage return and backslash.
        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char n = s[i] == '\\' && i + 1 < s.Length ? s[i + 1] : '\0';
                if (n == 'n' || n == 'r' || n == '\\') { sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : '\\'); i++; }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private static readonly KeyCode[] NoKeys = new KeyCode[0];
        private static readonly KeyCode[] ModKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };
        private readonly KeyCode[] mods;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            mods = mainKey == KeyCode.None || modifiers == null ? NoKeys
                : modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => Array.AsReadOnly(mods ?? NoKeys);

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersMatch();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersMatch();

        // Left and right Ctrl/Shift/Alt share a group, so either side satisfies or breaks a match.
        private static int Group(KeyCode k) => Array.IndexOf(ModKeys, k) is int i && i >= 0 ? i / 2 : -1;

        private bool ModifiersMatch()
        {
            var own = mods ?? NoKeys;
            foreach (var m in own)
            {
                int g = Group(m);
                bool held = g < 0 ? Input.GetKey(m) : Input.GetKey(ModKeys[g * 2]) || Input.GetKey(ModKeys[g * 2 + 1]);
                if (!held) return false;
            }
            var main = MainKey;
            foreach (var k in ModKeys)
                if (k != main && Input.GetKey(k) && !own.Any(m => Group(m) == Group(k))) return false;
            return true;
        }

        public override string ToString()
            => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(mods ?? NoKeys).Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            var keys = new List<KeyCode>();
            foreach (var part in str.Split('+'))
            {
                KeyCode k;
                var name = part.Trim();
                if (name.Length == 0 || char.IsDigit(name[0]) || name[0] == '-' || !Enum.TryParse(name, true, out k) || !Enum.IsDefined(typeof(KeyCode), k))
                    return Empty;
                keys.Add(k);
            }
            return keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            var a = mods ?? NoKeys;
            var b = other.mods ?? NoKeys;
            return MainKey == other.MainKey && a.Length == b.Length && a.All(b.Contains);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);

        public override int GetHashCode()
        {
            int h = (int)MainKey * 397;
            foreach (var m in mods ?? NoKeys) h ^= ((int)m + 1) * 7919;
            return h;
        }
    }
}
