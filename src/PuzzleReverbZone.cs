using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Gives a room its <b>acoustic</b> by driving the game's own AudioDynamicReverb: it calls
/// <b>EnterReverbZone</b> when the listener comes inside the room and <b>ExitReverbZone</b> when it leaves.
/// <para>
/// The values are held on a stand-in ReverbZone component on an inactive child object.
/// </para>
/// </summary>
public class PuzzleReverbZone : MonoBehaviour
{
    // The four values the game zone type carries.  Set the override flags to write them; a value whose flag
    // is off is written as -1.
    internal bool overrideRoomSize; internal float roomSize;
    internal bool overrideOutdoorness; internal float outdoorness;
    internal bool overrideReverbTime; internal float reverbTime;
    internal bool overrideDiffusion; internal float diffusion;

    private Collider[] colliders;
    private ReverbZone zone;            // the stand-in component, on an inactive child
    private AudioDynamicReverb reverb;  // found in Update
    private bool inside;
    /// <summary>
    /// It is static, so the measurement is made once and shared by every zone.
    /// </summary>
    private static int scale;           // 0 until measured; 100 when the stored values are percents, 1 otherwise

    /// <summary>Needed by the Il2Cpp injection.</summary>
    public PuzzleReverbZone(System.IntPtr ptr) : base(ptr) { }

    private void Awake()
    {
        colliders = GetComponents<Collider>();

        if (colliders.Length == 0)
        {
            Plugin.log.LogWarning($"[PuzzleReverbZone] '{name}' has no collider, so it covers nothing. Add a Box (or other) Collider sized to the room.");
            return;
        }

        foreach (Collider c in colliders) c.isTrigger = true;

        // The volume stays invisible.
        Renderer r = GetComponent<Renderer>();
        if (r != null) r.enabled = false;

        // The stand-in child is never activated, so its own Awake never runs.
        GameObject child = new GameObject("ReverbZoneValues");
        child.SetActive(false);
        child.transform.SetParent(transform, false);
        zone = child.AddComponent<ReverbZone>();
        ApplyValues();
    }

    private void ApplyValues()
    {
        if (zone == null) return;
        try
        {
            if (scale == 0)
            {
                // Measure once: if a stored 50 reads back as 0.5, the values are stored as percents.
                zone._reverbTime = 50;
                float read = zone.ReverbTime;
                scale = Mathf.Abs(read - 0.5f) < 0.01f ? 100 : 1;
            }
            // Written again on each entry, so the current field values are the ones the reverb
            // receives.
            zone._roomSize = Stored(overrideRoomSize, roomSize);
            zone._outdoorness = Stored(overrideOutdoorness, outdoorness);
            zone._reverbTime = Stored(overrideReverbTime, reverbTime);
            zone._diffusion = Stored(overrideDiffusion, diffusion);
        }
        catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleReverbZone] '{name}' could not set its values: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// The value is clamped to 0..1 before scaling. With scale 100, 0.734 is stored as 73 and 1.5
    /// as 100; with scale 1 it rounds to 0 or 1. A value that is not overridden is stored as -1.
    /// </summary>
    private static int Stored(bool use, float value) => use ? Mathf.RoundToInt(Mathf.Clamp01(value) * scale) : -1;

    /// <summary>Watch the listener cross in and out, and act only when that changes.</summary>
    private void Update()
    {
        if (zone == null) return;

        if (reverb == null)
        {
            // The live reverb is the active one in a loaded scene.
            foreach (Object o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<AudioDynamicReverb>()))
            {
                AudioDynamicReverb found = o.TryCast<AudioDynamicReverb>();
                // FindObjectsOfTypeAll also returns assets and inactive objects, so only an object
                // in a valid scene that is active and enabled counts.
                if (found != null && found.gameObject.scene.IsValid() && found.isActiveAndEnabled)
                {
                    reverb = found;
                    break;
                }
            }
            if (reverb == null) return;   // no live one yet; keep looking on later frames
        }

        Vector3 player = reverb.transform.position;
        bool now = false;
        foreach (Collider c in colliders)
            if (c != null && c.enabled && (c.ClosestPoint(player) - player).sqrMagnitude < 0.0001f) { now = true; break; }

        // Enter and exit are called only when the state changes, never once per frame.
        if (now == inside) return;
        inside = now;
        try
        {
            if (inside) { ApplyValues(); reverb.EnterReverbZone(zone); }
            else reverb.ExitReverbZone(zone);
        }
        catch (System.Exception e) { Plugin.log.LogWarning($"[PuzzleReverbZone] '{name}' could not {(inside ? "enter" : "leave")} the reverb zone: {e.GetType().Name}: {e.Message}"); }
    }

    private void OnDisable()
    {
        if (!inside) return;
        inside = false;
        // Failures here are ignored, since the object is going away.
        try { if (reverb != null && zone != null) reverb.ExitReverbZone(zone); }
        catch (System.Exception) { }
    }
}
