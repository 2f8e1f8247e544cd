/*
 * Checks three kinds of audio behaviour by packing a puzzle, running commands that walk the player
 * or change settings, and matching show output split by RoomTests.Shows. Zone builds the reverb
 * and dead-zone puzzles from a single script on a 4 m box at x 10, and the player walks into it
 * with "walk 10 0 0" and out with "walk 0 0 0". The last test checks volume scaling, positional
 * sound and looping on a shared clock, and compares one source's play position with another's.
 */
namespace BigPuzzleSDK.Tests;

/// <summary>Reverb zones, radio dead zones and a puzzle's own sounds under the game's volume settings.</summary>
public class SoundTests
{
    /// <summary>A puzzle whose only child is a 4 m box at (10, 0, 0) carrying that script.</summary>
    private static (object puzzle, string bundle) Zone(string root, object script) => (Kit.Puzzle("t." + root, root, new[] { script }),
        """{ "assets": [ { "name": "puzzle", "children": [ { "name": "Zone", "position": [10, 0, 0], "components": [ { "type": "BoxCollider", "fields": { "size": [4, 4, 4] } } ] } ] } ] }""");

    [Fact]
    public void TheListenerEntersTheReverbZoneWithItsOverriddenValuesAndLeavesIt()
    {
        using var game = new Game();
        // Room size and reverb time are overridden; diffusion is given 0.3 without an override
        // flag.
        var (puzzle, bundle) = Zone("Hall", Kit.S(0, "PuzzleReverbZone", Kit.F("overrideRoomSize", "bool", "1"), Kit.F("roomSize", "float", "0.734"),
            Kit.F("overrideReverbTime", "bool", "1"), Kit.F("reverbTime", "float", "1.5"), Kit.F("diffusion", "float", "0.3")));
        game.Pack("hall.puzzlepack", puzzle, bundle);
        const string listener = "show PlayerCharacter(Clone)/Listener";

        string[] shows = RoomTests.Shows(game.Run("wait 3", listener, "walk 10 0 0", "wait 0.5", listener, "walk 0 0 0", "wait 0.5", listener));

        Assert.Contains("AudioDynamicReverb (no zone)", shows[0]);
        // Inside the zone the listener at head height 1.6 reports room 73 and time 100, while
        // outdoorness and diffusion read -1 although a diffusion value was supplied.
        Assert.Contains("Listener at (10, 1.6, 0): AudioDynamicReverb (in zone: room 73 outdoorness -1 time 100 diffusion -1)", shows[1]);
        Assert.Contains("AudioDynamicReverb (no zone)", shows[2]);
    }

    [Fact]
    public void ACarriedRadioIsSilentInTheDeadZoneAndSpeaksOutsideEvenIfSwitchedOffInside()
    {
        using var game = new Game();
        var (puzzle, bundle) = Zone("Static", Kit.S(0, "PuzzleRadioDeadZone"));
        game.Pack("static.puzzlepack", puzzle, bundle);
        const string radio = "PlayerCharacter(Clone)/Hands/FmRadioProp", voice = "show " + radio + "/RadioVoice";

        // Show order: 0 carried into the zone, 1 carried back out, 2 inside after switching the
        // radio off and on, 3 outside after switching it off inside and on again outside.
        string[] shows = RoomTests.Shows(game.Run("wait 3", "pickup LandmarksPlayerCountAny/MusicalHoliday/PositionerMusicGarden/BroadcastStation/FmRadioProp",
            "walk 10 0 0", "wait 0.5", voice, "walk 0 0 0", "wait 0.5", voice,
            "walk 10 0 0", "wait 0.5", "press " + radio, "wait 0.5", "press " + radio, "wait 0.5", voice,
            "press " + radio, "wait 0.5", "walk 0 0 0", "wait 0.5", "press " + radio, "wait 0.5", voice));

        // The radio voice sits at an offset of (0.3, 1.2, 0.4) from the player, so x is 10.3
        // inside the zone and 0.3 outside.
        Assert.Contains("RadioVoice at (10.3, 1.2, 0.4): RadioVoiceAssigner (in a dead zone)", shows[0]);
        Assert.Contains("RadioVoice at (0.3, 1.2, 0.4): RadioVoiceAssigner (on air)", shows[1]);
        // Switched off and on again inside, it stays silent.
        Assert.Contains("RadioVoice at (10.3, 1.2, 0.4): RadioVoiceAssigner (in a dead zone)", shows[2]);
        // Switched off inside, it must not stay silent once it is out and on again.
        Assert.Contains("RadioVoice at (0.3, 1.2, 0.4): RadioVoiceAssigner (on air)", shows[3]);
    }

    [Fact]
    public void PuzzleSoundsFollowTheVolumeSettingsSoundFromTheirPlaceAndLoopInStepWithTheClock()
    {
        using var game = new Game();
        // The poke button is on child 3, Button, and marks child 2, Late, active. Hum is a 4 s
        // loop, Chime is 10 s and starts unloaded, and Radio's source is routed to the Music mixer
        // group.
        game.Pack("sounds.puzzlepack", Kit.Puzzle("t.sounds", "Sounds", new[] { Kit.S(3, "PuzzlePokeButton", Kit.Event("onPressed", Kit.Mark(2, true))) }), """
            { "assets": [ { "name": "Hum", "type": "AudioClip", "fields": { "length": 4 } },
              { "name": "Chime", "type": "AudioClip", "fields": { "length": 10, "loadState": "Unloaded" } },
              { "name": "Music", "type": "AudioMixerGroup" },
              { "name": "puzzle", "children": [
                { "name": "Hum", "components": [ { "type": "AudioSource", "fields": { "clip": { "asset": "Hum" }, "loop": true } } ] },
                { "name": "Bell", "components": [ { "type": "AudioSource", "fields": { "clip": { "asset": "Chime" }, "volume": 0.8 } } ] },
                { "name": "Late", "active": false, "components": [ { "type": "AudioSource", "fields": { "clip": { "asset": "Hum" }, "loop": true } } ] },
                { "name": "Button" },
                { "name": "Radio", "components": [ { "type": "AudioSource", "fields": { "clip": { "asset": "Chime" }, "outputAudioMixerGroup": { "asset": "Music" } } } ] } ] } ] }
            """);

        // Show order: 0 Hum at 2.5 s, 1 the whole puzzle after the volume change, 2 Hum after the
        // poke, 3 Late, 4 an intercom that is part of the game's world.
        string[] shows = RoomTests.Shows(game.Run("wait 2.5", "show Sounds/Hum", "volume master 5", "volume sfx 4", "show Sounds", "poke Sounds/Button", "wait 1.3",
            "show Sounds/Hum", "show Sounds/Late", "show LandmarksPlayerCountAny/SingerAndSelecter/Positioner/Intercoms/Intercom(listening) (2)"));

        // Started on the shared clock: 2.5 s into the game is 2.5 s into a 4 s loop.
        Assert.Matches(@"Hum at \(0, 0, 0\): AudioSource \(playing Hum at 2.5\ds\)", shows[0]);
        // 0.16 is Bell's own 0.8 times the 0.2 that the Late source shows; 0.2 matches master 5
        // and sfx 4 taken as tenths, 0.5 × 0.4.
        Assert.Contains("Bell at (0, 0, 0): AudioSource (playing Chime volume 0.16)", shows[1]);
        // Late is inactive but already carries the scaled volume.
        Assert.Contains("Late (inactive) at (0, 0, 0): AudioSource (silent volume 0.2)", shows[1]);
        // A sound routed to the game's mixer follows the settings there.
        Assert.Contains("Radio at (0, 0, 0): AudioSource (playing Chime)", shows[1]);
        // The late loop starts where the first one is.
        string at = shows[2][shows[2].IndexOf("playing Hum")..].Split(' ')[3];
        Assert.Contains($"Late at (0, 0, 0): AudioSource (playing Hum at {at} volume 0.2)", shows[3]);
        // The game's own intercom stays silent and 2D, untouched by the puzzle's sounds.
        Assert.Contains("AudioSource (silent 2D)", shows[4]);
    }
}
