using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Mirror;
using UnityEngine;

namespace BigPuzzleSDK
{
    /// <summary>
    /// A button on a floor of the tower that operates the gourd plinths beside it.
    ///
    /// The button turns "this physical button has just been pressed" into
    /// "the first free plinth should open".
    /// </summary>
    public class TowerButton : MonoBehaviour
    {
        internal static readonly List<TowerButton> all = new();

        private PuzzleButton button;
        private readonly List<PuzzleGourdPlinth> plinths = new();
        private bool wasHeld;
        private bool trimmed;

        public TowerButton(IntPtr ptr) : base(ptr) { }

        /// <summary>Plinths this button can actually actuate (game-object active).</summary>
        internal List<PuzzleGourdPlinth> Slots
        {
            get
            {
                // Trimming runs once per button, on whichever comes first, this getter or Update,
                // so slot lists read before the first frame already reflect the puzzle count.
                if (!trimmed)
                {
                    trimmed = true;
                    TrimToPuzzleCount();
                }
                return plinths.FindAll(Usable);
            }
        }

        public int SlotCount
        {
            get { int n = 0; foreach (var p in plinths) if (Usable(p)) n++; return n; }
        }

        public int FilledCount
        {
            get { int n = 0; foreach (var p in plinths) if (Usable(p) && p.HasGourd) n++; return n; }
        }

        /// <summary>True when there are slots and every one of them holds a gourd.</summary>
        public bool IsFull => SlotCount > 0 && FilledCount == SlotCount;

        /// <summary>
        /// Keeps the static registry from holding destroyed buttons.
        /// </summary>
        private void OnDestroy() => all.Remove(this);

        private void Start()
        {
            // Null entries are dropped once here; later code still checks for null, since a plinth
            // can be destroyed afterwards.
            plinths.RemoveAll(p => p == null);
            all.Add(this);

            button = GetComponent<PuzzleButton>();
            if (button == null)
                Plugin.log.LogWarning($"[TowerButton] '{name}' has no PuzzleButton next to it, so nothing can be pressed.");
        }

        private void Update()
        {
            if (!trimmed)
            {
                trimmed = true;
                TrimToPuzzleCount();
            }

            // Only the host opens plinths; clients still trim, but never track presses, so wasHeld
            // stays false there.
            if (button == null || !PuzzleSDK.IsHost) return;

            bool held = button.IsHeld;
            // Edge detection: a button kept held down fires once, not every frame, and a release
            // only re-arms it.
            if (held == wasHeld) return;          // only act on a change
            wasHeld = held;
            if (!held) return;                    // act on press only

            // Only the first usable, empty slot in list order opens per press.
            foreach (var slot in plinths)
            {
                if (!Usable(slot) || slot.HasGourd) continue;
                slot.HoldOpenFor(button);
                break;
            }
        }

        private static bool Usable(PuzzleGourdPlinth p) =>
            p != null && p.gameObject.activeInHierarchy;

        /// <summary>
        /// Deactivate any plinth beyond the number of loaded puzzles, so no spare
        /// slot is reachable with no gourd belonging in it.
        /// </summary>
        private void TrimToPuzzleCount()
        {
            // Only active Puzzle-type puzzles count toward the slots to keep.
            int count = 0;
            foreach (var p in PuzzleSDK.all)
                if (p != null && p.puzzleType == PuzzleType.Puzzle
                    && p.gameObject.activeInHierarchy) count++;

            // Plinth i stays active only when i < count. Example: 5 plinths and 3 Puzzle-type
            // puzzles leaves plinths 0-2 active and switches off 3-4.
            for (int i = 0; i < plinths.Count; i++)
                if (plinths[i] != null) plinths[i].gameObject.SetActive(i < count);

            if (count > plinths.Count)
                Plugin.log.LogWarning($"[TowerButton] '{name}': {count} modded puzzles are loaded but the tower has only {plinths.Count} plinths; the extra gourds have nowhere to go.");

            // Min keeps the in-use figure from exceeding the plinths present when more puzzles are
            // loaded than plinths exist.
            Plugin.log.LogInfo($"[TowerButton] '{transform.root.name}': {Math.Min(count, plinths.Count)} of {plinths.Count} plinths in use ({count} modded puzzle(s) loaded)");
        }
    }
}
