// Stand-in for the game's own world pieces the plug-in copies and drives: split-flap glyphs and peg-tile
// artwork, progress bars, validator screens, the counting machine, property blocks, localised and typed
// texts, timers, particles, audio and reverb, doors, lights, the music player and the telescope parts.
// Plain data; where the game would react to a peck, the effect keeps the state it was given.
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

public enum PegTileSet { PegTileSetA = 0, PegTileSetB = 1 }

/// <summary>Which cell of which texture shows each peg-tile image.</summary>
public class PegTileDataSet : ScriptableObject
{
    public struct Int2 { public int x, y; }

    public struct TileIndexData
    {
        public PropGroup propGroup;
        public int textureIndex, xIndex, yIndex;
    }

    public PegTileDataSet(IntPtr pointer) : base(pointer) { }

    public Il2CppStructArray<TileIndexData> indexDatas { get; set; } = new TileIndexData[0];
    public Il2CppReferenceArray<Material> materialPerTextureIndex { get; set; } = new Material[0];
    public Il2CppStructArray<Int2> sizePerTextureIndex { get; set; } = new Int2[0];
}

/// <summary>Draws one face of a peg tile.</summary>
public class PegTileRenderer : MonoBehaviour
{
    public PegTileRenderer(IntPtr pointer) : base(pointer) { }

    public PegTileDataSet pegTileDataSet { get; set; }
    public PropGroup propGroup { get; set; }
    public bool hidden { get; set; }
    /// <summary>The texture and cell last drawn, or -1 when hidden or unknown.</summary>
    public int shownTexture { get; private set; } = -1;

    public void Refresh()
    {
        shownTexture = -1;
        Renderer r = GetComponent<Renderer>();
        if (r != null) r.enabled = !hidden;
        if (hidden || pegTileDataSet == null) return;
        foreach (var entry in pegTileDataSet.indexDatas)
            if (entry.propGroup == propGroup) { shownTexture = entry.textureIndex; break; }
    }
}

/// <summary>One split-flap character: turns to the image at an index of its tile set.</summary>
public class SplitFlapGlyph : MonoBehaviour
{
    public SplitFlapGlyph(IntPtr pointer) : base(pointer) { }

    public PegTileSet tileSet { get; set; }
    public PegTileDataSet pegTileDataSet { get; set; }
    public int currentIndex { get; set; }
    public PegTileRenderer upperFlapTop { get; set; }
    public PegTileRenderer upperFlapBottom { get; set; }
    public PegTileRenderer lowerFlapTop { get; set; }
    public PegTileRenderer lowerFlapBottom { get; set; }
    public PegTileRenderer rearFlapTop { get; set; }
    public PegTileRenderer rearFlapBottom { get; set; }

    /// <summary>Index 0 is the blank tile, then the set's images 1 to 9.</summary>
    public PropGroup GetPropGroupByIndex(int index)
    {
        if (index == 0) return PropGroup.PegTileBlank;
        string set = tileSet.ToString().Substring("PegTileSet".Length);
        return index >= 1 && index <= 9 && Enum.TryParse("PegTile" + set + index, out PropGroup g) ? g : PropGroup.None;
    }

    public void SetAimIndex(int index) => SetFlaps(index, index);

    public void SetFlaps(int from, int to)
    {
        currentIndex = to;
        PropGroup group = GetPropGroupByIndex(to);
        foreach (PegTileRenderer r in new[] { upperFlapTop, upperFlapBottom, lowerFlapTop, lowerFlapBottom, rearFlapTop, rearFlapBottom })
        {
            if (r == null) continue;
            r.propGroup = group;
            r.Refresh();
        }
    }
}

/// <summary>Plays a peg tile's tune when the tile is set into the music player.</summary>
public class PegTileMusicConnector : MonoBehaviour
{
    public PegTileMusicConnector(IntPtr pointer) : base(pointer) { }

    public PropGroup propGroup { get; set; }

    public void SetPegTile(PropGroup group)
    {
        if (group == propGroup) return;
        propGroup = group;
        MusicPlayer player = GetComponentInParent<MusicPlayer>(true);
        string name = group.ToString();
        if (player == null || !name.StartsWith("PegTileA") || !int.TryParse(name.Substring(8), out int n)) return;
        player.Index = n - 1;
        player.PlayCurrent();
    }
}

/// <summary>A set of audio clips.</summary>
public class AudioAsset : ScriptableObject
{
    public AudioAsset(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<AudioClip> clips { get; set; } = new AudioClip[0];
}

/// <summary>Plays its current track when its state is pecked on.</summary>
public class MusicPlayer : PeckEffect
{
    public MusicPlayer(IntPtr pointer) : base(pointer) { }

    public AudioAsset MusicConfig { get; set; }
    public int Index { get; set; }
    public AudioSource source { get; set; }

    public void SetAsset(AudioAsset asset, int index)
    {
        MusicConfig = asset;
        Index = index;
    }

    /// <summary>Plays the clip through the player's source.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(AudioClip clip)
    {
        if (source == null || clip == null) return;
        source.clip = clip;
        source.Play();
    }

    /// <summary>Plays the current track of the asset.</summary>
    public void PlayCurrent()
    {
        var clips = MusicConfig != null ? MusicConfig.clips : null;
        Play(clips != null && Index >= 0 && Index < clips.Length ? clips[Index] : null);
    }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        if (context.state != 0) PlayCurrent();
    }
}

/// <summary>A progress bar's look, drawn through its material.</summary>
public class ProgressDisplay : MonoBehaviour
{
    public enum ProgressBarState { Standard = 0, Failure = 1, Increment = 2, Victory = 3 }

    public ProgressDisplay(IntPtr pointer) : base(pointer) { }

    public Renderer targetRenderer { get; set; }
    public Material _materialInstance { get; set; }
    public OccasionalPartner occasionalPartner { get; set; }
    public float dampedProgress { get; set; }
    public float targetProgress { get; private set; }
    public ProgressBarState state { get; private set; }

    public void DoTransition(float progress, ProgressBarState newState)
    {
        targetProgress = progress;
        state = newState;
    }

    public void SetMaterialProperties(float progress, ProgressBarState newState)
    {
        state = newState;
        if (_materialInstance == null) return;
        _materialInstance.SetFloat("_Progress", progress);
        _materialInstance.SetFloat("_State", (int)newState);
    }
}

/// <summary>The game's own updater of a progress bar.</summary>
public class OccasionalPartner : MonoBehaviour
{
    public OccasionalPartner(IntPtr pointer) : base(pointer) { }
}

/// <summary>The answer screen beside a validator.</summary>
public class ValidatorDisplay : MonoBehaviour
{
    public enum ValidatorState { Nothing = 0, Awaiting = 1, Checking = 2, Correct = 3, Incorrect = 4 }

    public ValidatorDisplay(IntPtr pointer) : base(pointer) { }

    public ValidatorState shown { get; private set; }
    public void SetDisplay(ValidatorState state) => shown = state;
}

/// <summary>The counting machine: dials set a value, the display shows it. Its dials work once it is primed.</summary>
public class CountingMachine : PeckEffect
{
    public CountingMachine(IntPtr pointer) : base(pointer) { }

    public CountingDisplay countingDisplay { get; set; }
    public int currentValue { get; set; }
    public bool primed { get; private set; }

    public void ServerPrime()
    {
        primed = true;
        foreach (CastableTarget dial in GetComponentsInChildren<CastableTarget>(true)) dial.enabled = true;
    }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        currentValue = context.state;
        if (countingDisplay != null) countingDisplay.SetValue(context.state);
    }
}

public class CountingDisplay : MonoBehaviour
{
    public CountingDisplay(IntPtr pointer) : base(pointer) { }
    public float currentValue { get; private set; }
    public void SetValue(int newValue) => currentValue = newValue;
}

/// <summary>Material values a renderer draws with, set through a property block.</summary>
public class PropertyBlockHelper : MonoBehaviour
{
    public struct ColorSetting { public string propertyName; public Color color; }
    public struct FloatSetting { public string propertyName; public float floatValue; }
    public struct VectorSetting { public string propertyName; public Vector4 vector4; }

    public PropertyBlockHelper(IntPtr pointer) : base(pointer) { }

    public Renderer targetRenderer { get; set; }
    public Il2CppSystem.Collections.Generic.List<ColorSetting> colorSettings { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<FloatSetting> floatSettings { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<VectorSetting> vectorSettings { get; set; } = new();

    /// <summary>Writes the settings into the renderer's property block.</summary>
    public void Refresh()
    {
        if (targetRenderer == null) return;
        var block = new MaterialPropertyBlock();
        targetRenderer.GetPropertyBlock(block);
        foreach (ColorSetting c in colorSettings) block.SetColor(c.propertyName, c.color);
        foreach (FloatSetting f in floatSettings) block.SetFloat(f.propertyName, f.floatValue);
        foreach (VectorSetting v in vectorSettings) block.SetVector(v.propertyName, v.vector4);
        targetRenderer.SetPropertyBlock(block);
    }
}

/// <summary>A text shown in the player's language; the raw value is what was set.</summary>
public class LocalizedText : MonoBehaviour
{
    public LocalizedText(IntPtr pointer) : base(pointer) { }

    public string rawValue { get; set; }
    public TMP_Text textElement { get; set; }

    public void Refresh() { if (textElement != null) textElement.text = rawValue; }
}

/// <summary>A sign's text that a player writes, kept in step over the network.</summary>
public class PeckEffectTextInput : PeckEffect
{
    public PeckEffectTextInput(IntPtr pointer) : base(pointer) { }

    public string networkedText { get; set; }
    public string authorIdentifier { get; set; }
    public string NetworknetworkedText { get => networkedText; set => networkedText = value; }
    public string NetworkauthorIdentifier { get => authorIdentifier; set => authorIdentifier = value; }
    public LocalizedText textField { get; set; }

    public void RefreshText()
    {
        if (textField == null) return;
        textField.rawValue = networkedText;
        textField.Refresh();
    }
}

/// <summary>Shows a timer's remaining time.</summary>
public class TimerTextController : MonoBehaviour
{
    public TimerTextController(IntPtr pointer) : base(pointer) { }
    public TMP_Text textField { get; set; }
}

public class TimerAnimation : MonoBehaviour
{
    public TimerAnimation(IntPtr pointer) : base(pointer) { }
    public float animationSpeed { get; set; } = 1f;
}

/// <summary>Counts down once its state is pecked on (to the state it runs in, where it has one), then presses its finish switch.</summary>
public class PeckEffectTimer : PeckEffect
{
    public PeckEffectTimer(IntPtr pointer) : base(pointer) { }

    public float duration { get; set; } = 1f;
    public PeckSwitch onFinish { get; set; }
    /// <summary>The state the timer runs in; -1, any state but 0.</summary>
    public int runningState { get; set; } = -1;
    [NonSerialized] private float endsAt = -1f;

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        bool runs = runningState < 0 ? context.state != 0 : context.state == runningState;
        endsAt = runs ? Time.time + duration : -1f;
    }

    private void Update()
    {
        if (endsAt < 0f || Time.time < endsAt) return;
        endsAt = -1f;
        if (onFinish != null) onFinish.Peck(null);
    }
}

/// <summary>The networked timer: runs from a peck on until its end time, then presses its finish switch.</summary>
public class PeckEffectTimerNetworked : PeckEffect
{
    public PeckEffectTimerNetworked(IntPtr pointer) : base(pointer) { }
    public bool timerActive { get; set; }
    public double endTime { get; set; }
    public float duration { get; set; } = 1f;
    public PeckSwitch onFinish { get; set; }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        timerActive = context.state != 0;
        endTime = Time.time + duration;
    }

    private void Update()
    {
        if (!timerActive || Time.time < endTime) return;
        timerActive = false;
        if (onFinish != null) onFinish.Peck(null);
    }
}

/// <summary>Plays its particle system (and sound) when its state is pecked on.</summary>
public class PeckEffectParticle : PeckEffect
{
    public PeckEffectParticle(IntPtr pointer) : base(pointer) { }

    public ParticleSystem targetParticleSystem { get; set; }
    public Transform customAudioTransform { get; set; }
    public AudioAsset sound { get; set; }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        if (context.state != 0 && targetParticleSystem != null) targetParticleSystem.Play(true);
    }
}

public class PeckEffectParticleNetworked : PeckEffectParticle
{
    public PeckEffectParticleNetworked(IntPtr pointer) : base(pointer) { }
}

/// <summary>A reference to a transform that an effect acts at.</summary>
public class PeckTransformReference : Il2CppSystem.Object
{
    public Transform customTransform { get; set; }
}

/// <summary>What switches on and off for one state.</summary>
public class PeckAudioOutcome : Il2CppSystem.Object
{
    public Il2CppReferenceArray<MonoBehaviour> turnOnBehaviours { get; set; } = new MonoBehaviour[0];
    public Il2CppReferenceArray<MonoBehaviour> turnOffBehaviours { get; set; } = new MonoBehaviour[0];
}

public class PeckEffectAudio : PeckEffect
{
    public PeckEffectAudio(IntPtr pointer) : base(pointer) { }

    public Il2CppReferenceArray<PeckAudioOutcome> outcomesPerState { get; set; } = new PeckAudioOutcome[0];

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        if (context.state < 0 || context.state >= outcomesPerState.Length || outcomesPerState[context.state] == null) return;
        foreach (MonoBehaviour b in outcomesPerState[context.state].turnOnBehaviours) if (b != null) b.enabled = true;
        foreach (MonoBehaviour b in outcomesPerState[context.state].turnOffBehaviours) if (b != null) b.enabled = false;
    }
}

/// <summary>Lobby vision turns on while its state is on.</summary>
public class PeckEffectLobbyVision : PeckEffect
{
    public PeckEffectLobbyVision(IntPtr pointer) : base(pointer) { }

    public LobbyVisionToggler toggler { get; set; }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        if (toggler != null) toggler.SetLobbyVisionActive(context.state != 0);
    }
}

/// <summary>Passes a peck on to another state.</summary>
public class PeckRelay : PeckEffect
{
    public PeckRelay(IntPtr pointer) : base(pointer) { }
    public TrackedPeckState target { get; set; }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        if (target != null && target != state && Mirror.NetworkServer.active) target.SetState(context.state);
    }
}

/// <summary>Shows the object made for the current state and hides the others, e.g. a knob's two positions.</summary>
public class PeckEffectObjects : PeckEffect
{
    public PeckEffectObjects(IntPtr pointer) : base(pointer) { }
    public Il2CppReferenceArray<GameObject> objectsPerState { get; set; } = new GameObject[0];

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        for (int i = 0; i < objectsPerState.Length; i++)
            if (objectsPerState[i] != null) objectsPerState[i].SetActive(i == context.state);
    }
}

/// <summary>A lamp of the game's houses.</summary>
public class HouseLight : PeckEffect
{
    public HouseLight(IntPtr pointer) : base(pointer) { }
    public Light lamp { get; set; }

    internal override void OnPeck(TrackedPeckState state, PeckContext context)
    {
        if (lamp != null) lamp.enabled = context.state != 0;
    }
}

public class TelescopeRotator : MonoBehaviour
{
    public TelescopeRotator(IntPtr pointer) : base(pointer) { }
}

/// <summary>A switch that only counts when others of its group are pressed at the same time.</summary>
public class SimPressSwitch : MonoBehaviour
{
    public SimPressSwitch(IntPtr pointer) : base(pointer) { }
    public TrackedPeckState pressSystem { get; set; }
    public TrackedPeckState stateSystem { get; set; }
}

/// <summary>A door that opens while its state is on (or off, when inverse).</summary>
public class LobbyDoor : PeckEffect
{
    public LobbyDoor(IntPtr pointer) : base(pointer) { }

    public bool peckAndDoorStatesAreInverse { get; set; }
    public float animationSpeed { get; set; } = 1f;
    public AudioAsset openSound { get; set; }
    public AudioAsset closeSound { get; set; }
    public AudioAsset openEndSound { get; set; }
    public AudioAsset closeEndSound { get; set; }
    public AudioAsset openLoopSound { get; set; }
    public AudioAsset closeLoopSound { get; set; }
    public PeckEffectAudio peckAudio { get; set; }
    public bool isOpen { get; private set; }

    internal override void OnPeck(TrackedPeckState state, PeckContext context) =>
        isOpen = (context.state != 0) != peckAndDoorStatesAreInverse;

    public void TestPeck0() => isOpen = peckAndDoorStatesAreInverse;
    public void TestPeck1() => isOpen = !peckAndDoorStatesAreInverse;
}

/// <summary>Blends the listener's reverb towards the zone it is in.</summary>
public class AudioDynamicReverb : MonoBehaviour
{
    public AudioDynamicReverb(IntPtr pointer) : base(pointer) { }

    public ReverbZone currentZone { get; private set; }

    public void EnterReverbZone(ReverbZone zone) => currentZone = zone;
    public void ExitReverbZone(ReverbZone zone) { if (currentZone == zone) currentZone = null; }
}

/// <summary>A room's reverb values, stored as percents; -1 keeps the listener's own.</summary>
public class ReverbZone : MonoBehaviour
{
    public ReverbZone(IntPtr pointer) : base(pointer) { }

    public int _roomSize { get; set; } = -1;
    public int _outdoorness { get; set; } = -1;
    public int _reverbTime { get; set; } = -1;
    public int _diffusion { get; set; } = -1;
    public float ReverbTime => _reverbTime / 100f;
}
