using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Fields;
using Rewired;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Makes a player's use button reach the item, on every machine.
/// </summary>
/// The button goes through the player's networking component, and only the host runs what it does: a puzzle item on
/// another machine would never be told the player used it, and nothing would look as though he had. So the player's
/// use is patched, a puzzle item's name is read off what he is holding, and the announcement is sent on; letting go
/// is noticed in <see cref="Tick"/>, because Rewired reports the button rather than the player's gear.
internal static class ItemUse
{
    /// <summary>The item the local player is holding down the use button on, while he holds it down.</summary>
    private static PuzzleItem pressing;

    /// <summary>The ID of <see cref="pressing"/>, kept so the release is still announced if the item is gone by then.</summary>
    private static ulong pressingId;

    /// <summary>
    /// Patches the player's use command once at load; a failed patch is logged and skipped, so the
    /// game runs on with puzzle items that never hear the button.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        try
        {
            // AccessTools returns null rather than throwing when the method is absent, so the null
            // is turned into an exception to reach the single warning below.
            MethodInfo method = AccessTools.Method(typeof(PlayerNetworking), nameof(PlayerNetworking.CmdDudUseHeld));
            if (method == null) throw new MissingMethodException("PlayerNetworking.CmdDudUseHeld not found");
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(ItemUse).GetMethod(nameof(Pressed), BindingFlags.NonPublic | BindingFlags.Static)));
        }
        catch (Exception error)
        {
            Plugin.log.LogWarning($"[PuzzleItem] could not hook the use button ({error.GetType().Name}: {error.Message}); On Use and On Release will not work.");
        }
    }

    /// <summary>
    /// The local player put the use button down: works out whose item he is holding and announces it.
    /// </summary>
    private static void Pressed(PlayerNetworking __instance)
    {
        try
        {
            // The command's postfix runs for every player's networking component, but only the
            // local player's press is announced from here; others arrive as host messages.
            if (__instance == null || !__instance.isLocalPlayer) return;
            PlayerCharacter player = __instance.playerCharacter;
            Prop held = player != null && player.hands != null ? player.hands.heldProp : null;
            PuzzleItem item = ItemOf(held);
            if (item == null) return;
            // The ID is kept beside the item so Tick can still announce the release with the right
            // ID after the item itself is gone.
            pressing = item;
            pressingId = item.ItemId;
            Deliver(item.ItemId, true, item);
        }
        catch (Exception error)
        {
            // Warn is keyed, so a fault that repeats on every press goes under one key rather than
            // a fresh tag each time.
            PlayerRoster.Warn("itemuse", "[PuzzleItem] could not read the use button: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>Whose item a prop is, or null (a prop can belong to no item, or to a player's hands).</summary>
    private static PuzzleItem ItemOf(Prop prop)
    {
        if (prop == null) return null;
        // Props are matched by native pointer, not by managed wrapper, since two wrappers of the
        // same Il2Cpp object are different objects.
        foreach (PuzzleItem item in PuzzleItem.Items())
        {
            Prop game = item.GameProp;
            if (game != null && game.Pointer == prop.Pointer) return item;
        }
        return null;
    }

    /// <summary>
    /// Works out whether the local player is still holding the button he pressed, and announces the letting go.
    /// </summary>
    internal static void Tick()
    {
        // Nothing was pressed on a puzzle item, so there is no release to look for.
        if (pressing == null) return;
        bool held = false;
        try
        {
            PlayerCharacter player = PlayerRoster.LocalCharacter();
            Player input = player != null ? player.inputPlayer : null;
            Prop prop = player != null && player.hands != null ? player.hands.heldProp : null;
            // The press counts as held only while the button is down and the same prop is still in
            // hand; dropping or swapping the item ends it even with the button still down.
            held = input != null && input.GetButton(RewiredConsts.Action.use) && prop != null && pressing.GameProp != null && prop.Pointer == pressing.GameProp.Pointer;
        }
        catch (Exception) { }
        if (held) return;

        PuzzleItem item = pressing;
        // Cleared before delivering, so a release is announced once even if Deliver throws.
        pressing = null;
        Deliver(pressingId, false, item);
    }

    /// <summary>
    /// Delivers an announcement to the item's `OnUse`, on the host.
    /// </summary>
    /// The item's use animation also plays on this machine's own player; a client sends the announcement to the host instead
    /// of raising it itself.
    private static void Deliver(ulong id, bool down, PuzzleItem item)
    {
        // The local copy plays first on every machine, host or client, so the holder sees his own
        // animation without waiting for the host's relay.
        ItemUseAnimation.PlayLocal(item, down);
        if (PuzzleSDK.IsHost)
        {
            // A client's release may come after the item is gone; the host then has nothing to
            // raise or announce.
            if (item == null) return;
            item.RaiseUse(down);
            // The host tells the other players the player used the item, which every client plays as a proxy.
            foreach (PuzzlePlayer player in PlayerRoster.View)
            {
                // Only the host's own player is announced here; a client's use comes in as a
                // message to the host and is announced from there.
                if (!player.isLocal) continue;
                ItemUseAnimation.Announce(player, item, down);
                break;
            }
        }
        else PlayerCommands.SendToHost("iu|" + id.ToString(CultureInfo.InvariantCulture) + "|" + (down ? "1" : "0"));
    }

    /// <summary>
    /// On the host, a client's "iu|id|down": raises the item's use events and announces the use
    /// animation for that player, as Deliver does for the host's own press.
    /// </summary>
    internal static void OnClientMessage(int connectionId, string text)
    {
        if (!SdkHandshake.HasSameVersion(connectionId)) return;
        string[] parts = text.Split('|');
        if (parts.Length < 3 || !ulong.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ulong id)) return;
        PuzzlePlayer sender = PlayerRoster.WithConnection(connectionId);
        foreach (PuzzleItem item in PuzzleItem.Items())
        {
            if (item.ItemId != id) continue;
            item.RaiseUse(parts[2] == "1");
            if (sender != null) ItemUseAnimation.Announce(sender, item, parts[2] == "1");
            return;
        }
    }
}

/// <summary>
/// Plays a player's use animation from the puzzle script, on this machine, as a proxy.
/// </summary>
/// A script animation's parameters only reach this machine's copy of the player, so this plays from the announcement the
/// host relays, and every client decides for its own copy. The animator is reached through the character and driven by the
/// brandish parameters.
internal static class ItemUseAnimation
{
    /// <summary>
    /// Announces a player's start or end of using an item, to every client with this SDK, so each can play it as a proxy for him.
    /// </summary>
    /// Run on the host, which plays it on its own copy of the player first. Clients without the same SDK version are skipped.
    /// Best effort.
    internal static void Announce(PuzzlePlayer player, PuzzleItem item, bool down)
    {
        // Items with no use animation send nothing, so a press on them costs no traffic.
        if (player == null || item == null || item.UseAnimation == PuzzleItemUseAnimation.None) return;
        Play(player, item, down); // the host's own copy of the player
        try
        {
            // The player ID is escaped so a '|' inside it cannot split the message; for example
            // "a|b" goes out as "a%7Cb".
            string text = "ua|" + Uri.EscapeDataString(player.id) + "|" + item.ItemId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (down ? "1" : "0");
            Il2CppSystem.Collections.Generic.Dictionary<int, Mirror.NetworkConnectionToClient>.Enumerator players = Mirror.NetworkServer.connections.GetEnumerator();
            while (players.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<int, Mirror.NetworkConnectionToClient> entry = players.Current;
                // Only connections whose handshake matched this SDK's version get the text, since
                // others could not read it.
                if (entry.Value == null || !SdkHandshake.HasSameVersion(entry.Key)) continue;
                PlayerCommands.SendText(entry.Value, text);
            }
        }
        catch (Exception error)
        {
            PlayerRoster.Warn("uaannounce", "[PuzzleItem] could not tell the players about a use animation: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Handles the host's replay of a player's start or end of using an item: starts or stops the proxy animation for that item.
    /// </summary>
    internal static void OnMessage(string text)
    {
        string[] parts = text.Split('|');
        // A message with fewer than four fields is dropped rather than half-read.
        if (parts.Length < 4) return;
        // NumberStyles.None takes only plain digits, with no sign, spaces or separators, matching
        // how the ID was written.
        if (!ulong.TryParse(parts[2], NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong itemId)) return;
        string playerId = Uri.UnescapeDataString(parts[1]);
        // Anything but "1" is taken as a release.
        bool down = parts[3] == "1";
        PuzzlePlayer sender = null;
        foreach (PuzzlePlayer player in PlayerRoster.View)
        {
            if (player.id != playerId) continue;
            sender = player;
            break;
        }
        if (sender == null || sender.isLocal) return; // hasn't loaded here yet, or is this machine's own player
        foreach (PuzzleItem item in PuzzleItem.Items())
        {
            if (item.ItemId != itemId) continue;
            Play(sender, item, down);
            return;
        }
    }

    /// <summary>Plays an item's use animation on this machine's own player.</summary>
    internal static void PlayLocal(PuzzleItem item, bool down)
    {
        if (item == null || item.UseAnimation == PuzzleItemUseAnimation.None) return;
        foreach (PuzzlePlayer player in PlayerRoster.View)
        {
            if (!player.isLocal) continue;
            Play(player, item, down);
            return;
        }
    }

    /// <summary>
    /// A player's running use animation, kept so it can be held or repeated while he holds the item.
    /// </summary>
    private class Active
    {
        /// <summary>The brandish state held while he is using the item, or 0 for a one-shot.</summary>
        public int state;

        /// <summary>A one-shot moment to replay while he is, or 0 for one that holds.</summary>
        public int moment;

        /// <summary>The item it was started from.</summary>
        public PuzzleItem item;

        /// <summary>The state the one-shot's layer changed to, once it has been seen to change.</summary>
        public int hash;

        /// <summary>The states every layer was in when the one-shot was given.</summary>
        public int[] before;

        /// <summary>When the one-shot was last given.</summary>
        public float started;

        /// <summary>The layer the one-shot was seen to play on, or -1 until then.</summary>
        public int layer = -1;
    }

    /// <summary>The running use animations, by player ID.</summary>
    private static readonly Dictionary<string, Active> active = new Dictionary<string, Active>();

    /// <summary>
    /// UseAnimation codes of 100 and up are one-shots whose moment is the code minus 100; below 100
    /// the code is a held brandish state, for example 105 gives moment 5 and 7 gives state 7.
    /// </summary>
    private static void Play(PuzzlePlayer player, PuzzleItem item, bool down)
    {
        try
        {
            Animator animator = player.Character is PlayerCharacter character ? character.myAnimator : null;
            if (animator == null) return;
            int code = (int)item.UseAnimation;
            if (code >= 100)
            {
                // A one-shot: the moment is given first and the trigger after.
                if (!down) { active.Remove(player.id); return; }
                // The Cannonball's one is repeated for as long as the player holds the item.
                if (item.UseAnimation == PuzzleItemUseAnimation.Cannonball)
                {
                    // Only this one gets an Active and a repeat entry; other one-shots fire once
                    // with none.
                    Active act = new Active { moment = code - 100, item = item };
                    Fire(animator, code - 100, act);
                    // Replaces any entry the player already had, so one player runs at most one
                    // use animation at a time.
                    active[player.id] = act; // Tick keeps it repeating while he holds the item
                }
                else Fire(animator, code - 100, null);
            }
            else
            {
                // The held one: kept while the player holds the item.
                if (down) { active[player.id] = new Active { state = code, item = item }; animator.SetInteger("BrandishStateId", code); }
                else { active.Remove(player.id); animator.SetInteger("BrandishStateId", 0); }
            }
        }
        catch (Exception error)
        {
            PlayerRoster.Warn("uaplay", "[PuzzleItem] could not play a use animation: " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Gives a moment of a one-shot to the player's animator: the moment's parameter, then the trigger.
    /// </summary>
    private static void Fire(Animator animator, int moment, Active again)
    {
        // The moment must be set before the trigger, because the animator reads it when the
        // trigger fires.
        animator.SetInteger("BrandishMomentId", moment);
        animator.SetTrigger("OnBrandishMoment");
        if (again == null) return;
        int layers = animator.layerCount;
        // Every layer's state is taken right after firing so Repeat can spot which layer the
        // one-shot starts on.
        again.before = new int[layers];
        for (int i = 0; i < layers; i++) again.before[i] = animator.GetCurrentAnimatorStateInfo(i).shortNameHash;
        again.layer = -1;
        again.started = Time.time;
    }

    /// <summary>
    /// Gives the moment again once the one-shot has played.
    /// </summary>
    /// The first layer whose state changes after the moment was given is taken as the one it plays on; once that layer is out
    /// of its transition and in another state, the moment is given again. If no layer changes within a second, it is given again.
    private static void Repeat(Animator animator, Active a)
    {
        if (a.layer < 0)
        {
            // If no layer has moved within a second, the trigger is taken as lost and given again.
            if (Time.time - a.started > 1f) { Fire(animator, a.moment, a); return; }
            // The layer count is checked against both, in case the animator's layers changed since
            // the snapshot.
            for (int i = 0; i < a.before.Length && i < animator.layerCount; i++)
            {
                int hash = animator.GetCurrentAnimatorStateInfo(i).shortNameHash;
                if (hash == a.before[i]) continue;
                a.layer = i;
                a.hash = hash;
                return;
            }
            return;
        }
        // A change of state is looked for after the transition, not during it.
        if (animator.IsInTransition(a.layer)) return;
        // Once the layer leaves the one-shot's state, the moment is given again, so it loops while
        // the item is held.
        if (animator.GetCurrentAnimatorStateInfo(a.layer).shortNameHash != a.hash) Fire(animator, a.moment, a);
    }

    /// <summary>
    /// Keeps the running use animations going while their players hold the item, and ends them once they don't.
    /// </summary>
    internal static void Tick()
    {
        // Most frames have nothing running, so the roster walk is skipped.
        if (active.Count == 0) return;
        // Ended IDs are gathered and removed after the loop, as the dictionary cannot change while
        // it is enumerated.
        List<string> ended = null;
        foreach (KeyValuePair<string, Active> entry in active)
        {
            PuzzlePlayer player = null;
            foreach (PuzzlePlayer candidate in PlayerRoster.View)
            {
                if (candidate.id != entry.Key) continue;
                player = candidate;
                break;
            }
            // A player no longer in the roster has no character and counts as not holding, so his
            // entry ends.
            PlayerCharacter character = player != null ? player.Character : null;
            Prop held = null;
            try { held = character != null && character.hands != null ? character.hands.heldProp : null; }
            catch (Exception) { }
            Prop prop = entry.Value.item != null ? entry.Value.item.GameProp : null;
            bool holding = held != null && prop != null && held.Pointer == prop.Pointer;
            try
            {
                if (character != null && character.myAnimator != null)
                {
                    if (entry.Value.moment != 0) { if (holding) Repeat(character.myAnimator, entry.Value); }
                    else character.myAnimator.SetInteger("BrandishStateId", holding ? entry.Value.state : 0);
                }
            }
            catch (Exception) { }
            if (!holding)
            {
                ended ??= new List<string>();
                ended.Add(entry.Key);
            }
        }
        if (ended != null) foreach (string id in ended) active.Remove(id);
    }
}
