using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BigPuzzleSDK;

/// <summary>
/// A lamp the mod can switch, and recolour, by itself, without the operator lifting a finger.
/// <para>
/// You name one of the game's own lamps (the red emergency light, the small desk lamp, a strip light), and this
/// adopts a working copy of it. That copy is the real thing: same glowing shell, same light, same sound, all of
/// it built by the game. What the game can not give you, it puts in place here: a colour, that then goes out to
/// every player, and a way to switch it on and off that anything can use.
/// </para>
/// </summary>
public class PuzzleLight : MonoBehaviour
{
    const string CopyName = "VanillaLight";

    PuzzleLightType type;

    /// <summary>How far the light reaches. 0 leaves the copy's own range.</summary>
    float range;

    /// <summary>
    /// How bright the light is while on. 0 leaves the intensity the copied lamp was built with.
    /// </summary>
    float intensity;

    /// <summary>A spot light's beam angle, in degrees. 0 leaves the copy's own angle.</summary>
    float spotAngle;

    /// <summary>Whether the lamp is switched on.</summary>
    public bool IsOn => on;
    /// <summary>Whether a colour party is running.</summary>
    public bool IsParty => party;
    /// <summary>Has an operator recoloured this lamp, so the game's own light is replaced by this one's.</summary>
    bool useCustomColor;
    bool colorChecked;

    SyncedValue syncR, syncG, syncB;
    int hostR, hostG, hostB; // the synced colour parts, as 0..255
    List<Light> lights = new();

    /// <remarks>Each light's strength as built (or as set by intensity), so a party's dim can be put back.</remarks>
    List<float> baseIntensity = new();
    /// <summary>What each light's colour was built in, put back when the lamp returns to the game's own look.</summary>
    List<Color> baseLightColor = new();

    const float PartyFadeSeconds = 1f;
    /// <summary>
    /// How long each new colour takes to arrive; the dip in brightness runs over the same time.
    /// </summary>
    const float PartyTransitionSeconds = 1.5f;
    const float PartyDip = 0.5f;
    /// <summary>How deep the breathing goes: 0.12 is about twelve percent off the top of the level it is on.</summary>
    const float BreathDepth = 0.12f;
    const float PartyHoldMinSeconds = 1.5f;
    const float PartyHoldMaxSeconds = 6f;

    /// <summary>How long any one colour holds, on every copy, because there is one die rolled for the lamp, not one per head.</summary>
    SyncedValue syncHold;

    bool party, partyFromHost;
    float partyStart, partyHold = 3f, partyHue;
    Color partyPrev = Color.white, savedColor, shownColor = Color.white;
    bool savedCustom;
    float partyBegin;

    /// <remarks>The breath's rate and where in its cycle a given lamp starts it, fixed when a party does, so lamps on the same wall are not caught breathing in time.</remarks>
    float breathRate, breathPhase;

    /// <summary>The brightness factor a party or a fade is currently at; 1 is full.</summary>
    float level = 1f;

    /// <summary>One colour's full cycle in a party: its transition, then its hold.</summary>
    float PartyCycleSeconds => PartyTransitionSeconds + partyHold;

    const float PartyEndFadeSeconds = 1f;
    /// <summary>"None" is not a colour: the lamp goes back to the look it was built in.</summary>
    bool fadeThenDefault;

    bool fading;
    float fadeStart;
    Color fadeFromColor;
    float fadeFromLevel;
    Color fadeFromLens; // what the lamp was showing when the fade began
    SyncedValue syncParty;
    /// <summary>
    /// When the next periodic repaint of a custom colour is due.
    /// </summary>
    float recolorAt;

    const int OnValue = 1, OffValue = 0;

    /// <summary>The state machine that answers the toggle.</summary>
    TrackedPeckState lampState;
    Light lamp;            // the first light, switched directly only when there is no state machine
    bool on, primed;

    /// <summary>
    /// The shader property that colours a lens: it glows, without making a light.
    /// </summary>
    const string LensColorProperty = "_TintMask0";
    const string EmissiveMaskProperty = "_EmissiveMask0";
    const float EmissiveOnValue = 5f;

    bool glowScanned;
    List<Renderer> glowRenderers = new();
    List<Color> glowOriginal = new();

    float nudgeAt, nudgeBack;

    public PuzzleLight(IntPtr ptr) : base(ptr) { }

    static string TemplateName(PuzzleLightType kind) => GameRefs.Light.TemplateName(kind);
    static string ExactPath(PuzzleLightType kind) => GameRefs.Light.ExactPath(kind);
    static string PreferredPath(PuzzleLightType kind) => GameRefs.Light.PreferredPath(kind);

    /// <summary>Unity's instance names carry " (1)" when there is already one of the name, and this copy is usually there.</summary>
    static bool NameMatches(string actual, string wanted)
    {
        // A name such as "Lamp (2)" matches "Lamp", but "Lamp2" does not, because the match needs
        // the space and bracket.
        return actual == wanted || actual.StartsWith(wanted + " (");
    }

    /// <summary>The colour the lamp is wearing right now: what the whole copy is tinted with, if an operator has chosen one, and otherwise white.</summary>
    public Color CurrentColor => color;

    List<ushort> ticketIds = new();
    // The numbers the copied parts came with, kept by the first AssignTickets pass before it
    // writes theirs over them: the slots that Start moves the parts out of.
    readonly List<ushort> originalTickets = new();

    internal void SetupLight(int index)
    {
        var log = Plugin.log;
        var template = Templates.Find(ExactPath(type));
        if (template == null)
        {
            foreach (var extra in GameRefs.Light.ExtraPaths(type))
            {
                template = Templates.Find(extra);
                if (template != null) break;
            }
        }
        if (template == null)
        {
            var hits = Resources.FindObjectsOfTypeAll(Il2CppType.Of<HouseLight>());
            for (int i = 0; i < hits.Length; i++)
            {
                var hl = hits[i].TryCast<HouseLight>();
                if (hl == null) continue;
                var root = hl.transform.parent;
                // The search climbs at most four parents from a HouseLight to find the template's
                // root. A light buried deeper than that is skipped.
                for (int up = 0; up < 4 && root != null && !NameMatches(root.name, TemplateName(type)); up++)
                    root = root.parent;
                if (root == null || !NameMatches(root.name, TemplateName(type))) continue;
                string where = PathOf(root);
                // Copies this component made are also named after the template, so they are left
                // out to stop one copy being cloned from another.
                if (where.Contains(CopyName)) continue;
                if (template == null) template = root.gameObject;
                // The first match is only kept as a fallback. A match at the preferred path
                // replaces it and ends the search.
                if (where.EndsWith(PreferredPath(type))) { template = root.gameObject; break; }
            }
            Templates.FoundBySearch(this, type.ToString(), ExactPath(type), template);
        }
        if (template == null)
        {
            log.LogWarning(
                $"[PuzzleLight] No vanilla '{TemplateName(type)}' is loaded, so '{name}' ({type}) has nothing to copy.");
            return;
        }

        var baseScale = template.transform.lossyScale;
        var copy = Templates.Clone(template, this.transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);
        // The copy keeps the template's world size, whatever this object's own scale is.
        var cs = this.transform.lossyScale;
        // A zero scale on any axis keeps the template's own value for that axis, to avoid dividing
        // by zero.
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(cs.x, 0f) ? baseScale.x : baseScale.x / cs.x,
            Mathf.Approximately(cs.y, 0f) ? baseScale.y : baseScale.y / cs.y,
            Mathf.Approximately(cs.z, 0f) ? baseScale.z : baseScale.z / cs.z);
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true))
        {
            var rr = r != null ? r.TryCast<Renderer>() : null;
            if (rr != null) rr.enabled = true;
        }

        foreach (var source in copy.GetComponentsInChildren<Light>(true))
        {
            var light = source != null ? source.TryCast<Light>() : null;
            if (light == null) continue;
            if (lamp == null) lamp = light;
            lights.Add(light);
            log.LogInfo(
                $"[PuzzleLight] '{name}' ({type}): the lamp's own light is {light.type}, " +
                $"range {light.range:0.##}, intensity {light.intensity:0.##}, " +
                $"spot angle {light.spotAngle:0.#}, shadows {light.shadows}.");
            baseLightColor.Add(light.color);
            // Range and angle are applied now. Intensity waits until the lamp is on, so
            // baseIntensity below still records the intensity it was built with whenever none is
            // configured.
            ApplyLightSettingsTo(light, lampOn: false);
            // 0 keeps whatever intensity the lamp was built with.
            baseIntensity.Add(intensity > 0f ? intensity : light.intensity);
        }

        foreach (var source in copy.GetComponentsInChildren<PropertyBlockHelper>(true))
        {
            var helper = source != null ? source.TryCast<PropertyBlockHelper>() : null;
            if (helper == null) continue;
            glowHelpers.Add(helper);
        }

        var render = GetComponent<Renderer>();
        if (render != null) render.enabled = false; // the copy's shell is what you see
        var col = GetComponent<Collider>();
        if (col != null) col.enabled = false;

        foreach (var source in copy.GetComponentsInChildren<PeckSwitch>(true))
        {
            var sw = source != null ? source.TryCast<PeckSwitch>() : null;
            if (sw == null) continue;
            switches.Add(sw);
        }
        foreach (var source in copy.GetComponentsInChildren<TrackedPeckState>(true))
        {
            var st = source != null ? source.TryCast<TrackedPeckState>() : null;
            if (st == null) continue;
            states.Add(st);
            // Prefer the state machine directly under the copy's root; otherwise the first one found.
            if (lampState == null && st.transform.parent == copy.transform) lampState = st;
        }
        if (lampState == null && states.Count > 0) lampState = states[0];

        // One id for each switch and each state, in that order. AssignTickets hands them out by
        // the same index, so both lists have to keep their order.
        ticketIds = Tickets.Allocate(switches.Count + states.Count, null,
            "C:\\Users\\Evnelia\\Documents\\GitHub\\big-puzzle-sdk\\Mod\\PuzzleLight.cs");
        // No registration happens here; Start does it, once the ticket office can take the ids.
        AssignTickets(register: false);

        syncR = new SyncedValue(this.transform, "light r " + base.name);
        syncG = new SyncedValue(this.transform, "light g " + base.name);
        syncB = new SyncedValue(this.transform, "light b " + base.name);
        syncParty = new SyncedValue(this.transform, "light party " + base.name);
        syncHold = new SyncedValue(this.transform, "light hold " + base.name);

        if (lampState == null)
            log.LogWarning(
                $"[PuzzleLight] The copy for '{name}' has no state to drive; only its light will be switched " +
                "(the lamp's glow and sound may not follow).");
    }

    /// <summary>A transform's path from the top of the set, stopping at stopAt when one is given (one copy's own subtree, not the room).</summary>
    static string PathOf(Transform t, Transform stopAt = null)
    {
        string p = t.name;
        for (var up = t.parent; up != null && up != stopAt; up = up.parent) p = up.name + "/" + p;
        return p;
    }

    /// <summary>The copy's switching parts read the lamp's id, and they read it live, so a part that keeps the template's is a toggle that only toggles the template.</summary>
    void AssignTickets(bool register)
    {
        int i = 0;
        foreach (var sw in switches)
        {
            if (!register) originalTickets.Add(sw.ticket);
            if (register) Register(sw.Cast<LobbyNetworking.ITicketed>(), originalTickets[i], ticketIds[i]);
            sw.useTicket = true;
            sw.ticket = ticketIds[i];
            sw.shellReference = new SeaShell.ShellReference(ticketIds[i]);
            i++;
        }
        foreach (var st in states)
        {
            if (!register) originalTickets.Add(st.ticket);
            if (register) Register(st.Cast<LobbyNetworking.ITicketed>(), originalTickets[i], ticketIds[i]);
            st.ticket = ticketIds[i];
            st.shellReference = new SeaShell.ShellReference(ticketIds[i]);
            i++;
        }
    }

    static void Register(LobbyNetworking.ITicketed item, ushort current, ushort wanted)
    {
        var office = LobbyNetworking.TicketOffice.instance;
        if (office == null) return;
        try
        {
            var tickets = office.tickets;
            // The old key is removed only if it still points at this same item, so an entry for
            // the template, or for another copy that shares the old id, stays in place.
            if (current != wanted && tickets.ContainsKey(current)
                && tickets[current].Pointer == item.Pointer) tickets.Remove(current);
            tickets[wanted] = item;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning("[PuzzleLight] id registration failed: " + e.GetType().Name + ": " + e.Message);
        }
    }

    void Start()
    {
        // Registration runs here rather than at setup because the ids must be live before the
        // switches are pecked.
        AssignTickets(register: true);

        if (syncR != null)
        {
            // Each channel carries one colour part shifted down by 128; the receiver adds it back.
            syncR.onChanged = (v) => { hostR = v + 128; OnHostColor(); };
            syncG.onChanged = (v) => { hostG = v + 128; OnHostColor(); };
            syncB.onChanged = (v) => { hostB = v + 128; OnHostColor(); };
            syncR.Register();
            syncG.Register();
            syncB.Register();
            syncParty.onChanged = OnHostParty;
            syncParty.Register();
            // The host sends the hold in tenths of a second; clamping to 10..127 keeps it between
            // 1 and 12.7 seconds, so a roll of 3.4 seconds arrives as 34 and is read back as 3.4.
            syncHold.onChanged = (v) => partyHold = Mathf.Clamp(v, 10, 127) / 10f;
            syncHold.Register();
            // These start from the locally set colour, so a single channel that changes before the
            // other two does not mix with zeros.
            hostR = Mathf.RoundToInt(color.r * 255f);
            hostG = Mathf.RoundToInt(color.g * 255f);
            hostB = Mathf.RoundToInt(color.b * 255f);
        }
    }

    void OnHostColor()
    {
        color = new Color(hostR / 255f, hostG / 255f, hostB / 255f, 1f);
        useCustomColor = true;
        if (party)
        {
            // A new colour during a party starts its own transition from what is showing.
            partyPrev = shownColor;
            partyStart = Time.time;
        }
        ApplyColor();
    }

    void OnHostParty(int value)
    {
        if (value == 1) // a party started
        {
            party = true;
            fading = false; // a start after a stop is cut off mid-fade, at wherever it has got to
            partyBegin = partyStart = Time.time;
            // A client has no saved colour, so the party starts its first transition from whatever
            // it is showing, either the custom colour or white.
            partyPrev = shownColor = useCustomColor ? color : Color.white;
            RandomBreath();
            return;
        }
        // Value 3 fades back to the earlier colour, and 4 fades back to the game's own look. A
        // stop that arrives with no party running is ignored, so a repeated message does not start
        // a second fade.
        if (value == 3 || value == 4) // a stop with a fade: 4 ends on the game's own look
        {
            if (!party) return;
            party = false;
            fadeThenDefault = value == 4;
            BeginFade();
            return;
        }
        // Values 0 and 2 cut straight off with no fade, and any dim a party or fade left behind is
        // put back to full.
        if (party || fading)
        {
            party = false;
            fading = false;
            level = 1f;
            RestoreIntensity();
        }
        // Value 2 means "no colour": the custom tint is dropped and the game's own light and lens
        // come back.
        if (value == 2)
        {
            useCustomColor = false;
            color = Color.white;
            RestoreVanilla();
        }
        else if (useCustomColor) ApplyColor();
    }

    void Update()
    {
        if (!colorChecked)
        {
            colorChecked = true;
            // A colour set before the first frame, other than white, counts as custom. This check
            // runs once.
            if (!useCustomColor) useCustomColor = color != Color.white;
        }
        if (useCustomColor && syncR != null && SyncedValue.IsHost)
        {
            // Each colour part is shifted down by 128 to fit the channel, so 0..255 goes out as
            // -128..127. Full red, 1.0, is sent as 255 - 128 = 127, and the receiver adds 128
            // back.
            syncR.Push(Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f) - 128);
            syncG.Push(Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f) - 128);
            syncB.Push(Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f) - 128);
        }
        // Only the host rolls the next colour. Clients follow through the synced colour and hold,
        // so every copy changes together.
        if (party && SyncedValue.IsHost && primed && Time.time >= partyStart + PartyCycleSeconds)
            NextPartyColor();
        // Outside a party, a custom colour is painted again every 0.2 seconds, because the game
        // writes its own colour when it switches.
        if (useCustomColor && primed && !party && Time.time >= recolorAt)
        {
            recolorAt = Time.time + 0.2f;
            ApplyColor();
        }

        // A brief flick off and back on after the first switch-on, so the state machine settles on its lit look.
        if (nudgeAt > 0f && Time.time >= nudgeAt)
        {
            nudgeAt = 0f;
            if (on && lampState != null && !party && !fading)
            {
                // Because OnValue - 1 is OffValue, this is a brief switch-off that is turned back
                // on 0.15 seconds later.
                lampState.SetState(OnValue - 1);
                nudgeBack = Time.time + 0.15f;
            }
        }
        if (nudgeBack > 0f && Time.time >= nudgeBack)
        {
            nudgeBack = 0f;
            if (on && lampState != null) lampState.SetState(OnValue);
        }
        if (primed && !diagDone && Time.time >= diagAt)
        {
            diagDone = true;
            Diagnose();
        }

        // The first Update applies the starting on/off state quietly, and it sets a timer for the
        // diagnostic line 4 seconds later.
        if (primed) return;
        diagAt = Time.time + 4f;
        primed = true;
        Apply(on, quiet: true);
    }

    Color color = Color.white;

    /// <summary>
    /// The heads, read once. The game draws a light's lens by hand with its own helper, so the glow the operator
    /// reads is on a block of their values, not the material's: drive the material and the lamp is seen to switch
    /// and the lens does not change. Collected at build time, not scanned for at run time.
    /// </summary>
    List<PropertyBlockHelper> glowHelpers = new();

    /// <summary>The strength of each helper's emissive row as built, by helper and row.</summary>
    Dictionary<(IntPtr helper, int row), float> builtLevels = new();

    List<PeckSwitch> switches = new();
    List<TrackedPeckState> states = new();

    void LateUpdate()
    {
        if (!primed) return;
        if (party)
        {
            // The hold follows the transition, so t keeps growing until the next colour arrives.
            // From that point deepen stays at 1 and shownColor stays on the target colour.
            float t = Time.time - partyStart;
            shownColor = Color.Lerp(partyPrev, color, Mathf.SmoothStep(0f, 1f, t / PartyTransitionSeconds));
            // Down and back up, and the colour moves while it is down: that is the dip. Without it the
            // transition is a glide between two colours with no moment separating them.
            float deepen = t < PartyTransitionSeconds
                ? 1f - PartyDip * Mathf.Sin(Mathf.PI * t / PartyTransitionSeconds)
                : 1f;
            // The whole level eases in over the party's first second.
            float settle = Mathf.SmoothStep(0f, 1f, (Time.time - partyBegin) / PartyFadeSeconds);
            // Then the steady breathing on top.
            float breath = 1f - BreathDepth * (0.5f + 0.5f * Mathf.Sin(Time.time * breathRate + breathPhase));
            // The three factors multiply together. For example, at the deepest point of the dip
            // during a breath's trough, the level is 0.5 * 1 * 0.88 = 0.44.
            level = deepen * settle * breath;
            for (int i = 0; i < lights.Count; i++)
            {
                try
                {
                    if (lights[i] == null) continue;
                    lights[i].intensity = baseIntensity[i] * level;
                    lights[i].color = shownColor;
                }
                catch (Exception) { }
            }
            ApplyGlow(); // the lens follows the same colour and level
        }
        else if (!fading)
        {
            for (int i = 0; i < lights.Count; i++) ApplyLightSettingsTo(lights[i], on);
            if (useCustomColor) ApplyGlow(); // the game sets the glow per switch, so each one re-asserts the colour
        }
        else
        {
            float t = FadeAmount();
            for (int i = 0; i < lights.Count; i++)
            {
                try
                {
                    if (lights[i] == null) continue;
                    // The fade starts from whatever level the party had reached and ends at full
                    // strength with each light's colour as built, so nothing jumps when FinishFade
                    // takes over.
                    lights[i].intensity = baseIntensity[i] * Mathf.Lerp(fadeFromLevel, 1f, t);
                    lights[i].color = Color.Lerp(fadeFromColor, baseLightColor[i], t);
                }
                catch (Exception) { }
            }
            ApplyGlow();
            // The fade is finished only after LateUpdate has written the final lerp step, t = 1.
            if (Time.time - fadeStart >= PartyEndFadeSeconds) FinishFade();
        }
    }

    void ApplyLightSettingsTo(Light target, bool lampOn)
    {
        if (target == null) return;
        try
        {
            if (range > 0f) target.range = range;
            if (spotAngle > 0f && target.type == LightType.Spot)
            {
                target.spotAngle = spotAngle;
                // The inner angle can never be wider than the outer angle, so it is clamped down
                // to it.
                if (target.innerSpotAngle > spotAngle) target.innerSpotAngle = spotAngle;
            }
            if (lampOn && intensity > 0f) target.intensity = intensity;
        }
        catch (Exception) { }
    }

    /// <summary>Where the off-fade has got to, eased, in 0..1.</summary>
    float FadeAmount()
    {
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - fadeStart) / PartyEndFadeSeconds));
    }

    /// <summary>The party ended: start a one-second fade from what the lamp is showing.</summary>
    void BeginFade()
    {
        fading = true;
        fadeStart = Time.time;
        fadeFromColor = shownColor; // what it is actually showing, not the colour it had picked next
        fadeFromLevel = level;      // already down in a party's dim, or a point or two from full when it ends
        // The lens is recorded as it is showing, meaning the hue scaled by the dim, so that the
        // fade starts from the same brightness the party ended on.
        fadeFromLens = Color.Lerp(Color.black, Hue(shownColor), level);
    }

    void FinishFade()
    {
        fading = false;
        level = 1f;
        RestoreIntensity();
        if (fadeThenDefault)
        {
            color = Color.white;
            useCustomColor = false;
            RestoreVanilla();
        }
        else if (SyncedValue.IsHost)
        {
            // Only the host puts the saved colour back; a client takes the host's colour instead.
            color = savedColor;
            useCustomColor = true;
            ApplyColor();
        }
    }

    /// <summary>Lamp i's lens during a fade or a party, and otherwise the chosen colour at full brightness.</summary>
    Color LensFor(int i)
    {
        if (fading)
            return Color.Lerp(fadeFromLens, i < glowOriginal.Count ? glowOriginal[i] : Color.white, FadeAmount());
        if (party)
            return Color.Lerp(Color.black, Hue(shownColor), level);
        return Hue(color);
    }

    /// <summary>A colour at its own full brightness, kept hue, with the dim kept apart.</summary>
    static Color Hue(Color c)
    {
        // Dividing by the largest part brings the colour to full brightness and keeps its hue:
        // (0.2, 0.1, 0) becomes (1, 0.5, 0). Black has no hue, so it becomes white.
        float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return m <= 0f ? Color.white : new Color(c.r / m, c.g / m, c.b / m, 1f);
    }

    /// <summary>A breath's rate and phase for a party that is starting: every lamp sets its own, once, so they set off in different places in the cycle.</summary>
    void RandomBreath()
    {
        breathRate = Random.Range(1f, 1.8f) * 2f * Mathf.PI;
        breathPhase = Random.Range(0f, Mathf.PI * 2f);
    }

    /// <summary>The host's next colour: a bigger turn from the one it is leaving (at least 0.2 on the wheel), full strength, by the host's own roll since a client never does this.</summary>
    void NextPartyColor()
    {
        partyPrev = shownColor;
        // A turn of 0.2 to 0.8 around the wheel, taken modulo 1, keeps each new hue at least 0.2
        // from the last on either side. For example, 0.9 plus 0.3 wraps to 0.2.
        partyHue = Mathf.Repeat(partyHue + Random.Range(0.2f, 0.8f), 1f);
        color = Color.HSVToRGB(partyHue, Random.Range(0.75f, 1f), 1f);
        useCustomColor = true;
        // The hold time is rolled once, here, and shared with every copy so they change together.
        int seconds = Mathf.RoundToInt(Random.Range(PartyHoldMinSeconds, PartyHoldMaxSeconds) * 10f);
        partyHold = seconds / 10f;
        if (syncHold != null) syncHold.Push(seconds);
        partyStart = Time.time;
        ApplyColor();
    }

    /// <summary>Put every lamp's own strength back where it was built (a party dims it, and that dim should not be what they are left with).</summary>
    void RestoreIntensity()
    {
        for (int i = 0; i < lights.Count; i++)
        {
            try { if (lights[i] != null) lights[i].intensity = baseIntensity[i]; }
            catch (Exception) { }
        }
    }

    /// <summary>The game's own light colour, and its own lens (what "that is what it was before" means for this lamp, not a set of defaults).</summary>
    void RestoreVanilla()
    {
        for (int i = 0; i < lights.Count; i++)
        {
            try { if (lights[i] != null) lights[i].color = baseLightColor[i]; }
            catch (Exception) { }
        }
        if (!glowScanned) ScanGlow();
        for (int i = 0; i < glowRenderers.Count && i < glowOriginal.Count; i++)
        {
            try { if (glowRenderers[i] != null) glowRenderers[i].material.SetColor(LensColorProperty, glowOriginal[i]); }
            catch (Exception) { }
        }
    }

    void ApplyColor()
    {
        if (!useCustomColor) return;
        var log = Plugin.log;

        foreach (var light in lights)
        {
            try { if (light != null) light.color = color; }
            catch (Exception) { }
        }
        ApplyGlow();
        foreach (var helper in glowHelpers)
        {
            if (helper == null) continue;
            try
            {
                var settings = helper.colorSettings;
                if (settings == null || settings.Count == 0) continue;

                // Where the helper has emissive colours, only those are tinted.
                bool hasEmissive = false;
                // If any row is an emissive one, only the emissive rows are tinted, so base
                // colours stay as built. If no row is emissive, every row is tinted.
                for (int e = 0; e < settings.Count; e++)
                    if ((settings[e].propertyName ?? "").ToLowerInvariant().Contains("emis")) hasEmissive = true;
                for (int i = 0; i < settings.Count; i++)
                {
                    var row = settings[i];
                    if (hasEmissive && !(row.propertyName ?? "").ToLowerInvariant().Contains("emis")) continue;
                    Color old = row.color;
                    // An HDR emissive row keeps its strength as built. A built value of (3, 1, 0)
                    // gives a level of 3, and the new colour is scaled by 3. Rows at or below 1 are
                    // scaled by 1. The level is remembered the first time, not read from a repaint.
                    if (!builtLevels.TryGetValue((helper.Pointer, i), out float level))
                        builtLevels[(helper.Pointer, i)] = level = Mathf.Max(1f, Mathf.Max(old.r, Mathf.Max(old.g, old.b)));
                    row.color = new Color(color.r * level, color.g * level, color.b * level, old.a);
                    settings[i] = row;
                }
                helper.Refresh();
            }
            catch (Exception e)
            {
                log.LogWarning($"[PuzzleLight] '{name}' could not recolour '{helper.name}': {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Collects, once, the renderer behind each helper whose material has a lens colour, and that colour as built.
    /// </summary>
    void ScanGlow()
    {
        glowScanned = true;
        foreach (var helper in glowHelpers)
        {
            if (helper == null) continue;
            try
            {
                var target = helper.targetRenderer;
                if (target == null) target = helper.gameObject.GetComponent<Renderer>();
                var mat = target != null ? target.sharedMaterial : null;
                if (mat == null || !mat.HasProperty(LensColorProperty)) continue;
                glowRenderers.Add(target);
                glowOriginal.Add(mat.GetColor(LensColorProperty));
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Write the lens colour the materials read, and outside a party or fade the emissive mask for on or off.
    /// Called from the same place the light colour is updated, so the two cannot diverge.
    /// </summary>
    void ApplyGlow()
    {
        if (!glowScanned) ScanGlow();
        // A black colour outside a party or fade is never written to the lens, so the lens does
        // not go dark without a hue.
        if (!party && !fading && Mathf.Max(color.r, Mathf.Max(color.g, color.b)) <= 0f) return;

        for (int i = 0; i < glowRenderers.Count; i++)
        {
            var target = glowRenderers[i];
            if (target == null) continue;
            try
            {
                target.material.SetColor(LensColorProperty, LensFor(i));
                if (!party && !fading)
                    target.material.SetFloat(EmissiveMaskProperty, on ? EmissiveOnValue : 0f);
            }
            catch (Exception) { }
        }
    }

    // -- Public API -------------------------------------------------------

    /// <summary>
    /// Tint the lamp: "#RRGGBB", "RRGGBB" or a plain colour name ("white", "red"). Host only; any party ends first.
    /// </summary>
    public void SetColor(string hex)
    {
        if (!PuzzleSDK.IsHost) return;
        if (string.IsNullOrEmpty(hex)
            || (!ColorUtility.TryParseHtmlString(hex, out var c)
                && !ColorUtility.TryParseHtmlString("#" + hex, out c)))
        {
            Plugin.log.LogWarning($"[PuzzleLight] '{name}': '{hex}' is not a colour like #FF0000");
            return;
        }
        // A new colour ends a party straight away with no fade, and the new colour then replaces
        // the saved one.
        if (party || fading) EndParty(turnOff: false);
        color = c;
        useCustomColor = true;
        ApplyColor();
    }

    void SetOn(bool value)
    {
        if (on == value && primed) return;
        on = value;
        if (primed) Apply(value, quiet: false);
    }

    /// <summary>
    /// Host only: switches the lamp on, ending any party first.
    /// </summary>
    public void TurnOn()
    {
        if (!PuzzleSDK.IsHost) return;
        if (party || fading) EndParty(turnOff: false);
        SetOn(true);
    }

    public void TurnOff()
    {
        if (!PuzzleSDK.IsHost) return;
        if (party || fading) EndParty(turnOff: false);
        SetOn(false);
    }

    /// <summary>Starts a random party: any custom colour is kept and put back when it stops, and the light is turned on for it.</summary>
    public void StartParty()
    {
        if (!PuzzleSDK.IsHost || party) return;
        // A party that is still fading out is finished first, so savedColor captures the restored
        // colour and not the colour in the middle of the fade.
        if (fading) FinishFade();
        party = true;
        savedColor = color;
        savedCustom = useCustomColor;
        partyHue = Random.value;
        partyBegin = Time.time;
        shownColor = savedCustom ? savedColor : Color.white;
        RandomBreath();
        // The start message goes out before NextPartyColor, so clients have party set before the
        // first colour arrives and begin a transition.
        syncParty.Push(OnValue);
        SetOn(true);
        NextPartyColor();
    }

    /// <summary>Stops the party: each one fades out over a second, into the colour it had before, or back to the game's own look (None).</summary>
    public void StopParty()
    {
        if (!PuzzleSDK.IsHost || !party) return;
        party = false;
        // If the lamp had no custom colour before the party, the fade ends on the game's own look.
        fadeThenDefault = !savedCustom;
        BeginFade();
        syncParty.Push(fadeThenDefault ? 4 : 3); // the fade end then restores "no colour at all" instead of painting one
    }

    /// <summary>
    /// A party, and any custom colour it turned on, ended: back to the colour the operator chose if there is one,
    /// and otherwise to the game's own light altogether, which RestoreVanilla puts back.
    /// </summary>
    void EndParty(bool turnOff)
    {
        if (fading)
        {
            FinishFade();
            if (turnOff) SetOn(false);
            return;
        }
        if (!party) return;
        party = false;
        level = 1f;
        RestoreIntensity();
        if (savedCustom)
        {
            color = savedColor;
            useCustomColor = true;
            ApplyColor();
            syncParty.Push(0);
        }
        else
        {
            color = Color.white;
            useCustomColor = false;
            RestoreVanilla();
            syncParty.Push(2);
        }
        if (turnOff) SetOn(false); // this last, so the restore above is not what decides the lamp stays lit
    }

    /// <summary>
    /// One diagnostic line a few seconds in: the lamp's state, its colour, and what its lights and lenses show.
    /// </summary>
    bool diagDone;
    float diagAt;

    void Diagnose()
    {
        try
        {
            int state = -1;
            if (lampState != null) PeckValue.TryRead(lampState, out state);
            var sb = new System.Text.StringBuilder();
            sb.Append($"[PuzzleLight][diag] '{name}': on={on} state={state} custom={useCustomColor} color={color} party={party} glowParts={glowRenderers.Count} helpers={glowHelpers.Count}");
            foreach (var h in glowHelpers)
            {
                if (h == null) continue;
                var setting = h.colorSettings;
                sb.Append(" | helper '" + h.name + "' colours:");
                if (setting != null) for (int i = 0; i < setting.Count; i++) sb.Append($" {setting[i].propertyName}={setting[i].color}");
                var floats = h.floatSettings;
                if (floats != null)
                {
                    sb.Append(" floats:");
                    for (int i = 0; i < floats.Count; i++) sb.Append($" {floats[i].propertyName}={floats[i].floatValue}");
                }
            }
            for (int i = 0; i < glowRenderers.Count; i++)
                if (glowRenderers[i] != null) sb.Append($" | lens[{i}]={glowRenderers[i].material.GetColor(LensColorProperty)}");
            foreach (var l in lights) if (l != null) sb.Append($" | light enabled={l.enabled} intensity={l.intensity:0.##} color={l.color}");
            for (int i = 0; i < glowRenderers.Count; i++)
            {
                var r = glowRenderers[i];
                if (r == null) continue;
                var own = r.material;
                string shader = own.shader != null ? own.shader.name : "?";
                sb.Append($" | shader={shader}");
                foreach (var prop in new[] { EmissiveMaskProperty })
                {
                    string line = "";
                    if (own.HasProperty(prop))
                    {
                        try { line += " mat=" + own.GetFloat(prop); }
                        catch (Exception) { try { line += " mat=" + own.GetColor(prop); } catch (Exception) { } }
                    }
                    var block = new MaterialPropertyBlock();
                    r.GetPropertyBlock(block);
                    if (block.HasProperty(prop))
                    {
                        try { line += " block=" + block.GetFloat(prop); }
                        catch (Exception) { try { line += " block=" + block.GetColor(prop); } catch (Exception) { } }
                    }
                    if (line.Length > 0) sb.Append($" | {prop}:{line}");
                }
            }
            Plugin.log.LogInfo(sb.ToString());
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleLight][diag] '{name}': {e.GetType().Name}: {e.Message}");
        }
    }

    void Apply(bool value, bool quiet)
    {
        var log = Plugin.log;
        try
        {
            // The state machine decides the lamp's look and sound; only the host sets it.
            if (lampState != null)
            {
                // A client never sets the state itself. It gets the host's state through the
                // game's own sync.
                if (PuzzleSDK.IsHost) lampState.SetState(value ? OnValue : OffValue);
            }
            else if (lamp != null) lamp.gameObject.SetActive(value); // last resort, when the copy has no state machine
            ApplyColor();
            // The first periodic repaint is held back 0.3 seconds so the game's own switch-time
            // colour is applied before it is overwritten.
            recolorAt = Time.time + 0.3f;
            // On the first switch-on, schedule one brief flick so the state machine settles on its lit look.
            if (quiet && value && lampState != null && PuzzleSDK.IsHost)
                nudgeAt = Time.time + 0.5f;
        }
        catch (Exception e)
        {
            log.LogWarning($"[PuzzleLight] '{name}' could not turn {(value ? "on" : "off")}: {e.GetType().Name}: {e.Message}");
        }
    }
}
