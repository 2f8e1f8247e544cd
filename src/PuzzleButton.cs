using System;
using System.Collections.Generic;
using BigPuzzleSDK;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

/// <summary>
/// A push button on the shared puzzle set: the game's own switch, copied from the Castle Courtyard.
/// </summary>
public class PuzzleButton : PuzzleButtonBase
{
    // A working push button copied from the Castle Courtyard teaching area.
    private const string TemplatePath =
        "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/PushButton/BasicPushButton";

    /// <summary>
    /// Either event may be null; Update checks before invoking.
    /// </summary>
    private PuzzleEvent onPressed;
    private PuzzleEvent onReleased;

    // Set up once, in SetupInteraction after the pieces are copied in.
    private PeckSwitch mainSwitch;
    private int targetId;
    private readonly List<PeckSwitch> switches = new List<PeckSwitch>();
    // The hold-state pieces found in the copy.
    private readonly List<TrackedPeckState> states = new List<TrackedPeckState>();
    // The numbers this button's networked pieces use, handed out by Tickets.Allocate once the pieces
    // have been copied in, switches first and then states.
    private List<ushort> ticketIds = new List<ushort>();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = new List<ushort>();
    /// <summary>
    /// The held state seen on the previous Update. It also backs IsHeld.
    /// </summary>
    private bool wasHeld;

    /// <summary>The button whose <c>onPressed</c> is being invoked right now, or <c>null</c>.</summary>
    internal static PuzzleButton pressing;

    /// <summary>Every button that has been set up, keyed by the instance id of its main switch's cast target.</summary>
    internal static readonly Dictionary<int, PuzzleButton> byTarget = new Dictionary<int, PuzzleButton>();

    public PuzzleButton(IntPtr ptr) : base(ptr) { }

    /// <summary>True while a player is holding the button's switch.</summary>
    internal bool IsHeld => wasHeld;

    /// <summary>
    /// Copies the vanilla switch under this object and turns off this object's own renderer and
    /// collider, so the copy is what a player interacts with.
    /// </summary>
    internal void SetupInteraction(int index)
    {
        GameObject template = Templates.Find(TemplatePath);
        if (template == null)
        {
            Plugin.log.LogWarning(
                $"[PuzzleButton] Vanilla button not found at '{TemplatePath}' (is that area loaded?)");
            // Returns before copying anything, so the button keeps its own renderer and collider
            // and stays inert.
            return;
        }

        GameObject copy = Templates.Clone(template, transform);
        copy.name = "VanillaButton";
        copy.SetActive(true);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;

        // Cancel out any scale the original button already has.
        Vector3 p = transform.lossyScale;
        // Divides out the parent's world scale so the copy keeps its own size. For example,
        // lossyScale (2, 0.5, 4) gives localScale (0.5, 2, 0.25). A zero axis is left at 1 so
        // there is no division by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(p.x, 0f) ? 1f : 1f / p.x,
            Mathf.Approximately(p.y, 0f) ? 1f : 1f / p.y,
            Mathf.Approximately(p.z, 0f) ? 1f : 1f / p.z);

        // Hide the original visual cube and physics
        Renderer r = GetComponent<Renderer>();
        if (r != null) r.enabled = false;
        Collider c = GetComponent<Collider>();
        if (c != null) c.enabled = false;

        // true includes inactive children, so switches inside disabled parts of the copy get
        // tickets too.
        foreach (Component component in copy.GetComponentsInChildren(Il2CppType.Of<PeckSwitch>(), true))
        {
            PeckSwitch sw = component.TryCast<PeckSwitch>();
            if (sw == null)
                continue;

            switches.Add(sw);
            // The first switch with a cast target is the one whose holding drives the button.
            if (mainSwitch == null && sw.GetComponent<CastableTarget>() != null)
                mainSwitch = sw;
        }

        foreach (Component component in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
        {
            TrackedPeckState st = component.TryCast<TrackedPeckState>();
            if (st != null) states.Add(st);
        }

        // Hand out the numbers and record them on the pieces; Start registers them.
        ticketIds = Tickets.Allocate(switches.Count + states.Count);
        // This pass only keeps the pieces' own numbers and writes the new ones onto them. Start
        // later calls AssignTickets(true) to move them in the ticket office.
        AssignTickets(false);

        if (mainSwitch != null)
        {
            try
            {
                // Reading trackedStateSystem through the interop wrapper may throw; the button is
                // still usable without it.
                if (mainSwitch.trackedStateSystem != null)
                    StateMirrors.HoldStates.Add(mainSwitch.trackedStateSystem.Pointer);
            }
            catch (Exception) { }
            // The key is the instance id of the main switch's CastableTarget, the same id removed
            // again in OnDestroy.
            targetId = mainSwitch.GetComponent<CastableTarget>().GetInstanceID();
            byTarget[targetId] = this;
        }
    }

    // Registration with the ticket office waits until Start.
    private void Start() => AssignTickets(true);

    /// <summary>
    /// Gives each of this button's networked parts its number. With <paramref name="register"/> set,
    /// the part is also moved to that number in the ticket office.
    /// </summary>
    private void AssignTickets(bool register)
    {
        // n runs on across both lists, matching the order Tickets.Allocate was asked for: all
        // switches first, then all states. ticketIds must therefore hold exactly switches.Count +
        // states.Count numbers.
        int n = 0;
        foreach (PeckSwitch sw in switches)
        {
            // The first pass keeps sw.ticket before the next lines overwrite it, because that value
            // is the slot Register vacates.
            if (!register) originalTickets.Add(sw.ticket);
            if (register) Register(sw.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            sw.useTicket = true;
            sw.ticket = ticketIds[n];
            sw.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
        foreach (TrackedPeckState st in states)
        {
            // Same order as for switches: keep the old ticket, then overwrite it.
            if (!register) originalTickets.Add(st.ticket);
            if (register) Register(st.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            st.ticket = ticketIds[n];
            st.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
    }

    /// <summary>Removes the part's old slot (the one it was given when the copy was made) and puts it in its new one.</summary>
    private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        LobbyNetworking.TicketOffice office = LobbyNetworking.TicketOffice.instance;
        // No ticket office yet: nothing is registered and no error is logged.
        if (office == null) return;
        try
        {
            // The table is read once and used for the check, the remove and the add.
            Il2CppSystem.Collections.Generic.Dictionary<ushort, LobbyNetworking.ITicketed> table = office.tickets;
            // Removes the old slot only if it still points at this very part, so a number that
            // another object has since taken is never cleared. When current equals wanted, only
            // the assignment below runs.
            if (current != wanted && table.ContainsKey(current) && table[current].Pointer == item.Pointer)
                table.Remove(current);
            table[wanted] = item;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleButton] ticket registration failed: {e.GetType().Name}: {e.Message}");
        }
    }

    // Fires the press and release events when the main switch starts or stops being held.
    private void Update()
    {
        if (mainSwitch == null) return;
        bool holding = mainSwitch.playerHoldingThis != null;
        // Events fire only when the held state changes, not on every frame it is held.
        if (holding == wasHeld) return;
        wasHeld = holding;
        if (holding)
        {
            if (onPressed != null)
            {
                // pressing is set only while onPressed runs, and finally clears it even if a
                // listener throws.
                pressing = this;
                try { onPressed.Invoke(); }
                finally { pressing = null; }
            }
            // pressedHook runs after onPressed, after pressing has been cleared.
            if (pressedHook != null) pressedHook.Invoke();
        }
        else
        {
            if (onReleased != null) onReleased.Invoke();
        }
    }

    private void OnDestroy() => byTarget.Remove(targetId);
}

namespace BigPuzzleSDK
{
    /// <summary>
    /// Log methods shaped like <c>UnityEngine.Debug</c>'s, writing to the plugin's log with a
    /// <c>[Creator]</c> prefix.
    /// </summary>
    public static class CreatorLog
    {
        /// <summary>
        /// A null message is written as the text "null".
        /// </summary>
        private static string Text(object message) => message == null ? "null" : message.ToString();

        private static string Fill(string format, object[] args)
        {
            // A null format is logged as "null". With no args the format is written as is, so
            // braces in plain text are not parsed.
            if (format == null) return "null";
            if (args == null || args.Length == 0) return format;
            // A format that does not match its args logs the raw format instead of throwing into
            // the caller.
            try { return string.Format(format, args); }
            catch (Exception) { return format; }
        }

        private static void Write(LogType type, object message)
        {
            string text = "[Creator] " + Text(message);
            // Assert and Exception go to the error log. Any other LogType, including Log, goes to
            // info.
            switch (type)
            {
                case LogType.Warning:
                    Plugin.log.LogWarning(text);
                    break;
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    Plugin.log.LogError(text);
                    break;
                default:
                    Plugin.log.LogInfo(text);
                    break;
            }
        }

        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, UnityEngine.Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, UnityEngine.Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, UnityEngine.Object context) => Write(LogType.Error, message);
        public static void LogAssertion(object message) => Write(LogType.Assert, message);
        public static void LogAssertion(object message, UnityEngine.Object context) => Write(LogType.Assert, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, UnityEngine.Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, object[] args) => Write(LogType.Log, Fill(format, args));
        public static void LogFormat(UnityEngine.Object context, string format, object[] args) => Write(LogType.Log, Fill(format, args));
        public static void LogFormat(LogType logType, UnityEngine.Object context, string format, object[] args) => Write(logType, Fill(format, args));
        public static void LogWarningFormat(string format, object[] args) => Write(LogType.Warning, Fill(format, args));
        public static void LogWarningFormat(UnityEngine.Object context, string format, object[] args) => Write(LogType.Warning, Fill(format, args));
        public static void LogErrorFormat(string format, object[] args) => Write(LogType.Error, Fill(format, args));
        public static void LogErrorFormat(UnityEngine.Object context, string format, object[] args) => Write(LogType.Error, Fill(format, args));
        public static void LogAssertionFormat(string format, object[] args) => Write(LogType.Assert, Fill(format, args));
        public static void LogAssertionFormat(UnityEngine.Object context, string format, object[] args) => Write(LogType.Assert, Fill(format, args));
        public static void print(object message) => Write(LogType.Log, message);

        // The logger argument is ignored; everything goes to the plugin's log.
        public static void Log(ILogger logger, object message) => Write(LogType.Log, message);
        public static void Log(ILogger logger, object message, UnityEngine.Object context) => Write(LogType.Log, message);
        public static void Log(ILogger logger, string tag, object message) => Write(LogType.Log, tag + ": " + Text(message));
        public static void Log(ILogger logger, string tag, object message, UnityEngine.Object context) => Write(LogType.Log, tag + ": " + Text(message));
        public static void Log(ILogger logger, LogType logType, object message) => Write(logType, message);
        public static void Log(ILogger logger, LogType logType, object message, UnityEngine.Object context) => Write(logType, message);
        public static void Log(ILogger logger, LogType logType, string tag, object message) => Write(logType, tag + ": " + Text(message));
        public static void Log(ILogger logger, LogType logType, string tag, object message, UnityEngine.Object context) => Write(logType, tag + ": " + Text(message));
        public static void LogWarning(ILogger logger, string tag, object message) => Write(LogType.Warning, tag + ": " + Text(message));
        public static void LogWarning(ILogger logger, string tag, object message, UnityEngine.Object context) => Write(LogType.Warning, tag + ": " + Text(message));
        public static void LogError(ILogger logger, string tag, object message) => Write(LogType.Error, tag + ": " + Text(message));
        public static void LogError(ILogger logger, string tag, object message, UnityEngine.Object context) => Write(LogType.Error, tag + ": " + Text(message));
        public static void LogException(ILogger logger, Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(ILogger logger, Exception exception, UnityEngine.Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(ILogger logger, LogType logType, string format, object[] args) => Write(logType, Fill(format, args));
        public static void LogFormat(ILogger logger, LogType logType, UnityEngine.Object context, string format, object[] args) => Write(logType, Fill(format, args));
    }

    /// <summary>
    /// Shows a player's held item on clients that heard about the holding before the item itself
    /// had resolved, and on the host re-sends the held value of players holding one of this SDK's items.
    /// </summary>
    internal static class HeldJoinFix
    {
        /// <summary>
        /// Keyed by the player's native pointer, one waiting entry per player.
        /// </summary>
        private static readonly Dictionary<IntPtr, Pending> pending = new Dictionary<IntPtr, Pending>();
        private static bool reportedSkip;
        /// <summary>
        /// Each of these flags limits its warning to the first occurrence.
        /// </summary>
        private static bool reportedNudge;
        private static bool reportedNoNudge;
        private static int nudges;
        private static System.Reflection.MethodInfo setDirty;
        private static bool setDirtyLooked;
        private static bool applying;

        /// <summary>
        /// Patches <c>PlayerNetworking.OnSetHeld</c> so that a held value whose item has not resolved
        /// yet is held back until <see cref="Tick"/> can apply it.
        /// </summary>
        internal static void InstallHook(HarmonyLib.Harmony harmony)
        {
            try
            {
                // A missing target or a failed patch is logged, not thrown. The mod runs on
                // without the hold-back.
                var target = HarmonyLib.AccessTools.Method(typeof(PlayerNetworking), "OnSetHeld");
                if (target == null) throw new MissingMethodException("PlayerNetworking.OnSetHeld not found");
                harmony.Patch(target,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(HeldJoinFix).GetMethod("HeldPrefix",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning(
                    $"[HeldJoinFix] could not hook PlayerNetworking.OnSetHeld ({e.GetType().Name}: {e.Message}); joining while a player holds a puzzle item may fail");
            }
        }

        private static bool HeldPrefix(PlayerNetworking __instance, ref PlayerHeldInformation oldValue, PlayerHeldInformation newValue)
        {
            try
            {
                // Tick calls OnSetHeld itself while applying is set, and that call must reach the
                // game's handler rather than be held back again.
                if (applying) return true;
                IntPtr key = __instance.Pointer;
                if (newValue.heldType == PlayerHeldInformation.HeldType.Nothing)
                {
                    // Dropped: stop waiting, and pass an unresolved previous value on as null.
                    pending.Remove(key);
                    // A previous value whose item never resolved is handed on as null, so the
                    // handler does not work on a missing prop.
                    if (Unresolved(oldValue)) oldValue = null;
                    return true;
                }
                if (Unresolved(newValue))
                {
                    // The first sighting sets since; later unresolved values keep that time, so
                    // the 90 s limit counts from the first hold-back.
                    if (!pending.ContainsKey(key))
                        pending[key] = new Pending { player = __instance, since = Time.unscaledTime };
                    if (!reportedSkip)
                    {
                        reportedSkip = true;
                        Plugin.log.LogInfo(
                            "[HeldJoinFix] a player is holding an item this PC doesn't have yet; skipped the game's held-item handler (it is shown once the item has arrived).");
                    }
                    // Returning false skips the game's handler, so an unresolved item is never
                    // passed to it. Tick applies the value later.
                    return false;
                }
                // While a value is waiting, newer resolved values are skipped too. Tick reads the
                // player's current held value when it applies, so nothing is lost.
                if (pending.ContainsKey(key))
                {
                    // Tick applies it.
                    return false;
                }
                if (Unresolved(oldValue)) oldValue = null;
                return true;
            }
            catch (Exception)
            {
                // On any failure the game's own handler runs as normal.
                return true;
            }
        }

        /// <summary>
        /// Applies each held-back value once its item has resolved, through the game's own handler,
        /// falling back to attaching the prop directly, and gives up after 90 seconds or 8 failed tries.
        /// </summary>
        internal static void Tick()
        {
            if (pending.Count == 0) return;
            float now = Time.unscaledTime;
            List<IntPtr> done = null;
            foreach (var kv in pending)
            {
                Pending entry = kv.Value;
                // Keys are collected and removed after the loop, because the dictionary cannot
                // change while it is being enumerated.
                if (done == null) done = new List<IntPtr>();
                bool gone = false;
                // A destroyed player compares equal to null; a throw from the interop wrapper is
                // also treated as gone.
                try { gone = entry.player == null; }
                catch (Exception) { gone = true; }
                if (gone) { done.Add(kv.Key); continue; }
                // Unscaled time, so a paused or slowed game does not stretch the 90 s.
                if (now - entry.since > 90f)
                {
                    Plugin.log.LogWarning(
                        "[HeldJoinFix] gave up showing a held item after 90 s.");
                    done.Add(kv.Key);
                    continue;
                }
                if (now < entry.nextTry) continue;
                // Checks at most every 0.25 s. A failed apply pushes the next try to 1.5 s.
                entry.nextTry = now + 0.25f;
                PlayerHeldInformation held;
                try { held = entry.player.NetworkplayerHeldInformation; }
                catch (Exception) { done.Add(kv.Key); continue; }
                // The player put the item down meanwhile, so there is nothing to show.
                if (held.heldType == PlayerHeldInformation.HeldType.Nothing) { done.Add(kv.Key); continue; }

                if (Unresolved(held))
                {
                    // Still not resolved: the settle delay starts again once it is.
                    entry.readyAt = 0f;
                    continue;
                }
                // Give the resolved item a second to settle before applying it.
                if (entry.readyAt == 0f) entry.readyAt = now + 1f;
                if (now < entry.readyAt) continue;

                try
                {
                    applying = true;
                    // oldValue is null because nothing was shown for this player before.
                    entry.player.OnSetHeld(null, held);
                    Plugin.log.LogInfo(
                        "[HeldJoinFix] showed a held item that arrived after joining" + (entry.tries > 0 ? $" (after {entry.tries} failed tries)" : "") + ".");
                    done.Add(kv.Key);
                }
                catch (Exception e)
                {
                    entry.tries++;
                    entry.nextTry = now + 1.5f;
                    // Exceptions from invoked or interop calls often wrap the real one, so the
                    // inner one is reported.
                    Exception real = e.InnerException ?? e;
                    // Details and the stack are logged only on the first failure, so later retries
                    // do not flood the log.
                    if (entry.tries == 1)
                    {
                        Plugin.log.LogWarning($"[HeldJoinFix] showing the held item failed, will retry: {real.GetType().Name}: {real.Message}");
                        string st = real.StackTrace;
                        // The stack is cut to 900 characters.
                        if (!string.IsNullOrEmpty(st)) Plugin.log.LogWarning($"[HeldJoinFix] stack: {(st.Length > 900 ? st.Substring(0, 900) : st)}");
                    }
                    // After each failed apply, attaching the prop directly is tried. If it works,
                    // the entry is finished.
                    if (TryDirect(entry.player, held)) { done.Add(kv.Key); continue; }
                    // After 8 failed tries the entry is dropped, even with time left on the 90 s
                    // limit.
                    if (entry.tries >= 8)
                    {
                        Plugin.log.LogWarning(
                            "[HeldJoinFix] gave up showing a held item after 8 tries; it appears once the player puts it down and picks it up.");
                        done.Add(kv.Key);
                    }
                }
                finally
                {
                    // Reset in finally so a throw cannot leave the prefix letting every call
                    // through.
                    applying = false;
                }
            }
            if (done != null)
            {
                foreach (IntPtr p in done) pending.Remove(p);
            }
        }

        // Attaches the held prop to the player's character without going through the game's handler.
        private static bool TryDirect(PlayerNetworking player, PlayerHeldInformation held)
        {
            try
            {
                var prop = held.GetProp();
                var character = player.playerCharacter;
                // Both the prop and the character are needed. Which one is missing is logged.
                if (prop == null || character == null)
                {
                    Plugin.log.LogWarning(
                        $"[HeldJoinFix] direct attach not possible (prop {(prop == null ? "null" : "ok")}, character {(character == null ? "null" : "ok")}).");
                    return false;
                }
                prop.SetHeld(character);
                Plugin.log.LogInfo("[HeldJoinFix] attached the held item to the player directly.");
                return true;
            }
            catch (Exception e)
            {
                Exception real = e.InnerException ?? e;
                Plugin.log.LogWarning($"[HeldJoinFix] direct attach failed: {real.GetType().Name}: {real.Message}");
                return false;
            }
        }

        // Lists the public, readable, non-string reference properties of an object that are null.
        private static string NullMembers(object o)
        {
            // Reports only the object's own public properties. Indexers, value types and strings
            // are skipped, and a property that throws is left out.
            if (o == null) return "(object is null)";
            var names = new List<string>();
            foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                if (p.GetIndexParameters().Length != 0 || !p.CanRead) continue;
                if (p.PropertyType.IsValueType || p.PropertyType == typeof(string)) continue;
                try { if (p.GetValue(o) == null) names.Add(p.Name); } catch (Exception) { }
            }
            return names.Count == 0 ? "(none)" : string.Join(", ", names);
        }

        private static bool Unresolved(PlayerHeldInformation held)
        {
            try
            {
                if (held.heldType == PlayerHeldInformation.HeldType.Nothing) return false;
                // A throw while reading the value counts as unresolved, so the value keeps waiting
                // instead of reaching the handler.
                return held.identity == null || held.GetProp() == null;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// On the host, marks every player holding one of this SDK's items as changed, so that the
        /// held value is sent again.
        /// </summary>
        internal static void NudgeHolders()
        {
            // Only the host can resend networked values.
            if (!Mirror.NetworkServer.active) return;
            try
            {
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerNetworking>()))
                {
                    PlayerNetworking player = o != null ? o.TryCast<PlayerNetworking>() : null;
                    if (player == null) continue;
                    PlayerHeldInformation held = player.NetworkplayerHeldInformation;
                    if (held.heldType == PlayerHeldInformation.HeldType.Nothing || held.identity == null) continue;
                    ulong id = held.identity.sceneId;
                    // Compares only the top byte of sceneId with the SDK's prefix; the lower seven
                    // bytes are ignored.
                    if ((id & 0xFF00000000000000UL) != 0xB100000000000000UL) continue; // not holding one of this SDK's items
                    MarkChanged(player);
                    // Only the first 5 nudges are logged. The counter still increments afterwards.
                    if (nudges++ < 5)
                        Plugin.log.LogInfo("[HeldJoinFix] host: sent a player's held puzzle item again for a joining player.");
                }
            }
            catch (Exception e)
            {
                if (!reportedNudge)
                {
                    reportedNudge = true;
                    Plugin.log.LogWarning(
                        $"[HeldJoinFix] could not check who is holding what: {e.GetType().Name}: {e.Message}");
                }
            }
        }

        // Calls NetworkBehaviour.SetDirty so the player's networked values are sent again.
        private static void MarkChanged(PlayerNetworking player)
        {
            // The reflection lookup runs once. A null result is kept too, so the warning below is
            // logged only once.
            if (!setDirtyLooked)
            {
                setDirtyLooked = true;
                setDirty = typeof(Mirror.NetworkBehaviour).GetMethod("SetDirty",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
            }
            if (setDirty == null)
            {
                if (!reportedNoNudge)
                {
                    reportedNoNudge = true;
                    Plugin.log.LogWarning(
                        "[HeldJoinFix] NetworkBehaviour.SetDirty wasn't found, so a joining player only sees a held puzzle item after it is next picked up.");
                }
                return;
            }
            // SetDirty takes no arguments, matching the Type.EmptyTypes lookup.
            setDirty.Invoke(player, null);
        }

        private class Pending
        {
            public PlayerNetworking player;
            public float since;
            public float readyAt;
            public float nextTry;
            public int tries;
        }
    }
}
