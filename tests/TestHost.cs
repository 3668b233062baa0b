using SelroTra.StackProMax;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Loads the plug-in once per run, as the loader does (Harmony patches and the plug-in's statics
/// are process-wide), and starts each test on a new level of the stand-in game with a fresh log.
/// </summary>
internal static class TestHost
{
    private static readonly StringWriter LoadWriter = new();

    private static readonly Lazy<Plugin> Loaded = new(() =>
    {
        if (Directory.Exists("BepInEx"))
            Directory.Delete("BepInEx", recursive: true);
        Console.SetOut(LoadWriter);
        var plugin = new Plugin();
        plugin.Load();
        return plugin;
    });

    private static StringWriter _log = new();

    internal static Plugin Plugin => Loaded.Value;

    /// <summary>What the plug-in logged while it loaded.</summary>
    internal static string LoadLog => LoadWriter.ToString();

    /// <summary>What the plug-in logged since the level was built.</summary>
    internal static string Log => _log.ToString();

    internal static StandInGame NewLevel(bool host = true)
    {
        _ = Loaded.Value;
        _log = new StringWriter();
        Console.SetOut(_log);
        return StandInGame.Build(host);
    }

    /// <summary>Writes the .cfg as a user would, dated so that it already counts as quiet.</summary>
    internal static void EditConfig(Func<string, string> edit)
    {
        string path = Plugin.Config.ConfigFilePath;
        File.WriteAllText(path, edit(File.ReadAllText(path)));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-1));
    }
}
