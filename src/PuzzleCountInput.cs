using System;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Mirror;

namespace BigPuzzleSDK
{
    /// <summary>A counting machine (0–99) you enter an answer into. Put it on a copy of the gameplay
    /// prop; tell the validator the answer and check it.</summary>
    public class PuzzleCountInput : PuzzleVanillaCopy
    {
        private const int Max = 99;

        private PuzzleEvent onValueChanged;

        private CountingMachine machine;
        private TrackedPeckState storage;

        public PuzzleCountInput(IntPtr ptr) : base(ptr) { }

        /// <summary>What it's currently showing — the parts' own shared storage.</summary>
        public int Value {
            // Unreadable or missing storage reads as 0; out-of-range stored values are clamped
            // into 0-99.
            get { return storage != null && PeckValue.TryRead(storage, out var v) ? Mathf.Clamp(v, 0, Max) : 0; }
        }

        // ---- setup -----------------------------------------------------------------

        internal void SetupCounter(GameObject copy)
        {
            machine = copy.GetComponent<CountingMachine>();
            // Falls back to searching children, including inactive ones, when the machine isn't on
            // the copy's root.
            if (machine == null) { var m = copy.GetComponentInChildren(Il2CppType.Of<CountingMachine>(), true); machine = m != null ? m.TryCast<CountingMachine>() : null; }
            foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                var p = c != null ? c.TryCast<TrackedPeckState>() : null;
                // Only the child named "valueStorage" holds the count; other TrackedPeckState
                // parts are skipped.
                if (p != null && p.name == "valueStorage") { storage = p; break; }
            }
            if (machine == null || storage == null)
                Plugin.log.LogWarning($"[PuzzleCountInput] '{name}': the counter's parts weren't found; it may not count.");
        }

        internal void StartCounter()
        {
            // Host-side: the copy's buttons start switched off, so turn them on.
            if (!PuzzleSDK.IsHost) return;
            try { if (machine != null) machine.ServerPrime(); }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleCountInput] '{name}' could not switch its buttons on: {e.Message}"); }

            SyncedValue.WatchOnHost(storage, v =>
            {
                // Values over 99 are written back as 99 and raise no onValueChanged; the clamped
                // write fires this watcher again.
                if (v > Max) { try { storage.SetState(Max); } catch (Exception) { } }
                else if (onValueChanged != null) onValueChanged.Invoke();
            });
        }

        private int lastSeen = int.MinValue;
        private float nextDialCheck;

        // On a client the value arrives through the synced storage, which has no change hook here,
        // so Watch() reads it and moves the dial if it isn't there. Host-side reads are skipped: the
        // machine already matches the storage.
        internal void Watch()
        {
            if (PuzzleSDK.IsHost || storage == null || machine == null) return;
            if (Time.time < nextDialCheck) return;
            // Polls at most four times a second.
            nextDialCheck = Time.time + 0.25f;
            if (!PeckValue.TryRead(storage, out int v)) return;
            bool changed = v != lastSeen; lastSeen = v;
            try
            {
                var d = machine.countingDisplay;
                if (d == null) return;
                // Also rewrites when the dial has drifted from the stored value, not only when the
                // value changed.
                if (changed || Mathf.RoundToInt(d.currentValue) != v)
                {
                    machine.currentValue = v;
                    d.SetValue(v);
                }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleCountInput] '{name}' could not update its dial: {e.GetType().Name}: {e.Message}"); }
        }

        /// <summary>Sets the number shown. Host only; resyncs clients.</summary>
        public void SetValue(int value)
        {
            if (!PuzzleSDK.IsHost || storage == null) return;
            int v = Mathf.Clamp(value, 0, Max);
            // Skips unchanged values so no redundant sync or change event is sent.
            if (v == Value) return;
            try { storage.SetState(v); }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleCountInput] '{name}' could not set {v}: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
