using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BigPuzzleSDK;

public class PuzzlePegBoard(nint ptr) : MonoBehaviour(ptr)
{
    internal bool startMarker;
    private PuzzleValidator? validator;
    private PuzzleEvent? onCorrect;
    private PuzzleEvent? onIncorrect;
    private PuzzleEvent? onMissingPegs;
    private string? lastSourceKey;
    private bool wasCorrect;
    private float nextCheck;
    private bool synced;

    internal PuzzlePegBoardSize size = PuzzlePegBoardSize.Slots5;

    internal void AutoLink(PuzzleValidator only)
    {
        // The first validator linked is kept. Later calls don't replace it.
        if (validator == null) validator = only;
    }

    /// <summary>
    /// How many slots this board is meant to have, from its <c>PuzzlePegBoardSize</c>.
    /// </summary>
    internal int ConfiguredSlots => SlotTotal(size);

    internal List<MonoBehaviour> answerFrom = [];

    internal List<int> answerFromFlap = [];

    /// <summary>
    /// Nothing routed to this board for any slot.
    /// </summary>
    internal bool AnswerFromEmpty
    {
        get
        {
            foreach (MonoBehaviour source in answerFrom)
                if (source != null) return false;
            return true;
        }
    }

    /// <summary>
    /// Points every slot at the matching flap of the display, when nothing is routed to the board yet.
    /// </summary>
    internal void AutoLinkAnswers(PuzzleDisplay display)
    {
        // This only runs when every entry is null or there are none, so a routing that was set by
        // hand is never overwritten.
        if (display == null || !AnswerFromEmpty) return;
        answerFrom = [];
        answerFromFlap = [];
        for (int slot = 0; slot < ConfiguredSlots; slot++)
        {
            answerFrom.Add(display);
            // Flaps are numbered from 1 here. Slot 0 reads flap 1.
            answerFromFlap.Add(slot + 1);
        }
    }

    private readonly List<PropHome> slots = [];
    private readonly List<PeckSwitch> switches = [];
    private readonly List<TrackedPeckState> states = [];
    private int[] current = new int[0];
    private string[]? currentSound = new string[0];
    private PropGroup[] currentGroup = new PropGroup[0];
    private List<ushort> ticketIds = [];
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    private readonly List<ushort> originalTickets = [];

    internal void SetupBoard(int index)
    {
        ManualLogSource log = Plugin.log!;
        GameObject? original = Templates.Find("LandmarksPlayerCountAny/TellerWindow/Positioner/PegBoard5Slot");
        if (original == null)
        {
            // Not at its usual place, but the game probably still has the object somewhere. Only take
            // an object under the one the game puts everything under, and never one of our own copies
            // (those are named VanillaPegBoard).
            const string PreferredPath = "TellerWindow/Positioner/PegBoard5Slot";
            foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Transform>()))
            {
                Transform? t = found.TryCast<Transform>();
                if (t == null || t.name != "PegBoard5Slot") continue;
                string path = PathOf(t);
                if (path.Contains("VanillaPegBoard")) continue;
                // The first match is kept as a fallback. A match on the preferred path replaces it
                // and ends the search.
                if (original == null) original = t.gameObject;
                if (path.EndsWith(PreferredPath))
                {
                    original = t.gameObject;
                    break;
                }
            }
            Templates.FoundBySearch(this, null, "LandmarksPlayerCountAny/TellerWindow/Positioner/PegBoard5Slot", original);
        }
        if (original == null)
        {
            log.LogWarning($"[PuzzlePegBoard] No vanilla 'PegBoard5Slot' is loaded, so '{name}' has nothing to copy.");
            return;
        }
        // The copy goes under this object but keeps the template's world scale.
        Vector3 childScale = original.transform.lossyScale;
        GameObject copy = Templates.Clone(original, transform);
        copy.name = "VanillaPegBoard";
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);
        Vector3 toLocal = transform.lossyScale;
        // lossyScale has no setter, so the local scale gets whatever's needed to come out to the
        // object's own lossyScale. Where a root scale was 0 there's nothing to divide by, so it
        // stays as the object has it.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(toLocal.x, 0) ? childScale.x : childScale.x / toLocal.x,
            Mathf.Approximately(toLocal.y, 0) ? childScale.y : childScale.y / toLocal.y,
            Mathf.Approximately(toLocal.z, 0) ? childScale.z : childScale.z / toLocal.z);
        Resize(copy);
        // Every renderer in the copy is switched on.
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true))
        {
            Renderer? r = c != null ? c.TryCast<Renderer>() : null;
            if (r != null) r.enabled = true;
        }
        // The original's own visuals and collider, which would otherwise sit there on top of it.
        Renderer? ownRenderer = GetComponent<Renderer>();
        if (ownRenderer != null) ownRenderer.enabled = false;
        Collider? ownCollider = GetComponent<Collider>();
        if (ownCollider != null) ownCollider.enabled = false;
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PeckSwitch>(), true))
        {
            PeckSwitch? peck = c != null ? c.TryCast<PeckSwitch>() : null;
            if (peck != null) switches.Add(peck);
        }
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<TrackedPeckState>(), true))
        {
            TrackedPeckState? state = c != null ? c.TryCast<TrackedPeckState>() : null;
            if (state != null) states.Add(state);
        }

        // The chosen slots in the right order, ordered by the number in their name.
        List<KeyValuePair<string, PropHome>> chosen = [];
        foreach (UnityEngine.Component c in copy.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<PropHome>(), true))
        {
            PropHome? slot = c != null ? c.TryCast<PropHome>() : null;
            if (slot == null) continue;
            // Sorted by the parent's name, or the slot's own where it has no parent.
            string owner = slot.transform.parent != null ? slot.transform.parent.name : slot.name;
            chosen.Add(new KeyValuePair<string, PropHome>(owner, slot));
        }
        chosen.Sort((a, b) => SlotNumber(a.Key).CompareTo(SlotNumber(b.Key)));
        // Tickets are laid out as switches first, then states, then slots, so a slot's ticket
        // starts at index switches.Count + states.Count. AssignTickets walks the same first two
        // groups in the same order, so the order here and there must stay the same.
        ticketIds = Tickets.Allocate(switches.Count + states.Count + chosen.Count);
        // Slot tickets start after the switch and state ones. With 3 switches and 2 states, the
        // first slot takes ticketIds[5].
        int number = switches.Count + states.Count;
        foreach (KeyValuePair<string, PropHome> pair in chosen)
        {
            PropHome slot = pair.Value;
            try
            {
                ushort ticket = ticketIds[number++];
                // One home per slot rather than sharing the original's.
                slot._ticket_k__BackingField = ticket;
                slot.shellReference = new SeaShell.ShellReference(ticket);
                slot.pinnedProp = null;
                slot.saveableHomeName = SaveableHomeName.NONE;
                slot.keepSavedWhenLeavingHome = false;
                ModGourd.MakeCrossHome(slot);
                slots.Add(slot);
            }
            catch (Exception e)
            {
                log.LogWarning($"[PuzzlePegBoard]   slot setup failed: {e.GetType().Name}: {e.Message}");
            }
        }
        // The size follows the slots that set up without error, which can be fewer than
        // ConfiguredSlots.
        current = new int[slots.Count];
        AssignTickets(false);
    }

    private static string PathOf(Transform t)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Gives each switch and state on the board its own ticket, optionally registering it with the
    /// ticket office.
    /// </summary>
    private void AssignTickets(bool register)
    {
        int n = 0;
        foreach (PeckSwitch s in switches)
        {
            // The first pass keeps s.ticket before overwriting it, so Register still receives the
            // old ticket and can drop that entry.
            if (!register) originalTickets.Add(s.ticket);
            if (register) Register(s.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            s.useTicket = true;
            s.ticket = ticketIds[n];
            s.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
        foreach (TrackedPeckState st in states)
        {
            if (!register) originalTickets.Add(st.ticket);
            if (register) Register(st.Cast<LobbyNetworking.ITicketed>(), originalTickets[n], ticketIds[n]);
            st.ticket = ticketIds[n];
            st.shellReference = new SeaShell.ShellReference(ticketIds[n]);
            n++;
        }
    }

    private static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        LobbyNetworking.TicketOffice? office = LobbyNetworking.TicketOffice.instance;
        if (office == null) return;
        try
        {
            var tickets = office.tickets;
            // The old entry is only removed when it belongs to this item.
            if (current != wanted && tickets.ContainsKey(current) && tickets[current].Pointer == item.Pointer) tickets.Remove(current);
            tickets[wanted] = item;
        }
        catch (Exception)
        {
        }
    }

    private void Start()
    {
        // SetupBoard only assigns tickets. Registering with the ticket office waits until Start.
        AssignTickets(true);
    }

    private static int SlotNumber(string slotName)
    {
        string digits = "";
        // Only the trailing digits count, so "PegSlot12" gives 12. A name with no trailing digits
        // gives int.MaxValue and sorts last.
        for (int i = slotName.Length - 1; i >= 0 && char.IsDigit(slotName[i]); i--) digits = slotName[i] + digits;
        return int.TryParse(digits, out int n) ? n : int.MaxValue;
    }

    private static int SlotTotal(PuzzlePegBoardSize s) => s switch
    {
        PuzzlePegBoardSize.Slots1 => 1,
        PuzzlePegBoardSize.Slots2 => 2,
        PuzzlePegBoardSize.Slots3 => 3,
        PuzzlePegBoardSize.Slots4 => 4,
        PuzzlePegBoardSize.Slots6 => 6,
        PuzzlePegBoardSize.Slots12 => 12,
        _ => 5,
    };

    private const float SlotSpacing = 0.45f;

    private void Resize(GameObject copy)
    {
        int total = SlotTotal(size);
        Transform? pegBoards = copy.transform.Find("PegBoard");
        if (pegBoards != null)
        {
            for (int i = 0; i < pegBoards.childCount; i++)
            {
                Transform layout = pegBoards.GetChild(i);
                // Only the layout named for the total stays active. For 5 that is
                // "PegBoard_5slot"; every other "PegBoard_*slot" is hidden.
                if (layout.name == "PegBoard_startmarker") layout.gameObject.SetActive(startMarker);
                else if (layout.name.StartsWith("PegBoard_") && layout.name.EndsWith("slot")) layout.gameObject.SetActive(layout.name == "PegBoard_" + total + "slot");
            }
        }

        Transform? slots = copy.transform.Find("PegSlots");
        Transform? prototype = slots != null ? slots.Find("PegSlot0") : null;
        if (slots == null || prototype == null)
        {
            Plugin.log!.LogWarning($"[PuzzlePegBoard] '{name}': the board's slots weren't found, so it keeps 5 slots.");
            return;
        }
        // Slots numbered at or past the wanted total go; missing ones are copied from the first.
        List<Transform> extra = [];
        // The children are listed first because destroying one while indexing would shift
        // childCount and the indices.
        for (int i = 0; i < slots.childCount; i++) extra.Add(slots.GetChild(i));
        foreach (Transform child in extra)
        {
            // A PegSlot with no trailing number reads as int.MaxValue, so it is always removed
            // here.
            if (child.name.StartsWith("PegSlot") && SlotNumber(child.name) >= total) UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        for (int i = 0; i < total; i++)
        {
            Transform? slot = slots.Find("PegSlot" + i);
            if (slot == null)
            {
                slot = UnityEngine.Object.Instantiate(prototype.gameObject, slots).Cast<GameObject>().transform;
                slot.name = "PegSlot" + i;
            }
            // Twelve slots lay out as two rows of six. Slot 7 goes to column 1, row 1, at (-0.45,
            // -0.45, 0). Every other total is one row.
            int column = total == 12 ? i % 6 : i;
            int row = total == 12 ? i / 6 : 0;
            slot.localPosition = new Vector3(-SlotSpacing * column, -SlotSpacing * row, 0f);
            slot.localRotation = prototype.localRotation;
        }
    }

    private void Update()
    {
        // The slots are polled at most every 0.2 seconds of game time, not every frame.
        if (slots.Count == 0 || Time.time < nextCheck) return;
        nextCheck = Time.time + 0.2f;
        // A change in what the sources show is rechecked without firing events.
        if (answerFrom.Count > 0)
        {
            string key = SourceKey();
            if (key != lastSourceKey)
            {
                lastSourceKey = key;
                CheckAnswer(false);
            }
        }
        // The sound and group caches are kept the same length as current, so the indexing below
        // stays in range.
        if (currentSound == null || currentSound.Length != current.Length) currentSound = new string[current.Length];
        if (currentGroup.Length != current.Length) currentGroup = new PropGroup[current.Length];
        bool changed = false;
        for (int i = 0; i < slots.Count; i++)
        {
            int occupied = OccupiedIn(slots[i]);
            string? sound = SoundIn(slots[i]);
            PropGroup group = GroupIn(slots[i]);
            // A slot counts as changed only when its occupancy, its sound or its tile group
            // differs from the last poll.
            if (occupied == current[i] && sound == currentSound![i] && group.Equals(currentGroup[i])) continue;
            current[i] = occupied;
            currentGroup[i] = group;
            currentSound[i] = sound;
            changed = true;
        }
        // The first pass checks silently when nothing changed, so the board starts out in the right
        // state without firing events.
        if (!synced)
        {
            // This flag is set on the first poll. If that poll already saw pegs, it falls through
            // and fires events for them.
            synced = true;
            if (!changed)
            {
                CheckAnswer(false);
                return;
            }
        }
        if (!changed) return;
        CheckAnswer(true);
    }

    private static int OccupiedIn(PropHome slot)
    {
        try
        {
            return slot != null && slot.pinnedProp != null ? 1 : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    // Maps a tile's group back to the set and image number it came from by searching each set's
    // images, cached once the sets have loaded.

    private static readonly Dictionary<PropGroup, (PuzzlePegSet set, int image)> pictures = new();

    private static readonly PuzzlePegSet[] searchedSets = [PuzzlePegSet.Shapes, PuzzlePegSet.Peg, PuzzlePegSet.Emotes, PuzzlePegSet.Scribbles];

    private static (PuzzlePegSet, int) PictureOf(PropGroup group)
    {
        (PuzzlePegSet, int) none = (PuzzlePegSet.Shapes, 0);
        // None is returned straight away and never cached.
        if (group.Equals(PropGroup.None)) return none;
        if (pictures.TryGetValue(group, out (PuzzlePegSet, int) known)) return known;
        (PuzzlePegSet, int) found = none;
        bool any = false;
        try
        {
            foreach (PuzzlePegSet set in searchedSets)
                for (int image = 1; image <= 15 && found.Item2 == 0; image++)
                {
                    PropGroup g = PuzzleDisplay.GroupFor((PuzzleImageSet)set, image);
                    if (!g.Equals(PropGroup.None)) any = true;
                    // If two sets share a group, the earlier set in searchedSets wins.
                    if (g.Equals(group)) found = (set, image);
                }
        }
        catch (Exception) { }
        // Only once some set has loaded, or a miss before then would be cached.
        if (any) pictures[group] = found;
        return found;
    }

    /// <summary>
    /// The tile group of the peg in this slot, or None. Sound pegs have no tile; see
    /// <see cref="SoundIn"/> for those.
    /// </summary>
    private static PropGroup GroupIn(PropHome slot)
    {
        try
        {
            Prop? prop = slot != null ? slot.pinnedProp : null;
            var renderer = prop != null ? prop.gameObject.GetComponent<PegTileRenderer>() : null;
            return renderer != null ? renderer!.propGroup : PropGroup.None;
        }
        catch (Exception)
        {
            return PropGroup.None;
        }
    }

    /// <summary>
    /// The sound this slot has, for sound pegs. Null for anything that isn't one.
    /// </summary>
    private static string? SoundIn(PropHome slot)
    {
        try
        {
            return SoundPegAudio.SoundOf(slot != null ? slot.pinnedProp : null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private int AnswerFromSet()
    {
        int found = 0;
        for (int i = 0; i < current.Length; i++) if (SourceAt(i) != null) found++;
        return found;
    }

    /// <summary>
    /// The display flap this slot counts, numbered from 0.
    /// </summary>
    private int FlapAt(int slot)
    {
        // Stored flaps count from 1. A missing entry reads as flap 1, and 0 or a negative value
        // clamps to index 0. For example, flap 3 gives index 2.
        int flap = (slot >= 0 && slot < answerFromFlap.Count ? answerFromFlap[slot] : 1) - 1;
        return flap < 0 ? 0 : flap;
    }

    /// <summary>
    /// What the quiz on this slot reads from, or null if there isn't one.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private MonoBehaviour? SourceAt(int slot)
    {
        MonoBehaviour? source = slot >= 0 && slot < answerFrom.Count ? answerFrom[slot] : null;
        // A destroyed Unity object compares equal to null, so the result is turned into a real
        // null for the callers.
        return source != null ? source : null;
    }

    /// <summary>
    /// What the slots' sources show right now, picture or sound, used to tell that something's
    /// changed without caring which.
    /// </summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    private string SourceKey()
    {
        var key = new StringBuilder();
        for (int i = 0; i < slots.Count && i < answerFrom.Count; i++)
        {
            MonoBehaviour? source = SourceAt(i);
            if (source != null)
            {
                var display = source.TryCast<PuzzleDisplay>();
                // Each slot adds a segment such as "d4/2;" for a display or "sbell;" for a sound
                // control. A slot with no source still adds ";", so the slot positions stay lined
                // up.
                if (display != null) key.Append('d').Append(display.ImageAt(FlapAt(i))).Append('/').Append((int)display.ImageSetAt(FlapAt(i)));
                else
                {
                    var control = source.TryCast<PuzzleSoundPegAnswer>();
                    if (control != null) key.Append('s').Append(control.CurrentSound);
                }
            }
            key.Append(';');
        }
        return key.ToString();
    }

    private void CheckAnswer(bool fire)
    {
        bool answered = false;
        // hasAnswer is true when at least one slot has a source. With no sources at all, no event
        // fires except a missing-pegs one.
        for (int i = 0; i < current.Length && !answered; i++) answered = SourceAt(i) != null;
        bool hasAnswer = answered;
        bool result = hasAnswer;
        bool missing = false;
        for (int i = 0; i < current.Length; i++)
        {
            bool empty = false;
            string? wantSound = null;
            PropGroup wantGroup = PropGroup.None;
            // A flap past the display's end, an image with no tile group, or a slot with no usable
            // source can't be satisfied.
            bool satisfied = true;
            MonoBehaviour? source = SourceAt(i);
            if (source != null)
            {
                PuzzleDisplay? display = source.TryCast<PuzzleDisplay>();
                PuzzleSoundPegAnswer? control = display == null ? source.TryCast<PuzzleSoundPegAnswer>() : null;
                if (display != null)
                {
                    int flap = FlapAt(i);
                    int image = display.ImageAt(flap);
                    PuzzleImageSet imageSet = display.ImageSetAt(flap);
                    if (flap >= display.FlapCount) satisfied = false;
                    else if (image <= 0) empty = true;
                    else
                    {
                        wantGroup = PuzzleDisplay.GroupFor(imageSet, image);
                        satisfied = !wantGroup.Equals(PropGroup.None);
                    }
                }
                else if (control != null) wantSound = SoundPegAudio.Normalize(control.CurrentSound);
                else satisfied = false;
            }
            else satisfied = false;
            // This is worked out before the skip below, so missing still covers every slot after
            // the result has already failed. A slot whose flap shows no image is expected to be
            // empty and never counts as missing.
            if (current[i] == 0 && !empty) missing = true;
            if (!satisfied) result = false;
            // Once the result is false, the remaining comparisons are skipped. Only the missing
            // and satisfied flags keep being gathered.
            if (!result) continue;
            if (empty)
            {
                // A slot that should be empty fails if any peg sits in it.
                if (current[i] != 0) result = false;
            }
            else if (wantSound != null)
            {
                string? wasSound = i < currentSound!.Length ? currentSound[i] : null;
                // Both sides go through Normalize and compare case-insensitively. A slot with no
                // sound peg fails.
                if (wasSound == null || !string.Equals(SoundPegAudio.Normalize(wasSound), wantSound, StringComparison.OrdinalIgnoreCase)) result = false;
            }
            else
            {
                // Image pegs match on the tile's group.
                if (!(current[i] != 0 && i < currentGroup.Length && currentGroup[i].Equals(wantGroup))) result = false;
            }
        }
        wasCorrect = result;

        // Only the host drives the validator.
        if (validator != null && PuzzleSDK.IsHost)
        {
            validator.SetCorrect(result);
            // Missing pegs switch the validator off. A full board switches it on, whether the
            // answer is right or wrong.
            if (missing) validator.TurnOff();
            else validator.TurnOn();
        }
        if (!fire) return;
        // A correct answer outranks missing pegs, and missing pegs outrank incorrect.
        if (result) onCorrect?.Invoke();
        else if (missing) onMissingPegs?.Invoke();
        else if (hasAnswer) onIncorrect?.Invoke();
    }

    /// <summary>Slots on this board.</summary>
    public int SlotCount => current.Length;

    /// <summary>True when the last check found every slot correct.</summary>
    public bool IsCorrect => wasCorrect;

    /// <summary>What's at a slot and what it reads as. Out of range, or a slot nothing is on, is Empty.</summary>
    [Il2CppInterop.Runtime.Attributes.HideFromIl2Cpp]
    public PegSlot GetSlot(int slot)
    {
        PegSlot none = new PegSlot { Type = PuzzlePegType.Empty, ImageSet = PuzzlePegSet.Shapes, Image = 0, Sound = "" };
        // The slot is Empty if it falls outside any of the three arrays.
        if (slot < 0 || slot >= current.Length || slot >= currentSound!.Length || slot >= currentGroup.Length) return none;
        // A sound is checked before occupancy, so a sound peg reads as Sound and never as Image.
        if (currentSound[slot] != null)
        {
            none.Type = PuzzlePegType.Sound;
            none.Sound = currentSound[slot]!;
            return none;
        }
        if (current[slot] == 0) return none;
        none.Type = PuzzlePegType.Image;
        var (set, image) = PictureOf(currentGroup[slot]);
        none.ImageSet = set;
        // An occupied slot whose group isn't found in any searched set reads as Image -1, and its
        // ImageSet stays Shapes.
        none.Image = image > 0 ? image : -1;
        return none;
    }
}
