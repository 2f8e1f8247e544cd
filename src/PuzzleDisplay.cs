using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace BigPuzzleSDK;

// One split-flap display. At setup it copies a vanilla frame for its size (or
// several single frames side by side), hides its own renderer and collider, and
// shows one image per flap; the host syncs every flap's image and image set.
// A display with `copyDisplay` set mirrors that display instead.
public partial class PuzzleDisplay : MonoBehaviour
{
    private PuzzleDisplay copyDisplay;
    private bool followLoopLogged;
    internal PuzzleDisplaySize size = PuzzleDisplaySize.One;
    private Flap[] flaps = new Flap[0];

    public PuzzleDisplay(nint ptr) : base(ptr) { }

    internal static readonly List<PuzzleDisplay> all = new();
    /// <summary>
    /// Registered in Start, not at setup, so flaps register their synced values only once the
    /// object is live.
    /// </summary>
    private void Start() { all.Add(this); foreach (var f in flaps) f.Start(); }
    private void Update() { foreach (var f in flaps) f.Tick(); }
    private void OnDestroy() { all.Remove(this); }

    /// <summary>
    /// Any size other than Two, Three or Five counts as one flap.
    /// </summary>
    internal static int FlapsOf(PuzzleDisplaySize s) => s switch
    {
        PuzzleDisplaySize.Two => 2,
        PuzzleDisplaySize.Three => 3,
        PuzzleDisplaySize.Five => 5,
        _ => 1,
    };

    // The size of the display at the end of the copyDisplay chain (at most 8 steps).
    internal int ConfiguredFlaps
    {
        get
        {
            var d = this;
            for (int step = 0; d != null && step < 8; step++)
            {
                if (d.copyDisplay == null) return FlapsOf(d.size);
                d = d.copyDisplay;
            }
            // A loop or a chain longer than 8 steps falls back to this display's own size.
            return FlapsOf(size);
        }
    }

    internal int FlapCount => flaps.Length;

    /// <summary>
    /// Flap 0's image; 0 when the display has no flaps yet.
    /// </summary>
    public int Image => flaps.Length != 0 ? flaps[0].image : 0;

    // 1-based flap number.
    public int GetImage(int flap) => flap < 1 || flap > flaps.Length ? 0 : flaps[flap - 1].image;

    internal PuzzleImageSet ImageSet
    {
        [HideFromIl2Cpp]
        get => flaps.Length != 0 ? flaps[0].imageSet : default;
    }

    /// <summary>
    /// 0-based, unlike GetImage; an out-of-range index gives image 0.
    /// </summary>
    internal int ImageAt(int flap) => flap < 0 || flap >= flaps.Length ? 0 : flaps[flap].image;

    [HideFromIl2Cpp]
    internal PuzzleImageSet ImageSetAt(int flap) => flap < 0 || flap >= flaps.Length ? default : flaps[flap].imageSet;

    internal SplitFlapGlyph? AnyGlyph => flaps.Length != 0 ? flaps[0].glyph : null;

    // Not ready until every flap's synced value has registered.
    internal bool Ready { get { if (copyDisplay != null) return true; foreach (var f in flaps) if (f.sync == null || !f.sync.Ready) return false; return true; } }

    /// <summary>
    /// A mirroring display ignores host-only show calls and never waits on its own synced values.
    /// </summary>
    internal bool CopiesAnother => copyDisplay != null;

    // Shows a puzzle tile's image on one flap (host only).
    internal void ShowTile(PuzzlePegTile tile, int flap)
    { if (!PuzzleSDK.IsHost || copyDisplay != null || tile == null || flap < 0 || flap >= flaps.Length) return; flaps[flap].ShowTile(tile); }
    internal void ShowBlank()
    { if (!PuzzleSDK.IsHost || copyDisplay != null) return; foreach (var f in flaps) f.SetImage(0); }
    internal void ShowBlank(int flap)
    { if (!PuzzleSDK.IsHost || copyDisplay != null || flap < 0 || flap >= flaps.Length) return; flaps[flap].SetImage(0); }

    // The display at the end of the copyDisplay chain, or null when the chain loops or is too long.
    private PuzzleDisplay? FollowedSource()
    {
        // Starts with this display's own pointer, so a chain that comes back to it is caught as a
        // loop.
        var seen = new HashSet<nint> { Pointer };
        var d = copyDisplay;
        for (int step = 0; d != null && step < 8; step++)
        {
            if (d.copyDisplay == null) return d;
            // A pointer seen twice means the chain loops; the loop ends and falls through to the
            // warning.
            if (!seen.Add(d.Pointer)) break;
            d = d.copyDisplay;
        }
        // The warning is written once per display, since Tick calls this every frame.
        if (!followLoopLogged)
        {
            followLoopLogged = true;
            Plugin.log.LogWarning($"[PuzzleDisplay] '{name}': Copy Display leads back to a display already followed (or is too long), so it stays blank.");
        }
        return null;
    }
}
