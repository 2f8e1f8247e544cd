// Stand-in for the game's props and homes: a Prop is an item a player can hold, pin into a PropHome, or
// leave loose; CastableTarget is what a player aims at, with the outcomes a click can have. Plain data
// and the obvious moves (pin, unpin, hold, loose).
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum PropGroup
{
    None = 0, Idol, BeltItems, PackItems, GoesInBackpack, GoesInHolster, Gourd, PegTile,
    PegTileBlank,
    PegTileA1, PegTileA2, PegTileA3, PegTileA4, PegTileA5, PegTileA6, PegTileA7, PegTileA8, PegTileA9,
    PegTileB1, PegTileB2, PegTileB3, PegTileB4, PegTileB5, PegTileB6, PegTileB7, PegTileB8, PegTileB9,
    WallHook, PackHanger,
}

public enum SaveableHomeName { NONE = 0 }

/// <summary>An extra home kind a prop may go into, with how it sits there.</summary>
public struct PropCustomHome
{
    public PropGroup propGroup;
    public Quaternion rotation;
}

/// <summary>The sounds a prop makes.</summary>
public class PropAudioReferences : ScriptableObject
{
    public PropAudioReferences(IntPtr pointer) : base(pointer) { }
}

public class Prop : MonoBehaviour
{
    public Prop(IntPtr pointer) : base(pointer) { }

    public static Il2CppSystem.Collections.Generic.List<Prop> allProps { get; } = new();

    public Rigidbody rb { get; set; }
    public Transform kernal { get; set; }
    public Transform originalParent { get; set; }
    public PropHome startHome { get; set; }
    public PropHome currentHome { get; set; }
    public PlayerCharacter exclusiveHolder { get; set; }
    public bool _isInInventory { get; set; }
    public bool isInInventory => _isInInventory;
    public bool _collidersAreHeld { get; set; }
    public bool canSaveHomeWithGuid { get; set; }
    public string savablePropGuid { get; set; }
    public SeaShell.ShellReference propHomeShellReference { get; set; }
    public Il2CppSystem.Collections.Generic.List<PropGroup> propGroups { get; set; } = new();
    public Il2CppStructArray<PropCustomHome> customHomes { get; set; } = new PropCustomHome[0];
    public PropAudioReferences propAudio { get; set; }
    public PeckSwitch useHeldSwitch { get; set; }

    private void OnEnable() { if (!allProps.Contains(this)) allProps.Add(this); }
    private void OnDestroy() => allProps.Remove(this);

    /// <summary>The server puts the prop into the home and pins it there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerSetPinned(PropHome propHome) => PlaceIn(propHome);

    /// <summary>A client places the prop before the server confirms.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PredictivelyPlaceInHome(PropHome propHome) => PlaceIn(propHome);

    private void PlaceIn(PropHome propHome)
    {
        if (propHome == null) return;
        if (exclusiveHolder != null) exclusiveHolder.hands.heldProp = null;
        ServerSetUnpinned();
        exclusiveHolder = null;
        _collidersAreHeld = false;
        currentHome = propHome;
        propHome.pinnedProp = this;
        propHomeShellReference = propHome.shellReference;
        transform.SetParent(propHome.transform, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        if (rb != null) rb.isKinematic = true;
    }

    public void ServerSetUnpinned()
    {
        PropHome home = currentHome;
        if (home == null) return;
        currentHome = null;
        if (home.pinnedProp == this) home.pinnedProp = null;
        propHomeShellReference = default;
    }

    /// <summary>Off any home and out of any hand, lying where it is.</summary>
    public void SetLoose()
    {
        ServerSetUnpinned();
        if (exclusiveHolder != null && exclusiveHolder.hands.heldProp == this) exclusiveHolder.hands.heldProp = null;
        exclusiveHolder = null;
        _collidersAreHeld = false;
        Vector3 at = transform.position;
        transform.SetParent(null, true);
        transform.position = at;
        if (rb != null) rb.isKinematic = false;
    }

    /// <summary>In the character's hand.</summary>
    public void SetHeld(PlayerCharacter character)
    {
        ServerSetUnpinned();
        exclusiveHolder = character;
        _collidersAreHeld = true;
        character.hands.heldProp = this;
        transform.SetParent(character.hands.transform, false);
        transform.localPosition = Vector3.zero;
        if (rb != null) rb.isKinematic = true;
    }
}

public class PropHome : MonoBehaviour, LobbyNetworking.ITicketed
{
    public PropHome(IntPtr pointer) : base(pointer) { }

    public static Il2CppSystem.Collections.Generic.List<PropHome> allPropHomes { get; } = new();

    public ushort _ticket_k__BackingField { get; set; }
    public ushort ticket { get => _ticket_k__BackingField; set => _ticket_k__BackingField = value; }
    public SeaShell.ShellReference shellReference { get; set; }
    public PropGroup pinGroup { get; set; }
    public Prop pinnedProp { get; set; }
    public bool isInventory { get; set; }
    public bool keepSavedWhenLeavingHome { get; set; }
    public PlayerCharacter parentCharacter { get; set; }
    public SaveableHomeName saveableHomeName { get; set; }

    private void OnEnable() { if (!allPropHomes.Contains(this)) allPropHomes.Add(this); }
    private void OnDestroy() => allPropHomes.Remove(this);

    /// <summary>Whether the prop may go in: the home is free and takes the prop's group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSafeToPlace(Prop prop)
    {
        if (prop == null || (pinnedProp != null && pinnedProp != prop)) return false;
        if (pinGroup == PropGroup.None) return true;
        if (prop.propGroups.Contains(pinGroup)) return true;
        foreach (PropCustomHome h in prop.customHomes) if (h.propGroup == pinGroup) return true;
        return false;
    }
}

/// <summary>One thing a click on a target can do.</summary>
public class CastableOutcome : Il2CppSystem.Object
{
    public PropHome propHome { get; set; }
    public PeckSwitch peckSwitch { get; set; }
    public PlayerPose playerPose { get; set; }
    /// <summary>The game's rule for a no-items turnstile: a player holding an item is not let through.</summary>
    public bool emptyHandsOnly { get; set; }

    /// <summary>Whether the outcome applies for this player now: a home needs a prop that may go in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MatchesConditions(PlayerCharacter playerCharacter)
    {
        Prop held = playerCharacter != null && playerCharacter.hands != null ? playerCharacter.hands.heldProp : null;
        if (emptyHandsOnly && held != null) return false;
        if (propHome != null) return held != null && propHome.IsSafeToPlace(held);
        return peckSwitch != null || playerPose != null;
    }
}

/// <summary>What a player aims at and clicks.</summary>
public class CastableTarget : MonoBehaviour
{
    public CastableTarget(IntPtr pointer) : base(pointer) { }

    public Transform customCrosshairPoint { get; set; }
    public Il2CppReferenceArray<CastableOutcome> outcomes { get; set; } = new CastableOutcome[0];
}

public class PlayerHands : MonoBehaviour
{
    public PlayerHands(IntPtr pointer) : base(pointer) { }
    public Prop heldProp { get; set; }
}

/// <summary>Where items put back into the world appear.</summary>
public class InventorySpawn : MonoBehaviour
{
    public InventorySpawn(IntPtr pointer) : base(pointer) { }
    public Vector3 GetNextSpawnPosition() => transform.position;
}

/// <summary>Marks a gourd that is a reward.</summary>
public class RewardGourd : MonoBehaviour
{
    public RewardGourd(IntPtr pointer) : base(pointer) { }
}

/// <summary>Shows a coordinate on a sign.</summary>
public class CoordinatesHelper : MonoBehaviour
{
    public CoordinatesHelper(IntPtr pointer) : base(pointer) { }
}
