/*
 * Holds the Deform tool's mode and grid size as observable settings. The mode is stored once and
 * shown as three booleans for option buttons. The grid size is stored as doubles for sliders and
 * read back as rounded, clamped integers.
 */
using AppAnimation2d.Core.Deform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AppAnimation2d.App.ViewModels;

/// <summary>
/// Settings for the Deform tool.
/// </summary>
public sealed partial class DeformOptionsViewModel : ObservableObject
{
    public const int MinGrid = 2;
    public const int MaxGrid = 8;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCurve), nameof(IsEnvelope), nameof(IsBones))]
    private DeformMode mode = DeformMode.Curve;

    // The slider edits Double; builds index with Int.
    public int ColumnsInt
    {
        // Rounded, then clamped to 2–8: 9.6 gives 8 and 3.5 gives 4. Math.Round sends halves to
        // the even number, so 2.5 gives 2.
        get => Math.Clamp((int)Math.Round(Columns), MinGrid, MaxGrid);
        set => Columns = value;
    }

    public int RowsInt
    {
        get => Math.Clamp((int)Math.Round(Rows), MinGrid, MaxGrid);
        set => Rows = value;
    }

    public bool IsCurve
    {
        get => Mode == DeformMode.Curve;
        // Setting false does nothing, so a button turning off cannot clear the mode.
        set { if (value) Mode = DeformMode.Curve; }
    }

    public bool IsEnvelope
    {
        get => Mode == DeformMode.Envelope;
        set { if (value) Mode = DeformMode.Envelope; }
    }

    public bool IsBones
    {
        get => Mode == DeformMode.Bones;
        set { if (value) Mode = DeformMode.Bones; }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ColumnsInt))]
    private double columns = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RowsInt))]
    private double rows = 4;

    [ObservableProperty]
    private bool rest;
}
