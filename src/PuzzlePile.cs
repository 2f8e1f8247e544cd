using System.Collections.Generic;
using UnityEngine;

namespace BigPuzzleSDK;

// Deals a puzzle's tiles over its display flaps and its sound pegs over its answer speakers,
// in a random order.
static class PuzzlePile
{
    static void Shuffle<T>(List<T> list)
    {
        // This is a Fisher–Yates shuffle. The upper bound of Range(0, i + 1) is exclusive, so j
        // runs from 0 to i inclusive.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            T temp = list[i]; list[i] = list[j]; list[j] = temp;
        }
    }

    static List<PuzzleDisplay> DisplaysOf(int root)
    {
        List<PuzzleDisplay> list = new();
        foreach (PuzzleDisplay d in PuzzleDisplay.all)
        {
            // A puzzle is identified by its root transform's instance id, so displays under other
            // roots are left out.
            if (d == null || d.transform.root.GetInstanceID() != root) continue;
            if (d.CopiesAnother) continue;   // a mirror is its original
            list.Add(d);
        }
        return list;
    }

    // Every flap of this puzzle's displays, as (display, flap) pairs.
    static List<KeyValuePair<PuzzleDisplay, int>> FlapsOf(int root)
    {
        var list = new List<KeyValuePair<PuzzleDisplay, int>>();
        foreach (PuzzleDisplay d in DisplaysOf(root))
            for (int f = 0; f < d.FlapCount; f++)
                list.Add(new KeyValuePair<PuzzleDisplay, int>(d, f));
        return list;
    }

    static List<PuzzleSoundPegAnswer> SpeakersOf(int root)
    {
        var list = new List<PuzzleSoundPegAnswer>();
        foreach (PuzzleVanillaCopy a in PuzzleVanillaCopy.all)
            if (a is PuzzleSoundPegAnswer s && s.transform.root.GetInstanceID() == root) list.Add(s);
        return list;
    }

    // Whether every display and answer speaker of this puzzle is ready.
    internal static bool AllReady(Transform puzzle)
    {
        int root = puzzle.root.GetInstanceID();
        foreach (PuzzleDisplay d in PuzzleDisplay.all)
        {
            // Mirror displays are counted here too, unlike in DisplaysOf.
            if (d != null && d.transform.root.GetInstanceID() == root && !d.Ready) return false;
        }
        foreach (PuzzleSoundPegAnswer s in SpeakersOf(root)) if (!s.Ready) return false;
        return true;
    }

    // Host only: the puzzle's tiles shuffled over its display flaps, any flap left over shown
    // blank.
    internal static void Deal(Transform puzzle)
    {
        if (!PuzzleSDK.IsHost || puzzle == null) return;
        int root = puzzle.root.GetInstanceID();
        var tiles = new List<PuzzlePegTile>();
        foreach (PuzzlePegTile tile in PuzzlePegTile.all)
        {
            if (tile == null || tile.transform.root.GetInstanceID() != root) continue;
            // Tiles with an image number below 1 are never dealt.
            if (tile.Image < 1) continue;
            tiles.Add(tile);
        }

        var flaps = FlapsOf(root);
        Shuffle(tiles);
        for (int i = 0; i < flaps.Count; i++)
        {
            // Each flap takes at most one tile; extra tiles beyond the flap count are not shown.
            if (i < tiles.Count) flaps[i].Key.ShowTile(tiles[i], flaps[i].Value);
            else flaps[i].Key.ShowBlank(flaps[i].Value);
        }
        if (flaps.Count > tiles.Count)
        {
            Plugin.log.LogWarning($"[PuzzlePile] '{puzzle.root.name}': {tiles.Count} tile(s) for {flaps.Count} display flap(s), " +
                                  $"so {flaps.Count - tiles.Count} flap(s) stay blank and the puzzle can't be solved.");
        }

        // The same deal for the sound pegs over the answer speakers; a speaker left over stays
        // silent.
        var pegs = new List<PuzzleSoundPeg>();
        foreach (PuzzleVanillaCopy v in PuzzleVanillaCopy.all)
            if (v is PuzzleSoundPeg p && p.transform.root.GetInstanceID() == root) pegs.Add(p);
        var speakers = SpeakersOf(root);
        Shuffle(pegs);
        for (int i = 0; i < speakers.Count; i++)
        {
            // Extra pegs beyond the speaker count are not assigned to any speaker.
            if (i < pegs.Count) speakers[i].PlayPeg(pegs[i]);
            else speakers[i].Silence();
        }
        if (speakers.Count > pegs.Count)
        {
            Plugin.log.LogWarning($"[PuzzlePile] '{puzzle.root.name}': {pegs.Count} sound peg(s) for {speakers.Count} answer speaker(s), " +
                                  $"so {speakers.Count - pegs.Count} speaker(s) stay silent and the puzzle can't be solved.");
        }
    }

    internal static void Clear(Transform puzzle)
    {
        if (!PuzzleSDK.IsHost || puzzle == null) return;
        int root = puzzle.root.GetInstanceID();
        // Only displays that are not mirrors are blanked, since a mirror copies its original.
        foreach (PuzzleDisplay d in DisplaysOf(root)) d.ShowBlank();
        foreach (PuzzleSoundPegAnswer s in SpeakersOf(root)) s.Silence();
    }
}
