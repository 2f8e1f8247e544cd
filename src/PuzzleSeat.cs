/*
 * Lets a puzzle carry a working chair by cloning the game's own seat, lifting its PlayerPose and
 * CastableTarget out under this object and throwing the rest of the clone away. SetupSeat does the
 * copying, cuts the copy's references back into the game, applies a look from the Looks table and
 * allocates a network ticket. That needs to happen before Start, which registers the pose under
 * that ticket with the ticket office. Update then polls occupancy every 0.1 seconds, and only the
 * host raises the sit and stand events. For 30 seconds after Start, clients also try to put
 * sitting players back onto this pose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A chair: copies the game's own seat (PlayerPose/CastableTarget are the whole
/// interaction), so a puzzle can carry seating.
/// </summary>
public partial class PuzzleSeat : MonoBehaviour
{
    private const string CopyName = "VanillaSeat";

    private PuzzleSeatPose pose = PuzzleSeatPose.MidcenturyChair;
    private Vector3 seatOffset = Vector3.zero;
    private float seatTurn = 0f;
    /// <summary>
    /// Centre and size applied to the click target's BoxCollider, when it has one, so they set the
    /// clickable area around the anchor.
    /// </summary>
    private Vector3 clickCenter = new(0f, 0.3f, 0f);
    private Vector3 clickSize = new(0.8f, 0.6f, 0.8f);

    private PuzzleEvent onSit;
    private PuzzleEvent onStand;

    /// <summary>
    /// The PlayerPose lifted from the clone. It stays null if SetupSeat fails, and then Start and
    /// Update do nothing.
    /// </summary>
    private PlayerPose seat;
    /// <summary>
    /// Occupancy from the last poll. Events fire only when a new poll differs from this.
    /// </summary>
    private bool occupied;

    private float nextCheck;

    public PuzzleSeat(nint ptr) : base(ptr) { }

    public bool IsOccupied => occupied;

    /// <summary>
    /// Re-seat attempts per player, keyed by the player component's native pointer.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<nint, int> reseatTries = new();

    /// <summary>
    /// Clones the chair, moves the pose and click target under this transform, destroys the clone,
    /// then sets the pose's look and ticket. A missing chair or missing parts log a warning and
    /// leave seat null.
    /// </summary>
    internal void SetupSeat(int index)
    {
        var log = Plugin.log;
        var original = Templates.Find(GameRefs.Seat.Paths);
        if (original == null)
        {
            log.LogWarning($"[PuzzleSeat] The game's chair isn't loaded, so '{name}' has nothing to copy.");
            return;
        }
        var tree = Templates.Clone(original, transform);
        tree.name = CopyName;

        Transform poseObj = null, clickObj = null;
        int poseCount = 0, clickCount = 0;
        // The CastableTarget is whichever one its outcomes point a pose at, whatever the
        // child is called.
        foreach (var c in tree.GetComponentsInChildren(Il2CppType.Of<PlayerPose>(), true))
            if (c != null) poseCount++;
        // Only the first target whose outcomes name a pose is chosen. Later targets are just
        // counted. Cast failures are swallowed so one bad target does not stop the scan.
        foreach (var o in tree.GetComponentsInChildren(Il2CppType.Of<CastableTarget>(), true))
        {
            if (o == null) continue;
            clickCount++;
            if (poseObj != null) continue;
            try
            {
                var ct = o.TryCast<CastableTarget>();
                if (ct == null || ct.outcomes == null) continue;
                foreach (var out_ in ct.outcomes)
                    if (out_ != null && out_.playerPose != null)
                    {
                        poseObj = out_.playerPose.transform;
                        clickObj = o.transform;
                        break;
                    }
            }
            catch (System.Exception) { }
        }

        // No outcome points at a pose: take the first pose and click target in the tree.
        if (poseObj == null)
            foreach (var c in tree.GetComponentsInChildren(Il2CppType.Of<PlayerPose>(), true))
                if (c != null) { poseObj = c.transform; break; }
        // The two fallbacks are independent, so the click target may end up being one that does
        // not point at the chosen pose; CutLinks repoints its outcomes afterwards.
        if (clickObj == null)
            foreach (var o in tree.GetComponentsInChildren(Il2CppType.Of<CastableTarget>(), true))
                if (o != null) { clickObj = o.transform; break; }
        // With either part missing, the clone is destroyed and nothing is kept.
        if (poseObj == null || clickObj == null)
        {
            log.LogWarning($"[PuzzleSeat] '{name}': the game's chair has no pose or click target.");
            UnityEngine.Object.DestroyImmediate(tree);
            return;
        }

        // Undo the anchor's scale on the pose; a zero scale component is left alone
        // instead of producing NaN.
        var scale = transform.lossyScale;
        // For example, a lossy scale of (2, 0, 0.5) gives (0.5, 1, 2), so the pose keeps roughly
        // its unscaled size under a scaled anchor.
        var undo = new Vector3(
            Mathf.Approximately(scale.x, 0f) ? 1f : 1f / scale.x,
            Mathf.Approximately(scale.y, 0f) ? 1f : 1f / scale.y,
            Mathf.Approximately(scale.z, 0f) ? 1f : 1f / scale.z);

        // Reparenting without keeping world position makes the offset and turn below relative to
        // this anchor.
        poseObj.SetParent(transform, false);
        poseObj.localPosition = seatOffset;
        poseObj.localRotation = Quaternion.Euler(0f, seatTurn, 0f);
        poseObj.localScale = undo;

        // The click target sits at the anchor's origin. Its collider box, set below, decides where
        // clicks land.
        clickObj.SetParent(transform, false);
        clickObj.localPosition = Vector3.zero;
        clickObj.localRotation = Quaternion.identity;
        clickObj.localScale = Vector3.one;
        // Both parts are reparented before the clone is destroyed; otherwise they would be
        // destroyed with it.
        CutLinks(poseObj.GetComponent<PlayerPose>(), clickObj.GetComponent<CastableTarget>());
        UnityEngine.Object.DestroyImmediate(tree);

        seat = poseObj.GetComponent<PlayerPose>();
        // Both lifted parts are switched on, whatever their state was in the clone.
        poseObj.gameObject.SetActive(true);
        clickObj.gameObject.SetActive(true);

        var col = clickObj.GetComponent<BoxCollider>();
        if (col != null)
        {
            col.center = clickCenter;
            col.size = clickSize;
            col.isTrigger = col.isTrigger;
        }

        // The pose's look by seat pose; an out-of-range pose falls back to the first.
        int looksById = (int)pose;
        // Looks has 19 entries, so a pose value of 25 (or -1) uses index 0.
        if (looksById < 0 || looksById >= Looks.Length) looksById = 0;
        var look = Looks[looksById];
        Set(seat, "animatorPoseId", look.id);
        Set(seat, "cameraOffset", look.camera);
        Set(seat, "localBumOffset", look.bum);
        // One ticket per seat. The same id goes on the pose and its shell reference, Start
        // registers it, and ReseatSittingPlayers matches players against it.
        ticketId = Tickets.Allocate(1)[0];
        seat.ticket = ticketId;
        seat.shellReference = new SeaShell.ShellReference(ticketId);
    }

    /// <summary>Writes a property by reflection, through the wrapper's normal setter.</summary>
    private static void Set(object target, string member, object value)
    {
        // Failures are logged, never thrown. A Vector3 is passed through as is, and any other
        // value is converted to the property's type first.
        try
        {
            var prop = target.GetType().GetProperty(member,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (prop == null)
            {
                Plugin.log.LogWarning($"[PuzzleSeat] pose has no '{member}'");
                return;
            }
            var v = value is Vector3 ? value : System.Convert.ChangeType(value, prop.PropertyType);
            prop.SetValue(target, v);
        }
        catch (Exception ex) { Plugin.log.LogWarning($"[PuzzleSeat] could not set {member}: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Nulls the copied pose's switch, action and control references, the target's crosshair point
    /// and each outcome's prop home and peck switch. It also points every outcome at this pose. An
    /// exception logs a warning and skips the remaining links.
    /// </summary>
    private static void CutLinks(PlayerPose pose, CastableTarget target)
    {
        int cut = 0;
        try
        {
            if (pose != null)
            {
                if (pose.onEnterSwitch != null) { pose.onEnterSwitch = null; cut++; }
                if (pose.onExitSwitch != null) { pose.onExitSwitch = null; cut++; }
                if (pose.onEnterAction != null) { pose.onEnterAction = null; cut++; }
                if (pose.directSystemControl != null) { pose.directSystemControl = null; cut++; }
            }
            if (target != null && target.customCrosshairPoint != null)
            { target.customCrosshairPoint = null; cut++; }
            if (target != null && target.outcomes != null)
                foreach (var o in target.outcomes)
                {
                    if (o == null) continue;
                    if (o.propHome != null) { o.propHome = null; cut++; }
                    if (o.peckSwitch != null) { o.peckSwitch = null; cut++; }
                    // point the outcome at our pose if it isn't already
                    if (pose != null && o.playerPose != pose) o.playerPose = pose;
                }
        }
        catch (Exception ex) { Plugin.log.LogWarning($"[PuzzleSeat] could not cut a link to the game's seat: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>A pose's look: animator pose id, camera offset, bum offset.</summary>
    private struct SeatLook
    {
        public int id;
        public Vector3 camera, bum;
        public SeatLook(int id, Vector3 camera, Vector3 bum) { this.id = id; this.camera = camera; this.bum = bum; }
    }

    /// <summary>
    /// Indexed by (int)pose. Each entry gives the values written to animatorPoseId, cameraOffset
    /// and localBumOffset.
    /// </summary>
    private static readonly SeatLook[] Looks = {
        new(70, new(0f, -0.11f, -0.43f), new(0f, 0f, 2.04f)),
        new(40, new(0f, 0f, -0.3f), new(0f, -0.31f, 1.77f)),
        new(74, new(0f, -0.03f, -0.29f), new(0f, 0f, 2.04f)),
        new(84, new(0f, -0.13f, -0.5f), new(0f, 0f, 2.04f)),
        new(71, new(-0.1f, -0.15f, -0.35f), new(0f, 0f, 1.78f)),
        new(73, new(0f, -0.09f, -0.34f), new(0f, -0.45f, 2.67f)),
        new(72, new(0f, -0.11f, -0.43f), new(0f, 0f, 2.04f)),
        new(41, new(0f, 0f, -0.4f), new(0f, 0f, 1.91f)),
        new(81, new(0f, 0.01f, -0.15f), new(0f, 0f, 1.42f)),
        new(82, new(0f, 0f, -0.51f), new(0f, 0f, 1.91f)),
        new(80, new(0f, 0.05f, -0.41f), new(0f, 0f, 1.13f)),
        new(60, new(0f, 0.06f, -0.1f), new(0f, 0f, 1.48f)),
        new(87, new(0f, 0f, -0.41f), new(0f, 0f, 1.38f)),
        new(88, new(0f, 0f, -0.41f), new(0f, 0f, 1.38f)),
        new(90, new(-0.08f, 0f, 0.34f), new(0f, 0f, 2.04f)),
        new(91, new(0.08f, 0f, 0.34f), new(0f, 0f, 2.04f)),
        new(92, new(0.03f, 0f, 0.38f), new(0f, 0f, 2.04f)),
        new(93, new(0.04f, 0.07f, 0.31f), new(0f, 0f, 2.04f)),
        new(94, new(-0.1f, 0f, 0.19f), new(0f, 0f, 2.04f)),
    };

    private ushort ticketId;
    /// <summary>
    /// Clients re-seat until this time. Setting it to 0 stops re-seating for good.
    /// </summary>
    private float reseatUntil;
    /// <summary>
    /// Throttles re-seating to one attempt every 0.5 seconds.
    /// </summary>
    private float nextReseat;
    private static bool reportedShape, reportedCut;

    private void Start()
    {
        if (seat == null) return;
        // Register the pose under its ticket so the ticket office can resolve it.
        var office = LobbyNetworking.TicketOffice.instance;
        if (office == null) return;
        try
        {
            var ticketed = seat.TryCast<LobbyNetworking.ITicketed>();
            // Assigning by index overwrites any pose already registered under this ticket.
            if (ticketed != null) office.tickets[ticketId] = ticketed;
        }
        catch (Exception ex) { Plugin.log.LogWarning($"[PuzzleSeat] id registration failed: {ex.GetType().Name}: {ex.Message}"); }
        // Clients keep re-seating sitting players onto this pose for a while after start.
        reseatUntil = Time.time + 30f;
    }

    /// <summary>
    /// The ticket inside a pose reference: its shell reference's ticket, or -1 when it has none.
    /// </summary>
    internal static int TicketIn(object poseReference, System.Reflection.BindingFlags flags)
    {
        // A reference with no shell or no ticket gives -1, which never matches a ushort ticket, so
        // such players are skipped.
        object shell = MemberValue(poseReference, "shellReference", flags);
        object ticket = shell != null ? MemberValue(shell, "ticket", flags) : null;
        return ticket != null ? System.Convert.ToInt32(ticket) : -1;
    }

    /// <summary>
    /// Tries a non-indexed property first, then a field. Returns null when neither exists. The
    /// target must not be null.
    /// </summary>
    internal static object MemberValue(object target, string member, System.Reflection.BindingFlags flags)
    {
        var t = target.GetType();
        var p = t.GetProperty(member, flags);
        if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(target);
        var f = t.GetField(member, flags);
        return f != null ? f.GetValue(target) : null;
    }

    /// <summary>
    /// Handles at most one player per call: the first one whose pose reference carries this seat's
    /// ticket and who has fewer than four tries. It does nothing while the pose already has an
    /// occupant.
    /// </summary>
    private void ReseatSittingPlayers()
    {
        try
        {
            if (seat.occupant != null) return;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PlayerNetworking>()))
            {
                var net = o != null ? o.TryCast<PlayerNetworking>() : null;
                if (net == null) continue;
                var npr = MemberValue(net, "NetworkposeReference",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (npr == null || TicketIn(npr, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) != ticketId) continue;
                // At most four re-seat attempts per player.
                int tries; reseatTries.TryGetValue(net.Pointer, out tries);
                if (tries >= 4) continue;
                reseatTries[net.Pointer] = tries + 1;
                // OnSetPose(arg1, reference): a default first argument and the player's pose reference.
                var mi = ((object)net).GetType().GetMethod("OnSetPose",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Without a two-parameter OnSetPose handler, re-seating is switched off instead of
                // failing every half second.
                if (mi == null || mi.GetParameters().Length != 2)
                {
                    Plugin.log.LogWarning("[PuzzleSeat] late join: the game's OnSetPose handler wasn't found.");
                    reseatUntil = 0f;
                    return;
                }
                // The first argument is a fresh instance of that parameter's type, made with its
                // default constructor.
                var arg1 = System.Activator.CreateInstance(mi.GetParameters()[0].ParameterType);
                mi.Invoke(net, new object[] { arg1, npr });
                return;
            }
        }
        catch (Exception ex)
        {
            // Any failure also zeroes reseatUntil, so one error ends re-seating for this seat.
            var reason = ex.InnerException ?? ex; // reflection wraps the real exception
            Plugin.log.LogWarning($"[PuzzleSeat] late join re-seat failed: {reason.GetType().Name}: {reason.Message}");
            reseatUntil = 0f;
        }
    }

    private void Update()
    {
        if (seat == null) return;
        // Re-seating runs only on clients, within the 30-second window and at most every 0.5
        // seconds, and it happens before the occupancy throttle.
        if (!PuzzleSDK.IsHost && Time.time < reseatUntil && Time.time >= nextReseat)
        { nextReseat = Time.time + 0.5f; ReseatSittingPlayers(); }
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + 0.1f;
        bool now = false;
        // If reading the occupant throws, the seat counts as empty.
        try { now = seat.occupant != null; } catch (System.Exception) { }
        if (now == occupied) return;
        occupied = now;
        // Only the host raises the sit and stand events.
        if (!PuzzleSDK.IsHost) return;
        if (now) { if (onSit != null) onSit.Invoke(); }
        else { if (onStand != null) onStand.Invoke(); }
    }
}
