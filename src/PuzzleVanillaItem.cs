/*
 * Sets up a copied vanilla prop according to its item type and keeps it in order afterwards. The
 * setup methods (RemoveBase, RestingTemplate, ResetBuoy, EnsureBuoy, SetupItem) work on the copy
 * GameObject: they strip or add buoys, put lights, torches and flare guns out, set sign text and
 * tint parts. The Watch and Apply methods are written to be called repeatedly, and each one
 * throttles itself with its own next-time field and time window. For saves, the prop found by Find
 * is reported through ItemId and CountsAsHeld and moved back by SendTo, while RestoreLight and
 * RestoreText queue states that ApplyLight and ApplyPending keep re-asserting until the value
 * reads back.
 */
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

public class PuzzleVanillaItem : PuzzleVanillaCopy, ISavedHeld
{
    /// <summary>
    /// Chooses which setup branch SetupItem runs and which watchers do anything, since each Watch
    /// method returns at once for the wrong type.
    /// </summary>
    internal PuzzleVanillaItemType itemType;

    /// <summary>
    /// Cached by Find on the first successful lookup and not looked up again after that; itemId is
    /// filled by the same call.
    /// </summary>
    private Prop? prop;
    private ulong itemId;
    /// <summary>
    /// Set by SendTo. While it is true, CountsAsHeld also accepts a prop lying near spawnCenter,
    /// and Watch clears it once the prop is neither carried nor near.
    /// </summary>
    private bool fromSave;

    private Vector3 spawnCenter;
    /// <summary>
    /// A distance in world units. A prop 10 units from spawnCenter is no longer near it, while one
    /// 7.9 units away still is.
    /// </summary>
    private const float SpawnRadius = 8f;
    /// <summary>
    /// The next time Watch may check again. Checks are half a second apart.
    /// </summary>
    private float nextCheck;

    /// <summary>
    /// lightUntil ends the 15-second retry window started by RestoreLight, and lightNext spaces the
    /// retries half a second apart.
    /// </summary>
    private float lightUntil;
    private float lightNext;

    // the sign's text is written again until it sticks; the object is not there yet on the first pass
    private PeckEffectTextInput? signText;
    /// <summary>
    /// Null means there is no text to restore. Otherwise ApplyPending writes this text until it
    /// reads back or pendingUntil passes.
    /// </summary>
    private string? pendingText;
    private float pendingUntil;
    private float pendingNext;

    /// <summary>
    /// torchAt is the next half-second check and torchUntil ends the one-minute window. Zero in
    /// torchAt means the torch has not been seen yet.
    /// </summary>
    private float torchAt;
    private float torchUntil;

    /// <summary>
    /// Built lazily from the copy on the first WatchFlare call and reused after that.
    /// </summary>
    private List<ParticleSystem>? flareTargets;
    private float nextFlareCheck;
    private GameObject? ownFlare;

    private float nextTint;

    private string defaultText = "";
    private Color itemColor = Color.white;
    private Color flareColor = Color.white;
    /// <summary>
    /// Exposed through SavesOnReload. While it is false, Watch never clears fromSave.
    /// </summary>
    private bool savesOnReload = true;
    /// <summary>
    /// When true, RemoveBase leaves the copy untouched.
    /// </summary>
    private bool includeBase = true;
    private int pendingLight = -1;            // -1: nothing to put back, otherwise the light state to restore
    /// <summary>
    /// The last state value WatchTorch redrew. -1 makes the first value read count as a change.
    /// </summary>
    private int torchShown = -1;
    /// <summary>
    /// Walkie-talkie body renderers that PaintBody coloured successfully. WatchColor repaints them.
    /// </summary>
    private readonly List<Renderer> tintBodies = new List<Renderer>();
    /// <summary>
    /// -1 means the one-minute repaint window has not started; WatchColor starts it on its first
    /// call with bodies to paint.
    /// </summary>
    private float tintUntil = -1f;

    public PuzzleVanillaItem(IntPtr ptr) : base(ptr)
    {
    }

    public bool SavesOnReload => savesOnReload;
    /// <summary>
    /// Calls Find first, so reading it before the prop is found still triggers the lookup; it stays
    /// 0 if nothing is found.
    /// </summary>
    public ulong ItemId { get { Find(); return itemId; } }
    public MonoBehaviour Owner => this;

    /// <summary>
    /// Returns true once a prop is cached. A failed lookup is tried again on the next call.
    /// </summary>
    private bool Find()
    {
        if (prop != null) return true;
        prop = FirstProp(out itemId);
        return prop != null;
    }

    /// <summary>
    /// A prop that is in a hand or an inventory counts. A prop put back by SendTo also counts while
    /// it stays within SpawnRadius of where it was put.
    /// </summary>
    public bool CountsAsHeld()
    {
        if (!Find()) return false;
        if (IsCarried()) return true;
        return fromSave && NearSpawn();
    }

    private bool NearSpawn()
    {
        try
        {
            // The lookup can throw once the prop's object is gone, and that case counts as not
            // near.
            return Vector3.Distance(prop!.transform.position, spawnCenter) <= SpawnRadius;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // held in a character's hand or inventory
    private bool IsCarried()
    {
        try
        {
            // Checks the direct markers first: an exclusive holder or the inventory flag. After
            // that it checks whether the prop's current home belongs to a character or is an
            // inventory.
            if (prop!.exclusiveHolder != null || prop.isInInventory) return true;
            PropHome? home = prop.currentHome;
            return home != null && (home.parentCharacter != null || home.isInventory);
        }
        catch (Exception)
        {
            return false;
        }
    }

    // Put the item back where the save says it is, so something the player had to go and get is there again.
    public void SendTo(Vector3 position)
    {
        if (!Find()) return;
        try
        {
            // whatever the save records now is the thing to defend - the player can carry it off again later
            fromSave = true;
            spawnCenter = position;

            Transform t = prop!.transform;
            // The prop is unpinned before it is moved. A failure here is ignored, so the move
            // still happens.
            try { prop.ServerSetUnpinned(); } catch (Exception) { }
            t.position = position;
            // The rigidbody gets the same position and loses its velocity, so physics neither
            // pulls the prop back nor carries it on moving.
            var body = prop.rb;
            if (body != null)
            {
                body.position = position;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not move it to the spawn area: {e.GetType().Name}: {e.Message}");
        }
    }

    // If the object the player had to go and get is no longer theirs, it is available again.
    internal void Watch()
    {
        // Runs only on the host, only while a saved position is being defended, and at most every
        // half second.
        if (!(savesOnReload && fromSave && PuzzleSDK.IsHost && Time.time >= nextCheck) || !Find()) return;
        nextCheck = Time.time + 0.5f;
        // Carrying the prop keeps the flag set, even if it is far away. Dropping it outside the
        // radius ends the defence.
        if (!IsCarried() && !NearSpawn()) fromSave = false;
    }

    // ------------------------------------------------------------------ buoy

    internal bool IsBuoy =>
        itemType == PuzzleVanillaItemType.Buoy || itemType == PuzzleVanillaItemType.BuoyRed;

    /// <summary>
    /// Decides the colour that every buoy scan matches against: a red pedestal for BuoyRed, any
    /// other pedestal for Buoy.
    /// </summary>
    private bool RedBuoy => itemType == PuzzleVanillaItemType.BuoyRed;

    // keep only the buoy itself: everything else under the copy goes, and the copy's own renderer and collider are switched off
    internal void RemoveBase(GameObject copy)
    {
        // With includeBase set, the whole copy is kept as it is.
        if (includeBase) return;
        try
        {
            Prop? prop = null;
            // The first Prop under the copy, inactive objects included, is taken as the buoy.
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Prop>(), true))
            {
                Prop? p = c != null ? c.TryCast<Prop>() : null;
                if (p != null) { prop = p; break; }
            }
            if (prop == null)
            {
                Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': no buoy found in the copy, so Include Base does nothing.");
                return;
            }
            // Clears the buoy's start home, since the pedestal home it points at is destroyed
            // below. A failure here is ignored.
            try { prop.startHome = null; } catch (Exception) { }

            Transform buoyBase = prop.transform;
            // The buoy becomes a direct child of the copy, placed at the copy's origin. This is
            // done first so that the loop below can tell it apart from the other children.
            buoyBase.SetParent(copy.transform, false);
            buoyBase.localPosition = Vector3.zero;
            buoyBase.localRotation = Quaternion.identity;
            buoyBase.localScale = Vector3.one;

            // The children are collected before any are destroyed, because destroying while
            // indexing childCount would skip children.
            var cruft = new List<GameObject>();
            for (int i = 0; i < copy.transform.childCount; i++)
            {
                Transform child = copy.transform.GetChild(i);
                if (child != buoyBase) cruft.Add(child.gameObject);
            }
            foreach (GameObject g in cruft) UnityEngine.Object.DestroyImmediate(g);

            // The copy root's own renderer and collider are only switched off, not removed, so the
            // root stays in place as the buoy's parent.
            var bodyRenderer = copy.GetComponent<Renderer>();
            if (bodyRenderer != null) bodyRenderer.enabled = false;
            var collider = copy.GetComponent<Collider>();
            if (collider != null) collider.enabled = false;
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not remove the buoy's base: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // a copy of ours, a modded object, or anything under the load holder
    private static bool IsOurs(Prop p)
    {
        try
        {
            if (p.GetComponentInParent<PuzzleVanillaCopy>() != null) return true;
            if (ModGourd.IsModded(p.gameObject)) return true;
            return Templates.FullPath(p.transform).Contains("PuzzleLoadHolder");
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool OnRedPedestal(Transform t)
    {
        // Checks the transform itself and up to four ancestors. A buoy two levels under an object
        // named like buoypedestal_Red is therefore found.
        for (int i = 0; i < 5 && t != null; i++, t = t.parent)
            if (t.name.StartsWith("buoypedestal") && t.name.Contains("_Red")) return true;
        return false;
    }

    // on a buoy pedestal of either colour, within the same five levels
    private static bool OnPedestal(Transform t)
    {
        for (int i = 0; i < 5 && t != null; i++, t = t.parent)
            if (t.name.StartsWith("buoypedestal")) return true;
        return false;
    }

    /// <summary>
    /// True only when a state component exists and reads as 0. A missing component or a failed read
    /// counts as lit.
    /// </summary>
    private static bool IsOff(Prop p)
    {
        try
        {
            var state = p.GetComponent<TrackedPeckState>();
            return state != null && PeckValue.TryRead(state, out int v) && v == 0;
        }
        catch (Exception) { return false; }
    }

    // Inactive and unlit is the buoy to copy; if the one found is lit, an unlit buoy of the same colour on its
    // pedestal is taken instead, and a lit one only as the fallback.
    internal GameObject RestingTemplate(GameObject found)
    {
        try
        {
            // If the found object has no prop, or its prop is already off, it is used as it is.
            Prop? own = found.GetComponentInChildren<Prop>(true);
            if (own == null || IsOff(own)) return found;

            bool red = RedBuoy;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Prop>()))
            {
                var p = o != null ? o.TryCast<Prop>() : null;
                // Skips props that are not in a loaded scene, such as prefabs that
                // FindObjectsOfTypeAll also returns. It also skips objects named BuoyLight, which
                // is the name EnsureBuoy gives the buoys it copies in.
                if (p == null || !p.gameObject.scene.IsValid() || p.gameObject.name.StartsWith("BuoyLight")) continue;
                if (IsOurs(p)) continue;
                if (OnRedPedestal(p.transform) != red || !IsOff(p)) continue;

                Transform? pedestal = p.transform;
                // Climbs to the pedestal itself, because the whole pedestal is what gets copied. A
                // buoy that has no pedestal within five parents is skipped.
                for (int i = 0; i < 5 && pedestal != null && !pedestal.name.StartsWith("buoypedestal"); i++) pedestal = pedestal.parent;
                if (pedestal == null || !pedestal.name.StartsWith("buoypedestal")) continue;

                Plugin.log.LogInfo($"[PuzzleVanillaItem] '{name}': the buoy at the usual place is lit, so '{Templates.FullPath(pedestal)}' is copied instead");
                return pedestal.gameObject;
            }
            // Reached only when no unlit buoy of this colour sits on a pedestal. The lit one that
            // was found is returned, and ResetBuoy puts it out later.
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': every buoy of this colour is lit, so the copy starts from a lit one and is switched off afterwards");
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not look for an unlit buoy: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
        return found;
    }

    // put the copy out and give it the resting colours of a buoy of its own colour
    internal void ResetBuoy(GameObject copy)
    {
        try
        {
            // The built-in palette is the fallback. FindRestingColors overwrites it with colours
            // read from an unlit buoy of the same colour in the scene, if there is one.
            var save = RedBuoy ? RedFlare : OrangeFlare;
            var saveLight = save;
            FindRestingColors(copy, ref save, ref saveLight);
            // Zeroes the current state of each prop's state component. Components on objects
            // without a Prop are left alone.
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                TrackedPeckState? s = c != null ? c.TryCast<TrackedPeckState>() : null;
                if (s == null || s.GetComponent<Prop>() == null) continue;
                try
                {
                    PeckContext ctx = s.currentPeckContext;
                    // PeckContext is copied out, changed and assigned back, because changing it in
                    // place through the property would not change the component.
                    ctx.state = 0;
                    s.currentPeckContext = ctx;
                }
                catch (Exception) { }
            }
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
            {
                Transform? t = c != null ? c.TryCast<Transform>() : null;
                if (t == null) continue;
                // The glow objects are switched off by name instead of being destroyed, so a later
                // state change can turn them back on.
                if (t.name == "bouyLight" || t.name == "disco lighting" || t.name == "LobbyFlare")
                    t.gameObject.SetActive(false);
            }
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Light>(), true))
            {
                Light? lit = c != null ? c.TryCast<Light>() : null;
                if (lit != null) lit.color = saveLight;
            }
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                Renderer? r = c != null ? c.TryCast<Renderer>() : null;
                if (r == null || r.gameObject.name != "LobbyFlareMesh") continue;
                // material gives the renderer its own instance, so only this copy's flare mesh
                // changes colour.
                try { r.material.SetColor("_MainColor", save); } catch (Exception) { }
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not reset the buoy: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // Read the colours off an unlit buoy of the same colour in the scene rather than assuming the palette.
    private void FindRestingColors(GameObject copy, ref Color flareColor, ref Color lightColor)
    {
        // Takes the first unlit buoy of the matching colour that lies outside the copy and is not
        // one of ours.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Prop>()))
        {
            var p = o != null ? o.TryCast<Prop>() : null;
            if (p == null || !p.gameObject.scene.IsValid() || p.gameObject.name.StartsWith("BuoyLight")) continue;
            if (p.transform.IsChildOf(copy.transform) || IsOurs(p)) continue;
            if (OnRedPedestal(p.transform) != RedBuoy) continue;
            var s = p.GetComponent<TrackedPeckState>();
            if (s == null || !PeckValue.TryRead(s, out int state) || state != 0) continue;

            bool gotFlare = false, gotLight = false;
            foreach (Component c in p.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                Renderer? r = c != null ? c.TryCast<Renderer>() : null;
                if (r == null || r.gameObject.name != "LobbyFlareMesh") continue;
                try
                {
                    // sharedMaterial is read here, so no material instance is created on the scene
                    // buoy. A colour with zero alpha is ignored.
                    Color got = r.sharedMaterial.GetColor("_MainColor");
                    if (got.a > 0f) { flareColor = got; gotFlare = true; }
                }
                catch (Exception) { }
            }
            foreach (Component c in p.GetComponentsInChildren(Il2CppType.Of<Light>(), true))
            {
                Light? lit = c != null ? c.TryCast<Light>() : null;
                if (lit == null) continue;
                // The first Light found sets the light colour.
                lightColor = lit.color;
                gotLight = true;
                break;
            }
            // When only the flare colour was found, the light uses it too. Example: a flare of (1,
            // 0.2, 0) and no Light give both colours (1, 0.2, 0).
            if (gotFlare && !gotLight) lightColor = flareColor;
            // Returns at the first buoy that gives either colour. If no buoy gives one, both
            // values keep the palette colour.
            if (gotFlare || gotLight) return;
        }
    }

    // An empty pedestal gets a buoy copied in from the scene: an unlit one of the same colour if there is one,
    // otherwise a lit one of that colour, otherwise any buoy.
    internal void EnsureBuoy(GameObject copy)
    {
        try
        {
            PropHome? home = null;
            // The copy needs a PropHome to hold a buoy. Without one there is nothing to fill.
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PropHome>(), true))
            {
                PropHome? h = c != null ? c.TryCast<PropHome>() : null;
                if (h != null) { home = h; break; }
            }
            if (home == null) return;
            // Any Prop under the copy, inactive ones included, means the pedestal is not empty,
            // and nothing is added.
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Prop>(), true))
                if (c != null) return;

            Prop? template = null, anyBuoy = null;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Prop>()))
            {
                var p = o != null ? o.TryCast<Prop>() : null;
                if (p == null || !p.gameObject.scene.IsValid() || p.gameObject.name.StartsWith("BuoyLight")) continue;
                // Only a buoy is copied in: a prop sitting on a buoy pedestal.
                if (IsOurs(p) || !OnPedestal(p.transform)) continue;
                if (p.transform.IsChildOf(copy.transform)) continue;
                // The first buoy of any colour is kept as the last fallback.
                if (anyBuoy == null) anyBuoy = p;
                if (OnRedPedestal(p.transform) != RedBuoy) continue;
                // An unlit buoy of the right colour ends the search. Otherwise the first lit buoy
                // of the right colour is kept, and a later unlit one can still replace it.
                if (IsOff(p)) { template = p; break; }
                if (template == null) template = p;
            }
            if (template == null) template = anyBuoy;
            if (template == null)
            {
                Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': its pedestal is empty and there is no buoy anywhere to copy.");
                return;
            }

            // Instantiated as a child of the home, so the copy sits in the pedestal's slot once it
            // is reset to the local origin.
            GameObject buoy = UnityEngine.Object.Instantiate(template.gameObject, home.transform);
            // This name keeps the new buoy out of the scene scans above and in FindRestingColors,
            // so it is never used as a template or a colour source.
            buoy.name = "BuoyLight";
            buoy.transform.localPosition = Vector3.zero;
            buoy.transform.localRotation = Quaternion.identity;
            buoy.transform.localScale = Vector3.one;
            var buoyProp = buoy.GetComponent<Prop>();
            // Points the new prop's start home at this pedestal.
            if (buoyProp != null) buoyProp.startHome = home;

            Plugin.log.LogInfo($"[PuzzleVanillaItem] '{name}': its pedestal was empty, so a buoy was copied in from {Templates.FullPath(template.transform)}");
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not add a buoy to the empty pedestal: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // ------------------------------------------------------------------ light

    internal bool LightOn
    {
        get
        {
            // A prop that cannot be found reads as off, as does a missing state component.
            if (!Find()) return false;
            try
            {
                var state = prop!.GetComponent<TrackedPeckState>();
                return state != null && PeckValue.TryRead(state, out int v) && v != 0;
            }
            catch (Exception) { return false; }
        }
    }

    // re-asserted until it sticks or fifteen seconds have passed
    internal void RestoreLight(bool on)
    {
        // Example: RestoreLight(true) at time 100 sets pendingLight to 1 and the deadline to 115.
        // Because lightNext is 0, the first ApplyLight afterwards acts at once.
        pendingLight = on ? 1 : 0;
        lightUntil = Time.time + 15f;
        lightNext = 0f;
    }

    internal void ApplyLight()
    {
        // Only the host writes the state, and it does so at most every half second.
        if (pendingLight < 0 || !PuzzleSDK.IsHost || Time.time < lightNext) return;
        lightNext = Time.time + 0.5f;
        // Once the 15-second window is over, the request is dropped, whether it stuck or not.
        if (Time.time > lightUntil)
        {
            pendingLight = -1;
            return;
        }
        // A prop that is not found yet keeps the request pending, so it is tried again on the next
        // pass.
        if (!Find()) return;

        try
        {
            var state = prop!.GetComponent<TrackedPeckState>();
            if (state == null)
            {
                pendingLight = -1;
                return;
            }
            // Compares on versus off, not the exact value. A nonzero state satisfies a request of
            // 1.
            if (PeckValue.TryRead(state, out int v) && (v != 0) == (pendingLight != 0))
            {
                pendingLight = -1;
                return;
            }
            // SetState is only called while the read state differs from the request. The next pass
            // then checks whether it stuck.
            state.SetState(pendingLight);
        }
        catch (Exception) { }
    }

    // ------------------------------------------------------------------ item setup

    internal void SetupItem(GameObject copy)
    {
        // Each item type gets its own setup. Any type not listed here gets no setup.
        if (itemType == PuzzleVanillaItemType.Torch)
        {
            ResetTorch(copy);
        }
        else if (itemType == PuzzleVanillaItemType.PermoSign)
        {
            SetupPermoSign(copy);
        }
        else if (itemType == PuzzleVanillaItemType.Kettle || itemType == PuzzleVanillaItemType.WalkieTalkie
                 || itemType == PuzzleVanillaItemType.Backpack || itemType == PuzzleVanillaItemType.Belt
                 || itemType == PuzzleVanillaItemType.FlareGun)
        {
            ApplyItemColor(copy);
            // The flare gun is tinted first, then given its flare colour, and then has its prop
            // states cleared.
            if (itemType == PuzzleVanillaItemType.FlareGun)
            {
                ApplyFlareColor(copy);
                ResetPropStates(copy);
            }
        }
        else if (itemType == PuzzleVanillaItemType.SpareSign)
        {
            try
            {
                Component? c = copy.GetComponentInChildren(Il2CppType.Of<PeckEffectTextInput>(), true);
                // Kept for TryGetWrittenText, RestoreText and ApplyPending. If it is null, those
                // three do nothing.
                signText = c != null ? c.TryCast<PeckEffectTextInput>() : null;
                if (signText == null)
                {
                    Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': the sign's text part wasn't found, so Default Text does nothing.");
                    return;
                }
                string text = defaultText ?? "";
                // The field is written directly and the author is cleared. The text field's raw
                // value is set too, and RefreshText redraws the sign.
                signText.networkedText = text;
                signText.authorIdentifier = "";
                try
                {
                    if (signText.textField != null) signText.textField.rawValue = text;
                }
                catch (Exception) { }
                try { signText.RefreshText(); } catch (Exception) { }
            }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not set the sign's default text: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
            }
        }
    }

    private void ResetPropStates(GameObject copy)
    {
        try
        {
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                TrackedPeckState? s = c != null ? c.TryCast<TrackedPeckState>() : null;
                // Only state components on objects that have a Prop are reset.
                if (s == null || s.GetComponent<Prop>() == null) continue;
                try
                {
                    // Both the current context and the prediction context are set to 0, so the
                    // prop starts unlit and no predicted state lights it again.
                    PeckContext ctx = s.currentPeckContext;
                    ctx.state = 0;
                    s.currentPeckContext = ctx;
                    PeckContext predicted = s.peckContextForPrediction;
                    predicted.state = 0;
                    s.peckContextForPrediction = predicted;
                }
                catch (Exception) { }
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not reset the item: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // ------------------------------------------------------------------ torch

    // Redraw the torch whenever its lit state changes, for a minute after it is first seen.
    internal void WatchTorch()
    {
        // The torch must be found and active before the timers start.
        if (itemType != PuzzleVanillaItemType.Torch) return;
        GameObject? propObject = FirstPropObject();
        if (propObject == null || !propObject.activeInHierarchy) return;

        // The first sighting only starts the timers: the first check half a second later and the
        // end a minute later.
        if (torchAt == 0f)
        {
            torchAt = Time.time + 0.5f;
            torchUntil = Time.time + 60f;
            return;
        }
        if (Time.time < torchAt || Time.time > torchUntil) return;
        torchAt = Time.time + 0.5f;

        try
        {
            foreach (Component c in propObject.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                TrackedPeckState? state = c != null ? c.TryCast<TrackedPeckState>() : null;
                if (state == null || state.GetComponent<Prop>() == null) continue;

                // only a change
                if (!PeckValue.TryRead(state, out int value) || value == torchShown) continue;
                torchShown = value;

                // Repeats are allowed for this one DoPeck, so the state that is already set is
                // applied again, and then the flag is put back as it was.
                bool saved = state.ignoreStateRepeats;
                state.ignoreStateRepeats = false;
                PeckContext ctx = new PeckContext { state = value };
                state.DoPeck(ctx, false);
                state.ignoreStateRepeats = saved;
            }
        }
        catch (Exception e)
        {
            // Setting the deadline to 0 puts every later Time.time past it, so the early return
            // ends all further checks.
            torchUntil = 0;     // the watch has stopped for good
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not redraw the torch: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // Put a copied torch down unlit: its state cleared, its light and flare objects off and its emission zeroed.
    private void ResetTorch(GameObject copy)
    {
        try
        {
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<TrackedPeckState>(), true))
            {
                TrackedPeckState? s = c != null ? c.TryCast<TrackedPeckState>() : null;
                if (s == null || s.GetComponent<Prop>() == null) continue;
                try
                {
                    PeckContext ctx = s.currentPeckContext;
                    ctx.state = 0;
                    s.currentPeckContext = ctx;
                    PeckContext predicted = s.peckContextForPrediction;
                    predicted.state = 0;
                    s.peckContextForPrediction = predicted;
                }
                catch (Exception) { }
            }

            // The light objects are switched off by name. A lit state can enable them again.
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Transform>(), true))
            {
                Transform? t = c != null ? c.TryCast<Transform>() : null;
                if (t != null && (t.name == "torchlight" || t.name == "flare"))
                    t.gameObject.SetActive(false);
            }

            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PropertyBlockHelper>(), true))
            {
                PropertyBlockHelper? helper = c != null ? c.TryCast<PropertyBlockHelper>() : null;
                if (helper == null) continue;
                try
                {
                    var settings = helper.floatSettings;
                    for (int i = 0; settings != null && i < settings.Count; i++)
                    {
                        var setting = settings[i];
                        // Compared in lower case, so a name such as _EmissionStrength matches
                        // "emissi" and is set to 0.
                        string n = (setting.propertyName ?? "").ToLowerInvariant();
                        if (!n.Contains("emissi")) continue;
                        setting.floatValue = 0f;
                        // The entry is a copy, so it has to be written back into the list before
                        // Refresh applies it.
                        settings[i] = setting;
                    }
                    helper.Refresh();
                }
                catch (Exception) { }
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not switch the torch off: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // ------------------------------------------------------------------ flare gun

    internal void WatchFlare()
    {
        // Checks every 0.2 seconds, and only while there is a copy to watch.
        if (itemType != PuzzleVanillaItemType.FlareGun || copy == null || Time.time < nextFlareCheck) return;
        nextFlareCheck = Time.time + 0.2f;
        // Built once and reused. Targets added to the copy later are not picked up.
        if (flareTargets == null) flareTargets = FlareSweep.TargetsOf(copy);
        FlareSweep.Watch(flareTargets);
    }

    private void ApplyFlareColor(GameObject copy)
    {
        // White counts as the default colour and adds no flare. Each channel must be within 0.002
        // of 1.
        if (Mathf.Abs(flareColor.r - 1f) < 0.002f && Mathf.Abs(flareColor.g - 1f) < 0.002f && Mathf.Abs(flareColor.b - 1f) < 0.002f) return;
        ownFlare = PuzzleFireworkLauncher.MakeColouredFlare(transform, copy, flareColor, name);
        if (ownFlare == null)
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': no flare particle system found, so Flare Color does nothing.");
    }

    // ------------------------------------------------------------------ colour

    // The parts carry their colours in per-renderer property blocks; the walkie-talkie's body is painted on its material too.
    private void ApplyItemColor(GameObject copy)
    {
        // White, with each channel within 0.002 of 1, leaves the item as it is. Example: (1, 0.5,
        // 1) differs in green and gets painted.
        if (Mathf.Abs(itemColor.r - 1f) < 0.002f && Mathf.Abs(itemColor.g - 1f) < 0.002f && Mathf.Abs(itemColor.b - 1f) < 0.002f) return;
        int painted = 0;
        try
        {
            if (itemType != PuzzleVanillaItemType.WalkieTalkie)
            {
                // For types other than the walkie-talkie, only _TintColor entries in the property
                // blocks are changed. Each entry keeps its own alpha.
                string property = "_TintColor";
                foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PropertyBlockHelper>(), true))
                {
                    PropertyBlockHelper? helper = c != null ? c.TryCast<PropertyBlockHelper>() : null;
                    if (helper == null) continue;
                    var settings = helper.colorSettings;
                    for (int i = 0; settings != null && i < settings.Count; i++)
                    {
                        var setting = settings[i];
                        if (setting.propertyName != property) continue;
                        // the flare gun's blue parts keep their colour
                        if (itemType == PuzzleVanillaItemType.FlareGun && setting.color.b > setting.color.r) continue;
                        setting.color = new Color(itemColor.r, itemColor.g, itemColor.b, setting.color.a);
                        settings[i] = setting;
                        painted++;
                    }
                    helper.Refresh();
                }
            }
            else
            {
                // The list is rebuilt, so calling this again does not add the same renderer twice.
                tintBodies.Clear();
                foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
                {
                    Renderer? r = c != null ? c.TryCast<Renderer>() : null;
                    // Only renderers on objects named WalkieTalkie are painted, on their own
                    // material instance.
                    if (r == null || r.gameObject.name != "WalkieTalkie") continue;
                    if (PaintBody(r))
                    {
                        tintBodies.Add(r);
                        painted++;
                    }
                }
                foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<PropertyBlockHelper>(), true))
                {
                    PropertyBlockHelper? helper = c != null ? c.TryCast<PropertyBlockHelper>() : null;
                    if (helper == null || helper.gameObject.name != "WalkieTalkie") continue;
                    var settings = helper.colorSettings;
                    bool changed = false;
                    for (int i = 0; settings != null && i < settings.Count; i++)
                    {
                        var setting = settings[i];
                        // Here any of the names in TintProperties counts, not only _TintColor.
                        if (Array.IndexOf(TintProperties, setting.propertyName) < 0) continue;
                        setting.color = new Color(itemColor.r, itemColor.g, itemColor.b, setting.color.a);
                        settings[i] = setting;
                        changed = true;
                        painted++;
                    }
                    if (changed)
                    {
                        helper.Refresh();
                        repaint.Add(helper);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not colour the {itemType}: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
        // Also reached after an exception, when nothing was counted before it.
        if (painted == 0)
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': found nothing to colour on the {itemType}, so Color does nothing.");
    }

    private bool PaintBody(Renderer r)
    {
        try
        {
            // material gives this renderer its own instance, so other walkie-talkies keep their
            // colour.
            Material material = r.material;
            if (material == null) return false;
            string? property = null;
            // The first listed property that the material has is used, so the order of
            // TintProperties decides which one is used.
            foreach (string p in TintProperties)
            {
                if (material.HasProperty(p))
                {
                    property = p;
                    break;
                }
            }
            if (property == null)
            {
                Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': the walkie-talkie's material ({material.shader.name}) has no colour property I know, so Color does nothing.");
                return false;
            }
            Color current = material.GetColor(property);
            // The colour is only written when a channel is off by more than 0.002. The method
            // still returns true when the colour already matches, so the renderer stays on the
            // repaint list.
            if (Mathf.Abs(current.r - itemColor.r) > 0.002f || Mathf.Abs(current.g - itemColor.g) > 0.002f || Mathf.Abs(current.b - itemColor.b) > 0.002f)
                material.SetColor(property, new Color(itemColor.r, itemColor.g, itemColor.b, current.a));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // the walkie-talkie's body is painted again for a minute, in case something resets its material
    internal void WatchColor()
    {
        // Does nothing until ApplyItemColor has painted at least one body.
        if (itemType != PuzzleVanillaItemType.WalkieTalkie || tintBodies.Count == 0) return;
        if (tintUntil < 0f) tintUntil = Time.time + 60f;
        if (Time.time > tintUntil || Time.time < nextTint) return;
        // Repaints every quarter second for the rest of the minute. Renderers that have been
        // destroyed are skipped.
        nextTint = Time.time + 0.25f;
        foreach (Renderer r in tintBodies)
            if (r != null) PaintBody(r);
    }

    // ------------------------------------------------------------------ signs

    private void SetupPermoSign(GameObject copy)
    {
        try
        {
            // CoordinatesHelper components are removed from the copy before its text is set.
            foreach (Component c in copy.GetComponentsInChildren(Il2CppType.Of<CoordinatesHelper>(), true))
                if (c != null) UnityEngine.Object.DestroyImmediate(c);

            Component? found = copy.GetComponentInChildren(Il2CppType.Of<LocalizedText>(), true);
            LocalizedText? text = found != null ? found.TryCast<LocalizedText>() : null;
            if (text == null)
            {
                Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': the sign's text wasn't found, so Default Text does nothing.");
                return;
            }
            string value = defaultText ?? "";
            // The new text is set as the raw value and refreshed, and the text element is set too,
            // so the sign shows it even if the refresh fails.
            text.rawValue = value;
            try { text.Refresh(); } catch (Exception) { }
            try
            {
                if (text.textElement != null) text.textElement.text = value;
            }
            catch (Exception) { }
        }
        catch (Exception e)
        {
            Plugin.log.LogWarning($"[PuzzleVanillaItem] '{name}': could not set the sign's text: {e.GetType().Name}: {e.Message.Split('\n')[0]}");
        }
    }

    // the text on the sign, when the player has written something other than the default
    internal bool TryGetWrittenText(out string? text)
    {
        text = null;
        if (signText == null) return false;
        try
        {
            string current = signText.networkedText ?? "";
            // A null text and a null default both count as empty. Example: with a default of "Hi",
            // a sign showing "Hi" gives false and nothing to save.
            if (current == (defaultText ?? "")) return false;
            text = current;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal void RestoreText(string text)
    {
        // Does nothing when the spare sign's text part was never found, or when this is not a
        // spare sign.
        if (signText == null) return;
        pendingText = text ?? "";
        pendingUntil = Time.time + 15f;
        pendingNext = 0f;
    }

    internal void ApplyPending()
    {
        // Only the host writes the text, and at most every half second, for up to the 15 seconds
        // set by RestoreText.
        if (pendingText == null || !PuzzleSDK.IsHost || Time.time < pendingNext) return;
        pendingNext = Time.time + 0.5f;
        if (Time.time > pendingUntil)
        {
            pendingText = null;
            return;
        }
        try
        {
            if ((signText!.networkedText ?? "") == pendingText)
            {
                pendingText = null;
                return;
            }
            // This goes through the Network-prefixed properties, the setters Mirror generates for
            // synced fields, so the change is sent out. SetupItem sets the fields directly
            // instead.
            signText.NetworknetworkedText = pendingText;
            signText.NetworkauthorIdentifier = "";
            try { signText.RefreshText(); } catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Fallback buoy flare and light colours, used only when FindRestingColors finds no unlit buoy
    /// to read from.
    /// </summary>
    private static readonly Color OrangeFlare = new Color(1f, 0.228f, 0f, 1f);
    private static readonly Color RedFlare = new Color(1f, 0.03f, 0.03f, 1f);
    /// <summary>
    /// Colour property names tried in order on the walkie-talkie's material, and accepted in any
    /// order in its property blocks.
    /// </summary>
    private static readonly string[] TintProperties = { "_TintColor", "_Color", "_BaseColor", "_MainColor", "_Tint" };
}
