using System;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Mirror;

namespace BigPuzzleSDK
{
    /// <summary>A sound peg: pulled, it plays its sound. Put it on a copy of the gameplay peg; its
    /// sound is either one of the game's tracks or a custom clip.</summary>
    public class PuzzleSoundPeg : PuzzleVanillaCopy
    {
        internal PuzzleSoundTrack sound;
        internal AudioClip customClip;

        public PuzzleSoundPeg(IntPtr ptr) : base(ptr) { }
        internal PuzzleSoundTrack Sound { [HideFromIl2Cpp] get { return sound; } }
    }

    /// <summary>A sound receiver: plays the sound of the peg last pulled for it, on every player.</summary>
    public class PuzzleSoundPegAnswer : PuzzleVanillaCopy
    {
        // Only the host pushes track changes. Synced value 0 = silent, otherwise sound code + 1
        // (codes below 10 = the game's tile tracks, 10+ = a custom clip).
        private PegTileMusicConnector connector;
        private MusicPlayer player;
        private SyncedValue sync;
        private readonly System.Collections.Generic.List<AudioSource> sources
            = new System.Collections.Generic.List<AudioSource>();
        private int current = -1;               // code playing now; -1 = silent
        private bool wasCustom;

        public PuzzleSoundPegAnswer(IntPtr ptr) : base(ptr) { }
        internal bool Ready { get { return sync == null || sync.Ready; } }

        /// <summary>"sound_N" of the playing track (the game's tracks by number; a custom clip by its own name);
        /// "" while silent.</summary>
        public string CurrentSound
        {
            get
            {
                if (current < 0) return "";
                if (current < 10) return "sound_" + (current + 1);
                var clip = ClipFor(current);
                return clip != null ? "sound_" + clip.name : "";
            }
        }

        // The custom clips the room's own pegs use, sorted by name, so codes match on every player.
        private System.Collections.Generic.List<AudioClip> Clips
        {
            get
            {
                // Pegs are grouped by their scene root, so each room numbers only its own clips.
                int room = transform.root.GetInstanceID();
                var clips = new System.Collections.Generic.List<AudioClip>();
                foreach (var p in PuzzleVanillaCopy.all)
                {
                    var peg = p as PuzzleSoundPeg;
                    if (peg == null || peg.transform.root.GetInstanceID() != room || peg.customClip == null) continue;
                    // A clip shared by several pegs gets one code.
                    if (clips.Contains(peg.customClip)) continue;
                    clips.Add(peg.customClip);
                }
                // Ordinal name sort gives every player the same index for a clip regardless of
                // registration order.
                clips.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                return clips;
            }
        }
        // Codes 10+ = a room peg's custom clip (its position among that room's custom clips).
        private AudioClip ClipFor(int code)
        {
            var clips = Clips;
            int i = code - 10;
            return i >= 0 && i < clips.Count ? clips[i] : null;
        }

        internal void SetupSound(GameObject copy)
        {
            connector = copy.GetComponentInChildren(Il2CppType.Of<PegTileMusicConnector>(), true)?.TryCast<PegTileMusicConnector>();
            player = copy.GetComponentInChildren(Il2CppType.Of<MusicPlayer>(), true)?.TryCast<MusicPlayer>();
            // Collect the clip players and keep them muted until a sound is played.
            foreach (var c in copy.GetComponentsInChildren(Il2CppType.Of<AudioSource>(), true))
            {
                var s = c != null ? c.TryCast<AudioSource>() : null;
                // Muted from the start so the receiver stays silent until a peg is played.
                if (s != null) { sources.Add(s); s.mute = true; }
            }
            sync = new SyncedValue(transform, "sound " + name, false, false);
        }

        internal void StartSound()
        {
            if (sync == null) return;
            // The synced value is code + 1, so 0 arrives as -1 and silences.
            sync.onChanged = v => Apply(v - 1);
            sync.Register();
        }

        /// <summary>Host: plays <paramref name="peg"/>'s sound here and pushes it to everyone.</summary>
        internal void PlayPeg(PuzzleSoundPeg peg)
        {
            if (!PuzzleSDK.IsHost || peg == null) return;
            int code = (int)peg.Sound;
            if (peg.customClip != null)
            {
                int i = Clips.IndexOf(peg.customClip);
                // A custom clip not found in this room's list keeps the peg's track code instead.
                if (i >= 0) code = 10 + i;
            }
            Apply(code);
            // Applied locally first, then pushed as code + 1 so 0 stays reserved for silence.
            if (sync != null) sync.Push(code + 1);
        }

        // Silences the receiver. Host only.
        internal void Silence()
        {
            if (!PuzzleSDK.IsHost) return;
            Apply(-1);
            if (sync != null) sync.Push(0);
        }

        private void Apply(int code)
        {
            if (code < 0)
            {
                current = -1;
                foreach (var s in sources) { try { s.mute = true; } catch (Exception) { } }
                return;
            }
            Play(code);
            // Switch the clip player(s) on.
            foreach (var s in sources) { try { s.mute = false; } catch (Exception) { } }
        }

        private void Play(int code)
        {
            bool wasCustomTrack = wasCustom;
            current = code;
            // Remembered so the next game track knows a custom clip was loaded and must restore
            // the game's asset.
            wasCustom = code >= 10;
            try
            {
                if (code < 10)
                {
                    SoundPegAudio.Unset(player);
                    // Codes clamp to 0-8, so codes 9 and above map to PegTileA9.
                    var next = (PropGroup)System.Enum.Parse(typeof(PropGroup), "PegTileA" + (Mathf.Clamp(code, 0, 8) + 1));
                    if (connector != null)
                    {
                        if (wasCustomTrack)
                        {
                            // Sets the connector to a tile different from the target so SetPegTile
                            // doesn't skip the switch after a custom clip.
                            var current = (PropGroup)System.Enum.Parse(typeof(PropGroup), "PegTileA" + (code == 0 ? 2 : 1));
                            connector.propGroup = current;   // it skips the switch when this matches
                        }
                        connector.SetPegTile(next);
                    }
                    // After a custom clip, the player reloads the game's track: its Index + asset.
                    if (wasCustomTrack && player != null)
                    {
                        try { player.Index = Mathf.Clamp(code, 0, 8); }
                        catch (Exception) { }
                        try { var asset = player.MusicConfig; if (asset != null) player.SetAsset(asset, Mathf.Clamp(code, 0, 8)); }
                        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleSoundPegAnswer] '{name}' could not reload the game's track: {e.GetType().Name}: {e.Message}"); }
                    }
                }
                else
                {
                    var clip = ClipFor(code);
                    // A clip index no longer in this room's list leaves the previous sound
                    // playing.
                    if (clip == null || player == null) return;
                    SoundPegAudio.Set(player, clip);
                    player.Play(clip);
                }
            }
            catch (Exception e) { Plugin.log.LogWarning($"[PuzzleSoundPegAnswer] '{name}' could not change its sound: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
