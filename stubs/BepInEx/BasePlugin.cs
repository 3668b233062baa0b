// Stand-in for the mod loader's IL2CPP plug-in base: reads the plug-in attribute, makes the log
// source and the config file BepInEx/config/<GUID>.cfg under the working directory.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    protected BasePlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().Name + " carries no BepInPlugin attribute.");
        Log = new ManualLogSource(info.Name);
        Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
    }

    public ManualLogSource Log { get; }

    public ConfigFile Config { get; }

    public abstract void Load();
}
