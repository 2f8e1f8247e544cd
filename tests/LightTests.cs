/*
 * Builds two lamps from PuzzleLight scripts and drives them from two circle peg boards. Filling
 * the first board switches both lamps on and colours them, and emptying it switches the first lamp
 * off. Filling the second board starts a party and emptying it stops the party. The log is split
 * on the lamp's show command, so lamps[1] is the output of the first board being filled, [2] the
 * party, [3] the party stopped and [4] the lamp switched off.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>Lamps copied from the game's, switched and coloured by events.</summary>
public class LightTests
{
    [Fact]
    public void ALampIsBuiltFromItsTypeAndIsSwitchedColouredAndPartiedByEvents()
    {
        using var game = new Game();
        // Calls are addressed to the PuzzleLight on child 2 (the point lamp) and child 3 (the
        // spot).
        const string lamp = "2|BigPuzzleSDK.PuzzleLight|0", spot = "3|BigPuzzleSDK.PuzzleLight|0";
        // Two circle peg boards give the events: filling and emptying them.
        game.Pack("lamps.puzzlepack", Kit.Puzzle("t.lamps", "Lamps", new[] {
            Kit.S(0, "PuzzleCirclePegBoard",
                Kit.Event("onFull", Kit.Call(lamp, "TurnOn"), Kit.Call(lamp, "SetColor", "string", "#40C080"), Kit.Call(spot, "TurnOn"),
                    Kit.Call(spot, "SetColor", "string", "purple"), Kit.Call(spot, "SetColor", "string", "FF8800"), Kit.Call(spot, "SetColor", "string", "nope")),
                Kit.Event("onNotFull", Kit.Call(lamp, "TurnOff"))),
            Kit.S(1, "PuzzleCirclePegBoard", Kit.Event("onFull", Kit.Call(lamp, "StartParty")), Kit.Event("onNotFull", Kit.Call(lamp, "StopParty"))),
            Kit.S(2, "PuzzleLight", Kit.F("range", "float", "5"), Kit.F("intensity", "float", "3")),
            Kit.S(3, "PuzzleLight", Kit.F("type", "enum", "2"), Kit.F("spotAngle", "float", "25")),
            Kit.S(4, "PuzzleCirclePeg"), Kit.S(5, "PuzzleCirclePeg"), Kit.S(6, "PuzzleCirclePeg"), Kit.S(7, "PuzzleCirclePeg") }),
            Kit.Bundle("", "Switches", "PartyBoard", "Lamp", "Spot", "P1", "P2", "P3", "P4"));
        // Each board's first slot is PegSlotHome and its second is "PegSlotHome (1)"; pinning a
        // peg in both fills the board.
        const string switches = "Lamps/Switches/VanillaCirclePegBoard/PegSlotHome", party = "Lamps/PartyBoard/VanillaCirclePegBoard/PegSlotHome";
        const string showLamp = "show Lamps/Lamp/VanillaLight/Light";

        string log = game.Run("wait 3", showLamp, "show Lamps/Spot/VanillaLight/Light",
            "pickup VanillaCirclePeg", "pin " + switches, "pickup VanillaCirclePeg", "pin " + switches + " (1)", "wait 1",
            "show Lamps/Lamp/VanillaLight", "show Lamps/Spot/VanillaLight/Light",
            "pickup VanillaCirclePeg", "pin " + party, "pickup VanillaCirclePeg", "pin " + party + " (1)", "wait 3", showLamp,
            "pickup " + party + "/VanillaCirclePeg", "wait 2", showLamp,
            "pickup " + switches + "/VanillaCirclePeg", "wait 1", showLamp);

        // The game lamp's own settings are logged before the script's values are applied.
        Assert.Contains("[PuzzleLight] 'Lamp' (TableRed): the lamp's own light is Point, range 3, intensity 1.2, spot angle 30, shadows None.", log);
        Assert.Contains("[PuzzleLight] 'Spot' (Spotlight_Black): the lamp's own light is Spot, range 8, intensity 2, spot angle 40, shadows None.", log);
        string[] lamps = log.Split(showLamp + "\n");
        // Before TurnOn, the range is already the script's 5 while the intensity shows the lamp's
        // 1.2.
        Assert.StartsWith("Light at (2, 1.4, 0): Light (off RGBA(1.000, 0.400, 0.300, 1.000) x1.2 range 5)\n", lamps[1]);
        // Type 2 gives the spot, which keeps its own range 8 and intensity 2 but takes the
        // script's angle of 25.
        Assert.Contains("Light at (3, 1, 0): Light (off RGBA(1.000, 1.000, 1.000, 1.000) x2 range 8 angle 25)\n", lamps[1]);
        Assert.Contains("LampState at (2, 1, 0): TrackedPeckState (state 1", lamps[1]);
        // #40C080 traced: 0x40 = 64/255 = 0.251, 0xC0 = 192/255 = 0.753, 0x80 = 128/255 = 0.502.
        Assert.Contains("Light at (2, 1.4, 0): Light (on RGBA(0.251, 0.753, 0.502, 1.000) x3 range 5)", lamps[1]);
        // The shade keeps its built strength (2) for a colour whose brightest channel is below 1, across repaints.
        Assert.Contains("PropertyBlockHelper (_EmissiveColor=RGBA(0.502, 1.506, 1.004, 1.000))", lamps[1]);
        Assert.Contains("[PuzzleLight] 'Spot': 'nope' is not a colour like #FF0000", lamps[1]);
        // "nope" is rejected and leaves the colour alone, so the spot keeps FF8800, taken without
        // a '#': 0x88 = 136/255 = 0.533.
        Assert.Contains("Light at (3, 1, 0): Light (on RGBA(1.000, 0.533, 0.000, 1.000) x2 range 8 angle 25)", lamps[1]);
        // In a party the colour wanders and the light dims and breathes; stopping fades back to the chosen colour.
        Assert.DoesNotContain("RGBA(0.251, 0.753, 0.502, 1.000) x3", lamps[2]);
        Assert.StartsWith("Light at (2, 1.4, 0): Light (on RGBA(0.251, 0.753, 0.502, 1.000) x3 range 5)", lamps[3]);
        // Switching off keeps the chosen colour and strength.
        Assert.StartsWith("Light at (2, 1.4, 0): Light (off RGBA(0.251, 0.753, 0.502, 1.000) x3 range 5)", lamps[4]);
    }
}
