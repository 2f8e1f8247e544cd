// Stand-in for the game's players and its managers: the character with hands, input and animator, its
// networked half (held item, held switch, pose), seats (PlayerPose), the world start event, saving,
// settings, lobby vision and the password screen. Plain data and the obvious steps.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace Rewired
{
    /// <summary>A player's input: which actions are down this frame.</summary>
    public class Player
    {
        internal readonly System.Collections.Generic.HashSet<int> down = new System.Collections.Generic.HashSet<int>();
        public bool GetButton(int actionId) => down.Contains(actionId);
    }
}

public static class RewiredConsts
{
    public static class Action
    {
        public const int use = 6;
    }
}

public class PlayerCharacter : MonoBehaviour
{
    public PlayerCharacter(IntPtr pointer) : base(pointer) { }

    public PlayerHands hands { get; set; }
    public Rigidbody rb { get; set; }
    public Animator myAnimator { get; set; }
    [NonSerialized] private Rewired.Player input = new Rewired.Player();
    public Rewired.Player inputPlayer => input;
}

/// <summary>What a player holds, as the network carries it.</summary>
public class PlayerHeldInformation : Il2CppSystem.Object
{
    public enum HeldType { Nothing = 0, Prop = 1 }

    public HeldType heldType { get; set; }
    [NonSerialized] internal uint identityNetId;

    /// <summary>The held prop's identity, looked up by net id each time, as a synced identity is.</summary>
    public NetworkIdentity identity
    {
        get => identityNetId != 0 && NetworkClient.spawned.TryGetValue(identityNetId, out var i) ? i : null;
        set => identityNetId = value != null ? value.netId : 0;
    }

    public Prop GetProp() => identity != null ? identity.GetComponent<Prop>() : null;
}

/// <summary>A reference to a ticketed piece, with the action number it was taken at.</summary>
public struct ShellReferenceWithActionNumber
{
    public SeaShell.ShellReference shellReference;
    public int actionNumber;
}

public class PlayerNetworking : NetworkBehaviour
{
    public PlayerNetworking(IntPtr pointer) : base(pointer) { }

    public static int playerCount { get; internal set; }

    public PlayerCharacter playerCharacter { get; set; }
    [NonSerialized] private PlayerHeldInformation held = new PlayerHeldInformation();
    [NonSerialized] private ShellReferenceWithActionNumber switchHeld, pose;

    // Synced values: setting one runs its hook, as Mirror's generated setters do, and the host sends it on.
    public PlayerHeldInformation NetworkplayerHeldInformation
    {
        get => held;
        set { var old = held; held = value; OnSetHeld(old, value); SetDirty(); }
    }

    public ShellReferenceWithActionNumber heldSwitch
    {
        get => switchHeld;
        set { var old = switchHeld; switchHeld = value; OnSetHeldSwitch(old, value); SetDirty(); }
    }

    public ShellReferenceWithActionNumber NetworkposeReference
    {
        get => pose;
        set { var old = pose; pose = value; OnSetPose(old, value); SetDirty(); }
    }

    protected internal override void SerializeSyncVars(NetworkWriter writer)
    {
        writer.WriteInt((int)held.heldType);
        writer.WriteUInt(held.identityNetId);
        foreach (var r in new[] { switchHeld, pose })
        {
            writer.WriteUShort(r.shellReference.ticket);
            writer.WriteInt(r.actionNumber);
        }
    }

    protected internal override void DeserializeSyncVars(NetworkReader reader, bool initialState)
    {
        var newHeld = new PlayerHeldInformation { heldType = (PlayerHeldInformation.HeldType)reader.ReadInt(), identityNetId = reader.ReadUInt() };
        var refs = new ShellReferenceWithActionNumber[2];
        for (int i = 0; i < 2; i++)
            refs[i] = new ShellReferenceWithActionNumber { shellReference = new SeaShell.ShellReference(reader.ReadUShort()), actionNumber = reader.ReadInt() };
        PlayerHeldInformation oldHeld = held;
        ShellReferenceWithActionNumber oldSwitch = switchHeld, oldPose = pose;
        held = newHeld;
        switchHeld = refs[0];
        pose = refs[1];
        // Values sent again (the host marked the player changed) run their hooks too.
        if (initialState) return;
        OnSetHeld(oldHeld, newHeld);
        OnSetHeldSwitch(oldSwitch, refs[0]);
        OnSetPose(oldPose, refs[1]);
    }

    private static T Ticketed<T>(ShellReferenceWithActionNumber reference) where T : class =>
        !reference.shellReference.isEmpty && LobbyNetworking.TicketOffice.instance != null
        && LobbyNetworking.TicketOffice.instance.tickets.TryGetValue(reference.shellReference.ticket, out var t) ? t as T : null;

    /// <summary>The player pressed use while holding something: the held prop's use switch is pecked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CmdDudUseHeld()
    {
        Prop held = playerCharacter != null && playerCharacter.hands != null ? playerCharacter.hands.heldProp : null;
        if (held != null && held.useHeldSwitch != null) held.useHeldSwitch.Peck(playerCharacter);
    }

    /// <summary>The held item changed: the character shows it in hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSetHeld(PlayerHeldInformation oldValue, PlayerHeldInformation newValue)
    {
        Prop before = oldValue?.GetProp(), prop = newValue?.GetProp();
        if (before != null && before != prop && before.exclusiveHolder == playerCharacter) before.SetLoose();
        if (prop != null && playerCharacter != null) prop.SetHeld(playerCharacter);
    }

    /// <summary>The held switch changed: the switch shows who holds it.</summary>
    public void OnSetHeldSwitch(ShellReferenceWithActionNumber oldValue, ShellReferenceWithActionNumber newValue)
    {
        PeckSwitch before = Ticketed<PeckSwitch>(oldValue), now = Ticketed<PeckSwitch>(newValue);
        if (before != null && before.playerHoldingThis == playerCharacter) before.playerHoldingThis = null;
        if (now != null) now.playerHoldingThis = playerCharacter;
    }

    /// <summary>The pose changed: the player leaves the old pose and takes the new one.</summary>
    public void OnSetPose(ShellReferenceWithActionNumber oldValue, ShellReferenceWithActionNumber newValue)
    {
        PlayerPose before = Ticketed<PlayerPose>(oldValue), now = Ticketed<PlayerPose>(newValue);
        if (before != null && before.occupant == playerCharacter) before.occupant = null;
        if (now != null) now.occupant = playerCharacter;
    }
}

/// <summary>A place a player sits or stands in a set pose.</summary>
public class PlayerPose : MonoBehaviour, LobbyNetworking.ITicketed
{
    public PlayerPose(IntPtr pointer) : base(pointer) { }

    public ushort ticket { get; set; }
    public SeaShell.ShellReference shellReference { get; set; }
    public PlayerCharacter occupant { get; set; }
    public PlayerCharacter chosenPlayer { get; set; }
    public PeckSwitch onEnterSwitch { get; set; }
    public PeckSwitch onExitSwitch { get; set; }
    public PeckSwitch onEnterAction { get; set; }
    public TrackedPeckState directSystemControl { get; set; }
    public int animatorPoseId { get; set; }
    public Vector3 cameraOffset { get; set; }
    public Vector3 localBumOffset { get; set; }
}

/// <summary>A radio's voice, which goes silent in a dead zone.</summary>
public class RadioVoiceAssigner : MonoBehaviour
{
    public RadioVoiceAssigner(IntPtr pointer) : base(pointer) { }
    public bool isInDeadZone { get; private set; }
    public void SetIsInDeadZone(bool value) => isInDeadZone = value;
}

public static class WorldManager
{
    /// <summary>Raised when the game's world has started.</summary>
    public static Il2CppSystem.Action OnWorldManagerStart;
}

/// <summary>One save of the game.</summary>
public class SaveData : Il2CppSystem.Object
{
    public string filenameUid { get; set; }
}

public class SaveManager : MonoBehaviour
{
    public SaveManager(IntPtr pointer) : base(pointer) { }

    public static SaveManager instance { get; private set; }
    public SaveData currentData { get; set; }
    public string folder { get; set; }

    private void Awake() => instance = this;

    private string FileOf(SaveData data) => System.IO.Path.Combine(folder, data.filenameUid + ".sav");

    /// <summary>Writes the current save to its file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteCurrentSaveData()
    {
        if (currentData == null) return;
        System.IO.Directory.CreateDirectory(folder);
        System.IO.File.WriteAllText(FileOf(currentData), "saved " + DateTime.UtcNow.ToString("o"));
    }

    /// <summary>Deletes a save's file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Delete(SaveData data)
    {
        if (data != null && System.IO.File.Exists(FileOf(data))) System.IO.File.Delete(FileOf(data));
    }
}

public class SettingsWardrobe : MonoBehaviour
{
    public SettingsWardrobe(IntPtr pointer) : base(pointer) { }

    public int masterVolume { get; private set; } = 10;
    public int sfxVolume { get; private set; } = 10;

    /// <summary>A slider step, 0 to 10, as a volume from 0 to 1.</summary>
    public static float GetNormalizedVolume(int value) => Mathf.Clamp01(value / 10f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyVolume(int value) => masterVolume = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyVolumeSfx(int value) => sfxVolume = value;
}

public class PostProcessingManager : MonoBehaviour
{
    public PostProcessingManager(IntPtr pointer) : base(pointer) { }
    public static PostProcessingManager instance { get; private set; }
    public UnityEngine.Rendering.Volume lobbyVisionPPVolume { get; set; }
    private void Awake() => instance = this;
}

/// <summary>Turns lobby vision (the telescope filter) on and off.</summary>
public class LobbyVisionToggler : MonoBehaviour
{
    public LobbyVisionToggler(IntPtr pointer) : base(pointer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyVisionActive(bool active)
    {
        var manager = PostProcessingManager.instance;
        if (manager != null && manager.lobbyVisionPPVolume != null)
        {
            manager.lobbyVisionPPVolume.gameObject.SetActive(active);
            manager.lobbyVisionPPVolume.weight = active ? 1f : 0f;
        }
    }
}

/// <summary>Shows the layout for the lobby's player count.</summary>
public class PlayerCountSwapper : MonoBehaviour
{
    public enum PlayerCount { Unset = 0, Two = 2, Three = 3, Four = 4 }

    public PlayerCountSwapper(IntPtr pointer) : base(pointer) { }

    public static PlayerCount playerCount { get; set; }
    public GameObject target2 { get; set; }
    public GameObject target3 { get; set; }
    public GameObject target4 { get; set; }
}

/// <summary>The screen where a joining player types the lobby's password.</summary>
public class PasswordMenu : MonoBehaviour
{
    public PasswordMenu(IntPtr pointer) : base(pointer) { }

    public TMPro.TMP_InputField passwordField { get; set; }
    [NonSerialized] internal string expected;
    [NonSerialized] internal Action confirmed, cancelled;

    /// <summary>Shows the screen for a lobby with this password.</summary>
    internal void Ask(string password, Action onConfirmed, Action onCancelled)
    {
        expected = password;
        confirmed = onConfirmed;
        cancelled = onCancelled;
        gameObject.SetActive(true);
    }

    /// <summary>The player confirms what is typed in the field: the right password goes on, a wrong one stays here.</summary>
    internal bool Confirm()
    {
        if (passwordField.text != expected) return false;
        gameObject.SetActive(false);
        confirmed?.Invoke();
        return true;
    }

    public void Cancel()
    {
        gameObject.SetActive(false);
        cancelled?.Invoke();
    }
}

/// <summary>What the player chose to do: click a target, hold a switch, take or put down a prop, sit.</summary>
public class PlayerDecisions : MonoBehaviour
{
    public PlayerDecisions(IntPtr pointer) : base(pointer) { }

    private PlayerCharacter Me => GetComponent<PlayerCharacter>();
    private PlayerNetworking Net => GetComponent<PlayerNetworking>();

    private static ShellReferenceWithActionNumber Reference(ushort ticket) =>
        new ShellReferenceWithActionNumber { shellReference = new SeaShell.ShellReference(ticket), actionNumber = Time.frameCount };

    /// <summary>A click: the first outcome that applies; a target with none pecks its own switch; a switched-off target does nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseCastableTarget(CastableTarget castableTarget)
    {
        PlayerCharacter me = Me;
        if (!castableTarget.enabled) return;
        if (castableTarget.outcomes.Length == 0)
        {
            castableTarget.GetComponent<PeckSwitch>()?.Peck(me);
            return;
        }
        foreach (CastableOutcome outcome in castableTarget.outcomes)
        {
            if (outcome == null || !outcome.MatchesConditions(me)) continue;
            if (outcome.propHome != null) PutIn(outcome.propHome);
            else if (outcome.peckSwitch != null) outcome.peckSwitch.Peck(me);
            else if (outcome.playerPose != null) Sit(outcome.playerPose);
            return;
        }
    }

    /// <summary>Holds the switch down: it pecks its state, and shows this player holding it.</summary>
    public void HoldSwitch(PeckSwitch sw)
    {
        ReleaseSwitch();
        Net.heldSwitch = Reference(sw.ticket);
        sw.Peck(Me);
    }

    /// <summary>Lets go of the held switch; a switch that set a specific state sets it back to 0.</summary>
    public void ReleaseSwitch()
    {
        PeckSwitch sw = LobbyNetworking.TicketOffice.instance.tickets.TryGetValue(Net.heldSwitch.shellReference.ticket, out var t) ? t as PeckSwitch : null;
        Net.heldSwitch = default;
        if (sw != null && sw.stateMode == PeckSwitch.StateMode.SpecificState && sw.trackedStateSystem != null && Mirror.NetworkServer.active)
            sw.trackedStateSystem.SetState(0, GetComponent<Mirror.NetworkIdentity>());
    }

    public void PickUp(Prop prop)
    {
        Drop();
        Mirror.NetworkIdentity identity = prop.GetComponent<Mirror.NetworkIdentity>();
        if (identity != null && identity.netId != 0) Net.NetworkplayerHeldInformation = new PlayerHeldInformation { heldType = PlayerHeldInformation.HeldType.Prop, identity = identity };
        else prop.SetHeld(Me);
    }

    /// <summary>Puts the held prop down in front of the player.</summary>
    public void Drop()
    {
        Prop prop = Me.hands.heldProp;
        Net.NetworkplayerHeldInformation = new PlayerHeldInformation();
        if (prop == null) return;
        prop.SetLoose();
        prop.transform.position = transform.position + transform.forward + Vector3.up;
    }

    /// <summary>Puts the held prop into the home, when the home takes it.</summary>
    public bool PutIn(PropHome home)
    {
        Prop prop = Me.hands.heldProp;
        if (prop == null || !home.IsSafeToPlace(prop)) return false;
        Net.NetworkplayerHeldInformation = new PlayerHeldInformation();
        prop.ServerSetPinned(home);
        return home.pinnedProp == prop;
    }

    public void Sit(PlayerPose pose)
    {
        Net.NetworkposeReference = Reference(pose.ticket);
        pose.onEnterSwitch?.Peck(Me);
    }

    public void Stand()
    {
        PlayerPose pose = LobbyNetworking.TicketOffice.instance.tickets.TryGetValue(Net.NetworkposeReference.shellReference.ticket, out var t) ? t as PlayerPose : null;
        Net.NetworkposeReference = default;
        pose?.onExitSwitch?.Peck(Me);
    }
}
