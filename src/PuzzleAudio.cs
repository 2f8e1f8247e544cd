using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Il2CppInterop.Runtime;
using HarmonyLib;
using Mirror;
using BepInEx.Logging;

namespace BigPuzzleSDK;

// Keeps this puzzle's own sounds at the player's sound settings.
internal static class PuzzleAudio
{
    private class Entry { public AudioSource source; public float maxVolume; }
    private static readonly List<Entry> entries = new List<Entry>();
    private static float master = 1f, sfx = 1f;

    // Looping sounds start from the shared clock.
    private class Loop { public AudioSource source; public bool wasPlaying; public float nextCheck; }
    private static readonly List<Loop> loops = new List<Loop>();
    private const float LoopCheckSeconds = 1f;
    private const float LoopMaxDrift = 0.1f;

    // Sounds that play on awake start once their clips are loaded.
    private class Pending { public AudioSource source; public float since = -1f; }
    private static readonly List<Pending> pending = new List<Pending>();

    internal static void InstallHooks(Harmony harmony)
    {
        Hook(harmony, "ApplyVolume", "MasterChanged");
        Hook(harmony, "ApplyVolumeSfx", "SfxChanged");
    }

    private static void Hook(Harmony harmony, string method, string postfixName)
    {
        try
        {
            var original = AccessTools.Method(typeof(SettingsWardrobe), method);
            if (original == null) throw new MissingMethodException("SettingsWardrobe." + method + " not found");
            var postfix = typeof(PuzzleAudio).GetMethod(postfixName, BindingFlags.NonPublic | BindingFlags.Static);
            harmony.Patch(original, postfix: new HarmonyMethod(postfix));
        }
        catch (Exception e)
        {
            // A missing hook leaves that factor at 1, so the other slider still works.
            Plugin.log.LogWarning($"[Audio] could not hook {method} ({e.GetType().Name}: {e.Message}); puzzle sounds will not follow that slider");
        }
    }

    // Called after the game has set its own volume, so the value is our last word.
    private static void MasterChanged(int value) { master = Normalize(value); ApplyAll(); }
    private static void SfxChanged(int value) { sfx = Normalize(value); ApplyAll(); }

    private static bool normalizeFailed;
    private static float Normalize(int value)
    {
        try { return Mathf.Clamp01(SettingsWardrobe.GetNormalizedVolume(value)); }
        catch (Exception e)
        {
            // Logs only the first failure, since this runs on every slider change.
            if (!normalizeFailed)
            {
                normalizeFailed = true;
                Plugin.log.LogWarning($"[Audio] GetNormalizedVolume failed ({e.GetType().Name}: {e.Message}); using full volume");
            }
            // Full volume leaves each sound at its own level rather than silencing it.
            return 1f;
        }
    }

    /// <summary>
    /// Volume, loop and pending lists are emptied together.
    /// </summary>
    internal static void Clear() { entries.Clear(); loops.Clear(); pending.Clear(); }

    // Sounds already routed to a mixer group follow the settings on their own;
    // the rest are scaled here by the master and SFX volume.
    internal static void Collect(GameObject root)
    {
        try
        {
            foreach (var c in root.GetComponentsInChildren(Il2CppType.Of<AudioSource>(), true))
            {
                var s = c != null ? c.TryCast<AudioSource>() : null;
                if (s == null) continue;
                // Every source is made fully 3D, including those routed to a mixer.
                s.spatialBlend = 1f;
                // Mixer-routed sources skip the volume, loop and start handling below.
                if (s.outputAudioMixerGroup != null) continue;
                // The volume as set in the puzzle is kept as the ceiling, so scaling never
                // compounds across slider changes.
                entries.Add(new Entry { source = s, maxVolume = s.volume });
                if (s.loop) loops.Add(new Loop { source = s });
                if (s.playOnAwake)
                {
                    // Stopped, then started once ready, so nothing plays at full volume first.
                    s.playOnAwake = false;
                    try { s.Stop(); } catch (Exception) { }
                    pending.Add(new Pending { source = s });
                }
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[Audio] could not collect the puzzle's sounds: {e.GetType().Name}: {e.Message}");
        }
        // Runs even if collecting failed partway, so sources found before the failure still get
        // the current volume.
        ApplyAll();
    }

    // The network clock is shared by every client, so a looping sound
    // begins at the same phase for all players.
    private static bool clockFailed;
    private static double SharedTime()
    {
        try { return NetworkTime.time; }
        catch (Exception e)
        {
            // Warns once only; this runs every second for each loop.
            if (!clockFailed)
            {
                clockFailed = true;
                Plugin.log.LogWarning($"[Audio] the network clock is not available ({e.GetType().Name}: {e.Message}); looping sounds use this PC's time and will not line up between players");
            }
            return Time.unscaledTimeAsDouble;
        }
    }

    // How long a clip may sit before playing anyway, so a sound whose clip never
    // loads cannot hold back the others waiting for it.
    private const float MaxLoadWait = 5f;

    private static void StartPending()
    {
        if (pending.Count == 0) return;
        float now = Time.unscaledTime;
        bool waited = true;
        var ready = new List<Pending>();
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            var p = pending[i];
            try
            {
                if (p.source == null) { pending.RemoveAt(i); continue; }
                // Inactive sources are not timed yet, so their wait begins only once they can
                // play.
                if (!p.source.enabled || !p.source.gameObject.activeInHierarchy) continue;
                if (p.since < 0f) p.since = now;
                var clip = p.source.clip;
                if (clip != null)
                {
                    var load = clip.loadState;
                    if (load == AudioDataLoadState.Unloaded) { clip.LoadAudioData(); load = clip.loadState; }
                    // Waits while the clip is loading or could not start loading, but never past
                    // MaxLoadWait from when the source was first seen active.
                    if ((load == AudioDataLoadState.Loading || load == AudioDataLoadState.Unloaded) && now - p.since < MaxLoadWait)
                    {
                        waited = false;
                        continue;
                    }
                }
                ready.Add(p);
            }
            catch (Exception) { pending.RemoveAt(i); }
        }
        // All start together, so a multi-sample sound keeps its samples in step too.
        if (!waited) return;
        foreach (var p in ready)
        {
            try { p.source.Play(); } catch (Exception) { }
            pending.Remove(p);
        }
    }

    internal static void Tick()
    {
        StartPending();
        if (loops.Count == 0) return;
        float now = Time.unscaledTime;
        for (int i = loops.Count - 1; i >= 0; i--)
        {
            var l = loops[i];
            try
            {
                if (l.source == null) { loops.RemoveAt(i); continue; }
                // Cleared when stopped, so the next start snaps straight to the shared phase.
                if (!l.source.isPlaying) { l.wasPlaying = false; continue; }
                // A sound that has just started is checked at once; one already playing only once
                // per LoopCheckSeconds.
                if (l.wasPlaying && now < l.nextCheck) continue;
                l.nextCheck = now + LoopCheckSeconds;

                bool justStarted = !l.wasPlaying;
                l.wasPlaying = true;

                var clip = l.source.clip;
                // Clips under half a second are left alone, as a 0.1 s drift allowance would be a
                // large share of them.
                if (clip == null || clip.length < 0.5f) continue;
                // Skip sounds that play at a changed pitch, so their pitch is not
                // fought back to the clock every second.
                if (Mathf.Abs(l.source.pitch - 1f) > 0.001f) continue;

                float len = clip.length;
                // Phase inside the clip from the shared clock, e.g. a time of 125.3 with a 4 s
                // clip gives 1.3 s.
                float expected = (float)(SharedTime() % len);
                float drift = Mathf.Abs(l.source.time - expected);
                // The loop wraps, so 3.95 s against 0.05 s counts as 0.1 s apart, not 3.9 s.
                drift = Mathf.Min(drift, len - drift);
                if (justStarted || drift > LoopMaxDrift)
                    l.source.time = Mathf.Min(expected, len - 0.01f);
            }
            catch (Exception) { loops.RemoveAt(i); }
        }
    }

    private static void ApplyAll()
    {
        // Both sliders multiply, e.g. master 0.8 and SFX 0.5 give half of 0.8, so 0.4 of each
        // sound's own volume.
        float factor = master * sfx;
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            var e = entries[i];
            // Destroyed sources compare equal to null under Unity and are dropped here.
            if (e.source == null) { entries.RemoveAt(i); continue; }
            try { e.source.volume = e.maxVolume * factor; }
            catch (Exception) { entries.RemoveAt(i); }
        }
    }
}
