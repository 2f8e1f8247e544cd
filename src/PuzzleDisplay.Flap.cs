/*
 * Keeps one split-flap glyph showing a chosen image from a chosen image set, and keeps that choice
 * in step with the host or with a followed display. Start wires the two synced values, writes the
 * set onto the glyph, counts its images and shows the starting image. Tick then runs every frame:
 * it re-applies the set when it changed, mirrors when the display copies another, and otherwise
 * shows and pushes the image on the host. SetImage is the one place that writes an image to the
 * glyph; callers raise applyingFromHost or mirroring around it in try/finally to pass its guards.
 * The Custom set swaps the glyph's artwork table for a copy built around customSheet.
 */
using System;
using UnityEngine;

namespace BigPuzzleSDK;

public partial class PuzzleDisplay
{
    /// <summary>One flap: its own glyph, image, image set and synced values.</summary>
    private sealed class Flap
    {
        private readonly PuzzleDisplay owner;
        private readonly int index;
        public readonly SplitFlapGlyph glyph;
        /// <summary>
        /// Requested image number; SetImage resets it to the last shown image, or 0, when a request
        /// is out of range.
        /// </summary>
        public int image;
        public PuzzleImageSet imageSet;
        public Texture2D? customSheet;                             // optional, .Custom only
        private bool setApplied;                                 // set currently written onto the glyph?
        private PuzzleImageSet appliedSet;                       // set last written onto the glyph
        private PegTileDataSet? originalData;      // glyph's own table (captured on first switch)
        private PegTileDataSet? customData;        // throwaway table for this display's Custom sheet
        /// <summary>
        /// Synced image number and synced image set; both stay null until setup creates them, and
        /// Start registers them.
        /// </summary>
        public SyncedValue? sync;
        public SyncedValue? syncSet;
        /// <summary>
        /// Raised only while SetImage runs on the host's behalf (Start or OnHostImage), letting a
        /// client pass SetImage's host check.
        /// </summary>
        private bool applyingFromHost;
        /// <summary>
        /// Raised only while Mirror calls SetImage, letting a copying display pass guards that
        /// otherwise block it.
        /// </summary>
        private bool mirroring;
        /// <summary>
        /// Stays -1 until CountImages runs; while it is 0 or less, SetImage rejects only negative
        /// numbers.
        /// </summary>
        private int imageCount = -1;
        /// <summary>
        /// -1 means nothing shown yet, so Tick's comparison forces a first SetImage and the host
        /// skips pushing.
        /// </summary>
        private int appliedImage = -1;

        public Flap(PuzzleDisplay owner, int index, SplitFlapGlyph glyph)
        { this.owner = owner; this.index = index; this.glyph = glyph; }

        /// <summary>
        /// Log name: the display name, plus a 1-based flap number only when there are several
        /// flaps, e.g. index 1 gives "name flap 2".
        /// </summary>
        private string Label => owner.name + (owner.flaps.Length > 1 ? " flap " + (index + 1) : "");

        internal void ApplyImageSet(string when)
        {
            var log = Plugin.log;
            // Marked before the work, so SyncImageSet does not retry every frame even when the
            // game lacks the set.
            setApplied = true;
            appliedSet = imageSet;
            ApplyDataSet();
            // Custom uses set A's names because the custom table repoints the A entries; any other
            // set appends its member name to "PegTileSet".
            var setName = "PegTileSet" + (imageSet == PuzzleImageSet.Custom ? PuzzleImageSet.A : imageSet);
            var current = glyph.tileSet;
            // TryParse also accepts numeric strings, so IsDefined confirms the parsed value is a
            // declared member.
            if (Enum.TryParse<PegTileSet>(setName, out var wanted) && Enum.IsDefined(typeof(PegTileSet), wanted))
                glyph.tileSet = wanted;
            else
                log.LogWarning($"[PuzzleDisplay] '{Label}': the game has no image set called {setName}, keeping {current}.");
        }

        /// <summary>
        /// Chooses the artwork table for the glyph and its six flap renderers: the glyph's own
        /// table, or for Custom with a sheet, the copy from BuildCustomData. Any exception is
        /// logged and the glyph keeps its previous table.
        /// </summary>
        private void ApplyDataSet()
        {
            var log = Plugin.log;
            try
            {
                // Captured once before any swap, so leaving Custom restores the game's table
                // rather than the custom copy.
                if (originalData == null) originalData = glyph.pegTileDataSet;
                var table = originalData;
                if (imageSet == PuzzleImageSet.Custom)
                {
                    if (customSheet == null)
                        log.LogWarning($"[PuzzleDisplay] '{Label}' is set to Custom but has no customSheet; showing set A.");
                    else
                    {
                        // Built lazily and kept; ShowTile, Mirror and AdoptCustomSheet clear
                        // customData when the sheet changes so a fresh table is built.
                        if (customData == null) customData = BuildCustomData(originalData, customSheet, owner.name);
                        if (customData != null) table = customData;
                    }
                }
                // Skips the write when the glyph already uses the same native table, avoiding
                // needless renderer refreshes.
                if (table == null || (glyph.pegTileDataSet != null && glyph.pegTileDataSet.Pointer == table.Pointer)) return;
                glyph.pegTileDataSet = table;
                // Each half of the upper, lower and rear flaps holds its own table reference and
                // must be updated and refreshed, or it keeps drawing the old artwork.
                foreach (var r in new[] { glyph.upperFlapTop, glyph.upperFlapBottom, glyph.lowerFlapTop, glyph.lowerFlapBottom, glyph.rearFlapTop, glyph.rearFlapBottom })
                {
                    if (r == null) continue;
                    r.pegTileDataSet = table;
                    r.Refresh();
                }
            }
            catch (Exception e)
            {
                log.LogWarning($"[PuzzleDisplay] '{Label}' could not switch artwork table: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Hooks both synced values before applying anything. The starting image is set with
        /// applyingFromHost raised so a client also shows its configured image once; finally clears
        /// the flag even if SetImage throws.
        /// </summary>
        internal void Start()
        {
            if (sync != null)
            {
                sync.onChanged = OnHostImage;
                sync.Register();
            }
            if (syncSet != null)
            {
                // Values that are not declared set members are ignored; a valid set is stored here
                // and applied by the next Tick through SyncImageSet.
                syncSet.onChanged = v =>
                {
                    if (Enum.IsDefined(typeof(PuzzleImageSet), v))
                    {
                        imageSet = (PuzzleImageSet)v;
                        AdoptCustomSheet(image);
                    }
                };
                syncSet.Register();
            }
            ApplyImageSet("after wake-up");
            CountImages();
            applyingFromHost = true;
            try { SetImage(image); }
            finally { applyingFromHost = false; }
        }

        /// <summary>
        /// The set is synced first so the image count and range check match the current set.
        /// </summary>
        internal void Tick()
        {
            SyncImageSet();
            if (owner.copyDisplay != null)
            {
                Mirror();
                return;
            }
            // Clients only show what the host pushes.
            if (sync != null && sync.Ready && !SyncedValue.IsHost) return;
            // Reached on the host, or while the image value is not ready yet.
            if (image != appliedImage) SetImage(image);
            // The host pushes the shown image every frame once something has been shown.
            if (sync != null && sync.Ready && SyncedValue.IsHost && appliedImage >= 0) sync.Push(appliedImage);
            if (syncSet != null && syncSet.Ready && SyncedValue.IsHost) syncSet.Push((int)imageSet);
        }

        /// <summary>
        /// Counts the prop groups the glyph returns for indexes 0 to 63, stopping at the first
        /// default or undeclared value; an exception keeps the count reached so far. E.g. valid
        /// groups for 0 to 12 give 13.
        /// </summary>
        private void CountImages()
        {
            int count = 0;
            try
            {
                for (int i = 0; i < 64; i++)
                {
                    var group = glyph.GetPropGroupByIndex(i);
                    if (group == default(PropGroup) || !Enum.IsDefined(typeof(PropGroup), group)) break;
                    count++;
                }
            }
            catch (Exception) { }
            imageCount = count;
            // A custom sheet carries nine images, 1 to 9, after the blank 0.
            if (imageSet == PuzzleImageSet.Custom && customData != null && imageCount > 10) imageCount = 10;
        }

        /// <summary>
        /// Acts only when the set was never applied or imageSet changed since; it then recounts
        /// images and redraws the glyph at its current index so the new artwork appears at once.
        /// </summary>
        private void SyncImageSet()
        {
            if (setApplied && appliedSet == imageSet) return;
            ApplyImageSet("changed");
            CountImages();
            try { glyph.SetFlaps(glyph.currentIndex, glyph.currentIndex); }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[PuzzleDisplay] '{Label}' could not redraw after changing set: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// A copying display accepts only calls from Mirror, and a non-host only calls made for the
        /// host or by Mirror. E.g. with 10 images, 12 is rejected and image falls back to
        /// appliedImage, or 0 when nothing was shown.
        /// </summary>
        internal void SetImage(int number)
        {
            if (owner.copyDisplay != null && !mirroring) return;
            if (!applyingFromHost && !mirroring && !PuzzleSDK.IsHost) return;
            SyncImageSet();
            if (number < 0 || (imageCount > 0 && number >= imageCount))
            {
                Plugin.log.LogWarning($"[PuzzleDisplay] '{Label}': image {number} does not exist (valid: 0 to {imageCount - 1}).");
                image = Mathf.Max(appliedImage, 0);
                return;
            }
            image = number;
            appliedImage = number;
            // appliedImage is already updated, so a failing glyph call is not retried by Tick.
            try { glyph.SetAimIndex(number); }
            catch (Exception e)
            {
                Plugin.log.LogWarning($"[PuzzleDisplay] '{Label}' could not show image {number}: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Adopts the tile's set, and for Custom its sheet, before showing its image; clearing
        /// setApplied makes SetImage's SyncImageSet rebuild and apply the table. A Custom tile
        /// without a sheet keeps the current customSheet.
        /// </summary>
        internal void ShowTile(PuzzlePegTile tile)
        {
            var set = (PuzzleImageSet)tile.ImageSet;
            if (set != imageSet || (set == PuzzleImageSet.Custom && !SameSheet(tile.CustomSheet)))
            {
                imageSet = set;
                if (set == PuzzleImageSet.Custom && tile.CustomSheet != null)
                {
                    customSheet = tile.CustomSheet;
                    customData = null;
                }
                setApplied = false;
            }
            SetImage(tile.Image);
        }

        // Follows the same flap of the display at the end of the copyDisplay chain (blank without one).
        private void Mirror()
        {
            var source = owner.FollowedSource();
            // Flaps match by index; a missing source, or a flap past the source's count, shows
            // image 0.
            var other = source != null && index < source.flaps.Length ? source.flaps[index] : null;
            int wanted = 0;
            if (other != null)
            {
                wanted = other.image;
                if (other.imageSet != imageSet || (other.imageSet == PuzzleImageSet.Custom && !SameSheet(other.customSheet)))
                {
                    imageSet = other.imageSet;
                    if (imageSet == PuzzleImageSet.Custom && other.customSheet != null)
                    {
                        customSheet = other.customSheet;
                        customData = null;
                    }
                    setApplied = false;
                }
            }
            // Otherwise SetImage runs with mirroring raised so its guards let it through.
            if (wanted == appliedImage && setApplied) return;
            mirroring = true;
            try { SetImage(wanted); }
            finally { mirroring = false; }
        }

        /// <summary>
        /// A null sheet counts as the same, so a sheetless tile never replaces the current one;
        /// otherwise sheets match by native pointer.
        /// </summary>
        private bool SameSheet(Texture2D? sheet)
        {
            return sheet == null || (customSheet != null && sheet.Pointer == customSheet.Pointer);
        }

        // On a client, takes the custom sheet from a Custom tile showing this image in the same scene root.
        private void AdoptCustomSheet(int img)
        {
            if (imageSet != PuzzleImageSet.Custom) return;
            // Only tiles under the same root transform count, and the first match wins.
            int root = owner.transform.root.GetInstanceID();
            foreach (var tile in PuzzlePegTile.all)
            {
                if (tile == null || tile.transform.root.GetInstanceID() != root) continue;
                if (tile.ImageSet != PuzzlePegSet.Custom || tile.Image != img || tile.CustomSheet == null) continue;
                if (SameSheet(tile.CustomSheet)) return;
                customSheet = tile.CustomSheet;
                customData = null;
                // Clearing setApplied makes the next SyncImageSet build and apply a table for the
                // new sheet.
                setApplied = false;
                return;
            }
        }

        private void OnHostImage(int value)
        {
            // Runs even when the image is unchanged, since the set may have just switched to
            // Custom with the same number.
            AdoptCustomSheet(value);
            if (appliedImage == value) return;
            applyingFromHost = true;
            try { SetImage(value); }
            finally { applyingFromHost = false; }
        }
    }
}
