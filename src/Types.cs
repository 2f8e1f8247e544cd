/*
 * Declares the public enums for puzzle hooks and item use. PuzzleHookAccepts is a set of flags
 * with each item on its own power of two, so any mix fits in one int, for example Torch | Clock =
 * 4 + 128 = 132. The hook look and use animation enums use fixed numbers that do not run in
 * sequence.
 */
using System;

namespace BigPuzzleSDK;

/// The items a puzzle hook accepts.
[Flags]
public enum PuzzleHookAccepts
{
    /// <summary>
    /// None is zero, so test for it with == rather than with &amp;, because x &amp; None is always
    /// zero.
    /// </summary>
    None = 0,
    Blindfold = 1,
    FoldingChair = 2,
    Torch = 4,
    FmRadio = 8,
    WalkieTalkie = 16,
    Binoculars = 32,
    XrayGoggles = 64,
    Clock = 128,
    Laser = 256,
    Megaphone = 512,
    Kettle = 1024,
    CannonBall = 2048,
    PermoSign = 4096,
    SpareSign = 8192,
    GourdHolder = 16384,
    Belt = 32768,
    Backpack = 65536,
    Gps = 131072,
    FoldingMap = 262144,
    Compass = 524288,
    FlareGun = 1048576,
    CowbellBig = 2097152,
    CowbellMedium = 4194304,
    CowbellSmall = 8388608,
    Paintbrush = 16777216,
    Football = 33554432,
    Buoy = 67108864,
    /// <summary>
    /// BuoyRed is 1 &lt;&lt; 27, so an int still has three positive bits, 28 to 30, left before the
    /// sign bit.
    /// </summary>
    BuoyRed = 134217728,
}

/// How a puzzle hook looks.
public enum PuzzleHookType
{
    Standard = 0,
    Backpack = 1,
    Invisible = 2,
}

/// The animation played when an item is used.
public enum PuzzleItemUseAnimation
{
    None = 0,
    Binoculars = 10,
    LaserPointer = 11,
    NightVisionGoggles = 12,
    Megaphone = 20,
    WalkieTalkie = 30,
    FlareGun = 110,
    SalonBrush = 120,
    Buoy = 130,
    Cannonball = 140,
    Football = 150,
    Torch = 160,
    Cowbell = 170,
    Radio = 180,
}
