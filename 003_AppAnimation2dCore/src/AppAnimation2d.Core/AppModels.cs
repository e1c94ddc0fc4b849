using System;

namespace AppAnimation2d.Core;

public enum DockZone
{
    Left, Right, Top, Bottom, Float, Window,
    // How a panel view is laid out, not where the layout keeps it: a Fill slot shares its
    // zone's free height; Whole is a panel maximised over the window.
    Fill, Whole,
}

public enum AnchorKind { Corner, AutoSmooth, Symmetric, Free }

/// <summary>
/// Byte-backed, with several aliases per layer. An aliased value has one number, so ToString may
/// give any of its names and a switch can hold only one case for it.
/// </summary>
public enum ArtLayer : byte
{
    Line, Color, Detail, Underlay, Tone,
    // Other names the callers use for the same layers.
    Outline = Line, Drawing = Line, ColorMatte = Color, BackgroundColor = Tone, Shade = Tone, Shadows = Tone,
    BottomLine = Tone,
}

public enum CharacterFit { Center, Scale }

public enum CharacterLinkState { Current, Changed, Missing }

/// <summary>
/// Each warning is its own power of two, so several combine into one value; None means no bits set.
/// </summary>
[Flags]
public enum CharacterWarnings
{
    None = 0,
    SheetFitted = 1,
    FpsDiffers = 2,
    LongerThanScene = 4,
    PaletteRenamed = 8,
    Renamed = 16,
}

public enum FolderRowKind : byte { Group, Layer, Controller, Effect, Pad }

public enum GpuKind { Unknown, Virtual, Integrated, Dedicated }

public enum HandleMode : byte
{
    Symmetric, Smooth, Free,
    // Independent handles: explicit ones copied off the curve, blended ones,
    // and a handle pulled back into its anchor all move alone, as Free does.
    Explicit = Free, Match = Free, Retracted = Free,
    /// <summary>
    /// Mirrored is Symmetric, and Explicit, Match and Retracted are Free, so stored handles never
    /// record which alias was used.
    /// </summary>
    Mirrored = Symmetric,
}

public enum HarmonyKind
{
    Analogous,
    Monochromatic,
    Triad,
    Complementary,
    SplitComplementary,
    Square,
    Tetrad,
    Shades,
    Custom,
}

public enum KnifeMode
{
    Trim, Line, Free,
    // The canvas's names: the scrub trims as it passes, the pin cuts along one straight line,
    // through follows the free path.
    Scrub = Trim, Pin = Line, Through = Free,
}

public enum LayerType : byte { Vector, Bitmap, ColorCard, Image }

public enum MotionChannel { X, Y, Rotation, Scale, Z }

public enum PerformanceProfile { Lightweight, Standard, High }

public enum ShadeMode : byte { Normal, Shadow, Light, Cut, Lighter = Light }

public enum ShortcutChangeStatus { Ok, UnknownCommand, InvalidGesture, Conflict, SameAsPrevious }

public enum StoreRecovery { None, WithoutLog, FromBackup, Fresh, InMemory }
