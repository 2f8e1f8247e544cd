/*
 * Defines the value types and enums shared across puzzle settings. PuzzleDisplaySize has no Four,
 * matching the two-, three- and five-slot display paths. PuzzleItemSounds must keep its order to
 * line up with GameRefs.Item.SoundSets. TableRed is the case that GameRefs.Light returns from its
 * discard arms.
 */
namespace BigPuzzleSDK;

/// <summary>
/// Being a struct, a copied PegSlot is independent of the original. Sound defaults to null.
/// </summary>
public struct PegSlot
{
	public PuzzlePegType Type;
	public PuzzlePegSet ImageSet;
	public int Image;
	public string Sound;
}

internal enum PuzzleBarState
{
	Standard,
	Failure,
	Increment,
	Victory,
}

public enum PuzzleBarStyle
{
	Straight,
	Spiral,
}

internal enum PuzzleDisplaySize
{
	One,
	Two,
	Three,
	Five,
}

public enum PuzzleDoorMode
{
	OpenWhenPuzzleActive,
	CloseWhenPuzzleActive,
	ControlWithFunctionsOnly,
}

public enum PuzzleGlassSound
{
	Muffles,
	Thick,
	Soundproof,
}

public enum PuzzleGlassStyle
{
	Window,
	Rippled,
	Clear,
}

public enum PuzzleImageSet
{
	A,
	B,
	C,
	D,
	Scout,
	Circle,
	Pontiff,
	Camo,
	LargeA,
	Custom,
}

public enum PuzzleItemSounds
{
	Peg,
	Cowbell,
	Buoy,
	Football,
	Cannonball,
	Torch,
	FoldingChair,
	WalkieTalkie,
	Binoculars,
	Kettle,
	NightVisionGoggles,
	LaserPointer,
	Clock,
	Pomodoro,
	Sign,
	FlareGun,
	Blindfold,
	Megaphone,
	SalonBrush,
	Laptop,
	FoldingMap,
	CoordinatesTracker,
	GourdHolder,
	GourdCradle,
	Key,
	PermoSign,
}

public enum PuzzleLightType
{
	TableRed,
	Pendant,
	Spotlight_Black,
	Spotlight_Red,
	Tube,
	Circle,
	Ring,
	Conductor,
}
