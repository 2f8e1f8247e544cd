/*
 * Holds a shared key and a list of name/number pairs, both null until assigned.
 */
namespace BigPuzzleSDK;

internal static class HostPuzzleQueue
{
	internal static string key;
	internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> puzzles;
}
