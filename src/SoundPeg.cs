/*
 * Maps sound pegs to one of nine tracks, sound_1 to sound_9, and swaps custom clips into
 * MusicPlayer.Play through a Harmony prefix keyed by player pointer. SoundPegAudio keeps three
 * pointer-keyed maps: clips per player, sounds recorded by Apply per prop, and vanilla sounds read
 * lazily and cached. Apply retargets a copy's connectors, players and prop groups to one PegTileA
 * group, and InstallHook must have succeeded for the recorded clips to be heard. The timer spawner
 * sets its copy's timer durations and scales the animation to match, and the timer goal polls its
 * homes and raises an event on the host.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BigPuzzleSDK
{
    // ------------------------------ the runtime swap -------------------------------

    /// Moves a sound-peg copy onto its own track and, when a custom clip is
    /// given, swaps that clip in through a hook on MusicPlayer.Play, per player.
    internal static class SoundPegAudio
    {
        /// <summary>
        /// Lookup order: a sound recorded by Apply wins, then the cached vanilla read, then a fresh
        /// read; only non-null reads are cached, so a prop with no track is read again on every
        /// call.
        /// </summary>
        internal static string SoundOf(Prop prop)
        {
            if (prop == null) return null;
            nint ptr = prop.Pointer;
            if (soundByProp.TryGetValue(ptr, out string loaded)) return loaded;
            if (vanillaSoundByProp.TryGetValue(ptr, out string vanilla)) return vanilla;
            string read = ReadVanillaSound(prop);
            if (read != null) vanillaSoundByProp[ptr] = read;
            return read;
        }

        /// The track comes from the peg's PegTileMusicConnector group first, then
        /// from the prop's own groups, in their order.
        private static string ReadVanillaSound(Prop prop)
        {
            try
            {
                var component = prop.GetComponentInChildren(Il2CppType.Of<PegTileMusicConnector>(), true);
                var connector = component != null ? component.TryCast<PegTileMusicConnector>() : null;
                if (connector == null) return null;
                // Prop groups are consulted only when the connector's own group is not PegTileA1
                // to PegTileA9; with no connector at all the result is null even if the prop's
                // groups hold a PegTileA entry.
                string group = TrackOf(connector.propGroup.ToString());
                if (group != null) return group;
                var groups = prop.propGroups;
                for (int i = 0; groups != null && i < groups.Count; i++)
                {
                    group = TrackOf(groups[i].ToString());
                    if (group != null) return group;
                }
            }
            catch (Exception) { }
            // Any exception during the read also ends here, and the null is not cached by SoundOf.
            return null;
        }

        private static string TrackOf(string group)
        {
            // "PegTileA" is eight characters, so "PegTileA3" leaves "3" and gives "sound_3";
            // "PegTileA10" parses to 10, which is out of range, so it gives null.
            return group != null && group.StartsWith("PegTileA") && int.TryParse(group.Substring(8), out int n) && n >= 1 && n <= 9
                ? "sound_" + n
                : null;
        }

        /// The spellings people write: sound_1, sound_01, sound1 (any case, any
        /// separator).
        internal static string Normalize(string name)
        {
            string clean = (name ?? "").Trim();
            string compact = clean.ToLowerInvariant().Replace(" ", "");
            // Only spaces and leading underscores after "sound" are dropped before parsing, so
            // "Sound 01" becomes "sound01", then "01", then 1, giving "sound_1".
            if (compact.StartsWith("sound") && int.TryParse(compact.Substring(5).TrimStart('_'), out int number)
                && number >= 1 && number <= 9)
                return "sound_" + number;
            // Names such as "sound_12" fail the 1 to 9 range above and keep their suffix as
            // written, giving "sound_12".
            if (clean.ToLowerInvariant().StartsWith("sound_")) return "sound_" + clean.Substring(6).Trim();
            return clean;
        }

        /// Point the copy at its own peg group and player index, so the clip is
        /// found. With no clip the player plays its own vanilla track.
        internal static void Apply(PuzzleVanillaCopy owner, GameObject copy, PuzzleSoundTrack track, AudioClip clip)
        {
            // The track enum's number is clamped to 0 to 8, and index + 1 names the group, so a
            // value of 12 becomes index 8 and PegTileA9.
            int index = Mathf.Clamp((int)track, 0, 8);
            PropGroup group;
            // Enum.Parse throws when no such name exists; the method then warns and returns before
            // touching the copy.
            try { group = (PropGroup)Enum.Parse(typeof(PropGroup), "PegTileA" + (index + 1)); }
            catch (Exception)
            {
                Plugin.log.LogWarning($"[{owner.GetType().Name}] '{owner.name}': the game has no peg group PegTileA{index + 1}.");
                return;
            }

            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<PegTileMusicConnector>(), true))
            {
                var connector = component != null ? component.TryCast<PegTileMusicConnector>() : null;
                if (connector == null) continue;
                try { connector.propGroup = group; }
                catch (Exception exc) { Plugin.log.LogWarning($"[{owner.GetType().Name}] could not set the track: {exc.Message}"); }
            }

            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<MusicPlayer>(), true))
            {
                var player = component != null ? component.TryCast<MusicPlayer>() : null;
                if (player == null) continue;
                try { player.Index = index; } catch (Exception) { }
                // A null clip adds no entry and does not remove one made earlier; Unset is the
                // call that drops it.
                if (clip != null) customByPlayer[player.Pointer] = clip;
            }
            if (owner is PuzzleSoundPeg)
            {
                // Only for sound pegs, every Prop in the copy is recorded with this sound, which
                // SoundOf returns ahead of any vanilla read; a clip named "x" is recorded as
                // "sound_x".
                string sound = clip != null ? "sound_" + clip.name : "sound_" + (index + 1);
                foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<Prop>(), true))
                {
                    var prop = component != null ? component.TryCast<Prop>() : null;
                    if (prop != null) soundByProp[prop.Pointer] = sound;
                }
            }
            // And the peg's own groups: any PegTileA group on the copy's props is
            // moved to the new one.
            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<Prop>(), true))
            {
                var prop = component != null ? component.TryCast<Prop>() : null;
                if (prop == null) continue;
                try
                {
                    // Entries are replaced by index, so the list keeps its length and its non-peg
                    // groups.
                    var groups = prop.propGroups;
                    for (int i = 0; groups != null && i < groups.Count; i++)
                        if (groups[i].ToString().StartsWith("PegTileA"))
                            groups[i] = group;
                }
                catch (Exception) { }
            }
        }

        internal static void InstallHook(Harmony harmony)
        {
            try
            {
                // Passing the parameter types selects the Play overload that takes one AudioClip.
                var play = AccessTools.Method(typeof(MusicPlayer), nameof(MusicPlayer.Play), new[] { typeof(AudioClip) });
                if (play == null) throw new MissingMethodException("MusicPlayer.Play(AudioClip) not found");
                harmony.Patch(play, prefix: new HarmonyMethod(typeof(SoundPegAudio), nameof(PlayPrefix)));
            }
            catch (Exception e)
            {
                // A failed hook is only logged; Apply still records clips, but nothing reads them
                // during playback.
                Plugin.log.LogWarning($"[SoundPeg] could not hook the music player ({e.GetType().Name}: {e.Message}); custom sound peg clips won't play");
            }
        }

        /// <summary>
        /// Harmony binds __instance to the patched player and __0, by ref, to Play's first
        /// argument; replacing it makes Play use the custom clip. The prefix returns void, so the
        /// original Play still runs.
        /// </summary>
        private static void PlayPrefix(MusicPlayer __instance, ref AudioClip __0)
        {
            if (__instance != null && customByPlayer.TryGetValue(__instance.Pointer, out AudioClip clip) && clip != null)
                __0 = clip;
        }

        /// <summary>
        /// Lets other code register a clip outside Apply; a null player or clip is ignored.
        /// </summary>
        internal static void Set(MusicPlayer player, AudioClip clip)
        {
            if (player != null && clip != null) customByPlayer[player.Pointer] = clip;
        }

        internal static void Unset(MusicPlayer player)
        {
            if (player != null) customByPlayer.Remove(player.Pointer);
        }

        internal static void Clear()
        {
            // Emptying the maps means SoundOf reads vanilla tracks afresh and no player receives a
            // custom clip until it is registered again.
            customByPlayer.Clear();
            soundByProp.Clear();
            vanillaSoundByProp.Clear();
        }

        /// <summary>
        /// Keys are the native object pointers rather than the managed wrappers, so lookups match
        /// by the underlying game object.
        /// </summary>
        private static readonly Dictionary<nint, AudioClip> customByPlayer = new Dictionary<nint, AudioClip>();
        private static readonly Dictionary<nint, string> soundByProp = new Dictionary<nint, string>();
        private static readonly Dictionary<nint, string> vanillaSoundByProp = new Dictionary<nint, string>();
    }

    // ------------------------------------ gate -------------------------------------

    /// No Items.
    public class PuzzleNoItemsGate : PuzzleVanillaCopy
    {
        internal bool blindMask, oneWay = true;

        public PuzzleNoItemsGate(IntPtr ptr) : base(ptr) { }
    }

    // ------------------------------------ timer ------------------------------------

    /// The game's Timer peg, which counts down 10s by default. The copy's timers
    /// get the configured duration and its TimerAnimation is sped up to match.
    public class PuzzleTimerSpawner : PuzzleVanillaCopy
    {
        /// <summary>
        /// The game's default duration, used as the base when scaling the animation speed.
        /// </summary>
        private const float GameTime = 10f;

        private float time = GameTime;

        public PuzzleTimerSpawner(IntPtr ptr) : base(ptr) { }

        internal void ApplyTime(GameObject copy)
        {
            // Durations are floored at 0.5s. For a Time of 5, the speed factor is 10 / 5 = 2; for
            // a Time of 0, seconds is 0.5 and the factor is 20.
            float seconds = Mathf.Max(0.5f, time);
            int set = 0;
            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<PeckEffectTimer>(), true))
            {
                var timer = component != null ? component.TryCast<PeckEffectTimer>() : null;
                if (timer == null) continue;
                try { timer.duration = seconds; set++; }
                catch (Exception e) { Plugin.log.LogWarning($"[PuzzleTimerSpawner] '{name}': could not set the timer: {e.GetType().Name}: {e.Message}"); }
            }
            foreach (var component in copy.GetComponentsInChildren(Il2CppType.Of<TimerAnimation>(), true))
            {
                var animation = component != null ? component.TryCast<TimerAnimation>() : null;
                if (animation == null) continue;
                // The current speed is multiplied rather than set, so the animation keeps its own
                // base speed and is scaled relative to the ten-second default.
                try { animation.animationSpeed = animation.animationSpeed * GameTime / seconds; }
                catch (Exception) { }
            }
            // The count includes only timers whose duration was set without an exception.
            if (set == 0) Plugin.log.LogWarning($"[PuzzleTimerSpawner] '{name}': no timer found in the copy, so Time does nothing.");
        }
    }

    // ------------------------------ timer detector ---------------------------------

    /// The game's timer detector. Checked every 0.2s: raises Timer Placed, on the
    /// host, when one of the copy's homes pins a prop.
    public class PuzzleTimerGoal : PuzzleVanillaCopy
    {
        private PuzzleEvent onTimerPlaced;
        private bool hasTimer; private float nextCheck;

        public PuzzleTimerGoal(IntPtr ptr) : base(ptr) { }

        internal void Watch()
        {
            // Throttles the scan to once every 0.2s of game time.
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 0.2f;
            bool pinned = false;
            try
            {
                foreach (var home in Homes)
                    if (home != null && home.pinnedProp != null) { pinned = true; break; }
            }
            catch (Exception) { }
            // Only a change of state goes further: an unpinned-to-pinned change can fire the
            // event, and a pinned-to-unpinned change just resets hasTimer so the next pin fires
            // again. An exception while scanning counts as unpinned.
            if (pinned == hasTimer) return;
            hasTimer = pinned;
            // The state updates even on clients or with no event set, so a pin seen there will not
            // fire later without first being unpinned.
            if (pinned && onTimerPlaced != null && PuzzleSDK.IsHost) onTimerPlaced.Invoke();
        }
    }
}
