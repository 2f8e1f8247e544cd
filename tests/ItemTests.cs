namespace BigPuzzleSDK.Tests;

/// <summary>
/// Items: copies of the game's items with their settings, the custom item made from the cowbell, using a
/// held item, and hooks. A spawned item leaves its placeholder for the scene's root, where `show` finds the
/// first of a name.
/// </summary>
public class ItemTests
{
    private static object Item(int child, int type, params object[] more) =>
        Kit.S(child, "PuzzleVanillaItem", new[] { Kit.F("itemType", "enum", type.ToString()) }.Concat(more).ToArray());

    internal static string[] Shows(string log) => log.Split("] show ").Skip(1).ToArray();

    [Fact]
    public void EachItemIsCopiedWithItsColourTextBaseLightAndFlare()
    {
        using var game = new Game();
        game.Pack("v.puzzlepack", Kit.Puzzle("t.v", "V", new[] {
            Item(0, 2), Item(1, 20, Kit.F("itemColor", "color", "0,0.5,0,1"), Kit.F("flareColor", "color", "1,0,1,1")),
            Item(2, 10, Kit.F("itemColor", "color", "1,0.8,0,1")), Item(3, 4, Kit.F("itemColor", "color", "1,0,0,1")),
            Item(4, 12, Kit.F("defaultText", "string", "GO NORTH")), Item(5, 13, Kit.F("defaultText", "string", "hello")),
            Item(6, 26), Item(7, 27, Kit.F("includeBase", "bool", "0")) }),
            Kit.Bundle("", "Torch", "FlareGun", "Kettle", "Walkie", "Permo", "Spare", "Buoy", "RedBuoy"));

        string log = game.Run("wait 3", "show V", "show VanillaVanillaItem", "show BuoyProp", "show VanillaVanillaItem/Body",
            "show VanillaVanillaItem/Grip", "show VanillaVanillaItem/KettleModel", "show VanillaVanillaItem/WalkieTalkie",
            "show VanillaVanillaItem/Text", "show VanillaVanillaItem/SignText",
            "pickup VanillaVanillaItem", "use", "use up", "show me", "drop",
            "pickup VanillaVanillaItem", "use", "use up", "wait 0.5", "show V/FlareGun", "drop", "wait 15", "show V/FlareGun");
        string[] shows = Shows(log);

        // An empty pedestal gets a buoy copied in, unlit and in its own colour; a lit red one is put out, and
        // without its base it lies loose.
        Assert.Contains("[PuzzleVanillaItem] 'Buoy': its pedestal was empty, so a buoy was copied in from LandmarksPlayerCountAny/CannonBallCarry/buoypedestal_Full_Red/BuoyHome/BuoyProp", log);
        Assert.Contains("[PuzzleVanillaItem] 'RedBuoy': every buoy of this colour is lit, so the copy starts from a lit one and is switched off afterwards", log);
        Assert.Matches(@"BuoyLight at \(6, 1, 0\): [^\n]*TrackedPeckState \(state 0[^\n]*\n\s*bouyLight \(inactive\) at \(6, 1, 0\): Light \(on RGBA\(1.000, 0.228, 0.000", shows[0]);
        Assert.Contains("RedBuoy at (7, 1, 0): MeshRenderer (off), BoxCollider (off), PuzzleVanillaItem\n    VanillaVanillaItem at (7, 1, 0)\n", shows[0]);
        Assert.Matches(@"BuoyProp at \(7, 1, 0\): [^\n]*state 0[^\n]*\n\s*bouyLight \(inactive\)", shows[2]);
        // The torch comes unlit and lights when used.
        Assert.Matches(Kit.WithId("VanillaVanillaItem at (0, 1, 0): NetworkIdentity, Prop (sound sfx_prop_torch), Rigidbody, TrackedPeckState (state 0"), shows[1]);
        Assert.Contains("torchlight (inactive)", shows[1]);
        Assert.Contains("    torchlight at (0.3, 1.2, 0.4): Light (on", shows[9]);
        // Colours: the flare gun's blue grip keeps its own; the signs show their default text.
        Assert.Contains("_TintColor=RGBA(0.000, 0.500, 0.000, 1.000)", shows[3]);
        Assert.Contains("_TintColor=RGBA(0.100, 0.200, 0.700, 1.000)", shows[4]);
        Assert.Contains("_TintColor=RGBA(1.000, 0.800, 0.000, 1.000)", shows[5]);
        Assert.Contains("_TintColor=RGBA(1.000, 0.000, 0.000, 1.000)", shows[6]);
        Assert.Contains("TextMeshProUGUI (\"GO NORTH\")", shows[7]);
        Assert.Contains("TextMeshProUGUI (\"hello\")", shows[8]);
        // The fired flare is the gun's own, in its colour, and is swept away once spent.
        Assert.Contains("FlareParticleSystem (FlareGun) at (1, 1, 0): ParticleSystem (playing)\n    Flash at (1, 1, 0): Light (on RGBA(1.000, 0.000, 1.000, 1.000)", shows[10]);
        Assert.Contains("FlareParticleSystem (FlareGun) at (1, -3000, 0): ParticleSystem (stopped)", shows[11]);
    }

    [Fact]
    public void ASettingWithNothingToActOnSaysSo()
    {
        using var game = new Game();
        game.WorldWithout("buoypedestal_Full_Red");
        game.Pack("v.puzzlepack", Kit.Puzzle("t.v", "V", new[] { Item(0, 26, Kit.F("includeBase", "bool", "0")) }), Kit.Bundle("", "Buoy"));

        string log = game.Run("wait 3");

        // The game's other props are no buoys to copy in.
        Assert.Contains("[PuzzleVanillaItem] 'Buoy': its pedestal is empty and there is no buoy anywhere to copy.", log);
        Assert.Contains("[PuzzleVanillaItem] 'Buoy': no buoy found in the copy, so Include Base does nothing.", log);
    }

    private const string Model = """
        { "name": "Standard", "type": "Shader" },
        { "name": "Paint", "type": "Material", "fields": { "shader": { "asset": "Standard" } } },
        { "name": "Lantern", "type": "Mesh", "fields": { "m_Bounds": { "center": [0, 0.2, 0], "extents": [0.1, 0.2, 0.1] } } }
        """;

    /// <summary>A lamp at (2, 1, 0) with its mesh, a pivot above it and a handle, then two markers.</summary>
    private const string Lamp = """
        { "name": "Lamp", "position": [2, 1, 0], "components": [
            { "type": "MeshFilter", "fields": { "sharedMesh": { "asset": "Lantern" } } },
            { "type": "MeshRenderer", "fields": { "m_Materials": [ { "asset": "Paint" } ] } } ], "children": [
            { "name": "Pivot", "position": [0, 0.5, 0] },
            { "name": "Handle", "position": [0, 0.45, 0], "components": [ { "type": "MeshFilter", "fields": { "sharedMesh": { "asset": "Lantern" } } },
                { "type": "MeshRenderer" }, { "type": "BoxCollider" } ] } ] },
        { "name": "On", "active": false }
        """;

    internal static string LampBundle => "{ \"assets\": [ " + Model + ", { \"name\": \"puzzle\", \"children\": [ " + Lamp + " ] } ] }";

    [Fact]
    public void TheCustomItemIsTheCowbellWithTheCreatorsModelAndFiresPickedUpAndDropped()
    {
        using var game = new Game();
        game.Pack("i.puzzlepack", Kit.Puzzle("t.i", "I", new[] { Kit.S(0, "PuzzleItem", Kit.F("pivot", "ref", "0/0|UnityEngine.Transform|0"),
            Kit.F("mass", "float", "2.5"), Kit.F("canBelt", "bool", "0"), Kit.F("sounds", "enum", "5"),
            Kit.Event("onPickedUp", Kit.Mark(1, true)), Kit.Event("onDropped", Kit.Mark(1, false))) }), LampBundle);

        string log = game.Run("wait 3", "show VanillaItem", "pickup VanillaItem", "wait 0.5", "show I/On", "drop", "wait 0.5", "show I/On");
        string[] shows = Shows(log);

        Assert.Contains("[PuzzleItem] 'Lamp': pivot at (0, 0.5, 0), turned (-0, 0, 0) (model).", log);
        // The copy sits at the pivot with the model where it was; it goes in the backpack but not on the belt,
        // sounds like the torch and weighs what the creator said.
        Assert.Matches(Kit.WithId("VanillaItem at (2, 1.5, 0): NetworkIdentity, Prop (home GoesInBackpack sound sfx_prop_torch), Rigidbody (mass 2.5)"), shows[0]);
        Assert.Contains("cowbell_large_bell at (2, 1, 0): MeshFilter, MeshRenderer (on, shader Standard), BoxCollider (on centre (0, 0.43, 0) size (0.2, 0.85, 0.2))", shows[0]);
        Assert.Contains("cowbell_large_clapper (inactive)", shows[0]);
        Assert.Contains("Handle at (2, 1.45, 0): MeshFilter, MeshRenderer (on)\n", shows[0]);
        Assert.StartsWith("I/On\nOn at", shows[1]);
        Assert.StartsWith("I/On\nOn (inactive)", shows[2]);
    }

    [Fact]
    public void UsingTheHeldItemRunsUseAndReleaseAndPlaysItsAnimation()
    {
        using var game = new Game();
        game.Pack("i.puzzlepack", Kit.Puzzle("t.i", "I", new[] { Kit.S(0, "PuzzleItem", Kit.F("useAnimation", "enum", "30"),
            Kit.Event("onUse", Kit.Mark(1, true)), Kit.Event("onRelease", Kit.Mark(1, false))) }), LampBundle);

        string log = game.Run("wait 3", "use", "pickup VanillaItem", "use", "wait 0.3", "show I/On", "show me", "use up", "wait 0.3", "show I/On", "show me");
        string[] shows = Shows(log);

        Assert.StartsWith("I/On\nOn at", shows[0]);
        Assert.Contains("Animator (BrandishStateId=30)", shows[1]);
        Assert.StartsWith("I/On\nOn (inactive)", shows[2]);
        Assert.Contains("Animator (BrandishStateId=0)", shows[3]);
    }

    [Fact]
    public void AHookHangsItsItemAndTakesOnlyWhatItAccepts()
    {
        using var game = new Game();
        game.Pack("h.puzzlepack", Kit.Puzzle("t.h", "H", new[] {
            Kit.S(0, "PuzzleHook", Kit.F("acceptedVanilla", "enum", "1024"), Kit.F("defaultItem", "ref", "1|BigPuzzleSDK.PuzzleVanillaItem|0"),
                new { name = "acceptedCustom", kind = "ref", isArray = true, items = new[] { "2|BigPuzzleSDK.PuzzleItem|0" } }),
            Item(1, 12), Kit.S(2, "PuzzleItem"), Item(3, 13),
            Kit.S(4, "PuzzleHook", Kit.F("hookType", "enum", "1"), Kit.F("defaultItem", "ref", "5|BigPuzzleSDK.PuzzleVanillaItem|0")), Item(5, 16),
            Item(6, 10) }),
            Kit.Bundle("", "Hook", "Permo", "Bell", "Spare", "Pack", "Backpack", "Kettle"));

        string log = game.Run("wait 3", "show H/Hook", "show H/Pack", "pickup H/Hook", "drop", "pickup VanillaVanillaItem", "pin H/Hook",
            "drop", "pickup VanillaItem", "pin H/Hook", "show H/Hook", "pickup H/Hook", "drop", "pickup VanillaVanillaItem", "pin H/Hook",
            "show H/Hook");
        string[] shows = Shows(log);

        Assert.Matches(Kit.WithId("WallHookHome at (0, 1, 0): PropHome\n      VanillaVanillaItem at (0, 1, 0): NetworkIdentity, Prop"), shows[0]);
        Assert.Matches(Kit.WithId("PackHanger home at (4, 1, 0): PropHome\n      VanillaVanillaItem at (4, 1, 0): NetworkIdentity, Prop"), shows[1]);
        // A spare sign would hang on a wall hook, but this one takes only kettles of the game's items, and its own.
        Assert.Single(StartTests.AllOf(log, "the held prop does not go into 'H/Hook'"));
        Assert.Contains("WallHookHome at (0, 1, 0): PropHome\n      VanillaItem at (0, 1, 0)", shows[2]);
        // A kettle, which no wall hook takes in the game, hangs on a hook that accepts kettles.
        Assert.Matches(Kit.WithId("WallHookHome at (0, 1, 0): PropHome\n      VanillaVanillaItem at (0, 1, 0): NetworkIdentity, Prop"), shows[3]);
        Assert.Contains("KettleModel", shows[3]);
    }
}
