/*
 * Builds a display's visible flaps by cloning a vanilla split-flap frame from the loaded lobby,
 * and builds custom artwork tables for the Custom set. SetupDisplay takes the scale from a
 * single-slot template found by FindSingle and, for several flaps, looks for a matching multi-slot
 * frame with FindFrame. It clones that frame, or one single frame per flap, through CloneFrame,
 * hides the display's own renderer and collider, and creates a Flap with two synced values per
 * glyph. GroupFor and BuildCustomData are static helpers; BuildCustomData caches tables by table
 * and sheet pointer.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BigPuzzleSDK;

public partial class PuzzleDisplay
{
    // Lobby frame to copy for a single flap, one path per player count.
    private const string ExactPath = "LandmarksPlayerCount4/Contents/RingRoomChallenge/Positioner/RingRoomChamber/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot";
    /// <summary>
    /// FindSingle passes the four-, three- and two-player paths together to Templates.Find.
    /// </summary>
    private const string ExactPath3 = "LandmarksPlayerCount3/Contents/RingRoomChallenge 3 Player/Positioner/RingRoomChamber (3)/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot";
    private const string ExactPath2 = "LandmarksPlayerCount2/Contents/RingRoomChallenge 2 Player/Positioner/RingRoomChamber/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot";

    private const string TemplateName = "MasterSequenceSplitFlap1Slot";    // frame with ONE SplitFlapGlyph child
    /// <summary>
    /// Given to every clone; FindFrame skips paths containing it so a clone is never taken as a
    /// template.
    /// </summary>
    private const string CopyName = "VanillaDisplay";
    // Spacing between single frames laid side by side, scaled by the template's x scale.
    private const float SingleFrameWidth = 0.6f;

    /// <summary>
    /// Falls back to all loaded SplitFlapGlyph objects, inactive ones included, and returns the
    /// parent of the first glyph under a frame named TemplateName. The result, even null, is
    /// reported to Templates.FoundBySearch with the four-player path.
    /// </summary>
    private static GameObject? FindSingle()
    {
        var exact = Templates.Find(ExactPath, ExactPath3, ExactPath2);
        if (exact != null) return exact;
        // Not at a known path: take the first glyph whose parent carries the template's name.
        foreach (var c in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SplitFlapGlyph>()))
        {
            var glyph = c.TryCast<SplitFlapGlyph>();
            if (glyph == null) continue;
            var parent = glyph.transform.parent;
            if (parent == null || parent.name != TemplateName) continue;
            exact = parent.gameObject;
            break;
        }
        Templates.FoundBySearch(null, null, ExactPath, exact);
        return exact;
    }

    /// <summary>
    /// Counts 2 and 3 have their own sites; every other count, 5 included, uses the five-slot site.
    /// </summary>
    private static GameObject? FindFrame(int flapCount)
    {
        // One lobby site per flap count.
        var fallback = flapCount switch
        {
            2 => "LandmarksPlayerCount4/Contents/SilentGauntlet 4Player/Positioner/Level0/GauntletChamber00PegBoard/4Player/Peg0/MasterSequenceSplitFlap2Slot",
            3 => "LandmarksPlayerCount4/Contents/SilentGauntlet 4Player/Positioner/Level0/GauntletChamber00PegBoard/3Player/Peg0/MasterSequenceSplitFlap3Slot",
            _ => "LandmarksPlayerCountAny/TellerWindow/Positioner/MasterSequenceSplitFlap5Slot",
        };
        var exact = Templates.Find(fallback);
        if (exact != null) return exact;
        // Otherwise search loaded scenes by name, skipping our own copies,
        // frames with the wrong glyph count and vertical frames.
        var name = "MasterSequenceSplitFlap" + flapCount + "Slot";
        // Matches the exact name or a duplicate suffix such as "MasterSequenceSplitFlap3Slot (1)";
        // objects outside a valid scene, such as assets, are skipped.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Transform>()))
        {
            var t = o?.TryCast<Transform>();
            if (t == null || !t.gameObject.scene.IsValid()) continue;
            if (t.name != name && !t.name.StartsWith(name + " (")) continue;
            var path = Templates.FullPath(t);
            // Paths holding BigPuzzleSDK or the clone name are skipped, keeping earlier copies out
            // of the search.
            if (path.Contains("BigPuzzleSDK") || path.Contains(CopyName)) continue;
            if (GlyphChildren(t) != flapCount || IsVertical(t)) continue;
            Templates.FoundBySearch(null, null, fallback, t.gameObject);
            return t.gameObject;
        }
        return null;
    }

    /// <summary>
    /// Only direct children named SplitFlapGlyph... count; deeper glyphs do not.
    /// </summary>
    private static int GlyphChildren(Transform frame)                // a FRAME holds its glyphs directly
    {
        int n = 0;
        for (int i = 0; i < frame.childCount; i++)
        {
            var c = frame.GetChild(i);
            if (c != null && c.name.StartsWith("SplitFlapGlyph")) n++;
        }
        return n;
    }

    // A frame whose case mesh is a "vertical" variant is not used.
    private static bool IsVertical(Transform frame)
    {
        for (int i = 0; i < frame.childCount; i++)
        {
            var c = frame.GetChild(i);
            if (c == null || !c.name.StartsWith("splitflap_case")) continue;
            var mesh = c.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null && mesh.name.Contains("vertical")) return true;
        }
        return false;
    }

    /// <summary>
    /// The flap count comes from the end of the copyDisplay chain, so a mirroring display takes its
    /// source's shape. The 0.7 fallback scale applies only when no single template is loaded;
    /// without one, single-frame layouts stop with a warning.
    /// </summary>
    internal void SetupDisplay()
    {
        var log = Plugin.log;
        var count = ConfiguredFlaps;
        var template = FindSingle();
        var templateScale = template != null ? template.transform.lossyScale : new Vector3(0.7f, 0.7f, 0.7f);
        GameObject? frame = count > 1 ? FindFrame(count) : null;

        var skins = new List<GameObject>();
        if (frame != null) skins.Add(CloneFrame(frame, 0f, templateScale));
        else
        {
            if (count > 1) log.LogWarning($"[PuzzleDisplay] No {count}-slot frame is loaded in this lobby, so '{name}' uses {count} single frames side by side.");
            if (template == null) { log.LogWarning($"[PuzzleDisplay] No vanilla '{TemplateName}' is loaded, so '{name}' has nothing to copy."); return; }
            for (int s = 0; s < count; s++)
                skins.Add(CloneFrame(template, (s - (count - 1) / 2f) * SingleFrameWidth * templateScale.x, templateScale));
        }

        // The own frame only anchors the copies: its renderer and collider are turned off.
        var own = GetComponent<Renderer>();
        if (own != null) own.enabled = false;
        var collider = GetComponent<Collider>();
        if (collider != null) collider.enabled = false;

        // Glyphs are gathered in clone order, then child order including inactive ones; that order
        // assigns flap indexes.
        var glyphs = new List<SplitFlapGlyph>();
        foreach (var skin in skins)
        {
            var found = new List<SplitFlapGlyph>();
            foreach (var c in skin.GetComponentsInChildren(Il2CppType.Of<SplitFlapGlyph>(), true))
            { var g = c?.TryCast<SplitFlapGlyph>(); if (g != null) found.Add(g); }
            glyphs.AddRange(found);
        }
        if (glyphs.Count != count)
            log.LogWarning($"[PuzzleDisplay] '{name}' wanted {count} flap(s) but the copy has {glyphs.Count}.");
        // Extra glyphs are deactivated, while too few give fewer flaps than configured. E.g. 5
        // wanted from a frame with 6 glyphs gives 5 flaps and hides the sixth.
        int use = Math.Min(count, glyphs.Count);
        if (use == 0) { log.LogWarning($"[PuzzleDisplay] The copy for '{name}' has no SplitFlapGlyph."); return; }
        for (int i = use; i < glyphs.Count; i++) glyphs[i].gameObject.SetActive(false);

        flaps = new Flap[use];
        for (int i = 0; i < use; i++)
        {
            var flap = new Flap(this, i, glyphs[i]);
            flaps[i] = flap;
            // Applied now so the clone shows the right set before Start, which applies it again.
            flap.ApplyImageSet("before wake-up");
            // One synced image and one synced set per flap, named after the display and flap.
            var flapName = name + (use > 1 ? " flap " + (i + 1) : "");
            // Value names carry the 1-based flap number only when there are several flaps,
            // matching Flap.Label.
            flap.sync = new SyncedValue(transform, $"display {flapName}", false, false);
            flap.syncSet = new SyncedValue(transform, $"display set {flapName}", false, false);
        }
    }

    /// <summary>
    /// Clones the template under this display and divides local position and scale by the display's
    /// world scale, so the clone keeps the template's world scale. E.g. template scale 0.7 under a
    /// display scaled 2 gets local 0.35; an axis near zero keeps the raw value rather than divide
    /// by zero.
    /// </summary>
    private GameObject CloneFrame(GameObject template, float offset, Vector3 templateScale)
    {
        var frame = Templates.Clone(template, transform);
        frame.name = CopyName;
        // Position and scale are divided by the display's own scale so the copy
        // keeps the template's world scale.
        var parent = transform.lossyScale;
        frame.transform.localPosition = new Vector3(Mathf.Approximately(parent.x, 0f) ? offset : offset / parent.x, 0, 0);
        frame.transform.localRotation = Quaternion.identity;
        frame.SetActive(true);
        frame.transform.localScale = new Vector3(
            Mathf.Approximately(parent.x, 0f) ? templateScale.x : templateScale.x / parent.x,
            Mathf.Approximately(parent.y, 0f) ? templateScale.y : templateScale.y / parent.y,
            Mathf.Approximately(parent.z, 0f) ? templateScale.z : templateScale.z / parent.z);
        // Renderers switched off in the template are switched on in the copy.
        foreach (var r in frame.GetComponentsInChildren(Il2CppType.Of<Renderer>(), true))
        { var rr = r?.TryCast<Renderer>(); if (rr == null || rr.enabled) continue; rr.enabled = true; }
        // The copy's own sequence logic stays inactive.
        var motion = frame.transform.Find("masterSequenceLogic");
        motion?.gameObject.SetActive(false);

        return frame;
    }

    // ---------- image sets ----------

    internal static PropGroup GroupFor(PuzzleImageSet set, int image)
    {
        if (image <= 0)
            return Enum.TryParse<PropGroup>("PegTileBlank", out var blank) ? blank : default;
        // A Custom display labels its images from set A.
        if (set == PuzzleImageSet.Custom) set = PuzzleImageSet.A;
        SplitFlapGlyph? glyph = null;
        // A live display's glyph is preferred before searching all loaded glyphs.
        foreach (var d in all) if (d != null && d.AnyGlyph != null) { glyph = d.AnyGlyph; break; }
        if (glyph == null)
        {
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<SplitFlapGlyph>()))
            { glyph = o.TryCast<SplitFlapGlyph>(); if (glyph != null) break; }
        }
        if (glyph == null || !Enum.TryParse<PegTileSet>("PegTileSet" + set, out var wanted)) return default;
        var original = glyph.tileSet;
        try { glyph.tileSet = wanted; return glyph.GetPropGroupByIndex(image); }
        finally { glyph.tileSet = original; }
    }

    // Throwaway copies of a glyph's artwork table with a custom sheet added, one per table + sheet.
    private static readonly Dictionary<string, PegTileDataSet> customTables = new();

    // Copies the table, adds the sheet as one more material (4x4 cells), points
    // A1..A9 at cells 1..9 of the sheet and the blank tile at cell 0.
    internal static PegTileDataSet BuildCustomData(PegTileDataSet originalData, Texture2D customSheet, string name)
    {
        var key = originalData.Pointer + "|" + customSheet.Pointer;
        if (customTables.TryGetValue(key, out var cached) && cached != null) return cached;

        // The table is copied with Object.Instantiate, leaving the glyph's own table unchanged.
        var table = UnityEngine.Object.Instantiate(originalData);
        table.name = "PegTileData (custom for " + name + ")";
        var materials = originalData.materialPerTextureIndex;
        var sizes = originalData.sizePerTextureIndex;
        // The sheet becomes a new last texture index: a table with 3 materials puts the sheet at
        // index 3 in arrays of length 4.
        int sheetIndex = materials.Length;

        // Cloning the first material keeps its shader and settings; only _MainTex is replaced.
        var material = UnityEngine.Object.Instantiate(materials[0]);
        material.name = "PegTile Custom";
        material.SetTexture("_MainTex", customSheet);

        var newMaterials = new Il2CppReferenceArray<Material>(sheetIndex + 1);
        for (int i = 0; i < sheetIndex; i++) newMaterials[i] = materials[i];
        newMaterials[sheetIndex] = material;

        var newSizes = new Il2CppStructArray<PegTileDataSet.Int2>(sheetIndex + 1);
        // Sizes are copied up to the shorter length; any gap keeps the default value.
        for (int i = 0; i < sheetIndex && i < sizes.Length; i++) newSizes[i] = sizes[i];
        newSizes[sheetIndex] = new PegTileDataSet.Int2 { x = 4, y = 4 };

        table.materialPerTextureIndex = newMaterials;
        table.sizePerTextureIndex = newSizes;

        var entries = table.indexDatas;
        // Image n sits at column n % 4, row n / 4 of the 4x4 sheet: A6 goes to cell (2, 1), A9 to
        // (1, 2). Only the first entry per group changes, and groups the game lacks are skipped.
        for (int n = 1; n <= 9; n++)
        {
            if (!Enum.TryParse<PropGroup>("PegTileA" + n, out var group)) continue;
            for (int e = 0; e < entries.Length; e++)
            {
                var entry = entries[e];
                if (entry.propGroup != group) continue;
                entry.textureIndex = sheetIndex;
                entry.xIndex = n % 4;
                entry.yIndex = n / 4;
                // Entries are structs, so each edited copy is written back into the array.
                entries[e] = entry;
                break;
            }
        }

        if (Enum.TryParse<PropGroup>("PegTileBlank", out var blank))
        {
            bool found = false;
            for (int e = 0; e < entries.Length; e++)
            {
                var entry = entries[e];
                if (entry.propGroup != blank) continue;
                entry.textureIndex = sheetIndex;
                entry.xIndex = 0;
                entry.yIndex = 0;
                entries[e] = entry;
                found = true;
                break;
            }
            // With no blank entry in the table, one is appended pointing at cell 0 of the sheet.
            if (!found)
            {
                var grown = new Il2CppStructArray<PegTileDataSet.TileIndexData>(entries.Length + 1);
                for (int e = 0; e < entries.Length; e++) grown[e] = entries[e];
                grown[entries.Length] = new PegTileDataSet.TileIndexData { propGroup = blank, xIndex = 0, yIndex = 0, textureIndex = sheetIndex };
                table.indexDatas = grown;
            }
        }

        // Cached so later calls for the same table and sheet return this copy.
        customTables[key] = table;
        return table;
    }
}
