/*
 * Holds hard-coded scene hierarchy paths, object names and member-name strings. They are grouped
 * into one nested static class per kind of game object, and nothing else is stored besides these
 * static string tables. Most groups pair an ExactPath, a full slash-separated path that starts at
 * a top-level Landmarks or system root, with a shorter PreferredPath or TemplateName taken from
 * the same path. Groups whose objects differ by player count add ExactPath3 and ExactPath2, which
 * sit under the LandmarksPlayerCount3 and LandmarksPlayerCount2 roots, while their ExactPath sits
 * under LandmarksPlayerCount4. Light builds its strings per PuzzleLightType through switch
 * expressions instead of constants.
 */
using UnityEngine;

namespace BigPuzzleSDK;

/// <summary>
/// Stable game object paths and resource names referenced by the SDK.
/// </summary>
internal static class GameRefs
{
    /// <summary>
    /// PreferredPath here is the GourdBox ancestor segment of ExactPath, not its tail. TemplateName
    /// is the path's final segment, OpenableBox.
    /// </summary>
    internal static class Box
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/CoordinatesHolding/PositionerStart/GourdBox/OpenableBox";
        public const string TemplateName = "OpenableBox";
        /// <summary>
        /// Bare object names without slashes, unlike the path constants around them, so each one
        /// names a single object rather than a route to it.
        /// </summary>
        public static readonly string[] DisabledChildren =
            { "BoxOpenSwitch", "BoxGourdHome", "ButtonPanel" };
        public const string PreferredPath = "GourdBox";
    }

    /// <summary>
    /// PreferredPath is ExactPath with its LandmarksPlayerCountAny root segment dropped.
    /// </summary>
    internal static class Door
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/BasicDoor";
        /// <summary>
        /// Ends in PeckLogic like PokeButton.LogicName and LiveSignal.LogicName, so the three
        /// follow one naming pattern.
        /// </summary>
        public const string LogicName = "BasicDoorPeckLogic";
        /// <summary>
        /// Two child names, one for each side, held as bare names rather than paths.
        /// </summary>
        public static readonly string[] LeafColliders =
            { "leftCollider", "rightCollider" };
        public const string PreferredPath = "TellerWindow/Positioner/BasicDoor";
    }

    /// <summary>
    /// ExactPath passes through an ancestor named GourdPlinth X13 and ends at GourdPlinth X1. Both
    /// begin with TemplatePrefix, so a prefix test on the string alone cannot tell the two apart.
    /// </summary>
    internal static class GourdPlinth
    {
        public const string ExactPath =
            "LandmarksNonChallenge/OverflowMonument/Positioner/GourdPlinth X13/Monuments/pivot/GourdPlinth X1";
        public const string TemplatePrefix = "GourdPlinth X";
        public const string PinName = "GourdPin";
        /// <summary>
        /// Buttoned and open state names are kept side by side. Both end in System, so they are
        /// exact object names and not prefixes.
        /// </summary>
        public const string ButtonedStateName = "flapIsButtonedSystem";
        public const string OpenStateName = "flapIsOpenSystem";
        /// <summary>
        /// PeckEffectGourdMap also appears first in GourdVice.RemovedComponents, so renaming it
        /// means changing both arrays.
        /// </summary>
        public static readonly string[] RemovedComponents = { "PeckEffectGourdMap" };
    }

    /// <summary>
    /// PreferredPath is only the TellerWindow segment. That segment also appears in the paths of
    /// Door, Confetti, Validator, LiveSignal, StartSwitch, PegBoard and Display.ExactPathFive, so
    /// by itself it names the shared area rather than the vice.
    /// </summary>
    internal static class GourdVice
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/GourdVice";
        /// <summary>
        /// Victory, pinned and launch switch names are three separate objects, all prefixed
        /// GourdVice.
        /// </summary>
        public const string VictorySwitchName = "GourdViceVictorySwitch";
        public const string PreferredPath = "TellerWindow";
        public const string PinnedSwitchName = "GourdViceOnGourdPinned";
        public const string LaunchSwitchName = "GourdViceLaunchSwitch";
        /// <summary>
        /// Two names, one more than GourdPlinth.RemovedComponents, which shares the first entry.
        /// </summary>
        public static readonly string[] RemovedComponents = { "PeckEffectGourdMap", "PeckEffectSavableHome" };
    }

    internal static class Item
    {
        /// <summary>
        /// Single bare name held in an array, so more parts can be listed without changing the
        /// field's type.
        /// </summary>
        public static readonly string[] RemovedParts = { "CowbellAudio" };
        /// <summary>
        /// The three cowbell model pieces listed here do not include cowbell_large_bell, which is
        /// kept apart as BellName.
        /// </summary>
        public static readonly string[] HiddenModels =
        {
            "cowbell_large_clapper", "cowbell_medium_bell", "cowbell_small_bell",
        };
        public const string BellName = "cowbell_large_bell";
        public const string SwitchName = "CowbellSwitchSystem";
        /// <summary>
        /// The 26 entries follow PuzzleItemSounds position by position. For example,
        /// (int)PuzzleItemSounds.Torch is 5 and SoundSets[5] is sfx_prop_torch, and PermoSign is
        /// 25, the last entry. Inserting or reordering in either list without the other breaks that
        /// pairing.
        /// </summary>
        public static readonly string[] SoundSets =
        {
            "sfx_prop_peg", "sfx_prop_cowbell_large", "sfx_prop_buoy",
            "sfx_prop_footy", "sfx_prop_cannonball", "sfx_prop_torch",
            "sfx_prop_foldingChair", "sfx_prop_walkieTalkie",
            "sfx_prop_binocular", "sfx_prop_kettle",
            "sfx_prop_nightvisionGoggles", "sfx_prop_laserPointer",
            "sfx_prop_clock", "sfx_prop_pomodoro", "sfx_prop_sign",
            "sfx_prop_flaregun", "sfx_prop_blindfold", "sfx_prop_megaphone",
            "sfx_prop_salonBrush", "sfx_prop_laptop", "sfx_prop_foldingMap",
            "sfx_prop_coordinatesTracker", "sfx_prop_gourdholder",
            "sfx_prop_gourd_cradle", "sfx_prop_key", "sfx_prop_permo_sign",
        };
    }

    internal static class Light
    {
        /// <summary>
        /// The discard arm returns Light_Table_Red, which is how TableRed gets its name, since
        /// TableRed has no arm of its own. Spotlight_Red maps to Light_DownLight and Circle maps to
        /// TrainLightFlood, so the template names do not follow the enum names.
        /// </summary>
        public static string TemplateName(PuzzleLightType kind) => kind switch
        {
            PuzzleLightType.Pendant => "Light_PendantLamp",
            PuzzleLightType.Spotlight_Black => "Light_Spotlight",
            PuzzleLightType.Spotlight_Red => "Light_DownLight",
            PuzzleLightType.Tube => "Light_Tube",
            PuzzleLightType.Circle => "TrainLightFlood",
            PuzzleLightType.Ring => "Light_Fluoro_Ring",
            PuzzleLightType.Conductor => "ConductorLight",
            _ => "Light_Table_Red",
        };
        /// <summary>
        /// Only TableRed, Pendant, Spotlight_Black and Conductor have a full path. Spotlight_Red,
        /// Tube, Circle and Ring fall to the discard arm and get null, so callers of this method
        /// must handle null. The Spotlight_Black path ends in Light_Spotlight (6) and the Conductor
        /// path ends in ConductorLight0, neither equal to its TemplateName.
        /// </summary>
        public static string ExactPath(PuzzleLightType kind) => kind switch
        {
            PuzzleLightType.TableRed =>
                "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/PushButton/Light_Table_Red",
            PuzzleLightType.Pendant =>
                "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/LightSwitch/Light_PendantLamp",
            PuzzleLightType.Spotlight_Black =>
                "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Light_Spotlight (6)",
            PuzzleLightType.Conductor =>
                "LandmarksPlayerCount4/Contents/ConductorConcert/Positioner/Room_Upper/BasicConductorPanel7/ConductorLight0",
            _ => null,
        };
        /// <summary>
        /// Conductor gets two more paths, under the three-player and two-player roots, next to the
        /// four-player one from ExactPath. Every other kind gets a new empty array on each call,
        /// never null, so iterating the result needs no null check.
        /// </summary>
        public static string[] ExtraPaths(PuzzleLightType kind) =>
            kind == PuzzleLightType.Conductor
                ? new[]
                {
                    "LandmarksPlayerCount3/Contents/PointersParadise/Positioner/BasicConductorPanel6/ConductorLight",
                    "LandmarksPlayerCount2/Contents/ConductorConcert 2 Player/Positioner/Room_Upper/BasicConductorPanel7/ConductorLight1",
                }
                : new string[0];
        /// <summary>
        /// Unlike ExactPath, every kind has a value here, and TableRed again comes from the discard
        /// arm. Each value is a tail of a longer path. For the four kinds that ExactPath covers, it
        /// is the tail of that same ExactPath string.
        /// </summary>
        public static string PreferredPath(PuzzleLightType kind) => kind switch
        {
            PuzzleLightType.Pendant => "ObjectsTeaching/Switch/LightSwitch/Light_PendantLamp",
            PuzzleLightType.Spotlight_Black => "ObjectsTeaching/Light_Spotlight (6)",
            PuzzleLightType.Spotlight_Red => "Hub Lighting/GameObject (1)/Light_DownLight (3)",
            PuzzleLightType.Tube => "Lookout_RedCone/lighting and door/Roof/Light_Tube",
            PuzzleLightType.Circle => "CarriageContentsFront/TrainLightFlood",
            PuzzleLightType.Ring => "DoofChamber/Positioner/Lights/RingLight/Light_Fluoro_Ring",
            PuzzleLightType.Conductor => "BasicConductorPanel7/ConductorLight0",
            _ => "ObjectsTeaching/Switch/PushButton/Light_Table_Red",
        };
        /// <summary>
        /// Held as a string with a leading underscore. Nothing in this class ties it to a specific
        /// light kind.
        /// </summary>
        public const string LensColorProperty = "_TintMask0";
    }

    internal static class Seat
    {
        /// <summary>
        /// Two chairs under different roots whose final segment is the same Chair_Midcentury, so
        /// only the full paths tell them apart.
        /// </summary>
        public static readonly string[] Paths = {
            "LandmarksNonChallenge/CreditsTheatre/Positioner/Chair_Midcentury",
            "LandmarksPlayerCount4/Contents/CabinFeverLong/Positioner/CabinFeverHouse/Chair_Midcentury" };
    }

    internal static class Copies
    {
        /// <summary>
        /// Maps a label to between one and five full paths, for example PuzzleButtonNHold with five
        /// and PuzzleHook with four. The initializer uses indexer assignment, so a repeated key
        /// would overwrite the earlier entry instead of throwing. Lookups use the default
        /// case-sensitive string comparison. PuzzleItem and PuzzleVanillaItem Cowbell list the
        /// identical CowBellLargeProp path. In PuzzleTimerGoal the first path stops at
        /// BasicReceptical while the other two continue down to pomodoro_holder.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string[]> TemplatePaths
            = new()
            {
                ["PuzzleVanillaItem Blindfold"] = new[] { "LandmarksPlayerCountAny/BlindfoldCatwalk/Positioner/BlindfoldProp", "LandmarksPlayerCountAny/BlindfoldFishTrap/Positioner/BlindfoldProp" },
                ["PuzzleVanillaItem FoldingChair"] = new[] { "LandmarksPlayerCount4/Contents/ConductorConcert/Positioner/Room_Outside/foldingChair", "LandmarksNonChallenge/SpeakerStage/Positioner/foldingChair" },
                ["PuzzleVanillaItem Torch"] = new[] { "TunnelSystem/TunnelOutlet - Red/TorchParent/TorchProp", "LandmarksNonChallenge/Lookouts/Lookout_RedCone/TorchProp", "TunnelSystem/TunnelOutlet - Green/TorchParent/TorchProp" },
                ["PuzzleVanillaItem FmRadio"] = new[] { "LandmarksNonChallenge/MusicGarden/Sports Valley - Greensteps/BroadcastStation/FmRadioProp", "LandmarksNonChallenge/MusicGarden/SouthPeakArea - Abbey/BroadcastStation/FmRadioProp", "LandmarksPlayerCountAny/MusicalHoliday/PositionerMusicGarden/BroadcastStation/FmRadioProp" },
                ["PuzzleVanillaItem WalkieTalkie"] = new[] { "LandmarksNonChallenge/WalkieTalkieHolders/WalkieTalkieHolder - OceanTreasure2 (Blue)/WalkyTalkyHolder/WalkieTalkieHolder_base/WalkieTalkieProp", "LandmarksNonChallenge/WalkieTalkieHolders/WalkieTalkieHolder - Red Cone Hill (Yellow)/WalkyTalkyHolder/WalkieTalkieHolder_base/WalkieTalkieProp", "LandmarksNonChallenge/WalkieTalkieHolders/WalkieTalkieHolder - Red Cone Valley (Blue) (1)/WalkyTalkyHolder/WalkieTalkieHolder_base/WalkieTalkieProp" },
                ["PuzzleVanillaItem Binoculars"] = new[] { "LandmarksNonChallenge/Lookouts/Lookout_RedCone/RoofStuff/BinocularsProp", "LandmarksNonChallenge/PeakMarker/Positioner/BinocularsProp", "LandmarksNonChallenge/Lookouts/Lookout_BlueTube/RoofStuff/BinocularsProp" },
                ["PuzzleVanillaItem XrayGoggles"] = new[] { "LandmarksNonChallenge/Lookouts/Lookout_BlueTube/XrayGogglesProp", "LandmarksNonChallenge/Lookouts/Lookout_YellowZigzag/XrayGogglesProp", "LandmarksNonChallenge/Lookouts/Lookout_GreenHourglass/XrayGogglesProp" },
                ["PuzzleVanillaItem Clock"] = new[] { "TrainSystem/TrainStop - South Valley Beach/WallHook/WallHookHome/ClockProp", "TrainSystem/TrainStop - Green Diffuser/WallHook/WallHookHome/ClockProp", "TrainSystem/TrainStop - Sports Valley/WallHook/WallHookHome/ClockProp" },
                ["PuzzleVanillaItem Laser"] = new[] { "LandmarksNonChallenge/Lookouts/Lookout_RedCone/RoofStuff/LaserProp", "LandmarksNonChallenge/MapRoom/Positioner/MapRoom_entrance/PropBench/LaserProp", "LandmarksNonChallenge/Lookouts/Lookout_GreenHourglass/RoofStuff/LaserProp" },
                ["PuzzleVanillaItem Megaphone"] = new[] { "LandmarksNonChallenge/MegaphoneHolders/PositionerPyramid/MegaphoneHolder_pyramid/MegaphoneProp", "LandmarksNonChallenge/MegaphoneHolders/PositionerRamp/MegaphoneHolder_ramp/MegaphoneProp", "LandmarksNonChallenge/MegaphoneHolders/PositionerSpiral/MegaphoneHolder_spiral/MegaphoneProp" },
                ["PuzzleVanillaItem Kettle"] = new[] { "LandmarksPlayerCountAny/ScoutBombs/Positioner/Tokens/pivot/KettleProp", "LandmarksPlayerCount4/Contents/SilentGauntlet 4Player/Positioner/Level4/GauntletChamberVolleyBall/KettleProp" },
                ["PuzzleVanillaItem CannonBall"] = new[] { "LandmarksPlayerCountAny/CannonBallCarry/PositionerBase/BaseHome/cannonballProp" },
                ["PuzzleVanillaItem PermoSign"] = new[] { "LandmarksPlayerCountAny/CoordinatesSimPress/Positioner/WallhookWithPermoSign/WallHook/WallHookHome/PermoSignProp", "LandmarksPlayerCountAny/CoordinatesHolding/PositionerStart/WallhookWithPermoSign/WallHook/WallHookHome/PermoSignProp" },
                ["PuzzleVanillaItem SpareSign"] = new[] { "LandmarksPlayerCountAny/CoordinatesSimPress/Positioner/SpareSignProp" },
                ["PuzzleVanillaItem GourdHolder"] = new[] { "LandmarksNonChallenge/CartonPlaza/Positioner/GourdCartonProp" },
                ["PuzzleVanillaItem Belt"] = new[] { "LandmarksNonChallenge/PackPavillions/UndergroundBackpackPavilion/PackPavilion Holster/PackHanger/PackHanger home/HolsterProp", "LandmarksNonChallenge/PackPavillions/HighlandsBackpackPavillion/PackPavilion Holster/HolsterProp", "LandmarksNonChallenge/PackPavillions/OverlookBackpackPavilion/PackPavilion Holster/PackHanger/PackHanger home/HolsterProp" },
                ["PuzzleVanillaItem Backpack"] = new[] { "LandmarksNonChallenge/PackPavillions/CrevasseBackpackPavilion/BackpackPavilion/PackHanger/PackHanger home/BackpackProp", "LandmarksNonChallenge/PackPavillions/ForestBackpackPavilion/BackpackPavilion/PackHanger/PackHanger home/BackpackProp", "LandmarksNonChallenge/PackPavillions/MonkeyCreekBackpackPavillion/BackpackPavilion/PackHanger/PackHanger home/BackpackProp" },
                ["PuzzleVanillaItem Gps"] = new[] { "LandmarksPlayerCountAny/CoordinatesSimPress/Positioner/CoordinateTrackerProp" },
                ["PuzzleVanillaItem FoldingMap"] = new[] { "LandmarksNonChallenge/MapRoom/Positioner/MapRoom_entrance/PropBench/FoldingMapProp" },
                ["PuzzleVanillaItem Compass"] = new[] { "LandmarksNonChallenge/MapRoom/Positioner/MapRoom_entrance/PropBench/CompassProp" },
                ["PuzzleVanillaItem FlareGun"] = new[] { "LandmarksNonChallenge/DiffuserBuilding/Positioner/FlareGunProp", "LandmarksNonChallenge/Diffuser_Peak/Positioner/FlareGunPropGreen", "LandmarksNonChallenge/Diffuser_Spawn/Position/FlareGunPropYellow" },
                ["PuzzleVanillaItem Cowbell"] = new[] { "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/PickUp/bellshelf/CowBellLargeProp" },
                ["PuzzleVanillaItem Paintbrush"] = new[] { "LandmarksNonChallenge/Salon_Secret/Positioner/SalonBuilding/SalonBrushProp (1)", "LandmarksNonChallenge/Salon/Positioner/SalonBuilding/SalonBrushProp (1)" },
                ["PuzzleVanillaItem CowbellMedium"] = new[] { "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/PickUp/bellshelf/CowBellMediumProp" },
                ["PuzzleVanillaItem CowbellSmall"] = new[] { "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/PickUp/bellshelf/CowBellSmallProp" },
                ["PuzzleVanillaItem Football"] = new[] { "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/FootyProp" },
                ["PuzzleCountInput"] = new[] { "LandmarksPlayerCountAny/PerspectiveCounting/Positioner/InputPlatform/countingpivot/CountingMachine" },
                ["PuzzleCountValidator"] = new[] { "LandmarksPlayerCountAny/PerspectiveCounting/Positioner/InputPlatform/validatorpivot/CountingValidatorDisplay" },
                ["PuzzleIntercom"] = new[] { "LandmarksPlayerCount4/Contents/RingRoomChallenge/Positioner/RingRoomChamber/PlayerCountToggledContents/FixedRadio(sending)" },
                ["PuzzleIntercomSpeaker"] = new[] { "LandmarksPlayerCountAny/SingerAndSelecter/Positioner/Intercoms/Intercom(listening) (2)" },
                ["PuzzleSoundPeg"] = new[] { "LandmarksPlayerCountAny/SingerAndSelecter/Positioner/SelecterBuilding/PegTileSetSpeaker/PegTileProp Speaker" },
                ["PuzzleSoundPegAnswer"] = new[] { "LandmarksPlayerCountAny/SingerAndSelecter/Positioner/SelecterBuilding/MasterSequenceSpeaker5/MasterSequenceSpeaker" },
                ["PuzzleNoItemsGate"] = new[] { "LandmarksPlayerCountAny/PoetAndPreist/Positioner/PoetBuilding/BasicTurnstile OneWay - Priest" },
                ["PuzzleNoItemsGate TwoWay"] = new[] { "LandmarksPlayerCountAny/PoetAndPreist/Positioner/PoetBuilding/BasicTurnstile (1)" },
                ["PuzzleNoItemsGate BlindMask"] = new[] { "LandmarksPlayerCountAny/BlindfoldCatwalk/Positioner/BlindfoldTurnstile" },
                ["PuzzleTimerSpawner"] = new[] { "LandmarksPlayerCount4/Contents/Obby/Positioner/ObbyBuilding/5/PomodoroDispenser", "LandmarksPlayerCount3/Contents/Obby 3Player/Positioner/ObbyBuilding/5/PomodoroDispenser", "LandmarksPlayerCount2/Contents/Obby 2Player/Positioner/ObbyBuilding/5/PomodoroDispenser" },
                ["PuzzleTimerGoal"] = new[] { "LandmarksPlayerCount4/Contents/Obby/Positioner/ObbyBuilding/5/BasicReceptical", "LandmarksPlayerCount3/Contents/Obby 3Player/Positioner/ObbyBuilding/5/BasicReceptical/PlacementCastable/pomodoro_holder", "LandmarksPlayerCount2/Contents/Obby 2Player/Positioner/ObbyBuilding/5/BasicReceptical/PlacementCastable/pomodoro_holder" },
                ["PuzzleFireworkLauncher"] = new[] { "LandmarksPlayerCountAny/FlareRun/Positioner Rocket/FixedFlare" },
                ["PuzzleHook"] = new[] { "TrainSystem/TrainStop - South Valley Beach/WallHook", "TrainSystem/TrainStop - Green Diffuser/WallHook", "TrainSystem/TrainStop - Sports Valley/WallHook", "LandmarksPlayerCountAny/CoordinatesSimPress/Positioner/WallhookWithPermoSign/WallHook" },
                ["PuzzleHook PackHanger"] = new[] { "LandmarksNonChallenge/PackPavillions/CrevasseBackpackPavilion/BackpackPavilion/PackHanger", "LandmarksNonChallenge/PackPavillions/ForestBackpackPavilion/BackpackPavilion/PackHanger", "LandmarksNonChallenge/PackPavillions/UndergroundBackpackPavilion/PackPavilion Holster/PackHanger" },
                ["PuzzleItem"] = new[] { "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/PickUp/bellshelf/CowBellLargeProp" },
                ["PuzzleCirclePeg"] = new[] { "LandmarksPlayerCountAny/EggHunt/Positioner/Eggs/PegTileHook_Round_red/PegSlot/PegSlotHome/PegTileRoundProp" },
                ["PuzzleCirclePegBoard"] = new[] { "LandmarksPlayerCountAny/EggHunt/Positioner/Building/PegBoard_EggHunt" },
                ["PuzzleBuoyLight"] = new[] { "LandmarksNonChallenge/LooseBuoyPedestals/buoypedestal_Full_Orange", "LandmarksNonChallenge/LooseBuoyPedestals/Anywhere/buoypedestal_Full_Orange", "LandmarksNonChallenge/LooseBuoyPedestals/Intro/buoypedestalFull" },
                ["PuzzleBuoyLight Red"] = new[] { "LandmarksPlayerCountAny/CannonBallCarry/buoypedestal_Full_Red", "LandmarksNonChallenge/LooseBuoyPedestals/buoypedestal_Full_Red", "LandmarksNonChallenge/LooseBuoyPedestals/Anywhere/buoypedestal_Full_Red" },
                ["PuzzleButtonNHold"] = new[] { "LandmarksPlayerCount4/Contents/BlackTower/Positioner/NHoldFullSet/NHoldSet4/Pivot/ButtonNHoldFour", "LandmarksPlayerCount3/Contents/BlackTower PlayerCount3/Positioner/NHoldFullSet/NHoldSet4/Pivot/ButtonNHoldFour", "LandmarksPlayerCount3/Contents/BlackTower PlayerCount3/Positioner/NHoldFullSet/NHoldSet2/Pivot/ButtonNHoldTwo", "LandmarksPlayerCount2/Contents/BlackTower PlayerCount2/Positioner/NHoldFullSet/NHoldSet4/Pivot/ButtonNHoldFour", "LandmarksPlayerCount2/Contents/BlackTower PlayerCount2/Positioner/NHoldFullSet/NHoldSet2/Pivot/ButtonNHoldTwo" },
            };
    }

    /// <summary>
    /// TemplateName equals the final segment of ExactPath, and PreferredPath is ExactPath without
    /// its root segment.
    /// </summary>
    internal static class Confetti
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/RewardConfetti";
        public const string TemplateName = "RewardConfetti";
        public const string PreferredPath = "TellerWindow/Positioner/RewardConfetti";
    }

    /// <summary>
    /// Only a four-player path exists here. ScanExtras.PillowByName repeats both this TemplateName
    /// and this PreferredPath, so a rename must touch both classes.
    /// </summary>
    internal static class Pillow
    {
        public const string ExactPath =
            "LandmarksPlayerCount4/Contents/TallButtonChallenge/Positioner/GourdValet/gourdValetPillowModel";
        public const string TemplateName = "gourdValetPillowModel";
        public const string PreferredPath = "GourdValet/gourdValetPillowModel";
    }

    internal static class PokeButton
    {
        /// <summary>
        /// Same pattern as Timer and SimPressSwitch: ExactPath, ExactPath3 and ExactPath2 carry the
        /// player count of their root segment, four, three and two. The challenge folder also gains
        /// a 3Player or 2Player suffix.
        /// </summary>
        public const string ExactPath =
            "LandmarksPlayerCount4/Contents/TallButtonChallenge/Positioner/PlayerCountAdjustment/BasicPokeButton";
        public const string ExactPath3 =
            "LandmarksPlayerCount3/Contents/TallButtonChallenge 3Player/Positioner/PlayerCountAdjustment/BasicPokeButton";
        public const string ExactPath2 =
            "LandmarksPlayerCount2/Contents/TallButtonChallenge 2Player/Positioner/PlayerCountAdjustment/BasicPokeButton";
        /// <summary>
        /// All three paths end in exactly BasicPokeButton, so this prefix also matches them as a
        /// whole name.
        /// </summary>
        public const string TemplatePrefix = "BasicPokeButton";
        public const string LogicName = "PokeButtonPeckLogic";
        /// <summary>
        /// Ends in a slash and omits the final object, so it stops at the parent folder. It
        /// contains no player-count suffix, so it is a substring of ExactPath only, not of
        /// ExactPath3 or ExactPath2.
        /// </summary>
        public const string PreferredPath = "TallButtonChallenge/Positioner/PlayerCountAdjustment/";
    }

    /// <summary>
    /// Lives in the same ObjectsTeaching/Switch area as the Pendant light and the push button in
    /// SyncPrototype and Button.
    /// </summary>
    internal static class Switch
    {
        public const string ExactPath =
            "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/LightSwitch/BasicLightSwitch";
        public const string TemplateName = "BasicLightSwitch";
        public const string PreferredPath = "ObjectsTeaching/Switch/LightSwitch/BasicLightSwitch";
    }

    internal static class Telescope
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/InvisibleInkChallenge/Positioner/FixedTelescope";
        /// <summary>
        /// NormalPath points at a telescope of the same name in a different landmark. PreferredPath
        /// below matches only ExactPath.
        /// </summary>
        public const string NormalPath =
            "LandmarksPlayerCountAny/OpticalTelegraph/Positioner/CentralArea/FixedTelescope";
        public const string PreferredPath = "InvisibleInkChallenge";
    }

    /// <summary>
    /// ExactPath3 runs through CabinFeverLong 3Player while the others use CabinFever.
    /// PreferredPath CabinFever is still a substring of all three.
    /// </summary>
    internal static class Timer
    {
        public const string ExactPath =
            "LandmarksPlayerCount4/Contents/CabinFever/Positioner/CabinFeverHouse/TimerObject";
        public const string ExactPath3 =
            "LandmarksPlayerCount3/Contents/CabinFeverLong 3Player/Positioner/CabinFeverHouse/TimerObject";
        public const string ExactPath2 =
            "LandmarksPlayerCount2/Contents/CabinFever 2Player/Positioner/CabinFeverHouse/TimerObject";
        public const string PreferredPath = "CabinFever";
    }

    /// <summary>
    /// ScreenName equals the final segment of ExactPath, and PreferredPath drops only the root
    /// segment.
    /// </summary>
    internal static class Validator
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/PegTileValidatorWithScreenAndButton/BasicStandaloneValidatorScreen";
        public const string ScreenName = "BasicStandaloneValidatorScreen";
        public const string PreferredPath = "TellerWindow/Positioner/PegTileValidatorWithScreenAndButton/BasicStandaloneValidatorScreen";
    }

    /// <summary>
    /// Each value is a name: prefix, an object name, a pipe, then a tail path. The pillow value
    /// repeats Pillow.TemplateName and Pillow.PreferredPath around the pipe.
    /// </summary>
    internal static class ScanExtras
    {
        public const string PillowByName = "name:gourdValetPillowModel|GourdValet/gourdValetPillowModel";
        public const string TelescopeLobbyVision = "name:FixedTelescope_LobbyVision|InsertAndScope/FixedTelescope_LobbyVision";
    }

    /// <summary>
    /// The four-player switch sits in SmallSimPressChallenge. The three-player and two-player
    /// switches sit in MediumSimPressChallenge under stations numbered 0 and 1, so PreferredPath
    /// matches only ExactPath.
    /// </summary>
    internal static class SimPressSwitch
    {
        public const string ExactPath =
            "LandmarksPlayerCount4/Contents/SmallSimPressChallenge/Positioner/SimPressSwitch";
        public const string ExactPath3 =
            "LandmarksPlayerCount3/Contents/MediumSimPressChallenge 3Player/Positioner/MediumSimPressStation - 0/SimPressSwitch";
        public const string ExactPath2 =
            "LandmarksPlayerCount2/Contents/MediumSimPressChallenge 2Player/Positioner/MediumSimPressStation - 1/SimPressSwitch";
        public const string PreferredPath = "SmallSimPressChallenge/Positioner/SimPressSwitch";
    }

    /// <summary>
    /// ExactPath3 goes through a positioner named input room where the others say signal room.
    /// ExactPath2 ends in BasicProgressBar -outside, so the final segments are not all equal.
    /// </summary>
    internal static class ProgressBar
    {
        public const string ExactPath =
            "LandmarksPlayerCount4/Contents/CenturionSong/CenturionConents/Positioner - signal room/CenturionRoom/BasicProgressBar";
        public const string ExactPath3 =
            "LandmarksPlayerCount3/Contents/CenturionSong 3Player/CenturionConents/Positioner - input room/CenturionRoom/BasicProgressBar";
        public const string ExactPath2 =
            "LandmarksPlayerCount2/Contents/CenturionSong 2Player/CenturionConents/Positioner - signal room/CenturionRoom/BasicProgressBar -outside";
        /// <summary>
        /// Player-count independent bar in a different landmark, named with a _spiral suffix,
        /// beside the three Centurion paths.
        /// </summary>
        public const string SpiralPath =
            "LandmarksPlayerCountAny/MemoryBombs/Positioner/BasicProgressBar_spiral";
        public const string PreferredPath = "CenturionSong";
    }

    /// <summary>
    /// Same TellerWindow area as Door and GourdVice. PreferredPath drops only the root segment.
    /// </summary>
    internal static class LiveSignal
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/LiveSignal";
        public const string LogicName = "LiveSignalPeckLogic";
        public const string PreferredPath = "TellerWindow/Positioner/LiveSignal";
    }

    /// <summary>
    /// The final segment BasicKnob - primary contains spaces and a hyphen, and these are part of
    /// the name.
    /// </summary>
    internal static class StartSwitch
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/BasicKnob - primary";
        public const string PreferredPath = "TellerWindow/Positioner/BasicKnob - primary";
    }

    /// <summary>
    /// TemplateName equals the final segment, and PreferredPath drops only the root segment.
    /// </summary>
    internal static class PegBoard
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/PegBoard5Slot";
        public const string TemplateName = "PegBoard5Slot";
        public const string PreferredPath = "TellerWindow/Positioner/PegBoard5Slot";
    }

    /// <summary>
    /// ExactPath3 and ExactPath2 are player-count variants of the one-slot split flap, as in the
    /// other groups. ExactPathTwo, ExactPathThree and ExactPathFive instead point at two-, three-
    /// and five-slot displays, matching PuzzleDisplaySize. The spelled-out suffixes must not be
    /// confused with the numeric ones.
    /// </summary>
    internal static class Display
    {
        public const string ExactPath =
            "LandmarksPlayerCount4/Contents/RingRoomChallenge/Positioner/RingRoomChamber/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot";
        public const string ExactPath3 =
            "LandmarksPlayerCount3/Contents/RingRoomChallenge 3 Player/Positioner/RingRoomChamber (3)/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot";
        public const string ExactPath2 =
            "LandmarksPlayerCount2/Contents/RingRoomChallenge 2 Player/Positioner/RingRoomChamber/PlayerCountToggledContents/PegtileStuff/MasterSequenceSplitFlap1Slot";
        public const string TemplateName = "MasterSequenceSplitFlap1Slot";
        /// <summary>
        /// Both this and ExactPathThree sit under the four-player root, in sibling folders named
        /// 4Player and 3Player.
        /// </summary>
        public const string ExactPathTwo =
            "LandmarksPlayerCount4/Contents/SilentGauntlet 4Player/Positioner/Level0/GauntletChamber00PegBoard/4Player/Peg0/MasterSequenceSplitFlap2Slot";
        public const string ExactPathThree =
            "LandmarksPlayerCount4/Contents/SilentGauntlet 4Player/Positioner/Level0/GauntletChamber00PegBoard/3Player/Peg0/MasterSequenceSplitFlap3Slot";
        public const string ExactPathFive =
            "LandmarksPlayerCountAny/TellerWindow/Positioner/MasterSequenceSplitFlap5Slot";
    }

    /// <summary>
    /// TemplateName equals the final segment. PreferredPath keeps the last three segments, starting
    /// at PegTileRack_SetA.
    /// </summary>
    internal static class PegTile
    {
        public const string ExactPath =
            "LandmarksPlayerCountAny/BlindfoldFishTrap/Positioner/Rack/PegTileRack_SetA/Pegtiles/PegTileProp1";
        public const string TemplateName = "PegTileProp1";
        public const string PreferredPath =
            "PegTileRack_SetA/Pegtiles/PegTileProp1";
    }

    internal static class Glass
    {
        /// <summary>
        /// A material name, not an object path.
        /// </summary>
        public const string WireMaterialName = "SoundproofWire";
    }

    internal static class SyncPrototype
    {
        /// <summary>
        /// Holds the same string as Button.TemplatePath, so changing one leaves the other
        /// unchanged.
        /// </summary>
        public const string ButtonPath =
            "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/PushButton/BasicPushButton";
    }

    internal static class Button
    {
        /// <summary>
        /// Duplicate of SyncPrototype.ButtonPath, kept as a separate constant.
        /// </summary>
        public const string TemplatePath =
            "LandmarksNonChallenge/SpawnCourtyardandHubPlatform/Positioner/TeachingArea/Positioner/ObjectsTeaching/Switch/PushButton/BasicPushButton";
    }

    /// <summary>
    /// Each value is a bare string, so the compiler cannot check it against any real member.
    /// DeleteSave holds Delete and MusicPlay holds Play, so some constant names differ from their
    /// values.
    /// </summary>
    internal static class Hooks
    {
        public const string OnSetHeld = "OnSetHeld";
        public const string OnSetPose = "OnSetPose";
        public const string PoseReferenceMember = "NetworkposeReference";
        public const string SetDirty = "SetDirty";
        public const string SetLobbyVisionActive = "SetLobbyVisionActive";
        public const string ApplyVolume = "ApplyVolume";
        public const string ApplyVolumeSfx = "ApplyVolumeSfx";
        public const string DoPeck = "DoPeck";
        public const string IsSafeToPlace = "IsSafeToPlace";
        public const string MatchesConditions = "MatchesConditions";
        public const string ServerSetPinned = "ServerSetPinned";
        public const string PredictivelyPlaceInHome = "PredictivelyPlaceInHome";
        public const string WriteCurrentSaveData = "WriteCurrentSaveData";
        public const string DeleteSave = "Delete";
        public const string MusicPlay = "Play";
    }

    internal static class PasswordPopup
    {
        /// <summary>
        /// A single child object name.
        /// </summary>
        public const string CancelButtonName = "CancelButton";
    }

    internal static class Lobby
    {
        /// <summary>
        /// Type and member names held as strings. The two type names are listed beside the member
        /// names they go with.
        /// </summary>
        public const string ManagerType = "EOSPrivateLobbyManager";
        public const string UpdateAttribute = "UpdateAttribute";
        public const string ConvertToLobbyInfo = "ConvertToLobbyInfo";
        public const string DetailsExtensionsType = "LobbyDetailsExtensions";
        public const string TryGetStringAttribute = "TryGetStringAttribute";
    }
}
