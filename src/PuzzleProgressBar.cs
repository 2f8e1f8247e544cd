using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// A progress bar made from a copy of one of the game's own progress bars. It counts from 0 up to a
/// total and eases its display towards the current fraction. It can show a standard, increment,
/// victory or failure look. The host sends the progress, the total and the look to the other
/// players.
/// </summary>
public class PuzzleProgressBar : MonoBehaviour
{
    // Paths to the game's bars that the copy is made from. These are tried before falling back to
    // a search of every loaded progress display.
    private const string ExactPath = "LandmarksPlayerCount4/Contents/CenturionSong/CenturionConents/Positioner - signal room/CenturionRoom/BasicProgressBar";
    private const string ExactPath3 = "LandmarksPlayerCount3/Contents/CenturionSong 3Player/CenturionConents/Positioner - input room/CenturionRoom/BasicProgressBar";
    private const string ExactPath2 = "LandmarksPlayerCount2/Contents/CenturionSong 2Player/CenturionConents/Positioner - signal room/CenturionRoom/BasicProgressBar -outside";
    private const string SpiralPath = "LandmarksPlayerCountAny/MemoryBombs/Positioner/BasicProgressBar_spiral";
    private const string CopyName = "VanillaProgressBar";
    private const string PreferredPath = "CenturionSong";

    public PuzzleProgressBar(IntPtr ptr) : base(ptr) { }

    /// <summary>Which game bar the copy is modelled on.</summary>
    private PuzzleBarStyle style;

    private int current;
    /// <summary>
    /// Kept at 1 or more by Update and SetTotal, so the fraction in Apply never divides by zero.
    /// </summary>
    private int total = 10;
    private PuzzleBarState state;
    private PuzzleEvent onFull;
    /// <summary>
    /// A value of -1 means the timer is not running. The same holds for failResetAt.
    /// </summary>
    private float backToStandardAt = -1f;
    private const float IncrementLookSeconds = 0.6f;
    private float failResetAt = -1f;
    private const float FailLookSeconds = 1f;
    // The ProgressDisplay on the copy.
    private ProgressDisplay bar;
    private bool applied;
    private int appliedProgress;
    private int appliedTotal;
    private PuzzleBarState appliedState;
    // The fraction the display is moving towards.
    private float target;
    // The fraction currently drawn, eased towards target.
    private float shown;
    // The SmoothDamp state that eases shown towards target.
    private float velocity;
    // Set once drawing has thrown, so it isn't tried again.
    private bool drawFailed;
    // How many ticks a phase bar shows while it drains.
    private const int DrainSteps = 20;

    private SyncedValue syncProgress;
    private SyncedValue syncTotal;
    private SyncedValue syncState;
    // Every bar that has started and not been destroyed.
    internal static readonly List<PuzzleProgressBar> all = new List<PuzzleProgressBar>();

    public int Total
    {
        get { return total; }
    }

    public int Progress
    {
        get { return current; }
    }

    public bool IsFull
    {
        get { return current >= total; }
    }

    internal void SetupBar()
    {
        ManualLogSource log = Plugin.log;
        // Prefer the requested style's bar at its known path, then fall back to a search.
        GameObject template = null;
        if (style == PuzzleBarStyle.Spiral)
        {
            template = Templates.Find(SpiralPath);
            if (template == null)
                log.LogWarning($"[PuzzleProgressBar] '{name}': the spiral bar isn't loaded; using the straight one.");
        }
        if (template == null)
        {
            // Tries the paths in order and uses the first one found.
            template = Templates.Find(new[] { ExactPath, ExactPath3, ExactPath2 });
        }
        if (template == null)
        {
            // Score every loaded progress display, preferring the game's basic bars.
            ProgressDisplay fallback = null;
            int fallbackScore = Int32.MinValue;
            List<string> top = new List<string>();
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<ProgressDisplay>()))
            {
                ProgressDisplay d = o.TryCast<ProgressDisplay>();
                if (d == null || !d.gameObject.scene.IsValid()) continue;
                string path = PathOf(d.transform);
                // Skip copies made by this class.
                if (path.Contains(CopyName)) continue;
                // Reuses DrainSteps only as a limit on how many candidate paths are logged.
                if (top.Count < DrainSteps) top.Add(path);
                int score = 0;
                // A name starting with BasicProgressBar scores 10. The path bonus and the _inside
                // penalty only rank candidates against each other, so a score under 10 means no
                // basic bar was found.
                if (d.name.StartsWith("BasicProgressBar")) score += 10;
                if (path.Contains(PreferredPath)) score += 2;
                if (d.name.Contains("_inside")) score -= 5;
                // Ties keep the first candidate found, because the comparison is strict.
                if (score > fallbackScore) { fallbackScore = score; fallback = d; }
            }
            if (fallback != null && fallbackScore < 10)
                log.LogWarning($"[PuzzleProgressBar] No BasicProgressBar is loaded; candidates were:\n  " + string.Join("\n  ", top));
            if (fallback == null)
            {
                log.LogWarning($"[PuzzleProgressBar] No vanilla progress bar is loaded, so '{name}' has nothing to copy.");
                return;
            }
            template = fallback.gameObject;
            // A display that isn't a basic bar is copied with its parent when that parent is small
            // and holds no switch.
            Transform fallbackParent = fallback.transform.parent;
            if (fallbackParent != null && !fallback.name.StartsWith("BasicProgressBar"))
            {
                int childCount = fallbackParent.GetComponentsInChildren<Transform>(true).Length;
                bool touches = fallbackParent.GetComponentInChildren<PeckSwitch>(true) != null;
                // A parent with more than 12 transforms, or one that holds a PeckSwitch, is not
                // copied, and only the display itself is.
                if (childCount <= 12 && !touches) template = fallbackParent.gameObject;
            }
            Templates.FoundBySearch(this, null, ExactPath, template);
        }
        Vector3 size = template.transform.lossyScale; // capture world scale before parenting
        GameObject clone = Templates.Clone(template, transform);
        clone.name = CopyName;
        clone.transform.localPosition = Vector3.zero;
        clone.transform.localRotation = Quaternion.identity;
        clone.SetActive(true);
        // Applying the template's world scale as the local scale keeps the copy the same size as
        // the original, as long as this object has unit scale.
        clone.transform.localScale = size;
        // Make the copy visible, and hide this object's own renderer and collider.
        foreach (Component c in clone.GetComponentsInChildren(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>(), true))
        {
            Renderer r = c != null ? c.TryCast<Renderer>() : null;
            if (r != null) r.enabled = true;
        }
        Renderer outer = GetComponent<Renderer>();
        if (outer != null) outer.enabled = false;
        Collider col = GetComponent<Collider>();
        if (col != null) col.enabled = false;
        Component display = clone.GetComponentInChildren(Il2CppInterop.Runtime.Il2CppType.Of<ProgressDisplay>(), true);
        bar = display != null ? display.TryCast<ProgressDisplay>() : null;
        if (bar == null) { log.LogWarning($"[PuzzleProgressBar] The copy for '{name}' has no ProgressDisplay."); return; }

        // The progress, the total and the look are synced from the host.
        syncProgress = new SyncedValue(transform, "bar progress " + name, false, false);
        syncTotal = new SyncedValue(transform, "bar total " + name, false, false);
        syncState = new SyncedValue(transform, "bar look " + name, false, false);
    }

    // The full hierarchy path of a transform.
    private static string PathOf(Transform t)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent)
            path = p.name + "/" + path;
        return path;
    }

    private void Start()
    {
        all.Add(this);
        if (bar == null) return;
        ManualLogSource log = Plugin.log;
        // The other players take the host's values.
        if (syncProgress != null)
        {
            syncTotal.onChanged = v => total = v;
            syncProgress.onChanged = v => current = v;
            // Values that are not a defined state are ignored, so bad network data cannot put the
            // bar into an unknown look.
            syncState.onChanged = v => { if (Enum.IsDefined(typeof(PuzzleBarState), v)) state = (PuzzleBarState)v; };
            syncProgress.Register();
            syncTotal.Register();
            syncState.Register();
        }
        // Give the display a material instance to draw into.
        try { if (bar._materialInstance == null && bar.targetRenderer != null) bar._materialInstance = bar.targetRenderer.material; }
        catch (Exception e) { log.LogWarning($"[PuzzleProgressBar] '{name}': could not set up the bar's material: {e.GetType().Name}: {e.Message}"); }
        // Switch off the game's own updater so only this script moves the bar.
        try
        {
            OccasionalPartner occ = bar.occasionalPartner;
            Behaviour beh = occ != null ? occ.TryCast<Behaviour>() : null;
            if (beh != null) { beh.enabled = false; }
        }
        catch (Exception e) { log.LogWarning($"[PuzzleProgressBar] '{name}' could not switch off the game's own updates: {e.GetType().Name}: {e.Message}"); }
    }

    private void Update()
    {
        // Without a copy there is nothing to draw.
        if (bar == null) return;
        // Clamping here also fixes values received through sync, since the onChanged handlers
        // assign them without checks.
        if (total < 1) total = 1;
        current = Mathf.Clamp(current, 0, total);
        // After a failure the bar shows the failure look for a moment, then resets.
        if (failResetAt >= 0f && Time.time >= failResetAt && PuzzleSDK.IsHost) { failResetAt = -1f; Reset(); }
        if (backToStandardAt >= 0f && Time.time >= backToStandardAt && PuzzleSDK.IsHost)
        {
            backToStandardAt = -1f;
            if (state == PuzzleBarState.Increment) state = PuzzleBarState.Standard;
        }
        // The host sends its values.
        if (syncProgress != null && SyncedValue.IsHost)
        {
            syncTotal.Push(total);
            syncProgress.Push(current);
            syncState.Push((int)state);
        }
        // Changes to the target ratio or bar state need
        // to trigger game computational transition.
        if (!(applied && current == appliedProgress && total == appliedTotal) || !(state == appliedState)) Apply();
        // Ease the drawn fraction towards the target and draw it.
        shown = Mathf.SmoothDamp(shown, target, ref velocity, 0.25f);
        if (drawFailed) return;
        try { bar.dampedProgress = shown; bar.SetMaterialProperties(shown, GameState()); }
        catch (Exception e) { drawFailed = true; Plugin.log.LogWarning($"[PuzzleProgressBar] '{name}' could not draw: {e.GetType().Name}: {e.Message}"); }
    }

    // The game's state with the same name as the bar's look, or the first state if there is none.
    private ProgressDisplay.ProgressBarState GameState()
    {
        // Matches by name, so a PuzzleBarState with no state of the same name in the game draws
        // with the game's default state.
        return Enum.TryParse(state.ToString(), out ProgressDisplay.ProgressBarState s) ? s : default;
    }

    private void Apply()
    {
        applied = true;
        appliedProgress = current; appliedTotal = total; appliedState = state;
        target = (float)current / total;
        try { bar.DoTransition(target, GameState()); }
        catch (Exception e) { Plugin.log.LogWarning($"[PuzzleProgressBar] '{name}' transition to {current}/{total} ({state}) failed: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>
    /// Sets how many ticks fill the bar. If that makes the bar full, it fires its onFull.
    /// </summary>
    public void SetTotal(int value)
    {
        if (!PuzzleSDK.IsHost) return;
        bool wasFull = current >= total;
        total = Mathf.Max(1, value);
        // Lowering the total can fill the bar at once, and that counts as reaching full.
        if (current > total) current = total;
        bool full = current >= total;
        // A bar showing failure keeps that look even when it becomes full.
        if (full && state != PuzzleBarState.Failure) state = PuzzleBarState.Victory;
        else if (!full && state == PuzzleBarState.Victory) state = PuzzleBarState.Standard;
        if (full && !wasFull && onFull != null) onFull.Invoke();
    }

    /// <summary>Adds one tick. On reaching the total the bar shows victory and fires onFull.</summary>
    public void Increment()
    {
        if (!PuzzleSDK.IsHost) return;
        // A full bar does not go past its total, and onFull does not fire again.
        if (current >= total) return;
        // A correct press cancels a pending reset after a failure.
        failResetAt = -1f;
        current++;
        if (current >= total)
        {
            backToStandardAt = -1f;
            state = PuzzleBarState.Victory;
            if (onFull != null) onFull.Invoke();
        }
        else
        {
            state = PuzzleBarState.Increment;
            backToStandardAt = Time.time + IncrementLookSeconds;
        }
    }

    /// <summary>Shows the failure look for a moment, then resets the bar.</summary>
    public void Fail()
    {
        if (!PuzzleSDK.IsHost) return;
        backToStandardAt = -1f;
        state = PuzzleBarState.Failure;
        failResetAt = Time.time + FailLookSeconds;
    }

    /// <summary>
    /// Shows the fraction of time left as up to <see cref="DrainSteps"/> ticks in the standard look.
    /// </summary>
    internal void ShowDrain(float fraction)
    {
        if (!PuzzleSDK.IsHost) return;
        backToStandardAt = -1f;
        failResetAt = -1f;
        // This replaces the bar's total. A bar used for draining can't keep its own count at the
        // same time.
        total = DrainSteps;
        // Rounds up, so any time left shows at least one tick. For example, 0.04 of the time left
        // shows 1 of 20 ticks.
        current = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(fraction) * DrainSteps), 0, DrainSteps);
        state = PuzzleBarState.Standard;
    }

    /// <summary>Puts the bar back to zero in the standard look.</summary>
    public void Reset()
    {
        if (!PuzzleSDK.IsHost) return;
        backToStandardAt = -1f;
        failResetAt = -1f;
        current = 0;
        state = PuzzleBarState.Standard;
    }

    private void OnDestroy()
    {
        all.Remove(this);
    }
}
