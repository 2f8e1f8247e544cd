/*
 * Plugin identity constants; the GUID and the name are the same string.
 */
namespace BigPuzzleSDK;

public static class PluginInfo
{
	public const string PLUGIN_GUID = "BigPuzzleSDK";
	public const string PLUGIN_NAME = "BigPuzzleSDK";
	public const string PLUGIN_VERSION = "1.0.2";
}
