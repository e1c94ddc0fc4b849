using Avalonia;
using Avalonia.Controls;

namespace AppAnimation2d.App.Controls;

/// <summary>
/// Names a control for the tour to find.
///
/// A tour step points at a part of the screen, and the screen is laid out in
/// XAML that no step knows by name. An attached property keeps that link to a
/// one-line XAML footprint (tour:TourMark.Id="play") instead of relying on the
/// window's control types, which retemplating could silently change.
/// </summary>
public sealed class TourMark {
    /// <summary>
    /// Only static members. The type serves as the owner of the attached property and is never
    /// instantiated.
    /// </summary>
    private TourMark() {
    }

    /// <summary>
    /// Can be attached to any Control. A null Id leaves the control unmarked.
    /// </summary>
    public static readonly AttachedProperty<string?> IdProperty =
        AvaloniaProperty.RegisterAttached<TourMark, Control, string?>("Id");

    public static string? GetId(Control control) => control.GetValue(IdProperty);

    public static void SetId(Control control, string? value) => control.SetValue(IdProperty, value);
}
