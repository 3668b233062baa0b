namespace SelroTra.StackProMax;

/// <summary>
/// Identity strings for the plugin, kept together in one place.
/// </summary>
internal static class PluginInfo
{
    internal const string Guid = "SelroTra.StackProMax";
    internal const string Name = "StackProMax";
    internal const string Version = "1.3.10";
}
