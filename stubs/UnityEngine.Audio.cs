// Stand-in for UnityEngine's audio, particles and animation: AudioSource, AudioClip, AudioMixerGroup,
// ParticleSystem and Animator. Nothing is heard or drawn: a source holds the clip it plays and where it is
// in it (by the frame clock), a particle system whether it is playing, an animator its parameters.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        public AudioClip(IntPtr pointer) : base(pointer) { }

        public float length { get; internal set; }
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        /// <summary>The clip's data is in memory already; loading is immediate.</summary>
        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        [NonSerialized] private bool playing;
        [NonSerialized] private float startedAt, startOffset;
        [NonSerialized] internal AudioClip playedClip;

        public AudioSource(IntPtr pointer) : base(pointer) { }

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Seconds into the clip: where it started plus the time since, at the source's pitch.</summary>
        public float time
        {
            get
            {
                if (!playing) return startOffset;
                float t = startOffset + (Time.time - startedAt) * pitch;
                float len = playedClip != null ? playedClip.length : 0f;
                return loop && len > 0f ? t % len : Math.Min(t, len);
            }
            set
            {
                startOffset = value;
                startedAt = Time.time;
            }
        }

        /// <summary>Playing until a clip that does not loop has run to its end.</summary>
        public bool isPlaying
        {
            get
            {
                if (playing && !loop && playedClip != null && startOffset + (Time.time - startedAt) * pitch >= playedClip.length)
                    Stop();
                return playing;
            }
        }

        /// <summary>Starts the clip from the top; a disabled source or one with no clip plays nothing, as in Unity.</summary>
        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            playedClip = clip;
            playing = true;
            startOffset = 0f;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
            startOffset = 0f;
        }

        private void OnEnable() { if (playOnAwake) Play(); }
        private void OnDisable() => Stop();
    }

    public sealed class ParticleSystem : Component
    {
        private float m_Duration = 5f;
        private bool m_Looping = true;
        private float m_StartLifetime = 5f;
        private MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        [NonSerialized] private bool played;
        [NonSerialized] private float playedAt;

        public ParticleSystem(IntPtr pointer) : base(pointer) { }

        public MainModule main => new MainModule(this);

        /// <summary>Emitting: played, and either looping or within its duration.</summary>
        public bool isPlaying => played && (m_Looping || Time.time < playedAt + m_Duration);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                ps.played = true;
                ps.playedAt = Time.time;
            }
        }

        /// <summary>Emitting, or with particles left from the last emission (their lifetime after it ends).</summary>
        public bool IsAlive(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
                if (ps.isPlaying || (ps.played && Time.time < ps.playedAt + ps.m_Duration + ps.m_StartLifetime)) return true;
            return false;
        }

        private IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        /// <summary>A view onto the system's main settings, as in Unity: writes go to the system.</summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public MinMaxGradient startColor
            {
                get => system.m_StartColor;
                set => system.m_StartColor = value;
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; }
            public Color color { get; set; }
        }
    }

    public struct AnimatorStateInfo
    {
        internal AnimatorStateInfo(int shortNameHash) { this.shortNameHash = shortNameHash; }
        public int shortNameHash { get; }
    }

    /// <summary>An animator's parameters and, per layer, the state it is in; no state machine runs.</summary>
    public sealed class Animator : Behaviour
    {
        /// <summary>One layer: the state it is in and whether it is moving to another.</summary>
        internal struct Layer { public int stateHash; public bool inTransition; }

        internal Layer[] m_Layers = new Layer[0];
        [NonSerialized] internal readonly Dictionary<string, int> integers = new Dictionary<string, int>();
        [NonSerialized] internal readonly HashSet<string> triggers = new HashSet<string>();

        public Animator(IntPtr pointer) : base(pointer) { }

        public int layerCount => m_Layers.Length;
        public void SetInteger(string name, int value) => integers[name] = value;
        public void SetTrigger(string name) => triggers.Add(name);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(m_Layers[layerIndex].stateHash);
        public bool IsInTransition(int layerIndex) => m_Layers[layerIndex].inTransition;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup(IntPtr pointer) : base(pointer) { }
    }
}
