/*
 * Constants naming the plugin: its identifier, display name and version.
 */
namespace SelroTra.StackProMax;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.StackProMax";
    internal const string Name = "StackProMax";
    internal const string Version = "1.3.10";
}
