// Stand-in for the mod loader's config file: entries bound to a real .cfg file that Save writes
// ([Section], "## description", "Key = Value") and Reload parses again (ranges clamp, enums parse
// by name). A value already on disk wins over the default when an entry is bound.
using System.Globalization;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new();
    private Dictionary<string, string> _disk = new();

    public ConfigFile(string configPath)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        ReadDisk();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    /// <summary>
    /// Binding the same section and key twice adds a second entry in this stub, while BepInEx
    /// returns the entry already bound. This stub also writes nothing on Bind, whereas BepInEx
    /// saves the file there when SaveOnConfigSet is on.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
        if (_disk.TryGetValue(section + "." + key, out string? text))
            entry.SetSerializedValue(text);
        _entries.Add(entry);
        return entry;
    }

    public void Save()
    {
        var lines = new List<string>();
        foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(entry => entry.Section))
        {
            lines.Add("[" + section.Key + "]");
            foreach (ConfigEntryBase entry in section)
            {
                lines.Add(string.Empty);
                lines.Add("## " + entry.Description.Description);
                lines.Add(entry.Key + " = " + entry.GetSerializedValue());
            }

            lines.Add(string.Empty);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllLines(ConfigFilePath, lines);
    }

    public void Reload()
    {
        ReadDisk();
        foreach (ConfigEntryBase entry in _entries)
        {
            if (_disk.TryGetValue(entry.Section + "." + entry.Key, out string? text))
                entry.SetSerializedValue(text);
        }
    }

    private void ReadDisk()
    {
        var values = new Dictionary<string, string>();
        if (File.Exists(ConfigFilePath))
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is int equals and > 0)
                    values[section + "." + line[..equals].Trim()] = line[(equals + 1)..].Trim();
            }
        }

        _disk = values;
    }
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
    {
        Description = description;
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }

    public AcceptableValueBase? AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }

    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        Section = section;
        Key = key;
        Description = description;
    }

    public string Section { get; }

    public string Key { get; }

    public ConfigDescription Description { get; }

    public abstract string GetSerializedValue();

    /// <summary>A value that does not parse leaves the entry as it was.</summary>
    public abstract void SetSerializedValue(string value);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        : base(section, key, description)
    {
        _value = defaultValue;
    }

    public T Value
    {
        get => _value;
        // Setting Value here neither raises SettingChanged nor saves the file, unlike BepInEx,
        // which does both when SaveOnConfigSet is on.
        set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
    }

    public override string GetSerializedValue() =>
        _value is bool flag ? (flag ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;

    public override void SetSerializedValue(string value)
    {
        try
        {
            Value = typeof(T).IsEnum
                ? (T)Enum.Parse(typeof(T), value, ignoreCase: true)
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
        }
    }
}
