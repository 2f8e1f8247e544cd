/*
 * Writes a text snapshot of chosen scene objects so templates can be compared with modded copies.
 * Run reads the target list from the config file, or falls back to the built-in Targets when the
 * file yields none. It resolves each target by path or by name search, then walks its hierarchy
 * recursively through DumpObject, DumpMaterial and, in detailed mode, DumpScripts, DumpFields and
 * Describe. While walking, it fills shared sorted mesh, texture and shader tables that are printed
 * at the end. The static detailed flag is set once per Run before any object is dumped, and it
 * decides whether script fields are dumped, whether the peg tile map is written and which output
 * file name is used.
 */
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BigPuzzleSDK;

// Dumps the template objects' hierarchy, transforms, components and material/shader properties
// to a text file in the BepInEx folder (Ctrl+F3).
internal static class TemplateDump
{
    // ==================== SCAN TARGETS ====================

    private static bool detailed;                       // detailed scan (full component detail) is on

    /// <summary>
    /// Built from the BepInEx config folder each time it is read, so FileTargets and its warning
    /// message use the same path.
    /// </summary>
    private static string TargetsFile => Path.Combine(Paths.ConfigPath, "BigPuzzleSDK_ScanTargets.txt");

    // Custom targets, one per line. "=" separates the label (shown in the dump) from the ";"-separated
    // Transform.Find paths of the object to scan, tried in order until one is found:
    //     PuzzleFogMachine = LandmarksPlayerCountAny/SomeChallenge/Positioner/FogMachine
    // A "name:" spec searches the loaded objects for that name instead; an optional part after '|'
    // picks the occurrence whose path contains it:
    //     MyObject = name:SomeName|positioner/part
    private static (string label, string[] paths)[] FileTargets()
    {
        // Entries parsed before an exception are kept, because the return after the catch still
        // uses this list.
        var list = new List<(string, string[])>();
        try
        {
            string file = TargetsFile;
            if (!File.Exists(file))
            {
                // On first use a commented sample file is created and nothing is returned, so that
                // run falls back to the default Targets.
                File.WriteAllText(file,
                    "# BigPuzzleSDK scan targets (Ctrl+F3 with DevKeys on). One per line:\n" +
                    "#   Label = exact/path/from/UnityExplorer ; path/in/another/lobby/size ; name:ObjectName|preferred/path/part\n" +
                    "# Example:\n" +
                    "#   PuzzleFogMachine = LandmarksPlayerCountAny/SomeChallenge/Positioner/FogMachine\n");
                return list.ToArray();
            }
            foreach (var raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are comments; trimming first means an
                // indented '#' still counts.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // Only the first '=' splits the line, so a path part may itself contain '='.
                int eq = line.IndexOf('=');
                // Catches both a missing '=' (-1) and a line that starts with '=' (0), which would
                // give an empty label.
                if (eq <= 0)
                {
                    Plugin.log.LogWarning($"[Puzzle] scan targets: no '=' in \"{line}\", skipped");
                    continue;
                }
                string label = line.Substring(0, eq).Trim();
                var paths = new List<string>();
                foreach (var p in line.Substring(eq + 1).Split(';'))
                {
                    // Leading and trailing slashes are stripped, so "/A/B/" and "A/B" name the
                    // same path; parts left empty, as in "a ;; b", are dropped.
                    string pp = p.Trim().Trim('/');
                    if (pp.Length > 0) paths.Add(pp);
                }
                // A line with a label but no usable path is dropped without a warning.
                if (paths.Count > 0) list.Add((label, paths.ToArray()));
            }
        }
        catch (Exception ex) { Plugin.log.LogWarning($"[Puzzle] could not read {TargetsFile}: {ex.GetType().Name}: {ex.Message}"); }
        return list.ToArray();
    }

    // Default targets, dumped when the targets file lists none.
    internal static readonly (string label, string[] paths)[] Targets =
    {
        ("PuzzleButton", new[] {
            "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/PushButton/BasicPushButton" }),
        ("PuzzleSwitch", new[] {
            "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/LightSwitch/BasicLightSwitch" }),
        ("PuzzleBox", new[] {
            "LandmarksPlayerCountAny/CoordinatesHolding/PositionerStart/GourdBox/OpenableBox" }),
        ("PuzzleConfetti", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/RewardConfetti" }),
        ("PuzzleDoor", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/BasicDoor" }),
        ("PuzzleGourdPlinth", new[] {
            "LandmarksNonChallenge/OverflowMonument/Positioner/GourdPlinth X13/Monuments/pivot/GourdPlinth X1" }),
        ("PuzzleGourdVice", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/GourdVice" }),
        ("PuzzleLiveSignal", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/LiveSignal" }),
        ("PuzzlePegBoard", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/PegBoard5Slot" }),
        ("PuzzlePegTile", new[] {
            "LandmarksPlayerCountAny/BlindfoldFishTrap/Positioner/Rack/PegTileRack_SetA/Pegtiles/PegTileProp1" }),
        ("PuzzleStartSwitch", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/BasicKnob - primary" }),
        ("PuzzleValidator", new[] {
            "LandmarksPlayerCountAny/TellerWindow/Positioner/PegTileValidatorWithScreenAndButton/BasicStandaloneValidatorScreen" }),
        ("PuzzleDisplay", new[] {
            "LandmarksPlayerCount4/Contents/RingRoomChallenge/Positioner/RingRoomChamber/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot",
            "LandmarksPlayerCount3/Contents/RingRoomChallenge 3 Player/Positioner/RingRoomChamber (3)/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot",
            "LandmarksPlayerCount2/Contents/RingRoomChallenge 2 Player/Positioner/RingRoomChamber/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot" }),
        ("PuzzleTimer", new[] {
            "LandmarksPlayerCount4/Contents/CabinFever/Positioner/CabinFeverHouse/TimerObject",
            "LandmarksPlayerCount3/Contents/CabinFeverLong 3Player/Positioner/CabinFeverHouse/TimerObject",
            "LandmarksPlayerCount2/Contents/CabinFever 2Player/Positioner/CabinFeverHouse/TimerObject" }),
        ("PuzzlePokeButton", new[] {
            "LandmarksPlayerCount4/Contents/TallButtonChallenge/Positioner/PlayerCountAdjustment/BasicPokeButton",
            "LandmarksPlayerCount3/Contents/TallButtonChallenge 3Player/Positioner/PlayerCountAdjustment/BasicPokeButton",
            "LandmarksPlayerCount2/Contents/TallButtonChallenge 2Player/Positioner/PlayerCountAdjustment/BasicPokeButton" }),
        ("PuzzleProgressBar", new[] {
            "LandmarksPlayerCount4/Contents/CenturionSong/CenturionConents/Positioner - signal room/CenturionRoom/BasicProgressBar",
            "LandmarksPlayerCount3/Contents/CenturionSong 3Player/CenturionConents/Positioner - input room/CenturionRoom/BasicProgressBar",
            "LandmarksPlayerCount2/Contents/CenturionSong 2Player/CenturionConents/Positioner - signal room/CenturionRoom/BasicProgressBar -outside" }),
        ("PuzzleSimPressSwitch", new[] {
            "LandmarksPlayerCount4/Contents/SmallSimPressChallenge/Positioner/SimPressSwitch",
            "LandmarksPlayerCount3/Contents/MediumSimPressChallenge 3Player/Positioner/MediumSimPressStation - 0/SimPressSwitch",
            "LandmarksPlayerCount2/Contents/MediumSimPressChallenge 2Player/Positioner/MediumSimPressStation - 1/SimPressSwitch" }),
        // every placeable light fixture (live path from GameRefs.Light)
        ("PuzzleLight TableRed", new[] { GameRefs.Light.ExactPath(PuzzleLightType.TableRed) }),
        ("PuzzleLight Pendant", new[] { GameRefs.Light.ExactPath(PuzzleLightType.Pendant) }),
        ("PuzzleLight Spotlight_Black", new[] { GameRefs.Light.ExactPath(PuzzleLightType.Spotlight_Black) }),
        ("PuzzleLight Spotlight_Red", new[] { "name:" + GameRefs.Light.TemplateName(PuzzleLightType.Spotlight_Red) + "|" + GameRefs.Light.PreferredPath(PuzzleLightType.Spotlight_Red) }),
        ("PuzzleLight Tube", new[] { "name:" + GameRefs.Light.TemplateName(PuzzleLightType.Tube) + "|" + GameRefs.Light.PreferredPath(PuzzleLightType.Tube) }),
        ("PuzzleLight Circle", new[] { "name:" + GameRefs.Light.TemplateName(PuzzleLightType.Circle) + "|" + GameRefs.Light.PreferredPath(PuzzleLightType.Circle) }),
        ("PuzzleLight Ring", new[] { "name:" + GameRefs.Light.TemplateName(PuzzleLightType.Ring) + "|" + GameRefs.Light.PreferredPath(PuzzleLightType.Ring) }),
        // lobby props found only as named clones, located by name + positioner path
        ("PuzzleTelescope", new[] {
            "LandmarksPlayerCountAny/InvisibleInkChallenge/Positioner/FixedTelescope",
            "name:FixedTelescope_LobbyVision|InsertAndScope/FixedTelescope_LobbyVision" }),
        ("PuzzlePillow", new[] {
            "LandmarksPlayerCount4/Contents/TallButtonChallenge/Positioner/GourdValet/gourdValetPillowModel",
            "name:gourdValetPillowModel|GourdValet/gourdValetPillowModel" })
    };

    // The dump: scans file targets when one is given, else the defaults (re-read each time, so edits apply 
    // without restarting), listing the meshes, textures and shaders found for a visual diff of templates vs mods.
    internal static void Run()
    {
        // Must run before any DumpObject call, since the detailed flag set here is read deep
        // inside the recursion.
        var fileTargets = FileTargets();
        detailed = fileTargets.Length > 0;
        // Example: a file with two valid lines gives detailed = true and only those two are
        // scanned; an empty or comment-only file gives the full default list.
        var targets = detailed ? fileTargets : Targets;
        var sb = new System.Text.StringBuilder();
        // Keyed by asset name across all targets, so an asset shared by several objects is listed
        // once; a later entry with the same name replaces the earlier one.
        var meshes = new SortedDictionary<string, string>();
        var textures = new SortedDictionary<string, string>();
        var shaders = new SortedSet<string>();
        int found = 0, missing = 0;
        sb.AppendLine("BigPuzzleSDK template dump  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("Game " + Application.version + "  Unity " + Application.unityVersion);
        sb.Append("Loaded scenes:");
        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            var s = SceneManager.GetSceneAt(i);
            sb.Append($"  {s.name} (index {s.buildIndex}, {s.path})");
        }
        sb.AppendLine().AppendLine();

        foreach (var (label, paths) in targets)
        {
            GameObject root = null;
            foreach (var path in paths)
            {
                // Paths are tried in order and the first hit wins; e.g. in a 3-player lobby the
                // PuzzleDisplay 4-player path gives null and the second path is used. "name:" is 5
                // characters, so Substring(5) passes only the spec to SearchByName.
                root = path.StartsWith("name:") ? SearchByName(path.Substring(5))
                                                : Templates.Find(path);
                if (root != null) break;
            }

            sb.AppendLine("==================== " + label);
            if (root == null)
            {
                // A target that none of its paths resolve still gets its header, so the dump shows
                // which templates were absent.
                sb.AppendLine("  NOT LOADED in this lobby").AppendLine();
                missing++;
                continue;
            }
            found++;
            sb.AppendLine($"  scene: {root.scene.name}   path: {Templates.FullPath(root.transform)}");
            sb.AppendLine($"  activeInHierarchy: {root.activeInHierarchy}   world scale: {V(root.transform.lossyScale)}");
            var wm = root.transform.localToWorldMatrix;
            // Only the top three rows of the matrix are written, with the "R" round-trip format so
            // values can be compared exactly between dumps.
            sb.AppendLine($"  world matrix: {wm.m00:R} {wm.m01:R} {wm.m02:R} {wm.m03:R} {wm.m10:R} {wm.m11:R} {wm.m12:R} {wm.m13:R} {wm.m20:R} {wm.m21:R} {wm.m22:R} {wm.m23:R}");

            DumpObject(root.transform, 1, sb, meshes, textures, shaders);
            sb.AppendLine();
        }

        // The peg tile map is written only with the default targets; a custom scan skips it.
        if (!detailed)
            DumpPegTileImages(sb, textures);

        sb.AppendLine("==================== UNIQUE MESHES (name | vertices | readable | notes)");
        foreach (var kv in meshes) sb.AppendLine("  " + kv.Key + " | " + kv.Value);
        sb.AppendLine().AppendLine("==================== UNIQUE TEXTURES (name | size | format | readable)");
        foreach (var kv in textures) sb.AppendLine("  " + kv.Key + " | " + kv.Value);
        sb.AppendLine().AppendLine("==================== SHADERS");
        foreach (var s in shaders) sb.AppendLine("  " + s);

        // Detailed scans get an HHmmss-stamped name so repeated scans keep separate files, while
        // the default dump overwrites one fixed file.
        string file = Path.Combine(Paths.BepInExRootPath,
            detailed ? "BigPuzzleSDK_ScanDump_" + DateTime.Now.ToString("HHmmss") + ".txt"
                     : "BigPuzzleSDK_TemplateDump.txt");
        try
        {
            // A write failure is only logged; the built text is not kept anywhere else.
            File.WriteAllText(file, sb.ToString());
            Plugin.log.LogInfo($"[Puzzle] Ctrl+F3: dumped {found} template(s) ({missing} not loaded in this lobby), {meshes.Count} meshes, {textures.Count} textures to {file}");
        }
        catch (Exception ex) { Plugin.log.LogWarning($"[Puzzle] Ctrl+F3: could not write {file}: {ex.GetType().Name}: {ex.Message}"); }
    }

    // Peg tile texture sheet map
    private static void DumpPegTileImages(System.Text.StringBuilder sb, SortedDictionary<string, string> textures)
    {
        sb.AppendLine("==================== PEG TILE IMAGES");
        try
        {
            PegTileDataSet set = null;
            // FindObjectsOfTypeAll also returns assets and prefabs outside any scene; the
            // scene.IsValid check keeps only renderers in a loaded scene, and the first one with a
            // data set is used.
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<PegTileRenderer>()))
            {
                var r = o.TryCast<PegTileRenderer>();
                if (r != null && r.pegTileDataSet != null && r.gameObject.scene.IsValid()) { set = r.pegTileDataSet; break; }
            }
            if (set == null)
            {
                sb.AppendLine("  no PegTileRenderer loaded").AppendLine();
                return;
            }
            sb.AppendLine($"  data set: {set.name}");
            Il2CppReferenceArray<Material> materials = set.materialPerTextureIndex;
            Il2CppStructArray<PegTileDataSet.Int2> sizes = set.sizePerTextureIndex;
            // One line per sheet; when sizes is shorter than materials, the grid is shown as "?"
            // rather than indexing past the end.
            for (int m = 0; m < materials.Length; m++)
            {
                var mat = materials[m];
                Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                string size = m < sizes.Length ? $"{sizes[m].x}x{sizes[m].y}" : "?";
                sb.AppendLine($"  sheet {m}: material '{(mat != null ? mat.name : "none")}' texture '{(tex != null ? tex.name : "none")}' {(tex != null ? tex.width + "x" + tex.height : "")} grid {size}");
                // Replaces any entry for the same texture that DumpMaterial wrote earlier, so the
                // texture table marks it as a peg tile sheet.
                if (tex != null) textures[tex.name] = $"{tex.width}x{tex.height} | peg tile sheet {m}";
            }
            var data = set.indexDatas;
            // Covers every PuzzleImageSet value except Custom, with indices 0 through 16
            // inclusive, i.e. 17 lines per set.
            foreach (PuzzleImageSet set2 in Enum.GetValues(typeof(PuzzleImageSet)))
            {
                if (set2 == PuzzleImageSet.Custom) continue;
                for (int i = 0; i <= 16; i++)
                {
                    // Each set and index is mapped to a prop group through PuzzleDisplay.GroupFor;
                    // the first indexDatas entry with that group gives its sheet and cell, or
                    // "none" when no entry matches.
                    var group = PuzzleDisplay.GroupFor(set2, i);
                    string where = "none";
                    for (int g = 0; g < data.Length; g++)
                        if (data[g].propGroup == group)
                        {
                            where = $"sheet {data[g].textureIndex} cell {data[g].xIndex},{data[g].yIndex}";
                            break;
                        }
                    sb.AppendLine($"  {set2} {i}: group {group} -> {where}");
                }
            }
        }
        catch (Exception ex) { sb.AppendLine($"  failed: {ex.GetType().Name}: {ex.Message}"); }
        // Sits outside the try, so the blank separator line is written whether the map succeeded,
        // failed or found no renderer.
        sb.AppendLine();
    }

    // Assembly holding the game's interop types
    private static readonly System.Reflection.Assembly GameAssembly = typeof(PeckSwitch).Assembly;

    // "name:ObjectName" - search every loaded scene object for one whose name equals the given text
    // (or is followed by a " (" clone suffix); an optional "|part" suffix picks the occurrence whose
    // path contains that part (e.g. "name:gourdValetPillowModel|GourdValet"), else the first match wins.
    // Objects whose path contains "BigPuzzleSDK" or "Vanilla" are skipped.
    internal static GameObject SearchByName(string spec)
    {
        // Text after a second '|' is ignored; with no '|', want stays null and the first match is
        // returned.
        var bits = spec.Split('|');
        string name = bits[0], want = bits.Length > 1 ? bits[1] : null;
        GameObject first = null;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<Transform>()))
        {
            var t = o.TryCast<Transform>();
            // Skips assets and prefabs that are not in a loaded scene, as in DumpPegTileImages.
            if (t == null || !t.gameObject.scene.IsValid()) continue;
            // Matches "X" and clone names like "X (1)", but not "X2" or "X_old".
            if (t.name != name && !t.name.StartsWith(name + " (")) continue;
            string p = Templates.FullPath(t);
            if (p.Contains("BigPuzzleSDK") || p.Contains("Vanilla")) continue;
            if (first == null) first = t.gameObject;
            // A preferred match returns at once; otherwise the first eligible object seen is kept,
            // and it is returned when want never matches.
            if (want != null && p.Contains(want)) return t.gameObject;
        }
        return first;
    }

    // Recursively dumps one transform: name, active state, local transform, component types, renderer
    // mesh/material info, then children
    private static void DumpObject(Transform t, int depth, System.Text.StringBuilder sb,
        SortedDictionary<string, string> meshes, SortedDictionary<string, string> textures, SortedSet<string> shaders)
    {
        // Two spaces per level; the root is dumped at depth 1, so it sits under the target header
        // with two spaces of indent.
        string pad = new string(' ', depth * 2);
        var go = t.gameObject;
        sb.AppendLine($"{pad}- {go.name}{(go.activeSelf ? "" : "  [inactive]")}   pos {V(t.localPosition)}  rot {V(t.localEulerAngles)}  scale {V(t.localScale)}  layer {go.layer}{(go.isStatic ? "  static" : "")}");

        var comps = new List<string>();
        foreach (var c in go.GetComponents(Il2CppType.Of<Component>()))
        {
            if (c == null) continue;
            string type = c.GetIl2CppType().Name;
            if (type == "Transform") continue;
            // Only Behaviour subclasses get "(off)"; a disabled Renderer is not a Behaviour, so it
            // appears plainly here and is marked later by "(renderer off)" on its material lines.
            var b = c.TryCast<Behaviour>();
            comps.Add(b != null && !b.enabled ? type + "(off)" : type);
        }
        if (comps.Count > 0) sb.AppendLine($"{pad}    components: {string.Join(", ", comps)}");

        // Serialised references and values on the object's game scripts
        if (detailed) DumpScripts(go, pad + "    ", sb);

        // Everything about the mesh and renderer shares this try, so one failing read drops the
        // rest of that object's renderer info; its children are still dumped below.
        try
        {
            // MeshFilter first, else SkinnedMeshRenderer's own mesh
            var mf = go.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            var smr = go.GetComponent<SkinnedMeshRenderer>();
            if (mesh == null && smr != null) mesh = smr.sharedMesh;
            var renderer = go.GetComponent<Renderer>();
            if (mesh != null)
            {
                string note = "";
                // Unity names static-batched meshes "Combined Mesh", so such a mesh is shared
                // batch geometry and not the object's own model.
                if (mesh.name.StartsWith("Combined Mesh")) note += " STATIC-BATCHED";
                bool readable = false;
                // The readable flag is read in its own try so that a failure does not hide the
                // mesh line.
                try { readable = mesh.isReadable; } catch (Exception) { }
                sb.AppendLine($"{pad}    mesh: '{mesh.name}'  verts {mesh.vertexCount}  submeshes {mesh.subMeshCount}  readable {readable}  bounds {V(mesh.bounds.center)}/{V(mesh.bounds.size)}{note}");
                if (renderer != null)
                {
                    try
                    {
                        if (renderer.isPartOfStaticBatch)
                        {
                            var mr = renderer.TryCast<MeshRenderer>();
                            // subMeshStartIndex exists only on MeshRenderer, so other renderer
                            // types show "?".
                            string first = mr != null ? mr.subMeshStartIndex.ToString() : "?";
                            sb.AppendLine($"{pad}    PART OF STATIC BATCH (first submesh {first}, materials {renderer.sharedMaterials.Length})");
                        }
                    }
                    catch (Exception) { }
                }
                // Stored as "verts | readable |note"; the note starts with a space or is empty,
                // e.g. "120 | False | STATIC-BATCHED".
                meshes[mesh.name] = $"{mesh.vertexCount} | {readable} |{note}";
            }
            // Kept outside the mesh branch, so renderers without a mesh filter or skinned mesh
            // still list their materials.
            if (renderer != null)
            {
                var mats = renderer.sharedMaterials;
                for (int m = 0; m < mats.Length; m++)
                {
                    var mat = mats[m];
                    // Empty material slots are listed by index, so slot numbers stay aligned with
                    // submesh numbers.
                    if (mat == null) { sb.AppendLine($"{pad}    material[{m}]: none"); continue; }
                    string shader = mat.shader != null ? mat.shader.name : "?";
                    shaders.Add(shader);
                    sb.AppendLine($"{pad}    material[{m}]: '{mat.name}'  shader '{shader}'{(renderer.enabled ? "" : "  (renderer off)")}");
                    DumpMaterial(mat, pad + "      ", sb, textures);
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"{pad}    (could not read renderer: {ex.GetType().Name}: {ex.Message})");
        }

        // No depth limit: the whole subtree under the target is written.
        for (int i = 0; i < t.childCount; i++)
            DumpObject(t.GetChild(i), depth + 1, sb, meshes, textures, shaders);
    }

    // Dumps each component whose type lives in the game assembly: the component is cast to its
    // managed interop type and its field-backed properties are listed.
    internal static void DumpScripts(GameObject go, string pad, System.Text.StringBuilder sb)
    {
        // Lists the same components as DumpObject, but only those whose IL2CPP type name resolves
        // to a managed type in the game assembly; engine components fail that lookup and are
        // skipped.
        foreach (var comp in go.GetComponents(Il2CppType.Of<Component>()))
        {
            if (comp == null) continue;
            Type managed = null;
            try { managed = GameAssembly.GetType(comp.GetIl2CppType().FullName, false); } catch (Exception) { }
            if (managed == null) continue;
            object il2cppObject;
            try
            {
                // TryCast<T> is generic, so it is invoked by reflection with the type found at
                // runtime; this gives an object whose generated properties read the native fields.
                il2cppObject = typeof(Il2CppObjectBase).GetMethod("TryCast").MakeGenericMethod(new[] { managed })
                    .Invoke(comp, null);
            }
            catch (Exception) { continue; }
            if (il2cppObject == null) continue;
            sb.AppendLine($"{pad}[{managed.Name}]");
            DumpFields(il2cppObject, managed, pad + "  ", sb, 0);
        }
    }

    // Dumps the public instance properties backed by an IL2CPP field ("NativeFieldInfoPtr_" static),
    // walking the class chain while it stays inside the game assembly.
    private const int MaxItems = 32;

    /// <summary>
    /// DeclaredOnly together with walking BaseType lists each property once, at the class that
    /// declares it, and the walk stops at the first base outside the game assembly.
    /// </summary>
    private static void DumpFields(object obj, Type type, string pad, System.Text.StringBuilder sb, int depth)
    {
        for (Type t = type; t != null && t.Assembly == GameAssembly; t = t.BaseType)
        {
            foreach (var prop in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (!prop.CanRead || prop.GetIndexParameters().Length > 0) continue;
                // Generated field-backed properties have a matching private static
                // NativeFieldInfoPtr_ field; properties without one are skipped.
                if (t.GetField("NativeFieldInfoPtr_" + prop.Name, BindingFlags.Static | BindingFlags.NonPublic) == null)
                    continue;                          // C#-only property, nothing to show
                string desc;
                // When Describe returns null it has already appended a multi-line block after this
                // mark, and inserting "Name:" at the mark puts the header above that block.
                // Example: a list with 3 items writes "(3 items)" and three item lines, and the
                // header is then slotted in front of them.
                int mark = sb.Length;
                try { desc = Describe(prop.GetValue(obj), pad, sb, depth); }
                catch (Exception ex) { desc = "? " + (ex.InnerException ?? ex).GetType().Name; }
                if (desc != null) sb.AppendLine($"{pad}{prop.Name} = {desc}");
                else sb.Insert(mark, pad + prop.Name + ":" + Environment.NewLine);
            }
        }
    }

    // One human-readable line for a value; scriptable objects from the game assembly descend into their
    // fields; arrays/lists via Count/Length and Item reflection; null return = already written
    // across several lines by the caller.
    private static string Describe(object v, string pad, System.Text.StringBuilder sb, int depth)
    {
        if (v == null) return "null";
        switch (v)
        {
            case string s: return "\"" + s + "\"";
            // The order of cases matters: string and the primitive types are matched before the
            // generic UnityEngine.Object and collection handling below.
            case bool or int or uint or short or ushort or long or ulong or byte or sbyte: return v.ToString();
            // "0.###" keeps at most three decimals and drops trailing zeros, e.g. 1.23456 gives
            // "1.235" and 2.0 gives "2".
            case float f: return f.ToString("0.###");
            case double d: return d.ToString("0.###");
            case Enum e: return e.ToString();
            case Vector2 v2: return $"({v2.x:0.###}, {v2.y:0.###})";
            case Vector3 v3: return V(v3);
            case Vector4 v4: return $"({v4.x:0.###}, {v4.y:0.###}, {v4.z:0.###}, {v4.w:0.###})";
            case Quaternion qq: return V(qq.eulerAngles) + " (euler)";
            case Color c: return $"color({c.r:0.###}, {c.g:0.###}, {c.b:0.###}, {c.a:0.###})";
            case LayerMask l: return "layers " + l.value;
            case UnityEngine.Object uo:
                // This test uses Unity's overloaded equality, so a wrapper whose native object is
                // gone shows as destroyed instead of throwing later.
                if (uo == null) return "null (destroyed)";
                var comp = uo.TryCast<Component>();
                // Components and GameObjects are shown by type and hierarchy path and not
                // expanded, which keeps references to other scene objects on one line.
                if (comp != null) return comp.GetIl2CppType().Name + " on '" + Templates.FullPath(comp.transform) + "'";
                var go = uo.TryCast<GameObject>();
                if (go != null) return "GameObject '" + Templates.FullPath(go.transform) + "'";
                Type objType = null;
                try { objType = GameAssembly.GetType(uo.GetIl2CppType().FullName, false); } catch (Exception) { }
                // Only game-assembly ScriptableObjects are expanded, and only below depth 3; other
                // assets fall through to a "Type 'name'" line.
                if (objType != null && depth < 3 && uo.TryCast<ScriptableObject>() != null)
                {
                    object cast = null;
                    try { cast = typeof(Il2CppObjectBase).GetMethod("TryCast").MakeGenericMethod(new[] { objType }).Invoke(uo, null); }
                    catch (Exception) { }
                    if (cast != null)
                    {
                        sb.AppendLine($"{pad}  {{{objType.Name} '{uo.name}'}}");
                        DumpFields(cast, objType, pad + "    ", sb, depth + 1);
                        return null;
                    }
                }
                return uo.GetIl2CppType().Name + " '" + uo.name + "'";
            default:
            {
                Type elementType = v.GetType();
                // Any value with a Count or Length property and a one-argument Item indexer is
                // treated as a collection, which covers the interop list and array wrappers.
                PropertyInfo countProp = elementType.GetProperty("Count") ?? elementType.GetProperty("Length");
                PropertyInfo itemProp = elementType.GetProperty("Item");
                if (countProp != null && itemProp != null && itemProp.GetIndexParameters().Length == 1)
                {
                    int n;
                    // If the count cannot be read, only the type name is shown.
                    try { n = Convert.ToInt32(countProp.GetValue(v)); }
                    catch (Exception) { return elementType.Name; }
                    if (n == 0) return "[] (0)";
                    // At depth 3 and deeper a non-empty collection collapses to a count, which
                    // ends the recursion.
                    if (depth >= 3) return $"[{n} items]";
                    sb.AppendLine($"{pad}  ({n} items)");
                    // At most MaxItems (32) elements are shown; e.g. 40 items give indices 0 to 31
                    // followed by "... 8 more".
                    for (int i = 0; i < n && i < MaxItems; i++)
                    {
                        object item;
                        try { item = itemProp.GetValue(v, new object[] { i }); }
                        catch (Exception ex) { sb.AppendLine($"{pad}  [{i}] ? {ex.GetType().Name}"); continue; }
                        string d = Describe(item, pad + "    ", sb, depth + 1);
                        // An element that wrote its own multi-line block returns null and gets no
                        // "[i]" line.
                        if (d != null) sb.AppendLine($"{pad}  [{i}] {d}");
                    }
                    if (n > MaxItems) sb.AppendLine($"{pad}  ... {n - MaxItems} more");
                    return null;
                }
                // Other game types, such as serialised structs or plain classes, are expanded
                // field by field under a "{TypeName}" header, again limited to below depth 3.
                if (elementType.Assembly == GameAssembly && depth < 3)
                {
                    sb.AppendLine($"{pad}  {{{elementType.Name}}}");
                    DumpFields(v, elementType, pad + "    ", sb, depth + 1);
                    return null;
                }
                return elementType.Name;
            }
        }
    }

    // Named property list + keywords of one material:
    // Shader.GetPropertyType - property names/types, Material.GetColor/GetVector/GetFloat/GetTexture
    private static void DumpMaterial(Material m, string pad, System.Text.StringBuilder sb,
        SortedDictionary<string, string> textures)
    {
        // Property names and types come from the shader, and values are read from this material,
        // so every property the shader declares is listed with the material's own value.
        var shader = m.shader;
        if (shader == null) return;
        int count = 0;
        // A shader whose property count cannot be read is skipped, and so are its keywords.
        try { count = shader.GetPropertyCount(); } catch (Exception) { return; }
        for (int i = 0; i < count; i++)
        {
            // Each property has its own try, so one unreadable value is left out while the
            // remaining properties are still listed.
            try
            {
                string name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        var c = m.GetColor(name);
                        sb.AppendLine($"{pad}{name} = color({c.r:0.###}, {c.g:0.###}, {c.b:0.###}, {c.a:0.###})");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        sb.AppendLine($"{pad}{name} = vector{V4(m.GetVector(name))}");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    // Range properties hold a float too, so both share GetFloat; property types
                    // without a case here write nothing.
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        sb.AppendLine($"{pad}{name} = {m.GetFloat(name):0.###}");
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        var tex = m.GetTexture(name);
                        if (tex == null) { sb.AppendLine($"{pad}{name} = none"); break; }
                        string fmt = "?";
                        var t2d = tex.TryCast<Texture2D>();
                        // The pixel format is only available on Texture2D; other texture kinds,
                        // such as render or cube textures, show "?".
                        if (t2d != null) fmt = t2d.format.ToString();
                        bool readable = false;
                        try { readable = tex.isReadable; } catch (Exception) { }
                        var tiling = m.GetTextureScale(name);
                        var off = m.GetTextureOffset(name);
                        sb.AppendLine($"{pad}{name} = texture '{tex.name}' {tex.width}x{tex.height} {fmt}  tiling {tiling.x:0.###},{tiling.y:0.###} offset {off.x:0.###},{off.y:0.###}");
                        // Feeds the shared texture table, so the same texture used by many
                        // materials appears there once, keyed by name.
                        textures[tex.name] = $"{tex.width}x{tex.height} | {fmt} | {readable}";
                        break;
                }
            }
            catch (Exception) { /* property with an unreadable value */ }
        }
        try
        {
            // Only keywords enabled on this material are listed, separated by spaces; an empty
            // list writes no line.
            var keywords = m.shaderKeywords;
            if (keywords != null && keywords.Length > 0)
                sb.AppendLine($"{pad}keywords: {string.Join(" ", keywords)}");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Same three-decimal format as Describe, e.g. (1.5, 0, -2.25), so positions, rotations and
    /// field values line up in the dump.
    /// </summary>
    private static string V(Vector3 v) => $"({v.x:0.###}, {v.y:0.###}, {v.z:0.###})";
    private static string V4(Vector4 v) => $"({v.x:0.###}, {v.y:0.###}, {v.z:0.###}, {v.w:0.###})";
}
