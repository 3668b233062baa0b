// Stand-in for the mod loader's log source: prints "[Level:Source] message" lines to standard output.
namespace BepInEx.Logging;

public sealed class ManualLogSource
{
    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);

    public void LogWarning(object data) => Write("Warning", data);

    public void LogDebug(object data) => Write("Debug", data);

    private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
}
