using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A big puzzle: one coordinating script over the vanilla parts that share its root.
/// </summary>
public class PuzzleSDK : MonoBehaviour
{
    /// <summary>What kind of vanilla puzzle this thing is. <see cref="PuzzleType.Puzzle"/> by default.</summary>
    internal PuzzleType puzzleType = PuzzleType.Puzzle;
    /// <summary>Set once the puzzle is won, or put back by <see cref="RestoreWon"/>.</summary>
    internal bool won;
    /// <summary>True between <see cref="StartPuzzle"/> and <see cref="StopPuzzle"/>.</summary>
    internal bool running;
    /// <summary>
    /// Where the puzzle spawns; read by no method in this class.
    /// </summary>
    internal Vector3 spawnPuzzleLocation;
    internal Vector3 spawnPuzzleRotation;
    internal Transform debugTeleport;
    internal string packId;
    private PuzzleEvent onPuzzleStart;
    private PuzzleEvent onPuzzleStop;
    private PuzzleEvent onWin;

    /// <summary>
    /// Every live puzzle, kept by Awake and OnDestroy. Lookups match on the scene root, so two
    /// puzzles under one root resolve to whichever registered first.
    /// </summary>
    internal static readonly List<PuzzleSDK> all = new();

    private bool spawnEventFired;
    private bool dealt;

    public PuzzleSDK(nint ptr) : base(ptr) { }

    /// <summary>True once the puzzle has been won.</summary>
    public bool IsWon => won;

    /// <summary>True while the puzzle is running.</summary>
    public bool IsRunning => running;

    /// <summary>Put a win back on record. Idempotent.</summary>
    internal void RestoreWon() => won = true;

    private void Awake() => all.Add(this);
    private void OnDestroy() => all.Remove(this);

    /// <summary>
    /// Only the host auto-deals, once, and only for puzzles with no start switch; those deal in
    /// StartPuzzle instead.
    /// </summary>
    private void Update()
    {
        if (!dealt && IsHost && !HasStartSwitch(transform) && PuzzlePile.AllReady(transform))
        {
            dealt = true;
            PuzzlePile.Deal(transform);
        }
        // The first frame after spawn raises the stop event locally, once, so listeners start from
        // the stopped state.
        if (spawnEventFired) return;
        spawnEventFired = true;
        if (onPuzzleStop != null) onPuzzleStop.InvokeLocal();
    }

    /// <summary>
    /// Finds the puzzle sharing this transform's scene root, or null when there is none or t is
    /// null.
    /// </summary>
    internal static PuzzleSDK Of(Transform t)
    {
        if (t == null) return null;
        int root = t.root.GetInstanceID();
        foreach (var s in all)
            if (s != null && s.transform.root.GetInstanceID() == root) return s;
        return null;
    }

    /// <summary>True when the puzzle is wired to a start switch.</summary>
    internal static bool HasStartSwitch(Transform t)
    {
        if (t == null) return false;
        int root = t.root.GetInstanceID();
        foreach (var sw in PuzzleStartSwitch.all)
            if (sw != null && sw.transform.root.GetInstanceID() == root) return true;
        return false;
    }

    /// <summary>False when the puzzle is wired to a start switch and is not running.</summary>
    internal static bool IsOnFor(Transform t)
    {
        // A null transform or a puzzle with no start switch counts as always on.
        if (t == null) return true;
        int root = t.root.GetInstanceID();
        if (!HasStartSwitch(t)) return true;
        foreach (var p in all)
            if (p != null && p.transform.root.GetInstanceID() == root) return p.running;
        return true;
    }

    /// <summary>
    /// Does nothing if already running, so the pile is never dealt twice on a repeated start.
    /// </summary>
    internal void StartPuzzle()
    {
        if (running) return;
        running = true;
        SetLiveSignals(true);
        PuzzlePile.Deal(transform);
        if (onPuzzleStart != null) onPuzzleStart.Invoke();
    }

    private void SetLiveSignals(bool lit)
    {
        int root = transform.root.GetInstanceID();
        // Iterates over a copy, so a signal that adds or removes itself during SetOn does not
        // break the loop.
        foreach (var o in PuzzleLiveSignal.all.ToArray())
            if (o != null && o.transform.root.GetInstanceID() == root) o.SetOn(lit);
    }

    /// <summary>
    /// Does nothing if not running; otherwise unlights signals and clears the pile before raising
    /// the stop event.
    /// </summary>
    internal void StopPuzzle()
    {
        if (!running) return;
        running = false;
        SetLiveSignals(false);
        PuzzlePile.Clear(transform);
        if (onPuzzleStop != null) onPuzzleStop.Invoke();
    }

    public static bool IsHost => PuzzleEvent.RunsHere;

    /// <summary>
    /// Call once, when the game has decided this puzzle is solved. Host only: releases
    /// every vice on this puzzle, fires its confetti and raises the win event.
    /// </summary>
    public void Win()
    {
        // Clients return here without setting won, so a client's own record stays false.
        if (!IsHost) return;
        if (won) return;
        won = true;

        // Vices and confetti belong to this puzzle when they share its scene root.
        int root = transform.root.GetInstanceID();
        int released = 0;
        foreach (var v in PuzzleGourdVice.all.ToArray())
        {
            if (v == null || v.transform.root.GetInstanceID() != root) continue;
            v.Release();
            released++;
        }
        // Every confetti on this puzzle fires.
        foreach (var c in PuzzleConfetti.all.ToArray())
        {
            if (c == null || c.transform.root.GetInstanceID() != root) continue;
            c.Fire();
        }

        if (onWin != null) onWin.Invoke();
    }
}
