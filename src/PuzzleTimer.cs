using System;
using System.Collections.Generic;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace BigPuzzleSDK
{
    /// <summary>
    /// Copies the game's own timer display under this object and runs a countdown on it. Only the
    /// host counts down. Other players rebuild the time from two shared values and write their own
    /// text.
    /// </summary>
    public class PuzzleTimer : MonoBehaviour
    {
        // The vanilla timer, one path for each player count.
        private const string ExactPath = "LandmarksPlayerCount4/Contents/CabinFever/Positioner/CabinFeverHouse/TimerObject";
        /// <summary>
        /// Templates.Find is given one path per player count. The copy is made from whichever of
        /// these is found.
        /// </summary>
        private const string ExactPath3 = "LandmarksPlayerCount3/Contents/CabinFeverLong 3Player/Positioner/CabinFeverHouse/TimerObject";
        private const string ExactPath2 = "LandmarksPlayerCount2/Contents/CabinFever 2Player/Positioner/CabinFeverHouse/TimerObject";

        // The copy's object name. Skipped when searching for the original.
        private const string CopyName = "VanillaTimer";
        // Part of the path of the timer to prefer when searching.
        private const string PreferredPath = "CabinFever";

        /// <summary>
        /// Every timer that has started. Added in Start and removed in OnDestroy.
        /// </summary>
        internal static readonly List<PuzzleTimer> all = new List<PuzzleTimer>();
        private List<PuzzleProgressBar> progressBars;
        private float timeLeft;
        private bool running;
        private PuzzleEvent onFinished;

        // Set when showing the time fails, so that we stop trying every frame.
        private bool writeFailed;

        // The time left in whole seconds, shared as the hundreds and the rest.
        private SyncedValue syncHundreds;
        /// <summary>
        /// The seconds are split in two. For example, 754 is sent as 7 and 54, and rebuilt as 7 *
        /// 100 + 54 = 754.
        /// </summary>
        private SyncedValue syncRest;

        /// <summary>
        /// The last value received for each half, so a change to either half can rebuild the whole
        /// time.
        /// </summary>
        int hostHundreds;
        int hostRest;

        internal float duration = 60f;
        /// <summary>
        /// True until the first start and after a reset. It makes the next StartTimer begin at the
        /// full duration instead of resuming.
        /// </summary>
        private bool idle = true;

        // The TMP_Texts on the copy that show the time.
        private readonly List<TMP_Text> texts = new List<TMP_Text>();

        // The last shown time, so that we only rewrite the text when it has changed.
        private int shownSeconds = -1;

        public PuzzleTimer(IntPtr ptr) : base(ptr) { }

        public float Duration { get { return duration; } }
        public float TimeLeft { get { return timeLeft; } }
        public bool IsRunning { get { return running; } }

        // Finds the vanilla timer and copies it under this object, keeping its scale.
        internal void SetupTimer()
        {
            ManualLogSource log = Plugin.log;

            // The exact paths are tried first. The slower search over every loaded object runs
            // only when none of them exists.
            GameObject original = Templates.Find(ExactPath, ExactPath3, ExactPath2);
            if (original == null)
            {
                // Search the loaded timer screens, skipping our own copies and preferring the one on the
                // preferred path.
                TimerTextController chosen = null;
                foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<TimerTextController>()))
                {
                    TimerTextController s = o.TryCast<TimerTextController>();
                    if (s == null) continue;
                    string path = PathOf(s.transform);
                    if (path.Contains(CopyName)) continue;
                    // The first usable timer is kept as a fallback. A timer on the preferred path
                    // replaces it and ends the search.
                    if (chosen == null) chosen = s;
                    if (path.Contains(PreferredPath)) { chosen = s; break; }
                }
                if (chosen == null)
                {
                    log.LogWarning($"[PuzzleTimer] No vanilla timer is loaded, so '{name}' has nothing to copy.");
                    return;
                }
                original = chosen.gameObject;
                Templates.FoundBySearch(this, null, ExactPath, original);
            }

            // Read before cloning, while the original still sits under its own parents.
            Vector3 timerScale = original.transform.lossyScale;

            GameObject copy = Templates.Clone(original, transform);
            copy.name = CopyName;
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // The original may be switched off, the copy must be on.
            copy.SetActive(true);
            // Keeps the original's world scale: divided by this object's world scale, as the other copies
            // do. A zero axis keeps the raw scale to avoid dividing by zero.
            Vector3 ownScale = transform.lossyScale;
            copy.transform.localScale = new Vector3(
                Mathf.Approximately(ownScale.x, 0f) ? timerScale.x : timerScale.x / ownScale.x,
                Mathf.Approximately(ownScale.y, 0f) ? timerScale.y : timerScale.y / ownScale.y,
                Mathf.Approximately(ownScale.z, 0f) ? timerScale.z : timerScale.z / ownScale.z);

            // The copy's own timer scripts are switched off and their texts kept, and every renderer on
            // the copy is shown.
            foreach (Il2CppObjectBase o in copy.GetComponentsInChildren(Il2CppType.Of<TimerTextController>(), true))
            {
                TimerTextController s = o.TryCast<TimerTextController>();
                if (s == null) continue;
                TMP_Text text = s.textField;
                if (text != null) texts.Add(text);
                s.enabled = false;
            }
            foreach (Il2CppObjectBase o in copy.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
            {
                Renderer r = o.TryCast<Renderer>();
                if (r != null) r.enabled = true;
            }

            // This object's own renderer and collider are hidden. Without a timer script on the copy the
            // text named textFront is used.
            Renderer own = GetComponent<Renderer>();
            if (own != null) own.enabled = false;
            Collider ownCollider = GetComponent<Collider>();
            if (ownCollider != null) ownCollider.enabled = false;
            foreach (Il2CppObjectBase o in copy.GetComponentsInChildren(Il2CppType.Of<TMP_Text>(), true))
            {
                TMP_Text text = o.TryCast<TMP_Text>();
                if (text == null) continue;
                // Used only when no timer script gave a text, and then only the first text named
                // textFront.
                if (texts.Count == 0 && text.name == "textFront") texts.Add(text);
            }
            if (texts.Count == 0)
                log.LogWarning($"[PuzzleTimer] The copy for '{name}' has no text to write the time on.");

            // These are created only here. When setup returned early they stay null, so Start,
            // Update and the host checks skip all syncing.
            syncHundreds = new SyncedValue(transform, "timer hundreds " + name, false, false);
            syncRest = new SyncedValue(transform, "timer rest " + name, false, false);
        }

        private static string PathOf(Transform t)
        {
            string path = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        private void Start()
        {
            all.Add(this);
            if (syncHundreds != null)
            {
                // Either half arriving rebuilds the whole time from both cached halves.
                syncHundreds.onChanged = (int v) => { this.hostHundreds = v; timeLeft = hostHundreds * 100 + hostRest; };
                syncRest.onChanged = (int v) => { this.hostRest = v; timeLeft = hostHundreds * 100 + hostRest; };
                syncHundreds.Register();
                syncRest.Register();
            }
        }

        // Counts down while the timer is running, on the host only, and fires the finished event when the
        // time runs out. Every client writes its own text from the shared time.
        private void Update()
        {
            // On a client a synced timer never counts down itself. Its time comes only from the
            // host's values.
            if (syncHundreds != null && !SyncedValue.IsHost) running = false;
            if (running)
            {
                timeLeft -= Time.deltaTime;
                if (timeLeft <= 0f)
                {
                    timeLeft = 0f;
                    running = false;
                    if (onFinished != null) onFinished.Invoke();
                }
            }
            // Guards against a negative time reaching the display or the shared values.
            if (timeLeft < 0f) timeLeft = 0f;

            // The progress bars drain with the share of the time that is left, on the host.
            if (progressBars != null && SyncedValue.IsHost)
            {
                // The share of the time left. For example, 30 s of 60 s gives 0.5. A zero duration
                // gives 0 instead of dividing by zero.
                float drain = duration > 0f ? timeLeft / duration : 0f;
                foreach (PuzzleProgressBar bar in progressBars)
                    if (bar != null) bar.ShowDrain(drain);
            }

            // Rounded up, so the clock shows 0 only when the time is up.
            int seconds = Mathf.CeilToInt(timeLeft);

            // The host shares the seconds as the hundreds and the rest.
            if (syncHundreds != null && SyncedValue.IsHost)
            {
                // Pushed every frame on the host, whether or not the clock is running.
                syncHundreds.Push(seconds / 100);
                syncRest.Push(seconds % 100);
            }

            // The text is rewritten only when the whole second changes. After one failed write, no
            // further writes are tried.
            if (seconds == shownSeconds || writeFailed) return;
            shownSeconds = seconds;

            // For example, 754 s gives 754 / 60 = 12 and 754 % 60 = 34, so the clock shows
            // "12:34".
            string minutes = (seconds / 60).ToString("00");
            string remaining = (seconds % 60).ToString("00");

            try { foreach (TMP_Text text in texts) text.text = minutes + ":" + remaining; }
            catch (Exception e)
            {
                writeFailed = true;
                Plugin.log.LogWarning($"[PuzzleTimer] '{name}' could not write the time: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary> Starts the clock at the full time, or just carries on if it is paused. </summary>
        public void StartTimer()
        {
            if (!PuzzleSDK.IsHost) return;
            // Starts from the full duration after a reset, before the first start, or once the
            // time has run out. Otherwise a paused clock resumes where it stopped.
            if (idle || timeLeft <= 0f) timeLeft = duration;
            idle = false;
            // With a zero duration the clock does not run, and the finished event is not fired.
            running = timeLeft > 0f;
        }

        /// <summary> Stops the clock where it is. </summary>
        public void PauseTimer()
        {
            if (!PuzzleSDK.IsHost) return;
            running = false;
        }

        /// <summary> Stops the clock and clears it, so the next start begins at the full time. </summary>
        public void ResetTimer()
        {
            if (!PuzzleSDK.IsHost) return;
            running = false;
            timeLeft = 0f;
            idle = true;
        }

        /// <summary> Sets the time to count down from, in seconds. </summary>
        public void SetDuration(float seconds)
        {
            if (!PuzzleSDK.IsHost) return;
            // Negative durations are clamped to 0. The time already left is not changed.
            duration = Mathf.Max(0f, seconds);
        }

        private void OnDestroy()
        {
            all.Remove(this);
        }
    }
}
