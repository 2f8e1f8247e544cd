using System.Collections.Generic;

namespace BigPuzzleSDK;

/// <summary>
/// The saved state of one authored puzzle.
/// </summary>
public class SavedPuzzle
{
    public string name { get; set; }

    public bool won { get; set; }

    /// <summary>
    /// Saved as a string, with no format that the shown code sets.
    /// </summary>
    public string gourd { get; set; }

    /// <summary>stableId → saved item state.</summary>
    public Dictionary<string, string> items { get; set; }

    /// <summary>stableId → current InteractiveText content.</summary>
    public Dictionary<string, string> texts { get; set; }

    /// <summary>stableId → saved switch state.</summary>
    public Dictionary<string, string> switches { get; set; }
}

/// <summary>The root of the puzzle save file.</summary>
public class PuzzleSaveData
{
    /// <summary>
    /// Version of the save layout, kept with the saved data.
    /// </summary>
    public int formatVersion { get; set; }

    /// <summary>Puzzle name → saved state.</summary>
    public Dictionary<string, SavedPuzzle> puzzles { get; set; }
}
