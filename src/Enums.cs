/*
 * Declares the named constants for peg sets, peg types, seat poses, materials, sound tracks, board
 * sizes, puzzle types and vanilla items, with no logic of their own.
 */
namespace BigPuzzleSDK;

/// <summary>
/// Values skip numbers, so casting an integer such as 2 to this type gives no named member.
/// </summary>
public enum PuzzlePegSet
{
	Shapes = 0,
	Peg = 1,
	Emotes = 3,
	Scribbles = 6,
	Custom = 9
}

public enum PuzzlePegType
{
	Empty = 0,
	Image = 1,
	Sound = 2
}

public enum PuzzleSeatPose
{
	MidcenturyChair,
	FoldingChair,
	WoodenChair,
	ListeningChair,
	CouchLeft,
	CouchMiddle,
	CouchRight,
	BenchA,
	BenchB,
	BenchC,
	Stump,
	CarouselPony,
	ChairliftLeft,
	ChairliftRight,
	TrainSeatA,
	TrainSeatB,
	TrainSeatC,
	TrainSeatD,
	TrainSeatE
}

public enum PuzzleSoundProofMaterial
{
	Wood,
	Glass
}

public enum PuzzleSoundTrack
{
	Sound1,
	Sound2,
	Sound3,
	Sound4,
	Sound5,
	Sound6,
	Sound7,
	Sound8,
	Sound9
}

/// <summary>
/// Without an access modifier this is internal; Slots12 takes the implicit value 6, so a member's
/// value is not its slot count.
/// </summary>
enum PuzzlePegBoardSize
{
	Slots1,
	Slots2,
	Slots3,
	Slots4,
	Slots5,
	Slots6,
	Slots12
}

public enum PuzzleType
{
	Puzzle = 0,
	Tower = 1,
	None = 2
}

public enum PuzzleVanillaItemType
{
	Blindfold,
	FoldingChair,
	Torch,
	FmRadio,
	WalkieTalkie,
	Binoculars,
	XrayGoggles,
	Clock,
	Laser,
	Megaphone,
	Kettle,
	CannonBall,
	PermoSign,
	SpareSign,
	GourdHolder,
	Belt,
	Backpack,
	Gps,
	FoldingMap,
	Compass,
	FlareGun,
	CowbellBig,
	CowbellMedium,
	CowbellSmall,
	Paintbrush,
	Football,
	Buoy,
	BuoyRed
}
