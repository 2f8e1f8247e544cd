// Stand-in for the game's networked state machinery: tickets (LobbyNetworking.TicketOffice, ITicketed),
// shell references (SeaShell), TrackedPeckState with its peck contexts, the switches that peck it, and
// the peck effects that react. Plain behaviour: SetState moves the context (action number + 1, state) and
// calls DoPeck; on the host an announced peck goes to every client, which finds the ticket in the
// ticket office and calls DoPeck(ctx, false).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;

namespace SeaShell
{
    public struct ShellReference
    {
        public ushort ticket;
        public ShellReference(ushort ticket) { this.ticket = ticket; }
        public bool isEmpty => ticket == 0;
    }
}

namespace LobbyNetworking
{
    /// <summary>Something the ticket office can find by its number.</summary>
    public interface ITicketed
    {
        ushort ticket { get; set; }
        IntPtr Pointer { get; }
        T TryCast<T>() where T : class => this as T;
    }

    /// <summary>Every networked piece of the world, by ticket; peck messages are routed through it.</summary>
    public class TicketOffice : MonoBehaviour
    {
        public TicketOffice(IntPtr pointer) : base(pointer) { }

        public static TicketOffice instance { get; private set; }
        [NonSerialized] private Il2CppSystem.Collections.Generic.Dictionary<ushort, ITicketed> table = new();
        public Il2CppSystem.Collections.Generic.Dictionary<ushort, ITicketed> tickets => table;

        internal const ushort PeckMessage = 20;

        private void Awake()
        {
            instance = this;
            NetworkClient.handlers[PeckMessage] = new NetworkMessageDelegate((conn, reader, channel) =>
            {
                ushort ticket = reader.ReadUShort();
                var ctx = new PeckContext { actionNumber = reader.ReadInt(), state = reader.ReadInt() };
                uint holder = reader.ReadUInt();
                if (holder != 0 && NetworkClient.spawned.TryGetValue(holder, out NetworkIdentity who)) ctx.playerIdentity = who;
                if (!NetworkServer.active && table.TryGetValue(ticket, out ITicketed target) && target is TrackedPeckState state)
                    state.DoPeck(ctx, false);
            });
        }

        /// <summary>Sends a peck to every client.</summary>
        internal static void Announce(ushort ticket, PeckContext ctx)
        {
            var w = new NetworkWriter();
            w.WriteUShort(PeckMessage);
            w.WriteUShort(ticket);
            w.WriteInt(ctx.actionNumber);
            w.WriteInt(ctx.state);
            w.WriteUInt(ctx.playerIdentity != null ? ctx.playerIdentity.netId : 0u);
            NetworkServer.SendToReady(w.ToArraySegment());
        }

        /// <summary>Registers every ticketed piece of the world; the world calls it when it has loaded.</summary>
        public static void RegisterAll()
        {
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<MonoBehaviour>()))
                if (o is ITicketed t && o is Component c && c.gameObject.scene.IsValid() && t.ticket != 0)
                    instance.table[t.ticket] = t;
        }
    }
}

public struct PeckContext
{
    public int actionNumber;
    public int state;
    public NetworkIdentity playerIdentity;
}

public enum SavableSystem { NONE = 0, SAVE = 1 }

/// <summary>A link from a state to something that reacts to it.</summary>
public class PeckSystemReference : Il2CppSystem.Object
{
    public MonoBehaviour target { get; set; }
}

public class TrackedPeckState : MonoBehaviour, LobbyNetworking.ITicketed
{
    public TrackedPeckState(IntPtr pointer) : base(pointer) { }

    public ushort ticket { get; set; }
    public SeaShell.ShellReference shellReference { get; set; }
    public Il2CppSystem.Collections.Generic.List<PeckSystemReference> systemRefences { get; set; } = new();
    public SavableSystem savableSystem { get; set; }
    public string saveIdentity { get; set; }
    public bool hasInitialState { get; set; }
    public int initialState { get; set; }
    public bool ignoreStateRepeats { get; set; }
    public PeckContext currentPeckContext { get; set; }
    public PeckContext peckContextForPrediction { get; set; }
    public bool _firedOnce { get; set; }

    private void Awake()
    {
        if (hasInitialState) currentPeckContext = peckContextForPrediction = new PeckContext { state = initialState };
    }

    /// <summary>The host moves the state on: a new action number, the state, then the peck for everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(int state) => SetState(state, null);

    internal void SetState(int state, NetworkIdentity by)
    {
        if (ignoreStateRepeats && currentPeckContext.state == state) return;
        DoPeck(new PeckContext { actionNumber = currentPeckContext.actionNumber + 1, state = state, playerIdentity = by }, true);
    }

    /// <summary>Takes the context as current and lets everything linked to this state react.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPeck(PeckContext context, bool announce)
    {
        currentPeckContext = context;
        peckContextForPrediction = context;
        _firedOnce = true;
        foreach (PeckEffect effect in GetComponents<PeckEffect>()) effect.OnPeck(this, context);
        if (systemRefences != null)
            foreach (PeckSystemReference link in systemRefences)
                if (link?.target is PeckEffect effect && effect.gameObject != gameObject) effect.OnPeck(this, context);
        if (announce && NetworkServer.active) LobbyNetworking.TicketOffice.Announce(ticket, context);
    }
}

/// <summary>A piece a player presses or holds; it pecks its state.</summary>
public class PeckSwitch : MonoBehaviour, LobbyNetworking.ITicketed
{
    public PeckSwitch(IntPtr pointer) : base(pointer) { }

    public enum StateMode { Toggle = 0, SpecificState = 1, Increment = 2 }

    public ushort ticket { get; set; }
    public bool useTicket { get; set; }
    public SeaShell.ShellReference shellReference { get; set; }
    public TrackedPeckState trackedStateSystem { get; set; }
    public StateMode stateMode { get; set; }
    public int specificState { get; set; }
    public int stateCount { get; set; } = 2;
    public PlayerCharacter playerHoldingThis { get; set; }

    /// <summary>What a press does to the state, by the switch's mode.</summary>
    public void Peck(PlayerCharacter by)
    {
        TrackedPeckState state = trackedStateSystem;
        if (state == null || !NetworkServer.active) return;
        int now = state.currentPeckContext.state;
        int next = stateMode switch
        {
            StateMode.SpecificState => specificState,
            StateMode.Increment => (now + 1) % Math.Max(1, stateCount),
            _ => now == 0 ? 1 : 0,
        };
        state.SetState(next, by != null ? by.GetComponent<NetworkIdentity>() : null);
    }
}

/// <summary>Something that reacts when a state it is linked to is pecked.</summary>
public class PeckEffect : MonoBehaviour
{
    public PeckEffect(IntPtr pointer) : base(pointer) { }
    internal virtual void OnPeck(TrackedPeckState state, PeckContext context) { }
}
