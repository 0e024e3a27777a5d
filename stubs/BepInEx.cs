// Stand-in for the BepInEx loader (IL2CPP flavour): the plug-in attribute, the plug-in base class,
// its console log and its config file, with the members that the plug-in calls.
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to the console, whereas BepInEx's log source hands each event to its
        /// registered log listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>"[Section]" lines, then "## description" and "Key = value" lines.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (eq > 0 && !line.StartsWith('#')) _read[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>Takes the value already in the file, else the default, and writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A stored value that doesn't parse throws here, whereas BepInEx logs a warning and
            // keeps the default. Binding the same key twice also adds a second entry, whereas
            // BepInEx returns the first.
            var value = _read.TryGetValue(section + "." + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            var entry = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, () =>
            {
                var s = Convert.ToString(entry.Value, CultureInfo.InvariantCulture)!;
                return entry.Value is bool ? s.ToLowerInvariant() : s;
            }));
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{group.Key}]");
                foreach (var e in group)
                    sb.AppendLine().AppendLine("## " + e.Description).AppendLine($"{e.Key} = {e.Value()}");
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, sb.ToString());
        }
    }

    /// <summary>Setting Value saves the file, as BepInEx does by default.</summary>
    public sealed class ConfigEntry<T>(ConfigFile file, T value)
    {
        private T _value = value;

        public T Value
        {
            get => _value;
            set
            {
                // Saves on every set, even of an equal value, whereas BepInEx returns early when
                // the value is unchanged.
                _value = value;
                file.Save();
            }
        }
    }
}
