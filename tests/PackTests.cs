/*
 * Builds puzzle packs from nested anonymous objects, pairs each with a JSON asset bundle and,
 * usually, the CreatorScripts DLL, then runs the game with commands and checks the log it returns.
 * Small helpers nest into the pack shape: a pack holds scripts, a script holds fields, and an
 * event field holds calls that are already serialised to JSON strings. Script paths are child
 * indexes under the bundle's "puzzle" root, and an empty path is the root itself. InOrder checks
 * that texts appear in the log one after another. Each test makes its own Game and disposes it at
 * the end.
 */
using System.Text;
using System.Text.Json;
using Mono.Cecil;

namespace BigPuzzleSDK.Tests;

/// <summary>What a pack carries: creator scripts, field kinds, event calls, shaders, auto-links and its PuzzleSDK.</summary>
public class PackTests
{
    /// <summary>
    /// The bundle most tests share: a texture, a clip and a root with ten children. Script paths
    /// count these children from zero, so "0" is Button at (0, 1, 0) and "1" is Spot at (3, 0, 4),
    /// which is why probe output reads "on Spot". Only Button has renderer and collider components.
    /// </summary>
    private const string Bundle = """
        { "assets": [ { "name": "Tex", "type": "Texture2D" }, { "name": "Clip", "type": "AudioClip" },
          { "name": "puzzle", "children": [
            { "name": "Button", "position": [0, 1, 0], "components": [ { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] },
            { "name": "Spot", "position": [3, 0, 4] }, { "name": "Input" }, { "name": "Input2" }, { "name": "Lamp" },
            { "name": "Board" }, { "name": "Check" }, { "name": "Check2" }, { "name": "Show" }, { "name": "Show2" } ] } ] }
        """;

    /// <summary>
    /// A reference to the Probe on child 1 (Spot), in the path|type|number form that ref fields and
    /// call targets use here.
    /// </summary>
    private const string Probe = "CreatorScripts.Probe", ProbeRef = "1|CreatorScripts.Probe|0";

    /// <summary>The creator scripts, built from tests/CreatorScripts.</summary>
    private static (string, byte[]) Scripts(string name = "CreatorScripts", byte[] dll = null) =>
        (name, dll ?? File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "CreatorScripts.dll")));

    /// <summary>The same scripts built again: the same classes in a DLL with another module id.</summary>
    private static byte[] Rebuilt()
    {
        // Reads the built DLL with Cecil and changes only the main module's MVID, so the classes
        // and names stay the same while the module id differs.
        using var dll = AssemblyDefinition.ReadAssembly(new MemoryStream(Scripts().Item2));
        // A fresh Guid on each call, so two rebuilt copies also differ from each other.
        dll.MainModule.Mvid = Guid.NewGuid();
        var bytes = new MemoryStream();
        dll.Write(bytes);
        return bytes.ToArray();
    }

    /// <summary>
    /// The puzzle id is derived from the root name, so "One" gets "t.One"; every pack here uses
    /// format version 5.
    /// </summary>
    private static object Pack(string root, params object[] scripts) => new { formatVersion = 5, puzzleId = "t." + root, rootName = root, scripts };

    /// <summary>
    /// Types in the CreatorScripts namespace get the assembly "CreatorScripts" and others get null,
    /// so game and SDK types such as UnityEngine.Transform carry no assembly. Scripts built through
    /// this overload are always enabled.
    /// </summary>
    private static object Script(string path, string type, params object[] fields) =>
        Script(path, type, type.StartsWith("CreatorScripts.") ? "CreatorScripts" : null, true, fields);

    private static object Script(string path, string type, string assembly, bool enabled, object[] fields) =>
        new { path, typeName = type, assembly, enabled, fields };

    /// <summary>
    /// The SDK script sits on path "", the root itself; the last test shows it on the root ("Sdk at
    /// (10, 0, 5): PuzzleSDK").
    /// </summary>
    private static object Sdk(params object[] fields) => Script("", "BigPuzzleSDK.PuzzleSDK", fields);

    private static object F(string name, string kind, string value) => new { name, kind, value };

    /// <summary>
    /// An array field: isArray is set and the values go in items rather than value.
    /// </summary>
    private static object Items(string name, string kind, params string[] items) => new { name, kind, isArray = true, items };

    /// <summary>
    /// An event is a field of kind "event" whose items are the JSON call strings built by Call.
    /// </summary>
    private static object Event(string name, params string[] calls) => new { name, kind = "event", items = calls };

    /// <summary>
    /// By default the call targets the Probe on Spot with no argument; argKind and arg carry a
    /// typed argument, such as "int" and "3".
    /// </summary>
    private static string Call(string method, string argKind = "none", string arg = "", string target = ProbeRef) =>
        JsonSerializer.Serialize(new { target, method, argKind, arg });

    /// <summary>
    /// Each search starts just past the end of the previous match, so a text listed twice must
    /// occur twice. Example: in the log "b a b", the texts "a" then "b" match at 2 and then 4; "b"
    /// then "a" also pass, but "a", "b", "a" fail.
    /// </summary>
    private static void InOrder(string log, params string[] texts)
    {
        int at = 0;
        foreach (string text in texts)
        {
            int next = log.IndexOf(text, at);
            Assert.True(next >= 0, $"'{text}' missing after position {at}:\n{log}");
            at = next + text.Length;
        }
    }

    [Fact]
    public void CreatorScriptsRunAndAClashingOrRebuiltDllLoadsUnderItsOwnNamespace()
    {
        // DevKeys is switched on in the config; the test later presses ctrl+F2 and expects a
        // second round of probe output.
        using var game = new Game();
        game.Config("[Creator]\nDevKeys = true\n");
        // Besides the Probe, this pack names a Settings class (the test expects "Settings" nowhere
        // in the log), a class the DLL lacks, and a game type not found, each with its own
        // expected message.
        object one = Pack("One", Sdk(), Script("1", Probe, F("text", "string", "one")), Script("1", "CreatorScripts.Settings"),
            Script("1", "CreatorScripts.Nope"), Script("1", "UnityEngine.Transform"));
        // The path is kept so that this pack can be deleted and written again while the game runs.
        string onePack = game.Pack("one.puzzlepack", one, Bundle, Scripts());
        // Pack "two" loads the same classes from a rebuilt DLL named OtherScripts. The log expects
        // it to load under its own namespace, with the suffix _r1.
        game.Pack("two.puzzlepack", Pack("Two", Sdk(), Script("1", Probe, "OtherScripts", true, [F("text", "string", "two")])), Bundle,
            Scripts("OtherScripts", Rebuilt()));

        using Running p = game.Live("--fast", "--port", "0");
        // The pack is only swapped once the log shows the puzzles loaded, so the first load always
        // uses the original DLL.
        p.WaitFor("puzzle(s) loaded");
        File.Delete(onePack);
        // The pack is written again with a rebuilt copy of CreatorScripts; after the key press the
        // log expects its Probe under CreatorScripts_r2, while "two" stays _r1.
        game.Pack("one.puzzlepack", one, Bundle, Scripts("CreatorScripts", Rebuilt()));
        p.Send("key ctrl+F2", "wait 1");
        string log = p.Finish();

        Assert.DoesNotContain("Settings", log);
        // The expected order is: the namespace notice, the two skip messages, the first run of
        // both probes ("one", then "two"), then the run after the key press and finally "Spot
        // updated".
        InOrder(log, "[Info   :Big Puzzle SDK] [Creator] OtherScripts.dll has a class with the same name as another puzzle's; loading it under its own namespace",
            "[Creator] CreatorScripts.dll has no class 'CreatorScripts.Nope'. Skipped.",
            "Script 'UnityEngine.Transform' on 'Spot' was not found in the mod or the game, skipped.",
            "[Info   :Big Puzzle SDK] [Creator] CreatorScripts.Probe on Spot: one ", "[Creator] CreatorScripts_r1.Probe on Spot: two ",
            "[Creator] CreatorScripts_r2.Probe on Spot: one ", "[Creator] CreatorScripts_r1.Probe on Spot: two ", "[Info   :Big Puzzle SDK] [Creator] Spot updated");
    }

    [Fact]
    public void EveryFieldKindIsSetAndABadEntryIsWarnedWhileTheRestAreSet()
    {
        using var game = new Game();
        // Every field kind is set once on the enabled Probe. "number" and "v4" are set twice with
        // a bad second value, and the expected output still shows 7 and (1, 2, 3, 4), so a failed
        // entry keeps the value set before it. Enum "1" prints Happy; the ref
        // "0|UnityEngine.GameObject|0" prints Button, and the ref with an empty path prints sdk.
        game.Pack("fields.puzzlepack", Pack("Fields", Sdk(), Script("1", Probe, F("text", "string", "hello"), F("flag", "bool", "1"),
            F("number", "int", "7"), F("number", "int", "seven"), F("mood", "enum", "1"), F("size", "float", "2.5"), F("v2", "vector2", "1,2"),
            F("v3", "vector3", "1,2,3"), F("v4", "vector4", "1,2,3,4"), F("v4", "matrix", "1"), F("turn", "quaternion", "0,0.7071068,0,0.7071068"),
            F("tint", "color", "1,0,0.5,1"), F("thing", "ref", "0|UnityEngine.GameObject|0"), F("look", "ref", "0|UnityEngine.MeshRenderer|0"),
            F("sdk", "ref", "|BigPuzzleSDK.PuzzleSDK|0"), F("picture", "texture", "Tex"), F("clip", "audio", "Clip"),
            Items("numbers", "int", "1", "2", "3"), Items("words", "string", "a", "b"), F("secret", "string", "psst"), F("Speed", "float", "4.5")),
            Script("0", Probe, "CreatorScripts", false, [])), Bundle, Scripts());

        // "show Fields" lists the root's children with their components, which the Button line
        // below is checked against.
        string log = game.Run("wait 3", "show Fields");

        Assert.Contains("[Creator] CreatorScripts.Probe on Spot: hello True 7 Happy 2.5 (1.00, 2.00) (1.00, 2.00, 3.00) (1.00, 2.00, 3.00, 4.00) "
            + "(0.00000, 0.70711, 0.00000, 0.70711) RGBA(1.000, 0.000, 0.500, 1.000) Button MeshRenderer sdk Tex Clip [1,2,3] [a,b] psst 4.5\n", log);
        Assert.Contains("Could not set CreatorScripts.Probe.number: The input string 'seven' was not in a correct format.", log);
        Assert.Contains("Could not set CreatorScripts.Probe.v4: unknown value kind 'matrix'", log);
        // The disabled Probe on Button is still attached and shown as "(disabled)".
        Assert.Contains("Button at (0, 1, 0): MeshRenderer (on), BoxCollider (on), Probe (disabled)", log);
        // The disabled Probe prints nothing, so only the Spot probe's line appears.
        Assert.Single(StartTests.AllOf(log, "Probe on "));
    }

    [Fact]
    public void EventCallsRunInOrderPastAFailingOneAndABadEntryLeavesItsNeighboursWired()
    {
        using var game = new Game();
        // Nine calls on one event: Fail throws, Shout does not exist, and one target ends in "x"
        // instead of a number. The calls that can run are expected in their listed order,
        // including the ones after the throw.
        game.Pack("events.puzzlepack", Pack("Events", Sdk(Event("onPuzzleStop", Call("Say"), Call("Say", "int", "3"), Call("Fail"),
            Call("Say", "float", "1.5"), Call("Say", "string", "hi"), Call("Shout"), Call("Say", "bool", "1"), Call("Say", target: "1|CreatorScripts.Probe|x"),
            Call("Say", "ref", "0|UnityEngine.GameObject|0"))), Script("1", Probe)), Bundle, Scripts());

        string log = game.Run("wait 3");

        Assert.Contains("[PuzzleEvent] 'onPuzzleStop': Probe has no public function 'Shout' taking no argument. Entry skipped.", log);
        Assert.Contains("[PuzzleEvent] 'onPuzzleStop': target for 'Say' was not found (is its script missing in game?). Entry skipped.", log);
        // Each typed argument is echoed by Say with its kind: "bool" "1" prints True, and a
        // GameObject ref prints Button.
        InOrder(log, "[Puzzle] 1 of 1 puzzle(s) loaded", "Spot says nothing", "Spot says int 3", "[PuzzleEvent] Probe.Fail failed: InvalidOperationException: no good",
            "Spot says float 1.5", "Spot says hi", "Spot says bool True", "Spot says object Button");
    }

    [Fact]
    public void MaterialsTakeTheGamesShaderOfTheSameNameAndAMissingOneIsWarned()
    {
        using var game = new Game();
        // The bundle ships a shader named like the game's Standard shader and a Custom/Glow shader
        // the game lacks; one renderer uses a material for each.
        game.Pack("shaders.puzzlepack", Pack("Shaders", Sdk()), """
            { "assets": [ { "name": "Standard", "type": "Shader" }, { "name": "Custom/Glow", "type": "Shader" },
              { "name": "Paint", "type": "Material", "fields": { "shader": { "asset": "Standard" } } },
              { "name": "Glow", "type": "Material", "fields": { "shader": { "asset": "Custom/Glow" } } },
              { "name": "puzzle", "children": [ { "name": "Box", "components": [
                { "type": "MeshRenderer", "fields": { "m_Materials": [ { "asset": "Paint" }, { "asset": "Glow" } ] } } ] } ] } ] }
            """);

        string log = game.Run("wait 3", "show Shaders");

        Assert.Contains("[Puzzle] The game has no shader named 'Custom/Glow', so materials using it may draw wrong.", log);
        // Standard is replaced by the game's shader, while Custom/Glow keeps the one from the
        // bundle after the warning.
        Assert.Contains("Box at (0, 0, 0): MeshRenderer (on, shader Standard, Custom/Glow from the bundle)", log);
    }

    [Fact]
    public void OnlyTheSingleCandidateIsAutoLinked()
    {
        using var game = new Game();
        const string V = "BigPuzzleSDK.PuzzleValidator", L = "BigPuzzleSDK.PuzzleCountValidator";
        // Builds one puzzle whose button calls Check on every validator. Inputs go on children 2
        // and up, the count validator on child 4, plain validators on 6 and up. Boards and
        // displays go on 5, 8 and 9 only when there are validators, with the second display's size
        // given by the caller. The names line up with the shared bundle: Input, Input2, Lamp,
        // Board, Check, Check2, Show, Show2.
        void Puzzle(string root, int inputs, int validators, bool lamp, string secondDisplay)
        {
            var scripts = new List<object> { Sdk(Event("onWin", Call("Say", "string", root + " won"))), Script("1", Probe) };
            var checks = new List<string>();
            for (int i = 0; i < inputs; i++) scripts.Add(Script((2 + i).ToString(), "BigPuzzleSDK.PuzzleCountInput"));
            if (lamp) scripts.Add(Script("4", L, F("answer", "int", "0"), Event("onIncorrect", Call("Say", "string", root + " count incorrect"))));
            // Each Check target uses the same child|type|number form as ProbeRef, aimed at the
            // validator on that child.
            if (lamp) checks.Add(Call("Check", target: "4|" + L + "|0"));
            for (int i = 0; i < validators; i++)
            {
                scripts.Add(Script((6 + i).ToString(), V, Event("onIncorrect", Call("Say", "string", root + " incorrect"))));
                checks.Add(Call("Check", target: $"{6 + i}|{V}|0"));
            }
            if (validators > 0)
                scripts.AddRange([Script("5", "PuzzlePegBoard", F("size", "enum", "0")), Script("8", "PuzzleDisplay", F("size", "enum", "0")),
                    Script("9", "PuzzleDisplay", F("size", "enum", secondDisplay))]);
            scripts.Add(Script("0", "PuzzleButton", Event("onPressed", checks.ToArray())));
            game.Pack(root + ".puzzlepack", Pack(root, scripts.ToArray()), Bundle, Scripts());
        }
        // Count1 has one input and the count validator, with answer 0, and is expected to win.
        // Board1 has one validator and displays of sizes 0 and 1, and also wins. Twos has two of
        // each and must not win. Board3 has one validator but two displays of size 0, and must
        // print nothing.
        Puzzle("Count1", 1, 0, true, null);
        Puzzle("Board1", 0, 1, false, "1");
        Puzzle("Twos", 2, 2, true, "0");
        Puzzle("Board3", 0, 1, false, "0");

        var commands = new List<string> { "wait 3" };
        // Each puzzle's button is held for 0.2 s and released in turn, so each Check set runs
        // once.
        foreach (string root in new[] { "Count1", "Board1", "Twos", "Board3" }) commands.AddRange([$"hold {root}/Button", "wait 0.2", "release"]);
        string log = game.Run([.. commands, "wait 6"]);

        Assert.Contains("[Creator] Spot says Count1 won", log);
        Assert.Contains("[Creator] Spot says Board1 won", log);
        // In Twos the count validator reports incorrect once and the two plain validators once
        // each, so "Twos incorrect" appears exactly twice.
        Assert.Single(StartTests.AllOf(log, "Twos count incorrect"));
        Assert.Equal(2, StartTests.AllOf(log, "Twos incorrect").Count);
        Assert.DoesNotContain("Twos won", log);
        Assert.DoesNotContain("says Board3", log);
        Assert.DoesNotContain("Count1 count incorrect", log);
        Assert.DoesNotContain("Board1 incorrect", log);
    }

    [Fact]
    public void ThePuzzlesSdkPlacesItsRootStopsOnTheFirstFrameWinsOnceAndTellsItsTypeBeforeTheBundleOpens()
    {
        using var game = new Game();
        // The SDK is placed at (10, 0, 5) and turned 90° about z. The probe has winTwice set and
        // holds a reference to the SDK.
        game.Pack("sdk.puzzlepack", Pack("Sdk", Sdk(F("puzzleType", "enum", "2"), F("spawnPuzzleLocation", "vector3", "10,0,5"),
            F("spawnPuzzleRotation", "vector3", "0,0,90"), Event("onPuzzleStop", Call("Say", "string", "stopped")),
            Event("onWin", Call("Say", "string", "onWin"))), Script("1", Probe, F("winTwice", "bool", "1"), F("sdk", "ref", "|BigPuzzleSDK.PuzzleSDK|0"))),
            Bundle, Scripts());
        // Two tower packs share the same last two numbers; TowerA's bundle is plain text, so it
        // cannot open.
        game.Pack("towerA.puzzlepack", StartTests.Puzzle("t.ta", "TowerA", 5, 1), "not a bundle");
        game.Pack("towerB.puzzlepack", StartTests.Puzzle("t.tb", "TowerB", 5, 1), Bundle);

        string log = game.Run("wait 3", "show Sdk");

        // Three packs are written but the log counts 2 as read, naming TowerA as the one tower
        // kept, before its bundle fails to open.
        Assert.Contains("[Puzzle] Only one gourd tower can be loaded: using 'TowerA'", log);
        Assert.Contains("[Puzzle] Read 2 puzzle pack(s)", log);
        Assert.Contains("[Puzzle] Could not open the asset bundle of 'TowerA' (towerA).", log);
        // winTwice is set, yet onWin is expected only once.
        Assert.Single(StartTests.AllOf(log, "says onWin"));
        InOrder(log, "[Warning:Big Puzzle SDK] [Creator] won: True", "Spot says stopped", "Spot updated");
        // A 90° turn about z maps local (x, y, z) to (-y, x, z). Button's (0, 1, 0) becomes (-1,
        // 0, 0), so it lands at (9, 0, 5); Spot's (3, 0, 4) becomes (0, 3, 4), so it lands at (10,
        // 3, 9).
        InOrder(log, "Sdk at (10, 0, 5): PuzzleSDK", "Button at (9, 0, 5)", "Spot at (10, 3, 9): Probe");
    }
}
