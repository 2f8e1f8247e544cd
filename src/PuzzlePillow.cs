using System;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A copy of the vanilla pillow prop.
/// </summary>
/// <remarks>
/// The copy waits hidden under its slot until <see cref="Show"/>, which the host calls and
/// every client follows.
/// </remarks>
public class PuzzlePillow : MonoBehaviour
{
    public PuzzlePillow(IntPtr ptr) : base(ptr) { }

    // Synced so Show() — which only the host can call — reaches every client: a mod can place
    // a pillow as host, and one that joins after it's shown would show nothing without this.
    SyncedValue syncShown;
    GameObject copyObject;

    void Start()
    {
        // A pillow that was never set up has no synced value and never follows the host.
        if (syncShown == null) return;
        syncShown.onChanged = (v) => SetShown(v == 1);   // a remote one
        syncShown.Register();
    }

    void SetShown(bool value)
    {
        try
        {
            // Failures on activation are ignored, so a destroyed copy stays harmless here.
            if (copyObject != null) copyObject.SetActive(value);
        }
        catch (Exception) { }
    }

    /// <summary>Presents the copy. Host only; clients follow through the synced value.</summary>
    internal void Show()
    {
        // On a client this does nothing; clients are shown the pillow only through the synced
        // value.
        if (!SyncedValue.IsHost) return;
        SetShown(true);
        // The local copy is shown first and then pushed; the host's own change does not come back
        // through onChanged.
        if (syncShown != null) syncShown.Push(1);
    }

    internal void SetupPillow()
    {
        ManualLogSource log = Plugin.log;
        syncShown = new SyncedValue(transform, $"pillow {name}", false, false);

        // The game's pillow, found by its path or else searched for.
        GameObject source = Templates.Find(ExactPath);
        if (source == null)
        {
            foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Transform>()))
            {
                Transform t = obj.TryCast<Transform>();
                // Only objects in a valid scene count, which leaves out prefab assets that are not
                // placed in any scene.
                if (t == null || t.name != TemplateName || !t.gameObject.scene.IsValid()) continue;
                string full = Templates.FullPath(t);
                // Paths containing the copy name are skipped, so a copy already made by another
                // pillow is never taken as the source.
                if (full.Contains(CopyName)) continue;   // our own older copy is not a source
                if (source == null) source = t.gameObject;   // any real load, as a fallback
                if (full.Contains(PreferredPath)) { source = t.gameObject; break; }
            }
            Templates.FoundBySearch(this, null, ExactPath, source);
        }
        if (source == null)
        {
            log.LogWarning($"[PuzzlePillow] No vanilla '{TemplateName}' is loaded, so '{name}' has nothing to copy.");
            return;
        }

        Vector3 from = source.transform.lossyScale;
        GameObject copy = Templates.Clone(source, transform);
        copy.name = CopyName;
        copy.transform.localPosition = Vector3.zero;
        // The copy keeps the source's local rotation rather than the slot's orientation.
        copy.transform.localRotation = source.transform.localRotation;

        // The slot's overall size, like every cloned surface's.
        Vector3 mine = transform.lossyScale;
        copy.transform.localScale = new Vector3(
            Mathf.Approximately(mine.x, 0f) ? from.x : from.x / mine.x,
            Mathf.Approximately(mine.y, 0f) ? from.y : from.y / mine.y,
            Mathf.Approximately(mine.z, 0f) ? from.z : from.z / mine.z);

        // Scripts off the copy, its rigidbodies made kinematic and its renderers switched on;
        // the copy then waits inactive for Show().
        foreach (Component arr in copy.GetComponentsInChildren(Il2CppType.Of<MonoBehaviour>(), true))
            if (arr != null) UnityEngine.Object.DestroyImmediate(arr);
        foreach (Component arr in copy.GetComponentsInChildren(Il2CppType.Of<Rigidbody>(), true))
        {
            Rigidbody rb = arr != null ? arr.TryCast<Rigidbody>() : null;
            // The rigidbodies are made kinematic so the copy stays where it is placed and does not
            // fall.
            if (rb != null) rb.isKinematic = true;
        }
        // The copy is activated only briefly, while its renderers are switched on, and is then
        // made inactive again.
        copy.SetActive(true);
        foreach (Component arr in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        {
            Renderer r = arr != null ? arr.TryCast<Renderer>() : null;
            if (r != null) r.enabled = true;
        }
        copy.SetActive(false);
        copyObject = copy;

        // The spot stays where the designer put the slot, but nothing renders there.
        Renderer slot = GetComponent<Renderer>();
        if (slot != null) slot.enabled = false;
        Collider slotBody = GetComponent<Collider>();
        if (slotBody != null) slotBody.enabled = false;
    }

    const string ExactPath = "LandmarksPlayerCount4/Contents/TallButtonChallenge/Positioner/GourdValet/gourdValetPillowModel";
    const string TemplateName = "gourdValetPillowModel";
    const string PreferredPath = "GourdValet/gourdValetPillowModel";
    const string CopyName = "VanillaPillow";
}
