/*
 * Identity constants for the plugin: its id, name and version.
 */
namespace BlackBox;

public static class PluginInfo
{
    public const string Guid = "zenlebex.lethalcompany.blackbox";
    public const string Name = "BlackBox";
    public const string Version = "0.1.4";
}
