using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Marks a volume as a <b>radio dead zone</b>: a prop radio that enters it is put into its dead-zone state
/// until it leaves, when its broadcast <b>resumes</b>.
/// <para>
/// It asks the radio's own <b>RadioVoiceAssigner.SetIsInDeadZone</b> to switch the state.
/// </para>
/// <para>
/// Colliders stack by counting: a radio overlapping several of this zone's colliders only resumes once it has left all of them.
/// </para>
/// </summary>
public class PuzzleRadioDeadZone : MonoBehaviour
{
    private const int PropZoneLayer = 21;
    private bool set;

    /// <summary>Prop radios currently overlapping this zone, with how many zone-colliders each one overlaps.</summary>
    private readonly System.Collections.Generic.Dictionary<System.IntPtr, (RadioVoiceAssigner Radio, int Count)> inside = new();

    /// <summary>Needed by the Il2Cpp injection.</summary>
    public PuzzleRadioDeadZone(System.IntPtr ptr) : base(ptr) { }

    private void Awake()
    {
        // Set-up runs only once for this component.
        if (set) return;
        set = true;
        try
        {
            Collider[] colliders = GetComponents<Collider>();

            if (colliders.Length == 0)
            {
                Plugin.log.LogWarning($"[PuzzleRadioDeadZone] '{name}' has no collider, so it covers nothing. Add a Box (or other) Collider sized to the zone.");
                return;
            }

            // Trigger colliders report enter and exit without blocking props.
            foreach (Collider c in colliders) c.isTrigger = true;

            gameObject.layer = PropZoneLayer;

            Renderer r = GetComponent<Renderer>();
            if (r != null) r.enabled = false;

            Rigidbody rb = GetComponent<Rigidbody>();
            // A kinematic rigidbody is added when none exists, so this object can receive trigger
            // events without being pushed by physics.
            if (rb == null) rb = gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
        }
        catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleRadioDeadZone] '{name}' could not be set up: {e.GetType().Name}: {e.Message}"); }
    }

    private void OnTriggerEnter(Collider other)
    {
        RadioVoiceAssigner radio = RadioOf(other);
        if (radio == null) return;

        (RadioVoiceAssigner Radio, int Count) seen;
        if (inside.TryGetValue(radio.Pointer, out seen))
        {
            // Another of this zone's colliders already holds the radio, so only the count goes up;
            // its state is not switched twice.
            inside[radio.Pointer] = (radio, seen.Count + 1);
            return;
        }

        inside[radio.Pointer] = (radio, 1);
        SetDead(radio, true);
    }

    private void OnTriggerExit(Collider other)
    {
        RadioVoiceAssigner radio = RadioOf(other);
        if (radio == null) return;

        (RadioVoiceAssigner Radio, int Count) seen;
        // An exit for a radio that never registered an enter, or was dropped by Update, is
        // ignored.
        if (!inside.TryGetValue(radio.Pointer, out seen)) return;

        // Leaving one of several overlapping colliders only lowers the count, and the radio stays
        // dead until the last one is left.
        if (seen.Count > 1) { inside[radio.Pointer] = (radio, seen.Count - 1); return; }

        inside.Remove(radio.Pointer);
        SetDead(radio, false);
    }

    /// <summary>Forget radios that were destroyed, or whose prop that entered was destroyed or deactivated.</summary>
    private void Update()
    {
        if (inside.Count == 0) return;

        System.Collections.Generic.List<System.IntPtr> gone = null;
        // Keys are gathered first and removed afterwards, because the dictionary cannot be changed
        // while it is being enumerated. The prop is looked at, not the radio's voice, which switching
        // the radio off deactivates while the prop stays inside.
        foreach (System.Collections.Generic.KeyValuePair<System.IntPtr, (RadioVoiceAssigner Radio, int Count)> kvp in inside)
        {
            Prop body = kvp.Value.Radio != null ? kvp.Value.Radio.GetComponentInParent<Prop>(true) : null;
            if (body == null || !body.gameObject.activeInHierarchy)
                (gone ??= new System.Collections.Generic.List<System.IntPtr>()).Add(kvp.Key);
        }

        // Its exit is no longer counted, so a radio forgotten while still dead would stay silent.
        if (gone != null) foreach (System.IntPtr key in gone) if (inside[key].Radio != null) SetDead(inside[key].Radio, false);
        if (gone != null) foreach (System.IntPtr key in gone) inside.Remove(key);
    }

    private void OnDisable()
    {
        // Every radio still counted is switched back on, so disabling the zone never leaves one
        // silenced.
        foreach (System.Collections.Generic.KeyValuePair<System.IntPtr, (RadioVoiceAssigner Radio, int Count)> kvp in inside)
            if (kvp.Value.Radio != null) SetDead(kvp.Value.Radio, false);
        inside.Clear();
    }

    /// <summary>The prop radio a collider belongs to, or null for anything that is not one.</summary>
    private static RadioVoiceAssigner RadioOf(Collider other)
    {
        if (other == null) return null;
        Rigidbody body = other.attachedRigidbody;
        // A collider on a child of a rigidbody reports the rigidbody's object, so the Prop check
        // runs on the whole prop and not on one of its parts.
        GameObject owner = body != null ? body.gameObject : other.gameObject;
        if (owner.GetComponent<Prop>() == null) return null;
        // The search includes inactive children, so a radio component on a disabled child still
        // counts.
        return owner.GetComponentInChildren<RadioVoiceAssigner>(true);
    }

    private void SetDead(RadioVoiceAssigner radio, bool value)
    {
        try { radio.SetIsInDeadZone(value); }
        catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleRadioDeadZone] '{name}': could not switch '{radio.name}': {e.GetType().Name}: {e.Message}"); }
    }
}
